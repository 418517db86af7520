/*
 * Header control whose tour handler starts the versions tour, hosted on the nearest enclosing
 * VersionsView or, if none is found, on the control itself.
 */
using System.Windows;
using System.Windows.Controls;
using MileTo.Wpf.Controls.Tour;

namespace MileTo.Wpf.Features.Versions
{
    public partial class VersionsHeaderControl : UserControl
    {
        public VersionsHeaderControl()
        {
            InitializeComponent();
        }

        private void OnStartTourClicked(object sender, RoutedEventArgs e)
        {
            var host = TourEngine.FindVisualParent<VersionsView>(this) as FrameworkElement ?? this;
            TourEngine.StartTour(host, TourCatalog.VersionsTour);
        }
    }
}
