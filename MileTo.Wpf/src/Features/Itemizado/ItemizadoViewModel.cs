/*
 * Drives a WPF grid page over the session's budget rows. It mirrors session.Itemizado into row
 * view models, filters them through one collection view, and recomputes the summary texts, filter
 * counts, totals and KPI snapshot after each change. Adds, moves, duplicates, deletions, pastes,
 * imports, templates and cell edits push an undo point and change the session. They then call
 * RefreshAfterStructureChange or RefreshPresentation, which resync the rows, rebuild the page
 * state through the workspace service and restore a pending selection. allRows, Rows and rowsById
 * hold the same objects and must be changed together. Session events are moved onto the UI thread
 * before any of this runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using MileTo.Wpf.Features.Apu;
using MileTo.Wpf.Features.Dashboard;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Navigation;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.Itemizado
{
    /// <summary>
    /// Overrides OnSessionChanged and DisposeCore from SessionAwareViewModelBase, and meets
    /// IRefreshablePage through Refresh, which repeats the constructor's load sequence.
    /// </summary>
    public sealed class ItemizadoViewModel : SessionAwareViewModelBase, IRefreshablePage
    {
        private readonly IShellNavigationHost shell;
        private readonly BudgetProjectSession session;
        private readonly IProjectWorkspaceService projectWorkspace;
        private readonly ProjectAuditRecorder audit;
        private readonly WpfUndoService undo;
        private readonly ItemizadoPresenter presenter;
        private readonly IItemizadoWorkspaceService workspace;
        private readonly ItemizadoImportCoordinator importCoordinator;
        private readonly ItemizadoClipboardPasteCoordinator pasteCoordinator;
        private readonly ItemizadoDeletionCoordinator deletionCoordinator;
        private readonly ItemizadoBreadcrumbCoordinator breadcrumbCoordinator;
        /// <summary>
        /// Default collection view over Rows, with FilterRow as its Filter. The grid therefore
        /// shows the rows of Rows that pass FilterRow. Any change to the filter mode, the search
        /// text or chapter collapse needs SafeRefreshView before the view evaluates the filter
        /// again.
        /// </summary>
        private System.ComponentModel.ICollectionView rowsView;
        private ItemizadoRowVm? selectedRow;
        private ItemizadoFilterMode filterMode = ItemizadoFilterMode.Todos;
        /// <summary>
        /// Restarted on every SearchText change. The tick copies searchText into
        /// debouncedSearchText only after 200 ms with no further change, so typing "abc" quickly
        /// filters once rather than three times.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? searchDebounceTimer;
        /// <summary>
        /// Every row view model in session order, including rows the view hides through the filter
        /// or a collapsed chapter. Rows holds the same instances in the same order, and rowsById
        /// indexes them, so an add or remove must touch all three.
        /// </summary>
        private readonly List<ItemizadoRowVm> allRows = new();
        /// <summary>
        /// Case-insensitive, so ids that differ only in letter case resolve to the same row view
        /// model here, in SyncRowModels and in ApplyPresentation.
        /// </summary>
        private readonly Dictionary<string, ItemizadoRowVm> rowsById = new(StringComparer.OrdinalIgnoreCase);
        private string searchText = "";
        /// <summary>
        /// The search text that filtering, highlighting, counts, totals and anchored paste actually
        /// use. It trails searchText by the debounce interval, except in ClearSearch, which resets
        /// both at once.
        /// </summary>
        private string debouncedSearchText = "";
        /// <summary>
        /// Starts true and stays true until Reload finds an open project. While it is true, most
        /// command guards fail and RefreshAfterStructureChange and RefreshPresentation return at
        /// once.
        /// </summary>
        private bool showEmptyState = true;
        private bool showEmptyItemizado;
        private bool hasNoFilterResults;
        private bool isLoading;
        private string headerSubtitle = "";
        private string saveStateLabel = "";
        private string statusMessage = "";
        private string summaryPartidas = "0";
        private string summaryCompletas = "0";
        private string summaryIncompletas = "0";
        private string summaryCapitulos = "0";
        private string summarySinPrecio = "0";
        private string summaryStripText = "";
        private string filteredCountLabel = "";
        /// <summary>
        /// TotalUf of each non-title row from the last presentation built with costs.
        /// RefreshPresentation passes it to BuildPageState as cachedTotalsByItem when it runs
        /// without costs.
        /// </summary>
        private readonly Dictionary<string, decimal> costTotalsByItem = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Confirmation hook handed to the import and paste flows. By default it opens a dialog
        /// with No preselected. A caller can replace it to change how those flows ask before
        /// replacing rows.
        /// </summary>
        public Func<string, string, bool>? ConfirmReplace { get; set; } = (title, msg) => WpfDialogService.Confirm(title, msg, defaultNo: true);

        /// <summary>
        /// Raised with the id of the created row after AddPartida or AddTitle succeeds, and only
        /// when that id is non-empty.
        /// </summary>
        public event Action<string>? RowAdded;
        /// <summary>
        /// Row view models whose PropertyChanged, BeforeFieldChanging and FieldCommitted events
        /// this instance has subscribed to. It keeps WireRowVm from subscribing twice and lets
        /// DisposeCore and SyncRowModels unsubscribe exactly the wired rows.
        /// </summary>
        private readonly HashSet<ItemizadoRowVm> wiredRows = new();
        /// <summary>
        /// Computed from empty row lists so that the bound totals texts have a value before the
        /// first UpdateTotals call replaces the snapshot.
        /// </summary>
        private ItemizadoTotalsSnapshot totalsSnapshot = ItemizadoTotalsCoordinator.Calculate(
            Array.Empty<ItemizadoRowVm>(),
            Array.Empty<ItemizadoRowVm>(),
            new decimal(38500), false, "");
        private ItemizadoHeroKpiSnapshot heroKpiSnapshot = ItemizadoHeroKpiCoordinator.Empty;
        private bool isHeroKpiBarExpanded = true;
        /// <summary>
        /// The summary from the last ApplyPresentation. UpdateTotals feeds it to the KPI
        /// computation, which also runs on filter and search changes that do not rebuild the
        /// presentation.
        /// </summary>
        private ItemizadoSummaryMetrics lastSummary = new(0, 0, 0, 0, 0, 0m, 0m);
        public ObservableCollection<ItemizadoRowVm> Rows { get; } = new();

        /// <summary>
        /// Selects the Venta or the CostoDirecto perspective each time the page state is built.
        /// Toggling it rebuilds the presentation with costs.
        /// </summary>
        private bool isViewVenta = true;
        /// <summary>
        /// The setter always stores this trimmed and upper-cased, so the IsCurrency* getters can
        /// compare it exactly against "UF", "CLP", "USD" and "EUR".
        /// </summary>
        private string selectedDeliveryCurrency = "UF";

        /// <summary>
        /// Builds the instance from the services exposed by the app host and delegates all setup to
        /// the main constructor.
        /// </summary>
        public ItemizadoViewModel(IShellNavigationHost shell, WpfAppHost host)
            : this(shell, host.Session, host.ProjectWorkspace, host.Audit, host.UndoService, host.Itemizado, host.ItemizadoWorkspace)
        {
        }

        /// <summary>
        /// The ActivatorUtilitiesConstructor attribute makes this the constructor that
        /// ActivatorUtilities uses when it creates the view model through dependency injection.
        /// </summary>
        [Microsoft.Extensions.DependencyInjection.ActivatorUtilitiesConstructor]
        public ItemizadoViewModel(IShellNavigationHost shell, BudgetProjectSession session, IProjectWorkspaceService projectWorkspace,
            ProjectAuditRecorder audit, WpfUndoService undo, ItemizadoPresenter presenter, IItemizadoWorkspaceService workspace)
            : base(session)
        {
            this.shell = shell;
            this.session = session;
            this.projectWorkspace = projectWorkspace;
            this.audit = audit;
            this.undo = undo;
            this.presenter = presenter;
            this.workspace = workspace;
            // The coordinators all work on the same presenter, and the paste coordinator reuses
            // the import coordinator, so imports and pastes go through one import path.
            importCoordinator = new ItemizadoImportCoordinator(presenter);
            pasteCoordinator = new ItemizadoClipboardPasteCoordinator(session, undo, presenter, importCoordinator);
            // Clicking a breadcrumb node selects that row. EnsureSelectionVisible then clears the
            // selection again if the current filter or a collapsed chapter hides it.
            breadcrumbCoordinator = new ItemizadoBreadcrumbCoordinator(row =>
            {
                SelectedRow = row;
                EnsureSelectionVisible();
            });
            // The callbacks send deletions back through RefreshAfterStructureChange, set the row
            // RestoreSelection will pick, report status text, and let the coordinator check rows
            // against the same filter the grid uses.
            deletionCoordinator = new ItemizadoDeletionCoordinator(
                session,
                undo,
                presenter,
                workspace,
                RefreshAfterStructureChange,
                id => pendingSelectionId = id,
                msg => StatusMessage = msg,
                PassesCurrentFilter);
            // This must exist before Reload runs at the end of the constructor, because
            // SafeRefreshView, UpdateTotals and the filter predicate all read it.
            rowsView = CollectionViewSource.GetDefaultView(Rows);
            rowsView.Filter = FilterRow;

            searchDebounceTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            // Subscribed once here; DisposeCore stops the timer.
            searchDebounceTimer.Tick += OnSearchDebounceTick;

            // The editing commands share one guard: a project is open and the session is not
            // read-only. Their CanExecute is queried again only when RaiseCommandStates runs,
            // which happens on selection changes, on changes to either empty flag, on access-scope
            // session events and after structure changes.
            ImportExcelCommand = new RelayCommand(() => ImportExcelAsync(), () => !ShowEmptyState && !session.IsReadOnly);
            PasteExcelCommand = new RelayCommand(() => PasteFromClipboardAsync(), () => !ShowEmptyState && !session.IsReadOnly);
            AddPartidaCommand = new RelayCommand(AddPartida, () => !ShowEmptyState && !session.IsReadOnly);
            AddTitleCommand = new RelayCommand(AddTitle, () => !ShowEmptyState && !session.IsReadOnly);
            CubicarCommand = new RelayCommand(() => CubicarSelectedAsync(), CanCubicar);
            // HasSelection requires the selected row to pass the current filter. A selection
            // hidden by the filter or by a collapsed chapter therefore disables moving and
            // deleting.
            MoveUpCommand = new RelayCommand(MoveUp, () => HasSelection && !session.IsReadOnly);
            MoveDownCommand = new RelayCommand(MoveDown, () => HasSelection && !session.IsReadOnly);
            DuplicateCommand = new RelayCommand(DuplicateSelected, CanDuplicate);
            DeleteCommand = new RelayCommand(DeleteSelected, () => HasSelection && !session.IsReadOnly);
            // Also disabled when the project is open but has no rows, so there is nothing to
            // clear.
            ClearAllCommand = new RelayCommand(ClearAll, () => !ShowEmptyState && !ShowEmptyItemizado && !session.IsReadOnly);
            OpenProjectCommand = new RelayCommand(() => shell.OpenProjectAsync());
            SetFilterCommand = new RelayCommand<ItemizadoFilterMode>(mode => FilterMode = mode);
            FilterIncompletosCommand = new RelayCommand(() => FilterMode = ItemizadoFilterMode.Incompletos); // legacy Pendientes
            FilterTodosCommand = new RelayCommand(() => FilterMode = ItemizadoFilterMode.Todos);
            ClearSearchCommand = new RelayCommand(ClearSearch, () => IsSearchActive);
            ExportPdfCommand = new RelayCommand(ExportPdf, () => !ShowEmptyState);
            // Not available for title rows, because the commercial rule belongs to a partida.
            ConfigureCommercialModelCommand = new RelayCommand(ConfigureCommercialModel, () => HasSelection && !session.IsReadOnly && SelectedRow?.EsTitulo != true);
            LoadStandardTemplateCommand = new RelayCommand<string?>(LoadStandardTemplate, _ => !ShowEmptyState && !session.IsReadOnly);
            ToggleChapterCollapseCommand = new RelayCommand<ItemizadoRowVm?>(ToggleChapterCollapse);
            CollapseAllChaptersCommand = new RelayCommand(CollapseAllChapters, () => !ShowEmptyState && !ShowEmptyItemizado);
            ExpandAllChaptersCommand = new RelayCommand(ExpandAllChapters, () => !ShowEmptyState && !ShowEmptyItemizado);
            ToggleHeroKpiBarCommand = new RelayCommand(() => IsHeroKpiBarExpanded = !IsHeroKpiBarExpanded);
            // Acts on the row passed from the grid, or on the selection when none is passed. A
            // title row opens only if the presenter reports it promoted that title to a partida.
            // IsTitleRow is then read again from the model so the grid reflects the promotion
            // before the app navigates with the row's id, item and description.
            OpenApuCommand = new RelayCommand<ItemizadoRowVm?>(row =>
            {
                ItemizadoRowVm? target = row ?? SelectedRow;
                if (target is null || (target.EsTitulo && !presenter.TryPromoteLeafTitleToPartida(target.Model)))
                {
                    return;
                }

                target.IsTitleRow = target.Model.EsTitulo;
                shell.RequestNavigate(
                    ShellRoute.Apu,
                    new Features.Apu.ApuNavContext(target.Id, target.Item, target.Descripcion));
            });
            // A title with child partidas is skipped. Otherwise the row becomes the selection
            // first, because CubicarSelectedAsync works from SelectedRow.
            CubicarRowCommand = new RelayCommand<ItemizadoRowVm?>(row =>
            {
                ItemizadoRowVm? target = row ?? SelectedRow;
                if (target is null || (target.EsTitulo && presenter.HasChildPartidas(target.Id)))
                {
                    return;
                }

                SelectedRow = target;
                CubicarSelectedAsync();
            });

            // After a save, the next cell edit should push its own undo point, so the flag is
            // cleared. RunOnUiThread lets the Saved event be raised from any thread.
            sessionSavedHandler = (_, _) => RunOnUiThread(() =>
            {
                hasPendingUndoForEdit = false;
                UpdateSaveState();
            });
            session.Saved += sessionSavedHandler;

            // The order matters. The currency is synced first so that Reload builds the currency
            // context from the project's currency. The pending shell action runs last, once the
            // rows exist.
            SyncCurrencyFromProject();
            Reload(syncOnly: false);
            ProcessPendingShellAction();
        }

        /// <summary>
        /// The FilterPresentation of every row, passed whole to ShouldDisplayInGrid for each row
        /// tested. It is built lazily and dropped whenever the rows or their presentations change,
        /// so filtering n rows builds the list once instead of n times.
        /// </summary>
        private System.Collections.Generic.List<ItemizadoRowPresentation>? filterPresentationCache;
        /// <summary>
        /// Id that the next RestoreSelection selects. It takes precedence over
        /// session.PendingItemizadoSelectionId, and both are cleared once applied.
        /// </summary>
        private string? pendingSelectionId;
        /// <summary>
        /// Set when OnCellEdited pushes an undo point for an edit that came without a pre-edit
        /// snapshot. Later edits of that kind skip pushing until a save, a Reload, a snapshot edit
        /// or a row-level undo push clears the flag. A run of such edits therefore becomes one undo
        /// step.
        /// </summary>
        private bool hasPendingUndoForEdit;
        private EventHandler<ProjectSessionChangedEventArgs>? sessionSavedHandler;
        private int totalPartidasCount;
        private int listasPartidasCount;
        private int pendientesPartidasCount;
        private double completedPct;
        /// <summary>
        /// Ensures at most one dispatcher retry of the view refresh is queued at a time.
        /// refreshRetryCount counts consecutive failures and is reset by a successful refresh or
        /// when the retries give up.
        /// </summary>
        private bool refreshRetryScheduled;
        private int refreshRetryCount;
        private const int MaxRefreshRetries = 25;

        /// <summary>
        /// Unsubscribes from the session, stops the debounce timer and unwires every row. The row
        /// set is copied first because UnwireRowVm removes entries from wiredRows while the loop
        /// runs.
        /// </summary>
        protected override void DisposeCore()
        {
            if (sessionSavedHandler != null)
            {
                session.Saved -= sessionSavedHandler;
            }

            searchDebounceTimer?.Stop();

            foreach (ItemizadoRowVm vm in wiredRows.ToList())
            {
                UnwireRowVm(vm);
            }
        }

        /// <summary>
        /// Runs the action inline when there is no application dispatcher or when the caller is
        /// already on its thread. Otherwise it queues the action with InvokeAsync and does not
        /// wait, so the caller carries on before the action runs.
        /// </summary>
        private static void RunOnUiThread(Action action)
        {
            System.Windows.Threading.Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                action();
                return;
            }

            _ = dispatcher.InvokeAsync(action);
        }

        public string FilteredCountLabel
        {
            get => filteredCountLabel;
            private set => SetProperty(ref filteredCountLabel, value);
        }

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

        // Pill button labels with live counts; refreshed in UpdateFilterCounts.
        public string TotalFilterLabel => $"Todas ({totalPartidasCount})";
        public string ListasFilterLabel => $"✓ Listas ({listasPartidasCount})";
        public string PendientesFilterLabel => $"⚠️ Pendientes ({pendientesPartidasCount})";

        public string CubicarButtonLabel => "Cubicar partida";
        /// <summary>
        /// The filtered view that the grid binds to, as opposed to Rows, which always holds every
        /// row.
        /// </summary>
        public ICollectionView FilteredRows => rowsView ?? CollectionViewSource.GetDefaultView(Rows);
        public ItemizadoBreadcrumbCoordinator Breadcrumb => breadcrumbCoordinator;

        public bool HasBreadcrumb => breadcrumbCoordinator.HasNodes;
        public bool IsSearchActive => !string.IsNullOrWhiteSpace(searchText);

        /// <summary>
        /// Only a real change rebuilds the breadcrumb and requeries the commands, since
        /// HasSelection and the other guards depend on the selection.
        /// </summary>
        public ItemizadoRowVm? SelectedRow
        {
            get => selectedRow;
            set
            {
                if (!SetProperty(ref selectedRow, value))
                {
                    return;
                }

                breadcrumbCoordinator.UpdateBreadcrumb(selectedRow, rowsById, allRows);
                OnPropertyChanged(nameof(HasBreadcrumb));
                RaiseCommandStates();
            }
        }

        /// <summary>
        /// A change notifies every IsFilter* property so that each toggle bound to a mode updates.
        /// The view is refreshed before the selection check and the counts, because
        /// UpdateFilterCounts ends in UpdateTotals, which reads the refreshed view.
        /// </summary>
        public ItemizadoFilterMode FilterMode
        {
            get => filterMode;
            set
            {
                if (!SetProperty(ref filterMode, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(IsFilterTodos));
                OnPropertyChanged(nameof(IsFilterIncompletos));
                OnPropertyChanged(nameof(IsFilterCompletos));
                OnPropertyChanged(nameof(IsFilterSinCubicar));
                OnPropertyChanged(nameof(IsFilterSinPrecio));
                OnPropertyChanged(nameof(IsFilterListas));
                OnPropertyChanged(nameof(IsFilterPendientes));
                SafeRefreshView();
                EnsureSelectionVisible();
                UpdateFilterCounts();
                OnPropertyChanged(nameof(CubicarButtonLabel));
            }
        }

        /// <summary>
        /// Assigning false does nothing. When a toggle is switched off, the mode is left to
        /// whichever toggle is switched on.
        /// </summary>
        public bool IsFilterTodos
        {
            get => FilterMode == ItemizadoFilterMode.Todos;
            set
            {
                if (value)
                {
                    FilterMode = ItemizadoFilterMode.Todos;
                }
            }
        }

        public bool IsFilterIncompletos
        {
            get => FilterMode == ItemizadoFilterMode.Incompletos;
            set
            {
                if (value)
                {
                    FilterMode = ItemizadoFilterMode.Incompletos;
                }
            }
        }

        public bool IsFilterCompletos
        {
            get => FilterMode == ItemizadoFilterMode.Completos;
            set
            {
                if (value)
                {
                    FilterMode = ItemizadoFilterMode.Completos;
                }
            }
        }

        public bool IsFilterSinCubicar => FilterMode == ItemizadoFilterMode.SinCubicar;

        public bool IsFilterSinPrecio => FilterMode == ItemizadoFilterMode.SinPrecio;

        /// <summary>
        /// Aliases of the Completos and Incompletos toggles. FilterMode raises change notifications
        /// for these names as well, so bindings to either name stay current.
        /// </summary>
        public bool IsFilterListas
        {
            get => IsFilterCompletos;
            set => IsFilterCompletos = value;
        }

        public bool IsFilterPendientes
        {
            get => IsFilterIncompletos;
            set => IsFilterIncompletos = value;
        }

        /// <summary>
        /// Setting the text does not filter yet. Stop followed by Start restarts the 200 ms
        /// interval, so filtering happens 200 ms after the last change.
        /// </summary>
        public string SearchText
        {
            get => searchText;
            set
            {
                if (!SetProperty(ref searchText, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(IsSearchActive));
                searchDebounceTimer?.Stop();
                searchDebounceTimer?.Start();
            }
        }

        public bool IsReadOnly => session.IsReadOnly;

        /// <summary>
        /// The command guards depend on this flag, so a change requeries them.
        /// </summary>
        public bool ShowEmptyState
        {
            get => showEmptyState;
            private set
            {
                if (SetProperty(ref showEmptyState, value))
                {
                    RaiseCommandStates();
                }
            }
        }

        /// <summary>
        /// True when a project is open but has no rows. UpdateFilterCounts reads it, so it must be
        /// set before the counts are computed.
        /// </summary>
        public bool ShowEmptyItemizado
        {
            get => showEmptyItemizado;
            private set
            {
                if (SetProperty(ref showEmptyItemizado, value))
                {
                    RaiseCommandStates();
                }
            }
        }

        public bool HasNoFilterResults
        {
            get => hasNoFilterResults;
            private set => SetProperty(ref hasNoFilterResults, value);
        }

        public bool IsLoading
        {
            get => isLoading;
            private set => SetProperty(ref isLoading, value);
        }

        public string HeaderSubtitle
        {
            get => headerSubtitle;
            private set => SetProperty(ref headerSubtitle, value);
        }

        public string SaveStateLabel
        {
            get => saveStateLabel;
            private set => SetProperty(ref saveStateLabel, value);
        }

        public string StatusMessage
        {
            get => statusMessage;
            private set
            {
                if (SetProperty(ref statusMessage, value))
                {
                    OnPropertyChanged(nameof(HasStatusMessage));
                }
            }
        }

        public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

        public string SummaryPartidas
        {
            get => summaryPartidas;
            private set => SetProperty(ref summaryPartidas, value);
        }

        public string SummaryCompletas
        {
            get => summaryCompletas;
            private set => SetProperty(ref summaryCompletas, value);
        }

        public string SummaryIncompletas
        {
            get => summaryIncompletas;
            private set => SetProperty(ref summaryIncompletas, value);
        }

        public string SummaryCapitulos
        {
            get => summaryCapitulos;
            private set => SetProperty(ref summaryCapitulos, value);
        }

        public string SummarySinPrecio
        {
            get => summarySinPrecio;
            private set => SetProperty(ref summarySinPrecio, value);
        }

        public string SummaryStripText
        {
            get => summaryStripText;
            private set => SetProperty(ref summaryStripText, value);
        }

        public string TotalPresupuestoUfText => totalsSnapshot.TotalBudgetUfText;
        public string TotalPresupuestoClpText => totalsSnapshot.TotalBudgetClpText;
        public string FooterPartidasText => totalsSnapshot.FooterPartidasText;
        public string FooterTotalUfText => totalsSnapshot.FooterTotalUfText;

        /// <summary>
        /// Wrapped in parentheses only when the snapshot text is non-blank. For example, "1.000"
        /// becomes "(1.000)", and a blank text stays empty.
        /// </summary>
        public string FooterTotalClpText => !string.IsNullOrWhiteSpace(totalsSnapshot.FooterTotalClpText)
            ? "(" + totalsSnapshot.FooterTotalClpText + ")"
            : "";

        public string UfRateCaption => totalsSnapshot.UfRateCaption;
        public bool HasActiveFilter => totalsSnapshot.HasActiveFilter;
        public ItemizadoHeroKpiSnapshot HeroKpi => heroKpiSnapshot;

        public bool IsHeroKpiBarExpanded
        {
            get => isHeroKpiBarExpanded;
            set => SetProperty(ref isHeroKpiBarExpanded, value);
        }

        public ICommand ToggleHeroKpiBarCommand { get; }
        public ICommand ImportExcelCommand { get; }
        public ICommand PasteExcelCommand { get; }
        public ICommand AddPartidaCommand { get; }
        public ICommand AddTitleCommand { get; }
        public ICommand CubicarCommand { get; }
        public ICommand MoveUpCommand { get; }
        public ICommand MoveDownCommand { get; }
        public ICommand DuplicateCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand ClearAllCommand { get; }
        public ICommand OpenProjectCommand { get; }
        public ICommand SetFilterCommand { get; }
        public ICommand FilterIncompletosCommand { get; }
        public ICommand FilterTodosCommand { get; }
        public ICommand ClearSearchCommand { get; }
        public ICommand ExportPdfCommand { get; }
        public ICommand ConfigureCommercialModelCommand { get; }
        public ICommand LoadStandardTemplateCommand { get; }
        public ICommand ToggleChapterCollapseCommand { get; }
        public ICommand CollapseAllChaptersCommand { get; }
        public ICommand ExpandAllChaptersCommand { get; }
        public ICommand OpenApuCommand { get; }
        public ICommand CubicarRowCommand { get; }

        /// <summary>
        /// A perspective change alters the costs shown, so the presentation is rebuilt with
        /// includeCosts true.
        /// </summary>
        public bool IsViewVenta
        {
            get => isViewVenta;
            set
            {
                if (SetProperty(ref isViewVenta, value))
                {
                    OnPropertyChanged(nameof(IsViewCosto));
                    OnPropertyChanged(nameof(ViewPerspectiveLabel));
                    RefreshPresentation(includeCosts: true);
                }
            }
        }

        public bool IsViewCosto
        {
            get => !isViewVenta;
            set => IsViewVenta = !value;
        }

        public string ViewPerspectiveLabel => isViewVenta ? "Venta (P.V.)" : "Costo Directo";

        /// <summary>
        /// A null value becomes "UF". For example, " clp " is stored as "CLP" and turns
        /// IsCurrencyClp on. A value that matches the current one after normalizing changes
        /// nothing. Otherwise every row gets the new currency context and the totals are
        /// recomputed.
        /// </summary>
        public string SelectedDeliveryCurrency
        {
            get => selectedDeliveryCurrency;
            set
            {
                string normalized = (value ?? "UF").Trim().ToUpperInvariant();
                if (SetProperty(ref selectedDeliveryCurrency, normalized))
                {
                    OnPropertyChanged(nameof(IsCurrencyUf));
                    OnPropertyChanged(nameof(IsCurrencyClp));
                    OnPropertyChanged(nameof(IsCurrencyUsd));
                    OnPropertyChanged(nameof(IsCurrencyEur));
                    OnPropertyChanged(nameof(HeaderUnitPriceCaption));
                    OnPropertyChanged(nameof(HeaderTotalCaption));
                    ApplyCurrencyChange();
                }
            }
        }

        /// <summary>
        /// As with the filter toggles, only true assignments act, so switching one currency toggle
        /// off does not change the currency.
        /// </summary>
        public bool IsCurrencyUf
        {
            get => selectedDeliveryCurrency == "UF";
            set
            {
                if (value)
                {
                    SelectedDeliveryCurrency = "UF";
                }
            }
        }

        public bool IsCurrencyClp
        {
            get => selectedDeliveryCurrency == "CLP";
            set
            {
                if (value)
                {
                    SelectedDeliveryCurrency = "CLP";
                }
            }
        }

        public bool IsCurrencyUsd
        {
            get => selectedDeliveryCurrency == "USD";
            set
            {
                if (value)
                {
                    SelectedDeliveryCurrency = "USD";
                }
            }
        }

        public bool IsCurrencyEur
        {
            get => selectedDeliveryCurrency == "EUR";
            set
            {
                if (value)
                {
                    SelectedDeliveryCurrency = "EUR";
                }
            }
        }

        /// <summary>
        /// Runs only with an open project. It assigns through the property, so a currency that
        /// differs from the current one triggers ApplyCurrencyChange.
        /// </summary>
        public void SyncCurrencyFromProject()
        {
            if (projectWorkspace.HasOpenProject)
            {
                SelectedDeliveryCurrency = session.ProjectInfo.MonedaPresupuesto;
            }
        }

        public string HeaderUnitPriceCaption => PriceConversion.GetCurrencyHeaderLabel("P.U.", selectedDeliveryCurrency);
        public string HeaderTotalCaption => PriceConversion.GetCurrencyHeaderLabel("TOTAL", selectedDeliveryCurrency);

        /// <summary>
        /// The context combines the selected currency with the session's UF value and the project's
        /// USD and EUR exchange rates. It is applied to every row in allRows, including rows the
        /// view hides, and then the totals are recomputed.
        /// </summary>
        public void ApplyCurrencyChange()
        {
            var currCtx = ItemizadoCurrencyCoordinator.CreateContext(selectedDeliveryCurrency, session.ValorUfClp, session.ProjectInfo.TipoCambioUsdClp, session.ProjectInfo.TipoCambioEurClp);
            foreach (ItemizadoRowVm vm in allRows)
            {
                vm.ApplyCurrencyContext(currCtx);
            }

            UpdateTotals();
        }

        /// <summary>
        /// True only when a project is open and the selected row passes FilterRow. That check
        /// includes collapse, so a row inside a collapsed chapter does not count as selected.
        /// </summary>
        private bool HasSelection => IsSelectionVisible && !ShowEmptyState;

        private bool IsSelectionVisible => SelectedRow is not null && PassesCurrentFilter(SelectedRow);

        private bool CanEdit => !session.IsReadOnly;

        public void Refresh()
        {
            SyncCurrencyFromProject();
            Reload(syncOnly: false);
            ProcessPendingShellAction();
        }

        /// <summary>
        /// Consumes the session's pending action once. It is cleared before AddPartida runs, so a
        /// refresh triggered during the add cannot run it again. AddPartida is the only action that
        /// does anything; other values are simply cleared.
        /// </summary>
        public void ProcessPendingShellAction()
        {
            ItemizadoPendingAction action = session.PendingItemizadoAction;
            if (action == ItemizadoPendingAction.None)
            {
                return;
            }

            session.PendingItemizadoAction = ItemizadoPendingAction.None;
            if (action == ItemizadoPendingAction.AddPartida)
            {
                AddPartida();
            }
        }
        /// <summary>
        /// Returns no snapshot for a read-only session.
        /// </summary>
        public ProjectFileData? CaptureSnapshot() => session.IsReadOnly ? null : session.CreateSnapshot();

        /// <summary>
        /// The undo label follows the direction of the change. pendingSelectionId keeps the same
        /// row selected through the rebuild that follows.
        /// </summary>
        public void ToggleSelectedRowEsTitulo()
        {
            if (session.IsReadOnly || SelectedRow is not { } row)
            {
                return;
            }

            pendingSelectionId = row.Id;
            undo.PushUndoPoint(session, row.EsTitulo ? "Convertir a partida" : "Convertir a título");
            row.ToggleTitleState();
            session.MarkDirty(ProjectDirtyScope.Itemizado);
            RefreshAfterStructureChange();
        }

        /// <summary>
        /// Called by the view after a cell edit. It commits Ítem edits, validates the row against
        /// every model, pushes an undo point if needed, marks the itemizado dirty and then
        /// refreshes only what the edited column affects.
        /// </summary>
        public void OnCellEdited(string? columnHeader = null, ItemizadoRowVm? editedRow = null, ProjectFileData? preEditSnapshot = null)
        {
            if (session.IsReadOnly)
            {
                return;
            }

            // Exclusion columns are not handled as cell edits.
            if (string.Equals(columnHeader, "Excl. cubic.", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(columnHeader, "NO CUBICAR", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // An explicitly passed row takes precedence. The selection is used for edits reported
            // without a row.
            ItemizadoRowVm? row = editedRow ?? SelectedRow;
            if (row is null)
            {
                return;
            }

            List<ItemizadoRow> allModels = session.Itemizado;
            // Ítem edits are committed against the full model list, which the row receives here.
            if (string.Equals(columnHeader, "Ítem", StringComparison.OrdinalIgnoreCase))
            {
                row.CommitItemEdit(allModels);
            }

            row.ValidateEditableCells(allModels);
            // Only capture an undo point when the view did not already do it on FIRST edit.
            string fieldName = string.Equals(columnHeader, "OBSERVACIONES", System.StringComparison.OrdinalIgnoreCase) ? "Observaciones" : (columnHeader ?? "campo");
            string itemRef = !string.IsNullOrWhiteSpace(row.Item) ? " " + fieldName + " en Partida " + row.Item : " itemizado";
            string undoLabel = "Modificar" + itemRef;
            // There are three cases. A pre-edit snapshot is always pushed and ends any run of
            // edits. Without a snapshot, an undo point is pushed only for the first edit of a run.
            // Later edits in the run are folded into that point.
            if (preEditSnapshot is not null)
            {
                undo.PushSnapshot(preEditSnapshot, undoLabel);
                hasPendingUndoForEdit = false;
            }
            else if (!hasPendingUndoForEdit)
            {
                undo.PushUndoPoint(session, undoLabel);
                hasPendingUndoForEdit = true;
            }

            session.MarkDirty(ProjectDirtyScope.Itemizado);
            UpdateSaveState();
            // Only a Cantidad change recomputes costs. Text columns rebuild the presentation from
            // the cached totals instead.
            if (string.Equals(columnHeader, "Cantidad", StringComparison.OrdinalIgnoreCase))
            {
                RefreshPresentation(includeCosts: true);
            }
            else if (string.Equals(columnHeader, "Descripción", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(columnHeader, "Ud.", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(columnHeader, "Ítem", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(columnHeader, "Observaciones", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(columnHeader, "OBSERVACIONES", StringComparison.OrdinalIgnoreCase))
            {
                RefreshPresentation(includeCosts: false);
                // Ítem edits also re-run the view filter, so the edited row is checked against it
                // again.
                if (string.Equals(columnHeader, "Ítem", StringComparison.OrdinalIgnoreCase))
                {
                    SafeRefreshView();
                }
            }
        }

        /// <summary>
        /// Does nothing when no visible row is selected or no project is open, so a hidden
        /// selection cannot be deleted from the keyboard.
        /// </summary>
        public void HandleDeleteKey()
        {
            if (!HasSelection)
            {
                return;
            }

            DeleteSelected();
        }

        public double AvancePercent => completedPct;

        /// <summary>
        /// Stores the completion percentage shown by the HUD. ApplyPresentation calls it with each
        /// new summary.
        /// </summary>
        public void UpdateHudState(double pct)
        {
            completedPct = pct;
            OnPropertyChanged(nameof(AvancePercent));
        }

        /// <summary>
        /// Exports Rows, which holds every row in session order, not only the rows the filter
        /// shows.
        /// </summary>
        private void ExportPdf()
        {
            var rows = Rows.ToList();
            ItemizadoPdfExporter.ExportWithPrompt(session.ProjectInfo, rows);
        }

        /// <summary>
        /// Adds a new partida below the selected row and selects it. Read-only sessions get a
        /// notice instead.
        /// </summary>
        private void AddPartida()
        {
            if (session.IsReadOnly)
            {
                ModuleFeedback.NotifyReadOnly("Agregar partida", session.ReadOnlyReason);
                return;
            }

            try
            {
                // The undo point is pushed before the add and before the commercial rule below, so
                // one undo reverts both.
                undo.PushUndoPoint(session, "Agregar partida");
                // The anchor is the selected row's index in the session list, and only when that
                // row is visible. Otherwise -1 is passed.
                int selectedIndex = IsSelectionVisible && SelectedRow is not null
                    ? session.Itemizado.FindIndex(x => x.Id == SelectedRow.Id)
                    : -1;

                ItemizadoMutationResult result = presenter.AddBelow(selectedIndex, "Nueva partida", "GL");
                // ElementAtOrDefault yields null when the returned index is outside the list. In
                // that case nothing is selected and RowAdded is not raised.
                string? createdId = session.Itemizado.ElementAtOrDefault(result.SelectedIndex)?.Id;

                var itemModel = session.Itemizado.ElementAtOrDefault(result.SelectedIndex);

                // When the project does not use the Apu model, the new partida gets its own
                // rule pinned to the current project model with UseProjectModel false, so it shows
                // as an override.
                if (itemModel != null && session.ProjectInfo.CommercialModel != CommercialCostingModel.Apu)
                {
                    session.ProjectInfo.CommercialPartidaRules ??= new();
                    session.ProjectInfo.CommercialPartidaRules.Add(new CommercialPartidaRule
                    {
                        PartidaId = itemModel.PartidaId,
                        UseProjectModel = false,
                        Model = session.ProjectInfo.CommercialModel
                    });
                }

                pendingSelectionId = createdId;
                RefreshAfterStructureChange();
                StatusMessage = "Partida agregada.";
                string? itemRef = itemModel?.Item;
                string desc = itemModel?.Descripcion ?? "Nueva partida";
                // For example, item "2.3" with the description "Nueva partida" gives "2.3 · Nueva
                // partida". A blank item gives only the description.
                string label = string.IsNullOrWhiteSpace(itemRef) ? desc : $"{itemRef} · {desc}";
                ShellNotificationService.Instance.ShowSuccess(
                    "Partida agregada",
                    $"Se agregó {label} al presupuesto.");
                if (!string.IsNullOrEmpty(createdId))
                {
                    RowAdded?.Invoke(createdId);
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Itemizado", "Falló agregar partida", ex);
                WpfDialogService.Error("Agregar partida", MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
            }
        }

        /// <summary>
        /// Adds a title row at the selection in the same way AddPartida adds a partida, but without
        /// adding a commercial rule.
        /// </summary>
        private void AddTitle()
        {
            if (session.IsReadOnly)
            {
                ModuleFeedback.NotifyReadOnly("Agregar título", session.ReadOnlyReason);
                return;
            }

            try
            {
                undo.PushUndoPoint(session, "Agregar título");
                int selectedIndex = IsSelectionVisible && SelectedRow is not null
                    ? session.Itemizado.FindIndex(x => x.Id == SelectedRow.Id)
                    : -1;

                ItemizadoMutationResult result = presenter.AddTitle(selectedIndex);
                string? createdId = session.Itemizado.ElementAtOrDefault(result.SelectedIndex)?.Id;
                pendingSelectionId = createdId;
                RefreshAfterStructureChange();
                StatusMessage = "Título agregado.";
                ShellNotificationService.Instance.ShowSuccess(
                    "Capítulo agregado",
                    "Nuevo título / capítulo WBS agregado al presupuesto.");
                if (!string.IsNullOrEmpty(createdId))
                {
                    RowAdded?.Invoke(createdId);
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Itemizado", "Falló agregar título", ex);
                WpfDialogService.Error("Agregar título", MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
            }
        }

        /// <summary>
        /// Passes an offset of -1 to the presenter. The selection follows the row to the index the
        /// presenter returns, so a row at index 3 that moves stays selected at index 2.
        /// </summary>
        private void MoveUp()
        {
            if (session.IsReadOnly)
            {
                return;
            }

            if (!IsSelectionVisible || SelectedRow is null)
            {
                return;
            }

            undo.PushUndoPoint(session, "Mover partida");
            int index = session.Itemizado.FindIndex(x => x.Id == SelectedRow.Id);
            ItemizadoMutationResult result = presenter.Move(index, -1);
            pendingSelectionId = session.Itemizado.ElementAtOrDefault(result.SelectedIndex)?.Id;
            RefreshAfterStructureChange();
        }

        /// <summary>
        /// The same as MoveUp with an offset of +1.
        /// </summary>
        private void MoveDown()
        {
            if (session.IsReadOnly)
            {
                return;
            }

            if (!IsSelectionVisible || SelectedRow is null)
            {
                return;
            }

            undo.PushUndoPoint(session, "Mover partida");
            int index = session.Itemizado.FindIndex(x => x.Id == SelectedRow.Id);
            ItemizadoMutationResult result = presenter.Move(index, 1);
            pendingSelectionId = session.Itemizado.ElementAtOrDefault(result.SelectedIndex)?.Id;
            RefreshAfterStructureChange();
        }

        /// <summary>
        /// Title rows are excluded. The duplicate becomes the selection through the index the
        /// presenter returns.
        /// </summary>
        private void DuplicateSelected()
        {
            if (session.IsReadOnly)
            {
                return;
            }

            if (!IsSelectionVisible || SelectedRow is null || SelectedRow.EsTitulo)
            {
                return;
            }

            undo.PushUndoPoint(session, "Duplicar partida");
            int index = session.Itemizado.FindIndex(x => x.Id == SelectedRow.Id);
            ItemizadoMutationResult result = presenter.DuplicateAt(index);
            pendingSelectionId = session.Itemizado.ElementAtOrDefault(result.SelectedIndex)?.Id;
            RefreshAfterStructureChange();
            StatusMessage = "Partida duplicada.";
            ShellNotificationService.Instance.ShowSuccess(
                "Partida duplicada",
                "Partida y su estructura duplicadas con éxito.");
        }

        /// <summary>
        /// Passing no list lets the deletion coordinator work from the selected row.
        /// </summary>
        private void DeleteSelected()
        {
            deletionCoordinator.DeleteRows(null, SelectedRow);
        }

        /// <summary>
        /// Deletes the given rows, or the selection when the list is null, through the same
        /// coordinator path.
        /// </summary>
        public void DeleteSelectedRows(IReadOnlyList<ItemizadoRowVm>? rowsToDelete = null)
        {
            deletionCoordinator.DeleteRows(rowsToDelete, SelectedRow);
        }

        /// <summary>
        /// Asks first, with a message built from the current row count and No as the default. The
        /// undo point is pushed only after the user confirms, so cancelling leaves the undo history
        /// unchanged.
        /// </summary>
        private void ClearAll()
        {
            if (session.IsReadOnly)
            {
                return;
            }

            int existing = presenter.CountRows();
            bool confirm = WpfDialogService.Confirm(
                "Vaciar itemizado",
                presenter.BuildClearConfirmationMessage(existing),
                defaultNo: true);

            if (!confirm)
            {
                return;
            }

            undo.PushUndoPoint(session, "Vaciar itemizado");
            presenter.ClearAll();
            RefreshAfterStructureChange();
            StatusMessage = "Itemizado vaciado.";
        }

        /// <summary>
        /// Delegates to the takeoff coordinator, passing the rows, the selection visibility and the
        /// same filter predicate the grid uses.
        /// </summary>
        private bool CanCubicar()
        {
            return ItemizadoTakeoffNavigationCoordinator.CanCubicar(
                session,
                presenter,
                allRows,
                IsSelectionVisible,
                SelectedRow,
                PassesCurrentFilter);
        }

        private bool CanDuplicate()
        {
            return ItemizadoTakeoffNavigationCoordinator.CanDuplicate(
                session,
                IsSelectionVisible,
                SelectedRow,
                ShowEmptyState,
                allRows);
        }

        /// <summary>
        /// Collects partida ids through the takeoff coordinator, limited by the current filter
        /// predicate.
        /// </summary>
        private List<string> GetSelectedPartidaIds()
        {
            return ItemizadoTakeoffNavigationCoordinator.GetSelectedPartidaIds(
                presenter,
                allRows,
                PassesCurrentFilter);
        }

        /// <summary>
        /// Starts the takeoff flow for the visible selection and sends any message from it to
        /// StatusMessage.
        /// </summary>
        private Task CubicarSelectedAsync()
        {
            return ItemizadoTakeoffNavigationCoordinator.CubicarSelectedAsync(
                session,
                shell,
                presenter,
                allRows,
                IsSelectionVisible,
                SelectedRow,
                PassesCurrentFilter,
                msg => StatusMessage = msg);
        }

        /// <summary>
        /// Requeries every command whose guard depends on the selection, the empty flags or
        /// read-only access. It also notifies the Cubicar button label.
        /// </summary>
        private void RaiseCommandStates()
        {
            (ImportExcelCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (PasteExcelCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (AddPartidaCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (AddTitleCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (CubicarCommand as RelayCommand)?.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(CubicarButtonLabel));
            (MoveUpCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (MoveDownCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (DuplicateCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (DeleteCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ClearAllCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ConfigureCommercialModelCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (LoadStandardTemplateCommand as RelayCommand<string?>)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Loads a template through the template coordinator, which receives the undo and audit
        /// services and refreshes the structure when it is done.
        /// </summary>
        private void LoadStandardTemplate(string? templateId)
        {
            ItemizadoTemplateCoordinator.LoadTemplate(
                session,
                templateId,
                undo,
                audit,
                RefreshAfterStructureChange,
                msg => StatusMessage = msg);
        }

        /// <summary>
        /// Configures the commercial rule of the selected row, then rebuilds the presentation with
        /// costs, because the model change affects prices.
        /// </summary>
        private void ConfigureCommercialModel()
        {
            ItemizadoCommercialRuleCoordinator.Configure(
                session,
                undo,
                audit,
                SelectedRow,
                () => RefreshPresentation(includeCosts: true),
                msg => StatusMessage = msg);
        }

        /// <summary>
        /// Hands the coordinator both paste paths, anchored paste into the grid and full clipboard
        /// paste, so it can choose between them.
        /// </summary>
        public Task HandlePasteKeyAsync(System.Windows.Controls.DataGrid? grid = null, bool showPreview = false)
        {
            return pasteCoordinator.HandlePasteKeyAsync(grid, showPreview, SelectedRow, TryPasteAnchored, PasteFromClipboardAsync);
        }

        /// <summary>
        /// Passes the current Rows, filter mode and debounced search, which are the same inputs
        /// that decide which rows the grid shows. Each pasted cell is reported through
        /// OnCellEdited, so the undo points follow the same rules as a typed edit.
        /// </summary>
        internal bool TryPasteAnchored(System.Windows.Controls.DataGrid grid, string text)
        {
            return pasteCoordinator.TryPasteAnchored(
                grid,
                text,
                Rows,
                FilterMode,
                debouncedSearchText,
                SyncRowModels,
                UpdateSaveState,
                () => RefreshPresentation(includeCosts: true),
                (header, row) => OnCellEdited(header, row),
                msg => StatusMessage = msg);
        }

        /// <summary>
        /// After a successful import, Reload runs a full resync. The selection callback lets
        /// Reload's RestoreSelection pick the row the coordinator chose.
        /// </summary>
        public Task ImportExcelAsync(string? explicitPath = null)
        {
            return pasteCoordinator.ImportExcelAsync(explicitPath, ConfirmReplace,
                id => pendingSelectionId = id,
                () => Reload(false),
                UpdateSaveState,
                msg => StatusMessage = msg);
        }

        /// <summary>
        /// Reads the clipboard text on the calling thread, and shows a preview by default.
        /// </summary>
        private Task PasteFromClipboardAsync() => PasteFromClipboardAsync(Clipboard.GetText());

        private Task PasteFromClipboardAsync(string? text, bool showPreview = true)
        {
            return pasteCoordinator.PasteFromClipboardAsync(text, showPreview, ConfirmReplace,
                id => pendingSelectionId = id,
                () => Reload(false),
                UpdateSaveState,
                msg => StatusMessage = msg);
        }
        /// <summary>
        /// Re-evaluates the view filter. An InvalidOperationException from the view does not
        /// propagate; it schedules a retry instead.
        /// </summary>
        private void SafeRefreshView()
        {
            if (rowsView is null)
            {
                return;
            }

            try
            {
                rowsView.Refresh();
                refreshRetryCount = 0;
            }
            catch (System.InvalidOperationException)
            {
                // A failure while a retry is already queued just returns, because the queued retry
                // will refresh anyway.
                if (refreshRetryScheduled)
                {
                    return;
                }

                // The view may still be inside a DataGrid edit transaction; retry later
                // on the dispatcher, up to MaxRefreshRetries times in a row.
                if (++refreshRetryCount > MaxRefreshRetries)
                {
                    // This is reached on the 26th consecutive failure, after the first attempt and
                    // 25 queued retries have all thrown.
                    AppLog.Warning("Itemizado", "SafeRefreshView: se abandonó el refresco tras reintentos repetidos (la transacción de edición del DataGrid no llegó a cerrarse).");
                    refreshRetryCount = 0;
                    return;
                }

                refreshRetryScheduled = true;
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    refreshRetryScheduled = false;
                    SafeRefreshView();
                }), System.Windows.Threading.DispatcherPriority.Normal);
            }
        }
        /// <summary>
        /// Writes the fields directly instead of using the SearchText setter, so the debounce timer
        /// is not restarted. Property notifications are then raised by hand at the end.
        /// </summary>
        private void ClearSearch()
        {
            searchText = "";
            debouncedSearchText = "";
            searchDebounceTimer?.Stop();
            UpdateSearchMatchHighlights();
            SafeRefreshView();
            UpdateFilterCounts();
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(IsSearchActive));
        }

        /// <summary>
        /// Stopping the timer makes each pause fire once. If the text is back to what was already
        /// applied, for example a character typed and then deleted, nothing is redone.
        /// </summary>
        private void OnSearchDebounceTick(object? sender, EventArgs e)
        {
            searchDebounceTimer?.Stop();
            if (debouncedSearchText == searchText)
            {
                return;
            }

            debouncedSearchText = searchText;
            UpdateSearchMatchHighlights();
            SafeRefreshView();
            EnsureSelectionVisible();
            UpdateFilterCounts();
            OnPropertyChanged(nameof(IsSearchActive));
        }
        /// <summary>
        /// Marks every row in allRows, hidden or not, whose item or description contains the search
        /// text, ignoring case. For example, "hormig" matches "Hormigón". A blank search clears
        /// every mark.
        /// </summary>
        private void UpdateSearchMatchHighlights()
        {
            bool hasSearch = !string.IsNullOrWhiteSpace(debouncedSearchText);
            foreach (ItemizadoRowVm row in allRows)
            {
                row.IsSearchMatch = hasSearch &&
                    (row.Item.Contains(debouncedSearchText, StringComparison.OrdinalIgnoreCase) ||
                     row.Descripcion.Contains(debouncedSearchText, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Session events may arrive on any thread, so the handling runs through RunOnUiThread.
        /// </summary>
        protected override void OnSessionChanged(object? sender, ProjectSessionChangedEventArgs e)
        {
            RunOnUiThread(() => OnSessionChangedCore(sender, e));
        }

        private void OnSessionChangedCore(object? sender, ProjectSessionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(IsReadOnly));

            // These access scopes can change read-only status, on which most command guards
            // depend.
            if (e.Scope == "role_access" || e.Scope == "lock_access")
            {
                RaiseCommandStates();
            }

            // A change from Cubicación (where partida observations are written) needs only the
            // presentation and the per-row notifications. It returns before the structure rebuild below.
            if (e.Kind == ProjectSessionChangeKind.Cubicacion)
            {
                RefreshPresentation(includeCosts: true);
                foreach (ItemizadoRowVm vm in allRows)
                {
                    vm.NotifyObservationChanged();
                }
                return;
            }

            // Reset (new project), Saved (every open and save applies a fresh copy of the data)
            // and ProjectInfo (also raised when undo applies a snapshot) replace the row models,
            // so the row view models are rebound to them.
            if (e.Kind is ProjectSessionChangeKind.Reset or ProjectSessionChangeKind.Saved
                or ProjectSessionChangeKind.ProjectInfo or ProjectSessionChangeKind.Itemizado)
            {
                // The Itemizado kind is included in this branch, so row-list changes in the
                // session also rebuild the grid.
                if (e.Kind == ProjectSessionChangeKind.Reset)
                {
                    // Reset can load a different project, so the delivery currency is read
                    // again before the rebuild.
                    SyncCurrencyFromProject();
                }

                RefreshAfterStructureChange();
            }
        }

        /// <summary>
        /// Full load. It resyncs the rows, builds the page state with costs, applies it with a view
        /// refresh, and then updates the flags, counts, header, save state, selection, breadcrumb
        /// and search highlights. IsLoading is reset in the finally block even when the empty-state
        /// branch returns early.
        /// </summary>
        private void Reload(bool syncOnly)
        {
            IsLoading = true;
            try
            {
                // Let the loading indicator paint before Sync/recalc.
                System.Windows.Application.Current?.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);

                // With no open project, all three row collections are cleared and the page shows
                // its empty state.
                ShowEmptyState = !projectWorkspace.HasOpenProject;

                if (ShowEmptyState)
                {
                    allRows.Clear();
                    rowsById.Clear();
                    Rows.Clear();
                    ShowEmptyItemizado = false;
                    return;
                }

                if (!syncOnly)
                {
                    SyncRowModels();
                }

                // Passing no cached totals makes BuildPageState work without the cost cache, as in
                // RefreshPresentation with costs.
                ItemizadoPageState state = workspace.BuildPageState(
                    presenter,
                    session,
                    cachedTotalsByItem: null,
                    isViewVenta ? ItemizadoPerspectiveMode.Venta : ItemizadoPerspectiveMode.CostoDirecto);

                ApplyPresentation(state, includeCosts: true, refreshView: true);
                foreach (ItemizadoRowVm vm in allRows)
                {
                    vm.NotifyObservationChanged();
                }

                ShowEmptyItemizado = session.Itemizado.Count == 0;
                // The counts above read the empty flag before it was set, so they are taken again.
                UpdateFilterCounts();
                UpdateHeader(state);
                UpdateSaveState();

                // RestoreSelection runs before the breadcrumb is rebuilt. The breadcrumb is
                // rebuilt even when the selection did not change, because the setter rebuilds it
                // only on a change.
                RestoreSelection();
                breadcrumbCoordinator.UpdateBreadcrumb(selectedRow, rowsById, allRows);
                OnPropertyChanged(nameof(HasBreadcrumb));
                UpdateSearchMatchHighlights();
                // A reload starts a new run of edits, so the next cell edit pushes its own undo
                // point.
                hasPendingUndoForEdit = false;
                OnPropertyChanged(nameof(IsReadOnly));
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Makes the row view models match session.Itemizado in three passes: remove view models
        /// whose id is gone, update or create one per model, then apply commercial rules and wire
        /// every row. For example, models [A,B,C] and view models {A,B,D} give: D unwired and
        /// removed, A and B updated, and C created and appended.
        /// </summary>
        private void SyncRowModels()
        {
            InvalidateFilterPresentationCache();
            List<ItemizadoRow> models = session.Itemizado;
            HashSet<string> liveIds = new(
                models.Select(x => x.Id ?? ""),
                StringComparer.OrdinalIgnoreCase);

            // The stale keys are copied with ToList because rowsById is changed inside the loop.
            foreach (string staleId in rowsById.Keys.Where(id => !liveIds.Contains(id)).ToList())
            {
                rowsById.Remove(staleId);
                ItemizadoRowVm? existing = allRows.FirstOrDefault(x => string.Equals(x.Id, staleId, StringComparison.OrdinalIgnoreCase));
                if (existing is not null)
                {
                    UnwireRowVm(existing);
                    allRows.Remove(existing);
                    Rows.Remove(existing);
                }
            }

            foreach (ItemizadoRow model in models)
            {
                string id = model.Id ?? "";
                if (rowsById.TryGetValue(id, out ItemizadoRowVm? vm))
                {
                    vm.UpdateModel(model);

                    continue;
                }

                // New view models go at the end. The editable check reads session.IsReadOnly on
                // each call, so later access changes take effect without rebuilding the rows.
                var newVm = new ItemizadoRowVm(model, () => !session.IsReadOnly);
                rowsById[id] = newVm;
                allRows.Add(newVm);
                Rows.Add(newVm);
            }

            // Commercial rules per row
            List<CommercialPartidaRule>? rules = session.ProjectInfo.CommercialPartidaRules;
            CommercialCostingModel projectModel = session.ProjectInfo.CommercialModel;
            foreach (ItemizadoRowVm vm in allRows)
            {
                // The first rule with the row's PartidaId wins. It overrides the project model
                // only when UseProjectModel is false. For example, a rule with UseProjectModel
                // true leaves the project model in place and the override flag false.
                CommercialPartidaRule? rule = rules?.FirstOrDefault(r => r.PartidaId == vm.Model.PartidaId);
                vm.CommercialModel = rule is not null && !rule.UseProjectModel ? rule.Model : projectModel;
                vm.UsesCommercialOverride = rule is not null && !rule.UseProjectModel;
                // Every row is passed to WireRowVm, including rows already wired, so PeersProvider
                // is refreshed while the event subscriptions stay single.
                WireRowVm(vm);
            }

            SafeRefreshView();
        }

        private void WireRowVm(ItemizadoRowVm vm)
        {
            // The peers lookup is (re)assigned on every call, also for rows already wired.
            vm.PeersProvider = () => session.Itemizado;
            if (!wiredRows.Add(vm))
            {
                return;
            }
            vm.PropertyChanged += OnRowVmPropertyChanged;
            vm.BeforeFieldChanging += OnRowBeforeFieldChanging;
            vm.FieldCommitted += OnRowFieldCommitted;
        }

        private void UnwireRowVm(ItemizadoRowVm vm)
        {
            if (!wiredRows.Remove(vm))
            {
                return;
            }

            vm.PropertyChanged -= OnRowVmPropertyChanged;
            vm.BeforeFieldChanging -= OnRowBeforeFieldChanging;
            vm.FieldCommitted -= OnRowFieldCommitted;
        }

        /// <summary>
        /// The Cubicar button label is notified whenever any row's IsSelected changes.
        /// </summary>
        private void OnRowVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ItemizadoRowVm.IsSelected))
            {
                OnPropertyChanged(nameof(CubicarButtonLabel));
            }
        }

        /// <summary>
        /// Pushes an undo point before each row-level field change. It then clears
        /// hasPendingUndoForEdit so that the next OnCellEdited without a snapshot pushes its own
        /// point.
        /// </summary>
        private void OnRowBeforeFieldChanging(ItemizadoRowVm row, string field)
        {
            if (session.IsReadOnly)
            {
                return;
            }

            string itemRef = !string.IsNullOrWhiteSpace(row.Item) ? $" {field} en Partida {row.Item}" : " itemizado";
            undo.PushUndoPoint(session, $"Modificar{itemRef}");
            hasPendingUndoForEdit = false;
        }

        /// <summary>
        /// Marks the change dirty. The exclusion fields, which OnCellEdited ignores, are validated
        /// against every model here and refresh the presentation from the cached totals.
        /// </summary>
        private void OnRowFieldCommitted(ItemizadoRowVm row, string field)
        {
            if (session.IsReadOnly)
            {
                return;
            }

            session.MarkDirty(ProjectDirtyScope.Itemizado);
            UpdateSaveState();

            if (string.Equals(field, "Excl. cubic.", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(field, "Motivo no cubicar", StringComparison.OrdinalIgnoreCase))
            {
                row.ValidateEditableCells(session.Itemizado);
                RefreshPresentation(includeCosts: false);
            }
        }

        /// <summary>
        /// Rebuilds allRows and Rows in session order from rowsById. Models with no view model are
        /// skipped, and rowsById is left as it is. New rows that SyncRowModels appended at the end
        /// move to their session position here.
        /// </summary>
        private void ReorderRowsFromSession()
        {
            var ordered = new List<ItemizadoRowVm>();
            foreach (ItemizadoRow model in session.Itemizado)
            {
                if (rowsById.TryGetValue(model.Id ?? "", out ItemizadoRowVm? vm))
                {
                    ordered.Add(vm);
                }
            }

            allRows.Clear();
            Rows.Clear();
            foreach (ItemizadoRowVm vm in ordered)
            {
                allRows.Add(vm);
                Rows.Add(vm);
            }
        }

        /// <summary>
        /// Resyncs and reorders the rows, rebuilds the presentation with costs, refreshes the view,
        /// then updates the empty flag, counts, selection and command states. It does nothing while
        /// no project is open.
        /// </summary>
        private void RefreshAfterStructureChange()
        {
            if (ShowEmptyState)
            {
                return;
            }

            SyncRowModels();
            ReorderRowsFromSession();
            RefreshPresentation(includeCosts: true);
            SafeRefreshView();
            // The empty flag is set before the counts, which read it.
            ShowEmptyItemizado = session.Itemizado.Count == 0;
            UpdateFilterCounts();
            RestoreSelection();
            RaiseCommandStates();
        }

        /// <summary>
        /// Rebuilds the page state and the header without resyncing the rows. With includeCosts
        /// false, BuildPageState receives the cached totals from the last build with costs.
        /// </summary>
        private void RefreshPresentation(bool includeCosts = true)
        {
            if (ShowEmptyState)
            {
                return;
            }

            ItemizadoPageState state = workspace.BuildPageState(
                presenter,
                session,
                cachedTotalsByItem: includeCosts ? null : costTotalsByItem,
                isViewVenta ? ItemizadoPerspectiveMode.Venta : ItemizadoPerspectiveMode.CostoDirecto);

            ApplyPresentation(state, includeCosts);
            UpdateHeader(state);
        }

        /// <summary>
        /// Pushes a page state into the row view models and the summary properties. Presentation
        /// rows whose id has no view model are skipped.
        /// </summary>
        private void ApplyPresentation(ItemizadoPageState state, bool includeCosts, bool refreshView = false)
        {
            // Re-wire commercial model per row
            List<CommercialPartidaRule>? rules = session.ProjectInfo.CommercialPartidaRules;
            CommercialCostingModel projectModel = session.ProjectInfo.CommercialModel;

            var currCtx = ItemizadoCurrencyCoordinator.CreateContext(selectedDeliveryCurrency, session.ValorUfClp, session.ProjectInfo.TipoCambioUsdClp, session.ProjectInfo.TipoCambioEurClp);

            foreach (ItemizadoRowPresentation row in state.Rows)
            {
                if (!rowsById.TryGetValue(row.Id, out ItemizadoRowVm? vm))
                {
                    continue;
                }

                CommercialPartidaRule? rule = rules?.FirstOrDefault(r => r.PartidaId == vm.Model.PartidaId);
                vm.CommercialModel = rule is not null && !rule.UseProjectModel ? rule.Model : projectModel;
                vm.UsesCommercialOverride = rule is not null && !rule.UseProjectModel;

                vm.ApplyPresentation(row);
                vm.ApplyCurrencyContext(currCtx);
                vm.ValidateEditableCells();
            }

            // The cache is replaced only on builds with costs, and holds non-title rows only.
            if (includeCosts)
            {
                costTotalsByItem.Clear();
                foreach (ItemizadoRowPresentation row in state.Rows.Where(x => !x.EsTitulo))
                {
                    costTotalsByItem[row.Id] = row.TotalUf;
                }
            }

            lastSummary = state.Summary;
            SummaryPartidas = state.Summary.TotalPartidas.ToString("N0");
            SummaryCompletas = state.Summary.Completas.ToString("N0");
            SummaryIncompletas = state.Summary.Incompletas.ToString("N0");
            SummaryCapitulos = state.Rows.Count(x => x.EsTitulo).ToString("N0");
            SummarySinPrecio = state.Summary.SinPrecio.ToString("N0");
            // For example, 12 partidas, 9 complete and CompletedPct 74.6 give "12 partidas · 9
            // completas · 75% listo". With no partidas the percentage is 0. Math.Round rounds
            // halves to even, so 74.5 shows as 74.
            int avancePctSummary = state.Summary.TotalPartidas > 0
                ? (int)Math.Round(state.Summary.CompletedPct)
                : 0;
            SummaryStripText = $"{state.Summary.TotalPartidas:N0} partidas · {state.Summary.Completas:N0} completas · {avancePctSummary}% listo";
            UpdateHudState((double)state.Summary.CompletedPct);

            // FilterRow reads IsHiddenByParentCollapse and each row's FilterPresentation. The
            // hierarchy is therefore updated and the cache dropped before any refresh or count.
            ItemizadoCollapseCoordinator.UpdateHierarchy(allRows);
            InvalidateFilterPresentationCache();
            if (refreshView)
            {
                SafeRefreshView();
            }
            EnsureSelectionVisible();
            UpdateFilterCounts();
        }

        /// <summary>
        /// Clears the selection when the filter or collapse hides it. The setter then rebuilds the
        /// breadcrumb and requeries the commands.
        /// </summary>
        private void EnsureSelectionVisible()
        {
            if (SelectedRow is null || PassesCurrentFilter(SelectedRow))
            {
                return;
            }

            SelectedRow = null;
        }

        /// <summary>
        /// The same predicate the view uses, so a row counts as visible exactly when the grid would
        /// show it.
        /// </summary>
        private bool PassesCurrentFilter(ItemizadoRowVm row)
        {
            return FilterRow(row);
        }

        private void UpdateHeader(ItemizadoPageState state)
        {
            HeaderSubtitle = state.Summary.TotalPartidas > 0
                ? $"{state.Summary.TotalPartidas:N0} partidas · {state.Summary.Completas:N0} completas"
                : "Sin partidas cargadas";
        }

        /// <summary>
        /// Shows "Sin proyecto" with no open project, otherwise "Cambios pendientes" or "Guardado"
        /// depending on session.IsDirty, and asks the shell to refresh its chrome.
        /// </summary>
        private void UpdateSaveState()
        {
            SaveStateLabel = !projectWorkspace.HasOpenProject
                ? "Sin proyecto"
                : session.IsDirty
                    ? "Cambios pendientes"
                    : "Guardado";
            shell.RefreshChrome();
        }

        /// <summary>
        /// Calls with null or with a non-title row are ignored. Collapse changes which rows pass
        /// FilterRow, so the view and the counts are refreshed.
        /// </summary>
        public void ToggleChapterCollapse(ItemizadoRowVm? chapterRow)
        {
            if (chapterRow is null || !chapterRow.EsTitulo) return;
            ItemizadoCollapseCoordinator.ToggleChapter(chapterRow, allRows);
            SafeRefreshView();
            UpdateFilterCounts();
        }

        public void CollapseAllChapters()
        {
            ItemizadoCollapseCoordinator.CollapseAll(allRows);
            SafeRefreshView();
            UpdateFilterCounts();
        }

        public void ExpandAllChapters()
        {
            ItemizadoCollapseCoordinator.ExpandAll(allRows);
            SafeRefreshView();
            UpdateFilterCounts();
        }

        /// <summary>
        /// Hides objects that are not row view models, rows inside a collapsed chapter and rows
        /// without a filter presentation. The workspace decides the rest from the mode, the
        /// debounced search and every row's presentation.
        /// </summary>
        private bool FilterRow(object obj)
        {
            if (obj is not ItemizadoRowVm row)
            {
                return false;
            }

            if (row.IsHiddenByParentCollapse)
            {
                return false;
            }

            ItemizadoRowPresentation? presentation = row.FilterPresentation;
            if (presentation is null)
            {
                return false;
            }

            return workspace.ShouldDisplayInGrid(presentation, GetFilterPresentations(), FilterMode, debouncedSearchText);
        }

        /// <summary>
        /// Built from allRows, not from the view, so every row's presentation is included whether
        /// or not it is shown.
        /// </summary>
        private IReadOnlyList<ItemizadoRowPresentation> GetFilterPresentations()
        {
            filterPresentationCache ??= allRows
                .Select(r => r.FilterPresentation)
                .Where(p => p is not null)
                .Cast<ItemizadoRowPresentation>()
                .ToList();
            return filterPresentationCache;
        }

        private void InvalidateFilterPresentationCache()
        {
            filterPresentationCache = null;
        }

        /// <summary>
        /// With no project or no rows, every count and label is reset and the method returns before
        /// computing totals. Otherwise it counts the non-title rows that are complete or excluded
        /// from takeoff. For example, 10 partidas with 6 complete and 1 more excluded give Listas
        /// 7, Pendientes 3, and "3 de 10 partidas" under an active filter that leaves 3.
        /// </summary>
        private void UpdateFilterCounts()
        {
            if (ShowEmptyState || ShowEmptyItemizado)
            {
                FilteredCountLabel = "";
                HasNoFilterResults = false;
                TotalPartidasCount = 0;
                ListasPartidasCount = 0;
                PendientesPartidasCount = 0;
                OnPropertyChanged(nameof(TotalFilterLabel));
                OnPropertyChanged(nameof(ListasFilterLabel));
                OnPropertyChanged(nameof(PendientesFilterLabel));
                return;
            }

            int total = allRows.Count(r => !r.EsTitulo);
            int completedLike = allRows.Count(r => !r.EsTitulo && (r.FilterPresentation?.CompletionState == PartidaCompletionState.Completed || (r.FilterPresentation?.ExcluidoCubicacion == true)));
            int pendientes = Math.Max(0, total - completedLike);

            TotalPartidasCount = total;
            ListasPartidasCount = completedLike;
            PendientesPartidasCount = pendientes;
            OnPropertyChanged(nameof(TotalFilterLabel));
            OnPropertyChanged(nameof(ListasFilterLabel));
            OnPropertyChanged(nameof(PendientesFilterLabel));

            int filteredCount = allRows.Count(r => !r.EsTitulo && FilterRow(r));

            bool filterActive = FilterMode != ItemizadoFilterMode.Todos || !string.IsNullOrWhiteSpace(debouncedSearchText);
            FilteredCountLabel = filterActive
                ? $"{filteredCount:N0} de {total:N0} partidas"
                : $"{total:N0} partidas";

            // Reported only when there are partidas and none pass. The activity text is cleared
            // only if it still shows this exact message, so other activity messages are left
            // alone.
            bool noResults = filterActive && total > 0 && filteredCount == 0;
            HasNoFilterResults = noResults;
            if (HasNoFilterResults)
            {
                Infrastructure.ShellActivity.Report("Sin coincidencias.");
            }
            else if (Infrastructure.ShellActivity.Text == "Sin coincidencias.")
            {
                Infrastructure.ShellActivity.Report("");
            }
            UpdateTotals();
        }

        /// <summary>
        /// Recomputes the totals snapshot from every row and from the rows the view currently
        /// shows, then the KPI snapshot. It then notifies every bound totals property.
        /// </summary>
        private void UpdateTotals()
        {
            System.Collections.Generic.IEnumerable<ItemizadoRowVm> viewRows = rowsView is null
                ? Rows
                : rowsView.Cast<ItemizadoRowVm>();

            var currContext = ItemizadoCurrencyCoordinator.CreateContext(selectedDeliveryCurrency, session.ValorUfClp, session.ProjectInfo.TipoCambioUsdClp, session.ProjectInfo.TipoCambioEurClp);
            // Unlike UpdateFilterCounts, this flag covers only the mode. The search text is passed
            // to the coordinator separately.
            bool hasFilter = FilterMode != ItemizadoFilterMode.Todos;

            totalsSnapshot = ItemizadoTotalsCoordinator.Calculate(
                allRows,
                viewRows,
                currContext,
                isFilterActive: hasFilter,
                debouncedSearchText);

            // Uses the summary from the last presentation build and the current title count, so
            // the KPI snapshot does not change until the next presentation build.
            heroKpiSnapshot = ItemizadoHeroKpiCoordinator.Compute(
                presenter,
                session,
                lastSummary,
                allRows.Count(x => x.EsTitulo),
                currContext);

            OnPropertyChanged(nameof(TotalPresupuestoUfText));
            OnPropertyChanged(nameof(TotalPresupuestoClpText));
            OnPropertyChanged(nameof(FooterPartidasText));
            OnPropertyChanged(nameof(FooterTotalUfText));
            OnPropertyChanged(nameof(FooterTotalClpText));
            OnPropertyChanged(nameof(UfRateCaption));
            OnPropertyChanged(nameof(HasActiveFilter));
            OnPropertyChanged(nameof(HeroKpi));
        }

        /// <summary>
        /// pendingSelectionId takes precedence over the session's pending id. If neither is set,
        /// the current selection is kept. If the id matches no row, the selection becomes null, and
        /// both pending ids are cleared in either case.
        /// </summary>
        private void RestoreSelection()
        {
            string? target = pendingSelectionId ?? session.PendingItemizadoSelectionId;
            if (string.IsNullOrWhiteSpace(target))
            {
                return;
            }

            SelectedRow = allRows.FirstOrDefault(x => string.Equals(x.Id, target, StringComparison.OrdinalIgnoreCase));

            pendingSelectionId = null;
            session.PendingItemizadoSelectionId = null;
        }
    }
}
