/*
 * Reads Excel workbooks with ClosedXML into tables of trimmed, formatted cell text for itemizado
 * import. Each public method checks the path, then runs its core routine through
 * SpreadsheetOperationGuards.Execute with the ExcelImport kind and a Spanish user message. A sheet
 * is picked by name, or by a score: the used rows from the header that
 * ItemizadoImportParser.FindHeaderRow detects downward, with the sheet having the most used rows
 * as a fallback. Inspection summarizes every non-empty sheet with an eight-row preview. Each core
 * routine opens and disposes its own workbook.
 */
using ClosedXML.Excel;

namespace MileTo.Infrastructure;

public sealed class ItemizadoSpreadsheetReader : IItemizadoSpreadsheetReader
{
    public IReadOnlyList<IReadOnlyList<string>> ReadFirstWorksheet(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Ruta de archivo requerida.", nameof(filePath));
        }

        return SpreadsheetOperationGuards.Execute(
            ProjectOperationKind.ExcelImport,
            () => ReadBestWorksheetCore(filePath),
            "No se pudo leer el Excel. Verifica que el archivo no esté abierto en otra aplicación y que tenga al menos una hoja con datos.");
    }

    public IReadOnlyList<ExcelSheetSummary> InspectWorksheets(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Ruta de archivo requerida.", nameof(filePath));
        }

        return SpreadsheetOperationGuards.Execute(
            ProjectOperationKind.ExcelImport,
            () => InspectWorksheetsCore(filePath),
            "No se pudieron inspeccionar las pestañas del Excel. Verifica que el archivo no esté abierto en otra aplicación.");
    }

    public IReadOnlyList<IReadOnlyList<string>> ReadWorksheet(string filePath, string sheetName)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Ruta de archivo requerida.", nameof(filePath));
        }

        if (string.IsNullOrWhiteSpace(sheetName))
        {
            // A blank sheet name falls through to best-sheet selection, which may not be the
            // workbook's first sheet.
            return ReadFirstWorksheet(filePath);
        }

        return SpreadsheetOperationGuards.Execute(
            ProjectOperationKind.ExcelImport,
            () => ReadWorksheetByNameCore(filePath, sheetName),
            $"No se pudo leer la hoja '{sheetName}'. Verifica que el archivo no esté abierto en otra aplicación.");
    }

    private static IReadOnlyList<ExcelSheetSummary> InspectWorksheetsCore(string filePath)
    {
        using var workbook = new XLWorkbook(filePath);
        var summaries = new List<ExcelSheetSummary>();
        foreach (var worksheet in workbook.Worksheets)
        {
            var usedRange = worksheet.RangeUsed();
            var rowCount = usedRange?.RowCount() ?? 0;
            var columnCount = usedRange?.ColumnCount() ?? 0;
            // Sheets without a used range are left out of the summaries entirely.
            if (rowCount == 0)
            {
                continue;
            }

            // Only the first eight used rows are searched, so a header lower down leaves hasHeader
            // false and the estimate at zero.
            var rows = ReadWorksheetTable(worksheet, maxRows: 8);
            var headerRow = ItemizadoImportParser.FindHeaderRow(
                rows.Select(r => r.ToList()).ToList(),
                "itemizado");
            var hasHeader = headerRow >= 0;
            // For example, 20 used rows with the header at index 2 gives 20 - 2 - 1 = 17 estimated
            // data rows.
            var estimatedDataRows = hasHeader ? Math.Max(0, rowCount - headerRow - 1) : 0;
            summaries.Add(new ExcelSheetSummary(
                worksheet.Name,
                rowCount,
                columnCount,
                hasHeader,
                estimatedDataRows,
                rows));
        }

        return summaries;
    }

    private static IReadOnlyList<IReadOnlyList<string>> ReadWorksheetByNameCore(string filePath, string sheetName)
    {
        using var workbook = new XLWorkbook(filePath);
        // The name match ignores case, and an unmatched name quietly uses the first worksheet, so
        // the exception below only fires for a workbook with no worksheets.
        var worksheet = workbook.Worksheets.FirstOrDefault(w =>
                            string.Equals(w.Name, sheetName, StringComparison.OrdinalIgnoreCase))
                        ?? workbook.Worksheets.FirstOrDefault();
        if (worksheet is null)
        {
            throw new InvalidOperationException($"No se encontró la hoja '{sheetName}' en el archivo Excel.");
        }

        return ReadWorksheetTable(worksheet);
    }

    private static IReadOnlyList<IReadOnlyList<string>> ReadBestWorksheetCore(string filePath)
    {
        using var workbook = new XLWorkbook(filePath);
        IXLWorksheet? bestWorksheet = null;
        var bestScore = -1;
        IXLWorksheet? largestWorksheet = null;
        var largestRows = -1;

        foreach (var worksheet in workbook.Worksheets)
        {
            var usedRange = worksheet.RangeUsed();
            var rowCount = usedRange?.RowCount() ?? 0;
            if (rowCount == 0)
            {
                continue;
            }

            // The largest sheet is the fallback when no sheet has a recognizable header; on equal
            // row counts the earlier sheet is kept.
            if (largestWorksheet is null || rowCount > largestRows)
            {
                largestWorksheet = worksheet;
                largestRows = rowCount;
            }

            var score = ScoreWorksheetForItemizado(worksheet);
            // Sheets without a header score -1 and never beat the starting -1, so bestWorksheet
            // stays null unless some header is found; on equal scores the earlier sheet wins.
            if (score <= bestScore)
            {
                continue;
            }

            bestScore = score;
            bestWorksheet = worksheet;
        }

        if (bestWorksheet is not null)
        {
            return ReadWorksheetTable(bestWorksheet);
        }

        if (largestWorksheet is not null)
        {
            return ReadWorksheetTable(largestWorksheet);
        }

        throw new InvalidOperationException("No se encontró ninguna hoja con datos en el Excel.");
    }

    internal static int ScoreWorksheetForItemizado(IXLWorksheet worksheet)
    {
        // Header detection only looks at the first 80 used rows.
        var previewRows = ReadWorksheetTable(worksheet, maxRows: 80);
        if (previewRows.Count == 0)
        {
            return -1;
        }

        var headerRow = ItemizadoImportParser.FindHeaderRow(previewRows, "itemizado");
        if (headerRow < 0)
        {
            return -1;
        }

        var rowCount = worksheet.RangeUsed()?.RowCount() ?? previewRows.Count;
        // For example, 50 used rows with the header at index 3 scores 47; a header at index 0
        // scores 50.
        return Math.Max(0, rowCount - headerRow);
    }

    private static List<List<string>> ReadWorksheetTable(IXLWorksheet worksheet, int? maxRows = null)
    {
        var used = worksheet.RangeUsed();
        if (used is null)
        {
            return [];
        }

        var rows = new List<List<string>>();
        // A null maxRows reads every used row.
        var limit = maxRows ?? int.MaxValue;
        var emitted = 0;
        // RowsUsed skips blank rows, so list indices can differ from sheet row positions, and
        // header indices from FindHeaderRow refer to this compacted list.
        foreach (var row in used.RowsUsed())
        {
            if (emitted >= limit) break;
            var values = new List<string>();
            // Cells run across the full width of the used range, so every row has the same length
            // and blank cells become empty strings.
            foreach (var cell in row.Cells(1, used.ColumnCount()))
            {
                values.Add(cell.GetFormattedString().Trim());
            }

            rows.Add(values);
            emitted++;
        }

        return rows;
    }
}
