/*
 * Code-behind for the floor summary view; it only initializes its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace MileTo.Wpf.Features.FloorSummary
{
    public partial class FloorSummaryView : UserControl
    {
        public FloorSummaryView()
        {
            InitializeComponent();
        }
    }
}
