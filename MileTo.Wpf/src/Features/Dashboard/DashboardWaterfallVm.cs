/*
 * Holds a waterfall chart's rows, axis labels, grid lines and canvas size as init-only values, and
 * its collections default to empty arrays.
 */
using System.Collections.Generic;

namespace MileTo.Wpf.Features.Dashboard;

public sealed class DashboardWaterfallVm
{
    public IReadOnlyList<DashboardWaterfallRowVm> Rows { get; init; } = System.Array.Empty<DashboardWaterfallRowVm>();
    /// <summary>
    /// A single shared instance that uses every default.
    /// </summary>
    public static DashboardWaterfallVm Empty { get; } = new();
    public string Subtitle { get; init; } = "";
    public double CanvasWidth { get; init; } = 900;
    public double CanvasHeight { get; init; } = 360;
    public IReadOnlyList<DashboardWaterfallAxisVm> AxisLabels { get; init; } = System.Array.Empty<DashboardWaterfallAxisVm>();
    public IReadOnlyList<DashboardWaterfallGridVm> GridLines { get; init; } = System.Array.Empty<DashboardWaterfallGridVm>();
    /// <summary>
    /// By default the plot bottom sits 20 units above the 360 canvas height, and the axis top sits
    /// 6 units below the plot bottom.
    /// </summary>
    public double PlotBottom { get; init; } = 340;
    public double AxisTop { get; init; } = 346;
}
