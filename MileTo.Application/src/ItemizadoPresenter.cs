/*
 * Sits between the itemizado screen and the project session, reading and changing the session's
 * itemizado, cubicacion, APU and quantity-header collections through injected services. Import and
 * paste calls only parse input into an ItemizadoImportPlan and leave the session untouched. A
 * caller applies such rows afterwards with CommitReplace. Each change runs in the same order:
 * EnsureWritable with an action label, then the service call on the live collections, then removal
 * of dependent cubicacion or APU data where rows disappear, and finally MarkDirty with every scope
 * that was touched. The confirmation-message builders only format text and change nothing.
 */
using System.Linq;

namespace MileTo;

/// <summary>Agrega subservicios de Itemizado y delega en casos de uso / gestor de sesión.</summary>
public sealed class ItemizadoPresenter
{
    /// <summary>
    /// The constructor rejects a null record but does not check the individual services inside it.
    /// </summary>
    private readonly ItemizadoPresenterServices _services;
    /// <summary>
    /// Shared, live project state: every read and change in this class goes straight to its
    /// collections, so results reflect the session at the moment of the call.
    /// </summary>
    private readonly BudgetProjectSession _session;

    public ItemizadoPresenter(ItemizadoPresenterServices services, BudgetProjectSession session)
    {
        _services = services ?? throw new System.ArgumentNullException(nameof(services));
        _session = session ?? throw new System.ArgumentNullException(nameof(session));
    }

    /// <summary>
    /// The grid gets the session's own itemizado list, not a copy, alongside a completion summary
    /// computed against the current cubicacion.
    /// </summary>
    public ItemizadoGridState BuildGridState()
    {
        var list = _session.Itemizado;
        var summary = _services.PartidaCompletion.Build(list, _session.Cubicacion);
        return new ItemizadoGridState(list, summary);
    }

    /// <summary>
    /// Recomputed on each call; budget settings are rebuilt from ProjectInfo every time, so changed
    /// project info is picked up on the next call.
    /// </summary>
    public CostBreakdown BuildCostBreakdown() =>
        _services.BudgetCalculation.CalculateBudget(
            _session.Cubicacion,
            BudgetSettings.FromProject(_session.ProjectInfo),
            _session.Apus,
            _session.Itemizado);

    public System.Collections.Generic.IReadOnlyList<ExcelSheetSummary> InspectWorksheets(string filePath) =>
        _services.ItemizadoSpreadsheet.InspectWorksheets(filePath);

    public (ItemizadoImportPlan Plan, string? Error) TryBuildImportPlan(
        string filePath,
        string? sheetName = null,
        string actionLabel = "Importar itemizado")
    {
        // A null or blank sheet name reads the first worksheet; any other name is passed to
        // ReadWorksheet as given, without trimming.
        var table = string.IsNullOrWhiteSpace(sheetName)
            ? _services.ItemizadoSpreadsheet.ReadFirstWorksheet(filePath)
            : _services.ItemizadoSpreadsheet.ReadWorksheet(filePath, sheetName);
        return TryBuildImportPlanFromTable(table, actionLabel);
    }

    public (ItemizadoImportPlan Plan, string? Error) TryBuildImportPlanFromTable(
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<string>> table,
        string actionLabel = "Importar itemizado")
    {
        // Each row becomes a List<string> and the table a list of those, the shape handed to the
        // import use case.
        var list = table.Select(row => row.ToList()).ToList();
        var result = _services.ImportItemizado.Execute(list);
        // Any non-blank error wins: Plan is then null despite its non-nullable type, so callers
        // must check Error before touching Plan; a whitespace-only error counts as success.
        if (!string.IsNullOrWhiteSpace(result.Error))
            return (null!, result.Error);

        return (BuildImportPlan(result.Rows, actionLabel), null);
    }

    /// <summary>Construye el plan aplicando un mapeo de columnas y fila de inicio definidos en una hoja.</summary>
    public (ItemizadoImportPlan Plan, string? Error) TryBuildImportPlanWithMapping(
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<string>> table,
        int headerRow, int cItem, int cDesc, int cUnidad, int cCant, int dataStartRow,
        string actionLabel = "Importar itemizado")
    {
        var list = table.Select(row => row.ToList()).ToList();
        // Same flow as the automatic import, but the header row, column positions and data start
        // row come from the caller; how they are indexed is up to the use case.
        var result = _services.ImportItemizado.Execute(list, headerRow, cItem, cDesc, cUnidad, cCant, dataStartRow);
        if (!string.IsNullOrWhiteSpace(result.Error))
            return (null!, result.Error);

        return (BuildImportPlan(result.Rows, actionLabel), null);
    }

