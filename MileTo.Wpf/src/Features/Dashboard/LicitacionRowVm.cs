/*
 * Wraps one LicitacionItem as a dashboard row that both displays it and edits it inline. The
 * constructor copies the item into the Edit* fields and computes the countdown and badge values.
 * StartEdit re-copies the fields and enters edit mode. SaveInline writes the fields back into the
 * shared Item, recomputes the display and calls OnSaveRequested, while CancelInline either
 * restores the fields or, for a row still marked new, passes the row to OnCancelRequested. Item is
 * changed in place, and bindings to the properties read from it refresh only when
 * RecomputeDisplayProperties raises their notifications.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Dashboard;

public sealed record EstadoOption(LicitacionEstado Estado, string Label);

public sealed class LicitacionRowVm : ViewModelBase
{
    private static readonly CultureInfo CiEs = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>
    /// The order matters because PopulateEditFields falls back to the first entry (Borrador) when
    /// Item.Estado matches no option.
    /// </summary>
    public static IReadOnlyList<EstadoOption> AvailableEstadoOptions { get; } =
    [
        new(LicitacionEstado.Borrador, "⏳ Por Presupuestar"),
        new(LicitacionEstado.EnEstudio, "🔍 En Cubicación"),
        new(LicitacionEstado.Postulada_Emitida, "📤 Presentada"),
        new(LicitacionEstado.Adjudicada, "🏆 Adjudicada"),
        new(LicitacionEstado.Desierta_Perdida, "❌ Desestimada")
    ];

    /// <summary>
    /// The display getter shows the last entry for a blank estimador, but PopulateEditFields puts
    /// the first entry into the edit field.
    /// </summary>
    public static IReadOnlyList<string> AvailableEstimadores { get; } =
    [
        "Joaquín",
        "Oficina Técnica",
        "Sin asignar"
    ];

    /// <summary>
    /// A new row starts in edit mode. Because _isEditing is already true, filling the fields below
    /// does not write the estado selection back into Item.
    /// </summary>
    public LicitacionRowVm(LicitacionItem item, bool isNew = false)
    {
        Item = item ?? throw new ArgumentNullException(nameof(item));
        _isNew = isNew;
        _isEditing = isNew; // If new, start editing directly

        StartEditCommand = new RelayCommand(StartEdit);
        SaveInlineCommand = new RelayCommand(SaveInline);
        CancelInlineCommand = new RelayCommand(CancelInline);

        // For an existing row IsEditing is false here, so the SelectedEstadoOption setter writes
        // the matched estado into Item, or Borrador when none matches. This runs before
        // RecomputeDisplayProperties, so the badge reflects that value.
        PopulateEditFields();
        RecomputeDisplayProperties();
    }

    // Item properties
    public LicitacionItem Item { get; }
    public string Id => Item.Id;
    public string Correlativo => Item.Correlativo;
    public string Nombre => Item.Nombre;
    public string Alcance => Item.Alcance;
    public string Empresa => Item.Empresa;
    public string Estimador => string.IsNullOrWhiteSpace(Item.Estimador) ? "Sin asignar" : Item.Estimador;
    public decimal MontoUf => Item.MontoUf;
    public LicitacionEstado Estado => Item.Estado;
    public string? QceFilePath => Item.QceFilePath;

    // Display helpers
    public string CompanyInitial => string.IsNullOrWhiteSpace(Item.Empresa) ? "O" : Item.Empresa.Trim()[0].ToString().ToUpperInvariant();
    /// <summary>
    /// DateTime.MinValue marks a missing deadline. Otherwise the month abbreviation comes from the
    /// es-CL culture.
    /// </summary>
    public string DisplayFechaTope => Item.FechaTope == DateTime.MinValue ? "Sin fecha" : Item.FechaTope.ToString("dd-MMM-yyyy", CiEs);
    /// <summary>
    /// N0 uses the current thread culture, not CiEs. For example, 1500 shows as "UF 1.500" under
    /// es-CL, and zero or negative amounts show a dash.
    /// </summary>
    public string DisplayMontoUf => Item.MontoUf > 0 ? $"UF {Item.MontoUf:N0}" : "—";
    /// <summary>
    /// Checks the file system on every read, and the view is told to re-read it only by
    /// RecomputeDisplayProperties.
    /// </summary>
    public bool HasQceFile => !string.IsNullOrWhiteSpace(Item.QceFilePath) && File.Exists(Item.QceFilePath);
    public string DisplayQceFileName => string.IsNullOrWhiteSpace(Item.QceFilePath) ? "" : Path.GetFileName(Item.QceFilePath);

    // Dynamic countdown properties
    private string _countdownText = "";
    /// <summary>
    /// This property and the badge properties below have private setters and are set only by
    /// RecomputeDisplayProperties.
    /// </summary>
    public string CountdownText
    {
        get => _countdownText;
        private set => SetProperty(ref _countdownText, value);
    }

    private bool _isUrgent;
    /// <summary>
    /// IsUrgent and IsWarning are never both true. Urgent covers overdue rows and rows due in up to
    /// 2 days, and warning covers 3 to 7 days.
    /// </summary>
    public bool IsUrgent
    {
        get => _isUrgent;
        private set => SetProperty(ref _isUrgent, value);
    }

    private bool _isWarning;
    public bool IsWarning
    {
        get => _isWarning;
        private set => SetProperty(ref _isWarning, value);
    }

    private string _statusBadgeText = "";
    public string StatusBadgeText
    {
        get => _statusBadgeText;
        private set => SetProperty(ref _statusBadgeText, value);
    }

    private Brush _statusBadgeForeground = Brushes.Transparent;
    public Brush StatusBadgeForeground
    {
        get => _statusBadgeForeground;
        private set => SetProperty(ref _statusBadgeForeground, value);
    }

    private Brush _statusBadgeBackground = Brushes.Transparent;
    public Brush StatusBadgeBackground
    {
        get => _statusBadgeBackground;
        private set => SetProperty(ref _statusBadgeBackground, value);
    }

    private Brush _statusBadgeBorder = Brushes.Transparent;
    public Brush StatusBadgeBorder
    {
        get => _statusBadgeBorder;
        private set => SetProperty(ref _statusBadgeBorder, value);
    }

    // Commands
    public ICommand CreatePresupuestoCommand { get; init; } = null!;
    /// <summary>
    /// These init-only commands stay null unless the creator sets them in an object initializer.
    /// </summary>
    public ICommand OpenQceCommand { get; init; } = null!;
    public ICommand EditCommand { get; init; } = null!;
    public ICommand DeleteCommand { get; init; } = null!;
    public ICommand StartEditCommand { get; }
    public ICommand SaveInlineCommand { get; }
    public ICommand CancelInlineCommand { get; }

    // Edit mode state
    private bool _isEditing;
    /// <summary>
    /// Setting this directly does not refresh the edit fields, whereas StartEdit does.
    /// </summary>
    public bool IsEditing
    {
        get => _isEditing;
        set => SetProperty(ref _isEditing, value);
    }

    private bool _isNew;
    /// <summary>
    /// Decides whether CancelInline discards the whole row, and SaveInline clears it.
    /// </summary>
    public bool IsNew
    {
        get => _isNew;
        set => SetProperty(ref _isNew, value);
    }

    // Editable fields
    private string _editCorrelativo = "";
    public string EditCorrelativo
    {
        get => _editCorrelativo;
        set => SetProperty(ref _editCorrelativo, value);
    }

    private string _editNombre = "";
    public string EditNombre
    {
        get => _editNombre;
        set => SetProperty(ref _editNombre, value);
    }

    private string _editAlcance = "";
    public string EditAlcance
    {
        get => _editAlcance;
        set => SetProperty(ref _editAlcance, value);
    }

    private string _editEmpresa = "";
    public string EditEmpresa
    {
        get => _editEmpresa;
        set => SetProperty(ref _editEmpresa, value);
    }

    private string _editEstimador = "";
    public string EditEstimador
    {
        get => _editEstimador;
        set => SetProperty(ref _editEstimador, value);
    }

    /// <summary>
    /// Replaced by PopulateEditFields, which also uses one week from today when the item has no
    /// deadline.
    /// </summary>
    private DateTime? _editFechaTope = DateTime.Today.AddDays(7);
    public DateTime? EditFechaTope
    {
        get => _editFechaTope;
        set => SetProperty(ref _editFechaTope, value);
    }

    /// <summary>
    /// Raw text that is parsed into MontoUf only when the row is saved.
    /// </summary>
    private string _editMontoUfText = "";
    public string EditMontoUfText
    {
        get => _editMontoUfText;
        set => SetProperty(ref _editMontoUfText, value);
    }

    /// <summary>
    /// Assigned by PopulateEditFields during construction.
    /// </summary>
    private EstadoOption _selectedEstadoOption = null!;
    public EstadoOption SelectedEstadoOption
    {
        get => _selectedEstadoOption;
        set
        {
            // Only a selection made outside edit mode (the fallback when the row is filled) is
            // written into Item; while editing, SaveInline writes it, so CancelInline restores
            // the selection from the stored estado.
            if (SetProperty(ref _selectedEstadoOption, value) && value != null && !IsEditing)
            {
                Item.Estado = value.Estado;
            }
        }
    }

    // Events callbacks for view model parent coordination
    public Action<LicitacionRowVm>? OnSaveRequested { get; set; }
    public Action<LicitacionRowVm>? OnCancelRequested { get; set; }

    public void StartEdit()
    {
        // The fields are refreshed from Item before entering edit mode, so unsaved text from an
        // earlier session is dropped.
        PopulateEditFields();
        IsEditing = true;
    }

    private void PopulateEditFields()
    {
        EditCorrelativo = Item.Correlativo ?? "";
        EditNombre = Item.Nombre ?? "";
        EditAlcance = Item.Alcance ?? "";
        EditEmpresa = Item.Empresa ?? "";
        // A blank estimador becomes the first listed name here, so saving without touching it
        // stores that name.
        EditEstimador = string.IsNullOrWhiteSpace(Item.Estimador) ? "Joaquín" : Item.Estimador;
        EditFechaTope = Item.FechaTope == DateTime.MinValue ? DateTime.Today.AddDays(7) : Item.FechaTope;
        // The "0" format rounds away decimals, e.g. 1234.6 → "1235", and leaves out separators, so
        // the parsing in SaveInline reads it back unchanged.
        EditMontoUfText = Item.MontoUf > 0 ? Item.MontoUf.ToString("0", CultureInfo.InvariantCulture) : "";
        SelectedEstadoOption = AvailableEstadoOptions.FirstOrDefault(x => x.Estado == Item.Estado) ?? AvailableEstadoOptions[0];
    }

    public void SaveInline()
    {
        // A blank correlativo keeps the stored value, and anything else is trimmed and
        // upper-cased, e.g. " lic-12 " → "LIC-12".
        if (!string.IsNullOrWhiteSpace(EditCorrelativo))
        {
            Item.Correlativo = EditCorrelativo.Trim().ToUpperInvariant();
            OnPropertyChanged(nameof(Correlativo));
        }

        Item.Nombre = EditNombre?.Trim() ?? "";
        Item.Alcance = EditAlcance?.Trim() ?? "";
        Item.Empresa = EditEmpresa?.Trim() ?? "";
        Item.Estimador = EditEstimador?.Trim() ?? "";
        // A cleared date picker still saves a deadline one week from today.
        Item.FechaTope = EditFechaTope ?? DateTime.Today.AddDays(7);
        Item.Estado = SelectedEstadoOption?.Estado ?? LicitacionEstado.Borrador;

        // Dots are dropped as thousands separators and the comma becomes the decimal point, e.g.
        // "1.234,5" → "1234.5" → 1234.5, while "1234.5" becomes 12345. Empty or unparseable text
        // saves 0, which shows as a dash.
        if (decimal.TryParse(EditMontoUfText?.Replace(".", "").Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var montoUf))
        {
            Item.MontoUf = montoUf;
        }
        else
        {
            Item.MontoUf = 0;
        }

        // Edit state is cleared and the display recomputed before the callback, so the parent sees
        // the finished row.
        IsEditing = false;
        IsNew = false;
        RecomputeDisplayProperties();
        OnSaveRequested?.Invoke(this);
    }

    public void CancelInline()
    {
        // A new row has nothing to restore, so the parent decides its fate and the row itself
        // stays in edit mode.
        if (IsNew)
        {
            OnCancelRequested?.Invoke(this);
            return;
        }

        // The fields are restored while IsEditing is still true, so re-selecting the estado does
        // not write into Item.
        PopulateEditFields();
        IsEditing = false;
    }

    /// <summary>
    /// The countdown depends on DateTime.Today at the moment of the call, so it must be called
    /// again after Item changes elsewhere or when the day rolls over. The three closing estados
    /// take precedence over any deadline.
    /// </summary>
    public void RecomputeDisplayProperties()
    {
        if (Item.Estado == LicitacionEstado.Adjudicada)
        {
            CountdownText = "Adjudicada 2026";
            IsUrgent = false;
            IsWarning = false;
        }
        else if (Item.Estado == LicitacionEstado.Postulada_Emitida)
        {
            CountdownText = "Presentada al mandante";
            IsUrgent = false;
            IsWarning = false;
        }
        else if (Item.Estado == LicitacionEstado.Desierta_Perdida)
        {
            CountdownText = "Cerrada";
            IsUrgent = false;
            IsWarning = false;
        }
        else if (Item.FechaTope == DateTime.MinValue)
        {
            // No deadline set: nothing to count down, so the row is neither overdue nor urgent.
            CountdownText = "Sin fecha";
            IsUrgent = false;
            IsWarning = false;
        }
        else
        {
            var today = DateTime.Today;
            var fechaTope = Item.FechaTope.Date;
            // Both values are midnight dates, so this is a whole number of calendar days, e.g. 1
            // when the deadline is tomorrow.
            var diasRestantes = (fechaTope - today).Days;

            if (diasRestantes < 0)
            {
                CountdownText = $"⚠️ Venció hace {Math.Abs(diasRestantes)} d";
                IsUrgent = true;
                IsWarning = false;
            }
            else if (diasRestantes == 0)
            {
                CountdownText = $"⚠️ ¡Vence HOY!";
                IsUrgent = true;
                IsWarning = false;
            }
            else if (diasRestantes <= 2)
            {
                // Here the count is 1 or 2, giving "24h" or "48h".
                CountdownText = $"⚠️ Vence en {Math.Max(diasRestantes * 24, 24)}h";
                IsUrgent = true;
                IsWarning = false;
            }
            else if (diasRestantes <= 7)
            {
                CountdownText = $"⏱️ {diasRestantes} días restantes";
                IsUrgent = false;
                IsWarning = true;
            }
            else
            {
                CountdownText = $"{diasRestantes} días restantes";
                IsUrgent = false;
                IsWarning = false;
            }
        }

        Brush badgeForeground;
        Brush badgeBackground;
        Brush badgeBorder;

        // The default branch covers Desierta_Perdida and any other estado value.
        switch (Item.Estado)
        {
            case LicitacionEstado.Borrador:
                StatusBadgeText = "Falta Presupuestar";
                // Each call parses fresh brushes from hex strings, so every recompute produces new
                // brush instances.
                badgeForeground = (SolidColorBrush)new BrushConverter().ConvertFrom("#EF4444")!;
                badgeBackground = (SolidColorBrush)new BrushConverter().ConvertFrom("#2A1215")!;
                badgeBorder = (SolidColorBrush)new BrushConverter().ConvertFrom("#7F1D1D")!;
                break;
            case LicitacionEstado.EnEstudio:
                StatusBadgeText = "En Cubicación";
                badgeForeground = (SolidColorBrush)new BrushConverter().ConvertFrom("#F59E0B")!;
                badgeBackground = (SolidColorBrush)new BrushConverter().ConvertFrom("#291D0E")!;
                badgeBorder = (SolidColorBrush)new BrushConverter().ConvertFrom("#78350F")!;
                break;
            case LicitacionEstado.Postulada_Emitida:
                StatusBadgeText = "Presentada";
                badgeForeground = (SolidColorBrush)new BrushConverter().ConvertFrom("#60A5FA")!;
                badgeBackground = (SolidColorBrush)new BrushConverter().ConvertFrom("#0E1E38")!;
                badgeBorder = (SolidColorBrush)new BrushConverter().ConvertFrom("#1E3A8A")!;
                break;
            case LicitacionEstado.Adjudicada:
                StatusBadgeText = "Adjudicada";
                badgeForeground = (SolidColorBrush)new BrushConverter().ConvertFrom("#34D399")!;
                badgeBackground = (SolidColorBrush)new BrushConverter().ConvertFrom("#0D281E")!;
                badgeBorder = (SolidColorBrush)new BrushConverter().ConvertFrom("#064E3B")!;
                break;
            default:
                StatusBadgeText = "Desestimada";
                badgeForeground = (SolidColorBrush)new BrushConverter().ConvertFrom("#94A3B8")!;
                badgeBackground = (SolidColorBrush)new BrushConverter().ConvertFrom("#1E293B")!;
                badgeBorder = (SolidColorBrush)new BrushConverter().ConvertFrom("#334155")!;
                break;
        }

        // Frozen brushes are immutable and can be shared across threads.
        badgeForeground.Freeze();
        badgeBackground.Freeze();
        badgeBorder.Freeze();

        StatusBadgeForeground = badgeForeground;
        StatusBadgeBackground = badgeBackground;
        StatusBadgeBorder = badgeBorder;

        // These getters read Item directly without backing fields, so they are announced here to
        // refresh bindings after Item changes.
        OnPropertyChanged(nameof(Correlativo));
        OnPropertyChanged(nameof(Nombre));
        OnPropertyChanged(nameof(Alcance));
        OnPropertyChanged(nameof(Empresa));
        OnPropertyChanged(nameof(Estimador));
        OnPropertyChanged(nameof(MontoUf));
        OnPropertyChanged(nameof(Estado));
        OnPropertyChanged(nameof(CompanyInitial));
        OnPropertyChanged(nameof(DisplayFechaTope));
        OnPropertyChanged(nameof(DisplayMontoUf));
        OnPropertyChanged(nameof(HasQceFile));
        OnPropertyChanged(nameof(DisplayQceFileName));
    }
}
