/*
 * Runs a modal sheet in which each budget item gets its own spreadsheet-like DataGrid: rows, a
 * Suma column and a growing set of lettered value columns. The grids offer Excel-style keys, a
 * formula bar, and a point mode that writes cell references into an open formula as the user
 * presses arrows or clicks cells. Columns are built and handlers wired when each grid raises
 * Loaded. From then on, the key, text and mouse handlers share _pointMode and
 * _isExplicitCellEditMode. In pick mode, opened through PickValue, clicking a Suma cell, a
 * subtotal badge or a menu entry marks rows as taken under TargetKey, stores PickedValue and
 * closes the dialog.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using MileTo.Wpf.Controls;
using System.Windows.Threading;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

public partial class HojaCubicacionDialog : Window
{
    /// <summary>
    /// Number of lettered value columns given to every item the dialog creates itself; items passed
    /// in keep their own ColumnCount.
    /// </summary>
    private const int DefaultColumnCount = 400;
    /// <summary>
    /// Items shown by ItemsHost; each one is subscribed through AttachItem and must go through
    /// DetachItem before removal so its handler and cached grid are dropped.
    /// </summary>
    private readonly ObservableCollection<HojaCubicacionItemVm> items = new();
    /// <summary>
    /// Maps each item to the DataGrid that last raised Loaded for it, so ColumnCount changes and
    /// the close-time pick can reach that grid. Entries appear only after a grid loads, so an item
    /// whose grid never loaded has none.
    /// </summary>
    private readonly Dictionary<HojaCubicacionItemVm, DataGrid> itemGrids = new();
    /// <summary>
    /// Grids whose columns were already built; Loaded can fire again for the same grid, and this
    /// set keeps BuildColumns from running on every reload.
    /// </summary>
    private readonly HashSet<DataGrid> loadedGrids = new();
    /// <summary>
    /// Point-mode state shared by the key, text and mouse handlers: which editor receives
    /// references, the text length kept before the reference, and the target cell. Null or inactive
    /// means arrows and clicks behave normally.
    /// </summary>
    private FormulaPointModeState? _pointMode;
    /// <summary>
    /// True after F2 or a double click, until the next CellEditEnding; it decides whether
    /// Left/Right move the caret inside the text or commit and leave the cell.
    /// </summary>
    private bool _isExplicitCellEditMode;

    public IReadOnlyList<HojaCubicacionItemVm> Items => items;
    public bool IsPickMode { get; private init; }
    /// <summary>
    /// Key written into PickedTargetKey of picked rows and items; earlier marks carrying the same
    /// key are cleared before a new pick.
    /// </summary>
    public string? TargetKey { get; set; }
    /// <summary>
    /// Set only by MarkAsPicked and MarkItemAsPicked, so it stays null until a row or item is
    /// picked.
    /// </summary>
    public decimal? PickedValue { get; private set; }

    /// <summary>
    /// Opens the dialog modally in pick mode and returns PickedValue together with a list of the
    /// items as they stand at close. PickedValue stays null when the user closes without choosing,
    /// for example with Escape. IsPickMode is set in the initializer after the constructor has run.
    /// This still works because columns, and with them the pick-mode styling, are only built when
    /// each grid raises Loaded during ShowDialog.
    /// </summary>
    public static (decimal? PickedValue, List<HojaCubicacionItemVm> Items) PickValue(
        Window owner, IEnumerable<HojaCubicacionItemVm>? existingItems, string? targetKey = null)
    {
        var dlg = new HojaCubicacionDialog(existingItems) { Owner = owner, IsPickMode = true, TargetKey = targetKey };
        dlg.ApplyPickModeChrome();
        dlg.ShowDialog();
        return (dlg.PickedValue, dlg.Items.ToList());
    }

    public HojaCubicacionDialog() : this(null) { }

    /// <summary>
    /// Uses the given item objects themselves, not copies, so edits made here change the caller's
    /// instances. A null or empty sequence is replaced by one new item with DefaultColumnCount
    /// columns, so the sheet never starts empty.
    /// </summary>
    public HojaCubicacionDialog(IEnumerable<HojaCubicacionItemVm>? existingItems)
    {
        InitializeComponent();
        ItemsHost.ItemsSource = items;

        var loaded = existingItems?.ToList();
        if (loaded is { Count: > 0 })
        {
            foreach (var item in loaded)
            {
                AttachItem(item);
                items.Add(item);
            }
        }
        else
        {
            var first = new HojaCubicacionItemVm("", "Nuevo ítem", "ml", columns: DefaultColumnCount);
            AttachItem(first);
            items.Add(first);
        }

        RefreshGrandTotal();
    }

    private void ApplyPickModeChrome()
    {
        Title = "Hoja de Cubicación — Elegir cantidad para presupuesto";
        PickModeBanner.Visibility = Visibility.Visible;
    }

    private void AttachItem(HojaCubicacionItemVm item)
    {
        item.PropertyChanged += OnItemPropertyChanged;
    }

    /// <summary>
    /// Undoes AttachItem and drops the item's grid from both caches; the grid is looked up before
    /// the map entry is removed because loadedGrids is keyed by grid, not by item.
    /// </summary>
    private void DetachItem(HojaCubicacionItemVm item)
    {
        item.PropertyChanged -= OnItemPropertyChanged;
        if (itemGrids.TryGetValue(item, out var grid))
            loadedGrids.Remove(grid);
        itemGrids.Remove(item);
    }

    /// <summary>
    /// Only items still in the collection are unsubscribed here; removed ones were already detached
    /// by OnRemoveItemClick.
    /// </summary>
    private void OnDialogClosed(object? sender, EventArgs e)
    {
        // Desconectar handlers de ítems para evitar memory leak.
        foreach (var item in items)
            item.PropertyChanged -= OnItemPropertyChanged;
    }

    /// <summary>
    /// Reacts to changes raised by any attached item; property names other than the two checked
    /// below are left to the bindings.
    /// </summary>
    private void OnItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not HojaCubicacionItemVm item) return;

        // Subtotal sólo recalcula el gran total.
        if (e.PropertyName == nameof(HojaCubicacionItemVm.Subtotal))
        {
            RefreshGrandTotal();
            return;
        }

        // ColumnCount es lo único que necesita reconstruir el DataGrid visualmente.
        if (e.PropertyName == nameof(HojaCubicacionItemVm.ColumnCount)
            && itemGrids.TryGetValue(item, out var grid))
            BuildColumns(grid, item);
    }

    private void RefreshGrandTotal()
    {
        // No hay controles de total general en la UI.
    }

    /// <summary>
    /// Runs each time an item's grid loads. It records the grid for its item and builds columns
    /// only the first time this grid is seen. Each handler is removed before it is added, so a
    /// repeated Loaded never leaves a handler subscribed twice. The auto-fill callback refreshes
    /// the item's computed displays after a drag fill.
    /// </summary>
    private void OnItemGridLoaded(object sender, RoutedEventArgs e)
    {
        var grid = (DataGrid)sender;
        if (grid.DataContext is not HojaCubicacionItemVm item) return;

        itemGrids[item] = grid;

        if (loadedGrids.Add(grid))
            BuildColumns(grid, item);

        grid.PreviewKeyDown -= OnItemGridPreviewKeyDown;
        grid.PreviewKeyDown += OnItemGridPreviewKeyDown;

        grid.PreviewTextInput -= OnItemGridPreviewTextInput;
        grid.PreviewTextInput += OnItemGridPreviewTextInput;

        grid.CurrentCellChanged -= OnItemGridCurrentCellChanged;
        grid.CurrentCellChanged += OnItemGridCurrentCellChanged;

        grid.PreviewMouseLeftButtonDown -= OnItemGridPreviewMouseLeftButtonDown;
        grid.PreviewMouseLeftButtonDown += OnItemGridPreviewMouseLeftButtonDown;

        grid.PreviewMouseRightButtonDown -= OnItemGridPreviewMouseRightButtonDown;
        grid.PreviewMouseRightButtonDown += OnItemGridPreviewMouseRightButtonDown;

        grid.PreviewMouseDoubleClick -= OnItemGridMouseDoubleClick;
        grid.PreviewMouseDoubleClick += OnItemGridMouseDoubleClick;

        grid.ContextMenuOpening -= OnItemGridContextMenuOpening;
        grid.ContextMenuOpening += OnItemGridContextMenuOpening;

        grid.CellEditEnding -= OnItemGridCellEditEnding;
        grid.CellEditEnding += OnItemGridCellEditEnding;

        // Relleno por arrastre.
        DataGridAutoFillCoordinator.Attach(grid, () =>
        {
            item.RefreshAllDisplays();
            RefreshGrandTotal();
        });

        // Seleccionar la primera columna de datos al cargar la grilla para no dejar la Descripción por defecto
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            // Index 2 is the first value column, since 0 and 1 are Descripción and Suma. Running
            // at Loaded priority lets the rows exist before focusing, and a grid with no rows
            // keeps its default focus.
            if (grid.Items.Count > 0 && grid.Columns.Count > 2)
                DataGridExcelNavigation.FocusCell(grid, 0, grid.Columns[2]);
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }


    /// <summary>
    /// Only sets the flag; the edit itself is opened by the grid's own double-click handling.
    /// </summary>
    private void OnItemGridMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // El doble clic entra a modo edición explícito
        _isExplicitCellEditMode = true;
    }

    /// <summary>
    /// Moves the point-mode target one cell with an arrow key and rewrites the tail of the editor
    /// with that cell's reference. When point mode is off, or belongs to another grid or editor, a
    /// new session starts. Its target begins at the cell being edited, found from the editor's
    /// ancestors, then the selected row and current cell, and never left of column 2. PrefixLength
    /// records the text length at that moment, so later moves replace only what follows it.
    /// Example: text "=" gives PrefixLength 1; Right writes "=" plus a reference, and a second
    /// Right replaces that reference.
    /// </summary>
    private void HandlePointModeArrowKey(DataGrid grid, HojaCubicacionItemVm item, TextBox? editor, Key key, ModifierKeys modifiers)
    {
        if (_pointMode == null || !_pointMode.IsActive || _pointMode.Grid != grid || _pointMode.Editor != editor)
        {
            // Inicializar modo apuntar
            var cell = FindAncestor<DataGridCell>(editor!);
            var row = FindAncestor<DataGridRow>(editor!);
            int editRowIdx = row != null ? grid.Items.IndexOf(row.Item) : grid.SelectedIndex;
            int editColIdx = cell != null ? grid.Columns.IndexOf(cell.Column) : -1;
            
            // A row that cannot be found falls back to the selected row, or to row 0 when nothing
            // is selected.
            if (editRowIdx < 0) editRowIdx = grid.SelectedIndex >= 0 ? grid.SelectedIndex : 0;
            if (editColIdx < 2)
            {
                if (grid.CurrentCell.IsValid) if (grid.CurrentCell.Column != null) editColIdx = grid.Columns.IndexOf(grid.CurrentCell.Column);
                if (editColIdx < 2) editColIdx = 2;
            }

            _pointMode = new FormulaPointModeState
            {
                Grid = grid,
                Item = item,
                Editor = editor!,
                EditRowIndex = editRowIdx,
                EditColIndex = editColIdx,
                TargetRowIndex = editRowIdx,
                TargetColIndex = editColIdx,
                PrefixLength = editor!.Text.Length,
                IsActive = true,
                IsFormulaBar = editor!.Name == "FormulaBarInput"
            };
        }

        // Lógica de navegación del puntero dentro de la hoja de cálculo
        int newRow = _pointMode.TargetRowIndex;
        int newCol = _pointMode.TargetColIndex;

        switch (key)
        {
            case Key.Left:
                newCol--;
                break;
            case Key.Right:
                newCol++;
                break;
            case Key.Up:
                newRow--;
                break;
            case Key.Down:
                newRow++;
                break;
        }

        // Mínima columna de datos (descripción y suma ocupan los índices 0 y 1)
        if (newCol < 2) newCol = 2;

        // Máxima columna de datos: al pasarla se añade una columna más
        int maxDataCol = grid.Columns.Count - 2;
        // Columns are laid out as Descripción, Suma, the value columns and the delete column, so
        // Count - 2 is the last value column. With 400 value columns, Count is 403 and valid
        // targets run from 2 to 401. Moving right from 401 adds a column and rebuilds the grid so
        // that index 402 exists.
        if (newCol > maxDataCol)
        {
            item.AddColumn();
            BuildColumns(grid, item);
            grid.UpdateLayout();
            maxDataCol = grid.Columns.Count - 2;
        }

        // Mínima y máxima fila (Excel: límite de fila)
        if (newRow < 0) newRow = 0;
        // Moving below the last row appends a row; the target keeps the new index, and the bounds
        // check further down decides whether it can be selected.
        if (newRow >= grid.Items.Count)
        {
            item.AddFila(); // Añade fila vacía si llegamos al fondo (ej. tecla Abajo en última fila)
            grid.UpdateLayout();
        }

        _pointMode.TargetRowIndex = newRow;
        _pointMode.TargetColIndex = newCol;

        // Calcular el nombre de la columna dinámico (ej. D, E, F...)
        var headerText = grid.Columns[newCol].Header?.ToString() ?? "";
        // The letter is normally the header BuildColumns gave the column; the fallback covers a
        // header that is empty or one of the two fixed names.
        string colLetter = headerText;
        if (string.IsNullOrEmpty(colLetter) || colLetter == "Descripción" || colLetter == "Suma")
        {
            colLetter = HojaCubicacionColumns.DataColumnLetter(newCol - 2);
        }

        // Calcular el número de fila dinámica (ej. 1, 2, 3...)
        var rowNum = newRow + 1;

        // For target row index 4 the number is 5, so the reference is the column header followed
        // by 5.
        string refString = $"{colLetter}{rowNum}";

        // Sustituir el final del editor con la nueva referencia
        var currentText = _pointMode.Editor.Text;
        // Text longer than the prefix is cut back to it before appending. Text that became shorter
        // than the prefix is kept whole, and the reference is appended to all of it.
        var newText = (currentText.Length >= _pointMode.PrefixLength ? currentText.Substring(0, _pointMode.PrefixLength) : currentText) + refString;
        _pointMode.Editor.Text = newText;
        _pointMode.Editor.CaretIndex = _pointMode.Editor.Text.Length;

        // Actualizar visualmente la selección en la hoja
        if (newRow >= 0 && newRow < grid.Items.Count && newCol >= 0 && newCol < grid.Columns.Count)
        {
            var targetItem = grid.Items[newRow];
            var targetCol = grid.Columns[newCol];
            grid.ScrollIntoView(targetItem, targetCol);
            grid.SelectedCells.Clear();
            grid.SelectedCells.Add(new DataGridCellInfo(targetItem, targetCol));
        }

        _pointMode.Editor.Focus();

        // Actualizar la previsualización de la fórmula
        var item_ = FindAncestor<Border>(grid);
        if (item_ != null)
        {
            UpdateFormulaPreview(FindDescendantByName<TextBlock>(item_, "FormulaBarPreview"), _pointMode.Editor.Text);
            if (!_pointMode.IsFormulaBar)
            {
                var mainBox = FindDescendantByName<TextBox>(item_, "FormulaBarInput");
                if (mainBox != null) mainBox.Text = _pointMode.Editor.Text;
            }
        }
    }

    /// <summary>
    /// Handles typed characters before the grid sees them. In point mode, an operator, separator,
    /// letter or digit ends reference writing: point mode turns inactive, locking the last
    /// reference into the text, and the character is inserted at the caret. The next arrow then
    /// starts a new session with a longer prefix. Outside point mode, typing on a selected cell
    /// that is not being edited starts an edit and replaces the cell content with the typed
    /// character, as a spreadsheet does.
    /// </summary>
    private void OnItemGridPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not DataGrid grid) return;
        if (string.IsNullOrEmpty(e.Text)) return;

        // En modo apuntar, interceptar inmediatamente los operadores matemáticos y letras/números
        if (_pointMode != null && _pointMode.IsActive && _pointMode.Grid == grid)
        {
            char c = e.Text[0];
            if (c == '*' || c == '+' || c == '-' || c == '/' || c == '^' || c == '(' || c == ')' || c == ',' || c == ':' || c == ';' || c == '%' || char.IsLetterOrDigit(c))
            {
                _pointMode.IsActive = false; // Lock reference writing

                var box = _pointMode.Editor;
                var caretIdx = box.CaretIndex >= 0 ? box.CaretIndex : box.Text.Length;
                box.Text = box.Text.Insert(caretIdx, e.Text);
                box.CaretIndex = caretIdx + e.Text.Length;

                var item_ = FindAncestor<Border>(grid);
                if (item_ != null)
                {
                    UpdateFormulaPreview(FindDescendantByName<TextBlock>(item_, "FormulaBarPreview"), box.Text);
                    if (!_pointMode.IsFormulaBar)
                    {
                        var mainBox = FindDescendantByName<TextBox>(item_, "FormulaBarInput");
                        if (mainBox != null) mainBox.Text = box.Text;
                    }
                }
                e.Handled = true;
                return;
            }
        }

        // Control characters, and characters typed while an editor is already open, are left to
        // normal text handling.
        if (char.IsControl(e.Text[0])) return;
        if (DataGridExcelNavigation.IsEditing(grid)) return;

        // Forzar el inicio de la edición programáticamente de la celda actual y
        // transferir el carácter digitado al TextBox de edición en la misma pulsación.
        
        var col = grid.CurrentCell.Column;
        if (col == null || col.IsReadOnly || grid.IsReadOnly) return;

        // The editor TextBox only exists after BeginEdit and a layout pass, so the cell is laid
        // out before searching for it. Marking the event handled keeps the character from being
        // entered a second time.
        if (grid.BeginEdit())
        {
            var cell = DataGridExcelNavigation.GetCurrentCell(grid);
            cell?.UpdateLayout();
            var editor = cell != null ? DataGridExcelNavigation.FindVisualChild<TextBox>(cell) : null;
            if (editor != null)
            {
                editor.Focus();
                editor.Text = e.Text;
                editor.CaretIndex = editor.Text.Length;
                e.Handled = true;
            }
        }
    }

    private void OnItemGridCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Any end of an edit, committed or cancelled, leaves explicit edit mode, so the next edit
        // starts in the mode where arrows leave the cell.
        _isExplicitCellEditMode = false;
        if (e.EditAction == DataGridEditAction.Commit)
        {
            // El CellInfo aún apunta a la celda anterior en este evento,
            // se refresca en el siguiente ciclo de despacho
            if (sender is DataGrid grid && grid.DataContext is HojaCubicacionItemVm item)
            {
                grid.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // Background priority runs this after the grid has finished the pending
                    // commit.
                    item.RefreshAllDisplays();
                    RefreshGrandTotal();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }
    }

/// <summary>
/// Keyboard dispatcher for each item grid. The checks run in a fixed order, and the first match
/// handles the key: Escape and Backspace in point mode, F2, arrows while a TextBox has focus,
/// Backspace/Delete on a selection, Tab, Enter, Ctrl+plus and Ctrl+minus for rows, then copy, cut
/// and paste. Keys that match nothing fall through to the grid's own handling.
/// </summary>
private void OnItemGridPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not DataGrid grid) return;
        if (grid.DataContext is not HojaCubicacionItemVm item) return;

        var focused = Keyboard.FocusedElement;
        var focusedBox = focused as TextBox;

        // Escape sale del modo apuntar o cancela la edición
        if (e.Key == Key.Escape)
        {
            // A first Escape in point mode only removes the reference written after the prefix and
            // keeps the editor open; a second Escape, with point mode now off, cancels the cell
            // edit.
            if (_pointMode != null && _pointMode.IsActive && _pointMode.Grid == grid)
            {
                var box = _pointMode.Editor;
                if (box.Text.Length >= _pointMode.PrefixLength)
                {
                    box.Text = box.Text.Substring(0, _pointMode.PrefixLength);
                    box.CaretIndex = box.Text.Length;
                }
                _pointMode.IsActive = false;
                e.Handled = true;
                return;
            }
            
            if (DataGridExcelNavigation.IsEditing(grid))
            {
                _pointMode = null;
                grid.CancelEdit();
                e.Handled = true;
                return;
            }
        }

        // Retroceso en modo apuntar: quita la referencia insertada
        if (e.Key == Key.Back)
        {
            // Backspace removes the whole inserted reference at once, not one character. Outside
            // point mode it falls through to normal text deletion or, with no editor focused, to
            // the selection clearing below.
            if (_pointMode != null && _pointMode.IsActive && _pointMode.Grid == grid)
            {
                var box = _pointMode.Editor;
                if (box.Text.Length >= _pointMode.PrefixLength)
                {
                    box.Text = box.Text.Substring(0, _pointMode.PrefixLength);
                    box.CaretIndex = box.Text.Length;
                }
                _pointMode.IsActive = false;
                e.Handled = true;
                return;
            }
        }

        // F2: entrar a editar la celda actual
        if (e.Key == Key.F2 && focusedBox is null)
        {
            if (grid.CurrentCell.Column is not null && !grid.CurrentCell.Column.IsReadOnly)
            {
                _isExplicitCellEditMode = true;
                grid.BeginEdit();
                e.Handled = true;
                return;
            }
        }

        // Flechas
        if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down && focusedBox is not null)
        {
            // Manejar Modo Apuntar (Pointing Mode)
            var isPointing = _pointMode != null && _pointMode.IsActive && _pointMode.Grid == grid;
            // An open formula sends arrows to point mode even when no session exists yet, which is
            // how the first arrow press after typing an operator creates one.
            bool isFormula = IsFormulaOpenForCellReference(focusedBox.Text);

            if (isPointing || isFormula)
            {
                HandlePointModeArrowKey(grid, item, focusedBox, e.Key, Keyboard.Modifiers);
                e.Handled = true;
                return;
            }

            // Arrows with any modifier held fall through to the TextBox.
            if (Keyboard.Modifiers == ModifierKeys.None)
            {
                // Up/Down: always commit + move when not typing a formula
                if (e.Key is Key.Up or Key.Down)
                {
                    CommitAndNavigate(grid, item, rowOffset: e.Key == Key.Down ? +1 : -1);
                    e.Handled = true;
                    return;
                }

                // Left/Right: commit + move unless editing explicitly with the caret inside the text
                if (e.Key is Key.Left or Key.Right)
                {
                    // In type-to-edit mode, the arrows always leave the cell. In explicit mode,
                    // they leave only when the whole text is selected or the caret sits at the
                    // edge in the arrow's direction. With text "12" and the caret at 1, Right
                    // moves the caret; at 2, it commits and moves to the next column.
                    bool atBoundary = !_isExplicitCellEditMode
                        || focusedBox.SelectionLength == focusedBox.Text.Length
                        || (e.Key == Key.Right && focusedBox.SelectionStart == focusedBox.Text.Length && focusedBox.SelectionLength == 0)
                        || (e.Key == Key.Left && focusedBox.SelectionStart == 0 && focusedBox.SelectionLength == 0);
                          
                    if (atBoundary)
                    {
                        CommitAndNavigate(grid, item, colOffset: e.Key == Key.Right ? +1 : -1);
                        e.Handled = true;
                        return;
                    }
                }
            }
        }

        // Retroceso / Supr fuera de edición: limpiar la selección
        if (focusedBox is null && e.Key is Key.Back or Key.Delete)
        {
            // Clears only when at least one selected cell is editable, so a selection made only of
            // Suma cells lets the key through.
            if (grid.SelectedCells.Any(c => c.IsValid && c.Column is not null && !c.Column.IsReadOnly))
            {
                DataGridExcelNavigation.ClearSelection(grid);
                e.Handled = true;
                return;
            }
        }

        // Tab / Shift+Tab to navigate right / left
        if (e.Key == Key.Tab)
        {
            // Tab wraps across rows at the ends of a row, which the Left/Right arrows do not do,
            // and it works whether or not an editor is open.
            var colOffset = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift ? -1 : +1;
            CommitAndNavigate(grid, item, colOffset: colOffset, wrapRows: true);
            e.Handled = true;
            return;
        }

        // Enter: mover a la celda de debajo, o a la de arriba con Shift
        if (e.Key == Key.Return)
        {
            var rowOffset = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift ? -1 : +1;
            CommitAndNavigate(grid, item, rowOffset: rowOffset);
            e.Handled = true;
            return;
        }

        // Ctrl++: añadir nueva fila a la partida
        if (focusedBox is null && Keyboard.Modifiers == ModifierKeys.Control && e.Key is Key.Add or Key.OemPlus)
        {
            item.AddFila();
            e.Handled = true;
            return;
        }

        // Ctrl+-: eliminar la fila actual
        if (focusedBox is null && Keyboard.Modifiers == ModifierKeys.Control && e.Key is Key.Subtract or Key.OemMinus)
        {
            // Nothing is removed when the current item is not a HojaCubicacionFilaVm.
            if (grid.CurrentItem is HojaCubicacionFilaVm fila)
            {
                item.RemoveFila(fila);
                e.Handled = true;
                return;
            }
        }

        // Ctrl+C / Ctrl+X: Copy & Cut (covers range)
        if (focusedBox is null && Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (e.Key is Key.C or Key.X)
            {
                // Cut copies first and then clears the cells, so the clipboard holds the values
                // before they are erased; the copy marker is removed right after copying.
                DataGridExcelNavigation.CopySelectionToClipboard(grid);
                DataGridExcelNavigation.ClearCopyMarker(grid);
                if (e.Key == Key.X)
                    DataGridExcelNavigation.ClearSelection(grid);
                e.Handled = true;
                return;
            }
        }

        // Ctrl+V: paste Excel-like into the selection
        if (focusedBox is null && Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.V)
        {
            // An empty clipboard, or one without text, pastes nothing, but the key is still
            // consumed. The callback given to the paste helper returns false for every argument.
            var text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
            if (!string.IsNullOrEmpty(text))
                DataGridExcelNavigation.TryPasteIntoSelection(grid, text, _ => false);
            e.Handled = true;
            return;
        }
    }

    /// <summary>
    /// Commits any open edit and moves the current cell by one row or one column offset; a row
    /// offset wins when both are given. Point mode for this grid is discarded first, so the session
    /// does not stay active past the move. The cell edit is committed before the row edit so the
    /// value reaches the row object before the row edit closes.
    /// </summary>
    private void CommitAndNavigate(DataGrid grid, HojaCubicacionItemVm item, int rowOffset = 0, int colOffset = 0, bool wrapRows = false)
    {
        if (_pointMode != null && _pointMode.Grid == grid)
        {
            _pointMode.IsActive = false;
            _pointMode = null;
        }

        bool editing = DataGridExcelNavigation.IsEditing(grid) || Keyboard.FocusedElement is TextBox;

        // Commit any pending edit before moving.
        if (editing)
        {
            grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
            item.RefreshAllDisplays();
            RefreshGrandTotal();
        }

        // The column falls back to the first visible editable column, then to the first visible
        // column. The row falls back to the selected item. Without both, nothing moves.
        var col = grid.CurrentCell.Column ?? grid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible && !c.IsReadOnly)
                                         ?? grid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible);
        var curItem = grid.CurrentCell.Item ?? grid.SelectedItem;

        if (col is not null && curItem is not null)
        {
            if (editing)
            {
                // Defer so the grid finishes its pending-edit commit first.
                grid.Dispatcher.BeginInvoke(new Action(() => GoMove()), DispatcherPriority.Input);
                return;
            }
            GoMove();
        }

        // Local function that captures col, curItem and the offsets as they were before the
        // commit, so a deferred call still moves from the cell that was being edited.
        void GoMove()
        {
            if (rowOffset != 0)
                DataGridExcelNavigation.MoveToRowOffset(grid, col!, rowOffset, curItem);
            else if (colOffset != 0)
                DataGridExcelNavigation.MoveToColumnOffset(grid, col!, colOffset, wrapRows, curItem);
        }
    }

    /// <summary>
    /// Keeps the formula bar of this grid's item in step with the current cell. The label shows the
    /// column header and the 1-based row, so the first row of a column gives the header followed by
    /// 1. The bar's Tag keeps the cell so CommitFormulaBar and Enter/Escape know where to write. An
    /// invalid cell empties and disables the bar, and read-only columns such as Suma disable it.
    /// </summary>
    private void OnItemGridCurrentCellChanged(object? sender, EventArgs e)
    {
        if (sender is not DataGrid grid) return;
        var root = FindAncestor<Border>(grid);
        if (root is null) return;

        var refBlock = FindDescendantByName<TextBlock>(root, "FormulaBarRef");
        var box = FindDescendantByName<TextBox>(root, "FormulaBarInput");
        var previewBlock = FindDescendantByName<TextBlock>(root, "FormulaBarPreview");
        if (refBlock is null || box is null) return;

        var cell = grid.CurrentCell;
        if (!cell.IsValid || cell.Column is null)
        {
            refBlock.Text = "";
            box.Text = "";
            box.Tag = null;
            box.IsEnabled = false;
            if (previewBlock is not null) previewBlock.Text = "";
            return;
        }

        var rowIndex = grid.Items.IndexOf(cell.Item) + 1;
        refBlock.Text = $"{cell.Column.Header}{rowIndex}";

        box.Tag = cell;
        box.IsEnabled = !cell.Column.IsReadOnly;
        var raw = DataGridExcelNavigation.GetCellText(cell.Item!, cell.Column);
        box.Text = raw;
        UpdateFormulaPreview(previewBlock, raw);
    }

    private void OnFormulaBarTextChanged(object sender, TextChangedEventArgs e)
    {
        var box = (TextBox)sender;
        // Walk up to the Border that hosts the preview TextBlock.
        var rootBorder = FindAncestor<Border>(box);
        if (rootBorder is null) return;
        UpdateFormulaPreview(FindDescendantByName<TextBlock>(rootBorder, "FormulaBarPreview"), box.Text);
    }

    private static void UpdateFormulaPreview(TextBlock? previewBlock, string raw)
        => HojaCubicacionGridHelpers.UpdateFormulaPreview(previewBlock, raw);

    /// <summary>
    /// Enter writes the bar back to the cell in its Tag and moves one row down from that cell.
    /// Escape discards the typed text by reloading the cell's value. Both end with focus cleared
    /// from the bar, and other keys pass through untouched.
    /// </summary>
    private void OnFormulaBarKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter && e.Key != Key.Escape) return;
        var box = (TextBox)sender;

        // Commit the bar value back into the focused cell
        if (e.Key == Key.Enter)
        {
            CommitFormulaBar(box);
            // Navigate using the last cell info stored in Tag (FilaVm was already updated by CommitFormulaBar)
            if (box.Tag is DataGridCellInfo cell)
            {
                // Find the DataGrid that owns this cell
                if (cell.IsValid)
                {
                    var root = FindAncestor<Border>(box);
                    var grid = root is not null ? FindDescendantByName<DataGrid>(root) : null;
                    if (grid is not null && cell.Column is not null)
                        DataGridExcelNavigation.MoveToRowOffset(grid, cell.Column, +1, cell.Item);
                }
            }
        }
        else if (e.Key == Key.Escape)
        {
            // Restore bar to current cell value (revert)
            if (box.Tag is DataGridCellInfo cell && cell.IsValid && cell.Column is not null)
                box.Text = DataGridExcelNavigation.GetCellText(cell.Item!, cell.Column);
        }

        e.Handled = true;
        Keyboard.ClearFocus();
    }

    /// <summary>
    /// Lets the formula bar take part in point mode: with an open formula, or an active session for
    /// this bar, arrows pick cells in the grid below it instead of moving the caret.
    /// </summary>
    private void OnFormulaBarPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box) return;
        if (e.Key is not (Key.Left or Key.Right or Key.Up or Key.Down)) return;

        var root = FindAncestor<Border>(box);
        if (root is null) return;
        var grid = FindDescendantByName<DataGrid>(root);
        if (grid is null) return;
        if (grid.DataContext is not HojaCubicacionItemVm item) return;

        var isPointing = _pointMode != null && _pointMode.IsActive && _pointMode.Editor == box;
        bool isFormula = IsFormulaOpenForCellReference(box.Text);

        if (isPointing || isFormula)
        {
            HandlePointModeArrowKey(grid, item, box, e.Key, Keyboard.Modifiers);
            e.Handled = true;
        }
    }

    private void OnFormulaBarLostFocus(object sender, RoutedEventArgs e)
        => CommitFormulaBar((TextBox)sender);

    /// <summary>
    /// Writes the bar's text into the cell stored in its Tag, then refreshes the item's computed
    /// displays. A bar whose Tag holds no valid cell writes nothing; OnItemGridCurrentCellChanged
    /// leaves it that way when the current cell is invalid.
    /// </summary>
    private void CommitFormulaBar(TextBox box)
    {
        if (box.Tag is not DataGridCellInfo cell || !cell.IsValid || cell.Column is null) return;
        DataGridExcelNavigation.SetCellText(cell.Item!, cell.Column, box.Text);
        var root = FindAncestor<Border>(box);
        var grid = root is not null ? FindDescendantByName<DataGrid>(root) : null;
        if (grid?.DataContext is HojaCubicacionItemVm item)
        {
            item.RefreshAllDisplays();
            RefreshGrandTotal();
        }
    }

    /// <summary>
    /// The function menu is offered only while the bar is enabled, that is, while an editable cell
    /// is current.
    /// </summary>
    private void OnFxButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        var root = FindAncestor<Border>(btn);
        if (root is null) return;
        var box = FindDescendantByName<TextBox>(root, "FormulaBarInput");
        if (box is null || !box.IsEnabled) return;

        HojaCubicacionGridHelpers.ShowFxMenu(btn, box);
    }

    /// <summary>
    /// Left clicks go through three stages, and the first that applies handles the click. In pick
    /// mode, a plain click on a Suma cell picks its value and closes. With an open formula or an
    /// active point session, a click on a value cell writes that cell's reference. With Shift held,
    /// the range from the current cell to the clicked cell is selected. Anything else goes to the
    /// grid's default handling.
    /// </summary>
    private void OnItemGridPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var grid = (DataGrid)sender;

        // PickMode: clic simple en cualquier celda de SUMA marca ese subtotal como tomado
        // (verde) y cierra el diálogo con el valor transferido al presupuesto.
        if (IsPickMode && Keyboard.Modifiers == ModifierKeys.None)
        {
            var hitForPick = HitTestCell(grid, e.GetPosition(grid));
            // The Suma text is parsed after turning commas into dots, using the invariant culture,
            // so "12,5" becomes 12.5. Empty or unparsable sums leave the click to the later
            // stages.
            if (hitForPick is { } cellForPick && cellForPick.Item is HojaCubicacionFilaVm filaForPick
                && cellForPick.Column?.Header is string header && header == "Suma"
                && !string.IsNullOrWhiteSpace(filaForPick.SumaDisplay)
                && decimal.TryParse(filaForPick.SumaDisplay.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var pickVal))
            {
                MarkAsPicked(filaForPick, pickVal);
                DialogResult = true;
                Close();
                e.Handled = true;
                return;
            }
        }

        // When no TextBox has focus, this item's formula bar stands in, so clicks can insert
        // references while the bar holds an open formula.
        var focusedElement = Keyboard.FocusedElement as TextBox;
        if (focusedElement == null)
        {
            var root = FindAncestor<Border>(grid);
            focusedElement = root != null ? FindDescendantByName<TextBox>(root, "FormulaBarInput") : null;
        }

        if (
            focusedElement != null && focusedElement.IsEnabled && Keyboard.Modifiers == ModifierKeys.None &&
            (IsFormulaOpenForCellReference(focusedElement.Text) || (_pointMode != null && _pointMode.IsActive && _pointMode.Editor == focusedElement))
            )
        {
            var hit = HitTestCell(grid, e.GetPosition(grid));
            if (hit is { } cellInfo)
            {
                if (cellInfo.Column != null)
                {
                    if (cellInfo.Item != null)
                    {
                        var headerStr = cellInfo.Column.Header?.ToString() ?? "";
                        // Only value columns can be referenced; Descripción, Suma and the
                        // header-less delete column are skipped.
                        if (!string.IsNullOrEmpty(headerStr) && headerStr != "Descripción" && headerStr != "Suma")
                        {
                            var targetRowIndex = grid.Items.IndexOf(cellInfo.Item) + 1;
                            var targetColIndex = grid.Columns.IndexOf(cellInfo.Column);

                            int rowIdx = grid.Items.IndexOf(cellInfo.Item);

                            var refString = $"{headerStr}{targetRowIndex}";

                                // A new session starts when none is active for this editor, and it
                                // takes the whole current text as prefix. Otherwise the click
                                // replaces the reference left by the previous arrow or click. Here
                                // the session's edit position is the clicked cell, unlike the
                                // arrow path, which starts from the cell being edited.
                                if (_pointMode == null || !_pointMode.IsActive || _pointMode.Editor != focusedElement)
                                {
                                    _pointMode = new FormulaPointModeState
                                    {
                                        Grid = grid,
                                        Item = (HojaCubicacionItemVm)grid.DataContext,
                                        Editor = focusedElement,
                                        EditRowIndex = rowIdx,
                                        EditColIndex = targetColIndex,
                                        TargetRowIndex = rowIdx,
                                        TargetColIndex = targetColIndex,
                                        PrefixLength = focusedElement.Text.Length,
                                        IsActive = true,
                                        IsFormulaBar = focusedElement.Name == "FormulaBarInput"
                                    };
                                }
                            else
                            {
                                _pointMode.TargetRowIndex = rowIdx;
                                _pointMode.TargetColIndex = targetColIndex;
                            }

                            var currentText = focusedElement.Text;
                            var newText = (currentText.Length >= _pointMode.PrefixLength ? currentText.Substring(0, _pointMode.PrefixLength) : currentText) + refString;
                            focusedElement.Text = newText;
                            focusedElement.CaretIndex = focusedElement.Text.Length;

                            focusedElement.Focus();

                            grid.SelectedCells.Clear();
                            grid.SelectedCells.Add(new DataGridCellInfo(cellInfo.Item, cellInfo.Column));

                            var item_ = FindAncestor<Border>(grid);
                            if (item_ != null)
                            {
                                UpdateFormulaPreview(FindDescendantByName<TextBlock>(item_, "FormulaBarPreview"), focusedElement.Text);
                                if (!_pointMode.IsFormulaBar)
                                {
                                    var mainBox = FindDescendantByName<TextBox>(item_, "FormulaBarInput");
                                    if (mainBox != null) mainBox.Text = focusedElement.Text;
                                }
                            }
                            e.Handled = true;
                            return;
                        }
                    }
                }
            }
        }



        // Shift+click extends from the current cell; with no valid current cell, or a click
        // outside any cell, the grid handles it.
        if (Keyboard.Modifiers != ModifierKeys.Shift) return;

        var anchor = grid.CurrentCell;
        if (!anchor.IsValid) return;

        var extended = HitTestCell(grid, e.GetPosition(grid));
        if (extended is null) return;

        SelectCellRange(grid, anchor, extended.Value);
        e.Handled = true;
    }

    private static DataGridCellInfo? HitTestCell(DataGrid grid, Point point)
        => HojaCubicacionGridHelpers.HitTestCell(grid, point);

    private static void SelectCellRange(DataGrid grid, DataGridCellInfo anchor, DataGridCellInfo current)
        => HojaCubicacionGridHelpers.SelectCellRange(grid, anchor, current);

    private static T? FindAncestor<T>(DependencyObject child)
        where T : DependencyObject
        => HojaCubicacionGridHelpers.FindAncestor<T>(child);

    private static T? FindDescendantByName<T>(DependencyObject root, string? name = null)
        where T : FrameworkElement
        => HojaCubicacionGridHelpers.FindDescendantByName<T>(root, name);

    /// <summary>
    /// Rebuilds every column of a grid from scratch in a fixed layout: Descripción at index 0, Suma
    /// at 1, one column per value from 2 to ColumnCount + 1, then the delete column. Point mode and
    /// the loaded-focus code rely on this layout. Styles are read with FindResource, which throws
    /// if DataGridCell.Excel, the brushes or Button.Ghost are missing from the application
    /// resources.
    /// </summary>
    private void BuildColumns(DataGrid grid, HojaCubicacionItemVm item)
    {
        grid.Columns.Clear();

        var plainCellStyle = new Style(typeof(DataGridCell), (Style)System.Windows.Application.Current.FindResource("DataGridCell.Excel"));
        plainCellStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));

        var descStyle = new Style(typeof(TextBlock));
        // Label rows with an empty description are shown in muted italics; the converter yields
        // false for an empty string, and that is the condition matched.
        var italicTrigger = new MultiDataTrigger();
        italicTrigger.Conditions.Add(new Condition(new Binding(nameof(HojaCubicacionFilaVm.IsLabelRow)), true));
        italicTrigger.Conditions.Add(new Condition(new Binding(nameof(HojaCubicacionFilaVm.Descripcion)) { Converter = new StringNotEmptyToBoolConverter() }, false));
        italicTrigger.Setters.Add(new Setter(TextBlock.FontStyleProperty, FontStyles.Italic));
        italicTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, System.Windows.Application.Current.FindResource("Brush.Muted")));
        descStyle.Triggers.Add(italicTrigger);

        grid.Columns.Add(new DisplayBindingTextColumn
        {
            Header = "Descripción",
            Binding = new Binding(nameof(HojaCubicacionFilaVm.Descripcion)) { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
            DisplayBinding = new Binding(nameof(HojaCubicacionFilaVm.DescripcionDisplay)),
            Width = 180,
            CellStyle = plainCellStyle,
            ElementStyle = descStyle
        });

        var sumaColumn = new DataGridTextColumn
        {
            Header = "Suma",
            Binding = new Binding(nameof(HojaCubicacionFilaVm.SumaDisplay)),
            Width = 76,
            IsReadOnly = true
        };
        var sumaStyle = new Style(typeof(DataGridCell), (Style)System.Windows.Application.Current.FindResource("DataGridCell.Excel"));
        sumaStyle.Setters.Add(new Setter(Control.BackgroundProperty, (Brush)System.Windows.Application.Current.FindResource("Brush.Surface2")));
        sumaStyle.Setters.Add(new Setter(Control.ForegroundProperty, (Brush)System.Windows.Application.Current.FindResource("Brush.Ink")));
        sumaStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        // On label rows the sum is painted transparent, so no total shows. The picked trigger is
        // added after it, and when both match, WPF applies the later trigger, so a picked row
        // still shows in green.
        var sumaPickedTrigger = new DataTrigger { Binding = new Binding(nameof(HojaCubicacionFilaVm.IsLabelRow)), Value = true };
        sumaPickedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        sumaPickedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Transparent));
        sumaStyle.Triggers.Add(sumaPickedTrigger);

        // Resaltado verde cuando la fila ya se tomó (IsPicked)
        var pickedTrigger = new DataTrigger { Binding = new Binding(nameof(HojaCubicacionFilaVm.IsPicked)), Value = true };
        pickedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, (Brush)System.Windows.Application.Current.FindResource("Brush.Green")));
        pickedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        pickedTrigger.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
        pickedTrigger.Setters.Add(new Setter(Control.ToolTipProperty, "✓ Total transferido al presupuesto (clic derecho para desmarcar)"));
        sumaStyle.Triggers.Add(pickedTrigger);

        // The styling is fixed when the columns are built, so it reflects IsPickMode at that
        // moment. The hover trigger comes last and wins over the earlier triggers while the
        // pointer is over the cell.
        if (IsPickMode)
        {
            sumaStyle.Setters.Add(new Setter(Control.CursorProperty, Cursors.Hand));
            sumaStyle.Setters.Add(new Setter(Control.ToolTipProperty, "Clic para usar este valor en presupuesto (se marcará en verde)"));
            var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, (Brush)System.Windows.Application.Current.FindResource("Brush.Green")));
            hoverTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            sumaStyle.Triggers.Add(hoverTrigger);
        }

        sumaColumn.CellStyle = sumaStyle;
        grid.Columns.Add(sumaColumn);

        var count = item.ColumnCount;
        for (var i = 0; i < count; i++)
        {
            // Value column i binds to index i of Valores for editing and of ValoresDisplay for
            // showing, with the source updated when the editor loses focus.
            grid.Columns.Add(new DisplayBindingTextColumn
            {
                Header = HojaCubicacionColumns.DataColumnLetter(i),
                Binding = new Binding($"{nameof(HojaCubicacionFilaVm.Valores)}[{i}]") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
                DisplayBinding = new Binding($"{nameof(HojaCubicacionFilaVm.ValoresDisplay)}[{i}]"),
                Width = 42,
                CellStyle = plainCellStyle
            });
        }

        // The delete button finds its row through the DataContext of the generated button, which
        // OnRemoveRowClick reads; label rows hide it.
        var deleteColumn = new DataGridTemplateColumn { Header = "", Width = 26 };
        var removeButton = new FrameworkElementFactory(typeof(Button));
        removeButton.SetValue(ContentControl.ContentProperty, "✕");
        removeButton.SetValue(Control.PaddingProperty, new Thickness(0));
        removeButton.SetValue(Control.FontSizeProperty, 10d);
        removeButton.SetValue(ToolTipProperty, "Quitar fila");
        
        var removeButtonStyle = new Style(typeof(Button), (Style)System.Windows.Application.Current.FindResource("Button.Ghost"));
        removeButtonStyle.Setters.Add(new Setter(Control.ForegroundProperty, (Brush)System.Windows.Application.Current.FindResource("Brush.Muted")));
        
        var visibilityTrigger = new DataTrigger { Binding = new Binding(nameof(HojaCubicacionFilaVm.IsLabelRow)), Value = true };
        visibilityTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
        removeButtonStyle.Triggers.Add(visibilityTrigger);
        
        removeButton.SetValue(FrameworkElement.StyleProperty, removeButtonStyle);
        removeButton.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnRemoveRowClick));
        deleteColumn.CellTemplate = new DataTemplate { VisualTree = removeButton };
        grid.Columns.Add(deleteColumn);
    }

    /// <summary>
    /// New items get the same defaults as the constructor's fallback item; their grids and columns
    /// appear once ItemsHost generates them and they raise Loaded.
    /// </summary>
    private void OnAddItemClick(object sender, RoutedEventArgs e)
    {
        var newItem = new HojaCubicacionItemVm("", "Nuevo ítem", "ml", columns: DefaultColumnCount);
        AttachItem(newItem);
        items.Add(newItem);
        RefreshGrandTotal();
    }

    private void OnRemoveItemClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not HojaCubicacionItemVm item) return;
        // The last remaining item cannot be removed, so the sheet always keeps at least one item.
        if (items.Count <= 1) return;
        DetachItem(item);
        items.Remove(item);
        RefreshGrandTotal();
    }

    private void OnToggleCollapseClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not HojaCubicacionItemVm item) return;
        item.IsCollapsed = !item.IsCollapsed;
    }

    private void OnExpandAllClick(object sender, RoutedEventArgs e)
    {
        foreach (var item in items)
            item.IsCollapsed = false;
    }

    private void OnCollapseAllClick(object sender, RoutedEventArgs e)
    {
        foreach (var item in items)
            item.IsCollapsed = true;
    }

    private void OnAddRowClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not HojaCubicacionItemVm item) return;
        item.AddFila();
    }

    /// <summary>
    /// Only the item changes here; a column rebuild happens through OnItemPropertyChanged if the
    /// item reports a ColumnCount change.
    /// </summary>
    private void OnAddColumnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not HojaCubicacionItemVm item) return;
        item.AddColumn();
    }

    /// <summary>
    /// Removes the row through its Owner; a row without an owner is left in place.
    /// </summary>
    private void OnRemoveRowClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.DataContext is not HojaCubicacionFilaVm fila) return;
        fila.Owner?.RemoveFila(fila);
    }

    private void OnToggleHelpClick(object sender, RoutedEventArgs e)
    {
        HelpPopup.IsOpen = !HelpPopup.IsOpen;
    }

    /// <summary>
    /// Escape outside any text box first closes the help popup if it is open. Otherwise it sets a
    /// true result, which closes a dialog shown with ShowDialog. In pick mode this leaves
    /// PickedValue as it was, null if nothing was picked.
    /// </summary>
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (Keyboard.FocusedElement is not TextBoxBase)
            {
                if (HelpPopup.IsOpen)
                {
                    HelpPopup.IsOpen = false;
                    e.Handled = true;
                }
                else
                {
                    DialogResult = true;
                }
            }
        }
    }

    private static bool IsFormulaOpenForCellReference(string text) => HojaCubicacionGridHelpers.IsFormulaOpenForCellReference(text);

    /// <summary>
    /// Records a row as the source of the picked value. With a non-empty TargetKey, every row or
    /// item carrying the same key is unmarked first, so a key maps to one row at a time; an empty
    /// key clears nothing. The owning item is marked only when every non-label row is picked. With
    /// three data rows, picking the third after the other two marks the item too.
    /// </summary>
    private void MarkAsPicked(HojaCubicacionFilaVm fila, decimal picked)
    {
        // Limpiar marcas previas con la misma key (sólo puede haber una fila tomada por key)
        if (!string.IsNullOrEmpty(TargetKey))
        {
            foreach (var it in items)
            {
                if (it.PickedTargetKey == TargetKey) { it.IsPicked = false; it.PickedTargetKey = null; }
                foreach (var f in it.Filas)
                    if (f.PickedTargetKey == TargetKey) { f.IsPicked = false; f.PickedTargetKey = null; }
            }
        }

        fila.IsPicked = true;
        fila.PickedTargetKey = TargetKey;

        if (fila.Owner != null)
            fila.Owner.IsPicked = fila.Owner.Filas
                .Where(f => !f.IsLabelRow)
                .All(f => f.IsPicked);

        PickedValue = picked;
    }

    /// <summary>
    /// Picks a whole item: its Subtotal becomes PickedValue, and every non-label row is marked with
    /// the key, after the same clearing of earlier marks for that key.
    /// </summary>
    private void MarkItemAsPicked(HojaCubicacionItemVm item)
    {
        // Limpiar marcas previas con la misma key
        if (!string.IsNullOrEmpty(TargetKey))
        {
            foreach (var it in items)
            {
                if (it.PickedTargetKey == TargetKey) { it.IsPicked = false; it.PickedTargetKey = null; }
                foreach (var f in it.Filas)
                    if (f.PickedTargetKey == TargetKey) { f.IsPicked = false; f.PickedTargetKey = null; }
            }
        }

        // Usar el total del ítem como valor a pasar al editor
        item.IsPicked = true;
        item.PickedTargetKey = TargetKey;
        foreach (var f in item.Filas.Where(f => !f.IsLabelRow))
        {
            f.IsPicked = true;
            f.PickedTargetKey = TargetKey;
        }
        PickedValue = item.Subtotal;
    }

    /// <summary>
    /// Clears every mark and key in all items, whatever key they were taken for.
    /// </summary>
    private void OnClearAllPickedClick(object sender, RoutedEventArgs e)
    {
        foreach (var it in items)
        {
            it.IsPicked = false;
            it.PickedTargetKey = null;
            foreach (var f in it.Filas)
            {
                f.IsPicked = false;
                f.PickedTargetKey = null;
            }
        }
    }

    /// <summary>
    /// Selects the row under the pointer before the context menu opens, because
    /// OnItemGridContextMenuOpening builds the menu for the selected row.
    /// </summary>
    private void OnItemGridPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var grid = (DataGrid)sender;
        var hit = HitTestCell(grid, e.GetPosition(grid));
        if (hit is { } cell && cell.Item is HojaCubicacionFilaVm fila)
            grid.SelectedItem = fila;
    }

    /// <summary>
    /// Builds a fresh menu for the selected row on each opening; label rows, or a selection that is
    /// not a row, suppress the menu by handling the event. Entries toggle the row mark and mark or
    /// unmark the whole item. In pick mode, another entry transfers the row's sum. That sum is
    /// parsed when the menu is built, so the value transferred matches the entry's caption.
    /// </summary>
    private void OnItemGridContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var grid = (DataGrid)sender;
        if (grid.SelectedItem is not HojaCubicacionFilaVm fila || fila.IsLabelRow)
        {
            e.Handled = true;
            return;
        }

        var item = fila.Owner;
        var menu = new ContextMenu();

        // Toggle fila seleccionada
        if (fila.IsPicked)
        {
            var uncheckRow = new MenuItem { Header = "✖ Desmarcar fila (quitar marca de tomado)" };
            uncheckRow.Click += (_, _) =>
            {
                fila.IsPicked = false;
                fila.PickedTargetKey = null;
                if (item != null)
                    item.IsPicked = item.Filas.Where(f => !f.IsLabelRow).All(f => f.IsPicked);
            };
            menu.Items.Add(uncheckRow);
        }
        else
        {
            var checkRow = new MenuItem { Header = "✓ Marcar fila como tomada (verde)" };
            checkRow.Click += (_, _) =>
            {
                fila.IsPicked = true;
                if (item != null)
                    item.IsPicked = item.Filas.Where(f => !f.IsLabelRow).All(f => f.IsPicked);
            };
            menu.Items.Add(checkRow);
        }

        // Marcar/desmarcar TODO el ítem (partida)
        if (item != null)
        {
            menu.Items.Add(new Separator());
            var uncheckAll = new MenuItem { Header = "✖ Desmarcar todas las filas de esta partida" };
            uncheckAll.Click += (_, _) =>
            {
                item.IsPicked = false;
                item.PickedTargetKey = null;
                foreach (var f in item.Filas)
                {
                    f.IsPicked = false;
                    f.PickedTargetKey = null;
                }
            };
            menu.Items.Add(uncheckAll);

            var checkAll = new MenuItem { Header = "✓ Marcar todas las filas de esta partida como tomadas" };
            checkAll.Click += (_, _) =>
            {
                item.IsPicked = true;
                foreach (var f in item.Filas.Where(f => !f.IsLabelRow))
                    f.IsPicked = true;
            };
            menu.Items.Add(checkAll);
        }

        // Transferir TODA la fila (suma) al editor del PickMode
        if (IsPickMode && !string.IsNullOrWhiteSpace(fila.SumaDisplay)
            && decimal.TryParse(fila.SumaDisplay.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var pickVal))
        {
            menu.Items.Add(new Separator());
            var transfer = new MenuItem { Header = $"🎯 Transferir este total ({fila.SumaDisplay}) al presupuesto", FontWeight = FontWeights.Bold };
            transfer.Click += (_, _) =>
            {
                MarkAsPicked(fila, pickVal);
                DialogResult = true;
                Close();
            };
            menu.Items.Add(transfer);
        }

        grid.ContextMenu = menu;
    }

    /// <summary>
    /// Only in pick mode, and only for a positive subtotal, does clicking an item's subtotal badge
    /// pick the whole item and close the dialog.
    /// </summary>
    private void OnSubtotalBadgeClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!IsPickMode) return;
        if (sender is FrameworkElement fe
            && fe.Tag is HojaCubicacionItemVm item
            && item.Subtotal > 0m)
        {
            MarkItemAsPicked(item);
            DialogResult = true;
            Close();
            e.Handled = true;
        }
    }
    /// <summary>
    /// Closing in pick mode without a choice falls back to the grids, taken in the dictionary's
    /// enumeration order. The first one whose selected row is a data row with a parseable sum
    /// supplies the picked total. Outside pick mode, or once a value is picked, the dialog just
    /// closes with a true result.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        if (IsPickMode && PickedValue is null)
        {
            foreach (var kv in itemGrids)
            {
                if (kv.Value.SelectedItem is HojaCubicacionFilaVm fila && !fila.IsLabelRow
                    && decimal.TryParse(fila.SumaDisplay.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var val))
                {
                    MarkAsPicked(fila, val);
                    break;
                }
            }
        }
        this.DialogResult = true;
    }
}
