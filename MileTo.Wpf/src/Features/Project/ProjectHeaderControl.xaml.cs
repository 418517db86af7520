/*
 * Code-behind for the project header, whose tour button starts the project guided tour on this
 * control.
 */
using MileTo.Wpf.Controls.Tour;

namespace MileTo.Wpf.Features.Project;

public partial class ProjectHeaderControl
{
    public ProjectHeaderControl()
    {
        InitializeComponent();
    }

    private void OnStartTourClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        TourEngine.StartTour(this, TourCatalog.ProjectTour);
    }
}
