/*
 * Drives the cost page of an open budget project. Refresh reads the project session, builds a cost
 * model through the dashboard presenter and refills bound collections and label properties. Edits
 * to percentage and switch properties write into the session's ProjectInfo, mark it dirty and run
 * the lighter RefreshCostOnly. Operational expenses, family pricing, closing policy, coefficients
 * and the cost report are handled by five coordinator objects that hold a back-reference to this
 * view model and work through its internal members and suppress flags. Session change events
 * trigger a full Refresh, marshalled to the UI dispatcher when they arrive on another thread,
 * unless a suppress flag is set or the event scope is one of four section scopes.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using MileTo.Wpf.Features.Dashboard;
using System.Collections.Generic;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Shell;
using static MileTo.Wpf.Features.Costo.CostoNumberText;

namespace MileTo.Wpf.Features.Costo;

/// <summary>
/// OnSessionChanged overrides the base class's session hook, and the IRefreshablePage contract is
/// met by the public Refresh method. Every piece of page state lives in this one instance, and the
/// coordinators read and write it through the internal members below.
/// </summary>
public sealed class CostoViewModel : SessionAwareViewModelBase, IRefreshablePage
{
    readonly IShellNavigationHost shell;
    readonly BudgetProjectSession session;
    readonly IProjectWorkspaceService workspace;
    readonly DashboardPresenter dashboard;
    readonly ICurrencyConversionService currencySvc;
    /// <summary>
    /// Optional services: the DI constructor defaults them to null, and the host constructor passes
    /// whatever the host exposes, so coordinators that use them must accept null.
    /// </summary>
    readonly ProjectAuditRecorder? audit;
    readonly WpfUndoService? undo;
    bool isLoading;
    bool showFamilias;
    bool showMoSection;
    bool showGoSection;
    bool showOrigenes;
    decimal moDirectaPct;
    decimal moIndirectaPct;
    int totalMoDotacion;
    int totalMoDirectaDotacion;
    bool canEdit;
    /// <summary>
    /// While any of these four flags is true, OnSessionChanged ignores every event. A write made
    /// from this page therefore does not come back as a full Refresh that would clear and rebuild
    /// the collections being edited.
    /// </summary>
    bool suppressGoRefresh;
    bool suppressCoefRefresh;
    bool suppressNegotiatedDiscountsRefresh;
    bool suppressStaffingPlanRefresh;
    bool ferreteriaActiva;
    bool coefAppliedFlash;
    bool politicaCostosExcel;
    /// <summary>
    /// Closing rows assigned by coordinators through internal setters; the Has* properties below
    /// report whether each one is set.
    /// </summary>
    CostoRowVm? ventaCierre;
    CostoRowVm? ufMetroCierre;
    bool hasFinancialRatioData;
    readonly IPriceBankStore? priceBank;

    // Coordinators (extracted to reduce God Class)
    readonly CostoGastosOperacionalesCoordinator _goCoordinator;
    /// <summary>
    /// Each coordinator is built with this instance and relies on its collections, labels and
    /// suppress flags rather than on state of its own.
    /// </summary>
    readonly CostoFamilyPricingCoordinator _familyPricingCoordinator;
    readonly CostoClosingPolicyCoordinator _closingPolicyCoordinator;
    readonly CostoCoeficientesCoordinator _coeficientesCoordinator;
    readonly CostoBreakdownReportCoordinator _reportCoordinator;

    // ── Sección: Negociación comercial ──
    public ClosingPolicySectionVm ClosingPolicySection { get; }
    public CommercialNegotiationVm NegotiationSimulator { get; }

    // ── Gastos generales: contextual por política ──
    public ClosingPolicyType CurrentPolicy => session.Data.ClosingPolicy?.Policy ?? ClosingPolicyType.CostPlusMarkup;
    /// <summary>
    /// General expenses stay editable under every policy except CostPlusFee, and only while CanEdit
    /// is true.
    /// </summary>
    public bool IsGastosGeneralesEditable =>
        CanEdit && CurrentPolicy != ClosingPolicyType.CostPlusFee;
    /// <summary>
    /// Utility can be edited only under CostPlusMarkup; the other policies derive or replace it, as
    /// UtilidadPolicyHint shows.
    /// </summary>
    public bool IsUtilidadEditable =>
        CanEdit && CurrentPolicy == ClosingPolicyType.CostPlusMarkup;
    public bool IsFactoresFamiliaEditable =>
        CanEdit
        && (CurrentPolicy == ClosingPolicyType.CostPlusMarkup
            || CurrentPolicy == ClosingPolicyType.UnitPricePure);
    /// <summary>
    /// These computed properties have no backing field. The CanEdit setter and RefreshCostOnly
    /// raise their change notifications, and the hints are raised only by RefreshCostOnly. Policies
    /// not listed produce an empty hint.
    /// </summary>
    public string GastosGeneralesPolicyHint => CurrentPolicy switch
    {
        ClosingPolicyType.TargetPrice => "Informativo: GG absorbido dentro del precio objetivo",
        ClosingPolicyType.CostPlusFee => "Inactivo: en Costo + Fee no se aplica GG sobre compras directas",
        _ => "",
    };
    public string UtilidadPolicyHint => CurrentPolicy switch
    {
        ClosingPolicyType.CostPlusFee => "Sustituido por Fee de administración pactado",
        ClosingPolicyType.TargetPrice => "Margen residual calculado (Precio Objetivo − Costo Directo)",
        ClosingPolicyType.LumpSumEpc => "Margen de piso comercial; riesgo cubierto por contingencia",
        _ => "",
    };

    /// <summary>
    /// Uses the project's own UF value when it is positive, and otherwise the currentValorUf stored
    /// by the last full Refresh. The budget currency and USD rate come from ProjectInfo, and the
    /// currency service returns the main figure plus an optional secondary figure.
    /// </summary>
    private (string Primary, string Secondary) MoneyPair(decimal clp)
    {
        var info = session.ProjectInfo;
        var currentUf = info.ValorUfClp > 0 ? info.ValorUfClp : currentValorUf;
        return currencySvc.FormatMoneyPairFromClp(
            clp,
            info.MonedaPresupuesto,
            currentUf,
            info.TipoCambioUsdClp);
    }

    private string MoneyPrimary(decimal clp) => MoneyPair(clp).Primary;

    /// <summary>
    /// Gives the primary figure alone when the secondary is null or empty; otherwise it appends the
    /// secondary in parentheses after a space.
    /// </summary>
    private string MoneyText(decimal clp)
    {
        var (primary, secondary) = MoneyPair(clp);
        return string.IsNullOrEmpty(secondary) ? primary : $"{primary} ({secondary})";
    }

    /// <summary>
    /// True for every budget currency other than CLP in any letter case, including a null currency,
    /// because string.Equals with null returns false.
    /// </summary>
    internal bool ShowsUfFigures => !string.Equals(
        session.ProjectInfo.MonedaPresupuesto,
        "CLP",
        StringComparison.OrdinalIgnoreCase);
    
    // Internal accessors for coordinators
    internal BudgetProjectSession Session => session;
    /// <summary>
    /// Internal members used by the coordinators. They expose the injected services, the suppress
    /// flags, money formatting and notification helpers, so a coordinator can update this view
    /// model without reaching its private fields.
    /// </summary>
    internal IPriceBankStore? PriceBank => priceBank;
    internal decimal CurrentValorUf => currentValorUf;
    internal bool SuppressGoRefresh { get => suppressGoRefresh; set => suppressGoRefresh = value; }
    internal bool SuppressCoefRefresh { get => suppressCoefRefresh; set => suppressCoefRefresh = value; }
    internal bool SuppressNegotiatedDiscountsRefresh { get => suppressNegotiatedDiscountsRefresh; set => suppressNegotiatedDiscountsRefresh = value; }
    internal bool SuppressStaffingPlanRefresh { get => suppressStaffingPlanRefresh; set => suppressStaffingPlanRefresh = value; }
    internal string FormatMoneyPrimary(decimal clp) => MoneyPrimary(clp);
    internal (string Primary, string Secondary) FormatMoneyPair(decimal clp) => MoneyPair(clp);
    internal string MoneyTextInternal(decimal clp) => MoneyText(clp);
    /// <summary>
    /// HasPrecioFamiliasLibres and Familias have no setters that notify, so a coordinator that
    /// changes them must call these to refresh bindings.
    /// </summary>
    internal void NotifyHasPrecioFamiliasLibresChanged() => OnPropertyChanged(nameof(HasPrecioFamiliasLibres));
    internal void NotifyFamiliasChanged() => OnPropertyChanged(nameof(Familias));
    internal IShellNavigationHost Shell => shell;
    internal IProjectWorkspaceService Workspace => workspace;
    internal DashboardPresenter Dashboard => dashboard;
    internal ICurrencyConversionService CurrencySvc => currencySvc;
    internal ProjectAuditRecorder? Audit => audit;
    internal WpfUndoService? Undo => undo;
    
    /// <summary>
    /// The Set*Silent methods write the backing field and raise PropertyChanged directly, bypassing
    /// the public setter. This loads a value into the UI without writing ProjectInfo, marking the
    /// session dirty or recalculating. The text uses N1 in the current culture, so 12.5 shows as
    /// "12,5" under a comma-decimal culture, and TryParsePct reads that back as 12.5.
    /// </summary>
    internal void SetGastosGeneralesSilent(decimal pct)
    {
        gastosGeneralesText = pct.ToString("N1", CultureInfo.CurrentCulture);
        OnPropertyChanged(nameof(GastosGeneralesText));
    }
    internal void SetUtilidadSilent(decimal pct)
    {
        utilidadText = pct.ToString("N1", CultureInfo.CurrentCulture);
        OnPropertyChanged(nameof(UtilidadText));
    }
    internal void SetValorAgregadoEquiposSilent(decimal pct)
    {
        valorAgregadoEquiposText = pct.ToString("N1", CultureInfo.CurrentCulture);
        OnPropertyChanged(nameof(ValorAgregadoEquiposText));
    }
    /// <summary>
    /// Sets both ferreteria fields without the FerreteriaActiva setter, which would otherwise write
    /// 5 into ProjectInfo when the stored percentage is zero or less.
    /// </summary>
    internal void SetFerreteriaSilent(bool activa, decimal pct)
    {
        ferreteriaActiva = activa;
        OnPropertyChanged(nameof(FerreteriaActiva));
        ferreteriaPctText = pct.ToString("N1", CultureInfo.CurrentCulture);
        OnPropertyChanged(nameof(FerreteriaPctText));
    }
    internal void SetPoliticaCostosExcelSilent(bool value)
    {
        politicaCostosExcel = value;
        OnPropertyChanged(nameof(PoliticaCostosExcel));
    }
    internal void SetUsarFactoresPresentacionFamiliaSilent(bool value)
    {
        usarFactoresPresentacionFamilia = value;
        OnPropertyChanged(nameof(UsarFactoresPresentacionFamilia));
    }

    /// <summary>
    /// The public setter lets a caller replace the confirmation dialog. The delegate takes a title
    /// and a message and returns true when the user confirms.
    /// </summary>
    public Func<string, string, bool> ConfirmAction { get; set; } = (title, msg) => Infrastructure.WpfDialogService.Confirm(title, msg, true);

    /// <summary>
    /// Takes every service from the host and hands them to the DI constructor below.
    /// </summary>
    public CostoViewModel(
        IShellNavigationHost shell,
        WpfAppHost host)
        : this(shell, host.Session, host.ProjectWorkspace, host.Dashboard, host.Currency, host.Audit, host.PriceBankStore, host.UndoService)
    {
    }

    /// <summary>
    /// ActivatorUtilitiesConstructor makes Microsoft.Extensions.DependencyInjection choose this
    /// overload. The body follows a fixed order: fields, then coordinators, then commands, then
    /// section view models, then SyncCoefFactors and Refresh. Refresh runs last because it sets
    /// CanEdit, whose setter calls RaiseCanExecuteChanged on most commands without a null check,
    /// and because it uses MoInstalacion and the coordinators.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public CostoViewModel(
        IShellNavigationHost shell,
        BudgetProjectSession session,
        IProjectWorkspaceService workspace,
        DashboardPresenter dashboard,
        ICurrencyConversionService currencySvc,
        ProjectAuditRecorder? audit = null,
        IPriceBankStore? priceBank = null,
        WpfUndoService? undo = null)
        : base(session)
    {
        this.shell = shell;
        this.session = session;
        this.workspace = workspace;
        this.dashboard = dashboard;
        this.currencySvc = currencySvc;
        this.audit = audit;
        this.priceBank = priceBank;
        this.undo = undo;
        
        // The coordinators are created before ClosingPolicySection and NegotiationSimulator, which
        // take coordinator methods as delegates. The collections already exist here, because
        // property initializers run before the constructor body.
        _goCoordinator = new CostoGastosOperacionalesCoordinator(this);
        _familyPricingCoordinator = new CostoFamilyPricingCoordinator(this);
        _closingPolicyCoordinator = new CostoClosingPolicyCoordinator(this);
        _coeficientesCoordinator = new CostoCoeficientesCoordinator(this);
        _reportCoordinator = new CostoBreakdownReportCoordinator(this);
        

        OpenProjectCommand = new RelayCommand(() => shell.OpenProjectAsync());
        // Navigation is disabled while no project is open; Refresh re-raises CanExecuteChanged on
        // these five after it updates ShowEmptyState.
        goToTakeoffCommand = new RelayCommand(
            () => shell.RequestNavigate(Navigation.ShellRoute.Takeoff),
            () => !ShowEmptyState);
        goToItemizedCommand = new RelayCommand(
            () => shell.RequestNavigate(Navigation.ShellRoute.Itemized),
            () => !ShowEmptyState);
        goToManoDeObraCommand = new RelayCommand(
            () => shell.RequestNavigate(Navigation.ShellRoute.ManoDeObra),
            () => !ShowEmptyState);
        goToEppCommand = new RelayCommand(
            () => shell.RequestNavigate(Navigation.ShellRoute.Epp),
            () => !ShowEmptyState);
        goToReviewCommand = new RelayCommand(
            () => shell.RequestNavigate(Navigation.ShellRoute.Review),
            () => !ShowEmptyState);
        // The editing commands are enabled only while CanEdit is true. The CanEdit setter
        // re-raises CanExecuteChanged for them, so the buttons follow project open and read-only
        // changes.
        AddGoItemCommand = new RelayCommand<GastoOpCategoriaVm>(AddGoItem, _ => CanEdit);
        RemoveGoItemCommand = new RelayCommand<GastoOpItemVm>(RemoveGoItem, _ => CanEdit);
        AddGoCategoriaCommand = new RelayCommand(AddGoCategoria, () => CanEdit);
        RemoveGoCategoriaCommand = new RelayCommand<GastoOpCategoriaVm>(RemoveGoCategoria, _ => CanEdit);
        ResetGoPlantillaCommand = new RelayCommand(ResetGoPlantilla, () => CanEdit);
        SaveGoPlantillaAsDefaultCommand = new RelayCommand(SaveGoPlantillaAsDefault, () => CanEdit);
        // Expand and collapse toggles and the catalogue pickers have no CanExecute, so they stay
        // usable on a read-only project.
        ToggleGoCategoriaCommand = new RelayCommand<GastoOpCategoriaVm>(ToggleGoCategoria);
        ToggleCostGroupCommand = new RelayCommand<CostoGrupoVm>(ToggleCostGroup);
        ToggleAnalisisCommand = new RelayCommand(ToggleAnalisis);
        ToggleFerreteriaDetalleCommand = new RelayCommand(ToggleFerreteriaDetalle);
        AbrirCatalogoFamiliasCommand = new RelayCommand<CoefFactorVm>(AbrirCatalogoFamilias);
        ElegirFamiliaPrecioCommand = new RelayCommand<PrecioFamiliaPickVm>(ElegirFamiliaPrecio);
        AbrirGestionFamiliasCommand = new RelayCommand(AbrirGestionFamilias, () => CanEdit);
        AgregarFamiliaPresentacionCommand = new RelayCommand(AgregarFamiliaPresentacion, () => CanEdit);
        // Enabled only for a category flagged as travel expenses; a null parameter disables it
        // through the null-conditional check.
        OpenViaticosCommand = new RelayCommand<GastoOpCategoriaVm>(OpenViaticos, c => CanEdit && c?.IsViaticosCategory == true);
        // Picks the first travel-expense category, and passes null when there is none;
        // OpenViaticos receives that null as it is.
        OpenViaticosBarCommand = new RelayCommand(() => OpenViaticos(GastosOperacionales.FirstOrDefault(c => c.IsViaticosCategory)), () => CanEdit);
        ResetCoeficientesCommand = new RelayCommand(ResetCoeficientes, () => CanEdit);
        LoadCoeficientesEstandarCommand = new RelayCommand(LoadCoeficientesEstandar, () => CanEdit);
        LoadTipicosCoeficientesCommand = new RelayCommand(LoadTipicosCoeficientes, () => CanEdit);
        SaveCostosPresetCommand = new RelayCommand(SaveCostosPreset, () => CanEdit);
        // Restore also needs a stored preset; NotifyCostosPresetStateChanged re-raises this
        // command when the preset changes.
        RestoreCostosPresetCommand = new RelayCommand(RestoreCostosPreset, () => CanEdit && HasCostosPreset);
        LoadConfigFromOtherProjectCommand = new RelayCommand(LoadConfigFromOtherProject, () => CanEdit);
        FreezeCurrentFactorsCommand = new RelayCommand(FreezeCurrentFactors, () => CanEdit);
        ApplyCoeficientesCommand = new RelayCommand(ApplyCoeficientes, () => CanEdit);
        AddNegotiatedDiscountCommand = new RelayCommand(AddNegotiatedDiscount, () => CanEdit);
        RemoveNegotiatedDiscountCommand = new RelayCommand<NegotiatedDiscountVm>(RemoveNegotiatedDiscount, _ => CanEdit);
        AddStaffingRoleCommand = new RelayCommand(AddStaffingRole, () => CanEdit);
        RemoveStaffingRoleCommand = new RelayCommand<StaffingRoleVm>(RemoveStaffingRole, _ => CanEdit);
        // The installation labour section gets delegates rather than this instance. It can read
        // CanEdit and the direct labour rows, wrap its writes in RunSuppressed so session events
        // are ignored, and call RefreshCostOnly for a partial recalculation.
        MoInstalacion = new MoInstalacionSectionVm(
            session,
            () => CanEdit,
            () => MoDirectaRows,
            RunSuppressed,
            RefreshCostOnly,
            priceBank,
            undo);
        ClosingPolicySection = new ClosingPolicySectionVm(
            _closingPolicyCoordinator.CommitClosingPolicyType,
            _closingPolicyCoordinator.CommitClosingPolicyParam);
        NegotiationSimulator = new CommercialNegotiationVm(
            _closingPolicyCoordinator.ApplyNegotiatedTargetPrice,
            () => CanEdit);
        // Coefficient rows are synced before the first Refresh, so RefreshCoeficientesSection and
        // AttachCoefPresentation inside it find rows to work on.
        SyncCoefFactors();
        Refresh();
    }

    /// <summary>
    /// Every collection is getter-only and is cleared and refilled in place, so bound controls keep
    /// the same instance across refreshes.
    /// </summary>
    public ObservableCollection<CostoRowVm> CostRows { get; } = new();
    public ObservableCollection<CostoRowVm> OrigenesDirectos { get; } = new();
    public ObservableCollection<CostoGrupoVm> CostGroups { get; } = new();
    public ObservableCollection<CostoRowVm> CierreAjustes { get; } = new();
    public ObservableCollection<CostoOrigenVm> Origenes { get; } = new();
    public ObservableCollection<CostoFamiliaVm> Familias { get; } = new();
    public ObservableCollection<MoDirectaRowVm> MoDirectaRows { get; } = new();
    public ObservableCollection<MoIndirectaRowVm> MoIndirectaRows { get; } = new();
    public ObservableCollection<GastoOpCategoriaVm> GastosOperacionales { get; } = new();
    public ObservableCollection<GoComposeSegmentVm> GoComposeSegments { get; } = new();
    public ObservableCollection<GoComposeLegendVm> GoComposeLegend { get; } = new();

    /// <summary>
    /// OnSessionChanged checks SuspendPush on these rows to decide whether a take-off change may
    /// trigger a Refresh.
    /// </summary>
    public ObservableCollection<CoefFactorVm> CoefFactors { get; } = new();

    /// <summary>Familias libres sin regla directa, mostradas como chips arrastrables.</summary>
    public ObservableCollection<PrecioFamiliaChipVm> PrecioFamiliasLibres { get; } = new();

    public ObservableCollection<NegotiatedDiscountVm> NegotiatedDiscounts { get; } = new();
    public ObservableCollection<StaffingRoleVm> StaffingPlan { get; } = new();

    public ObservableCollection<FerreteriaFamiliaVm> FerreteriaFamilias { get; } = new();
    string ferreteriaPopupTitulo = "Ferretería";
    string ferreteriaPopupNota = "";
    bool ferreteriaDetalleAbierto;

    /// <summary>
    /// Starts true so the empty page shows until the first Refresh checks the workspace.
    /// </summary>
    bool showEmptyState = true;
    string costDirectoLabel = "";
    string costDirectoSubLabel = "";
    string totalVentaLabel = "";
    string totalVentaSubLabel = "";
    string margenLabel = "";
    string margenSubLabel = "";
    string ufM2Label = "";
    string ufM2SubLabel = "";
    string resumenFooterText = "";
    string valorUfDiaLabel = "";
    string famCostoLabel = "—";
    string famVentaLabel = "—";
    string famDeltaLabel = "—";
    string chainIvaLabel = "—";
    string chainTotalLabel = "—";
    string currency = "CLP";
    string totalMoDirectaLabel = "";
    string totalMoDirectaMensualLabel = "";
    string totalMoIndirectaLabel = "";
    string totalMoIndirectaMensualLabel = "";
    string totalMoLabel = "";
    string totalMoSubLabel = "";
    string totalGoLabel = "";
    string totalGoUfLabel = "";
    string totalGoUfSubLabel = "";
    /// <summary>
    /// These defaults are shown until the operational expenses coordinator writes real totals.
    /// </summary>
    string totalViaticosLabel = "0 UF";
    string totalViaticosSubLabel = "$ 0";
    string viaticosStatusHint = "Sin viáticos asignados (0)";
    string goComposeHint = "sin montos aún";
    string goFooterSubLabel = "Listo para cargar números reales";
    string goCategoriaCountLabel = "0 categorías";
    string goItemCountLabel = "0";
    string currencyColumnHeader = "Valor (CLP)";
    string totalStaffingPlanLabel = "";
    /// <summary>
    /// Starts at the library default and is replaced on each full Refresh with the resolved UF
    /// value. RefreshCostOnly does not update it.
    /// </summary>
    decimal currentValorUf = PriceConversion.DefaultValorUfClp;
    string gastosGeneralesText = "";
    string utilidadText = "";
    string valorAgregadoEquiposText = "";
    /// <summary>
    /// Matches the 5 that FerreteriaActiva writes when it turns on with no positive percentage
    /// stored.
    /// </summary>
    string ferreteriaPctText = "5,0";
    string utilidadPolicyLabel = "Utilidad / margen s/ venta";
    string coefFactorMedioLabel = "1,00×";
    string coefActivasLabel = "0/9";
    string costosPresetHint = "Sin preset guardado en este proyecto";

    /// <summary>
    /// Star widths of the three-part ratio bar. They start equal, and the report coordinator sets
    /// the real proportions together with HasFinancialRatioData.
    /// </summary>
    GridLength financialRatioDirectosStar = new(1, GridUnitType.Star);
    GridLength financialRatioIndirectosStar = new(1, GridUnitType.Star);
    GridLength financialRatioMargenStar = new(1, GridUnitType.Star);
    string financialRatioDirectosPct = "—";
    string financialRatioIndirectosPct = "—";
    string financialRatioMargenPct = "—";
    string financialRatioDirectosMonto = "—";
    string financialRatioIndirectosMonto = "—";
    string financialRatioMargenMonto = "—";
    string financialRatioDirectosSub = "";
    string financialRatioIndirectosSub = "";
    string financialRatioMargenSub = "";

    /// <summary>
    /// Written only by Refresh; it also decides CanEdit and the CanExecute of the navigation
    /// commands.
    /// </summary>
    public bool ShowEmptyState
    {
        get => showEmptyState;
        private set => SetProperty(ref showEmptyState, value);
    }

    public bool IsLoading
    {
        get => isLoading;
        private set => SetProperty(ref isLoading, value);
    }

    public bool ShowFamilias
    {
        get => showFamilias;
        private set => SetProperty(ref showFamilias, value);
    }

    public bool ShowMoSection
    {
        get => showMoSection;
        private set => SetProperty(ref showMoSection, value);
    }

    /// <summary>
    /// The internal setter lets the operational expenses coordinator show or hide its own section.
    /// </summary>
    public bool ShowGoSection
    {
        get => showGoSection;
        internal set => SetProperty(ref showGoSection, value);
    }

    public bool ShowOrigenes
    {
        get => showOrigenes;
        private set => SetProperty(ref showOrigenes, value);
    }

    /// <summary>
    /// The summary labels have internal setters because the report coordinator fills them in
    /// UpdateSummaryKpis.
    /// </summary>
    public string CostoDirectoLabel { get => costDirectoLabel; internal set => SetProperty(ref costDirectoLabel, value); }
    public string CostoDirectoSubLabel { get => costDirectoSubLabel; internal set => SetProperty(ref costDirectoSubLabel, value); }
    public string TotalVentaLabel { get => totalVentaLabel; internal set => SetProperty(ref totalVentaLabel, value); }
    public string TotalVentaSubLabel { get => totalVentaSubLabel; internal set => SetProperty(ref totalVentaSubLabel, value); }
    public string MargenLabel { get => margenLabel; internal set => SetProperty(ref margenLabel, value); }
    public string MargenSubLabel { get => margenSubLabel; internal set => SetProperty(ref margenSubLabel, value); }
    public string UfM2Label { get => ufM2Label; internal set => SetProperty(ref ufM2Label, value); }
    public string UfM2SubLabel { get => ufM2SubLabel; internal set => SetProperty(ref ufM2SubLabel, value); }
    public string ResumenFooterText { get => resumenFooterText; internal set => SetProperty(ref resumenFooterText, value); }
    public string ValorUfDiaLabel { get => valorUfDiaLabel; internal set => SetProperty(ref valorUfDiaLabel, value); }
    public string FamCostoLabel { get => famCostoLabel; internal set => SetProperty(ref famCostoLabel, value); }
    public string FamVentaLabel { get => famVentaLabel; internal set => SetProperty(ref famVentaLabel, value); }
    public string FamDeltaLabel { get => famDeltaLabel; internal set => SetProperty(ref famDeltaLabel, value); }
    public string ChainIvaLabel { get => chainIvaLabel; internal set => SetProperty(ref chainIvaLabel, value); }
    public string ChainTotalLabel { get => chainTotalLabel; internal set => SetProperty(ref chainTotalLabel, value); }

    public GridLength FinancialRatioDirectosStar { get => financialRatioDirectosStar; internal set => SetProperty(ref financialRatioDirectosStar, value); }
    public GridLength FinancialRatioIndirectosStar { get => financialRatioIndirectosStar; internal set => SetProperty(ref financialRatioIndirectosStar, value); }
    public GridLength FinancialRatioMargenStar { get => financialRatioMargenStar; internal set => SetProperty(ref financialRatioMargenStar, value); }
    public string FinancialRatioDirectosPct { get => financialRatioDirectosPct; internal set => SetProperty(ref financialRatioDirectosPct, value); }
    public string FinancialRatioIndirectosPct { get => financialRatioIndirectosPct; internal set => SetProperty(ref financialRatioIndirectosPct, value); }
    public string FinancialRatioMargenPct { get => financialRatioMargenPct; internal set => SetProperty(ref financialRatioMargenPct, value); }
    public string FinancialRatioDirectosMonto { get => financialRatioDirectosMonto; internal set => SetProperty(ref financialRatioDirectosMonto, value); }
    public string FinancialRatioIndirectosMonto { get => financialRatioIndirectosMonto; internal set => SetProperty(ref financialRatioIndirectosMonto, value); }
    public string FinancialRatioMargenMonto { get => financialRatioMargenMonto; internal set => SetProperty(ref financialRatioMargenMonto, value); }
    public string FinancialRatioDirectosSub { get => financialRatioDirectosSub; internal set => SetProperty(ref financialRatioDirectosSub, value); }
    public string FinancialRatioIndirectosSub { get => financialRatioIndirectosSub; internal set => SetProperty(ref financialRatioIndirectosSub, value); }
    public string FinancialRatioMargenSub { get => financialRatioMargenSub; internal set => SetProperty(ref financialRatioMargenSub, value); }
    public bool HasFinancialRatioData { get => hasFinancialRatioData; internal set => SetProperty(ref hasFinancialRatioData, value); }

    public CostoViewTabsVm Tabs { get; } = new();

    /// <summary>
    /// When the currency changes, the coefficient column headers and the currency column flag are
    /// re-announced, since they are computed and have no setters.
    /// </summary>
    public string Currency
    {
        get => currency;
        private set
        {
            if (SetProperty(ref currency, value))
            {
                OnPropertyChanged(nameof(ShowCurrencyColumn));
                OnPropertyChanged(nameof(CoefCostoHeader));
                OnPropertyChanged(nameof(CoefVentaHeader));
            }
        }
    }

    /// <summary>
    /// Follows ProjectInfo's budget currency rather than the Currency field; it is notified through
    /// the Currency setter.
    /// </summary>
    public bool ShowCurrencyColumn => ShowsUfFigures;

    public string CoefCostoHeader => "COSTO " + Currency;
    public string CoefVentaHeader => "VENTA " + Currency;

    /// <summary>
    /// Refresh overwrites the initial "Valor (CLP)" with the bare normalized currency code.
    /// </summary>
    public string CurrencyColumnHeader
    {
        get => currencyColumnHeader;
        private set => SetProperty(ref currencyColumnHeader, value);
    }

    /// <summary>
    /// Direct and indirect labour totals; RefreshMoSection sets them, and only this class writes
    /// them.
    /// </summary>
    public string TotalMoDirectaLabel
    {
        get => totalMoDirectaLabel;
        private set => SetProperty(ref totalMoDirectaLabel, value);
    }

    public string TotalMoDirectaMensualLabel
    {
        get => totalMoDirectaMensualLabel;
        private set => SetProperty(ref totalMoDirectaMensualLabel, value);
    }

    public string TotalMoIndirectaLabel
    {
        get => totalMoIndirectaLabel;
        private set => SetProperty(ref totalMoIndirectaLabel, value);
    }

    public string TotalMoIndirectaMensualLabel
    {
        get => totalMoIndirectaMensualLabel;
        private set => SetProperty(ref totalMoIndirectaMensualLabel, value);
    }

    public string TotalMoLabel
    {
        get => totalMoLabel;
        private set => SetProperty(ref totalMoLabel, value);
    }

    public string TotalMoSubLabel
    {
        get => totalMoSubLabel;
        private set => SetProperty(ref totalMoSubLabel, value);
    }

    public decimal MoDirectaPct
    {
        get => moDirectaPct;
        private set => SetProperty(ref moDirectaPct, value);
    }

    public decimal MoIndirectaPct
    {
        get => moIndirectaPct;
        private set => SetProperty(ref moIndirectaPct, value);
    }

    public int TotalMoDotacion
    {
        get => totalMoDotacion;
        private set => SetProperty(ref totalMoDotacion, value);
    }

    public int TotalMoDirectaDotacion
    {
        get => totalMoDirectaDotacion;
        private set => SetProperty(ref totalMoDirectaDotacion, value);
    }

    /// <summary>
    /// Built from two other properties, so RefreshMoSection raises its change by hand. With 3
    /// contracts it reads "3 contratos · " followed by the monthly label; with zero contracts it is
    /// empty.
    /// </summary>
    public string TotalMoDirectaDotacionLabel => TotalMoDirectaDotacion > 0
        ? $"{TotalMoDirectaDotacion} contratos · {TotalMoDirectaMensualLabel}"
        : "";

    /// <summary>
    /// Operational expense labels have internal setters for the expenses coordinator.
    /// </summary>
    public string TotalGoLabel
    {
        get => totalGoLabel;
        internal set => SetProperty(ref totalGoLabel, value);
    }

    public string TotalGoUfLabel
    {
        get => totalGoUfLabel;
        internal set => SetProperty(ref totalGoUfLabel, value);
    }

    public string TotalGoUfSubLabel
    {
        get => totalGoUfSubLabel;
        internal set => SetProperty(ref totalGoUfSubLabel, value);
    }

    public string TotalViaticosLabel
    {
        get => totalViaticosLabel;
        internal set => SetProperty(ref totalViaticosLabel, value);
    }

    public string TotalViaticosSubLabel
    {
        get => totalViaticosSubLabel;
        internal set => SetProperty(ref totalViaticosSubLabel, value);
    }

    public string ViaticosStatusHint
    {
        get => viaticosStatusHint;
        internal set => SetProperty(ref viaticosStatusHint, value);
    }

    public string GoComposeHint
    {
        get => goComposeHint;
        internal set => SetProperty(ref goComposeHint, value);
    }

    public string GoFooterSubLabel
    {
        get => goFooterSubLabel;
        internal set => SetProperty(ref goFooterSubLabel, value);
    }

    public string GoCategoriaCountLabel
    {
        get => goCategoriaCountLabel;
        internal set => SetProperty(ref goCategoriaCountLabel, value);
    }

    public string GoItemCountLabel
    {
        get => goItemCountLabel;
        internal set => SetProperty(ref goItemCountLabel, value);
    }

    /// <summary>
    /// Nothing is raised when the value does not change. On a change, the CanExecute of every
    /// editing command is re-evaluated, along with the three policy-dependent edit flags. The
    /// navigation commands are not listed here because Refresh re-raises them itself.
    /// </summary>
    public bool CanEdit
    {
        get => canEdit;
        private set
        {
            if (SetProperty(ref canEdit, value))
            {
                AddGoItemCommand.RaiseCanExecuteChanged();
                RemoveGoItemCommand.RaiseCanExecuteChanged();
                AddGoCategoriaCommand.RaiseCanExecuteChanged();
                RemoveGoCategoriaCommand.RaiseCanExecuteChanged();
                ResetGoPlantillaCommand.RaiseCanExecuteChanged();
                SaveGoPlantillaAsDefaultCommand.RaiseCanExecuteChanged();
                OpenViaticosCommand.RaiseCanExecuteChanged();
                // The null-conditional call is the only one in this list; the other commands are
                // used directly.
                OpenViaticosBarCommand?.RaiseCanExecuteChanged();
                ResetCoeficientesCommand.RaiseCanExecuteChanged();
                LoadCoeficientesEstandarCommand.RaiseCanExecuteChanged();
                LoadTipicosCoeficientesCommand.RaiseCanExecuteChanged();
                AbrirGestionFamiliasCommand.RaiseCanExecuteChanged();
                AgregarFamiliaPresentacionCommand.RaiseCanExecuteChanged();
                SaveCostosPresetCommand.RaiseCanExecuteChanged();
                RestoreCostosPresetCommand.RaiseCanExecuteChanged();
                ApplyCoeficientesCommand.RaiseCanExecuteChanged();
                LoadConfigFromOtherProjectCommand.RaiseCanExecuteChanged();
                FreezeCurrentFactorsCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(IsGastosGeneralesEditable));
                OnPropertyChanged(nameof(IsUtilidadEditable));
                OnPropertyChanged(nameof(IsFactoresFamiliaEditable));
                AddNegotiatedDiscountCommand.RaiseCanExecuteChanged();
                RemoveNegotiatedDiscountCommand.RaiseCanExecuteChanged();
                AddStaffingRoleCommand.RaiseCanExecuteChanged();
                RemoveStaffingRoleCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Every step in the setter can stop early. Null becomes empty text. Nothing happens if the
    /// text is unchanged. When editing is off or the text does not parse, the typed text stays in
    /// the field but ProjectInfo is untouched. A valid value is clamped and stored, the session is
    /// marked dirty and a partial refresh runs. suppressCoefRefresh keeps OnSessionChanged from
    /// turning any event raised meanwhile into a full Refresh, and the finally block clears the
    /// flag even if the recalculation throws.
    /// </summary>
    public string GastosGeneralesText
    {
        get => gastosGeneralesText;
        set
        {
            if (!SetProperty(ref gastosGeneralesText, value ?? ""))
                return;
            if (!CanEdit)
                return;
            if (!TryParsePct(value, out var pct))
                return;
            suppressCoefRefresh = true;
            try
            {
                session.ProjectInfo.GastosGeneralesPct = pct;
                session.MarkDirty(ProjectDirtyScope.ProjectInfo);
                RefreshCostOnly();
            }
            finally
            {
                suppressCoefRefresh = false;
            }
        }
    }

    /// <summary>
    /// Follows the same steps as GastosGeneralesText but writes UtilidadPct; typing "8,5" stores
    /// 8.5 after clamping.
    /// </summary>
    public string UtilidadText
    {
        get => utilidadText;
        set
        {
            if (!SetProperty(ref utilidadText, value ?? ""))
                return;
            if (!CanEdit)
                return;
            if (!TryParsePct(value, out var pct))
                return;
            suppressCoefRefresh = true;
            try
            {
                session.ProjectInfo.UtilidadPct = pct;
                session.MarkDirty(ProjectDirtyScope.ProjectInfo);
                RefreshCostOnly();
            }
            finally
            {
                suppressCoefRefresh = false;
            }
        }
    }
    /// <summary>
    /// Follows the same steps as GastosGeneralesText but writes ValorAgregadoEquiposPct.
    /// </summary>
    public string ValorAgregadoEquiposText
    {
        get => valorAgregadoEquiposText;
        set
        {
            if (!SetProperty(ref valorAgregadoEquiposText, value ?? ""))
                return;
            if (!CanEdit)
                return;
            if (!TryParsePct(value, out var pct))
                return;
            suppressCoefRefresh = true;
            try
            {
                session.ProjectInfo.ValorAgregadoEquiposPct = pct;
                session.MarkDirty(ProjectDirtyScope.ProjectInfo);
                RefreshCostOnly();
            }
            finally
            {
                suppressCoefRefresh = false;
            }
        }
    }
    /// <summary>
    /// The field takes the new value even when editing is off; ProjectInfo is written only when
    /// CanEdit is true. Unlike the percentage setters, this one sets no suppress flag before
    /// MarkDirty and RefreshCostOnly.
    /// </summary>
    public bool FerreteriaActiva
    {
        get => ferreteriaActiva;
        set
        {
            if (!SetProperty(ref ferreteriaActiva, value))
                return;
            if (!CanEdit) return;
            session.ProjectInfo.FerreteriaActiva = value;
            // Turning ferreteria on with a stored percentage of 0 or less writes 5 into
            // ProjectInfo and sets the text field directly. Going through FerreteriaPctText would
            // parse and write to the session a second time.
            if (value && session.ProjectInfo.FerreteriaPct <= 0m)
            {
                session.ProjectInfo.FerreteriaPct = 5m;
                ferreteriaPctText = 5m.ToString("N1", CultureInfo.CurrentCulture);
                OnPropertyChanged(nameof(FerreteriaPctText));
            }
            session.MarkDirty(ProjectDirtyScope.ProjectInfo);
            RefreshCostOnly();
        }
    }

    /// <summary>
    /// A valid percentage is always stored and marked dirty, but RefreshCostOnly runs only while
    /// ferreteria is active in ProjectInfo.
    /// </summary>
    public string FerreteriaPctText
    {
        get => ferreteriaPctText;
        set
        {
            if (!SetProperty(ref ferreteriaPctText, value ?? ""))
                return;
            if (!CanEdit) return;
            if (!TryParsePct(value, out var pct)) return;
            session.ProjectInfo.FerreteriaPct = pct;
            session.MarkDirty(ProjectDirtyScope.ProjectInfo);
            if (session.ProjectInfo.FerreteriaActiva)
                RefreshCostOnly();
        }
    }

    public string UtilidadPolicyLabel
    {
        get => utilidadPolicyLabel;
        internal set => SetProperty(ref utilidadPolicyLabel, value);
    }

    public string CoefFactorMedioLabel
    {
        get => coefFactorMedioLabel;
        internal set => SetProperty(ref coefFactorMedioLabel, value);
    }

    public string CoefActivasLabel
    {
        get => coefActivasLabel;
        internal set => SetProperty(ref coefActivasLabel, value);
    }

    /// <summary>
    /// Set by the coefficients coordinator; this class never clears it.
    /// </summary>
    public bool CoefAppliedFlash
    {
        get => coefAppliedFlash;
        internal set => SetProperty(ref coefAppliedFlash, value);
    }

    /// <summary>
    /// Besides storing the flag, it switches the utility label between the additive and on-sale
    /// wording. Until the first change, the label keeps its initial combined text.
    /// </summary>
    public bool PoliticaCostosExcel
    {
        get => politicaCostosExcel;
        set
        {
            if (!SetProperty(ref politicaCostosExcel, value)) return;
            if (!CanEdit) return;
            suppressCoefRefresh = true;
            try
            {
                session.ProjectInfo.PoliticaCostosExcel = value;
                session.MarkDirty(ProjectDirtyScope.ProjectInfo);
                UtilidadPolicyLabel = value
                    ? "Utilidades (aditiva)"
                    : "Margen s/ venta";
                RefreshCostOnly();
            }
            finally { suppressCoefRefresh = false; }
        }
    }

    /// <summary>
    /// Stores the flag for family presentation factors and recalculates, with coefficient refresh
    /// suppressed as in the percentage setters.
    /// </summary>
    bool usarFactoresPresentacionFamilia;
    public bool UsarFactoresPresentacionFamilia
    {
        get => usarFactoresPresentacionFamilia;
        set
        {
            if (!SetProperty(ref usarFactoresPresentacionFamilia, value)) return;
            if (!CanEdit) return;
            suppressCoefRefresh = true;
            try
            {
                session.ProjectInfo.UsarFactoresPresentacionFamilia = value;
                session.MarkDirty(ProjectDirtyScope.ProjectInfo);
                RefreshCostOnly();
            }
            finally { suppressCoefRefresh = false; }
        }
    }

    /// <summary>Plan de trabajo M.O. Instalación.</summary>
    public MoInstalacionSectionVm MoInstalacion { get; }

    /// <summary>
    /// Passed to MoInstalacion so its writes run with coefficient refresh suppressed. The finally
    /// block clears the flag even when the action throws.
    /// </summary>
    void RunSuppressed(Action action)
    {
        suppressCoefRefresh = true;
        try { action(); }
        finally { suppressCoefRefresh = false; }
    }

    /// <summary>
    /// HasVentaCierre is raised only when the row reference actually changes; assigning null hides
    /// the closing sale row.
    /// </summary>
    public CostoRowVm? VentaCierre
    {
        get => ventaCierre;
        internal set
        {
            if (SetProperty(ref ventaCierre, value))
                OnPropertyChanged(nameof(HasVentaCierre));
        }
    }

    public bool HasVentaCierre => VentaCierre != null;

    public CostoRowVm? UfMetroCierre
    {
        get => ufMetroCierre;
        internal set
        {
            if (SetProperty(ref ufMetroCierre, value))
                OnPropertyChanged(nameof(HasUfMetroCierre));
        }
    }

    public bool HasUfMetroCierre => UfMetroCierre != null;

    public RelayCommand<CostoGrupoVm> ToggleCostGroupCommand { get; }
    public RelayCommand ToggleAnalisisCommand { get; }
    public RelayCommand ToggleFerreteriaDetalleCommand { get; }
    public RelayCommand<CoefFactorVm> AbrirCatalogoFamiliasCommand { get; }
    public RelayCommand<PrecioFamiliaPickVm> ElegirFamiliaPrecioCommand { get; }
    public RelayCommand AbrirGestionFamiliasCommand { get; }
    public RelayCommand AgregarFamiliaPresentacionCommand { get; }

    bool analisisAbierto;
    public bool AnalisisAbierto
    {
        get => analisisAbierto;
        private set
        {
            if (SetProperty(ref analisisAbierto, value))
                OnPropertyChanged(nameof(AnalisisChevron));
        }
    }

    public string AnalisisChevron => analisisAbierto ? "▾" : "▸";

    /// <summary>
    /// Computed from the chip collection's count, so it only updates when a coordinator calls
    /// NotifyHasPrecioFamiliasLibresChanged.
    /// </summary>
    public bool HasPrecioFamiliasLibres => PrecioFamiliasLibres.Count > 0;

    internal InformePresentacionFamilias? InformeFamilias { get; set; }

    public ICommand OpenProjectCommand { get; }

    /// <summary>
    /// Kept as RelayCommand fields so Refresh can call RaiseCanExecuteChanged, and exposed to
    /// bindings as ICommand.
    /// </summary>
    readonly RelayCommand goToTakeoffCommand;
    readonly RelayCommand goToItemizedCommand;
    readonly RelayCommand goToManoDeObraCommand;
    readonly RelayCommand goToEppCommand;
    readonly RelayCommand goToReviewCommand;
    public ICommand GoToTakeoffCommand => goToTakeoffCommand;
    public ICommand GoToItemizedCommand => goToItemizedCommand;
    public ICommand GoToManoDeObraCommand => goToManoDeObraCommand;
    public ICommand GoToEppCommand => goToEppCommand;
    public ICommand GoToReviewCommand => goToReviewCommand;

    public RelayCommand<GastoOpCategoriaVm> AddGoItemCommand { get; }
    public RelayCommand<GastoOpItemVm> RemoveGoItemCommand { get; }
    public RelayCommand AddGoCategoriaCommand { get; }
    public RelayCommand<GastoOpCategoriaVm> RemoveGoCategoriaCommand { get; }
    public RelayCommand ResetGoPlantillaCommand { get; }
    public RelayCommand SaveGoPlantillaAsDefaultCommand { get; }
    public RelayCommand<GastoOpCategoriaVm> ToggleGoCategoriaCommand { get; }
    public RelayCommand<GastoOpCategoriaVm> OpenViaticosCommand { get; }
    public RelayCommand OpenViaticosBarCommand { get; }
    public RelayCommand ResetCoeficientesCommand { get; }
    public RelayCommand LoadCoeficientesEstandarCommand { get; }
    public RelayCommand LoadTipicosCoeficientesCommand { get; }
    public RelayCommand SaveCostosPresetCommand { get; }
    public RelayCommand RestoreCostosPresetCommand { get; }
    public RelayCommand LoadConfigFromOtherProjectCommand { get; }
    public RelayCommand FreezeCurrentFactorsCommand { get; }
    public RelayCommand ApplyCoeficientesCommand { get; }
    public RelayCommand AddNegotiatedDiscountCommand { get; }
    public RelayCommand<NegotiatedDiscountVm> RemoveNegotiatedDiscountCommand { get; }
    public RelayCommand AddStaffingRoleCommand { get; }
    public RelayCommand<StaffingRoleVm> RemoveStaffingRoleCommand { get; }

    public string TotalStaffingPlanLabel
    {
        get => totalStaffingPlanLabel;
        internal set => SetProperty(ref totalStaffingPlanLabel, value);
    }

    // Preset markups recordado por proyecto
    public string CostosPresetHint
    {
        get => costosPresetHint;
        internal set => SetProperty(ref costosPresetHint, value);
    }

    /// <summary>
    /// False with no open project, with a null preset or with a preset that has no factors; the
    /// property pattern covers all three.
    /// </summary>
    public bool HasCostosPreset =>
        workspace.HasOpenProject
        && session.ProjectInfo.CostosPreset is { Factores.Count: > 0 };

    /// <summary>
    /// Called after a preset is saved or restored so the hint state and the Restore button's
    /// CanExecute are re-read together.
    /// </summary>
    internal void NotifyCostosPresetStateChanged()
    {
        OnPropertyChanged(nameof(HasCostosPreset));
        RestoreCostosPresetCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Events are dropped while any suppress flag is set, or when their scope is operational
    /// expenses, closing policy, negotiated discounts or staffing plan. For those four scopes the
    /// matching sections update themselves without a full rebuild. Scope comparison ignores letter
    /// case. The suppress flags are checked when the event arrives, not when the queued work runs.
    /// </summary>
    protected override void OnSessionChanged(object sender, ProjectSessionChangedEventArgs e)
    {
        if (suppressGoRefresh
            || suppressCoefRefresh
            || suppressNegotiatedDiscountsRefresh
            || suppressStaffingPlanRefresh)
            return;
        if (string.Equals(e.Scope, "gastos_operacionales", StringComparison.OrdinalIgnoreCase))
            return;
        if (string.Equals(e.Scope, "closing_policy", StringComparison.OrdinalIgnoreCase))
            return;
        if (string.Equals(e.Scope, "negotiated_discounts", StringComparison.OrdinalIgnoreCase))
            return;
        if (string.Equals(e.Scope, "staffing_plan", StringComparison.OrdinalIgnoreCase))
            return;

        // With no WPF Application, or when already on the UI thread, the refresh runs inline
        // below. Otherwise it is queued on the dispatcher and not awaited, so this method returns
        // before the refresh happens.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.InvokeAsync(() =>
            {
                var kind = e.Kind;
                // For take-off (quantity) changes, the refresh is skipped while any coefficient row
                // has SuspendPush set.
                // Otherwise a rebuild could replace the rows the user is pushing from.
                if (kind is ProjectSessionChangeKind.Cubicacion)
                {
                    if (CoefFactors.Any(f => f.SuspendPush))
                        return;
                }

                Refresh();
            });
            return;
        }

        {
            // Same take-off check as the queued path, evaluated immediately on the calling UI
            // thread.
            var kind = e.Kind;
            if (kind is ProjectSessionChangeKind.Cubicacion)
            {
                if (CoefFactors.Any(f => f.SuspendPush))
                    return;
            }

            Refresh();
        }
    }

    /// <summary>
    /// IsLoading is true for the whole rebuild and is reset in finally, even on the early return
    /// and on exceptions. CanEdit needs an open project that is not read-only. When no project is
    /// open, the method returns after updating command states and leaves every collection as it
    /// was.
    /// </summary>
    public void Refresh()
    {
        IsLoading = true;
        try
        {
            ShowEmptyState = !workspace.HasOpenProject;
            CanEdit = !ShowEmptyState && !session.IsReadOnly;
            goToTakeoffCommand.RaiseCanExecuteChanged();
            goToItemizedCommand.RaiseCanExecuteChanged();
            goToManoDeObraCommand.RaiseCanExecuteChanged();
            goToEppCommand.RaiseCanExecuteChanged();
            goToReviewCommand.RaiseCanExecuteChanged();
            AddNegotiatedDiscountCommand.RaiseCanExecuteChanged();
            RemoveNegotiatedDiscountCommand.RaiseCanExecuteChanged();
            AddStaffingRoleCommand.RaiseCanExecuteChanged();
            RemoveStaffingRoleCommand.RaiseCanExecuteChanged();
            if (ShowEmptyState)
                return;

            var info = session.ProjectInfo;
            var data = session.Data;
            var cost = dashboard.BuildCost(data);
            var moneda = currencySvc.NormalizeCurrency(info.MonedaPresupuesto);
            // The UF value comes from ProjectInfo when it is positive, then from the session, then
            // from a fixed fallback. For example, with both at 0 it resolves to 39 000. Storing it
            // in currentValorUf lets MoneyPair use the same value when ProjectInfo holds none.
            var valorUf = info.ValorUfClp > 0 ? info.ValorUfClp : session.ValorUfClp;
            if (valorUf <= 0)
                valorUf = 39_000m;
            currentValorUf = valorUf;
            var tipoCambio = info.TipoCambioUsdClp;
            Currency = moneda;
            CurrencyColumnHeader = moneda;

            // Families, labour and operational expenses come first, then the coefficient, discount
            // and staffing sections. The KPIs and cost rows follow, then the closing policy
            // section built from the same cost model. AttachCoefPresentation runs after both the
            // coefficient rows and the cost rows are in place.
            RefreshFamiliasTable(data, valorUf);

            RefreshMoSection(data, valorUf);
            RefreshGoSection(data, valorUf);
            _coeficientesCoordinator.RefreshCoeficientesSection(info);
            _closingPolicyCoordinator.RefreshNegotiatedDiscountsSection(data);
            _closingPolicyCoordinator.RefreshStaffingPlanSection(data);
            _reportCoordinator.UpdateSummaryKpis(cost, info, valorUf);
            _reportCoordinator.RefreshFerreteriaFamilias(cost, data, info, valorUf);
            _reportCoordinator.FillCostRows(CostRows, cost, info, moneda, valorUf, tipoCambio);
            _closingPolicyCoordinator.RefreshClosingPolicySection(cost, moneda, valorUf, tipoCambio);
            _coeficientesCoordinator.AttachCoefPresentation();

            {
                MoInstalacion.RefreshFactores();
            }

            // Origins are listed from largest to smallest total in UF, and the section is hidden
            // when the cost model returns none.
            var origenes = Origenes;
            origenes.Clear();
            foreach (var origen in cost.OrigenesResumen.OrderByDescending(o => o.TotalUf))
                origenes.Add(new CostoOrigenVm
                {
                    Origen = origen.Origen,
                    Descripcion = DescribeOrigen(origen.Origen),
                    MaterialesUf = origen.MaterialesUf,
                    ManoObraUf = origen.ManoObraUf,
                    EquiposUf = origen.EquiposUf,
                    TotalUf = origen.TotalUf,
                });
            ShowOrigenes = origenes.Count > 0;
        }
        finally
        {
            IsLoading = false;
        }
    }

    static string DescribeOrigen(string origen) => CostoOrigenDescriptor.Describe(origen);

    /// <summary>
    /// Both labour tables are cleared and rebuilt from the projection builder. ShowMoSection is set
    /// to true on every call, even when both tables end up empty.
    /// </summary>
    void RefreshMoSection(ProjectFileData data, decimal valorUf)
    {
        MoDirectaRows.Clear();
        MoIndirectaRows.Clear();

        // The project duration is used only when it is positive. A null Proyecto makes the lifted
        // comparison false, so a missing or zero duration falls back to 12 months.
        var meses = data.Proyecto?.MoDuracionMeses > 0
            ? data.Proyecto.MoDuracionMeses
            : 12;
        var projection = CostoMoLaborProjectionBuilder.Build(
            data.MoDirecta,
            data.MoIndirecta,
            meses);

        foreach (var row in projection.Directa)
        {
            MoDirectaRows.Add(new MoDirectaRowVm
            {
                Cargo = row.Cargo,
                Dotacion = row.Dotacion,
                SueldoMensualClp = row.SueldoMensualClp,
                TotalMensualClp = row.TotalMensualClp,
                Meses = row.Meses,
                TotalObraClp = row.TotalObraClp,
                Pct = row.Pct,
            });
        }

        foreach (var row in projection.Indirecta)
        {
            MoIndirectaRows.Add(new MoIndirectaRowVm
            {
                Cargo = row.Cargo,
                Dotacion = row.Dotacion,
                SueldoMensualClp = row.SueldoMensualClp,
                FraccionObra = row.FraccionObra,
                TotalMensualClp = row.TotalMensualClp,
                Meses = row.Meses,
                TotalObraClp = row.TotalObraClp,
                Pct = row.Pct,
            });
        }

        var totals = projection.Totals;
        // Totals show only the primary money figure; the monthly labels add "/mes", and
        // TotalMoSubLabel carries the secondary figure of the overall total.
        TotalMoDirectaLabel = MoneyPrimary(totals.DirectaObraClp);
        TotalMoIndirectaLabel = MoneyPrimary(totals.IndirectaObraClp);
        TotalMoDirectaMensualLabel = MoneyPrimary(totals.DirectaClp) + "/mes";
        TotalMoIndirectaMensualLabel = MoneyPrimary(totals.IndirectaClp) + "/mes";
        TotalMoLabel = MoneyPrimary(totals.TotalObraClp);
        TotalMoSubLabel = MoneyPair(totals.TotalObraClp).Secondary;
        MoDirectaPct = totals.DirectaPct;
        MoIndirectaPct = totals.IndirectaPct;
        TotalMoDirectaDotacion = totals.DirectaDotacion;
        TotalMoDotacion = totals.TotalDotacion;
        // Raised by hand because TotalMoDirectaDotacionLabel is computed from the two values just
        // set.
        OnPropertyChanged(nameof(TotalMoDirectaDotacionLabel));
        OnPropertyChanged(nameof(TotalMoDirectaMensualLabel));
        OnPropertyChanged(nameof(TotalMoIndirectaMensualLabel));
        ShowMoSection = true;
    }

    /// <summary>
    /// These private wrappers only forward to the operational expenses coordinator; all the expense
    /// logic and state changes happen there.
    /// </summary>
    void RefreshGoSection(ProjectFileData data, decimal valorUf)
    {
        _goCoordinator.RefreshGoSection(data, valorUf);
    }

    bool SyncGoEppFromBudget(ProjectFileData data, decimal valorUf)
    {
        return _goCoordinator.SyncGoEppFromBudget(data, valorUf);
    }

    bool EnsureTrasladoBusItem()
    {
        return _goCoordinator.EnsureTrasladoBusItem();
    }

    void OnGoChanged()
    {
        _goCoordinator.OnGoChanged();
    }

    void UpdateGoTotals()
    {
        _goCoordinator.UpdateGoTotals();
    }

    void RebuildComposeBar(decimal totalGoClp)
    {
        _goCoordinator.RebuildComposeBar(totalGoClp);
    }

    void PersistGo(bool markDirty)
    {
        _goCoordinator.PersistGo(markDirty);
    }

    void ToggleGoCategoria(GastoOpCategoriaVm? cat)
        => _goCoordinator.ToggleGoCategoria(cat);

    void OpenViaticos(GastoOpCategoriaVm? cat)
        => _goCoordinator.OpenViaticos(cat);

    void AddGoItem(GastoOpCategoriaVm? cat)
        => _goCoordinator.AddGoItem(cat);

    void RemoveGoItem(GastoOpItemVm? item)
        => _goCoordinator.RemoveGoItem(item);

    void AddGoCategoria()
        => _goCoordinator.AddGoCategoria();

    void RemoveGoCategoria(GastoOpCategoriaVm? cat)
        => _goCoordinator.RemoveGoCategoria(cat);

    void ResetGoPlantilla()
        => _goCoordinator.ResetGoPlantilla();

    void SaveGoPlantillaAsDefault()
        => _goCoordinator.SaveGoPlantillaAsDefault();

    static readonly string[] GoPalette =
    {
        "Brush.BrandStroke",
        "Brush.SuccessBright",
        "Brush.AmberRisk",
        "Brush.Violet",
        "Brush.Pink",
        "Brush.Slate",
    };

    /// <summary>
    /// The setter is public so the view can also close the detail; the marker text follows it.
    /// </summary>
    public bool FerreteriaDetalleAbierto
    {
        get => ferreteriaDetalleAbierto;
        set
        {
            if (SetProperty(ref ferreteriaDetalleAbierto, value))
                OnPropertyChanged(nameof(FerreteriaDetalleMarca));
        }
    }

    public string FerreteriaDetalleMarca => FerreteriaDetalleAbierto ? "−" : "+";

    public string FerreteriaPopupTitulo
    {
        get => ferreteriaPopupTitulo;
        internal set => SetProperty(ref ferreteriaPopupTitulo, value);
    }

    public string FerreteriaPopupNota
    {
        get => ferreteriaPopupNota;
        internal set => SetProperty(ref ferreteriaPopupNota, value);
    }

    void ToggleAnalisis() => AnalisisAbierto = !AnalisisAbierto;

    void ToggleFerreteriaDetalle()
        => _reportCoordinator.ToggleFerreteriaDetalle();

    void ToggleCostGroup(CostoGrupoVm? grupo)
        => _reportCoordinator.ToggleCostGroup(grupo);

    /// <summary>
    /// Public entry point for moving a price chip to a family key, or to none when the key is null;
    /// the family pricing coordinator does the work.
    /// </summary>
    public void MovePrecioFamilia(PrecioFamiliaChipVm chip, string? targetFamilyKey)
        => _familyPricingCoordinator.MovePrecioFamilia(chip, targetFamilyKey);

    internal void RebuildPrecioFamiliaChips()
        => _familyPricingCoordinator.RebuildPrecioFamiliaChips();

    void AbrirGestionFamilias()
        => _familyPricingCoordinator.AbrirGestionFamilias();

    void AgregarFamiliaPresentacion()
        => _familyPricingCoordinator.AgregarFamiliaPresentacion();

    void AbrirCatalogoFamilias(CoefFactorVm? fila)
        => _familyPricingCoordinator.AbrirCatalogoFamilias(fila);

    void ElegirFamiliaPrecio(PrecioFamiliaPickVm? pick)
        => _familyPricingCoordinator.ElegirFamiliaPrecio(pick);

    internal void UpdateCoefChips()
        => _familyPricingCoordinator.UpdateCoefChips();

    /// <summary>
    /// Public entry points for committing a family markup or discount; the coefficients coordinator
    /// validates and stores the values.
    /// </summary>
    public void CommitFamilyMarkup(string familyKey, decimal value)
        => _coeficientesCoordinator.CommitFamilyMarkup(familyKey, value);

    public void CommitFamilyDiscount(string familyKey, decimal pct)
        => _coeficientesCoordinator.CommitFamilyDiscount(familyKey, pct);

    /// <summary>
    /// Negotiated discounts and staffing roles are edited through the closing policy coordinator,
    /// which also owns their refresh.
    /// </summary>
    void AddNegotiatedDiscount()
        => _closingPolicyCoordinator.AddNegotiatedDiscount();

    void RemoveNegotiatedDiscount(NegotiatedDiscountVm? item)
        => _closingPolicyCoordinator.RemoveNegotiatedDiscount(item);

    void AddStaffingRole()
        => _closingPolicyCoordinator.AddStaffingRole();

    void RemoveStaffingRole(StaffingRoleVm? item)
        => _closingPolicyCoordinator.RemoveStaffingRole(item);

    /// <summary>
    /// Coefficient wrappers: all preset, load, freeze, reset and apply logic lives in the
    /// coefficients coordinator.
    /// </summary>
    internal void SyncCoefFactors()
        => _coeficientesCoordinator.SyncCoefFactors();

    void SaveCostosPreset()
        => _coeficientesCoordinator.SaveCostosPreset();

    void RestoreCostosPreset()
        => _coeficientesCoordinator.RestoreCostosPreset();

    void LoadConfigFromOtherProject()
        => _coeficientesCoordinator.LoadConfigFromOtherProject();

    void FreezeCurrentFactors()
        => _coeficientesCoordinator.FreezeCurrentFactors();

    void ResetCoeficientes()
        => _coeficientesCoordinator.ResetCoeficientes();

    void LoadCoeficientesEstandar()
        => _coeficientesCoordinator.LoadCoeficientesEstandar();

    void LoadTipicosCoeficientes()
        => _coeficientesCoordinator.LoadTipicosCoeficientes();

    void ApplyCoeficientes()
        => _coeficientesCoordinator.ApplyCoeficientes();

    /// <summary>
    /// A subset of Refresh for single edits. It skips the labour, operational expense,
    /// coefficient-section, discount, staffing and origin rebuilds, and it does not touch
    /// IsLoading, CanEdit or currentValorUf. It resolves the UF value with the same fallback chain.
    /// It re-raises every policy-derived property because those have no setters, so a policy commit
    /// shows up in the edit flags and hints.
    /// </summary>
    internal void RefreshCostOnly()
    {
        if (ShowEmptyState) return;
        var info = session.ProjectInfo;
        var data = session.Data;
        var cost = dashboard.BuildCost(data);
        var moneda = currencySvc.NormalizeCurrency(info.MonedaPresupuesto);
        var valorUf = info.ValorUfClp > 0 ? info.ValorUfClp : session.ValorUfClp;
        if (valorUf <= 0) valorUf = 39_000m;
        var tipoCambio = info.TipoCambioUsdClp;
        RefreshFamiliasTable(data, valorUf);
        _reportCoordinator.UpdateSummaryKpis(cost, info, valorUf);
        _reportCoordinator.RefreshFerreteriaFamilias(cost, data, info, valorUf);
        _reportCoordinator.FillCostRows(CostRows, cost, info, moneda, valorUf, tipoCambio);
        _closingPolicyCoordinator.RefreshClosingPolicySection(cost, moneda, valorUf, tipoCambio);
        OnPropertyChanged(nameof(CurrentPolicy));
        OnPropertyChanged(nameof(IsGastosGeneralesEditable));
        OnPropertyChanged(nameof(IsUtilidadEditable));
        OnPropertyChanged(nameof(IsFactoresFamiliaEditable));
        OnPropertyChanged(nameof(GastosGeneralesPolicyHint));
        OnPropertyChanged(nameof(UtilidadPolicyHint));
        _coeficientesCoordinator.AttachCoefPresentation();

        MoInstalacion.RefreshFactores();
    }
    /// <summary>
    /// Groups the take-off rows into families and fills the Familias table, largest total first.
    /// Rows that are null, or that have neither a code nor a description, are dropped. Materials
    /// are indexed by code ignoring case, with the first material kept for a repeated code.
    /// </summary>
    internal void RefreshFamiliasTable(ProjectFileData data, decimal valorUf)
    {
        var familias = Familias;
        familias.Clear();
        var materialMap = (data.Materiales ?? Enumerable.Empty<MaterialRow>())
            .Where(m => !string.IsNullOrWhiteSpace(m.Codigo))
            .GroupBy(m => m.Codigo, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var materialesPorCategoria = (data.Cubicacion ?? Enumerable.Empty<CubicacionRow>())
            .Where(r => r != null && (!string.IsNullOrWhiteSpace(r.Codigo) || !string.IsNullOrWhiteSpace(r.Descripcion)))
            .GroupBy(r =>
            {
                // The family is the row's own trimmed category, then the category of the material
                // its code matches, and otherwise "Varios". Keys are compared ignoring case, so
                // "Acero" and " ACERO" form one group named after the first row seen.
                if (!string.IsNullOrWhiteSpace(r.Categoria))
                    return r.Categoria.Trim();
                return !string.IsNullOrWhiteSpace(r.Codigo)
                    && materialMap.TryGetValue(r.Codigo!, out var material)
                    && !string.IsNullOrWhiteSpace(material.Categoria)
                    ? material.Categoria.Trim() : "Varios";
            }, StringComparer.OrdinalIgnoreCase);

        var rowsProyectados = new List<(string Familia, int Materiales, decimal TotalClp, decimal TotalUf, decimal CantidadBase, string UnidadRef)>();
        foreach (var grupo in materialesPorCategoria)
        {
            // Counts distinct codes ignoring case. For codes A, a and B that gives 2; a group with
            // no codes at all falls back to its row count.
            var count = grupo.Select(r => r.Codigo).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // The total sums quantity times unit price, so negative quantities reduce it, while
            // the base quantity sums absolute values. The unit shown is the first non-blank one in
            // the group.
            var totalClp = grupo.Sum(r => r.Cantidad * r.PrecioUnitClpConFallback);
            var totalUf = PriceConversion.ClpToUf(totalClp, valorUf);
            var cantidadBase = grupo.Sum(r => Math.Abs(r.Cantidad));
            var unidad = grupo.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.Unidad))?.Unidad ?? "";
            rowsProyectados.Add((grupo.Key, count > 0 ? count : grupo.Count(), totalClp, totalUf, cantidadBase, unidad));
        }
        rowsProyectados.Sort((a, b) => b.TotalClp.CompareTo(a.TotalClp));

        var totalClpGeneral = 0m;
        foreach (var r in rowsProyectados) totalClpGeneral += r.TotalClp;
        foreach (var r in rowsProyectados)
        {
            // Bars scale to 252 units with a floor of 4 for any positive total. With a grand total
            // of 1 000 000, a family of 500 000 gets 126 and one of 10 000 gets 4 instead of 2.52.
            // Zero or negative totals get no bar, and the share label is rounded to a whole
            // percent.
            var share = totalClpGeneral > 0 ? r.TotalClp / totalClpGeneral : 0m;
            var barWidth = r.TotalClp > 0 && totalClpGeneral > 0
                ? Math.Max(4.0, (double)(share * 252m))
                : 0.0;
            familias.Add(new CostoFamiliaVm
            {
                Familia = r.Familia,
                MaterialesCount = r.Materiales,
                TotalClp = r.TotalClp,
                TotalUf = r.TotalUf,
                TotalLabel = MoneyPrimary(r.TotalClp),
                TotalMonedaLabel = MoneyPair(r.TotalClp).Secondary,
                CountLabel = $"{r.CantidadBase:N2} {r.UnidadRef}".Trim(),
                ShareLabel = (share * 100m).ToString("0", CultureInfo.CurrentCulture) + "%",
                Share = (double)share,
                BarWidth = barWidth,
            });
        }

        ShowFamilias = familias.Count > 0;
    }

    /// <summary>
    /// Commas are turned into dots before an invariant-culture parse, so "12,5" reads as 12.5, but
    /// "1,000" reads as 1 and "1.234,5" fails. Null or unparseable text returns false with pct left
    /// at zero. A parsed value is passed through ClampPct before it is returned.
    /// </summary>
    static bool TryParsePct(string? text, out decimal pct)
    {
        pct = default!;
        if (decimal.TryParse((text ?? "").Replace(",", "."),
                NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
        {
            pct = ClampPct(v);
            return true;
        }

        return false;
    }
}
