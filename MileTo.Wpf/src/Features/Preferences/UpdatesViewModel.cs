/*
 * Drives the Updates section of Preferences. It merges two sources: the static
 * AutoUpdateCoordinator, which may already be downloading or holding an update in the background,
 * and an IUpdateService, which runs the user-triggered check, download and apply. A single
 * UpdateState field is the source of truth. Its setter refreshes every derived visibility flag and
 * the CanExecute of all three commands, and those predicates enforce the order check, then
 * download, then install. The constructor takes a snapshot of the current state and then
 * subscribes to coordinator events. Install also requires that no project has unsaved changes and
 * that the user confirms.
 */
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Preferences;

/// <summary>
/// Sección Actualizaciones dentro de Preferencias. Muestra el estado del updater
/// y los controles para comprobar / descargar / instalar una nueva versión.
/// </summary>
public sealed class UpdatesViewModel : ViewModelBase
{
    /// <summary>
    /// Performs the check, download and apply operations, and reports installed, downloaded and
    /// channel information.
    /// </summary>
    private readonly IUpdateService service;
    /// <summary>
    /// Optional hooks injected by the caller. When omitted, the defaults always confirm and always
    /// report no unsaved changes, so installing proceeds without prompting.
    /// </summary>
    private readonly Func<bool> confirmInstallFn;
    private readonly Func<bool> hasUnsavedProjectFn;
    /// <summary>
    /// When null, the auto-check toggle is kept only in memory and defaults to true.
    /// </summary>
    private readonly IUserPreferencesStore? preferencesStore;
    /// <summary>
    /// Non-null only while DownloadUpdateAsync is running. It is disposed and cleared in that
    /// method's finally block. The progress callback reads it to tell whether the download is still
    /// in flight.
    /// </summary>
    private CancellationTokenSource? downloadCts;
    /// <summary>
    /// Set to 0 or 1 through Interlocked, so repeated command invocations cannot start two checks
    /// at once.
    /// </summary>
    private int checkInProgress;

    // ── Constructores ────────────────────────────────────────────────────────

    internal UpdatesViewModel(
        IUpdateService service,
        Func<bool>? confirmInstallFn = null,
        Func<bool>? hasUnsavedProjectFn = null,
        IUserPreferencesStore? preferencesStore = null)
    {
        this.service            = service;
        this.confirmInstallFn   = confirmInstallFn   ?? DefaultConfirmInstall;
        this.hasUnsavedProjectFn = hasUnsavedProjectFn ?? DefaultHasUnsavedProject;
        this.preferencesStore   = preferencesStore;

        // A saved preference overrides the field's default of true.
        if (this.preferencesStore is not null)
            autoCheckUpdatesOnStartup = this.preferencesStore.Load().AutoCheckUpdatesOnStartup;

        // Each command discards the Task its handler returns. For that reason the check and
        // download handlers catch their own exceptions and turn them into the Error state.
        CheckForUpdatesCommand  = new RelayCommand(() => _ = CheckForUpdatesAsync(), () => CanCheck);
        DownloadUpdateCommand   = new RelayCommand(() => _ = DownloadUpdateAsync(),  () => CanDownload);
        InstallAndRestartCommand = new RelayCommand(() => _ = InstallAndRestartAsync(), () => CanInstall);

        // Sincronizar con el estado real del coordinador al abrir la sección.
        if (AutoUpdateCoordinator.HasPendingUpdate)
        {
            // Priority order: a pending coordinator update comes first, then a coordinator
            // download in progress, then the service's own prepared download. The backing fields
            // are written directly because nothing can be bound to the view model yet during
            // construction.
            state          = UpdateState.ReadyToInstall;
            availableVersion = AutoUpdateCoordinator.PendingUpdateVersion;
            downloadProgress = 100;
            statusMessage  = $"Descarga completada. Versión {availableVersion} lista para instalar.";
        }
        else if (AutoUpdateCoordinator.IsRunning &&
                 !string.IsNullOrWhiteSpace(AutoUpdateCoordinator.DownloadingVersion))
        {
            state            = UpdateState.Downloading;
            availableVersion = AutoUpdateCoordinator.DownloadingVersion;
            downloadProgress = AutoUpdateCoordinator.CurrentDownloadProgress;
            statusMessage    = $"Descargando actualización en segundo plano… {downloadProgress}%";
        }
        else if (service.IsDownloaded && !string.IsNullOrWhiteSpace(service.PreparedVersion))
        {
            state            = UpdateState.ReadyToInstall;
            availableVersion = service.PreparedVersion;
            downloadProgress = 100;
            statusMessage    = $"Descarga completada. Versión {availableVersion} lista para instalar.";
        }
        else
        {
            // No update is known, so state keeps its default value. The message only tells whether
            // the app runs as an installed build.
            statusMessage = service.IsInstalled
                ? "Haz clic en «Buscar actualizaciones» para comprobar."
                : "Actualizaciones no disponibles (ejecución directa, sin instalación Velopack).";
        }

        // Subscribes after the snapshot, so later background progress and completion move the view
        // model forward from that starting point.
        AutoUpdateCoordinator.DownloadProgressChanged += OnBackgroundDownloadProgress;
        AutoUpdateCoordinator.UpdateReady += OnBackgroundUpdateReady;
    }

