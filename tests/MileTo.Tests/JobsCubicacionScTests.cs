/*
 * Checks the SC takeoff path from end to end. A distribution board with two circuits is added to
 * the session, and its load table is computed from the circuits' fixtures. The board list is then
 * aggregated into material totals, and those totals are written into the itemizado as partida
 * "C.SC", with takeoff rows priced from the project's materials. The final cost breakdown must
 * show these rows under the "Cubicación" origin, next to the small project's own rows.
 */
using Xunit;

namespace MileTo.Tests;

public class JobsCubicacionScTests
{
    [Fact]
    public void Circuits_GiveTheirLoadTable_AndTheirMaterialsReachTheBudget()
    {
        using var backend = JobsKit.Backend();
        var session = backend.SmallProject();
        // Circuit 1 is type "A" with four 18 W luminaires, so 4 × 18 = 72 W. Circuit 2 is type "E"
        // with four sockets, which the engine rates at 1 200 W in all.
        var board = new CuadroCargaSCRow { Nombre = "TDA SC", Circuitos =
        [
            new CircuitoSCRow { Numero = 1, Tipo = "A", Descripcion = "Alumbrado hall", MetrosTuberia = 20m, Artefactos = [new ArtefactoSCRow { Nombre = "LUMINARIA LED 18W", Cantidad = 4m }] },
            new CircuitoSCRow { Numero = 2, Tipo = "E", Descripcion = "Enchufes sala", MetrosTuberia = 15m, Artefactos = [new ArtefactoSCRow { Nombre = "ENCH D10", Cantidad = 4m }] },
        ] };
        session.CubicacionSC.Add(board);

        var load = CuadroCargasSecEngine.CalculateTableroSummary(board);
        Assert.Equal(new[] { ("R", 72m, 0.4m, "1x10A Curva C"), ("S", 1_200m, 5.9m, "1x16A Curva C") },
            load.Circuitos.Select(c => (c.Fase, c.PotenciaW, c.CorrienteA, c.Disyuntor)));
        // Totals are in kW to two decimals: 72 + 1 200 = 1 272 W gives 1.27, phase R with 72 W
        // gives 0.07, phase S gives 1.2, and phase T has no circuit.
        Assert.Equal((1.27m, 0.07m, 1.2m, 0m), (load.PotenciaTotalInstaladaKw, load.PotenciaFaseRKw, load.PotenciaFaseSKw, load.PotenciaFaseTKw));

        var totals = CubicacionSCEngine.Aggregate(session.CubicacionSC, session.CubicacionScConfig);
        session.Materiales.AddRange(
        [
            new MaterialRow { Codigo = "CON-4", Descripcion = "CONDUCTOR H07V-U 4mm2", Unidad = "m", MatClp = 600m },
            new MaterialRow { Codigo = "TUB-20", Descripcion = "TUBERIA PVCLH 20mm", Unidad = "m", MatClp = 400m },
        ]);
        var sent = CubicacionSCBudgetService.Apply(totals, session.CubicacionSC, session.CubicacionScConfig, session.Itemizado, session.Cubicacion, session.Materiales);

        // Six materials are aggregated, but only the two whose descriptions match a project
        // material get a price; the other four reach the itemizado unpriced.
        Assert.Equal((6, 2, 4), (sent!.TotalMateriales, sent.ConPrecio, sent.SinPrecio));
        var partida = session.Itemizado.Single(i => i.Item == "C.SC");
        var rows = session.Cubicacion.Where(c => c.ItemId == partida.Id).ToDictionary(c => c.Descripcion);
        // The 105 conductor metres stand against 35 pipe metres (20 + 15), three to one here.
        Assert.Equal(("CON-4", 105m, 600m), (rows["CONDUCTOR H07V-U 4mm2"].Codigo, rows["CONDUCTOR H07V-U 4mm2"].Cantidad, rows["CONDUCTOR H07V-U 4mm2"].MatClp));
        Assert.Equal((35m, 4m, 2m), (rows["TUBERIA PVCLH 20mm"].Cantidad, rows["TUBERIA FLEXIBLE 20mm"].Cantidad, rows["CAJA 100X65"].Cantidad));
        var budget = backend.Get<ItemizadoPresenter>().BuildCostBreakdown();
        // The small project contributes 100 × 850 = 85 000 of cable and 45 000 for the board; the
        // SC rows add only what has a price, 105 × 600 and 35 × 400.
        Assert.Equal(85_000m + 45_000m + 105 * 600m + 35 * 400m, budget.Origenes.Where(o => o.Origen == "Cubicación").Sum(o => o.MaterialesUf + o.EquiposUf));
    }
}
