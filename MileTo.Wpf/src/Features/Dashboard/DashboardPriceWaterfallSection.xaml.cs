/*
 * Code-behind for the dashboard's price waterfall user control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace MileTo.Wpf.Features.Dashboard;

public partial class DashboardPriceWaterfallSection : UserControl
{
    public DashboardPriceWaterfallSection()
    {
        InitializeComponent();
    }
}
