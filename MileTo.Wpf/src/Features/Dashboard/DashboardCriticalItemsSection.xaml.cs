using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MileTo.Wpf.Features.Dashboard;

public partial class DashboardCriticalItemsSection : UserControl
{
    public DashboardCriticalItemsSection()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Ejecuta la acción de abrir la partida seleccionada en la rejilla de riesgo
    /// al hacer doble clic.
    /// </summary>
    private void OnTopPartidaDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The handler only acts when the grid's selection is a DashboardPartidaVm, so
        // double-clicking a header or an empty area with nothing selected does nothing.
        if (sender is DataGrid grid && grid.SelectedItem is DashboardPartidaVm item)
        {
            if (this.DataContext is DashboardViewModel vm && vm.GoToPartidaCommand.CanExecute(item))
            {
                vm.GoToPartidaCommand.Execute(item);
            }
        }
    }
    
    /// <summary>
    /// Se dispara al girar la rueda estando posicionado sobre la rejilla.
    /// Reenvía el desplazamiento al ScrollViewer contenedor en lugar de dejarlo en el DataGrid interno.
    /// </summary>
    private void OnDataGridPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!e.Handled)
        {
            // The event is marked handled before a ScrollViewer is searched for, so the grid never
            // scrolls itself, even when no ancestor is found.
            e.Handled = true;
            // The search starts from this control rather than from the grid, which skips the
            // DataGrid's own internal ScrollViewer.
            var scrollViewer = MileTo.Wpf.Infrastructure.VisualTreeHelperSafe.FindAncestor<ScrollViewer>(this);
            if (scrollViewer != null)
            {
                // A new MouseWheel event is raised on the outer viewer so the page scrolls by the
                // same delta the user turned.
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = UIElement.MouseWheelEvent,
                    Source = sender
                };
                scrollViewer.RaiseEvent(eventArg);
            }
        }
    }
}
