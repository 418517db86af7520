/*
 * Builds a three-sheet Excel workbook from a budget version comparison summary and saves it to the
 * given path. Sheet one holds the conversion factor in cell B2, and formulas on all three sheets
 * read it by absolute address; sheets two and three use the literal name '01_RESUMEN_EJECUTIVO',
 * so that sheet's name and the B2 cell must not change. Each sheet places its header and data rows
 * at fixed positions, and later formulas hard-code those row numbers. In UF mode amounts are shown
 * in UF; otherwise they are converted to pesos in code and the redundant conversion column is
 * hidden.
 */
using System.IO;

namespace MileTo.Infrastructure;

/// <summary>
/// Exporta comparación entre versiones a Excel (ClosedXML): resumen ejecutivo, detalle de variaciones y solicitud de adicionales.
/// </summary>
public sealed class BudgetRevisionDiffExcelExporter : IBudgetRevisionDiffExcelExporter
{
    /// <summary>
    /// Validates the inputs, then builds the whole workbook in memory and writes it to disk only
    /// once, at the end, with SaveAs.
    /// </summary>
    public void Export(BudgetVersionComparisonSummary summary, string outputPath)
    {
        if (summary is null)
        {
            throw new ArgumentNullException(nameof(summary));
        }

        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("Ruta de exportación requerida.", nameof(outputPath));
        }

        // Prepares the target folder before the existing-file check, so SaveAs has a folder to
        // write into.
        ExportPaths.EnsureFolderOf(outputPath);

        // Any previous export at the same path is removed first; if the file is open elsewhere,
        // File.Delete throws and no workbook is written.
        if (File.Exists(outputPath))
        {
            File.Delete(outputPath);
        }

        // The workbook is disposed when the method exits, including when an exception is thrown
        // partway through.
        using var wb = new ClosedXML.Excel.XLWorkbook();
        wb.Style.Font.FontName = "Segoe UI";
        wb.Style.Font.FontSize = 9;

        // A zero or negative ValorUf falls back to the default peso value, so B2 and the in-code
        // peso conversions below never use a non-positive factor.
        var valorUfRef = summary.ValorUf > 0 ? summary.ValorUf : PriceConversion.DefaultValorUfClp;
        bool muestraUf = summary.MuestraUf;
        // One format string serves every amount column whose unit switches between UF and pesos;
        // the columns that are always in pesos use ClpExcelFormat directly.
        string ufClpFormat = muestraUf ? ClosedXmlExportStyler.UfExcelFormat() : ClosedXmlExportStyler.ClpExcelFormat();

        // --- HOJA 1: RESUMEN EJECUTIVO ---
        var wsResumen = wb.Worksheets.Add("01_RESUMEN_EJECUTIVO");
        ClosedXmlExportStyler.PrepareClosedXmlSheet(wsResumen);
        ClosedXmlExportStyler.AddSheetTitle(wsResumen, "01 · RESUMEN EJECUTIVO DE VARIACIONES Y ADICIONALES", 8);

        // Only the label changes with the mode; B2 holds valorUfRef in both cases, and every peso
        // formula in the workbook multiplies by it.
        wsResumen.Cell(2, 1).Value = muestraUf ? "VALOR UF REF:" : "FACTOR INTERNO:";
        wsResumen.Cell(2, 1).Style.Font.Bold = true;
        wsResumen.Cell(2, 1).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Right;
        // B2 is the single source of the factor, so editing it in Excel reprices column D here,
        // column M on sheet two and columns H and G on sheet three.
        wsResumen.Cell(2, 2).SetValue(ClosedXmlExportStyler.ToDouble(valorUfRef));
        wsResumen.Cell(2, 2).Style.Font.Bold = true;
        wsResumen.Cell(2, 2).Style.NumberFormat.Format = ClosedXmlExportStyler.ClpExcelFormat();

