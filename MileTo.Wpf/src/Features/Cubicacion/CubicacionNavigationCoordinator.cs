/*
 * Carries out navigation for the takeoff screen on behalf of its parent view model. It steps
 * through the session's pending takeoff queue, selects rows by id or code, cycles a text search
 * through the rows and jumps to the APU route. It reads and changes the parent's Partidas, Rows
 * and SelectedRow, and raises property notifications through the parent. Queue progress runs as a
 * chain of notifications: each Siguiente action dequeues one partida, selects it, then prompts
 * again while items remain.
 */
using System;
using System.Linq;
using MileTo.Wpf.Shell;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

internal sealed class CubicacionNavigationCoordinator
{
    private readonly CubicacionViewModel parent;
    private readonly BudgetProjectSession session;
    private readonly IShellNavigationHost shell;
    private string resourceSearchText = "";

    public CubicacionNavigationCoordinator(
        CubicacionViewModel parent,
        BudgetProjectSession session,
        IShellNavigationHost shell)
    {
        this.parent = parent;
        this.session = session;
        this.shell = shell;
    }

    public string ResourceSearchText
    {
        get => resourceSearchText;
        set
        {
            // Compares before normalising, so assigning null while the text is empty still stores
            // "" and raises a notification.
            if (resourceSearchText != value)
            {
                resourceSearchText = value ?? "";
                parent.NotifyProperty(nameof(CubicacionViewModel.ResourceSearchText));
            }
        }
    }

    public void PromptTakeoffQueueContinuation()
    {
        var pending = session.PendingTakeoffQueueCount;
        if (pending <= 0)
            return;

        // Uses singular wording for exactly one item; larger counts use the N0 format with group
        // separators.
        var message = pending == 1
            ? "Queda 1 partida pendiente."
            : $"Quedan {pending:N0} partidas pendientes.";

        // The Siguiente button runs AdvanceTakeoffQueue, which prompts again, so the user walks
        // the queue one partida at a time.
        ShellNotificationService.Instance.ShowInfo(
            "Cola de cubicación",
            message,
            "Siguiente",
            AdvanceTakeoffQueue);
    }

    private void AdvanceTakeoffQueue()
    {
        var nextId = session.TryDequeueNextTakeoff();
        if (string.IsNullOrWhiteSpace(nextId))
            return;

        // The id must match case-insensitively and the entry must be EsPartida; anything else is
        // treated as unavailable.
        var item = parent.Partidas.FirstOrDefault(p =>
            string.Equals(p.Id, nextId, StringComparison.OrdinalIgnoreCase) && p.EsPartida);
        if (item == null)
        {
            WpfDialogService.Info(
                "Cubicar",
                "La siguiente partida de la cola ya no está disponible.");
            // The dequeued id is already consumed, so prompting again moves on to the next entry
            // instead of retrying this one.
            PromptTakeoffQueueContinuation();
            return;
        }

        parent.SelectPartida(item);
        PromptTakeoffQueueContinuation();
    }

    public void SelectRowByTarget(string rowId, string code)
    {
        if (parent.Rows.Count == 0)
            return;

        // A blank rowId or code is skipped, so either one alone can match. The first row matching
        // either wins, and no match leaves the selection unchanged.
        var match = parent.Rows.FirstOrDefault(r =>
            !string.IsNullOrWhiteSpace(rowId) && string.Equals(r.Id, rowId, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrWhiteSpace(code) && string.Equals(r.Codigo, code, StringComparison.OrdinalIgnoreCase));

        if (match != null)
            parent.SelectedRow = match;
    }

    public CubicacionRowVm? FindNextResource()
    {
        var term = resourceSearchText.Trim();
        if (string.IsNullOrEmpty(term) || parent.Rows.Count == 0)
            return null;

        // Search starts just after the current selection. If the selected row is not in Rows,
        // IndexOf gives -1, so the search starts at 0.
        var startIndex = parent.SelectedRow is null
            ? 0
            : parent.Rows.IndexOf(parent.SelectedRow) + 1;

        for (var offset = 0; offset < parent.Rows.Count; offset++)
        {
            // Modulo wraps the scan: with 5 rows and the selection at index 3, it checks 4, 0, 1,
            // 2, 3, so the current row is tested last.
            var row = parent.Rows[(startIndex + offset) % parent.Rows.Count];
            if (!row.Codigo.Contains(term, StringComparison.OrdinalIgnoreCase) &&
                !row.Descripcion.Contains(term, StringComparison.OrdinalIgnoreCase))
                continue;

            parent.SelectedRow = row;
            return row;
        }

        return null;
    }

    public void NavigateToApu()
    {
        // Stores the selected partida id for the APU screen to pick up. Without a selection, the
        // pending id is left as it was.
        if (parent.SelectedPartida != null && !string.IsNullOrWhiteSpace(parent.SelectedPartida.Id))
            session.PendingItemizadoSelectionId = parent.SelectedPartida.Id;

        shell.RequestNavigate(Navigation.ShellRoute.Apu, false);
    }
}
