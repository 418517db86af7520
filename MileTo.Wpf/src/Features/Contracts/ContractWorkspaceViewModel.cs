/*
 * Lists the open project's contracts matching SearchText and drives navigation and lifecycle steps
 * for the selected one. Typing schedules a debounced LoadAsync; the constructor, a session change,
 * Refresh and each successful submit or approve also reload. Creating, editing and viewing
 * versions only hand a navigation context to the shell, while submit and approve call the contract
 * service with the selected contract's id and RowVersion and then reload. IsLoading, Selected, the
 * workspace gate and the permission service decide which commands can run, and RaiseCmds
 * re-evaluates them when loading, selection or the gate changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Shell;
using MileTo.Wpf.Navigation;

namespace MileTo.Wpf.Features.Contracts;

/// <summary>
/// Searchable list of the open project's contracts. It is the starting point for creating, editing,
/// sending to review, approving and viewing versions.
/// </summary>
public sealed class ContractWorkspaceViewModel : WorkspacePageViewModelBase, Dashboard.IRefreshablePage
{
    private readonly IShellNavigationHost _shell;
    /// <summary>
    /// Runs LoadAsync for SearchText changes; it is disposed with the page in DisposeCore.
    /// </summary>
    private readonly AsyncDebounceRunner _searchDebounce;
    private readonly IProjectDbContext projectDb;
    private readonly IPermissionService permissions;
    private readonly ObservableCollection<Contract> _items = new();
    public ObservableCollection<Contract> Items => _items;

    private Contract? _selected;
    public Contract? Selected
    {
        get => _selected;
        set { if (SetProperty(ref _selected, value)) RaiseCmds(); }
    }

    private string _search = string.Empty;
    public string SearchText
    {
        get => _search;
        // Each change reschedules the search through the debounce runner instead of loading at
        // once.
        set { if (SetProperty(ref _search, value)) _searchDebounce.Schedule(); }
    }

    private string _statusMessage = string.Empty;
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

    private string _errorMessage = string.Empty;
    public string ErrorMessage { get => _errorMessage; private set => SetProperty(ref _errorMessage, value); }

    public bool IsReadOnly => Session.IsReadOnly;

    public ICommand RefreshCommand { get; }
    public ICommand CreateCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand VersionsCommand { get; }
    public ICommand SubmitCommand { get; }
    public ICommand ApproveCommand { get; }

    // Compatibilidad retrocompatible inicial (desacoplada incrementalmente)
    public ContractWorkspaceViewModel(IShellNavigationHost shell, WpfAppHost host)
        : this(shell, host.Session, host.ProjectWorkspace, host.ProjectDb, host.Permissions) { }

    [ActivatorUtilitiesConstructor]
    public ContractWorkspaceViewModel(
        IShellNavigationHost shell,
        BudgetProjectSession session,
        IProjectWorkspaceService workspace,
        IProjectDbContext projectDb,
        IPermissionService permissions) : base(session, workspace)
    {
        this.projectDb = projectDb;
        this.permissions = permissions;
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _searchDebounce = new AsyncDebounceRunner(LoadAsync, TimeSpan.FromMilliseconds(250));

        RefreshCommand = new RelayCommand(
            async () => await LoadAsync(),
            () => !IsLoading && !ShowEmptyState);
        // Creating also needs the create permission; editing an existing contract checks no
        // permission here.
        CreateCommand = new RelayCommand(
            CreateNew,
            () => !IsLoading && CanEdit && permissions.CanContractCreate);
        EditCommand = new RelayCommand(
            EditSelected,
            () => Selected is not null && !IsLoading && CanEdit);
        // Viewing versions does not need CanEdit, only a selection, no running load and a
        // non-empty gate.
        VersionsCommand = new RelayCommand(
            ViewVersions,
            () => Selected is not null && !IsLoading && !ShowEmptyState);
        // Sending to review and approving act on the selected contract as the signed-in user; the
        // service checks the status and the separation of duties.
        SubmitCommand = new RelayCommand(
            async () => await TransitionAsync((c, s, actor) => c.SubmitForReviewAsync(s.Id, s.RowVersion, actor)),
            () => Selected is not null && !IsLoading && CanEdit && permissions.CanContractSubmit);
        ApproveCommand = new RelayCommand(
            async () => await TransitionAsync((c, s, actor) => c.ApproveAsync(s.Id, s.RowVersion, actor, string.Empty)),
            () => Selected is not null && !IsLoading && CanEdit && permissions.CanContractApprove);

        // The gate is synced before the first load so ShowEmptyState is current; with an empty
        // gate nothing is loaded.
        SyncWorkspaceGate();
        if (!ShowEmptyState)
            _ = LoadAsync();
    }

    // ---------------------------------------------------------------------
    // Data
    // ---------------------------------------------------------------------
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Re-entrant calls return at once, so a debounced search that fires during a running load
        // is dropped, not queued.
        if (IsLoading || ShowEmptyState) return;

        var contracts = projectDb.Contracts;
        // A missing service is reported without entering the loading state, so the commands are
        // not re-raised.
        if (contracts is null)
        {
            ErrorMessage = "Servicio de contratos no disponible.";
            return;
        }

        IsLoading     = true;
        ErrorMessage  = string.Empty;
        RaiseCmds();

        try
        {
            // With no project path an empty string is passed as the project.
            var project = Session.CurrentProjectPath ?? string.Empty;
            var list    = await contracts.SearchAsync(project, SearchText,
                                                      null, 0, 200, ct);

            // A cancelled search leaves the current list untouched; the finally block still clears
            // IsLoading.
            if (ct.IsCancellationRequested) return;

            _items.Clear();
            foreach (var c in list) _items.Add(c);
            // The count comes from the returned list, so three matches give "3 contrato(s)
            // cargado(s).".
            StatusMessage = $"{list.Count} contrato(s) cargado(s).";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsLoading = false; RaiseCmds(); OnPropertyChanged(nameof(IsReadOnly)); }
    }

    /// <summary>Contracts change outside the session (the editor saves them), so a revisit reloads the list.</summary>
    public void Refresh() => _ = LoadAsync();

    // ---------------------------------------------------------------------
    // Navigation / commands
    // ---------------------------------------------------------------------
    private void CreateNew()
    {
        if (!CanEdit) return;
        // A null contract in the context makes the editor view build a new draft.
        _shell.RequestNavigate(ShellRoute.ContractEditor,
            new ContractEditorNavContext(null));
    }

    private void EditSelected()
    {
        if (Selected is null || !CanEdit) return;
        // The editor receives the listed contract, including the RowVersion its update is checked
        // against.
        _shell.RequestNavigate(ShellRoute.ContractEditor,
            new ContractEditorNavContext(Selected));
    }

    private void ViewVersions()
    {
        if (Selected is null || ShowEmptyState) return;
        // Only the id travels; the versions page loads the history itself.
        _shell.RequestNavigate(ShellRoute.ContractVersions,
            new ContractVersionsNavContext(Selected.Id));
    }

    /// <summary>
    /// Runs a lifecycle step on the selected contract with the row version it was listed with, then
    /// reloads the list so the new status and row version show. A refusal stays in ErrorMessage.
    /// </summary>
    private async Task TransitionAsync(Func<IContractService, Contract, string, Task<Contract>> step)
    {
        // Selection, loading and CanEdit are rechecked here; the permission checks live only in
        // the commands' CanExecute.
        if (Selected is not { } selected || IsLoading || !CanEdit) return;
        if (projectDb.Contracts is not { } contracts)
        {
            ErrorMessage = "Servicio de contratos no disponible.";
            return;
        }

        // The step runs without setting IsLoading, and a null user name is sent as "Admin". On
        // failure the list is not reloaded and keeps the old status and row version.
        try { await step(contracts, selected, Session.CurrentUserName ?? "Admin"); }
        catch (Exception ex) { ErrorMessage = ex.Message; return; }
        // Reloading after success shows the new status and RowVersion, so a following step sends
        // the current version.
        await LoadAsync();
    }

    /// <summary>
    /// Every CanExecute depends on IsLoading or the gate, so all the commands are refreshed
    /// together.
    /// </summary>
    private void RaiseCmds()
    {
        (RefreshCommand  as RelayCommand)?.RaiseCanExecuteChanged();
        (CreateCommand   as RelayCommand)?.RaiseCanExecuteChanged();
        (EditCommand     as RelayCommand)?.RaiseCanExecuteChanged();
        (VersionsCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SubmitCommand   as RelayCommand)?.RaiseCanExecuteChanged();
        (ApproveCommand  as RelayCommand)?.RaiseCanExecuteChanged();
    }

    protected override void OnWorkspaceGateChanged() => RaiseCmds();

    protected override void OnSessionChanged(object? sender,
        ProjectSessionChangedEventArgs e)
    {
        // Synced first so ShowEmptyState reflects the new session before the commands are
        // re-raised and the list reloads or clears.
        SyncWorkspaceGate();
        OnPropertyChanged(nameof(IsReadOnly));
        RaiseCmds();
        if (!ShowEmptyState) _ = LoadAsync();
        else
        {
            // With an empty gate the previous project's contracts and messages are cleared.
            _items.Clear();
            StatusMessage = string.Empty;
            ErrorMessage  = string.Empty;
        }
    }

    /// <summary>
    /// Releases the search debounce runner together with the page.
    /// </summary>
    protected override void DisposeCore() => _searchDebounce.Dispose();
}