        wsResumen.Cell(2, 3).Value = "CLIENTE / CONSTRUCTORA:";
        wsResumen.Cell(2, 3).Style.Font.Bold = true;
        wsResumen.Cell(2, 3).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Right;
        wsResumen.Cell(2, 4).Value = summary.ClientName;

        wsResumen.Cell(2, 5).Value = "PROYECTO:";
        wsResumen.Cell(2, 5).Style.Font.Bold = true;
        wsResumen.Cell(2, 5).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Right;
        wsResumen.Cell(2, 6).Value = summary.ProjectTitle;

        wsResumen.Cell(2, 7).Value = "FECHA:";
        wsResumen.Cell(2, 7).Style.Font.Bold = true;
        wsResumen.Cell(2, 7).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Right;
        // The date is written as text in day-month-year order, so Excel stores it as a string
        // rather than a date serial.
        wsResumen.Cell(2, 8).Value = summary.FechaComparacion.ToString("dd-MM-yyyy");

        wsResumen.Cell(3, 1).Value = "VERSIÓN BASE:";
        wsResumen.Cell(3, 1).Style.Font.Bold = true;
        wsResumen.Cell(3, 1).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Right;
        wsResumen.Cell(3, 2).Value = summary.BaselineLabel;

        wsResumen.Cell(3, 3).Value = "VERSIÓN MODIFICADA:";
        wsResumen.Cell(3, 3).Style.Font.Bold = true;
        wsResumen.Cell(3, 3).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Right;
        wsResumen.Cell(3, 4).Value = summary.CurrentLabel;

        wsResumen.Cell(3, 5).Value = "CONTRATISTA:";
        wsResumen.Cell(3, 5).Style.Font.Bold = true;
        wsResumen.Cell(3, 5).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Right;
        wsResumen.Cell(3, 6).Value = summary.ContractorName;

        // With the header on row 5, the data rows land on 6 (base), 7 (modified), 8 (additions), 9
        // (deductions) and 10 (net). The formulas below hard-code C6, C8 and C9, so inserting a
        // row here shifts every reference.
        int r = 5;
        ClosedXmlExportStyler.SetHeaderRow(wsResumen, r, new[]
        {
            "CONCEPTO FINANCIERO",
            "PARTIDAS",
            muestraUf ? "MONTO EN UF" : "MONTO $",
            muestraUf ? "MONTO EN CLP" : "MONTO $",
            "INCIDENCIA %",
            "OBSERVACIÓN"
        });
        r++;

        wsResumen.Cell(r, 1).Value = $"Presupuesto Base ({summary.BaselineLabel})";
        // PARTIDAS counts only the rows whose baseline amount is positive, so items that are new
        // in the current version are left out of this count.
        wsResumen.Cell(r, 2).SetValue(summary.Rows.Count(row => row.BaselineUf > 0));
        // Column C always receives the UF figure from the summary, and column D converts it with
        // the factor in B2. In peso mode column C is hidden later, but D still reads it.
        wsResumen.Cell(r, 3).SetValue(ClosedXmlExportStyler.ToDouble(summary.BaselineUf));
        wsResumen.Cell(r, 3).Style.NumberFormat.Format = ufClpFormat;
        wsResumen.Cell(r, 4).FormulaA1 = $"C{r}*$B$2";
        wsResumen.Cell(r, 4).Style.NumberFormat.Format = ClosedXmlExportStyler.ClpExcelFormat();
        // The baseline is the 100% reference; every other incidence on this sheet divides by its
        // amount.
        wsResumen.Cell(r, 5).SetValue(1.0);
        wsResumen.Cell(r, 5).Style.NumberFormat.Format = "0.00%";
        wsResumen.Cell(r, 6).Value = "Oferta contractual de referencia";
        r++;

