/*
 * Builds a two-sheet Excel workbook describing quantity take-off lines for a project. The first
 * sheet walks the non-title budget items in order and, for each item with lines, writes a bold
 * subtotal row followed by its detail lines, with quantities, expression and rule summaries, and
 * unit and total amounts shown in UF or converted through the UF value in ctx.Currency. The second
 * sheet groups the same lines by area and ranks areas by UF total, converting that total through
 * the injected currency service. Export writes the sheets in that order and saves to the given
 * path, creating its folder first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace MileTo.Infrastructure;

/// <summary>
/// Memoria de cubicación por partida (UF/CLP).
/// </summary>
public sealed class CubicacionReportExcelExporter : ICubicacionReportExcelExporter
{
    private readonly ICurrencyConversionService currencyConversion;

    /// <summary>
    /// Without an injected service a new CurrencyConversionService is used; it is only needed for
    /// the area summary column.
    /// </summary>
    public CubicacionReportExcelExporter() : this(new CurrencyConversionService()) { }

    public CubicacionReportExcelExporter(ICurrencyConversionService currencyConversion)
    {
        this.currencyConversion = currencyConversion;
    }

    public void Export(ExportProjectContext context, string path)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Ruta de exportación vacía.", nameof(path));

        ExportPaths.EnsureFolderOf(path);
        using var wb = new XLWorkbook();
        ExportMemoria(wb, context);
        ExportResumenAreas(wb, context);
        wb.SaveAs(path);
    }

    private void ExportMemoria(XLWorkbook wb, ExportProjectContext ctx)
    {
        var ws = wb.Worksheets.Add("MEMORIA_CUBICACION");
        ws.Style.Font.FontName = "Segoe UI";
        ws.Style.Font.FontSize = 9;

        ws.Cell(1, 1).Value = "MEMORIA DE CUBICACIÓN POR PARTIDA";
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 15;
        ws.Range(1, 1, 1, 12).Merge();
        ws.Cell(2, 1).Value = "Proyecto: " + ctx.ProjectTitle;
        ws.Cell(2, 5).Value = "Cliente: " + ctx.ClientName;
        ws.Cell(2, 8).Value = $"Fecha: {ctx.ExportedAt:dd/MM/yyyy HH:mm}";

        var row = 4;
        var mon = ctx.MuestraUf ? "UF" : "$";
        Header(ws, row, "ÍTEM", "PARTIDA", "ÁREA", "CÓDIGO", "MATERIAL / RECURSO", "UD", "CANTIDAD", "EXPRESIONES / ZONAS", "FÓRMULA TOTAL", "REGLAS", "UNIT " + mon, "TOTAL " + mon);
        row++;
        // Keeps lines with a non-blank ItemId and either a code or a non-zero quantity, grouped by
        // ItemId ignoring case so item ids match regardless of letter case.
        var lineasPorPartida = ctx.Cubicacion
            .Where(x => !string.IsNullOrWhiteSpace(x.ItemId) && (!string.IsNullOrWhiteSpace(x.Codigo) || x.Cantidad != 0))
            .GroupBy(x => x.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        foreach (var item in ctx.Itemizado.Where(x => !x.EsTitulo))
        {
            // Items with no matching lines are skipped, so no subtotal row appears for them.
            if (!lineasPorPartida.TryGetValue(item.Id, out var lineas)) lineas = new List<CubicacionRow>();
            if (lineas.Count == 0) continue;
            var start = row;
            // Subtotal is summed in UF and converted once, the same way as each line's total.
            var subtotal = lineas.Sum(x => x.UfTotal);
            ws.Cell(row, 1).Value = item.Item;
            ws.Cell(row, 2).Value = item.Descripcion;
            ws.Cell(row, 3).Value = item.Unidad;
            ws.Cell(row, 7).SetValue(ToDouble(item.Cantidad));
            ws.Cell(row, 8).Value = "Subtotal partida";
            ws.Cell(row, 12).SetValue(ToDouble(MontoEnMoneda(ctx, subtotal)));
            ws.Range(row, 1, row, 12).Style.Fill.BackgroundColor = XLColor.FromHtml("#EAF1FB");
            ws.Range(row, 1, row, 12).Style.Font.Bold = true;
            row++;

            // Detail lines are ordered by area and then by code; a blank area is shown as
            // "General".
            foreach (var line in lineas.OrderBy(x => x.Area).ThenBy(x => x.Codigo))
            {
                ws.Cell(row, 1).Value = item.Item;
                ws.Cell(row, 2).Value = item.Descripcion;
                ws.Cell(row, 3).Value = string.IsNullOrWhiteSpace(line.Area) ? "General" : line.Area;
                ws.Cell(row, 4).Value = line.Codigo;
                ws.Cell(row, 5).Value = line.Descripcion;
                ws.Cell(row, 6).Value = line.Unidad;
                ws.Cell(row, 7).SetValue(ToDouble(line.Cantidad));
                ws.Cell(row, 8).Value = BuildExpressionSummary(ctx, line);
                ws.Cell(row, 9).Value = line.TotalExpression;
                ws.Cell(row, 10).Value = BuildRuleSummary(line);
                ws.Cell(row, 11).SetValue(ToDouble(MontoEnMoneda(ctx, line.UfUnit)));
                ws.Cell(row, 12).SetValue(ToDouble(MontoEnMoneda(ctx, line.UfTotal)));
                row++;
            }

            // The outline encloses the subtotal row and all its detail lines as one block.
            ws.Range(start, 1, row - 1, 12).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Range(start, 1, row - 1, 12).Style.Border.OutsideBorderColor = XLColor.FromHtml("#CBD5E1");
        }

        // Data starts at row 5, so still being on row 5 means no item produced any lines, and a
        // placeholder row is written.
        if (row == 5)
        {
            ws.Cell(row, 1).Value = "Sin cubicación registrada";
            ws.Cell(row, 2).Value = "Agrega materiales en el módulo Cubicación para generar la memoria de cálculo.";
            row++;
        }

        // The format ranges run from row 5 to one row past the last data row.
        ws.Range(5, 7, Math.Max(row, 5), 7).Style.NumberFormat.Format = "#,##0.###";
        ws.Range(5, 11, Math.Max(row, 5), 12).Style.NumberFormat.Format = ctx.MuestraUf ? "#,##0.000" : "$ #,##0";
        ws.Column(1).Width = 10;
        ws.Column(2).Width = 34;
        ws.Column(3).Width = 18;
        ws.Column(4).Width = 16;
        ws.Column(5).Width = 48;
        ws.Column(6).Width = 10;
        ws.Column(7).Width = 12;
        ws.Column(8).Width = 46;
        ws.Column(9).Width = 28;
        ws.Column(10).Width = 26;
        ws.Column(11).Width = 14;
        ws.Column(12).Width = 14;
        ws.Range(1, 1, Math.Max(row, 5), 12).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        ws.Range(5, 2, Math.Max(row, 5), 10).Style.Alignment.WrapText = true;
        // Freezing four rows keeps the title, project details and the header row in view.
        ws.SheetView.FreezeRows(4);
        ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        // Fits the page to one page wide with no limit on page count in height.
        ws.PageSetup.FitToPages(1, 0);
    }

    private void ExportResumenAreas(XLWorkbook wb, ExportProjectContext ctx)
    {
        var ws = wb.Worksheets.Add("RESUMEN_AREAS");
        ws.Style.Font.FontName = "Segoe UI";
        ws.Cell(1, 1).Value = "RESUMEN DE CUBICACIÓN POR ÁREA";
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 14;
        ws.Range(1, 1, 1, 6).Merge();
        Header(ws, 3, "ÁREA", "LÍNEAS", "MATERIALES", "CANTIDAD TOTAL", "TOTAL UF", "TOTAL " + ctx.Currency.EncabezadoPrincipal);
        var row = 4;
        // Lines are kept by code or non-zero quantity but need no ItemId here; areas are trimmed
        // before grouping, with blank areas under "General", and groups are ordered from largest
        // UF total down.
        foreach (var group in ctx.Cubicacion
            .Where(x => !string.IsNullOrWhiteSpace(x.Codigo) || x.Cantidad != 0)
            .GroupBy(x => string.IsNullOrWhiteSpace(x.Area) ? "General" : x.Area.Trim())
            .OrderByDescending(g => g.Sum(x => x.UfTotal)))
        {
            var totalUf = group.Sum(x => x.UfTotal);
            ws.Cell(row, 1).Value = group.Key;
            ws.Cell(row, 2).SetValue(group.Count());
            // Materials counts distinct non-blank codes ignoring case, while the lines column
            // counts every line in the area.
            ws.Cell(row, 3).SetValue(group.Select(x => x.Codigo).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Count());
            ws.Cell(row, 4).SetValue(ToDouble(group.Sum(x => x.Cantidad)));
            ws.Cell(row, 5).SetValue(ToDouble(totalUf));
            ws.Cell(row, 6).SetValue(ToDouble(ToProjectCurrency(ctx, totalUf)));
            row++;
        }
        ws.Columns().AdjustToContents(10, 42);
        ws.Range(4, 5, Math.Max(row, 4), 5).Style.NumberFormat.Format = "#,##0.000";
        ws.Range(4, 6, Math.Max(row, 4), 6).Style.NumberFormat.Format = ProjectFormat(ctx);
        // When amounts are not shown in UF the UF column stays in the sheet but is hidden.
        if (!ctx.MuestraUf)
            ws.Column(5).Hide();
        ws.SheetView.FreezeRows(3);
    }

    /// <summary>
    /// Writes headers from column 1 and styles only as many columns as there are headers.
    /// </summary>
    private static void Header(IXLWorksheet ws, int row, params string[] headers)
    {
        for (var i = 0; i < headers.Length; i++)
            ws.Cell(row, i + 1).Value = headers[i];
        var range = ws.Range(row, 1, row, headers.Length);
        range.Style.Fill.BackgroundColor = XLColor.FromHtml("#0F172A");
        range.Style.Font.FontColor = XLColor.White;
        range.Style.Font.Bold = true;
        range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        range.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
    }

    private static string BuildExpressionSummary(ExportProjectContext ctx, CubicacionRow line)
    {
        var expressions = line.QtyExpressions ?? Array.Empty<string>();
        var hasAnyExpression = expressions.Any(e => !string.IsNullOrWhiteSpace(e));
        // A line with no non-blank quantity expression and no total expression is reported as
        // entered directly.
        if (!hasAnyExpression && string.IsNullOrWhiteSpace(line.TotalExpression))
            return "Cantidad directa";

        ctx.QtyHeadersByItem.TryGetValue(line.ItemId, out var headers);
        // The original position is kept before blanks are dropped, so ["2*3", "", "4"] with no
        // headers gives "Q1: 2*3 | Q3: 4"; at most the first ten non-blank expressions are listed.
        var indexed = expressions
            .Select((expr, i) => new { Expr = (expr ?? "").Trim(), Index = i })
            .Where(x => !string.IsNullOrWhiteSpace(x.Expr))
            .Take(10)
            .Select(x =>
            {
                // A header at the same index for the line's item replaces the generic Q name when
                // it exists and is not blank.
                var name = headers is not null && x.Index < headers.Length && !string.IsNullOrWhiteSpace(headers[x.Index])
                    ? headers[x.Index]
                    : $"Q{x.Index + 1}";
                return $"{name}: {x.Expr}";
            })
            .ToList();

        // The total expression, when present, is appended last after the quantity expressions.
        if (!string.IsNullOrWhiteSpace(line.TotalExpression))
            indexed.Add("Total: " + line.TotalExpression.Trim());
        return string.Join(" | ", indexed);
    }

    private static string BuildRuleSummary(CubicacionRow line)
    {
        var parts = new List<string>();
        // A negative override means the global value applies, so zero is still listed: Merma 5
        // with Herr. -1 and no rounding gives "Merma 5%".
        if (line.MermaPctOverride >= 0) parts.Add($"Merma {line.MermaPctOverride:0.##}%");
        if (line.HerramientasPctOverride >= 0) parts.Add($"Herr. {line.HerramientasPctOverride:0.##}%");
        if (line.RedondeoMultiplo > 0) parts.Add($"Redondeo {line.RedondeoModo} {line.RedondeoMultiplo:0.###}");
        // "Global" marks a line with no overrides and no rounding rule.
        return parts.Count == 0 ? "Global" : string.Join(" · ", parts);
    }

    /// <summary>
    /// Used only by the area summary; it passes the project's UF value and USD exchange rate to the
    /// conversion service along with ctx.CurrencyLabel.
    /// </summary>
    private decimal ToProjectCurrency(ExportProjectContext ctx, decimal uf) =>
        currencyConversion.ConvertUfToCurrency(uf, ctx.CurrencyLabel, ctx.Project.ValorUfClp, ctx.Project.TipoCambioUsdClp);

    /// <summary>
    /// Multiplies by the UF value in ctx.Currency unless UF display is on: 2.5 UF at 37,000 gives
    /// 92,500.
    /// </summary>
    private static decimal MontoEnMoneda(ExportProjectContext ctx, decimal uf) =>
        ctx.MuestraUf ? uf : uf * ctx.Currency.ValorUfClp;

    private static string ProjectFormat(ExportProjectContext ctx) => ctx.MuestraUf ? "#,##0.000" : "$ #,##0";

    private static double ToDouble(decimal value) => Convert.ToDouble(value, CultureInfo.InvariantCulture);
}
