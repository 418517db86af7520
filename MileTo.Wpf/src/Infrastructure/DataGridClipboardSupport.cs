/*
 * Draws a marker around copied cells of a DataGrid and pastes tab- and newline-separated clipboard
 * text into it. Marker state is kept per grid in a weak-keyed table. ShowCopyMarker creates the
 * state and adds the adorner, a LayoutUpdated hook keeps the marker's rectangle in step with
 * scrolling and resizing, and ClearCopyMarker removes the adorner. Paste either fills a multi-cell
 * selection relative to its top-left corner, wrapping the clipboard block, or lays the block out
 * from the current cell, clipped at the grid edges.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace MileTo.Wpf.Infrastructure;

internal static class DataGridClipboardSupport
{
    /// <summary>
    /// Entries are keyed weakly by grid, so a grid that is no longer referenced elsewhere can be
    /// collected along with its marker state without any explicit cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGrid, CopyMarkerState> _copyMarkers = new();

    private sealed class CopyMarkerState
    {
        public List<DataGridCellInfo> Cells = new();
        public CopyMarkerAdorner? Adorner;
        /// <summary>
        /// Set once per grid and never reset, so the LayoutUpdated handler is attached only once
        /// even after repeated clear and show cycles.
        /// </summary>
        public bool LayoutHooked;
    }

    public static void ShowCopyMarker(DataGrid grid, List<DataGridCellInfo> cells)
    {
        var state = _copyMarkers.GetOrCreateValue(grid);
        // The caller's list is stored by reference, and ClearCopyMarker later empties that same
        // list.
        state.Cells = cells;

        var layer = AdornerLayer.GetAdornerLayer(grid);
        // Without an adorner layer the cells are still recorded, but nothing is drawn.
        if (layer is null) return;

        if (state.Adorner is null)
        {
            state.Adorner = new CopyMarkerAdorner(grid);
            layer.Add(state.Adorner);
        }

        if (!state.LayoutHooked)
        {
            state.LayoutHooked = true;
            grid.LayoutUpdated += (_, _) => RepositionCopyMarker(grid);
        }

        // Positions the marker now instead of waiting for the next layout pass.
        RepositionCopyMarker(grid);
    }

    public static void ClearCopyMarker(DataGrid grid)
    {
        if (!_copyMarkers.TryGetValue(grid, out var state)) return;
        state.Cells.Clear();
        if (state.Adorner is not null)
        {
            state.Adorner.Stop();
            AdornerLayer.GetAdornerLayer(grid)?.Remove(state.Adorner);
            state.Adorner = null;
        }
    }

    private static void RepositionCopyMarker(DataGrid grid)
    {
        // The layout hook keeps firing after a clear, so this guard makes it a no-op until the
        // marker is shown again.
        if (!_copyMarkers.TryGetValue(grid, out var state) || state.Adorner is null || state.Cells.Count == 0)
            return;

        Rect? bounds = null;
        // Grouping by item means the row container and its cells presenter are looked up once per
        // row.
        foreach (var rowGroup in state.Cells.GroupBy(c => c.Item))
        {
            // Rows that have no realized container, such as virtualized rows scrolled out of view,
            // are skipped, so the marker covers only visible copied cells.
            if (grid.ItemContainerGenerator.ContainerFromItem(rowGroup.Key) is not DataGridRow row) continue;
            var presenter = DataGridExcelNavigation.FindVisualChild<DataGridCellsPresenter>(row);
            if (presenter is null) continue;

            foreach (var cellInfo in rowGroup)
            {
                // The presenter's generator is indexed by position in Columns, not by
                // DisplayIndex.
                var colIdx = grid.Columns.IndexOf(cellInfo.Column);
                if (colIdx < 0) continue;
                if (presenter.ItemContainerGenerator.ContainerFromIndex(colIdx) is not DataGridCell cell) continue;

                var pos = cell.TransformToAncestor(grid).Transform(new Point(0, 0));
                var cellRect = new Rect(pos, new Size(cell.ActualWidth, cell.ActualHeight));
                // Bounds grow to one enclosing rectangle. For example, cells at (0,0,50,20) and
                // (100,40,50,20) union to (0,0,150,60). If no cell is realized, Rect.Empty is
                // passed.
                bounds = bounds is null ? cellRect : Rect.Union(bounds.Value, cellRect);
            }
        }

        state.Adorner.UpdateRect(bounds ?? Rect.Empty);
    }

    public static bool TryPasteIntoSelection(DataGrid grid, string clipboardText, System.Func<DataGridColumn, bool> isSpecialColumn)
    {
        // Multi-item selection → "fill against anchor": the anchor is the top-left cell of the
        // selection. Every selected cell whose item and column both live in the current view gets
        // the clipboard value at the relative offset from the anchor, wrapping with modulo over the
        // clipboard's row/col count — so a single value fills the whole selection, a row repeats
        // along a selection that spans a partial row, etc.
        var anchorCell = grid.CurrentCell;
        if (anchorCell.IsValid && anchorCell.Column is not null && !isSpecialColumn(anchorCell.Column))
        {
            var selectedFillable = grid.SelectedCells
                .Where(c => c.IsValid && c.Column is not null && !c.Column.IsReadOnly && !isSpecialColumn(c.Column))
                .ToList();

            // Line endings are normalized and trailing newlines are dropped so a final line break
            // adds no empty row. For example, "a\tb\r\nc\r\n" becomes [[a,b],[c]].
            var clipboardRows = clipboardText.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n').Split('\n')
                .Select(l => l.Split('\t')).ToArray();

            // Column offsets count only visible, editable, non-special columns in display order,
            // so hidden and read-only columns are stepped over rather than written.
            var columns = grid.Columns
                .Where(c => c.Visibility == Visibility.Visible && !c.IsReadOnly && !isSpecialColumn(c))
                .OrderBy(c => c.DisplayIndex).ToList();
            var indexByItem = new Dictionary<object, int>(grid.Items.Count);
            for (int i = 0; i < grid.Items.Count; i++)
            {
                var it = grid.Items[i];
                // A duplicated item keeps the index of its first occurrence.
                if (it is not null && !indexByItem.ContainsKey(it)) indexByItem[it] = i;
            }
            var indexByCol = new Dictionary<DataGridColumn, int>(columns.Count);
            for (int i = 0; i < columns.Count; i++) indexByCol[columns[i]] = i;

            if (selectedFillable.Count > 1)
            {
                // Selected cells whose item or column is outside these index maps get -1 and are
                // dropped.
                var coords = selectedFillable
                    .Select(c => (row: c.Item is not null && indexByItem.TryGetValue(c.Item, out var r) ? r : -1,
                                  col: c.Column is not null && indexByCol.TryGetValue(c.Column, out var cc) ? cc : -1))
                    .Where(p => p.row >= 0 && p.col >= 0)
                    .ToList();

                if (coords.Count > 1)
                {
                    // Row and column minima are taken separately, so the anchor may be a cell that
                    // is not itself selected.
                    var anchorRow = coords.Min(p => p.row);
                    var anchorCol = coords.Min(p => p.col);
                    var items = coords.Select(p => grid.Items[p.row]).Where(it => it is not null).Distinct().ToList();
                    // Every item gets a batch begin before any edit, and the finally block ends
                    // each one even if SetCellText throws.
                    foreach (var it in items) DataGridExcelNavigation.BeginBatchUpdate(it!);
                    try
                    {
                        foreach (var (rIdx, cIdx) in coords)
                        {
                            // Modulo wraps the clipboard rows. For example, 2 clipboard rows over
                            // selected rows 5 to 8 with an anchor of 5 give offsets 0,1,0,1.
                            var rowOffset = (rIdx - anchorRow) % clipboardRows.Length;
                            var clipRow = clipboardRows[rowOffset];
                            if (clipRow.Length == 0) continue;
                            // A single clipboard value has length 1, so every offset is 0 and that
                            // value fills the whole selection.
                            var colOffset = (cIdx - anchorCol) % clipRow.Length;
                            DataGridExcelNavigation.SetCellText(grid.Items[rIdx]!, columns[cIdx], clipRow[colOffset].Trim());
                        }
                    }
                    finally
                    {
                        foreach (var it in items) DataGridExcelNavigation.EndBatchUpdate(it!);
                    }
                    return true;
                }
            }

            // Single-cell paste (or selection too sparse to use the fill logic): anchor at the current
            // cell and let the clipboard dictate the shape, clipping at grid edges.
            var anchorColIdx = anchorCell.Column is not null && indexByCol.TryGetValue(anchorCell.Column, out var ci) ? ci : -1;
            var anchorRowIdx = anchorCell.Item is not null && indexByItem.TryGetValue(anchorCell.Item, out var ri) ? ri : -1;
            if (anchorColIdx >= 0 && anchorRowIdx >= 0)
            {
                var items = new List<object>();
                // Target items are collected first so batching can start before any edit. Rows
                // past the end of Items are cut off.
                for (int rOff = 0; rOff < clipboardRows.Length; rOff++)
                {
                    var ri2 = anchorRowIdx + rOff;
                    if (ri2 >= grid.Items.Count) break;
                    var it = grid.Items[ri2];
                    if (it is not null) items.Add(it);
                }
                foreach (var item in items) DataGridExcelNavigation.BeginBatchUpdate(item);
                try
                {
                    for (int rOff = 0; rOff < clipboardRows.Length; rOff++)
                    {
                        var ri2 = anchorRowIdx + rOff;
                        if (ri2 >= grid.Items.Count) break;
                        var item = grid.Items[ri2];
                        for (int cOff = 0; cOff < clipboardRows[rOff].Length; cOff++)
                        {
                            var ci2 = anchorColIdx + cOff;
                            // Clipboard columns beyond the last pasteable column are discarded.
                            if (ci2 >= columns.Count) break;
                            DataGridExcelNavigation.SetCellText(item, columns[ci2], clipboardRows[rOff][cOff].Trim());
                        }
                    }
                }
                finally
                {
                    foreach (var item in items) DataGridExcelNavigation.EndBatchUpdate(item);
                }
                return true;
            }
        }

        // A false result means nothing was pasted, leaving the input to the caller.
        return false;
    }
}