    public (PegarItemizadoResult PasteResult, ItemizadoImportPlan? Plan) TryBuildPastePlan(string? clipboardText)
    {
        var pasteResult = _services.PasteItemizado.Execute(clipboardText);
        // With no parsed rows there is no plan, yet the paste result is still returned so the
        // caller can report what was read.
        if (pasteResult.Rows.Count == 0)
            return (pasteResult, null);

        var plan = BuildImportPlan(pasteResult.Rows, "Pegar itemizado");
        return (pasteResult, plan);
    }

    /// <summary>Reemplaza el itemizado completo.</summary>
    public void CommitReplace(System.Collections.Generic.IReadOnlyList<ItemizadoRow> rows)
    {
        // The writability check runs before anything is cleared. All APUs are dropped, not only
        // those of replaced rows, composition layers are cleared after the replace, and all four
        // dirty scopes are marked because every collection changed.
        _session.EnsureWritable("reemplazar el itemizado");
        _session.ClearAllApus();
        _services.Itemizado.ReplaceAll(_session.Itemizado, _session.Cubicacion, _session.QtyHeadersByItem, rows);
        _session.ClearCubicacionCompositionLayers();
        _session.MarkDirty(ProjectDirtyScope.Itemizado, ProjectDirtyScope.Cubicacion, ProjectDirtyScope.QtyHeaders, ProjectDirtyScope.Apu);
    }

    public string BuildReplaceConfirmationMessage(int currentRowCount, string actionLabel)
    {
        // Null collections count as zero; for example 1200 cubicacion rows and no APUs give a
        // single impact line with "1,200" (separator per current culture), while zero of both
        // leaves impactText empty; currentRowCount comes from the caller, not the session.
        int cubCount = _session.Cubicacion?.Count ?? 0;
        int apuCount = _session.Apus?.Count ?? 0;
        var impact = new System.Collections.Generic.List<string>();
        if (cubCount > 0)
            impact.Add($"• {cubCount:N0} mediciones de cubicación");
        if (apuCount > 0)
            impact.Add($"• {apuCount:N0} análisis de precios unitarios (APU)");
        string impactText = impact.Count > 0
            ? "\n\nEsta operación eliminará definitivamente:\n" + string.Join("\n", impact)
            : "";
        return $"Esto reemplazará el itemizado actual ({currentRowCount:N0} filas).{impactText}\n\nSe creará un punto de restauración automático (Deshacer / Ctrl+Z).\n\n¿Desea continuar?";
    }

    public string BuildDeleteConfirmationMessage(string description, int affectedRows)
    {
        // Zero, one or a negative count all use the wording without a number.
        return affectedRows <= 1
            ? $"¿Eliminar?\n\nSe eliminarán también cubicación y APU asociados.\n\n{description}"
            : $"¿Eliminar {affectedRows:N0} filas?\n\nSe eliminarán también cubicación y APU asociados.\n\n{description}";
    }

    public string BuildClearConfirmationMessage(int rowCount) =>
        $"¿Vaciar todo el itemizado ({rowCount:N0} filas)?\n\nEsto también eliminará la cubicación y los APU asociados.";

    /// <summary>
    /// Adding, titling, moving and duplicating mark only the Itemizado scope, since these service
    /// calls receive only the itemizado list.
    /// </summary>
    public ItemizadoMutationResult AddBelow(int selectedIndex, string desc, string unidad)
    {
        _session.EnsureWritable("agregar una fila al itemizado");
        var result = _services.Itemizado.AddBelow(_session.Itemizado, selectedIndex, desc, unidad);
        _session.MarkDirty(ProjectDirtyScope.Itemizado);
        return result;
    }

    public ItemizadoMutationResult AddTitle(int selectedIndex = -1)
    {
        _session.EnsureWritable("agregar un título al itemizado");
        var result = _services.Itemizado.AddTitle(_session.Itemizado, selectedIndex);
        _session.MarkDirty(ProjectDirtyScope.Itemizado);
        return result;
    }

