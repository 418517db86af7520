/*
 * Code-behind for the Pareto section plus the ABC summary it displays.
 * DashboardParetoSummary.Calculate groups partidas by their Pareto class and sums their share
 * percentages per class. It then turns those shares into CLP and UF portions of the direct cost,
 * and the badge and hint properties format the results for binding.
 */
using System.Windows.Controls;

namespace MileTo.Wpf.Features.Dashboard;

public partial class DashboardParetoSection : UserControl
{
    public DashboardParetoSection()
    {
        InitializeComponent();
    }
}

public sealed class DashboardParetoSummary
{
    /// <summary>
    /// Shared all-zero instance, returned for null or empty input or a non-positive direct cost.
    /// HasData is false for it.
    /// </summary>
    public static DashboardParetoSummary Empty { get; } = new();

    public int CountA { get; init; }
    public int CountB { get; init; }
    public int CountC { get; init; }
    public decimal CostA_Clp { get; init; }
    public decimal CostB_Clp { get; init; }
    public decimal CostC_Clp { get; init; }
    public decimal CostA_Uf { get; init; }
    public decimal CostB_Uf { get; init; }
    public decimal CostC_Uf { get; init; }
    public double PctA { get; init; }
    public double PctB { get; init; }
    public double PctC { get; init; }
    public bool HasData => CountA + CountB + CountC > 0;
    public string BadgeA => $"Tipo A: {PctA:N1}% ({CountA})";
    public string BadgeB => $"Tipo B: {PctB:N1}% ({CountB})";
    public string BadgeC => $"Tipo C: {PctC:N1}% ({CountC})";
    public string SummaryHint => CountA <= 0
        ? "Sin partidas críticas"
        : $"80% del costo concentrado en {CountA} partida(s) críticas Tipo A";

    public static DashboardParetoSummary Calculate(IEnumerable<DashboardPartidaVm>? partidas, decimal directCostClp, decimal valorUf)
    {
        if (partidas == null) return Empty;
        // Materialized once so the count check and the loop do not enumerate the source twice.
        var list = partidas.ToList();
        if (list.Count == 0 || directCostClp <= 0m) return Empty;

        var countA = 0;
        var countB = 0;
        var countC = 0;
        double pctA = 0.0;
        double pctB = 0.0;
        double pctC = 0.0;

        foreach (var p in list)
        {
            // Anything that is not class A or B is counted as C.
            switch (p.ParetoClass)
            {
                case "A":
                    countA++;
                    pctA += p.SharePct;
                    break;
                case "B":
                    countB++;
                    pctB += p.SharePct;
                    break;
                default:
                    countC++;
                    pctC += p.SharePct;
                    break;
            }
        }

        // Costs come from the summed shares, not from partida totals: a direct cost of 1,000,000
        // with pctA 62.5 gives 625,000 for class A. Math.Round with no mode rounds halves to even.
        var costAClp = Math.Round(directCostClp * (decimal)(pctA / 100.0), 0);
        var costBClp = Math.Round(directCostClp * (decimal)(pctB / 100.0), 0);
        var costCClp = Math.Round(directCostClp * (decimal)(pctC / 100.0), 0);

        return new DashboardParetoSummary
        {
            CountA = countA,
            CountB = countB,
            CountC = countC,
            CostA_Clp = costAClp,
            CostB_Clp = costBClp,
            CostC_Clp = costCClp,
            CostA_Uf = PriceConversion.ClpToUf(costAClp, valorUf),
            CostB_Uf = PriceConversion.ClpToUf(costBClp, valorUf),
            CostC_Uf = PriceConversion.ClpToUf(costCClp, valorUf),
            PctA = pctA,
            PctB = pctB,
            PctC = pctC
        };
    }
}
