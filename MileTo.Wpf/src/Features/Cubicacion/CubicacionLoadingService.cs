/*
 * Rebuilds the partida list and the takeoff rows of a CubicacionViewModel from the
 * BudgetProjectSession, writing into the parent's collections and calling back into it for
 * notifications. LoadPartidas recreates Partidas from session.Itemizado, keeping quantity formulas
 * by Id and computing per-item row counts and issue flags from session.Cubicacion and
 * session.Materiales, then calls ApplyFilter. ApplyFilter rebuilds FilteredPartidas from the text
 * and status filters, keeps headings that match or contain a passing partida, and reselects a
 * partida when the current one drops out. LoadCubicacionRows refills Rows for the selected
 * partida, pads it to eight rows and restores the previous row selection where it can.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Encapsula toda la lógica de carga de partidas y filas de cubicación,
/// conteo de totales y selección de partidas.
/// </summary>
internal sealed class CubicacionLoadingService
{
    private readonly CubicacionViewModel parent;
    private readonly BudgetProjectSession session;
    private readonly ICubicacionTakeoffQueryService querySvc;
    private readonly ICubicacionService cubSvc;

    public CubicacionLoadingService(
        CubicacionViewModel parent,
        BudgetProjectSession session,
        ICubicacionTakeoffQueryService querySvc,
        ICubicacionService cubSvc)
    {
        this.parent = parent;
        this.session = session;
        this.querySvc = querySvc;
        this.cubSvc = cubSvc;
    }

    public void LoadPartidas()
    {
        parent.UpdateEmptyState();
        // Formulas are captured before Partidas is cleared so that a reload keeps formulas held
        // only on the list items; ids compare case-insensitively. The selected partida is read
        // last, so its formula wins over the list copy.
        var previousFormulas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in parent.Partidas)
        {
            if (!string.IsNullOrWhiteSpace(p.CantidadFormula) && !string.IsNullOrWhiteSpace(p.Id))
            {
                previousFormulas[p.Id] = p.CantidadFormula;
            }
        }
        if (parent.SelectedPartida != null && !string.IsNullOrWhiteSpace(parent.SelectedPartida.CantidadFormula) && !string.IsNullOrWhiteSpace(parent.SelectedPartida.Id))
        {
            previousFormulas[parent.SelectedPartida.Id] = parent.SelectedPartida.CantidadFormula!;
        }

        parent.Partidas.Clear();
        parent.FilteredPartidas.Clear();

        // Single-pass index: material code → has price, and ItemId → has valid resource rows.
        var materialCodeMap = new Dictionary<string, MaterialRow>(StringComparer.OrdinalIgnoreCase);
        // When two materials share a code, the later one overwrites the earlier one.
        foreach (var m in session.Materiales)
            if (!string.IsNullOrWhiteSpace(m.Codigo)) materialCodeMap[m.Codigo] = m;

        var countDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var resourcesWithIssue = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in session.Cubicacion)
        {
            if (string.IsNullOrWhiteSpace(r.ItemId)) continue;
            // Rows with no code and a zero quantity are treated as blank and are not counted.
            if (string.IsNullOrWhiteSpace(r.Codigo) && r.Cantidad == 0m) continue;
            countDict.TryGetValue(r.ItemId, out var cur);
            countDict[r.ItemId] = cur + 1;
            // Once an item is flagged, its remaining rows skip the lookup. A row flags its item
            // when its code is not found in Materiales, or when the material exists but both the
            // material and labour prices with fallback are zero; a row without a code never flags.
            if (!resourcesWithIssue.Contains(r.ItemId))
            {
                var mat = string.IsNullOrWhiteSpace(r.Codigo)
                    ? null
                    : materialCodeMap.GetValueOrDefault(r.Codigo!);
                var codeNotFound = !string.IsNullOrWhiteSpace(r.Codigo) && mat is null;
                var zeroPriceNoFallback = mat is not null && r.MatClpConFallback == 0m && r.MoClpConFallback == 0m;
                if (codeNotFound || zeroPriceNoFallback) resourcesWithIssue.Add(r.ItemId);
            }
        }

        var parentIdsWithChildren = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Collects the ids that have at least one non-title child, taking both the stored ParentId
        // and the one computed by ItemizadoHierarchyRules, so either one is enough to mark a
        // parent.
        foreach (var r in session.Itemizado)
        {
            if (r.EsTitulo) continue;
            if (!string.IsNullOrWhiteSpace(r.ParentId))
                parentIdsWithChildren.Add(r.ParentId);
            var computed = ItemizadoHierarchyRules.ParentIdOf(r.Id, session.Itemizado);
            if (!string.IsNullOrWhiteSpace(computed))
                parentIdsWithChildren.Add(computed!);
        }

        foreach (var r in session.Itemizado)
        {
            var count = countDict.GetValueOrDefault(r.Id ?? "", 0);
            var issue = resourcesWithIssue.Contains(r.Id ?? "");
            // Only titles that have children and no counted rows under their own Id get this flag;
            // count is not summed over descendants.
            var noValuedDescendants = r.EsTitulo && parentIdsWithChildren.Contains(r.Id ?? "")
                && count == 0;
            var vm = new PartidaListItemVm(r, count, issue, noValuedDescendants);
            if (!string.IsNullOrWhiteSpace(r.Id) && previousFormulas.TryGetValue(r.Id!, out var prevFormula))
            {
                vm.CantidadFormula = prevFormula;
            }
            parent.Partidas.Add(vm);
        }

        ApplyFilter();
    }

    public void ApplyFilter()
    {
        parent.UpdateFilterCounts();
        parent.FilteredPartidas.Clear();
        // The text filter is a trimmed, case-insensitive substring match on Descripcion or Codigo.
        var filter = (parent.PartidaFilter ?? "").Trim().ToLowerInvariant();
        var statusFilter = parent.PartidaStatusFilter;

        // Paso 0: determinar partidas hoja que pasan el filtro
        var pasaPartidas = new HashSet<PartidaListItemVm>();
        foreach (var p in parent.Partidas)
        {
            if (!p.EsPartida) continue;
            if (!(string.IsNullOrEmpty(filter) || p.Descripcion.Contains(filter, StringComparison.OrdinalIgnoreCase) || p.Codigo.Contains(filter, StringComparison.OrdinalIgnoreCase)))
                continue;
            // A partida is ready when it is excluded from takeoff, or when it has takeoff with no
            // issues and no missing global valuation; UpdateFilterCounts uses the same test, so
            // the counters agree with the Listas/Pendientes filter.
            var isOk = p.ExcluidoCubicacion || (p.TieneCubicacion && !p.HasIssues && !p.SinValorizacionGlobal);
            var pasaStatus = statusFilter switch
            {
                CubicacionStatusFilterMode.Listas    => isOk,
                CubicacionStatusFilterMode.Pendientes => !isOk,
                _ => true
            };
            if (pasaStatus)
                pasaPartidas.Add(p);
        }

        // Paso 1: incluir ancestros cuando no hay filtros, cuando el query coincide con el
        // título/código del ancestro o cuando tienen descendientes que pasan el filtro
        for (var i = 0; i < parent.Partidas.Count; i++)
        {
            var p = parent.Partidas[i];

            if (p.EsPartida)
            {
                if (pasaPartidas.Contains(p))
                    parent.FilteredPartidas.Add(p);
                continue;
            }

            if (statusFilter == CubicacionStatusFilterMode.Todos && string.IsNullOrEmpty(filter))
            {
                parent.FilteredPartidas.Add(p);
                continue;
            }

            var coincideAncestro = !string.IsNullOrEmpty(filter)
                && (p.Descripcion.Contains(filter, StringComparison.OrdinalIgnoreCase)
                    || p.Codigo.Contains(filter, StringComparison.OrdinalIgnoreCase));
            bool tieneChildrenQuePasan = false;

            var myLevel = GetWbsLevel(p.Codigo);
            // Scans forward from the heading: deeper headings are passed over, and the first
            // heading at the same or a shallower level ends the section. Any passing partida in
            // between keeps the heading. For heading 1.2 (level 2), the scan continues through
            // 1.2.1 and stops at 1.3 or 2, which assumes the list order follows the hierarchy.
            for (var j = i + 1; j < parent.Partidas.Count; j++)
            {
                var next = parent.Partidas[j];
                if (!next.EsPartida)
                {
                    if (GetWbsLevel(next.Codigo) <= myLevel) break;
                    continue;
                }
                if (pasaPartidas.Contains(next))
                {
                    tieneChildrenQuePasan = true;
                    break;
                }
            }

            if (coincideAncestro || tieneChildrenQuePasan)
                parent.FilteredPartidas.Add(p);
        }

        // When the selection is missing or filtered out, the first visible non-excluded partida is
        // chosen, then any visible partida; if none is visible, the selection is left as it is.
        if (parent.SelectedPartida is null || !parent.FilteredPartidas.Contains(parent.SelectedPartida))
        {
            var first = parent.FilteredPartidas.FirstOrDefault(p => p.EsPartida && !p.ExcluidoCubicacion)
                        ?? parent.FilteredPartidas.FirstOrDefault(p => p.EsPartida);
            if (first is not null) parent.SelectPartida(first);
        }
    }

    public void UpdateFilterCounts()
    {
        var total = parent.Partidas.Count(p => p.EsPartida);
        var listas = parent.Partidas.Count(p => p.EsPartida && (p.ExcluidoCubicacion || (p.TieneCubicacion && !p.HasIssues && !p.SinValorizacionGlobal)));
        // Pendientes is total minus listas, floored at zero.
        var pendientes = Math.Max(0, total - listas);
        parent.TotalPartidasCount = total;
        parent.ListasPartidasCount = listas;
        parent.PendientesPartidasCount = pendientes;
        parent.NotifyFilterCountsChanged();
    }

    /// <summary>
    /// The level is the number of dots plus one, so "3" gives 1 and "3.2.1" gives 3; a blank code
    /// counts as level 1.
    /// </summary>
    private static int GetWbsLevel(string? codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo)) return 1;
        return codigo.Count(c => c == '.') + 1;
    }

    public void SelectFirstPartida()
    {
        var first = parent.Partidas.FirstOrDefault(p => p.EsPartida && !p.ExcluidoCubicacion)
                    ?? parent.Partidas.FirstOrDefault(p => p.EsPartida);
        if (first is not null) parent.SelectPartida(first);
    }

    public void SelectPartida(PartidaListItemVm partida)
    {
        parent.SelectedPartida = partida;
        // Selecting the partida that the pending navigation points to clears that navigation;
        // selecting any other partida leaves it pending.
        if (session.PendingTakeoffNavigation is not null
            && string.Equals(session.PendingTakeoffNavigation.ItemId, partida.Id, StringComparison.OrdinalIgnoreCase))
        {
            session.PendingTakeoffNavigation = null;
        }
    }

    public void LoadCubicacionRows()
    {
        // The selected row's Id is saved before Rows is cleared so the same row can be reselected
        // at the end.
        var keepRowId = parent.SelectedRow?.Id;
        parent.Rows.Clear();
        parent.SelectedRow = null;
        parent.NotifyCubicacionSummaryChanged();
        var partida = parent.SelectedPartida;
        // A title or no selection leaves Rows empty, but the empty state and totals are still
        // refreshed.
        if (partida is null || !partida.EsPartida)
        {
            parent.NotifyIsEmptyChanged();
            parent.ScheduleRefreshTotals();
            return;
        }

        parent.HasPendingUndoForEdit = false;

        // The index is built once and shared by the recalculation and the row lookup below.
        var itemIndex = CubicacionItemIndex.Build(session.Cubicacion);
        var itemId = partida.Id ?? "";
        // For more than 100 rows, IsLoading is set first, and an empty Invoke at Render priority
        // lets the dispatcher process pending render work so the loading state can appear before
        // the synchronous load runs.
        if (itemIndex.TryGetValue(itemId, out var itemRows) && itemRows.Count > 100)
        {
            parent.IsLoading = true;
            System.Windows.Application.Current?.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        }

        querySvc.RecalculateForItem(session, itemId, itemIndex);
        foreach (var r in cubSvc.GetRowsForItem(itemIndex, itemId))
        {
            // A missing category is taken from the material with the same code, matched
            // case-insensitively; this is a linear search over Materiales for each row.
            if (string.IsNullOrWhiteSpace(r.Categoria) && !string.IsNullOrWhiteSpace(r.Codigo))
            {
                var mat = session.Materiales.FirstOrDefault(m => string.Equals(m.Codigo, r.Codigo, StringComparison.OrdinalIgnoreCase));
                if (mat is not null && !string.IsNullOrWhiteSpace(mat.Categoria)) r.Categoria = mat.Categoria;
            }

            var vm = parent.CreateRowVm(r);
            parent.InitializeSectorRow(vm);
            parent.Rows.Add(vm);
        }
        // Pads Rows to at least eight with blank MAT rows in area General, each with a new GUID id
        // bound to this item.
        while (parent.Rows.Count < 8)
        {
            var row = new CubicacionRow
            {
                Id = Guid.NewGuid().ToString("N"),
                ItemId = itemId,
                Tipo = "MAT",
                Area = "General"
            };
            var emptyRow = parent.CreateRowVm(row, false);
            parent.InitializeSectorRow(emptyRow);
            parent.Rows.Add(emptyRow);
        }

        parent.RepairSlaveZones();
        parent.ValidateRows();
        parent.IsLoading = false;   // reset loading flag before notifying UI
        parent.NotifyIsEmptyChanged();
        parent.NotifyCubicacionSummaryChanged();
        parent.ScheduleRefreshTotals();
        parent.UpdatePartidaCount(partida);

        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        parent.RefreshSectorWindow();
        parent.RefreshRowNumbers();
        // The previous row is reselected by Id; otherwise the first session-backed row is chosen,
        // then the first row of any kind.
        parent.SelectedRow = parent.Rows.FirstOrDefault(r => string.Equals(r.Id, keepRowId, StringComparison.Ordinal))
                             ?? parent.Rows.FirstOrDefault(r => r.IsSessionBacked)
                             ?? parent.Rows.FirstOrDefault();
    }
}
