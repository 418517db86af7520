using System.Windows.Controls;

namespace MileTo.Wpf.Infrastructure;

/// <summary>Selección de filas en las grillas con comportamiento de planilla.</summary>
public static class DataGridSelection
{
    /// <summary>
    /// Deja <paramref name="item"/> como única fila seleccionada, con la celda actual en
    /// <paramref name="column"/> y visible en pantalla.
    /// </summary>
    public static void SeleccionarFila(DataGrid grid, object item, DataGridColumn? column)
    {
        ArgumentNullException.ThrowIfNull(grid);
        if (item is null)
            return;

        if (grid.SelectionUnit == DataGridSelectionUnit.FullRow)
        {
            grid.SelectedItem = item;
        }
        else
        {
            grid.SelectedCells.Clear();
            if (column is not null)
                grid.SelectedCells.Add(new DataGridCellInfo(item, column));
            if (grid.SelectionUnit == DataGridSelectionUnit.CellOrRowHeader)
                grid.SelectedItem = item;
        }

        if (column is not null)
            grid.CurrentCell = new DataGridCellInfo(item, column);
        grid.ScrollIntoView(item, column);
    }
}
