/*
 * Builds a one-sheet Excel workbook with ClosedXML that lays out a unit price analysis sheet from
 * an ApuFichaDocumentData, then saves it to the given path. Export checks its arguments, creates
 * the sheet, and writes it from top to bottom across columns A–G, carrying a running row index r.
 * WriteMetaRow writes at the row it is given and the caller advances r, while WriteSectionTable
 * and WriteCierreRow return the next free row, which the caller assigns back to r. Every amount
 * and percentage comes precomputed from data; the sheet writes those values as given and contains
 * no formulas or sums of its own.
 */
using System.Collections.Generic;
using ClosedXML.Excel;

namespace MileTo.Infrastructure;

public static class ApuFichaExcelExporter
{
    /// <summary>
    /// Shared palette; each use converts a System.Drawing.Color with XLColor.FromColor.
    /// </summary>
    private static readonly System.Drawing.Color HeaderNavy = System.Drawing.Color.FromArgb(11, 31, 55);
    private static readonly System.Drawing.Color SectionBlue = System.Drawing.Color.FromArgb(20, 84, 145);
    private static readonly System.Drawing.Color LightBg = System.Drawing.Color.FromArgb(248, 250, 252);
    private static readonly System.Drawing.Color BorderColor = System.Drawing.Color.FromArgb(214, 221, 230);
    private static readonly System.Drawing.Color SuccessBg = System.Drawing.Color.FromArgb(220, 252, 231);
    private static readonly System.Drawing.Color SuccessBorder = System.Drawing.Color.FromArgb(34, 197, 94);

