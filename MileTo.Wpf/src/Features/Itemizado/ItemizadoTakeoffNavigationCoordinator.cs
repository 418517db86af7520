/*
 * Decides whether the itemized grid can open the cubicación (takeoff) screen or duplicate a row,
 * and performs the takeoff navigation. Rows eligible for cubicación are partidas and titles
 * without child partidas. They come from the checked rows that pass the current filter, or from
 * the focused row when none qualify. CubicarSelectedAsync validates each candidate with the
 * presenter, queues every navigable one after the first on the session, stores the first as the
 * pending navigation and asks the shell to route to the takeoff view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MileTo.Wpf.Shell;
using MileTo.Wpf.Navigation;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Itemizado;

public static class ItemizadoTakeoffNavigationCoordinator
{
    public static bool CanCubicar(
        BudgetProjectSession session,
        ItemizadoPresenter presenter,
        IReadOnlyList<ItemizadoRowVm> allRows,
        bool isSelectionVisible,
        ItemizadoRowVm? selectedRow,
        Func<ItemizadoRowVm, bool> passesFilter)
    {
        if (session.IsReadOnly) return false;
        // Uses the same selection rule as CubicarSelectedAsync, so this is true exactly when that
        // method would find at least one candidate id.
        return GetSelectedPartidaIds(presenter, allRows, passesFilter).Count > 0
               || (isSelectionVisible && selectedRow is not null
                   && (!selectedRow.EsTitulo || !presenter.HasChildPartidas(selectedRow.Id)));
    }

    public static bool CanDuplicate(
        BudgetProjectSession session,
        bool isSelectionVisible,
        ItemizadoRowVm? selectedRow,
        bool showEmptyState,
        IReadOnlyList<ItemizadoRowVm> allRows)
    {
        // Needs a visible focused partida and a non-empty grid. More than one checked row blocks
        // duplication.
        if (session.IsReadOnly || !isSelectionVisible || selectedRow is null
            || selectedRow.EsTitulo || showEmptyState) return false;
        return allRows.Count(r => r.IsSelected) <= 1;
    }

    public static List<string> GetSelectedPartidaIds(
        ItemizadoPresenter presenter,
        IReadOnlyList<ItemizadoRowVm> allRows,
        Func<ItemizadoRowVm, bool> passesFilter)
    {
        return allRows
            .Where(x => x.IsSelected && (!x.EsTitulo || !presenter.HasChildPartidas(x.Id)) && passesFilter(x))
            .Select(x => x.Id)
            .ToList();
    }

    public static async Task CubicarSelectedAsync(
        BudgetProjectSession session,
        IShellNavigationHost shell,
        ItemizadoPresenter presenter,
        IReadOnlyList<ItemizadoRowVm> allRows,
        bool isSelectionVisible,
        ItemizadoRowVm? selectedRow,
        Func<ItemizadoRowVm, bool> passesFilter,
        Action<string> setStatusMessage)
    {
        if (session.IsReadOnly) return;
        var ids = GetSelectedPartidaIds(presenter, allRows, passesFilter);
        // The focused row is used only when no checked row qualifies.
        if (ids.Count == 0 && isSelectionVisible && selectedRow is not null)
        {
            if (!selectedRow.EsTitulo || !presenter.HasChildPartidas(selectedRow.Id))
                ids.Add(selectedRow.Id);
        }

        if (ids.Count == 0)
        {
            setStatusMessage("Selecciona al menos una partida para cubicar.");
            return;
        }

        var navs = new List<(string Id, ItemizadoCubicacionNavigation Nav)>();
        string? firstBlockReason = null;
        foreach (var pid in ids)
        {
            // Blocked ids are skipped, and only the first reason is kept for the message. An id
            // whose navigation cannot be built is dropped without a message.
            var reason = presenter.ValidateCubicacionNavigation(pid);
            if (!string.IsNullOrWhiteSpace(reason))
            {
                firstBlockReason ??= reason;
                continue;
            }

            var nav = presenter.TryBuildCubicacionNavigation(pid);
            if (nav is not null)
                navs.Add((pid, nav));
        }
        
        // Synchronize UI with Model if necessary
        if (selectedRow is not null && selectedRow.EsTitulo != selectedRow.Model.EsTitulo)
        {
            selectedRow.IsTitleRow = selectedRow.Model.EsTitulo;
            selectedRow.UpdateModel(selectedRow.Model);
        }

        if (navs.Count == 0)
        {
            WpfDialogService.Info("Cubicar", firstBlockReason ?? "Ninguna de las partidas seleccionadas se puede cubicar.");
            return;
        }

        if (navs.Count > 1)
        {
            if (!WpfDialogService.Confirm(
                    "Cubicar",
                    $"¿Abrir cubicación de {navs.Count:N0} partidas en secuencia?\n\n" +
                    "Se abrirá la primera; el resto quedará en cola con aviso «Siguiente».",
                    isWarning: false))
                return;
        }

        // Ids after the first become the queue in selection order; a single navigation passes null
        // instead of a queue.
        session.SetPendingTakeoffQueue(navs.Count > 1
            ? navs.Skip(1).Select(v => v.Id).ToList()
            : null);

        var first = navs[0].Nav;
        session.PendingTakeoffNavigation = new TakeoffNavigationContext(
            first.ItemId,
            first.ItemCode,
            first.Description);
        session.PendingItemizadoSelectionId = first.ItemId;
        shell.RequestNavigate(ShellRoute.Takeoff, session.PendingTakeoffNavigation);
    }
}
