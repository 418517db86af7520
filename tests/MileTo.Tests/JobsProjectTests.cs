/*
 * Saves the small project as a .qce file and takes the collaboration lock on it. It then edits the
 * client through the edit workspace, saves again, and opens the same file from a second backend.
 * The lock is held as a ".lock" file beside the project; it stops the second backend from taking
 * the lock but not from reading the data.
 */
using Xunit;

namespace MileTo.Tests;

public class JobsProjectTests
{
    [Fact]
    public async Task NewProject_SavedAsQce_UnderItsLock_OpensAgainWithItsData()
    {
        using var backend = JobsKit.Backend();
        var session = backend.SmallProject();
        var workspace = backend.Get<IProjectWorkspaceService>();
        var projectLock = backend.Get<ProjectCollaborationLockService>();
        var path = JobsKit.TempPath("Los Aromos.qce");

        await workspace.SaveAsAsync(path);
        Assert.True(projectLock.TryAcquireLock(path, CollaborationUserContext.FromEnvironment("u1", "Ana Pérez", "ana@obra.cl", "Admin")));
        var edit = backend.Get<IProjectEditWorkspaceService>();
        var snapshot = edit.Load();
        snapshot.Cliente = "Constructora Andes";
        // An empty validation list means the snapshot can be applied.
        Assert.Empty(edit.Validate(snapshot));
        edit.Apply(snapshot);
        await workspace.SaveAsync();
        Assert.True(File.Exists(path + ".lock"));
        // Saving clears the session's dirty flag.
        Assert.False(session.IsDirty);

        using var other = JobsKit.Backend();
        var otherLock = other.Get<ProjectCollaborationLockService>();
        // A second provider stands for another user, and the first user's lock still holds.
        Assert.False(otherLock.TryAcquireLock(path, CollaborationUserContext.FromEnvironment("u2", "Luis", "", "Viewer")));
        await other.Get<IProjectWorkspaceService>().OpenAsync(path);
        var opened = other.Get<BudgetProjectSession>();
        Assert.Equal(("Edificio Los Aromos", "Constructora Andes", path), (opened.CurrentProjectName, opened.CurrentClientName, opened.CurrentProjectPath));
        Assert.Equal(new[] { "1", "1.1", "1.2" }, opened.Itemizado.Select(r => r.Id));
        Assert.Equal(100m, opened.Cubicacion.Single(r => r.ItemId == "1.1").Cantidad);

        // Releasing the lock removes the lock file, and the other user can then take it.
        projectLock.ReleaseLock();
        Assert.False(File.Exists(path + ".lock"));
        Assert.True(otherLock.TryAcquireLock(path, CollaborationUserContext.FromEnvironment("u2", "Luis", "", "Viewer")));
        otherLock.ReleaseLock();
    }
}
