/*
 * Each test seeds the small project on a fresh backend and reads one view from it. The schedule is
 * generated from the itemizado and read back through a project snapshot. The floor summary comes
 * from takeoff quantities split per zone. Documents are edited in the workspace and reach the
 * session only on SaveChanges, and the dashboard reads cost, review alerts and KPIs. The last test
 * corrupts the tender portfolio file and checks that saving refuses to overwrite it.
 */
using Xunit;

namespace MileTo.Tests;

/// <summary>Schedule, floor summary, documents and dashboard: views the screens build from the open project.</summary>
public class JobsProjectViewsTests
{
    [Fact]
    public void Schedule_OfTheBudget_SpreadsEachChapterAndItsPartidasOverTheWeeks_AndIsKeptInTheProject()
    {
        using var backend = JobsKit.Backend();
        var session = backend.SmallProject();
        // Adds a second chapter with one partida that has no takeoff row.
        session.Itemizado.Add(new ItemizadoRow { Id = "2", Item = "2", EsTitulo = true, Descripcion = "Tableros" });
        session.Itemizado.Add(new ItemizadoRow { Id = "2.1", Item = "2.1", ParentId = "2", Descripcion = "Tablero general", Unidad = "un", Cantidad = 1m });

        // The generated chapters are stored in the project info, so the snapshot below carries
        // them.
        session.ProjectInfo.CronogramaCapitulos = ScheduleService.GenerateFromItemizado(session.Itemizado, 24);

        var rows = session.CreateSnapshot().Proyecto.CronogramaCapitulos;
        // 1.2 starts after 1.1 and names it as predecessor, and chapter 2 starts after chapter 1
        // and names it; the first partida of each chapter has no predecessor.
        Assert.Equal(new[] { ("1", 1, 10, ""), ("1.1", 1, 6, ""), ("1.2", 9, 2, "1.1"), ("2", 17, 5, "1"), ("2.1", 17, 5, "") },
            rows.Select(r => (r.ItemCode, r.SemanaInicio, r.DuracionSemanas, r.Predecesora)));
        // Incidence is the same for all three partidas, 100 / 3 rounded to 33.33, although their
        // costs differ.
        Assert.All(rows.Where(r => !r.EsTitulo), r => Assert.Equal(33.33m, r.PorcentajeIncidencia));
    }

    [Fact]
    public void FloorSummary_TotalsEachFloorsMaterialsFromItsZoneQuantities()
    {
        using var backend = JobsKit.Backend();
        var session = backend.SmallProject();
        session.ZonasProyecto.AddRange([new ZonaProyecto { Nombre = "Piso 1", Orden = 1 }, new ZonaProyecto { Nombre = "Piso 2", Orden = 2 }]);
        var takeoff = backend.Get<ICubicacionService>();
        var presenter = backend.Get<CubicacionPresenter>();
        var cable = takeoff.GetRowsForItem(session.Cubicacion, "1.1").Single();
        // One expression per zone: 40 m in Piso 1 and 60 m in Piso 2.
        cable.QtyExpressions = ["40", "60"];
        presenter.AfterRowEdited(cable);
        // The board has no expressions and is edited as it stands; it lands in Piso 1 only.
        presenter.AfterRowEdited(takeoff.GetRowsForItem(session.Cubicacion, "1.2").Single());

        var floors = new FloorSummaryService().GetSummary(BudgetVersionData.FromProjectFileData(session.Data), "manual");

        // Prices come back from UF (four decimals) at 40 000: the cable 1 004 a metre, the board 50 000.
        Assert.Equal(new[] { ("Piso 1", 2, 40m * 1_004m + 50_000m), ("Piso 2", 1, 60m * 1_004m) },
            floors.Select(f => (f.ZonaNombre, f.Materiales.Count, f.CostoTotalClp)));
        // floors[1] is Piso 2, whose single material is the 60 m of cable.
        Assert.Equal(("Conductores", 60m), (floors[1].Materiales[0].Categoria, floors[1].Materiales[0].Cantidad));
    }