    private void OnBackgroundDownloadProgress(int p)
    {
        // Once an update is ReadyToInstall, late progress reports are ignored so the finished
        // state is not pushed back to Downloading.
        if (State != UpdateState.ReadyToInstall)
        {
            State            = UpdateState.Downloading;
            DownloadProgress = p;
            // Keeps the previously known version when the coordinator has not published one.
            if (!string.IsNullOrWhiteSpace(AutoUpdateCoordinator.DownloadingVersion))
                AvailableVersion = AutoUpdateCoordinator.DownloadingVersion;
            StatusMessage    = $"Descargando… {p}%";
        }
    }

    private void OnBackgroundUpdateReady(string version)
    {
        // Completion is applied unconditionally and overrides whatever state the section was in.
        State            = UpdateState.ReadyToInstall;
        AvailableVersion = version;
        DownloadProgress = 100;
        StatusMessage    = $"Descarga completada. Versión {version} lista para instalar.";
    }

    // ── Propiedades de solo lectura ───────────────────────────────────────────

    public string CurrentVersion => ProductVersionInfo.ProductVersionLabel;
    public string Channel        => service.Channel;
    public bool   IsInstalled    => service.IsInstalled;

    private bool autoCheckUpdatesOnStartup = true;
    public bool AutoCheckUpdatesOnStartup
    {
        get => autoCheckUpdatesOnStartup;
        set
        {
            // SetProperty returns false when the value is unchanged, which skips the save.
            // Loading, modifying and saving keeps the other stored preferences intact.
            if (!SetProperty(ref autoCheckUpdatesOnStartup, value))
                return;
            if (preferencesStore is null)
                return;
            var prefs = preferencesStore.Load();
            prefs.AutoCheckUpdatesOnStartup = value;
            preferencesStore.Save(prefs);
        }
    }

    // ── Estado observable ─────────────────────────────────────────────────────

