/*
 * Shared ClosedXML styling helpers that give exported worksheets a common look: a title band,
 * header cells, a bordered table with banded rows, sheet defaults, column sizing and label/value
 * rows. Title and header fills, and the sheet font, come from a corporate theme held in one static
 * field, so ConfigureCorporateTheme must run before the styling calls to take effect, and its
 * setting stays in place for every later export in the process. Theme values that are missing or
 * unparseable fall back to the built-in navy, blue and font. Helpers at the end return Excel
 * number formats for UF, CLP and USD amounts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ClosedXML.Excel;

namespace MileTo.Infrastructure;

public static class ClosedXmlExportStyler
{
    public static readonly Color Navy = Color.FromArgb(11, 31, 55);
    public static readonly Color Blue = Color.FromArgb(20, 84, 145);
    public static readonly Color Orange = Color.FromArgb(245, 130, 32);
    public static readonly Color TextDark = Color.FromArgb(30, 41, 59);
    public static readonly Color Border = Color.FromArgb(214, 221, 230);

    /// <summary>
    /// Null means no theme, so colors and font use the defaults; both ConfigureCorporateTheme
    /// overloads write this single field.
    /// </summary>
    private static CorporateThemePreferences? corporateTheme;

    /// <summary>
    /// Keeps the preferences only when Enabled is true; a disabled or null theme clears any earlier
    /// theme.
    /// </summary>
    public static void ConfigureCorporateTheme(CorporateThemePreferences? theme)
        => corporateTheme = theme?.Enabled == true ? theme : null;

    /// <summary>
    /// Copies the export settings into a new CorporateThemePreferences so the rest of the class
    /// reads one type; a disabled or null input resets to defaults.
    /// </summary>
    public static void ConfigureCorporateTheme(ExportCorporateThemeSettings? theme)
    {
        if (theme?.Enabled == true)
        {
            corporateTheme = new CorporateThemePreferences
            {
                Enabled = true,
                Name = theme.Name,
                CompanyName = theme.CompanyName,
                LogoPath = theme.LogoPath,
                PrimaryHex = theme.PrimaryHex,
                AccentHex = theme.AccentHex,
                BackgroundHex = theme.BackgroundHex,
                FontFamily = theme.FontFamily
            };
            return;
        }

        corporateTheme = null;
    }

    /// <summary>
    /// Read on each access, so changing the theme affects cells styled afterwards but not cells
    /// already styled.
    /// </summary>
    private static Color ThemeNavy => ParseHex(corporateTheme?.PrimaryHex, Navy);
    private static Color ThemeBlue => ParseHex(corporateTheme?.AccentHex, Blue);
    private static string ThemeFont => string.IsNullOrWhiteSpace(corporateTheme?.FontFamily)
        ? "Segoe UI"
        : corporateTheme!.FontFamily!.Trim();

    public static void AddSheetTitle(IXLWorksheet ws, string title, int columnCount)
    {
        // The merged range spans columnCount columns, so the navy band is as wide as the table
        // below it.
        ws.Range(1, 1, 1, columnCount).Merge();
        ws.Cell(1, 1).Value = title;
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 16;
        ws.Cell(1, 1).Style.Font.FontColor = XLColor.White;
        ws.Cell(1, 1).Style.Fill.BackgroundColor = XLColor.FromColor(ThemeNavy);
        ws.Cell(1, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Row(1).Height = 26;
    }

    /// <summary>
    /// Writes one styled header cell per string, moving right from startColumn; an empty sequence
    /// writes nothing.
    /// </summary>
    public static void SetHeaderRow(IXLWorksheet ws, int row, IEnumerable<string> headers, int startColumn = 1)
    {
        var col = startColumn;
        foreach (var h in headers)
        {
            ws.Cell(row, col).Value = h;
            ws.Cell(row, col).Style.Font.Bold = true;
            ws.Cell(row, col).Style.Font.FontColor = XLColor.White;
            ws.Cell(row, col).Style.Fill.BackgroundColor = XLColor.FromColor(ThemeBlue);
            ws.Cell(row, col).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Cell(row, col).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Cell(row, col).Style.Border.OutsideBorderColor = XLColor.FromColor(Border);
            col++;
        }
    }

    public static void StyleClosedXmlTable(IXLWorksheet ws, int headerRow, int firstColumn, int lastRow, int lastColumn, string tableName)
    {
        // Clamping keeps the range from being inverted when there are no data rows, so only the
        // header row gets borders.
        if (lastRow < headerRow) lastRow = headerRow;
        var range = ws.Range(headerRow, firstColumn, lastRow, lastColumn);
        range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        range.Style.Border.OutsideBorderColor = XLColor.FromColor(Border);
        range.Style.Border.InsideBorderColor = XLColor.FromColor(Border);

        for (var r = headerRow + 1; r <= lastRow; r++)
        {
            // Shades every second data row counting from the header: with headerRow 3, rows 5 and
            // 7 are filled while 4 and 6 keep the sheet background.
            if ((r - headerRow) % 2 == 0)
            {
                ws.Range(r, firstColumn, r, lastColumn).Style.Fill.BackgroundColor = XLColor.FromColor(Color.FromArgb(248, 250, 252));
            }
        }
    }

    public static void PrepareClosedXmlSheet(IXLWorksheet ws)
    {
        ws.Style.Font.FontName = ThemeFont;
        ws.Style.Font.FontSize = 9;
        ws.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        // Keeps the top three rows visible while scrolling.
        ws.SheetView.FreezeRows(3);
    }

    public static void FinalizeClosedXmlWorksheet(IXLWorksheet ws)
    {
        try
        {
            // Above 150 used rows, only rows 1 to 100 are measured, which bounds the sizing work
            // on large sheets.
            var usedRows = ws.RowsUsed().Count();
            if (usedRows <= 150)
                ws.Columns().AdjustToContents();
            else
                ws.Columns().AdjustToContents(1, 100);
            // Clamps each used column to between 8 and 60: a measured width of 3 becomes 8 and 75
            // becomes 60.
            foreach (var c in ws.ColumnsUsed())
                c.Width = Math.Min(60, Math.Max(8, c.Width));
        }
        catch { }
    }

    /// <summary>
    /// Decimals are stored as doubles and doubles and dates as typed values so Excel can format
    /// them; any other value is written as its text, and null as an empty string.
    /// </summary>
    public static void WriteInfoPair(IXLWorksheet ws, int row, string label, object? value, string? numberFormat = null)
    {
        ws.Cell(row, 1).Value = label;
        if (value is decimal d)
            ws.Cell(row, 2).SetValue(ToDouble(d));
        else if (value is double db)
            ws.Cell(row, 2).SetValue(db);
        else if (value is DateTime dt)
            ws.Cell(row, 2).SetValue(dt);
        else
            ws.Cell(row, 2).Value = value?.ToString() ?? "";
        // A blank format leaves the cell's existing number format unchanged.
        if (!string.IsNullOrWhiteSpace(numberFormat))
            ws.Cell(row, 2).Style.NumberFormat.Format = numberFormat;
        ws.Range(row, 1, row, 2).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.Range(row, 1, row, 2).Style.Border.OutsideBorderColor = XLColor.FromColor(Border);
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 1).Style.Fill.BackgroundColor = XLColor.FromColor(Color.FromArgb(240, 244, 249));
    }

    private static Color ParseHex(string? value, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        var clean = value.Trim().TrimStart('#');
        // Expands three-digit shorthand by doubling each digit: "#F82" becomes "FF8822", giving
        // RGB (255, 136, 34).
        if (clean.Length == 3) clean = string.Concat(clean.Select(c => new string(c, 2)));
        // Any length other than 6 after expansion, such as five digits, yields the fallback.
        if (clean.Length != 6) return fallback;
        try
        {
            return Color.FromArgb(
                Convert.ToInt32(clean[..2], 16),
                Convert.ToInt32(clean[2..4], 16),
                Convert.ToInt32(clean[4..6], 16));
        }
        catch
        {
            // Non-hex characters make Convert.ToInt32 throw, and the fallback color is returned
            // instead.
            return fallback;
        }
    }

    public static double ToDouble(decimal value) => decimal.ToDouble(value);

    public static string UfExcelFormat() => "#,##0.000 \"UF\"";

    public static string ClpExcelFormat() => "$ #,##0";

    public static string UsdExcelFormat() => "US$ #,##0";

    /// <summary>
    /// The match ignores case, so "clp" gives the CLP format; null or any other code gives the UF
    /// format.
    /// </summary>
    public static string ProjectCurrencyExcelFormat(string? currency) => currency?.ToUpperInvariant() switch
    {
        "CLP" => ClpExcelFormat(),
        "USD" => UsdExcelFormat(),
        _ => UfExcelFormat()
    };
}
