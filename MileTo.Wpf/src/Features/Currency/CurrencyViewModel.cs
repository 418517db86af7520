/*
 * A view model for the project's budget currency and its UF and USD rates in CLP. LoadFromSession
 * copies ProjectInfo into display properties and into editable text fields written in Chilean
 * number format. Each edit sets HasPendingChanges and revalidates. TryApplyChanges parses the
 * text, may confirm replacing the active rate, and writes ProjectInfo behind an undo snapshot,
 * adding a history entry when a rate changed. It then reloads, which clears pending state. The
 * economic-indicator cache supplies suggested values that ApplyCachedRates copies into the edit
 * fields only.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.Currency;

public sealed class CurrencyViewModel : ViewModelBase, IPageWithPendingChanges, IPageWithCommitChanges
{
    private readonly BudgetProjectSession _session;
    private readonly WpfUndoService _undo;
    private readonly CurrencyConversionService _svc = new();

    private string _monedaBase = "CLP";
    private string _monedaSeleccionada = "CLP";
    private decimal _valorUfClp;
    private decimal _tipoCambioUsdClp;
    private DateTime _fechaVigencia = DateTime.Today;
    private string _editUfClp = "";
    private string _editUsdClp = "";
    private string _editFecha = "";
    private bool _hasPendingChanges;
    private string _validationError = "";

    private bool _cacheStale;
    private bool _showSuccessFeedback;
    private bool _hasValidCache;
    private decimal _cachedUfValue;
    private decimal _cachedUsdValue;
    private string _cachedUfPrompt = "";

    /// <summary>
    /// Uses comma as the decimal separator and dot for grouping, so 38123.45 formatted with N2
    /// becomes "38.123,45".
    /// </summary>
    private static readonly NumberFormatInfo ChileanNumberFormat = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };

    public CurrencyViewModel(WpfAppHost host) : this(host.Session, host.UndoService) { }

    /// <summary>
    /// Marks this constructor as the one dependency injection uses when activating the type.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public CurrencyViewModel(BudgetProjectSession session, WpfUndoService undo)
    {
        MonedasDisponibles = new ObservableCollection<string>(["CLP", "UF", "USD"]);
        Historial = new ObservableCollection<CurrencyHistoryEntry>();
        _session = session;
        _undo = undo;
        LoadFromSession();
    }

    public string MonedaBase
    {
        get => _monedaBase;
        private set => SetProperty(ref _monedaBase, value);
    }

    public string MonedaSeleccionada
    {
        get => _monedaSeleccionada;
        set
        {
            // SetProperty returns false when the value is unchanged, so reassigning the same
            // currency does not flag pending changes.
            if (!SetProperty(ref _monedaSeleccionada, value)) return;
            HasPendingChanges = true;
        }
    }

    public decimal ValorUfClp
    {
        get => _valorUfClp;
        private set
        {
            if (!SetProperty(ref _valorUfClp, value)) return;
            OnPropertyChanged(nameof(ResumenClp));
            OnPropertyChanged(nameof(ResumenUsd));
        }
    }

    public decimal TipoCambioUsdClp
    {
        get => _tipoCambioUsdClp;
        private set
        {
            if (!SetProperty(ref _tipoCambioUsdClp, value)) return;
            OnPropertyChanged(nameof(ResumenUsd));
        }
    }

    public DateTime FechaVigencia
    {
        get => _fechaVigencia;
        private set
        {
            if (!SetProperty(ref _fechaVigencia, value)) return;
            OnPropertyChanged(nameof(FechaVigenciaDisplay));
        }
    }

    public string EditUfClp
    {
        get => _editUfClp;
        set
        {
            // Every real edit both flags pending changes and revalidates, so ValidationError
            // follows the text as it is typed.
            if (!SetProperty(ref _editUfClp, value)) return;
            HasPendingChanges = true;
            ValidateEdits();
        }
    }

    public string EditUsdClp
    {
        get => _editUsdClp;
        set
        {
            if (!SetProperty(ref _editUsdClp, value)) return;
            HasPendingChanges = true;
            ValidateEdits();
        }
    }

    public string EditFecha
    {
        get => _editFecha;
        set
        {
            if (!SetProperty(ref _editFecha, value)) return;
            HasPendingChanges = true;
            ValidateEdits();
        }
    }

    public bool HasPendingChanges
    {
        get => _hasPendingChanges;
        private set => SetProperty(ref _hasPendingChanges, value);
    }

    public string ValidationError
    {
        get => _validationError;
        private set => SetProperty(ref _validationError, value);
    }

    public bool CacheStale
    {
        get => _cacheStale;
        private set => SetProperty(ref _cacheStale, value);
    }

    public bool ShowSuccessFeedback
    {
        get => _showSuccessFeedback;
        set => SetProperty(ref _showSuccessFeedback, value);
    }

    public bool HasValidCache
    {
        get => _hasValidCache;
        private set => SetProperty(ref _hasValidCache, value);
    }

    public decimal CachedUfValue
    {
        get => _cachedUfValue;
        private set => SetProperty(ref _cachedUfValue, value);
    }

    public decimal CachedUsdValue
    {
        get => _cachedUsdValue;
        private set => SetProperty(ref _cachedUsdValue, value);
    }

    public string CachedUfPrompt
    {
        get => _cachedUfPrompt;
        private set => SetProperty(ref _cachedUfPrompt, value);
    }

    /// <summary>
    /// Fills only the edit fields, going through their setters so validation runs. Nothing reaches
    /// the session until TryApplyChanges. USD is copied only when the cached value is positive, and
    /// the date is set to today.
    /// </summary>
    public void ApplyCachedRates()
    {
        if (!HasValidCache)
            return;

        EditUfClp = CachedUfValue.ToString("N2", ChileanNumberFormat);
        if (CachedUsdValue > 0)
            EditUsdClp = CachedUsdValue.ToString("N2", ChileanNumberFormat);
        EditFecha = DateTime.Today.ToString("dd/MM/yyyy");
        HasPendingChanges = true;
        ShowSuccessFeedback = false;
    }

    /// <summary>
    /// A read-only session makes TryApplyChanges return false and TryDiscardChanges a no-op.
    /// </summary>
    public bool CanEdit => !_session.IsReadOnly;

    public string ResumenClp => ValorUfClp > 0 ? $"1 UF = $ {ValorUfClp:N0} CLP" : "Sin tasa UF configurada";
    public string ResumenUsd => TipoCambioUsdClp > 0 ? $"1 USD = $ {TipoCambioUsdClp:N0} CLP" : "Sin tasa USD configurada";
    /// <summary>
    /// An unset (default) date displays as a dash.
    /// </summary>
    public string FechaVigenciaDisplay => FechaVigencia == default ? "—" : FechaVigencia.ToString("dd/MM/yyyy");

    public ObservableCollection<string> MonedasDisponibles { get; }
    public ObservableCollection<CurrencyHistoryEntry> Historial { get; }

    // ---- carga ----
    private void LoadFromSession()
    {
        // Called from the constructor and after every apply or discard, so it also resets pending
        // and validation state.
        var info = _session.ProjectInfo;
        MonedaBase = _svc.NormalizeCurrency(info.MonedaPresupuesto);
        // The backing field is written directly and notified manually, so loading does not trip
        // the setter's pending-changes flag; the edit fields at 280–285 follow the same pattern.
        _monedaSeleccionada = MonedaBase;
        OnPropertyChanged(nameof(MonedaSeleccionada));

        ValorUfClp = info.ValorUfClp;
        TipoCambioUsdClp = info.TipoCambioUsdClp;
        // A default stored date falls back to today.
        FechaVigencia = info.FechaTipoCambio == default ? DateTime.Today : info.FechaTipoCambio;

        // A zero or negative stored rate leaves its edit field empty.
        _editUfClp = ValorUfClp > 0 ? ValorUfClp.ToString("N2", ChileanNumberFormat) : "";
        _editUsdClp = TipoCambioUsdClp > 0 ? TipoCambioUsdClp.ToString("N2", ChileanNumberFormat) : "";
        _editFecha = FechaVigencia.ToString("dd/MM/yyyy");
        OnPropertyChanged(nameof(EditUfClp));
        OnPropertyChanged(nameof(EditUsdClp));
        OnPropertyChanged(nameof(EditFecha));
        HasPendingChanges = false;
        ValidationError = "";

        var c = MileTo.Infrastructure.EconomicIndicatorCache.TryRead();
        // A missing cache counts as stale. A valid cache also requires a positive UF, while a zero
        // USD is allowed.
        CacheStale = c is null || MileTo.Infrastructure.EconomicIndicatorCache.IsStale(c.FetchedAt);
        HasValidCache = c is not null && !CacheStale && c.UfClp > 0;
        CachedUfValue = c?.UfClp ?? 0m;
        CachedUsdValue = c?.UsdClp ?? 0m;
        CachedUfPrompt = HasValidCache
            ? $"Cargar valor sugerido del Banco Central ($ {CachedUfValue:N0})"
            : "";
        RefreshHistorial(info);
    }

    private void RefreshHistorial(ProjectInfoRow info)
    {
        Historial.Clear();
        if (info.HistorialTasas is null) return;
        // Rebuilt from scratch with the newest entries first.
        foreach (var h in info.HistorialTasas.OrderByDescending(e => e.Fecha))
            Historial.Add(new CurrencyHistoryEntry(h.Fecha, h.UfClp, h.UsdClp, h.Activa));
    }

    // ---- aplicar / descartar ----
    public bool TryApplyChanges()
    {
        if (!CanEdit) return false;
        // Validation runs again here so the decision uses the current text, not an earlier result.
        ValidateEdits();
        if (!string.IsNullOrWhiteSpace(ValidationError)) return false;

        // An empty field parses to null and becomes 0 below, so clearing a field sets that rate to
        // 0. An empty or unparseable date returns false without setting a message.
        var nuevaUf = ParseDecimal(_editUfClp);
        var nuevoUsd = ParseDecimal(_editUsdClp);
        var nuevaFecha = ParseDate(_editFecha);
        if (nuevaFecha is null) return false;

        var moneda = _svc.NormalizeCurrency(MonedaSeleccionada);
        // USD as the budget currency needs both rates present and positive.
        if (moneda == "USD" && (nuevaUf is null or <= 0 || nuevoUsd is null or <= 0))
        {
            ValidationError = "Para usar USD debes indicar UF en CLP y dólar observado.";
            return false;
        }

        var ufEfectiva = nuevaUf ?? 0m;
        var usdEfectivo = nuevoUsd ?? 0m;
        // Compared against the stored values. This decides both the confirmation prompt and
        // whether a history entry is added.
        var cambioTasa = ufEfectiva != _session.ProjectInfo.ValorUfClp || usdEfectivo != _session.ProjectInfo.TipoCambioUsdClp;

        // The prompt appears only when a UF rate already exists, so the first rate is set without
        // asking. Declining returns false with nothing changed.
        if (cambioTasa && _session.ProjectInfo.ValorUfClp > 0)
        {
            if (!WpfDialogService.Confirm(
                    "Reemplazar tasa vigente",
                    $"Esto reemplazará la tasa activa:\n  UF: $ {_session.ProjectInfo.ValorUfClp:N0}\n  USD: $ {_session.ProjectInfo.TipoCambioUsdClp:N0}\n\n¿Continuar?",
                    destructive: true))
                return false;
        }

        // The snapshot is taken before any mutation so undo restores the prior ProjectInfo.
        var snap = _session.CreateSnapshot();
        var info = _session.ProjectInfo;
        // A currency change with identical rates still gets an undo step but adds no history
        // entry.
        info.MonedaPresupuesto = moneda;

        if (cambioTasa)
        {
            // The history list is created on demand. Every older entry is deactivated, leaving the
            // new entry as the active one.
            info.HistorialTasas ??= [];
            if (info.HistorialTasas.Count > 0)
            {
                foreach (var h in info.HistorialTasas) h.Activa = false;
            }
            info.HistorialTasas.Add(new TasaCambioHistorialRow
            {
                Fecha = nuevaFecha.Value,
                UfClp = ufEfectiva,
                UsdClp = usdEfectivo,
                Activa = true
            });
        }

        info.ValorUfClp = ufEfectiva;
        info.TipoCambioUsdClp = usdEfectivo;
        info.FechaTipoCambio = nuevaFecha.Value;
        _undo.PushSnapshot(snap, "Actualizar tasas de cambio");
        _session.MarkDirty();
        // Reloading re-formats the edit text, for example "38123,5" becomes "38.123,50", and
        // clears HasPendingChanges.
        LoadFromSession();
        ShowSuccessFeedback = true;
        return true;
    }

    public bool TryDiscardChanges()
    {
        // In a read-only session there is nothing to discard, and the method still reports
        // success.
        if (!CanEdit) return true;
        LoadFromSession();
        ShowSuccessFeedback = false;
        return true;
    }

    /// <summary>
    /// The checks run in order and the first failure wins. Empty fields always pass here, so
    /// emptiness is handled by TryApplyChanges.
    /// </summary>
    private void ValidateEdits()
    {
        var uf = ParseDecimal(_editUfClp);
        var usd = ParseDecimal(_editUsdClp);
        var fecha = ParseDate(_editFecha);

        if (_editUfClp.Length > 0 && uf is null)
        {
            ValidationError = "Valor UF inválido.";
            return;
        }
        if (uf is <= 0 && _editUfClp.Length > 0)
        {
            ValidationError = "El valor UF debe ser mayor que cero.";
            return;
        }
        if (_editUsdClp.Length > 0 && usd is null)
        {
            ValidationError = "Valor USD inválido.";
            return;
        }
        if (usd is <= 0 && _editUsdClp.Length > 0)
        {
            ValidationError = "El valor USD debe ser mayor que cero.";
            return;
        }
        if (_editFecha.Length > 0 && fecha is null)
        {
            ValidationError = "Fecha inválida. Use dd/MM/yyyy.";
            return;
        }
        ValidationError = "";
    }

    private static decimal? ParseDecimal(string s)
    {
        // Dots are dropped as group separators, then the comma becomes the invariant decimal
        // point, so "38.123,45" parses as 38123.45 and "38.5" as 385. NumberStyles.Any also
        // accepts a sign, so negatives parse and are rejected by ValidateEdits.
        s = s.Replace(".", "").Replace(",", ".");
        return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>
    /// The exact dd/MM/yyyy form is tried first, then a general parse under the current culture.
    /// </summary>
    private static DateTime? ParseDate(string s)
        => DateTime.TryParseExact(s, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : DateTime.TryParse(s, out var d2) ? d2 : null;
}

/// <summary>
/// One row of the history grid, with dates as dd/MM/yyyy and amounts rounded to whole pesos by N0.
/// </summary>
public sealed record CurrencyHistoryEntry(
    DateTime Fecha,
    decimal UfClp,
    decimal UsdClp,
    bool Activa)
{
    public string FechaDisplay => Fecha.ToString("dd/MM/yyyy");
    public string UfDisplay => $"$ {UfClp:N0}";
    public string UsdDisplay => $"$ {UsdClp:N0}";
    public string EstadoDisplay => Activa ? "Activa" : "Histórica";
}
