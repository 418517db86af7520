using System.Windows.Controls;

namespace MileTo.Wpf.Infrastructure;

/// <summary>Paso de AvPág/RePág en las grillas: tantas filas como caben a la vista.</summary>
public static class GlobalPageNavigationHandler
{
    /// <summary>Altura de fila supuesta mientras la grilla no tiene filas medidas.</summary>
    private const double FallbackRowHeight = 22;

    /// <summary>Filas visibles en el área de la grilla (al menos 1).</summary>
    public static int GetPageRowCount(DataGrid grid)
    {
        ArgumentNullException.ThrowIfNull(grid);
        var scrollViewer = FindScrollViewer(grid);
        if (scrollViewer is null || scrollViewer.ViewportHeight <= 0)
            return 1;

        // With item scrolling (virtualized grids) the viewport is already measured in rows.
        if (scrollViewer.CanContentScroll)
            return Math.Max(1, (int)Math.Floor(scrollViewer.ViewportHeight));

        var rowHeight = !double.IsNaN(grid.RowHeight) && grid.RowHeight > 0
            ? grid.RowHeight
            : MeasuredRowHeight(grid);
        return Math.Max(1, (int)Math.Floor(scrollViewer.ViewportHeight / rowHeight));
    }

    private static double MeasuredRowHeight(DataGrid grid)
    {
        for (var i = 0; i < grid.Items.Count; i++)
        {
            if (grid.ItemContainerGenerator.ContainerFromIndex(i) is DataGridRow { ActualHeight: > 0 } row)
                return row.ActualHeight;
        }

        return grid.MinRowHeight > 0 ? grid.MinRowHeight : FallbackRowHeight;
    }

    private static ScrollViewer? FindScrollViewer(System.Windows.DependencyObject root)
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is ScrollViewer viewer)
                return viewer;
            var nested = FindScrollViewer(child);
            if (nested is not null)
                return nested;
        }

        return null;
    }
}