    [Fact]
    public void Document_AddedAndRevised_IsKeptVigenteOnce_AndListedInTheOffer()
    {
        using var backend = JobsKit.Backend();
        var session = backend.SmallProject();
        var documents = backend.Get<IDocumentsWorkspaceService>();

        var revA = documents.AddNew("Plano");
        (revA.Codigo, revA.Revision, revA.Descripcion, revA.FechaDocumento) = ("IE-01", "A", "Planta alumbrado piso 1", new DateTime(2026, 2, 1));
        var revB = documents.Duplicate(revA);
        (revB.Revision, revB.FechaDocumento) = ("B", new DateTime(2026, 3, 1));
        // Marking B leaves A non-current, as the check after saving shows.
        documents.MarkVigente(revB);
        // Changes stay in the workspace until SaveChanges.
        Assert.Empty(session.AntecedentesTecnicos);
        documents.SaveChanges();

        Assert.Equal(new[] { ("A", false), ("B", true) }, session.AntecedentesTecnicos.Select(r => (r.Revision, r.EsVigente)));
        Assert.Equal((2, 2), (documents.Summarize().Total, documents.Summarize().Planos));
        // The filter matches the description text and the type, and revision B comes before A.
        Assert.Equal(new[] { "B", "A" }, documents.Filter("alumbrado", "Plano").Select(r => r.Revision));
        // Only the current revision is copied to the offer's plan list, so one plan is synced.
        Assert.Equal(1, documents.SyncPlanosToOffer());
        Assert.Equal(("IE-01", "B"), (session.ProjectInfo.OfertaPdf.Planos.Single().Codigo, session.ProjectInfo.OfertaPdf.Planos.Single().Revision));
    }

    [Fact]
    public void Dashboard_ExecutiveFigures_ComeFromTheBudgetAndTheReview()
    {
        using var backend = JobsKit.Backend();
        backend.SmallProject();

        var page = backend.Get<DashboardPresenter>().BuildPageState();

        var kpis = page.Executive.Kpis.ToDictionary(k => k.Title);
        Assert.Equal(page.Cost.TotalVentaUf, kpis["TOTAL VENTA"].MoneyValueUf);
        Assert.Equal(178_500m, page.Cost.TotalVentaUf);
        // Both partidas have priced takeoff rows, so both count as ready.
        Assert.Equal("2/2", kpis["PARTIDAS LISTAS"].TextValue);
        // The family factors left at 1.00 sell below cost: the review blocks and the risk is high.
        Assert.Equal((1, "ALTO"), (page.Alerts.BlockingCount, kpis["RIESGO OFERTA"].TextValue));
        // The top partidas are the cable at 100 000 and then the board at 50 000.
        Assert.Equal(new[] { ("1.1", 100_000m), ("1.2", 50_000m) }, page.Executive.TopPartidas.Take(2).Select(p => (p.Item, p.TotalUf)));
        // The curve point at 0 % variation equals the budget, and a 10 % rise in materials raises
        // the sale.
        Assert.Equal(page.Cost.TotalVentaUf, page.Executive.SensitivityCurve.Single(p => p.MaterialVariationPct == 0m).TotalVentaUf);
        Assert.True(page.Executive.SensitivityCurve.Single(p => p.MaterialVariationPct == 10m).TotalVentaUf > page.Cost.TotalVentaUf);
    }

    [Fact]
    public void TenderPortfolio_ThatCannotBeRead_IsNotOverwrittenByTheNextSave()
    {
        using var backend = JobsKit.Backend();
        var pipeline = backend.Get<ILicitacionPipelineService>();
        pipeline.Save(new LicitacionItem { Correlativo = "PEL-001-2026", Nombre = "Edificio Los Aromos" });
        // The portfolio lives in the user's local application data folder, not in a temporary
        // path, so it persists across runs.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MileTo", "cartera_licitaciones.json");
        // Dropping the last character after trimming leaves JSON that no longer parses.
        var broken = File.ReadAllText(path).TrimEnd()[..^1];
        File.WriteAllText(path, broken);

        Assert.ThrowsAny<System.Text.Json.JsonException>(() => pipeline.Save(new LicitacionItem { Correlativo = "PEL-002-2026", Nombre = "Bodega Sur" }));
        // The failed save left the corrupted text in place.
        Assert.Equal(broken, File.ReadAllText(path));
    }
}
