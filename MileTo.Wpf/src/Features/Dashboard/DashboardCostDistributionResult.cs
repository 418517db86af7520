/*
 * Carries a cost split: four GridLength widths for the dashboard's layout, plus the per-share
 * items.
 */
using System.Windows;

namespace MileTo.Wpf.Features.Dashboard;

public sealed record DashboardCostDistributionResult(
    GridLength MaterialShareWidth,
    GridLength LaborShareWidth,
    GridLength GoShareWidth,
    GridLength MarginShareWidth,
    IReadOnlyList<DashboardCostShareVm> Items);
