/*
 * Backs the global price bank page. It loads every stored price entry into row view models and
 * filters them through a collection view by debounced search text and by category, provider and
 * currency selectors, keeping summary and status text in step. A saved row is written through the
 * price bank store and also copied onto the matching material of the open project session, which
 * is then marked dirty. Imports from a file, the open project or the embedded base catalog go
 * through the application service or the store and then reload with Refresh. The project update
 * preview is rebuilt on session changes, and ApplyProjectPrices pushes it into the project.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using MileTo.Infrastructure;
using MileTo.Wpf.Features.Dashboard;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.Prices;

public sealed class PriceBankViewModel : SessionAwareViewModelBase, IRefreshablePage, IPageWithPendingChanges
{
    /// <summary>
    /// Is false only when the budget currency equals "CLP" ignoring case, so "clp" gives false
    /// while "UF" or a null currency gives true; NotifyMonedaChanged re-raises it after project
    /// info changes.
    /// </summary>
    public bool MuestraUf => !string.Equals(_session.ProjectInfo.MonedaPresupuesto, "CLP", StringComparison.OrdinalIgnoreCase);
    private void NotifyMonedaChanged() => OnPropertyChanged(nameof(MuestraUf));

    private readonly BudgetProjectSession _session;
    private readonly IProjectWorkspaceService _projectWorkspace;
    private readonly IPermissionService _permissions;
    private readonly IMaterialSearchService _materialSearch;
    private readonly IShellNavigationHost? _shell;
    private readonly IPriceBankStore _store;
    private readonly PriceBankApplicationService _priceBank;
    private readonly PriceBankService _priceBankDomain = new();
    /// <summary>
    /// Holds every loaded row, unfiltered. The UI reads it through _entriesView, while the
    /// delete-all guard, the summary total and the empty-state flag read this collection directly.
    /// </summary>
    private readonly ObservableCollection<PriceBankEntryVm> _entries = [];
    private readonly ObservableCollection<PriceBankUpdateVm> _previewUpdates = [];
    private readonly ObservableCollection<string> _importLog = [];
    private readonly ObservableCollection<string> _categoryOptions = [];
    private readonly ObservableCollection<string> _providerOptions = [];
    private readonly ObservableCollection<string> _currencyOptions = [];
    private readonly ICollectionView _entriesView;
    private static readonly string[] PriorityCategories = ["Conductores", "Canalizaciones", "Canalizado", "Tableros", "Artefactos"];
    private readonly RelayCommand _refreshCommand;
    private readonly RelayCommand _importFileCommand;
    private readonly RelayCommand _downloadTemplateCommand;
    private readonly RelayCommand _importProjectCommand;
    private readonly RelayCommand _saveSelectedCommand;
    private readonly RelayCommand _deleteSelectedCommand;
    private readonly RelayCommand _deleteAllCommand;
    private readonly RelayCommand _newEntryCommand;
    private readonly RelayCommand _applyProjectPricesCommand;
    private readonly RelayCommand _clearFiltersCommand;
    private readonly RelayCommand _clearSearchCommand;
    private readonly RelayCommand _cargarCatalogoChileCommand;
    private readonly RelayCommand _purgarCatalogoChileCommand;

    // Confirmación del borrado total del banco. Inyectable en pruebas.
    public Func<string, bool> ConfirmDeleteAll { get; set; } =
        msg => WpfDialogService.Confirm("Eliminar todo el banco de precios", msg, destructive: true);

    /// <summary>
    /// Pulls every dependency from the app host and forwards them to the main constructor.
    /// </summary>
    public PriceBankViewModel(WpfAppHost host, IShellNavigationHost? shell = null)
        : this(host.Session, host.ProjectWorkspace, host.Permissions, host.MaterialSearch, host.PriceBank, host.PriceBankStore, shell)
    {
    }

    /// <summary>
    /// The dependency-injection constructor; it ends by calling Refresh, so creating the view model
    /// already reads the whole store.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public PriceBankViewModel(
        BudgetProjectSession session,
        IProjectWorkspaceService projectWorkspace,
        IPermissionService permissions,
        IMaterialSearchService materialSearch,
        PriceBankApplicationService priceBank,
        IPriceBankStore store,
        IShellNavigationHost? shell = null)
        : base(session)
    {
        _session = session;
        _projectWorkspace = projectWorkspace;
        _permissions = permissions;
        _materialSearch = materialSearch;
        _shell = shell;
        _store = store;
        _priceBank = priceBank;

        // Predicates that depend on the selection, the entry count or the preview are re-raised
        // explicitly by the methods that change those values.
        _refreshCommand = new RelayCommand(Refresh);
        _importFileCommand = new RelayCommand(ImportFromFile, () => CanEdit);
        _downloadTemplateCommand = new RelayCommand(DownloadImportTemplate);
        _importProjectCommand = new RelayCommand(ImportCurrentProject, CanImportCurrentProject);
        _saveSelectedCommand = new RelayCommand(SaveSelectedEntry, () => SelectedEntry is not null && CanEdit);
        _deleteSelectedCommand = new RelayCommand(DeleteSelectedEntry, () => SelectedEntry is not null && CanEdit);
        _deleteAllCommand = new RelayCommand(DeleteAllEntries, () => _entries.Count > 0 && CanEdit);
        _newEntryCommand = new RelayCommand(CreateNewEntry, () => CanEdit);
        _applyProjectPricesCommand = new RelayCommand(ApplyProjectPrices, CanApplyProjectPrices);
        _clearFiltersCommand = new RelayCommand(ClearFilters);
        _clearSearchCommand = new RelayCommand(() => SearchText = string.Empty, () => HasSearchText);
        _cargarCatalogoChileCommand = new RelayCommand(CargarCatalogoChile, () => CanEdit);
        _purgarCatalogoChileCommand = new RelayCommand(PurgarCatalogoChile, () => CanEdit && _entries.Count > 0);
        // Without a shell host the command exists but can never execute, so bindings stay valid;
        // the task from OpenProjectAsync is discarded.
        OpenProjectCommand = shell is null
            ? new RelayCommand(() => { }, () => false)
            : new RelayCommand(() => _ = shell.OpenProjectAsync());

        // FilterEntry runs once per row on every _entriesView.Refresh call, and the same default
        // view is shared by anything bound to _entries.
        _entriesView = CollectionViewSource.GetDefaultView(_entries);
        _entriesView.Filter = FilterEntry;

        Refresh();
    }

    /// <summary>
    /// Stops a pending search debounce so OnSearchDebounceTick cannot run after disposal, and
    /// detaches the handler that references this instance.
    /// </summary>
    protected override void DisposeCore()
    {
        if (_searchDebounceTimer is not null)
        {
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Tick -= OnSearchDebounceTick;
        }
    }

    public ObservableCollection<PriceBankEntryVm> Entries => _entries;
    public ICollectionView FilteredEntries => _entriesView;
    public ObservableCollection<PriceBankUpdateVm> PreviewUpdates => _previewUpdates;
    public ObservableCollection<string> ImportLog => _importLog;
    public ObservableCollection<string> CategoryOptions => _categoryOptions;
    public ObservableCollection<string> ProviderOptions => _providerOptions;
    public ObservableCollection<string> CurrencyOptions => _currencyOptions;

    /// <summary>
    /// Uses the field keyword as backing store; the save and delete commands are re-raised only
    /// when the selection actually changes.
    /// </summary>
    public PriceBankEntryVm? SelectedEntry
    {
        get;
        set
        {
            if (!SetProperty(ref field, value))
                return;

            _saveSelectedCommand.RaiseCanExecuteChanged();
            _deleteSelectedCommand.RaiseCanExecuteChanged();
        }
    }

    private string _searchText = "";
    public bool HasSearchText => !string.IsNullOrWhiteSpace(_searchText);
    public bool HasActiveFilters => HasSearchText || (!string.IsNullOrEmpty(_selectedCategory) && !string.Equals(_selectedCategory, "Todos", StringComparison.OrdinalIgnoreCase));
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (!SetProperty(ref _searchText, value))
                return;

            // The query is normalized once per change and cached, so FilterEntry does not
            // normalize it again for every row.
            _cachedNormalizedSearch = _materialSearch.Normalize(value ?? "");
            OnPropertyChanged(nameof(HasSearchText));
            OnPropertyChanged(nameof(HasActiveFilters));
            (ClearSearchCommand as RelayCommand)?.RaiseCanExecuteChanged();

            // Blank text applies at once and cancels any pending debounce; non-blank text waits
            // for ScheduleSearchRefresh, so several keystrokes within 200 ms cause a single filter
            // pass.
            if (string.IsNullOrWhiteSpace(value))
            {
                _searchDebounceTimer?.Stop();
                _entriesView.Refresh();
                UpdateSummary();
            }
            else
            {
                ScheduleSearchRefresh();
            }
        }
    }

    private string _selectedCategory = "Todos";
    public string SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            if (!SetProperty(ref _selectedCategory, value))
                return;
            OnPropertyChanged(nameof(HasActiveFilters));
            // Selector changes re-filter and update the summary immediately, with no debounce.
            _entriesView.Refresh();
            UpdateSummary();
        }
    }

    private string _selectedProvider = "Todos";
    public string SelectedProvider
    {
        get => _selectedProvider;
        set
        {
            if (!SetProperty(ref _selectedProvider, value))
                return;
            _entriesView.Refresh();
            UpdateSummary();
        }
    }

    private string _selectedCurrency = "Todas";
    public string SelectedCurrency
    {
        get => _selectedCurrency;
        set
        {
            if (!SetProperty(ref _selectedCurrency, value))
                return;
            _entriesView.Refresh();
            UpdateSummary();
        }
    }

    private string _statusMessage = "";
    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    private string _summaryText = "0 precios";
    public string SummaryText
    {
        get => _summaryText;
        private set => SetProperty(ref _summaryText, value);
    }

    private string _importSummary = "Importación no ejecutada.";
    public string ImportSummary
    {
        get => _importSummary;
        private set => SetProperty(ref _importSummary, value);
    }

    private string _projectSummary = "Sin proyecto abierto.";
    public string ProjectSummary
    {
        get => _projectSummary;
        private set => SetProperty(ref _projectSummary, value);
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }
    /// <summary>
    /// Computed on every read from the session and the permission service; Refresh re-raises
    /// IsReadOnly and CanEdit after each load so bindings pick up the current values.
    /// </summary>
    public bool IsReadOnly => _session.IsReadOnly || !_permissions.CanEditGlobalPriceBank;
    public bool CanEdit => !IsReadOnly;

    /// <summary>
    /// ShowEmptyState tracks an empty bank, while HasNoFilterResults, set in UpdateSummary, is true
    /// only when rows exist but none pass the filters.
    /// </summary>
    private bool _showEmptyState = true;
    public bool ShowEmptyState
    {
        get => _showEmptyState;
        private set => SetProperty(ref _showEmptyState, value);
    }
    private bool _hasNoFilterResults;
    public bool HasNoFilterResults
    {
        get => _hasNoFilterResults;
        private set => SetProperty(ref _hasNoFilterResults, value);
    }
    public bool HasProject => _projectWorkspace.HasOpenProject;
    public ICommand OpenProjectCommand { get; }
    public ICommand CargarCatalogoChileCommand => _cargarCatalogoChileCommand;
    public ICommand PurgarCatalogoChileCommand => _purgarCatalogoChileCommand;

    public ICommand RefreshCommand => _refreshCommand;
    public ICommand ImportFileCommand => _importFileCommand;
    public ICommand DownloadTemplateCommand => _downloadTemplateCommand;
    public ICommand ImportProjectCommand => _importProjectCommand;
    public ICommand SaveSelectedCommand => _saveSelectedCommand;
    public ICommand DeleteSelectedCommand => _deleteSelectedCommand;
    public ICommand DeleteAllCommand => _deleteAllCommand;
    public ICommand NewEntryCommand => _newEntryCommand;
    public ICommand ApplyProjectPricesCommand => _applyProjectPricesCommand;
    public ICommand ClearFiltersCommand => _clearFiltersCommand;
    public ICommand ClearSearchCommand => _clearSearchCommand;

    /// <summary>
    /// Incremented by every Refresh that gets past the unsaved-changes prompt; each load compares
    /// its captured value with it to know whether a newer Refresh has taken over.
    /// </summary>
    private int _refreshGeneration;

    /// <summary>
    /// Reloads every entry and rebuilds options, selection, preview, stats and summary. Being async
    /// void, it returns to its caller at the first await, by which point the list has already been
    /// cleared.
    /// </summary>
    public async void Refresh()
    {
        // Cambios locales sin guardar: nunca se recargan en silencio encima.
        if (_entries.Any(x => x.HasChanges)
            && !WpfDialogService.Confirm(
                "Cambios sin guardar",
                "Hay cambios sin guardar en el banco de precios. ¿Desea descartarlos y recargar la lista?",
                destructive: true))
        {
            return;
        }

        // Example: Refresh A takes generation 1 and awaits, then Refresh B takes 2. When A's load
        // completes it sees 1 != 2 and returns, and its finally leaves IsBusy set, so the flag
        // clears only when B finishes.
        var generation = ++_refreshGeneration;
        IsBusy = true;
        try
        {
            // The code is captured before the list is cleared so SelectByCode can reselect the
            // same row, ignoring case, once the reload completes.
            var selectedCode = SelectedEntry?.Codigo;
            SelectedEntry = null;
            _entries.Clear();

            // With no open project the rows get a UF value of 0.
            var valorUf = HasProject ? _session.ProjectInfo.ValorUfClp : 0m;
            IReadOnlyList<PriceBankEntry> loaded;
            // The store is read on a thread-pool thread only when a WPF application dispatcher
            // exists; otherwise it is read synchronously on the calling thread.
            if (System.Windows.Application.Current?.Dispatcher is not null)
            {
                loaded = await System.Threading.Tasks.Task.Run(() => _store.GetAll());
            }
            else
            {
                loaded = _store.GetAll();
            }

            // A newer refresh started while this one was loading; only the newest fills the list.
            if (generation != _refreshGeneration)
                return;

            // Groups all collection and property updates so they run on the dispatcher thread.
            // BuildFilterOptions runs before the view refresh so a filter whose value disappeared
            // falls back to all, and RecomputeEntryStats runs before UpdateSummary because the
            // summary reads the cached counts.
            var materializeOnUi = () =>
            {
                // Each row gets the current UF value, a CanEdit callback and the project's labor
                // settings as read at this moment.
                foreach (var entry in loaded.Select(x => new PriceBankEntryVm(x, valorUf, () => CanEdit, ModoRendimientoActivo, TarifaDhActiva, IndiceMoFaActiva)))
                    _entries.Add(entry);

                BuildFilterOptions();
                _entriesView.Refresh();
                SelectByCode(selectedCode);
                ReloadProjectPreview();
                RecomputeEntryStats();
                UpdateSummary();
                UpdateProjectSummary();
                OnPropertyChanged(nameof(IsReadOnly));
                OnPropertyChanged(nameof(CanEdit));
                StatusMessage = _entries.Count == 0
                    ? "El banco de precios está vacío."
                    : $"Banco cargado con {_entries.Count} registros.";
                ShowEmptyState = _entries.Count == 0;
                _deleteAllCommand.RaiseCanExecuteChanged();
            };

            var uiDispatcher = System.Windows.Application.Current?.Dispatcher;
            // Invoke blocks until the UI thread has filled the list, so the finally block cannot
            // clear IsBusy before the rows are in place.
            if (uiDispatcher is not null && !uiDispatcher.CheckAccess())
                uiDispatcher.Invoke(materializeOnUi);
            else
                materializeOnUi();
        }
        catch (Exception ex)
        {
            // A failure while reading the store or filling the list is logged, written to the
            // status and shell activity, and shown as an error dialog; the previous rows are not
            // restored.
            AppLog.Error("PriceBank", "Falló cargar el banco de precios", ex);
            var message = OperationFailureMessages.ToUserMessage(ex);
            StatusMessage = message;
            ShellActivity.Report(message);
            WpfDialogService.Error("Banco de precios", message);
        }
        finally
        {
            // Only the newest refresh clears the busy flag.
            if (generation == _refreshGeneration)
                IsBusy = false;
        }
    }

    /// <summary>
    /// If rows have unsaved edits and the user declines the prompt in Refresh, nothing changes and
    /// this returns false. If the user accepts, Refresh clears _entries before its first await, so
    /// the check below sees no changes and returns true even while the reload is still running.
    /// </summary>
    public bool TryDiscardChanges()
    {
        Refresh();
        return !_entries.Any(x => x.HasChanges);
    }

    bool IPageWithPendingChanges.HasPendingChanges => _entries.Any(x => x.HasChanges);

    /// <summary>
    /// Session events are handled asynchronously on the dispatcher; with no current Application
    /// nothing runs. A ProjectInfo change also pushes the new UF value into every row and
    /// re-evaluates MuestraUf.
    /// </summary>
    protected override void OnSessionChanged(object? sender, ProjectSessionChangedEventArgs e)
    {
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            if (e.Kind == ProjectSessionChangeKind.ProjectInfo)
            {
                RefreshValorUfEnTodasLasFilas();
                NotifyMonedaChanged();
            }

            // These four kinds rebuild the preview, which is computed from the session materials
            // and project info; other kinds leave it as is.
            if (e.Kind is ProjectSessionChangeKind.ProjectInfo or ProjectSessionChangeKind.Materiales or ProjectSessionChangeKind.Reset or ProjectSessionChangeKind.Saved)
                ReloadProjectPreview();
        });
    }

    /// <summary>
    /// Sets the same UF value on every row, 0 when no project is open.
    /// </summary>
    private void RefreshValorUfEnTodasLasFilas()
    {
        var valorUf = HasProject ? _session.ProjectInfo.ValorUfClp : 0m;
        foreach (var x in _entries)
            x.ValorUfClp = valorUf;
    }

    private void ScheduleSearchRefresh()
    {
        // The timer is created on first use with a 200 ms interval. Stopping and restarting resets
        // the countdown, and removing the handler before adding it keeps exactly one subscription
        // however often this runs.
        _searchDebounceTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _searchDebounceTimer.Stop();
        _searchDebounceTimer.Tick -= OnSearchDebounceTick;
        _searchDebounceTimer.Tick += OnSearchDebounceTick;
        _searchDebounceTimer.Start();
    }

    private void OnSearchDebounceTick(object? sender, EventArgs e)
    {
        // Stopping the timer first makes each tick a one-shot after a pause in typing.
        _searchDebounceTimer?.Stop();
        _entriesView.Refresh();
        UpdateSummary();
    }

    private static void RebuildCategoryOptions(ObservableCollection<string> target, IEnumerable<string> source)
    {
        var rawValues = source
            .Select(x => string.IsNullOrWhiteSpace(x) ? "Sin familia" : x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Priority entries are added with the spelling from PriorityCategories, not the spelling
        // found in the rows.
        var ordered = PriorityCategories.Where(p => rawValues.Any(r => string.Equals(r, p, StringComparison.OrdinalIgnoreCase))).ToList();
        var prioritySet = new HashSet<string>(PriorityCategories, StringComparer.OrdinalIgnoreCase);
        var rest = rawValues.Where(r => !prioritySet.Contains(r)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

        target.Clear();
        target.Add("Todos");
        foreach (var v in ordered) target.Add(v);
        foreach (var v in rest) target.Add(v);
    }

    /// <summary>
    /// The current selections are read before the option lists are cleared and refilled, then
    /// restored if still offered. The Contains check is case-sensitive, so a selection whose
    /// remaining spelling differs only in case falls back to the all option.
    /// </summary>
    private void BuildFilterOptions()
    {
        var selectedCategory = SelectedCategory;
        var selectedProvider = SelectedProvider;
        var selectedCurrency = SelectedCurrency;

        RebuildCategoryOptions(_categoryOptions, _entries.Select(x => x.Categoria));
        RebuildOptions(_providerOptions, _entries.Select(x => x.Proveedor));
        RebuildOptions(_currencyOptions, _entries.Select(x => x.MonedaPrecio));

        // Each assignment goes through its property setter, so a changed value re-filters the view
        // and updates the summary.
        SelectedCategory = _categoryOptions.Contains(selectedCategory) ? selectedCategory : "Todos";
        SelectedProvider = _providerOptions.Contains(selectedProvider) ? selectedProvider : "Todos";
        SelectedCurrency = _currencyOptions.Contains(selectedCurrency) ? selectedCurrency : "Todas";
    }

    private static void RebuildOptions(ObservableCollection<string> target, IEnumerable<string> source)
    {
        var ordered = source
            .Select(x => string.IsNullOrWhiteSpace(x) ? "—" : x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

        target.Clear();
        target.Add("Todos");
        foreach (var value in ordered)
            target.Add(value);
    }

    /// <summary>
    /// A row must pass the search, the category, the provider and the currency checks; objects that
    /// are not rows are rejected.
    /// </summary>
    private bool FilterEntry(object obj)
    {
        if (obj is not PriceBankEntryVm x)
            return false;

        if (!string.IsNullOrWhiteSpace(_cachedNormalizedSearch))
        {
            var normalizedCode = _materialSearch.Normalize(x.Codigo ?? "");
            // The cached query is already normalized. It is tried against the raw code, then the
            // normalized code, then the raw description, category, provider and brand; the
            // normalized description is checked only when all of those miss.
            var matchesPrefix = (x.Codigo?.Contains(_cachedNormalizedSearch, StringComparison.OrdinalIgnoreCase) == true) ||
                                normalizedCode.Contains(_cachedNormalizedSearch, StringComparison.OrdinalIgnoreCase);

            if (!matchesPrefix &&
                x.Descripcion?.Contains(_cachedNormalizedSearch, StringComparison.OrdinalIgnoreCase) != true &&
                x.Categoria?.Contains(_cachedNormalizedSearch, StringComparison.OrdinalIgnoreCase) != true &&
                x.Proveedor?.Contains(_cachedNormalizedSearch, StringComparison.OrdinalIgnoreCase) != true &&
                x.Marca?.Contains(_cachedNormalizedSearch, StringComparison.OrdinalIgnoreCase) != true)
            {
                if (!_materialSearch.Normalize(x.Descripcion ?? "").Contains(_cachedNormalizedSearch, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
        }

        if (!string.Equals(SelectedCategory, "Todos", StringComparison.OrdinalIgnoreCase))
        {
            // "Sin familia" matches rows whose category is blank, "-" or "—"; any other selection
            // needs an equal category ignoring case, with a null category compared as "-".
            if (string.Equals(SelectedCategory, "Sin familia", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(x.Categoria) && x.Categoria != "-" && x.Categoria != "—")
                    return false;
            }
            else if (!string.Equals(x.Categoria ?? "-", SelectedCategory, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        if (!MatchesOption(SelectedProvider, x.Proveedor) || !MatchesOption(SelectedCurrency, x.MonedaPrecio))
            return false;

        return true;
    }

    // Blank values are offered as "—" by RebuildOptions; "Todos" and "Todas" mean no filter.
    private static bool MatchesOption(string? selected, string? value) =>
        string.IsNullOrEmpty(selected)
        || string.Equals(selected, "Todos", StringComparison.OrdinalIgnoreCase)
        || string.Equals(selected, "Todas", StringComparison.OrdinalIgnoreCase)
        || string.Equals(string.IsNullOrWhiteSpace(value) ? "—" : value.Trim(), selected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Filled by RecomputeEntryStats so UpdateSummary does not rescan every row on each filter
    /// change. Only distinct non-blank values are counted, ignoring case, so unlike the category
    /// options these counts never include "Sin familia".
    /// </summary>
    private int _cachedProviderCount;
    private int _cachedCategoryCount;
    private string _cachedNormalizedSearch = "";
    private System.Windows.Threading.DispatcherTimer? _searchDebounceTimer;

    /// <summary>
    /// Must run after any change to the set of rows or to their provider or category, and before
    /// UpdateSummary, or the summary shows old counts.
    /// </summary>
    private void RecomputeEntryStats()
    {
        _cachedProviderCount = _entries.Select(x => x.Proveedor).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        _cachedCategoryCount = _entries.Select(x => x.Categoria).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    }

    private void UpdateSummary()
    {
        // Enumerating the view yields only rows that pass FilterEntry, so this is the visible
        // count.
        var filteredCount = _entriesView.Cast<object>().Count();
        SummaryText = $"{filteredCount:N0} visibles · {_entries.Count:N0} total · {_cachedCategoryCount:N0} categorías · {_cachedProviderCount:N0} proveedores";
        HasNoFilterResults = _entries.Count > 0 && filteredCount == 0;

        if (HasNoFilterResults)
        {
            StatusMessage = "Sin coincidencias.";
            ShellActivity.Report(StatusMessage);
            return;
        }

        if (_entries.Count <= 0)
        {
            StatusMessage = "El banco de precios está vacío.";
            ShellActivity.Report(StatusMessage);
            return;
        }

        // Only the two automatic messages are replaced once they no longer apply; a message from a
        // save, import or delete stays. Example: with 120 rows and a search that matches none, the
        // status reads "Sin coincidencias."; clearing the search turns it into "120 visibles de
        // 120.".
        if (StatusMessage == "Sin coincidencias." || StatusMessage == "El banco de precios está vacío.")
        {
            StatusMessage = $"{filteredCount:N0} visibles de {_entries.Count:N0}.";
        }

        // The shell activity is cleared only while it still shows one of the automatic messages.
        if (ShellActivity.Text == "Sin coincidencias." || ShellActivity.Text == "El banco de precios está vacío.")
        {
            ShellActivity.Report("");
        }
    }

    private void UpdateProjectSummary()
    {
        ProjectSummary = HasProject
            ? $"{_session.ProjectInfo.Nombre} · {_session.Materiales.Count:N0} materiales"
            : "Sin proyecto abierto.";
    }

    private void ReloadProjectPreview()
    {
        // The preview is cleared first so it stays empty when no project is open. With a project,
        // the application service computes updates from the session materials and UF value, and
        // the commands that read the preview or the materials are re-raised.
        _previewUpdates.Clear();

        if (!HasProject)
        {
            ProjectSummary = "Sin proyecto abierto.";
            return;
        }

        var updates = _priceBank.PreviewProjectUpdates(_session.Materiales, _session.ProjectInfo.ValorUfClp);
        foreach (var update in updates)
            _previewUpdates.Add(new PriceBankUpdateVm(update));

        UpdateProjectSummary();
        _applyProjectPricesCommand.RaiseCanExecuteChanged();
        _importProjectCommand.RaiseCanExecuteChanged();
    }

    private bool CanImportCurrentProject() => HasProject && _session.Materiales.Count > 0 && CanEdit;
    private bool CanApplyProjectPrices() => HasProject && _previewUpdates.Count > 0 && CanEdit;

    /// <summary>
    /// Adds an unsaved row at the top; nothing reaches the store until SaveSelectedEntry runs. The
    /// code is the first 14 characters of "NUEVO-" followed by a hyphen-free GUID, so the prefix
    /// plus 8 hex digits.
    /// </summary>
    private void CreateNewEntry()
    {
        if (!CanEdit)
            return;

        var entry = new PriceBankEntryVm(new PriceBankEntry
        {
            Codigo = $"NUEVO-{Guid.NewGuid():N}"[..14],
            Descripcion = "Nuevo material",
            Unidad = "",
            Categoria = "General",
            MatClp = 0,
            MoClp = 0,
            MonedaPrecio = "CLP",
            FechaPrecio = DateTime.Today,
            OrigenPrecio = "Edición manual",
            ProyectoOrigen = HasProject ? _session.ProjectInfo.Nombre : ""
        }, HasProject ? _session.ProjectInfo.ValorUfClp : 0m, () => CanEdit, ModoRendimientoActivo, TarifaDhActiva, IndiceMoFaActiva);
        // Inserting at index 0 and refreshing puts the row first in the view before it is
        // selected.
        _entries.Insert(0, entry);
        _entriesView.Refresh();
        SelectedEntry = entry;
        StatusMessage = "Fila nueva creada. Complete los campos y guarde.";
        ShowEmptyState = false;
        RecomputeEntryStats();
        UpdateSummary();
        _deleteAllCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Writes the selected row to the store, treating a code change as delete then upsert, and
    /// copies the saved values onto the project material with the same code.
    /// </summary>
    private void SaveSelectedEntry()
    {
        if (!CanEdit || SelectedEntry is null)
            return;

        if (string.IsNullOrWhiteSpace(SelectedEntry.Codigo))
        {
            WpfDialogService.Info("Banco de precios", "El código no puede quedar vacío.");
            return;
        }

        var originalCode = SelectedEntry.OriginalCodigo;
        var newCode = SelectedEntry.Codigo;
        // A change that differs only in case is not a rename and is saved over the same record; a
        // blank original code also means no rename, so nothing is deleted.
        var isRename = !string.Equals(originalCode, SelectedEntry.Codigo, StringComparison.OrdinalIgnoreCase)
                       && !string.IsNullOrWhiteSpace(originalCode);

        if (isRename)
        {
            // Example: renaming "A1" to "B2" stops with a message when "B2" is already another
            // record; if "B2" is free, "A1" is deleted and the row is then upserted as "B2".
            var existing = _store.GetByCodigo(newCode);
            if (existing is not null && !string.Equals(existing.Codigo, originalCode, StringComparison.OrdinalIgnoreCase))
            {
                WpfDialogService.Info("Banco de precios", $"Ya existe un precio con el código '{newCode}'.");
                return;
            }

            _store.Delete(originalCode);
        }

        SelectedEntry.Source.ActualizadoEn = AppClock.Now;
        _store.Upsert(SelectedEntry.Source);
        SelectedEntry.MarkSavedAs(SelectedEntry.Codigo);

        // Propagar al material del proyecto activo si coincide por código
        if (HasProject && CanEdit)
        {
            // A renamed row is looked up in the project by its old code, because the project
            // material still carries that code.
            var codeToFind = isRename ? originalCode! : newCode;
            var material = _session.Materiales
                .FirstOrDefault(m => CodeHelper.Match(m.Codigo, codeToFind));
            // When no material matches but a cubicación row uses the code, a new material is built
            // from the saved entry and added to the project.
            if (material is null && _session.Cubicacion.Any(r => CodeHelper.Match(r.Codigo, codeToFind)))
            {
                material = MapEntryToMaterial(SelectedEntry.Source);
                _session.Materiales.Add(material);
            }

            if (material is not null)
            {
                if (isRename) material.Codigo = newCode;
                // MatClp takes the row's PrecioClp, and RecalcularUf is then called with the
                // project's UF value after all the fields are copied.
                material.MatClp = SelectedEntry.PrecioClp;
                material.MoClp = SelectedEntry.MoClp;
                material.MoFactorBase = SelectedEntry.MoFactorBase;
                material.RendimientoDh = SelectedEntry.RendimientoDh;
                material.DiaXPareja = SelectedEntry.DiaXPareja;
                material.MoFormulaTipo = SelectedEntry.MoFormulaTipo;
                material.MoPorcentajeMaterial = SelectedEntry.MoPorcentajeMaterial;
                material.Descripcion = SelectedEntry.Descripcion;
                material.Unidad = SelectedEntry.Unidad;
                material.FechaPrecio = SelectedEntry.FechaPrecio;
                material.Proveedor = SelectedEntry.Proveedor;
                material.MonedaPrecio = SelectedEntry.MonedaPrecio;
                material.RecalcularUf(_session.ProjectInfo.ValorUfClp);
                // Mantener coherente el APU vivo con el material editado.
                var changedApu = _session.SyncCubicacionPricesFromMateriales();
                // Cubicacion is marked dirty as well only when the sync reports at least one
                // changed row.
                _session.MarkDirty(changedApu > 0 ? new[] { ProjectDirtyScope.Materiales, ProjectDirtyScope.Cubicacion }
                                                  : new[] { ProjectDirtyScope.Materiales });
            }
        }

        // Options, stats, summary and preview are rebuilt because the saved values can change any
        // of them.
        BuildFilterOptions();
        _entriesView.Refresh();
        RecomputeEntryStats();
        UpdateSummary();
        ReloadProjectPreview();
        StatusMessage = $"'{newCode}' guardado en el banco de precios.";
    }

    private void DeleteSelectedEntry()
    {
        if (!CanEdit || SelectedEntry is null)
            return;

        var code = SelectedEntry.Codigo;
        var confirmed = WpfDialogService.Confirm(
            "Eliminar precio",
            $"¿Eliminar '{code}' del banco de precios? Esta acción no se puede deshacer.",
            destructive: true);
        if (!confirmed)
            return;

        // Deletes by the stored original code when there is one, because the visible code may hold
        // an unsaved edit; otherwise it deletes by the visible code.
        if (!string.IsNullOrWhiteSpace(SelectedEntry.OriginalCodigo))
            _store.Delete(SelectedEntry.OriginalCodigo!);
        else
            _store.Delete(code);

        _entries.Remove(SelectedEntry);
        SelectedEntry = null;
        _entriesView.Refresh();
        BuildFilterOptions();
        RecomputeEntryStats();
        UpdateSummary();
        ReloadProjectPreview();
        StatusMessage = $"'{code}' fue eliminado.";
        ShowEmptyState = _entries.Count == 0;
        _deleteAllCommand.RaiseCanExecuteChanged();
    }

    private void DeleteAllEntries()
    {
        // Needs rows and the ConfirmDeleteAll answer. The backup is attempted before the store is
        // emptied, and a failed backup does not stop the deletion.
        if (!CanEdit || _entries.Count == 0)
            return;

        var count = _entries.Count;
        if (!ConfirmDeleteAll(
            $"Se eliminarán los {count:N0} precios del banco de forma permanente. "
            + $"Esta acción NO se puede deshacer.\n"
            + $"Se creará un respaldo de seguridad preventivo antes de continuar.\n\n"
            + $"¿Continuar?"))
            return;

        var backupPath = TryCreateBackupBeforeDeleteAll();
        _store.DeleteAll();
        _entries.Clear();
        SelectedEntry = null;
        _entriesView.Refresh();
        BuildFilterOptions();
        RecomputeEntryStats();
        UpdateSummary();
        ReloadProjectPreview();
        // The backup file name appears in the status only when a backup was made.
        StatusMessage = string.IsNullOrWhiteSpace(backupPath)
            ? $"Se eliminaron {count:N0} precios del banco."
            : $"Se eliminaron {count:N0} precios del banco (respaldo: {Path.GetFileName(backupPath)}).";
        ShowEmptyState = true;
        _deleteAllCommand.RaiseCanExecuteChanged();
    }

    // Copia segura de la BD antes de operaciones destructivas masivas. Devuelve la ruta del
    // respaldo o null si falla (no bloquea la operación en sí).
    internal string? TryCreateBackupBeforeDeleteAll()
    {
        try
        {
            // Only a concrete PriceBankStore exposes a database path; any other store, a blank
            // path or a missing file returns null without copying.
            var dbPath = (_store as PriceBankStore)?.DatabasePath;
            if (!string.IsNullOrWhiteSpace(dbPath) && File.Exists(dbPath))
            {
                var dir = Path.GetDirectoryName(dbPath) ?? "";
                var name = Path.GetFileName(dbPath);
                var backupPath = Path.Combine(dir, $"{name}.{AppClock.Now:yyyyMMdd_HHmmss}.bak");
                File.Copy(dbPath, backupPath, overwrite: true);
                AppLog.Info("PriceBank", $"Respaldo preventivo del banco de precios creado en: {backupPath}");
                return backupPath;
            }
        }
        catch (Exception ex)
        {
            AppLog.Warning("PriceBank", "No se pudo generar el respaldo preventivo del banco de precios", ex);
        }

        return null;
    }

    /// <summary>
    /// Cancelling or an empty file name does nothing; a write failure is logged and shown, and the
    /// status message is left unchanged.
    /// </summary>
    private void DownloadImportTemplate()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Descargar plantilla de lista de precios",
            Filter = "Excel (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv",
            FileName = "Plantilla_Lista_Precios_Tormetor.xlsx",
            AddExtension = true,
            DefaultExt = ".xlsx",
            OverwritePrompt = true
        };

        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FileName))
            return;

        try
        {
            PriceBankSeeder.WriteImportTemplate(dialog.FileName);
            StatusMessage = $"Plantilla guardada: {Path.GetFileName(dialog.FileName)}";
            WpfDialogService.Info("Plantilla lista",
                "Plantilla guardada con las columnas:\nCódigo | Descripción | UN | Precio CLP | Familia | MO\n\nComplete sus precios (CLP) e importe el archivo con «Importar lista».");
        }
        catch (Exception ex)
        {
            AppLog.Error("PriceBank", "Falló: Descargar plantilla", ex);
            WpfDialogService.Error("Descargar plantilla", OperationFailureMessages.ToUserMessage(ex));
        }
    }

    /// <summary>
    /// Each setter re-filters only when its value changes, so the explicit refresh and summary make
    /// one pass even when every filter was already clear; the status is set last so it replaces any
    /// message that UpdateSummary wrote.
    /// </summary>
    private void ClearFilters()
    {
        SearchText = "";
        SelectedCategory = "Todos";
        SelectedProvider = "Todos";
        SelectedCurrency = "Todas";
        _entriesView.Refresh();
        UpdateSummary();
        StatusMessage = "Filtros limpiados.";
    }

    // Parámetros de mano de obra del proyecto abierto.
    private bool ModoRendimientoActivo =>
        HasProject && string.Equals(_session.ProjectInfo.ModoMoInstalacion, "Rendimiento", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Without a project the labor mode is off and the rate is 0.
    /// </summary>
    private decimal TarifaDhActiva => HasProject ? _session.ProjectInfo.TarifaDhClp : 0m;

    /// <summary>
    /// A non-positive project index is passed to rows as 0.
    /// </summary>
    private decimal IndiceMoFaActiva =>
        HasProject && _session.ProjectInfo.IndiceMoFa > 0 ? _session.ProjectInfo.IndiceMoFa : 0m;

    /// <summary>
    /// Fills blanks so the material never gets null text: the currency defaults to CLP, a default
    /// date becomes today and a blank origin becomes "Importación de banco".
    /// </summary>
    private static MaterialRow MapEntryToMaterial(PriceBankEntry entry) => new()
    {
        Codigo = entry.Codigo ?? "",
        Descripcion = entry.Descripcion ?? "",
        Unidad = entry.Unidad ?? "",
        Categoria = entry.Categoria ?? "",
        MatClp = entry.MatClp,
        MoClp = entry.MoClp,
        MoFactorBase = entry.MoFactorBase,
        RendimientoDh = entry.RendimientoDh,
        DiaXPareja = entry.DiaXPareja,
        MoFormulaTipo = entry.MoFormulaTipo,
        MoPorcentajeMaterial = entry.MoPorcentajeMaterial,
        MonedaPrecio = string.IsNullOrWhiteSpace(entry.MonedaPrecio) ? "CLP" : entry.MonedaPrecio,
        Proveedor = entry.Proveedor ?? "",
        Marca = entry.Marca ?? "",
        FechaPrecio = entry.FechaPrecio == default ? DateTime.Today : entry.FechaPrecio,
        OrigenPrecio = string.IsNullOrWhiteSpace(entry.OrigenPrecio) ? "Importación de banco" : entry.OrigenPrecio
    };

    /// <summary>
    /// Returns null when the dialog is cancelled, which ImportFromFile treats as no import.
    /// </summary>
    private static string? PromptPriceFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Importar banco de precios",
            Filter = "Archivos Excel o CSV|*.xlsx;*.xlsm;*.csv|Excel (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|CSV (*.csv)|*.csv|Todos los archivos|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// The match ignores case; if the code is gone after a reload, the selection stays null as
    /// Refresh left it.
    /// </summary>
    private void SelectByCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return;

        var match = _entries.FirstOrDefault(x => string.Equals(x.Codigo, code, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
            SelectedEntry = match;
    }

    /// <summary>
    /// Parameterless overload bound to ImportFileCommand; it always shows the file dialog.
    /// </summary>
    public void ImportFromFile() => ImportFromFile(null);

    public void ImportFromFile(string? explicitPath)
    {
        if (!CanEdit)
            return;

        // A non-blank explicit path skips the dialog.
        var path = !string.IsNullOrWhiteSpace(explicitPath) ? explicitPath : PromptPriceFile();
        if (path is null)
            return;

        try
        {
            if (_entries.Any(x => x.HasChanges)
                && !WpfDialogService.Confirm(
                    "Cambios sin guardar",
                    "Hay cambios sin guardar. ¿Desea descartarlos antes de importar un archivo?",
                    destructive: true))
            {
                return;
            }

            var parsed = PriceBankSeeder.ParseFile(path);
            if (parsed.Count == 0)
            {
                WpfDialogService.Info("Importar precios", "El archivo no contiene registros válidos.\n\n" + PriceBankSeeder.ImportFormatHelpMessage);
                return;
            }

            // Parsed entries become material rows so the same ImportFromProject path consolidates
            // them, with the file name without extension as the project name.
            var materials = parsed.Select(MapEntryToMaterial).ToList();
            var result = _priceBank.ImportFromProject(materials, Path.GetFileNameWithoutExtension(path) ?? "");
            Refresh();
            // The counts come from the service result: rows processed and entries saved.
            ImportSummary = $"Archivo: {Path.GetFileName(path)} · filas: {result.MaterialesProcesados:N0} · consolidadas: {result.EntradasGuardadas:N0}";
            AppendImportLog(ImportSummary);
            StatusMessage = "Importación completada.";
        }
        catch (Exception ex)
        {
            AppLog.Error("PriceBank", "Falló: Importar precios", ex);
            var message = OperationFailureMessages.ToUserMessage(ex);
            WpfDialogService.Error("Importar precios", message);
            StatusMessage = message;
        }
    }

    private void ImportCurrentProject()
    {
        // Shows a message instead of returning silently when editing is not allowed or no project
        // with materials is open.
        if (!CanEdit || !CanImportCurrentProject())
        {
            WpfDialogService.Info("Banco de precios", "Abra un proyecto con materiales antes de importar al banco.");
            return;
        }

        try
        {
            if (_entries.Any(x => x.HasChanges)
                && !WpfDialogService.Confirm(
                    "Cambios sin guardar",
                    "Hay cambios sin guardar. ¿Desea descartarlos antes de actualizar desde el proyecto?",
                    destructive: true))
            {
                return;
            }

            var result = _priceBank.ImportFromProject(_session.Materiales, _session.ProjectInfo.Nombre);
            Refresh();
            ImportSummary = $"Proyecto: {_session.ProjectInfo.Nombre} · materiales: {result.MaterialesProcesados:N0} · consolidados: {result.EntradasGuardadas:N0}";
            AppendImportLog(ImportSummary);
            StatusMessage = "Banco actualizado desde el proyecto activo.";
        }
        catch (Exception ex)
        {
            AppLog.Error("PriceBank", "Falló: Actualizar banco", ex);
            var message = OperationFailureMessages.ToUserMessage(ex);
            WpfDialogService.Error("Actualizar banco", message);
            StatusMessage = message;
        }
    }

    private void ApplyProjectPrices()
    {
        if (!CanEdit || !CanApplyProjectPrices())
            return;

        if (!WpfDialogService.Confirm("Aplicar precios", "Se aplicarán los precios del banco al proyecto activo. La operación quedará marcada como cambio.", destructive: true))
            return;

        try
        {
            // Incorporar al proyecto los insumos del catálogo usados en la cubicación que aún
            // no existen entre sus materiales.
            var existingCodes = new HashSet<string>(_session.Materiales.Select(m => CodeHelper.Normalize(m.Codigo)), StringComparer.OrdinalIgnoreCase);
            // Distinct compares raw codes, while membership in the project uses
            // CodeHelper.Normalize on both sides; codes missing from the store are skipped.
            var missing = _session.Cubicacion
                .Where(r => !string.IsNullOrWhiteSpace(r.Codigo))
                .Select(r => r.Codigo)
                .Distinct()
                .Where(c => !existingCodes.Contains(CodeHelper.Normalize(c)))
                .ToList();
            foreach (var code in missing)
            {
                var catalogEntry = _store.GetByCodigo(code);
                if (catalogEntry is not null)
                    _session.Materiales.Add(MapEntryToMaterial(catalogEntry));
            }

            // The preview rows' sources are the updates that are applied.
            var result = _priceBank.ApplyBankPricesToProject(
                _session.Materiales,
                _session.ProjectInfo,
                PreviewUpdates.Select(x => x.Source).ToList(),
                _session.ProjectInfo.ValorUfClp);

            // Only an Applied result with at least one price re-syncs cubicación, marks both
            // scopes dirty and rebuilds the preview; other outcomes show a message.
            if (result.Status == PriceBankApplyStatus.Applied && result.AppliedCount > 0)
            {
                // Re-derivar el APU vivo (Cubicacion) desde los materiales ya actualizados.
                _session.SyncCubicacionPricesFromMateriales();
                _session.MarkDirty(ProjectDirtyScope.Materiales, ProjectDirtyScope.Cubicacion);
                StatusMessage = $"Aplicados {result.AppliedCount:N0} precios al proyecto.";
                ReloadProjectPreview();
                UpdateSummary();
            }
            else if (result.Status == PriceBankApplyStatus.BlockedByFrozenPrices)
            {
                WpfDialogService.Info("Aplicar precios", "El proyecto está congelado. No se aplicaron cambios.");
            }
            else
            {
                WpfDialogService.Info("Aplicar precios", "No hay precios nuevos para aplicar.");
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("PriceBank", "Falló: Aplicar precios", ex);
            var message = OperationFailureMessages.ToUserMessage(ex);
            WpfDialogService.Error("Aplicar precios", message);
            StatusMessage = message;
        }
    }

    private void AppendImportLog(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        // Newest line first with an HH:mm prefix; the log keeps at most 6 lines, dropping the
        // oldest.
        _importLog.Insert(0, $"{DateTime.Now:HH:mm} · {message}");
        while (_importLog.Count > 6)
            _importLog.RemoveAt(_importLog.Count - 1);
    }

    public void CargarCatalogoChile()
    {
        if (!CanEdit) return;

        // This confirmation is not marked destructive, unlike the purge and delete prompts.
        var confirmed = WpfDialogService.Confirm(
            "Cargar Catálogo Base Chile 2026",
            "¿Desea cargar el Catálogo Base Chile 2026 (811 insumos canónicos: cables libres de halógenos, bandejas BPC, canalizaciones EMT, tableros y malla a tierra)?\n\n• Los materiales nuevos se agregarán al catálogo.\n• Si ya tiene materiales propios con el mismo código, se mantendrán sus precios.\n• Podrá identificarlos o eliminarlos en cualquier momento desde el menú Acciones.",
            destructive: false);

        if (!confirmed) return;

        try
        {
            // The embedded catalog is tried first; only when it is empty is a seed file searched
            // for from the application base directory and parsed.
            var entries = PriceBankSeeder.GetEmbeddedEntries();
            if (entries.Count == 0)
            {
                var path = PriceBankSeeder.FindSeedFile(AppContext.BaseDirectory);
                if (path is not null)
                    entries = PriceBankSeeder.ParseFile(path);
            }

            if (entries.Count == 0)
            {
                WpfDialogService.Info("Catálogo Base Chile", "No se encontró el catálogo base embebido ni en disco.");
                return;
            }

            // Only codes the bank does not hold are loaded, so own materials keep their prices and
            // origin. The reported count is the value returned by UpsertMany, not the number of
            // parsed entries.
            var held = _store.GetAll().Select(x => x.Codigo.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var count = _store.UpsertMany(entries.Where(x => !held.Contains(x.Codigo.Trim())));
            Refresh();
            AppendImportLog($"Catálogo Base Chile 2026 cargado: {count} insumos");
            StatusMessage = $"Catálogo Base Chile cargado con {count} insumos.";
            WpfDialogService.Info("Catálogo cargado", $"Se incorporaron exitosamente {count} materiales del Catálogo Base Chile 2026 al banco.");
        }
        catch (Exception ex)
        {
            AppLog.Error("BancoPrecios", "Error al cargar catálogo base Chile", ex);
            // The raw exception message is shown here, while the other handlers go through
            // OperationFailureMessages.
            WpfDialogService.Error("Error al cargar catálogo", ex.Message);
        }
    }

    public void PurgarCatalogoChile()
    {
        if (!CanEdit) return;

        var confirmed = WpfDialogService.Confirm(
            "Purgar Catálogo Base Chile",
            "¿Desea eliminar únicamente los materiales cuyo origen sea 'Catálogo Base Chile 2026' o 'Banco inicial'?\n\nLos materiales ingresados manualmente o importados desde las listas internas de su empresa NO se eliminarán.",
            destructive: true);

        if (!confirmed) return;

        try
        {
            // Deletion by origin goes through the concrete PriceBankStore only; with any other
            // store both calls count 0 and nothing is removed. The two counts are summed for the
            // messages.
            var deletedCount = (_store as PriceBankStore)?.DeleteByOrigen("Catálogo Base Chile 2026") ?? 0;
            deletedCount += (_store as PriceBankStore)?.DeleteByOrigen("Banco inicial") ?? 0;
            Refresh();
            AppendImportLog($"Catálogo Base purgado: {deletedCount} materiales eliminados");
            StatusMessage = $"Se eliminaron {deletedCount} materiales del Catálogo Base Chile.";
            WpfDialogService.Info("Catálogo purgado", $"Se eliminaron {deletedCount} materiales del Catálogo Base. Sus listas internas y proyectos se mantienen intactos.");
        }
        catch (Exception ex)
        {
            AppLog.Error("BancoPrecios", "Error al purgar catálogo base Chile", ex);
            WpfDialogService.Error("Error al purgar catálogo", ex.Message);
        }
    }
}
