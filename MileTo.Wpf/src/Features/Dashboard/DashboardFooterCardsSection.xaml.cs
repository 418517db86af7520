/*
 * Code-behind that only loads the footer cards section's XAML layout.
 */
using System.Windows.Controls;

namespace MileTo.Wpf.Features.Dashboard;

public partial class DashboardFooterCardsSection : UserControl
{
    public DashboardFooterCardsSection()
    {
        InitializeComponent();
    }
}
