using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MileTo.Wpf.Controls;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

public partial class CubicacionView : System.Windows.Controls.UserControl, IInGridSearchable
{
    /// <summary>
    /// Pulls focus into the cell of <paramref name="row"/> at the requested Sector
    /// slot. Falls back to the first visible editable column when the slot is out
    /// of range or hidden. No-ops when the row / column cannot be located.
    /// </summary>
    private void FocusSectorColumn(object? row, int slot)
    {
        // Deferred at Input priority so the row and sector columns exist before the lookup runs;
        // by then the row may have left the grid, so it is looked up again inside the callback.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            if (row is null || _sectorColumns.Count == 0)
            {
                return;
            }

            DataGridColumn? column;
            if (slot >= 0
                && slot < _sectorColumns.Count
                && _sectorColumns[slot].Visibility == System.Windows.Visibility.Visible)
            {
                column = _sectorColumns[slot];
            }
            else
            {
                // A hidden or out-of-range slot falls back to the first visible editable sector
                // column, then to any visible sector column, so focus still lands in the sector
                // area.
                column = _sectorColumns.FirstOrDefault(
                             c => c.Visibility == System.Windows.Visibility.Visible && !c.IsReadOnly)
                         ?? _sectorColumns.FirstOrDefault(
                             c => c.Visibility == System.Windows.Visibility.Visible);
            }

            if (column is null)
            {
                return;
            }

            // IndexOf returns -1 when the row is not in the grid's current items, and focus is
            // then skipped.
            var rowIndex = ResourceGrid.Items.IndexOf(row);
            if (rowIndex >= 0)
            {
                DataGridExcelNavigation.FocusCell(ResourceGrid, rowIndex, column);
            }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void HandleFocusCubicacionZone(CubicacionRowVm? row)
    {
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            if (row is null)
            {
                return;
            }

            // Focus goes to the grid before the cell is chosen, so keyboard focus is inside the
            // grid even when no column is found.
            ResourceGrid.Focus();
            var rowIndex = ResourceGrid.Items.IndexOf(row);
            if (rowIndex < 0)
            {
                return;
            }

            // Column order is: a sector column in matrix mode, then Cantidad if visible, then the
            // first visible editable column, then any visible column.
            DataGridColumn? column = null;
            if (Vm.IsSectorMatrixMode && _sectorColumns.Count > 0)
            {
                column = _sectorColumns.FirstOrDefault(
                             c => c.Visibility == System.Windows.Visibility.Visible && !c.IsReadOnly)
                         ?? _sectorColumns.FirstOrDefault(
                             c => c.Visibility == System.Windows.Visibility.Visible);
            }

            column ??= CantidadColumn is { Visibility: System.Windows.Visibility.Visible } ? CantidadColumn : null;
            column ??= ResourceGrid.Columns.FirstOrDefault(
                           c => c.Visibility == System.Windows.Visibility.Visible && !c.IsReadOnly)
                       ?? ResourceGrid.Columns.FirstOrDefault(
                           c => c.Visibility == System.Windows.Visibility.Visible);

            if (column is not null)
            {
                MileTo.Wpf.Infrastructure.DataGridExcelNavigation.FocusCell(ResourceGrid, rowIndex, column);
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Safely attempts to focus the grid cell in edit mode for the first item.
    /// Uses Excel-like navigation: first row, first editable column.
    /// </summary>
    public void FocusFirstGridCell()
    {
        // Deferred at Loaded priority so the grid items and columns are in place when this runs.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            // Always check UI state, not VM conditions
            if (ResourceGrid.IsKeyboardFocusWithin)
            {
                return; // User is typing somewhere in grid
            }

            // With an empty grid there is no cell to target, but the grid still takes keyboard
            // focus.
            if (ResourceGrid.Items.Count == 0)
            {
                ResourceGrid.Focus();
                Keyboard.Focus(ResourceGrid);
                return;
            }

            var firstRow = ResourceGrid.Items[0];

            // Select first row in ViewModel
            if (firstRow is CubicacionRowVm firstRowVm && Vm.SelectedRow != firstRowVm)
            {
                Vm.SelectedRow = firstRowVm;
            }

            // Find first editable column: Codigo preferred, otherwise first visible
            var firstEditableColumn = CodigoColumn is { Visibility: System.Windows.Visibility.Visible } codigo
                ? codigo
                : ResourceGrid.Columns.FirstOrDefault(c => c.Visibility == System.Windows.Visibility.Visible && !c.IsReadOnly)
                  ?? ResourceGrid.Columns.FirstOrDefault(c => c.Visibility == System.Windows.Visibility.Visible);

            if (firstEditableColumn is null)
            {
                ResourceGrid.Focus();
                Keyboard.Focus(ResourceGrid);
                return;
            }

            // Select the cell
            _suppressSelectionSync = true;
            try
            {
                ResourceGrid.SelectedCells.Clear();
                // The cell is selected before FocusCell runs, so selection and current cell
                // already point at row 0 when focus moves there.
                var cellInfo = new DataGridCellInfo(firstRow, firstEditableColumn);
                ResourceGrid.SelectedCells.Add(cellInfo);
                ResourceGrid.CurrentCell = cellInfo;
            }
            finally
            {
                _suppressSelectionSync = false;
            }

            // Use DataGridExcelNavigation to force focus into the selected cell
            MileTo.Wpf.Infrastructure.DataGridExcelNavigation.FocusCell(ResourceGrid, 0, firstEditableColumn);
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Selects the given row and scrolls it into view in the DataGrid.
    /// </summary>
    public void SelectAndScrollToRow(CubicacionRowVm row)
    {
        if (row is null)
        {
            return;
        }

        // ScrollIntoView and selection run deferred so a row that was just added has been laid out
        // first.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            try
            {
                ResourceGrid.ScrollIntoView(row);

                // Build a valid cell target — Codigo column, otherwise first visible column.
                var columnForCell = CodigoColumn
                    ?? ResourceGrid.Columns.FirstOrDefault(c => c.Visibility == System.Windows.Visibility.Visible);

                // In FullRow mode cell selection is not used, so the row item is selected instead.
                if (columnForCell is not null && ResourceGrid.SelectionUnit != DataGridSelectionUnit.FullRow)
                {
                    // Cell-selection grids: focus the cell directly.
                    ResourceGrid.SelectedCells.Clear();
                    var cellInfo = new DataGridCellInfo(row, columnForCell);
                    ResourceGrid.SelectedCells.Add(cellInfo);
                    ResourceGrid.CurrentCell = cellInfo;
                }
                else
                {
                    // Row-selection grid: select the row item.
                    ResourceGrid.SelectedItem = row;
                }

                ResourceGrid.Focus();
            }
            catch
            {
                // Row may no longer be in grid (e.g. collection replaced) — ignore.
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }
}
