/*
 * Immutable view models for the landing page's summary metric cards and recent-project rows.
 * DashboardLandingCoordinator fills them with text, status brushes and the commands each row binds
 * to.
 */
using System.Windows.Input;
using System.Windows.Media;

namespace MileTo.Wpf.Features.Dashboard;

public sealed class DashboardMetricVm
{
    public string Title { get; init; } = "";
    public string Value { get; init; } = "";
    public string Caption { get; init; } = "";
    public Brush AccentBrush { get; init; } = DashboardKpiBrushes.Blue;
    public Brush AccentSoftBrush { get; init; } = DashboardKpiBrushes.BlueSoft;
}

public sealed class DashboardRecentProjectVm
{
    public string Name { get; init; } = "";
    public string Path { get; init; } = "";
    /// <summary>
    /// Returns Path unchanged as a separate binding target.
    /// </summary>
    public string DisplayPath => Path;
    public string StatusText { get; init; } = "";
    public string StatusCaption { get; init; } = "";
    public string DisplayDate { get; init; } = "";
    public bool IsMissing { get; init; }
    public bool IsPinned { get; init; }
    public DashboardProjectStateKind StateKind { get; init; }
    public ICommand? OpenCommand { get; init; }
    public ICommand? OpenFolderCommand { get; init; }
    public ICommand? CopyPathCommand { get; init; }
    public ICommand? TogglePinCommand { get; init; }
    public ICommand? RemoveRecentCommand { get; init; }
    public Brush AccentBrush { get; init; } = DashboardKpiBrushes.Blue;
    public Brush AccentSoftBrush { get; init; } = DashboardKpiBrushes.BlueSoft;
    /// <summary>
    /// BuildRecentProject sets this to the same brush as AccentBrush, so the status text and the
    /// accent share one color.
    /// </summary>
    public Brush StatusForeground { get; init; } = DashboardKpiBrushes.Blue;
}
