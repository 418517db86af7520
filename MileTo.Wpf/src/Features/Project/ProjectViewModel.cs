/*
 * Edits the open project's identity, money, commercial, scope, team and condition settings through
 * an editable snapshot, and compares it with a cloned baseline to know when changes are pending.
 * Load must run first: it fills the snapshot from projectEdit, clones it as the baseline and
 * rebuilds the condition rows. Property setters write into the snapshot, raise change events for
 * the labels that depend on them, and call NotifyDirty so Save, Cancel and the shell chrome
 * update. Save validates the snapshot, applies it, records an audit entry when commercial values
 * changed and takes a new baseline. AdjudicarObra chains a state change, Save and a frozen
 * version, then asks the shell to save the file.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using MileTo.Infrastructure;
using MileTo.Wpf.Controls;
using MileTo.Wpf.Features.Delivery;
using MileTo.Wpf.Features.Dashboard;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.Project;

/// <summary>
/// Page view model for the project settings screen. It implements the pending-changes, commit and
/// refresh interfaces, so the shell can discard changes, apply them or reload the page through
/// TryDiscardChanges, TryApplyChanges and Refresh.
/// </summary>
public sealed class ProjectViewModel : ViewModelBase, IPageWithPendingChanges, IPageWithCommitChanges, IRefreshablePage
{
    private readonly IShellNavigationHost shell;
    private readonly BudgetProjectSession session;
    private readonly IProjectWorkspaceService projectWorkspace;
    private readonly ProjectAuditRecorder audit;
    private readonly IPermissionService permissions;
    private readonly IProjectEditWorkspaceService projectEdit;
    private readonly IUserPreferencesStore preferencesStore;
    /// <summary>
    /// Working copy that every bound property reads and writes. Load replaces the whole instance.
    /// It starts as a new object so getters have something to read before the first Load.
    /// </summary>
    private ProjectEditSnapshot snapshot = new();
    /// <summary>
    /// Clone of the snapshot taken at Load and after each successful Save. While it is null (no
    /// project open), HasPendingChanges is false whatever the snapshot holds.
    /// </summary>
    private ProjectEditSnapshot? baseline;
    private string validationSummary = string.Empty;
    private bool showEmptyState = true;
    /// <summary>
    /// Current page section. The SelectedSection setter folds "identidad" and "comercial" into this
    /// same value.
    /// </summary>
    private string selectedSection = "proyectofinanzas";
    /// <summary>
    /// Row picked in the conditions grid. RemoveCondition acts on it, and its command is enabled
    /// only while it is non-null.
    /// </summary>
    private OfferCommercialConditionRowVm? selectedCondition;

    /// <summary>
    /// Editable rows behind CommercialConditionsText. Each row is hooked to OnConditionRowChanged,
    /// so editing any cell rebuilds the text. Rows must be unhooked before they are removed or
    /// cleared.
    /// </summary>
    public ObservableCollection<OfferCommercialConditionRowVm> Conditions { get; } = new();
    /// <summary>
    /// Set by Load from session.ProjectInfo. It keeps "No disponible" when the stored date is
    /// DateTime.MinValue.
    /// </summary>
    public string FechaCreacionLabel { get; private set; } = "No disponible";
    public string FechaModificacionLabel { get; private set; } = "No disponible";
    /// <summary>
    /// Rebuilt by ReloadAuditEntries during each Load from the audit recorder's recent entries.
    /// </summary>
    public ObservableCollection<ProjectAuditEntryVm> AuditEntries { get; } = new();


    /// <summary>
    /// Convenience constructor that pulls every service from the app host and passes the host's
    /// preferences store to the main constructor.
    /// </summary>
    public ProjectViewModel(IShellNavigationHost shell, WpfAppHost host)
        : this(shell, host.Session, host.ProjectWorkspace, host.Audit, host.Permissions, host.ProjectEdit, host.UserPreferencesStore)
    {
    }


    /// <summary>
    /// Marks this overload as the one dependency injection picks through ActivatorUtilities. Only
    /// the preferences store is optional.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public ProjectViewModel(
        IShellNavigationHost shell,
        BudgetProjectSession session,
        IProjectWorkspaceService projectWorkspace,
        ProjectAuditRecorder audit,
        IPermissionService permissions,
        IProjectEditWorkspaceService projectEdit,
        IUserPreferencesStore? preferencesStore = null)
    {
        this.shell = shell;
        this.session = session;
        this.projectWorkspace = projectWorkspace;
        this.audit = audit;
        this.permissions = permissions;
        this.projectEdit = projectEdit;
        // The store is resolved in three steps: the injected one, then the running host's store,
        // then a new UserPreferencesStore. A preferences store is therefore always available to
        // ApplyPreferencesDefaults.
        this.preferencesStore = preferencesStore
            ?? WpfAppHost.Current?.UserPreferencesStore
            ?? new UserPreferencesStore();
        // Save and Cancel are enabled only when a project is shown, the session is writable and
        // the snapshot differs from the baseline. Their state is refreshed by explicit
        // RaiseCanExecuteChanged calls in NotifyDirty, Save and Cancel.
        SaveCommand = new RelayCommand(Save, () => HasPendingChanges && !ShowEmptyState && !session.IsReadOnly);
        CancelCommand = new RelayCommand(Cancel, () => HasPendingChanges && !ShowEmptyState && !session.IsReadOnly);
        // The returned task is discarded, so the command returns before the open dialog or the
        // load finishes.
        OpenProjectCommand = new RelayCommand(() => _ = shell.OpenProjectAsync());
        // PDF export needs only a shown project and the export permission, so it stays available
        // in a read-only session.
        GenerateFichaPdfCommand = new RelayCommand(GenerateFichaPdf, () => !ShowEmptyState && permissions.CanExportDocuments);
        SelectSectionCommand = new RelayCommand<string>(SelectSection);
        AdjudicarObraCommand = new RelayCommand(AdjudicarObra, () => !ShowEmptyState && !session.IsReadOnly);
        SetEstadoCommand = new RelayCommand<string>(SetEstado, _ => !ShowEmptyState && !session.IsReadOnly);
        SetCommercialModelCommand = new RelayCommand<string>(SetCommercialModel, _ => !ShowEmptyState && !session.IsReadOnly);
        ApplyCommercialProfileCommand = new RelayCommand<string>(ApplyCommercialProfile, _ => !ShowEmptyState && !session.IsReadOnly);
        SetApuCostingModeCommand = new RelayCommand<string>(SetApuCostingMode, _ => !ShowEmptyState && !session.IsReadOnly);
        SelectMonedaCommand = new RelayCommand<string>(SelectMoneda, _ => !ShowEmptyState && !session.IsReadOnly);
        ApplyPreferencesDefaultsCommand = new RelayCommand(ApplyPreferencesDefaults, () => !ShowEmptyState && !session.IsReadOnly);
        // These commands use CanEdit, which is the same rule as the predicates above: a project
        // must be shown and the session must not be read-only.
        LoadScopeResidentialCommand = new RelayCommand(LoadScopeResidential, () => CanEdit);
        LoadScopeCommercialCommand = new RelayCommand(LoadScopeCommercial, () => CanEdit);
        LoadScopeIndustrialCommand = new RelayCommand(LoadScopeIndustrial, () => CanEdit);
        // Clearing also needs non-blank text. The ScopeText setter re-raises this predicate
        // whenever the text changes.
        ClearScopeCommand = new RelayCommand(ClearScope, () => CanEdit && !string.IsNullOrWhiteSpace(ScopeText));
        // Copying needs no edit rights, so it also works in a read-only session, as long as there
        // is text.
        CopyScopeCommand = new RelayCommand(CopyScope, () => !string.IsNullOrWhiteSpace(ScopeText));
        LoadExclusionsStandardCommand = new RelayCommand(LoadExclusionsStandard, () => CanEdit);
        LoadExclusionsCivilCommand = new RelayCommand(LoadExclusionsCivil, () => CanEdit);
        ClearExclusionsCommand = new RelayCommand(ClearExclusions, () => CanEdit && !string.IsNullOrWhiteSpace(ExclusionsText));
        CopyExclusionsCommand = new RelayCommand(CopyExclusions, () => !string.IsNullOrWhiteSpace(ExclusionsText));
        LoadConditionsDefaultCommand = new RelayCommand(LoadConditionsDefault, () => CanEdit);
        LoadConditionsDirectCommand = new RelayCommand(LoadConditionsDirect, () => CanEdit);
        AddConditionCommand = new RelayCommand(AddCondition, () => CanEdit);
        RemoveConditionCommand = new RelayCommand(RemoveCondition, () => CanEdit && SelectedCondition != null);
        // Clear is enabled when there are rows or when raw condition text exists without rows, so
        // both forms can be wiped.
        ClearConditionsCommand = new RelayCommand(ClearConditions, () => CanEdit && (Conditions.Count > 0 || !string.IsNullOrWhiteSpace(CommercialConditionsText)));
        CopyConditionsCommand = new RelayCommand(CopyConditions, () => Conditions.Count > 0 || !string.IsNullOrWhiteSpace(CommercialConditionsText));
        SetCurrentUserAsEstimatorCommand = new RelayCommand(SetCurrentUserAsEstimator, () => CanEdit);
        SetUserRoleCommand = new RelayCommand<string>(SetUserRole, _ => CanEdit);
    }

    public ICommand SetApuCostingModeCommand { get; }
    public ICommand SelectMonedaCommand { get; }
    public ICommand ApplyPreferencesDefaultsCommand { get; }

    public ICommand LoadScopeResidentialCommand { get; }
    public ICommand LoadScopeCommercialCommand { get; }
    public ICommand LoadScopeIndustrialCommand { get; }
    public ICommand ClearScopeCommand { get; }
    public ICommand CopyScopeCommand { get; }
    public ICommand LoadExclusionsStandardCommand { get; }
    public ICommand LoadExclusionsCivilCommand { get; }
    public ICommand ClearExclusionsCommand { get; }
    public ICommand CopyExclusionsCommand { get; }

    public ICommand LoadConditionsDefaultCommand { get; }
    public ICommand LoadConditionsDirectCommand { get; }
    public ICommand AddConditionCommand { get; }
    public ICommand RemoveConditionCommand { get; }
    public ICommand ClearConditionsCommand { get; }
    public ICommand CopyConditionsCommand { get; }
    public ICommand SetCurrentUserAsEstimatorCommand { get; }
    public ICommand SetUserRoleCommand { get; }

    /// <summary>
    /// N0 formats the length with thousand grouping in the current culture. A null text counts as 0
    /// characters.
    /// </summary>
    public string ScopeLengthSummary => $"{(ScopeText?.Length ?? 0):N0} caracteres";
    public string ExclusionsLengthSummary => $"{(ExclusionsText?.Length ?? 0):N0} caracteres";
    public string ConditionsLengthSummary => $"{(CommercialConditionsText?.Length ?? 0):N0} caracteres";
    public string ConditionsCountSummary => $"{Conditions.Count:N0} condiciones";
    /// <summary>
    /// Rows take priority over raw text. For example, 3 rows and a 120-character text give "3
    /// cláusula(s) · 120 caracteres". With no rows but some text, only the length is shown. With
    /// neither, it shows "Sin especificar".
    /// </summary>
    public string ConditionsSummary => Conditions.Count > 0
        ? $"{Conditions.Count} cláusula(s) · {ConditionsLengthSummary}"
        : (!string.IsNullOrWhiteSpace(CommercialConditionsText) ? ConditionsLengthSummary : "Sin especificar");

    public string AuditCountSummary => $"{AuditEntries.Count:N0} registros de actividad persistidos en .qce";

    /// <summary>
    /// True when no project is open. Load sets it from projectWorkspace.HasOpenProject, and every
    /// edit predicate reads it.
    /// </summary>
    public bool ShowEmptyState
    {
        get => showEmptyState;
        set
        {
            // SetProperty returns false when the value is unchanged, and then no command state or
            // CanEdit event is raised.
            if (!SetProperty(ref showEmptyState, value))
            {
                return;
            }

            ((RelayCommand)SaveCommand).RaiseCanExecuteChanged();
            ((RelayCommand)CancelCommand).RaiseCanExecuteChanged();
            ((RelayCommand)ApplyPreferencesDefaultsCommand).RaiseCanExecuteChanged();
            ((RelayCommand)LoadScopeResidentialCommand).RaiseCanExecuteChanged();
            ((RelayCommand)LoadScopeCommercialCommand).RaiseCanExecuteChanged();
            ((RelayCommand)LoadScopeIndustrialCommand).RaiseCanExecuteChanged();
            ((RelayCommand)ClearScopeCommand).RaiseCanExecuteChanged();
            ((RelayCommand)CopyScopeCommand).RaiseCanExecuteChanged();
            ((RelayCommand)LoadExclusionsStandardCommand).RaiseCanExecuteChanged();
            ((RelayCommand)LoadExclusionsCivilCommand).RaiseCanExecuteChanged();
            ((RelayCommand)ClearExclusionsCommand).RaiseCanExecuteChanged();
            ((RelayCommand)CopyExclusionsCommand).RaiseCanExecuteChanged();
            ((RelayCommand)SetCurrentUserAsEstimatorCommand).RaiseCanExecuteChanged();
            // CanEdit is computed from this field, so bindings on it must be told when the field
            // changes.
            OnPropertyChanged(nameof(CanEdit));
        }
    }

    /// <summary>
    /// Computed on each read. A change in session.IsReadOnly is picked up only when something
    /// raises CanEdit, as NotifyAll does.
    /// </summary>
    public bool CanEdit => !showEmptyState && !session.IsReadOnly;

    /// <summary>
    /// True only while Load runs. Since it is an auto-property, Load raises its change event by
    /// hand before and after.
    /// </summary>
    public bool IsLoading { get; private set; }

    public string Nombre
    {
        get => snapshot.Nombre;
        // The setter does not compare old and new values, so every assignment reports dirty.
        // HasPendingChanges still compares content, so writing back the same value leaves it
        // false.
        set
        {
            snapshot.Nombre = value;
            OnPropertyChanged();
            // HasProjectName depends on Nombre and would otherwise show a stale value.
            OnPropertyChanged(nameof(HasProjectName));
            NotifyDirty();
        }
    }

    public string Cliente
    {
        get => snapshot.Cliente;
        set
        {
            snapshot.Cliente = value;
            OnPropertyChanged();
            // ClienteChip is built from Cliente, so it is re-raised together with it.
            OnPropertyChanged(nameof(ClienteChip));
            NotifyDirty();
        }
    }

    public string Ubicacion
    {
        get => snapshot.Ubicacion;
        set { snapshot.Ubicacion = value; OnPropertyChanged(); NotifyDirty(); }
    }

    public string TipoProyecto
    {
        get => snapshot.TipoProyecto;
        set { snapshot.TipoProyecto = value; OnPropertyChanged(); NotifyDirty(); }
    }

    public string UsuarioNombre
    {
        get => snapshot.UsuarioNombre;
        set { snapshot.UsuarioNombre = value; OnPropertyChanged(); NotifyDirty(); }
    }

    public string UsuarioRol
    {
        get => snapshot.UsuarioRol;
        set { snapshot.UsuarioRol = value; OnPropertyChanged(); NotifyDirty(); }
    }

    public string MonedaPresupuesto
    {
        get => snapshot.MonedaPresupuesto;
        // Along with the value itself, this raises the chip and all four currency flags so the
        // selected currency button moves.
        set
        {
            snapshot.MonedaPresupuesto = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(MonedaChip));
            OnPropertyChanged(nameof(IsMonedaUf));
            OnPropertyChanged(nameof(IsMonedaClp));
            OnPropertyChanged(nameof(IsMonedaUsd));
            OnPropertyChanged(nameof(IsMonedaEur));
            NotifyDirty();
        }
    }

    /// <summary>
    /// The flags compare without case. Any code other than these four leaves all of them false, and
    /// MonedaChip then shows the raw value.
    /// </summary>
    public bool IsMonedaUf => string.Equals(MonedaPresupuesto, "UF", StringComparison.OrdinalIgnoreCase);
    public bool IsMonedaClp => string.Equals(MonedaPresupuesto, "CLP", StringComparison.OrdinalIgnoreCase);
    public bool IsMonedaUsd => string.Equals(MonedaPresupuesto, "USD", StringComparison.OrdinalIgnoreCase);
    public bool IsMonedaEur => string.Equals(MonedaPresupuesto, "EUR", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank input is ignored. Other input is trimmed and upper-cased before it is stored, so " usd
    /// " becomes "USD" and sets IsMonedaUsd.
    /// </summary>
    private void SelectMoneda(string? moneda)
    {
        if (string.IsNullOrWhiteSpace(moneda)) return;
        MonedaPresupuesto = moneda.Trim().ToUpperInvariant();
    }

    public string EstadoPresupuesto
    {
        get => snapshot.EstadoPresupuesto;
        set
        {
            snapshot.EstadoPresupuesto = value;
            OnPropertyChanged();
            // The four estado flags are computed from this value and are raised together through
            // NotifyEstadoFlags.
            NotifyEstadoFlags();
            NotifyDirty();
        }
    }

    public string ValorUfClpText
    {
        // Shown with the fixed es-CL culture, for example 37123.5 becomes "37.123,50". A value of
        // zero or less shows as an empty box.
        get => snapshot.ValorUfClp > 0 ? snapshot.ValorUfClp.ToString("N2", MoneyCulture) : "";
        set
        {
            // The text is read as es-CL. All dots are dropped as thousand separators and the comma
            // becomes the decimal point before invariant parsing. "37.123,50" gives 37123.50,
            // while "1.5" gives 15. Blank input resets the value to 0. Any other unparseable text
            // keeps the old value, but the change and dirty events are still raised.
            if (decimal.TryParse(value.Replace(".", "").Replace(",", "."),
                NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                snapshot.ValorUfClp = parsed;
            else if (string.IsNullOrWhiteSpace(value))
                snapshot.ValorUfClp = 0m;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ValorUfClpDisplay));
            OnPropertyChanged(nameof(ValorUfClpShort));
            NotifyDirty();
        }
    }

    public string TipoCambioUsdText
    {
        // Same es-CL display and parsing rules as ValorUfClpText. A rate of 0 shows as an empty
        // box.
        get => snapshot.TipoCambioUsdClp > 0 ? snapshot.TipoCambioUsdClp.ToString("N2", MoneyCulture) : "";
        set
        {
            if (decimal.TryParse(value.Replace(".", "").Replace(",", "."),
                NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                snapshot.TipoCambioUsdClp = parsed;
            else if (string.IsNullOrWhiteSpace(value))
                snapshot.TipoCambioUsdClp = 0m;
            OnPropertyChanged();
            NotifyDirty();
        }
    }

    public string TipoCambioEurText
    {
        // Same es-CL display and parsing rules as ValorUfClpText, applied to the euro rate.
        get => snapshot.TipoCambioEurClp > 0 ? snapshot.TipoCambioEurClp.ToString("N2", MoneyCulture) : "";
        set
        {
            if (decimal.TryParse(value.Replace(".", "").Replace(",", "."),
                NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                snapshot.TipoCambioEurClp = parsed;
            else if (string.IsNullOrWhiteSpace(value))
                snapshot.TipoCambioEurClp = 0m;
            OnPropertyChanged();
            NotifyDirty();
        }
    }

    public string GastosGeneralesText
    {
        // Percentages are shown in the current culture with one decimal, unlike the money fields,
        // which use the fixed es-CL culture.
        get => snapshot.GastosGeneralesPct.ToString("N1", CultureInfo.CurrentCulture);
        set
        {
            // Only the comma is turned into a dot, so both "12,5" and "12.5" parse as 12.5. Blank
            // or unparseable text keeps the previous percentage.
            if (decimal.TryParse(value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var p))
                snapshot.GastosGeneralesPct = p;
            OnPropertyChanged();
            OnPropertyChanged(nameof(GastosGeneralesKpi));
            // The markup ratio and its subtext are built from GG and utilidad, so both are
            // re-raised here and in UtilidadText.
            OnPropertyChanged(nameof(MarkupRatioText));
            OnPropertyChanged(nameof(MarkupSubtext));
            NotifyDirty();
        }
    }

    public string UtilidadText
    {
        get => snapshot.UtilidadPct.ToString("N1", CultureInfo.CurrentCulture);
        set
        {
            if (decimal.TryParse(value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var p))
                snapshot.UtilidadPct = p;
            OnPropertyChanged();
            OnPropertyChanged(nameof(UtilidadKpi));
            OnPropertyChanged(nameof(MarkupRatioText));
            OnPropertyChanged(nameof(MarkupSubtext));
            NotifyDirty();
        }
    }

    public string RiesgoText
    {
        get => snapshot.RiesgoPct.ToString("N1", CultureInfo.CurrentCulture);
        // Same parsing as GastosGeneralesText. No derived label uses riesgo, so only this property
        // and the dirty state are raised.
        set { if (decimal.TryParse(value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var p)) snapshot.RiesgoPct = p; OnPropertyChanged(); NotifyDirty(); }
    }

    public string DescuentoText
    {
        get => snapshot.DescuentoPct.ToString("N1", CultureInfo.CurrentCulture);
        // Same parsing as GastosGeneralesText. Descuento does not feed MarkupRatio, which uses
        // only GG and utilidad.
        set { if (decimal.TryParse(value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var p)) snapshot.DescuentoPct = p; OnPropertyChanged(); NotifyDirty(); }
    }

    public bool OcultarGgYUtilidadEnResumen
    {
        get => snapshot.OcultarGgYUtilidadEnResumen;
        // This is the only boolean field setter with an equality guard, so setting the same value
        // raises nothing.
        set { if (snapshot.OcultarGgYUtilidadEnResumen != value) { snapshot.OcultarGgYUtilidadEnResumen = value; OnPropertyChanged(); NotifyDirty(); } }
    }

    public bool AllowPartidaCommercialOverrides
    {
        get => snapshot.AllowPartidaCommercialOverrides;
        set { snapshot.AllowPartidaCommercialOverrides = value; OnPropertyChanged(); NotifyDirty(); }
    }

    public CommercialCostingModel CommercialModel => snapshot.CommercialModel;
    public string CommercialModelName => CommercialCostingCatalog.DisplayName(snapshot.CommercialModel);
    public string CommercialProfileName => CommercialCostingCatalog.DisplayName(snapshot.CommercialProfile);
    /// <summary>
    /// Any model outside the four listed falls back to the APU formula text.
    /// </summary>
    public string CommercialFormulaSummary => snapshot.CommercialModel switch
    {
        CommercialCostingModel.Apu => "Costo técnico + riesgo + GG + utilidad − descuento + IVA.",
        CommercialCostingModel.UnitPrice => "Cantidad contractual × precio unitario, con la política comercial del proyecto.",
        CommercialCostingModel.LumpSum => "Monto global de la partida; la cantidad no modifica el total, con la política comercial del proyecto.",
        CommercialCostingModel.TimeAndMaterials => "Horas × tarifa + materiales + gastos reembolsables, con la política comercial del proyecto.",
        _ => "Costo técnico + riesgo + GG + utilidad − descuento + IVA."
    };
    /// <summary>
    /// Reads the per-partida rules from session.ProjectInfo, not from the snapshot, so edits in
    /// this page do not change it. A null list counts as empty, and the pattern also skips null
    /// entries. For example, 3 exceptions with one failing Validate give "3 partida(s) usa(n)
    /// excepción; 1 requiere(n) completar datos antes de exportar."
    /// </summary>
    public string CommercialExceptionsSummary
    {
        get
        {
            var exceptions = (session.ProjectInfo.CommercialPartidaRules ?? new List<CommercialPartidaRule>())
                .Where(x => x is { UseProjectModel: false })
                .ToList();
            if (exceptions.Count == 0)
            {
                return "Todas las partidas heredan el modelo del proyecto.";
            }

            var invalid = exceptions.Count(x => x.Validate().Count > 0);
            return invalid == 0
                ? $"{exceptions.Count:N0} partida(s) usa(n) una excepción comercial completa."
                : $"{exceptions.Count:N0} partida(s) usa(n) excepción; {invalid:N0} requiere(n) completar datos antes de exportar.";
        }
    }
    public bool IsCommercialModelApu => snapshot.CommercialModel == CommercialCostingModel.Apu;
    public bool IsCommercialModelUnitPrice => snapshot.CommercialModel == CommercialCostingModel.UnitPrice;
    public bool IsCommercialModelLumpSum => snapshot.CommercialModel == CommercialCostingModel.LumpSum;
    public bool IsCommercialModelTimeAndMaterials => snapshot.CommercialModel == CommercialCostingModel.TimeAndMaterials;

    public string MetrosCuadradosText
    {
        // Area uses the same es-CL formatting and dot-stripping parser as the money fields. Blank
        // input resets it to 0.
        get => snapshot.MetrosCuadrados > 0 ? snapshot.MetrosCuadrados.ToString("N2", MoneyCulture) : "";
        set
        {
            if (decimal.TryParse(value.Replace(".", "").Replace(",", "."),
                NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                snapshot.MetrosCuadrados = parsed;
            else if (string.IsNullOrWhiteSpace(value))
                snapshot.MetrosCuadrados = 0m;
            OnPropertyChanged();
            OnPropertyChanged(nameof(RatioM2Subtext));
            OnPropertyChanged(nameof(SuperficieM2Formatted));
            NotifyDirty();
        }
    }

    public string IvaPctText
    {
        // Same current-culture display and comma-to-dot parsing as the other percentages. IvaKpi
        // is re-raised alongside it.
        get => snapshot.IvaPct.ToString("N1", CultureInfo.CurrentCulture);
        set
        {
            if (decimal.TryParse(value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var p))
                snapshot.IvaPct = p;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IvaKpi));
            NotifyDirty();
        }
    }

    public string ScopeText
    {
        get => snapshot.ScopeText;
        set
        {
            // The clear and copy predicates test this text, so they are re-evaluated on every
            // change.
            snapshot.ScopeText = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ScopeLengthSummary));
            ((RelayCommand)ClearScopeCommand).RaiseCanExecuteChanged();
            ((RelayCommand)CopyScopeCommand).RaiseCanExecuteChanged();
            NotifyDirty();
        }
    }

    public string ExclusionsText
    {
        get => snapshot.ExclusionsText;
        set
        {
            snapshot.ExclusionsText = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ExclusionsLengthSummary));
            ((RelayCommand)ClearExclusionsCommand).RaiseCanExecuteChanged();
            ((RelayCommand)CopyExclusionsCommand).RaiseCanExecuteChanged();
            NotifyDirty();
        }
    }

    public OfferCommercialConditionRowVm? SelectedCondition
    {
        get => selectedCondition;
        // The remove predicate needs a selection, so its state is refreshed only when the
        // selection actually changes.
        set
        {
            if (SetProperty(ref selectedCondition, value))
            {
                ((RelayCommand)RemoveConditionCommand).RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Assigning this text does not rebuild the Conditions rows. Rows are parsed from text only in
    /// LoadConditionsFromText, and rows write the text through SyncConditionsToText.
    /// </summary>
    public string CommercialConditionsText
    {
        get => snapshot.CommercialConditionsText;
        set
        {
            snapshot.CommercialConditionsText = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ConditionsLengthSummary));
            OnPropertyChanged(nameof(ConditionsSummary));
            ((RelayCommand)ClearConditionsCommand).RaiseCanExecuteChanged();
            ((RelayCommand)CopyConditionsCommand).RaiseCanExecuteChanged();
            NotifyDirty();
        }
    }

    public string ValidityDaysText
    {
        get => snapshot.ValidityDays.ToString(CultureInfo.CurrentCulture);
        set
        {
            // int.TryParse uses the current culture. Text that is not an integer keeps the
            // previous number of days.
            if (int.TryParse(value, out var days)) snapshot.ValidityDays = days;
            OnPropertyChanged();
            NotifyDirty();
        }
    }

    /// <summary>
    /// Comes from the session rather than the snapshot, so it is refreshed only through NotifyAll
    /// during Load.
    /// </summary>
    public string ArchivoProyectoLabel => string.IsNullOrWhiteSpace(session.CurrentProjectPath)
        ? "Sin archivo guardado"
        : session.CurrentProjectPath;

    /// <summary>
    /// Path.GetFileName keeps only the last segment of the path, for example "Obra.qce" from a full
    /// path.
    /// </summary>
    public string ArchivoProyectoShortLabel => string.IsNullOrWhiteSpace(session.CurrentProjectPath)
        ? "Sin archivo guardado"
        : Path.GetFileName(session.CurrentProjectPath);

    public string GastosGeneralesKpi => snapshot.GastosGeneralesPct.ToString("N1", CultureInfo.CurrentCulture) + "%";
    public string UtilidadKpi => snapshot.UtilidadPct.ToString("N1", CultureInfo.CurrentCulture) + "%";
    public string IvaKpi => snapshot.IvaPct.ToString("N1", CultureInfo.CurrentCulture) + "%";

    /// <summary>
    /// GG and utilidad compound rather than add. With GG 10 and utilidad 18, the ratio is 1.10 ×
    /// 1.18 = 1.298, shown as "1.298x". Riesgo, descuento and IVA are not part of it.
    /// </summary>
    public decimal MarkupRatio => (1m + snapshot.GastosGeneralesPct / 100m) * (1m + snapshot.UtilidadPct / 100m);
    public string MarkupRatioText => $"{MarkupRatio:N3}x";
    public string MarkupSubtext => $"(GG {snapshot.GastosGeneralesPct:N1}% × Utilidad {snapshot.UtilidadPct:N1}%)";

    /// <summary>
    /// N0 drops the decimals with es-CL grouping, for example 37123.45 becomes "$37.123 CLP".
    /// </summary>
    public string ValorUfClpDisplay => snapshot.ValorUfClp > 0
        ? "$" + snapshot.ValorUfClp.ToString("N0", MoneyCulture) + " CLP"
        : "No asignado";

    public string ValorUfClpShort => snapshot.ValorUfClp > 0
        ? "$" + snapshot.ValorUfClp.ToString("N0", MoneyCulture)
        : "—";

    /// <summary>
    /// The area is rounded to whole square metres with es-CL grouping, and a value of zero or less
    /// gives the "no definida" text.
    /// </summary>
    public string RatioM2Subtext => snapshot.MetrosCuadrados > 0
        ? "Superficie: " + snapshot.MetrosCuadrados.ToString("N0", MoneyCulture) + " m²"
        : "Superficie no definida";

    public string SuperficieM2Formatted => snapshot.MetrosCuadrados > 0
        ? snapshot.MetrosCuadrados.ToString("N0", MoneyCulture) + " m²"
        : "—";

    public string ClienteChip => !string.IsNullOrWhiteSpace(Cliente)
        ? "Cliente · " + Cliente
        : "Sin cliente";

    public string MonedaChip => !string.IsNullOrWhiteSpace(MonedaPresupuesto)
        ? MonedaPresupuesto
        : "—";

    public bool HasProjectName => !string.IsNullOrWhiteSpace(Nombre);

    public bool IsEstadoBorrador => string.Equals(EstadoPresupuesto, "Borrador", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The accent is optional for the review state, so both spellings light the same flag.
    /// </summary>
    public bool IsEstadoEnRevision => string.Equals(EstadoPresupuesto, "En revisión", StringComparison.OrdinalIgnoreCase)
                                   || string.Equals(EstadoPresupuesto, "En revision", StringComparison.OrdinalIgnoreCase);
    public bool IsEstadoAprobado => string.Equals(EstadoPresupuesto, "Aprobado", StringComparison.OrdinalIgnoreCase);
    public bool IsEstadoAdjudicado => string.Equals(EstadoPresupuesto, "Adjudicado", StringComparison.OrdinalIgnoreCase);

    public string SelectedSection
    {
        get => selectedSection;
        set
        {
            // Input is trimmed and lower-cased. The three former names for the combined panel all
            // map to "proyectofinanzas", and null maps to it as well. Any other value is kept as
            // is, so " Equipo " becomes "equipo".
            var normalized = (value?.Trim().ToLowerInvariant()) switch
            {
                "identidad" or "comercial" or "proyectofinanzas" => "proyectofinanzas",
                _ => value?.Trim().ToLowerInvariant() ?? "proyectofinanzas"
            };

            // When the section has not changed, nothing is raised.
            if (!SetProperty(ref selectedSection, normalized))
            {
                return;
            }

            OnPropertyChanged(nameof(IsSectionProyectoFinanzas));
            OnPropertyChanged(nameof(IsSectionIdentidad));
            OnPropertyChanged(nameof(IsSectionComercial));
            OnPropertyChanged(nameof(IsSectionEquipo));
            OnPropertyChanged(nameof(IsSectionAlcance));
            OnPropertyChanged(nameof(IsSectionAuditoria));
        }
    }

    /// <summary>
    /// Since the setter never stores "identidad" or "comercial", only the first case can match in
    /// practice. The identidad and comercial flags mirror it so older bindings still show the
    /// combined panel.
    /// </summary>
    public bool IsSectionProyectoFinanzas => SelectedSection is "proyectofinanzas" or "identidad" or "comercial";
    public bool IsSectionIdentidad => IsSectionProyectoFinanzas;
    public bool IsSectionComercial => IsSectionProyectoFinanzas;
    public bool IsSectionEquipo => SelectedSection == "equipo";
    /// <summary>
    /// Scope and commercial conditions share one panel, so either name selects it.
    /// </summary>
    public bool IsSectionAlcance => SelectedSection == "alcance" || SelectedSection == "condiciones";
    public bool IsSectionAuditoria => SelectedSection == "auditoria";

    public string ValidationSummary
    {
        get => validationSummary;
        private set => SetProperty(ref validationSummary, value);
    }

    /// <summary>
    /// Computed on each read by comparing content, not tracked with a flag. Any setter that writes
    /// a value back to the original clears it automatically.
    /// </summary>
    public bool HasPendingChanges => baseline != null && !snapshot.ContentEquals(baseline);

    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand OpenProjectCommand { get; }
    public ICommand GenerateFichaPdfCommand { get; }
    public ICommand SelectSectionCommand { get; }
    public ICommand SetEstadoCommand { get; }
    public ICommand SetCommercialModelCommand { get; }
    public ICommand ApplyCommercialProfileCommand { get; }
    public ICommand AdjudicarObraCommand { get; }

    /// <summary>
    /// Blank input is ignored, so a blank parameter never resets the page to the default section.
    /// </summary>
    public void SelectSection(string? section)
    {
        if (string.IsNullOrWhiteSpace(section))
        {
            return;
        }

        SelectedSection = section.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Awards the project. After confirmation it sets the state to Adjudicado, applies the edits
    /// with Save, adds a frozen contractual version to the session and starts a file save.
    /// </summary>
    private void AdjudicarObra()
    {
        // Repeats the command's predicate so the method also holds when called directly.
        if (ShowEmptyState || session.IsReadOnly)
        {
            return;
        }

        var confirm = AppMessageDialog.Show(
            "Adjudicar Obra y Congelar Línea Base",
            "¿Confirmar la adjudicación de la obra? Esto actualizará el estado a 'Adjudicado' y congelará una 'Línea Base Contractual' en el historial de versiones del proyecto.",
            "Adjudicar y Congelar",
            null,
            "Cancelar",
            false,
            false);

        // Only the primary button continues. Cancel or closing the dialog leaves the project
        // untouched.
        if (confirm != AppMessageDialogResult.Primary)
        {
            return;
        }

        // 1. Cambiar Estado a Adjudicado
        EstadoPresupuesto = "Adjudicado";
        // Save runs before the snapshot is taken so that, when validation passes, the session
        // already holds the applied edits including the Adjudicado state. When validation fails,
        // Save returns early with its issues in ValidationSummary, and awarding stops there.
        Save();
        // Pending changes here mean Save did not apply the snapshot. No version is frozen from a
        // session state that lacks the awarded edits.
        if (HasPendingChanges)
        {
            return;
        }

        // 2. Congelar Línea Base "Adjudicación / Línea Base Contractual"
        var baselineLocked = BudgetVersionData.FromProjectFileData(session.CreateSnapshot());
        // The code counts existing versions, so with 2 versions already present it gives "LB-03".
        // The Id is a new GUID in its 32-digit form without hyphens.
        var lockedVersion = new BudgetVersionRow
        {
            Id = Guid.NewGuid().ToString("N"),
            Codigo = $"LB-{session.Versiones.Count + 1:00}",
            Nombre = "Línea Base Contractual (Adjudicación)",
            Estado = "Línea Base",
            FechaCreacion = AppClock.Now,
            FechaModificacion = AppClock.Now,
            Nota = "Línea base contractual congelada al adjudicar el proyecto para control de ejecución, compras y estados de pago.",
            Snapshot = baselineLocked
        };
        session.Versiones.Add(lockedVersion);
        // After a successful Save the snapshot matches the baseline, so this call mainly refreshes
        // the shell chrome and command states for the new version.
        NotifyDirty();
        // The save task is discarded, so this method returns before the file is written.
        _ = shell.SaveProjectAsync();
    }

    /// <summary>
    /// Blank input is ignored. Any other trimmed text is stored as is, though only four values
    /// light an estado flag.
    /// </summary>
    private void SetEstado(string? estado)
    {
        if (string.IsNullOrWhiteSpace(estado)) return;
        EstadoPresupuesto = estado.Trim();
    }

    private void SetCommercialModel(string? model)
    {
        // Parsing ignores case, and null or unknown names are ignored. Enum.TryParse also accepts
        // numeric strings.
        if (!Enum.TryParse<CommercialCostingModel>(model, true, out var parsed))
        {
            return;
        }

        snapshot.CommercialModel = parsed;
        NotifyCommercialModel();
        NotifyDirty();
    }

    /// <summary>
    /// Stores the chosen profile. Every profile except Custom overwrites GG, utilidad, riesgo and
    /// descuento with preset values. For example, Strategic sets 10, 18, 5 and 0, which gives a
    /// markup of 1.298. Custom keeps the current percentages and only changes the profile name.
    /// </summary>
    private void ApplyCommercialProfile(string? profile)
    {
        if (!Enum.TryParse<CommercialProfile>(profile, true, out var parsed))
        {
            return;
        }

        snapshot.CommercialProfile = parsed;
        if (parsed != CommercialProfile.Custom)
        {
            (snapshot.GastosGeneralesPct, snapshot.UtilidadPct, snapshot.RiesgoPct, snapshot.DescuentoPct) = parsed switch
            {
                CommercialProfile.Minimal => (6m, 12m, 2m, 0m),
                CommercialProfile.Strategic => (10m, 18m, 5m, 0m),
                CommercialProfile.Risk => (12m, 15m, 10m, 0m),
                CommercialProfile.LowMargin => (5m, 8m, 2m, 0m),
                _ => (snapshot.GastosGeneralesPct, snapshot.UtilidadPct, snapshot.RiesgoPct, snapshot.DescuentoPct)
            };
        }

        OnPropertyChanged(nameof(GastosGeneralesText));
        OnPropertyChanged(nameof(UtilidadText));
        OnPropertyChanged(nameof(RiesgoText));
        OnPropertyChanged(nameof(DescuentoText));
        OnPropertyChanged(nameof(CommercialProfileName));
        NotifyDirty();
    }

    /// <summary>
    /// Fills the snapshot with the user's default GG and utilidad. It also writes the default
    /// mermas and herramientas percentages into the session when they are zero or more. When the
    /// preferences hold condition text, it replaces the condition rows with it.
    /// </summary>
    private void ApplyPreferencesDefaults()
    {
        if (ShowEmptyState || session.IsReadOnly)
        {
            return;
        }

        var prefs = preferencesStore.Load();
        snapshot.GastosGeneralesPct = prefs.DefaultGastosGeneralesPct;
        snapshot.UtilidadPct = prefs.DefaultUtilidadPct;

        if (prefs.DefaultMermasPct >= 0)
        {
            // These two values go straight to session.ProjectInfo rather than into the snapshot,
            // so HasPendingChanges does not reflect them.
            session.ProjectInfo.MermasPct = prefs.DefaultMermasPct;
        }

        if (prefs.DefaultHerramientasPct >= 0)
        {
            session.ProjectInfo.HerramientasPct = prefs.DefaultHerramientasPct;
        }

        if (!string.IsNullOrWhiteSpace(prefs.DefaultCommercialConditionsText))
        {
            // LoadConditionsFromText only builds rows. SyncConditionsToText then writes them back
            // as normalised text into the snapshot, which marks the page dirty.
            LoadConditionsFromText(prefs.DefaultCommercialConditionsText);
            SyncConditionsToText();
        }

        OnPropertyChanged(nameof(GastosGeneralesText));
        OnPropertyChanged(nameof(UtilidadText));
        OnPropertyChanged(nameof(GastosGeneralesKpi));
        OnPropertyChanged(nameof(UtilidadKpi));
        OnPropertyChanged(nameof(MarkupRatioText));
        OnPropertyChanged(nameof(MarkupSubtext));
        NotifyDirty();
    }

    private void NotifyCommercialModel()
    {
        OnPropertyChanged(nameof(CommercialModel));
        OnPropertyChanged(nameof(CommercialModelName));
        OnPropertyChanged(nameof(CommercialFormulaSummary));
        // The exceptions summary is raised along with the model so its text is re-read whenever
        // the model changes.
        OnPropertyChanged(nameof(CommercialExceptionsSummary));
        OnPropertyChanged(nameof(IsCommercialModelApu));
        OnPropertyChanged(nameof(IsCommercialModelUnitPrice));
        OnPropertyChanged(nameof(IsCommercialModelLumpSum));
        OnPropertyChanged(nameof(IsCommercialModelTimeAndMaterials));
    }



    public string ApuCostingMode
    {
        get => snapshot.ApuCostingMode;
        set
        {
            // Only an actual change notifies and marks the page dirty.
            if (snapshot.ApuCostingMode != value)
            {
                snapshot.ApuCostingMode = value;
                NotifyApuCostingMode();
                NotifyDirty();
            }
        }
    }

    public bool IsCostingModeCubicacion => string.Equals(snapshot.ApuCostingMode, "CubicacionManda", StringComparison.OrdinalIgnoreCase);
    public bool IsCostingModeApu => string.Equals(snapshot.ApuCostingMode, "ApuManda", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Any value other than the two named modes, including empty, counts as hybrid. Exactly one of
    /// the three flags is therefore true at any time.
    /// </summary>
    public bool IsCostingModeHibrido => string.Equals(snapshot.ApuCostingMode, "CubicacionMasApuComplementarios", StringComparison.OrdinalIgnoreCase) || (!IsCostingModeCubicacion && !IsCostingModeApu);

    /// <summary>
    /// Title and badge follow the same three-way choice, and any unrecognised mode falls through to
    /// the mixed text.
    /// </summary>
    public string ApuCostingModeTitle => IsCostingModeCubicacion
        ? "Lista de Precios de Materiales (Cubicación Directa)"
        : (IsCostingModeApu ? "Precios tomados del APU (opcional)" : "Mixto / Híbrido (Cubicación + APU Complementario)");

    public string ApuCostingModeBadge => IsCostingModeCubicacion
        ? "Lista de materiales"
        : (IsCostingModeApu ? "Precios del APU" : "Cubicación + APU");

    /// <summary>
    /// Blank input is ignored. Unlike the ApuCostingMode setter, this stores the trimmed value and
    /// marks the page dirty even when the mode is unchanged.
    /// </summary>
    private void SetApuCostingMode(string? mode)
    {
        if (string.IsNullOrWhiteSpace(mode)) return;
        snapshot.ApuCostingMode = mode.Trim();
        NotifyApuCostingMode();
        NotifyDirty();
    }

    private void NotifyApuCostingMode()
    {
        OnPropertyChanged(nameof(ApuCostingMode));
        OnPropertyChanged(nameof(IsCostingModeCubicacion));
        OnPropertyChanged(nameof(IsCostingModeApu));
        OnPropertyChanged(nameof(IsCostingModeHibrido));
        OnPropertyChanged(nameof(ApuCostingModeTitle));
        OnPropertyChanged(nameof(ApuCostingModeBadge));
    }

    private void NotifyEstadoFlags()
    {
        OnPropertyChanged(nameof(IsEstadoBorrador));
        OnPropertyChanged(nameof(IsEstadoEnRevision));
        OnPropertyChanged(nameof(IsEstadoAprobado));
        OnPropertyChanged(nameof(IsEstadoAdjudicado));
    }

    /// <summary>
    /// Replaces the working snapshot with whatever projectEdit.Load returns and rebuilds every
    /// derived display.
    /// </summary>
    public void Refresh()
    {
        Load();
    }

    /// <summary>
    /// Sets the empty state from the workspace. When a project is open, it loads the snapshot,
    /// clones the baseline, rebuilds the condition rows, date labels and audit list, then raises
    /// every bound property.
    /// </summary>
    public void Load()
    {
        IsLoading = true;
        OnPropertyChanged(nameof(IsLoading));
        try
        {
            // Setting this first updates the command states before either branch runs.
            ShowEmptyState = !projectWorkspace.HasOpenProject;
            if (ShowEmptyState)
            {
                // Clearing the baseline makes HasPendingChanges false, and the old snapshot is
                // left in place until the next project loads.
                baseline = null;
                ValidationSummary = string.Empty;
                OnPropertyChanged(nameof(HasPendingChanges));
                return;
            }

            snapshot = projectEdit.Load();
            // The baseline is a separate clone, so edits to the snapshot never change it.
            baseline = snapshot.Clone();
            // Rows are rebuilt from the stored text without writing it back, so loading alone does
            // not mark the page dirty.
            LoadConditionsFromText(snapshot.CommercialConditionsText);
            var info = session.ProjectInfo;
            // DateTime.MinValue marks an unset date. In a custom format, '/' is replaced by the
            // current culture's date separator.
            FechaCreacionLabel = info.FechaCreacion == DateTime.MinValue
                ? "No disponible"
                : info.FechaCreacion.ToString("dd/MM/yyyy");
            FechaModificacionLabel = info.FechaModificacion == DateTime.MinValue
                ? "No disponible"
                : info.FechaModificacion.ToString("dd/MM/yyyy HH:mm");
            ReloadAuditEntries();
            ValidationSummary = string.Empty;
            // Swapping the snapshot does not go through any setter, so every bound property must
            // be raised here.
            NotifyAll();
        }
        finally
        {
            // Runs even when loading throws, so the page never stays in the loading state.
            IsLoading = false;
            OnPropertyChanged(nameof(IsLoading));
        }
    }
    /// <summary>
    /// Always reports success. In a read-only session Cancel returns without discarding, yet this
    /// still returns true.
    /// </summary>
    public bool TryDiscardChanges()
    {
        if (!HasPendingChanges)
        {
            return true;
        }

        Cancel();
        return true;
    }

    public bool TryApplyChanges()
    {
        Save();
        // Returns false when validation failed, with the issues now in ValidationSummary, or when
        // a read-only session kept changes pending.
        return !HasPendingChanges;
    }





    /// <summary>
    /// Clears the list, passes 300 to GetRecentEntries and wraps each returned entry in a row view
    /// model, then refreshes the count label.
    /// </summary>
    private void ReloadAuditEntries()
    {
        AuditEntries.Clear();
        foreach (var e in audit.GetRecentEntries(300))
            AuditEntries.Add(new ProjectAuditEntryVm(e));
        OnPropertyChanged(nameof(AuditCountSummary));
    }

    private void LoadScopeResidential()
    {
        // Empty text gets the template alone. Otherwise the template is added after the trimmed
        // existing text and a blank line. The template's own bullets are separated by "\n", while
        // the joining blank line uses Environment.NewLine.
        ScopeText = string.IsNullOrWhiteSpace(ScopeText)
            ? "• Suministro e instalación de alimentadores principales y subalimentadores bajo pliegos SEC (RIC N°03 y RIC N°04).\n• Montaje y conexionado de Tablero General de Alumbrado y Fuerza (TDAF) con protecciones termomagnéticas y diferenciales tipo A/AC según RIC N°02.\n• Canalizaciones embutidas y a la vista para circuitos de alumbrado y enchufes según RIC N°10.\n• Instalación y conexionado de artefactos eléctricos, módulos de tomacorrientes e interruptores según planos.\n• Sistema de Puesta a Tierra de protección y de servicio con medición de resistencia según pliego RIC N°06.\n• Pruebas de aislación, continuidad y rotulación de tableros según pliego RIC N°19.\n• Tramitación y obtención del Certificado de Declaración de Instalación Eléctrica Interior TE1 ante la SEC."
            : ScopeText.TrimEnd() + Environment.NewLine + Environment.NewLine
              + "• Suministro e instalación de alimentadores principales y subalimentadores bajo pliegos SEC (RIC N°03 y RIC N°04).\n• Montaje y conexionado de Tablero General de Alumbrado y Fuerza (TDAF) con protecciones termomagnéticas y diferenciales tipo A/AC según RIC N°02.\n• Canalizaciones embutidas y a la vista para circuitos de alumbrado y enchufes según RIC N°10.\n• Instalación y conexionado de artefactos eléctricos, módulos de tomacorrientes e interruptores según planos.\n• Sistema de Puesta a Tierra de protección y de servicio con medición de resistencia según pliego RIC N°06.\n• Pruebas de aislación, continuidad y rotulación de tableros según pliego RIC N°19.\n• Tramitación y obtención del Certificado de Declaración de Instalación Eléctrica Interior TE1 ante la SEC.";
    }

    private void LoadScopeCommercial()
    {
        // Same insert-or-append rule as LoadScopeResidential, using the commercial template.
        ScopeText = string.IsNullOrWhiteSpace(ScopeText)
            ? "• Suministro e instalación de tableros de distribución comercial con protecciones diferenciales inmunizadas según pliego RIC N°02.\n• Canalizaciones en bandejas portaconductores tipo malla/chapa perforada y tubería EMT según pliego RIC N°04.\n• Circuitos dedicados para enchufes comerciales, puestos de trabajo regulados y líneas de fuerza.\n• Sistema de iluminación general y circuitos de alumbrado de emergencia autoenergizados según pliego RIC N°08.\n• Canalización y ductería para corrientes débiles (datos, CCTV y control de acceso).\n• Pruebas de carga, equilibrio de fases, medición de impedancia de lazo y rotulación de circuitos bajo norma SEC.\n• Preparación de carpeta técnica y tramitación de declaración SEC TE1."
            : ScopeText.TrimEnd() + Environment.NewLine + Environment.NewLine
              + "• Suministro e instalación de tableros de distribución comercial con protecciones diferenciales inmunizadas según pliego RIC N°02.\n• Canalizaciones en bandejas portaconductores tipo malla/chapa perforada y tubería EMT según pliego RIC N°04.\n• Circuitos dedicados para enchufes comerciales, puestos de trabajo regulados y líneas de fuerza.\n• Sistema de iluminación general y circuitos de alumbrado de emergencia autoenergizados según pliego RIC N°08.\n• Canalización y ductería para corrientes débiles (datos, CCTV y control de acceso).\n• Pruebas de carga, equilibrio de fases, medición de impedancia de lazo y rotulación de circuitos bajo norma SEC.\n• Preparación de carpeta técnica y tramitación de declaración SEC TE1.";
    }

    private void LoadScopeIndustrial()
    {
        // Same insert-or-append rule as LoadScopeResidential, using the industrial template.
        ScopeText = string.IsNullOrWhiteSpace(ScopeText)
            ? "• Montaje y conexionado de Tablero General de Fuerza (TGF) y Centro de Control de Motores (CCM) según pliego RIC N°02.\n• Tendido de alimentadores de potencia en escalerillas portaconductores y ductos galvanizados pesados según RIC N°04.\n• Compensación de reactivos mediante banco automático de condensadores con filtro de armónicos.\n• Malla de puesta a tierra equipotencial industrial con valor de resistencia certificado bajo pliego RIC N°06.\n• Conexionado eléctrico de motores, bombas y actuadores de maquinaria de proceso.\n• Protecciones diferenciales tipo B / superinmunizadas y relés de protección térmica industrial.\n• Ensayos dieléctricos, termografía preliminar de tableros y declaración TE1 SEC."
            : ScopeText.TrimEnd() + Environment.NewLine + Environment.NewLine
              + "• Montaje y conexionado de Tablero General de Fuerza (TGF) y Centro de Control de Motores (CCM) según pliego RIC N°02.\n• Tendido de alimentadores de potencia en escalerillas portaconductores y ductos galvanizados pesados según RIC N°04.\n• Compensación de reactivos mediante banco automático de condensadores con filtro de armónicos.\n• Malla de puesta a tierra equipotencial industrial con valor de resistencia certificado bajo pliego RIC N°06.\n• Conexionado eléctrico de motores, bombas y actuadores de maquinaria de proceso.\n• Protecciones diferenciales tipo B / superinmunizadas y relés de protección térmica industrial.\n• Ensayos dieléctricos, termografía preliminar de tableros y declaración TE1 SEC.";
    }

    private void ClearScope()
    {
        // Goes through the property so the length label, the clear and copy commands and the dirty
        // state update.
        ScopeText = string.Empty;
    }

    private void CopyScope()
    {
        if (string.IsNullOrWhiteSpace(ScopeText)) return;
        try
        {
            System.Windows.Clipboard.SetText(ScopeText);
            ValidationSummary = "Alcance incluido copiado al portapapeles.";
            ShellNotificationService.Instance.ShowCopied("Alcance incluido copiado al portapapeles.");
        }
        catch { }
    }

    private void LoadExclusionsStandard()
    {
        // Same insert-or-append rule as the scope templates, using the standard exclusions.
        ExclusionsText = string.IsNullOrWhiteSpace(ExclusionsText)
            ? "• Obras civiles, pasadas en muros/losas diamantadas, sellos cortafuego, excavación de zanjas y reposición de pavimentos.\n• Pago de derechos de empalme, estudio de conexión, aportes financieros o tarifas de la empresa distribuidora de energía.\n• Suministro y montaje de luminarias decorativas de arquitectura o equipos especiales proporcionados por el mandante.\n• Equipos activos de climatización (HVAC), grupos generadores y sistemas UPS (salvo canalización expresamente indicada).\n• Cableado y equipamiento activo de corrientes débiles, racks, switches, cámaras CCTV y sistemas contra incendio.\n• Permisos municipales de edificación y pagos ajenos a la tramitación SEC TE1."
            : ExclusionsText.TrimEnd() + Environment.NewLine + Environment.NewLine
              + "• Obras civiles, pasadas en muros/losas diamantadas, sellos cortafuego, excavación de zanjas y reposición de pavimentos.\n• Pago de derechos de empalme, estudio de conexión, aportes financieros o tarifas de la empresa distribuidora de energía.\n• Suministro y montaje de luminarias decorativas de arquitectura o equipos especiales proporcionados por el mandante.\n• Equipos activos de climatización (HVAC), grupos generadores y sistemas UPS (salvo canalización expresamente indicada).\n• Cableado y equipamiento activo de corrientes débiles, racks, switches, cámaras CCTV y sistemas contra incendio.\n• Permisos municipales de edificación y pagos ajenos a la tramitación SEC TE1.";
    }

    private void LoadExclusionsCivil()
    {
        // Same insert-or-append rule, using the civil-works exclusions.
        ExclusionsText = string.IsNullOrWhiteSpace(ExclusionsText)
            ? "• Demoliciones, picados de muros, zanjas exteriores, rellenos compactados y terminaciones de albañilería/yeso.\n• Remates de pintura, reposición de baldosas o cerámica dañada por trazados no previstos.\n• Andamios tubulares, alzaprimas o plataformas de levante para trabajos a alturas superiores a 3,0 metros.\n• Retiro de escombros de faena fuera del recinto de la obra."
            : ExclusionsText.TrimEnd() + Environment.NewLine + Environment.NewLine
              + "• Demoliciones, picados de muros, zanjas exteriores, rellenos compactados y terminaciones de albañilería/yeso.\n• Remates de pintura, reposición de baldosas o cerámica dañada por trazados no previstos.\n• Andamios tubulares, alzaprimas o plataformas de levante para trabajos a alturas superiores a 3,0 metros.\n• Retiro de escombros de faena fuera del recinto de la obra.";
    }

    private void ClearExclusions()
    {
        ExclusionsText = string.Empty;
    }

    private void CopyExclusions()
    {
        if (string.IsNullOrWhiteSpace(ExclusionsText)) return;
        try
        {
            // As with CopyScope, clipboard errors are swallowed and no message is shown.
            System.Windows.Clipboard.SetText(ExclusionsText);
            ValidationSummary = "Exclusiones copiadas al portapapeles.";
            ShellNotificationService.Instance.ShowCopied("Exclusiones copiadas al portapapeles.");
        }
        catch { }
    }

    private void HookCondition(OfferCommercialConditionRowVm row)
    {
        // Rows are hooked after their initialiser has run, so the initial Concepto and Detalle
        // values do not trigger a rebuild.
        row.PropertyChanged += OnConditionRowChanged;
    }

    /// <summary>
    /// Any property change on any hooked row rebuilds the whole condition text.
    /// </summary>
    private void OnConditionRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => SyncConditionsToText();

    /// <summary>
    /// Each row with a concept or detail becomes one line, "Concepto: Detalle" or just the detail,
    /// and rows blank in both fields are dropped. For example, rows ("Plazo", " 30 días ") and ("",
    /// "Sin anticipo") give "Plazo: 30 días" and "Sin anticipo" on two lines. The text then goes
    /// through the property, so it is marked dirty.
    /// </summary>
    public void SyncConditionsToText()
    {
        var builder = new StringBuilder();
        foreach (var c in Conditions)
        {
            if (!string.IsNullOrWhiteSpace(c.Concepto) || !string.IsNullOrWhiteSpace(c.Detalle))
            {
                if (!string.IsNullOrWhiteSpace(c.Concepto))
                    builder.AppendLine($"{c.Concepto.Trim()}: {c.Detalle.Trim()}");
                else
                    builder.AppendLine(c.Detalle.Trim());
            }
        }
        // AppendLine leaves a trailing newline, and the final TrimEnd removes it. A trailing space
        // from a last row with an empty detail is removed too.
        CommercialConditionsText = builder.ToString().TrimEnd();

        OnPropertyChanged(nameof(ConditionsCountSummary));
        OnPropertyChanged(nameof(ConditionsSummary));
    }

    public void LoadConditionsFromText(string? text)
    {
        // Unhook old ones first
        foreach (var row in Conditions) row.PropertyChanged -= OnConditionRowChanged;
        // The text is the source of truth here, and every existing row is replaced.
        Conditions.Clear();

        if (string.IsNullOrWhiteSpace(text))
        {
            // With no text, the grid stays empty and nothing is selected.
            SelectedCondition = null;
            OnPropertyChanged(nameof(ConditionsCountSummary));
            OnPropertyChanged(nameof(ConditionsSummary));
            return;
        }

        // Carriage returns are removed before splitting, so both "\r\n" and "\n" line endings
        // work. Blank lines create no row.
        var lines = text.Replace("\r", "").Split('\n');
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var colonIdx = line.IndexOf(':');
            OfferCommercialConditionRowVm row;
            // Only the first colon splits the line, and only when it is not the first character.
            // "Multas: 0,1% por día" becomes concept "Multas" and detail "0,1% por día". ": texto"
            // or a line with no colon becomes a detail-only row holding the whole trimmed line. A
            // detail-only line that itself contains a colon is read back as concept and detail.
            if (colonIdx > 0)
            {
                row = new OfferCommercialConditionRowVm
                {
                    Concepto = line.Substring(0, colonIdx).Trim(),
                    Detalle = line.Substring(colonIdx + 1).Trim()
                };
            }
            else
            {
                row = new OfferCommercialConditionRowVm
                {
                    Concepto = "",
                    Detalle = line.Trim()
                };
            }
            HookCondition(row);
            Conditions.Add(row);
        }

        // Selects the first row, or null when every line was blank. The text is not rewritten
        // here, so the snapshot keeps the original spelling until a row changes.
        SelectedCondition = Conditions.FirstOrDefault();
        OnPropertyChanged(nameof(ConditionsCountSummary));
        OnPropertyChanged(nameof(ConditionsSummary));
        ((RelayCommand)ClearConditionsCommand).RaiseCanExecuteChanged();
        ((RelayCommand)CopyConditionsCommand).RaiseCanExecuteChanged();
    }

    private void AddCondition()
    {
        // The placeholder has an empty detail. If it is the last row, it syncs as "Nueva
        // condición:" and reloads as the same concept with an empty detail.
        var row = new OfferCommercialConditionRowVm { Concepto = "Nueva condición", Detalle = "" };
        HookCondition(row);
        Conditions.Add(row);
        SelectedCondition = row;
        SyncConditionsToText();
    }

    private void RemoveCondition()
    {
        if (SelectedCondition != null)
        {
            // Unhooked first so the removed row no longer triggers syncs if it is edited later.
            SelectedCondition.PropertyChanged -= OnConditionRowChanged;
            Conditions.Remove(SelectedCondition);
            // Selection moves to the first remaining row, or to null when the list is now empty.
            SelectedCondition = Conditions.FirstOrDefault();
            SyncConditionsToText();
        }
    }

    private void ClearConditions()
    {
        foreach (var row in Conditions) row.PropertyChanged -= OnConditionRowChanged;
        Conditions.Clear();
        SelectedCondition = null;
        // Rows and text are both cleared. Going through the property raises the clear and copy
        // states and marks the page dirty.
        CommercialConditionsText = string.Empty;
    }

    private void CopyConditions()
    {
        // Unlike the scope and exclusion copies, this shows no notification and does not change
        // ValidationSummary.
        if (string.IsNullOrWhiteSpace(CommercialConditionsText)) return;
        try
        {
            System.Windows.Clipboard.SetText(CommercialConditionsText);
        }
        catch { }
    }

    private void LoadConditionsDefault()
    {
        // Replaces all existing rows with these twelve preset clauses, rather than appending as
        // the scope templates do.
        var defaults = new[]
        {
            ("Monto", "De acuerdo con el valor neto indicado en la oferta comercial."),
            ("Impuestos", "Se debe agregar 19% IVA."),
            ("Moneda del contrato", "El contrato será firmado en Unidades de Fomento (UF)."),
            ("Anticipo", "15% contado contra entrega de póliza de garantía."),
            ("Saldo", "Estados de pago mensuales conforme a avance de obra (pago a 30 días de recepción de factura)."),
            ("Suministro de equipos", "Facturados y cobrados al 100% del suministro, según programa oficial de obra."),
            ("Plazo", "Según duración indicada en la oferta."),
            ("Póliza de garantía de ejecución inmediata", "15% por anticipo y 5% por fiel cumplimiento."),
            ("Retenciones", "5% de cada estado de pago hasta enterar un 5% del monto total de la oferta."),
            ("Devolución de retenciones", "Canjeable por pólizas de garantía a la recepción provisoria de la obra."),
            ("Multas", "0,1% (1 por mil) por cada día de atraso imputable al contratista."),
            ("Tope de multas", "5% del monto del contrato.")
        };
        // Old rows are unhooked before they are removed so edits to them no longer write into the
        // text.
        foreach (var row in Conditions) row.PropertyChanged -= OnConditionRowChanged;
        Conditions.Clear();
        foreach (var (c, d) in defaults)
        {
            var row = new OfferCommercialConditionRowVm { Concepto = c, Detalle = d };
            HookCondition(row);
            Conditions.Add(row);
        }
        SelectedCondition = Conditions.FirstOrDefault();
        // One sync writes all preset rows into the snapshot text and marks the page dirty.
        SyncConditionsToText();
    }

    private void LoadConditionsDirect()
    {
        // Same replacement flow as LoadConditionsDefault, with six clauses for direct contracting.
        var defaults = new[]
        {
            ("Monto", "De acuerdo con el valor neto presupuestado."),
            ("Impuestos", "Valores netos, agregar 19% IVA."),
            ("Moneda", "Pesos Chilenos (CLP) o UF según acuerdo comercial."),
            ("Forma de pago", "30% anticipo al ordenar la compra de materiales, 70% restante contra recepción conforme de los trabajos."),
            ("Plazo de ejecución", "Según programa coordinado con el cliente."),
            ("Garantía", "1 año sobre materiales y mano de obra instalada contra defectos de fabricación o montaje.")
        };
        foreach (var row in Conditions) row.PropertyChanged -= OnConditionRowChanged;
        Conditions.Clear();
        foreach (var (c, d) in defaults)
        {
            var row = new OfferCommercialConditionRowVm { Concepto = c, Detalle = d };
            HookCondition(row);
            Conditions.Add(row);
        }
        SelectedCondition = Conditions.FirstOrDefault();
        SyncConditionsToText();
    }

    private void SetCurrentUserAsEstimator()
    {
        // Environment.UserName is the operating system login name of the current user, not a name
        // kept by this app.
        UsuarioNombre = Environment.UserName;
        // A role already filled in is kept. The default role is written only when the role is
        // blank.
        if (string.IsNullOrWhiteSpace(UsuarioRol))
        {
            UsuarioRol = "Estimador Eléctrico";
        }
    }

    private void SetUserRole(string? role)
    {
        if (string.IsNullOrWhiteSpace(role))
        {
            return;
        }

        // Writes to the snapshot directly, so only UsuarioRol and the dirty state are raised.
        snapshot.UsuarioRol = role.Trim();
        OnPropertyChanged(nameof(UsuarioRol));
        NotifyDirty();
    }

    /// <summary>
    /// Works in a fixed order. It checks for read-only, validates, captures the pre-save values,
    /// applies the snapshot to the project, audits any commercial changes, then takes a new
    /// baseline. When validation fails, nothing is applied and the baseline stays as it was.
    /// </summary>
    private void Save()
    {
        if (session.IsReadOnly)
        {
            return;
        }

        var issues = projectEdit.Validate(snapshot);
        if (issues.Count > 0)
        {
            // Each validation issue appears on its own line in ValidationSummary.
            ValidationSummary = string.Join(Environment.NewLine, issues);
            return;
        }

        // The baseline holds the values from before this save and is replaced below, so a copy is
        // kept for the comparison.
        var previousCommercial = baseline?.Clone();
        projectEdit.Apply(snapshot);
        // Only these eight commercial fields are audited. Changes to identity, scope or conditions
        // produce no audit entry.
        if (previousCommercial != null
            && (previousCommercial.CommercialModel != snapshot.CommercialModel
                || previousCommercial.CommercialProfile != snapshot.CommercialProfile
                || previousCommercial.ApuCostingMode != snapshot.ApuCostingMode
                || previousCommercial.GastosGeneralesPct != snapshot.GastosGeneralesPct
                || previousCommercial.UtilidadPct != snapshot.UtilidadPct
                || previousCommercial.RiesgoPct != snapshot.RiesgoPct
                || previousCommercial.DescuentoPct != snapshot.DescuentoPct
                || previousCommercial.IvaPct != snapshot.IvaPct))
        {
            // The "0.##" format drops trailing zeros, for example GG 10.50 prints as "10.5%", with
            // the current culture's decimal separator.
            audit.RecordLifecycle(
                "ModeloComercial",
                $"{CommercialCostingCatalog.DisplayName(snapshot.CommercialModel)} · Modelo Costeo {snapshot.ApuCostingMode} · Perfil {CommercialCostingCatalog.DisplayName(snapshot.CommercialProfile)} · GG {snapshot.GastosGeneralesPct:0.##}% · UT {snapshot.UtilidadPct:0.##}% · Riesgo {snapshot.RiesgoPct:0.##}% · Desc. {snapshot.DescuentoPct:0.##}% · IVA {snapshot.IvaPct:0.##}%");
        }

        // Later edits are compared against the applied state, so HasPendingChanges becomes false.
        baseline = snapshot.Clone();
        // Apply only updates the in-memory project. Writing the file is a separate step through
        // the shell's save.
        ValidationSummary = "Cambios aplicados al proyecto. Use Guardar en la barra superior para persistir el archivo.";
        shell.RefreshChrome();
        OnPropertyChanged(nameof(HasPendingChanges));
        ((RelayCommand)SaveCommand).RaiseCanExecuteChanged();
        ((RelayCommand)CancelCommand).RaiseCanExecuteChanged();
    }

    private void Cancel()
    {
        if (session.IsReadOnly)
        {
            return;
        }

        // Discard runs before Load so that the reload reads the project without the abandoned
        // edits.
        projectEdit.Discard();
        Load();
        ((RelayCommand)SaveCommand).RaiseCanExecuteChanged();
        ((RelayCommand)CancelCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// HasPendingChanges is computed on each read, so an event tells bindings to read it again.
    /// Save, Cancel and the shell chrome then follow the new state.
    /// </summary>
    private void NotifyDirty()
    {
        OnPropertyChanged(nameof(HasPendingChanges));
        ((RelayCommand)SaveCommand).RaiseCanExecuteChanged();
        ((RelayCommand)CancelCommand).RaiseCanExecuteChanged();
        shell.RefreshChrome();
    }

    /// <summary>
    /// Used after Load swaps the snapshot and the session data. It raises every bound value,
    /// including the model, costing-mode and estado groups, through their helpers.
    /// </summary>
    private void NotifyAll()
    {
        OnPropertyChanged(nameof(Nombre));
        OnPropertyChanged(nameof(Cliente));
        OnPropertyChanged(nameof(Ubicacion));
        OnPropertyChanged(nameof(TipoProyecto));
        OnPropertyChanged(nameof(UsuarioNombre));
        OnPropertyChanged(nameof(UsuarioRol));
        OnPropertyChanged(nameof(MonedaPresupuesto));
        OnPropertyChanged(nameof(EstadoPresupuesto));
        OnPropertyChanged(nameof(ValorUfClpText));
        OnPropertyChanged(nameof(TipoCambioUsdText));
        OnPropertyChanged(nameof(TipoCambioEurText));
        OnPropertyChanged(nameof(GastosGeneralesText));
        OnPropertyChanged(nameof(UtilidadText));
        OnPropertyChanged(nameof(IvaPctText));
        OnPropertyChanged(nameof(RiesgoText));
        OnPropertyChanged(nameof(DescuentoText));
        OnPropertyChanged(nameof(OcultarGgYUtilidadEnResumen));
        OnPropertyChanged(nameof(AllowPartidaCommercialOverrides));
        OnPropertyChanged(nameof(CommercialProfileName));
        NotifyCommercialModel();
        NotifyApuCostingMode();
        OnPropertyChanged(nameof(MetrosCuadradosText));
        OnPropertyChanged(nameof(ScopeText));
        OnPropertyChanged(nameof(ExclusionsText));
        OnPropertyChanged(nameof(CommercialConditionsText));
        OnPropertyChanged(nameof(ConditionsLengthSummary));
        OnPropertyChanged(nameof(ConditionsCountSummary));
        OnPropertyChanged(nameof(ConditionsSummary));
        OnPropertyChanged(nameof(ValidityDaysText));
        OnPropertyChanged(nameof(FechaCreacionLabel));
        OnPropertyChanged(nameof(FechaModificacionLabel));
        OnPropertyChanged(nameof(ArchivoProyectoLabel));
        OnPropertyChanged(nameof(ArchivoProyectoShortLabel));
        OnPropertyChanged(nameof(GastosGeneralesKpi));
        OnPropertyChanged(nameof(UtilidadKpi));
        OnPropertyChanged(nameof(IvaKpi));
        OnPropertyChanged(nameof(ClienteChip));
        OnPropertyChanged(nameof(MonedaChip));
        OnPropertyChanged(nameof(IsMonedaUf));
        OnPropertyChanged(nameof(IsMonedaClp));
        OnPropertyChanged(nameof(IsMonedaUsd));
        OnPropertyChanged(nameof(IsMonedaEur));
        OnPropertyChanged(nameof(MarkupRatioText));
        OnPropertyChanged(nameof(MarkupSubtext));
        OnPropertyChanged(nameof(ValorUfClpDisplay));
        OnPropertyChanged(nameof(ValorUfClpShort));
        OnPropertyChanged(nameof(SuperficieM2Formatted));
        OnPropertyChanged(nameof(RatioM2Subtext));
        OnPropertyChanged(nameof(HasProjectName));
        OnPropertyChanged(nameof(ScopeLengthSummary));
        OnPropertyChanged(nameof(ExclusionsLengthSummary));
        OnPropertyChanged(nameof(AuditCountSummary));
        NotifyEstadoFlags();
        OnPropertyChanged(nameof(HasPendingChanges));
        OnPropertyChanged(nameof(CanEdit));
    }

    /// <summary>
    /// Exports the working snapshot, which can include edits not yet applied with Save, along with
    /// the date labels from the last Load.
    /// </summary>
    private void GenerateFichaPdf()
    {
        if (!permissions.CanExportDocuments)
        {
            return;
        }

        // The suggested file name comes from the project name after invalid file-name characters
        // are replaced.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exportar Ficha de Datos del Proyecto",
            FileName = "Ficha-Datos-" + SanitizeFileName(snapshot.Nombre) + ".pdf",
            Filter = "PDF (*.pdf)|*.pdf"
        };

        if (dlg.ShowDialog() == true)
        {
            // A locked target file is reported before writing so the user gets a specific message
            // instead of a generic export error.
            if (OperationFailureMessages.IsFileLocked(dlg.FileName))
            {
                WpfDialogService.Error("Archivo en uso", "No se pudo guardar el archivo porque está abierto en otra aplicación (por ejemplo Excel o Adobe Reader) o bloqueado por sincronización en la nube.\n\nQué hacer ahora: Cierra el archivo en la otra aplicación y vuelve a intentar.");
                return;
            }

            try
            {
                ProjectFichaExporter.Export(snapshot, dlg.FileName, FechaCreacionLabel, FechaModificacionLabel);
                WpfDialogService.Info("Exportar PDF", "Ficha de datos generada exitosamente en:" + Environment.NewLine + dlg.FileName);
            }
            catch (Exception ex)
            {
                // Any export exception is turned into a user message and not rethrown.
                WpfDialogService.Error("Error al generar PDF", OperationFailureMessages.ToUserMessage(ex));
            }
        }
    }

    /// <summary>
    /// Replaces each character the file system does not allow with '_'. For example, "Obra: Torre
    /// A/B" becomes "Obra_ Torre A_B" on Windows. A blank name becomes "Proyecto".
    /// </summary>
    private static string SanitizeFileName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Proyecto";
        foreach (var c in System.IO.Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }

    /// <summary>
    /// Money, rates and area always use Chilean formatting whatever the user's culture, while
    /// percentages and dates follow the current culture.
    /// </summary>
    private static readonly CultureInfo MoneyCulture = CultureInfo.GetCultureInfo("es-CL");
}
