/*
 * Pastes tab- and newline-separated text into the itemizado grid, anchored at the current cell.
 * The anchor column is mapped from its binding path to an index from 0 to 4. A single value is
 * written to that one cell. A block of text pushes an undo point and can append rows at the end
 * when the grid is unfiltered and editable. Each line is then written into the next row of the
 * grid's visible order. The method returns false when no anchor can be resolved, and otherwise
 * reports the outcome through the status callback and a notification.
 */
using System.Windows.Controls;
using System.Windows.Data;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Itemizado;

internal static class ItemizadoAnchoredPasteCoordinator
{
    /// <summary>
    /// Index of the last writable column, `ExcluidoCubicacion`. Pasted cells beyond it are dropped.
    /// </summary>
    private const int MaxEditableColumnIndex = 4;

    public static bool TryPaste(
        DataGrid grid,
        string text,
        BudgetProjectSession session,
        WpfUndoService undo,
        ItemizadoPresenter presenter,
        IReadOnlyList<ItemizadoRowVm> allRowsList,
        ItemizadoFilterMode filterMode,
        string debouncedSearchText,
        Action syncRowModels,
        Action updateSaveState,
        Action refreshPresentationWithCosts,
        Action<string, ItemizadoRowVm> onCellEdited,
        Action<string> setStatusMessage)
    {
        if (!grid.CurrentCell.IsValid || grid.CurrentCell.Item is not ItemizadoRowVm item)
            return false;

        // Line endings are normalized and a trailing newline is dropped, so "a\tb\n" gives the
        // single line "a\tb".
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        if (lines.Length > 1 && lines[^1].Length == 0)
            lines = lines[..^1];

        if (lines.Length == 0)
            return false;

        var columnName = grid.CurrentCell.Column?.Header?.ToString() ?? "";
        var boundColumn = grid.CurrentCell.Column as DataGridBoundColumn;
        var bindingPath = (boundColumn?.Binding as Binding)?.Path?.Path;
        // Only the five bound columns can anchor a paste. Any other column makes the method return
        // false.
        var startColumn = bindingPath switch
        {
            nameof(ItemizadoRowVm.Item) => 0,
            nameof(ItemizadoRowVm.Descripcion) => 1,
            nameof(ItemizadoRowVm.Unidad) => 2,
            nameof(ItemizadoRowVm.CantidadText) => 3,
            nameof(ItemizadoRowVm.ExcluidoCubicacion) => 4,
            _ => -1
        };
        if (startColumn < 0)
            return false;

        // The index comes from the grid's current view, so filtering and sorting decide which rows
        // receive the lines.
        var visibleStartIndex = grid.Items.IndexOf(item);
        if (visibleStartIndex < 0)
            return false;

        var maxPasteColumns = lines.Max(l => l.Split('\t').Length);
        // For example, starting at column 3 with three cells in the widest line gives 3 + 3 - 1 -
        // 4 = 1 ignored column.
        var ignoredColumns = Math.Max(0, startColumn + maxPasteColumns - 1 - MaxEditableColumnIndex);

        // This path pushes no undo point and skips `MarkDirty` and the refresh callbacks below. It
        // calls only `onCellEdited`.
        if (lines.Length == 1 && !lines[0].Contains('\t'))
        {
            ItemizadoPasteRowApplicator.Apply(item, startColumn, lines[0].Trim(), session.Itemizado);
            onCellEdited(columnName, item);
            if (ignoredColumns > 0)
                setStatusMessage($"Se ignoró {ignoredColumns} columna(s) pegada(s) fuera de rango.");
            return true;
        }

        // Rows are added only when no filter or search is active, so the new rows fall at the end
        // of the view.
        var canCreateRows = !session.IsReadOnly && filterMode == ItemizadoFilterMode.Todos
            && string.IsNullOrWhiteSpace(debouncedSearchText);
        // For example, starting at view index 8 with 5 lines in a 10-row view needs 3 more rows.
        var rowsNeeded = visibleStartIndex + lines.Length - grid.Items.Count;
        var overflowRows = 0;
        undo.PushUndoPoint(session, "Pegar celdas itemizado");
        var usedAllRows = false;
        var viewRows = grid.Items.OfType<ItemizadoRowVm>().ToList();
        var rowCountBefore = allRowsList.Count;
        if (rowsNeeded > 0 && canCreateRows)
        {
            // Each new row goes below the previous one, starting after the last model row.
            var insertAfter = session.Itemizado.Count - 1;
            for (var index = 0; index < rowsNeeded; index++)
                insertAfter = presenter.AddBelow(insertAfter, string.Empty, string.Empty).SelectedIndex;
            syncRowModels();
            usedAllRows = true;
        }
        else if (rowsNeeded > 0)
        {
            // When rows cannot be created, the extra lines are not pasted but are counted for the
            // warning.
            overflowRows = rowsNeeded;
        }

        // After rows are created the grid view may not include them yet, so the new rows are taken
        // from the full list and appended after the view order; canCreateRows guarantees no filter.
        var visibleRows = usedAllRows
            ? viewRows.Concat(allRowsList.Skip(rowCountBefore)).ToList()
            : viewRows;
        var rows = session.Itemizado;
        var applied = 0;
        for (var offset = 0; offset < lines.Length && visibleStartIndex + offset < visibleRows.Count; offset++)
        {
            // Empty lines and title rows still use up a target row but are not counted in
            // `applied`.
            if (lines[offset].Length == 0) continue;
            var target = visibleRows[visibleStartIndex + offset];
            if (target.EsTitulo) continue;
            var values = lines[offset].Split('\t');
            for (var column = 0; column < values.Length; column++)
            {
                var targetColumn = startColumn + column;
                if (targetColumn > MaxEditableColumnIndex)
                    break;
                ItemizadoPasteRowApplicator.Apply(target, targetColumn, values[column].Trim(), rows);
            }
            // Each row is validated once, after all of its cells are written.
            target.ValidateEditableCells(rows);
            applied++;
        }

        session.MarkDirty(ProjectDirtyScope.Itemizado);
        updateSaveState();
        refreshPresentationWithCosts();
        var statusParts = new System.Collections.Generic.List<string>();
        if (overflowRows > 0)
            statusParts.Add($"{overflowRows} fila(s) no se pegaron porque el pegado excede la grilla visible: quita filtros/búsqueda y reintenta.");
        if (ignoredColumns > 0)
            statusParts.Add($"Se ignoraron {ignoredColumns} columna(s) pegada(s) fuera de rango.");

        // Any warning replaces the success message. The Undo action is offered only when at least
        // one row changed.
        if (statusParts.Count > 0)
        {
            var statusMessage = string.Join(" ", statusParts);
            setStatusMessage(statusMessage);
            ShellNotificationService.Instance.ShowWarning("Portapapeles", statusMessage);
        }
        else
        {
            var statusMessage = $"{applied} fila(s) actualizadas desde el portapapeles.";
            setStatusMessage(statusMessage);
            if (applied > 0)
                ShellNotificationService.Instance.ShowSuccess("Portapapeles", statusMessage, "Deshacer", () => undo.Undo(session));
        }
        return true;
    }
}
