/*
 * Immutable card for one starting template on the landing page. DashboardLandingCoordinator fills
 * its fields and a command that starts a new project from the card's template id.
 */
using System.Windows.Input;
using System.Windows.Media;

namespace MileTo.Wpf.Features.Dashboard;

public sealed class DashboardTemplateCardVm
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string NormaSec { get; init; } = "";
    public string Description { get; init; } = "";
    public string Icon { get; init; } = "";
    public Brush AccentBrush { get; init; } = DashboardKpiBrushes.Blue;
    public Brush AccentSoftBrush { get; init; } = DashboardKpiBrushes.BlueSoft;
    public ICommand? UseTemplateCommand { get; init; }
}
