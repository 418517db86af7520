using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Shell;
using MileTo.Wpf.Navigation;

namespace MileTo.Wpf.Features.Contracts;

public sealed class ContractEditorViewModel : WorkspacePageViewModelBase
{
    private readonly IShellNavigationHost _shell;
    private readonly IProjectDbContext projectDb;
    private Contract _contract;
    public Contract Contract
    {
        get => _contract;
        set { if (SetProperty(ref _contract, value)) OnPropertyChanged(nameof(IsSaved)); }
    }

    /// <summary>
    /// A stored contract carries its creation time. Its visible number is then fixed: the draft
    /// update does not store a new one.
    /// </summary>
    public bool IsSaved => _contract.CreatedUtc != default;
    private string _errorMessage = string.Empty;
    public string ErrorMessage { get => _errorMessage; private set => SetProperty(ref _errorMessage, value); }
    public bool IsReadOnly => Session.IsReadOnly;
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    // Compatibilidad retrocompatible inicial (desacoplada incrementalmente)
    public ContractEditorViewModel(IShellNavigationHost shell, WpfAppHost host, Contract contract)
        : this(shell, host.Session, host.ProjectWorkspace, host.ProjectDb, contract) { }

    [ActivatorUtilitiesConstructor]
    public ContractEditorViewModel(
        IShellNavigationHost shell,
        BudgetProjectSession session,
        IProjectWorkspaceService workspace,
        IProjectDbContext projectDb,
        Contract contract) : base(session, workspace)
    {
        // Read-only and disabled states come from the base gate, so SyncWorkspaceGate runs last,
        // once the commands it refreshes exist.
        this.projectDb = projectDb;
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _contract = contract ?? throw new ArgumentNullException(nameof(contract));
        SaveCommand = new RelayCommand(async () => await SaveAsync(), () => !IsLoading && CanEdit);
        CancelCommand = new RelayCommand(GoBack);
        SyncWorkspaceGate();
    }

    /// <summary>
    /// A contract already stored is saved as an update to the draft, checked against the loaded
    /// RowVersion. A new draft (its id not yet stored) is created in the open project.
    /// </summary>
    public async Task SaveAsync()
    {
        // Guards against a second save while one is running and against saving when the project is
        // read-only or closed. The command's CanExecute can lag behind the session.
        if (IsLoading || !CanEdit) return;
        IsLoading = true;
        ErrorMessage = string.Empty;
        (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();
        try
        {
            // A missing contracts service is reported through ErrorMessage by the catch below, not
            // thrown to the caller.
            var contracts = projectDb.Contracts
                ?? throw new InvalidOperationException("Servicio de contratos no disponible.");

            if (await contracts.GetAsync(_contract.Id) is not null)
                await contracts.UpdateDraftAsync(_contract, _contract.RowVersion,
                    Session.CurrentUserName ?? "Admin");
            else
            {
                _contract.ProjectPath = Session.CurrentProjectPath;
                await contracts.CreateAsync(_contract,
                    Session.CurrentUserName ?? "Admin");
            }

            // Navigation happens only after a save succeeds. On failure the user stays on the form
            // and sees the exception message. The list is reloaded to show the saved contract.
            GoBack();
            _shell.RefreshCurrentPage();
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally
        {
            // Runs on success and failure alike, so the Save button is re-enabled whenever the
            // save ends.
            IsLoading = false;
            (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    private void GoBack()
    {
        _shell.RequestNavigate(ShellRoute.ContractWorkspace);
    }

    protected override void OnWorkspaceGateChanged()
        => (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();

    /// <summary>
    /// IsReadOnly reads straight from Session and raises no change of its own, so it is raised here
    /// by hand.
    /// </summary>
    protected override void OnSessionChanged(object? sender,
        ProjectSessionChangedEventArgs e)
    {
        SyncWorkspaceGate();
        OnPropertyChanged(nameof(IsReadOnly));
    }
}
