/*
 * Edits the lines of the selected partida in the cubicación grid. It adds, inserts, duplicates,
 * moves and deletes rows, and assigns materials and prices to them. Most edits push an undo point
 * on the session first, then change session.Cubicacion, mirror the change into parent.Rows, and
 * raise the view model's dirty, count and summary notifications. The grid holds session-backed
 * rows in the order kept by CubicacionPartidaOrder, followed by padding rows that are not in the
 * session and keep at least eight visible lines. AlignVisibleRowsToPartidaOrder rebuilds that
 * layout, and RefreshRowNumbers renumbers it. A padding row joins the session only through
 * EnsureRowInSession. Prices are looked up in the project's material list first and in the price
 * bank second.
 */
using System.Linq;
using System.Text.RegularExpressions;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Líneas de cubicación y asignación de materiales.
/// </summary>
internal sealed class CubicacionRowMutationService
{
    /// <summary>
    /// View model whose Rows, selection, flags and notifications every method here reads and
    /// updates.
    /// </summary>
    private readonly CubicacionViewModel parent;
    /// <summary>
    /// Project data these methods change: the Cubicacion rows, the Materiales catalog, the
    /// Itemizado and ProjectInfo.
    /// </summary>
    private readonly BudgetProjectSession session;
    private readonly WpfUndoService undo;
    private readonly ICubicacionService cubSvc;
    private readonly CubicacionPresenter cubicacionPresenter;
    private readonly IPriceBankStore priceBankStore;

    public CubicacionRowMutationService(
        CubicacionViewModel parent,
        BudgetProjectSession session,
        WpfUndoService undo,
        ICubicacionService cubSvc,
        CubicacionPresenter cubicacionPresenter,
        IPriceBankStore priceBankStore)
    {
        this.parent = parent;
        this.session = session;
        this.undo = undo;
        this.cubSvc = cubSvc;
        this.cubicacionPresenter = cubicacionPresenter;
        this.priceBankStore = priceBankStore;
    }

    /// <summary>
    /// Only runs for an editable grid whose selected partida has EsPartida set; title items get no
    /// rows here.
    /// </summary>
    public void AddRow()
    {
        var partida = parent.SelectedPartida;
        if (!parent.CanEdit || partida is null || !partida.EsPartida) return;
        undo.PushUndoPoint(session, "Agregar recurso");
        var row = new CubicacionRow
        {
            Id = Guid.NewGuid().ToString("N"),
            ItemId = partida.Id,
            Tipo = "MAT",
            Area = "General"
        };
        // The row is written to the session before any view-model is built, so the later alignment
        // can find it by Id; int.MaxValue is the same slot InsertRow uses when it has no known
        // position.
        CubicacionPartidaOrder.InsertAtSlot(session.Cubicacion, partida.Id, row, int.MaxValue);
        var vm = parent.CreateRowVm(row, isSessionBacked: true);
        parent.InitializeSectorRow(vm);
        // The new view-model first lands after the padding rows; the alignment on the next line
        // moves it in among the session rows.
        parent.Rows.Add(vm);
        AlignVisibleRowsToPartidaOrder();
        parent.SelectedRow = vm;
        // Cleared because this method has already pushed its own undo point for the change.
        parent.HasPendingUndoForEdit = false;
        parent.MarkDirty();
        parent.NotifyIsEmptyChanged();
        parent.NotifyCubicacionSummaryChanged();
        parent.UpdatePartidaCount(partida);
        RefreshRowNumbers();
        parent.NotifyRowAdded(row.Id);
        // Re-evaluates the partida's quantity formula, since the set of rows it may depend on has
        // changed.
        parent.TryReevaluatePartidaCantidadFormula();
    }

