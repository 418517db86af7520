/*
 * Turns a spreadsheet-like table of string cells into itemized rows. It can find the header rows
 * and columns itself, or use a column mapping the caller supplies. Both entry points end in
 * BuildRows, which walks the data rows top to bottom and passes each one to
 * ItemizadoImportRowBuilder, sharing numbering state across the loop. Both then apply the same
 * row-count validation.
 */
namespace MileTo;

/// <summary>
/// On success, Rows holds the data and Error is an empty string; on failure, Rows is an empty array
/// and Error holds the message. A non-empty Error is what marks a failure.
/// </summary>
public sealed record ImportarItemizadoResult(IReadOnlyList<ItemizadoRow> Rows, string Error);

public sealed class ImportarItemizadoUseCase
{
    public ImportarItemizadoResult Execute(List<List<string>> table)
    {
        if (table == null || table.Count == 0)
            return Fail("El archivo no tiene datos.");

        // A negative header index means no header row was recognised; the secondary header row is
        // used only when its index is non-negative.
        var (headerRowIdx, secondaryHeaderIdx) = ItemizadoImportParser.FindHeaderRowRange(table, "itemizado");
        if (headerRowIdx < 0)
            return Fail("No encontré encabezados válidos. La tabla debe tener columnas: ITEM, DESCRIPCIÓN, UNIDAD, CANTIDAD.");

        var row = table[headerRowIdx];
        var row2 = secondaryHeaderIdx >= 0 ? table[secondaryHeaderIdx] : null;

        // Each column is searched in both header rows against several aliases. Only the
        // description column is required below, so the other three indices may stay negative and
        // still reach BuildRows.
        int cItem = ItemizadoImportParser.FindColumn(row, row2, new[] { "ITEM", "ÍTEM", "NITEM", "NUMEROITEM", "PARTIDA" });
        int cDesc = ItemizadoImportParser.FindColumn(row, row2, new[] { "DESCRIPCION", "DESCRIPCIÓN", "DETALLE", "NOMBRE", "PARTIDADESCRIPCION" });
        int cUnidad = ItemizadoImportParser.FindColumn(row, row2, new[] { "UNIDAD", "UD", "UN", "UND", "UNID", "UNIDADES" });
        int cCant = ItemizadoImportParser.FindColumn(row, row2, new[] { "CANTIDAD", "CANT", "QTY", "CANTIDADITEM", "CANTIDADES", "NUEVASCANTIDADES" });

        if (cDesc < 0)
            return Fail("No encontré columna DESCRIPCIÓN en la tabla.");

        // The search for the first data row starts from the secondary header row when there is
        // one, otherwise from the main header row.
        int headerRow = secondaryHeaderIdx >= 0 ? secondaryHeaderIdx : headerRowIdx;
        int dataStart = ItemizadoImportParser.FindDataStartRow(table, headerRow, cItem, cDesc);
        (cUnidad, cCant) = ItemizadoImportParser.InferOptionalColumns(table, dataStart, cItem, cDesc, cUnidad, cCant);

        var rows = BuildRows(table, dataStart, cItem, cDesc, cUnidad, cCant);
        if (rows.Count == 0)
            return Fail("La tabla tiene encabezados pero no contiene filas de datos.");

        string? sizeErr = ItemizadoImportValidation.ValidateRowCount(rows.Count);
        if (sizeErr != null)
            return Fail(sizeErr);

        return new ImportarItemizadoResult(rows, "");
    }

    /// <summary>
    /// Skips header detection and relies on the caller's column indices and data start row; only
    /// the description index is checked before rows are built.
    /// </summary>
    public ImportarItemizadoResult Execute(
        List<List<string>> table,
        int headerRow,
        int cItem,
        int cDesc,
        int cUnidad,
        int cCant,
        int dataStartRow)
    {
        if (table == null || table.Count == 0)
            return Fail("El archivo no tiene datos.");
        if (cDesc < 0)
            return Fail("La columna de Descripción es requerida para la importación.");

        var rows = BuildRows(table, dataStartRow, cItem, cDesc, cUnidad, cCant);
        if (rows.Count == 0)
            return Fail("La tabla no contiene filas de datos válidas con el mapeo seleccionado.");

        string? sizeErr = ItemizadoImportValidation.ValidateRowCount(rows.Count);
        if (sizeErr != null)
            return Fail(sizeErr);

        return new ImportarItemizadoResult(rows, "");
    }

    private static List<ItemizadoRow> BuildRows(List<List<string>> table, int dataStart, int cItem, int cDesc, int cUnidad, int cCant)
    {
        var rows = new List<ItemizadoRow>();
        string lastId = "";
        int nextTitle = 1;
        int nextSub = 1;

        for (int r = dataStart; r < table.Count; r++)
        {
            var row = table[r];
            string itemId = ItemizadoImportParser.GetCell(row, cItem).Trim();
            string descRaw = ItemizadoImportParser.GetCell(row, cDesc).Trim();
            string uni = ItemizadoImportParser.GetCell(row, cUnidad).Trim();
            string cantS = ItemizadoImportParser.GetCell(row, cCant).Trim();

            // Rows that are blank in both item code and description are skipped, so spacer lines
            // produce nothing.
            if (string.IsNullOrWhiteSpace(itemId) && string.IsNullOrWhiteSpace(descRaw))
                continue;

            // A description that normalises to a header name is a header line repeated among the
            // data rows, and it is dropped instead of being imported as an item.
            var keyDesc = ItemizadoImportParser.HeaderKey(descRaw);
            if (keyDesc == "DESCRIPCION" ||
                keyDesc == "DETALLE" ||
                keyDesc == "NOMBRE" ||
                keyDesc == "PARTIDADESCRIPCION")
            {
                continue;
            }

            // A row that has only an item code uses that code as its description.
            if (string.IsNullOrWhiteSpace(descRaw))
                descRaw = itemId;

            decimal cant = string.IsNullOrWhiteSpace(cantS) ? 0m : ItemizadoImportParser.ParseDecimal(cantS);
            bool titleByCode = ItemizadoImportParser.IsImportedTitleCode(itemId);
            bool hasExcelQuantity = cant > 0 || !string.IsNullOrWhiteSpace(uni);
            bool hasSubItemsBelow = titleByCode && ItemizadoImportParser.HasSubItemsInTable(table, r, cItem, cDesc, itemId);
            // && binds tighter than ||, and hasSubItemsBelow already requires a title code, so
            // only title-coded rows can be quantity-less. Example: a title row with cantidad 5 and
            // unit GL still counts as quantity-less when sub-items follow it in the table.
            bool rowWithoutQty = titleByCode && !hasExcelQuantity || hasSubItemsBelow;

            // Only rows that carry a quantity get the partida normalisation; quantity-less rows
            // keep the parsed value unchanged.
            if (!rowWithoutQty)
                cant = ItemizadoHierarchyRules.NormalizePartidaQuantity(cant);

            // lastId, nextTitle and nextSub are passed by ref and persist across iterations, so
            // rows must be appended in table order for the numbering to carry correctly.
            ItemizadoImportRowBuilder.AppendRow(rows, itemId, descRaw, uni, cant, rowWithoutQty, ref lastId, ref nextTitle, ref nextSub);
        }

        return rows;
    }

    private static ImportarItemizadoResult Fail(string message) =>
        new(Array.Empty<ItemizadoRow>(), message);
}