        wsResumen.Cell(r, 1).Value = $"Presupuesto Modificado ({summary.CurrentLabel})";
        wsResumen.Cell(r, 2).SetValue(summary.Rows.Count(row => row.CurrentUf > 0));
        wsResumen.Cell(r, 3).SetValue(ClosedXmlExportStyler.ToDouble(summary.CurrentUf));
        wsResumen.Cell(r, 3).Style.NumberFormat.Format = ufClpFormat;
        wsResumen.Cell(r, 4).FormulaA1 = $"C{r}*$B$2";
        wsResumen.Cell(r, 4).Style.NumberFormat.Format = ClosedXmlExportStyler.ClpExcelFormat();
        // Modified over baseline gives the resulting size: a base of 1000 and a modified total of
        // 1100 show 110.00%. A zero baseline yields Excel's #DIV/0! in this and the following
        // incidence cells.
        wsResumen.Cell(r, 5).FormulaA1 = $"C{r}/C{r - 1}";
        wsResumen.Cell(r, 5).Style.NumberFormat.Format = "0.00%";
        wsResumen.Cell(r, 6).Value = "Estado resultante post-modificación";
        r++;

        wsResumen.Cell(r, 1).Value = "🟢 Obras Adicionales y Mayores Metrajes (+)";
        wsResumen.Cell(r, 1).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#059669");
        // Counts the items added outright plus the modified items whose amount rose, matching the
        // two kinds that the additions total covers.
        wsResumen.Cell(r, 2).SetValue(summary.AddedCount + summary.Rows.Count(row => row.DiffKind == RevisionDiffKind.Modificado && row.DeltaUf > 0));
        wsResumen.Cell(r, 3).SetValue(ClosedXmlExportStyler.ToDouble(summary.TotalAdicionalesUf));
        wsResumen.Cell(r, 3).Style.NumberFormat.Format = ufClpFormat;
        wsResumen.Cell(r, 3).Style.Font.Bold = true;
        wsResumen.Cell(r, 3).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#059669");
        wsResumen.Cell(r, 4).FormulaA1 = $"C{r}*$B$2";
        wsResumen.Cell(r, 4).Style.NumberFormat.Format = ClosedXmlExportStyler.ClpExcelFormat();
        wsResumen.Cell(r, 4).Style.Font.Bold = true;
        wsResumen.Cell(r, 4).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#059669");
        // C6 is the baseline row fixed by r starting at 5, so each incidence is a share of the
        // original contract.
        wsResumen.Cell(r, 5).FormulaA1 = $"C{r}/C6";
        wsResumen.Cell(r, 5).Style.NumberFormat.Format = "0.00%";
        wsResumen.Cell(r, 6).Value = "Aprobación y cobro a constructora";
        r++;

        wsResumen.Cell(r, 1).Value = "🔴 Obras Deductivas y Menores Metrajes (-)";
        wsResumen.Cell(r, 1).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#DC2626");
        // Mirrors the additions row: removed items plus the modified items whose amount fell.
        wsResumen.Cell(r, 2).SetValue(summary.RemovedCount + summary.Rows.Count(row => row.DiffKind == RevisionDiffKind.Modificado && row.DeltaUf < 0));
        wsResumen.Cell(r, 3).SetValue(ClosedXmlExportStyler.ToDouble(summary.TotalDeductivosUf));
        wsResumen.Cell(r, 3).Style.NumberFormat.Format = ufClpFormat;
        wsResumen.Cell(r, 3).Style.Font.Bold = true;
        wsResumen.Cell(r, 3).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#DC2626");
        wsResumen.Cell(r, 4).FormulaA1 = $"C{r}*$B$2";
        wsResumen.Cell(r, 4).Style.NumberFormat.Format = ClosedXmlExportStyler.ClpExcelFormat();
        wsResumen.Cell(r, 4).Style.Font.Bold = true;
        wsResumen.Cell(r, 4).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#DC2626");
        wsResumen.Cell(r, 5).FormulaA1 = $"C{r}/C6";
        wsResumen.Cell(r, 5).Style.NumberFormat.Format = "0.00%";
        wsResumen.Cell(r, 6).Value = "Deducción de presupuesto contratado";
        r++;