    public void DeleteSelectedRows()
    {
        if (!parent.CanEdit) return;
        // An open cell with an uncomputable formula blocks the delete; the editor's own error is
        // shown when there is one, otherwise a generic message.
        if (!parent.TryCommitOpenCell())
        {
            WpfDialogService.Warning("Eliminar recursos", string.IsNullOrWhiteSpace(parent.OpenEditorError)
                ? "Hay una fórmula que no se puede calcular. Corríjala antes de eliminar."
                : parent.OpenEditorError);
            return;
        }
        // Uses the checked rows, or the current row when nothing is checked; empty padding rows
        // are then dropped, so an empty selection ends silently.
        var selected = parent.Rows.Where(r => r.IsSelected).ToList();
        if (selected.Count == 0 && parent.SelectedRow is not null) selected.Add(parent.SelectedRow);
        selected = selected.Where(r => r.IsSessionBacked || r.HasContent).Distinct().ToList();
        if (selected.Count == 0) return;
        var question = selected.Count == 1
            ? $"¿Eliminar el recurso '{selected[0].Descripcion}'?"
            : $"¿Eliminar {selected.Count} recursos seleccionados?";
        if (!WpfDialogService.Confirm("Eliminar recursos", question, true)) return;
        undo.PushUndoPoint(session, $"Eliminar {selected.Count} recurso(s)");
        // Runs before the rows are removed and gets only the session-backed sources. It returns
        // the rows whose quantities must be emptied because their master is going away.
        var vaciadas = CubicacionSlaveQuantityRules.ClearWithoutMaster(
            session.Cubicacion,
            parent.SelectedPartida?.Id,
            selected.Where(vm => vm.IsSessionBacked).Select(vm => vm.Source).ToList());
        // Session-backed rows are deleted through the presenter; padding rows that only hold
        // content are just removed from the grid.
        foreach (var vm in selected)
        {
            if (vm.IsSessionBacked)
                cubicacionPresenter.DeleteRows(new[] { vm.Id });
            parent.Rows.Remove(vm);
        }
        foreach (var source in vaciadas)
        {
            // Each emptied source is matched to its grid row by reference or by Id, ignoring case;
            // a source with no visible row is skipped.
            var vm = parent.Rows.FirstOrDefault(r => ReferenceEquals(r.Source, source) || string.Equals(r.Id, source.Id, StringComparison.OrdinalIgnoreCase));
            if (vm is null) continue;
            // Quantity and sector window are reset to zero, and the row's composition is synced
            // back into the session.
            vm.Cantidad = 0m;
            vm.LoadSectorWindow(0);
            vm.RefreshDisplayProperties();
            session.SyncCubicacionRowComposition(vm.Source);
            parent.ValidateRow(vm);
        }
        // Refills the grid to its minimum of eight lines after the removals.
        EnsurePaddingRows();
        parent.TryReevaluatePartidaCantidadFormula();
        // When the deleted rows included the selected one, selection moves to the first remaining
        // row, or to null if the grid is empty.
        if (parent.SelectedRow is null || selected.Contains(parent.SelectedRow))
            parent.SelectedRow = parent.Rows.FirstOrDefault();
        parent.HasPendingUndoForEdit = false;
        AlignVisibleRowsToPartidaOrder();
        parent.MarkDirty();
        parent.ScheduleRefreshTotals();
        parent.NotifyIsEmptyChanged();
        parent.NotifyCubicacionSummaryChanged();
        parent.UpdatePartidaCount(parent.SelectedPartida);
        RefreshRowNumbers();
    }

    public void DuplicateSelectedRow()
    {
        if (!parent.CanEdit) return;
        // Duplication works on one row only; a multi-row selection makes this a no-op.
        if (parent.Rows.Count(r => r.IsSelected) > 1) return;
        var selected = parent.Rows.FirstOrDefault(r => r.IsSelected) ?? parent.SelectedRow;
        var partida = parent.SelectedPartida;
        if (selected is null || partida is null) return;
        if (!selected.IsSessionBacked) return;
        // A negative position means the row is not in the partida's order, so the method leaves
        // before any undo point is pushed.
        var sessionIndex = CubicacionPartidaOrder.Position(session.Cubicacion, partida.Id, selected.Source);
        if (sessionIndex < 0) return;
        undo.PushUndoPoint(session, $"Duplicar {selected.Codigo}");
        var clone = cubSvc.CloneRowForItem(selected.Source, partida.Id);
        // The slot after the original places the clone right below it; a source at position 2
        // gives a clone at slot 3.
        CubicacionPartidaOrder.InsertAtSlot(session.Cubicacion, partida.Id, clone, sessionIndex + 1);
        var vm = parent.CreateRowVm(clone, isSessionBacked: true);
        parent.InitializeSectorRow(vm);
        parent.Rows.Add(vm);
        AlignVisibleRowsToPartidaOrder();
        parent.SelectedRow = vm;
        parent.HasPendingUndoForEdit = false;
        parent.MarkDirty();
        parent.ScheduleRefreshTotals();
        parent.NotifyCubicacionSummaryChanged();
        parent.UpdatePartidaCount(partida);
        RefreshRowNumbers();
    }

