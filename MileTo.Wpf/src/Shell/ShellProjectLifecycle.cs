/*
 * Groups the ordered steps the shell runs around a budget project's life: clearing per-project
 * state before a new or opened project, saving, starting services once a project is loaded, and
 * tearing everything down to a fresh blank project on close. All steps act on the shared session
 * and the services injected at construction, plus a callback that empties the shell's page cache.
 * Several steps read the session's current project path, so they rely on being called while the
 * intended project is loaded.
 */
using MileTo.Wpf.Features.Dashboard;
using MileTo.Wpf.Features.Project;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Shell;

/// <summary>
/// Reusable lifecycle steps for opening/closing the budget workspace (testable without WPF UI).
/// </summary>
internal sealed class ShellProjectLifecycle
{
    private readonly BudgetProjectSession session;
    private readonly IProjectWorkspaceService projectWorkspace;
    private readonly WpfUndoService undo;
    private readonly IBudgetCalculationService budgetCalculation;
    private readonly IProjectEditWorkspaceService projectEdit;
    private readonly IDocumentsWorkspaceService documents;
    private readonly ProjectCollaborationLockService projectLock;
    private readonly ProjectAuditRecorder audit;
    private readonly IPermissionService permissions;
    private readonly AutoSaveService autoSave;
    private readonly IUserPreferencesStore preferencesStore;
    private readonly Action clearPageCache;

    public ShellProjectLifecycle(
        BudgetProjectSession session,
        IProjectWorkspaceService projectWorkspace,
        WpfUndoService undo,
        IBudgetCalculationService budgetCalculation,
        IProjectEditWorkspaceService projectEdit,
        IDocumentsWorkspaceService documents,
        ProjectCollaborationLockService projectLock,
        ProjectAuditRecorder audit,
        IPermissionService permissions,
        AutoSaveService autoSave,
        Action clearPageCache,
        IUserPreferencesStore? preferencesStore = null)
    {
        this.session = session;
        this.projectWorkspace = projectWorkspace;
        this.undo = undo;
        this.budgetCalculation = budgetCalculation;
        this.projectEdit = projectEdit;
        this.documents = documents;
        this.projectLock = projectLock;
        this.audit = audit;
        this.permissions = permissions;
        this.autoSave = autoSave;
        this.clearPageCache = clearPageCache;
        // The preference store falls back from the argument to the running app host's store and
        // finally to an in-memory one, so a store is always available.
        this.preferencesStore = preferencesStore
            ?? WpfAppHost.Current?.UserPreferencesStore
            ?? new InMemoryUserPreferencesStore();
    }

    public void PrepareWorkspaceForNewOrOpen()
    {
        // Undo history, the calculation cache and cached pages are all cleared so nothing from the
        // previous project carries into the next one.
        undo.Clear();
        budgetCalculation.ResetIncrementalCache();
        clearPageCache();
    }

    public async Task PersistOpenProjectAsync()
    {
        // The autosave file is deleted and the saved mark set only after SaveAsync completes; if
        // the save throws, neither step runs.
        await projectWorkspace.SaveAsync();
        AutoSaveService.DeleteAutoSave(session.CurrentProjectPath);
        autoSave.MarkSaved();
    }

    public void AfterProjectMaterialized(string? recentPath = null, Action? addRecent = null)
    {
        // Any earlier lock is released before acquiring one for the current path, and the audit
        // user is set before recording is enabled.
        projectEdit.Discard();
        documents.DiscardChanges();
        projectLock.ReleaseLock();
        audit.SetUser(Auth.CollaborationSessionBridge.CurrentUserContext());
        audit.Enable();
        // The lock event is recorded only when acquisition succeeds; the logged path prefers the
        // recent-file path when one is given.
        if (projectLock.TryAcquireLock(session.CurrentProjectPath, Auth.CollaborationSessionBridge.CurrentUserContext()))
            audit.RecordLifecycle("BloqueoAdquirido", recentPath ?? session.CurrentProjectPath);
        autoSave.Start();
        Auth.RoleSessionSync.Apply(session, permissions.CurrentRole);
        addRecent?.Invoke();
    }

    /// <summary>
    /// Reads the session path at call time, so it must run before TearDownOpenProject replaces the
    /// session's project.
    /// </summary>
    public void RecordCloseBeforePersist() => audit.RecordLifecycle("Cerrar", session.CurrentProjectPath);

    public void TearDownOpenProject()
    {
        // Autosave is stopped and auditing disabled first, so both are off while the session is
        // reset below.
        autoSave.Stop();
        audit.Disable();
        projectLock.ReleaseLock();
        session.SetLockReadOnly(false);
        undo.Clear();
        budgetCalculation.ResetIncrementalCache();
        clearPageCache();
        // Preferences are loaded fresh on each teardown, and the replacement blank project takes
        // its default percentages and currency from them.
        var prefsLoad = preferencesStore.Load();
        session.NewProject(
            Environment.UserName,
            "Usuario",
            prefsLoad.DefaultGastosGeneralesPct,
            prefsLoad.DefaultUtilidadPct,
            prefsLoad.DefaultMermasPct,
            prefsLoad.DefaultHerramientasPct,
            prefsLoad.DefaultMoneda);
        projectEdit.Discard();
        documents.DiscardChanges();
        Auth.RoleSessionSync.Apply(session, permissions.CurrentRole);
    }

    public void ReleaseLockForAppExit()
    {
        // App exit only stops autosave and releases the lock; the session and the audit recorder
        // are left as they are.
        autoSave.Stop();
        projectLock.ReleaseLock();
    }
}
