/*
 * Backs the main application window. The constructor creates the autosave service and the
 * navigation, project-lifecycle and command-palette coordinators, and the class exposes the chrome
 * state the window binds to: title, breadcrumbs, chips, financial ticker, undo/redo and status
 * bar. Session, undo, autosave and lock events are moved onto the WPF dispatcher and end in
 * RefreshChrome, SyncReadOnlyFromSession or RefreshUndoRedo, which raise the property
 * notifications again. The new, open, close, save, save-as and exit commands follow one sequence:
 * apply or discard the visible page's edits, settle the collaboration lock, write through the
 * workspace service, then refresh the chrome and navigate. Read-only state lives in the session
 * and is copied into IsReadOnly, and Dispose detaches every event handler the constructor
 * attached.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using MileTo.Wpf.Auth;
using MileTo.Wpf.Features.CommandPalette;
using MileTo.Wpf.Features.Project;
using MileTo.Wpf.Features.Quotes;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Navigation;

namespace MileTo.Wpf.Shell;

public sealed partial class ShellViewModel : ViewModelBase, IShellNavigationHost, IDisposable
{
    private readonly WpfAppHost host;
    private readonly BudgetProjectSession session;
    private readonly ObservableCollection<RecentProjectInfo> recentProjectItems = new();
    private string breadcrumbProject = "Sin proyecto";
    private string pageTitle = "Resumen";
    private string breadcrumbGroup = "Proyecto";
    private readonly IProjectWorkspaceService projectWorkspace;
    private readonly WpfUndoService undo;
    private readonly ProjectCollaborationLockService projectLock;
    private readonly IPermissionService permissions;
    private readonly ProjectAuditRecorder audit;
    private readonly IAuthService auth;
    private readonly DashboardPresenter dashboard;
    private readonly IProjectEditWorkspaceService projectEdit;
    private readonly IDocumentsWorkspaceService documents;
    private readonly IPriceBankStore priceBankStore;
    private readonly IBudgetCalculationService budgetCalculation;
    private readonly AutoSaveService autoSave;
    private readonly RecentProjectsService recentProjects;
    private ShellProjectLifecycle projectLifecycle;
    /// <summary>
    /// Created only when a WPF dispatcher exists at construction time. When it is null, session
    /// changes queue RefreshChrome directly on the dispatcher instead.
    /// </summary>
    private SessionChangeCoalescer? chromeChangeCoalescer;
    private ShellRoute currentRoute;
    /// <summary>
    /// ClearPageCache and the seeding helper write this backing field directly, which skips the
    /// CurrentView change notification.
    /// </summary>
    private UserControl? currentView;
    /// <summary>
    /// View model of the visible page. The commit, apply and pending-change checks below test this
    /// object for IPageWithOpenEditor, IPageWithPendingChanges and IPageWithCommitChanges.
    /// </summary>
    private object? currentPageVm;
    private readonly ShellCommandPaletteCoordinator commandPalette;
    private bool isProjectPickerOpen;
    /// <summary>
    /// Holds a .qcreq path while a project is being opened for it, so that OpenProjectFromPathAsync
    /// goes to the Solicitudes page instead of its usual target. It is cleared once it has been
    /// used.
    /// </summary>
    private string? _pendingSolicitudFilePath;
    /// <summary>
    /// Chrome placeholders shown while no project is open. RefreshChrome resets the chips and
    /// tickers to these same values when the project closes.
    /// </summary>
    private string saveStateText = "Sin proyecto abierto";
    private string alertCount = "0";
    private string statusChip = "—";
    private string versionChip = "—";
    private string currencyChip = "—";
    private string tickerCostoDirecto = "—";
    private string tickerMargen = "—";
    private string tickerTotalOfertaUf = "—";
    private string tickerTotalOfertaClp = "";

    /// <summary>
    /// The confirmation prompts are internal, settable delegates, so code in the same assembly can
    /// replace them. The exit, new, open and missing-file paths below call these delegates instead
    /// of opening dialogs themselves.
    /// </summary>
    internal Func<ThreeWayResult> ShowCloseProjectDialog { get; set; } = () =>
        Infrastructure.WpfDialogService.ConfirmSaveDiscardCancel(
            "Cerrar proyecto",
            "El proyecto tiene cambios sin guardar.\n¿Desea guardarlos antes de cerrar?");
    internal Func<ThreeWayResult> ShowExitAppDialog { get; set; } = () =>
        Infrastructure.WpfDialogService.ConfirmSaveDiscardCancel(
            "Salir",
            "El proyecto tiene cambios sin guardar.\n¿Desea guardarlos antes de salir?");
    internal Func<ThreeWayResult> ShowLeavePageDialog { get; set; } = () =>
        Infrastructure.WpfDialogService.ConfirmSaveDiscardCancel(
            "Cambios sin guardar",
            "Hay cambios sin guardar en esta pantalla.\n¿Desea guardarlos antes de salir?");
    /// <summary>
    /// True means the user accepts discarding the visible page's pending edits before a new project
    /// is created. False stops the creation.
    /// </summary>
    internal Func<bool> ShowPendingChangesOnNewDialog { get; set; } = () =>
        Infrastructure.WpfDialogService.Confirm(
            "Cambios sin guardar",
            "Hay cambios sin guardar. ¿Desea descartarlos y crear un nuevo proyecto?");
    internal Func<bool> ShowPendingChangesOnOpenDialog { get; set; } = () =>
        Infrastructure.WpfDialogService.Confirm(
            "Cambios sin guardar",
            "Hay cambios sin guardar. ¿Desea descartarlos y abrir otro proyecto?");
    /// <summary>
    /// Receives the missing path and puts it in the warning text.
    /// </summary>
    internal Action<string> ShowMissingFileWarning { get; set; } = path =>
        Infrastructure.WpfDialogService.Warning(
            "Archivo no encontrado",
            $"El proyecto ya no existe en:\n{path}\n\nFue eliminado de la lista de recientes.");
    /// <summary>
    /// Runs after a successful close. The constructor sets it to a forced navigation to the
    /// Dashboard, and a null value skips navigation.
    /// </summary>
    internal Action? PostCloseNavigate { get; set; }

    public BudgetProjectSession Session => session;

    /// <summary>
    /// Does nothing when no handler has been assigned to ShowAboutRequested.
    /// </summary>
    public void ShowAboutDialog() => ShowAboutRequested?.Invoke();
    internal Action? ShowAboutRequested { get; set; }
    /// <summary>
    /// Overlay state for a displaced licence session. OnSessionDisplaced fills these fields, and
    /// the resume and close commands read them.
    /// </summary>
    private bool canResumeSession = true;
    private string displacedTitle = "Sesión en pausa";
    private string displacedMessage = "";

    /// <summary>
    /// The handlers are kept in fields because a lambda written again in Dispose would be a new
    /// delegate instance, and -= would then detach nothing.
    /// </summary>
    private readonly PropertyChangedEventHandler autoSavePropertyChangedHandler;
    private readonly EventHandler<ProjectSessionChangedEventArgs> sessionChangedRefreshChromeHandler;
    private readonly EventHandler<ProjectSessionChangedEventArgs> sessionSavedHandler;
    private readonly PropertyChangedEventHandler undoServicePropertyChangedHandler;
    private readonly EventHandler<ProjectSessionChangedEventArgs> sessionChangedSyncReadOnlyHandler;
    private readonly EventHandler projectLockLostHandler;
    private bool disposed;

    private bool isSessionDisplaced;
    /// <summary>
    /// Created on the first read of RestartToApplyUpdateCommand and reused afterwards.
    /// </summary>
    private System.Windows.Input.ICommand? restartToApplyUpdateCommand;

    /// <summary>
    /// The host is null-checked in the first argument. C# evaluates arguments left to right, so
    /// this throws ArgumentNullException before host.Session is read.
    /// </summary>
    public ShellViewModel(WpfAppHost host)
        : this(
            host ?? throw new ArgumentNullException(nameof(host)),
            host.Session,
            host.ProjectWorkspace,
            host.UndoService,
            host.ProjectLock,
            host.Permissions,
            host.Audit,
            host.Auth,
            host.Dashboard,
            host.ProjectEdit,
            host.Documents,
            host.PriceBankStore,
            host.BudgetCalculation)
    {
    }

    public ShellViewModel(
        WpfAppHost host,
        BudgetProjectSession session,
        IProjectWorkspaceService projectWorkspace,
        WpfUndoService undo,
        ProjectCollaborationLockService projectLock,
        IPermissionService permissions,
        ProjectAuditRecorder audit,
        IAuthService auth,
        DashboardPresenter dashboard,
        IProjectEditWorkspaceService projectEdit,
        IDocumentsWorkspaceService documents,
        IPriceBankStore priceBankStore,
        IBudgetCalculationService budgetCalculation)
    {
        // Only host is null-checked here; the other dependencies are stored as they were given.
        this.host = host ?? throw new ArgumentNullException(nameof(host));
        this.session = session;
        this.projectWorkspace = projectWorkspace;
        this.undo = undo;
        this.projectLock = projectLock;
        this.permissions = permissions;
        this.audit = audit;
        this.auth = auth;
        this.dashboard = dashboard;
        this.projectEdit = projectEdit;
        this.documents = documents;
        this.priceBankStore = priceBankStore;
        this.budgetCalculation = budgetCalculation;

        // This instance creates and owns the autosave service and disposes it in Dispose.
        // BeforePersist lets autosave commit the page's open cell editor before writing, and
        // TryCommitOpenEditor returns true when no editor is open.
        autoSave = new AutoSaveService(session, projectWorkspace);
        autoSave.BeforePersist = TryCommitOpenEditor;
        // Autosave status changes are queued asynchronously on the dispatcher, so RefreshChrome
        // runs on the UI thread. When no Application exists, the call is skipped.
        autoSavePropertyChangedHandler = (_, _) =>
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(RefreshChrome);
        autoSave.PropertyChanged += autoSavePropertyChangedHandler;

        recentProjects = new RecentProjectsService(null);
        // ShellActivity.Changed is a static event and is detached in Dispose.
        // OnShellActivityChanged accepts calls from any thread.
        ShellActivity.Changed += OnShellActivityChanged;

        var pageCache = new ShellPageCache();
        // The navigation coordinator receives three callbacks instead of this view model's fields:
        // TryApplyCurrentPageChanges, a lambda over IsReadOnly and RefreshContext. Because the
        // lambda reads IsReadOnly on each call, it sees the current value rather than one captured
        // now.
        navigation = new ShellNavigationCoordinator(
            pageCache,
            session,
            projectWorkspace,
            autoSave,
            TryApplyCurrentPageChanges,
            () => IsReadOnly,
            RefreshContext);
        // The lifecycle helper shares the session, workspace, lock, audit and autosave instances
        // held here and gets ClearPageCache as a callback.
        projectLifecycle = new ShellProjectLifecycle(
            session,
            projectWorkspace,
            undo,
            budgetCalculation,
            projectEdit,
            documents,
            projectLock,
            audit,
            permissions,
            autoSave,
            ClearPageCache,
            null);
        // The palette coordinator gets this view model as its host and OnPropertyChanged as a
        // callback. The search and palette properties below only forward to it.
        commandPalette = new ShellCommandPaletteCoordinator(
            session,
            this,
            priceBankStore,
            projectWorkspace,
            undo,
            OnPropertyChanged);

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null)
        {
            // The coalescer is given the dispatcher, a 75 ms interval and RefreshChrome. Session
            // changes call Signal on it instead of refreshing directly.
            chromeChangeCoalescer = new SessionChangeCoalescer(dispatcher, TimeSpan.FromMilliseconds(75), RefreshChrome);
        }

        sessionChangedRefreshChromeHandler = (_, _) =>
        {
            // With no coalescer, because there was no dispatcher at construction time, each
            // session change queues its own RefreshChrome.
            if (chromeChangeCoalescer is not null)
            {
                chromeChangeCoalescer.Signal();
                return;
            }

            System.Windows.Application.Current?.Dispatcher.InvokeAsync(RefreshChrome);
        };
        session.Changed += sessionChangedRefreshChromeHandler;

        // A save reported by the session marks autosave as saved and then runs OnSaved, both on
        // the UI thread and in that order.
        sessionSavedHandler = (_, _) =>
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                autoSave.MarkSaved();
                OnSaved();
            });
        session.Saved += sessionSavedHandler;

        undoServicePropertyChangedHandler = (_, _) =>
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(RefreshUndoRedo);
        undo.PropertyChanged += undoServicePropertyChangedHandler;

        // A second Changed handler copies session.IsReadOnly into IsReadOnly. It does not go
        // through the coalescer, so a read-only change reaches the bindings on the next dispatcher
        // turn.
        sessionChangedSyncReadOnlyHandler = (_, _) =>
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(SyncReadOnlyFromSession);
        session.Changed += sessionChangedSyncReadOnlyHandler;

        // When the collaboration lock is lost, OnProjectLockLost runs on the UI thread and
        // switches the shell to read-only.
        projectLockLostHandler = (_, _) =>
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(OnProjectLockLost);
        projectLock.LockLost += projectLockLostHandler;

        // Initial sync order: role into the session, then the read-only copy, user, chrome, search
        // and recents. The window therefore shows consistent state before any event fires.
        RoleSessionSync.Apply(session, permissions.CurrentRole);
        SyncReadOnlyFromSession();
        RefreshUserContext();
        // Assigned before the first RefreshChrome. CloseProjectAsync invokes it after teardown.
        PostCloseNavigate = () => RequestNavigate(ShellRoute.Dashboard, true);
        RefreshChrome();
        RefreshQuickSearchResults();
        RefreshRecentProjects();

        // These are static event sources. Dispose detaches them, otherwise the static events would
        // keep this instance reachable.
        LicenseSessionCoordinator.SessionDisplaced += OnSessionDisplaced;
        AutoUpdateCoordinator.UpdateReady += OnUpdateReady;
    }

    public void Dispose()
    {
        // Repeat calls return early, so handlers are not detached twice and autosave is disposed
        // only once.
        if (disposed)
        {
            return;
        }

        disposed = true;

        AutoUpdateCoordinator.UpdateReady -= OnUpdateReady;
        ShellActivity.Changed -= OnShellActivityChanged;
        autoSave.PropertyChanged -= autoSavePropertyChangedHandler;
        session.Changed -= sessionChangedRefreshChromeHandler;
        session.Saved -= sessionSavedHandler;
        undo.PropertyChanged -= undoServicePropertyChangedHandler;
        session.Changed -= sessionChangedSyncReadOnlyHandler;
        projectLock.LockLost -= projectLockLostHandler;
        chromeChangeCoalescer?.Dispose();
        autoSave.Dispose();

        LicenseSessionCoordinator.SessionDisplaced -= OnSessionDisplaced;
        // Dispose also stops the licence session coordinator, in addition to detaching from its
        // event.
        LicenseSessionCoordinator.Stop();
    }

    public bool IsSessionDisplaced
    {
        get => isSessionDisplaced;
        set
        {
            isSessionDisplaced = value;
            OnPropertyChanged();
        }
    }

    public bool CanResumeSession
    {
        get => canResumeSession;
        set
        {
            canResumeSession = value;
            OnPropertyChanged();
        }
    }

    public string DisplacedTitle
    {
        get => displacedTitle;
        set
        {
            displacedTitle = value;
            OnPropertyChanged();
        }
    }

    public string DisplacedMessage
    {
        get => displacedMessage;
        set
        {
            displacedMessage = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// A new RelayCommand is built on every read of this property. A revoked session only shows the
    /// revocation text again. Otherwise ResumeAsync is awaited while IsBusy is set, and success
    /// hides the overlay.
    /// </summary>
    public System.Windows.Input.ICommand ResumeSessionCommand
    {
        get
        {
            return new Infrastructure.RelayCommand(async () =>
            {
                if (!CanResumeSession)
                {
                    Infrastructure.WpfDialogService.Warning("Acceso revocado", DisplacedMessage);
                    return;
                }

                IsBusy = true;
                try
                {
                    bool ok = await LicenseSessionCoordinator.ResumeAsync();
                    if (ok)
                    {
                        IsSessionDisplaced = false;
                        MileTo.Wpf.Infrastructure.ShellNotificationService.Instance.ShowSuccess(
                            "Sesión reanudada",
                            "Se ha retomado el control en este equipo.");
                    }
                    else
                    {
                        Infrastructure.WpfDialogService.Warning(
                            "Reanudar sesión",
                            "No se pudo reanudar la sesión. Tu suscripción o cuenta no está habilitada.");
                    }
                }
                finally
                {
                    // Reset in finally, so a throwing ResumeAsync still clears the busy state.
                    // Through the IsBusy setter, this also clears BusyMessage.
                    IsBusy = false;
                }
            }, null);
        }
    }

    /// <summary>
    /// Also rebuilt on each read. When the session cannot be resumed, the offline token is cleared
    /// and logout is attempted with its errors ignored, then the application shuts down. A paused
    /// session shuts down without logging out.
    /// </summary>
    public System.Windows.Input.ICommand CloseAppCommand
    {
        get
        {
            return new Infrastructure.RelayCommand(() =>
            {
                if (!CanResumeSession)
                {
                    MileTo.Infrastructure.OfflineTokenStore.ClearToken();
                    try { host.Auth.Logout(); } catch { }
                }
                System.Windows.Application.Current?.Shutdown();
            }, null);
        }
    }

    private void OnSessionDisplaced(string displacedBy)
    {
        // The lambda runs through the UI dispatcher. An open, writable project is saved first as a
        // backup. Any save failure is swallowed so the displaced overlay is still shown.
        System.Windows.Application.Current?.Dispatcher?.Invoke(async () =>
        {
            // Respaldo antes de cerrar sesión (no sobreescribe si está en solo lectura).
            if (HasOpenProject && !IsReadOnly)
            {
                try
                {
                    await SaveProjectAsync().ConfigureAwait(true);
                }
                catch
                {
                    // Continuar con el mensaje de expulsión.
                }
            }

            // Permanent revocation is detected by case-insensitive substrings in the reason text.
            // For example, 'Cuenta suspendida' contains 'suspendid' and counts as revoked, while a
            // reason with none of these fragments is a pause. A null or blank reason is always a
            // pause.
            bool isPermanentRevocation =
                !string.IsNullOrWhiteSpace(displacedBy) &&
                (displacedBy.Contains("suspendid", StringComparison.OrdinalIgnoreCase) ||
                 displacedBy.Contains("desactivad", StringComparison.OrdinalIgnoreCase) ||
                 displacedBy.Contains("eliminad", StringComparison.OrdinalIgnoreCase) ||
                 displacedBy.Contains("registrada", StringComparison.OrdinalIgnoreCase) ||
                 displacedBy.Contains("finalizado", StringComparison.OrdinalIgnoreCase) ||
                 displacedBy.Contains("no existe", StringComparison.OrdinalIgnoreCase) ||
                 displacedBy.Contains("Acceso", StringComparison.OrdinalIgnoreCase));

            // Revocation clears the offline token and blocks resuming. It also forces read-only
            // both on this view model and in the session, using the reason as the read-only text.
            if (isPermanentRevocation)
            {
                MileTo.Infrastructure.OfflineTokenStore.ClearToken();
                CanResumeSession = false;
                DisplacedTitle = "Acceso Revocado";
                DisplacedMessage = displacedBy;
                IsReadOnly = true;
                session.SetLockReadOnly(true, displacedBy);
            }
            else
            {
                // A pause leaves the read-only state as it was and allows resuming. The
                // displacedBy text is placed inside the message.
                CanResumeSession = true;
                DisplacedTitle = "Sesión en pausa";
                DisplacedMessage = $"Tu cuenta ha iniciado sesión en otro equipo ({displacedBy}). " +
                                   $"Esta sesión ha sido pausada para proteger tus datos de cubicación.";
            }

            IsSessionDisplaced = true;
        });
    }

    /// <summary>
    /// The session is switched to read-only and the pending autosave write is cancelled before
    /// anything else runs. The audit entry is best effort, and its failures are ignored.
    /// </summary>
    private void OnProjectLockLost()
    {
        session.SetLockReadOnly(true, "Otro usuario tomó el control de edición. Solo lectura.");
        autoSave.CancelPendingPersist();
        try
        {
            audit.RecordLifecycle(
                "BloqueoPerdido",
                session.CurrentProjectPath);
        }
        catch
        {
        }

        SyncReadOnlyFromSession();
        MileTo.Wpf.Infrastructure.ShellNotificationService.Instance.ShowWarning(
            "Bloqueo perdido",
            "Otro editor tomó el control. Ya no se auto-guarda el .qce; se conserva una copia local (.autosave). Guarde una copia o reabra en solo lectura.");
        // The sidecar flush is started without being awaited, so its result and any exception are
        // not observed here.
        _ = autoSave.FlushSidecarAsync();
    }

    public WpfAppHost Host => host;
    /// <summary>
    /// Copy of session.IsReadOnly, set through SyncReadOnlyFromSession or directly by the
    /// revocation path. A change raises notifications for every property derived from it and asks
    /// WPF to requery CanExecute; a failure of that requery is ignored.
    /// </summary>
    public bool IsReadOnly
    {
        get;
        private set
        {
            if (SetProperty(ref field, value))
            {
                OnPropertyChanged(nameof(ReadOnlyBannerText));
                OnPropertyChanged(nameof(CollaborationModeLabel));
                OnPropertyChanged(nameof(CanUndo));
                OnPropertyChanged(nameof(CanRedo));
                OnPropertyChanged(nameof(CanSaveProject));
                OnPropertyChanged(nameof(CanSaveProjectAs));
                try
                {
                    CommandManager.InvalidateRequerySuggested();
                }
                catch
                {
                }
            }
        }
    }

    public string ReadOnlyBannerText
    {
        get
        {
            // A writable session that holds a lock path shows exclusive editing with the current
            // user's name. Otherwise the session's reason text is shown, and if that is blank, a
            // generic read-only text.
            if (!session.IsReadOnly && projectLock.CurrentLockPath is not null)
            {
                return $"Edición exclusiva · {CollaborationSessionBridge.CurrentUserContext().DisplayName}";
            }

            if (!string.IsNullOrWhiteSpace(session.ReadOnlyReason))
            {
                return session.ReadOnlyReason;
            }

            return "El proyecto está en solo lectura.";
        }
    }

    public string CollaborationModeLabel
    {
        get
        {
            // Empty when no project is open, so the label disappears from the chrome.
            if (!HasOpenProject)
            {
                return string.Empty;
            }

            if (!IsReadOnly)
            {
                return "✏️ Modo exclusivo (Edición)";
            }

            return "🔒 Solo lectura";
        }
    }

    /// <summary>
    /// IsBusy stops the new and open commands from starting and disables actions. Turning it off
    /// also clears BusyMessage, so a message set before or after IsBusy = true lasts until the
    /// operation ends.
    /// </summary>
    public bool IsBusy
    {
        get;
        private set
        {
            if (!SetProperty(ref field, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanExecuteActions));
            OnPropertyChanged(nameof(CanSaveProject));
            OnPropertyChanged(nameof(CanSaveProjectAs));
            if (!value)
            {
                BusyMessage = string.Empty;
            }
        }
    }

    public string BusyMessage
    {
        get;
        internal set => SetProperty(ref field, value);
    } = string.Empty;

    public bool CanExecuteActions => !IsBusy;
    /// <summary>
    /// Save and Save As share the same rule: not busy, a project open and not read-only.
    /// </summary>
    public bool CanSaveProject => !IsBusy && HasOpenProject && !IsReadOnly;
    public bool CanSaveProjectAs => !IsBusy && HasOpenProject && !IsReadOnly;

    /// <summary>
    /// Empty when no project is open, even if the session still holds a path.
    /// </summary>
    public string ActiveProjectPath
    {
        get
        {
            if (!projectWorkspace.HasOpenProject)
            {
                return string.Empty;
            }

            return session.CurrentProjectPath;
        }
    }

    public string ApplicationName => "RALDEDOR";
    public string ApplicationSub => "ELECTRICAL";

    public string ProductVersion { get; } = "v" + ProductVersionInfo.ProductVersion;

    /// <summary>
    /// Read from the static update coordinator. OnUpdateReady raises their notifications, because
    /// these getters hold no state of their own.
    /// </summary>
    public bool HasPendingUpdate => AutoUpdateCoordinator.HasPendingUpdate;
    public string PendingUpdateVersion => AutoUpdateCoordinator.PendingUpdateVersion;

    public string PendingUpdateTooltip =>
        $"Versión {PendingUpdateVersion} lista para instalar.\n" +
        $"Puedes hacer clic aquí para reiniciar ahora o continuar trabajando: se aplicará automáticamente al cerrar la aplicación.";

    /// <summary>
    /// Returns without prompting when the coordinator reports no pending version.
    /// </summary>
    public ICommand RestartToApplyUpdateCommand => restartToApplyUpdateCommand ??= new AsyncRelayCommand(async () =>
    {
        string version = AutoUpdateCoordinator.PendingUpdateVersion;
        if (string.IsNullOrEmpty(version)) return;

        await AutoUpdateCoordinator.PromptRestartAsync(
            version,
            host.UpdateService,
            session,
            projectWorkspace);
    });

    private void OnUpdateReady(string version)
    {
        OnPropertyChanged(nameof(HasPendingUpdate));
        OnPropertyChanged(nameof(PendingUpdateVersion));
        OnPropertyChanged(nameof(PendingUpdateTooltip));
    }

    /// <summary>
    /// A blank project name falls back to the fixed 'Proyecto sin nombre' text.
    /// </summary>
    public string ActiveProjectLabel
    {
        get
        {
            if (!projectWorkspace.HasOpenProject)
            {
                return "Sin proyecto abierto";
            }

            var name = session.ProjectInfo.Nombre;
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            return "Proyecto sin nombre";
        }
    }

    public string ActiveRevisionBadge
    {
        get
        {
            if (!projectWorkspace.HasOpenProject)
            {
                return string.Empty;
            }

            // The active version is the one whose Id equals ActiveVersionId, ignoring case; if
            // none matches, the last version is used. Versions in Emitida, Aprobada or Congelada
            // state get a lock prefix. With no version code, the badge comes from
            // RevisionNamingHelper's suggestion for the project path.
            var active =
                session.Versiones.FirstOrDefault(v =>
                    string.Equals(v.Id, session.ActiveVersionId, StringComparison.OrdinalIgnoreCase)) ??
                session.Versiones.LastOrDefault();
            if (active is not null && !string.IsNullOrWhiteSpace(active.Codigo))
            {
                return string.Equals(active.Estado, "Emitida", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(active.Estado, "Aprobada", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(active.Estado, "Congelada", StringComparison.OrdinalIgnoreCase)
                    ? "🔒 " + active.Codigo
                    : active.Codigo;
            }

            var suggestion = RevisionNamingHelper.SuggestNextRevision(session.CurrentProjectPath);
            return suggestion.CurrentRevisionCode;
        }
    }

    public bool HasUnsavedChanges => projectWorkspace.HasOpenProject && session.IsDirty;

    public string WindowTitleText
    {
        get
        {
            if (!projectWorkspace.HasOpenProject)
            {
                return "MileTo";
            }

            // A dirty project gets a leading bullet; for example, 'Torre A' becomes '● Torre A —
            // MileTo'.
            return HasUnsavedChanges
                ? "● " + ActiveProjectLabel + " — MileTo"
                : ActiveProjectLabel + " — MileTo";
        }
    }

    public string SaveStateText
    {
        get => saveStateText;
        private set => SetProperty(ref saveStateText, value);
    }

    public string AlertCount
    {
        get => alertCount;
        private set
        {
            if (SetProperty(ref alertCount, value))
            {
                OnPropertyChanged(nameof(HasAlerts));
            }
        }
    }

    /// <summary>
    /// The placeholder '—' fails to parse and so reports no alerts. Only a positive integer shows
    /// the indicator.
    /// </summary>
    public bool HasAlerts => int.TryParse(alertCount, out var count) && count > 0;

    public string UserInitials { get; private set; } = "";
    public string UserDisplayName { get; private set; } = "";
    public string UserEmail { get; private set; } = "";
    public string UserRoleLabel => permissions.RoleDisplayName;

    public string UserStatusLabel
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(UserRoleLabel))
            {
                return UserDisplayName + " · " + UserRoleLabel;
            }
            return UserDisplayName;
        }
    }

    /// <summary>
    /// These three cloud getters call UserPreferencesStore.Load on every read. RefreshUserContext
    /// raises their notifications. The connection counts as present when preferences say synced or
    /// an organization name is set.
    /// </summary>
    public bool IsCloudConnected
    {
        get
        {
            var pref = MileTo.Infrastructure.UserPreferencesStore.Load();
            return pref.IsCloudSynced || !string.IsNullOrWhiteSpace(pref.OrganizationName);
        }
    }

    public string CloudSyncStatusText
    {
        get
        {
            var pref = MileTo.Infrastructure.UserPreferencesStore.Load();
            if (string.IsNullOrWhiteSpace(pref.OrganizationName)) return "En la nube";
            return $"En la nube · {pref.OrganizationName}";
        }
    }

    public string CloudSyncToolTip
    {
        get
        {
            var pref = MileTo.Infrastructure.UserPreferencesStore.Load();
            if (string.IsNullOrWhiteSpace(pref.OrganizationName))
            {
                return "Sincronizado con el portal en la nube.";
            }
            return $"Membrete oficial y licencias sincronizados automáticamente con el portal corporativo de {pref.OrganizationName}.";
        }
    }

    /// <summary>
    /// Any exception from the price bank store becomes an unavailable label instead of reaching the
    /// binding. The count uses N0 grouping.
    /// </summary>
    public string PriceBankSyncLabel
    {
        get
        {
            try
            {
                var count = priceBankStore.Count();
                return count > 0
                    ? $"Banco de precios · {count:N0} materiales"
                    : "Banco de precios vacío";
            }
            catch
            {
                return "Banco de precios no disponible";
            }
        }
    }

    /// <summary>
    /// Call this after each session.SetLockReadOnly, so the view model and its derived properties
    /// follow the session.
    /// </summary>
    private void SyncReadOnlyFromSession()
    {
        IsReadOnly = session.IsReadOnly;
    }

    public bool IsUserMenuOpen
    {
        get;
        set => SetProperty(ref field, value);
    }

    /// <summary>
    /// The project is closed first, which may save it. A refused close, from page errors or a
    /// failed save, stops the logout while the user is still signed in.
    /// </summary>
    [RelayCommand]
    public async Task LogoutAsync()
    {
        IsUserMenuOpen = false;

        if (!await CloseProjectAsync().ConfigureAwait(true))
        {
            return;
        }

        auth.Logout();
        SessionManager.ClearSession();

        // The window swap is queued with BeginInvoke. The login window is built first, and because
        // WPF adds a new Window to Application.Windows, the close loop must skip it. Shell windows
        // get SuppressShutdownOnClose set before closing. Accepting the login opens a new
        // ShellWindow as MainWindow; cancelling it shuts the application down.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            var remoteLicenseService = WpfAppHost.Provider?.GetRequiredService<IRemoteLicenseService>();
            var loginWindow = new LoginWindow(auth, remoteLicenseService, host.UserPreferencesStore);
            loginWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            foreach (var window in System.Windows.Application.Current.Windows.Cast<System.Windows.Window>().ToList())
            {
                if (window != loginWindow)
                {
                    if (window is ShellWindow sw)
                    {
                        sw.SuppressShutdownOnClose = true;
                    }
                    window.Close();
                }
            }

            if (loginWindow.ShowDialog() == true)
            {
                var shellWindow = new ShellWindow(host);
                System.Windows.Application.Current.MainWindow = shellWindow;
                shellWindow.Show();
            }
            else
            {
                System.Windows.Application.Current.Shutdown();
            }
        }));
    }

    public string StatusChip
    {
        get => statusChip;
        private set => SetProperty(ref statusChip, value);
    }

    public string VersionChip
    {
        get => versionChip;
        private set => SetProperty(ref versionChip, value);
    }

    public string CurrencyChip
    {
        get => currencyChip;
        private set => SetProperty(ref currencyChip, value);
    }

    /// <summary>
    /// Search and palette state live in the command palette coordinator, and these members forward
    /// to it.
    /// </summary>
    public string SearchText
    {
        get => commandPalette.SearchText;
        set => commandPalette.SearchText = value;
    }

    public bool HasSearchText => commandPalette.HasSearchText;

    public bool HasQuickSearchResults
    {
        get => commandPalette.HasQuickSearchResults;
    }

    public string ResultCountLabel => commandPalette.ResultCountLabel;

    public ICommand ClearSearchCommand => commandPalette.ClearSearchCommand;

    public bool IsSearchPaletteOpen
    {
        get => commandPalette.IsSearchPaletteOpen;
        set => commandPalette.IsSearchPaletteOpen = value;
    }

    public bool IsProjectPickerOpen
    {
        get => isProjectPickerOpen;
        set => SetProperty(ref isProjectPickerOpen, value);
    }

    public bool HasOpenProject => projectWorkspace.HasOpenProject;

    /// <summary>
    /// Undo and redo are disabled while read-only, even when the undo stack has entries.
    /// </summary>
    public bool CanUndo => undo.CanUndo && !IsReadOnly;
    public bool CanRedo => undo.CanRedo && !IsReadOnly;

    /// <summary>
    /// The action description is shown only when undo is available and the description is not
    /// blank.
    /// </summary>
    public string UndoToolTip
    {
        get
        {
            if (!CanUndo || string.IsNullOrWhiteSpace(undo.LastUndoDescription))
            {
                return "Deshacer (Ctrl+Z)";
            }

            return $"Deshacer: {undo.LastUndoDescription} (Ctrl+Z)";
        }
    }

    public string RedoToolTip
    {
        get
        {
            if (!CanRedo || string.IsNullOrWhiteSpace(undo.LastRedoDescription))
            {
                return "Rehacer (Ctrl+Y)";
            }

            return $"Rehacer: {undo.LastRedoDescription} (Ctrl+Y)";
        }
    }

    /// <summary>
    /// Each route has its own keyboard hint. Routes without a case get the global shortcut hint.
    /// </summary>
    public string StatusBarHint =>
        CurrentRoute switch
        {
            ShellRoute.Itemized =>
                "Ins agregar partida · Alt+↑↓ mover · Supr eliminar · Ctrl+V pegar en grilla",
            ShellRoute.Takeoff =>
                "Alt+↑↓ mover filas · Ctrl+V pegar · Tab/Enter navegar celdas · Ctrl+Izq/Der sectores",
            ShellRoute.Apu =>
                "Enter editar · Supr quitar recurso · Generar APU desde cubicación",
            ShellRoute.Review =>
                "Clic en alerta para ir al módulo · Actualizar recalcula revisión",
            ShellRoute.OfferDocuments =>
                "Alt+→ siguiente paso · Ctrl+1 configurar · Ctrl+2 vista previa · Ctrl+3 exportar · F5 actualizar",
            ShellRoute.Prices =>
                "Escribe para filtrar · borrar el texto devuelve la lista · Flechas y Enter recorren la grilla",
            ShellRoute.Purchases =>
                "Escribe para filtrar · borrar el texto devuelve la lista · Esc limpia",
            _ => "Ctrl+P / Ctrl+K búsqueda · Ctrl+S guardar · F1 atajos"
        };

    /// <summary>
    /// Activity text from ShellActivity takes precedence over the route hint while it is not blank.
    /// </summary>
    public string StatusBarMessage =>
        !string.IsNullOrWhiteSpace(ShellActivity.Text) ? ShellActivity.Text : StatusBarHint;

    public bool StatusBarIsAlert => ShellActivity.IsAlert;

    /// <summary>
    /// ShellActivity may raise Changed off the UI thread. Notifications are raised directly on the
    /// dispatcher thread or when no Application exists, and are queued on the dispatcher otherwise.
    /// </summary>
    private void OnShellActivityChanged()
    {
        var disp = System.Windows.Application.Current?.Dispatcher;
        if (disp is null || disp.CheckAccess())
        {
            OnPropertyChanged(nameof(StatusBarMessage));
            OnPropertyChanged(nameof(StatusBarIsAlert));
        }
        else
        {
            disp.InvokeAsync(() =>
            {
                OnPropertyChanged(nameof(StatusBarMessage));
                OnPropertyChanged(nameof(StatusBarIsAlert));
            });
        }
    }

    /// <summary>
    /// NotifyUndo receives Redo as its callback, and NotifyRedo below receives Undo. A blank action
    /// name is shown as 'Edición'.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUndo))]
    public void Undo()
    {
        // The visible page is refreshed only when the undo service reports that something was
        // undone.
        if (undo.Undo(session, out var action))
        {
            RefreshCurrentPage();

            var message = string.IsNullOrWhiteSpace(action) ? "Edición" : action;
            MileTo.Wpf.Infrastructure.UndoRedoHudCoordinator.Instance.NotifyUndo(
                message,
                () => Redo());
        }
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    public void Redo()
    {
        if (undo.Redo(session, out var action))
        {
            RefreshCurrentPage();

            var message = string.IsNullOrWhiteSpace(action) ? "Edición" : action;
            MileTo.Wpf.Infrastructure.UndoRedoHudCoordinator.Instance.NotifyRedo(
                message,
                () => Undo());
        }
    }

    /// <summary>
    /// Both the toolkit-generated commands and WPF's CommandManager are refreshed, so bindings
    /// using either mechanism re-evaluate CanExecute.
    /// </summary>
    private void RefreshUndoRedo()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(UndoToolTip));
        OnPropertyChanged(nameof(RedoToolTip));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        CommandManager.InvalidateRequerySuggested();
    }

    public ObservableCollection<QuickSearchItemVm> QuickSearchResults => commandPalette.QuickSearchResults;

    public QuickSearchItemVm? SelectedQuickSearchItem
    {
        get => commandPalette.SelectedQuickSearchItem;
        set => commandPalette.SelectedQuickSearchItem = value;
    }

    /// <summary>
    /// Immutable row for the quick search list; every value is fixed at construction. The second
    /// constructor copies each field of a CommandPaletteItemVm one to one.
    /// </summary>
    public sealed class QuickSearchItemVm(
        string title,
        string subtitle,
        string shortcut,
        Func<Task> executeAsync,
        string categoryLabel = "General",
        System.Windows.Media.Brush? categoryBadgeBrush = null,
        System.Windows.Media.Brush? categoryBadgeForeground = null,
        string icon = "\uE71D",
        bool isHeroAction = false,
        string heroBadge = "")
    {
        public QuickSearchItemVm(CommandPaletteItemVm item) : this(
            item.Title,
            item.Subtitle,
            item.Shortcut,
            item.ExecuteAsync,
            item.CategoryLabel,
            item.CategoryBadgeBrush,
            item.CategoryBadgeForeground,
            item.Icon,
            item.IsHeroAction,
            item.HeroBadge)
        {
        }

        public string Title { get; } = title;
        public string Subtitle { get; } = subtitle;
        public string Shortcut { get; } = shortcut;
        public Func<Task> ExecuteAsync { get; } = executeAsync;
        public string CategoryLabel { get; } = categoryLabel;
        public System.Windows.Media.Brush? CategoryBadgeBrush { get; } = categoryBadgeBrush;
        public System.Windows.Media.Brush? CategoryBadgeForeground { get; } = categoryBadgeForeground;
        public string Icon { get; } = icon;
        public bool IsHeroAction { get; } = isHeroAction;
        public string HeroBadge { get; } = heroBadge;
    }

    public ObservableCollection<RecentProjectInfo> RecentProjects => recentProjectItems;

    /// <summary>
    /// A route change raises notifications for every property that depends on the route and
    /// rebuilds the workflow steps.
    /// </summary>
    public ShellRoute CurrentRoute
    {
        get => currentRoute;
        private set
        {
            if (SetProperty(ref currentRoute, value))
            {
                OnPropertyChanged(nameof(IsDashboardActive));
                OnPropertyChanged(nameof(IsOfferDocumentsActive));
                OnPropertyChanged(nameof(IsLandingScreen));
                OnPropertyChanged(nameof(IsWorkstationMode));
                OnPropertyChanged(nameof(ShowContextBar));
                OnPropertyChanged(nameof(ShowWorkflowStepper));
                OnPropertyChanged(nameof(ShowContextPageTitle));
                OnPropertyChanged(nameof(ShowContextIdentity));
                OnPropertyChanged(nameof(UseCompactPagePadding));
                OnPropertyChanged(nameof(StatusBarHint));
                OnPropertyChanged(nameof(StatusBarMessage));
                RefreshWorkflowSteps();
            }
        }
    }

    public UserControl? CurrentView
    {
        get => currentView;
        private set => SetProperty(ref currentView, value);
    }

    public string BreadcrumbGroup
    {
        get => breadcrumbGroup;
        private set => SetProperty(ref breadcrumbGroup, value);
    }

    public string BreadcrumbProject
    {
        get => breadcrumbProject;
        private set => SetProperty(ref breadcrumbProject, value);
    }

    public string PageTitle
    {
        get => pageTitle;
        private set => SetProperty(ref pageTitle, value);
    }

    public string TickerCostoDirecto
    {
        get => tickerCostoDirecto;
        private set => SetProperty(ref tickerCostoDirecto, value);
    }

    public string TickerMargen
    {
        get => tickerMargen;
        private set => SetProperty(ref tickerMargen, value);
    }

    public string TickerTotalOfertaUf
    {
        get => tickerTotalOfertaUf;
        private set => SetProperty(ref tickerTotalOfertaUf, value);
    }

    public string TickerTotalOfertaClp
    {
        get => tickerTotalOfertaClp;
        private set => SetProperty(ref tickerTotalOfertaClp, value);
    }

    /// <summary>
    /// Title rows count as chapters and the other Itemizado rows as partidas; boards appear only
    /// when CubicacionSC has entries. For example, 3 titles, 12 rows and 2 boards give '12 partidas
    /// · 3 cap · 2 tab', and with no boards the result is '12 partidas · 3 cap'.
    /// </summary>
    public string ProjectStructureSummary
    {
        get
        {
            if (!HasOpenProject)
            {
                return "";
            }

            int partidas = session.Itemizado.Count(i => !i.EsTitulo);
            int capitulos = session.Itemizado.Count(i => i.EsTitulo);
            int tableros = session.CubicacionSC?.Count ?? 0;

            return tableros > 0
                ? $"{partidas} partidas · {capitulos} cap · {tableros} tab"
                : $"{partidas} partidas · {capitulos} cap";
        }
    }

    /// <summary>
    /// Unlike the summary, the tooltip always lists the board count, even when it is zero.
    /// </summary>
    public string ProjectStructureToolTip
    {
        get
        {
            if (!HasOpenProject)
            {
                return "";
            }

            int partidas = session.Itemizado.Count(i => !i.EsTitulo);
            int capitulos = session.Itemizado.Count(i => i.EsTitulo);
            int tableros = session.CubicacionSC?.Count ?? 0;

            return $"Estructura del proyecto:{Environment.NewLine}" +
                   $"• {partidas} partidas de obra{Environment.NewLine}" +
                   $"• {capitulos} capítulos / títulos{Environment.NewLine}" +
                   $"• {tableros} tableros de servicios comunes";
        }
    }

    /// <summary>
    /// Built from the ticker strings, so it shows whatever UpdateFinancialTicker last wrote. The
    /// CLP part is appended only when it is present.
    /// </summary>
    public string DirectCostToolTip
    {
        get
        {
            if (!HasOpenProject)
            {
                return "";
            }

            string finalSalesStr = !string.IsNullOrWhiteSpace(TickerTotalOfertaClp)
                ? $"{TickerTotalOfertaUf} {TickerTotalOfertaClp}"
                : TickerTotalOfertaUf;

            return $"Costo Directo Presupuestado:{Environment.NewLine}" +
                   $"• Monto: {TickerCostoDirecto}{Environment.NewLine}" +
                   $"• Venta final: {finalSalesStr}{Environment.NewLine}" +
                   $"• Margen: {TickerMargen}";
        }
    }

    /// <summary>
    /// Reads PriceBankSyncLabel, so the price bank store is queried again on every read.
    /// </summary>
    public string PriceBankToolTip =>
        $"Banco de Precios Global:{Environment.NewLine}" +
        $"• Catálogo unificado de materiales y mano de obra.{Environment.NewLine}" +
        $"• {PriceBankSyncLabel}";

    public string SaveStateToolTip
    {
        get
        {
            if (!HasOpenProject)
            {
                return "";
            }

            if (!HasUnsavedChanges)
            {
                return $"Todos los cambios han sido guardados.{Environment.NewLine}{SaveStateText}";
            }

            return $"Hay cambios pendientes sin guardar.{Environment.NewLine}Presione Ctrl+S para guardar el archivo del proyecto.";
        }
    }

    public bool IsDashboardActive => CurrentRoute == ShellRoute.Dashboard;
    public bool IsOfferDocumentsActive => CurrentRoute == ShellRoute.OfferDocuments;
    /// <summary>
    /// The landing screen is the Dashboard route while no project is open.
    /// </summary>
    public bool IsLandingScreen => CurrentRoute == ShellRoute.Dashboard && !HasOpenProject;

    /// <summary>
    /// The navigation result is discarded. Use RequestNavigate when the caller needs to know
    /// whether the page was actually left.
    /// </summary>
    public void Navigate(ShellRoute route)
    {
        _ = RequestNavigate(route);
    }

    public void OpenQuickSearch() => commandPalette.OpenQuickSearch();

    public void CloseQuickSearch() => commandPalette.CloseQuickSearch();

    public Task ExecuteQuickSearchAsync() => commandPalette.ExecuteQuickSearchAsync();

    public void SelectQuickSearchIndex(int offset) => commandPalette.SelectQuickSearchIndex(offset);

    public void SelectFirstQuickSearchItem() => commandPalette.SelectFirstQuickSearchItem();

    /// <summary>
    /// Central chrome refresh. It first raises notifications for the computed properties and
    /// refreshes user and search state. It then either resets every chip and ticker to placeholders
    /// and clears the dashboard alert cache when no project is open, or recomputes them from the
    /// session and autosave.
    /// </summary>
    public void RefreshChrome()
    {
        OnPropertyChanged(nameof(ActiveProjectLabel));
        OnPropertyChanged(nameof(ActiveRevisionBadge));
        OnPropertyChanged(nameof(ActiveProjectPath));
        OnPropertyChanged(nameof(HasOpenProject));
        OnPropertyChanged(nameof(CollaborationModeLabel));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanSaveProjectAs));
        OnPropertyChanged(nameof(IsLandingScreen));
        OnPropertyChanged(nameof(IsWorkstationMode));
        OnPropertyChanged(nameof(ShowContextBar));
        OnPropertyChanged(nameof(ShowWorkflowStepper));
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(WindowTitleText));
        OnPropertyChanged(nameof(ProjectStructureSummary));
        OnPropertyChanged(nameof(ProjectStructureToolTip));
        OnPropertyChanged(nameof(DirectCostToolTip));
        OnPropertyChanged(nameof(PriceBankToolTip));
        OnPropertyChanged(nameof(SaveStateToolTip));
        RefreshUserContext();
        RefreshQuickSearchResults();
        if (!projectWorkspace.HasOpenProject)
        {
            dashboard.ClearAlertCache();
            SaveStateText = "Sin proyecto abierto";
            AlertCount = "0";
            StatusChip = "—";
            VersionChip = "—";
            CurrencyChip = "—";
            TickerCostoDirecto = "—";
            TickerMargen = "—";
            TickerTotalOfertaUf = "—";
            TickerTotalOfertaClp = "";
            RefreshWorkflowSteps();
            return;
        }

        var saveText = autoSave.StatusText;
        // A dirty session always shows 'Sin guardar'. Otherwise the autosave status text is shown,
        // or the plain 'Guardado' when that text is blank.
        SaveStateText = session.IsDirty
            ? "Sin guardar"
            : (string.IsNullOrWhiteSpace(saveText) ? "Guardado" : saveText);
        // A null last-alert total shows '—', which HasAlerts treats as no alerts.
        AlertCount = dashboard.LastAlertTotalIssues?.ToString() ?? "—";
        StatusChip = string.IsNullOrWhiteSpace(session.ProjectInfo.EstadoPresupuesto)
            ? "Borrador"
            : session.ProjectInfo.EstadoPresupuesto;
        // Without offer PDF settings, the version chip defaults to 'Rev 0'.
        VersionChip = session.ProjectInfo.OfertaPdf?.RevisionTag ?? "Rev 0";

        // A blank currency is shown as CLP. A non-CLP currency with a positive UF value also shows
        // the rate: UF with 37000 gives 'UF (UF=37,000)', using culture grouping, while UF with a
        // zero rate gives just 'UF'.
        var currency = string.IsNullOrWhiteSpace(session.ProjectInfo.MonedaPresupuesto)
            ? "CLP"
            : session.ProjectInfo.MonedaPresupuesto;
        CurrencyChip = !string.Equals(currency, "CLP", StringComparison.OrdinalIgnoreCase) &&
                       session.ProjectInfo.ValorUfClp > 0
            ? $"{currency} (UF={session.ProjectInfo.ValorUfClp:N0})"
            : currency;

        // Breadcrumbs and ticker are recomputed last, after the chips.
        RefreshContext();
        UpdateFinancialTicker();
    }

    /// <summary>
    /// The UF rate comes from project info, then from the session, and then from
    /// PriceConversion.DefaultValorUfClp when neither is positive. For CLP budgets, amounts are
    /// shown in pesos and the TickerTotalOfertaUf slot holds the peso total. For other currencies,
    /// costs are converted with ClpToUf at three decimals and the peso total is added in
    /// parentheses.
    /// </summary>
    private void UpdateFinancialTicker()
    {
        if (!projectWorkspace.HasOpenProject)
        {
            TickerCostoDirecto = "—";
            TickerMargen = "—";
            TickerTotalOfertaUf = "—";
            TickerTotalOfertaClp = "";
            return;
        }

        try
        {
            var breakdown = dashboard.BuildCost(session.Data);
            var info = session.ProjectInfo;
            var finalUfRate = info.ValorUfClp > 0 ? info.ValorUfClp : session.ValorUfClp;
            if (finalUfRate <= 0) finalUfRate = PriceConversion.DefaultValorUfClp;

            TickerMargen = $"{info.UtilidadPct:N1}%";

            if (string.Equals(info.MonedaPresupuesto, "CLP", StringComparison.OrdinalIgnoreCase))
            {
                TickerCostoDirecto = $"$ {breakdown.CostoDirectoClp:N0}";
                TickerTotalOfertaUf = $"$ {breakdown.TotalVentaClp:N0}";
                TickerTotalOfertaClp = "";
            }
            else
            {
                TickerCostoDirecto = $"{PriceConversion.ClpToUf(breakdown.CostoDirectoClp, finalUfRate):N3} UF";
                TickerTotalOfertaUf = $"{PriceConversion.ClpToUf(breakdown.TotalVentaClp, finalUfRate):N3} UF";
                TickerTotalOfertaClp = $"(${breakdown.TotalVentaClp:N0})";
            }
        }
        catch
        {
            // If building the breakdown or converting throws, the amounts fall back to '—'. The
            // margin is still shown, because it comes straight from project info.
            TickerCostoDirecto = "—";
            TickerMargen = $"{session.ProjectInfo.UtilidadPct:N1}%";
            TickerTotalOfertaUf = "—";
            TickerTotalOfertaClp = "";
        }
    }

    /// <summary>
    /// The breadcrumb group and page title come from the route catalog entry for the current route.
    /// The workflow steps are rebuilt here too.
    /// </summary>
    private void RefreshContext()
    {
        var meta = ShellRouteCatalog.Get(CurrentRoute);
        BreadcrumbGroup = meta.Group;
        BreadcrumbProject = projectWorkspace.HasOpenProject ? ActiveProjectLabel : "Sin proyecto";
        PageTitle = meta.Title;
        RefreshWorkflowSteps();
    }

    /// <summary>
    /// A blank display name falls back to the email, and the initials are built from whichever of
    /// the two is used.
    /// </summary>
    private void RefreshUserContext()
    {
        var u = CollaborationSessionBridge.CurrentUserContext();
        UserInitials = string.IsNullOrWhiteSpace(u.DisplayName) ? BuildInitials(u.Email) : BuildInitials(u.DisplayName);
        UserDisplayName = string.IsNullOrWhiteSpace(u.DisplayName) ? u.Email : u.DisplayName;
        UserEmail = u.Email;
        OnPropertyChanged(nameof(UserInitials));
        OnPropertyChanged(nameof(UserDisplayName));
        OnPropertyChanged(nameof(UserEmail));
        OnPropertyChanged(nameof(UserRoleLabel));
        OnPropertyChanged(nameof(UserStatusLabel));
        OnPropertyChanged(nameof(PriceBankSyncLabel));
        OnPropertyChanged(nameof(IsCloudConnected));
        OnPropertyChanged(nameof(CloudSyncStatusText));
        OnPropertyChanged(nameof(CloudSyncToolTip));
    }

    /// <summary>
    /// Only pages that implement IRefreshablePage are refreshed; other pages are left as they are.
    /// </summary>
    public void RefreshCurrentPage()
    {
        if (currentPageVm is Features.Dashboard.IRefreshablePage refreshable)
        {
            refreshable.Refresh();
        }
    }

    // ==========================================================
    // Paleta / Command Center (presentación en Features/CommandPalette)
    // ==========================================================
    public Features.CommandPalette.CommandPaletteCategory SelectedPaletteCategory
    {
        get => commandPalette.SelectedPaletteCategory;
        set => commandPalette.SelectedPaletteCategory = value;
    }

    public ICommand SetPaletteCategoryCommand => commandPalette.SetPaletteCategoryCommand;
    public ICommand ExecuteQuickSearchItemCommand => commandPalette.ExecuteQuickSearchItemCommand;

    public void RefreshQuickSearchResults() => commandPalette.RefreshQuickSearchResults();

    /// <summary>
    /// Blank input gives 'US'. A single word gives its first two letters in upper case, or the
    /// whole word if it is shorter: 'alpha' gives 'AL' and 'x' gives 'X'. Several words give the
    /// first letters of the first and last word: 'alpha beta gamma' gives 'AG'.
    /// </summary>
    private static string BuildInitials(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "US";
        }

        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1)
        {
            return parts[0].Length < 2 ? parts[0].ToUpperInvariant() : parts[0][..2].ToUpperInvariant();
        }

        return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[^1][0])}";
    }

    /// <summary>
    /// Builds one flat list for the jump dialog. Itemizado rows come first, in order, and each
    /// non-title row is tagged with the last title seen before it, or an empty chapter before the
    /// first title. Each SC board follows, with its circuits listed after it.
    /// </summary>
    [RelayCommand]
    public void OpenGlobalQuickJump()
    {
        bool hasPartidas = session.Itemizado.Count > 0;
        bool hasTableros = session.CubicacionSC.Count > 0;

        // Returns with an info notification, without opening the dialog, when there are neither
        // rows nor boards.
        if (!hasPartidas && !hasTableros)
        {
            ShellNotificationService.Instance.ShowInfo(
                "Quick Jump",
                "No hay partidas ni tableros en el proyecto activo.");
            return;
        }

        var items = new List<MileTo.Wpf.Controls.QuickJumpPartidaItem>();
        string currentCapitulo = string.Empty;

        foreach (var it in session.Itemizado)
        {
            if (it.EsTitulo)
            {
                currentCapitulo = it.Descripcion;
                items.Add(new MileTo.Wpf.Controls.QuickJumpPartidaItem
                {
                    Id = it.Id ?? "",
                    Codigo = it.Item ?? "",
                    Descripcion = it.Descripcion,
                    EsTitulo = true,
                    IsSelectable = true,
                    Kind = MileTo.Wpf.Controls.QuickJumpItemKind.Capitulo,
                    Capitulo = "Capítulo / Título WBS"
                });
            }
            else
            {
                items.Add(new MileTo.Wpf.Controls.QuickJumpPartidaItem
                {
                    Id = it.Id ?? "",
                    Codigo = it.Item ?? "",
                    Descripcion = it.Descripcion,
                    Unidad = it.Unidad ?? "",
                    Cantidad = it.Cantidad,
                    EsTitulo = false,
                    IsSelectable = true,
                    Kind = MileTo.Wpf.Controls.QuickJumpItemKind.Partida,
                    Capitulo = currentCapitulo,
                    BadgeText = it.ExcluidoCubicacion ? "Excluida" : null
                });
            }
        }

        foreach (var sc in session.CubicacionSC)
        {
            items.Add(new MileTo.Wpf.Controls.QuickJumpPartidaItem
            {
                Id = sc.Id,
                Codigo = sc.Nombre,
                Descripcion = string.IsNullOrWhiteSpace(sc.Descripcion) ? $"Tablero SC · {sc.Circuitos.Count} circuito(s)" : sc.Descripcion,
                EsTitulo = false,
                IsSelectable = true,
                Kind = MileTo.Wpf.Controls.QuickJumpItemKind.TableroSc,
                BadgeText = $"{sc.Circuitos.Count} ctos",
                Capitulo = "Servicios Comunes"
            });

            // Circuit entries keep the board's Id as Id and the circuit's Id as SecondaryId, which
            // the CircuitoSc case below passes on. For example, circuit 4 shows the code 'C4'.
            foreach (var circ in sc.Circuitos)
            {
                items.Add(new MileTo.Wpf.Controls.QuickJumpPartidaItem
                {
                    Id = sc.Id,
                    SecondaryId = circ.Id,
                    Codigo = $"C{circ.Numero}",
                    Descripcion = string.IsNullOrWhiteSpace(circ.Ubicacion) ? circ.Descripcion : $"{circ.Descripcion} · {circ.Ubicacion}",
                    EsTitulo = false,
                    IsSelectable = true,
                    Kind = MileTo.Wpf.Controls.QuickJumpItemKind.CircuitoSc,
                    Capitulo = $"Tablero {sc.Nombre}"
                });
            }
        }

        var window = System.Windows.Application.Current?.MainWindow;
        var dialog = new MileTo.Wpf.Controls.QuickJumpPartidaDialog(items)
        {
            Owner = window
        };

        // A chosen partida opens in the current grid page when that page is Takeoff, Apu or
        // Itemized; from any other page it goes to Takeoff. Chapters always open Itemized, and
        // board and circuit entries open CubicacionSc.
        if (dialog.ShowDialog() == true && dialog.SelectedItem != null)
        {
            var selected = dialog.SelectedItem;
            switch (selected.Kind)
            {
                case MileTo.Wpf.Controls.QuickJumpItemKind.Capitulo:
                    RequestNavigate(ShellRoute.Itemized, new ItemizadoNavigationContext(selected.Id, selected.Codigo));
                    break;
                case MileTo.Wpf.Controls.QuickJumpItemKind.Partida:
                    if (CurrentRoute == ShellRoute.Takeoff)
                    {
                        RequestNavigate(ShellRoute.Takeoff, new TakeoffNavigationContext(selected.Id, selected.Codigo, selected.Descripcion));
                    }
                    else if (CurrentRoute == ShellRoute.Apu)
                    {
                        RequestNavigate(ShellRoute.Apu, new Features.Apu.ApuNavContext(selected.Id, selected.Codigo, selected.Descripcion));
                    }
                    else if (CurrentRoute == ShellRoute.Itemized)
                    {
                        RequestNavigate(ShellRoute.Itemized, new ItemizadoNavigationContext(selected.Id, selected.Codigo));
                    }
                    else
                    {
                        RequestNavigate(ShellRoute.Takeoff, new TakeoffNavigationContext(selected.Id, selected.Codigo, selected.Descripcion));
                    }
                    break;
                case MileTo.Wpf.Controls.QuickJumpItemKind.TableroSc:
                    RequestNavigate(ShellRoute.CubicacionSc, new CubicacionScNavigationContext(selected.Id, selected.Codigo));
                    break;
                case MileTo.Wpf.Controls.QuickJumpItemKind.CircuitoSc:
                    RequestNavigate(ShellRoute.CubicacionSc, new CubicacionScNavigationContext(selected.Id, null, selected.SecondaryId));
                    break;
            }
        }
    }

    /// <summary>
    /// The setter is public. A change raises notifications for the three phase flags, but setting
    /// it never navigates; SelectPhase does that.
    /// </summary>
    public ShellLifecyclePhase CurrentPhase
    {
        get => currentPhase;
        set
        {
            if (SetProperty(ref currentPhase, value))
            {
                OnPropertyChanged(nameof(IsPresupuestoPhase));
                OnPropertyChanged(nameof(IsPlanificacionPhase));
                OnPropertyChanged(nameof(IsEjecucionPhase));
            }
        }
    }

    public bool IsPresupuestoPhase => CurrentPhase == ShellLifecyclePhase.Presupuesto;
    public bool IsPlanificacionPhase => CurrentPhase == ShellLifecyclePhase.Planificacion;
    public bool IsEjecucionPhase => CurrentPhase == ShellLifecyclePhase.Ejecucion;

    /// <summary>
    /// The phase is set first. If the current page is not the Dashboard and GetLifecyclePhase does
    /// not map it to the chosen phase, the phase's landing page opens: Schedule for Planificacion,
    /// MaterialControl for Ejecucion and Takeoff for any other phase.
    /// </summary>
    [RelayCommand]
    public void SelectPhase(ShellLifecyclePhase phase)
    {
        CurrentPhase = phase;

        var currentAlignedPhase = ShellRouteNavigation.GetLifecyclePhase(CurrentRoute, phase);
        if (CurrentRoute != ShellRoute.Dashboard && currentAlignedPhase != phase)
        {
            var target = phase switch
            {
                ShellLifecyclePhase.Planificacion => ShellRoute.Schedule,
                ShellLifecyclePhase.Ejecucion => ShellRoute.MaterialControl,
                _ => ShellRoute.Takeoff
            };
            Navigate(target);
        }
    }

    /// <summary>
    /// Read from the history object on every access. UpdateNavigationHistoryCommands raises their
    /// notifications.
    /// </summary>
    public bool CanNavigateBack => navigationHistory.CanNavigateBack;
    public bool CanNavigateForward => navigationHistory.CanNavigateForward;

    /// <summary>
    /// Back and forward ask the history for a target relative to CurrentRoute, and do nothing when
    /// it has none.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanNavigateBack))]
    public void NavigateBack()
    {
        if (navigationHistory.TryNavigateBack(CurrentRoute, out var target))
        {
            NavigateFromHistory(target);
        }
    }

    [RelayCommand(CanExecute = nameof(CanNavigateForward))]
    public void NavigateForward()
    {
        if (navigationHistory.TryNavigateForward(CurrentRoute, out var target))
        {
            NavigateFromHistory(target);
        }
    }

    /// <summary>
    /// The history keeps its move open while the page changes, so this navigation is not recorded
    /// again; it is closed even when the current page refuses to be left.
    /// </summary>
    private void NavigateFromHistory(ShellRoute target)
    {
        try
        {
            RequestNavigate(target);
        }
        finally
        {
            navigationHistory.EndNavigation();
        }

        // Runs after EndNavigation, so the commands reflect the history once the move is closed.
        UpdateNavigationHistoryCommands();
    }

    private void UpdateNavigationHistoryCommands()
    {
        OnPropertyChanged(nameof(CanNavigateBack));
        OnPropertyChanged(nameof(CanNavigateForward));
        NavigateBackCommand.NotifyCanExecuteChanged();
        NavigateForwardCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The history is emptied together with the page cache, and the back and forward commands are
    /// refreshed.
    /// </summary>
    public void ClearPageCache()
    {
        navigationHistory.Clear();
        UpdateNavigationHistoryCommands();
        // The callback sets the backing fields, not CurrentView, so no change notification is
        // raised. The bound view stays on screen until the next navigation sets CurrentView.
        navigation.ClearCacheKeepingSurface(() =>
        {
            currentView = null;
            currentPageVm = null;
        });
    }

    /// <summary>
    /// Pruebas: siembra una página cacheada sin interfaz.
    /// </summary>
    internal void SeedCachedPageForTests(ShellRoute route, object viewModel) =>
        navigation.SeedForTests(route, viewModel);

    /// <summary>
    /// Pruebas: hace visible una página sembrada sin pasar por <see cref="RequestNavigate"/>.
    /// </summary>
    internal void ActivateSeededPageForTests(ShellRoute route)
    {
        if (!navigation.TryActivateSeededForTests(route, out var view, out var viewModel))
        {
            throw new InvalidOperationException($"No hay página sembrada para {route}.");
        }

        CurrentRoute = route;
        CurrentView = view;
        currentPageVm = viewModel;
    }

    public bool RequestNavigate(ShellRoute route, bool force = false)
        => RequestNavigate(route, null, force);

    public bool RequestNavigate(ShellRoute route, WorkspaceNavigationContext? context, bool force = false)
    {
        // Unless force is set, a route hidden by NavVisibilityPolicy shows an info message and
        // redirects to the Dashboard. Already being on the Dashboard counts as success.
        if (!force && !NavVisibilityPolicy.IsNavigable(route))
        {
            ShellNotificationService.Instance.ShowInfo(
                "Ciclo de obra",
                "Esta pantalla forma parte del ciclo de obra (próximamente). Volviendo al resumen.");
            return currentRoute == ShellRoute.Dashboard
                ? true
                : RequestNavigate(ShellRoute.Dashboard, null, false);
        }

        // The coordinator works on copies of the route, view and page model. They are written back
        // only when it accepts, so a refused navigation leaves the visible page and the history
        // untouched.
        var previousRoute = currentRoute;

        var targetRoute = currentRoute;
        var targetView = currentView;
        var targetVm = currentPageVm;
        if (!navigation.RequestNavigate(ref targetRoute, ref targetView, ref targetVm,
                this, route, context, force))
        {
            return false;
        }

        // The new and previous routes are recorded in the history only after the coordinator
        // succeeds.
        navigationHistory.RecordNavigation(targetRoute, previousRoute);

        CurrentRoute = targetRoute;
        CurrentView = targetView;
        currentPageVm = targetVm;

        // The phase follows the new route; the current phase is passed to GetLifecyclePhase.
        CurrentPhase = ShellRouteNavigation.GetLifecyclePhase(targetRoute, CurrentPhase);

        UpdateNavigationHistoryCommands();
        return true;
    }

    internal bool TryLeaveCurrentPage()
    {
        return navigation.TryLeaveCurrentPage(currentPageVm);
    }

    /// <summary>
    /// Guarda el proyecto en disco de forma silenciosa, sin diálogos de éxito.
    /// </summary>
    private async Task PersistProjectSilentlyAsync(string reason)
    {
        // Nothing is written when no project is open, the session is read-only or nothing is
        // dirty.
        if (!projectWorkspace.HasOpenProject || session.IsReadOnly || !session.IsDirty)
        {
            return;
        }

        try
        {
            // The user name and role are written into project info before the save; the email is
            // used when the display name is blank.
            var u = CollaborationSessionBridge.CurrentUserContext();
            session.ProjectInfo.UsuarioNombre = string.IsNullOrWhiteSpace(u.DisplayName) ? u.Email : u.DisplayName;
            session.ProjectInfo.UsuarioRol = permissions.RoleDisplayName;
            await projectWorkspace.SaveAsync().ConfigureAwait(true);
            AutoSaveService.DeleteAutoSave(session.CurrentProjectPath);
            autoSave.MarkSaved();
            RefreshChrome();
            AppLog.Info("ProjectWorkspace", $"Guardado silencioso ({reason}) OK.");
        }
        catch (Exception ex)
        {
            // A failed write is logged and shown as a non-blocking notification, and the exception
            // is not rethrown.
            AppLog.Error("ProjectWorkspace", $"Falló el guardado silencioso ({reason})", ex);
            Infrastructure.ShellNotificationService.Instance.ShowWarning(
                "Sin guardar en disco",
                MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
        }
    }

    private Task NavigateAsync(ShellRoute route)
    {
        Navigate(route);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A page without an open editor counts as committed.
    /// </summary>
    private bool TryCommitOpenEditor() =>
        currentPageVm is not IPageWithOpenEditor ||
        ((IPageWithOpenEditor)currentPageVm).TryCommitOpenEditor();

    /// <summary>
    /// The page's own editor error text is preferred over the caller's fallback message.
    /// </summary>
    private string PageApplyFailureMessage(string fallback) =>
        currentPageVm is IPageWithOpenEditor pageControl &&
        !string.IsNullOrWhiteSpace(pageControl.OpenEditorError)
            ? pageControl.OpenEditorError
            : fallback;

    /// <summary>
    /// First commits any open cell editor and fails if that fails. It then succeeds unless the page
    /// has pending changes and can commit them, in which case TryApplyChanges decides. A page with
    /// pending changes that cannot commit them passes unchanged.
    /// </summary>
    private bool TryApplyCurrentPageChanges()
    {
        if (!TryCommitOpenEditor())
        {
            return false;
        }

        return currentPageVm is not IPageWithPendingChanges { HasPendingChanges: true } ||
               currentPageVm is not IPageWithCommitChanges commit ||
               commit.TryApplyChanges();
    }

    public Task NewProjectAsync() => CreateNewProjectInternalAsync();

    public Task NewProjectWithTemplateAsync(string templateId) => CreateNewProjectInternalAsync(templateId);

    /// <summary>
    /// The project dialog is shown before the busy flag is set, so cancelling it changes nothing.
    /// After acceptance, an open project is closed, which saves it, or pending page edits are
    /// discarded after confirmation. A refusal at either step ends the creation with nothing
    /// created.
    /// </summary>
    private async Task CreateNewProjectInternalAsync(string? templateId = null, string? suggestedName = null)
    {
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsProjectPickerOpen = false;

            var owner = System.Windows.Application.Current?.MainWindow;
            var dialog = new NewProjectDialog(templateId, suggestedName)
            {
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            IsBusy = true;
            BusyMessage = "Creando nuevo proyecto...";

            if (projectWorkspace.HasOpenProject)
            {
                if (!await CloseProjectAsync().ConfigureAwait(true))
                {
                    return;
                }
            }
            else if (currentPageVm is IPageWithPendingChanges { HasPendingChanges: true } pageWithChanges)
            {
                if (!ShowPendingChangesOnNewDialog())
                {
                    return;
                }

                pageWithChanges.TryDiscardChanges();
            }

            var path = dialog.FullPath;
            // A target file that another user or a live local process is editing cannot be
            // replaced. Other lock states let creation continue.
            var lockInspection = projectLock.InspectLock(path);
            if (lockInspection.State is ProjectLockState.RemoteRecent or ProjectLockState.LocalMachineAlive)
            {
                Infrastructure.WpfDialogService.Warning(
                    "Nuevo proyecto",
                    $"No se puede reemplazar '{Path.GetFileName(path)}' porque está siendo editado por otro usuario ({lockInspection.HolderSummary}).");
                return;
            }

            // An existing file is overwritten only after explicit confirmation.
            if (File.Exists(path) &&
                !Infrastructure.WpfDialogService.Confirm(
                    "Archivo existente",
                    $"Ya existe un archivo en:\n{path}\n\n¿Desea reemplazarlo?"))
            {
                return;
            }

            try
            {
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The user name and role are read before PrepareWorkspaceForNewOrOpen, so they
                // come from the session as it stood before that preparation.
                var userName = session.ProjectInfo.UsuarioNombre;
                var userRole = session.ProjectInfo.UsuarioRol;

                projectLifecycle.PrepareWorkspaceForNewOrOpen();
                var prefs = host.UserPreferencesStore.Load();
                Features.Project.ProjectFinancialDefaultsService.InitializeNewProject(
                    session,
                    userName,
                    userRole,
                    prefs);

                session.InitializeProjectParameters(
                    dialog.ProjectName,
                    dialog.Client,
                    dialog.Location,
                    dialog.Currency,
                    dialog.BuildClosingPolicy(),
                    dialog.SelectedTemplate?.CreateInstanceRows());

                // The UF value from the dialog replaces the session rate only for UF projects with
                // a positive value.
                if (string.Equals(dialog.Currency, "UF", StringComparison.OrdinalIgnoreCase)
                    && dialog.UfValueClp is > 0)
                {
                    session.ValorUfClp = dialog.UfValueClp.Value;
                }

                // Financial defaults are applied again after the parameters are set, this time
                // recording the available rates. The project is then saved under the chosen path
                // before it is handed to AfterProjectMaterialized and added to recents.
                Features.Project.ProjectFinancialDefaultsService.Apply(session, prefs, recordAvailableRates: true);
                await projectWorkspace.SaveAsAsync(path).ConfigureAwait(true);
                projectLifecycle.AfterProjectMaterialized(
                    null,
                    () => recentProjects.AddProject(session.CurrentProjectPath));
                SyncReadOnlyFromSession();
                RefreshRecentProjects();
                RefreshChrome();
                RefreshCurrentPage();

                // A new project always opens on the Dashboard, bypassing the visibility check.
                RequestNavigate(ShellRoute.Dashboard, true);
            }
            catch (Exception ex)
            {
                AppLog.Error("ProjectWorkspace", $"Falló la creación de un proyecto nuevo", ex);
                Infrastructure.WpfDialogService.Error("Nuevo proyecto", MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
            }
        }
        finally
        {
            // Every exit path above, cancellations included, passes through here and clears
            // IsBusy.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns true when there is nothing to close. Otherwise the page's edits must apply first,
    /// and a writable project is written; a write failure cancels the close and returns false. Only
    /// then is the project torn down and the shell sent to the Dashboard. Read-only projects close
    /// without writing.
    /// </summary>
    public async Task<bool> CloseProjectAsync()
    {
        if (!projectWorkspace.HasOpenProject)
        {
            return true;
        }

        if (!TryApplyCurrentPageChanges())
        {
            Infrastructure.WpfDialogService.Warning(
                "Cerrar proyecto",
                PageApplyFailureMessage("No se pudieron aplicar los cambios de la pantalla actual. Corrija el error antes de cerrar."));
            return false;
        }

        if (!session.IsReadOnly)
        {
            projectLifecycle.RecordCloseBeforePersist();
            try
            {
                await projectLifecycle.PersistOpenProjectAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppLog.Error("ProjectWorkspace", $"Falló el guardado al cerrar el proyecto", ex);
                Infrastructure.WpfDialogService.Error(
                    "Guardar proyecto",
                    MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex) + "\n\nEl cierre fue cancelado.");
                return false;
            }
        }

        projectLifecycle.TearDownOpenProject();
        SyncReadOnlyFromSession();
        PostCloseNavigate?.Invoke();
        RefreshChrome();
        OnPropertyChanged(nameof(HasOpenProject));

        return true;
    }

    /// <summary>
    /// Maneja cambios sin guardar al cerrar la aplicación.
    /// Devuelve false si el usuario cancela (no se debe cerrar).
    /// También hace Release del lock para que otra instancia pueda tomar el control.
    /// </summary>
    public async Task<bool> PrepareForAppExitAsync()
    {
        if (!projectWorkspace.HasOpenProject)
        {
            return true;
        }

        if (!TryApplyCurrentPageChanges())
        {
            Infrastructure.WpfDialogService.Warning(
                "Salir",
                PageApplyFailureMessage("No se pudieron aplicar los cambios de la pantalla actual. Corrija el error antes de cerrar la aplicación."));
            return false;
        }

        // Unsaved work includes pending page edits even when the session itself is clean, so the
        // exit prompt can appear for a clean session.
        var hasUnsavedChanges = session.IsDirty
            || (currentPageVm is IPageWithPendingChanges { HasPendingChanges: true });

        // A failure to write the sidecar is logged only and does not block the exit.
        if (session.IsDirty && session.IsReadOnly)
        {
            // Otro proceso tiene el lock: no escribir .qce. Conservar cambios en .autosave.
            try
            {
                await autoSave.FlushSidecarAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppLog.Warning("ProjectWorkspace", "No se pudo escribir .autosave al salir con bloqueo perdido", ex);
            }

            projectLifecycle.ReleaseLockForAppExit();
            return true;
        }

        // Cancel keeps the application open. Discard drops the pending autosave write and the
        // autosave file, then exits. Any other answer saves.
        if (hasUnsavedChanges && !session.IsReadOnly)
        {
            var result = ShowExitAppDialog();
            if (result == ThreeWayResult.Cancel)
            {
                return false;
            }

            if (result == ThreeWayResult.Discard)
            {
                autoSave.CancelPendingPersist();
                AutoSaveService.DeleteAutoSave(session.CurrentProjectPath);
                projectLifecycle.ReleaseLockForAppExit();
                return true;
            }

            try
            {
                // Pending autosave writes are flushed first, and a full save runs only if the
                // session is still dirty after that flush.
                await autoSave.FlushPersistAsync().ConfigureAwait(true);
                if (session.IsDirty)
                {
                    await projectWorkspace.SaveAsync().ConfigureAwait(true);
                    AutoSaveService.DeleteAutoSave(session.CurrentProjectPath);
                    autoSave.MarkSaved();
                }
            }
            catch (ProjectLockLostException ex)
            {
                // Losing the lock during the save switches the session to read-only, tries to keep
                // the changes in the sidecar and still lets the exit go ahead. Any other failure
                // cancels the exit.
                AppLog.Warning("ProjectWorkspace", ex.Message);
                session.SetLockReadOnly(true, "Otro usuario tomó el control de edición. Solo lectura.");
                autoSave.CancelPendingPersist();
                try
                {
                    await autoSave.FlushSidecarAsync().ConfigureAwait(true);
                }
                catch
                {
                }

                projectLifecycle.ReleaseLockForAppExit();
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error("ProjectWorkspace", $"Falló el guardado al salir de la aplicación", ex);
                Infrastructure.WpfDialogService.Error(
                    "Guardar proyecto",
                    MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex) + "\n\nLa salida fue cancelada.");
                return false;
            }
        }
        // Reached with no unsaved work or after a successful save. Every path that returns true
        // with a project open releases the lock first.
        projectLifecycle.ReleaseLockForAppExit();

        return true;
    }

    /// <summary>
    /// The busy flag is set before the close, so a second open started meanwhile is ignored. A
    /// cancelled file prompt leaves the previous project closed.
    /// </summary>
    public async Task OpenProjectAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;

        try
        {
            IsProjectPickerOpen = false;

            if (projectWorkspace.HasOpenProject)
            {
                if (!await CloseProjectAsync().ConfigureAwait(true))
                {
                    return;
                }
            }
            else if (currentPageVm is IPageWithPendingChanges { HasPendingChanges: true } pageWithChanges)
            {
                if (!ShowPendingChangesOnOpenDialog())
                {
                    return;
                }

                pageWithChanges.TryDiscardChanges();
            }

            var path = Infrastructure.WpfDialogService.PromptOpenFile();
            if (path is null)
            {
                return;
            }

            await OpenProjectFromPathAsync(path);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// A .qcreq file opens the Solicitudes page. Any other path is treated as a project and goes
    /// through OpenRecentProjectAsync.
    /// </summary>
    public async Task OpenExternalFileAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        if (path.EndsWith(".qcreq", StringComparison.OrdinalIgnoreCase))
        {
            if (!File.Exists(path))
            {
                ShowMissingFileWarning(path);
                return;
            }

            // Set before a recent project is opened, so OpenProjectFromPathAsync lands on
            // Solicitudes for this file.
            _pendingSolicitudFilePath = path;
            if (!projectWorkspace.HasOpenProject)
            {
                // Opens the first recent project that is not flagged missing and still exists on
                // disk, to host the request.
                var recent = recentProjects.GetProjects()
                    .Where(p => !p.IsMissing && File.Exists(p.Path))
                    .ToList()
                    .FirstOrDefault();

                if (recent is not null)
                {
                    await OpenProjectFromPathAsync(recent.Path);
                    return;
                }

                // Si no hay proyectos recientes, crear un proyecto temporal
                string obraName = "Solicitud";
                string solicitadoPor = "";
                // The request file is read only to name the temporary project. Any read or parse
                // failure keeps 'Solicitud' and an empty requester.
                try
                {
                    var solicitudJson = File.ReadAllText(path);
                    var packetObj = System.Text.Json.JsonSerializer.Deserialize<SolicitudPacket>(solicitudJson);
                    if (packetObj != null && !string.IsNullOrWhiteSpace(packetObj.Obra))
                    {
                        obraName = packetObj.Obra;
                    }
                    solicitadoPor = packetObj?.SolicitadoPor ?? "";
                }
                catch { }

                // The temporary project takes the work's name and the requester as its user.
                session.NewProject(
                    solicitadoPor,
                    permissions.CurrentRole.ToString(),
                    null, null, null, null, null, null, null, null);
                session.ProjectInfo.Nombre = obraName;
                // The session path is set to the .qcreq file itself; no .qce file is created here.
                session.CurrentProjectPath = path;
                RefreshChrome();
            }

            // Cleared because the navigation below handles this request directly.
            _pendingSolicitudFilePath = null;
            RequestNavigate(ShellRoute.Solicitudes, new SolicitudNavigationContext(path), force: true);
            return;
        }

        await OpenRecentProjectAsync(path);
    }

    /// <summary>
    /// BusyMessage is set before IsBusy, because only turning IsBusy off clears it. A path that no
    /// longer exists is removed from recents and reported before any open project is closed.
    /// </summary>
    public async Task OpenRecentProjectAsync(string path)
    {
        if (IsBusy)
        {
            return;
        }

        BusyMessage = "Abriendo proyecto…";
        IsBusy = true;
        try
        {
            IsProjectPickerOpen = false;

            if (!File.Exists(path))
            {
                recentProjects.RemoveProject(path);
                RefreshRecentProjects();
                ShowMissingFileWarning(path);
                return;
            }

            if (projectWorkspace.HasOpenProject)
            {
                if (!await CloseProjectAsync().ConfigureAwait(true))
                {
                    return;
                }
            }
            else if (currentPageVm is IPageWithPendingChanges { HasPendingChanges: true } pageWithChanges)
            {
                if (!ShowPendingChangesOnOpenDialog())
                {
                    return;
                }

                pageWithChanges.TryDiscardChanges();
            }

            await OpenProjectFromPathAsync(path);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void RemoveRecentProject(string path)
    {
        recentProjects.RemoveProject(path);
        RefreshRecentProjects();
    }

    /// <summary>
    /// Settles the lock before the file is read. A writable candidate is locked for the current
    /// user. When that fails, the user chooses: Cancel stops, TakeOver forces acquisition (and a
    /// failed takeover stops with a warning), and any other answer opens the project read-only.
    /// </summary>
    private async Task OpenProjectFromPathAsync(string path)
    {
        var routeBeforeOpen = CurrentRoute;
        var currentUser = CollaborationSessionBridge.CurrentUserContext();
        audit.SetUser(currentUser);

        var lockInspection = projectLock.InspectLock(path);
        var acquired = false;
        if (lockInspection.IsWritableCandidate)
        {
            acquired = projectLock.TryAcquireLock(path, currentUser);
        }

        // TryAcquireLock returns true for a lock this client still owns, so false after an OwnLock
        // inspection means the lock is no longer this client's; no dialog is shown in that case and
        // the project opens read-only.
        if (!acquired && lockInspection.State != ProjectLockState.OwnLock)
        {
            var resolution = Infrastructure.WpfDialogService.ResolveProjectLock(lockInspection);
            if (resolution == Infrastructure.ProjectLockResolution.Cancel)
            {
                return;
            }

            if (resolution == Infrastructure.ProjectLockResolution.TakeOver)
            {
                acquired = projectLock.ForceAcquireExpiredLock(path, currentUser);
                if (!acquired)
                {
                    Infrastructure.WpfDialogService.Warning(
                        "Proyecto bloqueado",
                        "No se pudo tomar el control de edición. Intente de nuevo o abra en solo lectura.");
                    return;
                }
            }
        }

        // The session's read-only state is set from the lock result before opening. Without the
        // lock, the reason combines the holder summary with a consultation-mode note.
        var lockReason = acquired ? "" : lockInspection.HolderSummary + " · Modo consulta (solo lectura).";
        session.SetLockReadOnly(!acquired, acquired ? null : lockReason);
        SyncReadOnlyFromSession();

        try
        {
            // After the file loads, these steps run in order: the calculation and page caches are
            // reset, financial defaults are applied without recording rates, legacy formulas are
            // migrated against the price bank, and the undo, project-edit and document drafts are
            // discarded.
            await projectWorkspace.OpenAsync(path).ConfigureAwait(true);

            budgetCalculation.ResetIncrementalCache();
            ClearPageCache();

            Features.Project.ProjectFinancialDefaultsService.Apply(
                session,
                host.UserPreferencesStore.Load(),
                recordAvailableRates: false);

            ProjectLegacyFormulaMigrator.MigrateAndRecalibrate(session, priceBankStore);

            undo.Clear();
            projectEdit.Discard();
            documents.DiscardChanges();

            // Auditing is enabled only for sessions that hold the lock; read-only sessions have it
            // disabled.
            if (acquired)
            {
                audit.Enable();
                audit.RecordLifecycle("Abrir", "Edición exclusiva adquirida");
            }
            else
            {
                audit.Disable();
            }

            // Read-only is synced again after the role is applied to the session. A newer autosave
            // copy may then be offered; TryOfferAutoSaveRestoreAsync skips read-only sessions.
            autoSave.Start();
            RoleSessionSync.Apply(session, permissions.CurrentRole);
            SyncReadOnlyFromSession();
            await TryOfferAutoSaveRestoreAsync(path);

            recentProjects.AddProject(session.CurrentProjectPath);
            RefreshRecentProjects();
            RefreshChrome();

            if (!string.IsNullOrWhiteSpace(_pendingSolicitudFilePath))
            {
                var pending = _pendingSolicitudFilePath;
                _pendingSolicitudFilePath = null;
                RequestNavigate(ShellRoute.Solicitudes, new SolicitudNavigationContext(pending), force: true);
                return;
            }

            // Opening from the Dashboard goes to Itemized when the project has rows; otherwise the
            // same route opens again. For example, opening from Takeoff stays on Takeoff, and an
            // empty project opened from the Dashboard stays there.
            var targetRoute = routeBeforeOpen == ShellRoute.Dashboard && session.Itemizado.Count > 0
                ? ShellRoute.Itemized
                : routeBeforeOpen;
            RequestNavigate(targetRoute, force: true);
        }
        catch (Exception ex)
        {
            // On failure, an acquired lock is released and the lock read-only flag is reset, so
            // the shell is not left read-only for a project that never opened.
            if (acquired)
            {
                projectLock.ReleaseLock();
            }
            session.SetLockReadOnly(false);
            SyncReadOnlyFromSession();
            AppLog.Error("ProjectWorkspace", $"Falló la apertura del proyecto '{path}'", ex);
            Infrastructure.WpfDialogService.Error("Abrir proyecto", MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
        }
    }

    /// <summary>
    /// Offers recovery only for writable sessions whose autosave copy is newer than the project
    /// file. The copy's time is shown in the short local 'g' format, or as 'fecha desconocida' when
    /// unknown.
    /// </summary>
    private async Task TryOfferAutoSaveRestoreAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || session.IsReadOnly)
        {
            return;
        }

        if (!AutoSaveService.IsAutoSaveNewer(path))
        {
            return;
        }

        var bakTime = AutoSaveService.GetAutoSaveTimestamp(path);
        var bakLocal = bakTime?.ToLocalTime().ToString("g") ?? "fecha desconocida";
        var offerRestore = Infrastructure.WpfDialogService.Confirm(
            "Recuperar copia",
            $"Hay una copia .bak más reciente que el archivo del proyecto ({bakLocal}).\n\n¿Desea restaurar esos cambios?");
        if (!offerRestore)
        {
            return;
        }

        var restored = AutoSaveService.TryLoadAutoSave(path);
        if (restored is null)
        {
            Infrastructure.WpfDialogService.Warning("Recuperar copia", "No se pudo leer el archivo .bak.");
            return;
        }

        // The restored snapshot is marked dirty, and cached pages are dropped because they were
        // built from the file contents.
        session.ApplySnapshot(restored, path, markDirty: true);
        ClearPageCache();
        RefreshCurrentPage();
        RefreshChrome();

        // Saving the recovered data is a second, separate choice that defaults to No. Declining
        // keeps the data in memory as unsaved changes and leaves the autosave file in place.
        var offerSave = Infrastructure.WpfDialogService.Confirm(
            "Guardar recuperación",
            "Los cambios de la copia .bak están en memoria. ¿Desea guardarlos ahora en el archivo del proyecto?",
            defaultNo: true);
        if (offerSave)
        {
            try
            {
                await projectWorkspace.SaveAsync().ConfigureAwait(true);
                AutoSaveService.DeleteAutoSave(path);
                RefreshChrome();
            }
            catch (Exception ex)
            {
                AppLog.Error("ProjectWorkspace", "Falló guardar tras restaurar autoguardado", ex);
                Infrastructure.WpfDialogService.Error(
                    "Guardar recuperación",
                    MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
            }
        }
    }

    /// <summary>
    /// The checks run in order: a project is open, it is not read-only, and the page changes apply.
    /// The queued autosave write is cancelled and the user stamped into project info before the
    /// explicit save. After a successful write, the autosave file is deleted and autosave is marked
    /// saved. Failures are logged and shown, not rethrown.
    /// </summary>
    public async Task SaveProjectAsync()
    {
        if (!projectWorkspace.HasOpenProject)
        {
            Infrastructure.WpfDialogService.Info("Guardar", "No hay proyecto abierto.");
            return;
        }

        if (IsReadOnly)
        {
            Infrastructure.WpfDialogService.Warning(
                "Guardar",
                "El proyecto está en modo solo lectura. Abra una copia escribible para guardar cambios.");
            return;
        }

        try
        {
            if (!TryApplyCurrentPageChanges())
            {
                Infrastructure.WpfDialogService.Warning(
                    "Guardar",
                    PageApplyFailureMessage("Hay una fórmula que no se puede calcular. Corríjala antes de guardar."));
                return;
            }

            autoSave.CancelPendingPersist();
            var currentUser = CollaborationSessionBridge.CurrentUserContext();
            session.ProjectInfo.UsuarioNombre = string.IsNullOrWhiteSpace(currentUser.DisplayName) ? currentUser.Email : currentUser.DisplayName;
            session.ProjectInfo.UsuarioRol = permissions.RoleDisplayName;
            await projectWorkspace.SaveAsync().ConfigureAwait(true);
            AutoSaveService.DeleteAutoSave(session.CurrentProjectPath);
            autoSave.MarkSaved();
            RefreshChrome();

            MileTo.Wpf.Infrastructure.ShellNotificationService.Instance.ShowSuccess(
                "Proyecto guardado",
                $"Los cambios se guardaron correctamente ({AppClock.Now:HH:mm:ss}).");
        }
        catch (Exception ex)
        {
            AppLog.Error("ProjectWorkspace", $"Falló el guardado del proyecto", ex);
            Infrastructure.WpfDialogService.Error("Guardar proyecto", MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
        }
    }

    /// <summary>
    /// With no project open, this first runs the open flow and continues only if that flow leaves a
    /// project open.
    /// </summary>
    public async Task SaveProjectAsAsync()
    {
        if (!projectWorkspace.HasOpenProject)
        {
            await OpenProjectAsync().ConfigureAwait(true);
            if (!projectWorkspace.HasOpenProject)
            {
                return;
            }
        }

        if (IsReadOnly)
        {
            Infrastructure.WpfDialogService.Warning(
                "Guardar como",
                "El proyecto está en modo solo lectura. Abra una copia escribible para usar Guardar como.");
            return;
        }

        // The suggested name is the project name made file-safe, with 'Proyecto' as the fallback
        // and 80 as the limit, followed by '.qce'.
        var path = MileTo.Wpf.Infrastructure.WpfDialogService.PromptSaveFile(
            ProjectTextValidator.MakeSafeFileName(session.ProjectInfo.Nombre, "Proyecto", 80) + ".qce");
        if (path is null)
        {
            return;
        }

        // Targets locked by another user, by a live local process or by a corrupt lock file are
        // refused before anything is written.
        var lockInspection = projectLock.InspectLock(path);
        if (lockInspection.State is ProjectLockState.RemoteRecent or ProjectLockState.LocalMachineAlive or ProjectLockState.Corrupt)
        {
            Infrastructure.WpfDialogService.Warning(
                "Guardar como",
                "El destino ya está bloqueado o no es seguro (" + lockInspection.HolderSummary + ").");
            return;
        }

        try
        {
            if (!TryApplyCurrentPageChanges())
            {
                Infrastructure.WpfDialogService.Warning(
                    "Guardar como",
                    PageApplyFailureMessage("Hay una fórmula que no se puede calcular. Corríjala antes de guardar."));
                return;
            }

            // After the copy is written, the lock on the old path is released and a lock on the
            // new path is attempted. Only a successful acquisition clears the lock read-only state
            // and records the audit entry.
            await projectWorkspace.SaveAsAsync(path).ConfigureAwait(true);
            projectLock.ReleaseLock();
            var currentUser = CollaborationSessionBridge.CurrentUserContext();
            if (projectLock.TryAcquireLock(session.CurrentProjectPath, currentUser))
            {
                session.SetLockReadOnly(false);
                audit.RecordLifecycle("GuardarComo", session.CurrentProjectPath);
            }

            SyncReadOnlyFromSession();
            // Autosave is started again once the session points at the new path.
            autoSave.Start();
            recentProjects.AddProject(session.CurrentProjectPath);
            RefreshRecentProjects();
            RefreshChrome();
            RefreshCurrentPage();

            Infrastructure.WpfDialogService.Info(
                "Guardar como",
                $"Copia guardada en:{Environment.NewLine}{session.CurrentProjectPath}");
        }
        catch (Exception ex)
        {
            AppLog.Error("ProjectWorkspace", $"Falló 'Guardar como'", ex);
            Infrastructure.WpfDialogService.Error("Guardar como", MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
        }
    }

    /// <summary>
    /// Runs on the UI thread from the Saved handler, after autoSave.MarkSaved. The undo service is
    /// told about the save, the autosave file is removed and a chrome refresh is queued.
    /// </summary>
    private void OnSaved()
    {
        undo.OnSaved();
        AutoSaveService.DeleteAutoSave(session.CurrentProjectPath);
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(RefreshChrome);
    }

    /// <summary>
    /// The collection is rebuilt in place, so the instance the bindings hold stays the same.
    /// </summary>
    private void RefreshRecentProjects()
    {
        recentProjectItems.Clear();
        foreach (var item in recentProjects.GetProjects())
        {
            recentProjectItems.Add(item);
        }
    }

    /// <summary>
    /// The workflow list and navigation history are created with the view model; the navigation
    /// coordinator is assigned in the constructor.
    /// </summary>
    private readonly ObservableCollection<ShellWorkflowStepVm> workflowSteps = new();
    private readonly ShellNavigationHistory navigationHistory = new();
    private ShellNavigationCoordinator navigation;
    /// <summary>
    /// The shell starts in the Presupuesto phase.
    /// </summary>
    private ShellLifecyclePhase currentPhase = ShellLifecyclePhase.Presupuesto;

    public ObservableCollection<ShellWorkflowStepVm> WorkflowSteps => workflowSteps;

    /// <summary>
    /// The four grid pages form workstation mode, which hides both the context bar and the context
    /// identity.
    /// </summary>
    public bool IsWorkstationMode => currentRoute is ShellRoute.Itemized or ShellRoute.Takeoff or ShellRoute.CubicacionSc or ShellRoute.Apu;

    /// <summary>
    /// The context bar needs an open project, a page that is neither the landing screen nor a grid
    /// page, and a route outside Project, Documents, Costo and Epp.
    /// </summary>
    public bool ShowContextBar => HasOpenProject && !IsLandingScreen && !IsWorkstationMode
        && currentRoute is not ShellRoute.Project
        && currentRoute is not ShellRoute.Documents
        && currentRoute is not ShellRoute.Costo
        && currentRoute is not ShellRoute.Epp;

    /// <summary>
    /// Always false, so the stepper stays hidden even though RefreshWorkflowSteps still fills
    /// WorkflowSteps.
    /// </summary>
    public bool ShowWorkflowStepper => false;

    /// <summary>
    /// The page title is shown only on routes that are not in this list.
    /// </summary>
    public bool ShowContextPageTitle => currentRoute is not ShellRoute.Itemized
        && currentRoute is not ShellRoute.Takeoff
        && currentRoute is not ShellRoute.CubicacionSc
        && currentRoute is not ShellRoute.Apu
        && currentRoute is not ShellRoute.Review
        && currentRoute is not ShellRoute.OfferDocuments
        && currentRoute is not ShellRoute.Project
        && currentRoute is not ShellRoute.Dashboard
        && currentRoute is not ShellRoute.Costo
        && currentRoute is not ShellRoute.Epp
        && currentRoute is not ShellRoute.ManoDeObra
        && currentRoute is not ShellRoute.Quotes
        && currentRoute is not ShellRoute.Solicitudes
        && currentRoute is not ShellRoute.FloorSummary
        && currentRoute is not ShellRoute.EstadosPagos
        && currentRoute is not ShellRoute.MaterialControl;

    public bool ShowContextIdentity => currentRoute is not ShellRoute.Project && !IsWorkstationMode;

    public bool UseCompactPagePadding => true;

    private static bool IsWorkflowFlowRoute(ShellRoute route) => route is
        ShellRoute.Project or ShellRoute.Itemized or ShellRoute.Takeoff or ShellRoute.CubicacionSc or ShellRoute.Apu or
        ShellRoute.Quotes or ShellRoute.Purchases or ShellRoute.Review or ShellRoute.OfferDocuments;

    /// <summary>
    /// Rebuilt from scratch on each call, and left empty when no project is open. The last
    /// dashboard alert summary drives the step states, or an empty summary when there is none yet.
    /// </summary>
    private void RefreshWorkflowSteps()
    {
        workflowSteps.Clear();
        if (!projectWorkspace.HasOpenProject)
        {
            OnPropertyChanged(nameof(ShowWorkflowStepper));
            OnPropertyChanged(nameof(ShowContextBar));
            return;
        }

        var summary = dashboard.LastAlertSummary ?? new FinalReviewSummary();

        foreach (var def in ShellWorkflowLogic.BuildSteps(
                     CurrentRoute, summary, session.ProjectInfo, session.Itemizado, session.CubicacionSC))
        {
            // Copied into a local, so each step's command navigates to its own route.
            var target = def.NavigateRoute;
            workflowSteps.Add(new ShellWorkflowStepVm
            {
                Title = def.Title,
                Detail = def.Detail,
                StepNumber = def.StepNumber,
                IsComplete = def.IsComplete,
                IsActive = def.IsActive,
                IsAuxiliary = def.IsAuxiliary,
                NavigateCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => RequestNavigate(target))
            });
        }

        OnPropertyChanged(nameof(ShowWorkflowStepper));
        OnPropertyChanged(nameof(ShowContextBar));
    }
}
