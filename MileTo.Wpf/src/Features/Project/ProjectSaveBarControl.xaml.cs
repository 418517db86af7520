/*
 * Code-behind for the project save bar; it only loads its XAML.
 */
namespace MileTo.Wpf.Features.Project;

public partial class ProjectSaveBarControl
{
    public ProjectSaveBarControl()
    {
        InitializeComponent();
    }
}
