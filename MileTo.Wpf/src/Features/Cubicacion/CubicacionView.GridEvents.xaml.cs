/*
 * Handles the grid's edit-commit, keyboard, selection, paste and autocomplete events, and the
 * partida list and shortcut entry points around them. Edit commits start in OnGridCellEditEnding,
 * which checks or rewrites the committed text per column, reports the row to the view model
 * through OnRowEdited, and then refreshes the partida cantidad and unidad header boxes in a queued
 * callback. Selection moves one way, from grid to view model, through SyncGridSelectionFromGrid.
 * _suppressSelectionSync is set while this code changes the grid's selection itself, and
 * _isSyncingFromGrid is set while the sync runs. Paste tries an anchored paste, then a paste into
 * the selection, then a direct paste, and each path restores focus to the cell captured before
 * pasting. Fill and measurement work is passed on to _fillController.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MileTo.Wpf.Controls;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

public partial class CubicacionView : UserControl, IInGridSearchable
{
    /// <summary>
    /// Runs for every cell edit that ends, whether it is committed or cancelled; only the commit
    /// branch writes values back and notifies the view model.
    /// </summary>
    private void OnGridCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Called before any column test, so the sector formula controller sees every edit end,
        // including cancelled ones.
        _sectorFormulaController.OnCellEditEnding(Vm);

        // Codigo and descripcion editors carry the autocomplete handlers; they are detached here
        // so they stop firing once the cell leaves edit mode, and _codigoEditor is cleared only if
        // it points at this editor.
        if (e.Column == CodigoColumn || e.Column == DescripcionColumn)
        {
            if (e.EditingElement is TextBox tb)
            {
                IsCreateMaterialSelected = false;
                tb.TextChanged -= OnCodigoEditorTextChanged;
                tb.PreviewKeyDown -= OnCodigoEditorPreviewKeyDown;
                if (_codigoEditor == tb) _codigoEditor = null;
                AutocompletePopup.PlacementTarget = null;
                Vm.AutocompleteVisible = false;
            }
        }

        // The snapshot is read and cleared before the commit test, so a cancelled edit cannot
        // leave a stale snapshot for the next edit.
        var before = _cellPreEditSnapshot;
        _cellPreEditSnapshot = null;

        if (e.EditAction == DataGridEditAction.Commit
            && e.Row.Item is CubicacionRowVm row)
        {
            // IndexOf returns -1 for any column that is not a sector column, so this branch is
            // tried first and the later column checks only run for non-sector columns.
            var sectorIndex = _sectorColumns.IndexOf(e.Column);
            if (sectorIndex >= 0 && e.EditingElement is TextBox sectorTb)
            {
                // A rejected formula sets Cancel, which keeps the cell in edit mode, and returns
                // before OnRowEdited, so nothing is stored or recorded.
                if (!TryAcceptGridFormula(row, sectorIndex, sectorTb.Text, true))
                {
                    e.Cancel = true;
                    return;
                }

                // The raw text, not an evaluated value, is what goes into the sector slot.
                row.SectorValues[sectorIndex] = sectorTb.Text;
                RecordMeasurement(sectorTb.Text);
            }

            else if (e.Column == CodigoColumn && e.EditingElement is TextBox codigoTb)
            {
                row.Codigo = codigoTb.Text;
                RecordMeasurement(codigoTb.Text);
            }
            else if (e.Column == UnidadColumn && e.EditingElement is TextBox unidadTb)
            {
                // row.Unidad is written here only when resolution changed the typed text; the
                // editor text is updated too so both agree.
                var resolved = Vm.ResolveUnidadReference(unidadTb.Text);
                if (resolved != unidadTb.Text)
                {
                    unidadTb.Text = resolved;
                    row.Unidad = resolved;
                }
                RecordMeasurement(unidadTb.Text);
            }
            else if (e.Column == CantidadColumn && e.EditingElement is TextBox cantTb)
            {
                // Sector index -1 and the false flag run the same formula check for the cantidad
                // column instead of a sector.
                if (!TryAcceptGridFormula(row, -1, cantTb.Text, false))
                {
                    e.Cancel = true;
                    return;
                }

                // When the text parses with the partida's variables, the editor gets the result in
                // invariant culture (for example 2.5 is written as "2.5" even under a
                // comma-decimal culture) and row.Cantidad is set; when it fails, the typed text
                // stays and Cantidad is not touched here.
                if (CubicacionPartidaHelper.TryParsePartidaCantidad(
                    (cantTb.Text ?? "").Trim(), Vm.BuildPartidaCantidadVariables(), out var cantResult, out _))
                {
                    cantTb.Text = cantResult.ToString(CultureInfo.InvariantCulture);
                    row.Cantidad = cantResult;
                }
                RecordMeasurement(cantTb.Text);
            }
            else if (e.EditingElement is TextBox anyTb)
            {
                RecordMeasurement(anyTb.Text);
            }

            // before may be null when no pre-edit snapshot was captured for this cell.
            Vm.OnRowEdited(row, before);

            // Queued at Loaded priority so it runs after this handler returns and the commit has
            // finished, and the reevaluation then reads the committed row.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Vm.TryReevaluatePartidaCantidadFormula(markDirty: true);
                // Each header box is refreshed only when it lacks keyboard focus, so text the user
                // is typing there is not overwritten; UpdateTarget then reloads the box from its
                // binding.
                if (_templateCantBox != null && !_templateCantBox.IsKeyboardFocused)
                {
                    _templateCantBox.Text = Vm.PartidaCantidadText;
                    _templateCantBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                }
                if (CantHeaderBox != null && !CantHeaderBox.IsKeyboardFocused)
                {
                    CantHeaderBox.Text = Vm.PartidaCantidadText;
                    CantHeaderBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                }

                if (_templateUnidadBox != null && !_templateUnidadBox.IsKeyboardFocused)
                {
                    _templateUnidadBox.Text = Vm.PartidaUnidadText;
                    _templateUnidadBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                }
                if (UnidadHeaderBox != null && !UnidadHeaderBox.IsKeyboardFocused)
                {
                    UnidadHeaderBox.Text = Vm.PartidaUnidadText;
                    UnidadHeaderBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Escape closes one drawer per press, in the order inspector, zonas, family replace, and marks
    /// the key handled so the grid does not also act on it.
    /// </summary>
    private void OnGridPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape key closing for drawers
        if (e.Key == Key.Escape)
        {
            if (Vm.IsScInspectorOpen)
            {
                Vm.IsScInspectorOpen = false;
                e.Handled = true;
                return;
            }
            if (Vm.IsZonasDrawerOpen)
            {
                Vm.IsZonasDrawerOpen = false;
                e.Handled = true;
                return;
            }
            if (Vm.IsFamilyReplaceDrawerOpen)
            {
                Vm.IsFamilyReplaceDrawerOpen = false;
                e.Handled = true;
                return;
            }
        }

        // Auto-scroll to the next sector column when moving right in ZonaLibre
        if (Vm.IsZonaLibreMode && (e.Key == Key.Right || e.Key == Key.Tab))
        {
            // On Right or Tab in a sector column, the next sector column is scrolled into view
            // before the grid moves the current cell there; the key is not marked handled, so it
            // still reaches DispatchCell and the grid.
            var current = ResourceGrid.CurrentCell.Column;
            if (current != null && _sectorColumns.Contains(current))
            {
                var idx = _sectorColumns.IndexOf(current);
                EnsureSectorColumnVisible(idx + 1);
            }
        }

        // Every key that was not consumed by the Escape branch reaches the cell dispatcher.
        DispatchCell(ReadGridKey(e), e);
    }

    /// <summary>
    /// True when the key matches one of the listed configured shortcuts.
    /// </summary>
    private static bool MatchesConfiguredShortcut(KeyEventArgs e, params string[] actionIds)
        => CubicacionShortcutRouting.Matches(e, actionIds);

    /// <summary>
    /// Handles a configured keyboard shortcut. Returns true when handled.
    /// </summary>
    public bool TryHandleConfiguredShortcut(KeyEventArgs e)
        => CubicacionShortcutRouting.TryHandle(e, Vm);

    /// <summary>
    /// Moves the partida selection by the given offset.
    /// </summary>
    public void NavigatePartida(int delta) => MoveSelectedPartida(delta);

    /// <summary>
    /// Matches the three named header boxes, and also any TextBox tagged "PartidaUnidad" or
    /// "PartidaCant", which covers the templated header boxes that have no field name.
    /// </summary>
    private bool IsPartidaHeaderFocused()
    {
        var focused = Keyboard.FocusedElement;
        return focused == UnidadHeaderBox
            || focused == CantHeaderBox
            || focused == ObservacionHeaderBox
            || (focused is TextBox tb
                && (tb.Tag as string == "PartidaUnidad" || tb.Tag as string == "PartidaCant"));
    }

    private void OnGridSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Set while this code itself changes the selection, which stops the change from
        // re-entering the sync.
        if (_suppressSelectionSync)
            return;

        // The grid selection is pushed to the view model first; only after that is the
        // empty-selection case checked.
        SyncGridSelectionFromGrid();

        // Nothing selected while no header or inspector holds focus → put the cursor back on the first cell
        if (ResourceGrid.SelectedCells.Count == 0
            && ResourceGrid.Items.Count > 0
            && !IsPartidaHeaderFocused()
            && !Vm.IsScInspectorOpen
            && Vm.SelectedRow == null)
        {
            // The same conditions are tested again at Input priority because focus, selection or
            // the inspector can change before the queued callback runs, and the callback must not
            // take focus from a header box that gained it meanwhile.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                if (ResourceGrid.SelectedCells.Count == 0
                    && ResourceGrid.Items.Count > 0
                    && !IsPartidaHeaderFocused()
                    && !Vm.IsScInspectorOpen
                    && Vm.SelectedRow == null)
                {
                    FocusFirstGridCell();
                }
            }));
        }
    }

    // Track current cell and sync selection
    private void OnGridCurrentCellChanged(object sender, EventArgs e)
    {
        if (_suppressSelectionSync)
        {
            return;
        }

        // The index column is never left as the current cell. It moves to Codigo when that column
        // is visible, or else to the first visible non-index column.
        if (ResourceGrid.CurrentCell.Column == IndexColumn
            && ResourceGrid.CurrentCell.Item != null)
        {
            var promoted = CodigoColumn is { Visibility: Visibility.Visible }
                ? CodigoColumn
                : ResourceGrid.Columns.FirstOrDefault(c => c != IndexColumn && c.Visibility == Visibility.Visible);
            if (promoted != null)
            {
                var cellInfo = new DataGridCellInfo(ResourceGrid.CurrentCell.Item, promoted);
                // Suppression covers the CurrentCell and SelectedCells writes, so the handlers
                // they raise return at once instead of recursing; finally clears it even if a
                // write throws.
                _suppressSelectionSync = true;
                try
                {
                    ResourceGrid.CurrentCell = cellInfo;
                    ResourceGrid.SelectedCells.Clear();
                    ResourceGrid.SelectedCells.Add(cellInfo);
                }
                finally
                {
                    _suppressSelectionSync = false;
                }
                // Focus is moved by the row's index in Items, then a single sync runs and the
                // method returns, skipping the anchor and sector logic below.
                DataGridExcelNavigation.FocusCell(
                    ResourceGrid,
                    ResourceGrid.Items.IndexOf(ResourceGrid.CurrentCell.Item),
                    promoted);
                SyncGridSelectionFromGrid();
                return;
            }
        }

        // Shift held (or an extending selection) keeps the anchor.
        // CurrentCell already moves to the clicked cell; we just don't collapse the visible range.
        var shiftHeld = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        // A plain move, without Shift and outside an extending selection, resets the anchor; an
        // invalid cell, or one with a null column or item, is skipped.
        if (ResourceGrid.CurrentCell.IsValid
            && ResourceGrid.CurrentCell.Column != null
            && ResourceGrid.CurrentCell.Item != null
            && !shiftHeld
            && !DataGridExcelNavigation.IsExtendingSelection(ResourceGrid))
        {
            DataGridExcelNavigation.ResetAnchor(ResourceGrid);

            // Also reset the visual selection to the current cell (Excel behaviour on plain click)
            if (ResourceGrid.SelectedCells.Count != 1
                || !ResourceGrid.SelectedCells.Contains(ResourceGrid.CurrentCell))
            {
                _suppressSelectionSync = true;
                try
                {
                    ResourceGrid.SelectedCells.Clear();
                    ResourceGrid.SelectedCells.Add(ResourceGrid.CurrentCell);
                }
                finally
                {
                    _suppressSelectionSync = false;
                }
            }
        }

        // The takeoff sheet panel marks the sheet column of the current sector as its target.
        Vm.TakeoffInspector.TargetSectorSlot = ResourceGrid.CurrentCell.Column is { } currentColumn
            ? _sectorColumns.IndexOf(currentColumn)
            : -1;

        // Auto-scroll to sector column in ZonaLibre mode
        if (Vm.IsZonaLibreMode && ResourceGrid.CurrentCell.Column != null)
        {
            // In ZonaLibre mode the sector column that became current is scrolled into view;
            // non-sector columns give -1 and are skipped.
            var idx = _sectorColumns.IndexOf(ResourceGrid.CurrentCell.Column);
            if (idx >= 0)
            {
                EnsureSectorColumnVisible(idx);
            }
        }

        // The final sync runs after suppression is cleared, so the view model sees the selection
        // this handler just set.
        SyncGridSelectionFromGrid();
    }

    // Sync DataGrid selection → ViewModel (silent, no recursion)
    private void SyncGridSelectionFromGrid()
    {
        // The flag is held for the whole sync and cleared in finally, so it does not stay set if
        // the view model throws.
        _isSyncingFromGrid = true;
        try
        {
            // Collect selected rows. For large full-row selections read SelectedItems instead of
            // walking every selected cell.
            List<CubicacionRowVm> selectedRows;
            // Above 100 selected cells in full-row selection mode, the row list is read from
            // SelectedItems instead of mapping each cell, which is cheaper for wide selections.
            if (ResourceGrid.SelectedCells.Count > 100
                && ResourceGrid.SelectionUnit == DataGridSelectionUnit.FullRow)
            {
                // Distinct is needed because a row can contribute several selected cells or items.
                selectedRows = ResourceGrid.SelectedItems.OfType<CubicacionRowVm>().Distinct().ToList();
            }
            else
            {
                selectedRows = ResourceGrid.SelectedCells
                    .Select(c => c.Item)
                    .OfType<CubicacionRowVm>()
                    .Distinct()
                    .ToList();
            }

            // With an empty selection the current cell's row, if any, stands in, so the view model
            // gets a one-row selection rather than none.
            if (selectedRows.Count == 0)
            {
                var current = ResourceGrid.CurrentCell.Item as CubicacionRowVm;
                if (current != null)
                    selectedRows.Add(current);
            }

            Vm.SyncGridRowSelection(selectedRows);

            // Sync SelectedRow to the first row (current cell takes priority)
            var newSelectedRow = ResourceGrid.CurrentCell.Item as CubicacionRowVm
                ?? ResourceGrid.SelectedItem as CubicacionRowVm
                ?? selectedRows.FirstOrDefault();
            // When no row can be found, SelectedRow keeps its previous value instead of being
            // cleared.
            if (newSelectedRow != null)
            {
                Vm.SelectedRow = newSelectedRow;
            }

            // Any selection change hides the autocomplete list.
            Vm.AutocompleteVisible = false;
        }
        finally
        {
            _isSyncingFromGrid = false;
        }
    }

    /// <summary>
    /// Paste is tried in three stages: anchored paste, paste into the selection, then direct paste.
    /// showPreview skips the first two and goes straight to direct paste with the preview.
    /// </summary>
    private void OnPasteClick(object sender, RoutedEventArgs e, bool showPreview = false)
    {

        // Returns without doing anything when the clipboard holds no text.
        if (!Clipboard.ContainsText()) return;

        var text = Clipboard.GetText();

        // Remember current cell's row & column to restore focus after paste (new rows may be appended,
        // which changes the Items collection and breaks index-based focus restoration).
        var anchor = ResourceGrid.CurrentCell;
        // The anchor row and column are captured before pasting because a paste can add rows,
        // which would make an index saved now point at the wrong row later.
        var anchorRow = anchor.Item as CubicacionRowVm ?? ResourceGrid.SelectedItem as CubicacionRowVm;
        var anchorCol = anchor.Column
            ?? ResourceGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible && !c.IsReadOnly);

        // ── Anchored paste ──────────────────────────────
        //
        // Without the preview, try pasting from the anchor cell first.
        if (!showPreview && Vm.TryPasteAnchored(ResourceGrid, text))
        {
            // Clear the copy marker once pasted.
            DataGridExcelNavigation.ClearCopyMarker(ResourceGrid);
            RestorePastedGridFocus(anchorRow, anchorCol);
            return;
        }

        // ── Paste into the current selection ───
        if (!showPreview)
        {
            var handled = false;
            // Affected rows are gathered before the paste, so rows appended by the paste are not
            // passed to OnRowEdited here.
            var selectedCells = ResourceGrid.SelectedCells
                .Where(c => c.IsValid && c.Column != null)
                .ToList();
            var affectedRows = selectedCells
                .Select(c => c.Item as CubicacionRowVm)
                .Where(r => r != null)
                .Distinct()
                .ToList();

            // The paste and the OnRowEdited calls run inside one batched edit under the name
            // "Pegar celdas"; the flag reports back whether the selection paste took the text.
            Vm.RunBatchedEdit("Pegar celdas", () =>
            {
                handled = DataGridExcelNavigation.TryPasteIntoSelection(
                    ResourceGrid, text,
                    isSpecialColumn: col => CubicacionViewModel.IsFixedPasteColumn(col));

                if (handled)
                    foreach (var row in affectedRows)
                        if (row != null)
                            Vm.OnRowEdited(row);
            });

            if (handled)
            {
                DataGridExcelNavigation.ClearCopyMarker(ResourceGrid);
                RestorePastedGridFocus(anchorRow, anchorCol);
                return;
            }
        }

        // ── Standard rectangle paste (header fields or selection-based) ───
        Vm.PasteClipboardDirect(text, showPreview);
        // The copy marker is cleared and focus restored on the fallback path too, as on the two
        // paths above.
        DataGridExcelNavigation.ClearCopyMarker(ResourceGrid);
        RestorePastedGridFocus(anchorRow, anchorCol);
    }

    /// <summary>
    /// After any paste action, restore focus to the anchor cell (same row/column as before paste).
    /// </summary>
    private void RestorePastedGridFocus(CubicacionRowVm? targetRow, DataGridColumn? targetCol)
    {
        // Queued at Input priority so it runs after the paste's changes to the rows have been
        // applied.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Prefer the row captured BEFORE paste — paste may have appended new rows, changing the Rows collection
            // and making the pre-paste index reference a different (now-stale) row.
            var row = (targetRow != null && Vm.Rows.Contains(targetRow))
                ? targetRow
                : (ResourceGrid.CurrentCell.IsValid
                    ? ResourceGrid.CurrentCell.Item as CubicacionRowVm
                    : null)
                ?? Vm.SelectedRow
                ?? Vm.Rows.FirstOrDefault();

            // The column falls back from the captured column to the current column, then Codigo,
            // then the first visible column.
            var col = targetCol
                ?? ResourceGrid.CurrentCell.Column
                ?? CodigoColumn
                ?? ResourceGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible);

            if (row != null && col != null)
            {
                // A row that is in Rows but not in the grid's Items gives -1, and focus is left as
                // it is.
                var idx = ResourceGrid.Items.IndexOf(row);
                if (idx >= 0)
                    DataGridExcelNavigation.FocusCell(ResourceGrid, idx, col);
            }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }
    private void OnPasteToolbarClick(object sender, RoutedEventArgs e)
    {
        // The toolbar button always goes through the preview path, so it never uses the anchored
        // or selection paste.
        OnPasteClick(sender, e, true);
    }

    private void OnPasteKeyDown(object sender, KeyEventArgs e)
    {

        var focused = Keyboard.FocusedElement;
        // A paste key pressed inside a text box is left to that text box, so only a paste on the
        // grid itself uses the grid paste logic.
        if (focused is System.Windows.Controls.Primitives.TextBoxBase && focused != ResourceGrid) return;
        OnPasteClick(sender, e, false);
    }

    private void OnCreateMaterialPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Marked handled on the preview mouse-down, so the click does not go on to the
        // autocomplete list beneath it.
        e.Handled = true;
        TriggerCreateMaterial();
    }

    private void OnCreateMaterialClick(object sender, RoutedEventArgs e)
    {
        TriggerCreateMaterial();
    }

    private void TriggerCreateMaterial()
    {
        IsCreateMaterialSelected = false;
        // Prefill the quick-add form from the query, depending on the focused column.
        var query = Vm.AutocompleteQueryText;
        // With no autocomplete query, the focused text box's text is used as the query.
        if (string.IsNullOrWhiteSpace(query))
        {
            var focusedTb = Keyboard.FocusedElement as TextBox;
            if (focusedTb != null) query = focusedTb.Text;
        }

        var isCodigoCell = ResourceGrid.CurrentCell.Column == CodigoColumn;
        var isDescrCell = ResourceGrid.CurrentCell.Column == DescripcionColumn;
        // Descripcion cell always → material. Codigo cell: prefill the codigo only. Other cells: material when there is text.
        var createMaterial = isDescrCell || (!isCodigoCell && !string.IsNullOrWhiteSpace(query));
        // With query "ABC": in the Codigo cell the codigo is "ABC" and the descripcion null; in
        // the Descripcion cell the descripcion is "ABC"; in any other cell the descripcion is
        // "ABC", or null when the query is blank.
        string? prefillCodigo = isCodigoCell ? query : null;
        string? prefillDescripcion = createMaterial ? query : null;

        // Ensure SelectedRow is populated from the current cell.
        if (Vm.SelectedRow == null && ResourceGrid.CurrentCell.Item is CubicacionRowVm row)
        {
            Vm.SelectedRow = row;
        }

        var prefillUnidad = Vm.SelectedRow?.Unidad;
        
        // Close the autocomplete popup and commit the active edit before opening drawer
        Vm.AutocompleteVisible = false;
        AutocompletePopup.IsOpen = false;
        // The cell edit is committed before the quick-add form opens, so the typed text is not
        // lost when focus moves away.
        ResourceGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        
        Vm.BeginQuickAddMaterial(prefillCodigo, prefillDescripcion, prefillUnidad);
    }

    private void OnTipoSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reacts only when keyboard focus is inside the combo, so values set through binding while
        // rows load do not mark a row as edited.
        if (sender is not ComboBox combo || !combo.IsKeyboardFocusWithin) return;

        if (Vm.SelectedRow != null)
        {
            Vm.OnRowEdited(Vm.SelectedRow);
        }
    }

    private void OnAutocompleteMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        if (e.OriginalSource is not DependencyObject source) return;
        // Works out which suggestion was clicked from the ListBoxItem that holds the click's
        // original source; clicks outside any item are ignored.
        var suggestionVm = FindParent<ListBoxItem>(source)?.DataContext as AutocompleteSuggestionVm;
        if (suggestionVm == null) return;

        AutocompleteList.SelectedItem = suggestionVm;
        ApplyMaterialAndCloseAutocomplete(suggestionVm.Material);
        // After the material is applied, focus returns to the codigo cell of the same row.
        FocusCurrentCodigoCell();
        e.Handled = true;
    }

    private void OnAutocompleteMouseMove(object sender, MouseEventArgs e)
    {
        // Hover selection only starts once the pointer has moved away from the frozen position.
        var posInList = e.GetPosition(AutocompleteList);
        // Hover selection starts only after the pointer has moved at least 15 px from the frozen
        // point: dx 10, dy 10 gives 200 < 225 and is ignored; dx 12, dy 10 gives 244 and arms it.
        if (!_autocompleteHoverArmed)
        {
            var dx = posInList.X - _autocompleteHoverFreezePos.X;
            var dy = posInList.Y - _autocompleteHoverFreezePos.Y;
            if ((dx * dx + dy * dy) < (15 * 15))
            {
                return;
            }
            _autocompleteHoverArmed = true;
        }

        if (e.OriginalSource is not DependencyObject source) return;
        var suggestionVm = FindParent<ListBoxItem>(source)?.DataContext as AutocompleteSuggestionVm;
        if (suggestionVm == null) return;
        // Skips the work when the hovered item is already the selected one.
        if (AutocompleteList.SelectedItem == suggestionVm) return;
        AutocompleteList.SelectedItem = suggestionVm;
        AutocompleteList.ScrollIntoView(suggestionVm);
    }

    private void OnAutocompleteKeyDown(object sender, KeyEventArgs e)
    {
        // Intercept keys if Create Material is selected
        if (IsCreateMaterialSelected)
        {
            // With Create Material selected, Up, Down and Tab (unless the only modifier is Shift)
            // open the quick-add form instead of moving through the list.
            if (e.Key == Key.Down || e.Key == Key.Up || (e.Key == Key.Tab && Keyboard.Modifiers != ModifierKeys.Shift))
            {
                e.Handled = true;
                TriggerCreateMaterial();
                return;
            }
        }

        switch (e.Key)
        {
            case Key.Up:
                MoveAutocompleteSelection(-1);
                e.Handled = true;
                break;
            case Key.Down:
                MoveAutocompleteSelection(1);
                e.Handled = true;
                break;
            case Key.Escape:
                IsCreateMaterialSelected = false;
                Vm.AutocompleteVisible = false;
                _codigoEditor?.Focus();
                e.Handled = true;
                break;
            case Key.Enter:
            {
                // If the auto-synced list hasn't caught up with the current query (debounce lag / Delete-key
                // edit), sync it now before reading AutocompleteFirstItem — otherwise Enter would accept the
                // stale first item (e.g. the last character's top suggestion) instead of what's typed.
                if (Vm.RefreshAutocompleteNow()
                    && !IsCreateMaterialSelected && AutocompleteList.SelectedItem == null)
                    AutocompleteList.ScrollIntoView(Vm.AutocompleteFirstItem);

                if (IsCreateMaterialSelected)
                {
                    TriggerCreateMaterial();
                    e.Handled = true;
                    return;
                }
                var enterCtrl = ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control);
                // Ctrl+Enter accepts only an explicit selection or an exact-match first item,
                // while plain Enter falls back to any first item; Ctrl+Enter then moves to the
                // row's first sector and plain Enter stays on Codigo.
                var suggestionVm = enterCtrl
                    ? (AutocompleteList.SelectedItem as AutocompleteSuggestionVm
                       ?? (Vm.AutocompleteFirstItemIsExactMatch ? Vm.AutocompleteFirstItem : null))
                    : AutocompleteList.SelectedItem as AutocompleteSuggestionVm
                      ?? Vm.AutocompleteFirstItem;
                // With nothing to accept, the key is left unhandled.
                if (suggestionVm == null) return;
                ApplyMaterialAndCloseAutocomplete(suggestionVm.Material);
                if (enterCtrl)
                    FocusCurrentRowFirstSector();
                else
                    FocusCurrentCodigoCell();
                e.Handled = true;
                break;
            }
            case Key.Tab:
            {
                // Sync a lagging list first (see Enter) so Tab accepts what's actually visible/typed.
                if (Vm.RefreshAutocompleteNow()
                    && !IsCreateMaterialSelected && AutocompleteList.SelectedItem == null)
                    AutocompleteList.ScrollIntoView(Vm.AutocompleteFirstItem);

                if (IsCreateMaterialSelected)
                {
                    TriggerCreateMaterial();
                    e.Handled = true;
                    return;
                }

                // Tab accepts AutocompleteList.SelectedItem first; otherwise the first item when it is
                // an exact match, otherwise the first visible suggestion.
                var suggestionVm = AutocompleteList.SelectedItem as AutocompleteSuggestionVm
                                   ?? (Vm.AutocompleteFirstItemIsExactMatch ? Vm.AutocompleteFirstItem : null)
                                   ?? (Vm.AutocompleteVisible ? Vm.AutocompleteFirstItem : null);
                if (suggestionVm == null) return;
                ApplyMaterialAndCloseAutocomplete(suggestionVm.Material);
                FocusCurrentRowFirstSector();
                e.Handled = true;
                break;
            }
            default:
                // Any other key sends focus back to the codigo editor without marking the key
                // handled, so typing keeps going into the cell.
                if (_codigoEditor == null) return;
                _codigoEditor.Focus();
                break;
        }
    }

    private void OnPartidasListPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (Vm == null) return;

        var source = e.OriginalSource as DependencyObject;
        // Walks up the visual tree to the nearest ListBoxItem or ListBox; a right-click on empty
        // list space therefore sets the menu target to the selected partida.
        while (source != null && source is not ListBoxItem && source is not ListBox)
        {
            source = VisualTreeHelper.GetParent(source);
        }

        if (source is ListBoxItem listBoxItem && listBoxItem.DataContext is PartidaListItemVm partidaItem)
        {
            Vm.TargetPartidaForMenu = partidaItem;
        }
        else
        {
            Vm.TargetPartidaForMenu = Vm.SelectedPartida;
        }
    }

    private void OnPartidaSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PartidasList.SelectedItem is not PartidaListItemVm item)
        {
            return;
        }

        // Cell and row edits are committed before the partida changes, so values typed into the
        // current grid are stored first.
        if (IsGridEditing())
        {
            ResourceGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            ResourceGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }

        // Only partida entries can be selected; any other item restores the current partida.
        if (!item.EsPartida)
        {
            PartidasList.SelectedItem = Vm.SelectedPartida;
            return;
        }

        // Reselecting the current partida does nothing, which avoids moving focus back to the
        // first cell.
        if (Vm.SelectedPartida == item)
        {
            return;
        }

        // After the view model switches partida, the list scrolls to it and focus goes to the
        // grid's first cell.
        Vm.SelectedPartida = item;
        PartidasList.ScrollIntoView(item);
        FocusFirstGridCell();
    }

    private void MoveSelectedPartida(int offset)
    {
        // As with selection, pending edits are committed before moving, so the relative move
        // starts from stored values.
        if (IsGridEditing())
        {
            ResourceGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            ResourceGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }

        Vm?.NavigatePartidaRelative(offset);
    }

    // --- Fill Right/Down & Measurements ---
    private void RecordMeasurement(string value)
        => _fillController.RecordMeasurement(value);

    /// <summary>
    /// Returns -1 for a null column or any column that is not a sector column.
    /// </summary>
    private int GetSectorSlotFromColumn(DataGridColumn column)
    {
        if (column == null) return -1;
        return _sectorColumns.IndexOf(column);
    }

    /// <summary>
    /// The fill controller gets the column-to-slot mapping, so it can tell sector columns from the
    /// cantidad column.
    /// </summary>
    private void HandleFillDown() 
        => _fillController.HandleFillDown(Vm, ResourceGrid, CantidadColumn, GetSectorSlotFromColumn);

    private void HandleFillRight() 
        => _fillController.HandleFillRight(Vm, ResourceGrid, GetSectorSlotFromColumn);

    private void HandleRepeatMeasurement() 
        => _fillController.HandleRepeatMeasurement(Vm, ResourceGrid, CantidadColumn, GetSectorSlotFromColumn);

    /// <summary>
    /// Moves keyboard focus to the motivo no-cubicar box.
    /// </summary>
    public void FocusObservacion()
    {
        FocusMotivoNoCubicarBox();
    }

    /// <summary>
    /// Commits pending grid edits and applies the quantity to the partida.
    /// </summary>
    public void AplicarCantidadALaPartida()
    {
        // Pending grid edits are committed first, so the command works on the latest values.
        CommitGridEdit();
        Vm?.AplicarCantidadALaPartidaCommand.Execute(null);
    }
}
