/*
 * Adds two partidas to the small project: one with a takeoff row whose material has no price, and
 * one with no takeoff at all. The final review, the project validation and the completion count
 * must each catch their case. After the material gets a price and the takeoff is synced, the
 * review's price issue goes away.
 */
using Xunit;

namespace MileTo.Tests;

public class JobsReviewTests
{
    [Fact]
    public void FinalReview_AndValidation_FindTheUnpricedMaterial_AndCompletionTheEmptyPartida()
    {
        using var backend = JobsKit.Backend();
        var session = backend.SmallProject();
        session.Itemizado.Add(new ItemizadoRow { Id = "1.3", Item = "1.3", ParentId = "1", Descripcion = "Enchufes dobles", Unidad = "un", Cantidad = 8m });
        session.Itemizado.Add(new ItemizadoRow { Id = "1.4", Item = "1.4", ParentId = "1", Descripcion = "Canalización", Unidad = "m", Cantidad = 50m });
        // No MatClp or MoClp is set, so the socket is unpriced.
        var socket = new MaterialRow { Codigo = "ENC-10", Descripcion = "Enchufe doble 10 A", Unidad = "un", Categoria = "Enchufes" };
        session.Materiales.Add(socket);
        var takeoff = backend.Get<ICubicacionService>();
        var row = takeoff.GetOrCreateVisualRow(session.Cubicacion, "1.3", 0);
        takeoff.ApplyMaterial(row, socket, JobsKit.Uf, session.ProjectInfo);
        row.Cantidad = 8m;

        var review = Review();
        var unpriced = Assert.Single(review.Issues, i => i.Category == FinalReviewCategory.MaterialWithoutPrice);
        Assert.Equal((FinalReviewSeverity.Blocker, "1.3", "ENC-10"), (unpriced.Severity, unpriced.ItemId, unpriced.Codigo));
        Assert.False(review.ReadyToExport);
        var validation = backend.Get<IValidationService>().ValidateProject(session.CreateSnapshot());
        Assert.Contains(validation.Issues, i => i.Code == "VAL-MAT-006" && i.Reference == "ENC-10");
        var completion = backend.Get<IPartidaCompletionService>().Build(session.Itemizado, session.Cubicacion);
        // Of the four partidas, 1.1 to 1.3 have takeoff rows and count as completed, even the
        // unpriced one; 1.4 has none and is empty.
        Assert.Equal((4, 3, 1), (completion.TotalPartidas, completion.CompletedPartidas, completion.EmptyPartidas));
        Assert.Equal(PartidaCompletionState.Empty, completion.StatesByItemId["1.4"]);

        socket.MatClp = 3_500m;
        // The sync copies the new price to the takeoff row that the review reads.
        session.SyncCubicacionPricesFromMateriales();
        Assert.DoesNotContain(Review().Issues, i => i.Category == FinalReviewCategory.MaterialWithoutPrice);

        // The review is built on each call, with budget settings taken fresh from the project
        // data, so the second call sees the price change.
        FinalReviewSummary Review() => backend.Get<IFinalReviewService>().Build(session.Itemizado, session.Materiales, session.Cubicacion, session.Apus, session.ProjectInfo,
            ExcelCostosBridge.EnrichFromProjectData(BudgetSettings.FromProject(session.ProjectInfo), session.Data), session.OrdenesCambio, session.AntecedentesTecnicos, session.Mediciones, session.ZonasProyecto, true);
    }
}
