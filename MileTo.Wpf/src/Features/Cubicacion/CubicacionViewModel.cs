/*
 * Backs the quantity take-off page, which shows a list of budget entries (partidas and titles), a
 * grid of resource rows for the selected partida, header totals and several side drawers. The
 * class holds the shared UI state and bindable properties, and hands almost all work to helper
 * services and coordinators built in the constructor. Each helper receives this instance and the
 * project session, so it can read and write state back here. Changing the selected partida reloads
 * its rows and raises a wide set of change notifications. Structural edits push an undo point on
 * the session, mark it dirty, reload the partida list and reselect by id. An open cell edit must
 * pass TryCommitOpenCell before the selection or the grid mode can change.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Features.Dashboard;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// The shell reaches this page through the interfaces it lists. The explicit implementations
/// further down forward to the baseline coordinator and to TryCommitOpenCell, so the shell and the
/// page share one pending flag and one commit rule.
/// </summary>
public sealed class CubicacionViewModel : ViewModelBase, IRefreshablePage, IPageWithPendingChanges, IPageWithCommitChanges, IPageWithOpenEditor, IDisposable, ISessionChangeAware
{
    // ── Fields ──────────────────────────────────────────────────────────

    public const int FixedPasteColumnCount = 4;
    internal const int MinVisibleRows = 8;
    public const int MaximumSectorCount = 400;
    public const int SectorWindowSize = 400;

    /// <summary>
    /// Shared project session. Every helper built in the constructor receives this same instance,
    /// so edits made by any of them are what this view model reads back.
    /// </summary>
    private readonly BudgetProjectSession session;
    private readonly ICubicacionService cubSvc;
    private readonly ICubicacionTakeoffQueryService querySvc;
    private readonly IProjectRepository repo;
    private readonly IShellNavigationHost shell;
    private readonly IMaterialSearchService materialSearch;
    private readonly IPriceBankStore priceBankStore;
    /// <summary>
    /// Optional. When null, the take-off mode preference is neither loaded at construction nor
    /// saved when the mode changes.
    /// </summary>
    private readonly IUserPreferencesStore? preferencesStore;
    private readonly IProjectWorkspaceService projectWorkspace;
    private readonly MileTo.Wpf.Infrastructure.WpfUndoService undo;
    private readonly CubicacionPresenter cubicacionPresenter;
    private readonly ItemizadoPresenter itemizadoPresenter;
    private readonly ConjuntoElectricoService conjuntoService;
    /// <summary>
    /// Owns the scheduled totals refresh. Dispose disposes it.
    /// </summary>
    private readonly CubicacionTotalsCalculator totalsCalculator;
    private readonly CubicacionAutocompleteService autocompleteService;
    /// <summary>
    /// Handles session change events. InitializeSessionHandlers attaches it as the last step of
    /// construction, and Dispose disposes it.
    /// </summary>
    private readonly CubicacionSessionCoordinator sessionCoordinator;
    private readonly CubicacionPersistenceService persistenceService;
    private readonly CubicacionLoadingService loadingService;
    private readonly CubicacionSectorService sectorService;
    /// <summary>
    /// Exposed internally, unlike the other helpers. Several commands and forwarding methods below
    /// send row edits through it.
    /// </summary>
    internal readonly CubicacionRowMutationService rowMutationService;
    private readonly CubicacionClipboardCoordinator clipboardCoordinator;
    private readonly CubicacionBaselineCoordinator baselineCoordinator;
    private readonly CubicacionNavigationCoordinator navigationCoordinator;
    /// <summary>
    /// Holds the header fields of the selected partida. Most Partida* properties below just forward
    /// to it.
    /// </summary>
    private readonly CubicacionPartidaCoordinator partidaCoordinator;

    /// <summary>
    /// Nesting counter for SuppressSessionReload scopes; zero means no scope is open.
    /// SuppressSessionReloadCount reads it back.
    /// </summary>
    private int suppressSessionReload;
    private PartidaListItemVm? selectedPartida;
    /// <summary>
    /// Created on the first non-empty filter text and reused after that. Dispose stops it and
    /// detaches the tick handler.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? partidaFilterDebounceTimer;
    private bool isLeftPanelCollapsed;
    private bool isRightPanelCollapsed;
    private bool isLoading;
    private bool hasPendingChanges;
    private bool hasPendingUndoForEdit;
    private bool showEmptyState;
    /// <summary>
    /// Cached material lookup used in validation. Refresh sets it to null, which drops whatever was
    /// cached.
    /// </summary>
    private IReadOnlyDictionary<string, MaterialRow>? validationMaterialesIndex;
    /// <summary>
    /// Header totals in CLP as last applied by ApplyTotals. The *Uf properties derive from these
    /// each time they are read.
    /// </summary>
    private decimal totalMateriales;
    private decimal totalManoObra;
    private decimal totalCostoDirecto;
    private decimal precioUnitario;
    private decimal totalPartida;
    private decimal precioVentaUnitario;
    private decimal totalVentaPartida;
    /// <summary>
    /// Backing fields for the two drawers. IsScInspectorOpen writes them directly so that the
    /// drawer setters' own closing logic does not run.
    /// </summary>
    private bool _isFamilyReplaceDrawerOpen;
    private bool _isZonasDrawerOpen;
    private string partidaFilter = "";
    private CubicacionStatusFilterMode partidaStatusFilter;
    private int totalPartidasCount;
    private int listasPartidasCount;
    private int pendientesPartidasCount;
    /// <summary>
    /// Entry a context menu was opened on. Null means the menu commands act on SelectedPartida
    /// instead.
    /// </summary>
    private PartidaListItemVm? targetPartidaForMenu;

    // ── Autocomplete ─────────────────────────────────────────────────────

    private ObservableCollection<AutocompleteSuggestionVm> autocompleteResults = new();
    private bool autocompleteVisible;
    private string autocompleteStatusText = "Escribe código o descripción para buscar materiales.";
    private string autocompleteQueryText = "";
    private string quickAddCodigoDraft = "";

    public ObservableCollection<AutocompleteSuggestionVm> AutocompleteResults
    {
        get => autocompleteResults;
        internal set => SetProperty(ref autocompleteResults, value);
    }

    public bool AutocompleteVisible
    {
        get => autocompleteVisible;
        set
        {
            // SetProperty returns true only on a real change, so the pending search is cancelled
            // once, when the list goes from visible to hidden.
            if (SetProperty(ref autocompleteVisible, value) && !value)
            {
                autocompleteService.CancelPendingSearch();
            }
        }
    }

    /// <summary>
    /// Computed from the current list each time it is read. It is not raised automatically;
    /// NotifyAutocompleteFirstItemChanged must be called after the list changes.
    /// </summary>
    public AutocompleteSuggestionVm? AutocompleteFirstItem => autocompleteResults.Count > 0 ? autocompleteResults[0] : null;

    /// <summary>
    /// Compares code and typed text ignoring case, so typing 'cab-01' counts as an exact match for
    /// a suggestion coded 'CAB-01'. False whenever the list is empty. This property is never raised
    /// by itself, so bindings see new values only when something notifies it.
    /// </summary>
    public bool AutocompleteFirstItemIsExactMatch =>
        AutocompleteFirstItem is not null
        && string.Equals(AutocompleteFirstItem.Codigo, AutocompleteQueryText, StringComparison.OrdinalIgnoreCase);

    public string AutocompleteStatusText
    {
        get => autocompleteStatusText;
        internal set => SetProperty(ref autocompleteStatusText, value);
    }

    public string AutocompleteQueryText
    {
        get => autocompleteQueryText;
        internal set => SetProperty(ref autocompleteQueryText, value);
    }

    public Task SearchMaterialsAsync(string query) => autocompleteService.SearchMaterialsAsync(query);

    public void HideAutocomplete() => autocompleteService.HideAutocomplete();

    /// <summary>Pone al día la lista de sugerencias con la última consulta escrita; true si cambió.</summary>
    public bool RefreshAutocompleteNow() => autocompleteService.RefreshNow();

    public Task NotifyCodigoChangedAsync(CubicacionRowVm row, string query) => autocompleteService.NotifyCodigoChangedAsync(row, query);

    internal void NotifyAutocompleteFirstItemChanged() => OnPropertyChanged(nameof(AutocompleteFirstItem));

    internal void InvalidateAutocompleteMaterialIndex() => autocompleteService.InvalidateMaterialIndex();

    public string QuickAddCodigoDraft
    {
        get => quickAddCodigoDraft;
        internal set => SetProperty(ref quickAddCodigoDraft, value);
    }

    /// <summary>
    /// True only when editing is allowed and the selected entry is a partida rather than a title.
    /// </summary>
    public bool CanCreateMaterial => CanEdit && SelectedPartida?.EsPartida == true && !session.IsReadOnly;

    // ── Clipboard / Paste ───────────────────────────────────────────────

    public void BeginQuickAddMaterial(string? codigo = null, string? descripcion = null, string? unidad = null)
        => clipboardCoordinator.BeginQuickAddMaterial(codigo, descripcion, unidad);

    public bool AddMaterialToCatalog(MaterialRow material, bool applyToSelectedRow)
        => clipboardCoordinator.AddMaterialToCatalog(material, applyToSelectedRow);

    public void RunBatchedEdit(string undoLabel, Action action) => clipboardCoordinator.RunBatchedEdit(undoLabel, action);

    public bool TryPasteAnchored(System.Windows.Controls.DataGrid grid, string text) => clipboardCoordinator.TryPasteAnchored(grid, text);

    public void PasteClipboardDirect(string text, bool showPreviewDialog = false) => clipboardCoordinator.PasteClipboardDirect(text, showPreviewDialog);

    internal static int ResolveAnchoredPasteColumn(System.Windows.Controls.DataGridColumn column)
        => CubicacionPasteHelpers.ResolveAnchoredPasteColumn(column);

    internal static int ResolveAnchoredPasteColumn(string? header)
        => CubicacionPasteHelpers.ResolveAnchoredPasteColumn(header);

    internal static bool IsFixedPasteColumn(System.Windows.Controls.DataGridColumn column)
        => CubicacionPasteHelpers.IsFixedPasteColumn(column);

    public void ApplyClipboardRows(IEnumerable<CubicacionClipboardRow> rows) => clipboardCoordinator.ApplyClipboardRows(rows);

    /// <summary>
    /// Records an undo point for the whole session under the given label. Call it before mutating
    /// session data so the step can be reverted as one unit.
    /// </summary>
    internal void PushUndoPoint(string description) => undo.PushUndoPoint(session, description);

    // ── Loading ─────────────────────────────────────────────────────────

    internal void LoadPartidas() => loadingService.LoadPartidas();

    private void ApplyFilter() => loadingService.ApplyFilter();

    internal void SelectFirstPartida() => loadingService.SelectFirstPartida();

    public void SelectPartida(PartidaListItemVm partida) => loadingService.SelectPartida(partida);

    internal void LoadCubicacionRows() => loadingService.LoadCubicacionRows();

    internal void AlignVisibleRowsToPartidaOrder() => rowMutationService.AlignVisibleRowsToPartidaOrder();

    /// <summary>
    /// Opens a scope that raises the suppression counter; disposing the returned object lowers it
    /// again. Scopes nest: two open scopes leave the count at 2, and it returns to 0 only after
    /// both are disposed. Math.Max keeps the count at zero if one scope is disposed more than once.
    /// </summary>
    internal IDisposable SuppressSessionReload()
    {
        suppressSessionReload++;
        return new RelayDisposable(() => suppressSessionReload = Math.Max(0, suppressSessionReload - 1));
    }

    // ── Public properties ───────────────────────────────────────────────

    public CubicacionRightPanelVm RightPanel { get; }

    public CubicacionScInspectorCoordinator ScInspector { get; }

    public CubicacionTakeoffInspectorCoordinator TakeoffInspector { get; }

    public BudgetProjectSession Session => session;

    public IPriceBankStore PriceBankStore => priceBankStore;

    public MileTo.Wpf.Infrastructure.WpfUndoService UndoService => undo;

    public bool IsFamilyReplaceDrawerOpen
    {
        get => _isFamilyReplaceDrawerOpen;
        set
        {
            if (_isFamilyReplaceDrawerOpen == value) return;
            _isFamilyReplaceDrawerOpen = value;
            OnPropertyChanged(nameof(IsFamilyReplaceDrawerOpen));
            // Opening this drawer closes the SC inspector and the zones drawer. Closing it changes
            // nothing else.
            if (value)
            {
                if (IsScInspectorOpen) IsScInspectorOpen = false;
                if (IsZonasDrawerOpen) IsZonasDrawerOpen = false;
            }
        }
    }

    public bool IsZonasDrawerOpen
    {
        get => _isZonasDrawerOpen;
        set
        {
            if (_isZonasDrawerOpen == value) return;
            _isZonasDrawerOpen = value;
            OnPropertyChanged(nameof(IsZonasDrawerOpen));
            // Opening the zones drawer closes the SC inspector and the family drawer only when the
            // inspector was open. If the family drawer is open and the inspector is closed, both
            // drawers stay open.
            if (value)
            {
                if (IsScInspectorOpen)
                {
                    IsScInspectorOpen = false;
                    IsFamilyReplaceDrawerOpen = false;
                }
            }
        }
    }

    public bool IsTakeoffInspectorOpen
    {
        get => TakeoffInspector.IsInspectorOpen;
        set => TakeoffInspector.IsInspectorOpen = value;
    }

    public bool IsScInspectorOpen
    {
        get => ScInspector.IsInspectorOpen;
        set
        {
            ScInspector.IsInspectorOpen = value;
            // The inspector coordinator owns the open state. Opening it closes the zones and
            // family drawers only when the zones drawer was open. The backing fields are written
            // directly and both notifications are then raised by hand, which bypasses the drawer
            // setters' own logic.
            if (value && _isZonasDrawerOpen)
            {
                _isZonasDrawerOpen = false;
                _isFamilyReplaceDrawerOpen = false;
                OnPropertyChanged(nameof(IsFamilyReplaceDrawerOpen));
                OnPropertyChanged(nameof(IsZonasDrawerOpen));
            }
        }
    }

    public event Action<string>? RowAdded;

    internal void NotifyRowAdded(string rowId) => RowAdded?.Invoke(rowId);

    internal void NotifyProperty(string name) => OnPropertyChanged(name);

    // ── Constructor ─────────────────────────────────────────────────────

    public CubicacionViewModel(IShellNavigationHost shell, WpfAppHost host)
        : this(shell, host.Session, host.ProjectWorkspace, host.Cubicacion, host.Itemizado, host.UndoService,
            host.CubicacionService, host.CubicacionTakeoffQuery, host.ProjectRepository, host.MaterialSearch,
            host.PriceBankStore, host.UserPreferencesStore)
    {
    }

    public ZonasProyectoViewModel ZonasDrawer { get; } = new();

    private string formulaStatusText = "";

    internal string OpenEditorError { get; private set; } = "";

    // ── Sector Matrix (V0.15) ────────────────────────────────────────────

    private bool isSectorMatrixMode = true;

    /// <summary>Encabezados de las casillas visibles en la matriz de sectores.</summary>
    public ObservableCollection<string> VisibleSectorHeaders { get; } = [];

    /// <summary>
    /// Marks this as the constructor ActivatorUtilities uses for dependency injection. The optional
    /// preferences store may be left out, and it then stays null.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public CubicacionViewModel(
        IShellNavigationHost shell,
        BudgetProjectSession session,
        IProjectWorkspaceService projectWorkspace,
        CubicacionPresenter cubicacionPresenter,
        ItemizadoPresenter itemizadoPresenter,
        WpfUndoService undo,
        ICubicacionService cubSvc,
        ICubicacionTakeoffQueryService querySvc,
        IProjectRepository repo,
        IMaterialSearchService materialSearch,
        IPriceBankStore priceBankStore,
        IUserPreferencesStore? preferencesStore = null)
    {
        this.shell = shell;
        this.session = session;
        this.projectWorkspace = projectWorkspace;
        this.cubicacionPresenter = cubicacionPresenter;
        this.itemizadoPresenter = itemizadoPresenter;
        this.undo = undo;
        this.cubSvc = cubSvc;
        this.querySvc = querySvc;
        this.repo = repo;
        this.materialSearch = materialSearch;
        this.priceBankStore = priceBankStore;
        this.preferencesStore = preferencesStore;
        // The helpers are created before the collections and commands exist. Partidas, Rows and
        // every command are still null while these helper constructors run, even though each
        // helper already holds this instance.
        this.conjuntoService = new ConjuntoElectricoService();
        this.totalsCalculator = new CubicacionTotalsCalculator(this, cubicacionPresenter);
        this.autocompleteService = new CubicacionAutocompleteService(this, session, materialSearch, priceBankStore);
        this.sessionCoordinator = new CubicacionSessionCoordinator(this, session);
        this.persistenceService = new CubicacionPersistenceService(this, session, projectWorkspace, undo, shell,
            cubicacionPresenter, conjuntoService, priceBankStore);
        this.loadingService = new CubicacionLoadingService(this, session, querySvc, cubSvc);
        this.sectorService = new CubicacionSectorService(this, session, undo, querySvc, cubicacionPresenter);
        this.rowMutationService = new CubicacionRowMutationService(this, session, undo, cubSvc,
            cubicacionPresenter, priceBankStore);
        this.clipboardCoordinator = new CubicacionClipboardCoordinator(this, session, undo, cubicacionPresenter,
            querySvc, priceBankStore);
        this.baselineCoordinator = new CubicacionBaselineCoordinator(this, session);
        this.navigationCoordinator = new CubicacionNavigationCoordinator(this, session, shell);
        this.partidaCoordinator = new CubicacionPartidaCoordinator(this, session, undo);

        // Right panel and inspectors are built after the helpers, and they also receive this
        // instance.
        RightPanel = new CubicacionRightPanelVm(session, this);
        ScInspector = new CubicacionScInspectorCoordinator(session, this);
        TakeoffInspector = new CubicacionTakeoffInspectorCoordinator(session, this);

        Partidas = new ObservableCollection<PartidaListItemVm>();
        Rows = new ObservableCollection<CubicacionRowVm>();
        // Stamps the project's current UF value on every row added to the grid. Resets and
        // removals carry no NewItems and are skipped. Rows that are already present get the value
        // through RefreshValorUfEnFilasCargadas.
        Rows.CollectionChanged += (_, e) =>
        {
            if (e.NewItems == null) return;
            foreach (CubicacionRowVm row in e.NewItems)
            {
                row.ValorUfClp = session.ProjectInfo.ValorUfClp;
            }
        };
        FilteredPartidas = new ObservableCollection<PartidaListItemVm>();

        // Add, insert, paste, quick-add and apply-material need editing allowed and a partida, not
        // a title, selected. Delete, duplicate and price refresh instead need at least one checked
        // row or a current row.
        AddRowCommand = new RelayCommand(() => rowMutationService.AddRow(), () => CanEdit && SelectedPartida?.EsPartida == true);
        QuickAddMaterialCommand = new RelayCommand(() => BeginQuickAddMaterial(), () => CanEdit && SelectedPartida?.EsPartida == true);
        PasteFromClipboardCommand = new RelayCommand(PasteFromClipboard, () => CanEdit && SelectedPartida?.EsPartida == true);
        InsertRowCommand = new RelayCommand(() => rowMutationService.InsertRow(), () => CanEdit && SelectedPartida?.EsPartida == true);
        DeleteRowCommand = new RelayCommand(() => rowMutationService.DeleteSelectedRows(),
            () => CanEdit && (Rows.Any(r => r.IsSelected) || SelectedRow != null));
        DuplicateRowCommand = new RelayCommand(() => rowMutationService.DuplicateSelectedRow(),
            () => CanEdit && (Rows.Any(r => r.IsSelected) || SelectedRow != null));
        // Save depends only on the session being writable. It ignores partida selection and the
        // excluded state.
        SaveCommand = new RelayCommand(async () => await SaveAsync(), () => !session.IsReadOnly);
        CollapseLeftPanelCommand = new RelayCommand(() => IsLeftPanelCollapsed = !IsLeftPanelCollapsed);
        CollapseRightPanelCommand = new RelayCommand(() => IsRightPanelCollapsed = !IsRightPanelCollapsed);
        ApplyMaterialCommand = new RelayCommand<MaterialRow>(m => rowMutationService.ApplyMaterial(m!), m => m != null && CanEdit && SelectedPartida?.EsPartida == true);
        MoveRowUpCommand = new RelayCommand(() => rowMutationService.MoveSelectedRow(-1), () => CanEdit && rowMutationService.CanMoveRow(-1));
        MoveRowDownCommand = new RelayCommand(() => rowMutationService.MoveSelectedRow(1), () => CanEdit && rowMutationService.CanMoveRow(1));
        AplicarConjuntoCommand = new RelayCommand(AplicarConjunto, () => !session.IsReadOnly);
        CrearConjuntoDesdePartidaCommand = new RelayCommand(CrearConjuntoDesdePartida, () => !session.IsReadOnly && SelectedPartida?.EsPartida == true);
        RefreshPricesCommand = new RelayCommand(() => rowMutationService.RefreshPricesForSelectedRows(), () => CanEdit && (Rows.Any(r => r.IsSelected) || SelectedRow != null));
        OpenProjectCommand = new RelayCommand(() => shell.OpenProjectAsync());
        NavigateToApuCommand = new RelayCommand(NavigateToApu, () => SelectedPartida?.EsPartida == true);
        FocusObservacionCommand = new RelayCommand(FocusObservacion, () => SelectedPartida?.EsPartida == true);

        // The shortcut coordinator field stays null until InitializeShortcutCommands runs, so any
        // member that forwards to it fails before this point. Partidas load before the baseline
        // capture is scheduled, and session handlers attach last.
        InitializeSectorMatrix();
        InitializeShortcutCommands();
        InitializePartidaPanelCommands();
        LoadPartidas();
        ScheduleCaptureBaseline();
        InitializeSessionHandlers();

        // The pending navigation is read now and applied later, once the dispatcher reaches Loaded
        // priority. If there is no current Application, the whole block is skipped: no partida is
        // selected and the pending navigation stays on the session.
        var nav = session.PendingTakeoffNavigation;
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // A pending take-off jump finds its partida by case-insensitive id and then selects
            // the target row by id or code. The jump is cleared whether or not the partida was
            // found, and an unknown id falls back to the first partida.
            if (nav is not null)
            {
                var targetPartida = Partidas.FirstOrDefault(p =>
                    string.Equals(p.Id, nav.ItemId, StringComparison.OrdinalIgnoreCase));
                if (targetPartida is not null)
                {
                    SelectPartida(targetPartida);
                    SelectRowByTarget(nav.TargetRowId, nav.TargetCode);
                }
                else
                {
                    SelectFirstPartida();
                }
                session.PendingTakeoffNavigation = null;
            }
            else
            {
                SelectFirstPartida();
            }
            // The queue prompt runs on every path, including when no navigation was pending.
            PromptTakeoffQueueContinuation();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Sugiere continuar con el siguiente ítem pendiente de la cola de mediciones.
    /// </summary>
    internal void PromptTakeoffQueueContinuation() =>
        navigationCoordinator.PromptTakeoffQueueContinuation();

    /// <summary>
    /// Selecciona la fila del recurso medido por id o código.
    /// </summary>
    public void SelectRowByTarget(string? rowId, string? code) =>
        navigationCoordinator.SelectRowByTarget(rowId, code);

    private void InitializeSessionHandlers()
    {
        sessionCoordinator.Initialize();
    }

    // ── Public properties ────────────────────────────────────────────────

    public ObservableCollection<PartidaListItemVm> Partidas { get; }
    /// <summary>
    /// Partidas can include titles as well as partidas, which is why several lookups below also
    /// check EsPartida. Rows holds the resource rows of the selected partida.
    /// </summary>
    public ObservableCollection<PartidaListItemVm> FilteredPartidas { get; }
    public ObservableCollection<CubicacionRowVm> Rows { get; }

    public void SelectPartidaById(string? partidaId)
    {
        if (string.IsNullOrWhiteSpace(partidaId))
        {
            return;
        }

        var partida = Partidas.FirstOrDefault(p =>
            string.Equals(p.Id, partidaId, StringComparison.OrdinalIgnoreCase));
        if (partida is not null)
        {
            SelectPartida(partida);
        }
    }

    // ── One-time methods ────────────────────────────────────────────────

    internal void RefreshValorUfEnFilasCargadas()
    {
        var valorUf = session.ProjectInfo.ValorUfClp;
        foreach (var row in Rows)
            row.ValorUfClp = valorUf;
    }

    /// <summary>
    /// Asks the cubicación service to re-price session data from the materials catalog. A return of
    /// zero means nothing changed, and the method stops before marking the project dirty. Otherwise
    /// every loaded row refreshes its display, the project is marked dirty, and a totals refresh is
    /// scheduled rather than run immediately.
    /// </summary>
    internal void RefreshPricesFromMaterialesCatalog()
    {
        if (cubSvc.SyncPricesFromCatalog(session.Cubicacion, session.Materiales,
                session.ProjectInfo.ValorUfClp, session.CubicacionValorizaciones, session.ProjectInfo) == 0)
        {
            return;
        }

        foreach (var row in Rows)
            row.RefreshDisplayProperties();

        MarkDirty();
        ScheduleRefreshTotals();
        NotifyCubicacionSummaryChanged();
    }

    public PartidaListItemVm? SelectedPartida
    {
        get => selectedPartida;
        set
        {
            // Assigning the same instance does nothing, including no row reload.
            if (ReferenceEquals(selectedPartida, value))
                return;

            // Titles cannot become the selection. The request is dropped without any notification.
            if (value is { EsPartida: false })
                return;

            // Si la edición abierta no se puede confirmar, se mantiene la partida actual.
            if (!TryCommitOpenCell())
            {
                // Raising the change while the old value is still stored pushes bound controls
                // back to the current partida. The flag is true only during that notification, and
                // the finally block resets it even if a handler throws.
                SuppressPartidaFocus = true;
                try
                {
                    OnPropertyChanged(nameof(SelectedPartida));
                }
                finally
                {
                    SuppressPartidaFocus = false;
                }

                return;
            }

            // Only one entry carries IsActiva at a time: the old one is cleared before the new one
            // is set.
            if (selectedPartida is not null)
            {
                selectedPartida.IsActiva = false;
            }

            selectedPartida = value;

            if (selectedPartida is not null)
            {
                selectedPartida.IsActiva = true;
            }

            // Rows are loaded before the notifications below, so handlers of those property
            // changes already see the new partida's rows.
            LoadCubicacionRows();
            OnPropertyChanged(nameof(SelectedPartida));
            OnPropertyChanged(nameof(PartidaCodigo));
            OnPropertyChanged(nameof(PartidaDescripcion));
            OnPropertyChanged(nameof(PartidaUnidad));
            OnPropertyChanged(nameof(PartidaUnidadText));
            OnPropertyChanged(nameof(PartidaPositionText));
            OnPropertyChanged(nameof(PartidaCantidadText));
            OnPropertyChanged(nameof(PartidaCantidadToolTip));
            OnPropertyChanged(nameof(PartidaObservacionesText));
            OnPropertyChanged(nameof(ExcluidoCubicacion));
            OnPropertyChanged(nameof(MotivoNoCubicarText));
            OnPropertyChanged(nameof(HasPartidaNote));
            OnPropertyChanged(nameof(PartidaNoteLabel));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(HasPartida));
            OnPropertyChanged(nameof(IsDetailHeaderVisible));
            OnPropertyChanged(nameof(IsReadOnly));
            OnPropertyChanged(nameof(PartidaEstadoText));
            NotifyCubicacionSummaryChanged();
            // Only the listed commands are told to re-query here.
            NotifyGlobalValorizacionChanged();
            ((RelayCommand)AplicarConjuntoCommand).RaiseCanExecuteChanged();
            ((RelayCommand)CrearConjuntoDesdePartidaCommand).RaiseCanExecuteChanged();
            ((RelayCommand)AddRowCommand).RaiseCanExecuteChanged();
            ((RelayCommand)InsertRowCommand).RaiseCanExecuteChanged();
            ((RelayCommand)DeletePartidaCommand).RaiseCanExecuteChanged();
            ((RelayCommand)AddPartidaCommand).RaiseCanExecuteChanged();
        }
    }

    public CubicacionRowVm? SelectedRow
    {
        get => selectedRow;
        set
        {
            // On a real change, the right panel loads the new row (which may be null) and the SC
            // inspector refreshes its target text.
            if (SetProperty(ref selectedRow, value))
            {
                RightPanel.LoadRow(value);
                ScInspector.UpdateTargetRowText();
            }
        }
    }

    private CubicacionRowVm? selectedRow;

    public string PartidaFilter
    {
        get => partidaFilter;
        set
        {
            // Clearing the text stops any pending debounce and filters at once. Any other text,
            // including whitespace alone, waits for the timer. HasPartidaFilter ignores
            // whitespace, so a filter of only spaces reports no filter but still goes through the
            // timer.
            if (SetProperty(ref partidaFilter, value))
            {
                OnPropertyChanged(nameof(HasPartidaFilter));
                if (string.IsNullOrEmpty(value))
                {
                    partidaFilterDebounceTimer?.Stop();
                    ApplyFilter();
                }
                else
                {
                    SchedulePartidaFilter();
                }
            }
        }
    }

    public bool HasPartidaFilter => !string.IsNullOrWhiteSpace(partidaFilter);

    /// <summary>
    /// Restarts a 200 ms debounce. Each keystroke stops and restarts the timer, so typing 'abc'
    /// quickly filters once, 200 ms after the last key. Removing the handler before adding it keeps
    /// exactly one subscription however often this runs.
    /// </summary>
    private void SchedulePartidaFilter()
    {
        partidaFilterDebounceTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        partidaFilterDebounceTimer.Stop();
        partidaFilterDebounceTimer.Tick -= OnPartidaFilterDebounceTick;
        partidaFilterDebounceTimer.Tick += OnPartidaFilterDebounceTick;
        partidaFilterDebounceTimer.Start();
    }

    /// <summary>
    /// Stops the timer first so it fires once per burst of typing, then applies the filter.
    /// </summary>
    private void OnPartidaFilterDebounceTick(object? sender, EventArgs e)
    {
        partidaFilterDebounceTimer?.Stop();
        ApplyFilter();
    }

    public CubicacionStatusFilterMode PartidaStatusFilter
    {
        get => partidaStatusFilter;
        set
        {
            // A new mode re-raises all three radio flags and reapplies the filter at once, without
            // the debounce.
            if (SetProperty(ref partidaStatusFilter, value))
            {
                OnPropertyChanged(nameof(IsPartidaFilterTodos));
                OnPropertyChanged(nameof(IsPartidaFilterListas));
                OnPropertyChanged(nameof(IsPartidaFilterPendientes));
                ApplyFilter();
            }
        }
    }

    /// <summary>
    /// Radio-button adapter: setting true selects the mode, and setting false is ignored, so
    /// unchecking a button never clears the filter. The two flags below follow the same rule.
    /// </summary>
    public bool IsPartidaFilterTodos
    {
        get => partidaStatusFilter == CubicacionStatusFilterMode.Todos;
        set
        {
            if (value) PartidaStatusFilter = CubicacionStatusFilterMode.Todos;
        }
    }

    public bool IsPartidaFilterListas
    {
        get => partidaStatusFilter == CubicacionStatusFilterMode.Listas;
        set
        {
            if (value) PartidaStatusFilter = CubicacionStatusFilterMode.Listas;
        }
    }

    public bool IsPartidaFilterPendientes
    {
        get => partidaStatusFilter == CubicacionStatusFilterMode.Pendientes;
        set
        {
            if (value) PartidaStatusFilter = CubicacionStatusFilterMode.Pendientes;
        }
    }

    /// <summary>
    /// Count setters raise only their own property. The label strings below change only when
    /// NotifyFilterCountsChanged is called afterwards.
    /// </summary>
    public int TotalPartidasCount
    {
        get => totalPartidasCount;
        set => SetProperty(ref totalPartidasCount, value);
    }

    public int ListasPartidasCount
    {
        get => listasPartidasCount;
        set => SetProperty(ref listasPartidasCount, value);
    }

    public int PendientesPartidasCount
    {
        get => pendientesPartidasCount;
        set => SetProperty(ref pendientesPartidasCount, value);
    }

    /// <summary>
    /// With a total count of 12 this reads 'Todas (12)'. The other two labels format their counts
    /// the same way.
    /// </summary>
    public string TotalFilterLabel => $"Todas ({totalPartidasCount})";
    public string ListasFilterLabel => $"✓ Listas ({listasPartidasCount})";
    public string PendientesFilterLabel => $"⚠️ Pendientes ({pendientesPartidasCount})";

    public void NotifyFilterCountsChanged()
    {
        OnPropertyChanged(nameof(TotalFilterLabel));
        OnPropertyChanged(nameof(ListasFilterLabel));
        OnPropertyChanged(nameof(PendientesFilterLabel));
    }

    internal void UpdateFilterCounts() => loadingService.UpdateFilterCounts();

    public string ResourceSearchText
    {
        get => navigationCoordinator.ResourceSearchText;
        set => navigationCoordinator.ResourceSearchText = value;
    }

    public CubicacionRowVm? FindNextResource() => navigationCoordinator.FindNextResource();

    public bool IsLeftPanelCollapsed
    {
        get => isLeftPanelCollapsed;
        set => SetProperty(ref isLeftPanelCollapsed, value);
    }

    public bool IsRightPanelCollapsed
    {
        get => isRightPanelCollapsed;
        set => SetProperty(ref isRightPanelCollapsed, value);
    }

    /// <summary>
    /// IsEmpty depends on the loading state, so a change here re-raises it.
    /// </summary>
    public bool IsLoading
    {
        get => isLoading;
        internal set
        {
            if (SetProperty(ref isLoading, value))
            {
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
    }

    /// <summary>
    /// True only when not loading, a partida (not a title) is selected and no row HasContent. An
    /// empty Rows collection counts as empty.
    /// </summary>
    public bool IsEmpty => !isLoading && (SelectedPartida?.EsPartida ?? false) && !Rows.Any(r => r.HasContent);

    public bool HasPartida => SelectedPartida?.EsPartida ?? false;

    /// <summary>
    /// IsReadOnly and CanEdit are exact complements: a read-only session or a partida excluded from
    /// take-off each block editing.
    /// </summary>
    public bool IsReadOnly => session.IsReadOnly || ExcluidoCubicacion;

    internal bool CanEdit => !session.IsReadOnly && !ExcluidoCubicacion;

    public bool HasPendingChanges
    {
        get => hasPendingChanges;
        internal set => SetProperty(ref hasPendingChanges, value);
    }

    private string saveStatusText = "Sin cambios";

    public string SaveStatusText
    {
        get => saveStatusText;
        internal set
        {
            if (!SetProperty(ref saveStatusText, value)) return;
            // Every new message is shown on the page, but only some are also reported to shell
            // activity: those starting with 'Guardado' (case-sensitive) and those containing one
            // of the three phrases (ignoring case). 'Guardado correctamente' and 'No se pudo
            // guardar' are reported; 'Partida agregada.' is not.
            if (value.StartsWith("Guardado", StringComparison.Ordinal) ||
                value.Contains("No se pudo", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("no se aplicó", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("Sin coincidencias", StringComparison.OrdinalIgnoreCase))
            {
                ShellActivity.Report(value);
            }
        }
    }

    /// <summary>
    /// Error puntual de fórmula distinto del estado general del guardado.
    /// </summary>
    public string FormulaStatusText
    {
        get => formulaStatusText;
        private set
        {
            // Null is stored as an empty string, so HasFormulaStatus can test Length without a
            // null check.
            if (SetProperty(ref formulaStatusText, value ?? "")) OnPropertyChanged(nameof(HasFormulaStatus));
        }
    }

    /// <summary>Hay un error de fórmula vigente que debe mostrarse al operador.</summary>
    public bool HasFormulaStatus => formulaStatusText.Length > 0;

    /// <summary>
    /// Resumen del lenguaje de fórmulas, mostrado como ayuda de ingreso.
    /// </summary>
    public string FormulaDialectText =>
        "Números, + − * / ^, paréntesis, %, comparaciones, " +
        "R1..Rn, U1..Un, casillas (C1, F1C1) y funciones " +
        "SUMA, PROMEDIO, MAX, MIN, REDONDEAR, REDONDEAR.MAS, " +
        "REDONDEAR.MENOS, ENTERO, ABS, RAIZ, POTENCIA, SI.";

    /// <summary>
    /// Normalises the message and writes it to three places: the open editor error, the formula
    /// status and the save status. A blank error becomes the default text. Text not starting with
    /// 'fx' in any case gets the prefix, so ' División por cero ' becomes 'fx · División por cero',
    /// while 'FX: x' stays as it is.
    /// </summary>
    internal void ReportFormulaIssue(string error)
    {
        var text = string.IsNullOrWhiteSpace(error) ? "La fórmula no se puede calcular." : error.Trim();
        if (!text.StartsWith("fx", StringComparison.OrdinalIgnoreCase)) text = "fx · " + text;
        SetOpenEditorError(text);
        FormulaStatusText = text;
        SaveStatusText = text;
    }

    /// <summary>
    /// Clears only the formula status. The save status and the open editor error keep the last
    /// message.
    /// </summary>
    internal void ClearFormulaIssue()
    {
        if (formulaStatusText.Length == 0) return;
        FormulaStatusText = "";
    }

    // ── Left panel: Partidas ────────────────────────────────────

    public string PartidaEstadoText => partidaCoordinator.PartidaEstadoText;

    public bool HasPartidaNote => partidaCoordinator.HasPartidaNote;

    public string PartidaNoteLabel => partidaCoordinator.PartidaNoteLabel;

    /// <summary>Marca la partida como excluida de la cubicación.</summary>
    public bool ExcluidoCubicacion
    {
        get => partidaCoordinator.ExcluidoCubicacion;
        set => partidaCoordinator.ExcluidoCubicacion = value;
    }

    /// <summary>Motivo por el que la partida no se cubica.</summary>
    public string MotivoNoCubicarText
    {
        get => partidaCoordinator.MotivoNoCubicarText;
        set => partidaCoordinator.MotivoNoCubicarText = value;
    }

    /// <summary>Observaciones frecuentes ofrecidas como atajos.</summary>
    public IReadOnlyList<ObservationChipPreset> ObservationChips => partidaCoordinator.ObservationChips;

    /// <summary>Agrega el texto del chip a la observación.</summary>
    public void ApplyObservationChip(string text) => partidaCoordinator.ApplyObservationChip(text);

    /// <summary>Borra la observación de la partida.</summary>
    public void ClearObservation() => partidaCoordinator.ClearObservation();

    public string PartidaResumenText => partidaCoordinator.PartidaResumenText;

    /// <summary>
    /// Header fields of the partida are stored in the partida coordinator. The SelectedPartida
    /// setter raises their change notifications from here.
    /// </summary>
    public string PartidaCodigo
    {
        get => partidaCoordinator.PartidaCodigo;
        set => partidaCoordinator.PartidaCodigo = value;
    }

    public string PartidaDescripcion
    {
        get => partidaCoordinator.PartidaDescripcion;
        set => partidaCoordinator.PartidaDescripcion = value;
    }

    public string PartidaUnidad => partidaCoordinator.PartidaUnidad;

    public string PartidaUnidadText
    {
        get => partidaCoordinator.PartidaUnidadText;
        set => partidaCoordinator.PartidaUnidadText = value;
    }

    /// <summary>Resuelve una referencia a U1…Un a su valor.</summary>
    public string? ResolveUnidadReference(string? input) =>
        partidaCoordinator.ResolveUnidadReference(input);

    public string PartidaPositionText => partidaCoordinator.PartidaPositionText;

    public bool TryReevaluatePartidaCantidadFormula(bool markDirty = true) =>
        partidaCoordinator.TryReevaluatePartidaCantidadFormula(markDirty);

    public string PartidaCantidadText
    {
        get => partidaCoordinator.PartidaCantidadText;
        set => partidaCoordinator.PartidaCantidadText = value;
    }

    public string PartidaCantidadToolTip => partidaCoordinator.PartidaCantidadToolTip;

    public bool HasAlertaSinValorizacionGlobal => partidaCoordinator.HasAlertaSinValorizacionGlobal;

    public bool IsPartidaUnidadMissing => partidaCoordinator.IsPartidaUnidadMissing;

    public bool IsPartidaCantidadMissing => partidaCoordinator.IsPartidaCantidadMissing;

    public string AlertaSinValorizacionGlobalMensaje => partidaCoordinator.AlertaSinValorizacionGlobalMensaje;

    public string AlertaSinValorizacionGlobalBadgeText => partidaCoordinator.AlertaSinValorizacionGlobalBadgeText;

    public void NotifyGlobalValorizacionChanged() => partidaCoordinator.NotifyGlobalValorizacionChanged();

    public Dictionary<string, decimal> BuildPartidaCantidadVariables() => partidaCoordinator.BuildPartidaCantidadVariables();

    public string PartidaObservacionesText
    {
        get => partidaCoordinator.PartidaObservacionesText;
        set => partidaCoordinator.PartidaObservacionesText = value;
    }

    // ── Totals (header) ─────────────────────────────────────────

    public decimal TotalMateriales { get => totalMateriales; private set => SetProperty(ref totalMateriales, value); }
    public decimal TotalManoObra { get => totalManoObra; private set => SetProperty(ref totalManoObra, value); }
    public decimal TotalCostoDirecto { get => totalCostoDirecto; private set => SetProperty(ref totalCostoDirecto, value); }
    public decimal PrecioUnitario { get => precioUnitario; private set => SetProperty(ref precioUnitario, value); }
    public decimal TotalPartida { get => totalPartida; private set => SetProperty(ref totalPartida, value); }
    public decimal PrecioVentaUnitario { get => precioVentaUnitario; private set => SetProperty(ref precioVentaUnitario, value); }
    public decimal TotalVentaPartida { get => totalVentaPartida; private set => SetProperty(ref totalVentaPartida, value); }

    /// <summary>
    /// UF figures are computed from the CLP totals and the effective UF value each time they are
    /// read. They have no backing fields, so ApplyTotals and NotifyMonedaChanged raise them
    /// explicitly.
    /// </summary>
    public decimal TotalMaterialesUf => PriceConversion.ClpToUf(TotalMateriales, ValorUfVigente);
    public decimal TotalManoObraUf => PriceConversion.ClpToUf(TotalManoObra, ValorUfVigente);
    public decimal TotalCostoDirectoUf => PriceConversion.ClpToUf(TotalCostoDirecto, ValorUfVigente);
    public decimal PrecioUnitarioUf => PriceConversion.ClpToUf(PrecioUnitario, ValorUfVigente);
    public decimal TotalPartidaUf => PriceConversion.ClpToUf(TotalPartida, ValorUfVigente);
    public decimal PrecioVentaUnitarioUf => PriceConversion.ClpToUf(PrecioVentaUnitario, ValorUfVigente);
    public decimal TotalVentaPartidaUf => PriceConversion.ClpToUf(TotalVentaPartida, ValorUfVigente);

    /// <summary>
    /// Uses the session's UF value when it is positive. Zero or a negative value falls back to the
    /// library default.
    /// </summary>
    private decimal ValorUfVigente => session.ValorUfClp > 0m ? session.ValorUfClp : PriceConversion.DefaultValorUfClp;

    /// <summary>
    /// UF figures show for every budget currency except CLP, compared ignoring case. A missing or
    /// empty currency also shows them.
    /// </summary>
    public bool MuestraUf =>
        !string.Equals(session.ProjectInfo.MonedaPresupuesto, "CLP", StringComparison.OrdinalIgnoreCase);

    internal void NotifyMonedaChanged()
    {
        OnPropertyChanged(nameof(MuestraUf));
        NotifyTotalsUfChanged();
    }

    private void NotifyTotalsUfChanged()
    {
        OnPropertyChanged(nameof(TotalMaterialesUf));
        OnPropertyChanged(nameof(TotalManoObraUf));
        OnPropertyChanged(nameof(TotalCostoDirectoUf));
        OnPropertyChanged(nameof(PrecioUnitarioUf));
        OnPropertyChanged(nameof(TotalPartidaUf));
        OnPropertyChanged(nameof(PrecioVentaUnitarioUf));
        OnPropertyChanged(nameof(TotalVentaPartidaUf));
    }

    // ── Commands ────────────────────────────────────────────────

    public ICommand AddRowCommand { get; }
    public ICommand QuickAddMaterialCommand { get; }
    public ICommand PasteFromClipboardCommand { get; }
    public ICommand InsertRowCommand { get; }
    public ICommand DeleteRowCommand { get; }
    public ICommand DuplicateRowCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CollapseLeftPanelCommand { get; }
    public ICommand CollapseRightPanelCommand { get; }
    public ICommand ApplyMaterialCommand { get; }
    public ICommand MoveRowUpCommand { get; }
    public ICommand MoveRowDownCommand { get; }
    public ICommand AplicarConjuntoCommand { get; }
    public ICommand CrearConjuntoDesdePartidaCommand { get; }
    public ICommand RefreshPricesCommand { get; private set; } = null!;
    public ICommand OpenProjectCommand { get; }
    public ICommand NavigateToApuCommand { get; }
    public ICommand FocusObservacionCommand { get; }

    private void NavigateToApu() => navigationCoordinator.NavigateToApu();

    /// <summary>
    /// Runs the observation shortcut through the shortcut coordinator, so it behaves exactly like
    /// the keyboard shortcut. Its boolean result is discarded.
    /// </summary>
    public void FocusObservacion() => shortcutActionCoordinator.TryExecuteShortcut("cubicacion.observacion");

    public bool ShowEmptyState
    {
        get => showEmptyState;
        private set => SetProperty(ref showEmptyState, value);
    }

    /// <summary>
    /// The empty state depends only on whether the workspace has an open project, not on the
    /// partida selection.
    /// </summary>
    internal void UpdateEmptyState()
    {
        ShowEmptyState = !projectWorkspace.HasOpenProject;
    }

    // ── Lifecycle ───────────────────────────────────────────────

    public ProjectFileData CaptureSnapshot() => baselineCoordinator.CaptureSnapshot();

    /// <summary>
    /// Reloads the partida list and keeps the user's place by finding the previous partida again by
    /// exact, case-sensitive id. If it is gone, or nothing was selected, the first partida is
    /// chosen.
    /// </summary>
    public void Refresh()
    {
        UpdateEmptyState();
        validationMaterialesIndex = null;

        var prevPartida = selectedPartida;
        LoadPartidas();

        if (prevPartida is not null)
        {
            var matching = Partidas.FirstOrDefault(p => p.Id == prevPartida.Id);
            if (matching is not null)
            {
                // The field is nulled first so the setter's same-instance guard cannot skip the
                // row reload.
                selectedPartida = null;
                SelectedPartida = matching;
            }
            else
            {
                SelectFirstPartida();
            }
        }
        else
        {
            SelectFirstPartida();
        }

        // A new baseline is scheduled only when nothing is pending, so unsaved edits stay
        // detectable after a refresh.
        if (!hasPendingChanges)
            ScheduleCaptureBaseline();
    }

    // ── IPageWithPendingChanges ─────────────────────────────────

    bool IPageWithPendingChanges.HasPendingChanges => hasPendingChanges;

    /// <summary>
    /// These shell-facing members forward to the public methods, so the shell and the page use the
    /// same discard, apply and commit logic.
    /// </summary>
    bool IPageWithPendingChanges.TryDiscardChanges() => TryDiscardChanges();

    bool IPageWithCommitChanges.TryApplyChanges() => TryApplyChanges();

    bool IPageWithOpenEditor.TryCommitOpenEditor() => TryCommitOpenCell();

    string IPageWithOpenEditor.OpenEditorError => OpenEditorError;

    /// <summary>
    /// When set, TryCommitOpenCell relies entirely on this callback. A false result blocks the
    /// partida selection and mode changes that check it.
    /// </summary>
    internal Func<bool>? CommitOpenCellHandler { get; set; }

    /// <summary>
    /// True only while the SelectedPartida setter re-raises the old selection after a failed
    /// commit.
    /// </summary>
    internal bool SuppressPartidaFocus { get; private set; }

    internal void SetOpenEditorError(string? error) => OpenEditorError = error ?? "";

    internal void ClearOpenEditorError() => OpenEditorError = "";

    /// <summary>Confirma la edición abierta antes de navegar o cambiar partida.</summary>
    internal bool TryCommitOpenCell()
    {
        // With no handler attached, the previous error is cleared and the commit counts as
        // successful.
        if (CommitOpenCellHandler is { } commit)
            return commit();

        ClearOpenEditorError();
        return true;
    }

    /// <summary>
    /// Evalúa una expresión candidata para una casilla del recurso sin aplicarla.
    /// </summary>
    internal QuantityFormulaResult EvaluateOpenSectorExpression(CubicacionRowVm row, int offset, string text)
        => querySvc.EvaluateCandidateExpression(session, row.Source, offset, text);

    public bool TryDiscardChanges() => baselineCoordinator.TryDiscardChanges();

    public bool TryApplyChanges() => baselineCoordinator.TryApplyChanges();

    internal void ScheduleCaptureBaseline() => baselineCoordinator.ScheduleCaptureBaseline();

    internal void CaptureBaseline() => baselineCoordinator.CaptureBaseline();

    // ── Paste from clipboard ────────────────────────────────────

    private void PasteFromClipboard()
    {
        // Command path for pasting. Missing or whitespace-only clipboard text is ignored. Unlike a
        // direct call to PasteClipboardDirect, this path asks for the preview dialog.
        if (!Clipboard.ContainsText()) return;
        var text = Clipboard.GetText();
        if (string.IsNullOrWhiteSpace(text)) return;
        PasteClipboardDirect(text, showPreviewDialog: true);
    }

    // ── Left panel: Partidas (QC v1.2) ────────────────────────

    public ICommand AddPartidaCommand { get; private set; } = null!;
    public ICommand AddTitleCommand { get; private set; } = null!;
    public ICommand AddSubTitleCommand { get; private set; } = null!;
    public ICommand RenamePartidaOrTitleCommand { get; private set; } = null!;
    public ICommand DeletePartidaOrTitleCommand { get; private set; } = null!;
    public ICommand DeletePartidaCommand { get; private set; } = null!;
    public ICommand MovePartidaUpCommand { get; private set; } = null!;
    public ICommand MovePartidaDownCommand { get; private set; } = null!;
    public ICommand ToggleEsTituloCommand { get; private set; } = null!;
    public ICommand NavigateToItemizadoCommand { get; private set; } = null!;
    public ICommand ClearPartidaFilterCommand { get; private set; } = null!;

    /// <summary>
    /// Falls back to SelectedPartida when no menu target is set, and assigning null restores that
    /// fallback. Commands that test it for null stay disabled only when neither value is set.
    /// </summary>
    public PartidaListItemVm? TargetPartidaForMenu
    {
        get => targetPartidaForMenu ?? SelectedPartida;
        set => SetProperty(ref targetPartidaForMenu, value);
    }

    /// <summary>
    /// These structural edits need only a writable session. Unlike the row commands, they ignore
    /// whether the current partida is excluded from take-off.
    /// </summary>
    private void InitializePartidaPanelCommands()
    {
        AddPartidaCommand = new RelayCommand(AddPartidaPrompt, () => !session.IsReadOnly);
        AddTitleCommand = new RelayCommand(AddTitlePrompt, () => !session.IsReadOnly);
        AddSubTitleCommand = new RelayCommand(AddSubTitlePrompt, () => !session.IsReadOnly);
        RenamePartidaOrTitleCommand = new RelayCommand(RenameSelectedPartidaOrTitle, () => !session.IsReadOnly && TargetPartidaForMenu is not null);
        DeletePartidaOrTitleCommand = new RelayCommand(DeleteSelectedPartidaOrTitle, () => !session.IsReadOnly && TargetPartidaForMenu is not null);
        DeletePartidaCommand = new RelayCommand(DeleteSelectedPartida, () => !session.IsReadOnly && SelectedPartida?.EsPartida == true);
        MovePartidaUpCommand = new RelayCommand(MovePartidaUp, () => !session.IsReadOnly && TargetPartidaForMenu is not null);
        MovePartidaDownCommand = new RelayCommand(MovePartidaDown, () => !session.IsReadOnly && TargetPartidaForMenu is not null);
        ToggleEsTituloCommand = new RelayCommand(ToggleEsTitulo, () => !session.IsReadOnly && TargetPartidaForMenu is not null);
        NavigateToItemizadoCommand = new RelayCommand(() => shell.RequestNavigate(Navigation.ShellRoute.Itemized, false));
        ClearPartidaFilterCommand = new RelayCommand(() => PartidaFilter = string.Empty, () => HasPartidaFilter);
    }

    /// <summary>
    /// Reloads the list and restores the previous selection by case-insensitive id, but only if
    /// that entry is still a partida. Otherwise, or when nothing was selected, the first partida is
    /// chosen. Callers that want to select a new entry read its id from the session before calling
    /// this.
    /// </summary>
    internal void ReloadPartidas()
    {
        var prevId = SelectedPartida?.Id;
        LoadPartidas();
        if (!string.IsNullOrWhiteSpace(prevId))
        {
            var restored = Partidas.FirstOrDefault(p =>
                string.Equals(p.Id, prevId, StringComparison.OrdinalIgnoreCase) && p.EsPartida);
            if (restored is not null)
            {
                SelectPartida(restored);
                return;
            }
        }
        SelectFirstPartida();
    }

    /// <summary>
    /// If no modal dialog can be shown, the default name is used. A cancelled or blank prompt adds
    /// nothing and records no undo point.
    /// </summary>
    public void AddTitlePrompt()
    {
        if (session.IsReadOnly)
        {
            ModuleFeedback.NotifyReadOnly("Agregar título", session.ReadOnlyReason);
            return;
        }

        var title = "NUEVO CAPÍTULO";
        if (ShellWindow.CanShowModalDialog)
        {
            title = WpfDialogService.PromptText("Nuevo Título / Capítulo", "Nombre del nuevo capítulo (nivel 1):", "NUEVO CAPÍTULO");
            if (string.IsNullOrWhiteSpace(title)) return;
        }

        try
        {
            // The undo point is pushed before any change, so one undo reverts both the insertion
            // and the renamed description.
            undo.PushUndoPoint(session, "Agregar capítulo");
            var target = TargetPartidaForMenu ?? SelectedPartida;
            // An index of -1 means there is no target or its id was not found. The presenter
            // decides where the title goes in that case.
            int insertIndex = target != null ? session.Itemizado.FindIndex(x => string.Equals(x.Id, target.Id, StringComparison.OrdinalIgnoreCase)) : -1;
            var result = itemizadoPresenter.AddTitle(insertIndex);
            var row = session.Itemizado.ElementAtOrDefault(result.SelectedIndex);
            if (row is not null)
            {
                // Chapter names are stored trimmed and upper-case, so ' obras previas ' becomes
                // 'OBRAS PREVIAS'.
                row.Descripcion = title.Trim().ToUpperInvariant();
                session.MarkDirty(ProjectDirtyScope.Itemizado);
            }

            ReloadPartidas();
            SaveStatusText = $"Capítulo '{title.Trim().ToUpperInvariant()}' agregado.";
            ShellNotificationService.Instance.ShowSuccess("Capítulo agregado", $"Se agregó '{title.Trim().ToUpperInvariant()}' al presupuesto.");
        }
        catch (Exception ex)
        {
            // Failures are logged and shown as an error dialog instead of being rethrown.
            AppLog.Error("Cubicacion", "Falló agregar título desde panel", ex);
            WpfDialogService.Error("Agregar título", MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
        }
    }

    public void AddSubTitlePrompt()
    {
        if (session.IsReadOnly)
        {
            ModuleFeedback.NotifyReadOnly("Agregar subtítulo", session.ReadOnlyReason);
            return;
        }

        var title = "NUEVO SUBTÍTULO";
        if (ShellWindow.CanShowModalDialog)
        {
            title = WpfDialogService.PromptText("Nuevo Subtítulo", "Nombre del nuevo subtítulo (nivel 2):", "NUEVO SUBTÍTULO");
            if (string.IsNullOrWhiteSpace(title)) return;
        }

        try
        {
            undo.PushUndoPoint(session, "Agregar subtítulo");

            var target = TargetPartidaForMenu ?? SelectedPartida;
            // Without a target, the subtitle goes under chapter 1 and its parent id is '1.0'.
            string chapterKey = "1";
            string parentTitleId = "1.0";

            if (target != null)
            {
                // The chapter key is the first dot-separated part of the target's normalized code:
                // if that code splits into '3', '2' and '1', the key is '3'.
                var items = ItemizadoHierarchyRules.NormalizeIdFromItem(target.Codigo).Split('.', StringSplitOptions.RemoveEmptyEntries);
                if (items.Length >= 1 && !string.IsNullOrWhiteSpace(items[0]))
                {
                    chapterKey = items[0];
                }

                // The parent is the title whose id equals the key with or without '.0'. If there
                // is none, the '.0' form, for example '3.0', is used as the parent id anyway.
                var titleRow = session.Itemizado.FirstOrDefault(x => x.EsTitulo && (x.Id == chapterKey + ".0" || x.Id == chapterKey));
                if (titleRow != null)
                {
                    parentTitleId = titleRow.Id;
                }
                else
                {
                    parentTitleId = chapterKey + ".0";
                }
            }

            // Find next sequence
            int nextNum = 1;
            // Picks one more than the highest second part among titles of the same chapter,
            // leaving out the parent. With subtitles '3.1' and '3.4' present, nextNum ends at 5
            // whatever their order, giving id '3.5.0' and item '3.5'. Second parts that are not
            // integers are skipped.
            foreach (var row in session.Itemizado)
            {
                if (row.EsTitulo && !string.Equals(row.Id, parentTitleId, StringComparison.OrdinalIgnoreCase))
                {
                    var idItems = ItemizadoHierarchyRules.NormalizeIdFromItem(row.Item).Split('.', StringSplitOptions.RemoveEmptyEntries);
                    if (idItems.Length >= 2 && idItems[0] == chapterKey)
                    {
                        if (int.TryParse(idItems[1], out int num) && num >= nextNum)
                        {
                            nextNum = num + 1;
                        }
                    }
                }
            }

            var newId = $"{chapterKey}.{nextNum}.0";
            var newItem = $"{chapterKey}.{nextNum}";

            // The subtitle row is built here rather than by the presenter: level 2, unit 'GL',
            // quantity 0, and the chapter title as parent.
            var newRow = new ItemizadoRow
            {
                Id = newId,
                Item = newItem,
                WBSCode = newItem,
                Descripcion = title.Trim().ToUpperInvariant(),
                Unidad = "GL",
                Cantidad = 0m,
                EsTitulo = true,
                NivelJerarquico = 2,
                ParentId = parentTitleId
            };

            int globalIndex = target != null
                ? session.Itemizado.FindIndex(x => string.Equals(x.Id, target.Id, StringComparison.OrdinalIgnoreCase))
                : -1;
            // Inserts right after the target, or at the end when there is no target or its id is
            // not found. Math.Min keeps the index inside the list.
            int insertAt = globalIndex >= 0 ? Math.Min(globalIndex + 1, session.Itemizado.Count) : session.Itemizado.Count;

            session.Itemizado.Insert(insertAt, newRow);
            session.MarkDirty(ProjectDirtyScope.Itemizado);
            ReloadPartidas();
            SaveStatusText = $"Subtítulo '{newRow.Descripcion}' agregado.";
            ShellNotificationService.Instance.ShowSuccess("Subtítulo agregado", $"Se agregó {newItem} · {newRow.Descripcion} al presupuesto.");
        }
        catch (Exception ex)
        {
            AppLog.Error("Cubicacion", "Falló agregar subtítulo desde panel", ex);
            WpfDialogService.Error("Agregar subtítulo", MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
        }
    }

    /// <summary>
    /// A blank or cancelled prompt adds nothing. Otherwise the trimmed description is passed on,
    /// and without a modal dialog the default description is used.
    /// </summary>
    public void AddPartidaPrompt()
    {
        if (session.IsReadOnly)
        {
            ModuleFeedback.NotifyReadOnly("Agregar partida", session.ReadOnlyReason);
            return;
        }

        var desc = "Nueva partida";
        if (ShellWindow.CanShowModalDialog)
        {
            desc = WpfDialogService.PromptText("Nueva Partida", "Descripción de la partida:", "Nueva partida");
            if (string.IsNullOrWhiteSpace(desc)) return;
        }

        AddPartidaBelowSelected(desc.Trim());
    }

    private void AddPartidaBelowSelected(string? customDesc = null)
    {
        if (session.IsReadOnly)
        {
            ModuleFeedback.NotifyReadOnly("Agregar partida", session.ReadOnlyReason);
            return;
        }

        try
        {
            undo.PushUndoPoint(session, "Agregar partida");
            var target = TargetPartidaForMenu ?? SelectedPartida;
            int insertIndex = target != null ? session.Itemizado.FindIndex(x => string.Equals(x.Id, target.Id, StringComparison.OrdinalIgnoreCase)) : -1;
            // An empty description falls back to 'Nueva partida'.
            var desc = string.IsNullOrWhiteSpace(customDesc) ? "Nueva partida" : customDesc;
            // New partidas start with unit 'GL'. The presenter's returned index points at the
            // added row.
            var result = itemizadoPresenter.AddBelow(insertIndex, desc, "GL");
            // La partida nueva fija como regla explícita el modelo comercial vigente del
            // proyecto; en Medición y precios no se agrega regla.
            var addedRow = session.Itemizado.ElementAtOrDefault(result.SelectedIndex);
            // The rule list is created on first use when it is still null.
            if (addedRow is not null && session.ProjectInfo.CommercialModel != CommercialCostingModel.Apu)
            {
                (session.ProjectInfo.CommercialPartidaRules ??= []).Add(new CommercialPartidaRule
                {
                    PartidaId = addedRow.PartidaId,
                    UseProjectModel = false,
                    Model = session.ProjectInfo.CommercialModel
                });
            }
            // The new id is read before ReloadPartidas replaces the list entries, then used to
            // select the new partida afterwards.
            var newId = addedRow?.Id;
            ReloadPartidas();
            if (!string.IsNullOrEmpty(newId))
            {
                var nextPartida = Partidas.FirstOrDefault(p => string.Equals(p.Id, newId, StringComparison.OrdinalIgnoreCase) && p.EsPartida);
                if (nextPartida is not null) SelectPartida(nextPartida);
            }
            SaveStatusText = $"Partida '{desc}' agregada.";
            ShellNotificationService.Instance.ShowSuccess("Partida agregada", $"Se agregó '{desc}' al presupuesto.");
        }
        catch (Exception ex)
        {
            AppLog.Error("Cubicacion", "Falló agregar partida desde el panel", ex);
            WpfDialogService.Error("Agregar partida", MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
        }
    }

    /// <summary>
    /// Without a modal dialog, ' (editado)' is appended to the current description. With a dialog,
    /// blank input or text that is unchanged after trimming (compared case-sensitively) cancels
    /// before any undo point is recorded.
    /// </summary>
    public void RenameSelectedPartidaOrTitle()
    {
        if (session.IsReadOnly) return;
        var target = TargetPartidaForMenu ?? SelectedPartida;
        if (target is null) return;

        var currentDesc = target.Descripcion;
        var newDesc = currentDesc + " (editado)";
        if (ShellWindow.CanShowModalDialog)
        {
            newDesc = WpfDialogService.PromptText(target.EsPartida ? "Renombrar Partida" : "Renombrar Título / Capítulo", "Descripción:", currentDesc);
            if (string.IsNullOrWhiteSpace(newDesc) || string.Equals(newDesc.Trim(), currentDesc, StringComparison.Ordinal)) return;
        }

        undo.PushUndoPoint(session, $"Renombrar {currentDesc}");
        var itemRow = session.Itemizado.FirstOrDefault(x => string.Equals(x.Id, target.Id, StringComparison.OrdinalIgnoreCase));
        if (itemRow is not null)
        {
            // Partidas keep the trimmed text as typed, while titles are stored upper-case. The
            // list item is updated in place instead of reloading the list.
            itemRow.Descripcion = target.EsPartida ? newDesc.Trim() : newDesc.Trim().ToUpperInvariant();
            target.Descripcion = itemRow.Descripcion;
            session.MarkDirty(ProjectDirtyScope.Itemizado);
            SaveStatusText = $"Renombrado a '{itemRow.Descripcion}'.";
        }
    }

    public void DeleteSelectedPartidaOrTitle()
    {
        if (session.IsReadOnly) return;

        var target = TargetPartidaForMenu ?? SelectedPartida;
        if (target is null) return;
        var itemIndex = session.Itemizado.FindIndex(x => string.Equals(x.Id, target.Id, StringComparison.OrdinalIgnoreCase));
        if (itemIndex < 0) return;

        // Asks the presenter how many rows deleting at this index will remove. The count drives
        // the confirmation text, the undo label and the status message.
        int removalCount = itemizadoPresenter.CountAffectedRows(itemIndex);
        var itemRow = session.Itemizado[itemIndex];
        var targetDesc = !string.IsNullOrWhiteSpace(itemRow.Item)
            ? $"{itemRow.Item} — {itemRow.Descripcion}"
            : (itemRow.Descripcion ?? (itemRow.EsTitulo ? "Título" : "Partida"));

        var title = itemRow.EsTitulo ? "Eliminar título / capítulo" : "Eliminar partida";
        // When no modal dialog can be shown, the deletion goes ahead without confirmation.
        if (ShellWindow.CanShowModalDialog &&
            !WpfDialogService.Confirm(title, itemizadoPresenter.BuildDeleteConfirmationMessage(targetDesc, removalCount), isWarning: true))
            return;

        try
        {
            undo.PushUndoPoint(session, removalCount > 1 ? "Eliminar filas" : "Eliminar partida");
            itemizadoPresenter.DeleteAt(itemIndex);
            session.MarkDirty(ProjectDirtyScope.Itemizado, ProjectDirtyScope.Cubicacion);
            ReloadPartidas();
            // Marks both the itemizado and cubicación scopes dirty. With three rows removed the
            // status reads '3 filas eliminadas.'; a single row gives 'Elemento eliminado.'.
            SaveStatusText = removalCount > 1 ? $"{removalCount:N0} filas eliminadas." : "Elemento eliminado.";
        }
        catch (Exception ex)
        {
            AppLog.Error("Cubicacion", "Falló eliminar desde el panel de partidas", ex);
            WpfDialogService.Error(title, MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
        }
    }

    public void MovePartidaUp() => MovePartidaDirection(-1);
    public void MovePartidaDown() => MovePartidaDirection(1);

    /// <summary>
    /// A direction of -1 moves the entry up and +1 moves it down. Read-only sessions, a missing
    /// target or an id not found in the itemizado leave everything unchanged.
    /// </summary>
    private void MovePartidaDirection(int direction)
    {
        if (session.IsReadOnly) return;
        var target = TargetPartidaForMenu ?? SelectedPartida;
        if (target is null) return;
        var itemIndex = session.Itemizado.FindIndex(x => string.Equals(x.Id, target.Id, StringComparison.OrdinalIgnoreCase));
        if (itemIndex < 0) return;

        undo.PushUndoPoint(session, direction < 0 ? "Mover arriba" : "Mover abajo");
        var result = itemizadoPresenter.Move(itemIndex, direction);
        session.MarkDirty(ProjectDirtyScope.Itemizado);
        // The moved entry's id is read from the presenter's index before the reload. It is
        // reselected only if it is a partida; a moved title leaves whatever ReloadPartidas
        // restored.
        var nextId = result.SelectedIndex >= 0 ? session.Itemizado.ElementAtOrDefault(result.SelectedIndex)?.Id : null;
        ReloadPartidas();
        if (!string.IsNullOrEmpty(nextId))
        {
            var nextPartida = Partidas.FirstOrDefault(p => string.Equals(p.Id, nextId, StringComparison.OrdinalIgnoreCase) && p.EsPartida);
            if (nextPartida is not null) SelectPartida(nextPartida);
        }
    }

    /// <summary>
    /// Turning a partida into a title sets its quantity to 0 and upper-cases its name. Turning a
    /// title into a partida restores CantidadOriginal when it is positive, and 1 otherwise, and
    /// sets the unit to 'GL' if blank. For example, a CantidadOriginal of 0 gives quantity 1.
    /// </summary>
    public void ToggleEsTitulo()
    {
        if (session.IsReadOnly) return;
        var target = TargetPartidaForMenu ?? SelectedPartida;
        if (target is null) return;
        var itemRow = session.Itemizado.FirstOrDefault(x => string.Equals(x.Id, target.Id, StringComparison.OrdinalIgnoreCase));
        if (itemRow is null) return;

        undo.PushUndoPoint(session, itemRow.EsTitulo ? "Convertir a partida" : "Convertir a título");
        itemRow.EsTitulo = !itemRow.EsTitulo;
        if (itemRow.EsTitulo)
        {
            itemRow.Cantidad = 0m;
            itemRow.Descripcion = itemRow.Descripcion.ToUpperInvariant();
        }
        else
        {
            itemRow.Cantidad = itemRow.CantidadOriginal > 0m ? itemRow.CantidadOriginal : 1m;
            if (string.IsNullOrWhiteSpace(itemRow.Unidad)) itemRow.Unidad = "GL";
        }
        session.MarkDirty(ProjectDirtyScope.Itemizado);
        ReloadPartidas();
        ShellNotificationService.Instance.ShowSuccess("Jerarquía actualizada", itemRow.EsTitulo ? $"'{itemRow.Descripcion}' es ahora un título." : $"'{itemRow.Descripcion}' es ahora una partida.");
    }

    private void DeleteSelectedPartida()
    {
        DeleteSelectedPartidaOrTitle();
    }

    public Task SaveAsync() => persistenceService.SaveAsync();

    internal void MarkDirty() => persistenceService.MarkDirty();

    internal void MarkClean() => persistenceService.MarkClean();

    /// <summary>
    /// Raises the two summary texts that depend on the current partida's rows.
    /// </summary>
    internal void NotifyCubicacionSummaryChanged()
    {
        OnPropertyChanged(nameof(PartidaEstadoText));
        OnPropertyChanged(nameof(PartidaResumenText));
    }

    internal void NotifyIsEmptyChanged() => OnPropertyChanged(nameof(IsEmpty));

    internal IReadOnlyDictionary<string, MaterialRow>? ValidationMaterialesIndex
    {
        get => validationMaterialesIndex;
        set => validationMaterialesIndex = value;
    }

    internal void UpdatePartidaCount(PartidaListItemVm partida) => persistenceService.UpdatePartidaCount(partida);

    public void ValidateRows() => persistenceService.ValidateRows();

    internal void ValidateRow(CubicacionRowVm row) => persistenceService.ValidateRow(row);

    internal IReadOnlyDictionary<string, MaterialRow> GetValidationMaterialesIndex() => persistenceService.GetValidationMaterialesIndex();

    public void OnRowEdited(CubicacionRowVm row, ProjectFileData? preEditSnapshot = null) => persistenceService.OnRowEdited(row, preEditSnapshot);

    private void AplicarConjunto() => persistenceService.AplicarConjunto();

    private void CrearConjuntoDesdePartida() => persistenceService.CrearConjuntoDesdePartida();

    internal void SyncGridRowSelection(IEnumerable<CubicacionRowVm> selected) =>
        persistenceService.SyncGridRowSelection(selected);

    /// <summary>
    /// Both names send the row to the same row-mutation call.
    /// </summary>
    internal void EnsureRowPersisted(CubicacionRowVm row) => rowMutationService.EnsureRowInSession(row);
    internal void EnsureRowInSession(CubicacionRowVm row) => rowMutationService.EnsureRowInSession(row);
    internal void TryAutoResolveFromPriceBank(CubicacionRowVm row) => rowMutationService.TryAutoResolveFromPriceBank(row);
    internal void ApplyMaterial(MaterialRow material) => rowMutationService.ApplyMaterial(material);
    internal void AplicarMaterialCreado(string codigo) => rowMutationService.AplicarMaterialCreado(codigo);

    public event Action<CubicacionRowVm>? RequestFocusCubicacionZone;

    internal void NotifyFocusCubicacionZone(CubicacionRowVm row) => RequestFocusCubicacionZone?.Invoke(row);

    /// <summary>
    /// Copies a price bank entry into a catalog material field by field. A blank price currency
    /// becomes 'CLP', and every other value passes through unchanged.
    /// </summary>
    internal static MaterialRow FromBankEntry(PriceBankEntry entry) => new()
    {
        Codigo = entry.Codigo,
        Descripcion = entry.Descripcion,
        Unidad = entry.Unidad,
        Categoria = entry.Categoria,
        MatClp = entry.MatClp,
        MoClp = entry.MoClp,
        MoFactorBase = entry.MoFactorBase,
        MoFormulaTipo = entry.MoFormulaTipo,
        MoPorcentajeMaterial = entry.MoPorcentajeMaterial,
        MonedaPrecio = string.IsNullOrWhiteSpace(entry.MonedaPrecio) ? "CLP" : entry.MonedaPrecio,
        Proveedor = entry.Proveedor,
        Marca = entry.Marca,
        OrigenPrecio = entry.OrigenPrecio,
        FechaPrecio = entry.FechaPrecio,
    };

    internal void RefreshRowNumbers() => rowMutationService.RefreshRowNumbers();

    // ── Sector Matrix Properties (V0.15) ─────────────────────────────────

    /// <summary>
    /// true = matriz de sectores.
    /// false = detalle de costos, precios y atributos del recurso.
    /// </summary>
    public bool IsSectorMatrixMode
    {
        get => isSectorMatrixMode;
        set
        {
            if (isSectorMatrixMode == value) return;
            // The switch is refused when the open cell cannot be committed. The current mode is
            // kept and nothing is raised.
            if (!TryCommitOpenCell()) return;
            isSectorMatrixMode = value;
            // The sector window is rebuilt before the notifications, so bindings read the new
            // columns.
            RefreshSectorWindow();
            OnPropertyChanged(nameof(IsSectorMatrixMode));
            OnPropertyChanged(nameof(IsDetailMode));
            OnPropertyChanged(nameof(IsDetailHeaderVisible));
            OnPropertyChanged(nameof(CanAddExtraCasillas));
            OnPropertyChanged(nameof(SectorModeDescription));
        }
    }

    public bool IsDetailMode => !isSectorMatrixMode;

    /// <summary>
    /// Needs both detail mode and a selected partida, so the mode setter and the SelectedPartida
    /// setter both raise it.
    /// </summary>
    public bool IsDetailHeaderVisible => IsDetailMode && HasPartida;

    private bool isZonaLibreMode;

    /// <summary>
    /// The setter goes through SetCubicacionMode, so property changes and command calls share the
    /// same commit guard, saved preference and notifications.
    /// </summary>
    public bool IsZonaLibreMode
    {
        get => isZonaLibreMode;
        set
        {
            if (isZonaLibreMode == value) return;
            SetCubicacionMode(value);
        }
    }

    public bool IsPorZonasMode => !isZonaLibreMode;

    /// <summary>
    /// Extra casillas can be added only in the sector matrix while in free-zone mode.
    /// </summary>
    public bool CanAddExtraCasillas => isSectorMatrixMode && isZonaLibreMode;

    public string SectorModeDescription => isSectorMatrixMode
        ? (!isZonaLibreMode
            ? "400 casillas de pisos y sectores · Desplácese con flechas o scroll horizontal"
            : "Modo Zona Libre · Ingrese cantidades directamente sin desglose de pisos ni sectores")
        : "Costos, precios y atributos del recurso";

    public ICommand ShowSectorMatrixCommand { get; private set; } = null!;
    public ICommand ShowResourceDetailCommand { get; private set; } = null!;
    public ICommand SetZonaLibreModeCommand { get; private set; } = null!;
    public ICommand SetPorZonasModeCommand { get; private set; } = null!;
    public ICommand ManageZonasCommand { get; private set; } = null!;
    public ICommand CloseZonasDrawerCommand { get; private set; } = null!;
    public ICommand SaveZonasDrawerCommand { get; private set; } = null!;
    public ICommand ManageTipologiasCommand { get; private set; } = null!;
    public ICommand OpenHojaCubicacionCommand { get; private set; } = null!;

    private void InitializeSectorMatrix()
    {
        ShowSectorMatrixCommand = new RelayCommand(() => IsSectorMatrixMode = true);
        ShowResourceDetailCommand = new RelayCommand(() => IsSectorMatrixMode = false);
        SetZonaLibreModeCommand = new RelayCommand(() => SetCubicacionMode(true));
        SetPorZonasModeCommand = new RelayCommand(() => SetCubicacionMode(false));
        ManageZonasCommand = new RelayCommand(() => sectorService.ManageZonas(), () => !session.IsReadOnly);
        CloseZonasDrawerCommand = new RelayCommand(() => sectorService.CloseZonasDrawer());
        SaveZonasDrawerCommand = new RelayCommand(() => sectorService.SaveZonasDrawer(), () => !session.IsReadOnly);
        ManageTipologiasCommand = new RelayCommand(() => sectorService.ManageTipologias(), () => !session.IsReadOnly);
        OpenHojaCubicacionCommand = new RelayCommand(() => sectorService.OpenHojaCubicacion());
        // A null store, a missing preference, or any value other than 'Zonas' (ignoring case)
        // counts as no preference for zones.
        var userMode = preferencesStore?.Load()?.DefaultCubicacionMode;
        bool preferZonasByUser = string.Equals(userMode, "Zonas", StringComparison.OrdinalIgnoreCase);
        // Any active zone in the project forces zones mode. A saved preference of 'Libre' still
        // opens in zones mode when the project has an active zone.
        bool projectHasActiveZonas = session.ZonasProyecto?.Any(z => z?.Activa == true) == true;
        // Arranca por zonas si el usuario lo prefiere o el proyecto ya tiene zonas activas;
        // en otro caso, en zona libre.
        isZonaLibreMode = !(preferZonasByUser || projectHasActiveZonas);
        // Fields are set directly without notifications because this runs during construction.
        isSectorMatrixMode = true;
        RefreshSectorWindow();
    }

    /// <summary>
    /// Uses the same commit guard as the matrix switch. The choice is saved as the user's default,
    /// 'Libre' or 'Zonas', which are the values InitializeSectorMatrix reads back. Any exception
    /// from loading or saving preferences is swallowed, so the mode change still completes and
    /// notifies.
    /// </summary>
    private void SetCubicacionMode(bool libre)
    {
        if (isZonaLibreMode == libre) return;
        if (!TryCommitOpenCell()) return;
        isZonaLibreMode = libre;
        try
        {
            var prefs = preferencesStore?.Load();
            if (prefs is not null)
            {
                prefs.DefaultCubicacionMode = libre ? "Libre" : "Zonas";
                preferencesStore?.Save(prefs);
            }
        }
        catch { }
        RefreshSectorWindow();
        OnPropertyChanged(nameof(IsZonaLibreMode));
        OnPropertyChanged(nameof(IsPorZonasMode));
        OnPropertyChanged(nameof(CanAddExtraCasillas));
        OnPropertyChanged(nameof(SectorModeDescription));
    }

    public void PickSectorValueFromHojaCubicacion(CubicacionRowVm row, int absoluteOffset)
        => sectorService.PickSectorValueFromHojaCubicacion(row, absoluteOffset);

    public void PickQuantityFromHojaCubicacion(CubicacionRowVm row)
        => sectorService.PickQuantityFromHojaCubicacion(row);

    internal void InitializeSectorRow(CubicacionRowVm row) => sectorService.InitializeSectorRow(row);

    internal void RepairSlaveZones() => sectorService.RepairSlaveZones();

    /// <summary>
    /// Rows get a callback rather than a fixed value of CanEdit, so each row sees the current
    /// read-only and excluded state whenever it asks.
    /// </summary>
    internal CubicacionRowVm CreateRowVm(CubicacionRow row, bool isSessionBacked = true)
        => new(row, isSessionBacked, () => CanEdit);

    internal void RefreshSectorWindow() => sectorService.RefreshSectorWindow();

    internal void NotifyVisibleSectorHeadersChanged() => OnPropertyChanged(nameof(VisibleSectorHeaders));

    public void SetSectorExpressionDirect(CubicacionRowVm row, int offset, string expression)
        => sectorService.SetSectorExpressionDirect(row, offset, expression);

    public void ApplyBatchSectorExpressions(CubicacionRowVm row, HashSet<int> slots)
        => sectorService.ApplyBatchSectorExpressions(row, slots);

    public void SetSessionChangeActive(bool active) => sessionCoordinator.SetSessionChangeActive(active);

    public bool HasPendingSessionChanges => sessionCoordinator.HasPendingSessionChanges;

    /// <summary>
    /// The timer may never have been created. When it exists, it is stopped and its handler
    /// detached before the session coordinator and the totals calculator are disposed.
    /// </summary>
    public void Dispose()
    {
        if (partidaFilterDebounceTimer is not null)
        {
            partidaFilterDebounceTimer.Stop();
            partidaFilterDebounceTimer.Tick -= OnPartidaFilterDebounceTick;
        }

        sessionCoordinator.Dispose();
        totalsCalculator.Dispose();
    }

    internal bool HasPendingUndoForEdit { get => hasPendingUndoForEdit; set => hasPendingUndoForEdit = value; }

    internal int SuppressSessionReloadCount => suppressSessionReload;

    internal void NotifyIsReadOnlyChanged() => OnPropertyChanged(nameof(IsReadOnly));

    // ── Keyboard shortcut commands ─────────────────────────────────────────────

    private CubicacionShortcutActionCoordinator shortcutActionCoordinator = null!;

    /// <summary>Abre el Catálogo de precios filtrado por el código del recurso seleccionado.</summary>
    public ICommand OpenPrecioListaCommand => shortcutActionCoordinator.OpenPrecioListaCommand;

    /// <summary>Salta a Mediciones (Toma en terreno) con la partida activa.</summary>
    public ICommand OpenScTomarCommand => shortcutActionCoordinator.OpenScTomarCommand;

    /// <summary>Salta a la sección Itemizado con la partida activa.</summary>
    public ICommand OpenItemizadoCommand => shortcutActionCoordinator.OpenItemizadoCommand;

    /// <summary>Abre el salto rápido dentro de la partida.</summary>
    public ICommand OpenQuickJumpCommand => shortcutActionCoordinator.OpenQuickJumpCommand;

    /// <summary>Abre el panel de reemplazo masivo.</summary>
    public ICommand OpenBatchReplaceCommand => shortcutActionCoordinator.OpenBatchReplaceCommand;

    /// <summary>Abre el panel de reemplazo masivo por familia.</summary>
    public ICommand OpenFamilyBatchReplaceCommand => shortcutActionCoordinator.OpenFamilyBatchReplaceCommand;

    /// <summary>Autocompleta Unidad + CANTIDAD FÓRMULA en la fila actual.</summary>
    public ICommand AutocompletarUnidadYCantidadCommand => shortcutActionCoordinator.AutocompletarUnidadYCantidadCommand;

    /// <summary>Autocompleta Unidad + CANTIDAD FÓRMULA en todos los recursos de la partida activa.</summary>
    public ICommand AutocompletarUnidadYCantidadTodasCommand => shortcutActionCoordinator.AutocompletarUnidadYCantidadTodasCommand;

    /// <summary>Copia la cantidad final del recurso hacia la cantidad de la partida.</summary>
    public ICommand AplicarCantidadALaPartidaCommand => shortcutActionCoordinator.AplicarCantidadALaPartidaCommand;

    /// <summary>
    /// Builds the coordinator behind every shortcut command, the fill and repeat callbacks, and the
    /// RequestFocusMotivoNoCubicar event. All of those members forward to it and only work after
    /// this has run in the constructor.
    /// </summary>
    private void InitializeShortcutCommands()
    {
        shortcutActionCoordinator = new CubicacionShortcutActionCoordinator(this, session, priceBankStore, rowMutationService,
            loadingService, cubicacionPresenter, itemizadoPresenter, undo);
    }

    /// <summary>Ejecuta la acción de atajo indicada por id. Devuelve false si la acción no
    /// aplica en el contexto actual.</summary>
    internal bool TryExecuteShortcut(string actionId) => shortcutActionCoordinator.TryExecuteShortcut(actionId);

    // ── Relleno hacia abajo ──

    /// <summary>Callback al View para el relleno de sectores hacia abajo.</summary>
    public Action? RequestFillDown
    {
        get => shortcutActionCoordinator.RequestFillDown;
        set => shortcutActionCoordinator.RequestFillDown = value;
    }

    /// <summary>Callback al View para el relleno hacia la derecha.</summary>
    public Action? RequestFillRight
    {
        get => shortcutActionCoordinator.RequestFillRight;
        set => shortcutActionCoordinator.RequestFillRight = value;
    }

    /// <summary>Callback al View para repetir una medición en la casilla siguiente.</summary>
    public Action? RequestRepeatMeasurement
    {
        get => shortcutActionCoordinator.RequestRepeatMeasurement;
        set => shortcutActionCoordinator.RequestRepeatMeasurement = value;
    }

    /// <summary>Pide al panel "partida no se cubica" abrirse y enfocar el motivo.</summary>
    public event Action? RequestFocusMotivoNoCubicar
    {
        // Handlers are stored on the shortcut coordinator. Adding or removing a handler here
        // changes that coordinator's invocation list directly.
        add => shortcutActionCoordinator.RequestFocusMotivoNoCubicar += value;
        remove => shortcutActionCoordinator.RequestFocusMotivoNoCubicar -= value;
    }
    // ── Partida navigation / Quick jump ────────────────────────────────────────

    internal void NavigatePartidaRelative(int delta) => shortcutActionCoordinator.NavigatePartidaRelative(delta);

    public void OpenQuickJumpPartida() => shortcutActionCoordinator.OpenQuickJumpPartida();

    // ── Callbacks de Ejecución ────────────────────────────────────────────────

    public void ExecuteFillDownSector(CubicacionRowVm sourceRow, IReadOnlyList<CubicacionRowVm> targetRows, int sectorSlot)
        => shortcutActionCoordinator.ExecuteFillDownSector(sourceRow, targetRows, sectorSlot);

    public void ExecuteFillDownCantidad(CubicacionRowVm sourceRow, IReadOnlyList<CubicacionRowVm> targetRows)
        => shortcutActionCoordinator.ExecuteFillDownCantidad(sourceRow, targetRows);

    public void ExecuteFillRight(CubicacionRowVm row, int sourceSlot, IReadOnlyList<int> targetSlots)
        => shortcutActionCoordinator.ExecuteFillRight(row, sourceSlot, targetSlots);

    public void ExecuteRepeatMeasurement(CubicacionRowVm row, int targetSlot, string expression)
        => shortcutActionCoordinator.ExecuteRepeatMeasurement(row, targetSlot, expression);

    // ── Autocompletar unidad y cantidad ─────────────────────────────

    public void AutocompletarUnidadYCantidadActual()
        => shortcutActionCoordinator.AutocompletarUnidadYCantidadActual();

    public void AutocompletarUnidadYCantidadTodas()
        => shortcutActionCoordinator.AutocompletarUnidadYCantidadTodas();

    // ── Totals ─────────────────────────────────────────────────

    public void ScheduleRefreshTotals() => totalsCalculator.ScheduleRefresh();

    /// <summary>
    /// Computes the totals at once and applies them, unlike ScheduleRefreshTotals, which leaves the
    /// timing to the calculator.
    /// </summary>
    public void RefreshTotals() => ApplyTotals(totalsCalculator.Calculate());

    internal void NotifyCubicacionSummaryChangedInternal() => NotifyCubicacionSummaryChanged();

    /// <summary>
    /// Each setter raises its own notification only on a change. The UF figures are derived, so
    /// they are raised together afterwards.
    /// </summary>
    internal void ApplyTotals(CubicacionPartidaTotals totals)
    {
        TotalMateriales = totals.Materiales;
        TotalManoObra = totals.ManoObra;
        TotalCostoDirecto = totals.CostoDirecto;
        PrecioUnitario = totals.PrecioUnitario;
        TotalPartida = totals.TotalPartida;
        PrecioVentaUnitario = totals.PrecioVentaUnitario;
        TotalVentaPartida = totals.TotalVenta;
        NotifyTotalsUfChanged();
    }

    // ── Nested types ───────────────────────────────────────────────────────

    private sealed class RelayDisposable : IDisposable
    {
        /// <summary>
        /// Runs its action on each Dispose call with no guard against repeats. The suppression
        /// scope relies on Math.Max to keep its counter at zero.
        /// </summary>
        private Action onDispose;
        public RelayDisposable(Action onDispose) => this.onDispose = onDispose;

        public void Dispose() => onDispose();
    }
}