    /// <summary>
    /// Null data throws ArgumentNullException and a null, empty or whitespace path throws
    /// ArgumentException, both before any folder or workbook work. The using declaration disposes
    /// the workbook when the method ends, after SaveAs or when an exception is thrown.
    /// </summary>
    public static void Export(ApuFichaDocumentData data, string filePath)
    {
        if (data == null) throw new System.ArgumentNullException(nameof(data));
        if (string.IsNullOrWhiteSpace(filePath)) throw new System.ArgumentException("Ruta de archivo inválida.", nameof(filePath));

        ExportPaths.EnsureFolderOf(filePath);

        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Ficha APU");

        // Base styling
        ws.Style.Font.FontName = "Segoe UI";
        // Worksheet-level style is the default for every cell, so later per-cell or per-range
        // settings override font, size and alignment only where they are set.
        ws.Style.Font.FontSize = 9.5;
        ws.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        ws.ShowGridLines = true;

        // 1. Title bar
        ws.Range(1, 1, 1, 7).Merge();
        // After a merge, the merged A1:G1 block shows the value and style of its top-left cell, so
        // all title settings go on cell (1, 1).
        ws.Cell(1, 1).Value = "FICHA TÉCNICA DE ANÁLISIS DE PRECIOS UNITARIOS (APU)";
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 14;
        ws.Cell(1, 1).Style.Font.FontColor = XLColor.White;
        ws.Cell(1, 1).Style.Fill.BackgroundColor = XLColor.FromColor(HeaderNavy);
        ws.Cell(1, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Row(1).Height = 28;

        ws.Range(2, 1, 2, 7).Merge();
        // In C#, concatenating a null EmpresaNombre yields just the prefix text instead of
        // throwing.
        ws.Cell(2, 1).Value = "Estándar Corporativo de Licitación · " + data.EmpresaNombre;
        ws.Cell(2, 1).Style.Font.Italic = true;
        ws.Cell(2, 1).Style.Font.FontSize = 9.5;
        ws.Cell(2, 1).Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(148, 163, 184));
        ws.Cell(2, 1).Style.Fill.BackgroundColor = XLColor.FromColor(HeaderNavy);
        ws.Cell(2, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Row(2).Height = 18;

        // 2. Project metadata band
        int r = 4;
        WriteMetaRow(ws, r++, "PROYECTO:", data.ProyectoNombre, "FECHA:", data.Fecha);
        // N0 formats with the current culture and no decimals, e.g. 37500.6 becomes "37,501" under
        // an English culture, and the result is stored as text, not as a number.
        WriteMetaRow(ws, r++, "MANDANTE:", data.ClienteNombre, "PARIDAD UF:", $"$ {data.ValorUf:N0} CLP");
        // N2 always shows two decimals, e.g. Cantidad 12.5 with Unidad "m2" gives "12.50 m2".
        WriteMetaRow(ws, r++, "PARTIDA:", "[" + data.ItemCodigo + "] " + data.ItemDescripcion, "CANTIDAD:", $"{data.Cantidad:N2} {data.Unidad}");

        // Final offer summary band
        ws.Range(r, 1, r, 5).Merge();
        ws.Cell(r, 1).Value = "PRECIO UNITARIO DE VENTA OFERTADO (1 UD):";
        ws.Cell(r, 1).Style.Font.Bold = true;
        ws.Cell(r, 1).Style.Font.FontSize = 11;
        ws.Cell(r, 1).Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(22, 101, 52)); // Green 800
        ws.Cell(r, 1).Style.Fill.BackgroundColor = XLColor.FromColor(SuccessBg);
        ws.Cell(r, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        ws.Cell(r, 6).Value = data.VentaUnitClp;
        ws.Cell(r, 6).Style.NumberFormat.Format = "$ #,##0";
        ws.Cell(r, 6).Style.Font.Bold = true;
        ws.Cell(r, 6).Style.Font.FontSize = 11;
        ws.Cell(r, 6).Style.Fill.BackgroundColor = XLColor.FromColor(SuccessBg);

        ws.Cell(r, 7).Value = data.VentaUnitUf;
        // Three decimals with a literal UF suffix, e.g. 1.23456 displays as "1.235 UF", while the
        // cell keeps the full numeric value.
        ws.Cell(r, 7).Style.NumberFormat.Format = "#,##0.000 \"UF\"";
        ws.Cell(r, 7).Style.Font.Bold = true;
        ws.Cell(r, 7).Style.Font.FontSize = 11;
        ws.Cell(r, 7).Style.Fill.BackgroundColor = XLColor.FromColor(SuccessBg);

        ws.Range(r, 1, r, 7).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        ws.Range(r, 1, r, 7).Style.Border.OutsideBorderColor = XLColor.FromColor(SuccessBorder);
        ws.Row(r).Height = 24;

        // Skips one blank row after the offer band, so the first section starts at row 9.
        r += 2;

        // 3. Materiales
        r = WriteSectionTable(ws, r, "1. MATERIALES E INSUMOS DIRECTOS",
            new[] { "CÓDIGO", "DESCRIPCIÓN DEL MATERIAL", "UD", "RENDIMIENTO", "P. UNITARIO ($)", "COSTO ($ CLP)", "COSTO (UF)" },
            data.Materiales,
            data.SubtotalMatClp,
            data.SubtotalMatUf);

        // 4. Mano Obra
        r = WriteSectionTable(ws, r, "2. MANO DE OBRA DIRECTA Y CUADRILLAS",
            new[] { "CÓDIGO", "ESPECIALIDAD / CUADRILLA", "UD", "REND. (HH)", "TARIFA ($/HH)", "COSTO ($ CLP)", "COSTO (UF)" },
            data.ManoObra,
            data.SubtotalMoClp,
            data.SubtotalMoUf,
            "* Nota: La supervisión técnica general, prevención y administración de faena están cubiertas en Gastos Generales (GG).");

        // 5. Otros
        r = WriteSectionTable(ws, r, "3. HERRAMIENTAS, EQUIPOS Y OTROS",
            new[] { "RUBRO", "DETALLE DEL RECURSO", "UD", "BASE CÁLCULO", "FACTOR / VALOR", "COSTO ($ CLP)", "COSTO (UF)" },
            data.OtrosEquipos,
            data.SubtotalOtrosClp,
            data.SubtotalOtrosUf);

        // 6. Resumen Analítico
        ws.Range(r, 1, r, 7).Merge();
        ws.Cell(r, 1).Value = "ESTRUCTURA DE PRECIO OFERTA (ANÁLISIS UNITARIO DE 1 UD)";
        ws.Cell(r, 1).Style.Font.Bold = true;
        ws.Cell(r, 1).Style.Font.FontSize = 10;
        ws.Cell(r, 1).Style.Font.FontColor = XLColor.White;
        ws.Cell(r, 1).Style.Fill.BackgroundColor = XLColor.FromColor(SectionBlue);
        ws.Row(r).Height = 20;
        r++;

        // The direct cost row is the only bold line here, and its percentage column is fixed text
        // rather than a value taken from data.
        r = WriteCierreRow(ws, r, "1. TOTAL COSTO DIRECTO (CD)", "100,0%", data.CostoDirectoClp, data.CostoDirectoUf, true);
        // The percentages are treated as percentage points: GastosGeneralesPct 15 gives "15.0%" in
        // both the label and the percentage column.
        r = WriteCierreRow(ws, r, $"(+) Gastos Generales ({data.GastosGeneralesPct:N1}%)", $"{data.GastosGeneralesPct:N1}% s/CD", data.GastosGeneralesClp, data.GastosGeneralesUf);
        r = WriteCierreRow(ws, r, $"(+) Utilidad Empresa ({data.UtilidadPct:N1}%)", $"{data.UtilidadPct:N1}%", data.UtilidadClp, data.UtilidadUf);

        // Precio Unitario Ezquina verde
        ws.Range(r, 1, r, 4).Merge();
        ws.Cell(r, 1).Value = "(=) PRECIO UNITARIO DE VENTA OFERTA (P.U.)";
        ws.Cell(r, 1).Style.Font.Bold = true;
        ws.Cell(r, 1).Style.Font.FontSize = 10.5;
        ws.Cell(r, 1).Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(22, 101, 52));

        ws.Cell(r, 5).Value = "OFERTA";
        ws.Cell(r, 5).Style.Font.Bold = true;
        ws.Cell(r, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        ws.Cell(r, 6).Value = data.VentaUnitClp;
        ws.Cell(r, 6).Style.NumberFormat.Format = "$ #,##0";
        ws.Cell(r, 6).Style.Font.Bold = true;

        ws.Cell(r, 7).Value = data.VentaUnitUf;
        ws.Cell(r, 7).Style.NumberFormat.Format = "#,##0.000 \"UF\"";
        ws.Cell(r, 7).Style.Font.Bold = true;

        ws.Range(r, 1, r, 7).Style.Fill.BackgroundColor = XLColor.FromColor(SuccessBg);
        ws.Range(r, 1, r, 7).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        ws.Range(r, 1, r, 7).Style.Border.OutsideBorderColor = XLColor.FromColor(SuccessBorder);
        ws.Row(r).Height = 22;
        r++;

        // Total Partida Presupuestada
        ws.Range(r, 1, r, 4).Merge();
        // The label repeats the quantity and unit, so the row shows what the partida total covers.
        ws.Cell(r, 1).Value = $"(=) TOTAL PARTIDA PRESUPUESTADA ({data.Cantidad:N2} {data.Unidad})";
        ws.Cell(r, 1).Style.Font.Bold = true;

        ws.Cell(r, 5).Value = "TOTAL OBRA";
        ws.Cell(r, 5).Style.Font.Bold = true;
        ws.Cell(r, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        ws.Cell(r, 6).Value = data.TotalPartidaClp;
        ws.Cell(r, 6).Style.NumberFormat.Format = "$ #,##0";
        ws.Cell(r, 6).Style.Font.Bold = true;

        ws.Cell(r, 7).Value = data.TotalPartidaUf;
        ws.Cell(r, 7).Style.NumberFormat.Format = "#,##0.000 \"UF\"";
        ws.Cell(r, 7).Style.Font.Bold = true;

        ws.Range(r, 1, r, 7).Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(239, 246, 255));
        ws.Range(r, 1, r, 7).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.Range(r, 1, r, 7).Style.Border.OutsideBorderColor = XLColor.FromColor(System.Drawing.Color.FromArgb(59, 130, 246));
        ws.Row(r).Height = 22;

        // Adjust columns width closely fit
        ws.Columns(1, 7).AdjustToContents();
        ws.Column(1).Width = System.Math.Max(12, ws.Column(1).Width);
        ws.Column(2).Width = System.Math.Max(35, ws.Column(2).Width); // Description
        ws.Column(3).Width = 8;
        ws.Column(4).Width = 14;
        ws.Column(5).Width = 16;
        ws.Column(6).Width = 16;
        ws.Column(7).Width = 16;

        ws.PageSetup.PageOrientation = XLPageOrientation.Portrait;
        // One page wide, with the page count in height left open (0), so long sections flow onto
        // further pages.
        ws.PageSetup.FitToPages(1, 0);

        // Any error while writing the file propagates to the caller.
        wb.SaveAs(filePath);
    }

    /// <summary>
    /// Writes one metadata row with two label/value pairs: a grey label in A, a value merged over
    /// B:D, a second label in E and a value merged over F:G. Only the outline of A:G gets a border.
    /// Returns nothing, so the caller must advance the row.
    /// </summary>
    private static void WriteMetaRow(IXLWorksheet ws, int row, string l1, string v1, string l2, string v2)
    {
        ws.Cell(row, 1).Value = l1;
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(100, 116, 139));

        ws.Range(row, 2, row, 4).Merge();
        ws.Cell(row, 2).Value = v1;
        ws.Cell(row, 2).Style.Font.Bold = true;

        ws.Cell(row, 5).Value = l2;
        ws.Cell(row, 5).Style.Font.Bold = true;
        ws.Cell(row, 5).Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(100, 116, 139));

