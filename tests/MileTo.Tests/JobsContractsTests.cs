/*
 * Runs the contract workflow against a backend built by JobsKit. Each test gives a small project a
 * temporary file path and sets the Admin role. It then creates, edits, submits and approves
 * contracts through the project database's Contracts service. Every call that changes an existing
 * contract takes the row version returned by the call before it, so each result is carried into
 * the next call. The first test disposes its backend and opens the same file in a new one, so its
 * final checks read only what was saved.
 */
using Xunit;

namespace MileTo.Tests;

public class JobsContractsTests
{
    [Fact]
    public async Task Contract_SavedEditedApproved_IsVersionedInTheProjectDatabase_AndReadBack()
    {
        var path = JobsKit.TempPath("Los Aromos.qce");
        // Declared outside the using block so the approved contract can be looked up again after
        // the backend is reopened.
        ContractId id;
        // The block disposes this backend before the same file is opened by a second backend
        // below.
        using (var backend = JobsKit.Backend())
        {
            backend.SmallProject();
            // Saving first gives the project the path that each contract stores as ProjectPath and
            // that the search below filters on.
            await backend.Get<IProjectWorkspaceService>().SaveAsAsync(path);
            // The role is set on each backend; the reopened one sets it again.
            backend.Get<IPermissionService>().SetRole(UserRole.Admin);
            var contracts = backend.Get<IProjectDbContext>().Contracts!;

            var created = await contracts.CreateAsync(new Contract { Id = ContractId.New(), ProjectPath = path, Title = "Instalaciones eléctricas", ClientName = "Inmobiliaria Sur", OriginalAmount = 190_560m, StartDate = new DateTime(2026, 3, 1), EndDate = new DateTime(2026, 9, 30) }, "ana");
            id = created.Id;
            // The first contract of a new project gets number CON-00001 and starts as a draft.
            Assert.Equal(("CON-00001", ContractStatus.Draft), (created.VisibleNumber, created.Status));
            created.RetentionPercentage = 5m;
            var edited = await contracts.UpdateDraftAsync(created, created.RowVersion, "ana");
            // "fila-antigua" does not match the stored row version, so the submit must fail. The
            // next call still succeeds with edited.RowVersion, which shows the failed attempt did
            // not change the version.
            await Assert.ThrowsAsync<InvalidOperationException>(() => contracts.SubmitForReviewAsync(id, "fila-antigua", "ana"));
            edited = await contracts.AddMilestoneAsync(id, new ContractMilestone { ContractId = id, Code = "H1", Name = "Alimentadores tendidos", RelatedAmount = 60_000m }, edited.RowVersion, "ana");
            // A different user submits, so the same contract now has "ana" as editor and "luis" as
            // submitter.
            var submitted = await contracts.SubmitForReviewAsync(id, edited.RowVersion, "luis");
            // The user who submitted must not be the one who approves.
            await Assert.ThrowsAsync<InvalidOperationException>(() => contracts.ApproveAsync(id, submitted.RowVersion, "luis", "ok"));
            // The rejected attempt did not change the version, so submitted.RowVersion is still
            // current for a third user.
            var approved = await contracts.ApproveAsync(id, submitted.RowVersion, "gerencia", "Conforme");
            Assert.Equal(ContractStatus.Effective, approved.Status);
        }

        using var reopened = JobsKit.Backend();
        await reopened.Get<IProjectWorkspaceService>().OpenAsync(path);
        reopened.Get<IPermissionService>().SetRole(UserRole.Admin);
        var service = reopened.Get<IProjectDbContext>().Contracts!;
        // Everything asserted from here on comes from the file written by the first backend.
        var loaded = (await service.GetAsync(id))!;
        Assert.Equal(("Instalaciones eléctricas", ContractStatus.Effective, 5m, "H1"), (loaded.Title, loaded.Status, loaded.RetentionPercentage, loaded.Milestones.Single().Code));
        Assert.Equal(id, Assert.Single(await service.SearchAsync(path, "eléctricas", null, 0, 50)).Id);
        // After one approval, exactly one version is expected, and it is marked approved.
        var version = Assert.Single(await service.GetVersionsAsync(id));
        Assert.True(version.IsApproved);
        // Recomputing the stored version's integrity must give back the hash recorded with it.
        Assert.Equal(version.Hash, (await service.VerifyIntegrityAsync(version.Id)).Hash);
        Assert.Contains(await service.GetAuditLogAsync(id), e => e.Action == "APROBAR" && e.Actor == "gerencia");
    }

    [Fact]
    public async Task Contract_PartsOfAnotherContract_AreNotRemoved_AndTheLastEditorCannotApproveAfterAnotherSubmits()
    {
        var path = JobsKit.TempPath("Las Vertientes.qce");
        using var backend = JobsKit.Backend();
        backend.SmallProject();
        await backend.Get<IProjectWorkspaceService>().SaveAsAsync(path);
        backend.Get<IPermissionService>().SetRole(UserRole.Admin);
        var contracts = backend.Get<IProjectDbContext>().Contracts!;
        // Local factory: each call gives a new id, while the client, amount and dates stay the
        // same.
        Contract Draft(string title) => new() { Id = ContractId.New(), ProjectPath = path, Title = title, ClientName = "Inmobiliaria Sur", OriginalAmount = 100_000m, StartDate = new DateTime(2026, 3, 1), EndDate = new DateTime(2026, 9, 30) };

        var first = await contracts.CreateAsync(Draft("Alumbrado"), "ana");
        first = await contracts.AddPartyAsync(first.Id, new ContractParty { ContractId = first.Id, Name = "Eléctrica Norte" }, first.RowVersion, "ana");
        first = await contracts.AddDocumentAsync(first.Id, new ContractDocument { ContractId = first.Id, DocumentType = "Plano" }, first.RowVersion, "ana");
        var second = await contracts.CreateAsync(Draft("Fuerza"), "ana");
        // The party and document belong to the first contract. Naming them under the second
        // contract's id must raise KeyNotFoundException, and nothing may be removed.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => contracts.RemovePartyAsync(second.Id, first.Parties[0].Id, second.RowVersion, "ana"));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => contracts.RemoveDocumentAsync(second.Id, first.Documents[0].Id, second.RowVersion, "ana"));
        var kept = (await contracts.GetAsync(first.Id))!;
        Assert.Equal((1, 1), (kept.Parties.Count, kept.Documents.Count));

        // "pedro" becomes the last editor of the first contract before "luis" submits it.
        first = await contracts.UpdateDraftAsync(first, first.RowVersion, "pedro");
        first = await contracts.SubmitForReviewAsync(first.Id, first.RowVersion, "luis");
        // Someone else submitted, yet the last editor is still refused as approver.
        await Assert.ThrowsAsync<InvalidOperationException>(() => contracts.ApproveAsync(first.Id, first.RowVersion, "pedro", "ok"));
        Assert.Equal(ContractStatus.Effective, (await contracts.ApproveAsync(first.Id, first.RowVersion, "gerencia", "Conforme")).Status);
    }
}
