/*
 * Hosts the project screen: each Loaded event calls the view model's Load, and navigation contexts
 * select a section on it.
 */
using System.Windows.Controls;

namespace MileTo.Wpf.Features.Project;

public partial class ProjectView : UserControl
{
    public ProjectView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            if (DataContext is ProjectViewModel vm)
            {
                vm.Load();
            }
        };
    }

    public void ApplyNavContext(ProjectNavigationContext context)
    {
        // Does nothing until DataContext is a ProjectViewModel.
        if (DataContext is ProjectViewModel vm)
        {
            vm.SelectSection(context.Section);
        }
    }
}
