/*
 * Builds a two-sheet Excel workbook for a payment statement and saves it to a given path. Export
 * creates the workbook, fills the "EstadoPago" sheet through WriteMes, then the "Cronograma" sheet
 * through WriteCronograma, and saves. Both sheets share one pattern: take amounts from the
 * request, pass each through Valor and, when MuestraUf is set, through Equivalente for an extra
 * peso column. Layout, table styling and number formats come from ClosedXmlExportStyler. The small
 * WriteMeta, WriteTotalMonto, WriteTotalPct and WriteTotalBase helpers write fixed cell positions,
 * so they must stay in step with the column order of the main tables.
 */
using ClosedXML.Excel;

namespace MileTo.Infrastructure;

/// <summary>Excel maestro del Estado de Pago: hoja EstadoPago (detalle + totales) y hoja Cronograma.</summary>
public sealed class EstadoPagoExcelExporter : IEstadoPagoExcelExporter
{
    public void Export(EstadoPagoExportRequest request, string path)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Ruta de exportación requerida.", nameof(path));
        // The folder is prepared and any existing file is removed before the workbook is built, so
        // a failure while writing the sheets has already deleted the previous file.
        ExportPaths.EnsureFolderOf(path);
        if (File.Exists(path)) File.Delete(path);
        using var workbook = new XLWorkbook();
        // Font and size are set on the workbook before any sheet is added, so they act as the
        // default for every cell of both sheets.
        workbook.Style.Font.FontName = "Segoe UI";
        workbook.Style.Font.FontSize = 9;
        // Sheets are added in this order, so EstadoPago is the first tab and Cronograma the
        // second.
        WriteMes(workbook.Worksheets.Add("EstadoPago"), request);
        WriteCronograma(workbook.Worksheets.Add("Cronograma"), request);
        workbook.SaveAs(path);
    }

    private static void WriteMes(IXLWorksheet ws, EstadoPagoExportRequest request)
    {
        // Header suffix follows the display unit. With MuestraUf, "P.U." becomes "P.U. UF";
        // otherwise it becomes "P.U. $".
        string Hdr(string concepto) => concepto + (request.MuestraUf ? " UF" : " $");
        var mes = request.Mes;
        var t = mes.Totales;
        var cfg = request.Config;
        // 14 table columns, plus column 15 ("EQUIV. $") only when MuestraUf is set. The title,
        // merged chapter rows and totals all span this count.
        int cols = request.MuestraUf ? 15 : 14;
        string projectMoneyFmt = ClosedXmlExportStyler.ProjectCurrencyExcelFormat(request.MonedaPresupuesto);

        ClosedXmlExportStyler.PrepareClosedXmlSheet(ws);
        ClosedXmlExportStyler.AddSheetTitle(ws, $"ESTADO DE PAGO · {mes.Folio}", cols);
        WriteMeta(ws, 2, "PROYECTO:", request.ProjectTitle, "FOLIO:", mes.Folio, "ESTADO:", mes.EstadoLabel);
        // Blank or null AprobadoPor is shown as "—" rather than an empty cell.
        WriteMeta(ws, 3, "MES:", $"{mes.MesNombre} {mes.Anio}", "EMISIÓN:", mes.FechaEmision.ToString("dd-MM-yyyy"), "APROBADO POR:", string.IsNullOrWhiteSpace(mes.AprobadoPor) ? "—" : mes.AprobadoPor!);

        int headerRow = 5;
        var headers = new List<string>
        {
            "CÓDIGO", "PARTIDA (ITEMIZADO)", "UNIDAD", "CANT. BASE", Hdr("P.U."), Hdr("MONTO BASE"),
            "CANT. ANT.", "CANT. MES", "AVANCE MES %", Hdr("MONTO DEL MES"), "CANT. ACUM.", "ACUMULADO %",
            "SALDO CANT.", Hdr("SALDO MONTO")
        };
        if (request.MuestraUf) headers.Add("EQUIV. $");
        ClosedXmlExportStyler.SetHeaderRow(ws, headerRow, headers, startColumn: 1);

        int row = headerRow + 1;
        foreach (var seccion in mes.Secciones)
        {
            // A section without a chapter name writes no separator row; its rows follow straight
            // after the previous section.
            if (!string.IsNullOrWhiteSpace(seccion.Capitulo))
            {
                ws.Range(row, 1, row, cols).Merge();
                ws.Cell(row, 1).Value = seccion.Capitulo!;
                ws.Cell(row, 1).Style.Font.Bold = true;
                ws.Cell(row, 1).Style.Fill.BackgroundColor = XLColor.FromArgb(240, 244, 249);
                row++;
            }

            foreach (var f in seccion.Filas)
            {
                // Previous quantity is derived from the percentage, not stored. For example,
                // Cantidad 200 with AvanceAnterior 30 gives 200 × 0.30 = 60.
                decimal prev = f.Cantidad * (f.AvanceAnterior / 100m);
                ws.Cell(row, 1).Value = f.Item;
                ws.Cell(row, 2).Value = f.Descripcion;
                ws.Cell(row, 3).Value = f.Unidad;
                ws.Cell(row, 4).SetValue(ClosedXmlExportStyler.ToDouble(f.Cantidad));
                ws.Cell(row, 5).SetValue(ClosedXmlExportStyler.ToDouble(Valor(f.PrecioUnitario, request)));
                ws.Cell(row, 6).SetValue(ClosedXmlExportStyler.ToDouble(Valor(f.Monto, request)));
                ws.Cell(row, 7).SetValue(ClosedXmlExportStyler.ToDouble(prev));
                ws.Cell(row, 8).SetValue(ClosedXmlExportStyler.ToDouble(f.CantidadMes));
                // Percentages arrive on a 0–100 scale and are divided by 100 to suit the "0.00%"
                // format. For example, 45.5 is stored as 0.455 and shown as 45.50%.
                ws.Cell(row, 9).SetValue(ClosedXmlExportStyler.ToDouble(f.AvanceMes / 100m));
                ws.Cell(row, 10).SetValue(ClosedXmlExportStyler.ToDouble(Valor(f.MontoMes, request)));
                ws.Cell(row, 11).SetValue(ClosedXmlExportStyler.ToDouble(f.CantidadAcum));
                ws.Cell(row, 12).SetValue(ClosedXmlExportStyler.ToDouble(f.AcumPct / 100m));
                ws.Cell(row, 13).SetValue(ClosedXmlExportStyler.ToDouble(f.SaldoCantidad));
                ws.Cell(row, 14).SetValue(ClosedXmlExportStyler.ToDouble(Valor(f.SaldoMonto, request)));
                if (request.MuestraUf)
                    ws.Cell(row, 15).SetValue(ClosedXmlExportStyler.ToDouble(Equivalente(f.MontoMes, request)));
                row++;
            }
        }

        // If no rows were written, lastDataRow falls back to the header row, so the table covers
        // only the header.
        int lastDataRow = Math.Max(row - 1, headerRow);
        ClosedXmlExportStyler.StyleClosedXmlTable(ws, headerRow, 1, lastDataRow, cols, "tbl_estado_pago");
        // Column formats must match the header order. Quantities use two decimals, money columns
        // (5–6, 10, 14) use the project currency format, and 9 and 12 are percentages.
        ws.Range(headerRow + 1, 4, lastDataRow, 4).Style.NumberFormat.Format = "#,##0.00";
        ws.Range(headerRow + 1, 5, lastDataRow, 6).Style.NumberFormat.Format = projectMoneyFmt;
        ws.Range(headerRow + 1, 7, lastDataRow, 8).Style.NumberFormat.Format = "#,##0.00";
        ws.Range(headerRow + 1, 9, lastDataRow, 9).Style.NumberFormat.Format = "0.00%";
        ws.Range(headerRow + 1, 10, lastDataRow, 10).Style.NumberFormat.Format = projectMoneyFmt;
        ws.Range(headerRow + 1, 11, lastDataRow, 11).Style.NumberFormat.Format = "#,##0.00";
        ws.Range(headerRow + 1, 12, lastDataRow, 12).Style.NumberFormat.Format = "0.00%";
        ws.Range(headerRow + 1, 13, lastDataRow, 13).Style.NumberFormat.Format = "#,##0.00";
        ws.Range(headerRow + 1, 14, lastDataRow, 14).Style.NumberFormat.Format = projectMoneyFmt;
        if (request.MuestraUf)
            ws.Range(headerRow + 1, 15, lastDataRow, 15).Style.NumberFormat.Format = ClosedXmlExportStyler.ClpExcelFormat();

        // Totals start one blank row below the table.
        int total = lastDataRow + 2;
        ws.Range(total, 1, total, cols).Merge();
        ws.Cell(total, 1).Value = $"TOTALES DEL MES · {mes.MesNombre} {mes.Anio}";
        ws.Cell(total, 1).Style.Font.Bold = true;
        ws.Cell(total, 1).Style.Fill.BackgroundColor = XLColor.FromArgb(240, 244, 249);
        total++;
        // Each call writes one row and advances total. The last call has no increment because
        // TOTAL A PAGAR is the final row.
        WriteTotalMonto(ws, total++, "Trabajo del mes", t.TrabajoMes, request, projectMoneyFmt, cols);
        WriteTotalMonto(ws, total++, "Acumulado a la fecha", t.Acum, request, projectMoneyFmt, cols);
        WriteTotalPct(ws, total++, "Avance acumulado", t.PctAcum, cols);
        // Configured rates are printed in the label with up to two decimals. For example, 5.5
        // becomes "(5.5 %)" and 10 becomes "(10 %)".
        WriteTotalMonto(ws, total++, $"Recupero de anticipo ({cfg.AnticipoPct:0.##} %)", t.RecuperoMes, request, projectMoneyFmt, cols);
        WriteTotalMonto(ws, total++, $"Retención garantía ({cfg.RetencionPct:0.##} %)", t.RetencionMes, request, projectMoneyFmt, cols);
        WriteTotalMonto(ws, total++, "Neto antes de IVA", t.Neto, request, projectMoneyFmt, cols);
        WriteTotalMonto(ws, total++, $"IVA ({cfg.IvaPct:0.##} %)", t.Iva, request, projectMoneyFmt, cols);
        WriteTotalMonto(ws, total, "TOTAL A PAGAR", t.Total, request, projectMoneyFmt, cols, resaltar: true);

        // Freezing through the header row keeps the title, metadata and column headers visible
        // while scrolling.
        ws.SheetView.FreezeRows(headerRow);
        ws.Column(1).Width = 12;
        ws.Column(2).Width = 46;
        ClosedXmlExportStyler.FinalizeClosedXmlWorksheet(ws);
    }

    /// <summary>
    /// With MuestraUf, the amount passes through unchanged. Otherwise it is multiplied by UfRate
    /// and rounded to a whole number, with halves rounded away from zero. For example, 12.5 × 37000
    /// = 462500, and 0.5 would round to 1.
    /// </summary>
    private static decimal Valor(decimal uf, EstadoPagoExportRequest request) => request.MuestraUf
        ? uf
        : Math.Round(uf * request.UfRate, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Fills the extra "EQUIV. $" column, which is only written when MuestraUf is set. In that case
    /// it uses the same multiply-and-round as Valor. Otherwise it returns zero.
    /// </summary>
    private static decimal Equivalente(decimal uf, EstadoPagoExportRequest request) => request.MuestraUf
        ? Math.Round(uf * request.UfRate, 0, MidpointRounding.AwayFromZero)
        : decimal.Zero;

    private static void WriteCronograma(IXLWorksheet ws, EstadoPagoExportRequest request)
    {
        // 4 columns, plus "EQUIV. $" in column 5 only when MuestraUf is set.
        int cols = request.MuestraUf ? 5 : 4;
        string projectMoneyFmt = ClosedXmlExportStyler.ProjectCurrencyExcelFormat(request.MonedaPresupuesto);
        string totalHdr = "TOTAL " + (request.MuestraUf ? "UF" : "$");
        ClosedXmlExportStyler.PrepareClosedXmlSheet(ws);
        ClosedXmlExportStyler.AddSheetTitle(ws, "CRONOGRAMA ANUAL DE ESTADOS DE PAGO", cols);
        ws.Cell(2, 1).Value = "PROYECTO:"; ws.Cell(2, 1).Style.Font.Bold = true;
        ws.Range(2, 2, 2, 3).Merge(); ws.Cell(2, 2).Value = request.ProjectTitle;
        // Year label sits in column 4, beside the title merged across columns 2–3. The whole row
        // is then made bold.
        ws.Cell(2, 4).Value = $"AÑO {request.Config.Anio}";
        ws.Range(2, 1, 2, cols).Style.Font.Bold = true;

        int headerRow = 4;
        var headers = new List<string> { "MES", "FOLIO", "ESTADO", totalHdr };
        if (request.MuestraUf) headers.Add("EQUIV. $");
        ClosedXmlExportStyler.SetHeaderRow(ws, headerRow, headers, startColumn: 1);

        int row = headerRow + 1;
        // Kept separately so the SUM formula below can reference the first data row.
        int firstDataRow = row;
        foreach (var r in request.Cronograma)
        {
            ws.Cell(row, 1).Value = r.MesNombre;
            ws.Cell(row, 2).Value = string.IsNullOrWhiteSpace(r.Folio) ? "—" : r.Folio!;
            ws.Cell(row, 3).Value = r.EstadoLabel;
            // A month without a Total gets a centred "—" text cell. Excel's SUM skips text cells
            // in a range, so these months add nothing to the sum.
            if (r.Total is { } uf)
            {
                ws.Cell(row, 4).SetValue(ClosedXmlExportStyler.ToDouble(Valor(uf, request)));
                ws.Cell(row, 4).Style.NumberFormat.Format = projectMoneyFmt;
                if (request.MuestraUf)
                {
                    ws.Cell(row, 5).SetValue(ClosedXmlExportStyler.ToDouble(Equivalente(uf, request)));
                    ws.Cell(row, 5).Style.NumberFormat.Format = ClosedXmlExportStyler.ClpExcelFormat();
                }
            }
            else { ws.Cell(row, 4).Value = "—"; ws.Cell(row, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center; }
            row++;
        }

        int lastDataRow = row - 1;
        ClosedXmlExportStyler.StyleClosedXmlTable(ws, headerRow, 1, lastDataRow, cols, "tbl_cronograma_estados");
        int total = lastDataRow + 2;
        // The label is merged across the first three columns so the formula lands in column 4,
        // under the total column.
        ws.Range(total, 1, total, 3).Merge();
        ws.Cell(total, 1).Value = request.MuestraUf ? "SUMA DE TOTALES UF" : "SUMA DE TOTALES $";
        ws.Cell(total, 1).Style.Font.Bold = true;
        ws.Cell(total, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        // The sum is written as a live Excel formula over column D, not computed here. Edits to
        // monthly cells in Excel therefore update it. It sums only column D; the peso equivalent
        // column has no total.
        ws.Cell(total, 4).FormulaA1 = $"SUM(D{firstDataRow}:D{lastDataRow})";
        ws.Cell(total, 4).Style.NumberFormat.Format = projectMoneyFmt;
        ws.Cell(total, 4).Style.Font.Bold = true;
        ws.Range(total, 1, total, cols).Style.Fill.BackgroundColor = XLColor.FromArgb(229, 241, 255);
        ws.Range(total, 1, total, cols).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

        ws.SheetView.FreezeRows(headerRow);
        ws.Column(1).Width = 16;
        ClosedXmlExportStyler.FinalizeClosedXmlWorksheet(ws);
    }

    /// <summary>
    /// Writes one metadata row as three label/value pairs across columns 1–7. The third value is
    /// merged over columns 6–7. Every cell in the row is made bold, then the three value cells are
    /// set back to normal weight, so only the labels stay bold.
    /// </summary>
    private static void WriteMeta(IXLWorksheet ws, int row, string labelA, string valorA, string labelB, string valorB, string labelC, string valorC)
    {
        ws.Cell(row, 1).Value = labelA;
        ws.Cell(row, 2).Value = valorA;
        ws.Cell(row, 3).Value = labelB;
        ws.Cell(row, 4).Value = valorB;
        ws.Cell(row, 5).Value = labelC;
        ws.Range(row, 6, row, 7).Merge();
        ws.Cell(row, 6).Value = valorC;
        ws.Range(row, 1, row, 7).Style.Font.Bold = true;
        ws.Cell(row, 2).Style.Font.Bold = false;
        ws.Cell(row, 4).Style.Font.Bold = false;
        ws.Cell(row, 6).Style.Font.Bold = false;
        ws.Range(row, 1, row, 7).Style.Fill.BackgroundColor = XLColor.FromArgb(240, 244, 249);
    }

    /// <summary>
    /// Writes one money total row. The label is merged over columns 1–5, and the amount goes in
    /// column 6, below the MONTO BASE column. With MuestraUf, the peso equivalent goes in column 8.
    /// resaltar gives the row a stronger fill, a thin outside border and a larger label font.
    /// </summary>
    private static void WriteTotalMonto(IXLWorksheet ws, int row, string label, decimal uf, EstadoPagoExportRequest request, string fmt, int cols, bool resaltar = false)
    {
        WriteTotalBase(ws, row, label, resaltar);
        ws.Cell(row, 6).SetValue(ClosedXmlExportStyler.ToDouble(Valor(uf, request)));
        ws.Cell(row, 6).Style.NumberFormat.Format = fmt;
        ws.Cell(row, 6).Style.Font.Bold = true;
        if (request.MuestraUf)
        {
            ws.Cell(row, 8).SetValue(ClosedXmlExportStyler.ToDouble(Equivalente(uf, request)));
            ws.Cell(row, 8).Style.NumberFormat.Format = ClosedXmlExportStyler.ClpExcelFormat();
        }
        ws.Range(row, 1, row, cols).Style.Fill.BackgroundColor = resaltar
            ? XLColor.FromArgb(229, 241, 255)
            : XLColor.FromArgb(248, 250, 252);
        if (resaltar)
            ws.Range(row, 1, row, cols).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
    }

    /// <summary>
    /// Percentage totals go in column 7 and are scaled from 0–100 to a fraction for the "0.00%"
    /// format. The fill matches the non-highlighted money rows.
    /// </summary>
    private static void WriteTotalPct(IXLWorksheet ws, int row, string label, decimal valor, int cols)
    {
        WriteTotalBase(ws, row, label, false);
        ws.Cell(row, 7).SetValue(ClosedXmlExportStyler.ToDouble(valor / 100m));
        ws.Cell(row, 7).Style.NumberFormat.Format = "0.00%";
        ws.Cell(row, 7).Style.Font.Bold = true;
        ws.Range(row, 1, row, cols).Style.Fill.BackgroundColor = XLColor.FromArgb(248, 250, 252);
    }

    /// <summary>
    /// Shared start of every total row: a right-aligned bold label merged over columns 1–5. Values
    /// must therefore be written at column 6 or beyond.
    /// </summary>
    private static void WriteTotalBase(IXLWorksheet ws, int row, string label, bool resaltar)
    {
        ws.Range(row, 1, row, 5).Merge();
        ws.Cell(row, 1).Value = label;
        ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        ws.Cell(row, 1).Style.Font.Bold = true;
        if (resaltar) ws.Cell(row, 1).Style.Font.FontSize = 11;
    }
}
