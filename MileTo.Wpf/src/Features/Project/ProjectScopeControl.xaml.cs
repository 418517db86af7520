/*
 * Code-behind for the project scope control; it only loads its XAML.
 */
namespace MileTo.Wpf.Features.Project;

public partial class ProjectScopeControl
{
    public ProjectScopeControl()
    {
        InitializeComponent();
    }
}
