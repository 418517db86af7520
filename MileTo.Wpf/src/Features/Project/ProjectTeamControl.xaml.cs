/*
 * Code-behind for the project team control; it only loads its XAML.
 */
namespace MileTo.Wpf.Features.Project;

public partial class ProjectTeamControl
{
    public ProjectTeamControl()
    {
        InitializeComponent();
    }
}
