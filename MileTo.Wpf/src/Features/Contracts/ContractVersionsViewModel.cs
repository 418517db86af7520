/*
 * Shows the stored versions of one contract and checks a chosen version's integrity through the
 * project's contract service. The constructor, LoadForContract and a session change each start a
 * load for the current contract id without awaiting it. Loading and verifying share IsLoading, so
 * while one runs the other returns at once, and an empty workspace gate (ShowEmptyState) stops
 * both. Results land in Versions, IntegrityMessage and ErrorMessage, and VerifyIntegrityCommand's
 * availability is re-raised whenever the selection, loading or the gate changes.
 */
using MileTo.Wpf.Infrastructure;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using MileTo.Wpf.Shell;
using MileTo.Wpf.Navigation;

namespace MileTo.Wpf.Features.Contracts;

public sealed class ContractVersionsViewModel : WorkspacePageViewModelBase
{
    private readonly IShellNavigationHost _shell;
    private readonly IProjectDbContext projectDb;
    /// <summary>
    /// Not readonly because LoadForContract replaces it; each load reads the id current when it
    /// starts.
    /// </summary>
    private ContractId _contractId;
    private readonly ObservableCollection<ContractVersion> _versions = new();
    public ObservableCollection<ContractVersion> Versions => _versions;

    private ContractVersion? _selected;
    public ContractVersion? Selected
    {
        get => _selected;
        set
        {
            // Clearing the message on a new selection keeps one version's result from showing
            // beside another.
            if (SetProperty(ref _selected, value))
            {
                IntegrityMessage = string.Empty;
                (VerifyIntegrityCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    private string _integrityMessage = string.Empty;
    public string IntegrityMessage { get => _integrityMessage; private set => SetProperty(ref _integrityMessage, value); }

    private string _errorMessage = string.Empty;
    public string ErrorMessage { get => _errorMessage; private set => SetProperty(ref _errorMessage, value); }

    public ICommand VerifyIntegrityCommand { get; }
    public ICommand BackCommand { get; }

    // Compatibilidad retrocompatible inicial (desacoplada incrementalmente)
    public ContractVersionsViewModel(IShellNavigationHost shell, WpfAppHost host, ContractId contractId)
        : this(shell, host.Session, host.ProjectWorkspace, host.ProjectDb, contractId) { }

    [ActivatorUtilitiesConstructor]
    public ContractVersionsViewModel(
        IShellNavigationHost shell,
        BudgetProjectSession session,
        IProjectWorkspaceService workspace,
        IProjectDbContext projectDb,
        ContractId contractId) : base(session, workspace)
    {
        this.projectDb = projectDb;
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _contractId = contractId ?? throw new ArgumentNullException(nameof(contractId));

        // Verification needs a selected version, no running load or check, and a non-empty gate.
        VerifyIntegrityCommand = new RelayCommand(async () => await VerifySelectedIntegrityAsync(),
            () => Selected != null && !IsLoading && !ShowEmptyState);
        BackCommand = new RelayCommand(GoBack);

        SyncWorkspaceGate();
        // Not awaited: failures end up in ErrorMessage inside LoadVersionsAsync rather than
        // escaping the constructor.
        if (!ShowEmptyState)
            _ = LoadVersionsAsync();
    }

    public async Task LoadVersionsAsync()
    {
        // A call made while a load or verification runs, or while the gate is empty, returns
        // without loading or queuing.
        if (IsLoading || ShowEmptyState) return;
        IsLoading = true;
        ErrorMessage = string.Empty;
        (VerifyIntegrityCommand as RelayCommand)?.RaiseCanExecuteChanged();

        try
        {
            var contracts = projectDb.Contracts
                ?? throw new InvalidOperationException("Servicio de contratos no disponible.");

            var list = await contracts.GetVersionsAsync(_contractId);
            // The old list is cleared only after the fetch returns, so a failed fetch leaves the
            // previous versions on screen.
            _versions.Clear();
            foreach (var v in list)
            {
                _versions.Add(v);
            }
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally
        {
            IsLoading = false;
            (VerifyIntegrityCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    private async Task VerifySelectedIntegrityAsync()
    {
        if (Selected == null || IsLoading || ShowEmptyState) return;
        IsLoading = true;
        ErrorMessage = string.Empty;
        IntegrityMessage = string.Empty;
        (VerifyIntegrityCommand as RelayCommand)?.RaiseCanExecuteChanged();

        try
        {
            var contracts = projectDb.Contracts
                ?? throw new InvalidOperationException("Servicio de contratos no disponible.");

            // Success shows the hash the service returned; any exception, a missing service
            // included, is shown as an integrity error.
            var v = await contracts.VerifyIntegrityAsync(Selected.Id);
            IntegrityMessage = $"✓ Integridad Verificada. Hash coincidente: {v.Hash}";
        }
        catch (Exception ex) { ErrorMessage = $"ERROR DE INTEGRIDAD: {ex.Message}"; }
        finally
        {
            IsLoading = false;
            (VerifyIntegrityCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public void LoadForContract(ContractId contractId)
    {
        // Null is rejected before the current id changes, so a bad context leaves the previous
        // contract in place.
        _contractId = contractId ?? throw new ArgumentNullException(nameof(contractId));
        if (!ShowEmptyState)
            _ = LoadVersionsAsync();
    }

    private void GoBack()
    {
        _shell.RequestNavigate(ShellRoute.ContractWorkspace);
    }

    protected override void OnWorkspaceGateChanged()
        => (VerifyIntegrityCommand as RelayCommand)?.RaiseCanExecuteChanged();

    protected override void OnSessionChanged(object? sender,
        ProjectSessionChangedEventArgs e)
    {
        // Synced first so the ShowEmptyState check below reflects the new session.
        SyncWorkspaceGate();
        // With an empty gate the stale versions and messages are cleared; otherwise the same
        // contract id is reloaded.
        if (ShowEmptyState)
        {
            _versions.Clear();
            ErrorMessage = string.Empty;
            IntegrityMessage = string.Empty;
            return;
        }
        _ = LoadVersionsAsync();
    }
}
