using Xunit;

namespace MileTo.Tests;

public class JobsTakeoffTests
{
    [Fact]
    public void QuantitiesBySector_SumIntoTheRow_AreStoredPerZone_AndPriceTheirPartida()
    {
        using var backend = JobsKit.Backend();
        var session = backend.SmallProject();
        session.ZonasProyecto.AddRange([new ZonaProyecto { Nombre = "Piso 1", Orden = 0 }, new ZonaProyecto { Nombre = "Piso 2", Orden = 1 }]);
        var query = backend.Get<ICubicacionTakeoffQueryService>();
        var presenter = backend.Get<CubicacionPresenter>();
        var cable = backend.Get<ICubicacionService>().GetRowsForItem(session.Cubicacion, "1.1").Single();

        cable.QtyExpressions = ["40", "2*30"];
        query.RecalculateForItem(session, "1.1");
        presenter.AfterRowEdited(cable);

        Assert.Equal(100m, cable.Cantidad);
        var zones = session.CubicacionZonaCantidades.Where(z => z.ItemId == "1.1").OrderBy(z => z.ZonaOffset).ToList();
        Assert.Equal(new[] { (session.ZonasProyecto[0].Id, 40m), (session.ZonasProyecto[1].Id, 60m) }, zones.Select(z => (z.ZonaId, z.Cantidad)));
        var totals = presenter.CalculatePartidaTotals("1.1", [cable]);
        Assert.Equal((85_000m, 15_000m, 100_000m, 1_000m), (totals.Materiales, totals.ManoObra, totals.CostoDirecto, totals.PrecioUnitario));
    }
}