        wsResumen.Cell(r, 1).Value = "⚡ SALDO NETO RECLAMO DE ADICIONALES";
        wsResumen.Cell(r, 1).Style.Font.Bold = true;
        // Counts every row with a non-zero delta, whatever its sign.
        wsResumen.Cell(r, 2).SetValue(summary.Rows.Count(row => row.DeltaUf != 0));
        // The net is the plain sum of rows 8 and 9, so the deductions figure enters with its own
        // sign; additions of 120 and deductions of -45 give 75.
        wsResumen.Cell(r, 3).FormulaA1 = "C8+C9";
        wsResumen.Cell(r, 3).Style.NumberFormat.Format = ufClpFormat;
        wsResumen.Cell(r, 3).Style.Font.Bold = true;
        wsResumen.Cell(r, 4).FormulaA1 = $"C{r}*$B$2";
        wsResumen.Cell(r, 4).Style.NumberFormat.Format = ClosedXmlExportStyler.ClpExcelFormat();
        wsResumen.Cell(r, 4).Style.Font.Bold = true;
        wsResumen.Cell(r, 5).FormulaA1 = $"C{r}/C6";
        wsResumen.Cell(r, 5).Style.NumberFormat.Format = "0.00%";
        wsResumen.Cell(r, 6).Value = "Monto a facturar vía Orden de Cambio";
        
        wsResumen.Range(r, 1, r, 6).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#EFF6FF");
        // Widths are fitted before hiding, so column C keeps its width if it is unhidden later.
        wsResumen.Columns().AdjustToContents();

        if (!muestraUf)
        {
            // In peso mode both amount headers read "MONTO $", and only the converted column D
            // stays visible.
            wsResumen.Column(3).Hide();
        }

        // --- HOJA 2: DETALLE DE VARIACIONES ---
        var wsDetalle = wb.Worksheets.Add("02_DETALLE_VARIACIONES");
        ClosedXmlExportStyler.PrepareClosedXmlSheet(wsDetalle);
        ClosedXmlExportStyler.AddSheetTitle(wsDetalle, "02 · DETALLE COMPARATIVO DE PARTIDAS", 15);

        // The header sits on row 3, so data starts on row 4, which is the fixed start of the SUM
        // ranges in the totals row.
        int hDetalle = 3;
        ClosedXmlExportStyler.SetHeaderRow(wsDetalle, hDetalle, new[]
        {
            "ÍTEM",
            "DESCRIPCIÓN DE LA PARTIDA",
            "UNIDAD",
            "CANT. BASE",
            "CANT. ACT.",
            "DELTA CANTIDAD",
            muestraUf ? "P.U. BASE UF" : "P.U. BASE $",
            muestraUf ? "P.U. ACT. UF" : "P.U. ACT. $",
            muestraUf ? "DELTA P.U. UF" : "DELTA P.U. $",
            muestraUf ? "TOTAL BASE UF" : "TOTAL BASE $",
            muestraUf ? "TOTAL ACT. UF" : "TOTAL ACT. $",
            muestraUf ? "DELTA TOTAL UF" : "DELTA TOTAL $",
            "DELTA TOTAL CLP",
            "ESTADO SEMÁFORO",
            "DETALLE TÉCNICO DE LA MODIFICACIÓN"
        });

