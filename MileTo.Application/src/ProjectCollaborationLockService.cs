/*
 * Holds an exclusive-edit lock on a project through a "<project>.lock" JSON file kept open by this
 * process. The file is created with CreateNew and refreshed by a heartbeat timer every
 * HeartbeatInterval. InspectLock sorts an existing file by instance id, machine, process liveness
 * and heartbeat age. TryAcquireLock uses that result to refuse, refresh, or delete and recreate
 * the file. When the heartbeat finds the file no longer carries this instance's id, LockLost is
 * raised once, or deferred while write leases are outstanding. Mutable state is shared between
 * callers and timer runs, and syncRoot serialises them; the lock is reentrant, so nested calls
 * such as TryRefreshLease into OwnsActiveLock do not deadlock.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace MileTo;

public sealed class ProjectCollaborationLockService : IDisposable {
	public ProjectCollaborationLockService(){
		// The first tick fires one HeartbeatInterval after construction, then every 30 seconds.
		// Each tick does nothing until a lock is held.
		heartbeatTimer = new Timer(
			_ => {
				// Work is moved off the timer callback; runs are serialised with the callers through
				// syncRoot.
				_ = Task.Run(() => {
					lock(syncRoot)
						UpdateHeartbeat();
				});
			},
			null,
			HeartbeatInterval,
			HeartbeatInterval);
	}

	public event EventHandler? LockLost;

	public string? CurrentLockPath => currentLockPath;

	/// <summary>
	/// Compares against the full path recorded at the last successful acquisition. A path that
	/// GetFullPath rejects yields false rather than an exception.
	/// </summary>
	public bool RequiresExclusiveLease(string projectPath){
		if(string.IsNullOrWhiteSpace(exclusiveEditProjectPath) || string.IsNullOrWhiteSpace(projectPath))
			return false;

		try {
			return string.Equals(
				exclusiveEditProjectPath,
				Path.GetFullPath(projectPath),
				StringComparison.OrdinalIgnoreCase);
		} catch(Exception) {
			return false;
		}
	}

	/// <summary>
	/// Ownership requires an open stream, a matching lock path and, read fresh from disk, the same
	/// instance id. The disk read catches a file rewritten by another process even if the heartbeat
	/// has not run yet.
	/// </summary>
	public bool OwnsActiveLock(string projectPath){
		lock(syncRoot){
			if(disposed || string.IsNullOrWhiteSpace(projectPath))
				return false;

			if(lockStream is null || string.IsNullOrWhiteSpace(currentLockPath))
				return false;

			var expectedPath = GetLockPath(projectPath);
			if(!string.Equals(currentLockPath, expectedPath, StringComparison.OrdinalIgnoreCase))
				return false;

			try {
				// Do not cache OwnLock while a write lease is active: if heartbeat failed to read/write
				// under load, the next block save must still succeed if the lock file is ours.
				var data = ReadLockDataFromDisk(expectedPath);
				return data != null &&
					string.Equals(data.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase);
			} catch(Exception) {
				return false;
			}
		}
	}

	/// <summary>
	/// The ownership check and the increment are not one atomic step. Each returned lease must be
	/// disposed; while any lease is open, lock-loss notification is deferred.
	/// </summary>
	public IDisposable? TryBeginWriteLease(string projectPath){
		if(!OwnsActiveLock(projectPath))
			return null;

		Interlocked.Increment(ref writeLeaseCount);
		return new WriteLease(this);
	}

	/// <summary>
	/// Revalida propiedad del lock fuera de un write lease para reapretar el heartbeat (p. ej. tras reattach).
	/// </summary>
	public bool TryRefreshLease(string projectPath){
		lock(syncRoot){
			if(!OwnsActiveLock(projectPath))
				return false;

			try {
				if(lockStream is null || currentUser is null)
					return false;

				// BuildLockData also resets CreatedAtUtc to now, not only the heartbeat.
				var fresh = BuildLockData(projectPath, currentUser);
				WriteLockDataToStream(fresh);
				return true;
			} catch(Exception) {
				return false;
			}
		}
	}

	/// <summary>Solo pruebas automatizadas: dispara el heartbeat sin esperar el temporizador.</summary>
	internal void RunHeartbeatForTests() => UpdateHeartbeat();

	/// <summary>Solo pruebas automatizadas: simula otro proceso sobreescribiendo el archivo compartido.</summary>
	internal void SimulateForeignLockOnDiskForTests(string projectPath, ProjectLockData foreign){
		var lockPath = GetLockPath(projectPath);
		if(string.Equals(currentLockPath, lockPath, StringComparison.OrdinalIgnoreCase) && lockStream != null){
			WriteLockDataToStream(foreign);
			return;
		}

		var json = JsonSerializer.Serialize(foreign, JsonOpts);
		File.WriteAllText(lockPath, json);
	}

	/// <summary>
	/// Our own lock is reported as same-machine alive, and expired remote or corrupt files are
	/// reported as locked by another machine, so callers see no separate takeover state here.
	/// </summary>
	public LockCheckResult CheckLock(string projectPath){
		var inspection = InspectLock(projectPath);
		return inspection.State switch {
			ProjectLockState.NotLocked => LockCheckResult.NotLocked,
			ProjectLockState.OwnLock => LockCheckResult.LockedBySameMachineAlive,
			ProjectLockState.LocalMachineAlive => LockCheckResult.LockedBySameMachineAlive,
			ProjectLockState.LocalMachineDead => LockCheckResult.LockedBySameMachineDead,
			ProjectLockState.RemoteRecent => LockCheckResult.LockedByOtherMachine,
			ProjectLockState.HeartbeatExpired => LockCheckResult.LockedByOtherMachine,
			ProjectLockState.Corrupt => LockCheckResult.LockedByOtherMachine,
			_ => LockCheckResult.NotLocked
		};
	}

	public ProjectLockInspection InspectLock(string projectPath){
		var lockPath = GetLockPath(projectPath);

		// The existence check runs before taking syncRoot. A file deleted in between falls into
		// the catch below.
		if(!File.Exists(lockPath))
			return new ProjectLockInspection(
				ProjectLockState.NotLocked,
				null,
				lockPath,
				null,
				"No existe bloqueo");

		lock(syncRoot)
		try {
			var data = ReadLockData(lockPath);
			if(data is null){
				return new ProjectLockInspection(
					ProjectLockState.Corrupt,
					null,
					lockPath,
					null,
					"El archivo de bloqueo no contiene datos válidos");
			}

			// Timestamps are UTC in ProjectLockData; no mixing with DateTime.Now here.
			var heartbeatAge = data.LastHeartbeatUtc == default
				? (TimeSpan?)null
				: DateTime.UtcNow - data.LastHeartbeatUtc;

			var sameMachine = string.Equals(
				data.MachineName,
				Environment.MachineName,
				StringComparison.OrdinalIgnoreCase);
			var sameInstance = string.Equals(
				data.InstanceId,
				instanceId,
				StringComparison.OrdinalIgnoreCase);
			var processAlive = IsProcessAlive(data.ProcessId);
			var heartbeatFresh = heartbeatAge.HasValue && heartbeatAge.Value <= HeartbeatExpiry;

			// OwnLock also requires our open stream. The same instance id without a stream falls
			// through to the same-machine checks below.
			if(sameInstance && processAlive && lockStream != null)
				return new ProjectLockInspection(
					ProjectLockState.OwnLock,
					data,
					lockPath,
					heartbeatAge,
					"Bloqueo propio activo");

			if(sameMachine){
				// On the same machine, a live process with a heartbeat within 5 minutes blocks. A
				// dead process, or one whose heartbeat is 6 minutes old, counts as dead.
				if(processAlive && heartbeatFresh)
					return new ProjectLockInspection(
						ProjectLockState.LocalMachineAlive,
						data,
						lockPath,
						heartbeatAge,
						"Otro proceso local activo");

				return new ProjectLockInspection(
					ProjectLockState.LocalMachineDead,
					data,
					lockPath,
					heartbeatAge,
					"Proceso local inexistente o sin respuesta");
			}

			// For another machine only the heartbeat age matters: 4 minutes gives RemoteRecent, 6
			// minutes or no heartbeat gives HeartbeatExpired.
			if(!heartbeatFresh)
				return new ProjectLockInspection(
					ProjectLockState.HeartbeatExpired,
					data,
					lockPath,
					heartbeatAge,
					"Bloqueo remoto expirado");

			return new ProjectLockInspection(
				ProjectLockState.RemoteRecent,
				data,
				lockPath,
				heartbeatAge,
				"Bloqueo remoto activo");
		} catch {
			return new ProjectLockInspection(
				ProjectLockState.Corrupt,
				null,
				lockPath,
				null,
				"El archivo de bloqueo está corrupto o no pudo leerse");
		}
	}

	public bool TryAcquireLock(string projectPath, CollaborationUserContext user){
		lock(syncRoot){
			var lockPath = GetLockPath(projectPath);

			// Si ya tenemos un lock en otro archivo, liberarlo
			if(currentLockPath != null &&
				!string.Equals(currentLockPath, lockPath, StringComparison.OrdinalIgnoreCase)){
				ReleaseLock();
			}

			// currentUser is set and the lost-flag is reset even when acquisition then fails.
			currentUser = user;
			lockLostNotified = false;

			var inspection = InspectLock(projectPath);

			// Bloqueado por otro proceso vigente o archivo corrupto
			if(inspection.State is
				ProjectLockState.LocalMachineAlive or
				ProjectLockState.RemoteRecent or
				ProjectLockState.Corrupt){
				return false;
			}

			// Si ya tenemos el stream abierto y el archivo es nuestro, solo actualiza heartbeat
			if(inspection.State == ProjectLockState.OwnLock){
				currentLockPath = lockPath;
				exclusiveEditProjectPath = Path.GetFullPath(projectPath);
				UpdateHeartbeat();
				return true;
			}

			// Lock huérfano o expirado: intenta remover o lo reemplaza
			if(inspection.State is
				ProjectLockState.LocalMachineDead or
				ProjectLockState.HeartbeatExpired){
				if(!TryRemoveForeignLock(lockPath, inspection.Data))
					return false;
			}

			// CreateNew fails if another process created the file after the inspection, and that
			// returns false.
			return TryCreateExclusiveLock(lockPath, projectPath, user);
		}
	}

	public bool ForceAcquireExpiredLock(string projectPath, CollaborationUserContext user){
		lock(syncRoot){
			currentUser = user;
			lockLostNotified = false;
			var lockPath = GetLockPath(projectPath);
			var inspection = InspectLock(projectPath);

			if(!inspection.CanTakeOver)
				return false;

			if(!TryRemoveForeignLock(lockPath, inspection.Data))
				return false;

			return TryCreateExclusiveLock(lockPath, projectPath, user);
		}
	}

	public void ReleaseLock(){
		lock(syncRoot){
			// Outstanding leases and any deferred loss are dropped with the lock.
			writeLeaseCount = 0;
			lockLostDeferred = false;
			// Cerrar stream ANTES de borrar
			CloseLockStream();
			exclusiveEditProjectPath = null;

			if(currentLockPath == null)
				return;

			try {
				if(File.Exists(currentLockPath)){
					// With the stream closed this reads from disk. The file is deleted only if it
					// still carries our instance id, so a lock taken over by someone else is left
					// in place.
					var data = ReadLockData(currentLockPath);

					if(data is not null &&
						string.Equals(data.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase))
						File.Delete(currentLockPath);
				}
			} catch(Exception) { }

			currentLockPath = null;
		}
	}

	public void Dispose(){
		lock(syncRoot){
			if(disposed)
				return;

			disposed = true;

			// Timer work already queued may still run UpdateHeartbeat, but it returns early once
			// ReleaseLock has cleared currentLockPath.
			heartbeatTimer?.Dispose();
			heartbeatTimer = null;

			ReleaseLock();
		}
	}

	private bool TryCreateExclusiveLock(
		string lockPath,
		string projectPath,
		CollaborationUserContext user){
		try {
			var dir = Path.GetDirectoryName(lockPath);
			if(!string.IsNullOrWhiteSpace(dir))
				Directory.CreateDirectory(dir);

			// Cerrar stream anterior si existe
			CloseLockStream();

			// FileShare.Read lets other processes inspect the file while blocking their writes and
			// deletes as long as this handle is open.
			lockStream = new FileStream(
				lockPath,
				FileMode.CreateNew,
				FileAccess.ReadWrite,
				FileShare.Read);

			currentLockPath = lockPath;
			exclusiveEditProjectPath = Path.GetFullPath(projectPath);

			var data = BuildLockData(projectPath, user);
			WriteLockDataToStream(data);
			return true;
		} catch(IOException) {
			CloseLockStream();
			return false;
		} catch(Exception) {
			CloseLockStream();
			return false;
		}
	}

	private bool TryRemoveForeignLock(
		string lockPath,
		ProjectLockData? existing){
		try {
			// A file carrying our own instance id is reported as removed without deleting it.
			if(existing is not null &&
				string.Equals(existing.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase))
				return true;

			// Our own handle is closed first so it cannot block the delete.
			CloseLockStream();

			if(File.Exists(lockPath))
				File.Delete(lockPath);

			return true;
		} catch(Exception) {
			return false;
		}
	}

	private ProjectLockData BuildLockData(string projectPath, CollaborationUserContext user){
		var now = DateTime.UtcNow;

		return new ProjectLockData {
			Version = 2,
			MachineName = Environment.MachineName,
			ProcessId = Environment.ProcessId,
			InstanceId = instanceId,
			UserId = user.UserId,
			UserDisplayName = user.DisplayName,
			UserEmail = user.Email,
			UserRole = user.RoleDisplayName,
			CreatedAtUtc = now,
			LastHeartbeatUtc = now,
			NormalizedPath = Path.GetFullPath(projectPath),
			LockMode = "ExclusiveEdit"
		};
	}

	/// <summary>
	/// Returns early when no lock is held. The disk copy is read first; if that fails, it falls
	/// back to our own stream.
	/// </summary>
	private void UpdateHeartbeat(){
		if(currentLockPath == null || lockStream == null || currentUser == null)
			return;

		try {
			// Source of truth: file on disk. Do not trust stream BaseStream Stat (Windows sharing quirks).
			var data = ReadLockDataFromDisk(currentLockPath) ?? ReadLockData(currentLockPath);
			if(data is null || !string.Equals(data.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase)){
				ScheduleOrNotifyLockLost();
				return;
			}

			// Timestamps are UTC in ProjectLockData; no mixing with DateTime.Now here.
			data = data with { LastHeartbeatUtc = DateTime.UtcNow };
			WriteLockDataToStream(data);
		} catch(Exception) {
			// After a failed write, loss is reported only if the disk copy is missing, unreadable
			// or foreign, so a transient write error on our own file keeps the lock.
			try {
				var check = currentLockPath != null
					? ReadLockDataFromDisk(currentLockPath)
					: null;
				if(check is null || !string.Equals(check.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase))
					ScheduleOrNotifyLockLost();
			} catch(Exception) {
				ScheduleOrNotifyLockLost();
			}
		}
	}

	private void ScheduleOrNotifyLockLost(){
		if(Volatile.Read(ref writeLeaseCount) > 0){
			lockLostDeferred = true;
			return;
		}

		NotifyLockLostOnce();
	}

	private void EndWriteLease(){
		lock(syncRoot){
			// Only the last lease to end delivers a loss deferred by the heartbeat.
			if(Interlocked.Decrement(ref writeLeaseCount) > 0)
				return;

			if(!lockLostDeferred)
				return;

			lockLostDeferred = false;
			NotifyLockLostOnce();
		}
	}

	/// <summary>
	/// Fires once per acquisition, because TryAcquireLock and ForceAcquireExpiredLock reset
	/// lockLostNotified. State is cleared before the event is raised, handler exceptions are
	/// swallowed, and the event runs on whichever thread detected the loss.
	/// </summary>
	private void NotifyLockLostOnce(){
		if(lockLostNotified)
			return;

		lockLostNotified = true;
		CloseLockStream();
		currentLockPath = null;
		writeLeaseCount = 0;
		lockLostDeferred = false;

		try {
			LockLost?.Invoke(this, EventArgs.Empty);
		} catch(Exception) { }
	}

	private void WriteLockDataToStream(ProjectLockData data){
		if(lockStream == null)
			return;

		var json = JsonSerializer.Serialize(data, JsonOpts);
		var bytes = System.Text.Encoding.UTF8.GetBytes(json);

		// Truncating before writing at position 0 stops a shorter JSON from leaving stale bytes
		// from a longer one. Flush(true) also flushes to disk.
		lockStream.SetLength(0);
		lockStream.Position = 0;
		lockStream.Write(bytes, 0, bytes.Length);
		// Keep stream writable for heartbeats; release via Dispose / ReleaseLock.
		lockStream.Flush(true);
	}

	private ProjectLockData? ReadLockData(string lockPath){
		if(string.Equals(lockPath, currentLockPath, StringComparison.OrdinalIgnoreCase) && lockStream != null)
			return ReadLockDataFromStream(lockStream);

		return ReadLockDataFromDisk(lockPath);
	}

	/// <summary>
	/// ReadWrite and Delete sharing lets this reader open the file while our own writable handle is
	/// open. Any failure falls back to ReadAllText, and empty or unparsable text returns null.
	/// </summary>
	private ProjectLockData? ReadLockDataFromDisk(string lockPath){
		try {
			using var reader = new FileStream(
				lockPath,
				FileMode.Open,
				FileAccess.Read,
				FileShare.ReadWrite | FileShare.Delete);

			return ReadLockDataFromStream(reader);
		} catch(Exception) {
			try {
				var text = File.ReadAllText(lockPath);
				if(string.IsNullOrWhiteSpace(text))
					return null;

				return JsonSerializer.Deserialize<ProjectLockData>(text, JsonOpts);
			} catch(Exception) {
				return null;
			}
		}
	}

	private static ProjectLockData? ReadLockDataFromStream(Stream stream){
		try {
			if(stream.CanSeek)
				stream.Position = 0;

			// leaveOpen keeps the shared lock stream usable for later heartbeats.
			using var sr = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true);
			var text = sr.ReadToEnd();
			if(string.IsNullOrWhiteSpace(text))
				return null;

			return JsonSerializer.Deserialize<ProjectLockData>(text, JsonOpts);
		} catch(Exception) {
			return null;
		}
	}

	private void CloseLockStream(){
		try {
			lockStream?.Dispose();
		} catch(Exception) { } finally {
			lockStream = null;
		}
	}

	/// <summary>
	/// The path is not normalised: "a/b.proj" maps to "a/b.proj.lock", so relative and absolute
	/// spellings of the same project give different strings for the comparisons against
	/// currentLockPath.
	/// </summary>
	private static string GetLockPath(string projectPath){
		return projectPath + ".lock";
	}

	/// <summary>
	/// A process id that cannot be looked up counts as dead.
	/// </summary>
	private static bool IsProcessAlive(int processId){
		try {
			var proc = Process.GetProcessById(processId);
			return !proc.HasExited;
		} catch {
			return false;
		}
	}

	public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
	/// <summary>
	/// Expiry spans ten heartbeat intervals, so a live holder would have to miss about ten ticks
	/// before its lock counts as stale.
	/// </summary>
	public static readonly TimeSpan HeartbeatExpiry = TimeSpan.FromMinutes(5);
	private static readonly JsonSerializerOptions JsonOpts = new() {
		WriteIndented = false,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
	};

	private readonly object syncRoot = new();
	private Timer? heartbeatTimer;
	private string? currentLockPath;
	private string? exclusiveEditProjectPath;
	/// <summary>
	/// The id is per service object, so two services in one process, with the same machine and
	/// process id, still tell their locks apart.
	/// </summary>
	private readonly string instanceId = Guid.NewGuid().ToString("N");

	// Keep an open handle while editing so the lock file isn't silently deleted by crashes,
	// and so two instances can't create the file simultaneously.
	private FileStream? lockStream;
	private CollaborationUserContext? currentUser;
	private bool disposed;
	private bool lockLostNotified;
	private int writeLeaseCount;
	private bool lockLostDeferred;

	/// <summary>
	/// Interlocked.Exchange makes Dispose idempotent: a second Dispose finds owner null and does
	/// not decrement the count again.
	/// </summary>
	private sealed class WriteLease : IDisposable {
		private ProjectCollaborationLockService? owner;

		public WriteLease(ProjectCollaborationLockService owner)
			=> this.owner = owner;

		public void Dispose(){
			var target = System.Threading.Interlocked.Exchange(ref owner, null);
			target?.EndWriteLease();
		}
	}
}
