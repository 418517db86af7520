/*
 * Deletes cubicación rows and the records tied to them across the project's lists. The rows can be
 * chosen either by row ID or for whole items. RemoveForItemIds collects resource-row IDs for the
 * given items, hands them to RemoveRowsByIds, and then drops the item-level zone quantities,
 * valuations and measurements. Both methods call EnsureLists first, so no RemoveAll below runs on
 * a null list.
 */
namespace MileTo;

/// <summary>
/// Mutaciones limpias de cubicación (recursos y / o partidas), indexadas por IDs.
/// </summary>
public sealed class CubicacionMutationService
{
    public void RemoveRowsByIds(ProjectFileData data, IReadOnlyCollection<string> rowIds)
    {
        if (data is null || rowIds is null || rowIds.Count == 0)
            return;

        // Blank IDs are dropped, and the set ignores case, so duplicates collapse and "ab" also
        // removes a row with ID "AB".
        var idSet = rowIds
            .Where(static id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (idSet.Count == 0)
            return;

        EnsureLists(data);

        // One ID set is matched against both row tables and against every field that points at a
        // row, so dependents vanish together with their row.
        data.Cubicacion.RemoveAll(r => idSet.Contains(r.Id));
        data.CubicacionRecursos.RemoveAll(r => idSet.Contains(r.Id));
        data.CubicacionZonaCantidades.RemoveAll(z => idSet.Contains(z.RecursoId));
        data.CubicacionValorizaciones.RemoveAll(v => idSet.Contains(v.RecursoId));
        // A measurement goes if the ID appears either as its cubicación row or as its resource.
        data.Mediciones.RemoveAll(m =>
            idSet.Contains(m.CubicacionRowId) || idSet.Contains(m.RecursoId));

        data.Proyecto.CubicacionCellComments ??= new List<CubicacionCellCommentRow>();
        data.Proyecto.CubicacionCellComments.RemoveAll(c => idSet.Contains(c.CubicacionRowId));
    }

    public void RemoveForItemIds(ProjectFileData data, IReadOnlyCollection<string> itemIds)
    {
        if (data is null || itemIds is null || itemIds.Count == 0)
            return;

        // Unlike row IDs, blank item IDs are not filtered out here.
        var itemIdsToRemove = itemIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (itemIdsToRemove.Count == 0)
            return;

        new CubicacionCompositionService().EnsureProject(data);
        EnsureLists(data);

        // IDs come only from CubicacionRecursos; a Cubicacion row is removed by this call only if
        // its Id equals one of them.
        var rowIdsToRemove = data.CubicacionRecursos
            .Where(r => itemIdsToRemove.Contains(r.ItemId))
            .Select(r => r.Id)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (rowIdsToRemove.Count > 0)
            RemoveRowsByIds(data, rowIdsToRemove);

        data.CubicacionZonaCantidades.RemoveAll(z => itemIdsToRemove.Contains(z.ItemId));
        data.CubicacionValorizaciones.RemoveAll(v => itemIdsToRemove.Contains(v.ItemId));
        // Only measurements without a RecursoId are removed by item here; those tied to a removed
        // resource already went in RemoveRowsByIds.
        data.Mediciones.RemoveAll(m => m.RecursoId is null && itemIdsToRemove.Contains(m.ItemId));
    }

    private static void EnsureLists(ProjectFileData data)
    {
        data.Cubicacion ??= new List<CubicacionRow>();
        data.CubicacionRecursos ??= new List<CubicacionRecursoRow>();
        data.CubicacionZonaCantidades ??= new List<CubicacionZonaCantidadRow>();
        data.CubicacionValorizaciones ??= new List<CubicacionValorizacionRow>();
        data.Mediciones ??= new List<MeasurementLineRow>();
        data.Proyecto ??= new ProjectInfoRow();
        data.Proyecto.CubicacionCellComments ??= new List<CubicacionCellCommentRow>();
    }
}