        var dr = hDetalle + 1;
        foreach (var cr in summary.Rows)
        {
            wsDetalle.Cell(dr, 1).SetValue(cr.Item);
            wsDetalle.Cell(dr, 1).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Left;
            wsDetalle.Cell(dr, 2).SetValue(cr.Descripcion);
            wsDetalle.Cell(dr, 3).SetValue(cr.Unidad);
            wsDetalle.Cell(dr, 3).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Left;
            wsDetalle.Cell(dr, 4).SetValue(ClosedXmlExportStyler.ToDouble(cr.CantidadBase));
            wsDetalle.Cell(dr, 4).Style.NumberFormat.Format = "#,##0.##";
            wsDetalle.Cell(dr, 5).SetValue(ClosedXmlExportStyler.ToDouble(cr.CantidadActual));
            wsDetalle.Cell(dr, 5).Style.NumberFormat.Format = "#,##0.##";
            // The quantity delta is an Excel formula rather than a stored value, so it follows any
            // manual edit to columns D or E. The three-part format prints an explicit sign and
            // shows a dash for zero.
            wsDetalle.Cell(dr, 6).FormulaA1 = $"E{dr}-D{dr}";
            wsDetalle.Cell(dr, 6).Style.NumberFormat.Format = "+#,##0.##;-#,##0.##;\"—\"";
            wsDetalle.Cell(dr, 6).Style.Font.Bold = true;

            // Unit prices and totals arrive in UF. In peso mode they are multiplied by valorUfRef
            // in code, so columns G–L hold pesos as fixed numbers and do not follow later edits to
            // B2.
            wsDetalle.Cell(dr, 7).SetValue(ClosedXmlExportStyler.ToDouble(muestraUf ? cr.PuUfBase : cr.PuUfBase * valorUfRef));
            wsDetalle.Cell(dr, 7).Style.NumberFormat.Format = ufClpFormat;
            wsDetalle.Cell(dr, 8).SetValue(ClosedXmlExportStyler.ToDouble(muestraUf ? cr.PuUfActual : cr.PuUfActual * valorUfRef));
            wsDetalle.Cell(dr, 8).Style.NumberFormat.Format = ufClpFormat;
            wsDetalle.Cell(dr, 9).FormulaA1 = $"H{dr}-G{dr}";
            // The UF delta keeps three decimals; the peso delta is rounded to whole pesos with a
            // currency sign.
            wsDetalle.Cell(dr, 9).Style.NumberFormat.Format = muestraUf ? "+0.000;-0.000;\"—\"" : "+$ #,##0;-$ #,##0;\"—\"";

            wsDetalle.Cell(dr, 10).SetValue(ClosedXmlExportStyler.ToDouble(muestraUf ? cr.BaselineUf : cr.BaselineUf * valorUfRef));
            wsDetalle.Cell(dr, 10).Style.NumberFormat.Format = ufClpFormat;
            wsDetalle.Cell(dr, 11).SetValue(ClosedXmlExportStyler.ToDouble(muestraUf ? cr.CurrentUf : cr.CurrentUf * valorUfRef));
            wsDetalle.Cell(dr, 11).Style.NumberFormat.Format = ufClpFormat;
            wsDetalle.Cell(dr, 12).FormulaA1 = $"K{dr}-J{dr}";
            wsDetalle.Cell(dr, 12).Style.NumberFormat.Format = muestraUf ? "+#,##0.000;-#,##0.000;\"—\"" : "+$ #,##0;-$ #,##0;\"—\"";
            wsDetalle.Cell(dr, 12).Style.Font.Bold = true;
            // Column M multiplies the total delta by sheet one's factor. In peso mode this column
            // is hidden near the end of the sheet, leaving column L as the visible peso delta.
            wsDetalle.Cell(dr, 13).FormulaA1 = $"L{dr}*'01_RESUMEN_EJECUTIVO'!$B$2";
            wsDetalle.Cell(dr, 13).Style.NumberFormat.Format = "+$ #,##0;-$ #,##0;\"—\"";
            wsDetalle.Cell(dr, 13).Style.Font.Bold = true;

            // The badge text comes from the row. The branches below colour the badge cell and the
            // two delta-total cells by kind, and any other kind keeps the default styling.
            wsDetalle.Cell(dr, 14).SetValue(cr.DisplayBadge);
            wsDetalle.Cell(dr, 14).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Left;
            wsDetalle.Cell(dr, 14).Style.Font.Bold = true;

            // Added items are green and removed items are red in all three coloured cells.
            if (cr.DiffKind == RevisionDiffKind.Adicional)
            {
                wsDetalle.Cell(dr, 14).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#ECFDF5");
                wsDetalle.Cell(dr, 14).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#059669");
                wsDetalle.Cell(dr, 12).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#059669");
                wsDetalle.Cell(dr, 13).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#059669");
            }
            else if (cr.DiffKind == RevisionDiffKind.Deductivo)
            {
                wsDetalle.Cell(dr, 14).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#FEF2F2");
                wsDetalle.Cell(dr, 14).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#DC2626");
                wsDetalle.Cell(dr, 12).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#DC2626");
                wsDetalle.Cell(dr, 13).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#DC2626");
            }
            else if (cr.DiffKind == RevisionDiffKind.Modificado)
            {
                wsDetalle.Cell(dr, 14).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#FFFBEB");
                wsDetalle.Cell(dr, 14).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#D97706");
                // A modified row gets an amber badge, but its delta cells are coloured by the sign
                // of DeltaUf; a delta of exactly zero leaves them in the default colour.
                if (cr.DeltaUf > 0)
                {
                    wsDetalle.Cell(dr, 12).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#059669");
                    wsDetalle.Cell(dr, 13).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#059669");
                }
                else if (cr.DeltaUf < 0)
                {
                    wsDetalle.Cell(dr, 12).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#DC2626");
                    wsDetalle.Cell(dr, 13).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#DC2626");
                }
            }

            wsDetalle.Cell(dr, 15).SetValue(cr.DetalleCambio);
            dr++;
        }

