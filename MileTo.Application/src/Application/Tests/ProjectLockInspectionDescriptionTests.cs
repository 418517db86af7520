/*
 * Checks that a lock inspection's writable, blocked and takeover flags follow only from its state,
 * and that the holder summary falls back to fixed Spanish text when no lock data is present.
 */
using Xunit;

namespace MileTo.Application.Tests;

public class ProjectLockInspectionDescriptionTests
{
    [Fact]
    public void IsWritableCandidate_For_NotLocked()
    {
        // A null data argument sends the summary through DescribeHolder's null-data branch, which
        // maps NotLocked to "Sin bloqueo activo".
        var insp = new ProjectLockInspection(ProjectLockState.NotLocked, null, null, null, null);
        Assert.True(insp.IsWritableCandidate);
        Assert.False(insp.IsBlocked);
        Assert.False(insp.CanTakeOver);
        Assert.Equal("Sin bloqueo activo", insp.HolderSummary);
    }

    [Fact]
    public void CanTakeOver_Only_For_Dead_Expired_Or_Corrupt()
    {
        // "p" only fills LockPath; the three flags are computed from State alone.
        var deadLocal = new ProjectLockInspection(ProjectLockState.LocalMachineDead, null, "p", null, null);
        Assert.True(deadLocal.CanTakeOver);
        Assert.True(deadLocal.IsWritableCandidate);
        Assert.False(deadLocal.IsBlocked);

        var expired = new ProjectLockInspection(ProjectLockState.HeartbeatExpired, null, "p", null, null);
        Assert.True(expired.CanTakeOver);
        Assert.True(expired.IsWritableCandidate);

        var alive = new ProjectLockInspection(ProjectLockState.LocalMachineAlive, null, "p", null, null);
        Assert.False(alive.CanTakeOver);
        Assert.False(alive.IsWritableCandidate);
        Assert.True(alive.IsBlocked);

        var remote = new ProjectLockInspection(ProjectLockState.RemoteRecent, null, "p", null, null);
        Assert.False(remote.CanTakeOver);
        Assert.True(remote.IsBlocked);

        // Corrupt counts as both blocked and takeover-capable but not as a writable candidate, so
        // the flags are not mutually exclusive.
        var corrupt = new ProjectLockInspection(ProjectLockState.Corrupt, null, "p", null, null);
        Assert.True(corrupt.CanTakeOver);
        Assert.True(corrupt.IsBlocked);
    }

    [Fact]
    public void HolderSummary_NotLocked_And_Unknown()
    {
        Assert.Equal("Sin bloqueo activo", ProjectLockDescriptions.DescribeHolder(null, ProjectLockState.NotLocked));
        // With null data, any state other than NotLocked or Corrupt falls to the default "Bloqueo
        // desconocido" text.
        Assert.Equal("Bloqueo desconocido", ProjectLockDescriptions.DescribeHolder(null, ProjectLockState.LocalMachineUnknown));
    }
}
