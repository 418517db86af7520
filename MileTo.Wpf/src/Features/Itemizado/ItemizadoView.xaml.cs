/*
 * Wires a WPF DataGrid of item rows to the ItemizadoViewModel found in DataContext, turning grid
 * events, keys, double-clicks and context-menu clicks into view-model calls. The constructor links
 * a search overlay and a drag-drop coordinator, and a DataContext handler moves the RowAdded
 * subscription to each new view model so that newly added rows open in edit mode through deferred
 * dispatcher calls. Most gestures check a command's CanExecute first and are skipped while any row
 * is being edited. A snapshot taken when a cell edit begins is handed, with the column header, to
 * the view model after the edit commits. The Descripción and Observaciones column widths are
 * recomputed once on load and again whenever the grid's width changes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MileTo.Wpf.Controls;
using MileTo.Wpf.Controls.Tour;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Itemizado;

public partial class ItemizadoView : UserControl, IInGridSearchable
{
    /// <summary>
    /// Gets a lambda rather than the view model itself, so it always reads the current DataContext
    /// instead of the one present at construction.
    /// </summary>
    private readonly ItemizadoDragDropCoordinator _dragDropCoordinator;
    /// <summary>
    /// Set in OnGridBeginningEdit and cleared in OnCellEditEnding. It is null when there is no view
    /// model or no edit is pending.
    /// </summary>
    private ProjectFileData? _cellPreEditSnapshot;

    public ItemizadoView()
    {
        InitializeComponent();
        ItemSearchOverlay.TargetGrid = ItemGrid;
        _dragDropCoordinator = new ItemizadoDragDropCoordinator(ItemGrid, () => Vm);
        // Moves the RowAdded subscription whenever the view model is swapped.
        DataContextChanged += OnDataContextChanged;
        // Keeps Vm.SelectedRow following keyboard moves between cells, not just clicks.
        ItemGrid.CurrentCellChanged += OnCurrentCellChanged;

        // Columnas responsivas: poblar Observaciones y Descripción en partes proporcionales
        Loaded += (_, _) =>
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(DistributeColumnWidths));
    }

    // ── IInGridSearchable ─────────────────────────────────────────────
    public void OpenGridSearch() => ItemSearchOverlay.Open();

    /// <summary>
    /// backward walks to the previous match and otherwise to the next one. Wrapping and
    /// empty-result behaviour belong to the overlay.
    /// </summary>
    public void StepGridSearch(bool backward)
    {
        if (backward)
        {
            ItemSearchOverlay.FindPrevious();
        }
        else
        {
            ItemSearchOverlay.FindNext();
        }
    }

    public void CloseGridSearch() => ItemSearchOverlay.Close();

    public bool IsGridSearchOpen => ItemSearchOverlay.IsOpen;

    // ── Tour guiado ───────────────────────────────────────────────────────
    private void OnStartTourClicked(object sender, RoutedEventArgs e)
    {
        TourEngine.StartTour(this, TourCatalog.ItemizadoTour);
    }

    /// <summary>
    /// Does nothing without a view model. The filter mode is set first, and a row is then selected
    /// only when an id or a code is given.
    /// </summary>
    public void ApplyNavContext(ItemizadoNavigationContext ctx)
    {
        if (Vm is null)
        {
            return;
        }

        // El filtro se aplica directamente sobre ItemizadoViewModel.FilterMode (propiedad pública).
        if (ctx.FilterMode.HasValue)
        {
            Vm.FilterMode = ctx.FilterMode.Value;
        }

        if (!string.IsNullOrWhiteSpace(ctx.TargetRowId) || !string.IsNullOrWhiteSpace(ctx.TargetCode))
        {
            SelectAndScrollToRow(ctx.TargetRowId, ctx.TargetCode);
        }
    }

    /// <summary>
    /// Takes the first row in Vm.Rows whose Id matches id or whose Item matches code, ignoring
    /// case. A blank argument is not used for matching, and with no match nothing changes. The
    /// scroll is queued at Loaded priority so the grid can process the new selection first.
    /// </summary>
    public void SelectAndScrollToRow(string? id, string? code)
    {
        if (Vm is null)
        {
            return;
        }

        var match = Vm.Rows.FirstOrDefault(r =>
            (!string.IsNullOrWhiteSpace(id) && string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(code) && string.Equals(r.Item, code, StringComparison.OrdinalIgnoreCase)));

        if (match is not null)
        {
            Vm.SelectedRow = match;
            ItemGrid.SelectedItem = match;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                ItemGrid.ScrollIntoView(match);
            }));
        }
    }

    private ItemizadoViewModel? Vm => DataContext as ItemizadoViewModel;

    /// <summary>
    /// ReferenceEquals skips setting the property when it already holds this row. Every exception
    /// is swallowed, so a failing setter never breaks cell navigation.
    /// </summary>
    private void OnCurrentCellChanged(object? sender, EventArgs e)
    {
        try
        {
            if (ItemGrid.CurrentCell.Item is ItemizadoRowVm row &&
                Vm is not null &&
                !ReferenceEquals(Vm.SelectedRow, row))
            {
                Vm.SelectedRow = row;
            }
        }
        catch { /* ignored */ }
    }

    /// <summary>
    /// Height-only changes and a grid that is not yet measured (width 0) are ignored.
    /// </summary>
    private void OnItemGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!e.WidthChanged || ItemGrid is null || ItemGrid.ActualWidth <= 0)
        {
            return;
        }

        DistributeColumnWidths();
    }

    /// <summary>
    /// Needs at least 7 columns and a grid wider than 980, so that variableTotal exceeds 500.
    /// Example: width 1480 gives variableTotal 1000, sideWidth round(260) = 260 and descWidth 740.
    /// Width 1000 gives variableTotal 520, sideWidth 135 clamped up to 220, and descWidth 300
    /// raised to 380.
    /// </summary>
    private void DistributeColumnWidths()
    {
        if (ItemGrid == null || ItemGrid.Columns.Count < 7)
        {
            return;
        }

        var totalWidth = ItemGrid.ActualWidth;
        if (totalWidth <= 600)
        {
            return;
        }

        // 480 pixels are held back for the other columns. Only the rest is split between the two
        // resizable columns.
        var variableTotal = totalWidth - 480;
        if (variableTotal <= 500)
        {
            return;
        }

        // Observaciones receives about 26% of the variable width, kept between 220 and 360 pixels.
        var sideWidth = Math.Clamp(Math.Round(variableTotal * 0.26), 220, 360);
        // Descripción receives the remainder, but never less than 380 pixels.
        var descWidth = Math.Max(380, Math.Round(variableTotal - sideWidth));

        if (ColDescripcion is not null)
        {
            ColDescripcion.Width = new DataGridLength(descWidth, DataGridLengthUnitType.Pixel);
        }

        if (ColObservaciones is not null)
        {
            ColObservaciones.Width = new DataGridLength(sideWidth, DataGridLengthUnitType.Pixel);
        }
    }

    /// <summary>
    /// Unsubscribing from the old view model stops a replaced model from driving edits in this
    /// grid.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ItemizadoViewModel oldVm)
        {
            oldVm.RowAdded -= OnRowAdded;
        }

        if (e.NewValue is ItemizadoViewModel newVm)
        {
            newVm.RowAdded += OnRowAdded;
        }
    }

    /// <summary>
    /// ContextIdle defers the work until pending layout has run, so the new row's container can
    /// exist when editing starts.
    /// </summary>
    private void OnRowAdded(string rowId)
    {
        Dispatcher.BeginInvoke(() => BeginEditNewRow(rowId), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Looks the row up by exact Id among the items the grid currently holds, and returns quietly
    /// if it is absent. The edit column is the first whose header starts with DESCRIPCIÓN, with
    /// ÍTEM as the fallback.
    /// </summary>
    private void BeginEditNewRow(string rowId)
    {
        var row = ItemGrid.Items.OfType<ItemizadoRowVm>().FirstOrDefault(r => r.Id == rowId);
        if (row is null)
        {
            return;
        }

        var descColumn = ItemGrid.Columns.FirstOrDefault(c => c.Header?.ToString()?.StartsWith("DESCRIPCIÓN", StringComparison.OrdinalIgnoreCase) ?? false);
        if (descColumn is null)
        {
            descColumn = ItemGrid.Columns.FirstOrDefault(c => c.Header?.ToString()?.StartsWith("ÍTEM", StringComparison.OrdinalIgnoreCase) ?? false);
        }

        var column = descColumn;
        if (column is null)
        {
            return;
        }

        // ScrollIntoView plus UpdateLayout realise the cell before CurrentCell is set and
        // BeginEdit is called. Without them, BeginEdit may find no cell to edit.
        ItemGrid.ScrollIntoView(row, column);
        ItemGrid.UpdateLayout();
        ItemGrid.SelectedItem = row;
        ItemGrid.CurrentCell = new DataGridCellInfo(row, column);
        ItemGrid.Focus();

        if (!ItemGrid.BeginEdit())
        {
            return;
        }

        // Queued at Input priority so the editing template's TextBox is in the visual tree before
        // it takes focus and selects its text.
        Dispatcher.BeginInvoke(() =>
        {
            var textBox = FindEditingTextBox(ItemGrid);
            if (textBox is not null)
            {
                textBox.Focus();
                textBox.SelectAll();
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Depth-first search in child order that returns the first TextBox under root that is both
    /// visible and enabled, or null if none exists.
    /// </summary>
    private static TextBox? FindEditingTextBox(DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is TextBox tb && tb.IsVisible && tb.IsEnabled)
            {
                return tb;
            }
            var nested = FindEditingTextBox(child);
            if (nested is not null)
            {
                return nested;
            }
        }
        return null;
    }

    /// <summary>
    /// Title rows collapse or expand their chapter. Rows excluded from cubicación show a notice.
    /// Any other row becomes selected and runs Cubicar. Handled is set only when one of these
    /// actions happens.
    /// </summary>
    private void OnRowMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridRow dataGridRow
            || dataGridRow.Item is not ItemizadoRowVm row
            || Vm is null)
        {
            return;
        }

        if (row.EsTitulo)
        {
            Vm.ToggleChapterCollapse(row);
            e.Handled = true;
            return;
        }

        if (row.ExcluidoCubicacion)
        {
            ShellNotificationService.Instance.ShowInfo("Itemizado", "Esta partida está marcada como excluida de cubicación.");
            e.Handled = true;
            return;
        }

        Vm.SelectedRow = row;
        if (Vm.CubicarCommand.CanExecute(null))
        {
            Vm.CubicarCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Typing a character on a writable grid can start an edit through the helper. When it does,
    /// the event is marked handled and goes no further.
    /// </summary>
    private void OnGridPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (Vm is null || Vm.IsReadOnly)
        {
            return;
        }

        if (DataGridExcelNavigation.TryBeginEditFromChar(ItemGrid, e.Text))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// A read-only view model cancels every edit before a snapshot is taken. Otherwise the snapshot
    /// records the state before anything in the cell changes.
    /// </summary>
    private void OnGridBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        if (Vm?.IsReadOnly == true)
        {
            e.Cancel = true;
            return;
        }

        // Captura snapshot del estado pre-edición a nivel grilla (origen del BeginningEdit)
        _cellPreEditSnapshot = Vm?.CaptureSnapshot();

        if (e.Row.Item is ItemizadoRowVm row
            && string.Equals(e.Column.Header?.ToString(), "Ítem", StringComparison.OrdinalIgnoreCase))
        {
            row.BeginItemEdit();
        }

        // Title rows cannot edit the unit, quantity, cubicación-exclusion or observations columns.
        // Because the comparison ignores case, pairs such as CANTIDAD and Cantidad match the same
        // headers.
        if (e.Row.Item is ItemizadoRowVm r && r.EsTitulo)
        {
            var header = e.Column.Header?.ToString();
            if (string.Equals(header, "UD", StringComparison.OrdinalIgnoreCase)
                || string.Equals(header, "Ud.", StringComparison.OrdinalIgnoreCase)
                || string.Equals(header, "CANTIDAD", StringComparison.OrdinalIgnoreCase)
                || string.Equals(header, "Cantidad", StringComparison.OrdinalIgnoreCase)
                || string.Equals(header, "Excl. cubic.", StringComparison.OrdinalIgnoreCase)
                || string.Equals(header, "NO CUBICAR", StringComparison.OrdinalIgnoreCase)
                || string.Equals(header, "OBSERVACIONES", StringComparison.OrdinalIgnoreCase)
                || string.Equals(header, "Observaciones", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
            }
        }
    }

    /// <summary>
    /// The snapshot is taken out and cleared first, so a cancelled edit never passes it on to a
    /// later one. Only committed edits of item rows continue.
    /// </summary>
    private void OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        var preEditSnapshot = _cellPreEditSnapshot;
        _cellPreEditSnapshot = null;

        if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not ItemizadoRowVm row)
        {
            return;
        }

        var header = e.Column.Header?.ToString();

        // The header is read now, but OnCellEdited is queued at Normal priority so it runs after
        // the grid has finished ending the edit.
        Dispatcher.BeginInvoke(() =>
        {
            Vm?.OnCellEdited(header, row, preEditSnapshot);
        }, System.Windows.Threading.DispatcherPriority.Normal);
    }

    /// <summary>
    /// Shortcuts are tested in order and the first match returns. The Cubicar shortcut, delete, Alt
    /// moves, duplicate, Ctrl+T and Insert all require that no row is being edited.
    /// </summary>
    private async void OnGridPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Vm is null)
        {
            return;
        }

        var isCtrlMinus = Keyboard.Modifiers == ModifierKeys.Control
            && (e.Key == Key.Subtract || e.Key == Key.OemMinus);

        if (!IsGridEditing()
            && ShellShortcutRouting.Matches(e, "itemizado.cubicar"))
        {
            if (Vm.CubicarCommand.CanExecute(null))
            {
                Vm.CubicarCommand.Execute(null);
            }

            e.Handled = true;
            return;
        }

        // Delete or Ctrl+minus removes the selected rows. When nothing is selected, Vm.SelectedRow
        // is removed instead.
        if (((e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None) || isCtrlMinus) && !IsGridEditing())
        {
            var selectedRows = ItemGrid.SelectedItems.OfType<ItemizadoRowVm>().ToList();
            if (selectedRows.Count == 0 && Vm.SelectedRow is not null)
            {
                selectedRows.Add(Vm.SelectedRow);
            }
            Vm.DeleteSelectedRows(selectedRows);
            e.Handled = true;
            return;
        }

        // Alt+Up/Down mueven filas del itemizado bajo el foco de la grilla.
        if (Keyboard.Modifiers == ModifierKeys.Alt && !IsGridEditing())
        {
            // While Alt is held, WPF reports the key as Key.System and places the real key in
            // SystemKey.
            var altKey = e.Key == Key.System ? e.SystemKey : e.Key;
            if (altKey == Key.Up)
            {
                Vm.MoveUpCommand.Execute(null);
                e.Handled = true;
                return;
            }

            if (altKey == Key.Down)
            {
                Vm.MoveDownCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }

        // Duplicate runs only when at most one item and one cell are selected. The key is still
        // handled in every case, so the grid never sees this Ctrl+D.
        if (e.Key == Key.D && Keyboard.Modifiers == ModifierKeys.Control && !IsGridEditing())
        {
            if (Vm.DuplicateCommand.CanExecute(null)
                && ItemGrid.SelectedItems.Count <= 1
                && ItemGrid.SelectedCells.Count <= 1)
            {
                Vm.DuplicateCommand.Execute(null);
            }
            e.Handled = true;
            return;
        }

        // Ctrl+T alterna EsTitulo en la fila seleccionada.
        if (e.Key == Key.T && Keyboard.Modifiers == ModifierKeys.Control && !IsGridEditing() && Vm.SelectedRow is not null && !Vm.IsReadOnly)
        {
            Vm.ToggleSelectedRowEsTitulo();
            e.Handled = true;
            return;
        }

        // Paste goes to the view model with a preview, even while a cell is being edited.
        if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
        {
            await Vm.HandlePasteKeyAsync(ItemGrid, showPreview: true);
            e.Handled = true;
            return;
        }

        // Handled only when a partida was actually added. Otherwise Insert continues to the grid.
        if (e.Key == Key.Insert && Keyboard.Modifiers == ModifierKeys.None && !IsGridEditing())
        {
            if (Vm.AddPartidaCommand.CanExecute(null))
            {
                Vm.AddPartidaCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }

        // Tab en última fila con Cantidad/Observaciones → nueva partida
        if (e.Key == Key.Tab
            && Keyboard.Modifiers == ModifierKeys.None
            && Vm is not null
            && !Vm.IsReadOnly)
        {
            // Headers are compared exactly, so only the upper-case OBSERVACIONES and CANTIDAD
            // trigger this. The row edit is committed before the new partida is added. If adding
            // is not allowed, Tab keeps its normal navigation.
            var lastRow = ItemGrid.Items.OfType<ItemizadoRowVm>().LastOrDefault();
            var currentRow = ItemGrid.CurrentCell.Item as ItemizadoRowVm;
            var currentColumn = ItemGrid.CurrentCell.Column;
            var isLastRow = lastRow is not null && ReferenceEquals(currentRow, lastRow);
            var isCantidadOrObservaciones = currentColumn is not null &&
                (Equals(currentColumn.Header, "OBSERVACIONES") || Equals(currentColumn.Header, "CANTIDAD"));

            if (isLastRow && isCantidadOrObservaciones)
            {
                ItemGrid.CommitEdit(DataGridEditingUnit.Row, true);
                if (Vm.AddPartidaCommand.CanExecute(null))
                {
                    Vm.AddPartidaCommand.Execute(null);
                    e.Handled = true;
                }
            }
        }
    }

    /// <summary>
    /// Right-clicking makes the row under the pointer the selected row, so the menu's commands act
    /// on it.
    /// </summary>
    private void OnRowContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is DataGridRow row && row.Item is ItemizadoRowVm item && Vm is not null)
        {
            Vm.SelectedRow = item;
        }
    }

    /// <summary>
    /// Items are enabled or disabled from their commands each time the menu opens, and are matched
    /// by their exact header text. Es título also shows a check when the selected row is a title.
    /// </summary>
    private void OnRowContextMenuOpened(object sender, RoutedEventArgs e)
    {
        if (Vm is null || sender is not ContextMenu menu)
        {
            return;
        }

        SetItemEnabled(menu, "Agregar partida", Vm.AddPartidaCommand.CanExecute(null));
        SetItemEnabled(menu, "Agregar título", Vm.AddTitleCommand.CanExecute(null));
        SetItemEnabled(menu, "Cubicar", Vm.CubicarCommand.CanExecute(null));
        SetItemEnabled(menu, "Modelo comercial de la partida", Vm.ConfigureCommercialModelCommand.CanExecute(null));
        SetItemEnabled(menu, "Duplicar", Vm.DuplicateCommand.CanExecute(null));
        SetItemEnabled(menu, "Subir", Vm.MoveUpCommand.CanExecute(null));
        SetItemEnabled(menu, "Bajar", Vm.MoveDownCommand.CanExecute(null));
        SetItemEnabled(menu, "Eliminar", Vm.DeleteCommand.CanExecute(null));
        SetItemEnabled(menu, "Es título", !Vm.IsReadOnly);
        SetItemChecked(menu, "Es título", Vm.SelectedRow?.EsTitulo == true);
    }

    /// <summary>
    /// Every item whose header equals the given text is updated. A header with no matching item
    /// changes nothing.
    /// </summary>
    private static void SetItemEnabled(ContextMenu menu, string header, bool enabled)
    {
        foreach (var item in menu.Items)
        {
            if (item is MenuItem menuItem && Equals(menuItem.Header, header))
            {
                menuItem.IsEnabled = enabled;
            }
        }
    }

    private static void SetItemChecked(ContextMenu menu, string header, bool isChecked)
    {
        foreach (var item in menu.Items)
        {
            if (item is MenuItem menuItem && Equals(menuItem.Header, header))
            {
                menuItem.IsChecked = isChecked;
            }
        }
    }

    /// <summary>
    /// Each menu handler checks CanExecute again before running, because the view model can change
    /// after the menu opened.
    /// </summary>
    private void OnRowMenuAddPartidaClick(object sender, RoutedEventArgs e)
    {
        if (Vm?.AddPartidaCommand.CanExecute(null) == true)
        {
            Vm.AddPartidaCommand.Execute(null);
        }
    }

    private void OnRowMenuAddTitleClick(object sender, RoutedEventArgs e)
    {
        if (Vm?.AddTitleCommand.CanExecute(null) == true)
        {
            Vm.AddTitleCommand.Execute(null);
        }
    }

    private void OnRowMenuCubicarClick(object sender, RoutedEventArgs e)
    {
        if (Vm?.CubicarCommand.CanExecute(null) == true)
        {
            Vm.CubicarCommand.Execute(null);
        }
    }

    private void OnRowMenuCommercialModelClick(object sender, RoutedEventArgs e)
    {
        if (Vm?.ConfigureCommercialModelCommand.CanExecute(null) == true)
        {
            Vm.ConfigureCommercialModelCommand.Execute(null);
        }
    }

    private void OnRowMenuDuplicateClick(object sender, RoutedEventArgs e)
    {
        if (Vm?.DuplicateCommand.CanExecute(null) == true)
        {
            Vm.DuplicateCommand.Execute(null);
        }
    }

    private void OnRowMenuMoveUpClick(object sender, RoutedEventArgs e)
    {
        if (Vm?.MoveUpCommand.CanExecute(null) == true)
        {
            Vm.MoveUpCommand.Execute(null);
        }
    }

    private void OnRowMenuMoveDownClick(object sender, RoutedEventArgs e)
    {
        if (Vm?.MoveDownCommand.CanExecute(null) == true)
        {
            Vm.MoveDownCommand.Execute(null);
        }
    }

    /// <summary>
    /// Follows the same rule as the Delete key: the selected rows, or Vm.SelectedRow when none are
    /// selected.
    /// </summary>
    private void OnRowMenuDeleteClick(object sender, RoutedEventArgs e)
    {
        var selectedRows = ItemGrid.SelectedItems.OfType<ItemizadoRowVm>().ToList();
        if (selectedRows.Count == 0 && Vm?.SelectedRow is not null)
        {
            selectedRows.Add(Vm.SelectedRow);
        }
        Vm?.DeleteSelectedRows(selectedRows);
    }

    private void OnRowMenuToggleEsTituloClick(object sender, RoutedEventArgs e)
    {
        // Alterna entre Partida y Título en la fila seleccionada.
        if (Vm?.SelectedRow is not null && !Vm.IsReadOnly)
        {
            Vm.ToggleSelectedRowEsTitulo();
        }
    }

    /// <summary>
    /// Checks only rows that have generated containers, since ContainerFromItem returns null for
    /// rows that are not realised. The scan grows linearly with the item count.
    /// </summary>
    private bool IsGridEditing()
    {
        foreach (var item in ItemGrid.Items)
        {
            if (ItemGrid.ItemContainerGenerator.ContainerFromItem(item) is DataGridRow row && row.IsEditing)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Opens the button's context menu below it. DataContext is copied because a context menu sits
    /// outside the visual tree and does not inherit it.
    /// </summary>
    private void OnContextMenuButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.ContextMenu is ContextMenu menu)
        {
            menu.PlacementTarget = button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.DataContext = DataContext;
            menu.IsOpen = true;
        }
    }

    private void OnOpenSearchClick(object sender, RoutedEventArgs e)
    {
        ItemSearchOverlay.Open();
    }

    /// <summary>
    /// The Find command and the search button both open the same search overlay.
    /// </summary>
    private void OnFindExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        ItemSearchOverlay.Open();
    }
}
