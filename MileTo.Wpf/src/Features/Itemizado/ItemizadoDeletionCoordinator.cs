/*
 * Deletes itemizado rows after the user confirms. The owning view supplies the callbacks for
 * refresh, selection, status text and filter checks. DeleteRows keeps only the requested rows that
 * pass the current filter and builds a confirmation message (a detailed one for a single row,
 * counts for several). It then pushes an undo point and removes every session row whose Id
 * matches, from the bottom of the list upward. Finally it chooses which row to select next,
 * refreshes the structure and reports how many rows were removed.
 */
using MileTo.Wpf.Infrastructure;
using System.Collections.Generic;

namespace MileTo.Wpf.Features.Itemizado;

/// <summary>
/// Coordinador especializado para las operaciones destructivas de eliminación de partidas/títulos en el itemizado de presupuesto.
/// </summary>
public sealed class ItemizadoDeletionCoordinator
{
    private readonly BudgetProjectSession _session;
    private readonly WpfUndoService _undo;
    private readonly ItemizadoPresenter _presenter;
    private readonly IItemizadoWorkspaceService _workspace;
    private readonly Action _refreshAfterStructureChange;
    private readonly Action<string?> _setPendingSelectionId;
    private readonly Action<string> _setStatusMessage;
    /// <summary>
    /// Rows rejected by this predicate are never deleted, even when they were passed in.
    /// </summary>
    private readonly Func<ItemizadoRowVm, bool> _passesCurrentFilter;

    public ItemizadoDeletionCoordinator(
        BudgetProjectSession session,
        WpfUndoService undo,
        ItemizadoPresenter presenter,
        IItemizadoWorkspaceService workspace,
        Action refreshAfterStructureChange,
        Action<string?> setPendingSelectionId,
        Action<string> setStatusMessage,
        Func<ItemizadoRowVm, bool> passesCurrentFilter)
    {
        _session = session;
        _undo = undo;
        _presenter = presenter;
        _workspace = workspace;
        _refreshAfterStructureChange = refreshAfterStructureChange;
        _setPendingSelectionId = setPendingSelectionId;
        _setStatusMessage = setStatusMessage;
        _passesCurrentFilter = passesCurrentFilter;
    }

    /// <summary>
    /// Ejecuta el flujo completo de eliminación (confirmación, punto de deshacer, borrado, ajuste de selección y actualización).
    /// </summary>
    public void DeleteRows(IReadOnlyList<ItemizadoRowVm>? rowsToDelete, ItemizadoRowVm? selectedRow)
    {
        if (_session.IsReadOnly)
        {
            ModuleFeedback.NotifyReadOnly("Eliminar", _session.ReadOnlyReason);
            return;
        }

        // A non-null rowsToDelete is used even when empty; selectedRow is the fallback only when
        // it is null.
        var initialRows = rowsToDelete ?? ((selectedRow is null) ? Array.Empty<ItemizadoRowVm>() : [selectedRow]);
        var rows = initialRows
            .Where(r => r is not null && _passesCurrentFilter(r))
            .Distinct()
            .ToList();

        // If filtering left nothing, the selected row is tried on its own. Example: a selection
        // that is entirely filtered out, while the focused row is visible, deletes just the
        // focused row.
        if (rows.Count == 0)
        {
            if (selectedRow is not null && _passesCurrentFilter(selectedRow))
                rows.Add(selectedRow);
            else
                return;
        }

        string title = "Eliminar", message;
        if (rows.Count == 1)
        {
            var single = rows[0];
            // The row is looked up by Id in the session. If it is no longer there, the method
            // returns without prompting.
            var currentIndex = _session.Itemizado.FindIndex(x => x.Id == single.Id);
            if (currentIndex < 0) return;

            // The affected-row count comes from the workspace service and is shown in the
            // confirmation message.
            var deleteAffectedCount = _workspace.CountDeleteAffectedRows(_presenter, currentIndex);
            var description = _workspace.BuildDeleteDescription(_session, currentIndex);
            message = _presenter.BuildDeleteConfirmationMessage(description, deleteAffectedCount);
        }
        else
        {
            var pCount = rows.Count(t => !t.EsTitulo);
            var tCount = rows.Count(t => t.EsTitulo);
            var desc = tCount > 0 ? $"{rows.Count:N0} elementos seleccionados ({pCount} partidas, {tCount} títulos)" : $"{rows.Count:N0} partidas seleccionadas";
            message = "¿Eliminar " + desc + "?\n\nSe eliminarán también las cubicaciones y APU asociados.";
        }

        var deleteDestructive = true;
        if (!WpfDialogService.Confirm(title, message, isWarning: deleteDestructive))
    return;

        var undoDetail = rows.Count > 1
            ? $"Eliminación de {rows.Count} filas"
            : (!string.IsNullOrWhiteSpace(rows[0].Item) ? "Eliminación de partida " + rows[0].Item : "Eliminación de partida");

        _undo.PushUndoPoint(_session, undoDetail);

        // Ids are matched case-insensitively, and rows with an empty Id are skipped.
        var idsToDelete = rows
            .Select(r => r.Id)
            .Where(id => !string.IsNullOrEmpty(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var deletedCount = 0;
        var lastAffectedIndex = -1;
        while (true)
        {
            // Each pass searches again from the end, so deleting at nextIndex never shifts rows
            // still waiting to be deleted. Example: matches at 2 and 5 remove 5 and then 2, which
            // leaves lastAffectedIndex at 2.
            var nextIndex = _session.Itemizado.FindLastIndex(x => idsToDelete.Contains(x.Id));
            if (nextIndex < 0)
            {
                break;
            }

            lastAffectedIndex = nextIndex;
            _presenter.DeleteAt(nextIndex);
            deletedCount++;
        }

        if (lastAffectedIndex >= 0 && _session.Itemizado.Count > 0)
        {
            // The selection moves to whichever row now occupies the lowest deleted position,
            // clamped to the end of the list. Example: 10 rows, deleting 8 and 9 leaves 8 rows, so
            // index 8 is clamped to 7.
            var selectedIndex = Math.Clamp(lastAffectedIndex, 0, _session.Itemizado.Count - 1);
            _setPendingSelectionId(_session.Itemizado[selectedIndex].Id);
        }
        else
        {
            // Selection is cleared when nothing was deleted or the itemizado is now empty.
            _setPendingSelectionId(null);
        }

        _refreshAfterStructureChange();
        // deletedCount counts DeleteAt calls; the same text goes to the status bar and to the
        // shell notification.
        _setStatusMessage(deletedCount > 1 ? $"{deletedCount:N0} filas eliminadas." : "Fila eliminada.");
        MileTo.Wpf.Infrastructure.ShellNotificationService.Instance.ShowInfo("Itemizado", deletedCount > 1 ? $"{deletedCount:N0} filas eliminadas." : "Fila eliminada.");
    }
}
