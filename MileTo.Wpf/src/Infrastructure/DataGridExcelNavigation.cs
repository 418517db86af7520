/*
 * Adds spreadsheet-style keyboard handling to WPF DataGrids through an attached Enable property.
 * Turning it on hooks the grid's key, text-input and focus-within events, and key presses go to
 * HandlePreviewKeyDown. Each navigation works out a target row index and column from the visible
 * columns, which a per-grid scope predicate can narrow. FocusCell then sets CurrentCell, moves the
 * selection anchor to that cell and gives keyboard focus to the cell's container, retrying on the
 * dispatcher while the container is not yet generated. Shift moves select the rectangle between
 * the stored anchor and the target cell. Typing a printable character starts an edit seeded with
 * that character, and clipboard, fill, clear and cell-text work goes to DataGridCellAccessor and
 * DataGridClipboardSupport.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MileTo.Wpf.Controls;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Attached behavior that provides Excel-like keyboard navigation for DataGrids:
/// Arrow keys, Tab/Shift+Tab, Ctrl+Arrows (jump to edge), Shift+Arrows (extend selection),
/// Page Up/Down, Home/End, and auto-edit when typing a character.
/// </summary>
public static class DataGridExcelNavigation
{
    /// <summary>
    /// Setting this to true on a grid, in XAML or code, runs OnEnableChanged, which subscribes the
    /// handlers; setting it back to false unsubscribes them.
    /// </summary>
    public static readonly DependencyProperty EnableProperty =
        DependencyProperty.RegisterAttached(
            "Enable", typeof(bool), typeof(DataGridExcelNavigation),
            new PropertyMetadata(false, OnEnableChanged));

    /// <summary>
    /// Private marker that records a grid's handlers are already subscribed, so a repeated true
    /// does not subscribe a second time; it is cleared when the behavior is switched off.
    /// </summary>
    private static readonly DependencyProperty HookProperty =
        DependencyProperty.RegisterAttached(
            "Hook", typeof(bool), typeof(DataGridExcelNavigation),
            new PropertyMetadata(false));

    /// <summary>
    /// True when a grid handles F2 outside edit mode as formula-bar editing.
    /// </summary>
    public static readonly DependencyProperty FormulaBarHandlesF2Property =
        DependencyProperty.RegisterAttached(
            "FormulaBarHandlesF2", typeof(bool), typeof(DataGridExcelNavigation),
            new PropertyMetadata(false));

    /// <summary>
    /// When true, Ctrl+V is handled by the host view, not by <see cref="DataGridExcelNavigation"/>.
    /// </summary>
    public static readonly DependencyProperty HandlePasteByHostProperty =
        DependencyProperty.RegisterAttached(
            "HandlePasteByHost", typeof(bool), typeof(DataGridExcelNavigation),
            new PropertyMetadata(false));

    /// <summary>
    /// When true, Delete/Backspace is left to the host handler.
    /// </summary>
    public static readonly DependencyProperty HandleDeleteByHostProperty =
        DependencyProperty.RegisterAttached(
            "HandleDeleteByHost", typeof(bool), typeof(DataGridExcelNavigation),
            new PropertyMetadata(false));

    /// <summary>
    /// When true, host installs editor handling and grid skips column-specific editor setup.
    /// </summary>
    public static readonly DependencyProperty HandleCellEditorByHostProperty =
        DependencyProperty.RegisterAttached(
            "HandleCellEditorByHost", typeof(bool), typeof(DataGridExcelNavigation),
            new PropertyMetadata(false));

    /// <summary>
    /// True when edit began from F2/double-click; false otherwise.
    /// </summary>
    public static readonly DependencyProperty IsF2EditProperty =
        DependencyProperty.RegisterAttached(
            "IsF2Edit", typeof(bool), typeof(DataGridExcelNavigation),
            new PropertyMetadata(false));

    // Excel-like behavior stores the start of a selection range per grid.
    // When the user holds Shift and moves with arrows/page keys, the selection
    // is always computed between this anchor and the current cell.
    private static readonly ConditionalWeakTable<DataGrid, AnchorBox> _anchors =
        new ConditionalWeakTable<DataGrid, AnchorBox>();

    /// <summary>
    /// Restricts arrow/Tab/Ctrl+Arrow navigation to a subset of visible columns
    /// (e.g. skips columns the view bound with editing disabled). Cleared by passing null.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGrid, ColumnScopeBox> _columnScopes =
        new ConditionalWeakTable<DataGrid, ColumnScopeBox>();

    /// <summary>
    /// These accessors take a DataGrid rather than a DependencyObject, so these attached properties
    /// can only be set on DataGrid elements from XAML.
    /// </summary>
    public static void SetEnable(DataGrid grid, bool value) => grid.SetValue(EnableProperty, value);
    public static bool GetEnable(DataGrid grid) => (bool)grid.GetValue(EnableProperty);

    public static void SetFormulaBarHandlesF2(DataGrid grid, bool value) =>
        grid.SetValue(FormulaBarHandlesF2Property, value);

    public static bool GetFormulaBarHandlesF2(DataGrid grid) =>
        (bool)grid.GetValue(FormulaBarHandlesF2Property);

    public static void SetHandlePasteByHost(DataGrid grid, bool value) =>
        grid.SetValue(HandlePasteByHostProperty, value);

    public static bool GetHandlePasteByHost(DataGrid grid) =>
        (bool)grid.GetValue(HandlePasteByHostProperty);

    public static void SetHandleDeleteByHost(DataGrid grid, bool value) =>
        grid.SetValue(HandleDeleteByHostProperty, value);

    public static bool GetHandleDeleteByHost(DataGrid grid) =>
        (bool)grid.GetValue(HandleDeleteByHostProperty);

    public static void SetHandleCellEditorByHost(DataGrid grid, bool value) =>
        grid.SetValue(HandleCellEditorByHostProperty, value);

    public static bool GetHandleCellEditorByHost(DataGrid grid) =>
        (bool)grid.GetValue(HandleCellEditorByHostProperty);

    /// <summary>
    /// Unlike the other accessors, these accept any DependencyObject, so the flag can also be
    /// stored on elements other than the grid.
    /// </summary>
    public static void SetIsF2Edit(DependencyObject d, bool value) => d.SetValue(IsF2EditProperty, value);
    public static bool GetIsF2Edit(DependencyObject d) => (bool)d.GetValue(IsF2EditProperty);

    /// <summary>
    /// Runs on every change of Enable. Non-grids are ignored, and the Hook marker makes enabling
    /// idempotent.
    /// </summary>
    private static void OnEnableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid) return;
        if (e.NewValue is bool on && on)
        {
            // Without this check a second true would add every handler again, and each key would
            // then be processed twice.
            if (grid.GetValue(HookProperty) is bool alreadyHooked && alreadyHooked)
                return;
            // Attach adds the edit-preparation handlers before the key and text handlers are
            // subscribed.
            Attach(grid);
            grid.PreviewKeyDown += OnAttachedPreviewKeyDown;
            grid.PreviewTextInput += OnAttachedPreviewTextInput;
            grid.IsKeyboardFocusWithinChanged += OnGridKeyboardFocusWithinChanged;
            grid.SetValue(HookProperty, true);
        }
        else if (grid.GetValue(HookProperty) is bool h && h)
        {
            // Only the three event subscriptions are removed here. Clearing Hook lets a later true
            // subscribe again.
            grid.PreviewKeyDown -= OnAttachedPreviewKeyDown;
            grid.PreviewTextInput -= OnAttachedPreviewTextInput;
            grid.IsKeyboardFocusWithinChanged -= OnGridKeyboardFocusWithinChanged;
            grid.ClearValue(HookProperty);
        }
    }

    /// <summary>
    /// Text that an inner element has already handled, and any read-only grid, are skipped. When an
    /// edit starts, the event is marked handled because TryBeginEditFromChar has already put the
    /// character into the editor.
    /// </summary>
    private static void OnAttachedPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (e.Handled)
            return;
        if (sender is not DataGrid grid || grid.IsReadOnly)
            return;
        if (TryBeginEditFromChar(grid, e.Text))
            e.Handled = true;
    }

    /// <summary>
    /// Key presses from any element inside the grid tunnel through here to the shared handler,
    /// which is also public so hosts can call it directly.
    /// </summary>
    private static void OnAttachedPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not DataGrid grid) return;
        HandlePreviewKeyDown(grid, e);
    }

    /// <summary>
    /// Runs when keyboard focus enters the grid but lands on something other than a cell or an
    /// editor, such as the grid itself. Without this, the user would have no active cell to type
    /// into.
    /// </summary>
    private static void OnGridKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not bool active || !active)
            return;
        if (sender is not DataGrid grid)
            return;
        if (Keyboard.FocusedElement is DataGridCell or TextBox or ComboBox)
            return;

        // The work is deferred to Input priority, and both conditions are checked again inside.
        // Focus may have left the grid, or settled on a cell, before the callback runs.
        grid.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!grid.IsKeyboardFocusWithin)
                return;
            if (Keyboard.FocusedElement is DataGridCell or TextBox or ComboBox)
                return;
            EnsureActiveCell(grid);
        }), DispatcherPriority.Input);
    }

    /// <summary>
    /// Removing before adding is required because ConditionalWeakTable.Add throws when the key
    /// already exists. When there is no valid current cell, the grid is left with no anchor.
    /// </summary>
    public static void ResetAnchor(DataGrid grid)
    {
        _anchors.Remove(grid);
        if (grid.CurrentCell.IsValid)
            _anchors.Add(grid, new AnchorBox { Anchor = grid.CurrentCell });
    }

    /// <summary>
    /// True while Shift is held, or when an anchor differs from the current cell and more than one
    /// row or cell is selected. For example, an anchor at row 2, column A, a current cell at row 4,
    /// column A and three selected cells gives true.
    /// </summary>
    public static bool IsExtendingSelection(DataGrid grid)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            return true;

        return _anchors.TryGetValue(grid, out var box)
            && box.Anchor.IsValid
            && grid.CurrentCell.IsValid
            && (!ReferenceEquals(box.Anchor.Item, grid.CurrentCell.Item)
                || !ReferenceEquals(box.Anchor.Column, grid.CurrentCell.Column))
            && (grid.SelectionUnit == DataGridSelectionUnit.FullRow
                ? grid.SelectedItems.Count
                : grid.SelectedCells.Count) > 1;
    }

    /// <summary>
    /// These members only forward to DataGridCellAccessor, so callers can reach that functionality
    /// through this class.
    /// </summary>
    public static bool TryParseFlexibleDecimal(string? raw, out decimal result)
        => DataGridCellAccessor.TryParseFlexibleDecimal(raw, out result);

    public static string? GetCellText(object? dataContext, DataGridColumn column)
        => DataGridCellAccessor.GetCellText(dataContext, column);

    public static void SetCellText(object? dataContext, DataGridColumn column, string? value)
        => DataGridCellAccessor.SetCellText(dataContext, column, value);

    public static void ClearSelection(DataGrid grid)
        => DataGridCellAccessor.ClearSelection(grid);

    public static void CopySelectionToClipboard(DataGrid grid)
        => DataGridCellAccessor.CopySelectionToClipboard(grid);

    internal static void BeginBatchUpdate(object? item)
        => DataGridCellAccessor.BeginBatchUpdate(item);

    internal static void EndBatchUpdate(object? item)
        => DataGridCellAccessor.EndBatchUpdate(item);

    /// <summary>
    /// Limits which visible columns participate in arrow/Tab/Ctrl+Arrow navigation.
    /// E.g. <c>SetColumnScope(grid, c => ((string?)c.Header) != "Incluir")</c>.
    /// Pass null to clear.
    /// </summary>
    public static void SetColumnScope(DataGrid grid, Func<DataGridColumn, bool>? predicate)
    {
        // A null predicate removes the scope. Otherwise GetOrCreateValue creates the box on first
        // use, and each later call overwrites its predicate.
        if (predicate is null)
            _columnScopes.Remove(grid);
        else
            _columnScopes.GetOrCreateValue(grid).Predicate = predicate;
    }

    /// <summary>Visible, non-"#" columns which participate in Excel navigation; respects the per-grid scope.</summary>
    private static List<DataGridColumn> GetNavigableColumns(DataGrid grid, DataGridColumn? currentColumn)
    {
        // The base list is the visible columns whose header is not the string "#", in display
        // order.
        var visible = grid.Columns
            .Where(c => c.Visibility == Visibility.Visible && c.Header as string != "#")
            .OrderBy(c => c.DisplayIndex)
            .ToList();
        // The scope only applies while the current column passes the predicate, or when there is
        // no current column. With visible columns B, C and D and a predicate that rejects C, the
        // list from B is [B, D], but from C it is [B, C, D], so the user can still leave an
        // out-of-scope column.
        if (_columnScopes.TryGetValue(grid, out var box) && box.Predicate is not null
            && (currentColumn is null || box.Predicate(currentColumn)))
        {
            var scoped = visible.Where(box.Predicate).ToList();
            // A predicate that rejects every column falls back to the full visible list, so
            // navigation never ends up with nothing to move to.
            if (scoped.Count > 0) return scoped;
        }
        return visible;
    }

    /// <summary>
    /// OnEnableChanged calls this before subscribing the key handlers. It is public so a grid can
    /// receive the edit-preparation handling directly.
    /// </summary>
    public static void Attach(DataGrid grid)
    {
        grid.PreparingCellForEdit += DataGridCellEditorHandler.OnPreparingCellForEdit;
        grid.BeginningEdit += (_, _) => ClearCopyMarker(grid);
    }

    /// <summary>
    /// Rejects empty text and control characters such as backspace, input that arrives while a cell
    /// is already editing, and cells with no column or a read-only column or grid.
    /// </summary>
    public static bool TryBeginEditFromChar(DataGrid grid, string typedText)
    {
        if (string.IsNullOrEmpty(typedText) || char.IsControl(typedText[0]))
            return false;
        if (IsEditing(grid))
            return false;
        var col = grid.CurrentCell.Column;
        if (col == null || col.IsReadOnly || grid.IsReadOnly)
            return false;

        // Both flags are set before BeginEdit, so they already hold while BeginEdit raises
        // PreparingCellForEdit, which Attach routes to DataGridCellEditorHandler.
        DataGridCellEditorHandler.LastEditInitiatedByChar = true;
        DataGridCellEditorHandler.PendingCharEdit = true;
        try
        {
            // If BeginEdit refuses or throws, both flags are reset so a later edit is not treated
            // as started by typing; any exception is rethrown after the reset.
            if (!grid.BeginEdit())
            {
                DataGridCellEditorHandler.LastEditInitiatedByChar = false;
                DataGridCellEditorHandler.PendingCharEdit = false;
                return false;
            }
        }
        catch
        {
            DataGridCellEditorHandler.LastEditInitiatedByChar = false;
            DataGridCellEditorHandler.PendingCharEdit = false;
            throw;
        }

        // UpdateLayout builds the editing template's visual tree, so the TextBox or ComboBox can
        // be found straight after BeginEdit.
        var cell = GetCurrentCell(grid);
        cell?.UpdateLayout();
        if (cell != null)
        {
            var textBox = FindVisualChild<TextBox>(cell);
            if (textBox != null)
            {
                textBox.Focus();
                // The typed character replaces the whole cell text instead of being appended.
                // Typing "5" on a cell that shows "120" starts the edit with "5" and the caret
                // after it.
                textBox.SetCurrentValue(TextBox.TextProperty, typedText);
                textBox.CaretIndex = textBox.Text.Length;
                textBox.SelectionLength = 0;
                // Removing the handler before adding it keeps a reused editor instance from ending
                // up with two subscriptions.
                textBox.PreviewTextInput -= DataGridCellEditorHandler.OnEditorPreviewTextInput;
                textBox.PreviewTextInput += DataGridCellEditorHandler.OnEditorPreviewTextInput;
                // Queued at Input priority, after the focus change has been processed. It clears
                // the flags, and if anything selected the text in the meantime, it collapses the
                // selection to the end so the next keystroke appends.
                textBox.Dispatcher.BeginInvoke(new Action(() =>
                {
                    DataGridCellEditorHandler.PendingCharEdit = false;
                    DataGridCellEditorHandler.LastEditInitiatedByChar = false;
                    if (textBox.SelectionLength > 0)
                    {
                        textBox.CaretIndex = textBox.Text.Length;
                        textBox.SelectionLength = 0;
                    }
                }), DispatcherPriority.Input);
                return true;
            }

            // For ComboBox editors, an inner TextBox gets the same seeding and deferred cleanup;
            // otherwise the text goes to ComboBox.Text. Either way the drop-down is opened.
            if (cell != null)
            {
                var combo = FindVisualChild<ComboBox>(cell);
                if (combo != null)
                {
                    combo.Focus();
                    var innerBox = FindVisualChild<TextBox>(combo);
                    if (innerBox != null)
                    {
                        innerBox.SetCurrentValue(TextBox.TextProperty, typedText);
                        innerBox.CaretIndex = typedText.Length;
                        innerBox.SelectionLength = 0;
                        innerBox.PreviewTextInput -= DataGridCellEditorHandler.OnEditorPreviewTextInput;
                        innerBox.PreviewTextInput += DataGridCellEditorHandler.OnEditorPreviewTextInput;
                        innerBox.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            DataGridCellEditorHandler.PendingCharEdit = false;
                            DataGridCellEditorHandler.LastEditInitiatedByChar = false;
                            if (innerBox.SelectionLength > 0)
                            {
                                innerBox.CaretIndex = innerBox.Text.Length;
                                innerBox.SelectionLength = 0;
                            }
                        }), DispatcherPriority.Input);
                    }
                    else
                        combo.SetCurrentValue(ComboBox.TextProperty, typedText);
                    combo.IsDropDownOpen = true;
                    return true;
                }
            }
        }

        // Reached when the cell has no TextBox or ComboBox, even if BeginEdit succeeded. The
        // caller then leaves the text input unhandled.
        return false;
    }

    public static void HandlePreviewKeyDown(DataGrid grid, KeyEventArgs e)
    {
        // Keys that start inside a column header are left entirely to the header.
        if (e.OriginalSource is DependencyObject source && FindParent<DataGridColumnHeader>(source) is not null)
            return;

        if (e.Key == Key.Escape)
        {
            // Escape that comes from inside a TextBox is left to the editor. Otherwise the edit is
            // cancelled and the copy marker is removed.
            if (e.OriginalSource is TextBox || (e.OriginalSource as DependencyObject is { } d && FindParent<TextBox>(d) is { }))
                return;
            grid.CancelEdit();
            ClearCopyMarker(grid);
            e.Handled = true;
            return;
        }

        // Every other shortcut applies only when the current cell is not editing; while editing,
        // those keys reach the editor untouched.
        if (!IsEditing(grid))
        {
            // When there is no current column, F2 first makes a current cell from SelectedItem and
            // the first visible editable column, or else the first visible column. With no
            // selected item, BeginEdit runs without a current cell.
            if (e.Key == Key.F2)
            {
                DataGridCellEditorHandler.LastEditInitiatedByF2 = true;
                var current = grid.CurrentCell;
                if (current.Column == null)
                {
                    var fallback = grid.Columns
                        .FirstOrDefault(c => c.Visibility == Visibility.Visible && !c.IsReadOnly)
                        ?? grid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible);
                    if (fallback != null && grid.SelectedItem != null)
                        grid.CurrentCell = new DataGridCellInfo(grid.SelectedItem, fallback);
                }
                grid.BeginEdit();
                e.Handled = true;
                return;
            }

            // Modifiers must be exactly Control, so Ctrl+Shift+C is not handled here.
            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
            {
                CopySelectionToClipboard(grid);
                e.Handled = true;
                return;
            }

            // Paste is skipped for read-only grids and when the host owns paste. Empty clipboard
            // text, or a paste that TryPasteIntoSelection rejects, leaves the key unhandled.
            if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && !grid.IsReadOnly)
            {
                if (GetHandlePasteByHost(grid))
                    return;
                var text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
                if (!string.IsNullOrEmpty(text) && TryPasteIntoSelection(grid, text))
                    e.Handled = true;
                return;
            }

            // With no current cell, one is set up from SelectedItem or the first row, using the
            // same column fallback as F2. Enter moves one row down, or up with Shift, and keeps
            // the column. Tab moves one column right, or left with Shift, and wraps onto the next
            // or previous row.
            if (e.Key is Key.Tab or Key.Enter)
            {
                if (!grid.CurrentCell.IsValid || grid.CurrentCell.Column == null)
                {
                    if (grid.Items.Count > 0)
                    {
                        var item = grid.SelectedItem ?? grid.Items[0];
                        var col = grid.Columns
                            .FirstOrDefault(c => c.Visibility == Visibility.Visible && !c.IsReadOnly)
                            ?? grid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible);
                        if (col != null)
                        {
                            grid.CurrentCell = new DataGridCellInfo(item, col);
                            DataGridSelection.SeleccionarFila(grid, item, col);
                        }
                    }
                }

                var current = grid.CurrentCell.Column
                    ?? grid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible && !c.IsReadOnly)
                    ?? grid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible);
                var currentItem = grid.CurrentCell.Item ?? grid.SelectedItem;
                // If no column or row can be found, the key stays unhandled and the checks below
                // still run.
                if (current != null && currentItem != null)
                {
                    if (e.Key == Key.Enter)
                        MoveToRowOffset(grid, current,
                            (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift ? -1 : 1, currentItem);
                    else
                        MoveToColumnOffset(grid, current,
                            (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift ? -1 : 1, true, currentItem);
                    e.Handled = true;
                    return;
                }
            }

            if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
            {
                SelectAll(grid);
                e.Handled = true;
                return;
            }

            // Ctrl+D fills down and Ctrl+R fills right. In FullRow mode a multi-row selection is
            // swallowed with no action. In cell mode, a selection of 2 to 50 cells is given to
            // FillSelection, and other multi-cell selections are swallowed. A single cell falls
            // through unhandled.
            if ((e.Key == Key.D || e.Key == Key.R)
                && Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (grid.SelectionUnit == DataGridSelectionUnit.FullRow)
                {
                    if (grid.SelectedItems.Count > 1)
                    {
                        e.Handled = true;
                        return;
                    }
                }
                else
                {
                    int selectedCount = grid.SelectedCells.Count;
                    if (selectedCount >= 2 && selectedCount <= 50
                        && DataGridCellAccessor.FillSelection(grid, e.Key == Key.D))
                    {
                        e.Handled = true;
                        return;
                    }
                    if (selectedCount > 1 || grid.SelectedItems.Count > 1)
                    {
                        e.Handled = true;
                        return;
                    }
                }
            }

            // Ctrl+B and Ctrl+F are always marked handled. The Find command runs if it can execute
            // for the grid; otherwise the nearest ancestor implementing IInGridSearchable opens
            // its search.
            if ((e.Key == Key.B || e.Key == Key.F) && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                if (ApplicationCommands.Find.CanExecute(null, grid))
                {
                    ApplicationCommands.Find.Execute(null, grid);
                    return;
                }

                if (FindParent<IInGridSearchable>(grid) is { } searchable)
                    searchable.OpenGridSearch();
                return;
            }

            if ((e.Key == Key.I || e.Key == Key.U) && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                return;
            }

            // Delete and Backspace clear the selection only when at least one selected cell is in
            // an editable column. If every selected cell is read-only, the key falls through
            // unhandled.
            if (e.Key is Key.Delete or Key.Back)
            {
                if (e.OriginalSource is TextBox)
                    return;
                if (GetHandleDeleteByHost(grid))
                    return;
                if (grid.SelectedCells.Any(c =>
                    c.IsValid && c.Column != null && !c.Column.IsReadOnly))
                {
                    ClearSelection(grid);
                    e.Handled = true;
                    return;
                }
            }

            // The `is` pattern covers the six keys and is evaluated before `&&`, so any Alt
            // combination skips this block.
            if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down or Key.PageUp or Key.PageDown &&
                (Keyboard.Modifiers & ModifierKeys.Alt) == 0)
            {
                if (e.OriginalSource is TextBox)
                    return;

                var current = grid.CurrentCell;
                var column = current.Column;
                // When there is no usable current cell, one is set up from the selected or first
                // row, as for Tab and Enter, before the move.
                if (!current.IsValid || column == null)
                {
                    if (grid.Items.Count > 0)
                    {
                        var item = grid.SelectedItem ?? grid.Items[0];
                        var col = grid.Columns
                            .FirstOrDefault(c => c.Visibility == Visibility.Visible && !c.IsReadOnly)
                            ?? grid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible);
                        if (col != null)
                        {
                            grid.CurrentCell = new DataGridCellInfo(item, col);
                            DataGridSelection.SeleccionarFila(grid, item, col);
                        }
                    }

                    current = grid.CurrentCell;
                }

                if (current.IsValid && current.Column != null)
                {
                    // The key is handled once a valid current cell exists. Shift extends the
                    // selection, reaching the data edge when Ctrl is also held. Ctrl alone jumps
                    // to the data edge for arrows; Ctrl+PageUp and Ctrl+PageDown fall through to
                    // plain paging.
                    e.Handled = true;
                    bool extendSelection = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                    bool jumpToEdge = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

                    if (extendSelection)
                    {
                        ExtendSelection(grid, e.Key, jumpToEdge);
                    }
                    else if (jumpToEdge && e.Key is not (Key.PageUp or Key.PageDown))
                    {
                        MoveToEdge(grid, e.Key);
                    }
                    else
                    {
                        // For example, PageDown with a page count of 20 gives rowOffset 20, Up
                        // gives -1, and Left gives colOffset -1 and rowOffset 0. Horizontal moves
                        // never wrap onto another row.
                        int colOffset = e.Key == Key.Right ? 1 : e.Key == Key.Left ? -1 : 0;
                        int rowOffset = e.Key is Key.PageDown or Key.PageUp
                            ? GlobalPageNavigationHandler.GetPageRowCount(grid)
                            : 1;
                        rowOffset = e.Key is Key.Down or Key.PageDown ? rowOffset : e.Key is Key.Up or Key.PageUp ? -rowOffset : 0;
                        if (colOffset != 0)
                            MoveToColumnOffset(grid, grid.CurrentCell.Column, colOffset, wrapRows: false);
                        else if (rowOffset != 0)
                            MoveToRowOffset(grid, grid.CurrentCell.Column, rowOffset);
                    }
                }
            }

            // Home and End with no modifier, or with Ctrl only. Without Ctrl they stay in the
            // current row and use the navigable columns. With Ctrl they use every visible column,
            // ignoring the "#" rule and the scope, and go to the first or last row. For example,
            // Ctrl+End on 10 rows focuses row 9 and the last visible column.
            if (e.Key is Key.Home or Key.End &&
                (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Control))
            {
                if (e.OriginalSource is TextBox)
                    return;
                e.Handled = true;
                if (grid.CurrentCell.IsValid)
                {
                    bool useVisibleOrder = Keyboard.Modifiers == ModifierKeys.Control;
                    var columns = useVisibleOrder
                        ? grid.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).ToList()
                        : GetNavigableColumns(grid, grid.CurrentCell.Column);
                    var endMost = e.Key == Key.Home
                        ? columns.FirstOrDefault()
                        : columns.LastOrDefault();

                    int itemsCount = grid.Items.Count;
                    var currentItem = grid.CurrentCell.Item;
                    int currentRowIndex = itemsCount > 0 ? grid.Items.IndexOf(currentItem) : -1;

                    if (endMost != null && itemsCount > 0)
                    {
                        int targetRowIndex = useVisibleOrder
                            ? (e.Key == Key.Home ? 0 : itemsCount - 1)
                            : currentRowIndex;
                        if (targetRowIndex >= 0)
                            FocusCell(grid, targetRowIndex, endMost);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The cell is committed before the row, so the editor's value is written before the row-level
    /// commit ends the row edit.
    /// </summary>
    internal static void CommitCellAndRow(DataGrid grid)
    {
        grid.CommitEdit(DataGridEditingUnit.Cell, true);
        grid.CommitEdit(DataGridEditingUnit.Row, true);
    }

    internal static void MoveToRowOffset(
        DataGrid grid,
        DataGridColumn column,
        int rowOffset,
        object? currentRowItem = null)
    {
        // The row comes from the explicit item, then the current cell, then SelectedItem, and
        // SelectedIndex is used when none of these is found in Items.
        object? item = currentRowItem ?? grid.CurrentCell.Item ?? grid.SelectedItem;
        int currentIndex = item != null ? grid.Items.IndexOf(item) : -1;
        if (currentIndex < 0)
            currentIndex = grid.SelectedIndex;
        if (currentIndex < 0 || grid.Items.Count == 0)
            return;

        // The target is clamped to the item range. On 5 rows, at index 3, an offset of +20 gives
        // 4. At index 4, +1 also gives 4, which equals the current index, so nothing moves.
        int targetIndex = Math.Clamp(currentIndex + rowOffset, 0, grid.Items.Count - 1);
        if (targetIndex == currentIndex)
            return;

        FocusCell(grid, targetIndex, column);
    }

    /// <summary>Index of the target row for Ctrl+Up/Down down a column, considering
    /// data content: if the current cell has data and the next one too, it jumps until
    /// before/after the group of contiguous cells; otherwise it searches data downward/upward;
    /// without data it goes to the first/last row.</summary>
    private static int FindRowDataEdgeIndex(DataGrid grid, DataGridColumn column, int currentRow, int direction)
    {
        // A current row outside the item range is returned unchanged. From the first or last row,
        // a move past the edge returns that same edge.
        int max = grid.Items.Count;
        if (currentRow < 0 || currentRow >= max)
            return currentRow;

        int next = currentRow + direction;
        if (next < 0) return 0;
        if (next >= max) return max - 1;

        bool HasContent(int i) =>
            i >= 0 && i < max && !string.IsNullOrWhiteSpace(GetCellText(grid.Items[i], column));

        // Worked example with cell texts a, b, c, "", "", d, "" in rows 0 to 6. Going down from
        // row 0, rows 0 and 1 both have text, so the walk stops at row 2. From row 2, row 3 is
        // empty, so the search finds row 5. From row 5, rows 6 and beyond are empty, so the result
        // clamps to row 6.
        if (HasContent(currentRow) && HasContent(next))
        {
            int i = next;
            while (i + direction >= 0 && i + direction < max && HasContent(i + direction))
                i += direction;
            return i;
        }

        int j = next;
        while (j >= 0 && j < max && !HasContent(j))
            j += direction;
        return j < 0 ? 0 : j >= max ? max - 1 : j;
    }

    /// <summary>Index of the target column for Ctrl+Left/Right considering data content.</summary>
    private static int FindColumnDataEdgeIndex(DataGrid grid, List<DataGridColumn> columns, object rowItem, int currentCol, int direction)
    {
        // Same algorithm as FindRowDataEdgeIndex, applied across one row. Indexes refer to the
        // supplied column list, not to grid.Columns.
        int max = columns.Count;
        if (currentCol < 0 || currentCol >= max)
            return currentCol;

        int next = currentCol + direction;
        if (next < 0) return 0;
        if (next >= max) return max - 1;

        bool HasContent(int i) =>
            i >= 0 && i < max && !string.IsNullOrWhiteSpace(GetCellText(rowItem, columns[i]));

        if (HasContent(currentCol) && HasContent(next))
        {
            int i = next;
            while (i + direction >= 0 && i + direction < max && HasContent(i + direction))
                i += direction;
            return i;
        }

        int j = next;
        while (j >= 0 && j < max && !HasContent(j))
            j += direction;
        return j < 0 ? 0 : j >= max ? max - 1 : j;
    }

    /// <summary>Moves from the given row to the data edge row of the column (Ctrl+Up/Down).</summary>
    public static void MoveToRowDataEdge(DataGrid grid, DataGridColumn column, object currentRowItem, int direction)
    {
        // A row item that is null, or not in Items, leaves the current cell where it is.
        int rowIdx = currentRowItem is not null
            ? grid.Items.IndexOf(currentRowItem)
            : -1;
        if (rowIdx < 0)
            return;
        int target = FindRowDataEdgeIndex(grid, column, rowIdx, direction);
        FocusCell(grid, target, column);
    }

    internal static void MoveToColumnOffset(
        DataGrid grid,
        DataGridColumn currentColumn,
        int columnOffset,
        bool wrapRows,
        object? currentRowItem = null)
    {
        // The row is found as in MoveToRowOffset. With wrapRows, the column list is every visible
        // editable column, ignoring the "#" rule and the scope; otherwise it is the navigable
        // columns.
        object? item = currentRowItem ?? grid.CurrentCell.Item ?? grid.SelectedItem;
        int rowIndex = item != null ? grid.Items.IndexOf(item) : -1;
        if (rowIndex < 0)
            rowIndex = grid.SelectedIndex;
        if (rowIndex < 0)
            return;

        var columns = wrapRows
            ? grid.Columns
                .Where(c => c.Visibility == Visibility.Visible && !c.IsReadOnly)
                .OrderBy(c => c.DisplayIndex)
                .ToList()
            : GetNavigableColumns(grid, currentColumn);
        if (columns.Count == 0)
            return;

        int targetRow = rowIndex;
        int targetColIndex;
        int currentColumnIndex = columns.IndexOf(currentColumn);
        // The current column may be missing from the list, for example a read-only column on Tab.
        // The nearest listed column by DisplayIndex in the direction of travel is then used, and
        // offset 0 picks the first listed column.
        if (currentColumnIndex < 0)
        {
            // Current column not in scoped list - find nearest scoped column
            if (columnOffset > 0)
            {
                targetColIndex = columns.FindIndex(c => c.DisplayIndex > currentColumn.DisplayIndex);
                if (targetColIndex < 0)
                {
                    if (!wrapRows)
                        return;
                    targetRow++;
                    targetColIndex = 0;
                }
            }
            else if (columnOffset < 0)
            {
                targetColIndex = columns.FindLastIndex(c => c.DisplayIndex < currentColumn.DisplayIndex);
                if (targetColIndex < 0)
                {
                    if (!wrapRows)
                        return;
                    targetRow--;
                    targetColIndex = columns.Count - 1;
                }
            }
            else
            {
                targetColIndex = 0;
            }
        }
        else
        {
            // Wrapping example with editable columns [B, C, D]: Tab on D moves to column B of the
            // next row. Shift+Tab on B moves to column D of the previous row.
            targetColIndex = currentColumnIndex + columnOffset;
            if (targetColIndex < 0)
            {
                if (!wrapRows)
                    return;
                targetRow--;
                targetColIndex = columns.Count - 1;
            }
            else if (targetColIndex >= columns.Count)
            {
                if (!wrapRows)
                    return;
                targetRow++;
                targetColIndex = 0;
            }
        }

        // Wrapping past the first row goes to the last row's last column, and past the last row
        // goes to row 0, column 0, so Tab cycles through the whole grid.
        if (targetRow < 0)
        {
            if (wrapRows && grid.Items.Count > 0)
            {
                targetRow = grid.Items.Count - 1;
                targetColIndex = columns.Count - 1;
            }
            else
            {
                return;
            }
        }
        else if (targetRow >= grid.Items.Count)
        {
            if (wrapRows && grid.Items.Count > 0)
            {
                targetRow = 0;
                targetColIndex = 0;
            }
            else
            {
                return;
            }
        }

        FocusCell(grid, targetRow, columns[targetColIndex]);
    }

    /// <summary>
    /// Ensures the DataGrid has an active cell (normally the record in <c>SelectedItem</c>)
    /// when the grid has keyboard focus but no internal WPF focus inside a cell — common with several stacked detail/subdetail grids.
    /// </summary>
    public static void EnsureActiveCell(DataGrid? grid)
    {
        // Empty grids are skipped. A current cell whose item is still in Items gets focus again;
        // otherwise the active cell is built from SelectedItem, or the first row, and the first
        // visible editable column, or else the first visible column.
        if (grid == null || grid.Items.Count == 0)
            return;

        if (grid.CurrentCell.IsValid
            && grid.CurrentCell.Column != null
            && grid.CurrentCell.Item != null
            && grid.Items.Contains(grid.CurrentCell.Item))
        {
            var row = grid.Items.IndexOf(grid.CurrentCell.Item);
            if (row >= 0)
            {
                FocusCell(grid, row, grid.CurrentCell.Column);
                return;
            }
        }

        var item = grid.SelectedItem ?? grid.Items[0];
        var column = grid.Columns
            .FirstOrDefault(c => c.Visibility == Visibility.Visible && !c.IsReadOnly)
            ?? grid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible);
        if (column == null)
            return;

        var rowIndex = grid.Items.IndexOf(item);
        if (rowIndex >= 0)
            FocusCell(grid, rowIndex, column);
    }

    /// <summary>
    /// Sets the active cell, ensures the row is rendered, and assigns WPF focus to
    /// the cell's <see cref="DataGridCell"/>. Without this the grid only receives focus
    /// on its first <see cref="DataGridRow"/>, which prevents starting typing edits.
    /// </summary>
    public static void FocusCell(DataGrid grid, int rowIndex, DataGridColumn? column)
    {
        // Rows outside the item range, null columns, and columns that are hidden or have a
        // negative DisplayIndex are ignored.
        if (rowIndex < 0 || rowIndex >= grid.Items.Count)
            return;

        if (column == null || column.DisplayIndex < 0 || column.Visibility != Visibility.Visible)
            return;

        // If navigating to a frozen column (DisplayIndex <= FrozenColumnCount), scroll to the beginning
        // to ensure the frozen columns are visible before focusing
        if (grid.FrozenColumnCount > 0 && column.DisplayIndex <= grid.FrozenColumnCount)
        {
            var scrollViewer = FindVisualChild<ScrollViewer>(grid);
            if (scrollViewer != null && scrollViewer.HorizontalOffset > 0)
            {
                scrollViewer.ScrollToHorizontalOffset(0);
            }
        }

        var item = grid.Items[rowIndex];
        DataGridSelection.SeleccionarFila(grid, item, column);
        grid.CurrentCell = new DataGridCellInfo(item, column);
        // Each focused cell becomes the new selection anchor, so a following Shift+arrow extends
        // the selection from this cell.
        _anchors.Remove(grid);
        _anchors.Add(grid, new AnchorBox { Anchor = grid.CurrentCell });

        grid.Focus();
        Keyboard.Focus(grid);

        // When the cell container already exists, it is selected and focused straight away.
        // Otherwise the grid scrolls to it and TryFocus retries up to four more times on the
        // dispatcher.
        var realizedCell = TryGetRealizedCell(grid, item, column);
        if (realizedCell != null)
        {
            realizedCell.IsSelected = true;
            realizedCell.Focus();
            Keyboard.Focus(realizedCell);
            return;
        }

        // Row or cell not yet realized: schedule ScrollIntoView and focus once it is.
        grid.ScrollIntoView(item, column);
        TryFocus(grid, item, column, 4);
    }

    /// <summary>
    /// Returns null when the row container, its cells presenter or the cell container has not been
    /// generated, which is common with virtualized rows. The cell is looked up by the column's
    /// position in grid.Columns, not by its DisplayIndex.
    /// </summary>
    private static DataGridCell? TryGetRealizedCell(DataGrid grid, object item, DataGridColumn column)
    {
        if (grid.ItemContainerGenerator.ContainerFromItem(item) is not DataGridRow row)
            return null;
        var cellsPresenter = FindVisualChild<DataGridCellsPresenter>(row);
        if (cellsPresenter == null)
            return null;

        var columnIndex = grid.Columns.IndexOf(column);
        if (columnIndex < 0)
            return null;

        return cellsPresenter.ItemContainerGenerator.ContainerFromIndex(columnIndex) as DataGridCell;
    }

    /// <summary>
    /// FullRow grids select every item; other selection units select every cell.
    /// </summary>
    private static void SelectAll(DataGrid grid)
    {
        if (grid.SelectionUnit == DataGridSelectionUnit.FullRow)
            grid.SelectAll();
        else
            grid.SelectAllCells();
    }

    /// <summary>
    /// Works with indexes into the navigable columns and Items. A current cell outside them does
    /// nothing.
    /// </summary>
    internal static void ExtendSelection(DataGrid grid, Key key, bool toEdge)
    {
        var columns = GetNavigableColumns(grid, grid.CurrentCell.Column);
        if (columns.Count == 0 || grid.Items.Count == 0)
            return;

        int currentRow = grid.Items.IndexOf(grid.CurrentCell.Item);
        int currentCol = columns.IndexOf(grid.CurrentCell.Column);
        if (currentRow < 0 || currentCol < 0) return;

        int targetRow = currentRow;
        int targetCol = currentCol;

        // With Ctrl, arrows use the data-edge search and PageUp or PageDown go to the first or
        // last row. Without Ctrl, each move is one step, or one page, clamped to the grid's
        // bounds.
        if (toEdge)
        {
            switch (key)
            {
                case Key.Left: targetCol = FindColumnDataEdgeIndex(grid, columns, grid.CurrentCell.Item, currentCol, -1); break;
                case Key.Right: targetCol = FindColumnDataEdgeIndex(grid, columns, grid.CurrentCell.Item, currentCol, 1); break;
                case Key.Up: targetRow = FindRowDataEdgeIndex(grid, columns[currentCol], currentRow, -1); break;
                case Key.Down: targetRow = FindRowDataEdgeIndex(grid, columns[currentCol], currentRow, 1); break;
                case Key.PageUp: targetRow = 0; break;
                case Key.PageDown: targetRow = grid.Items.Count - 1; break;
            }
        }
        else
        {
            switch (key)
            {
                case Key.Left: targetCol = Math.Max(0, currentCol - 1); break;
                case Key.Right: targetCol = Math.Min(columns.Count - 1, currentCol + 1); break;
                case Key.Up: targetRow = Math.Max(0, currentRow - 1); break;
                case Key.Down: targetRow = Math.Min(grid.Items.Count - 1, currentRow + 1); break;
                case Key.PageUp: targetRow = Math.Max(0, currentRow - GlobalPageNavigationHandler.GetPageRowCount(grid)); break;
                case Key.PageDown: targetRow = Math.Min(grid.Items.Count - 1, currentRow + GlobalPageNavigationHandler.GetPageRowCount(grid)); break;
            }
        }

        var targetItem = grid.Items[targetRow];
        var targetColObj = columns[targetCol];

        // A newly created box holds a default, invalid cell info, so the current cell becomes the
        // anchor. This method never moves the anchor; only FocusCell and ResetAnchor replace it,
        // so repeated Shift moves keep growing from the same corner.
        var box = _anchors.GetOrCreateValue(grid);
        if (!box.Anchor.IsValid)
            box.Anchor = grid.CurrentCell;

        // If the anchor's row or column is no longer in the lists, the current row or column takes
        // its place.
        int anchorRow = grid.Items.IndexOf(box.Anchor.Item);
        int anchorCol = columns.IndexOf(box.Anchor.Column);
        if (anchorRow < 0) anchorRow = currentRow;
        if (anchorCol < 0) anchorCol = currentCol;

        // The selection is the rectangle between anchor and target. With columns [A, B, C, D], an
        // anchor at row 1, column B and a target at row 3, column D, it holds rows 1 to 3 and
        // columns B to D, which is 9 cells.
        int minRow = Math.Min(anchorRow, targetRow);
        int maxRow = Math.Max(anchorRow, targetRow);
        int minCol = Math.Min(anchorCol, targetCol);
        int maxCol = Math.Max(anchorCol, targetCol);

        var selection = new List<DataGridCellInfo>();
        for (int r = minRow; r <= maxRow; r++)
        {
            var item = grid.Items[r];
            for (int c = minCol; c <= maxCol; c++)
                selection.Add(new DataGridCellInfo(item, columns[c]));
        }

        var target = new DataGridCellInfo(targetItem, targetColObj);
        grid.CurrentCell = target;
        ApplyCellSelection(grid, selection);

        var realized = TryGetRealizedCell(grid, targetItem, targetColObj);
        if (realized != null)
        {
            // The selection is applied again after focusing, so that any change the focus move
            // makes to the selection is overwritten by the rectangle.
            realized.Focus();
            Keyboard.Focus(realized);
            ApplyCellSelection(grid, selection);
        }
        else
        {
            // When the target is not realized, the rectangle and the target cell are passed to
            // TryFocus, so RestoreSelection can apply them again once focus arrives.
            grid.ScrollIntoView(targetItem, targetColObj);
            TryFocus(grid, targetItem, targetColObj, 4, selection, target);
        }
    }

    /// <summary>
    /// Ctrl+Left and Ctrl+Right search across the current row, and Ctrl+Up and Ctrl+Down search
    /// down the current column. Any other key does nothing. Each move ends in FocusCell, which also
    /// resets the anchor.
    /// </summary>
    private static void MoveToEdge(DataGrid grid, Key key)
    {
        var columns = GetNavigableColumns(grid, grid.CurrentCell.Column);
        if (columns.Count == 0 || grid.Items.Count == 0)
            return;

        var item = grid.CurrentCell.Item;
        int rowIndex = grid.Items.IndexOf(item);
        int colIndex = columns.IndexOf(grid.CurrentCell.Column);
        if (rowIndex < 0 || colIndex < 0) return;

        switch (key)
        {
            case Key.Left:
                int leftTarget = FindColumnDataEdgeIndex(grid, columns, item, colIndex, -1);
                FocusCell(grid, rowIndex, columns[leftTarget]);
                break;
            case Key.Right:
                int rightTarget = FindColumnDataEdgeIndex(grid, columns, item, colIndex, 1);
                FocusCell(grid, rowIndex, columns[rightTarget]);
                break;
            case Key.Up:
                MoveToRowDataEdge(grid, columns[colIndex], item, -1);
                break;
            case Key.Down:
                MoveToRowDataEdge(grid, columns[colIndex], item, 1);
                break;
        }
    }

    private static void ShowCopyMarker(DataGrid grid, List<DataGridCellInfo> cells) =>
        DataGridClipboardSupport.ShowCopyMarker(grid, cells);

    /// <summary>
    /// Called on Escape and, through Attach, whenever the grid begins an edit.
    /// </summary>
    public static void ClearCopyMarker(DataGrid grid) =>
        DataGridClipboardSupport.ClearCopyMarker(grid);

    /// <summary>
    /// When no predicate is given, one that marks no column as special is passed instead.
    /// </summary>
    public static bool TryPasteIntoSelection(
        DataGrid grid,
        string? clipboardText,
        Func<DataGridColumn, bool>? isSpecialColumn = null) =>
        DataGridClipboardSupport.TryPasteIntoSelection(grid, clipboardText, isSpecialColumn ?? (_ => false));

    /// <summary>Returns the internal <see cref="TextBox"/> of a cell being edited, or null.</summary>
    public static TextBox? FindEditingTextBox(DataGrid grid)
    {
        // Goes through GetCurrentCell, which may scroll the grid, and returns the first TextBox
        // found in that cell's visual tree. It does not check IsEditing itself.
        var cell = GetCurrentCell(grid);
        cell?.UpdateLayout();
        return cell == null ? null : FindVisualChild<TextBox>(cell);
    }

    /// <summary>
    /// Overload for moves with no selection to restore; it passes a null list and a default cell
    /// info.
    /// </summary>
    private static void TryFocus(
        DataGrid grid,
        object item,
        DataGridColumn column,
        int retryCount) =>
        TryFocus(grid, item, column, retryCount, null, default);

    private static void TryFocus(
        DataGrid grid,
        object item,
        DataGridColumn column,
        int retryCount,
        List<DataGridCellInfo>? keepSelection,
        DataGridCellInfo keepCurrent)
    {
        // Each attempt is queued at Render priority, so layout after ScrollIntoView can generate
        // the row and cell containers first. A retryCount of 4 allows up to five attempts, and
        // after the last one the method stops without focusing.
        grid.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (grid.ItemContainerGenerator.ContainerFromItem(item) is DataGridRow row)
            {
                var cellsPresenter = FindVisualChild<DataGridCellsPresenter>(row);
                if (cellsPresenter != null)
                {
                    var columnIndex = grid.Columns.IndexOf(column);
                    if (columnIndex >= 0 &&
                        cellsPresenter.ItemContainerGenerator.ContainerFromIndex(columnIndex) is DataGridCell cell)
                    {
                        cell.Focus();
                        Keyboard.Focus(cell);
                        RestoreSelection(grid, keepSelection, keepCurrent);
                        return;
                    }
                }
            }

            if (retryCount > 0)
                TryFocus(grid, item, column, retryCount - 1, keepSelection, keepCurrent);
        }), DispatcherPriority.Render);
    }

    private static void RestoreSelection(
        DataGrid grid,
        List<DataGridCellInfo>? keepSelection,
        DataGridCellInfo keepCurrent)
    {
        // Only selections of more than one cell are restored, and a selection already larger than
        // the saved one is left as it is.
        if (keepSelection == null || keepSelection.Count <= 1)
            return;

        int selectedCount = grid.SelectionUnit == DataGridSelectionUnit.FullRow
            ? grid.SelectedItems.Count
            : grid.SelectedCells.Count;
        if (selectedCount > keepSelection.Count)
            return;

        // CurrentCell is set again before the selection is applied, so the focused cell and the
        // active cell stay in step with the target.
        if (keepCurrent.IsValid)
            grid.CurrentCell = keepCurrent;
        ApplyCellSelection(grid, keepSelection);
    }

    private static void ApplyCellSelection(
        DataGrid grid,
        IReadOnlyList<DataGridCellInfo> selection)
    {
        // In FullRow mode only Extended selection mode is changed, and each row is added once even
        // though several cells of the rectangle share it. Other FullRow modes keep their current
        // selection.
        if (grid.SelectionUnit == DataGridSelectionUnit.FullRow)
        {
            if (grid.SelectionMode == DataGridSelectionMode.Extended)
            {
                grid.SelectedItems.Clear();
                foreach (var it in selection.Select(c => c.Item).Where(it => it != null).Distinct())
                    grid.SelectedItems.Add(it!);
            }
            return;
        }

        // In cell mode the selection is replaced wholesale, and invalid cell infos are skipped.
        grid.SelectedCells.Clear();
        foreach (var c in selection)
        {
            if (c.IsValid)
                grid.SelectedCells.Add(c);
        }
    }

    /// <summary>
    /// A current cell without a realized container counts as not editing.
    /// </summary>
    internal static bool IsEditing(DataGrid grid) =>
        GetCurrentCell(grid)?.IsEditing is true;

    /// <summary>
    /// Finds the DataGridCell container for CurrentCell, or null. As a side effect it may scroll
    /// the grid, and so may IsEditing through it. The second lookup can still return null if layout
    /// has not produced the container yet.
    /// </summary>
    internal static DataGridCell? GetCurrentCell(DataGrid grid)
    {
        var current = grid.CurrentCell;
        if (!current.IsValid)
            return null;

        if (grid.ItemContainerGenerator.ContainerFromItem(current.Item) is not DataGridRow row)
            return null;

        var columnIndex = grid.Columns.IndexOf(current.Column);
        if (columnIndex < 0)
            return null;

        var cellsPresenter = FindVisualChild<DataGridCellsPresenter>(row);
        if (cellsPresenter == null)
            return null;

        // If cell is not yet realized, scroll into view to realize it
        var cell = cellsPresenter.ItemContainerGenerator.ContainerFromIndex(columnIndex) as DataGridCell;
        if (cell == null)
        {
            grid.ScrollIntoView(row.Item, grid.Columns[columnIndex]);
            cell = cellsPresenter.ItemContainerGenerator.ContainerFromIndex(columnIndex) as DataGridCell;
        }

        return cell;
    }

    /// <summary>
    /// Searches the whole subtree depth-first and returns the first match. A match nested under an
    /// earlier child wins over a shallower one under a later child.
    /// </summary>
    internal static T? FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(obj);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(obj, i);
            if (child is T cast)
                return cast;
            var found = FindVisualChild<T>(child);
            if (found != null)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Checks the starting element itself first, then walks up the parents. The class constraint
    /// allows interface types such as IInGridSearchable.
    /// </summary>
    public static T? FindParent<T>(DependencyObject? child) where T : class
    {
        var cur = child;
        while (cur != null)
        {
            if (cur is T typed)
                return typed;
            cur = VisualTreeHelperSafe.GetParentSafe(cur);
        }
        return null;
    }

    /// <summary>
    /// The anchor is wrapped in a class because ConditionalWeakTable values must be reference
    /// types. Its mutable field lets ExtendSelection set the anchor in place, and the entry goes
    /// away when the grid is collected.
    /// </summary>
    private sealed class AnchorBox
    {
        public DataGridCellInfo Anchor;
    }

    /// <summary>
    /// Same class wrapper for the per-grid navigation predicate; a null Predicate is treated as no
    /// scope.
    /// </summary>
    private sealed class ColumnScopeBox
    {
        public Func<DataGridColumn, bool>? Predicate;
    }
}
