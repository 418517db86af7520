/*
 * Groups the percentage rates and the flag for including IVA in the total into one immutable
 * struct with value equality.
 */
namespace MileTo.Wpf.Features.Dashboard;

public readonly record struct DashboardWaterfallPolicy(
    decimal RiesgoPct,
    decimal GastosGeneralesPct,
    decimal UtilidadPct,
    decimal ValorAgregadoPct,
    decimal DescuentoPct,
    decimal IvaPct,
    bool IncluirIvaEnTotal);
