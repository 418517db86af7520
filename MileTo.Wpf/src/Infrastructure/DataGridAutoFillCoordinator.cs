/*
 * Adds a spreadsheet-style fill handle to a WPF DataGrid: selection and layout changes place a
 * handle on an adorner at the corner of the editable selected cells. Pressing on the handle
 * snapshots the selected block into shared fields, and each mouse move records a target cell and
 * direction and shows a ghost range and a preview value. Releasing writes the values from
 * AutoFillSeriesGenerator through DataGridCellAccessor and selects the enlarged block.
 * Double-clicking the handle, Ctrl+D and Ctrl+R reuse the same snapshot or selection logic, then
 * redraw the handle and invoke the optional callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Coordinática de arrastre profesional de series numéricas, booleanas y de texto técnico dentro de un DataGrid.
/// </summary>
public sealed class DataGridAutoFillCoordinator
{
    private readonly DataGrid _grid;
    /// <summary>
    /// Optional callback run after a mouse-release fill, a double-click fill or a successful Ctrl+D
    /// or Ctrl+R. A release with no movement also runs it.
    /// </summary>
    private readonly Action? _onFilled;

    /// <summary>
    /// Created lazily by EnsureAdorner and stays null while the grid has no adorner layer.
    /// </summary>
    private DataGridAutoFillAdorner? _adorner;
    /// <summary>
    /// True from a press on the handle until the button is released; while it is set, selection and
    /// layout events do not move the handle.
    /// </summary>
    private bool _isDragging;
    private Point _dragStartPoint;
    /// <summary>
    /// Snapshot of the source block taken by CaptureSourceSelection: rows in grid item order and
    /// columns in DisplayIndex order, whatever order they were clicked in.
    /// </summary>
    private List<object> _sourceRows = new();
    private List<DataGridColumn> _sourceCols = new();
    /// <summary>
    /// Last hovered target: the row is an index into Items and the column is a DisplayIndex.
    /// ApplyAutoFill reads both on release.
    /// </summary>
    private int _targetHoverRowIndex = -1;
    private int _targetHoverColIndex = -1;

    /// <summary>
    /// Outer bounds of the source block: rows as Items indexes, columns as DisplayIndex values. If
    /// rows 3 and 5 are selected, min is 3 and max is 5.
    /// </summary>
    private int _minRowIndex;
    private int _maxRowIndex;
    private int _minColIndex;
    private int _maxColIndex;
    /// <summary>
    /// Direction chosen on the last mouse move; ApplyAutoFill uses it to decide between filling
    /// columns and filling rows.
    /// </summary>
    private bool _isDraggingHorizontal = false;

    /// <summary>
    /// The constructor subscribes to grid events, so the grid's handlers keep the instance alive
    /// even if the caller drops the returned reference.
    /// </summary>
    public static DataGridAutoFillCoordinator Attach(DataGrid grid, Action? onFilled = null)
    {
        return new DataGridAutoFillCoordinator(grid, onFilled);
    }

    private DataGridAutoFillCoordinator(DataGrid grid, Action? onFilled)
    {
        _grid = grid ?? throw new ArgumentNullException(nameof(grid));
        _onFilled = onFilled;

        // Preview mouse events reach this class before the grid's own handling, so marking them
        // handled stops the grid from changing the selection during a drag.
        _grid.SelectedCellsChanged += OnSelectedCellsChanged;
        _grid.LayoutUpdated += OnLayoutUpdated;

        _grid.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
        _grid.PreviewMouseMove += OnPreviewMouseMove;
        _grid.PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
        _grid.PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>
    /// The adorner layer is null until the grid is in a visual tree under an AdornerDecorator. In
    /// that case this returns without creating anything, and a later UpdateAdorner tries again.
    /// </summary>
    private void EnsureAdorner()
    {
        if (_adorner != null) return;
        var layer = AdornerLayer.GetAdornerLayer(_grid);
        if (layer == null) return;

        _adorner = new DataGridAutoFillAdorner(_grid);
        layer.Add(_adorner);
    }

    /// <summary>
    /// Suppressed during a drag so the handle stays on the original block while the ghost is drawn.
    /// </summary>
    private void OnSelectedCellsChanged(object? sender, SelectedCellsChangedEventArgs e)
    {
        if (_isDragging) return;
        UpdateAdorner();
    }

    /// <summary>
    /// Runs on every layout pass, so the handle follows scrolling and column resizing, which change
    /// where the cells are drawn.
    /// </summary>
    private void OnLayoutUpdated(object? sender, EventArgs e)
    {
        if (_isDragging) return;
        UpdateAdorner();
    }

    /// <summary>
    /// Hides the handle while a cell is being edited or when no editable cell is selected.
    /// Otherwise it draws the handle around the union of the selected cells that are currently
    /// realized.
    /// </summary>
    public void UpdateAdorner()
    {
        if (DataGridExcelNavigation.IsEditing(_grid))
        {
            if (_adorner != null)
            {
                _adorner.SelectionBounds = Rect.Empty;
            }
            return;
        }

        // Cells in read-only columns are dropped, so a selection made only of read-only cells
        // shows no handle.
        var validCells = _grid.SelectedCells
            .Where(c => c.IsValid && c.Column != null && !c.Column.IsReadOnly)
            .ToList();

        if (validCells.Count == 0)
        {
            if (_adorner != null)
            {
                _adorner.SelectionBounds = Rect.Empty;
            }
            return;
        }

        EnsureAdorner();
        if (_adorner == null) return;

        // Null when none of the selected cells has a realized container, for example after they
        // have been scrolled out of view.
        var bounds = ComputeCellsBounds(_grid, validCells);
        if (bounds == null || bounds.Value.IsEmpty)
        {
            _adorner.SelectionBounds = Rect.Empty;
        }
        else
        {
            _adorner.SelectionBounds = bounds.Value;
            _adorner.ShowHandle = true;
        }
    }

    /// <summary>
    /// During a drag this redraws the ghost and marks the event handled. Otherwise it shows the
    /// cross cursor only while the pointer is near the handle.
    /// </summary>
    private void OnPreviewMouseMove(object? sender, MouseEventArgs e)
    {
        var p = e.GetPosition(_grid);

        if (_isDragging)
        {
            UpdateDragGhost(p);
            Mouse.OverrideCursor = Cursors.Cross;
            e.Handled = true;
            return;
        }

        if (_adorner != null && !_adorner.HandleRect.IsEmpty && !DataGridExcelNavigation.IsEditing(_grid))
        {
            var handle = _adorner.HandleRect;
            // The hit area is the handle grown by 5 pixels on each side: a 6x6 handle at (100,50)
            // becomes a 16x16 box at (95,45).
            var expanded = new Rect(handle.X - 5, handle.Y - 5, handle.Width + 10, handle.Height + 10);
            if (expanded.Contains(p))
            {
                Mouse.OverrideCursor = Cursors.Cross;
                return;
            }
        }

        // Clears the override cursor only if it is this class's cross, so another component's
        // override cursor is left in place.
        if (Mouse.OverrideCursor == Cursors.Cross)
        {
            Mouse.OverrideCursor = null;
        }
    }

    private void OnPreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        if (DataGridExcelNavigation.IsEditing(_grid)) return;
        if (_adorner == null || _adorner.HandleRect.IsEmpty) return;

        var p = e.GetPosition(_grid);
        var handle = _adorner.HandleRect;
        // Same padded hit area as in OnPreviewMouseMove, so the place that shows the cross cursor
        // is the place that starts a drag.
        var expanded = new Rect(handle.X - 5, handle.Y - 5, handle.Width + 10, handle.Height + 10);

        if (expanded.Contains(p))
        {
            // A second click on the handle fills down right away and does not start a drag.
            if (e.ClickCount == 2)
            {
                ExecuteDoubleClickFillDown();
                e.Handled = true;
                return;
            }

            // The drag starts only if at least one editable cell is selected.
            if (CaptureSourceSelection())
            {
                _isDragging = true;
                _dragStartPoint = p;
                // The target starts inside the source range, so a release without moving fills
                // nothing.
                _targetHoverRowIndex = _maxRowIndex;
                _targetHoverColIndex = _maxColIndex;
                // Capturing the mouse keeps move and release events coming when the pointer leaves
                // the grid.
                _grid.CaptureMouse();
                Mouse.OverrideCursor = Cursors.Cross;
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Ends the drag, clears the ghost and the preview, then fills toward the last recorded target
    /// and puts the handle around the new selection.
    /// </summary>
    private void OnPreviewMouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        if (!_isDragging) return;

        _isDragging = false;
        _grid.ReleaseMouseCapture();
        Mouse.OverrideCursor = null;

        if (_adorner != null)
        {
            _adorner.DragGhostBounds = Rect.Empty;
            _adorner.PreviewTooltipText = null;
        }

        e.Handled = true;

        // ApplyAutoFill relies on the target and direction left by the last UpdateDragGhost call.
        ApplyAutoFill();
        UpdateAdorner();
        _onFilled?.Invoke();
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataGridExcelNavigation.IsEditing(_grid)) return;
        // Uses equality with Control, so Ctrl+Shift+D and other combinations with more modifiers
        // are ignored.
        bool isCtrl = Keyboard.Modifiers == ModifierKeys.Control;
        if (isCtrl && (e.Key == Key.D || e.Key == Key.R))
        {
            if (ExecuteFillShortcut(e.Key == Key.D))
            {
                e.Handled = true;
                UpdateAdorner();
                _onFilled?.Invoke();
            }
        }
    }

    /// <summary>
    /// Returns false, and leaves the previous snapshot unchanged, when no editable cell is
    /// selected. A selection with gaps is treated as the rectangle between its outer rows and outer
    /// columns.
    /// </summary>
    private bool CaptureSourceSelection()
    {
        var validCells = _grid.SelectedCells
            .Where(c => c.IsValid && c.Column != null && !c.Column.IsReadOnly)
            .ToList();

        if (validCells.Count == 0) return false;

        var selectedRows = validCells.Select(c => c.Item).Distinct().ToHashSet();
        var selectedCols = validCells.Select(c => c.Column).Distinct().ToHashSet();

        // Filtering Items rather than the selection gives grid order. Rows selected in the order
        // 5, 2 are stored as 2, 5.
        _sourceRows = _grid.Items.Cast<object>().Where(selectedRows.Contains).ToList();
        _sourceCols = _grid.Columns.Where(c => selectedCols.Contains(c)).OrderBy(c => c.DisplayIndex).ToList();

        if (_sourceRows.Count == 0 || _sourceCols.Count == 0) return false;

        _minRowIndex = _grid.Items.IndexOf(_sourceRows.First());
        _maxRowIndex = _grid.Items.IndexOf(_sourceRows.Last());
        _minColIndex = _sourceCols.First().DisplayIndex;
        _maxColIndex = _sourceCols.Last().DisplayIndex;

        return true;
    }

    /// <summary>
    /// Uses the pointer position to pick a target cell and a direction, then draws the cells that
    /// would be filled and previews the last value that would be generated.
    /// </summary>
    private void UpdateDragGhost(Point p)
    {
        if (_adorner == null) return;

        var (hitRowIndex, hitCol) = FindCellAtPoint(p);

        // If the pointer is over no row and no column, the previous ghost and target stay as they
        // were.
        if (hitRowIndex < 0 && hitCol == null) return;

        // A missing row or column falls back to the source's far edge, which is inside the source
        // and so fills nothing in that direction.
        int targetRow = hitRowIndex >= 0 ? hitRowIndex : _maxRowIndex;
        int targetCol = hitCol != null ? hitCol.DisplayIndex : _maxColIndex;

        var dx = p.X - _dragStartPoint.X;
        var dy = p.Y - _dragStartPoint.Y;
        // Horizontal wins ties. A single-row source also turns horizontal once dx passes 10, so
        // dx=12, dy=40 is horizontal. For dx=30, dy=12 the first test alone gives horizontal.
        bool isHorizontal = Math.Abs(dx) >= Math.Abs(dy) || (_sourceRows.Count == 1 && Math.Abs(dx) > 10);
        // A single-column source with vertical movement over 15 pixels that exceeds dx turns
        // vertical. This takes precedence, so a 1x1 source with dx=12, dy=40 ends up vertical.
        if (_sourceCols.Count == 1 && Math.Abs(dy) > 15 && Math.Abs(dy) > Math.Abs(dx))
        {
            isHorizontal = false;
        }

        _isDraggingHorizontal = isHorizontal;
        _targetHoverRowIndex = targetRow;
        _targetHoverColIndex = targetCol;

        Rect? ghostBounds = null;
        string? tooltipText = null;

        if (isHorizontal)
        {
            if (targetCol > _maxColIndex)
            {
                // Read-only columns between the source and the target are skipped. Source columns
                // 1 to 2 with the target at 5 and column 4 read-only give targets 3 and 5.
                var targetCols = _grid.Columns.Where(c => c.DisplayIndex > _maxColIndex && c.DisplayIndex <= targetCol && !c.IsReadOnly)
                    .OrderBy(c => c.DisplayIndex)
                    .ToList();

                if (targetCols.Count > 0)
                {
                    ghostBounds = ComputeGridCellRangeBounds(_sourceRows, targetCols);
                    // The preview uses only the first source row's values; ApplyAutoFill generates
                    // separately for each row.
                    var rawSeedValues = _sourceCols.Select(c => DataGridCellAccessor.GetCellText(_sourceRows[0], c)).ToList();
                    var generated = AutoFillSeriesGenerator.GenerateNextValues(rawSeedValues, targetCols.Count, true, isBackward: false);
                    tooltipText = generated.Count > 0 ? generated.Last() : null;
                }
            }
            else if (targetCol < _minColIndex)
            {
                // Sorted from nearest to farthest so that, as in ApplyAutoFill, the first
                // generated value belongs to the column next to the source.
                var targetCols = _grid.Columns.Where(c => c.DisplayIndex >= targetCol && c.DisplayIndex < _minColIndex && !c.IsReadOnly)
                    .OrderByDescending(c => c.DisplayIndex)
                    .ToList();

                if (targetCols.Count > 0)
                {
                    ghostBounds = ComputeGridCellRangeBounds(_sourceRows, targetCols);
                    var rawSeedValues = _sourceCols.Select(c => DataGridCellAccessor.GetCellText(_sourceRows[0], c)).ToList();
                    var generated = AutoFillSeriesGenerator.GenerateNextValues(rawSeedValues, targetCols.Count, true, isBackward: true);
                    tooltipText = generated.Count > 0 ? generated.Last() : null;
                }
            }
        }
        else
        {
            if (targetRow > _maxRowIndex)
            {
                // The end is clamped to the last item. With source rows 2 to 3, a target of 7 and
                // 6 items, the targets are rows 4 and 5.
                int startRow = _maxRowIndex + 1;
                int endRow = Math.Min(_grid.Items.Count - 1, targetRow);
                var targetRows = new List<object>();
                for (int i = startRow; i <= endRow; i++) targetRows.Add(_grid.Items[i]);

                if (targetRows.Count > 0)
                {
                    ghostBounds = ComputeGridCellRangeBounds(targetRows, _sourceCols);
                    var rawSeedValues = _sourceRows.Select(r => DataGridCellAccessor.GetCellText(r, _sourceCols[0])).ToList();
                    var generated = AutoFillSeriesGenerator.GenerateNextValues(rawSeedValues, targetRows.Count, isHorizontal: false, isBackward: false);
                    tooltipText = generated.Count > 0 ? generated.Last() : null;
                }
            }
            else if (targetRow < _minRowIndex)
            {
                // Rows are gathered in ascending order here. Only their cells' bounds and their
                // count are used, so the order does not change the ghost or the previewed last
                // value.
                int startRow = Math.Max(0, targetRow);
                int endRow = _minRowIndex - 1;
                var targetRows = new List<object>();
                for (int i = startRow; i <= endRow; i++) targetRows.Add(_grid.Items[i]);

                if (targetRows.Count > 0)
                {
                    ghostBounds = ComputeGridCellRangeBounds(targetRows, _sourceCols);
                    var rawSeedValues = _sourceRows.Select(r => DataGridCellAccessor.GetCellText(r, _sourceCols[0])).ToList();
                    var generated = AutoFillSeriesGenerator.GenerateNextValues(rawSeedValues, targetRows.Count, isHorizontal: false, isBackward: true);
                    tooltipText = generated.Count > 0 ? generated.Last() : null;
                }
            }
        }

        _adorner.DragGhostBounds = ghostBounds ?? Rect.Empty;
        _adorner.PreviewTooltipText = tooltipText;
        _adorner.TooltipPosition = p;
    }

    /// <summary>
    /// Writes generated values from the snapshot toward the recorded target, then selects the
    /// source together with the filled cells. It does nothing when the target lies inside the
    /// source range.
    /// </summary>
    private void ApplyAutoFill()
    {
        if (_sourceRows.Count == 0 || _sourceCols.Count == 0) return;

        if (_isDraggingHorizontal)
        {
            // Every generated list is indexed up to the target count, so the generator must return
            // at least that many values.
            if (_targetHoverColIndex > _maxColIndex)
            {
                var targetCols = _grid.Columns.Where(c => c.DisplayIndex > _maxColIndex && c.DisplayIndex <= _targetHoverColIndex && !c.IsReadOnly)
                    .OrderBy(c => c.DisplayIndex)
                    .ToList();
                if (targetCols.Count > 0)
                {
                    // Each source row is seeded from its own source columns, read left to right.
                    foreach (var rowItem in _sourceRows)
                    {
                        var rawSeedValues = _sourceCols.Select(c => DataGridCellAccessor.GetCellText(rowItem, c)).ToList();
                        var generated = AutoFillSeriesGenerator.GenerateNextValues(rawSeedValues, targetCols.Count, true, isBackward: false);
                        for (int i = 0; i < targetCols.Count; i++)
                        {
                            DataGridCellAccessor.SetCellText(rowItem, targetCols[i], generated[i]);
                        }
                    }
                    // Source and targets are selected together, so the handle moves to the far
                    // edge of the filled range.
                    SelectCombinedRange(_sourceRows, _sourceCols.Concat(targetCols));
                }
            }
            else if (_targetHoverColIndex < _minColIndex && _targetHoverColIndex >= 0)
            {
                // Descending order puts the column next to the source first, and the backward flag
                // lets the generator continue the series leftward.
                var targetCols = _grid.Columns.Where(c => c.DisplayIndex >= _targetHoverColIndex && c.DisplayIndex < _minColIndex && !c.IsReadOnly)
                    .OrderByDescending(c => c.DisplayIndex)
                    .ToList();
                if (targetCols.Count > 0)
                {
                    foreach (var rowItem in _sourceRows)
                    {
                        var rawSeedValues = _sourceCols.Select(c => DataGridCellAccessor.GetCellText(rowItem, c)).ToList();
                        var generated = AutoFillSeriesGenerator.GenerateNextValues(rawSeedValues, targetCols.Count, true, isBackward: true);
                        for (int i = 0; i < targetCols.Count; i++)
                        {
                            DataGridCellAccessor.SetCellText(rowItem, targetCols[i], generated[i]);
                        }
                    }
                    // The order here only determines which cells are selected; SelectCombinedRange
                    // removes duplicates.
                    SelectCombinedRange(_sourceRows, targetCols.Concat(_sourceCols));
                }
            }
        }
        else
        {
            if (_targetHoverRowIndex > _maxRowIndex)
            {
                int startRow = _maxRowIndex + 1;
                // Each source column is filled on its own, seeded from its values in the source
                // rows from top to bottom.
                int endRow = Math.Min(_grid.Items.Count - 1, _targetHoverRowIndex);
                var targetRows = new List<object>();
                for (int i = startRow; i <= endRow; i++) targetRows.Add(_grid.Items[i]);

                if (targetRows.Count > 0)
                {
                    foreach (var col in _sourceCols)
                    {
                        var rawSeedValues = _sourceRows.Select(r => DataGridCellAccessor.GetCellText(r, col)).ToList();
                        var generated = AutoFillSeriesGenerator.GenerateNextValues(rawSeedValues, targetRows.Count, isHorizontal: false, isBackward: false);
                        for (int i = 0; i < targetRows.Count; i++)
                        {
                            DataGridCellAccessor.SetCellText(targetRows[i], col, generated[i]);
                        }
                    }
                    SelectCombinedRange(_sourceRows.Concat(targetRows), _sourceCols);
                }
            }
            else if (_targetHoverRowIndex < _minRowIndex && _targetHoverRowIndex >= 0)
            {
                // Walks upward from the row just above the source. With the minimum row at 4 and
                // the target at 1, the rows are 3, 2, 1, so the first generated value goes into
                // row 3.
                int startRow = _minRowIndex - 1;
                int endRow = Math.Max(0, _targetHoverRowIndex);
                var targetRows = new List<object>();
                for (int i = startRow; i >= endRow; i--) targetRows.Add(_grid.Items[i]);

                if (targetRows.Count > 0)
                {
                    foreach (var col in _sourceCols)
                    {
                        var rawSeedValues = _sourceRows.Select(r => DataGridCellAccessor.GetCellText(r, col)).ToList();
                        var generated = AutoFillSeriesGenerator.GenerateNextValues(rawSeedValues, targetRows.Count, isHorizontal: false, isBackward: true);
                        for (int i = 0; i < targetRows.Count; i++)
                        {
                            DataGridCellAccessor.SetCellText(targetRows[i], col, generated[i]);
                        }
                    }
                    SelectCombinedRange(targetRows.Concat(_sourceRows), _sourceCols);
                }
            }
        }
    }

    /// <summary>
    /// Fills down from the current selection to the end of the contiguous data in the column to the
    /// left, as a regular drag would.
    /// </summary>
    private void ExecuteDoubleClickFillDown()
    {
        if (!CaptureSourceSelection()) return;
        if (_sourceRows.Count == 0 || _sourceCols.Count == 0) return;

        int startRow = _maxRowIndex;
        int totalItems = _grid.Items.Count;
        if (startRow >= totalItems - 1) return;

        // Uses the column at DisplayIndex one less than the first source column. When the source
        // starts at DisplayIndex 0, the clamp makes that column the reference.
        int checkColIndex = Math.Max(0, _sourceCols[0].DisplayIndex - 1);
        var checkCol = _grid.Columns.FirstOrDefault(c => c.DisplayIndex == checkColIndex);

        int targetRow = -1;
        if (checkCol != null)
        {
            // Stops at the first blank cell. With the source ending at row 4, rows 5 and 6 filled
            // and row 7 blank, the target becomes 6.
            for (int r = startRow + 1; r < totalItems; r++)
            {
                var row = _grid.Items[r];
                var text = DataGridCellAccessor.GetCellText(row, checkCol);
                if (string.IsNullOrWhiteSpace(text)) break;
                targetRow = r;
            }
        }

        // With no data to follow, the fill reaches five rows: a source ending at row 4 in 20 items
        // fills down to row 9.
        if (targetRow <= startRow)
        {
            targetRow = Math.Min(totalItems - 1, startRow + 5);
        }

        // Sets the same state a downward drag would leave, so ApplyAutoFill takes its
        // vertical-forward branch.
        _targetHoverRowIndex = targetRow;
        _isDraggingHorizontal = false;
        ApplyAutoFill();
        UpdateAdorner();
        _onFilled?.Invoke();
    }

    /// <summary>
    /// Ctrl+D fills down and Ctrl+R fills right inside the selection. It returns false, letting the
    /// key pass to the grid, when the selection is too small to seed anything.
    /// </summary>
    private bool ExecuteFillShortcut(bool vertical)
    {
        var validCells = _grid.SelectedCells
            .Where(c => c.IsValid && c.Column != null && !c.Column.IsReadOnly)
            .ToList();

        if (validCells.Count < 2) return false;

        // Matches by reference and keeps grid order, so the first row is the topmost selected row
        // whatever order the cells were clicked in.
        var selectedRows = _grid.Items.Cast<object>().Where(it => validCells.Any(c => ReferenceEquals(c.Item, it))).ToList();
        var selectedCols = _grid.Columns.Where(col => validCells.Any(c => ReferenceEquals(c.Column, col))).OrderBy(c => c.DisplayIndex).ToList();

        if (vertical)
        {
            if (selectedRows.Count < 2) return false;
            foreach (var col in selectedCols)
            {
                var t1 = DataGridCellAccessor.GetCellText(selectedRows[0], col);
                // The first cell is always a seed. The second becomes one only when more than two
                // rows are selected and it is not blank, so the series can take its step from two
                // values.
                var seedValues = new List<string> { t1 };
                if (selectedRows.Count > 2)
                {
                    var t2 = DataGridCellAccessor.GetCellText(selectedRows[1], col);
                    if (!string.IsNullOrWhiteSpace(t2)) seedValues.Add(t2);
                }

                // With 5 rows and two seeds, the 3 cells below are written. If the second cell is
                // blank, 4 values are written starting at the second row, overwriting the blank.
                int extraRowsCount = selectedRows.Count - seedValues.Count;
                if (extraRowsCount > 0)
                {
                    var generated = AutoFillSeriesGenerator.GenerateNextValues(seedValues, extraRowsCount, isHorizontal: false, isBackward: false);
                    for (int i = 0; i < extraRowsCount; i++)
                    {
                        DataGridCellAccessor.SetCellText(selectedRows[seedValues.Count + i], col, generated[i]);
                    }
                }
            }
            return true;
        }
        else
        {
            // The same seeding as the vertical branch, applied to each row across its columns from
            // left to right.
            if (selectedCols.Count < 2) return false;
            foreach (var row in selectedRows)
            {
                var t1 = DataGridCellAccessor.GetCellText(row, selectedCols[0]);
                var seedValues = new List<string> { t1 };
                if (selectedCols.Count > 2)
                {
                    var t2 = DataGridCellAccessor.GetCellText(row, selectedCols[1]);
                    if (!string.IsNullOrWhiteSpace(t2)) seedValues.Add(t2);
                }

                int extraColsCount = selectedCols.Count - seedValues.Count;
                if (extraColsCount > 0)
                {
                    var generated = AutoFillSeriesGenerator.GenerateNextValues(seedValues, extraColsCount, isHorizontal: true, isBackward: false);
                    for (int i = 0; i < extraColsCount; i++)
                    {
                        DataGridCellAccessor.SetCellText(row, selectedCols[seedValues.Count + i], generated[i]);
                    }
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Replaces the selection with every pairing of the given rows and columns.
    /// </summary>
    private void SelectCombinedRange(IEnumerable<object> rows, IEnumerable<DataGridColumn> cols)
    {
        // Clearing first makes the new selection exactly the combined block and not a union with
        // the old one.
        _grid.SelectedCells.Clear();
        var r = rows.Distinct().ToList();
        var c = cols.Distinct().ToList();

        foreach (var row in r)
        {
            foreach (var col in c)
            {
                _grid.SelectedCells.Add(new DataGridCellInfo(row, col));
            }
        }
    }

    /// <summary>
    /// Bounds of every row-by-column pairing; unrealized cells are left out, as in
    /// ComputeCellsBounds.
    /// </summary>
    private Rect? ComputeGridCellRangeBounds(IEnumerable<object> rows, IEnumerable<DataGridColumn> cols)
    {
        var cells = rows.SelectMany(r => cols.Select(c => new DataGridCellInfo(r, c))).ToList();
        return ComputeCellsBounds(_grid, cells);
    }

    /// <summary>
    /// Unions the grid-relative rectangles of the cells that are realized and have a size, or
    /// returns null when none qualifies.
    /// </summary>
    private static Rect? ComputeCellsBounds(DataGrid grid, IEnumerable<DataGridCellInfo> cells)
    {
        Rect? bounds = null;
        var byItem = cells.GroupBy(c => c.Item);
        foreach (var group in byItem)
        {
            var item = group.Key;
            // Rows without a generated container, such as rows virtualized out of view, are
            // skipped.
            if (grid.ItemContainerGenerator.ContainerFromItem(item) is not DataGridRow row) continue;
            var cellsPresenter = DataGridExcelNavigation.FindVisualChild<DataGridCellsPresenter>(row);
            if (cellsPresenter == null) continue;

            foreach (var cellInfo in group)
            {
                // The cells presenter's containers are looked up by position in Columns, not by
                // DisplayIndex.
                var colIndex = grid.Columns.IndexOf(cellInfo.Column);
                if (colIndex < 0) continue;

                if (cellsPresenter.ItemContainerGenerator.ContainerFromIndex(colIndex) is not DataGridCell cell) continue;
                if (cell.ActualWidth <= 0 || cell.ActualHeight <= 0) continue;

                // Converts the cell's top-left corner to grid coordinates so that all rectangles
                // share one space with the adorner.
                var p = cell.TransformToAncestor(grid).Transform(new Point(0, 0));
                var rect = new Rect(p, new System.Windows.Size(cell.ActualWidth, cell.ActualHeight));
                bounds = bounds == null ? rect : Rect.Union(bounds.Value, rect);
            }
        }
        return bounds;
    }

    /// <summary>
    /// Resolves the pointer to a row index and a column. Away from any cell it picks the column
    /// whose horizontal extent contains the pointer, or the nearest one, so dragging past the last
    /// column still finds a target.
    /// </summary>
    private (int RowIndex, DataGridColumn? Column) FindCellAtPoint(Point p)
    {
        var hit = HitTestCell(_grid, p);
        if (hit.Column != null)
        {
            // When the hit gives a column but no row, the source's top row is used.
            return (hit.RowIndex >= 0 ? hit.RowIndex : _minRowIndex, hit.Column);
        }

        DataGridColumn? closestCol = null;
        double minDist = double.MaxValue;

        var cols = _grid.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).ToList();
        if (cols.Count == 0) return (-1, null);

        // The reference row is clamped into the item range so that it can be read even when the
        // pointer is above or below all rows.
        int rowIdx = Math.Clamp(hit.RowIndex >= 0 ? hit.RowIndex : _minRowIndex, 0, Math.Max(0, _grid.Items.Count - 1));
        var item = _grid.Items.Count > 0 ? _grid.Items[rowIdx] : null;

        if (item != null)
        {
            foreach (var c in cols)
            {
                var rect = GetCellRectFast(_grid, item, c);
                if (rect != null)
                {
                    if (p.X >= rect.Value.Left && p.X <= rect.Value.Right)
                    {
                        return (rowIdx, c);
                    }
                    // Horizontal distance to the nearer edge. With the last column's right edge at
                    // 400 and the pointer at 430, the distance is 30.
                    double dist = p.X < rect.Value.Left ? rect.Value.Left - p.X : p.X - rect.Value.Right;
                    if (dist < minDist)
                    {
                        minDist = dist;
                        closestCol = c;
                    }
                }
            }
        }

        // Falls back to the first visible column when the reference row has no realized cells to
        // measure.
        return (rowIdx, closestCol ?? cols[0]);
    }

    /// <summary>
    /// Returns the grid-relative rectangle of a single cell, or null when its row or cell is not
    /// realized or has no size.
    /// </summary>
    private static Rect? GetCellRectFast(DataGrid grid, object item, DataGridColumn column)
    {
        if (grid.ItemContainerGenerator.ContainerFromItem(item) is not DataGridRow row) return null;
        var cellsPresenter = DataGridExcelNavigation.FindVisualChild<DataGridCellsPresenter>(row);
        if (cellsPresenter == null) return null;

        int colIndex = grid.Columns.IndexOf(column);
        if (colIndex < 0) return null;

        if (cellsPresenter.ItemContainerGenerator.ContainerFromIndex(colIndex) is not DataGridCell cell) return null;
        if (cell.ActualWidth <= 0 || cell.ActualHeight <= 0) return null;

        return new Rect(cell.TransformToAncestor(grid).Transform(new Point(0, 0)), new Size(cell.ActualWidth, cell.ActualHeight));
    }

    /// <summary>
    /// Walks up from the visual under the point until both the enclosing cell and the enclosing row
    /// are found. It stops at the grid itself and returns (-1, null) unless both were found.
    /// </summary>
    private static (int RowIndex, DataGridColumn? Column) HitTestCell(DataGrid grid, Point p)
    {
        var result = VisualTreeHelper.HitTest(grid, p);
        if (result == null) return (-1, null);

        DependencyObject? d = result.VisualHit;
        DataGridCell? cell = null;
        DataGridRow? row = null;

        while (d != null && d != grid)
        {
            if (cell == null && d is DataGridCell dc)
            {
                cell = dc;
            }
            if (row == null && d is DataGridRow dr)
            {
                row = dr;
            }
            if (cell != null && row != null) break;
            d = VisualTreeHelper.GetParent(d);
        }

        if (row != null && cell != null)
        {
            return (row.GetIndex(), cell.Column);
        }
        return (-1, null);
    }
}
