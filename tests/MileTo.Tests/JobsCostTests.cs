/*
 * Checks the cost side of the JobsKit sample project. It covers the breakdown lines built from the
 * dashboard cost, a budget recalculation that keeps a frozen sale, and a labour projection that
 * seeds the EPP budget and feeds it into operating expenses. It also runs the economic calculation
 * service with its default configuration and with single hand-built concepts. Each test builds and
 * disposes its own backend, and the expected amounts are worked out from the inputs in the test.
 */
using Xunit;

namespace MileTo.Tests;

public class JobsCostTests
{
    [Fact]
    public void CostBreakdown_OfTheProject_ListsItsLinesFromTheBudget()
    {
        using var backend = JobsKit.Backend();
        var session = backend.SmallProject();

        var cost = backend.Get<DashboardPresenter>().BuildCost(session.Data);
        // Labels are cut at the first " (" so that any suffix in parentheses does not change the
        // dictionary key.
        var lines = CostoBreakdownLineBuilder.BuildLines(cost, session.ProjectInfo).ToDictionary(l => l.Label.Split(" (")[0], l => l.AmountUf);

        // Execution cost is the sum of the four lines before it: 85 000 + 4 250 + 45 000 + 20 000
        // = 154 250. The next figures are 14 % and 18 % of 109 250 and 3 % of 45 000. Added to 154
        // 250 they make 190 560.
        Assert.Equal((85_000m, 4_250m, 45_000m, 20_000m, 154_250m), (lines["Materiales"], lines["Ferretería"], lines["Equipos"], lines["Mano de obra"], lines["Costo de ejecución"]));
        // Overhead and profit on materials and labour (109 250), value added on equipment.
        Assert.Equal((15_295m, 19_665m, 1_350m, 190_560m), (lines["Gastos generales"], lines["Utilidades"], lines["VA sobre equipos"], lines["Costo total proyecto"]));
        Assert.Equal(lines["Total venta neto"] + lines["IVA"], lines["TOTAL VENTA"]);
    }

    [Fact]
    public void Budget_RecalculatedForAnEditedItem_KeepsItsFrozenSale()
    {
        using var backend = JobsKit.Backend();
        var session = backend.SmallProject();
        var budget = backend.Get<IBudgetCalculationService>();
        // Freezes the sale of item 1.1 at 120 000 for every calculation that uses these settings.
        var settings = new BudgetSettings { FrozenSalesByItemId = { ["1.1"] = 120_000m } };
        budget.CalculateBudget(session.Cubicacion, settings, null, session.Itemizado);

        // Marking the item dirty makes the second calculation recompute 1.1, and its frozen sale
        // must survive that.
        budget.MarkDirtyItem("1.1");
        var cost = budget.CalculateBudget(session.Cubicacion, settings, null, session.Itemizado);

        // Sums VentaClp over all origins of item 1.1, so the frozen amount must hold for the item
        // as a whole.
        Assert.Equal(120_000m, cost.Origenes.Where(o => o.ItemId == "1.1").Sum(o => o.VentaClp));
    }

    [Fact]
    public void LabourStaffing_IsProjectedOverTheWorkMonths_AndDrivesTheEppBudgetIntoOperatingExpenses()
    {
        using var backend = JobsKit.Backend();
        var session = backend.SmallProject();
        var data = session.Data;
        data.Proyecto.MoDuracionMeses = 3;
        data.MoDirecta.AddRange(
        [
            new MoDirectaRow { Cargo = "Maestro eléctrico", Dotacion = 2, SueldoMensualClp = 750_000m, DotacionMensual = [2, 2, 2] },
            new MoDirectaRow { Cargo = "Ayudante eléctrico", Dotacion = 2, SueldoMensualClp = 650_000m, DotacionMensual = [1, 2, 2] },
        ]);
        data.MoIndirecta.Add(new MoIndirectaRow { Cargo = "Supervisor de obra", Dotacion = 1, SueldoMensualClp = 1_200_000m, FraccionObra = 0.5m });

        var projection = CostoMoLaborProjectionBuilder.Build(data.MoDirecta, data.MoIndirecta, data.Proyecto.MoDuracionMeses);
        // Monthly totals use Dotacion: 2 × 750 000 and 2 × 650 000. Whole-work totals follow the
        // month-by-month staffing: 750 000 × 6 = 4 500 000 and 650 000 × (1 + 2 + 2) = 3 250 000.
        Assert.Equal(new[] { (1_500_000m, 3, 4_500_000m), (1_300_000m, 3, 3_250_000m) }, projection.Directa.Select(l => (l.TotalMensualClp, l.Meses, l.TotalObraClp)));
        // The supervisor counts at half: 1 200 000 × 0.5 = 600 000 a month, or 1 800 000 over
        // three months.
        Assert.Equal((600_000m, 1_800_000m), (projection.Indirecta[0].TotalMensualClp, projection.Indirecta[0].TotalObraClp));
        // 4 500 000 + 3 250 000 + 1 800 000 = 9 550 000.
        Assert.Equal(9_550_000m, projection.Totals.TotalObraClp);

        var drivers = EppBudgetData.ReadMoDrivers(data);
        Assert.Equal((3, 4, 1), (drivers.MesesObra, drivers.PromedioDirecto, drivers.DotacionIndirecta));
        var epp = EppBudgetData.CreateSeed(drivers.MesesObra, drivers.PromedioDirecto, drivers.DotacionIndirecta);
        data.Epp = epp;
        // The push is expected to succeed and to write the EPP grand total into operating-expense
        // category 3.5.
        Assert.True(EppBudgetData.PushToGoCategory(data, epp));

        // One direct kit per worker each 3 months; half an indirect kit (6-month cycle).
        Assert.Equal(4m * (6_900 + 5_050 + 2_800 + 4_490 + 1_180 + 180 + 1_980 + 170 + 990 + 720), epp.TotalDirecta);
        Assert.Equal(0.5m * (6_900 + 5_050 + 2_800 + 4_490 + 9_200 + 180 + 1_980 + 170 + 990 + 720), epp.TotalIndirecta);
        var go = data.GastosOperacionales.Single(c => c.Codigo == "3.5");
        Assert.Equal(epp.GranTotal, go.MontoClp);
        // The dashboard's operating-expense figure must equal the bridge's sum over the
        // categories, including the pushed one.
        Assert.Equal(ExcelCostosBridge.SumGastosOperacionalesClp(data.GastosOperacionales), backend.Get<DashboardPresenter>().BuildCost(data).GastosOperacionalesUf);
    }

