using Xunit;

namespace MileTo.Tests;

public class JobsContractsTests
{
    [Fact]
    public async Task Contract_SavedEditedApproved_IsVersionedInTheProjectDatabase_AndReadBack()
    {
        // One path serves both backends, so the read-back below can only see what was written to
        // this file.
        var path = JobsKit.TempPath("Los Aromos.qce");
        ContractId id;
        // This backend is disposed before the file is reopened. The second half then reads from
        // the project database, not from this provider's memory.
        using (var backend = JobsKit.Backend())
        {
            backend.SmallProject();
            await backend.Get<IProjectWorkspaceService>().SaveAsAsync(path);
            backend.Get<IPermissionService>().SetRole(UserRole.Admin);
            var contracts = backend.Get<IProjectDbContext>().Contracts!;

            var created = await contracts.CreateAsync(new Contract { Id = ContractId.New(), ProjectPath = path, Title = "Instalaciones eléctricas", ClientName = "Inmobiliaria Sur", OriginalAmount = 190_560m, StartDate = new DateTime(2026, 3, 1), EndDate = new DateTime(2026, 9, 30) }, "ana");
            id = created.Id;
            Assert.Equal(("CON-00001", ContractStatus.Draft), (created.VisibleNumber, created.Status));
            created.RetentionPercentage = 5m;
            var edited = await contracts.UpdateDraftAsync(created, created.RowVersion, "ana");
            // "fila-antigua" is not the current row version, so the submit must throw and leave
            // the contract as a draft.
            await Assert.ThrowsAsync<InvalidOperationException>(() => contracts.SubmitForReviewAsync(id, "fila-antigua", "ana"));
            edited = await contracts.AddMilestoneAsync(id, new ContractMilestone { ContractId = id, Code = "H1", Name = "Alimentadores tendidos", RelatedAmount = 60_000m }, edited.RowVersion, "ana");
            var submitted = await contracts.SubmitForReviewAsync(id, edited.RowVersion, "luis");
            // Luis submitted the contract, and his approval is refused. The refusal must leave the
            // row version unchanged, because the next approval reuses submitted.RowVersion.
            await Assert.ThrowsAsync<InvalidOperationException>(() => contracts.ApproveAsync(id, submitted.RowVersion, "luis", "ok"));
            var approved = await contracts.ApproveAsync(id, submitted.RowVersion, "gerencia", "Conforme");
            Assert.Equal(ContractStatus.Effective, approved.Status);
        }

        using var reopened = JobsKit.Backend();
        await reopened.Get<IProjectWorkspaceService>().OpenAsync(path);
        reopened.Get<IPermissionService>().SetRole(UserRole.Admin);
        var service = reopened.Get<IProjectDbContext>().Contracts!;
        var loaded = (await service.GetAsync(id))!;
        Assert.Equal(("Instalaciones eléctricas", ContractStatus.Effective, 5m, "H1"), (loaded.Title, loaded.Status, loaded.RetentionPercentage, loaded.Milestones.Single().Code));
        Assert.Equal(id, Assert.Single(await service.SearchAsync(path, "eléctricas", null, 0, 50)).Id);
        var version = Assert.Single(await service.GetVersionsAsync(id));
        Assert.True(version.IsApproved);
        // Hashing the approved version again must give the hash stored when it was approved.
        Assert.Equal(version.Hash, (await service.VerifyIntegrityAsync(version.Id)).Hash);
        Assert.Contains(await service.GetAuditLogAsync(id), e => e.Action == "APROBAR" && e.Actor == "gerencia");
    }
}
