using System.Text.RegularExpressions;

namespace MileTo;

/// <summary>
/// Turns itemized rows pasted from a spreadsheet (TAB-separated clipboard text) into budget rows.
/// A header row, when present, maps the columns by name as in the file import; without one the
/// columns are taken by position: an optional item code column, then description, unit and
/// quantity. The rows themselves are built by <see cref="ImportarItemizadoUseCase"/>, so pasting and
/// importing number and nest items the same way.
/// </summary>
public sealed class PegarItemizadoUseCase
{
    // Codes such as "1", "2.0", "2.1.3", "II" or "*" that identify an item or a title.
    private static readonly Regex ItemCodePattern = new(@"^(\*|[IVX]+|\d+([.,]\d+)*)\.?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly ImportarItemizadoUseCase _import;

    public PegarItemizadoUseCase(ImportarItemizadoUseCase import)
    {
        _import = import ?? throw new ArgumentNullException(nameof(import));
    }

    /// <summary>
    /// Empty text gives no rows. A failure (too many rows, no usable data) gives no rows and the
    /// reason in Warning. On success Warning is empty unless some quantity cells could not be read
    /// as numbers and were taken as 0.
    /// </summary>
    public PegarItemizadoResult Execute(string? clipboardText)
    {
        var table = SplitTable(clipboardText);
        if (table.Count == 0)
            return new PegarItemizadoResult(Array.Empty<ItemizadoRow>(), "", "");

        int cItem, cDesc, cUnidad, cCant, dataStart;
        bool byHeader;
        var (headerRowIdx, secondaryHeaderIdx) = ItemizadoImportParser.FindHeaderRowRange(table, "itemizado");
        if (headerRowIdx >= 0)
        {
            // Same aliases as the file import, searched in both header rows.
            var row = table[headerRowIdx];
            var row2 = secondaryHeaderIdx >= 0 ? table[secondaryHeaderIdx] : null;
            cItem = ItemizadoImportParser.FindColumn(row, row2, new[] { "ITEM", "ÍTEM", "NITEM", "NUMEROITEM", "PARTIDA" });
            cDesc = ItemizadoImportParser.FindColumn(row, row2, new[] { "DESCRIPCION", "DESCRIPCIÓN", "DETALLE", "NOMBRE", "PARTIDADESCRIPCION" });
            cUnidad = ItemizadoImportParser.FindColumn(row, row2, new[] { "UNIDAD", "UD", "UN", "UND", "UNID", "UNIDADES" });
            cCant = ItemizadoImportParser.FindColumn(row, row2, new[] { "CANTIDAD", "CANT", "QTY", "CANTIDADITEM", "CANTIDADES", "NUEVASCANTIDADES" });
            int headerRow = secondaryHeaderIdx >= 0 ? secondaryHeaderIdx : headerRowIdx;
            dataStart = ItemizadoImportParser.FindDataStartRow(table, headerRow, cItem, cDesc);
            (cUnidad, cCant) = ItemizadoImportParser.InferOptionalColumns(table, dataStart, cItem, cDesc, cUnidad, cCant);
            byHeader = true;
        }
        else
        {
            dataStart = 0;
            var width = table.Max(r => r.Count);
            // The first column holds item codes only when there is a column after it for the
            // description.
            cItem = width > 1 && IsCodeColumn(table, 0) ? 0 : -1;
            cDesc = cItem + 1;
            (cUnidad, cCant) = ItemizadoImportParser.InferOptionalColumns(table, dataStart, cItem, cDesc, -1, -1);
            // Description followed only by numbers: that column is the quantity, there is no unit.
            if (cUnidad >= 0 && cCant < 0 && IsNumericColumn(table, cUnidad))
                (cUnidad, cCant) = (-1, cUnidad);
            byHeader = false;
        }

        var columnMap = DescribeColumns(byHeader, cItem, cDesc, cUnidad, cCant);
        var result = _import.Execute(table, headerRowIdx, cItem, cDesc, cUnidad, cCant, dataStart);
        if (!string.IsNullOrWhiteSpace(result.Error))
            return new PegarItemizadoResult(Array.Empty<ItemizadoRow>(), columnMap, result.Error);

        var unreadable = CountUnreadableQuantities(table, dataStart, cItem, cDesc, cCant);
        var warning = unreadable > 0
            ? $"{unreadable:N0} fila(s) con cantidad no numérica; se tomó 0."
            : "";
        return new PegarItemizadoResult(result.Rows, columnMap, warning);
    }

    /// <summary>
    /// Lines split on CR/LF, cells on TAB only; trailing empty lines (Excel appends one) are dropped.
    /// </summary>
    private static List<List<string>> SplitTable(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new List<List<string>>();

        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1]))
            lines.RemoveAt(lines.Count - 1);

        return lines.Select(line => line.Split('\t').Select(c => c.Trim()).ToList()).ToList();
    }

    /// <summary>
    /// Most of the non-empty cells of the first 20 rows look like item codes.
    /// </summary>
    private static bool IsCodeColumn(List<List<string>> table, int column)
    {
        var cells = SampleCells(table, column);
        return cells.Count > 0 && cells.Count(c => ItemCodePattern.IsMatch(c)) * 2 > cells.Count;
    }

    private static bool IsNumericColumn(List<List<string>> table, int column)
    {
        var cells = SampleCells(table, column);
        return cells.Count > 0 && cells.All(IsReadableNumber);
    }

    private static List<string> SampleCells(List<List<string>> table, int column) =>
        table.Take(20)
            .Select(r => ItemizadoImportParser.GetCell(r, column).Trim())
            .Where(c => c.Length > 0)
            .ToList();

    /// <summary>
    /// A cell reads as a number when ParseDecimal gives a value, or when it gives 0 from a written
    /// zero ("0", "0,00"); text and formulas come back 0 without being zero.
    /// </summary>
    private static bool IsReadableNumber(string cell)
    {
        if (ItemizadoImportParser.ParseDecimal(cell) != 0m)
            return true;
        return cell.Any(char.IsDigit) && !cell.Any(ch => ch is >= '1' and <= '9') && !cell.StartsWith('=');
    }

    /// <summary>
    /// Counts the data rows (the same ones the import keeps) whose quantity cell is filled but not
    /// a number.
    /// </summary>
    private static int CountUnreadableQuantities(List<List<string>> table, int dataStart, int cItem, int cDesc, int cCant)
    {
        if (cCant < 0)
            return 0;

        var count = 0;
        for (var r = dataStart; r < table.Count; r++)
        {
            var row = table[r];
            var item = ItemizadoImportParser.GetCell(row, cItem).Trim();
            var desc = ItemizadoImportParser.GetCell(row, cDesc).Trim();
            if (item.Length == 0 && desc.Length == 0)
                continue;
            var descKey = ItemizadoImportParser.HeaderKey(desc);
            if (descKey is "DESCRIPCION" or "DETALLE" or "NOMBRE" or "PARTIDADESCRIPCION")
                continue;

            var cant = ItemizadoImportParser.GetCell(row, cCant).Trim();
            if (cant.Length > 0 && !IsReadableNumber(cant))
                count++;
        }

        return count;
    }

    private static string DescribeColumns(bool byHeader, int cItem, int cDesc, int cUnidad, int cCant)
    {
        var parts = new List<string>();
        void Add(string name, int column) => parts.Add(column >= 0 ? $"{name} → {ColumnLetter(column)}" : $"{name} → (sin columna)");
        Add("Ítem", cItem);
        Add("Descripción", cDesc);
        Add("Unidad", cUnidad);
        Add("Cantidad", cCant);
        var prefix = byHeader ? "Columnas por encabezado: " : "Sin encabezados; columnas por posición: ";
        return prefix + string.Join(", ", parts) + ".";
    }

    /// <summary>Excel-style column letter: 0 → A, 25 → Z, 26 → AA.</summary>
    private static string ColumnLetter(int column)
    {
        var letters = "";
        for (var n = column + 1; n > 0; n = (n - 1) / 26)
            letters = (char)('A' + (n - 1) % 26) + letters;
        return letters;
    }
}
