/*
 * Makes DataGrid cell editing work like a spreadsheet from the keyboard. When a cell enters edit
 * mode, OnPreparingCellForEdit attaches key and text-input handlers to the editing TextBox,
 * whether that TextBox is the editor itself, sits inside an editable ComboBox, or sits inside
 * another element, and places the caret or selection according to how the edit began. Three public
 * static flags carry that start mode into the preparing event; this class only ever clears them.
 * While editing, the key handlers push editor text to its bindings and commit the cell and row.
 * They then queue the move to the target cell at Background priority, so the move runs after the
 * grid finishes the commit.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace MileTo.Wpf.Infrastructure;

internal static class DataGridCellEditorHandler
{
    /// <summary>
    /// Read when a TextBox editor is prepared: it marks the edit as an F2 edit and puts the caret
    /// at the end, and it is cleared once used. It is also cleared whenever a ComboBox editor is
    /// prepared, so it cannot leak into a later cell.
    /// </summary>
    public static bool LastEditInitiatedByF2 { get; set; }
    /// <summary>
    /// Handled together with PendingCharEdit in the TextBox branches, where both lead to the same
    /// result, caret at end with no selection, and both are cleared there.
    /// </summary>
    public static bool LastEditInitiatedByChar { get; set; }
    /// <summary>
    /// While set, the first keystroke or text input in the editor collapses any selection to the
    /// caret at the end, so a typed character appends instead of replacing. It is cleared by
    /// OnEditorPreviewTextInput, by OnEditorPreviewKeyDown (any key), and by the TextBox branches
    /// here, but not by the ComboBox branch.
    /// </summary>
    public static bool PendingCharEdit { get; set; }
    /// <summary>
    /// When a TextBox editor (or its inner visual children) gets focus,
    /// move the caret to end (so further typing appends) and clear any
    /// accidental selection. A double click places the caret at the clicked
    /// position; any other start selects the whole text.
    /// </summary>
    public static void OnPreparingCellForEdit(object sender, System.Windows.Controls.DataGridPreparingCellForEditEventArgs e)
    {
        // Grids whose attached HandleCellEditorByHost value is true, or whose DataContext type is
        // named "HojaCubicacionItemVm", get no handlers from this class at all, so their editors
        // keep default TextBox behaviour.
        if (sender is not System.Windows.Controls.DataGrid grid ||
            DataGridExcelNavigation.GetHandleCellEditorByHost(grid) ||
            grid.DataContext?.GetType().Name == "HojaCubicacionItemVm")
        {
            return;
        }

        var element = e.EditingElement;

        // 1) Direct TextBox editor
        if (element is System.Windows.Controls.TextBox tb)
        {
            // Removing before adding keeps exactly one subscription when the same editor element
            // is prepared again for another edit; removing a handler that is not attached does
            // nothing.
            tb.PreviewKeyDown -= OnEditorPreviewKeyDown;
            tb.PreviewKeyDown += OnEditorPreviewKeyDown;
            tb.PreviewTextInput -= OnEditorPreviewTextInput;
            tb.PreviewTextInput += OnEditorPreviewTextInput;

            // Determine F2 vs mouse edit
            bool isF2 = LastEditInitiatedByF2 ||
                        (e.EditingEventArgs is System.Windows.Input.MouseButtonEventArgs mf && mf.ClickCount >= 2);
            // A double-click also counts as an F2 edit. OnEditorPreviewKeyDown reads this value so
            // that Left/Right move the caret inside the text and only leave the cell once the
            // caret reaches an end.
            DataGridExcelNavigation.SetIsF2Edit(tb, isF2);

            // If edit was started by typing a regular character,
            // EditingEventArgs is the key event - do NOT select all
            if (LastEditInitiatedByChar || PendingCharEdit)
            {
                // Clearing both flags here keeps the next cell from inheriting the typed-character
                // start mode.
                LastEditInitiatedByChar = false;
                PendingCharEdit = false;
                tb.CaretIndex = tb.Text.Length;
                tb.SelectionLength = 0;
            }
            else if (LastEditInitiatedByF2)
            {
                LastEditInitiatedByF2 = false;
                // Do NOT auto-select text on F2. Excel places the caret at the end.
                tb.CaretIndex = tb.Text.Length;
                tb.SelectionLength = 0;
            }
            else if (e.EditingEventArgs is System.Windows.Input.MouseButtonEventArgs mouseArgs && mouseArgs.ClickCount >= 2)
            {
                // Position caret where user double-clicked
                int charIndex = tb.GetCharacterIndexFromPoint(mouseArgs.GetPosition(tb), true);
                // Out-of-range results fall back to the end of the text. For example, a click past
                // the last character of "abc" gives caret 3.
                if (charIndex < 0 || charIndex > tb.Text.Length)
                    charIndex = tb.Text.Length;
                tb.CaretIndex = charIndex;
                tb.SelectionLength = 0;
                // The first lookup can run before the new editor has been laid out. Layout runs at
                // a higher dispatcher priority than Background, so this queued repeat hit-tests
                // against the final layout and overrides the earlier caret.
                tb.Dispatcher.BeginInvoke(new Action(() =>
                {
                    int ci = tb.GetCharacterIndexFromPoint(mouseArgs.GetPosition(tb), true);
                    if (ci < 0 || ci > tb.Text.Length) ci = tb.Text.Length;
                    tb.CaretIndex = ci;
                    tb.SelectionLength = 0;
                }), DispatcherPriority.Background);
            }
            else if (e.EditingEventArgs is System.Windows.Input.TextCompositionEventArgs textCompArgs &&
                     !string.IsNullOrEmpty(textCompArgs.Text))
            {
                // When the edit began from text input, the typed text replaces the cell text and
                // the caret goes after it: typing "5" on a cell holding "12" leaves "5" with caret
                // 1. SetCurrentValue changes the value without removing the Text binding.
                tb.SetCurrentValue(System.Windows.Controls.TextBox.TextProperty, textCompArgs.Text);
                tb.CaretIndex = textCompArgs.Text.Length;
                tb.SelectionLength = 0;
            }
            else
            {
                // Any other start, such as a single click or a programmatic BeginEdit, selects all
                // the text so the first keystroke replaces it.
                tb.SelectAll();
            }
        }
        // 2) ComboBox editable editor
        else if (element is System.Windows.Controls.ComboBox cb)
        {
            // PendingCharEdit is deliberately kept here, so the Loaded, DropDownOpened and
            // text-input handlers can still collapse the selection for a typed start.
            LastEditInitiatedByF2 = false;
            LastEditInitiatedByChar = false;
            cb.PreviewKeyDown -= OnComboBoxEditorPreviewKeyDown;
            cb.PreviewKeyDown += OnComboBoxEditorPreviewKeyDown;

            if (cb.IsEditable)
            {
                // The inner TextBox may not exist yet if the ComboBox template has not been
                // applied, in which case FindVisualChild returns null. The Loaded handler repeats
                // the hookup once the visual tree is built.
                cb.Loaded -= OnEditableComboBoxLoaded;
                cb.Loaded += OnEditableComboBoxLoaded;
                cb.DropDownOpened -= OnComboBoxDropDownOpened;
                cb.DropDownOpened += OnComboBoxDropDownOpened;

                // Hook the inner TextBox
                var innerTb = DataGridExcelNavigation.FindVisualChild<System.Windows.Controls.TextBox>(cb);
                if (innerTb != null)
                {
                    innerTb.PreviewKeyDown -= OnEditorPreviewKeyDown;
                    innerTb.PreviewKeyDown += OnEditorPreviewKeyDown;
                    innerTb.PreviewTextInput -= OnEditorPreviewTextInput;
                    innerTb.PreviewTextInput += OnEditorPreviewTextInput;

                    // The caret is moved to the end, but the flag stays set for the first text
                    // input or key to clear.
                    if (PendingCharEdit)
                    {
                        innerTb.CaretIndex = innerTb.Text.Length;
                        innerTb.SelectionLength = 0;
                    }
                }
            }
        }
        // 3) Generic editing element that hosts a TextBox
        else if (element is System.Windows.FrameworkElement fe)
        {
            // Mirrors the TextBox branch on the first TextBox found in the element's visual tree.
            // No IsF2Edit value is set on that inner box here.
            var innerBox = DataGridExcelNavigation.FindVisualChild<System.Windows.Controls.TextBox>(fe);
            if (innerBox != null)
            {
                innerBox.PreviewKeyDown -= OnEditorPreviewKeyDown;
                innerBox.PreviewKeyDown += OnEditorPreviewKeyDown;
                innerBox.PreviewTextInput -= OnEditorPreviewTextInput;
                innerBox.PreviewTextInput += OnEditorPreviewTextInput;

                if (LastEditInitiatedByChar || PendingCharEdit)
                {
                    LastEditInitiatedByChar = false;
                    PendingCharEdit = false;
                    innerBox.CaretIndex = innerBox.Text.Length;
                    innerBox.SelectionLength = 0;
                }
                else if (LastEditInitiatedByF2)
                {
                    LastEditInitiatedByF2 = false;
                    // No auto-selection - Excel behavior
                    innerBox.CaretIndex = innerBox.Text.Length;
                    innerBox.SelectionLength = 0;
                }
                else if (e.EditingEventArgs is System.Windows.Input.MouseButtonEventArgs mouseArgs && mouseArgs.ClickCount >= 2)
                {
                    // Position caret where user double-clicked
                    int charIndex = innerBox.GetCharacterIndexFromPoint(mouseArgs.GetPosition(innerBox), true);
                    if (charIndex < 0 || charIndex > innerBox.Text.Length)
                        charIndex = innerBox.Text.Length;
                    innerBox.CaretIndex = charIndex;
                    innerBox.SelectionLength = 0;
                    innerBox.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        int ci = innerBox.GetCharacterIndexFromPoint(mouseArgs.GetPosition(innerBox), true);
                        if (ci < 0 || ci > innerBox.Text.Length) ci = innerBox.Text.Length;
                        innerBox.CaretIndex = ci;
                        innerBox.SelectionLength = 0;
                    }), DispatcherPriority.Background);
                }
                else if (e.EditingEventArgs is System.Windows.Input.TextCompositionEventArgs textCompArgs &&
                         !string.IsNullOrEmpty(textCompArgs.Text))
                {
                    innerBox.SetCurrentValue(System.Windows.Controls.TextBox.TextProperty, textCompArgs.Text);
                    innerBox.CaretIndex = textCompArgs.Text.Length;
                    innerBox.SelectionLength = 0;
                }
                else
                {
                    innerBox.SelectAll();
                }
            }
        }
    }

    /// <summary>
    /// Fires when an editable ComboBox's visual tree is fully loaded (important for auto-opening dropdowns
    /// on initial click/typing so the inner TextBox is available).
    /// </summary>
    public static void OnEditableComboBoxLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Repeats the hookup done when the cell was prepared. The remove-then-add pattern means
        // running both paths still leaves a single subscription of each handler.
        if (sender is System.Windows.Controls.ComboBox cb)
        {
            cb.DropDownOpened -= OnComboBoxDropDownOpened;
            cb.DropDownOpened += OnComboBoxDropDownOpened;

            var innerTb = DataGridExcelNavigation.FindVisualChild<System.Windows.Controls.TextBox>(cb);
            if (innerTb != null)
            {
                innerTb.PreviewKeyDown -= OnEditorPreviewKeyDown;
                innerTb.PreviewKeyDown += OnEditorPreviewKeyDown;
                innerTb.PreviewTextInput -= OnEditorPreviewTextInput;
                innerTb.PreviewTextInput += OnEditorPreviewTextInput;

                if (PendingCharEdit)
                {
                    innerTb.CaretIndex = innerTb.Text.Length;
                    innerTb.SelectionLength = 0;
                }
            }
        }
    }

    /// <summary>
    /// Fires when the ComboBox dropdown popup opens.
    /// This is highly reliable for Excel-like direct typing over a closed ComboBox without timing race conditions.
    /// </summary>
    public static void OnComboBoxDropDownOpened(object sender, System.EventArgs e)
    {
        if (sender is System.Windows.Controls.ComboBox cb)
        {
            var tb = DataGridExcelNavigation.FindVisualChild<System.Windows.Controls.TextBox>(cb);
            if (tb != null)
            {
                // Queued at Background so it runs after the ComboBox has set its text and
                // selection on opening. It collapses the selection when a typed start is pending
                // or when the whole text is selected (which also holds for empty text).
                tb.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (PendingCharEdit || tb.SelectionLength == tb.Text.Length)
                    {
                        tb.CaretIndex = tb.Text.Length;
                        tb.SelectionLength = 0;
                    }
                }), DispatcherPriority.Background);
            }
        }
    }

    public static void OnEditorPreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Only the first text input after a typed start acts here. For example, "abc" fully
        // selected followed by typing "d" gives "abcd" rather than "d", because the selection is
        // collapsed to the end before the character is inserted.
        if (sender is System.Windows.Controls.TextBox editor && PendingCharEdit)
        {
            PendingCharEdit = false;
            if (editor.SelectionLength > 0)
            {
                editor.CaretIndex = editor.Text.Length;
                editor.SelectionLength = 0;
            }
        }
    }

    /// <summary>
    /// Handles Enter/Tab/Arrow/PageUp/PageDown when the user is editing inside a DataGrid cell TextBox.
    /// 1) Push the editor text to its bindings (TextBox and host ComboBox).
    /// 2) Commit the cell and row edit.
    /// 3) Move to the target cell once the grid has processed the commit.
    /// </summary>
    public static void OnEditorPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        var tb = sender as System.Windows.Controls.TextBox;
        if (tb == null) return;

        var parentCombo = DataGridExcelNavigation.FindParent<System.Windows.Controls.ComboBox>(tb);
        // With the dropdown open, Up/Down return unhandled so the popup changes the selection, and
        // Escape closes only the popup, leaving the cell in edit mode.
        if (parentCombo != null && parentCombo.IsDropDownOpen)
        {
            // Let standard ComboBox popup selection handle arrows
            if (e.Key == System.Windows.Input.Key.Down || e.Key == System.Windows.Input.Key.Up)
            {
                return;
            }

            // Escape closes the dropdown
            if (parentCombo.IsDropDownOpen && e.Key == System.Windows.Input.Key.Escape)
            {
                parentCombo.IsDropDownOpen = false;
                e.Handled = true;
                return;
            }
        }

        // Any key ends the pending typed-start state. Only keys outside the navigation list
        // collapse the selection first, so Backspace or Delete still act on the selected text.
        if (PendingCharEdit)
        {
            bool isNavigationKey = e.Key == System.Windows.Input.Key.Back ||
                                   e.Key == System.Windows.Input.Key.Tab ||
                                   e.Key == System.Windows.Input.Key.Enter ||
                                   e.Key == System.Windows.Input.Key.Escape ||
                                   e.Key == System.Windows.Input.Key.Left ||
                                   e.Key == System.Windows.Input.Key.Up ||
                                   e.Key == System.Windows.Input.Key.Right ||
                                   e.Key == System.Windows.Input.Key.Down ||
                                   e.Key == System.Windows.Input.Key.Delete;

            if (isNavigationKey)
            {
                PendingCharEdit = false;
            }
            else
            {
                PendingCharEdit = false;
                if (tb.SelectionLength > 0)
                {
                    tb.CaretIndex = tb.Text.Length;
                    tb.SelectionLength = 0;
                }
            }
        }

        var grid = DataGridExcelNavigation.FindParent<System.Windows.Controls.DataGrid>(tb);
        var cell = DataGridExcelNavigation.FindParent<System.Windows.Controls.DataGridCell>(tb);
        if (grid == null) return;

        // Column and row come from the enclosing cell first, then CurrentCell, then SelectedItem.
        // They are captured before the commit because the commit and the queued move can change
        // CurrentCell.
        System.Windows.Controls.DataGridColumn? column = cell?.Column ?? grid.CurrentCell.Column;
        object? activeRow = cell?.DataContext ?? grid.CurrentCell.Item ?? grid.SelectedItem;
        if (column == null || activeRow == null) return;

        // Suppress Ctrl+B, Ctrl+D and Ctrl+F while editing
        if ((System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control) &&
            (e.Key == System.Windows.Input.Key.B || e.Key == System.Windows.Input.Key.D || e.Key == System.Windows.Input.Key.F))
        {
            // Marking these as handled stops Ctrl+B, Ctrl+D and Ctrl+F from reaching grid or
            // window key bindings while a cell is being edited.
            e.Handled = true;
            return;
        }

        // The order is: sync the editor to its sources, commit, then queue the move. Running the
        // move immediately would act on a grid that is still mid-commit.
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            bool backward = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) == System.Windows.Input.ModifierKeys.Shift;
            int offset = backward ? -1 : 1;
            // Pushing the text explicitly makes the bound sources hold the editor's latest text
            // before the commit, including a parent ComboBox's Text and SelectedItem.
            SyncEditorSourceBeforeCommit(tb, parentCombo, column, activeRow);
            DataGridExcelNavigation.CommitCellAndRow(grid);
            grid.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                DataGridExcelNavigation.MoveToRowOffset(grid, column, offset, activeRow);
            }), System.Windows.Threading.DispatcherPriority.Background);
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Tab)
        {
            bool backward = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) == System.Windows.Input.ModifierKeys.Shift;
            SyncEditorSourceBeforeCommit(tb, parentCombo, column, activeRow);
            // Tab commits the cell and then the row directly through CommitEdit, and passes true
            // as the fourth argument of MoveToColumnOffset where the arrow path passes false.
            grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, exitEditingMode: true);
            grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, exitEditingMode: true);
            grid.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                DataGridExcelNavigation.MoveToColumnOffset(grid, column, backward ? -1 : 1, true, activeRow);
            }), System.Windows.Threading.DispatcherPriority.Background);
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Up || e.Key == System.Windows.Input.Key.Down)
        {
            // A formula still expecting an operand returns without handling, so the arrow key goes
            // on to the TextBox as normal caret movement. For example, "=A1+" keeps Down inside
            // the editor.
            if (IsFormulaOpenInEditor(tb.Text)) return;
            bool ctrlPressed = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control;
            SyncEditorSourceBeforeCommit(tb, parentCombo, column, activeRow);
            DataGridExcelNavigation.CommitCellAndRow(grid);
            grid.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // Ctrl+Up/Down jumps with MoveToRowDataEdge; a plain Up/Down moves by a single
                // row.
                if (ctrlPressed)
                {
                    DataGridExcelNavigation.MoveToRowDataEdge(grid, column, activeRow, e.Key == System.Windows.Input.Key.Down ? 1 : -1);
                }
                else
                {
                    DataGridExcelNavigation.MoveToRowOffset(grid, column, e.Key == System.Windows.Input.Key.Down ? 1 : -1, activeRow);
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.PageUp || e.Key == System.Windows.Input.Key.PageDown)
        {
            if (IsFormulaOpenInEditor(tb.Text)) return;
            SyncEditorSourceBeforeCommit(tb, parentCombo, column, activeRow);
            DataGridExcelNavigation.CommitCellAndRow(grid);
            // The page size comes from GlobalPageNavigationHandler; with 20 rows per page, PageUp
            // gives offset -20 from the captured row.
            int pageSize = MileTo.Wpf.Infrastructure.GlobalPageNavigationHandler.GetPageRowCount(grid);
            int offset = e.Key == System.Windows.Input.Key.PageDown ? pageSize : -pageSize;
            grid.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                DataGridExcelNavigation.MoveToRowOffset(grid, column, offset, activeRow);
            }), System.Windows.Threading.DispatcherPriority.Background);
            e.Handled = true;
        }
        else if ((e.Key == System.Windows.Input.Key.Left || e.Key == System.Windows.Input.Key.Right) &&
                 System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
        {
            // Requiring no modifiers leaves Shift- or Ctrl-combined Left/Right to the TextBox, for
            // text selection and word movement.
            if (IsFormulaOpenInEditor(tb.Text)) return;
            bool isF2Edit = DataGridExcelNavigation.GetIsF2Edit(tb);
            bool canMove;
            
            // In F2 mode Right leaves the cell only with the caret at the end or all text
            // selected, and Left only at index 0 or with all selected. For "123" with caret 1,
            // Right just moves the caret; at caret 3 it moves to the next column. Outside F2 mode,
            // either arrow always leaves the cell.
            if (isF2Edit)
            {
                canMove = (e.Key == System.Windows.Input.Key.Right && (tb.CaretIndex >= tb.Text.Length || tb.SelectionLength == tb.Text.Length)) ||
                          (e.Key == System.Windows.Input.Key.Left && (tb.CaretIndex <= 0 || tb.SelectionLength == tb.Text.Length));
            }
            else
            {
                canMove = (e.Key == System.Windows.Input.Key.Right) || (e.Key == System.Windows.Input.Key.Left);
            }

            if (canMove)
            {
                int offset = (e.Key == System.Windows.Input.Key.Right) ? 1 : -1;
                SyncEditorSourceBeforeCommit(tb, parentCombo, column, activeRow);
                DataGridExcelNavigation.CommitCellAndRow(grid);
                grid.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // Use activeRow to prevent re-fetching stale row pointer
                    DataGridExcelNavigation.MoveToColumnOffset(grid, column, offset, false, activeRow);
                }), System.Windows.Threading.DispatcherPriority.Background);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Pushes the TextBox Text binding, copies the text into a parent ComboBox when it differs by
    /// ordinal comparison, and then pushes the ComboBox Text and SelectedItem bindings. Editable
    /// CircuitoScRowVm rows are also handed to CubicacionScView.CommitCircuitoCellEditor. Any
    /// exception is discarded, so the caller's commit and navigation still run.
    /// </summary>
    public static void SyncEditorSourceBeforeCommit(System.Windows.Controls.TextBox textBox, System.Windows.Controls.ComboBox? parentCombo, System.Windows.Controls.DataGridColumn? column, object? activeRow)
    {
        try
        {
            textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();

            if (parentCombo != null)
            {
                if (!string.Equals(parentCombo.Text, textBox.Text, StringComparison.Ordinal))
                {
                    parentCombo.Text = textBox.Text;
                }
                parentCombo.GetBindingExpression(System.Windows.Controls.ComboBox.TextProperty)?.UpdateSource();
                parentCombo.GetBindingExpression(System.Windows.Controls.Primitives.Selector.SelectedItemProperty)?.UpdateSource();
            }

            if (activeRow is MileTo.Wpf.Features.CubicacionSc.CircuitoScRowVm circuitoRow && circuitoRow.CanEdit)
            {
                MileTo.Wpf.Features.CubicacionSc.CubicacionScView.CommitCircuitoCellEditor(textBox, parentCombo, column, circuitoRow);
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns true when the text ends where more input is expected. "=" or "+" alone is true,
    /// "=SUM(" is true and "=A1" is false. Text starting with "=" or "+" may also end in '=' or
    /// '%', so "=A1%" is true, while other text uses the shorter list: "10+" is true and "10" is
    /// false. Null, empty or whitespace-only text is false.
    /// </summary>
    public static bool IsFormulaOpenInEditor(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        string trimmed = text.Trim();
        if (trimmed.StartsWith("=") || trimmed.StartsWith("+"))
        {
            if (trimmed.Length == 1) return true;
            char last = trimmed[^1];
            // The last character is checked after trimming, so "=A1+ " with a trailing space still
            // counts as open.
            return last is '(' or '+' or '-' or '*' or '/' or '^' or ',' or ';' or ':' or '=' or '%';
        }
        if (trimmed.Length > 0)
        {
            char last = trimmed[^1];
            return last is '(' or '+' or '-' or '*' or '/' or '^' or ',' or ';' or ':';
        }
        return false;
    }

    /// <summary>
    /// PreviewKeyDown handler attached to the ComboBox editor (when its dropdown is closed and the user presses Enter/Tab/PageUp/PageDown).
    /// Commits the edit on the DataGrid and navigates to the next cell so the next cell displayed is editable —
    /// no stale DataGrid.CurrentCell weirdness.
    /// </summary>
    public static void OnComboBoxEditorPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // PreviewKeyDown tunnels from the ComboBox to its inner TextBox. For an editable ComboBox
        // with the dropdown closed, Enter, Tab and page keys are therefore handled here first, and
        // OnEditorPreviewKeyDown on the inner TextBox never sees them. Arrows are not handled here
        // and still reach the inner TextBox.
        if (sender is not System.Windows.Controls.ComboBox cb) return;

        // Do NOT hijack keys when dropdown is open - let the popup handle selection natively
        if (cb.IsDropDownOpen)
        {
            return;
        }

        var grid = DataGridExcelNavigation.FindParent<System.Windows.Controls.DataGrid>(cb);
        var cell = DataGridExcelNavigation.FindParent<System.Windows.Controls.DataGridCell>(cb);
        if (grid == null) return;

        // The same cell, CurrentCell, SelectedItem fallback as the TextBox handler; both values
        // are captured before the commit changes the grid state.
        System.Windows.Controls.DataGridColumn? column = cell?.Column ?? grid.CurrentCell.Column;
        object? activeRow = cell?.DataContext ?? grid.CurrentCell.Item ?? grid.SelectedItem;
        if (column == null || activeRow == null) return;

        if (e.Key == System.Windows.Input.Key.Enter)
        {
            bool backward = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) == System.Windows.Input.ModifierKeys.Shift;
            // This path commits without calling SyncEditorSourceBeforeCommit and relies on the
            // grid's own commit to update the ComboBox bindings.
            DataGridExcelNavigation.CommitCellAndRow(grid);
            grid.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                DataGridExcelNavigation.MoveToRowOffset(grid, column, backward ? -1 : 1, activeRow);
            }), System.Windows.Threading.DispatcherPriority.Background);
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Tab)
        {
            bool backward = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) == System.Windows.Input.ModifierKeys.Shift;
            // Only the cell-level commit is made here, unlike the TextBox Tab path, which also
            // commits the row before queuing the column move.
            grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, exitEditingMode: true);
            grid.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                DataGridExcelNavigation.MoveToColumnOffset(grid, column, backward ? -1 : 1, true, activeRow);
            }), System.Windows.Threading.DispatcherPriority.Background);
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.PageUp || e.Key == System.Windows.Input.Key.PageDown)
        {
            DataGridExcelNavigation.CommitCellAndRow(grid);
            // Uses the same page size as the TextBox path, so PageDown with 20 rows per page moves
            // 20 rows below the captured row.
            int pageSize = MileTo.Wpf.Infrastructure.GlobalPageNavigationHandler.GetPageRowCount(grid);
            int offset = e.Key == System.Windows.Input.Key.PageDown ? pageSize : -pageSize;
            grid.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                DataGridExcelNavigation.MoveToRowOffset(grid, column, offset, activeRow);
            }), System.Windows.Threading.DispatcherPriority.Background);
            e.Handled = true;
        }
    }

}