    public ItemizadoMutationResult Move(int selectedIndex, int direction)
    {
        _session.EnsureWritable("mover filas del itemizado");
        var result = _services.Itemizado.Move(_session.Itemizado, selectedIndex, direction);
        _session.MarkDirty(ProjectDirtyScope.Itemizado);
        return result;
    }

    public ItemizadoMutationResult DeleteAt(int selectedIndex)
    {
        _session.EnsureWritable("eliminar filas del itemizado");
        // RemovedItemIds is only known after the service call, so APUs and cubicacion for those
        // ids are removed afterwards and this order cannot be swapped.
        var result = _services.Itemizado.DeleteAt(_session.Itemizado, _session.Cubicacion, _session.QtyHeadersByItem, selectedIndex);
        _session.RemoveApusForItemIds(result.RemovedItemIds);
        _session.RemoveCubicacionForItemIds(result.RemovedItemIds);
        _session.MarkDirty(ProjectDirtyScope.Itemizado, ProjectDirtyScope.Cubicacion, ProjectDirtyScope.QtyHeaders, ProjectDirtyScope.Apu);
        return result;
    }

    public ItemizadoMutationResult DuplicateAt(int selectedIndex)
    {
        _session.EnsureWritable("duplicar filas del itemizado");
        var result = _services.Itemizado.DuplicateAt(_session.Itemizado, selectedIndex);
        _session.MarkDirty(ProjectDirtyScope.Itemizado);
        return result;
    }

    public void ClearAll()
    {
        _session.EnsureWritable("vaciar el itemizado");
        // Unlike CommitReplace, the service clears rows first and APUs after; both end with the
        // same four dirty scopes.
        _services.Itemizado.Clear(_session.Itemizado, _session.Cubicacion, _session.QtyHeadersByItem);
        _session.ClearAllApus();
        _session.ClearCubicacionCompositionLayers();
        _session.MarkDirty(ProjectDirtyScope.Itemizado, ProjectDirtyScope.Cubicacion, ProjectDirtyScope.QtyHeaders, ProjectDirtyScope.Apu);
    }

    public void ApplyAssistedPartida(int rowIndex, string code, string description, string unit)
    {
        _session.EnsureWritable("asistir una partida del itemizado");
        // rowIndex is passed through unchecked; range handling is left to the service.
        _services.Itemizado.ApplyAssistedPartidaDetails(_session.Itemizado, rowIndex, code, description, unit);
        _session.MarkDirty(ProjectDirtyScope.Itemizado);
    }

    public bool HasChildPartidas(string titleId)
    {
        // A blank id is treated as having no children.
        if (string.IsNullOrWhiteSpace(titleId))
            return false;
        // A non-title row other than the title counts as a child when its ParentId matches, its Id
        // begins with the title id plus a dot, or the hierarchy rule derives the title as its
        // parent. For title "3", a partida "3.1.2" matches by prefix even under a subtitle "3.1",
        // while "31" does not; a title whose only descendants are titles returns false. The prefix
        // test is case-sensitive while the others ignore case.
        return _session.Itemizado.Any(x =>
            !string.Equals(x.Id, titleId, System.StringComparison.OrdinalIgnoreCase) &&
            (!x.EsTitulo) &&
            (string.Equals(x.ParentId, titleId, System.StringComparison.OrdinalIgnoreCase) ||
             (x.Id ?? "").StartsWith(titleId + ".", System.StringComparison.Ordinal) ||
             string.Equals(ItemizadoHierarchyRules.ParentIdOf(x.Id, _session.Itemizado), titleId, System.StringComparison.OrdinalIgnoreCase)));
    }

    public bool TryPromoteLeafTitleToPartida(ItemizadoRow? item)
    {
        // A null row gives false; a row that is already a partida gives true with no write or
        // dirty mark; a title with child partidas gives false.
        if (item == null)
            return false;
        if (!item.EsTitulo)
            return true;
        if (HasChildPartidas(item.Id))
            return false;

        _session.EnsureWritable("convertir un título en partida");
        // The row passed in is changed directly, not through the service; a non-positive quantity
        // becomes 1 and a blank unit becomes "GL".
        item.EsTitulo = false;
        if (item.Cantidad <= 0)
            item.Cantidad = 1m;
        if (string.IsNullOrWhiteSpace(item.Unidad))
            item.Unidad = "GL";
        _session.MarkDirty(ProjectDirtyScope.Itemizado);
        return true;
    }

