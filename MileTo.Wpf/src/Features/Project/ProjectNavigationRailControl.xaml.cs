/*
 * Code-behind for the project navigation rail; it only loads its XAML.
 */
namespace MileTo.Wpf.Features.Project;

public partial class ProjectNavigationRailControl
{
    public ProjectNavigationRailControl()
    {
        InitializeComponent();
    }
}
