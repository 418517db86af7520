namespace MileTo;

/// <summary>
/// Read-only inspection result. <see cref="Data"/> may be null when there is no lock file.
/// </summary>
public sealed record ProjectLockInspection(
    ProjectLockState State,
    ProjectLockData Data,
    string LockPath,
    TimeSpan? Age,
    string Message)
{
    /// <summary>
    /// Whether the editing session can open the project in read-write. Only definitive states
    /// qualify for exclusive edit; <see cref="ProjectLockState.RemoteRecent"/> and indeterminate
    /// probes (<see cref="ProjectLockState.LocalMachineUnknown"/>, <see cref="ProjectLockState.MachineIdentityAmbiguous"/>)
    /// must remain read-only until a stronger check (PID/process alive) proves exclusivity.
    /// </summary>
    public bool IsWritableCandidate =>
        State == ProjectLockState.NotLocked
        || State == ProjectLockState.OwnLock
        || State == ProjectLockState.LocalMachineDead
        || State == ProjectLockState.HeartbeatExpired;

    /// <summary>
    /// This is not the complement of IsWritableCandidate. LocalMachineUnknown and
    /// MachineIdentityAmbiguous are neither writable, blocked nor takeover-eligible, so callers
    /// must handle that middle case.
    /// </summary>
    public bool IsBlocked =>
        State == ProjectLockState.LocalMachineAlive
        || State == ProjectLockState.RemoteRecent
        || State == ProjectLockState.Corrupt;

    /// <summary>
    /// Takeover is allowed only when the holder is proven gone or the lock cannot be read. A live
    /// or recent remote holder is never displaced.
    /// </summary>
    public bool CanTakeOver =>
        State == ProjectLockState.LocalMachineDead
        || State == ProjectLockState.HeartbeatExpired
        || State == ProjectLockState.Corrupt;

    public string HolderSummary => ProjectLockDescriptions.DescribeHolder(Data, State);
}

public static class ProjectLockDescriptions
{
    public static string DescribeHolder(ProjectLockData? data, ProjectLockState state)
    {
        // Without data, only Corrupt and NotLocked get specific text. Every other state reads as
        // unknown.
        if (data is null)
        {
            return state switch
            {
                ProjectLockState.NotLocked => "Sin bloqueo activo",
                ProjectLockState.Corrupt => "Bloqueo ilegible",
                _ => "Bloqueo desconocido",
            };
        }

        var user = string.IsNullOrWhiteSpace(data.UserDisplayName) ? "Usuario desconocido" : data.UserDisplayName;
        var machine = string.IsNullOrWhiteSpace(data.MachineName) ? "equipo desconocido" : data.MachineName;
        // A default CreatedAtUtc drops the "desde" suffix entirely instead of printing the
        // year-0001 date.
        var since = data.CreatedAtUtc == default ? "" : $" desde {data.CreatedAtUtc.ToLocalTime():dd/MM/yyyy HH:mm}";

        // Own-lock text omits user and machine, so their fallbacks above matter only for other
        // states.
        if (state == ProjectLockState.OwnLock)
            return $"Usted tiene el control de edición{since}.";

        if (state == ProjectLockState.HeartbeatExpired)
            return $"{user} ({machine}) dejó de responder; el bloqueo expiró{since}.";

        return $"{user} ({machine}) está editando este proyecto{since}.";
    }
}
