/*
 * Builds the state of the final review page. Refresh asks IFinalReviewService for a summary of the
 * session's project data, wraps each issue in a ReviewIssueVm, and rebuilds the checklist, the
 * per-severity bullet lists, the counters and the readiness flags from that summary. A filtered,
 * sorted ICollectionView over the issue collection drives the issue list. A separate "war room"
 * ordering of the same issues drives a single focused issue with next and previous navigation;
 * that ordering leaves out any issue the user has hidden with mark-resolved. Session changes are
 * debounced through a 300 ms DispatcherTimer before a refresh runs. Each filter change refreshes
 * the view first and then recomputes the summary text, because the visible count is read from the
 * view.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using MileTo.Wpf;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Navigation;
using MileTo.Wpf.Shell;
using MileTo.Wpf.Features.Apu;
using MileTo.Wpf.Features.Dashboard;
using System.Linq;
namespace MileTo.Wpf.Features.Review;

/// <summary>
/// Fills ObservableCollections that are exposed for binding, and debounces with a DispatcherTimer,
/// which raises Tick on the dispatcher thread that created it.
/// </summary>
public sealed class ReviewViewModel : SessionAwareViewModelBase, IRefreshablePage
{
    private readonly IShellNavigationHost shell;
    private readonly BudgetProjectSession session;
    private readonly IProjectWorkspaceService workspace;
    private readonly IFinalReviewService finalReview;
    /// <summary>
    /// Default view over issues. Its Filter is only re-evaluated when the collection changes or
    /// Refresh is called, so every change to the search, severity, category or resolved set must
    /// call issuesView.Refresh().
    /// </summary>
    private readonly ICollectionView issuesView;
    private readonly ObservableCollection<ReviewIssueVm> issues = new();
    private readonly ObservableCollection<ChecklistItemVm> checklist = new();
    /// <summary>
    /// Each of these four lists holds at most eight bullet strings per severity, written by
    /// BuildCollections.
    /// </summary>
    private readonly ObservableCollection<string> blockers = new();
    private readonly ObservableCollection<string> criticals = new();
    private readonly ObservableCollection<string> warnings = new();
    private readonly ObservableCollection<string> infos = new();
    private string searchText = "";
    /// <summary>
    /// Display text compared case-insensitively in FilterIssue. "Todas" means no severity
    /// restriction.
    /// </summary>
    private string selectedSeverity = "Todas";
    private string summaryText = "0 problemas";
    private string projectSummary = "Sin proyecto abierto.";
    private string statusMessage = "Revisión no calculada.";
    private string readinessMessage = "Sin validación.";
    private bool showEmptyState;
    private bool isLoading;
    private bool readyToExport;
    private decimal confidencePct;
    private string visibleIssuesLabel = "0 visibles";
    private ReviewIssueVm? selectedIssue;
    /// <summary>
    /// Starts true. Refresh only ever keeps it or sets it to true, so only the IsWarRoomMode setter
    /// can turn it off.
    /// </summary>
    private bool isWarRoomMode = true;
    private ReviewIssueVm? focusIssue;
    private string filterLabel = "Todas las categorías";
    /// <summary>
    /// Null means no category restriction. It is set from checklist rows through SetCategoryFilter
    /// and cleared by ResetFilters.
    /// </summary>
    private FinalReviewCategory? activeCategoryFilter;

    private readonly RelayCommand refreshCommand;
    private readonly RelayCommand fixEquipmentClassificationCommand;
    private readonly RelayCommand goToIssueCommand;
    private readonly RelayCommand resetFilterCommand;
    private readonly RelayCommand clearSearchCommand;
    private readonly RelayCommand nextWarRoomIssueCommand;
    private readonly RelayCommand previousWarRoomIssueCommand;
    private readonly RelayCommand markResolvedLocalCommand;
    private readonly RelayCommand<string> toggleSeverityFilterCommand;
    /// <summary>
    /// IDs of issues the user hid with MarkResolvedLocal, compared case-insensitively. They are
    /// excluded from the filter, most counters and the war room order. The set lives only in this
    /// instance and is pruned in Refresh to IDs the service still reports.
    /// </summary>
    private readonly HashSet<string> locallyResolvedIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Created lazily on the first session change and set back to null in DisposeCore.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? sessionRefreshDebounceTimer;

    /// <summary>
    /// Pulls the session and services from the host and delegates to the main constructor.
    /// </summary>
    public ReviewViewModel(IShellNavigationHost shell, WpfAppHost host)
        : this(shell, host.Session, host.ProjectWorkspace, host.FinalReview)
    {
    }

    /// <summary>
    /// The attribute tells ActivatorUtilities to pick this constructor when the view model is
    /// created through dependency injection.
    /// </summary>
    [Microsoft.Extensions.DependencyInjection.ActivatorUtilitiesConstructor]
    public ReviewViewModel(IShellNavigationHost shell, BudgetProjectSession session, IProjectWorkspaceService workspace, IFinalReviewService finalReview)
        : base(session)
    {
        this.shell = shell;
        this.session = session;
        this.workspace = workspace;
        this.finalReview = finalReview;
        refreshCommand = new RelayCommand(Refresh);
        fixEquipmentClassificationCommand = new RelayCommand(FixEquipmentClassification, CanFixEquipmentClassification);
        goToIssueCommand = new RelayCommand(GoToSelectedIssue, CanGoToSelectedIssue);
        resetFilterCommand = new RelayCommand(ResetFilters, () => HasActiveFilters);
        clearSearchCommand = new RelayCommand(ClearSearch, () => HasSearchText);
        // Both CanExecute checks rebuild the war room list on every query.
        nextWarRoomIssueCommand = new RelayCommand(NextWarRoomIssue, () => GetWarRoomIssues().Count > 0);
        previousWarRoomIssueCommand = new RelayCommand(PreviousWarRoomIssue, () => GetWarRoomIssues().Count > 0);
        markResolvedLocalCommand = new RelayCommand(MarkResolvedLocal, () => FocusIssue != null);
        GoToExportCommand = new RelayCommand(() => shell.RequestNavigate(ShellRoute.OfferDocuments));
        GoToBudgetCommand = new RelayCommand(() => shell.RequestNavigate(ShellRoute.Itemized));
        OpenProjectCommand = new RelayCommand(() => shell.OpenProjectAsync());
        // Clicking the severity that is already active returns to "Todas", and a null parameter
        // counts as "Todas". For example, with SelectedSeverity "Bloqueante", the parameter
        // "bloqueante" resets the filter and "Info" switches to Info.
        toggleSeverityFilterCommand = new RelayCommand<string>(param =>
        {
            var p = param ?? "Todas";
            if (String.Equals(SelectedSeverity, p, StringComparison.OrdinalIgnoreCase))
                SelectedSeverity = "Todas";
            else
                SelectedSeverity = p;
        });

        // GetDefaultView returns the same view for the same collection, so this filter and sort
        // also apply to any binding made directly to Issues.
        issuesView = CollectionViewSource.GetDefaultView(issues);
        issuesView.Filter = FilterIssue;
        // Sorts by the Severity enum value, then ItemId, then Codigo. These are the same keys
        // GetWarRoomIssues uses, although that method compares the strings with OrdinalIgnoreCase.
        issuesView.SortDescriptions.Add(new SortDescription(nameof(ReviewIssueVm.Severity), ListSortDirection.Ascending));
        issuesView.SortDescriptions.Add(new SortDescription(nameof(ReviewIssueVm.ItemId), ListSortDirection.Ascending));
        issuesView.SortDescriptions.Add(new SortDescription(nameof(ReviewIssueVm.Codigo), ListSortDirection.Ascending));

        // Runs a full synchronous review during construction, so the services must already be
        // usable here.
        Refresh();
    }

    /// <summary>
    /// Session changes are not applied at once; they only restart the debounce timer.
    /// </summary>
    protected override void OnSessionChanged(object? sender, ProjectSessionChangedEventArgs e)
    {
        ScheduleSessionRefresh();
    }

    /// <summary>
    /// Each call restarts the 300 ms interval, so a burst of changes produces one refresh 300 ms
    /// after the last change. Removing the handler before adding it keeps exactly one handler
    /// attached.
    /// </summary>
    private void ScheduleSessionRefresh()
    {
        sessionRefreshDebounceTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        sessionRefreshDebounceTimer.Stop();
        sessionRefreshDebounceTimer.Tick -= OnSessionRefreshDebounceTick;
        sessionRefreshDebounceTimer.Tick += OnSessionRefreshDebounceTick;
        sessionRefreshDebounceTimer.Start();
    }

    /// <summary>
    /// Stopping the timer makes each scheduled refresh fire once. Refresh is queued on the
    /// application dispatcher, and nothing happens when Application.Current is null.
    /// </summary>
    private void OnSessionRefreshDebounceTick(object? sender, EventArgs e)
    {
        sessionRefreshDebounceTimer?.Stop();
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(Refresh);
    }

    /// <summary>
    /// Detaches the tick handler and drops the timer so a pending tick cannot refresh a disposed
    /// page.
    /// </summary>
    protected override void DisposeCore()
    {
        if (sessionRefreshDebounceTimer != null)
        {
            sessionRefreshDebounceTimer.Stop();
            sessionRefreshDebounceTimer.Tick -= OnSessionRefreshDebounceTick;
            sessionRefreshDebounceTimer = null;
        }
    }

    public ObservableCollection<ReviewIssueVm> Issues => issues;
    public ICollectionView FilteredIssues => issuesView;
    public ObservableCollection<ChecklistItemVm> Checklist => checklist;
    public ObservableCollection<string> Blockers => blockers;
    public ObservableCollection<string> Criticals => criticals;
    public ObservableCollection<string> Warnings => warnings;
    public ObservableCollection<string> Infos => infos;

    /// <summary>
    /// Selecting an issue that is not locally resolved also makes it the focus issue. SetFocusIssue
    /// writes the backing field directly, so this setter is not entered again.
    /// </summary>
    public ReviewIssueVm? SelectedIssue
    {
        get => selectedIssue;
        set
        {
            if (!SetProperty(ref selectedIssue, value)) return;
            OnPropertyChanged(nameof(HasSelectedIssue));
            goToIssueCommand.RaiseCanExecuteChanged();
            if (value != null && !locallyResolvedIds.Contains(value.Source.Id))
                SetFocusIssue(value);
        }
    }

    public bool HasSelectedIssue => SelectedIssue != null;

    /// <summary>
    /// Raises every property derived from the focus and refreshes the war room commands, whose
    /// CanExecute depends on it.
    /// </summary>
    public ReviewIssueVm? FocusIssue
    {
        get => focusIssue;
        private set
        {
            if (!SetProperty(ref focusIssue, value)) return;
            OnPropertyChanged(nameof(FocusIssueSummary));
            OnPropertyChanged(nameof(WarRoomProgressText));
            OnPropertyChanged(nameof(IsFocusBlocker));
            OnPropertyChanged(nameof(IsFocusCritical));
            OnPropertyChanged(nameof(IsFocusWarning));
            OnPropertyChanged(nameof(IsFocusInfo));
            markResolvedLocalCommand.RaiseCanExecuteChanged();
            nextWarRoomIssueCommand.RaiseCanExecuteChanged();
            previousWarRoomIssueCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsFocusBlocker => FocusIssue?.IsBlocker ?? false;
    public bool IsFocusCritical => FocusIssue?.IsCritical ?? false;
    public bool IsFocusWarning => FocusIssue?.IsWarning ?? false;
    public bool IsFocusInfo => FocusIssue?.IsInfo ?? false;

    /// <summary>
    /// Turning the mode on or off re-picks the focus without a preferred ID: the first blocker,
    /// then the selected issue, then the first war room issue.
    /// </summary>
    public bool IsWarRoomMode
    {
        get => isWarRoomMode;
        set
        {
            if (!SetProperty(ref isWarRoomMode, value)) return;
            SyncFocusIssue();
        }
    }

    public string FocusIssueSummary => FocusIssue == null
        ? "Sin alertas pendientes en esta sesión."
        : $"{FocusIssue.SeverityText} · {FocusIssue.CategoryText} — {FocusIssue.Problem}";

    /// <summary>
    /// Shows a 1-based position in the war room order. With three open issues and the second one
    /// focused the text is "2/3". A null or missing focus makes FindIndex yield -1, giving 0, which
    /// is raised to 1 and shown as "1/3". An empty list shows "0/0".
    /// </summary>
    public string WarRoomProgressText
    {
        get
        {
            var list = GetWarRoomIssues();
            if (list.Count == 0) return "0/0";
            var idx = FocusIssue == null ? 0 : list.FindIndex(x => ReferenceEquals(x, FocusIssue)) + 1;
            if (idx <= 0) idx = 1;
            return $"{idx}/{list.Count}";
        }
    }

    public IReadOnlyList<string> SeverityOptions => SeverityOptionsInternal;

    /// <summary>
    /// The view is refreshed before UpdateSummary because the visible count is taken by enumerating
    /// the view.
    /// </summary>
    public string SearchText
    {
        get => searchText;
        set
        {
            if (!SetProperty(ref searchText, value)) return;
            OnPropertyChanged(nameof(HasSearchText));
            OnPropertyChanged(nameof(HasActiveFilters));
            clearSearchCommand.RaiseCanExecuteChanged();
            resetFilterCommand.RaiseCanExecuteChanged();
            issuesView.Refresh();
            UpdateSummary();
        }
    }

    public ICommand ToggleSeverityFilterCommand => toggleSeverityFilterCommand;
    public bool IsBlockerFilterActive => string.Equals(selectedSeverity, "Bloqueante", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Accepts the singular and plural forms, matching FilterIssue, where this filter keeps both
    /// Warning and Critical issues.
    /// </summary>
    public bool IsWarningFilterActive => string.Equals(selectedSeverity, "Advertencia", StringComparison.OrdinalIgnoreCase)
                                       || string.Equals(selectedSeverity, "Advertencias", StringComparison.OrdinalIgnoreCase);

    public string SelectedSeverity
    {
        get => selectedSeverity;
        set
        {
            if (!SetProperty(ref selectedSeverity, value)) return;
            OnPropertyChanged(nameof(HasActiveFilters));
            OnPropertyChanged(nameof(IsBlockerFilterActive));
            OnPropertyChanged(nameof(IsWarningFilterActive));
            resetFilterCommand.RaiseCanExecuteChanged();
            issuesView.Refresh();
            UpdateSummary();
        }
    }

    public string FilterLabel
    {
        get => filterLabel;
        private set => SetProperty(ref filterLabel, value);
    }

    public bool HasSearchText => !String.IsNullOrWhiteSpace(searchText);
    public bool HasActiveFilter => activeCategoryFilter != null;
    /// <summary>
    /// Counts the category filter as well, unlike HasActiveFilter, which looks at the category
    /// only.
    /// </summary>
    public bool HasActiveFilters => HasSearchText
                                    || !String.Equals(selectedSeverity, "Todas", StringComparison.OrdinalIgnoreCase)
                                    || activeCategoryFilter.HasValue;

    /// <summary>
    /// Excludes locally resolved issues, so hiding a blocker lowers this count. ReadyToExport still
    /// comes from the service.
    /// </summary>
    public int BlockerCount => Math.Max(0, issues.Count(x => x.Severity == FinalReviewSeverity.Blocker && !locallyResolvedIds.Contains(x.Source.Id)));
    public bool HasBlockers => BlockerCount > 0;

    /// <summary>
    /// Critical issues are counted together with warnings.
    /// </summary>
    public int WarningCount => Math.Max(0, issues.Count(x => (x.Severity == FinalReviewSeverity.Warning || x.Severity == FinalReviewSeverity.Critical) && !locallyResolvedIds.Contains(x.Source.Id)));
    public int TotalIssueCount => Math.Max(0, issues.Count(x => !locallyResolvedIds.Contains(x.Source.Id)));
    /// <summary>
    /// Uses the raw collection count, so hiding every issue locally does not make this true.
    /// </summary>
    public bool HasZeroIssues => issues.Count == 0;
    public string SummaryText { get => summaryText; private set => SetProperty(ref summaryText, value); }
    public string ProjectSummary { get => projectSummary; private set => SetProperty(ref projectSummary, value); }
    public string StatusMessage { get => statusMessage; private set => SetProperty(ref statusMessage, value); }
    public string ReadinessMessage { get => readinessMessage; private set => SetProperty(ref readinessMessage, value); }
    public string VisibleIssuesLabel { get => visibleIssuesLabel; private set => SetProperty(ref visibleIssuesLabel, value); }
    public bool ReadyToExport { get => readyToExport; private set => SetProperty(ref readyToExport, value); }
    public string ExportStateText => ReadyToExport ? "Listo" : "Bloqueado";
    /// <summary>
    /// Thresholds are inclusive: 85 or more is high, 60 up to below 85 is medium, and anything
    /// lower is low. For example, 72.5 gives "Confianza media". The ConfidencePct setter does not
    /// notify this label, so BuildCollections raises it by hand.
    /// </summary>
    public string ConfidenceLabel => ConfidencePct switch
    {
        >= 85 => "Alta confianza",
        >= 60 => "Confianza media",
        _ => "Baja confianza"
    };
    public decimal ConfidencePct { get => confidencePct; private set => SetProperty(ref confidencePct, value); }

    public ICommand RefreshCommand => refreshCommand;
    public ICommand FixEquipmentClassificationCommand => fixEquipmentClassificationCommand;
    public ICommand GoToIssueCommand => goToIssueCommand;
    public ICommand ResetFilterCommand => resetFilterCommand;
    public ICommand ClearSearchCommand => clearSearchCommand;
    public ICommand GoToExportCommand { get; }
    public ICommand GoToBudgetCommand { get; }
    public ICommand OpenProjectCommand { get; }
    public bool ShowEmptyState { get => showEmptyState; private set => SetProperty(ref showEmptyState, value); }
    public bool IsLoading { get => isLoading; private set => SetProperty(ref isLoading, value); }

    public ICommand NextWarRoomIssueCommand => nextWarRoomIssueCommand;
    public ICommand PreviousWarRoomIssueCommand => previousWarRoomIssueCommand;
    public ICommand MarkResolvedLocalCommand => markResolvedLocalCommand;

    /// <summary>
    /// Runs a fresh detection over the whole cubication on every CanExecute query, and stays
    /// disabled when no project is open or the session is read-only.
    /// </summary>
    private bool CanFixEquipmentClassification()
    {
        return workspace.HasOpenProject && !session.IsReadOnly
               && new ClasificacionEquiposService().Detectar(session.Cubicacion).Count > 0;
    }

    /// <summary>
    /// Detects the lines, shows their count and cost in a confirmation, and only then corrects them
    /// and marks the cubication dirty. StatusMessage is set after Refresh because the UpdateSummary
    /// call inside Refresh overwrites it.
    /// </summary>
    private void FixEquipmentClassification()
    {
        var clasificacion = new ClasificacionEquiposService();
        var detectadas = clasificacion.Detectar(session.Cubicacion);
        if (detectadas.Count == 0) return;
        var costo = clasificacion.CostoDetectado(session.Cubicacion);
        var confirmado = WpfDialogService.Confirm(
            "Corregir clasificación de equipos",
            $"Se marcarán como EQUIPO {detectadas.Count} línea(s) de familia Tableros/Equipos que siguen como material.\n\n" +
            $"Afecta {costo:N0} CLP de costo: la ferretería se recalcula solo sobre materiales, la base de gastos generales y utilidad baja y se aplica el valor agregado sobre equipos.\n\n" +
            "¿Continuar?",
            destructive: true);
        if (!confirmado) return;
        var corregidas = clasificacion.Corregir(session.Cubicacion);
        session.MarkDirty(ProjectDirtyScope.Cubicacion);
        Refresh();
        StatusMessage = $"{corregidas} línea(s) marcadas como equipo.";
    }

    /// <summary>
    /// Used as the click action of checklist rows. The view refresh comes before UpdateSummary so
    /// the visible count reflects the new category.
    /// </summary>
    private void SetCategoryFilter(FinalReviewCategory? category)
    {
        activeCategoryFilter = category;
        FilterLabel = category.HasValue ? category.Value.CategoryTextFor() : "Todas las categorías";
        OnPropertyChanged(nameof(HasActiveFilter));
        OnPropertyChanged(nameof(HasActiveFilters));
        resetFilterCommand.RaiseCanExecuteChanged();
        issuesView.Refresh();
        UpdateSummary();
    }

    private void ClearCategoryFilter() => SetCategoryFilter(null);

    private void ClearSearch() => SearchText = string.Empty;

    /// <summary>
    /// Writes the backing fields directly so the view is refreshed and the summary rebuilt once,
    /// instead of once per property setter. Every dependent notification is therefore raised by
    /// hand below.
    /// </summary>
    private void ResetFilters()
    {
        searchText = string.Empty;
        selectedSeverity = "Todas";
        activeCategoryFilter = null;
        filterLabel = "Todas las categorías";
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(SelectedSeverity));
        OnPropertyChanged(nameof(FilterLabel));
        OnPropertyChanged(nameof(HasSearchText));
        OnPropertyChanged(nameof(HasActiveFilter));
        OnPropertyChanged(nameof(HasActiveFilters));
        OnPropertyChanged(nameof(IsBlockerFilterActive));
        OnPropertyChanged(nameof(IsWarningFilterActive));
        clearSearchCommand.RaiseCanExecuteChanged();
        resetFilterCommand.RaiseCanExecuteChanged();
        issuesView.Refresh();
        UpdateSummary();
    }

    /// <summary>
    /// Rebuilds everything from a new service summary while keeping the selection, the focus and
    /// the locally resolved IDs where the same issue IDs return.
    /// </summary>
    public void Refresh()
    {
        IsLoading = true;
        try
        {
            // The empty Invoke at Render priority lets queued work at that priority or above run
            // first, so the IsLoading change can be drawn before the synchronous build.
            System.Windows.Application.Current?.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            ShowEmptyState = !workspace.HasOpenProject;
            // The IDs are captured before the issues are cleared, because every ReviewIssueVm is
            // recreated below and the old references no longer match.
            var selectedIssueId = SelectedIssue?.Source.Id;
            var focusIssueId = FocusIssue?.Source.Id;
            var projectZonesForFinal = session.ZonasProyecto;
            // Zones count as empty when the list is null or holds no entry with Activa set to
            // true. Null entries fail the pattern and are skipped.
            var projectZonesAreEmpty = projectZonesForFinal is null || !projectZonesForFinal.Any(z => z is { Activa: true });
            var usesSingleCubication = projectZonesAreEmpty;
            // The user's "Libre" cubication preference forces single-cubication validation
            // even when the project defines zones.
            try
            {
                // Falls back to a new preferences store when no host is available. Any failure
                // while reading keeps the zone-based default.
                var preferences = WpfAppHost.Current?.UserPreferencesStore ?? new MileTo.Infrastructure.UserPreferencesStore();
                if (string.Equals(preferences.Load()?.DefaultCubicacionMode, "Libre", StringComparison.OrdinalIgnoreCase))
                    usesSingleCubication = true;
            }
            catch { /* keep the project-derived default */ }
            // The budget settings passed in are built from the project info and then enriched from
            // the session data.
            var summary = finalReview.Build(
                session.Itemizado,
                session.Materiales,
                session.Cubicacion,
                session.Apus,
                session.ProjectInfo,
                ExcelCostosBridge.EnrichFromProjectData(BudgetSettings.FromProject(session.ProjectInfo), session.Data),
                session.OrdenesCambio,
                session.AntecedentesTecnicos,
                session.Mediciones,
                session.ZonasProyecto,
                usesSingleCubication);

            // New view model instances are created for every issue, so the selection and focus are
            // restored by ID rather than by reference.
            issues.Clear();
            foreach (var issue in summary.Issues)
                issues.Add(new ReviewIssueVm(issue));

            // Drops resolved IDs that the service no longer reports. If such an issue later comes
            // back with the same ID, it is visible again.
            locallyResolvedIds.RemoveWhere(id => issues.All(x => !string.Equals(x.Source.Id, id, StringComparison.OrdinalIgnoreCase)));

            // Refreshes after the prune so the filter sees the final resolved set.
            issuesView.Refresh();

            // Restores the previous selection by ID, or else takes the first issue not locally
            // resolved. The setter may change the focus here, but SyncFocusIssue below has the
            // final say.
            SelectedIssue = issues.FirstOrDefault(x => string.Equals(x.Source.Id, selectedIssueId, StringComparison.OrdinalIgnoreCase))
                            ?? issues.FirstOrDefault(x => locallyResolvedIds.Contains(x.Source.Id) == false);

            // Switch to War Room when there are blockers; otherwise keep the current state
            IsWarRoomMode = summary.BlockingCount > 0 || isWarRoomMode;

            // Keeps the previously focused issue when its ID still exists and is not resolved.
            SyncFocusIssue(focusIssueId);
            // BuildCollections sets ReadyToExport before UpdateSummary reads it for the status
            // texts, so these calls must keep this order.
            BuildCollections(summary);
            UpdateProjectSummary();
            UpdateSummary();
            fixEquipmentClassificationCommand.RaiseCanExecuteChanged();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Each checklist row gets a label, a status, a count, an optional category, a click action and
    /// an enabled check. Rows without a category get a no-op action. hasProject is captured once
    /// per build.
    /// </summary>
    private void BuildCollections(FinalReviewSummary summary)
    {
        var hasProject = workspace.HasOpenProject;
        checklist.Clear();
        // Uses the service's blocking count. This row has no category to filter by.
        checklist.Add(new ChecklistItemVm(summary.BlockingCount == 0 ? "Sin bloqueos" : $"{summary.BlockingCount:N0} bloqueantes", summary.BlockingCount == 0 ? ChecklistStatus.Pass : ChecklistStatus.Fail, summary.BlockingCount, null, _ => { }, () => hasProject));
        checklist.Add(new ChecklistItemVm(summary.FormulaErrors == 0 ? "Fórmulas íntegras" : $"{summary.FormulaErrors:N0} fórmula(s) inválida(s)", summary.FormulaErrors == 0 ? ChecklistStatus.Pass : ChecklistStatus.Fail, summary.FormulaErrors, FinalReviewCategory.FormulaSyntaxError, SetCategoryFilter, () => hasProject));
        checklist.Add(new ChecklistItemVm(summary.EmptyPartidas == 0 ? "Partidas completas" : $"{summary.EmptyPartidas:N0} partidas aún sin cubicación", summary.EmptyPartidas == 0 ? ChecklistStatus.Pass : ChecklistStatus.Warning, summary.EmptyPartidas, FinalReviewCategory.EmptyPartida, SetCategoryFilter, () => hasProject));
        // Any zero-quantity issue with Blocker severity turns this row into Fail; otherwise a
        // nonzero count only warns.
        var missingMetrejeCount = summary.Issues.Count(x => x.Category == FinalReviewCategory.ZeroQuantity);
        var hasBrokenMeasurements = summary.Issues.Any(x => x.Category == FinalReviewCategory.ZeroQuantity && x.Severity == FinalReviewSeverity.Blocker);
        checklist.Add(new ChecklistItemVm(missingMetrejeCount == 0 ? "Cubicaciones con metraje válido" : $"{missingMetrejeCount:N0} partida(s) con metraje cero", missingMetrejeCount == 0 ? ChecklistStatus.Pass : hasBrokenMeasurements ? ChecklistStatus.Fail : ChecklistStatus.Warning, missingMetrejeCount, FinalReviewCategory.ZeroQuantity, SetCategoryFilter, () => hasProject));
        var globalLinesWithoutUnit = summary.Issues.Count(x => x.Category == FinalReviewCategory.PartidaSinValorizacionGlobal);
        checklist.Add(new ChecklistItemVm(globalLinesWithoutUnit == 0 ? "Partidas valorizadas globalmente" : $"{globalLinesWithoutUnit:N0} partida(s) sin unidad o cant. global", globalLinesWithoutUnit == 0 ? ChecklistStatus.Pass : ChecklistStatus.Fail, globalLinesWithoutUnit, FinalReviewCategory.PartidaSinValorizacionGlobal, SetCategoryFilter, () => hasProject));
        checklist.Add(new ChecklistItemVm(summary.MaterialsWithoutPrice == 0 ? "Precios completos" : $"{summary.MaterialsWithoutPrice:N0} materiales sin precio", summary.MaterialsWithoutPrice == 0 ? ChecklistStatus.Pass : ChecklistStatus.Fail, summary.MaterialsWithoutPrice, FinalReviewCategory.MaterialWithoutPrice, SetCategoryFilter, () => hasProject));
        // This row and the equipment row take the Count carried by the first matching issue
        // instead of counting issues. One issue can therefore report, say, 4 families.
        var presentationFactorIssue = summary.Issues.FirstOrDefault(x => x.Category == FinalReviewCategory.FamiliaSinFactorPresentacion);
        var presentationFactorIssues = presentationFactorIssue?.Count ?? 0;
        checklist.Add(new ChecklistItemVm(presentationFactorIssues == 0
            ? "Factores de presentación definidos"
            : $"{presentationFactorIssues:N0} familia(s) sin factor de presentación",
            presentationFactorIssues == 0 ? ChecklistStatus.Pass : ChecklistStatus.Warning,
            presentationFactorIssues,
            FinalReviewCategory.FamiliaSinFactorPresentacion, SetCategoryFilter, () => hasProject));
        var equipmentIssue = summary.Issues.FirstOrDefault(x => x.Category == FinalReviewCategory.EquipoSinClasificar);
        var equipmentIssues = equipmentIssue?.Count ?? 0;
        checklist.Add(new ChecklistItemVm(equipmentIssues == 0
            ? "Equipos clasificados"
            : $"{equipmentIssues:N0} línea(s) de equipo como material",
            equipmentIssues == 0 ? ChecklistStatus.Pass : ChecklistStatus.Warning,
            equipmentIssues,
            FinalReviewCategory.EquipoSinClasificar, SetCategoryFilter, () => hasProject));
        // Counts issues of this category directly, so each incomplete model is expected as its own
        // issue.
        var commercialModelIncomplete = summary.Issues.Count(x => x.Category == FinalReviewCategory.CommercialModelIncomplete);
        checklist.Add(new ChecklistItemVm(commercialModelIncomplete == 0
            ? "Modelos comerciales completos"
            : $"{commercialModelIncomplete:N0} modelo(s) comercial(es) incompleto(s)",
            commercialModelIncomplete == 0 ? ChecklistStatus.Pass : ChecklistStatus.Fail,
            commercialModelIncomplete,
            FinalReviewCategory.CommercialModelIncomplete, SetCategoryFilter, () => hasProject));
        var apusMissing = summary.Issues.Count(x => x.Category == FinalReviewCategory.ApuIncomplete);
        checklist.Add(new ChecklistItemVm(apusMissing == 0 ? "APU opcional (herramienta o lista de precios)" : $"{apusMissing:N0} APU con precio por revisar", apusMissing == 0 ? ChecklistStatus.Pass : ChecklistStatus.Warning, apusMissing, FinalReviewCategory.ApuIncomplete, SetCategoryFilter, () => hasProject));
        checklist.Add(new ChecklistItemVm(summary.AreasNotAssigned == 0 ? "Áreas asignadas" : $"{summary.AreasNotAssigned:N0} líneas sin área", summary.AreasNotAssigned == 0 ? ChecklistStatus.Pass : ChecklistStatus.Warning, summary.AreasNotAssigned, FinalReviewCategory.AreaNotAssigned, SetCategoryFilter, () => hasProject));
        // Mirrors the service's ReadyToExport flag, with the blocking count shown as its number.
        checklist.Add(new ChecklistItemVm(summary.ReadyToExport ? "Listo para exportar" : "Bloqueado para exportar", summary.ReadyToExport ? ChecklistStatus.Pass : ChecklistStatus.Fail, summary.BlockingCount, null, _ => { }, () => hasProject));

        // The bullets come from summary.Issues in service order, capped at eight per severity, and
        // still include locally resolved issues.
        blockers.Clear(); criticals.Clear(); warnings.Clear(); infos.Clear();
        foreach (var issue in summary.Issues.Where(x => x.Severity == FinalReviewSeverity.Blocker).Take(8)) blockers.Add($"• {issue.CategoryText} — {issue.Problem}");
        foreach (var issue in summary.Issues.Where(x => x.Severity == FinalReviewSeverity.Critical).Take(8)) criticals.Add($"• {issue.CategoryText} — {issue.Problem}");
        foreach (var issue in summary.Issues.Where(x => x.Severity == FinalReviewSeverity.Warning).Take(8)) warnings.Add($"• {issue.CategoryText} — {issue.Problem}");
        foreach (var issue in summary.Issues.Where(x => x.Severity == FinalReviewSeverity.Info).Take(8)) infos.Add($"• {issue.CategoryText} — {issue.Problem}");
        // Readiness and confidence come straight from the service. Local resolution never changes
        // them.
        ReadyToExport = summary.ReadyToExport;
        ConfidencePct = summary.ConfidencePct;
        OnPropertyChanged(nameof(ExportStateText));
        OnPropertyChanged(nameof(ConfidenceLabel));
    }

    /// <summary>
    /// The item count skips rows marked EsTitulo.
    /// </summary>
    private void UpdateProjectSummary()
    {
        ProjectSummary = workspace.HasOpenProject
            ? $"{session.ProjectInfo.Nombre} — {session.Itemizado.Count(x => !x.EsTitulo):N0} partidas — {CommercialCostingCatalog.DisplayName(session.ProjectInfo.CommercialModel)}"
            : "Sin proyecto abierto";
    }

    /// <summary>
    /// Recomputes every derived label from the current view, and raises the computed properties
    /// that have no setter of their own.
    /// </summary>
    private void UpdateSummary()
    {
        var visibleCount = issuesView.Cast<object>().Count();
        var blockerCount = Math.Max(0, issues.Count(x => x.Severity == FinalReviewSeverity.Blocker && !locallyResolvedIds.Contains(x.Source.Id)));
        VisibleIssuesLabel = $"{visibleCount:N0} visibles";
        // The total includes locally resolved issues while the blocker count excludes them. With
        // 10 issues, 2 hidden, 3 passing the filter and 1 open blocker, this reads "3 visibles —
        // 10 total — 1 bloqueantes".
        SummaryText = $"{visibleCount:N0} visibles — {issues.Count:N0} total — {blockerCount:N0} bloqueantes";
        StatusMessage = ReadyToExport ? "La revisión está lista para exportar." : "Hay bloqueos que deben corregirse antes de exportar.";
        ReadinessMessage = ReadyToExport ? "El presupuesto ya tiene una revisión operativa aceptable para exportar." : "Aún hay puntos críticos que conviene corregir antes de exportar.";
        OnPropertyChanged(nameof(WarRoomProgressText));
        OnPropertyChanged(nameof(FocusIssueSummary));
        OnPropertyChanged(nameof(BlockerCount));
        OnPropertyChanged(nameof(WarningCount));
        OnPropertyChanged(nameof(TotalIssueCount));
        OnPropertyChanged(nameof(HasBlockers));
        OnPropertyChanged(nameof(HasZeroIssues));
        OnPropertyChanged(nameof(HasActiveFilters));
        resetFilterCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Checks run in a fixed order: resolved issues, then severity, then category, then search
    /// text. The first failing check hides the issue.
    /// </summary>
    private bool FilterIssue(object obj)
    {
        if (obj is not ReviewIssueVm vm) return false;
        if (locallyResolvedIds.Contains(vm.Source.Id)) return false;
        if (!String.Equals(SelectedSeverity, "Todas", StringComparison.OrdinalIgnoreCase))
        {
            // "Advertencia" or "Advertencias" keeps both Warning and Critical issues.
            if (String.Equals(SelectedSeverity, "Advertencia", StringComparison.OrdinalIgnoreCase) || String.Equals(SelectedSeverity, "Advertencias", StringComparison.OrdinalIgnoreCase))
            {
                if (vm.Severity != FinalReviewSeverity.Warning && vm.Severity != FinalReviewSeverity.Critical) return false;
            }
            else if (!String.Equals(vm.SeverityText, SelectedSeverity, StringComparison.OrdinalIgnoreCase))
            {
                // Any other option, such as "Bloqueante", keeps an issue only when its
                // SeverityText equals the option, ignoring case.
                return false;
            }
        }
        if (activeCategoryFilter.HasValue && vm.Source.Category != activeCategoryFilter.Value) return false;
        if (String.IsNullOrWhiteSpace(SearchText)) return true;
        // The query and the joined fields are trimmed and upper-cased, then matched as a
        // substring. For example, "  tab " becomes "TAB" and matches a description containing
        // "Tablero".
        var q = Normalize(SearchText);
        var haystack = Normalize(String.Join(' ', vm.SeverityText, vm.CategoryText, vm.ItemId, vm.Item, vm.Partida, vm.Codigo, vm.Descripcion, vm.Problem, vm.Recommendation));
        return haystack.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null value becomes an empty string before trimming.
    /// </summary>
    private static string Normalize(string? value) => (value ?? "").Trim().ToUpperInvariant();

    private bool CanGoToSelectedIssue() => SelectedIssue != null || FocusIssue != null;

    /// <summary>
    /// Prefers the selected issue over the focus issue. The target route comes from the issue
    /// category, and the takeoff, APU and price routes receive a context built from the issue's
    /// item, code and description.
    /// </summary>
    private void GoToSelectedIssue()
    {
        var issue = (SelectedIssue ?? FocusIssue)?.Source;
        if (issue == null) return;
        var route = ShellRouteMapper.FromReviewTarget(FinalReviewRouteResolver.Resolve(issue.Category));
        if (route == ShellRoute.Takeoff)
        {
            shell.RequestNavigate(route, new TakeoffNavigationContext(issue.ItemId, issue.Codigo, issue.Descripcion));
            return;
        }
        if (route == ShellRoute.Apu)
        {
            shell.RequestNavigate(route, new ApuNavContext(issue.ItemId, issue.Codigo, issue.Descripcion));
            return;
        }
        if (route == ShellRoute.Prices)
        {
            shell.RequestNavigate(route, new PriceBankNavigationContext(issue.Codigo));
            return;
        }

        shell.RequestNavigate(route);
    }

    /// <summary>
    /// Builds a new list on every call, without locally resolved issues, ordered by severity value,
    /// then ItemId, then Codigo, ignoring case.
    /// </summary>
    private List<ReviewIssueVm> GetWarRoomIssues()
    {
        return issues
            .Where(x => !locallyResolvedIds.Contains(x.Source.Id))
            .OrderBy(x => x.Severity)
            .ThenBy(x => x.ItemId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Codigo, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Picks the focus in this order: the preferred ID, the first blocker, the current selection,
    /// then the first issue. With no open issues the focus becomes null.
    /// </summary>
    private void SyncFocusIssue(string? preferredId = null)
    {
        var ordered = GetWarRoomIssues();
        if (ordered.Count == 0)
        {
            FocusIssue = null;
            return;
        }

        ReviewIssueVm? target = null;
        if (!string.IsNullOrWhiteSpace(preferredId))
            target = ordered.FirstOrDefault(x => string.Equals(x.Source.Id, preferredId, StringComparison.OrdinalIgnoreCase));
        target ??= ordered.FirstOrDefault(x => x.Severity == FinalReviewSeverity.Blocker)
                  ?? SelectedIssue
                  ?? ordered[0];
        // The selected issue can itself be locally resolved, so a target outside the ordered list
        // falls back to the first entry.
        if (target is not null && !ordered.Contains(target))
            target = ordered[0];
        SetFocusIssue(target);
    }

    /// <summary>
    /// Writes selectedIssue directly to avoid re-entering the SelectedIssue setter, then always
    /// raises its change so the list selection follows the focus.
    /// </summary>
    private void SetFocusIssue(ReviewIssueVm? issue)
    {
        FocusIssue = issue;
        if (issue != null && !ReferenceEquals(SelectedIssue, issue))
            selectedIssue = issue;
        OnPropertyChanged(nameof(SelectedIssue));
        goToIssueCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Wraps past the end. With three issues, a focus at index 2 moves to 0. A null focus gives -1,
    /// so navigation starts at index 0.
    /// </summary>
    private void NextWarRoomIssue()
    {
        var ordered = GetWarRoomIssues();
        if (ordered.Count == 0) return;
        var idx = FocusIssue is null ? -1 : ordered.FindIndex(x => ReferenceEquals(x, FocusIssue));
        var next = (idx + 1) % ordered.Count;
        SetFocusIssue(ordered[next]);
    }

    /// <summary>
    /// Wraps before the start. With three issues, index 0 moves to (0 - 1 + 3) % 3 = 2. A null or
    /// missing focus is treated as index 0, so it jumps to the last issue.
    /// </summary>
    private void PreviousWarRoomIssue()
    {
        var ordered = GetWarRoomIssues();
        if (ordered.Count == 0) return;
        var idx = FocusIssue is null ? 0 : ordered.FindIndex(x => ReferenceEquals(x, FocusIssue));
        if (idx < 0) idx = 0;
        var prev = (idx - 1 + ordered.Count) % ordered.Count;
        SetFocusIssue(ordered[prev]);
    }

    /// <summary>
    /// Hides the focused issue from the list, the counters and the war room order, then moves the
    /// focus to the first blocker or the first remaining issue.
    /// </summary>
    private void MarkResolvedLocal()
    {
        if (FocusIssue is null) return;

        locallyResolvedIds.Add(FocusIssue.Source.Id);
        issuesView.Refresh();
        SyncFocusIssue(null);
        UpdateSummary();
    }

    /// <summary>
    /// "Todas" disables the severity filter and "Advertencia" groups Warning with Critical. Each
    /// other option must equal an issue's SeverityText to match.
    /// </summary>
    private static readonly string[] SeverityOptionsInternal = ["Todas", "Bloqueante", "Crítico", "Advertencia", "Info"];
}
