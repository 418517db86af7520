/*
 * Code-behind whose constructor only calls InitializeComponent to build the XAML-defined dashboard
 * section.
 */
using System.Windows;

namespace MileTo.Wpf.Features.Dashboard;

public partial class DashboardSensitivitySection
{
    public DashboardSensitivitySection() => InitializeComponent();
}
