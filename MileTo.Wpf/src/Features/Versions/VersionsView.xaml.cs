using System.Windows.Controls;

namespace MileTo.Wpf.Features.Versions;

/// <summary>
/// Versiones del proyecto: historial de snapshots y comparador diff. Todo el estado vive en
/// <see cref="VersionsViewModel"/>, asignado como DataContext por la fábrica de páginas.
/// </summary>
public partial class VersionsView : UserControl
{
    public VersionsView()
    {
        InitializeComponent();
    }
}