        // The totals row follows directly after the last item, one row below the data range that
        // the SUM formulas cover.
        var totalRow = dr;
        wsDetalle.Cell(totalRow, 1).Value = "TOTALES";
        wsDetalle.Cell(totalRow, 1).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Left;
        // The label counts every compared row, including rows with no change.
        wsDetalle.Cell(totalRow, 2).Value = $"{summary.Rows.Count} PARTIDAS COMPARADAS";
        wsDetalle.Range(totalRow, 1, totalRow, 9).Style.Font.Bold = true;

        // The sums cover J4 to the row above the totals, matching the data start fixed by the
        // header on row 3.
        wsDetalle.Cell(totalRow, 10).FormulaA1 = $"SUM(J4:J{totalRow - 1})";
        wsDetalle.Cell(totalRow, 10).Style.NumberFormat.Format = ufClpFormat;
        wsDetalle.Cell(totalRow, 10).Style.Font.Bold = true;

        wsDetalle.Cell(totalRow, 11).FormulaA1 = $"SUM(K4:K{totalRow - 1})";
        wsDetalle.Cell(totalRow, 11).Style.NumberFormat.Format = ufClpFormat;
        wsDetalle.Cell(totalRow, 11).Style.Font.Bold = true;

        wsDetalle.Cell(totalRow, 12).FormulaA1 = $"SUM(L4:L{totalRow - 1})";
        wsDetalle.Cell(totalRow, 12).Style.NumberFormat.Format = ufClpFormat;
        wsDetalle.Cell(totalRow, 12).Style.Font.Bold = true;

        wsDetalle.Cell(totalRow, 13).FormulaA1 = $"SUM(M4:M{totalRow - 1})";
        // The peso delta total always uses the peso format, whatever the mode.
        wsDetalle.Cell(totalRow, 13).Style.NumberFormat.Format = ClosedXmlExportStyler.ClpExcelFormat();
        wsDetalle.Cell(totalRow, 13).Style.Font.Bold = true;

        // The fill spans all 15 columns, but only columns 1–9 are made bold as a range; columns
        // 10–13 are made bold one cell at a time above.
        wsDetalle.Range(totalRow, 1, totalRow, 15).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#E2E8F0");
        wsDetalle.Columns().AdjustToContents();

        if (!muestraUf)
        {
            // In peso mode the CLP delta column is hidden, as described for column M above.
            wsDetalle.Column(13).Hide();
        }

        // --- HOJA 3: SOLICITUD DE OBRAS ADICIONALES ---
        var wsOC = wb.Worksheets.Add("03_SOLICITUD_ADICIONALES");
        ClosedXmlExportStyler.PrepareClosedXmlSheet(wsOC);
        ClosedXmlExportStyler.AddSheetTitle(wsOC, "03 · SOLICITUD DE APROBACIÓN DE OBRAS ADICIONALES", 8);