    public ItemizadoCubicacionNavigation? TryBuildCubicacionNavigation(string? itemId)
    {
        // A null itemId is compared as "", so it only matches a row whose Id is the empty string;
        // matching ignores case.
        var item = _session.Itemizado.FirstOrDefault(x =>
            string.Equals(x.Id, itemId ?? "", System.StringComparison.OrdinalIgnoreCase));
        if (item == null || item.ExcluidoCubicacion)
            return null;
        // A childless title is promoted to a partida as a side effect, which writes to the session
        // and marks it dirty; a title with child partidas yields null.
        if (item.EsTitulo && !TryPromoteLeafTitleToPartida(item))
            return null;
        var itemDescripcion = item.Descripcion ?? "";
        return new ItemizadoCubicacionNavigation(item.Id, item.Item ?? "", itemDescripcion);
    }

    public string? ValidateCubicacionNavigation(string? itemId)
    {
        // Read-only counterpart of TryBuildCubicacionNavigation: returns a user message for the
        // first failing check, or null when navigation may proceed. A childless title passes here,
        // and the exclusion check comes after the title check.
        var item = _session.Itemizado.FirstOrDefault(x =>
            string.Equals(x.Id, itemId ?? "", System.StringComparison.OrdinalIgnoreCase));
        if (item == null)
            return "Partida no encontrada.";
        if (item.EsTitulo && HasChildPartidas(item.Id))
            return "Selecciona una partida o un ítem sin subpartidas agrupadas para cubicar.";
        if (item.ExcluidoCubicacion)
        {
            // The reason is trimmed, so a whitespace-only reason gets the generic out-of-scope
            // text.
            var motivo = (item.MotivoNoCubicar ?? "").Trim();
            if (!string.IsNullOrEmpty(motivo))
                return "Esta partida está marcada como «No cubicar»: " + motivo;
            return "Esta partida está marcada como «No cubicar» (fuera de alcance).";
        }
        return null;
    }

    public int CountRows() => _session.Itemizado.Count;

    public ItemizadoRow? GetRowAt(int index)
    {
        // Out-of-range indexes, including -1, return null instead of throwing.
        if (index < 0 || index >= _session.Itemizado.Count)
            return null;
        return _session.Itemizado[index];
    }

    public int CountAffectedRows(int selectedIndex)
    {
        var row = GetRowAt(selectedIndex);
        if (row is null)
            return 0;

        // Partida: 1. Título: la propia fila más todas las filas de su rama jerárquica.
        if (!row.EsTitulo)
            return 1;

        // Only the id prefix is used here, not ParentId as in HasChildPartidas; title "2" with
        // rows "2", "2.1", "2.1.1" and "20" gives 3.
        return _session.Itemizado.Count(x =>
            string.Equals(x.Id, row.Id, System.StringComparison.OrdinalIgnoreCase) ||
            (x.Id ?? "").StartsWith(row.Id + ".", System.StringComparison.Ordinal));
    }

    private ItemizadoImportPlan BuildImportPlan(System.Collections.Generic.IReadOnlyList<ItemizadoRow> rows, string actionLabel)
    {
        // Rows are only counted and wrapped together with whether the session already has rows and
        // how many; nothing is committed.
        int itemCount = rows.Count(r => !r.EsTitulo);
        int titleCount = rows.Count(r => r.EsTitulo);
        return new ItemizadoImportPlan(rows, itemCount, titleCount, _session.Itemizado.Count > 0, _session.Itemizado.Count, actionLabel);
    }
}

/// <summary>Servicios que usa <see cref="ItemizadoPresenter"/>.</summary>
public sealed record ItemizadoPresenterServices(
    IItemizadoService Itemizado,
    IPartidaCompletionService PartidaCompletion,
    IItemizadoSpreadsheetReader ItemizadoSpreadsheet,
    ImportarItemizadoUseCase ImportItemizado,
    PegarItemizadoUseCase PasteItemizado,
    IBudgetCalculationService BudgetCalculation);
