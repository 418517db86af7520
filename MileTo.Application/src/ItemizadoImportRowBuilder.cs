/*
 * Builds hierarchical ids for imported rows. A title row gets a canonical "N.0" id and becomes the
 * current parent, and each later non-title row gets "parent.00001"-style ids in sequence. The ref
 * parameters carry this state from one call to the next, so rows must be appended in table order.
 */
using System.Collections.Generic;
using MileTo;

namespace MileTo;

internal static class ItemizadoImportRowBuilder
{
    internal static void AppendRow(
        List<ItemizadoRow> rows,
        string itemCode, string desc, string unidad, decimal cant, bool esTitulo,
        ref string currentParentId, ref int childSeq, ref int fallbackTitle)
    {
        string id;
        if (esTitulo)
        {
            id = ItemizadoImportParser.BuildImportedTitleId(itemCode, fallbackTitle);
            currentParentId = id;
            childSeq = 1;
            fallbackTitle++;
        }
        else
        {
            // A row that comes before any title gets a synthetic parent from the fallback counter.
            // For example, fallbackTitle 3 gives "3.0", and that row becomes "3.0.00001".
            if (string.IsNullOrWhiteSpace(currentParentId))
            {
                currentParentId = $"{fallbackTitle}.0";
                fallbackTitle++;
            }
            id = $"{currentParentId}.{childSeq:00000}";
            childSeq++;
        }

        rows.Add(new ItemizadoRow
        {
            Id = id,
            Item = itemCode,
            WBSCode = ItemizadoHierarchyRules.NormalizeIdFromItem(itemCode),
            ParentId = esTitulo ? "" : currentParentId,
            NivelJerarquico = esTitulo ? 1 : 2,
            Descripcion = desc,
            Unidad = unidad,
            CantidadOriginal = esTitulo ? 0m : ItemizadoHierarchyRules.NormalizePartidaQuantity(cant),
            Cantidad = 0m,
            EsTitulo = esTitulo
        });
    }
}