        wsOC.Cell(2, 1).Value = "PROYECTO:";
        wsOC.Cell(2, 1).Style.Font.Bold = true;
        wsOC.Cell(2, 2).Value = summary.ProjectTitle;
        wsOC.Cell(2, 4).Value = "CLIENTE / ITO:";
        wsOC.Cell(2, 4).Style.Font.Bold = true;
        wsOC.Cell(2, 5).Value = summary.ClientName;

        wsOC.Cell(2, 7).Value = muestraUf ? "VALOR UF:" : "FACTOR INTERNO:";
        wsOC.Cell(2, 7).Style.Font.Bold = true;
        // The factor cell links to sheet one rather than copying the value, so changing B2 there
        // reprices the whole request.
        wsOC.Cell(2, 8).FormulaA1 = "'01_RESUMEN_EJECUTIVO'!$B$2";
        wsOC.Cell(2, 8).Style.NumberFormat.Format = ClosedXmlExportStyler.ClpExcelFormat();

        // The header sits on row 4, so the first item is on row 5, which is the fixed start of the
        // sums in the totals row.
        int hOC = 4;
        ClosedXmlExportStyler.SetHeaderRow(wsOC, hOC, new[]
        {
            "ÍTEM",
            "DESCRIPCIÓN DE LA PARTIDA ADICIONAL",
            "UNIDAD",
            "CANTIDAD",
            muestraUf ? "P.U. UF" : "P.U. $",
            muestraUf ? "TOTAL ADICIONAL UF" : "TOTAL ADICIONAL $",
            "TOTAL ADICIONAL CLP",
            "JUSTIFICACIÓN TÉCNICA"
        });

        var oc = hOC + 1;
        // Includes every row whose amount rose, both new items and modified items with a positive
        // delta; rows with zero or negative deltas are left out of the request.
        var adicList = summary.Rows.Where(row => row.DeltaUf > 0).ToList();
        foreach (var rAdic in adicList)
        {
            wsOC.Cell(oc, 1).SetValue(rAdic.Item);
            wsOC.Cell(oc, 1).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Left;
            wsOC.Cell(oc, 2).SetValue(rAdic.Descripcion);
            wsOC.Cell(oc, 3).SetValue(rAdic.Unidad);
            wsOC.Cell(oc, 3).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Left;

            // The requested quantity is the quantity increase when there is one, otherwise the
            // current quantity, otherwise 1. A price-only change with a delta of 0 and a current
            // quantity of 10 requests 10 units.
            decimal deltaCantidad = rAdic.DeltaCantidad > 0 ? rAdic.DeltaCantidad : (rAdic.CantidadActual > 0 ? rAdic.CantidadActual : 1m);
            // When the current unit price is not positive, or a modified item's quantity did not
            // rise, the price is derived from the delta instead. deltaCantidad is never zero
            // because of the fallback to 1 above. For example, DeltaUf 12 over a quantity of 4
            // gives 3 per unit.
            decimal puUfBase = rAdic.PuUfActual > 0 && !(rAdic.DiffKind == RevisionDiffKind.Modificado && rAdic.DeltaCantidad <= 0) ? rAdic.PuUfActual : (rAdic.DeltaUf / deltaCantidad);

            // Column F is the quantity times the unit price, so with the derived price it
            // reproduces DeltaUf. For example, a quantity of 4 and a derived price of 3 give 12.
            wsOC.Cell(oc, 4).SetValue(ClosedXmlExportStyler.ToDouble(deltaCantidad));
            wsOC.Cell(oc, 4).Style.NumberFormat.Format = "#,##0.##";
            // As on sheet two, the peso unit price is converted in code with valorUfRef and stored
            // as a fixed value.
            wsOC.Cell(oc, 5).SetValue(ClosedXmlExportStyler.ToDouble(muestraUf ? puUfBase : puUfBase * valorUfRef));
            wsOC.Cell(oc, 5).Style.NumberFormat.Format = ufClpFormat;
            wsOC.Cell(oc, 6).FormulaA1 = $"D{oc}*E{oc}";
            wsOC.Cell(oc, 6).Style.NumberFormat.Format = ufClpFormat;
            wsOC.Cell(oc, 6).Style.Font.Bold = true;
            // Column G converts the row total with sheet one's factor and is hidden in peso mode
            // below.
            wsOC.Cell(oc, 7).FormulaA1 = $"F{oc}*'01_RESUMEN_EJECUTIVO'!$B$2";
            wsOC.Cell(oc, 7).Style.NumberFormat.Format = ClosedXmlExportStyler.ClpExcelFormat();
            wsOC.Cell(oc, 7).Style.Font.Bold = true;
            wsOC.Cell(oc, 8).SetValue(rAdic.DetalleCambio);
            oc++;
        }

