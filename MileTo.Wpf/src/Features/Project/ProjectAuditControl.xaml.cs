/*
 * WPF user control whose constructor only loads its companion XAML markup through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace MileTo.Wpf.Features.Project;

public partial class ProjectAuditControl : UserControl
{
    public ProjectAuditControl()
    {
        InitializeComponent();
    }
}
