/*
 * Code-behind for a dashboard section control that only loads its XAML.
 */
using System.Windows.Controls;

namespace MileTo.Wpf.Features.Dashboard;

public partial class DashboardKeyFiguresSection : UserControl
{
    public DashboardKeyFiguresSection()
    {
        InitializeComponent();
    }
}