        var ocTotal = oc;
        wsOC.Cell(ocTotal, 1).Value = "TOTAL ADICIONALES APROBACIÓN:";
        // Merge returns the merged range, so the bold style applies to the label spanning columns
        // A to E.
        wsOC.Range(ocTotal, 1, ocTotal, 5).Merge().Style.Font.Bold = true;
        wsOC.Range(ocTotal, 1, ocTotal, 5).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Right;
        // The sums start at F5 because the first item sits on row 5. With no qualifying rows, the
        // totals land directly under the header.
        wsOC.Cell(ocTotal, 6).FormulaA1 = $"SUM(F5:F{ocTotal - 1})";
        wsOC.Cell(ocTotal, 6).Style.NumberFormat.Format = ufClpFormat;
        wsOC.Cell(ocTotal, 6).Style.Font.Bold = true;
        wsOC.Cell(ocTotal, 7).FormulaA1 = $"SUM(G5:G{ocTotal - 1})";
        wsOC.Cell(ocTotal, 7).Style.NumberFormat.Format = ClosedXmlExportStyler.ClpExcelFormat();
        wsOC.Cell(ocTotal, 7).Style.Font.Bold = true;
        wsOC.Range(ocTotal, 1, ocTotal, 8).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#ECFDF5");
        if (!muestraUf)
        {
            // In peso mode column F already holds pesos, so the extra CLP column is hidden.
            wsOC.Column(7).Hide();
        }

        // The signature block starts four rows below the totals, with the contractor, site
        // inspection and client each in its own column (2, 5 and 7), a line above and two caption
        // rows below.
        int sigRow = ocTotal + 4;
        wsOC.Cell(sigRow, 2).Value = "____________________________________";
        wsOC.Cell(sigRow, 5).Value = "____________________________________";
        wsOC.Cell(sigRow, 7).Value = "____________________________________";
        wsOC.Cell(sigRow + 1, 2).Value = summary.ContractorName;
        wsOC.Cell(sigRow + 1, 2).Style.Font.Bold = true;
        wsOC.Cell(sigRow + 2, 2).Value = "Contratista Eléctrico / Reg. SEC";
        wsOC.Cell(sigRow + 1, 5).Value = "Inspección Técnica de Obra (ITO)";
        wsOC.Cell(sigRow + 1, 5).Style.Font.Bold = true;
        wsOC.Cell(sigRow + 2, 5).Value = "Conforme Replanteo en Terreno";
        wsOC.Cell(sigRow + 1, 7).Value = summary.ClientName;
        wsOC.Cell(sigRow + 1, 7).Style.Font.Bold = true;
        wsOC.Cell(sigRow + 2, 7).Value = "Administración de Obra / Constructora";

        // Widths are fitted after the signature text is written, so the long underscore lines
        // widen columns 2, 5 and 7.
        wsOC.Columns().AdjustToContents();
        // The first save happens here; any earlier failure leaves no file at outputPath, because
        // the previous copy was already deleted.
        wb.SaveAs(outputPath);
    }
}