    private UpdateState state;
    public UpdateState State
    {
        get => state;
        private set
        {
            // The derived flags and the CanX predicates read this field but raise no notifications
            // of their own. Any new property that depends on state must be added to this list, or
            // its bindings will not refresh.
            if (!SetProperty(ref state, value)) return;
            OnPropertyChanged(nameof(IsChecking));
            OnPropertyChanged(nameof(IsDownloading));
            OnPropertyChanged(nameof(IsUpdateAvailable));
            OnPropertyChanged(nameof(CanDownloadVisible));
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(CanInstallVisible));
            RaiseAllCommandsChanged();
        }
    }

    private string? availableVersion;
    public string? AvailableVersion
    {
        get => availableVersion;
        private set => SetProperty(ref availableVersion, value);
    }

    private int downloadProgress;
    public int DownloadProgress
    {
        get => downloadProgress;
        private set => SetProperty(ref downloadProgress, value);
    }

    private string statusMessage  = "";
    public string StatusMessage
    {
        get => statusMessage;
        private set => SetProperty(ref statusMessage, value);
    }

    private string? errorMessage;
    public string? ErrorMessage
    {
        get => errorMessage;
        private set => SetProperty(ref errorMessage, value);
    }

    private DateTime? lastCheckedAt;
    public DateTime? LastCheckedAt
    {
        get => lastCheckedAt;
        private set => SetProperty(ref lastCheckedAt, value);
    }

    // ── Propiedades derivadas de estado (para triggers XAML) ──

    public bool IsChecking
        => state == UpdateState.Checking;

    public bool IsDownloading
        => state == UpdateState.Downloading;

    /// <summary>
    /// Both UpdateAvailable and ReadyToInstall count as "an update exists". Only the first shows
    /// the download button, and only the second shows the install button.
    /// </summary>
    public bool IsUpdateAvailable
        => state == UpdateState.UpdateAvailable || state == UpdateState.ReadyToInstall;

    public bool CanDownloadVisible
        => state == UpdateState.UpdateAvailable;

    public bool HasError
        => state == UpdateState.Error;

    public bool CanInstallVisible
        => state == UpdateState.ReadyToInstall;

    // ── Predicados de CanExecute ──────────────────────────────────────────────

    private bool CanCheck
        => state is UpdateState.Idle or UpdateState.UpToDate or UpdateState.UpdateAvailable
                 or UpdateState.Error;

    /// <summary>
    /// Download and install also require an installed build. CanCheck does not test IsInstalled, so
    /// a check can still run in direct-execution mode.
    /// </summary>
    private bool CanDownload
        => state == UpdateState.UpdateAvailable && service.IsInstalled;

    private bool CanInstall
        => state == UpdateState.ReadyToInstall && service.IsInstalled;

    // ── Comandos ──────────────────────────────────────────────────────────────

    public ICommand CheckForUpdatesCommand   { get; }
    public ICommand DownloadUpdateCommand    { get; }
    public ICommand InstallAndRestartCommand { get; }

    // ── Handlers de comandos ──────────────────────────────────────────────────

    private async Task CheckForUpdatesAsync()
    {
        // El coordinador puede estar descargando en segundo plano; en ese caso
        // reflejamos el estado real y no lanzamos una nueva comprobación.
        if (AutoUpdateCoordinator.HasPendingUpdate)
        {
            // Repeats the constructor's coordinator sync, but through the properties, so bound
            // controls are updated.
            State            = UpdateState.ReadyToInstall;
            AvailableVersion = AutoUpdateCoordinator.PendingUpdateVersion;
            DownloadProgress = 100;
            StatusMessage    = $"Descarga completada. Versión {AvailableVersion} lista para instalar.";
            return;
        }

        if (AutoUpdateCoordinator.IsRunning &&
            !string.IsNullOrWhiteSpace(AutoUpdateCoordinator.DownloadingVersion))
        {
            State            = UpdateState.Downloading;
            AvailableVersion = AutoUpdateCoordinator.DownloadingVersion;
            DownloadProgress = AutoUpdateCoordinator.CurrentDownloadProgress;
            StatusMessage    = $"Descargando actualización en segundo plano… {DownloadProgress}%";
            return;
        }

        // CanCheck rejects Checking, Downloading, ReadyToInstall and Applying.
        if (!CanCheck)
            return;
        // Claim atómico para blindar contra dobles disparos del comando.
        if (Interlocked.Exchange(ref checkInProgress, 1) == 1)
            return;

        // The flag is claimed before this try block, so the finally block always releases it, even
        // when the check throws.
        try
        {
            State         = UpdateState.Checking;
            StatusMessage = "Verificando actualizaciones…";
            ErrorMessage  = null;

            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the property setters
                // below run where the command was invoked.
                var version = await service.CheckForUpdatesAsync().ConfigureAwait(true);
                // Recorded only after the service call returns. Cancellation and errors leave the
                // previous timestamp in place.
                LastCheckedAt = DateTime.Now;

                // A null version means no newer release was found.
                if (version is null)
                {
                    State            = UpdateState.UpToDate;
                    AvailableVersion = null;
                    StatusMessage    = $"MileTo está actualizado.\nVersión instalada: {CurrentVersion}";
                }
                else
                {
                    State            = UpdateState.UpdateAvailable;
                    AvailableVersion = version;
                    StatusMessage    = $"Hay una nueva versión disponible: {version}";
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns to Idle rather than Error, so no error banner is shown.
                State         = UpdateState.Idle;
                StatusMessage = "Verificación cancelada.";
            }
            catch (Exception ex)
            {
                State         = UpdateState.Error;
                ErrorMessage  = "No fue posible comprobar las actualizaciones. " +
                                "Revisa tu conexión e inténtalo nuevamente.";
                // The status text is cleared so that only ErrorMessage is displayed.
                StatusMessage = "";
                WpfAppHost.Logger?.Error("Updates", $"CheckForUpdates: {ex.GetType().Name}: {ex.Message}", ex);
            }
        }
        finally
        {
            Interlocked.Exchange(ref checkInProgress, 0);
        }
    }

    private async Task DownloadUpdateAsync()
    {
        if (AutoUpdateCoordinator.HasPendingUpdate)
        {
            State            = UpdateState.ReadyToInstall;
            AvailableVersion = AutoUpdateCoordinator.PendingUpdateVersion;
            DownloadProgress = 100;
            StatusMessage    = $"Descarga completada. Versión {AvailableVersion} lista para instalar.";
            return;
        }
        // Unlike the check handler, this test does not require DownloadingVersion. It keeps the
        // existing AvailableVersion when the coordinator has none.
        if (AutoUpdateCoordinator.IsRunning)
        {
            State = UpdateState.Downloading;
            if (!string.IsNullOrWhiteSpace(AutoUpdateCoordinator.DownloadingVersion))
                AvailableVersion = AutoUpdateCoordinator.DownloadingVersion;
            DownloadProgress = AutoUpdateCoordinator.CurrentDownloadProgress;
            StatusMessage = $"Descargando… {DownloadProgress}%";
            return;
        }
        if (!CanDownload) return;

        // AvailableVersion is not reset here. It still holds the version from the preceding check,
        // and the completion message reuses it.
        State            = UpdateState.Downloading;
        DownloadProgress = 0;
        StatusMessage    = "Descargando actualización…";
        ErrorMessage     = null;
        downloadCts      = new CancellationTokenSource();

        // Progress<int> posts each report to the context captured when it was created. After the
        // finally block clears downloadCts, a late report still updates the percentage but no
        // longer overwrites the completion message.
        var progress = new Progress<int>(p =>
        {
            DownloadProgress = p;
            if (downloadCts is not null)
                StatusMessage = $"Descargando… {p}%";
        });

        try
        {
            await service.DownloadUpdateAsync(progress, downloadCts.Token).ConfigureAwait(true);

            State            = UpdateState.ReadyToInstall;
            DownloadProgress = 100;
            StatusMessage    = $"Descarga completada. Versión {AvailableVersion} lista para instalar.";
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns to UpdateAvailable and resets progress, so the download can be
            // started again.
            State            = UpdateState.UpdateAvailable;
            DownloadProgress = 0;
            StatusMessage    = "Descarga cancelada.";
        }
        catch (Exception ex)
        {
            State        = UpdateState.Error;
            ErrorMessage = "Error durante la descarga. Verifica tu conexión e inténtalo nuevamente.";
            StatusMessage = "";
            WpfAppHost.Logger?.Error("Updates", $"Download: {ex.GetType().Name}: {ex.Message}", ex);
        }
        finally
        {
            downloadCts?.Dispose();
            downloadCts = null;
        }
    }

    private async Task InstallAndRestartAsync()
    {
        // Checks unsaved changes before asking for confirmation, so the user is not asked to
        // confirm an install that would be refused anyway.
        if (!CanInstall) return;

        if (hasUnsavedProjectFn())
        {
            StatusMessage = "El proyecto tiene cambios sin guardar. " +
                            "Guarda o descarta los cambios antes de instalar.";
            return;
        }

        if (!confirmInstallFn()) return;

        // No CanX predicate accepts Applying, so all three commands are disabled while the restart
        // proceeds.
        State         = UpdateState.Applying;
        StatusMessage = "Aplicando actualización y reiniciando…";

        // Yield para que el renderer refleje el estado antes de que VelopackApp
        // cierre el proceso.
        await Task.Yield();

        // Called after the yield, so the "Aplicando…" status has a chance to render first.
        service.ApplyAndRestart();
    }

    // ── Helpers privados ──────────────────────────────────────────────────────

    private void RaiseAllCommandsChanged()
    {
        (CheckForUpdatesCommand   as RelayCommand)?.RaiseCanExecuteChanged();
        (DownloadUpdateCommand    as RelayCommand)?.RaiseCanExecuteChanged();
        (InstallAndRestartCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Default used when no confirmation hook is supplied. It always approves the install.
    /// </summary>
    private static bool DefaultConfirmInstall() => true;

    /// <summary>
    /// Default used when no unsaved-project hook is supplied. It never blocks the install.
    /// </summary>
    private static bool DefaultHasUnsavedProject() => false;
}