    [Fact]
    public void EconomicCalculation_OfTheDirectCost_AppliesEachConceptOnItsBase()
    {
        using var backend = JobsKit.Backend();
        var economic = backend.Get<IEconomicCalculationService>();

        // A unit direct cost of 100 and a quantity of 10, run through the default concepts.
        var result = economic.Calculate(new EconomicInput { UnitDirectCost = 100m, PartidaQuantity = 10m, Config = EconomicConfig.CreateDefault() });

        Assert.Empty(result.Errors);
        var applied = result.ConceptsApplied.ToDictionary(c => c.Code, c => c.RoundedValue);
        // Contingency on direct + indirect (108), risk on the running subtotal, profit before tax, VAT on the net price.
        Assert.Equal((8m, 14m, 3.24m, 2.5048m, 22.9941m, 28.64m), (applied["INDIRECT"], applied["OVERHEAD"], applied["CONTINGENCY"], applied["RISK"], applied["PROFIT"], applied["VAT"]));
        // 150.7389 + 28.64 = 179.3789.
        Assert.Equal(179.3789m, result.FinalUnitPrice);
        // Withholding is one tenth of the final price and is not included in it.
        Assert.Equal(17.9379m, applied["WITHHOLDING"]);

        // Two concepts share Order 1, and the calculation is expected to report errors.
        var invalid = economic.Calculate(new EconomicInput { UnitDirectCost = 100m, Config = new EconomicConfig { Concepts = [new EconomicConcept { Code = "A", Order = 1, Value = 5 }, new EconomicConcept { Code = "B", Order = 1, Value = 5 }] } });
        Assert.NotEmpty(invalid.Errors);
    }

    [Fact]
    public void EconomicCalculation_OfAConceptLeftOutOfTheTotal_ReportsItWithoutRaisingThePrice()
    {
        using var backend = JobsKit.Backend();
        var config = new EconomicConfig { Concepts = [new EconomicConcept { Code = "OVERHEAD", Category = EconomicCategory.Overhead, CalculationBase = CalculationBase.DirectCost, Value = 14, Order = 1, AffectsFinalPrice = false }] };

        var result = backend.Get<IEconomicCalculationService>().Calculate(new EconomicInput { UnitDirectCost = 100m, PartidaQuantity = 10m, Config = config });

        // Overhead is still reported as 14 but stays out of the price, so the unit price stays 100
        // and the partida costs 100 × 10.
        Assert.Equal((14m, 100m, 1_000m), (result.Overhead, result.FinalUnitPrice, result.TotalPartidaCost));
    }

    [Fact]
    public void EconomicCalculation_OfAnAmountPerUnit_AddsThatAmountToTheUnitPrice()
    {
        using var backend = JobsKit.Backend();
        var config = new EconomicConfig { Concepts = [new EconomicConcept { Code = "FLETE", Category = EconomicCategory.Surcharge, CalculationType = CalculationType.AmountPerUnit, Value = 5, Order = 1 }] };

        var result = backend.Get<IEconomicCalculationService>().Calculate(new EconomicInput { UnitDirectCost = 100m, PartidaQuantity = 10m, Config = config });

        // The 5 per unit is added as an amount, not as a percentage: 105 × 10 = 1 050.
        Assert.Equal((5m, 105m, 1_050m), (result.TotalSurcharges, result.FinalUnitPrice, result.TotalPartidaCost));
    }
}
