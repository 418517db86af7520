/*
 * Routes keyboard and mouse input in the cubicación editor through one decision step. ReadField,
 * ReadGridKey, ReadShellKey and ReadClick each capture the current state of a header or partida
 * field, the grid, the shell or a mouse click as a CubicacionCellInput.
 * CubicacionCellSession.Decide turns that input into a CubicacionCellDecision, and
 * ApplyCellDecision carries it out on the grid, the header text boxes, the popups or the
 * view-model commands. For key events, DispatchCell links these steps: configured shortcuts get
 * the first chance, and if none handles the key it decides again with shortcuts ignored. Sector
 * moves run with grid selection sync turned off, then resync once at the end.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace MileTo.Wpf.Features.Cubicacion;

public partial class CubicacionView : UserControl, MileTo.Wpf.Controls.IInGridSearchable
{
    private bool _commitOpenCellBusy;

    /// <summary>
    /// Editor that CloseAutocomplete gives focus back to after it hides the autocomplete list.
    /// </summary>
    private TextBox? _codigoEditor;

    private bool _autocompleteHoverArmed;
    private Point _autocompleteHoverFreezePos;

    /// <summary>
    /// While true, changes to the grid selection are not synced. DispatchCell sets it only around
    /// sector decisions and clears it in a finally block.
    /// </summary>
    private bool _suppressSelectionSync;

    private bool _isSyncingFromGrid;
    /// <summary>
    /// ReadClick counts this as one of the signs that a cantidad field is active, together with the
    /// focused editor and the picker's own flag.
    /// </summary>
    private bool _cantEditingStarted;
    private string? _lastFocusedPartidaId;
    private TextBox? _templateUnidadBox;
    private TextBox? _templateCantBox;
    private bool _isCommittingCant;
    private bool _isCancellingCant;
    private ProjectFileData? _cellPreEditSnapshot;
    private bool _isCreateMaterialSelected;

    /// <summary>
    /// Decides what a key event does and applies it. A RunShortcut decision may first commit the
    /// open grid edit, then tries the configured shortcut routes. The event is marked handled
    /// either when a shortcut consumed it or when the final decision says so.
    /// </summary>
    private void DispatchCell(CubicacionCellInput input, KeyEventArgs e, TextBox? box = null)
    {
        var decision = CubicacionCellSession.Decide(input);

        if (decision.Action == CubicacionCellAction.RunShortcut)
        {
            if (decision.CommitEditBefore)
                CommitGridEdit();

            // If a shortcut route takes the key, nothing else runs: the cell decision below is
            // never applied.
            if (CubicacionShortcutRouting.TryHandle(e, Vm))
            {
                e.Handled = true;
                return;
            }

            // No route took the key, so the same input is decided again with IgnoreShortcut set.
            // The key then falls through to ordinary cell handling instead of being lost.
            decision = CubicacionCellSession.Decide(input with { IgnoreShortcut = true });
        }

        // Sector decisions move the grid selection from code. Syncing after every step would react
        // to in-between positions, so sync waits until the move is complete.
        if (decision.FinalizeSectorPick || IsSectorDecision(decision.Action))
        {
            // Las decisiones de sector mueven la selección de la grilla por código:
            // se suspende la sincronización y se resincroniza una sola vez al final.
            _suppressSelectionSync = true;
            try
            {
                if (decision.FinalizeSectorPick)
                    FinalizeSectorPick();
                ApplyCellDecision(decision, e, box, null);
            }
            finally
            {
                _suppressSelectionSync = false;
            }
            // Runs once, after the flag is cleared, so the selection state matches where the
            // sector move finally landed.
            SyncGridSelectionFromGrid();
        }
        else
        {
            ApplyCellDecision(decision, e, box, null);
        }

        // Handled is only ever set to true here, never back to false, so an event that earlier
        // code already marked stays marked.
        if (decision.Handled)
            e.Handled = true;
    }

    /// <summary>
    /// The four actions that move the grid's current cell from code. DispatchCell wraps only these,
    /// plus FinalizeSectorPick, in the sync suppression.
    /// </summary>
    private static bool IsSectorDecision(CubicacionCellAction action) =>
        action is CubicacionCellAction.SectorPickArrow
            or CubicacionCellAction.FocusSectorSlot
            or CubicacionCellAction.FocusCodigoColumn
            or CubicacionCellAction.SectorEdge;

    /// <summary>
    /// Carries out one decision. Actions the switch does not list do nothing. The click argument is
    /// used only by the click actions. DispatchCell always passes null for it, so OpenHoja and
    /// PickUnidadIntoEditor do nothing when they come from a key.
    /// </summary>
    private void ApplyCellDecision(CubicacionCellDecision decision, KeyEventArgs? e, TextBox? box = null, MouseButtonEventArgs? click = null)
    {
        switch (decision.Action)
        {
            // StartEdit puts the caret at the end with nothing selected, so typing adds to the
            // existing text. BeginEditing leaves the selection as it is, and ClearField empties
            // the text so typing replaces it.
            case CubicacionCellAction.StartEdit:
                if (box is null) break;
                SetFieldEditingState(box, true);
                box.SelectionLength = 0;
                box.CaretIndex = box.Text.Length;
                break;

            case CubicacionCellAction.BeginEditing:
                if (box is null) break;
                SetFieldEditingState(box, true);
                break;

            case CubicacionCellAction.ClearField:
                if (box is null) break;
                box.Text = "";
                SetFieldEditingState(box, true);
                break;

            case CubicacionCellAction.CancelStay:
                CancelActiveField(box);
                break;

            // The cantidad pick is cancelled whatever box is passed. With no box, it is
            // ActiveCantBox that leaves editing state.
            case CubicacionCellAction.CancelAndFocusGrid:
                CancelCantPick();
                SetFieldEditingState(box ?? ActiveCantBox, false);
                FocusDecisionTarget(decision);
                break;

            // UpdateTarget reloads the text from the bound source. Nothing was pushed to the
            // source, so the typed text is thrown away before focus goes back to the grid.
            case CubicacionCellAction.RevertAndFocusGrid:
                if (box is not null)
                    BindingOperations.GetBindingExpression(box, TextBox.TextProperty)?.UpdateTarget();
                ResourceGrid?.Focus();
                break;

            // The value is committed before the field leaves editing state. When the target is
            // None, focus stays in the box and its text is selected again, so the committed value
            // shows highlighted.
            case CubicacionCellAction.CommitAndMove:
                CommitActiveField(box);
                if (box is not null)
                    SetFieldEditingState(box, false);
                FocusDecisionTarget(decision);
                if (box is not null && decision.Target == CubicacionMoveTarget.None)
                    box.SelectAll();
                break;

            case CubicacionCellAction.MoveFocus:
                if (box is not null)
                    SetFieldEditingState(box, false);
                FocusDecisionTarget(decision);
                break;

            // Cantidad fields (the active cantidad box, a partida field tagged PartidaCant, or the
            // cantidad header) take a cantidad pick. Any other box, or no box, is treated as
            // unidad, falling back to ActiveUnidadBox.
            case CubicacionCellAction.InsertReference:
                if (box == ActiveCantBox || box?.Tag as string == "PartidaCant" || box == CantHeaderBox)
                {
                    ApplyCantPick(decision.RowIndex);
                    break;
                }
                CubicacionFormulaPicker.ApplyUnidadPick(box ?? ActiveUnidadBox, decision.RowIndex, Vm.Rows, ResourceGrid, UnidadColumn);
                break;

            case CubicacionCellAction.CloseSuggestions:
                UnidadSuggestionsPopup.IsOpen = false;
                break;

            case CubicacionCellAction.MoveSuggestion:
                MoveUnidadSuggestion(decision.Delta);
                break;

            case CubicacionCellAction.ApplySuggestion:
                if (UnidadSuggestionsList.SelectedItem is CubicacionFormulaPicker.UnidadSuggestion suggestion)
                    ApplyUnidadSuggestion(suggestion);
                break;

            // The open grid edit is committed and the selection and current cell are cleared
            // before focus moves. A CantHeader target focuses the cantidad box; any other target
            // focuses the unidad box.
            case CubicacionCellAction.FocusHeader:
            {
                CommitGridEdit();
                ResourceGrid.SelectedCells.Clear();
                ResourceGrid.SelectedItem = null;
                ResourceGrid.CurrentCell = default;
                var header = decision.Target == CubicacionMoveTarget.CantHeader ? ActiveCantBox : ActiveUnidadBox;
                header.Focus();
                header.SelectAll();
                break;
            }

            case CubicacionCellAction.Paste:
                OnPasteKeyDown(ResourceGrid, e);
                break;

            case CubicacionCellAction.Copy:
                MileTo.Wpf.Infrastructure.DataGridExcelNavigation.CopySelectionToClipboard(ResourceGrid);
                break;

            case CubicacionCellAction.Cut:
                CutGridSelection();
                break;

            case CubicacionCellAction.ClearCells:
                ClearDeletableCells();
                break;

            case CubicacionCellAction.AddRow:
                if (Vm.AddRowCommand.CanExecute(null))
                    Vm.AddRowCommand.Execute(null);
                break;

            // DeleteRows commits the open edit before checking CanExecute. InsertRow below checks
            // first, so a refused insert leaves the cell edit open.
            case CubicacionCellAction.DeleteRows:
                if (decision.CommitEditBefore)
                    CommitGridEdit();
                if (Vm.DeleteRowCommand.CanExecute(null))
                    Vm.DeleteRowCommand.Execute(null);
                break;

            case CubicacionCellAction.DuplicateRow:
                if (Vm.DuplicateRowCommand.CanExecute(null))
                    Vm.DuplicateRowCommand.Execute(null);
                break;

            case CubicacionCellAction.InsertRow:
                if (!Vm.InsertRowCommand.CanExecute(null)) break;
                if (decision.CommitEditBefore)
                    CommitGridEdit();
                Vm.InsertRowCommand.Execute(null);
                break;

            case CubicacionCellAction.AddPartida:
                if (Vm.AddPartidaCommand.CanExecute(null))
                    Vm.AddPartidaCommand.Execute(null);
                break;

            case CubicacionCellAction.DeletePartida:
                if (Vm.DeletePartidaCommand.CanExecute(null))
                    Vm.DeletePartidaCommand.Execute(null);
                break;

            case CubicacionCellAction.Save:
                if (Vm.SaveCommand.CanExecute(null))
                    Vm.SaveCommand.Execute(null);
                break;

            case CubicacionCellAction.ClearPartidaFilter:
                if (Vm.ClearPartidaFilterCommand.CanExecute(null))
                    Vm.ClearPartidaFilterCommand.Execute(null);
                break;

            // Only a selected item whose EsPartida is true is toggled. Any other selection is
            // ignored.
            case CubicacionCellAction.TogglePartidaTag:
                if (Vm.SelectedPartida is { EsPartida: true } partida)
                    partida.IsTagged = !partida.IsTagged;
                break;

            case CubicacionCellAction.CloseAutocomplete:
                // Does nothing when the list is already hidden, so focus is not pulled back to the
                // código editor.
                if (!Vm.AutocompleteVisible) break;
                Vm.AutocompleteVisible = false;
                _codigoEditor?.Focus();
                break;

            case CubicacionCellAction.MoveAutocomplete:
                MoveAutocompleteSelection(decision.Delta);
                break;

            case CubicacionCellAction.ApplyAutocomplete:
                ApplyAutocompleteSelection();
                break;

            case CubicacionCellAction.CommitTypedCodigo:
                CommitTypedCodigo(box);
                break;

            case CubicacionCellAction.ApplyAutocompleteTab:
                ApplyAutocompleteTab();
                break;

            // Runs only when the click came from inside a grid cell bound to a CubicacionRowVm.
            // decision.Delta is passed through as it is.
            case CubicacionCellAction.OpenHoja:
                if (click?.OriginalSource is DependencyObject hojaSource
                    && FindParent<DataGridCell>(hojaSource)?.DataContext is CubicacionRowVm hojaRow)
                {
                    Vm.PickSectorValueFromHojaCubicacion(hojaRow, decision.Delta);
                }
                break;

            case CubicacionCellAction.PickUnidadFromRow:
                PickUnidadFromClick(decision, false);
                break;

            case CubicacionCellAction.PickUnidadIntoEditor:
                // Needs all three: a click source, a bound row under it, and a TextBox holding
                // keyboard focus that receives the unidad.
                if (click?.OriginalSource is DependencyObject unidadSource
                    && FindParent<DataGridCell>(unidadSource)?.DataContext is CubicacionRowVm unidadRow
                    && Keyboard.FocusedElement is TextBox unidadEditor)
                {
                    CubicacionFormulaPicker.TryPickUnidad(unidadEditor, unidadRow, UnidadHeaderBox, Vm);
                }
                break;

            case CubicacionCellAction.PickCantCell:
                PickCantFromClick(decision.RowIndex);
                break;

            case CubicacionCellAction.PickSectorReference:
                PickSectorFromClick(decision);
                break;

            case CubicacionCellAction.BeginGridEdit:
                BeginEditClickedCell(click);
                break;

            case CubicacionCellAction.SectorPickArrow:
                if (e is not null && Keyboard.FocusedElement is TextBox sectorEditor)
                {
                    // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
                    // Reading SystemKey lets Alt+arrow reach the sector picker as an arrow key.
                    var key = e.Key == Key.System ? e.SystemKey : e.Key;
                    _sectorFormulaController.HandleSectorPick(key, sectorEditor, Vm, ResourceGrid, _sectorColumns);
                }
                break;

            case CubicacionCellAction.FocusSectorSlot:
            {
                // A RowIndex inside the grid's item range wins. Otherwise the current cell's item
                // is used, then the selected item. For example, RowIndex -1 with a current cell on
                // row 3 focuses row 3, slot 0.
                var item = decision.RowIndex >= 0 && decision.RowIndex < ResourceGrid.Items.Count
                    ? ResourceGrid.Items[decision.RowIndex]
                    : ResourceGrid.CurrentCell.Item ?? ResourceGrid.SelectedItem;
                FocusSectorColumn(item, 0);
                break;
            }

            case CubicacionCellAction.FocusCodigoColumn:
            {
                var item = decision.RowIndex >= 0 && decision.RowIndex < ResourceGrid.Items.Count
                    ? ResourceGrid.Items[decision.RowIndex]
                    : ResourceGrid.CurrentCell.Item ?? ResourceGrid.SelectedItem;
                FocusCodigoColumn(item);
                break;
            }

            case CubicacionCellAction.SectorEdge:
                JumpSectorEdge(decision.Delta);
                break;
        }
    }

    /// <summary>
    /// Captures a header or partida field's state. Cantidad-only and unidad-only values are chosen
    /// from source: PickIndex and ResolvedRefIndex use cantidad picker state only for CantHeader,
    /// and unidad state for every other source.
    /// </summary>
    private CubicacionCellInput ReadField(CubicacionInputSource source, KeyEventArgs e, TextBox box)
    {
        var isCant = source == CubicacionInputSource.CantHeader;
        var isUnidad = source == CubicacionInputSource.UnidadHeader;

        return new CubicacionCellInput
        {
            Source = source,
            Key = CubicacionCellKeyMap.From(e),
            Modifiers = CubicacionCellKeyMap.ModifiersOf(e),
            EditingField = IsFieldEditing(box),
            FormulaMode = isUnidad
                ? CubicacionFormulaPicker.IsUnidadFormulaMode(box)
                : CubicacionFormulaPicker.IsFormulaMode(box),
            SuggestionsOpen = isUnidad && UnidadSuggestionsPopup.IsOpen,
            SuggestionsHaveSelection = UnidadSuggestionsList.SelectedItem is not null,
            SelectionLength = box.SelectionLength,
            CaretIndex = box.CaretIndex,
            TextLength = box.Text?.Length ?? 0,
            PickIndex = isCant
                ? CubicacionFormulaPicker.CantPickIndex
                : CubicacionFormulaPicker.UnidadPickIndex,
            ResolvedRefIndex = isCant
                ? CubicacionFormulaPicker.GetCurrentCantIndex(box)
                : CubicacionFormulaPicker.GetCurrentUnidadIndex(box),
            RowCount = Vm.Rows.Count,
            HasSectorColumns = _sectorColumns.Count > 0,
        };
    }

    /// <summary>
    /// Captures the grid's state for a key press. The row comes from the current cell when it is
    /// valid and has an item; otherwise from SelectedIndex, which WPF reports as -1 when nothing is
    /// selected.
    /// </summary>
    private CubicacionCellInput ReadGridKey(KeyEventArgs e)
    {
        var current = ResourceGrid.CurrentCell;
        var column = current.Column;
        var rowIndex = current.IsValid && current.Item is not null
            ? ResourceGrid.Items.IndexOf(current.Item)
            : ResourceGrid.SelectedIndex;

        // True only when the key came from an element that is neither the grid itself nor inside
        // any of its cells or rows.
        var fromOutsideCell = e.OriginalSource is DependencyObject source
            && source != ResourceGrid
            && FindParent<DataGridCell>(source) is null
            && FindParent<DataGridRow>(source) is null;

        var focusedEditor = Keyboard.FocusedElement as TextBox;
        // Only columns listed in _sectorColumns count as sector columns. For any other column, or
        // no column, SectorSlot below is -1.
        var onSectorColumn = column is not null && _sectorColumns.Contains(column);

        return new CubicacionCellInput
        {
            Source = CubicacionInputSource.Grid,
            Key = CubicacionCellKeyMap.From(e),
            Modifiers = CubicacionCellKeyMap.ModifiersOf(e),
            GridEditing = IsGridEditing(),
            ShortcutMatches = MatchesConfiguredShortcut(e, new[]
            {
                "cubicacion.partida.previous",
                "cubicacion.partida.next",
                "cubicacion.quickJump",
            }),
            EventFromOutsideCell = fromOutsideCell,
            RowIndex = rowIndex,
            QtyColumn = (CantidadColumn is not null && column == CantidadColumn) || onSectorColumn,
            HasDeletableCells = ResourceGrid.SelectedCells.Any(c => c.IsValid && c.Column is { IsReadOnly: false }),
            SelectedItemCount = ResourceGrid.SelectedItems.Count,
            SelectedCellCount = ResourceGrid.SelectedCells.Count,
            SectorMatrixReady = Vm.IsSectorMatrixMode && _sectorColumns.Count > 0,
            HasSectorColumns = _sectorColumns.Count > 0,
            SectorColumnActive = onSectorColumn,
            SectorPicking = _sectorFormulaController.IsPickingInProgress,
            CanStartSectorPick = focusedEditor is not null && CubicacionSectorFormulaController.CanStartSectorPick(focusedEditor),
            FocusedEditorIsTextBox = focusedEditor is not null,
            SectorSlot = column is null ? -1 : _sectorColumns.IndexOf(column),
            OnCodigoColumn = column == CodigoColumn,
            AutocompleteOpen = Vm.AutocompleteVisible,
        };
    }

    /// <summary>
    /// Captures what a shell-level key needs: the key, the modifiers, whether pasting into the grid
    /// is allowed, and whether the partida add and delete commands can run.
    /// </summary>
    private CubicacionCellInput ReadShellKey(KeyEventArgs e)
    {
        var focused = Keyboard.FocusedElement;

        return new CubicacionCellInput
        {
            Source = CubicacionInputSource.Shell,
            Key = CubicacionCellKeyMap.From(e),
            Modifiers = CubicacionCellKeyMap.ModifiersOf(e),
            PasteAllowed = focused is not System.Windows.Controls.Primitives.TextBoxBase || focused == ResourceGrid,
            CanAddPartida = Vm.AddPartidaCommand.CanExecute(null),
            CanDeletePartida = Vm.DeletePartidaCommand.CanExecute(null),
        };
    }

    /// <summary>
    /// Captures a mouse click on the resource grid. A click outside any cell gives row index -1 and
    /// sector slot -1; so does a cell whose row is not a CubicacionRowVm or whose column is not a
    /// sector column.
    /// </summary>
    private CubicacionCellInput ReadClick(MouseButtonEventArgs e)
    {
        var cell = e.OriginalSource is DependencyObject source ? FindParent<DataGridCell>(source) : null;
        var row = cell?.DataContext as CubicacionRowVm;
        var rowIndex = row is null ? -1 : ResourceGrid.Items.IndexOf(row);
        var sectorSlot = cell is null ? -1 : _sectorColumns.IndexOf(cell.Column);

        var editor = Keyboard.FocusedElement as TextBox;
        var editorCell = editor is null ? null : FindParent<DataGridCell>(editor);

        // A field counts as active either through the formula picker's own flag or because the
        // focused editor is that header box or a partida field tagged for it.
        var unidadActive = CubicacionFormulaPicker.IsUnidadActive
            || (editor is not null && (editor == UnidadHeaderBox || editor.Tag as string == "PartidaUnidad"));
        var cantActive = (editor is not null && (editor == CantHeaderBox || editor.Tag as string == "PartidaCant"))
            || _cantEditingStarted
            || CubicacionFormulaPicker.IsCantActive;

        // Equality means Alt alone. Alt together with Ctrl or Shift does not count.
        var altDown = Keyboard.Modifiers == ModifierKeys.Alt;

        return new CubicacionCellInput
        {
            Source = CubicacionInputSource.ResourceClick,
            Modifiers = e.ChangedButton == MouseButton.Left && altDown
                ? CubicacionModifiers.Alt
                : CubicacionModifiers.None,
            ReadOnly = Vm.IsReadOnly,
            RowIndex = rowIndex,
            ClickCount = e.ClickCount,
            SectorSlot = sectorSlot,
            AltClickSector = Vm.IsSectorMatrixMode && altDown && sectorSlot >= 0 && row is not null,
            UnidadActive = unidadActive,
            CantActive = cantActive,
            ClickOnCantColumn = cell?.Column == CantidadColumn,
            EditingUnidadCell = editorCell?.Column == UnidadColumn,
            CanPickUnidadFromRow = row is not null && !string.IsNullOrWhiteSpace(row.Unidad),
            SectorEditorClickOther = editorCell is not null && _sectorColumns.Contains(editorCell.Column) && cell != editorCell,
            SectorFormulaArmed = editor is not null
                && (editor.Text.StartsWith("=") || editor.Text.StartsWith("+")
                    || CubicacionSectorFormulaController.EndsWithFormulaOperator(editor)),
            CanPickSector = rowIndex >= 0 && sectorSlot >= 0,
            CellEditable = cell?.Column is { IsReadOnly: false },
            CellIsEditing = cell?.IsEditing ?? false,
        };
    }

    /// <summary>
    /// Commits according to the field's kind: cantidad fields go through CommitCantHeaderBox,
    /// unidad fields through the picker. Any other box only pushes its text binding to the source.
    /// A null box that matches no header does nothing.
    /// </summary>
    private void CommitActiveField(TextBox? box)
    {
        if (box == CantHeaderBox || box?.Tag as string == "PartidaCant")
        {
            CommitCantHeaderBox(box, true);
            return;
        }

        if (box == UnidadHeaderBox || box?.Tag as string == "PartidaUnidad")
        {
            CubicacionFormulaPicker.CommitUnidadPick(box, Vm, ResourceGrid, true);
            return;
        }

        if (box is not null)
            BindingOperations.GetBindingExpression(box, TextBox.TextProperty)?.UpdateSource();
    }

    /// <summary>
    /// Cancels any pick still pending for the field. A non-null box then always leaves editing
    /// state with its text selected. A plain box keeps its typed text here; only RevertAndFocusGrid
    /// reloads it from the source.
    /// </summary>
    private void CancelActiveField(TextBox? box)
    {
        if (box == CantHeaderBox || box?.Tag as string == "PartidaCant")
            CancelCantPick();
        else if (box == UnidadHeaderBox || box?.Tag as string == "PartidaUnidad")
            CubicacionFormulaPicker.CancelUnidadPick(box, Vm.Rows, Vm, ResourceGrid);

        if (box is not null)
        {
            SetFieldEditingState(box, false);
            box.SelectAll();
        }
    }

    /// <summary>
    /// Moves focus to the control the decision names. The three grid-cell targets fall back to
    /// another column when the preferred column is null. None, and any target not listed, leaves
    /// focus where it is, which CommitAndMove depends on.
    /// </summary>
    private void FocusDecisionTarget(CubicacionCellDecision decision)
    {
        switch (decision.Target)
        {
            case CubicacionMoveTarget.CantHeader:
                ActiveCantBox.Focus();
                ActiveCantBox.SelectAll();
                break;
            case CubicacionMoveTarget.UnidadHeader:
                ActiveUnidadBox.Focus();
                ActiveUnidadBox.SelectAll();
                break;
            case CubicacionMoveTarget.PartidaDescripcion:
                PartidaDescripcionBox?.Focus();
                PartidaDescripcionBox?.SelectAll();
                break;
            case CubicacionMoveTarget.Grid:
                ResourceGrid?.Focus();
                break;
            case CubicacionMoveTarget.GridCodigo:
                CubicacionFormulaPicker.FocusGridCell(ResourceGrid, decision.RowIndex, CodigoColumn ?? CantidadColumn);
                break;
            case CubicacionMoveTarget.GridCant:
                CubicacionFormulaPicker.FocusGridCell(ResourceGrid, decision.RowIndex, CantidadColumn ?? CodigoColumn);
                break;
            case CubicacionMoveTarget.GridUnidad:
                CubicacionFormulaPicker.FocusGridCell(ResourceGrid, decision.RowIndex, UnidadColumn ?? CodigoColumn);
                break;
            // Unlike the other grid targets, this ignores decision.RowIndex. The picker works out
            // the cell from the sector columns and the cantidad column.
            case CubicacionMoveTarget.GridFirstSector:
                CubicacionFormulaPicker.FocusFirstCubicacionCell(ResourceGrid, _sectorColumns, CantidadColumn);
                break;
            case CubicacionMoveTarget.ObservacionHeader:
                ObservacionHeaderBox?.Focus();
                ObservacionHeaderBox?.SelectAll();
                break;
        }
    }

    /// <summary>
    /// The cell is committed before the row, so the pending cell value is written before the
    /// row-level commit closes the row edit. The true argument ends editing mode for each unit.
    /// </summary>
    private void CommitGridEdit()
    {
        ResourceGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        ResourceGrid.CommitEdit(DataGridEditingUnit.Row, true);
    }
}
