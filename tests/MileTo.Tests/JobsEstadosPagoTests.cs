/*
 * Checks a payment statement. The budgeted amounts per partida come from the itemizado page state,
 * and the advances already billed are accumulated from the stored monthly rows. The month's
 * advance is billed against what remains, with advance recovery, retention and VAT applied to the
 * month's work. The KPIs read the same monthly rows.
 */
using Xunit;

namespace MileTo.Tests;

public class JobsEstadosPagoTests
{
    [Fact]
    public void PaymentStatement_ForAMonth_BillsTheMonthsAdvanceOnTheBudgetedAmounts()
    {
        using var backend = JobsKit.Backend();
        var session = backend.SmallProject();
        var page = backend.Get<IItemizadoWorkspaceService>().BuildPageState(backend.Get<ItemizadoPresenter>(), session);
        // Title rows are left out, so only the cable and the board are billed.
        var partidas = page.Rows.Where(r => !r.EsTitulo).Select(r => new EstadoPagoPartidaInput(r.Id, r.Item, r.Descripcion, r.TotalUf, r.Unidad, r.Cantidad, r.UnitPriceUf)).ToList();
        // The net sale (150 000 CLP) is shared by weight: the cable 100 000, the board 50 000, in UF at 40 000.
        Assert.Equal(new[] { ("1.1", 2.5m), ("1.2", 1.25m) }, partidas.Select(p => (p.Id, p.Monto)));

        var config = new EstadoPagoConfig { Anio = 2026, MesInicio = 3, AnticipoPct = 10m, RetencionPct = 5m, IvaPct = 19m };
        // March bills 40 % of the cable and the whole board, so the amount before April is 0.4 ×
        // 2.5 + 1.25 = 2.25 UF.
        session.EstadoPagoMeses.Add(new EstadoPagoMesRow { Id = EstadoPagoMesRow.BuildId(2026, 3), Anio = 2026, Mes = 3, Estado = "pago", AvancesPorItem = { ["1.1"] = 40m, ["1.2"] = 100m } });
        var april = new Dictionary<string, decimal> { ["1.1"] = 80m };

        var before = EstadoPagoCalculator.BuildAcumulado(session.EstadoPagoMeses, 2026, 3);
        // The requested 80 % is capped at the 60 % the cable still has left: 0.6 × 2.5 = 1.5 UF.
        var month = EstadoPagoCalculator.CalcularMes(partidas, before, april, config);

        // April can bill only the cable's remaining 60 %.
        var cable = month.Filas.Single(p => p.ItemId == "1.1");
        Assert.Equal((40m, 60m, 100m, 1.5m), (cable.AvanceAnterior, cable.AvanceMes, cable.AcumPct, cable.MontoMes));
        var t = month.Totales;
        Assert.Equal((1.5m, 2.25m, 3.75m, 100m), (t.TrabajoMes, t.AcumAntes, t.Acum, t.PctAcum));
        // Advance recovered: 10 % of the month's work; retention 5 %; VAT on the rest.
        Assert.Equal((0.15m, 0.075m, 1.275m, 1.275m * 1.19m), (t.RecuperoMes, t.RetencionMes, t.Neto, t.Total));
        // Accumulating through April still finds only March's row: one paid month, 2.25 UF billed,
        // and 3.75 − 2.25 = 1.5 UF left.
        var kpis = EstadoPagoCalculator.BuildKpis(partidas, EstadoPagoCalculator.BuildAcumulado(session.EstadoPagoMeses, 2026, 4), session.EstadoPagoMeses, config);
        Assert.Equal((1, 2.25m, 1.5m), (kpis.Pagados, kpis.Acumulado, kpis.Saldo));
    }
}
