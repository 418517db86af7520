namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Base de las páginas de trabajo que dependen del proyecto abierto: expone la sesión, el estado
/// de carga y la "compuerta" de la página (sin proyecto se muestra el estado vacío; en solo lectura
/// no se edita).
/// </summary>
public abstract class WorkspacePageViewModelBase : SessionAwareViewModelBase
{
    private readonly IProjectWorkspaceService workspace;
    private bool isLoading;
    private bool showEmptyState;
    private bool canEdit;

    protected WorkspacePageViewModelBase(BudgetProjectSession session, IProjectWorkspaceService workspace)
        : base(session)
    {
        Session = session ?? throw new ArgumentNullException(nameof(session));
        this.workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        showEmptyState = !workspace.HasOpenProject;
        canEdit = workspace.HasOpenProject && !session.IsReadOnly;
    }

    protected BudgetProjectSession Session { get; }

    protected IProjectWorkspaceService Workspace => workspace;

    public bool IsLoading
    {
        get => isLoading;
        protected set => SetProperty(ref isLoading, value);
    }

    /// <summary>Sin proyecto abierto la página muestra su estado vacío en lugar de datos.</summary>
    public bool ShowEmptyState
    {
        get => showEmptyState;
        private set => SetProperty(ref showEmptyState, value);
    }

    /// <summary>Hay proyecto abierto y la sesión admite escritura.</summary>
    public bool CanEdit
    {
        get => canEdit;
        private set => SetProperty(ref canEdit, value);
    }

    /// <summary>
    /// Recalcula la compuerta desde el workspace y la sesión; si algo cambió avisa a la página
    /// mediante <see cref="OnWorkspaceGateChanged"/> (p. ej. para reevaluar sus comandos).
    /// </summary>
    protected void SyncWorkspaceGate()
    {
        var empty = !workspace.HasOpenProject;
        var edit = !empty && !Session.IsReadOnly;
        var changed = empty != showEmptyState || edit != canEdit;
        ShowEmptyState = empty;
        CanEdit = edit;
        if (changed)
        {
            OnWorkspaceGateChanged();
        }
    }

    protected virtual void OnWorkspaceGateChanged()
    {
    }
}
