/*
 * Checks the purchase list and the material request control, both fed by the small project's
 * takeoff rows and materials. Purchase quantities are the takeoff totals per material code, grown
 * by a tolerance percentage, and the control compares those totals with the requests summed per
 * code.
 */
using Xunit;

namespace MileTo.Tests;

public class JobsMaterialsTests
{
    [Fact]
    public void PurchaseList_OfTheBudget_AddsTheToleranceAndShowsWhereEachMaterialIsUsed()
    {
        using var backend = JobsKit.Backend();
        var session = backend.SmallProject();
        var purchases = backend.Get<IPurchaseListService>();

        // With a 10 % tolerance, 100 m of cable becomes 110 m, and 110 × 850 = 93 500; one board
        // becomes 1.1, and 1.1 × 45 000 = 49 500.
        var list = purchases.Build(session.Cubicacion, session.Materiales, 10m);

        Assert.Equal(new[] { ("CAB-25", 110m, 93_500m), ("TAB-12", 1.1m, 49_500m) }, list.Select(r => (r.Codigo, r.CantidadCompra, r.TotalCompraClp)));
        // The lowercase code still finds CAB-25, and its single row uses all 100 m.
        var usage = Assert.Single(purchases.GetMaterialUsage("cab-25", session.Cubicacion, session.Itemizado));
        Assert.Equal(("1.1", "Cable 2,5 mm2", 100m, 100m), (usage.ItemNumber, usage.ItemDescripcion, usage.Cantidad, usage.Porcentaje));
    }

    [Fact]
    public void PurchaseList_WithAFlatTolerance_AddsItAndKeepsTheRowOverrides()
    {
        using var backend = JobsKit.Backend();
        var session = backend.SmallProject();
        // A per-row override of zero keeps the board at its takeoff quantity.
        var overrides = new Dictionary<string, decimal> { ["TAB-12"] = 0m };

        var list = backend.Get<IPurchaseListService>().Build(session.Cubicacion, session.Materiales, overrides, useCategoryDefaults: false, toleranciaPct: 10m);

        Assert.Equal(new[] { ("CAB-25", 110m), ("TAB-12", 1m) }, list.Select(r => (r.Codigo, r.CantidadCompra)));
    }

    [Fact]
    public void MaterialsRequest_IsControlledAgainstTheBudgetedQuantities()
    {
        using var backend = JobsKit.Backend();
        var session = backend.SmallProject();
        var control = backend.Get<IMaterialControlService>();
        session.Solicitudes.AddRange(
        [
            new SolicitudItemRow { Codigo = "CAB-25", Descripcion = "Cable THHN 2,5 mm2", Unidad = "m", Cantidad = 60m, SolicitudCodigo = "SM 1", SolicitadoPor = "Jefe de obra" },
            new SolicitudItemRow { Codigo = "CAB-25", Descripcion = "Cable THHN 2,5 mm2", Unidad = "m", Cantidad = 60m, SolicitudCodigo = "SM 2" },
            new SolicitudItemRow { Descripcion = "Huincha aisladora", Cantidad = 3m, SolicitudCodigo = "SM 2" },
        ]);

        // The budgeted quantity with a 5 % tolerance is 100 × 1.05 = 105 m of cable.
        var rows = control.Build(session.Cubicacion, session.Materiales, session.Solicitudes, 5m).ToDictionary(r => r.Codigo);

        var cable = rows["CAB-25"];
        // Two requests of 60 give 120, which is 15 over the 105 budgeted, with nothing pending.
        Assert.Equal((105m, 120m, 0m, 15m, true), (cable.CantidadCubicada, cable.CantidadSolicitada, cable.CantidadPendiente, cable.CantidadExceso, cable.TieneSobrepedido));
        // The first request leaves the total at 60, under budget; the second carries it past 105.
        Assert.Equal(new[] { ("SM 1", false), ("SM 2", true) }, cable.Solicitudes.Select(s => (s.SolicitudCodigo, s.ProvocoExceso)));
        Assert.Equal("Sin pedir", rows["TAB-12"].EstadoControl);
        // A request without a code is keyed by its description in upper case and flagged as
        // unbudgeted.
        Assert.StartsWith("⚠️ No presupuestado", rows["HUINCHA AISLADORA"].EstadoControl);
        var summary = control.GetSummary(rows.Values.ToList());
        // Budgeted is 105 + 1.05 for the board, and requested is 120 + 3. Two of the rows count as
        // over-requested and one as pending.
        Assert.Equal((106.05m, 123m, 2, 1), (summary.TotalCubicado, summary.TotalSolicitado, summary.CantidadSobrepedidos, summary.CantidadPendientes));
    }
}
