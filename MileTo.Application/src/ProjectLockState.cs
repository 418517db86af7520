using System.Text.Json;
using MileTo;

namespace MileTo;

/// <summary>
/// Estados posibles del bloqueo de un proyecto.
/// </summary>
public enum ProjectLockState
{
    /// <summary>
    /// A lock can belong to this process, to a local process that is alive or dead, or to another
    /// machine, whose heartbeat may be recent or expired.
    /// </summary>
    NotLocked,
    OwnLock,
    LocalMachineAlive,
    LocalMachineDead,
    RemoteRecent,
    HeartbeatExpired,
    /// <summary>
    /// The lock file could not be read.
    /// </summary>
    Corrupt,
    /// <summary>
    /// The lock is from this machine but whether its process is alive could not be probed.
    /// </summary>
    LocalMachineUnknown,
    /// <summary>
    /// The lock's machine identity cannot be told apart from this machine's with certainty.
    /// </summary>
    MachineIdentityAmbiguous
}

/// <summary>
/// Resultados de verificacion local de un bloqueo.
/// </summary>
public enum LockCheckResult
{
    /// <summary>
    /// The simpler result of a local lock check, which does not use heartbeats.
    /// </summary>
    NotLocked,
    LockedBySameMachineAlive,
    LockedBySameMachineDead,
    LockedByOtherMachine
}
