/*
 * Drives keyboard-first editing of a materials grid bound to SolicitudesViewModel: moving between
 * cells with Enter, Tab and the arrow keys, adding and deleting rows, and running save, PDF export
 * and the material picker from shortcuts. When a cell editor opens, PreparingCellForEdit hooks
 * per-column key handlers. For Codigo and Descripcion it also hooks a text handler that asks the
 * view model for autocomplete suggestions shown in a popup. CellEditEnding unhooks these handlers,
 * copies the editor text into the row and saves the session. Each cell move commits the cell and
 * row edit first, then calls FocusCellDirectly, which defers the focus change and clamps the row
 * index. Deleting stashes the row index and column before running the delete command, so the
 * collection-changed handler can refocus a nearby cell or add a fresh row when the grid empties.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.Specialized;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Solicitudes;

public partial class SolicitudesView : UserControl
{
    /// <summary>
    /// The TextBox of the cell currently in edit mode. It is set when a cell is prepared for
    /// editing and cleared when that same editor's edit ends.
    /// </summary>
    private System.Windows.Controls.TextBox? _activeEditor;
    /// <summary>
    /// The row being edited. The move and suggestion methods prefer it over CurrentItem because it
    /// is captured when editing starts.
    /// </summary>
    private SolicitudItemRowVm? _activeRow;
    /// <summary>
    /// Set while a suggestion is written into the editor, so the resulting TextChanged does not
    /// start another autocomplete search.
    /// </summary>
    private bool _isApplyingSuggestion;

    /// <summary>
    /// Null whenever DataContext is not a SolicitudesViewModel, so every use below is null-guarded.
    /// </summary>
    private SolicitudesViewModel? Vm => DataContext as SolicitudesViewModel;

    /// <summary>
    /// Loads only when the context carries a non-blank file path; a null context or a blank path
    /// leaves the view unchanged.
    /// </summary>
    public void ApplyNavContext(SolicitudNavigationContext ctx)
    {
        if (!string.IsNullOrWhiteSpace(ctx?.FilePath))
        {
            Vm?.LoadPacketFile(ctx.FilePath, false);
        }
    }

    /// <summary>
    /// Column and index of the row being deleted, stashed by DeleteActiveMaterial just before the
    /// delete command runs. An index of -1 means nothing is stashed, and the removal handler then
    /// falls back to the event's own index.
    /// </summary>
    private System.Windows.Controls.DataGridColumn? _lastDeletedCol;
    private int _lastDeletedIndex = -1;

    public SolicitudesView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // The control-level PreviewKeyDown carries the global shortcuts (save, export, picker,
        // add, delete) whichever child has focus.
        PreviewKeyDown += OnUserControlPreviewKeyDown;
    }

    /// <summary>
    /// The view model whose Materiales collection is currently subscribed. It is kept so the
    /// handler can be detached from that same instance when the DataContext changes or the control
    /// unloads.
    /// </summary>
    private SolicitudesViewModel? _subscribedVm;

    /// <summary>
    /// Detaches from the previous view model before attaching to the new one, so a replaced
    /// DataContext stops calling into this view and no view model is subscribed twice.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_subscribedVm != null)
        {
            _subscribedVm.Materiales.CollectionChanged -= OnMaterialesCollectionChanged;
            _subscribedVm = null;
        }

        if (DataContext is SolicitudesViewModel vm)
        {
            _subscribedVm = vm;
            vm.Materiales.CollectionChanged += OnMaterialesCollectionChanged;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unloaded clears the subscription, so a control that is loaded again resubscribes here.
        // Removing before adding keeps a single handler even if it was still attached.
        if (_subscribedVm == null && DataContext is SolicitudesViewModel vm)
        {
            _subscribedVm = vm;
            vm.Materiales.CollectionChanged -= OnMaterialesCollectionChanged;
            vm.Materiales.CollectionChanged += OnMaterialesCollectionChanged;
        }

        // On load, the caret goes to the first row's Codigo cell when the grid has rows.
        if (MaterialesGrid.Items.Count > 0)
        {
            FocusCellDirectly(0, CodigoColumn);
        }
    }

    /// <summary>
    /// Only removals are handled: focus moves to the row now at the deleted position, or to the new
    /// last row. Example: deleting index 4 from five rows leaves four, so Clamp(4, 0, 3) = 3
    /// focuses the last row. Deleting index 1 focuses the row that moved up into index 1.
    /// </summary>
    private void OnMaterialesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Remove)
        {
            var deletedIndex = _lastDeletedIndex >= 0 ? _lastDeletedIndex : e.OldStartingIndex;
            var targetCol = _lastDeletedCol ?? CodigoColumn;

            // Cleared before use, so a later removal that did not go through DeleteActiveMaterial
            // falls back to OldStartingIndex and the Codigo column.
            _lastDeletedIndex = -1;
            _lastDeletedCol = null;

            // With no rows left, a new empty row is added on a deferred dispatcher call, after the
            // current change notification finishes. It is focused in the column the user was in.
            if (MaterialesGrid.Items.Count == 0)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    AddAndFocusNewMaterial(targetCol);
                }));
            }
            else
            {
                var safeIndex = Math.Clamp(deletedIndex, 0, MaterialesGrid.Items.Count - 1);
                FocusCellDirectly(safeIndex, targetCol);
            }
        }
    }

    /// <summary>
    /// Resolves the row to delete from the current cell first, then the selected item, then the
    /// first selected cell. It deletes only when DeleteMaterialCommand allows it.
    /// </summary>
    private void DeleteActiveMaterial()
    {
        if (Vm == null) return;

        var targetItem = MaterialesGrid.CurrentCell.Item as SolicitudItemRowVm 
                       ?? MaterialesGrid.SelectedItem as SolicitudItemRowVm;

        if (targetItem == null && MaterialesGrid.SelectedCells.Count > 0)
        {
            targetItem = MaterialesGrid.SelectedCells[0].Item as SolicitudItemRowVm;
        }

        if (targetItem != null && Vm.DeleteMaterialCommand.CanExecute(targetItem))
        {
            var currentIndex = MaterialesGrid.Items.IndexOf(targetItem);
            var col = MaterialesGrid.CurrentCell.Column;
            
            // No column, the Quitar column or a hidden column is not usable as a focus target
            // after deletion, so Codigo is used instead.
            if (col == null || col == QuitarColumn || col.Visibility != Visibility.Visible)
            {
                col = CodigoColumn;
            }
            
            // Stored before Execute because the removal handler reads these values when the
            // collection reports the removal.
            _lastDeletedCol = col;
            _lastDeletedIndex = currentIndex;
            
            Vm.DeleteMaterialCommand.Execute(targetItem);
        }
    }

    private void OnGridPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While a cell editor has focus, Delete and Backspace must edit text, so keys coming from
        // a TextBox are left to the editor handlers.
        if (e.OriginalSource is System.Windows.Controls.TextBox)
        {
            // Delegar a los manejadores específicos de cada celda / DataGrid editor
            return;
        }

        // Delete or Backspace with no modifiers, or Ctrl with either minus key, deletes the active
        // row. && binds tighter than ||, so each key pair is tied to its own modifier test.
        if ((e.Key == Key.Delete || e.Key == Key.Back) && Keyboard.Modifiers == ModifierKeys.None ||
            (e.Key == Key.OemMinus || e.Key == Key.Subtract) && Keyboard.Modifiers == ModifierKeys.Control)
        {
            DeleteActiveMaterial();
            e.Handled = true;
        }
    }

    private void OnGridPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Typing a character on a cell that is not in edit mode may start editing it through
        // DataGridExcelNavigation. When that succeeds, the input is consumed here.
        if (DataGridExcelNavigation.TryBeginEditFromChar(MaterialesGrid, e.Text))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Mirrors the detach done on DataContext change and also hides the autocomplete popup, so it
    /// does not stay open for a control that is no longer shown.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_subscribedVm != null)
        {
            _subscribedVm.Materiales.CollectionChanged -= OnMaterialesCollectionChanged;
            _subscribedVm = null;
        }

        if (DataContext is SolicitudesViewModel vm)
        {
            vm.AutocompleteVisible = false;
        }
    }

    /// <summary>
    /// Global shortcuts. Each is handled only when its command can run; otherwise the key keeps
    /// travelling to the focused element.
    /// </summary>
    private void OnUserControlPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Backspace is not included here, and the delete fires only when focus is inside the grid
        // and not in a cell editor.
        if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None ||
            (e.Key == Key.OemMinus || e.Key == Key.Subtract) && Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (e.OriginalSource is not System.Windows.Controls.TextBox && MaterialesGrid.IsKeyboardFocusWithin)
            {
                DeleteActiveMaterial();
                e.Handled = true;
                return;
            }
        }

        if ((e.Key == Key.S || e.Key == Key.G) && Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (Vm?.SaveCommand.CanExecute(null) == true)
            {
                // Committing the cell and then the row pushes any text still in an open editor
                // into the row before the save command reads it.
                MaterialesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                MaterialesGrid.CommitEdit(DataGridEditingUnit.Row, true);
                Vm.SaveCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }

        if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (Vm?.ExportPdfCommand.CanExecute(null) == true)
            {
                Vm.ExportPdfCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }

        // Ctrl+B or F3 opens the material picker. The modifier check rejects Shift+F3, while
        // Ctrl+B passes because its modifiers are exactly Control.
        if (e.Key == Key.B && Keyboard.Modifiers == ModifierKeys.Control ||
            e.Key == Key.F3)
        {
            if (Keyboard.Modifiers != ModifierKeys.Shift)
            {
                if (Vm?.OpenMaterialPickerCommand.CanExecute(null) == true)
                {
                    Vm.OpenMaterialPickerCommand.Execute(null);
                    e.Handled = true;
                    return;
                }
            }
        }

        // Ctrl+N or Insert appends a row and puts the caret in its Codigo cell.
        if (e.Key == Key.N && Keyboard.Modifiers == ModifierKeys.Control || e.Key == Key.Insert)
        {
            if (Vm?.AddMaterialCommand.CanExecute(null) == true)
            {
                AddAndFocusNewMaterial();
                e.Handled = true;
                return;
            }
        }
    }

    /// <summary>
    /// Runs the add command and focuses the grid's last row, in the given column or in Codigo. Does
    /// nothing when there is no view model or the command cannot run.
    /// </summary>
    public void AddAndFocusNewMaterial(DataGridColumn? column = null)
    {
        if (Vm == null || !Vm.AddMaterialCommand.CanExecute(null))
        {
            return;
        }

        Vm.AddMaterialCommand.Execute(null);
        var newIndex = MaterialesGrid.Items.Count - 1;
        if (newIndex >= 0)
        {
            FocusCellDirectly(newIndex, column ?? CodigoColumn);
        }
    }

    /// <summary>
    /// Focus is moved on a deferred call at Input priority, so it runs after the current event and
    /// any pending commit or collection change. The index is clamped against the row count at that
    /// moment, not when the call was queued.
    /// </summary>
    public void FocusCellDirectly(int rowIndex, DataGridColumn? column)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (Vm == null) return;

            // An empty grid gets a fresh row instead of a focus target; AddAndFocusNewMaterial
            // queues another call of this method for that row.
            if (MaterialesGrid.Items.Count == 0)
            {
                AddAndFocusNewMaterial();
                return;
            }

            var safeIndex = Math.Clamp(rowIndex, 0, MaterialesGrid.Items.Count - 1);

            // A hidden column or the Quitar column is replaced by Codigo, or by the first grid
            // column when Codigo is null.
            var targetColumn =
                column != null && column.Visibility == Visibility.Visible && column != QuitarColumn
                    ? column
                    : (CodigoColumn ?? MaterialesGrid.Columns[0]);

            DataGridExcelNavigation.FocusCell(MaterialesGrid, safeIndex, targetColumn);
        }), DispatcherPriority.Input);
    }

    private void OnPrintClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is SolicitudesViewModel vm)
        {
            vm.ExportPdfCommand.Execute(null);
        }
    }

    /// <summary>
    /// Runs as each cell enters edit mode. It records the editor and row, hooks the column's key
    /// handler, and sets the initial caret or selection from how editing began.
    /// </summary>
    private void OnGridPreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
    {
        if (e.EditingElement is System.Windows.Controls.TextBox tb)
        {
            _activeEditor = tb;
            _activeRow = e.Row.Item as SolicitudItemRowVm;

            if (e.Column == CodigoColumn || e.Column == DescripcionColumn)
            {
                // The same TextBox can be prepared again, so each handler is removed before it is
                // added; otherwise it would fire twice per event.
                tb.TextChanged -= OnEditorTextChanged;
                tb.TextChanged += OnEditorTextChanged;

                tb.PreviewKeyDown -= OnCodigoOrDescripcionPreviewKeyDown;
                tb.PreviewKeyDown += OnCodigoOrDescripcionPreviewKeyDown;

                // Anchoring the popup to the editor makes suggestions appear at the cell being
                // typed in.
                AutocompletePopup.PlacementTarget = tb;

                // Manejar F2, doble click, tecla de carácter o click simple
                if (e.EditingEventArgs is MouseButtonEventArgs mouseArgs && mouseArgs.ClickCount >= 2)
                {
                    // For a double click, the caret goes to the clicked character. The call is
                    // deferred so the editor is laid out when the point is mapped to a character,
                    // and a position outside the text falls back to the end.
                    tb.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var pos = tb.GetCharacterIndexFromPoint(mouseArgs.GetPosition(tb), true);
                        if (pos < 0 || pos > tb.Text.Length) pos = tb.Text.Length;
                        tb.CaretIndex = pos;
                        tb.SelectionLength = 0;
                    }), DispatcherPriority.Input);
                }
                else if (e.EditingEventArgs is KeyEventArgs || e.EditingEventArgs is TextCompositionEventArgs)
                {
                    // Editing started by a key such as F2, or by a typed character, keeps the
                    // existing text with the caret at its end, so typing appends.
                    tb.CaretIndex = tb.Text.Length;
                }
                else
                {
                    // Any other start, such as a single click, selects the whole text so typing
                    // replaces it.
                    tb.SelectAll();
                }
            }
            else if (e.Column == CantidadColumn)
            {
                // Cantidad gets its own key handler and no autocomplete. A double click places the
                // caret at the clicked character; every other start, including a typed key,
                // selects the whole text.
                tb.PreviewKeyDown -= OnCantidadPreviewKeyDown;
                tb.PreviewKeyDown += OnCantidadPreviewKeyDown;

                // Seleccionar todo el texto en la celda de Cantidad cuando entra en modo edición
                if (e.EditingEventArgs is MouseButtonEventArgs mouseArgs && mouseArgs.ClickCount >= 2)
                {
                    tb.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var pos = tb.GetCharacterIndexFromPoint(mouseArgs.GetPosition(tb), true);
                        if (pos < 0 || pos > tb.Text.Length) pos = tb.Text.Length;
                        tb.CaretIndex = pos;
                        tb.SelectionLength = 0;
                    }), DispatcherPriority.Input);
                }
                else
                    tb.SelectAll();
            }
            else if (e.Column == ObservacionesColumn)
            {
                // Observaciones only needs its key handler; its caret and selection are left as
                // the grid sets them.
                tb.PreviewKeyDown -= OnObservacionesPreviewKeyDown;
                tb.PreviewKeyDown += OnObservacionesPreviewKeyDown;
            }
        }
    }

    /// <summary>
    /// Runs for every edit end, committed or cancelled. It unhooks all three key handlers whichever
    /// column was edited, clears the edit tracking and closes the popup.
    /// </summary>
    private void OnGridCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditingElement is System.Windows.Controls.TextBox tb)
        {
            tb.TextChanged -= OnEditorTextChanged;
            tb.PreviewKeyDown -= OnCodigoOrDescripcionPreviewKeyDown;
            tb.PreviewKeyDown -= OnCantidadPreviewKeyDown;
            tb.PreviewKeyDown -= OnObservacionesPreviewKeyDown;

            // The editor reference is cleared only if it still belongs to this edit, since another
            // cell's editor may already have been recorded.
            if (_activeEditor == tb)
            {
                _activeEditor = null;
            }
            _activeRow = null;

            AutocompletePopup.PlacementTarget = null;
            if (Vm != null)
            {
                Vm.AutocompleteVisible = false;
            }
        }

        // On commit, the editor text is copied into the row explicitly and then the session is
        // saved; a cancelled edit changes nothing here.
        if (e.EditAction == DataGridEditAction.Commit && e.Row.Item is SolicitudItemRowVm row)
        {
            if (e.Column == CodigoColumn && e.EditingElement is System.Windows.Controls.TextBox committedCodigoBox)
            {
                row.Codigo = committedCodigoBox.Text;
            }
            else if (e.Column == DescripcionColumn && e.EditingElement is System.Windows.Controls.TextBox committedDescBox)
            {
                row.Descripcion = committedDescBox.Text;
            }
            else if (e.Column == CantidadColumn && e.EditingElement is System.Windows.Controls.TextBox committedQtyBox)
            {
                // The quantity is parsed in the current culture with NumberStyles.Any, so
                // thousands separators and a leading sign are accepted. In a culture that uses a
                // decimal comma, "1,5" becomes 1.5. Text that does not parse leaves Cantidad
                // unchanged.
                if (decimal.TryParse(committedQtyBox.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var qty))
                {
                    row.Cantidad = qty;
                }
            }

            // Saves the session after every committed cell, including columns whose value is not
            // copied here.
            Vm?.SaveToSession();
        }
    }

    private void OnEditorTextChanged(object sender, TextChangedEventArgs e)
    {
        // Each keystroke in a Codigo or Descripcion editor sends the full editor text to
        // SearchMaterialsAutocomplete, unless the change came from applying a suggestion.
        if (_isApplyingSuggestion) return;

        if (sender is System.Windows.Controls.TextBox tb && MaterialesGrid.CurrentItem is SolicitudItemRowVm row)
        {
            Vm?.SearchMaterialsAutocomplete(tb.Text);
        }
    }

    private void OnGridCurrentCellChanged(object sender, EventArgs e)
    {
        // Leaving the Codigo and Descripcion columns closes the popup, since suggestions only
        // apply to those cells.
        if (Vm != null && Vm.AutocompleteVisible)
        {
            if (MaterialesGrid.CurrentCell.Column != CodigoColumn && MaterialesGrid.CurrentCell.Column != DescripcionColumn)
            {
                Vm.AutocompleteVisible = false;
            }
        }
    }

    private void OnGridSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    /// <summary>
    /// Used by Enter and Down. It closes the popup, commits, saves, then focuses the same column in
    /// the next row. On the last row a new row is added and focused at Codigo; for example, with
    /// three rows, leaving row index 2 adds a fourth.
    /// </summary>
    private void CommitAndMoveDown()
    {
        if (Vm != null) Vm.AutocompleteVisible = false;
        // Column and row are read before committing, so they describe the cell being left even if
        // the commit ends edit mode and changes the grid's current cell.
        var targetColumn = MaterialesGrid.CurrentCell.Column ?? CodigoColumn;
        var row = _activeRow ?? MaterialesGrid.CurrentItem as SolicitudItemRowVm;

        // Persist typed text even when caret is not at the end
        MaterialesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        MaterialesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        Vm?.SaveToSession();

        // The row's position is looked up after the commit, with SelectedIndex as the fallback
        // when no row is known. An index of -1 also ends in a new row.
        var index = row != null ? MaterialesGrid.Items.IndexOf(row) : MaterialesGrid.SelectedIndex;
        if (index >= 0 && index < MaterialesGrid.Items.Count - 1)
        {
            FocusCellDirectly(index + 1, targetColumn);
        }
        else
        {
            AddAndFocusNewMaterial(CodigoColumn);
        }
    }

    /// <summary>
    /// Used by Shift+Enter and Up to move to the same column one row up. On the first row it
    /// refocuses the same cell so focus returns after the commit; with no known row it does not
    /// move.
    /// </summary>
    private void CommitAndMoveUp()
    {
        if (Vm != null) Vm.AutocompleteVisible = false;
        var targetColumn = MaterialesGrid.CurrentCell.Column ?? CodigoColumn;
        var row = _activeRow ?? MaterialesGrid.CurrentItem as SolicitudItemRowVm;

        // Persist typed text even when caret is not at the end
        MaterialesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        MaterialesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        Vm?.SaveToSession();

        var index = row != null ? MaterialesGrid.Items.IndexOf(row) : MaterialesGrid.SelectedIndex;
        if (index > 0)
        {
            FocusCellDirectly(index - 1, targetColumn);
        }
        else if (index == 0)
        {
            FocusCellDirectly(0, targetColumn);
        }
    }

    /// <summary>
    /// Used by Tab and Right to walk Codigo, Descripcion, Cantidad, Observaciones, then Codigo of
    /// the next row, adding a row after the last one. A current column outside these four commits
    /// without moving.
    /// </summary>
    private void CommitAndMoveRight()
    {
        if (Vm != null) Vm.AutocompleteVisible = false;
        var currentColumn = MaterialesGrid.CurrentCell.Column ?? CodigoColumn;
        var row = _activeRow ?? MaterialesGrid.CurrentItem as SolicitudItemRowVm;

        MaterialesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        MaterialesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        Vm?.SaveToSession();

        var index = row != null ? MaterialesGrid.Items.IndexOf(row) : MaterialesGrid.SelectedIndex;
        // An unknown row is treated as the first row.
        if (index < 0) index = 0;

        if (currentColumn == CodigoColumn)
        {
            FocusCellDirectly(index, DescripcionColumn);
        }
        else if (currentColumn == DescripcionColumn)
        {
            FocusCellDirectly(index, CantidadColumn);
        }
        else if (currentColumn == CantidadColumn)
        {
            FocusCellDirectly(index, ObservacionesColumn);
        }
        else if (currentColumn == ObservacionesColumn)
        {
            if (index < MaterialesGrid.Items.Count - 1)
            {
                FocusCellDirectly(index + 1, CodigoColumn);
            }
            else
            {
                AddAndFocusNewMaterial(CodigoColumn);
            }
        }
    }

    /// <summary>
    /// Used by Shift+Tab and Left for the reverse walk. From Codigo it wraps to Observaciones of
    /// the previous row; from Codigo of the first row it only commits.
    /// </summary>
    private void CommitAndMoveLeft()
    {
        if (Vm != null) Vm.AutocompleteVisible = false;
        var currentColumn = MaterialesGrid.CurrentCell.Column ?? CodigoColumn;
        var row = _activeRow ?? MaterialesGrid.CurrentItem as SolicitudItemRowVm;

        MaterialesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        MaterialesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        Vm?.SaveToSession();

        var index = row != null ? MaterialesGrid.Items.IndexOf(row) : MaterialesGrid.SelectedIndex;
        if (index < 0) index = 0;

        if (currentColumn == ObservacionesColumn)
        {
            FocusCellDirectly(index, CantidadColumn);
        }
        else if (currentColumn == CantidadColumn)
        {
            FocusCellDirectly(index, DescripcionColumn);
        }
        else if (currentColumn == DescripcionColumn)
        {
            FocusCellDirectly(index, CodigoColumn);
        }
        else if (currentColumn == CodigoColumn && index > 0)
        {
            FocusCellDirectly(index - 1, ObservacionesColumn);
        }
    }

    /// <summary>
    /// Key handling for Codigo and Descripcion editors. While the popup is open its keys take
    /// priority; otherwise the keys move between cells.
    /// </summary>
    private void OnCodigoOrDescripcionPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var tb = sender as System.Windows.Controls.TextBox;

        if (Vm != null && Vm.AutocompleteVisible)
        {

            switch (e.Key)
            {
                case Key.Down:
                    MoveAutocompleteSelection(1);
                    e.Handled = true;
                    return;
                case Key.Up:
                    MoveAutocompleteSelection(-1);
                    e.Handled = true;
                    return;
                // Page keys jump five suggestions at a time.
                case Key.PageDown:
                    MoveAutocompleteSelection(5);
                    e.Handled = true;
                    return;
                case Key.PageUp:
                    MoveAutocompleteSelection(-5);
                    e.Handled = true;
                    return;
                // Enter or Tab with a highlighted suggestion fills the row and jumps to Cantidad.
                // With none highlighted, the popup closes and the key falls through to normal
                // navigation below.
                case Key.Return:
                case Key.Tab:
                    if (AutocompleteList.SelectedItem is SolicitudAutocompleteSuggestionVm selected)
                    {
                        ApplySuggestionAndAdvance(selected, advanceToQuantity: true);
                        e.Handled = true;
                        return;
                    }
                    else
                    {
                        Vm.AutocompleteVisible = false;
                    }
                    break;
                // Escape only closes the popup and is consumed, so it does not also act on the
                // grid.
                case Key.Escape:
                    Vm.AutocompleteVisible = false;
                    e.Handled = true;
                    return;
            }
        }

        // Shift is tested as a flag, so Enter with Shift plus other modifiers also moves up.
        if ((e.Key == Key.Return) && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            CommitAndMoveUp();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Return)
        {
            CommitAndMoveDown();
            e.Handled = true;
        }
        else if (e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            CommitAndMoveLeft();
            e.Handled = true;
        }
        else if (e.Key == Key.Tab)
        {
            CommitAndMoveRight();
            e.Handled = true;
        }
        else if (e.Key == Key.Down && Keyboard.Modifiers == ModifierKeys.None)
        {
            CommitAndMoveDown();
            e.Handled = true;
        }
        else if (e.Key == Key.Up && Keyboard.Modifiers == ModifierKeys.None)
        {
            CommitAndMoveUp();
            e.Handled = true;
        }
        else if (e.Key == Key.Left && Keyboard.Modifiers == ModifierKeys.None && tb != null)
        {
            // Left and Right leave the cell only at a text edge: when all text is selected, or
            // when the caret is at the start (Left) or end (Right) with nothing selected. Example:
            // in "ABC" with the caret at 1, Left just moves the caret; at 0 it moves to the
            // previous cell. Empty text always navigates.
            if (tb.SelectionLength == tb.Text.Length || (tb.SelectionStart == 0 && tb.SelectionLength == 0))
            {
                CommitAndMoveLeft();
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Right && Keyboard.Modifiers == ModifierKeys.None && tb != null)
        {
            if (tb.SelectionLength == tb.Text.Length || (tb.SelectionStart == tb.Text.Length && tb.SelectionLength == 0))
            {
                CommitAndMoveRight();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Cantidad editors use the same navigation as Codigo, without popup handling. Enter with
    /// modifiers other than Shift also moves down.
    /// </summary>
    private void OnCantidadPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var tb = sender as System.Windows.Controls.TextBox;

        if ((e.Key == Key.Return) && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            CommitAndMoveUp();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Return || e.Key == Key.Down && Keyboard.Modifiers == ModifierKeys.None)
        {
            CommitAndMoveDown();
            e.Handled = true;
        }
        else if (e.Key == Key.Up && Keyboard.Modifiers == ModifierKeys.None)
        {
            CommitAndMoveUp();
            e.Handled = true;
        }
        else if (e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            CommitAndMoveLeft();
            e.Handled = true;
        }
        else if (e.Key == Key.Tab)
        {
            CommitAndMoveRight();
            e.Handled = true;
        }
        else if (e.Key == Key.Left && Keyboard.Modifiers == ModifierKeys.None && tb != null)
        {
            if (tb.SelectionLength == tb.Text.Length || (tb.SelectionStart == 0 && tb.SelectionLength == 0))
            {
                CommitAndMoveLeft();
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Right && Keyboard.Modifiers == ModifierKeys.None && tb != null)
        {
            if (tb.SelectionLength == tb.Text.Length || (tb.SelectionStart == tb.Text.Length && tb.SelectionLength == 0))
            {
                CommitAndMoveRight();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// In Observaciones, Tab moves down to the next row's Observaciones cell rather than right, and
    /// Right is left to the editor, so it only moves the caret.
    /// </summary>
    private void OnObservacionesPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var tb = sender as System.Windows.Controls.TextBox;

        if ((e.Key == Key.Return) && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            CommitAndMoveUp();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Return || e.Key == Key.Down && Keyboard.Modifiers == ModifierKeys.None)
        {
            CommitAndMoveDown();
            e.Handled = true;
        }
        else if (e.Key == Key.Up && Keyboard.Modifiers == ModifierKeys.None)
        {
            CommitAndMoveUp();
            e.Handled = true;
        }
        else if (e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            CommitAndMoveLeft();
            e.Handled = true;
        }
        else if (e.Key == Key.Tab)
        {
            CommitAndMoveDown();
            e.Handled = true;
        }
        else if (e.Key == Key.Left && Keyboard.Modifiers == ModifierKeys.None && tb != null)
        {
            if (tb.SelectionLength == tb.Text.Length || (tb.SelectionStart == 0 && tb.SelectionLength == 0))
            {
                CommitAndMoveLeft();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Moves the highlighted suggestion by delta and clamps it to the list. Example: with no
    /// selection (-1), Down gives 0 and Up gives Clamp(-2, 0, n-1) = 0; PageDown from 7 in a
    /// 10-item list gives Clamp(12, 0, 9) = 9.
    /// </summary>
    private void MoveAutocompleteSelection(int delta)
    {
        var count = AutocompleteList.Items.Count;
        if (count == 0) return;

        var next = AutocompleteList.SelectedIndex;
        if (next < 0 && delta > 0) next = -1;
        next = Math.Clamp(next + delta, 0, count - 1);

        AutocompleteList.SelectedIndex = next;
        // Scrolling keeps the newly highlighted suggestion visible in the popup list.
        AutocompleteList.ScrollIntoView(AutocompleteList.SelectedItem);
    }

    /// <summary>
    /// Fills Codigo, Descripcion and Unidad of the edited row from the suggestion, commits and
    /// saves, then moves to Cantidad of the same row, or to Codigo when advanceToQuantity is false.
    /// </summary>
    private void ApplySuggestionAndAdvance(SolicitudAutocompleteSuggestionVm suggestion, bool advanceToQuantity)
    {
        var row = _activeRow ?? MaterialesGrid.CurrentItem as SolicitudItemRowVm;
        if (row == null)
        {
            return;
        }

        try
        {
            _isApplyingSuggestion = true;
            row.Codigo = suggestion.Codigo;
            row.Descripcion = suggestion.Descripcion;
            row.Unidad = suggestion.Unidad;

            // The editor text must match as well: the commit below copies the editor text into the
            // row, so without this the typed fragment would overwrite the suggested Codigo or
            // Descripcion.
            if (_activeEditor != null)
            {
                if (MaterialesGrid.CurrentCell.Column == CodigoColumn)
                {
                    _activeEditor.Text = suggestion.Codigo;
                }
                else if (MaterialesGrid.CurrentCell.Column == DescripcionColumn)
                {
                    _activeEditor.Text = suggestion.Descripcion;
                }
            }

            if (Vm != null)
            {
                Vm.AutocompleteVisible = false;
            }

            MaterialesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            MaterialesGrid.CommitEdit(DataGridEditingUnit.Row, true);
            Vm?.SaveToSession();

            var targetColumn = advanceToQuantity && CantidadColumn != null ? CantidadColumn : CodigoColumn;
            var index = MaterialesGrid.Items.IndexOf(row);
            if (index >= 0 && targetColumn != null)
            {
                FocusCellDirectly(index, targetColumn);
            }
        }
        finally
        {
            // The flag is reset in finally, so an exception while applying cannot leave
            // autocomplete suppressed.
            _isApplyingSuggestion = false;
        }
    }

    /// <summary>
    /// A click on a suggestion applies it as Enter would. Clicks that do not land inside a
    /// ListBoxItem, such as on the scrollbar, are ignored.
    /// </summary>
    private void OnAutocompleteMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        if (e.OriginalSource is not DependencyObject source) return;

        var listBoxItem = FindParent<System.Windows.Controls.ListBoxItem>(source);
        if (listBoxItem?.DataContext is not SolicitudAutocompleteSuggestionVm suggestion) return;

        AutocompleteList.SelectedItem = suggestion;
        ApplySuggestionAndAdvance(suggestion, advanceToQuantity: true);
        // Marked handled so the list does no further processing of the press after the popup has
        // closed and focus has moved.
        e.Handled = true;
    }

    /// <summary>
    /// Walks up the visual tree starting at child's parent and returns the first ancestor of type
    /// T, or null when the root is reached; child itself is never returned.
    /// </summary>
    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        var parent = VisualTreeHelper.GetParent(child);
        while (parent is not null and not T)
        {
            parent = VisualTreeHelper.GetParent(parent);
        }

        return parent as T;
    }
}
