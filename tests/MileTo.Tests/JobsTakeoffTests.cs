/*
 * Covers the takeoff side of the sample project. Quantities typed as per-zone expressions are
 * summed into the row and priced. An old-format row is loaded, a material replacement limited to
 * analyses is run, and text pasted from Excel is parsed.
 */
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

        // One expression per zone in zone order: 40 for Piso 1 and 2*30 = 60 for Piso 2, which sum
        // to 100.
        cable.QtyExpressions = ["40", "2*30"];
        query.RecalculateForItem(session, "1.1");
        presenter.AfterRowEdited(cable);

        Assert.Equal(100m, cable.Cantidad);
        // Sorting by ZonaOffset lines the stored quantities up with the zones' Orden values 0 and
        // 1.
        var zones = session.CubicacionZonaCantidades.Where(z => z.ItemId == "1.1").OrderBy(z => z.ZonaOffset).ToList();
        Assert.Equal(new[] { (session.ZonasProyecto[0].Id, 40m), (session.ZonasProyecto[1].Id, 60m) }, zones.Select(z => (z.ZonaId, z.Cantidad)));
        var totals = presenter.CalculatePartidaTotals("1.1", [cable]);
        // 85 000 materials + 15 000 labour = 100 000 direct cost, over 100 units = 1 000 per unit.
        Assert.Equal((85_000m, 15_000m, 100_000m, 1_000m), (totals.Materiales, totals.ManoObra, totals.CostoDirecto, totals.PrecioUnitario));
    }

    [Fact]
    public void LegacyTakeoffRow_WithoutIdAndWithLabourInUf_OpensAsOneRowPricedInPesos()
    {
        using var backend = JobsKit.Backend();
        var session = backend.Get<BudgetProjectSession>();
        var legacy = new ProjectFileData { Proyecto = new ProjectInfoRow { ValorUfClp = JobsKit.Uf } };
        // The old-format row has an empty Id and gives its labour only in UF.
        legacy.Cubicacion.Add(new CubicacionRow { Id = "", ItemId = "1.1", Codigo = "CAB-25", Descripcion = "Cable THHN 2,5 mm2", Unidad = "m", Cantidad = 100m, MatClp = 850m, MoUf = 2.5m });

        session.ApplySnapshot(legacy);

        var row = Assert.Single(session.Cubicacion);
        Assert.Equal(100_000m, row.MoClp);
        // The single resource entry must carry the same id as the loaded row.
        Assert.Equal(row.Id, Assert.Single(session.Data.CubicacionRecursos).Id);
    }

    [Fact]
    public void MaterialBatchReplace_InAnalysesOnly_ReportsNoCostChangeForTheTakeoffRowsLeftAsTheyWere()
    {
        using var backend = JobsKit.Backend();
        var session = backend.SmallProject();
        var target = new MaterialRow { Codigo = "CAB-40", Descripcion = "Cable THHN 4 mm2", Unidad = "m", MatClp = 1_300m, MoClp = 200m };

        // Only analyses are targeted; replaceInCubicacion is false.
        var result = new MaterialBatchReplaceService().ExecuteReplacement(session, null, "CAB-25", target, replaceInCubicacion: false, replaceInApu: true);

        Assert.Equal((0, 0m, 0), (result.FilasCubicacionModificadas, result.DeltaTotalClp, result.Ocurrencias.Count));
        Assert.Equal("CAB-25", session.Cubicacion.Single(r => r.ItemId == "1.1").Codigo);
    }

    [Fact]
    public void ExcelPaste_OfACellWithALineBreak_KeepsItInOneRow()
    {
        // Tab-separated rows ending in CRLF; the first description is quoted, with doubled quotes
        // and a bare line break inside.
        var result = CubicacionClipboardService.ParseExcelText("CAB-25\t\"Cable \"\"libre de halógenos\"\"\n2,5 mm2\"\tm\t100\r\nCAB-40\tCable THHN 4 mm2\tm\t40\r\n");

        Assert.Equal(new[] { ("CAB-25", "Cable \"libre de halógenos\"\n2,5 mm2", "m", "100"), ("CAB-40", "Cable THHN 4 mm2", "m", "40") }, result.Rows.Select(r => (r.Codigo, r.Descripcion, r.Unidad, r.CantidadRaw)));
    }
}