    /// <summary>Mueve la fila seleccionada dentro de su partida (direction: -1 = arriba, +1 = abajo).</summary>
    public void MoveSelectedRow(int direction)
    {
        if (!parent.CanEdit) return;
        var row = parent.SelectedRow;
        var partida = parent.SelectedPartida;
        if (row is null || partida is null) return;
        if (!row.IsSessionBacked) return;
        // The move is checked before the undo point is pushed, so a move at either end of the
        // partida leaves no undo entry.
        if (!CubicacionPartidaOrder.CanMove(session.Cubicacion, partida.Id, row.Source, direction)) return;
        undo.PushUndoPoint(session, direction < 0 ? $"Subir {row.Codigo}" : $"Bajar {row.Codigo}");
        CubicacionPartidaOrder.TryMove(session.Cubicacion, partida.Id, row.Source, direction);
        // Only session order changed, so the grid is rebuilt from it; padding rows stay at the
        // bottom.
        AlignVisibleRowsToPartidaOrder();
        parent.SelectedRow = row;
        // The right panel is reloaded because rebuilding the grid may have reset its view of the
        // row.
        parent.RightPanel.LoadRow(row);
        parent.HasPendingUndoForEdit = false;
        parent.MarkDirty();
        parent.SaveStatusText = direction < 0 ? "Fila subida dentro de la partida." : "Fila bajada dentro de la partida.";
        RefreshRowNumbers();
    }

    /// <summary>
    /// Same checks as MoveSelectedRow, without side effects; padding rows and a missing partida
    /// always give false.
    /// </summary>
    public bool CanMoveRow(int direction)
    {
        var row = parent.SelectedRow;
        var partida = parent.SelectedPartida;
        if (row is null || !row.IsSessionBacked || partida is null) return false;
        return CubicacionPartidaOrder.CanMove(session.Cubicacion, partida.Id, row.Source, direction);
    }

    /// <summary>
    /// Re-busca los precios (Mat/Mo) en el catálogo del proyecto y luego en el banco de precios
    /// global para las filas seleccionadas, y recalcula los totales.
    /// </summary>
    public void RefreshPricesForSelectedRows()
    {
        if (!parent.CanEdit) return;
        // Rows without a code cannot be priced. The current row stands in only when no checked row
        // has a code.
        var targets = parent.Rows.Where(r => r.IsSelected && !string.IsNullOrWhiteSpace(r.Codigo)).ToList();
        if (targets.Count == 0 && parent.SelectedRow is { } sel && !string.IsNullOrWhiteSpace(sel.Codigo))
            targets.Add(sel);
        if (targets.Count == 0)
        {
            ShellNotificationService.Instance.ShowWarning(
                "Actualizar precio",
                "La fila seleccionada no tiene código.");
            return;
        }
        // One undo point covers the whole batch.
        undo.PushUndoPoint(session, $"Actualizar precio de {targets.Count} recurso(s)");
        var actualizadas = 0;
        foreach (var row in targets)
        {
            // The project catalog wins over the price bank; codes are compared with
            // CodeHelper.Match.
            var mat = session.Materiales.FirstOrDefault(m => CodeHelper.Match(m.Codigo, row.Codigo))
                ?? ResolveFromPriceBank(row.Codigo);
            if (mat is null) continue;
            // MO uses the effective value from MaterialMoResolver for this project, not the raw
            // MoClp.
            row.SetPricesSilently(mat.MatClp, MaterialMoResolver.MoClpEfectiva(mat, session.ProjectInfo));
            session.SyncCubicacionRowComposition(row.Source);
            actualizadas++;
        }
        // When no code matched, the method warns and returns before totals, validation or dirty
        // state are touched.
        if (actualizadas == 0)
        {
            ShellNotificationService.Instance.ShowWarning(
                "Actualizar precio",
                "Ninguno de los códigos seleccionados se encontró en el catálogo o el banco de precios.");
            return;
        }
        parent.ScheduleRefreshTotals();
        parent.ValidateRows();
        parent.MarkDirty();
        parent.NotifyCubicacionSummaryChanged();
        ShellNotificationService.Instance.ShowSuccess(
            "Precios actualizados",
            $"{actualizadas} recurso(s) actualizados desde el catálogo.",
            actionLabel: "Deshacer",
            action: () => ShellNotificationService.RequestUndo?.Invoke());
    }

