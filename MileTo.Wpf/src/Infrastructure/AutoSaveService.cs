/*
 * Keeps an open budget project saved while it is edited. After Start, each session Changed event
 * restarts a one-shot 2.5 s timer, provided the autosave preference is on and the session is
 * dirty, writable and tied to a project. That timer saves through the workspace and then deletes
 * the backup files. A separate 60 s timer writes a JSON snapshot to a .bak file, either beside the
 * project or in a recovery folder. Both paths first run BeforePersist on the UI dispatcher to
 * commit an open cell. The isPersisting and isWritingSidecar flags make each path skip while a
 * save runs. Stop and Dispose unsubscribe and tear down both timers. Static helpers find, compare,
 * load and delete recovery files.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Text.Json;
using MileTo.Infrastructure;
using MileTo.Wpf.Infrastructure.Diagnostics;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Autoguardado del proyecto: al editar se persiste en el .qce original (debounce)
/// y además se mantiene un respaldo .bak cada minuto vía <see cref="BudgetProjectSession"/>.
/// </summary>
public sealed class AutoSaveService : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Used as both the first delay and the period, so the first backup is written one minute after
    /// Start.
    /// </summary>
    public static readonly TimeSpan SidecarInterval = TimeSpan.FromSeconds(60);

    /// <summary>Demora tras el último cambio antes de volcar al .qce (evita I/O por tecla).</summary>
    public static readonly TimeSpan PersistDebounceInterval = TimeSpan.FromMilliseconds(2500);

    private readonly BudgetProjectSession session;
    private readonly IProjectWorkspaceService projectWorkspace;
    /// <summary>
    /// Captured once at construction and may be null; every use goes through a null-conditional
    /// call.
    /// </summary>
    private readonly IAppLogger? logger = WpfAppHost.Logger;
    /// <summary>
    /// A single delegate instance is kept so the += in SubscribeSession and the -= in
    /// UnsubscribeSession pair on the same handler.
    /// </summary>
    private readonly EventHandler<ProjectSessionChangedEventArgs> _sessionChangedHandler;
    private Timer? sidecarTimer;
    private Timer? persistDebounceTimer;
    private readonly object persistDebounceLock = new();
    /// <summary>
    /// Caches the GUID-named recovery path for a project without a path. Without it, each backup
    /// write would create a new file, because RecoveryPath makes a fresh GUID per call. It is
    /// cleared after a successful project save.
    /// </summary>
    private string? unsavedBackupPath;
    private bool sessionSubscribed;
    private bool isPersisting;
    private bool isWritingSidecar;
    private bool disposed;
 private string statusText = "";
 private DateTime? lastAutoSaveAt;

    public AutoSaveService(BudgetProjectSession session, IProjectWorkspaceService projectWorkspace)
    {
        this.session = session ?? throw new ArgumentNullException(nameof(session));
        this.projectWorkspace = projectWorkspace ?? throw new ArgumentNullException(nameof(projectWorkspace));
        this._sessionChangedHandler = OnSessionChanged;
    }

 public string StatusText
 {
 get => statusText;
 private set
 {
 if (statusText == value) return;
 statusText = value;
 OnPropertyChanged();
 }
 }

 /// <summary>Sello de tiempo (UTC) del último guardado automático.</summary>
 public DateTime? LastAutoSaveAt
 {
     get => lastAutoSaveAt;
     private set
     {
         if (lastAutoSaveAt == value) return;
         lastAutoSaveAt = value;
         OnPropertyChanged();
         // LastAutoSaveAgo is computed from this value, so it is notified as well, and StatusText
         // is rebuilt.
         OnPropertyChanged(nameof(LastAutoSaveAgo));
         UpdateStatus();
     }
 }

 /// <summary>Texto humano "hace Xs/Xmin/Xh" derivado de LastAutoSaveAt.</summary>
 public string LastAutoSaveAgo
 {
     get
     {
         var last = lastAutoSaveAt;
         if (!last.HasValue) return "";
         // Compared in UTC because every assignment uses DateTime.UtcNow. A gap of 90 s gives
         // TotalMinutes 1.5, shown as "hace 1min".
         var elapsed = DateTime.UtcNow - last.Value;
         if (elapsed.TotalSeconds < 5) return "ahora";
         if (elapsed.TotalSeconds < 60) return $"hace {(int)elapsed.TotalSeconds}s";
         if (elapsed.TotalMinutes < 60) return $"hace {(int)elapsed.TotalMinutes}min";
         return $"hace {(int)elapsed.TotalHours}h";
     }
 }

 public void Start()
 {
 if (disposed) return;
 // Stopping first keeps a repeated Start from leaving a second sidecar timer or a double
 // subscription.
 Stop();
 StatusText = AutosaveToProjectEnabled() ? "Auto-guardado activo" : "Sin autoguardado";
 SubscribeSession();
 sidecarTimer = new Timer(async _ => await OnSidecarTimerAsync().ConfigureAwait(false), null, SidecarInterval, SidecarInterval);
 }

 public void Stop()
 {
 UnsubscribeSession();
 CancelPersistDebounce();
 sidecarTimer?.Change(Timeout.Infinite, Timeout.Infinite);
 sidecarTimer?.Dispose();
 sidecarTimer = null;
 StatusText = "";
 // Assigned to the field, not the property, so no change notification or status rebuild happens
 // here.
 lastAutoSaveAt = null;
 }

 public void Dispose()
 {
 if (disposed) return;
 disposed = true;
 Stop();
 }

 /// <summary>Programa guardado al .qce canónico (proyectos abiertos desde cualquier origen).</summary>
 public void RequestPersistSoon()
 {
     if (disposed) return;
     if (!AutosaveToProjectEnabled()) return;
     if (!CanPersistToProject()) return;
     ArmPersistDebounce();
 }

 /// <summary>
 /// Guarda YA en el .qce original para que los cálculos en curso consistan con
 /// lo que ve el usuario (cerrar el proyecto o el analizador sin esperar el
 /// debounce). Cancela cualquier persistencia pendiente primero.
 /// </summary>
 public async Task FlushPersistAsync()
 {
     if (disposed) return;
     // Cancelling first stops the pending timer from saving again right after this flush.
     CancelPersistDebounce();
     if (!CanPersistToProject()) return;
     await PersistToProjectAsync().ConfigureAwait(false);
 }

 /// <summary>Guarda sidecar si hay cambios sin persistir al .qce.</summary>
 public async Task FlushSidecarAsync()
 {
     if (disposed) return;
     await WriteSidecarAsync().ConfigureAwait(false);
 }

 public void MarkSaved()
 {
     LastAutoSaveAt = DateTime.UtcNow;
 }

 private void UpdateStatus()
 {
 // Dirty sessions show the age of the last autosave or "Sin guardar". Clean sessions show
 // "Guardado" with the age, or nothing.
 if (session.IsDirty)
 StatusText = lastAutoSaveAt.HasValue ? "Auto " + LastAutoSaveAgo : "Sin guardar";
 else
 StatusText = lastAutoSaveAt.HasValue ? "Guardado " + LastAutoSaveAgo : "";
 }

    public event PropertyChangedEventHandler? PropertyChanged;

 private void OnPropertyChanged([CallerMemberName] string? name = null)
 {
 PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
 }

 /// <summary>Ruta del sidecar de respaldo para el proyecto indicado.</summary>
 public static string GetAutoSavePath(string projectPath)
 {
     return RecoveryPath(projectPath, ".bak");
 }

 /// <summary>Ruta vieja de autosave (.autosave), usada por las versiones anteriores del software.</summary>
 public static string GetLegacyAutoSavePath(string projectPath)
 {
     return RecoveryPath(projectPath, ".autosave");
 }

 private static string RecoveryPath(string projectPath, string suffix)
 {
     // A real path just gains the suffix, so "p.qce" becomes "p.qce.bak". An empty path gets a new
     // random name in the recovery folder on every call.
     if (!string.IsNullOrWhiteSpace(projectPath))
         return projectPath + suffix;
     var autoSaveDir = GetAutoSaveRecoveryDir();
     return Path.Combine(autoSaveDir, Guid.NewGuid().ToString("N") + ".qce" + suffix);
 }

 private static bool AutosaveToProjectEnabled()
 {
     try
     {
         // The preference is reloaded on each call, and any failure while reading it counts as
         // disabled.
         return WpfAppHost.Current?.UserPreferencesStore?.Load().AutosaveEnabled == true;
     }
     catch (Exception)
     {
         return false;
     }
 }

 /// <summary>Carpeta de respaldo cuando el proyecto no se guardará en la ubicación original.</summary>
 public static string GetAutoSaveRecoveryDir()
 {
     return Path.Combine(
         Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
         "MileTo", "Autosave");
 }

 private void SubscribeSession()
 {
 if (sessionSubscribed) return;
 session.Changed += _sessionChangedHandler;
 sessionSubscribed = true;
 }

 private void UnsubscribeSession()
 {
 if (!sessionSubscribed) return;
 session.Changed -= _sessionChangedHandler;
 sessionSubscribed = false;
 }

 private void OnSessionChanged(object? sender, ProjectSessionChangedEventArgs e)
 {
     if (disposed) return;
     if (!AutosaveToProjectEnabled()) return;
     if (!CanPersistToProject()) return;
     ArmPersistDebounce();
 }

 /// <summary>Guardado automático sobre el .qce que ya tiene el proyecto abierto (cualquier carpeta).</summary>
 private bool CanPersistToProject()
 {
     if (!session.IsDirty) return false;
     if (session.IsReadOnly) return false;
     // A project needs either a file path or an open workspace project before it can be saved.
     if (string.IsNullOrWhiteSpace(session.CurrentProjectPath) && !projectWorkspace.HasOpenProject) return false;
     return true;
 }

 private void ArmPersistDebounce()
 {
     if (disposed) return;
     lock (persistDebounceLock)
     {
     // Built without a due time, so it stays idle until Change arms it. Each later call pushes the
     // save back 2.5 s, so edits at 0 s and 1 s lead to a single save at 3.5 s.
     if (persistDebounceTimer == null)
     {
         persistDebounceTimer = new Timer(async _ =>
         {
             await PersistToProjectAsync().ConfigureAwait(false);
         });
     }

     persistDebounceTimer.Change(PersistDebounceInterval, Timeout.InfiniteTimeSpan);
     }
 }

 private void CancelPersistDebounce()
 {
     lock (persistDebounceLock)
     {
     if (persistDebounceTimer == null) return;
     persistDebounceTimer.Change(Timeout.Infinite, Timeout.Infinite);
     persistDebounceTimer.Dispose();
     persistDebounceTimer = null;
     }
 }

 /// <summary>Cierra la celda abierta en la planilla antes de leer el modelo.</summary>
 public Func<bool>? BeforePersist { get; set; }

 private bool RunBeforePersist()
 {
     var action = BeforePersist;
     if (action == null)
         return true;

     try
     {
         var d = System.Windows.Application.Current?.Dispatcher;
         // Timer callbacks run off the UI thread, so the commit is marshalled to the dispatcher
         // and this call blocks until it returns.
         if (d != null && !d.CheckAccess())
             return d.Invoke(action);
         return action();
     }
     catch (Exception ex)
     {
         logger?.Error("AutoSave", "No se pudo confirmar la celda abierta antes de guardar", ex);
         // An exception while committing counts as a refusal, so the caller skips this save.
         return false;
     }
 }

 /// <summary>Cancela el debounce cuando la fórmula abierta no puede confirmarse.</summary>
 public void CancelPendingPersist()
 {
     if (disposed) return;
     CancelPersistDebounce();
     // The text changes only while there are unsaved edits; otherwise the current status stays.
     StatusText = session.IsDirty ? "Solo lectura — sin auto-guardar" : StatusText;
 }

 private async Task PersistToProjectAsync()
 {
     if (disposed) return;
     // A save is already running, so this one is re-armed for later instead of overlapping it.
     if (isPersisting)
     {
         if (CanPersistToProject())
             ArmPersistDebounce();
         return;
     }
     if (!CanPersistToProject()) return;
     // When the open cell cannot be committed, the save is retried every 2.5 s for as long as the
     // project stays savable.
     if (!RunBeforePersist())
     {
         if (!disposed) StatusText = "Fórmula pendiente — no se auto-guardó";
         if (CanPersistToProject()) ArmPersistDebounce();
         return;
     }

     isPersisting = true;
     try
     {
         await projectWorkspace.SaveAsync().ConfigureAwait(false);
         // The service may have been disposed while the save was awaited; in that case nothing
         // else is touched.
         if (disposed) return;
         var path = session.CurrentProjectPath;
         // After a successful save the .bak and .autosave files beside the project and the
         // GUID-named backup are no longer needed.
         if (!string.IsNullOrWhiteSpace(path))
             DeleteAutoSave(path);
         TryDelete(unsavedBackupPath);
         unsavedBackupPath = null;
         MarkSaved();
         StatusText = "Guardado automático";
     }
     catch (ProjectLockLostException ex)
     {
         // No re-arm happens after the lock is lost; the sidecar timer keeps writing the local
         // .bak instead.
         if (!disposed)
             StatusText = "Solo lectura — sin auto-guardar";
         logger?.Warning("AutoSave", ex.Message);
     }
     catch (InvalidOperationException ex) when (
         ex.Message.Contains("Collection was modified", StringComparison.OrdinalIgnoreCase))
     {
         // Otro guardado/import ocurrió mientras serializábamos: reintentar en el próximo tick.
         if (CanPersistToProject())
             ArmPersistDebounce();
     }
     catch (Exception ex)
     {
         if (!disposed) StatusText = "Error al auto-guardar";
         logger?.Error("AutoSave", "Error en persistencia automática al .qce", ex);
     }
     finally
     {
         isPersisting = false;
     }
 }

 private async Task OnSidecarTimerAsync() => await WriteSidecarAsync().ConfigureAwait(false);

 private async Task WriteSidecarAsync()
 {
 if (disposed) return;
 // The snapshot is skipped while a project save or another snapshot is running.
 if (isPersisting || isWritingSidecar) return;
 if (!session.IsDirty) return;
 if (string.IsNullOrWhiteSpace(session.CurrentProjectPath) && !projectWorkspace.HasOpenProject) return;

 isWritingSidecar = true;
 try
 {
 ProjectFileData? snapshot = null;
 try
 {
 var app = System.Windows.Application.Current;
 // The commit and the snapshot run together in one dispatcher call, so the model is read right
 // after the cell is committed.
 if (app?.Dispatcher != null && !app.Dispatcher.CheckAccess())
 {
 snapshot = app.Dispatcher.Invoke(() =>
 {
 if (!RunBeforePersist())
 return null;
 return session.CreateSnapshot();
 });
 }
 else if (RunBeforePersist())
 {
 snapshot = session.CreateSnapshot();
 }
 }
 catch (InvalidOperationException)
 {
 // A failure while taking the snapshot just skips this tick; the next timer tick tries again.
 return;
 }

 if (snapshot == null) return;
 // Sidecar de respaldo (.bak): junto al proyecto, o en la carpeta de
 // recuperación con un GUID si todavía no se guardó. Se sobreescribe
 // en cada escritura.
 var currentPath = session.CurrentProjectPath;
 // A missing path uses the cached recovery-folder file, so repeated backups overwrite one file.
 var backupPath = string.IsNullOrWhiteSpace(currentPath)
     ? (unsavedBackupPath ??= GetAutoSavePath(currentPath!))
     : GetAutoSavePath(currentPath);

 var dir = Path.GetDirectoryName(backupPath);
 // The recovery folder may not exist yet.
 if (!string.IsNullOrWhiteSpace(dir))
 Directory.CreateDirectory(dir);

 var opts = ProjectJsonSerializer.Options;
 var saveResult = await SafeSaveService.SaveJsonFileAsync(backupPath, snapshot, opts).ConfigureAwait(false);

 if (disposed) return;
 if (saveResult.IsSuccess)
 {
     // The save time is updated only when saving to the project is enabled; the .bak is still
     // written otherwise.
     if (AutosaveToProjectEnabled())
         LastAutoSaveAt = DateTime.UtcNow;
     if (session.IsReadOnly)
         StatusText = "Copia local (.bak) — bloqueo perdido";
 }
 else
 {
     StatusText = "Error al auto-guardar";
     logger?.Warning("AutoSave", "No se pudo escribir sidecar: " + saveResult.ErrorMessage);
 }
 }
 catch (Exception ex)
 {
     if (!disposed) StatusText = "Error al auto-guardar";
 logger?.Error("AutoSave", "Error en autoguardado sidecar", ex);
 }
 finally
 {
     isWritingSidecar = false;
 }
 }

 public static DateTime? GetAutoSaveTimestamp(string projectPath)
 {
     var autoSavePath = NewestRecoveryPath(projectPath);
     if (autoSavePath == null)
         return null;

     return File.GetLastWriteTimeUtc(autoSavePath);
 }

 /// <summary>Indica si existe un respaldo más reciente que el proyecto guardado.</summary>
 public static bool IsAutoSaveNewer(string projectPath)
 {
     var autoSavePath = NewestRecoveryPath(projectPath);
     if (autoSavePath == null || !File.Exists(projectPath))
         return false;

     // Both sides use UTC write times, so a backup newer than the saved project file signals
     // possible recovery.
     return File.GetLastWriteTimeUtc(autoSavePath) > File.GetLastWriteTimeUtc(projectPath);
 }

 /// <summary>Carga el autoguardado si existe (.bak o .autosave), sino null.</summary>
 public static ProjectFileData? TryLoadAutoSave(string projectPath)
 {
     // When both formats exist, only the more recently written one is read; a read or JSON failure
     // yields null.
     var autoSavePath = NewestRecoveryPath(projectPath);
     if (autoSavePath == null)
         return null;

     try
     {
         var json = File.ReadAllText(autoSavePath);
         return JsonSerializer.Deserialize<ProjectFileData>(json, ProjectJsonSerializer.Options);
     }
     catch (Exception)
     {
         return null;
     }
 }

 /// <summary>Elimina todos los respaldos (.bak y .autosave) del proyecto.</summary>
 public static void DeleteAutoSave(string projectPath)
 {
     TryDelete(GetAutoSavePath(projectPath));
     TryDelete(GetLegacyAutoSavePath(projectPath));
 }

 /// <summary>Respaldo más reciente entre el formato nuevo (.qce.bak) y el viejo (.autosave).</summary>
 private static string? NewestRecoveryPath(string projectPath)
 {
     string? newest = null;
     var newestTime = DateTime.MinValue;
     foreach (var candidate in new[]
     {
         GetAutoSavePath(projectPath),
         GetLegacyAutoSavePath(projectPath)
     })
     {
         if (string.IsNullOrWhiteSpace(candidate) || !File.Exists(candidate))
             continue;
         var t = File.GetLastWriteTimeUtc(candidate);
         // The comparison is strict, so on equal times the .bak file, checked first, is kept.
         if (newest == null || t > newestTime)
         {
             newest = candidate;
             newestTime = t;
         }
     }

     return newest;
 }

 private static void TryDelete(string? path)
 {
     try
     {
         // Deletion errors are ignored, so a locked or missing file does not interrupt saving or
         // cleanup.
         if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
             File.Delete(path);
     }
     catch (Exception)
     {
     }
 }
}
