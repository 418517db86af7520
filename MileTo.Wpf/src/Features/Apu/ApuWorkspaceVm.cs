/*
 * A view model for an APU workspace page. The left list shows the itemizado partidas, each paired
 * with its APU. The right panel edits the resources of the selected partida's APU. Cost KPIs, sale
 * price and alerts are recomputed after every edit. It mutates the shared BudgetProjectSession
 * directly, so edits go straight into session.Apus. Each mutating action first pushes an undo
 * point, then ends in OnRowEdited, which regroups the resource grids, refreshes totals and marks
 * the page and session dirty. A JSON-cloned baseline of the APUs and family markup variables lets
 * TryDiscardChanges roll the session back to the state captured at the last load, save or apply.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MileTo.Wpf.Controls;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using MileTo.Infrastructure;
using MileTo.Wpf.Features.Dashboard;
using MileTo.Wpf.Features.Templates;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Navigation;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.Apu;

public sealed partial class ApuWorkspaceVm : ViewModelBase, IRefreshablePage, IPageWithPendingChanges, IPageWithCommitChanges
{
    /// <summary>
    /// Used for navigation to other routes and to trigger the full project save in Save.
    /// </summary>
    private readonly IShellNavigationHost shell;
    /// <summary>
    /// The shared project session. Partidas, APUs, cubicación, materials, project info and markup
    /// variables are all read from and written into it in place.
    /// </summary>
    private readonly BudgetProjectSession session;
    private readonly IApuService apuSvc;
    /// <summary>
    /// Null when no store was supplied and creating the default one threw. The template commands
    /// check this in their CanExecute, so they stay disabled.
    /// </summary>
    private readonly IApuTemplateStore? templateStore;
    private readonly IProjectWorkspaceService workspace;
    /// <summary>
    /// Receives an undo point before each mutating action. OnRowEdited decides whether an edit
    /// still needs one of its own.
    /// </summary>
    private readonly WpfUndoService undo;

    // Estado del panel derecho
    private ApuPartidaVm? selectedPartida;
    private ApuRecursoVm? selectedRecurso;
    private ApuRow? currentApu;

    // Dirty tracking
    private bool hasPendingChanges;
    /// <summary>
    /// True only while LoadApu rebuilds the resource collections. The finally block in LoadApu
    /// resets it, even if the rebuild throws.
    /// </summary>
    private bool isLoading;

    /// <summary>
    /// Created lazily on the first non-empty filter keystroke and reused afterwards, so the 200 ms
    /// debounce restarts on each new keystroke.
    /// </summary>
    private DispatcherTimer? filterDebounceTimer;
    /// <summary>
    /// Set by actions that already pushed their own undo point, so the following OnRowEdited does
    /// not push a second one. OnRowEdited and MarkClean reset it.
    /// </summary>
    private bool pendingUndoForEdit;
    /// <summary>
    /// Deep copy of session.Apus taken by CaptureBaseline. RestoreBaseline puts it back on discard.
    /// When it is null, a discard only reloads the page.
    /// </summary>
    private List<ApuRow>? baselineApus;
    /// <summary>
    /// Copy of every project variable whose key starts with MarkupFactor_, taken together with
    /// baselineApus.
    /// </summary>
    private Dictionary<string, decimal>? baselineMarkups;

    // Precios unitarios calculados
    private decimal costoMat;
    private decimal costoMo;
    private decimal costoEquipo;
    private decimal costoSc;
    private decimal costoHerr;
    private decimal costoDirecto;
    private decimal imprevistos;
    private decimal precioUnit;
    private decimal ventaUnit;
    private decimal totalPartida;
    private bool hasAlerts;

    // MODAL V2: Autocompletado Unificado de Materiales y Recursos
    private readonly ApuAutocompleteCoordinator autocompleteCoordinator;


    /// <summary>
    /// Handles saving, applying and bundling APU templates. It receives the possibly-null
    /// templateStore and callbacks into this view model.
    /// </summary>
    private readonly ApuTemplateCoordinator templateCoordinator;

    /// <summary>
    /// When true, the panel shows the global base coefficients instead of a partida's APU. Setting
    /// it clears the selected partida without reloading an APU.
    /// </summary>
    private bool isShowCoefficients;

    /// <summary>
    /// Convenience constructor that pulls every dependency from the app host and forwards to the DI
    /// constructor below.
    /// </summary>
    public ApuWorkspaceVm(
        IShellNavigationHost shell,
        WpfAppHost host)
        : this(shell, host.Session, host.ProjectWorkspace, host.UndoService, host.Apu, host.PriceBankStore, host.MaterialSearch, host.Services.ApuTemplateStore)
    {
    }

    /// <summary>
    /// Stays empty unless the template store fails to initialise. A non-empty value turns
    /// HasTemplateStoreStatus on.
    /// </summary>
    private string templateStoreStatusText = "";

    /// <summary>
    /// Holds the cost-by-category breakdown. RefreshTotals and ClearApu recompute it with the
    /// current costs.
    /// </summary>
    public ApuCostDistributionCoordinator CostDistribution { get; } = new();

    /// <summary>
    /// Settable so a caller can swap the confirmation dialog. The template coordinator reaches it
    /// through a lambda, so a replacement assigned after construction still takes effect.
    /// </summary>
    public Func<string, bool> ConfirmOverwriteTemplate { get; set; } = msg => WpfDialogService.Confirm("Reemplazar recursos de APU", msg, destructive: true);

    /// <summary>
    /// Marks this overload as the one the DI container uses. Every lookup service after apuSvc is
    /// optional.
    /// </summary>
    [Microsoft.Extensions.DependencyInjection.ActivatorUtilitiesConstructorAttribute]
    public ApuWorkspaceVm(
        IShellNavigationHost shell,
        BudgetProjectSession session,
        IProjectWorkspaceService workspace,
        WpfUndoService undo,
        IApuService apuSvc,
        IPriceBankStore? priceBankStore = null,
        IMaterialSearchService? materialSearch = null,
        IApuTemplateStore? apuTemplateStore = null)
    {
        // The fields must be assigned before Load runs at the end of this constructor, because
        // Load reads session and workspace.
        this.shell = shell;
        this.session = session;
        this.workspace = workspace;
        this.undo = undo;
        this.apuSvc = apuSvc;

        // MODAL V2: Instancia del Coordinador de Autocompletado
        autocompleteCoordinator = new ApuAutocompleteCoordinator(new ApuAutocompleteEngine(session, materialSearch ?? new MaterialSearchService(), priceBankStore));
        // Relays only the coordinator's FirstItem change as this view model's
        // AutocompleteFirstItem, so bindings to the proxy property update.
        autocompleteCoordinator.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(ApuAutocompleteCoordinator.FirstItem))
            {
                OnPropertyChanged(nameof(AutocompleteFirstItem));
            }
        };


        // The store is created inside try because its constructor may throw. A failure is logged
        // and leaves the page usable without templates.
        try
        {
            templateStore = apuTemplateStore ?? new ApuTemplateStore(null);
        }
        catch (Exception ex)
        {
            // If the template store cannot be created, templates simply aren't persisted.
            // The rest of APU editing remains fully functional.
            templateStore = null;
            // The status text is assigned straight to the field here, because the property setter
            // would raise change notifications during construction.
            templateStoreStatusText = "La biblioteca de plantillas APU no está disponible. La edición seguirá funcionando sin plantillas.";
            WpfAppHost.Logger?.Warning("ApuWorkspace", "No se pudo inicializar la biblioteca de plantillas APU.", ex);
        }

        // The status lambda routes coordinator messages through the TemplateStoreStatusText
        // setter, so HasTemplateStoreStatus is re-raised as well.
        templateCoordinator = new ApuTemplateCoordinator(
            templateStore,
            session,
            undo,
            msg => ConfirmOverwriteTemplate(msg),
            status => TemplateStoreStatusText = status);

        // The collections are created before the commands and before Load, because Load and
        // LoadApu clear and refill them.
        Partidas = new ObservableCollection<ApuPartidaVm>();
        Recursos = new ObservableCollection<ApuRecursoVm>();
        RecursosMat = new ObservableCollection<ApuRecursoVm>();
        RecursosMo = new ObservableCollection<ApuRecursoVm>();
        RecursosEquipo = new ObservableCollection<ApuRecursoVm>();
        RecursosSc = new ObservableCollection<ApuRecursoVm>();
        RecursosOtros = new ObservableCollection<ApuRecursoVm>();

        // Most edit commands require CanEdit, which is false for a read-only session, plus a
        // loaded APU. Generating also needs a selected partida and an open project.
        GenerarApuCommand = new RelayCommand(GenerarApu, () => CanEdit && selectedPartida != null && !ShowEmptyState);
        GenerarTodosApuCommand = new RelayCommand(GenerarTodosLosApus, () => CanEdit && session.Itemizado != null && session.Itemizado.Count > 0);
        SaveCommand = new RelayCommand(Save, () => CanEdit);
        ClearPartidaFilterCommand = new RelayCommand(() => PartidaFilter = string.Empty, () => HasPartidaFilter);
        AddRecursoCommand = new RelayCommand<string>(AddRecurso, _ => CanEdit && currentApu != null);
        AddCuadrillaCommand = new RelayCommand<string>(AddCuadrilla, _ => CanEdit && currentApu != null);
        CalibrarOfertaCommand = new RelayCommand(CalibrarOferta, () => CanEdit && currentApu != null);
        VerFichaApuCommand = new RelayCommand(VerFichaApu, () => currentApu != null);
        SintonizarFaCommand = new RelayCommand(SintonizarFa, () => CanEdit && currentApu != null);
        SintonizarTodosApuCommand = new RelayCommand(SintonizarTodosApus, () => CanEdit && session.Apus.Count > 0);
        AddMaterialInlineCommand = new RelayCommand(() => AddMaterialInline(), () => CanEdit && currentApu != null);
        OpenMaterialPickerCommand = new RelayCommand(OpenMaterialPickerModal, () => CanEdit && currentApu != null);
        DeleteRecursoCommand = new RelayCommand<ApuRecursoVm>(DeleteRecurso, r => r != null && CanEdit && currentApu != null);
        DuplicateRecursoCommand = new RelayCommand<ApuRecursoVm>(DuplicateRecurso, r => r != null && CanEdit && currentApu != null);

        // Navigates to the takeoff (cubicación) route without any context.
        GoToCubicacionCommand = new RelayCommand(() =>
            shell.RequestNavigate(ShellRoute.Takeoff));

        // Enabled only when the selected resource has a material code, because that code is the
        // navigation context passed to the price bank.
        GoToPriceBankCommand = new RelayCommand(GoToPriceBank, () => selectedRecurso != null && !string.IsNullOrWhiteSpace(selectedRecurso.CodigoMaterial));

        RefrescarPreciosCommand = new RelayCommand(RefrescarPrecios, () => CanEdit && currentApu != null);
        GuardarComoPlantillaCommand = new RelayCommand(GuardarComoPlantilla, () => CanEdit && currentApu != null && templateStore != null);
        AplicarPlantillaCommand = new RelayCommand(AplicarPlantilla, () => CanEdit && currentApu != null && templateStore != null);
        CrearConjuntoCommand = new RelayCommand(CrearConjunto, () => CanEdit && currentApu != null && currentApu.Recursos.Count > 0);

        // The view toggles flip boolean properties. Their setters raise the dependent
        // notifications.
        ToggleCoefficientsCommand = new RelayCommand(() => IsShowCoefficients = !IsShowCoefficients);
        ResetMarkupsCommand = new RelayCommand(ResetMarkups, () => CanEdit);

        OpenQuickJumpCommand = new RelayCommand(OpenQuickJumpPartida);
        ToggleViewModeCommand = new RelayCommand(() => IsFichaViewMode = !IsFichaViewMode);

        // Builds the partida list and selects a partida immediately, so the page is populated as
        // soon as it is constructed.
        Load();
    }

    public ICommand OpenQuickJumpCommand { get; }
    public ICommand ClearPartidaFilterCommand { get; }
    public ICommand AddMaterialInlineCommand { get; }
    public ICommand OpenMaterialPickerCommand { get; }
    public ICommand ToggleViewModeCommand { get; }

    /// <summary>
    /// Defaults to true, so the compact ficha editor is shown first.
    /// </summary>
    private bool isFichaViewMode = true;


    /// <summary>True si debe mostrar el editor compacto de ficha profesional (vista por defecto).</summary>
    public bool IsFichaViewMode
    {
        get => isFichaViewMode;
        set
        {
            // SetProperty returns false when the value is unchanged. In that case the dependent
            // view-mode properties are not re-raised.
            if (SetProperty(ref isFichaViewMode, value))
            {
                OnPropertyChanged(nameof(IsGridViewMode));
                OnPropertyChanged(nameof(ViewModeButtonText));
            }
        }
    }

    /// <summary>True si debe mostrar la grilla continua material/MO/equipos.</summary>
    public bool IsGridViewMode => !IsFichaViewMode;

    /// <summary>Texto descriptivo del botón de cambio de vista en el ribbon contextual.</summary>
    public string ViewModeButtonText => IsFichaViewMode ? "📊 Vista Grilla Continua" : "📋 Vista Ficha Profesional";

    /// <summary>KPI de rendimiento: HH/unidad + capacidad real/día.</summary>
    public string KpiCuadrillaRendimiento
    {
        get
        {
            // RecursosMo is empty when there is no labour, and then the KPI shows a fixed message
            // instead of dividing.
            if (RecursosMo == null || RecursosMo.Count == 0) return "Sin MO directa";
            // Sums the Rendimiento of every labour resource and treats the total as man-hours per
            // unit.
            var totalHh = RecursosMo.Sum(r => r.Rendimiento);
            // A zero or negative total returns early, which keeps the division below from failing
            // on zero.
            if (totalHh <= 0m) return "Sin rendimiento";
            const decimal h = 8m;
            // Daily output is 8 divided by the summed HH, rounded to one decimal. For example, 0.5
            // HH per unit gives 8 / 0.5 = 16.0 units per day.
            var udia = Math.Round(h / totalHh, 1);
            return $"{totalHh:N4} HH/{ActiveUnidad} ({udia:N1} {ActiveUnidad}/día)";
        }
    }

    /// <summary>KPI de ratio Material / M.O.</summary>
    public string KpiRatioMatMo
    {
        // Material share of material plus total labour, with labour covering both MO and HH costs.
        // When the combined total is zero or negative, a dash is shown.
        get
        {
            var tot = CostoMat + CostoMoTotal;
            if (tot <= 0m) return "—";
            // The material percentage is rounded to a whole number and labour takes the remainder,
            // so the two always add to 100. For example, 300 material and 700 labour give 30% MAT
            // · 70% MO.
            var pctMat = Math.Round((CostoMat / tot) * 100m, 0);
            var pctMo = 100m - pctMat;
            return $"{pctMat:N0}% MAT · {pctMo:N0}% MO";
        }
    }

    /// <summary>
    /// Both percentages fall back to 0 when ProjectInfo is null.
    /// </summary>
    public decimal GastosGeneralesPctVigente => session.ProjectInfo?.GastosGeneralesPct ?? 0m;
    public decimal UtilidadPctVigente => session.ProjectInfo?.UtilidadPct ?? 0m;

    /// <summary>
    /// Direct cost plus general expenses. For example, a direct cost of 1,000 at 15% GG gives
    /// 1,150.
    /// </summary>
    public decimal CostoDirectoConGg => CostoDirecto + GastosGeneralesMonto;
    public string CostoDirectoConGgDisplay => Money(CostoDirectoConGg);

    /// <summary>
    /// Groups everything that is neither material nor labour: equipment, subcontract, transport and
    /// tools.
    /// </summary>
    public decimal CostoOtrosTotal => CostoEquipo + CostoSc + CostoTransporteTotal + CostoHerr;
    public string CostoOtrosTotalDisplay => Money(CostoOtrosTotal);

    /// <summary>Lista de partidas del itemizado con su estado de APU.</summary>
    public ObservableCollection<ApuPartidaVm> Partidas { get; }

    /// <summary>Recursos del APU activo (todos agrupados).</summary>
    public ObservableCollection<ApuRecursoVm> Recursos { get; }

    // Grids by type
    public ObservableCollection<ApuRecursoVm> RecursosMat { get; }
    /// <summary>
    /// Labour grid. KpiCuadrillaRendimiento sums the rows of this grid.
    /// </summary>
    public ObservableCollection<ApuRecursoVm> RecursosMo { get; }
    public ObservableCollection<ApuRecursoVm> RecursosEquipo { get; }
    public ObservableCollection<ApuRecursoVm> RecursosSc { get; }
    public ObservableCollection<ApuRecursoVm> RecursosOtros { get; }

    /// <summary>
    /// Unfiltered master list of partida view models. Partidas holds only the subset that passes
    /// the current filter, and ApplyFilter rebuilds it from this list.
    /// </summary>
    private readonly List<ApuPartidaVm> allPartidas = new();
    private string partidaFilter = "";
    /// <summary>
    /// Starts true, so the page shows the empty state until Load finds an open project.
    /// </summary>
    private bool showEmptyState = true;

    public string TemplateStoreStatusText
    {
        get => templateStoreStatusText;
        private set
        {
            // HasTemplateStoreStatus is computed, so it is re-raised only when the text actually
            // changes.
            if (SetProperty(ref templateStoreStatusText, value))
                OnPropertyChanged(nameof(HasTemplateStoreStatus));
        }
    }

    /// <summary>
    /// True once any status text has been set, either by the constructor's fallback or by the
    /// template coordinator.
    /// </summary>
    public bool HasTemplateStoreStatus => !string.IsNullOrWhiteSpace(templateStoreStatusText);

    /// <summary>Partida seleccionada en la lista izquierda.</summary>
    public ApuPartidaVm? SelectedPartida
    {
        // Selecting a partida loads its APU into the right panel.
        get => selectedPartida;
        set
        {
            // Reassigning the same instance does nothing. Load creates new view models, so a
            // reselection after a reload still reloads the APU.
            if (!SetProperty(ref selectedPartida, value))
            {
                return;
            }

            // MODAL CLICK PARTIDA: Expandir el modo Ficha automáticamente al seleccionar una partida
            // cuando se está explorando la lista de coeficientes base global.
            if (value != null)
            {
                // Leaves coefficient mode so the selected partida's APU is shown. The
                // IsShowCoefficients setter only clears selection when the mode is turned on.
                IsShowCoefficients = false;
            }

            // The APU is loaded before commands are requeried, because most CanExecute checks
            // depend on currentApu.
            LoadApu(value);
            // Asks WPF to re-evaluate CanExecute for bound commands, now that the selection and
            // APU have changed.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Recurso seleccionado en el grid del grupo activo.</summary>
    public ApuRecursoVm? SelectedRecurso
    {
        // The selected resource drives the price-bank navigation command, so that command is
        // requeried on every change.
        get => selectedRecurso;
        set
        {
            if (!SetProperty(ref selectedRecurso, value))
            {
                return;
            }

            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    // ----------------------------------------------------------------
    // Propiedades de cabecera del panel derecho
    // ----------------------------------------------------------------

    public string ActiveItemCode => selectedPartida?.CodigoItem ?? "—";
    /// <summary>
    /// The header falls back to placeholder text when no partida is selected.
    /// </summary>
    public string ActiveDescripcion => selectedPartida?.Descripcion ?? "Seleccione una partida";
    public string ActiveUnidad => selectedPartida?.Unidad ?? "—";
    public decimal ActiveCantidad => selectedPartida?.Cantidad ?? 0m;
    /// <summary>
    /// Three cases: a dash with no partida selected, "Sin APU" for a partida without an APU, and
    /// otherwise the professional status computed from the APU.
    /// </summary>
    public string ActiveEstado => currentApu == null
        ? (selectedPartida == null ? "—" : "Sin APU")
        : ApuFromCubicacionService.GetProfessionalStatus(currentApu);

    // ----------------------------------------------------------------
    // KPIs de costos (panel inferior)
    // ----------------------------------------------------------------

    public decimal CostoMat
    {
        // The cost properties have private setters and are written only by RefreshTotals and
        // ClearApu. Each change raises its own notification.
        get => costoMat;
        private set => SetProperty(ref costoMat, value);
    }

    public decimal CostoMo
    {
        get => costoMo;
        private set => SetProperty(ref costoMo, value);
    }

    public decimal CostoEquipo
    {
        get => costoEquipo;
        private set => SetProperty(ref costoEquipo, value);
    }

    public decimal CostoSc
    {
        get => costoSc;
        private set => SetProperty(ref costoSc, value);
    }

    public decimal CostoHerr
    {
        get => costoHerr;
        private set => SetProperty(ref costoHerr, value);
    }

    public decimal CostoDirecto
    {
        get => costoDirecto;
        private set => SetProperty(ref costoDirecto, value);
    }

    public decimal Imprevistos
    {
        get => imprevistos;
        private set => SetProperty(ref imprevistos, value);
    }

    public decimal PrecioUnit
    {
        get => precioUnit;
        private set => SetProperty(ref precioUnit, value);
    }


    /// <summary>
    /// Total labour is the APU's MO cost plus its HH cost. With no APU loaded it is 0.
    /// </summary>
    public decimal CostoMoTotal => currentApu == null ? 0m : (currentApu.CostoMoUf + currentApu.CostoHhUf);

    /// <summary>
    /// Transport is read from the APU rather than stored in a field, so it updates only when a
    /// display notification is raised.
    /// </summary>
    public decimal CostoTransporteTotal => currentApu == null ? 0m : currentApu.CostoTransporteRecursoUf;


    public decimal VentaUnit
    {
        get => ventaUnit;
        private set => SetProperty(ref ventaUnit, value);
    }

    public decimal TotalPartida
    {
        get => totalPartida;
        private set => SetProperty(ref totalPartida, value);
    }

    /// <summary>
    /// Bound to the no-project placeholder. Load sets it, and it also blocks GenerarApuCommand.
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

    /// <summary>
    /// TieneApu and HasRecursos are computed from currentApu, so LoadApu and OnRowEdited raise them
    /// by hand. HasRecursos is false when Recursos is null or empty.
    /// </summary>
    public bool TieneApu => currentApu != null;
    public bool HasRecursos => currentApu?.Recursos?.Count > 0;

    // ----------------------------------------------------------------
    // Alertas y estado
    // ----------------------------------------------------------------

    private string alertText = "";
    /// <summary>
    /// Holds the alert messages from ApuAlertRules joined into one line, or an empty string when
    /// there are none.
    /// </summary>
    public string AlertText
    {
        get => alertText;
        private set => SetProperty(ref alertText, value);
    }

    public bool HasAlerts
    {
        get => hasAlerts;
        private set => SetProperty(ref hasAlerts, value);
    }

    /// <summary>
    /// Returns 0 when there is no APU or no resource list.
    /// </summary>
    public int RecursoCount => currentApu?.Recursos?.Count ?? 0;

    /// <summary>
    /// The three KPI counts skip chapter titles and are counted over the filtered Partidas list,
    /// not allPartidas. They are re-raised only in Load.
    /// </summary>
    public int KpiApuGenerados => Partidas.Count(p => !p.EsTitulo && p.TieneApu);
    /// <summary>
    /// A partida counts as priced only when its Estado is exactly "OK". The comparison is
    /// case-sensitive.
    /// </summary>
    public int KpiPrecioOk => Partidas.Count(p => !p.EsTitulo && p.Estado == "OK");
    /// <summary>
    /// Counts partidas that have an APU but whose Estado is anything other than "OK".
    /// </summary>
    public int KpiRequierenRevision => Partidas.Count(p => !p.EsTitulo && p.TieneApu && p.Estado != "OK");

    public bool IsReadOnly => session.IsReadOnly;
    /// <summary>
    /// Every edit guard in this class goes through CanEdit, which is the inverse of the session's
    /// read-only flag.
    /// </summary>
    public bool CanEdit => !session.IsReadOnly;
    public bool HasPartidaFilter => !string.IsNullOrWhiteSpace(partidaFilter);

    /// <summary>
    /// Filter text for the partida list. An empty value applies at once, while any other value is
    /// debounced.
    /// </summary>
    public string PartidaFilter
    {
        get => partidaFilter;
        set
        {
            if (!SetProperty(ref partidaFilter, value))
            {
                return;
            }

            // HasPartidaFilter is computed, so it and the clear command's enabled state are
            // refreshed by hand.
            OnPropertyChanged(nameof(HasPartidaFilter));
            (ClearPartidaFilterCommand as RelayCommand)?.RaiseCanExecuteChanged();

            if (string.IsNullOrWhiteSpace(value))
            {
                // Clearing the filter cancels any pending debounced pass and rebuilds the full
                // list immediately, so the list never lags behind an emptied box.
                filterDebounceTimer?.Stop();
                ApplyFilter();
                return;
            }

            // Non-empty text waits 200 ms after the last keystroke, so typing does not rebuild the
            // list on each character.
            ScheduleApplyFilter();
        }
    }

    public ICommand GenerarApuCommand { get; }
    public ICommand GenerarTodosApuCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand AddRecursoCommand { get; }
    public ICommand AddCuadrillaCommand { get; }
    public ICommand CalibrarOfertaCommand { get; }
    public ICommand VerFichaApuCommand { get; }
    public ICommand SintonizarFaCommand { get; }
    public ICommand SintonizarTodosApuCommand { get; }
    public ICommand DeleteRecursoCommand { get; }
    public ICommand DuplicateRecursoCommand { get; }
    public ICommand GoToCubicacionCommand { get; }
    public ICommand GoToPriceBankCommand { get; }
    public ICommand RefrescarPreciosCommand { get; }
    public ICommand GuardarComoPlantillaCommand { get; }
    public ICommand AplicarPlantillaCommand { get; }
    public ICommand CrearConjuntoCommand { get; }
    public ICommand ToggleCoefficientsCommand { get; }
    public ICommand ResetMarkupsCommand { get; }

    /// <summary>
    /// Called by the shell to reload the page. Load keeps the previous selection when that partida
    /// still exists.
    /// </summary>
    public void Refresh()
    {
        Load();
    }

    // ----------------------------------------------------------------
    // IPageWithPendingChanges / IPageWithCommitChanges
    // ----------------------------------------------------------------

    bool IPageWithPendingChanges.HasPendingChanges => hasPendingChanges;

    /// <summary>
    /// The explicit interface members delegate to the public methods so the shell and code-behind
    /// share one implementation.
    /// </summary>
    bool IPageWithPendingChanges.TryDiscardChanges()
    {
        return TryDiscardChanges();
    }

    bool IPageWithCommitChanges.TryApplyChanges()
    {
        return TryApplyChanges();
    }

    /// <summary>
    /// Discarding always succeeds. With nothing pending it is a no-op that returns true.
    /// </summary>
    public bool TryDiscardChanges()
    {
        if (!hasPendingChanges)
        {
            return true;
        }

        // The session is restored first, then the page is marked clean before Load runs. Load then
        // sees no pending changes and schedules a fresh baseline from the restored data.
        RestoreBaseline();
        MarkClean();
        Load();
        return true;
    }

    /// <summary>
    /// Accepts the current edits as the new baseline without saving the project file.
    /// </summary>
    public bool TryApplyChanges()
    {
        if (!CanEdit)
        {
            // In read-only mode nothing can be applied. The result reports success only when no
            // changes are pending.
            return !hasPendingChanges;
        }

        // APU edits mark the session as dirty immediately in OnRowEdited(),
        // but guard here too for any edge-case cleanup path.
        if (!session.IsDirty)
        {
            session.MarkDirty(ProjectDirtyScope.Apu);
        }

        // The applied state becomes the point that a later discard returns to.
        CaptureBaseline();
        MarkClean();
        return true;
    }

    // ----------------------------------------------------------------
    // Navegación
    // ----------------------------------------------------------------

    private void GoToPriceBank()
    {
        // The selected resource is re-checked here, because the command can be invoked directly as
        // well as through CanExecute.
        var r = selectedRecurso;
        if (r == null || string.IsNullOrWhiteSpace(r.CodigoMaterial))
        {
            return;
        }

        // Opens the price bank focused on this resource's material code.
        shell.RequestNavigate(ShellRoute.Prices, new PriceBankNavigationContext(r.CodigoMaterial));
    }

    // ----------------------------------------------------------------
    // Carga inicial
    // ----------------------------------------------------------------

    public void Load()
    {
        // With no open project, the list, the right panel and the baseline are cleared, and the
        // page shows its empty state.
        ShowEmptyState = !workspace.HasOpenProject;
        if (ShowEmptyState)
        {
            Partidas.Clear();
            ClearApu();
            baselineApus = null;
            hasPendingChanges = false;
            return;
        }
        // The selected item ID is saved before the lists are cleared, so the same partida can be
        // reselected among the newly built view models.
        var prevSelectedId = selectedPartida?.ItemId;
        allPartidas.Clear();
        Partidas.Clear();

        // Indexes the APUs by ItemId, ignoring case and skipping APUs without an ID. When two APUs
        // share an ID, the first wins, which matches the lookup in LoadApu.
        var apusByPartida = session.Apus
            .Where(a => !string.IsNullOrWhiteSpace(a.ItemId))
            .GroupBy(a => a.ItemId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var item in session.Itemizado)
        {
            // A null item ID is looked up as an empty string. That key is never present, because
            // blank IDs were filtered out, so such a partida gets no APU.
            apusByPartida.TryGetValue(item.Id ?? "", out var apu);
            var vm = new ApuPartidaVm(item, apu);
            allPartidas.Add(vm);
            Partidas.Add(vm);
        }

        // Partidas was just filled unfiltered, and this re-applies the current filter text to the
        // new list.
        ApplyFilter();

        // These values are computed, so they are re-raised explicitly after the rebuild.
        OnPropertyChanged(nameof(KpiApuGenerados));
        OnPropertyChanged(nameof(KpiPrecioOk));
        OnPropertyChanged(nameof(KpiRequierenRevision));
        OnPropertyChanged(nameof(IsReadOnly));
        OnPropertyChanged(nameof(CanEdit));


        // A selection requested by another page is consumed once: it is read, then cleared in the
        // session, so later reloads do not jump back to it.
        var pendingId = session.PendingItemizadoSelectionId;
        if (!string.IsNullOrWhiteSpace(pendingId))
        {
            session.PendingItemizadoSelectionId = null;
        }

        // Selection priority is the pending request, then the previous selection, then the first
        // non-title partida. A pending ID that is not in the filtered list falls straight to the
        // first non-title partida and skips the previous selection.
        var selected =
            (!string.IsNullOrWhiteSpace(pendingId)
                ? Partidas.FirstOrDefault(p => string.Equals(p.ItemId, pendingId, StringComparison.OrdinalIgnoreCase))
                : (string.IsNullOrWhiteSpace(prevSelectedId)
                    ? null
                    : Partidas.FirstOrDefault(p => string.Equals(p.ItemId, prevSelectedId, StringComparison.OrdinalIgnoreCase))))
            ?? Partidas.FirstOrDefault(p => !p.EsTitulo);

        // Goes through the setter, so the chosen partida's APU is loaded. When the list has no
        // non-title partida, this may set null.
        SelectedPartida = selected;

        // Baseline captured async after the inline VM build completes.
        // If already clean, schedule capture on dispatcher to avoid blocking
        // the UI with a synchronous JSON round-trip on large datasets.
        if (!hasPendingChanges)
        {
            // The baseline is refreshed only when the page is clean, so a reload with unsaved
            // edits keeps the older baseline that discard must return to.
            ScheduleCaptureBaseline();
        }

        // Estado práctico de comandos globales tras recarga.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Searches only the filtered Partidas. An ID that is unknown or hidden by the filter leaves
    /// the selection unchanged.
    /// </summary>
    public void NavigateToItem(string itemId)
    {
        var partida = Partidas.FirstOrDefault(p => string.Equals(p.ItemId, itemId, StringComparison.OrdinalIgnoreCase));
        if (partida != null)
        {
            SelectedPartida = partida;
        }
    }

    private void ScheduleApplyFilter()
    {
        // The timer is created once with a 200 ms interval and reused for later keystrokes.
        filterDebounceTimer ??= new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };

        // Stopping and restarting resets the countdown, so only the last keystroke in a burst
        // triggers ApplyFilter.
        filterDebounceTimer.Stop();
        // The handler is removed before it is added, so it stays attached exactly once however
        // often this runs.
        filterDebounceTimer.Tick -= OnFilterDebounceTick;
        filterDebounceTimer.Tick += OnFilterDebounceTick;
        filterDebounceTimer.Start();
    }

    /// <summary>
    /// The timer is one-shot in practice: it stops itself before filtering, so it fires once per
    /// burst of typing.
    /// </summary>
    private void OnFilterDebounceTick(object? sender, EventArgs e)
    {
        filterDebounceTimer?.Stop();
        ApplyFilter();
    }

    /// <summary>
    /// Rebuilds Partidas from allPartidas in their original order. A partida stays when its display
    /// label or its Estado contains the filter text, ignoring case.
    /// </summary>
    private void ApplyFilter()
    {
        Partidas.Clear();

        // A null filter is treated as empty. The upper-casing has no effect on the result, because
        // the comparisons below ignore case.
        var filter = partidaFilter?.Trim().ToUpperInvariant() ?? "";

        foreach (var partida in allPartidas)
        {
            // Chapter titles are filtered like any other row, so a matching child can appear
            // without its title.
            if (string.IsNullOrWhiteSpace(filter) ||
                partida.DisplayLabel.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                partida.Estado.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                Partidas.Add(partida);
            }
        }
    }

    // ----------------------------------------------------------------
    // Cargar APU de la partida seleccionada
    // ----------------------------------------------------------------

    private void LoadApu(ApuPartidaVm? partida)
    {
        // IsLoading is raised for the whole rebuild and reset in the finally block, even on early
        // return or an exception.
        IsLoading = true;
        try
        {
            // All six resource collections are emptied up front, so a title, a missing APU or a
            // partida without an APU all leave empty grids.
            currentApu = null;
            Recursos.Clear();
            RecursosMat.Clear();
            RecursosMo.Clear();
            RecursosEquipo.Clear();
            RecursosSc.Clear();
            RecursosOtros.Clear();


            // Chapter titles never have an editable APU, so the panel is cleared and only the
            // header is refreshed.
            if (partida == null || partida.EsTitulo)
            {
                ClearApu();
                NotifyHeaderChanged();
                return;
            }

            // Takes the first APU whose ItemId matches the partida, ignoring case. The APU row is
            // shared with the session, so edits made through the view models change session.Apus
            // directly.
            var apu = session.Apus.FirstOrDefault(a => string.Equals(a.ItemId, partida.ItemId, StringComparison.OrdinalIgnoreCase));
            currentApu = apu;

            if (apu != null)
            {
                // Runs over the whole session.Data before the row view models are built, so they
                // reflect the data after that pass.
                ApuPriceNormalizer.Normalize(session.Data);

                // Each resource gets one view model, which is added both to Recursos and to
                // exactly one typed grid, so the same instance appears in two collections.
                foreach (var r in apu.Recursos)
                {
                    var vm = CreateRecursoVm(r);
                    Recursos.Add(vm);
                    // ManoObra goes to the labour grid. Any type not listed lands in
                    // RecursosOtros. The same mapping appears in AddRecurso, DuplicateRecurso and
                    // RebuildGroupedCollections and must stay in step with them.
                    switch (r.Tipo)
                    {
                        case ApuTipoRecurso.Material:
                            RecursosMat.Add(vm);
                            break;
                        case ApuTipoRecurso.ManoObra:
                            RecursosMo.Add(vm);
                            break;
                        case ApuTipoRecurso.Equipo:
                            RecursosEquipo.Add(vm);
                            break;
                        case ApuTipoRecurso.Subcontrato:
                            RecursosSc.Add(vm);
                            break;
                        default:
                            RecursosOtros.Add(vm);
                            break;
                    }
                }

                // Totals are recomputed before alerts are built, both from the freshly loaded APU.
                RefreshTotals();
                BuildAlerts(apu);
            }
            else
            {
                // A partida without an APU shows zero costs and no alerts.
                ClearApu();
            }

            NotifyHeaderChanged();
            OnPropertyChanged(nameof(TieneApu));
            OnPropertyChanged(nameof(HasRecursos));
            OnPropertyChanged(nameof(RecursoCount));
        }
        finally
        {
            // The finally block guarantees IsLoading drops back to false on every path out of the
            // rebuild.
            IsLoading = false;
        }
    }

    /// <summary>
    /// The secondary UF display is shown for every budget currency except CLP, compared without
    /// regard to case.
    /// </summary>
    public bool MuestraUf =>
        !string.Equals(session.ProjectInfo.MonedaPresupuesto, "CLP", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// When the project's UF value is zero or negative, the shared default rate is used, so
    /// conversions never multiply by zero.
    /// </summary>
    private decimal ValorUfVigente =>
        session.ProjectInfo.ValorUfClp > 0m ? session.ProjectInfo.ValorUfClp : PriceConversion.DefaultValorUfClp;

    /// <summary>
    /// Formats a peso amount in the project's budget currency. When the currency service also
    /// returns a secondary amount, it is appended in parentheses, as in "main (secondary)".
    /// </summary>
    private string Money(decimal clp)
    {
        var p = session.ProjectInfo;
        var (main, secondary) = CurrencySvc.FormatMoneyPairFromClp(clp, p.MonedaPresupuesto, ValorUfVigente, p.TipoCambioUsdClp);
        return string.IsNullOrEmpty(secondary) ? main : $"{main} ({secondary})";
    }

    public string PrecioUnitDisplay => Money(PrecioUnit);
    public string TotalPartidaDisplay => Money(TotalPartida);
    /// <summary>
    /// Quantity comes from the APU's CantidadPartida first, then from the partida, then 0. For
    /// example, VentaUnit 1,250 with quantity 4 gives 5,000.
    /// </summary>
    public decimal TotalVentaPartida => VentaUnit * (currentApu?.CantidadPartida ?? selectedPartida?.Cantidad ?? 0m);
    public string TotalVentaPartidaDisplay => Money(TotalVentaPartida);

    /// <summary>
    /// General expenses are the direct cost times the project GG percentage. For example, 1,000 at
    /// 15 gives 150.
    /// </summary>
    public decimal GastosGeneralesMonto =>
        CostoDirecto * (session.ProjectInfo.GastosGeneralesPct / 100m);
    public string GastosGeneralesDisplay => Money(GastosGeneralesMonto);

    /// <summary>
    /// Profit is whatever the sale price leaves after direct cost and GG, floored at 0. A frozen
    /// sale price below cost therefore shows zero, not a negative amount.
    /// </summary>
    public decimal UtilidadMonto =>
        Math.Max(0m, VentaUnit - CostoDirecto - GastosGeneralesMonto);
    public string UtilidadDisplay => Money(UtilidadMonto);

    public string CostoDirectoDisplay => Money(CostoDirecto);
    public string CostoMatDisplay => Money(CostoMat);
    public string CostoMoTotalDisplay => Money(CostoMoTotal);
    public string CostoEquipoDisplay => Money(CostoEquipo);
    public string CostoScDisplay => Money(CostoSc);
    public string CostoTransporteDisplay => Money(CostoTransporteTotal);
    public string CostoHerrDisplay => Money(CostoHerr);
    public string ImprevistosDisplay => Money(Imprevistos);
    public string VentaUnitDisplay => Money(VentaUnit);

    /// <summary>
    /// The display strings have no backing fields, so this raises each of them after the underlying
    /// costs change. A new computed display property must be added here to refresh.
    /// </summary>
    private void NotifyMoneyDisplays()
    {
        OnPropertyChanged(nameof(MuestraUf));
        OnPropertyChanged(nameof(PrecioUnitDisplay));
        OnPropertyChanged(nameof(TotalPartidaDisplay));
        OnPropertyChanged(nameof(TotalVentaPartidaDisplay));
        OnPropertyChanged(nameof(GastosGeneralesDisplay));
        OnPropertyChanged(nameof(UtilidadDisplay));
        OnPropertyChanged(nameof(CostoDirectoDisplay));
        OnPropertyChanged(nameof(CostoMatDisplay));
        OnPropertyChanged(nameof(CostoMoTotalDisplay));
        OnPropertyChanged(nameof(CostoEquipoDisplay));
        OnPropertyChanged(nameof(CostoScDisplay));
        OnPropertyChanged(nameof(CostoTransporteDisplay));
        OnPropertyChanged(nameof(CostoHerrDisplay));
        OnPropertyChanged(nameof(ImprevistosDisplay));
        OnPropertyChanged(nameof(VentaUnitDisplay));
        OnPropertyChanged(nameof(KpiCuadrillaRendimiento));
        OnPropertyChanged(nameof(KpiRatioMatMo));
        OnPropertyChanged(nameof(GastosGeneralesPctVigente));
        OnPropertyChanged(nameof(UtilidadPctVigente));
        OnPropertyChanged(nameof(CostoDirectoConGgDisplay));
        OnPropertyChanged(nameof(CostoOtrosTotalDisplay));
    }

    /// <summary>
    /// Recalcula los KPIs de costo del APU activo (en pesos, como sus recursos) y la venta
    /// unitaria: el precio de venta congelado de la partida cuando existe; si no, el costo directo
    /// más gastos generales con la utilidad según el método de recargo del proyecto.
    /// </summary>
    private void RefreshTotals()
    {
        // Without an APU, the costs are zeroed through ClearApu instead.
        if (currentApu == null)
        {
            ClearApu();
            return;
        }

        // Each cost property is copied from the APU's computed values. The property setters notify
        // the raw-value bindings.
        var info = session.ProjectInfo;
        CostoMat = currentApu.CostoMaterialUf;
        CostoMo = currentApu.CostoMoUf;
        CostoEquipo = currentApu.CostoEquipoUf;
        CostoSc = currentApu.CostoScUf;
        CostoHerr = currentApu.HerramientasCalculadoUf;
        CostoDirecto = currentApu.CostoDirectoUf;
        Imprevistos = currentApu.ImprevistosUf;
        PrecioUnit = currentApu.PrecioUnitUf;
        TotalPartida = currentApu.TotalPartidaUf;

        // The matching itemizado row is looked up to check for a frozen sale price.
        var item = session.Itemizado.FirstOrDefault(i => string.Equals(i.Id, currentApu.ItemId, StringComparison.OrdinalIgnoreCase));
        // The subtotal is direct cost plus GG. GastosGeneralesMonto reads CostoDirecto, which was
        // already updated above.
        decimal subtotal = CostoDirecto + GastosGeneralesMonto;
        // The profit percentage passes through MarkupPolicy.ClampPct before it is used below.
        decimal utilPct = MarkupPolicy.ClampPct(info.UtilidadPct);
        // The markup method is chosen by a case-insensitive match on "SobreVenta". Any other value
        // uses markup on cost.
        bool sobreVenta = string.Equals(info.MarkupMethod, "SobreVenta", StringComparison.OrdinalIgnoreCase);
        // A frozen sale total with a positive quantity wins, divided by the quantity and rounded
        // to whole pesos: 1,000,000 over 3 gives 333,333. Otherwise, SobreVenta with subtotal
        // 1,000 and 20% gives 1,000 / 0.8 = 1,250, while markup on cost gives 1,200. The utilPct <
        // 100 check avoids dividing by zero at 100%.
        VentaUnit = item?.PrecioVentaCongeladoClp is > 0m && item.Cantidad > 0m
            ? Math.Round(item.PrecioVentaCongeladoClp.Value / item.Cantidad, 0)
            : sobreVenta && utilPct < 100m
                ? subtotal / (1m - utilPct / 100m)
                : subtotal * (1m + utilPct / 100m);

        // The distribution receives labour as MO plus HH, and transport plus tools as one combined
        // slice.
        CostDistribution.Recalculate(CostoMat, CostoMoTotal, CostoEquipo, CostoSc, CostoTransporteTotal + CostoHerr, CostoDirecto, info.MonedaPresupuesto, ValorUfVigente);
        // Only after every cost is set are the derived display strings re-raised, so none shows a
        // half-updated mix.
        NotifyMoneyDisplays();
    }

    /// <summary>
    /// Resets every cost KPI, the distribution, the display strings and the alerts. It is used when
    /// no APU is shown.
    /// </summary>
    private void ClearApu()
    {
        CostoMat = 0m;
        CostoMo = 0m;
        CostoEquipo = 0m;
        CostoSc = 0m;
        CostoHerr = 0m;
        CostoDirecto = 0m;
        Imprevistos = 0m;
        PrecioUnit = 0m;
        VentaUnit = 0m;
        TotalPartida = 0m;
        // At this point every cost field has just been set to zero, so the distribution is
        // recomputed from zeros.
        CostDistribution.Recalculate(0m, costoSc, costoEquipo, costoMat, costoSc, costoHerr, session.ProjectInfo.MonedaPresupuesto, ValorUfVigente);
        NotifyMoneyDisplays();
        AlertText = "";
        HasAlerts = false;
    }

    /// <summary>
    /// The header properties derive from selectedPartida and currentApu, so they are re-raised
    /// whenever either changes.
    /// </summary>
    private void NotifyHeaderChanged()
    {
        OnPropertyChanged(nameof(ActiveItemCode));
        OnPropertyChanged(nameof(ActiveDescripcion));
        OnPropertyChanged(nameof(ActiveUnidad));
        OnPropertyChanged(nameof(ActiveCantidad));
        OnPropertyChanged(nameof(ActiveEstado));
    }

    /// <summary>
    /// BuildAlerts and ApuAlertRules are passed the current clock time along with the APU.
    /// </summary>
    private void BuildAlerts(ApuRow apu)
    {
        var alertas = ApuAlertRules.Build(apu, AppClock.Now);

        // The alert messages are joined with a bullet separator into one line. An empty list
        // clears both the text and the flag.
        AlertText = alertas.Count > 0 ? string.Join("  •  ", alertas) : "";
        HasAlerts = alertas.Count > 0;
    }

    // ----------------------------------------------------------------
    // Acciones
    // ----------------------------------------------------------------

    private void GenerarApu()
    {
        // Regenerates the selected partida's APU from its cubicación rows and replaces any
        // existing APU for that item.
        if (!CanEdit || selectedPartida == null)
            return;

        // A selected partida with no matching itemizado row is skipped silently.
        var itemizadoRow = session.Itemizado.FirstOrDefault(i =>
            string.Equals(i.Id, selectedPartida.ItemId, StringComparison.OrdinalIgnoreCase));

        if (itemizadoRow == null)
            return;

        // Gathers every cubicación row of this item, ignoring case. With none, there is nothing to
        // value, and the user is told so.
        var cubiRows = session.Cubicacion
            .Where(c => string.Equals(c.ItemId, selectedPartida.ItemId, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (cubiRows.Count == 0)
        {
            WpfDialogService.Info("Generar APU", "Esta partida no tiene cubicación valorizada.");
            return;
        }

        // The undo point is pushed before the session changes, so undo restores the previous APU
        // or its absence.
        undo.PushUndoPoint(session, $"Generar APU {selectedPartida.CodigoItem}");
        pendingUndoForEdit = true;

        // The new APU is built from the cubicación rows, then calibrated in place before it is
        // stored in the session.
        var apu = ApuFromCubicacionService.BuildFromCubicacion(itemizadoRow, cubiRows, apuSvc, session.ProjectInfo);

        // Calibra automáticamente las cuadrillas y MO con la ESTRUCTURA DEL CONDUCTOR del ítem
        ApuCuadrillaCoordinator.CalibrarApuDirecto(session, apu, itemizadoRow.Id, itemizadoRow.Item);

        // Guardar en la sesión APU
        var existingIdx = session.Apus.FindIndex(a =>
            string.Equals(a.ItemId, selectedPartida.ItemId, StringComparison.OrdinalIgnoreCase));

        // Keeps the APU's position when replacing it, and appends when the item had no APU.
        if (existingIdx >= 0)
        {
            session.Apus[existingIdx] = apu;
        }
        else
        {
            session.Apus.Add(apu);
        }

        // Marks both the session scope and this page dirty, then reloads the right panel from the
        // new APU row.
        session.MarkDirty(ProjectDirtyScope.Apu);
        MarkDirty();
        LoadApu(selectedPartida);
    }

    /// <summary>
    /// Generates APUs for every cubicated partida after a confirmation, under one undo point for
    /// the whole batch.
    /// </summary>
    private void GenerarTodosLosApus()
    {
        if (!CanEdit || session.Itemizado == null || session.Itemizado.Count == 0)
            return;

        // Declining the confirmation leaves the session untouched and pushes no undo point.
        if (!WpfDialogService.Confirm("Generar TODOS los APU Automático", 
            "¿Desea generar y calibrar automáticamente los APU para TODAS las partidas cubicadas del proyecto?\n\nEsto calculará materiales y cuadrillas de mano de obra cuadrando con la oferta del presupuesto en un solo paso."))
            return;

        // One undo point covers the entire mass generation, so a single undo reverts it.
        undo.PushUndoPoint(session, "Generar todos los APU automático");

        // The coordinator returns how many APUs it produced, and that count is shown in the
        // closing message.
        int count = ApuCuadrillaCoordinator.GenerarTodosLosApusAutomatico(session, apuSvc);

        // Reloads the current partida's panel, because its APU may have been replaced.
        LoadApu(selectedPartida);
        MarkDirty();

        WpfDialogService.Info("Generación Masiva de APU", $"Se generaron y calibraron automáticamente {count} APUs con la oferta del cliente.");
    }

    /// <summary>
    /// Appends a blank material row to the current APU and selects it. The new view model is
    /// returned so the caller can focus it, or null when editing is not possible.
    /// </summary>
    public ApuRecursoVm? AddMaterialInline()
    {
        if (!CanEdit || currentApu == null)
            return null;

        // The undo point is pushed before the row is added. pendingUndoForEdit stops OnRowEdited
        // from pushing a duplicate.
        undo.PushUndoPoint(session, "Agregar material APU (inline)");
        pendingUndoForEdit = true;

        // Defaults: unit "un", rendimiento 1 and zero price, merma and imprevistos. The price date
        // is the current clock time.
        var row = new ApuRecursoRow
        {
            Tipo = ApuTipoRecurso.Material,
            CodigoMaterial = "",
            Descripcion = "",
            Unidad = "un",
            Rendimiento = 1m,
            PrecioUf = 0m,
            MermaPct = 0m,
            ImprevistosPct = 0m,
            FuentePrecio = "Banco de precios",
            FechaPrecio = AppClock.Now
        };

        // The row goes into the session's APU first, and its view model then goes into both
        // Recursos and the material grid.
        currentApu.Recursos.Add(row);

        var vm = CreateRecursoVm(row);
        Recursos.Add(vm);
        RecursosMat.Add(vm);
        // Selecting the new row also requeries the price-bank command.
        SelectedRecurso = vm;

        // Recomputes totals and alerts and marks the page dirty for the new row.
        OnRowEdited();
        return vm;
    }

    /// <summary>
    /// Opens the material picker modally over the main window and appends one material row per
    /// chosen material.
    /// </summary>
    public void OpenMaterialPickerModal()
    {
        if (!CanEdit || currentApu == null)
            return;

        // The picker is fed the session's material catalogue.
        var dialog = new MileTo.Wpf.Features.Templates.MaterialPickerDialog(session.Materiales);
        if (Application.Current.MainWindow != null)
        {
            dialog.Owner = Application.Current.MainWindow;
        }

        // Nothing changes, and no undo point is pushed, unless the dialog returns true with at
        // least one selection.
        if (dialog.ShowDialog() == true && dialog.SelectedMaterials.Count > 0)
        {
            // A single undo point covers every material added in this pick.
            undo.PushUndoPoint(session, "Agregar material APU");
            pendingUndoForEdit = true;

            foreach (var mat in dialog.SelectedMaterials)
            {
                // The price starts from the material's peso value with fallback. Only when that is
                // zero or negative and a UF price exists is it converted.
                decimal precio = mat.MatClpConFallback;
                if (precio <= 0m && mat.MatUf > 0m)
                {
                    // UF is converted to pesos at the current UF value, rounding halves away from
                    // zero. For example, 2.5 UF at 37,000 gives 92,500.
                    precio = Math.Round(mat.MatUf * ValorUfVigente, MidpointRounding.AwayFromZero);
                }

                // The peso figure computed above is stored in PrecioUf. The code, description and
                // unit are copied from the catalogue material.
                var row = new ApuRecursoRow
                {
                    Tipo = ApuTipoRecurso.Material,
                    CodigoMaterial = mat.Codigo,
                    Descripcion = mat.Descripcion,
                    Unidad = mat.Unidad,
                    Rendimiento = 1m,
                    PrecioUf = precio,
                    MermaPct = 0m,
                    ImprevistosPct = 0m,
                    FuentePrecio = "Banco de precios",
                    FechaPrecio = AppClock.Now
                };

                currentApu.Recursos.Add(row);
                var vm = CreateRecursoVm(row);
                Recursos.Add(vm);
                RecursosMat.Add(vm);
            }

            // OnRowEdited runs once after the whole batch, not once per material.
            OnRowEdited();
        }
    }

    /// <summary>
    /// Adds a blank resource of the type named by the command parameter, defaulting to Material.
    /// </summary>
    private void AddRecurso(string? tipoStr)
    {
        if (!CanEdit || currentApu == null)
            return;

        // A missing or unparseable parameter falls back to Material. Parsing ignores case, so
        // "manoobra" selects ManoObra.
        var tipo = ApuTipoRecurso.Material;
        if (!string.IsNullOrEmpty(tipoStr) && Enum.TryParse<ApuTipoRecurso>(tipoStr, ignoreCase: true, out var parsed))
        {
            tipo = parsed;
        }

        // Materials are routed to AddMaterialInline, which pushes its own undo point and applies
        // its own defaults.
        if (tipo == ApuTipoRecurso.Material)
        {
            AddMaterialInline();
            return;
        }

        // The undo point comes before the mutation, and the pending flag stops OnRowEdited from
        // pushing another.
        undo.PushUndoPoint(session, $"Agregar recurso {tipo}");
        pendingUndoForEdit = true;

        var row = new ApuRecursoRow
        {
            Tipo = tipo,
            Descripcion = "Nuevo recurso"
        };

        // Only the type and the description "Nuevo recurso" are set. Other fields keep whatever
        // defaults ApuRecursoRow has.
        currentApu.Recursos.Add(row);

        var vm = CreateRecursoVm(row);
        Recursos.Add(vm);

        // There is no Material case, because materials returned earlier. Every other type maps the
        // same way as in LoadApu.
        switch (tipo)
        {
            case ApuTipoRecurso.ManoObra:
                RecursosMo.Add(vm);
                break;
            case ApuTipoRecurso.Equipo:
                RecursosEquipo.Add(vm);
                break;
            case ApuTipoRecurso.Subcontrato:
                RecursosSc.Add(vm);
                break;
            default:
                RecursosOtros.Add(vm);
                break;
        }

        OnRowEdited();
    }

    /// <summary>
    /// Inserts a predefined crew into the current APU. The kind comes from the command parameter,
    /// and "CANALIZACION" is used when it is null.
    /// </summary>
    private void AddCuadrilla(string? tipo)
    {
        if (!CanEdit || currentApu == null)
            return;

        undo.PushUndoPoint(session, $"Agregar cuadrilla {tipo}");
        pendingUndoForEdit = true;

        // The coordinator adds the rows to the APU and calls back once per row. Each crew row is
        // shown in the labour grid and selected, so the last inserted row ends up selected.
        ApuCuadrillaCoordinator.InsertarCuadrilla(currentApu, tipo ?? "CANALIZACION", row =>
        {
            var vm = CreateRecursoVm(row);
            Recursos.Add(vm);
            RecursosMo.Add(vm);
            SelectedRecurso = vm;
        });

        OnRowEdited();
    }

    /// <summary>
    /// Calibrates the current APU against the itemizado offer, then reloads the panel and shows the
    /// coordinator's result text.
    /// </summary>
    private void CalibrarOferta()
    {
        if (!CanEdit || currentApu == null)
            return;

        // The undo point is taken before calibration mutates the APU.
        undo.PushUndoPoint(session, "Calibrar APU con Oferta");
        pendingUndoForEdit = true;

        // Passes the live Recursos collection, a view-model factory and OnRowEdited, so the
        // coordinator can add rows and refresh totals itself.
        var resultado = ApuCuadrillaCoordinator.SintonizarConOferta(
            session,
            currentApu,
            selectedPartida?.ItemId,
            selectedPartida?.CodigoItem,
            Recursos,
            row => CreateRecursoVm(row),
            () => OnRowEdited());

        // Reloads from the session so the grids match whatever calibration did to the APU.
        LoadApu(selectedPartida);
        WpfDialogService.Info("Calibración con Oferta de Itemizado", resultado);
    }

    /// <summary>
    /// Read-only action: it does not require CanEdit and only needs a loaded APU.
    /// </summary>
    private void VerFichaApu()
    {
        if (currentApu == null) return;
        // The sale price and sale total computed on this page are passed along with the APU, so
        // the ficha shows the same figures.
        ApuFichaCoordinator.MostrarFicha(session, currentApu, selectedPartida, VentaUnit, TotalVentaPartida);
    }

    /// <summary>
    /// Tunes the current APU's labour against the FA through the coordinator. Unlike
    /// CalibrarOferta, it does not reload the panel afterwards.
    /// </summary>
    private void SintonizarFa()
    {
        if (!CanEdit || currentApu == null)
            return;

        undo.PushUndoPoint(session, "Sintonizar M.O. con FA");
        pendingUndoForEdit = true;

        // Relies on the OnRowEdited callback to refresh totals after rows are added or changed.
        var resultado = ApuCuadrillaCoordinator.SintonizarConFa(session, currentApu, Recursos, row => CreateRecursoVm(row), () => OnRowEdited());

        WpfDialogService.Info("Sintonización de Mano de Obra", resultado);
    }

    /// <summary>
    /// Tunes the labour of every APU in the project after a confirmation, under one undo point.
    /// </summary>
    private void SintonizarTodosApus()
    {
        if (!CanEdit || session.Apus == null || session.Apus.Count == 0)
            return;

        // Cancelling here returns before any undo point or change.
        if (!WpfDialogService.Confirm("Sintonizar APUs con Planilla del Proyecto", "¿Desea calcular y justificar formalmente la Mano de Obra (0,025 × FA) para todos los APU del proyecto?\n\nEsto ajustará rendimientos HH y avances diarios cuadrando con la dotación global."))
            return;

        undo.PushUndoPoint(session, "Sintonizar todos los APU con FA");

        // Returns the number of partidas tuned, which the closing message reports.
        int count = ApuCuadrillaCoordinator.SintonizarTodosLosApus(session);

        LoadApu(selectedPartida);
        MarkDirty();

        WpfDialogService.Info("Sintonización Masiva de APU", $"Se sintonizaron exitosamente {count} partidas con la planilla y el FA del proyecto.\nTodos los APU quedaron desglosados y justificados formalmente para la entrega.");
    }

    // ----------------------------------------------------------------
    // MODAL V2: Proxies Públicos Autocompletado Unificado
    // ----------------------------------------------------------------

    public ObservableCollection<ApuAutocompleteSuggestionVm> AutocompleteResults
    {
        // The autocomplete properties are pass-throughs to the coordinator. It holds the state;
        // these exist so the view can bind to this view model.
        get => autocompleteCoordinator.Results;
        set => autocompleteCoordinator.Results = value;
    }

    public bool AutocompleteVisible
    {
        get => autocompleteCoordinator.Visible;
        set => autocompleteCoordinator.Visible = value;
    }

    public ApuAutocompleteSuggestionVm? SelectedAutocompleteItem
    {
        get => autocompleteCoordinator.SelectedItem;
        set => autocompleteCoordinator.SelectedItem = value;
    }

    public string AutocompleteStatusText
    {
        get => autocompleteCoordinator.StatusText;
        set => autocompleteCoordinator.StatusText = value;
    }

    /// <summary>
    /// Has no setter, and changes arrive through the forwarding handler set up in the constructor.
    /// </summary>
    public ApuAutocompleteSuggestionVm? AutocompleteFirstItem => autocompleteCoordinator.FirstItem;

    /// <summary>
    /// Starts the coordinator's asynchronous search and returns its task, so the caller can await
    /// it.
    /// </summary>
    public Task SearchAutocompleteAsync(string query) => autocompleteCoordinator.SearchAsync(query);

    /// <summary>
    /// Applies a chosen suggestion to a resource row. The coordinator receives the undo service,
    /// OnRowEdited and the current CanEdit value.
    /// </summary>
    public void ApplyAutocompleteSuggestion(ApuRecursoVm? row, ApuAutocompleteSuggestionVm suggestion)
    {
        // The flag is set before delegating, so the OnRowEdited callback does not add an undo
        // point of its own.
        pendingUndoForEdit = true;
        autocompleteCoordinator.ApplySuggestion(row, suggestion, session, undo, () => OnRowEdited(), CanEdit);
    }

    /// <summary>
    /// Removes a resource after a destructive confirmation. The row is removed from the APU and its
    /// view model from every collection.
    /// </summary>
    private void DeleteRecurso(ApuRecursoVm? vm)
    {
        if (!CanEdit || vm == null || currentApu == null) return;

        // Declining the dialog leaves the APU untouched and pushes no undo point.
        if (!WpfDialogService.Confirm("Eliminar recurso", $"¿Eliminar '{vm.Descripcion}'?", destructive: true))
            return;

        undo.PushUndoPoint(session, "Eliminar recurso APU");
        pendingUndoForEdit = true;

        // The source row is removed from the session APU first, and the view model is removed from
        // the display collections after.
        currentApu.Recursos.Remove(vm.Source);
        Recursos.Remove(vm);
        // Removal is attempted from every typed grid. Removing an item that is not there does
        // nothing, so the row's type need not be known.
        RecursosMat.Remove(vm);
        RecursosMo.Remove(vm);
        RecursosEquipo.Remove(vm);
        RecursosSc.Remove(vm);
        RecursosOtros.Remove(vm);

        OnRowEdited();
    }

    /// <summary>
    /// Appends a copy of a resource to the end of the current APU and places it in the grid for its
    /// type.
    /// </summary>
    private void DuplicateRecurso(ApuRecursoVm? vm)
    {
        if (!CanEdit || vm == null || currentApu == null) return;

        undo.PushUndoPoint(session, "Duplicar recurso APU");
        pendingUndoForEdit = true;

        // A new row object is built field by field, so later edits to the copy do not touch the
        // source. Only the fields listed here are copied.
        var copy = new ApuRecursoRow
        {
            Tipo = vm.Source.Tipo,
            CodigoMaterial = vm.Source.CodigoMaterial,
            Descripcion = vm.Source.Descripcion,
            Unidad = vm.Source.Unidad,
            Rendimiento = vm.Source.Rendimiento,
            PrecioUf = vm.Source.PrecioUf,
            ValorHHUf = vm.Source.ValorHHUf,
            MermaPct = vm.Source.MermaPct,
            ImprevistosPct = vm.Source.ImprevistosPct,
            FuentePrecio = vm.Source.FuentePrecio,
            FechaPrecio = vm.Source.FechaPrecio
        };

        // The duplicate goes at the end of the list, not next to the original.
        currentApu.Recursos.Add(copy);

        var newVm = CreateRecursoVm(copy);
        Recursos.Add(newVm);

        // Same type-to-grid mapping as in LoadApu, including the fallback to RecursosOtros.
        switch (copy.Tipo)
        {
            case ApuTipoRecurso.Material:
                RecursosMat.Add(newVm);
                break;
            case ApuTipoRecurso.ManoObra:
                RecursosMo.Add(newVm);
                break;
            case ApuTipoRecurso.Equipo:
                RecursosEquipo.Add(newVm);
                break;
            case ApuTipoRecurso.Subcontrato:
                RecursosSc.Add(newVm);
                break;
            default:
                RecursosOtros.Add(newVm);
                break;
        }

        OnRowEdited();
    }

    /// <summary>
    /// Re-prices the current APU's resources from the material catalogue and then refreshes every
    /// resource view model.
    /// </summary>
    private void RefrescarPrecios()
    {
        if (!CanEdit || currentApu == null)
            return;

        undo.PushUndoPoint(session, "Refrescar precios APU");
        pendingUndoForEdit = true;

        // The same session-wide pass as in LoadApu runs before the catalogue refresh.
        ApuPriceNormalizer.Normalize(session.Data);

        var materiales = session.Materiales;
        // The refresh is given a one-element list holding only the current APU, plus the project's
        // frozen-prices setting.
        ApuFromCubicacionService.RefreshPricesFromCatalog(
            new System.Collections.Generic.List<ApuRow> { currentApu },
            materiales,
            session.ProjectInfo.PreciosCongelados,
            session.ProjectInfo);

        // Each resource view model refreshes its calculated values, because the prices changed
        // underneath it.
        foreach (var vm in Recursos)
        {
            vm.RefreshCalculated();
        }

        OnRowEdited();
    }

    /// <summary>
    /// Lets an editor take a session snapshot before an edit and pass it back to OnRowEdited as the
    /// undo state. Returns null in read-only mode.
    /// </summary>
    public ProjectFileData? CaptureSnapshot()
    {
        if (!CanEdit)
            return null;
        return session.CreateSnapshot();
    }

    /// <summary>
    /// The common tail of every edit. It settles the undo entry, regroups the grids, recomputes
    /// totals and alerts, and marks the page dirty.
    /// </summary>
    internal void OnRowEdited(ProjectFileData? preEditSnapshot = null)
    {
        // Undo is recorded in one of three ways. A caller's pre-edit snapshot is pushed as is.
        // With no snapshot and no pending flag, an undo point is pushed here. When an action
        // already pushed one, nothing is added.
        if (CanEdit && currentApu != null)
        {
            if (preEditSnapshot != null)
            {
                undo.PushSnapshot(preEditSnapshot, "Editar recurso APU");
            }
            else if (!pendingUndoForEdit)
            {
                // This is the only undo entry for an edit that arrives without a snapshot and
                // without a prior undo point.
                undo.PushUndoPoint(session, "Editar recurso APU");
            }
        }

        // The flag is cleared even when editing is not allowed, so the next edit starts fresh.
        pendingUndoForEdit = false;
        // Regrouping first moves a row whose Tipo was edited into the correct grid, before totals
        // read the costs.
        RebuildGroupedCollections();
        RefreshTotals();
        BuildAlerts(currentApu);
        MarkDirty();
        NotifyHeaderChanged();
        OnPropertyChanged(nameof(HasRecursos));
        OnPropertyChanged(nameof(RecursoCount));

        // Refrescar praticidad de comandos y KPIs globales tras cambios de celda.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Lets callers cancel a pending undo marker without running the whole OnRowEdited refresh.
    /// </summary>
    internal void ClearPendingUndoForEdit()
    {
        pendingUndoForEdit = false;
    }

    /// <summary>
    /// Rebuilds the five typed grids from Recursos, using each view model's current Tipo. Recursos
    /// itself and its order are left as they are.
    /// </summary>
    private void RebuildGroupedCollections()
    {
        if (currentApu == null)
            return;

        // The grids are cleared and refilled, never patched, so a row appears in exactly one typed
        // grid afterwards.
        RecursosMat.Clear();
        RecursosMo.Clear();
        RecursosEquipo.Clear();
        RecursosSc.Clear();
        RecursosOtros.Clear();

        // Rows keep their order from Recursos within each grid.
        foreach (var vm in Recursos)
        {
            switch (vm.Tipo)
            {
                case ApuTipoRecurso.Material:
                    RecursosMat.Add(vm);
                    break;
                case ApuTipoRecurso.ManoObra:
                    RecursosMo.Add(vm);
                    break;
                case ApuTipoRecurso.Equipo:
                    RecursosEquipo.Add(vm);
                    break;
                case ApuTipoRecurso.Subcontrato:
                    RecursosSc.Add(vm);
                    break;
                default:
                    RecursosOtros.Add(vm);
                    break;
            }
        }
    }

    /// <summary>
    /// Saves the whole project through the shell, but first validates the APU currently shown.
    /// </summary>
    private void Save()
    {
        if (!CanEdit)
            return;

        // Only the current APU is validated. Any message blocks the save, and the messages are
        // shown one per line.
        if (currentApu != null)
        {
            var validation = apuSvc.Validar(currentApu);
            if (validation.Count > 0)
            {
                WpfDialogService.Info("Validación", string.Join("\n", validation));
                return;
            }
        }

        // Guardar el proyecto completo vía shell
        shell.SaveProjectAsync();
        // The baseline and clean state are set right after the save is requested.
        CaptureBaseline();
        MarkClean();
    }

    /// <summary>
    /// Flags the page and the APU scope of the session as dirty. It does nothing in read-only mode.
    /// </summary>
    private void MarkDirty()
    {
        // Read-only sessions never become dirty through this page.
        if (session.IsReadOnly)
            return;

        hasPendingChanges = true;
        session.MarkDirty(ProjectDirtyScope.Apu);
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Clears the pending flag and any pending undo marker, then requeries commands that depend on
    /// the dirty state.
    /// </summary>
    private void MarkClean()
    {
        hasPendingChanges = false;
        pendingUndoForEdit = false;
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// The editability check is passed as a lambda, so each row sees the session's read-only state
    /// when it is asked, not when the row was created.
    /// </summary>
    private ApuRecursoVm CreateRecursoVm(ApuRecursoRow row)
    {
        return new ApuRecursoVm(row, () => CanEdit);
    }

    // ----------------------------------------------------------------
    // LIGHTWEIGHT BASELINE — evitar JSON round-trip sobre todo session.Data
    // ----------------------------------------------------------------

    private static readonly JsonSerializerOptions BaselineJsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// A single currency formatter is shared by every instance. Money uses it for all display
    /// strings.
    /// </summary>
    private static readonly CurrencyConversionService CurrencySvc = new();

    /// <summary>
    /// Deep-copies the APU list through a JSON round trip, so later in-place edits to session rows
    /// cannot change the baseline.
    /// </summary>
    private void CaptureBaseline()
    {
        // Persist the canonical APU collection and the family markups for discard support.
        baselineApus = CloneJson(session.Apus.ToList());
        // Captures only the MarkupFactor_ variables, matched by prefix without regard to case.
        // Other project variables are not covered by discard.
        baselineMarkups = session.ProjectInfo.Variables
            .Where(kv => kv.Key.StartsWith("MarkupFactor_", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    /// <summary>
    /// Defers baseline capture to the dispatcher so the UI thread is not blocked
    /// by a synchronous JSON round-trip immediately after a project load.
    /// </summary>
    private void ScheduleCaptureBaseline()
    {
        // There is no dispatcher when no WPF application exists.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            // Fallback: synchronous only if dataset is small (up to 500 APU rows).
            if (session.Apus.Count <= 500)
                CaptureBaseline();
            return;
        }

        // Use ApplicationIdle priority so input handling and rendering stay responsive.
        dispatcher.InvokeAsync(() =>
        {
            // Re-check: if the user already made changes, skip capture to avoid
            // overwriting a baseline that already reflects the new state.
            if (!hasPendingChanges)
                CaptureBaseline();
        }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Replaces session.Apus and the markup variables with the baseline. It returns without changes
    /// when no baseline was ever captured.
    /// </summary>
    private void RestoreBaseline()
    {
        // Without a baseline the markups are left alone as well, because both are captured
        // together.
        if (baselineApus == null) return;

        // The baseline is cloned again rather than inserted directly, so it stays intact for a
        // later discard.
        var restored = CloneJson(baselineApus);
        // The list is cleared and refilled in place rather than replaced, so other holders of
        // session.Apus keep seeing the same list.
        session.Apus.Clear();
        foreach (var apu in restored) session.Apus.Add(apu);

        // Markups are restored only when a markup baseline exists.
        if (baselineMarkups != null)
        {
            // The markup variables are restored as they were, so a family that had none gets none.
            var variables = session.ProjectInfo.Variables;
            // ToList takes a copy of the keys first, so removing entries does not alter the
            // dictionary while it is being enumerated.
            foreach (var key in variables.Keys.Where(k => k.StartsWith("MarkupFactor_", StringComparison.OrdinalIgnoreCase)).ToList())
                variables.Remove(key);
            // Baseline values are written back by key, after every current markup variable has
            // been removed.
            foreach (var kv in baselineMarkups) variables[kv.Key] = kv.Value;
            // Cubicación factors are re-synced from the restored variables, and the nine markup
            // text boxes are re-raised to show them.
            session.SyncCubicacionGgUtFactorsFromVariables();
            OnPropertyChanged(nameof(MarkupConductoresText));
            OnPropertyChanged(nameof(MarkupCanalizacionText));
            OnPropertyChanged(nameof(MarkupTablerosText));
            OnPropertyChanged(nameof(MarkupProteccionesText));
            OnPropertyChanged(nameof(MarkupIluminacionText));
            OnPropertyChanged(nameof(MarkupEquiposText));
            OnPropertyChanged(nameof(MarkupEnchufesText));
            OnPropertyChanged(nameof(MarkupPuestaTierraText));
            OnPropertyChanged(nameof(MarkupAccesoriosText));
        }
    }

    /// <summary>
    /// Deep clone by serialising to JSON and back. It throws instead of returning null, so a
    /// restore never empties the session silently.
    /// </summary>
    private static T CloneJson<T>(T source)
    {
        // Only members that System.Text.Json serialises survive the copy.
        var json = JsonSerializer.Serialize(source, BaselineJsonOptions);
        return JsonSerializer.Deserialize<T>(json, BaselineJsonOptions)
            ?? throw new InvalidOperationException("No se pudo clonar " + typeof(T).Name + " para baseline APU.");
    }
    // ----------------------------------------------------------------
    // GUARDAR COMO PLANTILLA / APLICAR PLANTILLA
    // ----------------------------------------------------------------

    private void GuardarComoPlantilla()
    {
        // The template actions delegate to the coordinator with the current APU, partida and
        // CanEdit. The commands also require a template store.
        templateCoordinator.GuardarComoPlantilla(currentApu, selectedPartida, CanEdit);
    }

    private void AplicarPlantilla()
    {
        // The coordinator gets Recursos, the view-model factory and OnRowEdited, so applied rows
        // appear in the grids and totals refresh.
        templateCoordinator.AplicarPlantilla(currentApu, selectedPartida, Recursos, row => CreateRecursoVm(row), () => OnRowEdited(), CanEdit);
    }

    /// <summary>
    /// Internal entry for applying a specific template. reemplazar is passed through unchanged, and
    /// the coordinator's result is returned.
    /// </summary>
    internal bool ApplyTemplate(ApuTemplateRow template, bool reemplazar)
    {
        return templateCoordinator.ApplyTemplate(template, reemplazar, currentApu, selectedPartida, Recursos, row => CreateRecursoVm(row), () => OnRowEdited(), CanEdit);
    }

    /// <summary>
    /// Bundling requires at least one resource, which the command's CanExecute checks.
    /// </summary>
    private void CrearConjunto()
    {
        templateCoordinator.CrearConjunto(currentApu, selectedPartida, CanEdit);
    }

    /// <summary>
    /// Toggles between the base-coefficient view and a partida's APU.
    /// </summary>
    public bool IsShowCoefficients
    {
        get => isShowCoefficients;
        set
        {
            // TieneApu and ShowEmptyState are re-raised on every change, so views that depend on
            // them react to the mode switch.
            if (SetProperty(ref isShowCoefficients, value))
            {
                // The UI re-reads both properties on a mode switch, even though neither value
                // changes here.
                OnPropertyChanged(nameof(TieneApu));
                OnPropertyChanged(nameof(ShowEmptyState));
                if (value)
                {
                    // The backing field is cleared directly, bypassing the SelectedPartida setter.
                    // LoadApu does not run, so currentApu and the grids keep the last APU.
                    selectedPartida = null;
                    OnPropertyChanged(nameof(SelectedPartida));
                }
            }
        }
    }

    /// <summary>
    /// Each family markup is shown with two decimals in the current culture and read back through a
    /// lenient parser. The other eight families follow the same pattern.
    /// </summary>
    public string MarkupConductoresText
    {
        // The getter reads from the session every time, so raising this name is enough to show a
        // restored or reset value.
        get => session.GetFamilyMarkup("Conductores").ToString("N2", CultureInfo.CurrentCulture);
        set
        {
            if (!CanEdit) return;
            // Commas become dots before an invariant parse, so "1,25" is read as 1.25. Text that
            // still fails, such as "1.234,5" turning into "1.234.5", is ignored silently.
            if (decimal.TryParse(value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
            {
                session.SetFamilyMarkup("Conductores", d, true);
                OnPropertyChanged(nameof(MarkupConductoresText));
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Canalización markup. The family name passed to the session includes the accent.
    /// </summary>
    public string MarkupCanalizacionText
    {
        get => session.GetFamilyMarkup("Canalización").ToString("N2", CultureInfo.CurrentCulture);
        set
        {
            if (!CanEdit) return;
            if (decimal.TryParse(value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
            {
                session.SetFamilyMarkup("Canalización", d, true);
                OnPropertyChanged(nameof(MarkupCanalizacionText));
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Tableros markup, with the same parse, store, notify and dirty steps as the other families.
    /// </summary>
    public string MarkupTablerosText
    {
        get => session.GetFamilyMarkup("Tableros").ToString("N2", CultureInfo.CurrentCulture);
        set
        {
            if (!CanEdit) return;
            if (decimal.TryParse(value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
            {
                session.SetFamilyMarkup("Tableros", d, true);
                OnPropertyChanged(nameof(MarkupTablerosText));
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Protecciones markup. Unparseable input leaves the stored factor unchanged.
    /// </summary>
    public string MarkupProteccionesText
    {
        get => session.GetFamilyMarkup("Protecciones").ToString("N2", CultureInfo.CurrentCulture);
        set
        {
            if (!CanEdit) return;
            if (decimal.TryParse(value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
            {
                session.SetFamilyMarkup("Protecciones", d, true);
                OnPropertyChanged(nameof(MarkupProteccionesText));
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Iluminación markup. The family key includes the accent and must match the session's key
    /// exactly.
    /// </summary>
    public string MarkupIluminacionText
    {
        get => session.GetFamilyMarkup("Iluminación").ToString("N2", CultureInfo.CurrentCulture);
        set
        {
            if (!CanEdit) return;
            if (decimal.TryParse(value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
            {
                session.SetFamilyMarkup("Iluminación", d, true);
                OnPropertyChanged(nameof(MarkupIluminacionText));
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Equipos markup. Here the family key refers to a markup family, not to the Equipo resource
    /// type.
    /// </summary>
    public string MarkupEquiposText
    {
        get => session.GetFamilyMarkup("Equipos").ToString("N2", CultureInfo.CurrentCulture);
        set
        {
            if (!CanEdit) return;
            if (decimal.TryParse(value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
            {
                session.SetFamilyMarkup("Equipos", d, true);
                OnPropertyChanged(nameof(MarkupEquiposText));
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// The family key is the full phrase "Enchufes y tomacorrientes".
    /// </summary>
    public string MarkupEnchufesText
    {
        get => session.GetFamilyMarkup("Enchufes y tomacorrientes").ToString("N2", CultureInfo.CurrentCulture);
        set
        {
            if (!CanEdit) return;
            if (decimal.TryParse(value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
            {
                session.SetFamilyMarkup("Enchufes y tomacorrientes", d, true);
                OnPropertyChanged(nameof(MarkupEnchufesText));
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Puesta a tierra markup. The key contains spaces, so it must be written exactly like this.
    /// </summary>
    public string MarkupPuestaTierraText
    {
        get => session.GetFamilyMarkup("Puesta a tierra").ToString("N2", CultureInfo.CurrentCulture);
        set
        {
            if (!CanEdit) return;
            if (decimal.TryParse(value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
            {
                session.SetFamilyMarkup("Puesta a tierra", d, true);
                OnPropertyChanged(nameof(MarkupPuestaTierraText));
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Accesorios markup. It is the last of the nine families that ResetMarkups and RestoreBaseline
    /// refresh.
    /// </summary>
    public string MarkupAccesoriosText
    {
        get => session.GetFamilyMarkup("Accesorios").ToString("N2", CultureInfo.CurrentCulture);
        set
        {
            if (!CanEdit) return;
            if (decimal.TryParse(value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
            {
                session.SetFamilyMarkup("Accesorios", d, true);
                OnPropertyChanged(nameof(MarkupAccesoriosText));
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Sets all nine family markups to 1.00 under a single undo point.
    /// </summary>
    private void ResetMarkups()
    {
        // The undo point is pushed before any factor is written, so one undo restores every family
        // together.
        undo.PushUndoPoint(session, "Reset markups APU");
        // The same family keys as the text properties are used. A family missing from this list
        // would keep its old factor.
        session.SetFamilyMarkup("Conductores", 1.00m, true);
        session.SetFamilyMarkup("Canalización", 1.00m, true);
        session.SetFamilyMarkup("Tableros", 1.00m, true);
        session.SetFamilyMarkup("Protecciones", 1.00m, true);
        session.SetFamilyMarkup("Iluminación", 1.00m, true);
        session.SetFamilyMarkup("Equipos", 1.00m, true);
        session.SetFamilyMarkup("Enchufes y tomacorrientes", 1.00m, true);
        session.SetFamilyMarkup("Puesta a tierra", 1.00m, true);
        session.SetFamilyMarkup("Accesorios", 1.00m, true);

        // Each text property is re-raised, because its getter reads the factor from the session.
        OnPropertyChanged(nameof(MarkupConductoresText));
        OnPropertyChanged(nameof(MarkupCanalizacionText));
        OnPropertyChanged(nameof(MarkupTablerosText));
        OnPropertyChanged(nameof(MarkupProteccionesText));
        OnPropertyChanged(nameof(MarkupIluminacionText));
        OnPropertyChanged(nameof(MarkupEquiposText));
        OnPropertyChanged(nameof(MarkupEnchufesText));
        OnPropertyChanged(nameof(MarkupPuestaTierraText));
        OnPropertyChanged(nameof(MarkupAccesoriosText));

        // A reset counts as an edit, so the page and session become dirty.
        MarkDirty();
    }


    /// <summary>
    /// Opens a jump dialog listing the filtered partidas. A partida picked in the dialog becomes
    /// the selection.
    /// </summary>
    public void OpenQuickJumpPartida()
    {
        // Returns without opening the dialog when the filter leaves nothing to list.
        if (Partidas.Count == 0) return;

        // Tracks the latest chapter title. Partidas that come before any title get an empty
        // chapter.
        string capituloActual = "";
        var items = new List<QuickJumpPartidaItem>(Partidas.Count);
        // Walks Partidas in display order, so each non-title item gets the description of the
        // nearest title above it.
        foreach (var p in Partidas)
        {
            // Title entries carry only their ID, code and description, with no unit, quantity or
            // badge.
            if (p.EsTitulo)
            {
                // Every partida that follows this title takes this description as its chapter,
                // until the next title appears.
                capituloActual = p.Descripcion;
                items.Add(new QuickJumpPartidaItem
                {
                    Id = p.ItemId,
                    Codigo = p.CodigoItem,
                    Descripcion = p.Descripcion,
                    EsTitulo = true
                });
            }
            else
            {
                // Partida entries show the current Estado as their badge text.
                items.Add(new QuickJumpPartidaItem
                {
                    Id = p.ItemId,
                    Codigo = p.CodigoItem,
                    Descripcion = p.Descripcion,
                    Unidad = p.Unidad,
                    Cantidad = p.Cantidad,
                    EsTitulo = false,
                    BadgeText = p.Estado,
                    Capitulo = capituloActual
                });
            }
        }

        // The current selection is passed in so the dialog can highlight it. The owner is the main
        // window when an application exists.
        var dialog = new QuickJumpPartidaDialog(items, SelectedPartida?.ItemId)
        {
            Owner = Application.Current?.MainWindow
        };

        // Cancelling or confirming without an ID leaves the selection as it was.
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedPartidaId))
        {
            // The returned ID is matched back against the filtered list, ignoring case. Setting
            // SelectedPartida then loads that APU.
            var matchPartida = Partidas.FirstOrDefault(p => string.Equals(p.ItemId, dialog.SelectedPartidaId, StringComparison.OrdinalIgnoreCase));
            if (matchPartida != null)
            {
                SelectedPartida = matchPartida;
            }
        }
    }
}