    /// <summary>
    /// Toast del creador: el material ya quedó en la lista de precios del proyecto y,
    /// si hay una línea de la cubicación seleccionada, se asigna a esa línea.
    /// </summary>
    public void AplicarMaterialCreado(string? codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo))
            return;
        // A code that is not yet in the project's Materiales list does nothing.
        var material = session.Materiales.FirstOrDefault(m => CodeHelper.Match(m.Codigo, codigo));
        if (material is null)
            return;
        // Both material indexes are dropped so the next lookup includes the newly created
        // material.
        parent.InvalidateAutocompleteMaterialIndex();
        parent.ValidationMaterialesIndex = null;
        // Without an editable partida and a selected line, the material only stays in the price
        // list and the user is told to pick a partida.
        if (!parent.CanEdit || parent.SelectedPartida?.EsPartida != true || parent.SelectedRow is null)
        {
            ShellNotificationService.Instance.ShowWarning(
                "Material creado en el proyecto",
                $"'{codigo}' quedó en la lista de precios. Selecciona una partida de la cubicación para asignarlo.");
            return;
        }
        // La línea seleccionada se captura antes de asignar el material.
        var selected = parent.SelectedRow;
        // ApplyMaterial pushes its own undo point, and the toast's Deshacer action requests that
        // undo.
        ApplyMaterial(material);
        var partida = parent.SelectedPartida?.Codigo ?? "la partida";
        ShellNotificationService.Instance.ShowSuccess(
            "Material en la cubicación",
            $"'{material.Codigo}' quedó asignado a {partida}.",
            actionLabel: "Deshacer",
            action: () => ShellNotificationService.RequestUndo?.Invoke());
        // La vista vuelve a la zona de Cubicación con esa línea.
        parent.NotifyFocusCubicacionZone(selected);
    }

    /// <summary>
    /// Botón "ir a Cubicación" de la Vista Previa: deja la expresión copiada en
    /// la casilla (columna + línea) que codifica el formulario, en la fila
    /// seleccionada. Sólo si esa fila corresponde al código indicado.
    /// </summary>
    public void AplicarCasillaDeCubicacion(string? codigo, int offset, string cantidad)
    {
        var row = parent.SelectedRow;
        if (!parent.CanEdit || row is null || string.IsNullOrWhiteSpace(cantidad))
            return;
        // An empty code skips the match; a given code must match the selected row or nothing is
        // written.
        if (!string.IsNullOrWhiteSpace(codigo) && !CodeHelper.Match(row.Codigo, codigo))
            return;
        // No undo point is pushed here. The pending-edit flag is set instead, unlike the other
        // mutations, which clear it after pushing.
        parent.HasPendingUndoForEdit = true;
        parent.SetSectorExpressionDirect(row, offset, cantidad);
        row.RefreshDisplayProperties();
        parent.RightPanel.LoadRow(row);
    }

    /// <summary>
    /// Assigns a material to the selected line, moving a padding line into the session first when
    /// needed.
    /// </summary>
    public void ApplyMaterial(MaterialRow material)
    {
        if (!parent.CanEdit || material is null || parent.SelectedRow is null)
            return;
        undo.PushUndoPoint(session, $"Asignar material {material.Codigo}");
        // The row must be in the session before cubSvc changes its source, or the change would not
        // be part of the project.
        EnsureRowInSession(parent.SelectedRow);
        // A material taken from the price bank is copied into the project catalog when its code is
        // not there yet.
        EnsureMaterialInProjectCatalog(material);
        // Prices are converted with the row's own UF value and the project info.
        cubSvc.ApplyMaterial(parent.SelectedRow.Source, material, parent.SelectedRow.ValorUfClp, session.ProjectInfo);
        parent.SelectedRow.Codigo = material.Codigo;
        parent.SelectedRow.Descripcion = material.Descripcion;
        parent.SelectedRow.Unidad = material.Unidad;
        parent.SelectedRow.Categoria = material.Categoria;
        parent.SelectedRow.RefreshDisplayProperties();
        // Tipo becomes EQ when the category is "Equipo" in any letter case, otherwise MAT.
        parent.SelectedRow.Tipo = string.Equals(material.Categoria, "Equipo", StringComparison.OrdinalIgnoreCase) ? "EQ" : "MAT";
        parent.AutocompleteVisible = false;
        parent.RightPanel.LoadRow(parent.SelectedRow);
        parent.ScheduleRefreshTotals();
        parent.ValidateRow(parent.SelectedRow);
        parent.MarkDirty();
        parent.NotifyCubicacionSummaryChanged();
        parent.TryReevaluatePartidaCantidadFormula(markDirty: true);
        // Composition is synced last, after the row's fields and the partida formula are updated.
        session.SyncCubicacionRowComposition(parent.SelectedRow.Source);
    }

    /// <summary>
    /// Promotes a padding row into the session at the slot matching its place among the session
    /// rows shown above it.
    /// </summary>
    public void EnsureRowInSession(CubicacionRowVm row)
    {
        if (row.IsSessionBacked) return;
        // The slot counts the session-backed rows above it. For example, grid [S, S, P, target]
        // gives insertIndex 2.
        var rowIndex = parent.Rows.IndexOf(row);
        var insertIndex = 0;
        for (var i = 0; i < rowIndex; i++)
        {
            if (parent.Rows[i].IsSessionBacked) insertIndex++;
        }
        CubicacionPartidaOrder.InsertAtSlot(session.Cubicacion, row.Source.ItemId, row.Source, insertIndex);
        row.IsSessionBacked = true;
        // A row without ItemId is inserted but leaves the itemizado untouched.
        if (string.IsNullOrWhiteSpace(row.Source.ItemId)) return;
        var masterRow = session.Itemizado.FirstOrDefault(x => string.Equals(x.Id, row.Source.ItemId, StringComparison.OrdinalIgnoreCase));
        // When the row's itemizado item is a title, it is turned into a partida. A quantity of
        // zero or less becomes 1, an empty unit becomes "GL", and the Itemizado scope is marked
        // dirty.
        if (masterRow is not { EsTitulo: true }) return;
        masterRow.EsTitulo = false;
        if (masterRow.Cantidad <= 0m) masterRow.Cantidad = 1m;
        if (string.IsNullOrWhiteSpace(masterRow.Unidad)) masterRow.Unidad = "GL";
        session.MarkDirty(ProjectDirtyScope.Itemizado);
    }

    /// <summary>
    /// Fills a row's blank fields and prices from the project catalog, with the price bank
    /// overriding the project's prices when they differ.
    /// </summary>
    public void TryAutoResolveFromPriceBank(CubicacionRowVm row)
    {
        if (string.IsNullOrWhiteSpace(row.Codigo)) return;
        // matched stays null when the project has no material with this code.
        parent.GetValidationMaterialesIndex().TryGetValue(row.Codigo, out var matched);
        var fromBank = ResolveFromPriceBank(row.Codigo);
        // If the bank has an entry and the project has none, the bank entry is added to the
        // catalog and then goes through the common fill below.
        if (fromBank is not null)
        {
            if (matched is null)
            {
                matched = fromBank;
                EnsureMaterialInProjectCatalog(matched);
            }
            else if (matched.MatClp != fromBank.MatClp
                || matched.MoClp != fromBank.MoClp
                || !string.Equals(matched.MoFormulaTipo, fromBank.MoFormulaTipo, StringComparison.OrdinalIgnoreCase)
                || matched.MoFactorBase != fromBank.MoFactorBase
                || matched.MoPorcentajeMaterial != fromBank.MoPorcentajeMaterial)
            {
                matched.MatClp = fromBank.MatClp;
                matched.MoClp = fromBank.MoClp;
                matched.MoFactorBase = fromBank.MoFactorBase;
                matched.MoFormulaTipo = fromBank.MoFormulaTipo;
                matched.MoPorcentajeMaterial = fromBank.MoPorcentajeMaterial;
                matched.FechaPrecio = fromBank.FechaPrecio;
                matched.Proveedor = fromBank.Proveedor;
                matched.MonedaPrecio = fromBank.MonedaPrecio;
                // The UF prices are recomputed with the project's current UF value after the CLP
                // fields change.
                matched.RecalcularUf(session.ProjectInfo.ValorUfClp);
                session.MarkDirty(ProjectDirtyScope.Materiales);
                if (string.IsNullOrWhiteSpace(row.Descripcion)) row.Descripcion = matched.Descripcion;
                if (string.IsNullOrWhiteSpace(row.Unidad)) row.Unidad = matched.Unidad;
                if (string.IsNullOrWhiteSpace(row.Categoria) && !string.IsNullOrWhiteSpace(matched.Categoria))
                    row.Categoria = matched.Categoria;
                row.SetPricesSilently(matched.MatClp, MaterialMoResolver.MoClpEfectiva(matched, session.ProjectInfo));
                return;
            }
        }

        // No code match in either the project or the bank leaves the row unchanged.
        if (matched is null)
            return;

        if (string.IsNullOrWhiteSpace(row.Descripcion)) row.Descripcion = matched.Descripcion;
        if (string.IsNullOrWhiteSpace(row.Unidad)) row.Unidad = matched.Unidad;
        if (string.IsNullOrWhiteSpace(row.Categoria) && !string.IsNullOrWhiteSpace(matched.Categoria))
            row.Categoria = matched.Categoria;

        // A nonzero row price is kept and only a zero is filled. For example, row MatClp 0 with
        // catalog 1500 gives 1500, while row MatClp 1200 stays 1200.
        var mat = row.MatClp == 0m ? matched.MatClp : row.MatClp;
        var mo = row.MoClp == 0m ? MaterialMoResolver.MoClpEfectiva(matched, session.ProjectInfo) : row.MoClp;
        row.SetPricesSilently(mat, mo);
    }

    private MaterialRow? ResolveFromPriceBank(string codigo)
    {
        // Returns null when the bank has no entry for the code; otherwise the entry is converted
        // to a MaterialRow.
        var bankEntry = priceBankStore.GetByCodigo(codigo);
        return bankEntry is null ? null : CubicacionViewModel.FromBankEntry(bankEntry);
    }

    private void EnsureMaterialInProjectCatalog(MaterialRow material)
    {
        // Presence is checked through the validation index keyed by code, not by scanning
        // Materiales.
        if (parent.GetValidationMaterialesIndex().ContainsKey(material.Codigo))
            return;
        session.Materiales.Add(material);
        session.MarkDirty(ProjectDirtyScope.Materiales);
        // Both caches are cleared so they rebuild with the added material.
        parent.InvalidateAutocompleteMaterialIndex();
        parent.ValidationMaterialesIndex = null;
    }

    public void InsertRow()
    {
        var partida = parent.SelectedPartida;
        if (!parent.CanEdit || partida is null || !partida.EsPartida) return;
        var selected = parent.SelectedRow;
        // With no selected row, inserting falls back to appending at the end.
        if (selected is null) { AddRow(); return; }
        undo.PushUndoPoint(session, "Insertar recurso");
        var row = new CubicacionRow
        {
            Id = Guid.NewGuid().ToString("N"),
            ItemId = partida.Id,
            Tipo = "MAT",
            Area = "General"
        };
        // The new row takes the selected row's own slot, while DuplicateSelectedRow uses the next
        // one. A padding selection or unknown position sends it to the end.
        var sessionIndex = selected.IsSessionBacked
            ? CubicacionPartidaOrder.Position(session.Cubicacion, partida.Id, selected.Source)
            : int.MaxValue;
        if (sessionIndex < 0) sessionIndex = int.MaxValue;
        CubicacionPartidaOrder.InsertAtSlot(session.Cubicacion, partida.Id, row, sessionIndex);
        var vm = parent.CreateRowVm(row, isSessionBacked: true);
        parent.InitializeSectorRow(vm);
        parent.Rows.Add(vm);
        AlignVisibleRowsToPartidaOrder();
        parent.SelectedRow = vm;
        parent.HasPendingUndoForEdit = false;
        parent.MarkDirty();
        parent.NotifyIsEmptyChanged();
        parent.NotifyCubicacionSummaryChanged();
        parent.UpdatePartidaCount(partida);
        RefreshRowNumbers();
    }

    /// <summary>
    /// Rebuilds parent.Rows as the partida's session rows in session order, followed by the padding
    /// rows.
    /// </summary>
    public void AlignVisibleRowsToPartidaOrder()
    {
        var partida = parent.SelectedPartida;
        if (partida is null || !partida.EsPartida) return;
        var selected = parent.SelectedRow;
        var ordered = CubicacionItemIndex.FilterRows(session.Cubicacion, partida.Id);
        // Fast path: the grid already starts with the session rows in order, and there are no
        // extra session-backed rows.
        var alreadyInSyncOrder = true;
        var verifyIdx = 0;
        foreach (var cRow in ordered)
        {
            if (verifyIdx >= parent.Rows.Count ||
                !string.Equals(parent.Rows[verifyIdx].Id, cRow.Id, StringComparison.OrdinalIgnoreCase))
            {
                alreadyInSyncOrder = false;
                break;
            }
            verifyIdx++;
        }
        // verifyIdx equals the number of ordered rows here, so matching the session-backed count
        // proves there are no stale session rows in the grid.
        if (alreadyInSyncOrder && verifyIdx == parent.Rows.Count(r => r.IsSessionBacked))
        {
            EnsurePaddingRows();
            if (selected is not null && parent.Rows.Contains(selected))
                parent.SelectedRow = selected;
            return;
        }

        // Existing view-models are reused by Id, ignoring case, so their edit state survives the
        // rebuild. Rows without an Id or not in the session are kept as padding.
        var vmBySessionId = new Dictionary<string, CubicacionRowVm>(StringComparer.OrdinalIgnoreCase);
        var paddingVms = new List<CubicacionRowVm>();
        foreach (var vm in parent.Rows)
        {
            if (vm.IsSessionBacked && !string.IsNullOrWhiteSpace(vm.Id))
                vmBySessionId[vm.Id!] = vm;
            else
                paddingVms.Add(vm);
        }

        // Session-backed view-models that are no longer in the ordered list are not re-added.
        parent.Rows.Clear();
        foreach (var cRow in ordered)
        {
            if (!vmBySessionId.TryGetValue(cRow.Id ?? "", out var vm))
            {
                // A session row with no view-model yet gets a new session-backed one.
                vm = parent.CreateRowVm(cRow, isSessionBacked: true);
                parent.InitializeSectorRow(vm);
            }
            parent.Rows.Add(vm);
        }

        foreach (var pad in paddingVms)
            parent.Rows.Add(pad);

        EnsurePaddingRows();
        // Selection is restored because clearing the collection may have reset it.
        if (selected is not null && parent.Rows.Contains(selected))
            parent.SelectedRow = selected;
    }

    private void EnsurePaddingRows()
    {
        var partida = parent.SelectedPartida;
        if (partida is null || !partida.EsPartida) return;
        // Tops the grid up to eight rows with blank MAT padding rows outside the session. For
        // example, 3 session rows get 5 padding rows.
        while (parent.Rows.Count < 8)
        {
            var row = new CubicacionRow
            {
                Id = Guid.NewGuid().ToString("N"),
                ItemId = partida.Id,
                Tipo = "MAT",
                Area = "General"
            };
            var vm = parent.CreateRowVm(row, isSessionBacked: false);
            parent.InitializeSectorRow(vm);
            parent.Rows.Add(vm);
        }
        RefreshRowNumbers();
    }

    /// <summary>
    /// Numbers every visible row from 1, padding included, in current grid order.
    /// </summary>
    public void RefreshRowNumbers()
    {
        var index = 1;
        foreach (var row in parent.Rows)
            row.RowNumber = index++;
    }
}
