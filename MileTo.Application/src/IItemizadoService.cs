/*
 * Declares the operations on a budget's item list of titles and partidas: filtering rows for the
 * cubicacion view, counting, and in-place edits. Mutating members change the List they are given
 * and return the row index to select next. DeleteAt, Clear and ReplaceAll also take the cubicacion
 * rows and the per-item quantity headers, so those stay in step with the items. ItemizadoService
 * implements it.
 */
#nullable enable
using System.Collections.Generic;

namespace MileTo;

public interface IItemizadoService
{
    IReadOnlyList<ItemizadoTreeRow> FilterForCubicacion(IEnumerable<ItemizadoRow> itemizado, string? filter, string? itemFilter);
    int CountPartidas(IEnumerable<ItemizadoRow> itemizado);
    int CountTitulos(IEnumerable<ItemizadoRow> itemizado);
    string FirstEditableItemId(IEnumerable<ItemizadoRow> itemizado);
    ItemizadoMutationResult AddBelow(List<ItemizadoRow> itemizado, int selectedIndex, string desc, string unidad);
    /// <summary>
    /// A selectedIndex of -1 means no selection; ItemizadoService then appends the new title at the
    /// end.
    /// </summary>
    ItemizadoMutationResult AddTitle(List<ItemizadoRow> itemizado, int selectedIndex = -1);
    ItemizadoMutationResult Move(List<ItemizadoRow> itemizado, int selectedIndex, int direction);
    ItemizadoMutationResult DuplicateAt(List<ItemizadoRow> itemizado, int selectedIndex);
    ItemizadoMutationResult DeleteAt(
        List<ItemizadoRow> itemizado,
        List<CubicacionRow> cubicacion,
        Dictionary<string, string[]> qtyHeadersByItem,
        int selectedIndex);

    void Clear(List<ItemizadoRow> itemizado, List<CubicacionRow> cubicacion, Dictionary<string, string[]> qtyHeadersByItem);
    void ReplaceAll(
        List<ItemizadoRow> itemizado,
        List<CubicacionRow> cubicacion,
        Dictionary<string, string[]> qtyHeadersByItem,
        IEnumerable<ItemizadoRow> newRows);
    void SyncEditableRows(List<ItemizadoRow> itemizado, IReadOnlyList<ItemizadoEditableCell> cells);
    void ApplyAssistedPartidaDetails(List<ItemizadoRow> itemizado, int rowIndex, string code, string description, string unit);
    /// <summary>
    /// When rows is omitted, the parent is derived from the id alone.
    /// </summary>
    string ParentOf(string id, IReadOnlyList<ItemizadoRow>? rows = null);
    string NextChildId(IEnumerable<ItemizadoRow> itemizado, string parent);
}