        ws.Range(row, 6, row, 7).Merge();
        ws.Cell(row, 6).Value = v2;
        ws.Cell(row, 6).Style.Font.Bold = true;

        ws.Range(row, 1, row, 7).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.Range(row, 1, row, 7).Style.Border.OutsideBorderColor = XLColor.FromColor(BorderColor);

        ws.Row(row).Height = 20;
    }

    /// <summary>
    /// Writes a titled table: a blue title band, a header row, one row per item (or a placeholder
    /// row), a subtotal row, an optional note row and a blank spacer. Returns the first row after
    /// the spacer. A null items list throws NullReferenceException at items.Count. The subtotals
    /// are written as passed and are not summed from items.
    /// </summary>
    private static int WriteSectionTable(IXLWorksheet ws, int startRow, string sectionTitle, string[] headers, IReadOnlyList<ApuFichaItemRow> items, decimal subtotalClp, decimal subtotalUf, string? footerNote = null)
    {
        int r = startRow;

        // Section Header Band
        ws.Range(r, 1, r, 7).Merge();
        ws.Cell(r, 1).Value = sectionTitle;
        ws.Cell(r, 1).Style.Font.Bold = true;
        ws.Cell(r, 1).Style.Font.FontSize = 10;
        ws.Cell(r, 1).Style.Font.FontColor = XLColor.White;
        ws.Cell(r, 1).Style.Fill.BackgroundColor = XLColor.FromColor(SectionBlue);
        ws.Row(r).Height = 20;
        r++;

        // Column Headers
        for (int i = 0; i < headers.Length; i++)
        {
            var cell = ws.Cell(r, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontSize = 8.5;
            cell.Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(241, 245, 249)); // slate 100
            // Columns D onward hold numbers, so their headers are right-aligned to sit above the
            // values, while A–C stay left-aligned.
            cell.Style.Alignment.Horizontal = i >= 3 ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.Left;
            cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            cell.Style.Border.OutsideBorderColor = XLColor.FromColor(BorderColor);
        }
        ws.Row(r).Height = 18;
        r++;

        int startDataRow = r;
        // An empty list still gets a placeholder row plus a subtotal row showing whatever subtotal
        // values were passed in.
        if (items.Count == 0)
        {
            ws.Range(r, 1, r, 7).Merge();
            ws.Cell(r, 1).Value = "(Sin partidas registradas en este rubro)";
            ws.Cell(r, 1).Style.Font.Italic = true;
            ws.Cell(r, 1).Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(148, 163, 184));
            ws.Row(r).Height = 18;
            r++;
        }
        else
        {
            foreach (var it in items)
            {
                ws.Cell(r, 1).Value = it.Codigo;
                ws.Cell(r, 2).Value = it.Descripcion;
                ws.Cell(r, 3).Value = it.Unidad;
                ws.Cell(r, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                ws.Cell(r, 4).Value = it.Rendimiento;
                // Four fixed decimals, e.g. a Rendimiento of 0.125 displays as 0.1250.
                ws.Cell(r, 4).Style.NumberFormat.Format = "0.0000";

                ws.Cell(r, 5).Value = it.PrecioUnitarioClp;
                ws.Cell(r, 5).Style.NumberFormat.Format = "$ #,##0";

                ws.Cell(r, 6).Value = it.CostoTotalClp;
                ws.Cell(r, 6).Style.NumberFormat.Format = "$ #,##0";

                ws.Cell(r, 7).Value = it.CostoTotalUf;
                ws.Cell(r, 7).Style.NumberFormat.Format = "#,##0.000 \"UF\"";

                ws.Range(r, 1, r, 7).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                ws.Range(r, 1, r, 7).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                ws.Range(r, 1, r, 7).Style.Border.OutsideBorderColor = XLColor.FromColor(BorderColor);
                ws.Range(r, 1, r, 7).Style.Border.InsideBorderColor = XLColor.FromColor(BorderColor);

                // Striping is counted from the first data row rather than from the sheet row, so
                // the first item is unshaded and every second item is shaded. Example: items on
                // rows 11, 12 and 13 shade only row 12.
                if ((r - startDataRow) % 2 == 1)
                {
                    ws.Range(r, 1, r, 7).Style.Fill.BackgroundColor = XLColor.FromColor(LightBg);
                }

                ws.Row(r).Height = 18;
                r++;
            }
        }

        // Subtotal Row
        ws.Range(r, 1, r, 5).Merge();
        ws.Cell(r, 1).Value = "SUBTOTAL:";
        ws.Cell(r, 1).Style.Font.Bold = true;
        ws.Cell(r, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        ws.Cell(r, 6).Value = subtotalClp;
        ws.Cell(r, 6).Style.NumberFormat.Format = "$ #,##0";
        ws.Cell(r, 6).Style.Font.Bold = true;

        ws.Cell(r, 7).Value = subtotalUf;
        ws.Cell(r, 7).Style.NumberFormat.Format = "#,##0.000 \"UF\"";
        ws.Cell(r, 7).Style.Font.Bold = true;

        ws.Range(r, 1, r, 7).Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(241, 245, 249));
        ws.Range(r, 1, r, 7).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.Range(r, 1, r, 7).Style.Border.OutsideBorderColor = XLColor.FromColor(BorderColor);
        ws.Row(r).Height = 20;
        r++;

        // A null or whitespace-only note adds no row.
        if (!string.IsNullOrWhiteSpace(footerNote))
        {
            ws.Range(r, 1, r, 7).Merge();
            ws.Cell(r, 1).Value = footerNote;
            ws.Cell(r, 1).Style.Font.Italic = true;
            ws.Cell(r, 1).Style.Font.FontSize = 8.5;
            ws.Cell(r, 1).Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(100, 116, 139));
            ws.Row(r).Height = 16;
            r++;
        }

        // The blank spacer row is skipped, and the returned row is where the next block starts.
        r++; // Spacing
        return r;
    }

    /// <summary>
    /// Writes one line of the closing price structure: the concept merged over A:D, percentage text
    /// in E, and amounts in F and G. isBold affects the concept and both amounts but not the
    /// percentage. Returns row + 1.
    /// </summary>
    private static int WriteCierreRow(IXLWorksheet ws, int row, string concepto, string pct, decimal clp, decimal uf, bool isBold = false)
    {
        ws.Range(row, 1, row, 4).Merge();
        ws.Cell(row, 1).Value = concepto;
        if (isBold) ws.Cell(row, 1).Style.Font.Bold = true;

        ws.Cell(row, 5).Value = pct;
        ws.Cell(row, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Cell(row, 5).Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(100, 116, 139));

        ws.Cell(row, 6).Value = clp;
        ws.Cell(row, 6).Style.NumberFormat.Format = "$ #,##0";
        if (isBold) ws.Cell(row, 6).Style.Font.Bold = true;

        ws.Cell(row, 7).Value = uf;
        ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.000 \"UF\"";
        if (isBold) ws.Cell(row, 7).Style.Font.Bold = true;

        ws.Range(row, 1, row, 7).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        // The inside border draws the lines between E, F and G as well as at the edge of the
        // merged A:D cell.
        ws.Range(row, 1, row, 7).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        ws.Range(row, 1, row, 7).Style.Border.OutsideBorderColor = XLColor.FromColor(BorderColor);
        ws.Range(row, 1, row, 7).Style.Border.InsideBorderColor = XLColor.FromColor(BorderColor);
        ws.Row(row).Height = 20;

        return row + 1;
    }
}
