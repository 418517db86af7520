/*
 * Builds Excel workbooks of change orders with ClosedXML and saves them to a path. Export writes
 * one order as two sheets: a summary with a header block, an item table and cost rows, and an
 * annex with one row per material. ExportList writes a single sheet for a list of orders, with
 * approved and pending sums and a per-order table. Both methods turn UF amounts into cell values
 * through a local ToMoney and a matching number format. Each sheet is prepared, titled, filled,
 * styled as a table, sized and finalized through ClosedXmlExportStyler before the workbook is
 * saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using MileTo.Infrastructure;

namespace MileTo.Wpf.Features.ChangeOrders;

public static class ChangeOrderExcelExporter
{
    public static void Export(ChangeOrderRow oc, ProjectInfoRow project, bool muestraUf, decimal ufRate, string filePath)
    {
        // With muestraUf set, the UF amount is written unchanged. Otherwise it is multiplied by
        // ufRate and rounded to a whole number, with halves rounded away from zero. For example,
        // 2.5 UF at a rate of 37000 gives 92500, and a product of 1234.5 becomes 1235. The cast to
        // double happens after rounding.
        double ToMoney(decimal uf) => muestraUf ? (double)uf : (double)Math.Round(uf * ufRate, 0, MidpointRounding.AwayFromZero);

        // The using declaration disposes the workbook when the method returns, which is after
        // SaveAs has run.
        using var wb = new XLWorkbook();

        // This format pairs with ToMoney. UF values show three decimals and a UF suffix. Peso
        // values have already been rounded, so they show no decimals.
        var fmtMoneda = muestraUf ? "#,##0.000 \"UF\"" : "\"$\"#,##0";

        // --- 1. HOJA RESUMEN ---
        var ws = wb.Worksheets.Add("Resumen Adicional");
        ClosedXmlExportStyler.PrepareClosedXmlSheet(ws);

        // The title spans 9 columns, which is the width of the item table below.
        ClosedXmlExportStyler.AddSheetTitle(ws, "ORDEN DE CAMBIO / ADICIONAL DE OBRA — " + oc.Numero, 9);

        // Info Bloque
        ws.Cell(3, 1).Value = "Proyecto / Obra:"; ws.Cell(3, 2).Value = project.Nombre ?? "Sin nombre";
        // Missing project fields are replaced by fixed placeholder text, so no cell in this block
        // is left null.
        ws.Cell(3, 5).Value = "Tipo:"; ws.Cell(3, 6).Value = project.TipoProyecto ?? "Instalación Eléctrica";
        ws.Cell(3, 8).Value = "Fecha:"; ws.Cell(3, 9).Value = oc.FechaCreacion.ToString("dd/MM/yyyy");

        ws.Cell(4, 1).Value = "Cliente / Mandante:"; ws.Cell(4, 2).Value = project.Cliente ?? "Sin mandante";
        ws.Cell(4, 5).Value = "Ubicación:"; ws.Cell(4, 6).Value = project.Ubicacion ?? "Sin ubicación";
        ws.Cell(4, 8).Value = "Estado:"; ws.Cell(4, 9).Value = oc.Estado;

        ws.Cell(5, 1).Value = "Título Adicional:"; ws.Cell(5, 2).Value = oc.Titulo;
        // The ternary binds looser than ??. A non-blank CreadoPor wins; otherwise UsuarioNombre is
        // used, then "Estimador".
        ws.Cell(5, 5).Value = "Elaborado por:"; ws.Cell(5, 6).Value = !string.IsNullOrWhiteSpace(oc.CreadoPor) ? oc.CreadoPor : project.UsuarioNombre ?? "Estimador";
        // N0 formats the rate with separators from the current culture.
        ws.Cell(5, 8).Value = "Moneda:"; ws.Cell(5, 9).Value = muestraUf ? "UF" : $"CLP (1 UF = ${ufRate:N0})";

        // Row 6 gets its value only when the note has non-blank text. Its label cell is still
        // bolded below and its font still sized, even when the row is empty.
        if (!string.IsNullOrWhiteSpace(oc.Nota))
        {
            ws.Cell(6, 1).Value = "Nota / Justificación:"; ws.Cell(6, 2).Value = oc.Nota; ws.Range(6, 2, 6, 9).Merge();
        }

        ws.Range(3, 1, 6, 9).Style.Font.FontSize = 9.5;
        ws.Cell(3, 1).Style.Font.Bold = true; ws.Cell(3, 5).Style.Font.Bold = true; ws.Cell(3, 8).Style.Font.Bold = true;
        ws.Cell(4, 1).Style.Font.Bold = true; ws.Cell(4, 5).Style.Font.Bold = true; ws.Cell(4, 8).Style.Font.Bold = true;
        ws.Cell(5, 1).Style.Font.Bold = true; ws.Cell(5, 5).Style.Font.Bold = true; ws.Cell(5, 8).Style.Font.Bold = true;
        ws.Cell(6, 1).Style.Font.Bold = true;

        // --- TABLA DE ÍTEMS DEL ADICIONAL ---
        int hRow = 8; ClosedXmlExportStyler.SetHeaderRow(ws, hRow, new[] { "ÍTEM", "DESCRIPCIÓN DE LA PARTIDA", "TIPO", "UNIDAD", "CANT. BASE", "Δ CANT. ADICIONAL", "CANT. NUEVA", "P.U. VENTA", "SUBTOTAL VENTA" });
        // Item rows start directly under the header, so the first one is row 9.
        int rRow = hRow + 1;
        foreach (var l in oc.Lineas)
        {
            // A title line becomes a single row merged across all 9 columns, holding the item and
            // description text only. No quantities or prices are written for it.
            if (l.EsTitulo)
            {
                ws.Range(rRow, 1, rRow, 9).Merge();
                ws.Cell(rRow, 1).Value = l.Item + "  " + l.DescripcionPartida;
                ws.Cell(rRow, 1).Style.Font.Bold = true; ws.Cell(rRow, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#E2E8F0"); ws.Cell(rRow, 1).Style.Font.FontColor = XLColor.FromHtml("#0B2447");
                rRow++;
            }
            else
            {
                ws.Cell(rRow, 1).Value = l.Item; ws.Cell(rRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Cell(rRow, 2).Value = l.DescripcionPartida;
                ws.Cell(rRow, 3).Value = l.EsContractual ? "Contractual" : "Extraordinaria";
                ws.Cell(rRow, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Cell(rRow, 4).Value = l.Unidad;
                ws.Cell(rRow, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                ws.Cell(rRow, 5).SetValue((double)l.CantidadBase); ws.Cell(rRow, 5).Style.NumberFormat.Format = "#,##0.0";
                // The three-part format shows a sign on positive and negative deltas and a bare
                // 0.0 for zero. For example, 3 shows as +3.0 and -2.5 as -2.5.
                ws.Cell(rRow, 6).SetValue((double)l.CantidadAdicional); ws.Cell(rRow, 6).Style.NumberFormat.Format = "+#,##0.0;-#,##0.0;0.0"; ws.Cell(rRow, 6).Style.Font.Bold = true;
                ws.Cell(rRow, 7).SetValue((double)l.CantidadNueva); ws.Cell(rRow, 7).Style.NumberFormat.Format = "#,##0.0";
                // In peso mode the unit price and the subtotal are each rounded on their own. The
                // shown subtotal therefore comes from SubtotalUf and is not recomputed from the
                // price and quantity cells.
                ws.Cell(rRow, 8).SetValue(ToMoney(l.PrecioUnitarioContratoUf)); ws.Cell(rRow, 8).Style.NumberFormat.Format = fmtMoneda;
                ws.Cell(rRow, 9).SetValue(ToMoney(l.SubtotalUf)); ws.Cell(rRow, 9).Style.NumberFormat.Format = fmtMoneda; ws.Cell(rRow, 9).Style.Font.Bold = true;
                rRow++;
            }
        }
        // With no lines, rRow is still 9, so rRow - 1 equals hRow. The table then covers only the
        // header row instead of ending above it.
        int endPartidasRow = Math.Max(rRow - 1, hRow);
        ClosedXmlExportStyler.StyleClosedXmlTable(ws, hRow, 1, endPartidasRow, 9, "tbl_partidas_adicional");

        // --- OPEN BOOK DE COSTOS ---
        int rs = rRow;
        // The cost rows start on the row right after the last item, with no gap. Each label is
        // merged across columns 1–8 and its value goes in column 9.
        ws.Range(rs, 1, rs, 8).Merge(); ws.Cell(rs, 1).Value = "SUBTOTAL COSTO DIRECTO:"; ws.Cell(rs, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right; ws.Cell(rs, 1).Style.Font.Bold = true;
        // These amounts come from the order's stored delta fields, not from a sum of the item rows
        // above.
        ws.Cell(rs, 9).SetValue(ToMoney(oc.DeltaCostoUf)); ws.Cell(rs, 9).Style.NumberFormat.Format = fmtMoneda; ws.Cell(rs, 9).Style.Font.Bold = true;
        ws.Range(rs, 1, rs, 9).Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9"); rs++;

        // rg, ru and rv each take the current rs. rs is advanced after each of the first three
        // rows, so the rows stack one under another.
        int rg = rs;
        // N1 shows the percentage with one decimal, for example 12.5%.
        ws.Range(rg, 1, rg, 8).Merge(); ws.Cell(rg, 1).Value = $"GASTOS GENERALES ({oc.GastosGeneralesPct:N1}%):"; ws.Cell(rg, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        ws.Cell(rg, 9).SetValue(ToMoney(oc.DeltaGastosGeneralesUf)); ws.Cell(rg, 9).Style.NumberFormat.Format = fmtMoneda;
        ws.Range(rg, 1, rg, 9).Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9"); rs++;

        int ru = rs;
        ws.Range(ru, 1, ru, 8).Merge(); ws.Cell(ru, 1).Value = $"UTILIDAD ({oc.UtilidadPct:N1}%):"; ws.Cell(ru, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        ws.Cell(ru, 9).SetValue(ToMoney(oc.DeltaUtilidadUf)); ws.Cell(ru, 9).Style.NumberFormat.Format = fmtMoneda;
        ws.Range(ru, 1, ru, 9).Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9"); rs++;

        int rv = rs;
        // No rs++ follows this row because it is the last row of the sheet.
        ws.Range(rv, 1, rv, 8).Merge(); ws.Cell(rv, 1).Value = "TOTAL VENTA NETO ADICIONAL:"; ws.Cell(rv, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right; ws.Cell(rv, 1).Style.Font.Bold = true; ws.Cell(rv, 1).Style.Font.FontSize = 11;
        ws.Cell(rv, 9).SetValue(ToMoney(oc.DeltaVentaUf)); ws.Cell(rv, 9).Style.NumberFormat.Format = fmtMoneda; ws.Cell(rv, 9).Style.Font.Bold = true; ws.Cell(rv, 9).Style.Font.FontSize = 11;
        ws.Range(rv, 1, rv, 9).Style.Fill.BackgroundColor = XLColor.FromHtml("#DCFCE7"); ws.Range(rv, 1, rv, 9).Style.Font.FontColor = XLColor.FromHtml("#15803D");

        ws.Column(1).Width = 8; ws.Column(2).Width = 46; ws.Column(3).Width = 14; ws.Column(4).Width = 8; ws.Column(5).Width = 12; ws.Column(6).Width = 14; ws.Column(7).Width = 12; ws.Column(8).Width = 16; ws.Column(9).Width = 18;
        // Column widths are set before the finalize step on each sheet.
        ClosedXmlExportStyler.FinalizeClosedXmlWorksheet(ws);

        // --- 2. HOJA DE CUBICACIÓN Y MATERIALES ---
        var wsM = wb.Worksheets.Add("Cubicación y Materiales");
        ClosedXmlExportStyler.PrepareClosedXmlSheet(wsM);

        // The annex title spans 8 columns to match the materials table.
        ClosedXmlExportStyler.AddSheetTitle(wsM, "ANEXO: PLANILLA DE MATERIALES Y CUBICACIÓN — " + oc.Numero, 8);

        int hm = 4; ClosedXmlExportStyler.SetHeaderRow(wsM, hm, new[] { "PARTIDA ÍTEM", "DESCRIPCIÓN PARTIDA", "CÓDIGO MATERIAL", "DESCRIPCIÓN MATERIAL", "UNIDAD", "CANTIDAD", "P.U. COSTO", "TOTAL COSTO" });
        int rm = hm + 1;
        // Only non-title lines with a non-null, non-empty material list are used. Each material
        // becomes its own row, and the line's item and description repeat on every one of those
        // rows.
        foreach (var l in oc.Lineas.Where(l => !l.EsTitulo && l.Materiales != null && l.Materiales.Count > 0))
        {
            foreach (var c in l.Materiales)
            {
                wsM.Cell(rm, 1).Value = l.Item; wsM.Cell(rm, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                wsM.Cell(rm, 2).Value = l.DescripcionPartida;
                wsM.Cell(rm, 3).Value = c.Codigo; wsM.Cell(rm, 4).Value = c.Descripcion;
                wsM.Cell(rm, 5).Value = c.Unidad; wsM.Cell(rm, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                wsM.Cell(rm, 6).SetValue((double)c.Cantidad); wsM.Cell(rm, 6).Style.NumberFormat.Format = "#,##0.00";
                wsM.Cell(rm, 7).SetValue(ToMoney(c.UfUnit)); wsM.Cell(rm, 7).Style.NumberFormat.Format = fmtMoneda;
                wsM.Cell(rm, 8).SetValue(ToMoney(c.UfTotal)); wsM.Cell(rm, 8).Style.NumberFormat.Format = fmtMoneda; wsM.Cell(rm, 8).Style.Font.Bold = true;
                rm++;
            }
        }
        // As on the first sheet, an empty material list leaves the table range on the header row
        // alone.
        int endMatsRow = Math.Max(rm - 1, hm);
        ClosedXmlExportStyler.StyleClosedXmlTable(wsM, hm, 1, endMatsRow, 8, "tbl_materiales_adicional");

        // The total row is written only when at least one material row exists. This keeps the sum
        // from getting an inverted range such as H5:H4.
        if (endMatsRow > hm)
        {
            wsM.Range(rm, 1, rm, 7).Merge();
            wsM.Cell(rm, 1).Value = "TOTAL MATERIALES ADICIONAL:";
            wsM.Cell(rm, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            wsM.Cell(rm, 1).Style.Font.Bold = true;
            // This is a live spreadsheet formula over the data rows. For example, material rows 5
            // to 12 give =SUM(H5:H12). In peso mode it adds up the values that were already
            // rounded.
            wsM.Cell(rm, 8).FormulaA1 = $"=SUM(H{hm + 1}:H{endMatsRow})";
            wsM.Cell(rm, 8).Style.NumberFormat.Format = fmtMoneda; wsM.Cell(rm, 8).Style.Font.Bold = true;
            wsM.Range(rm, 1, rm, 8).Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9");
        }

        wsM.Column(1).Width = 14; wsM.Column(2).Width = 36; wsM.Column(3).Width = 18; wsM.Column(4).Width = 44;
        wsM.Column(5).Width = 8; wsM.Column(6).Width = 12; wsM.Column(7).Width = 16; wsM.Column(8).Width = 18;
        ClosedXmlExportStyler.FinalizeClosedXmlWorksheet(wsM);

        wb.SaveAs(filePath);
    }

    /// <summary>
    /// Summarizes several orders on one sheet. originalContractUf is the base that the approved
    /// amounts are added to.
    /// </summary>
    public static void ExportList(IReadOnlyList<ChangeOrderRow> orders, ProjectInfoRow project, decimal originalContractUf, bool muestraUf, decimal ufRate, string filePath)
    {
        double ToMoney(decimal uf) => muestraUf ? (double)uf : (double)Math.Round(uf * ufRate, 0, MidpointRounding.AwayFromZero);

        using var wb = new XLWorkbook();
        var fmtMoneda = muestraUf ? "#,##0.000 \"UF\"" : "\"$\"#,##0";

        var ws = wb.Worksheets.Add("Control Adicionales");
        ClosedXmlExportStyler.PrepareClosedXmlSheet(ws);

        ClosedXmlExportStyler.AddSheetTitle(ws, "CONTROL GENERAL DE ADICIONALES Y AUMENTOS DE CONTRATO", 9);

        ws.Cell(3, 1).Value = "Proyecto / Obra:"; ws.Cell(3, 2).Value = project.Nombre ?? "Sin nombre";
        ws.Cell(3, 5).Value = "Tipo:"; ws.Cell(3, 6).Value = project.TipoProyecto ?? "Instalación Eléctrica";
        // This sheet is stamped with the current local date at export time, not with any order's
        // creation date.
        ws.Cell(3, 8).Value = "Fecha Emisión:"; ws.Cell(3, 9).Value = DateTime.Now.ToString("dd/MM/yyyy");

        ws.Cell(4, 1).Value = "Cliente / Mandante:"; ws.Cell(4, 2).Value = project.Cliente ?? "Sin mandante";
        ws.Cell(4, 5).Value = "Ubicación:"; ws.Cell(4, 6).Value = project.Ubicacion ?? "Sin ubicación";
        // This is the number of orders passed in, whatever their state.
        ws.Cell(4, 8).Value = "Total Adicionales:"; ws.Cell(4, 9).Value = orders.Count;

        ws.Range(3, 1, 4, 9).Style.Font.FontSize = 9.5;
        ws.Cell(3, 1).Style.Font.Bold = true; ws.Cell(3, 5).Style.Font.Bold = true; ws.Cell(3, 8).Style.Font.Bold = true;
        ws.Cell(4, 1).Style.Font.Bold = true; ws.Cell(4, 5).Style.Font.Bold = true; ws.Cell(4, 8).Style.Font.Bold = true;

        // Resumen Financiero Macro (Fila 6)
        decimal apro = orders.Where(x => x.Estado == "Aprobado").Sum(x => x.DeltaVentaUf);
        // States are matched as exact, case-sensitive strings. An order whose state is not
        // "Aprobado", "Borrador" or "En revisión" is counted in neither sum.
        decimal pend = orders.Where(x => x.Estado == "Borrador" || x.Estado == "En revisión").Sum(x => x.DeltaVentaUf);
        // Only approved amounts change the projected total. For example, an original of 1000 UF
        // with 50 approved and 20 pending gives 1050.
        decimal total = originalContractUf + apro;

        // Row 6 holds three label/value pairs, in columns 1/2, 4/5 and 7/8.
        ws.Cell(6, 1).Value = "CONTRATO ORIGINAL:"; ws.Cell(6, 2).SetValue(ToMoney(originalContractUf)); ws.Cell(6, 2).Style.NumberFormat.Format = fmtMoneda; ws.Cell(6, 2).Style.Font.Bold = true;
        ws.Cell(6, 4).Value = "APROBADOS MANDANTE:"; ws.Cell(6, 5).SetValue(ToMoney(apro)); ws.Cell(6, 5).Style.NumberFormat.Format = fmtMoneda; ws.Cell(6, 5).Style.Font.Bold = true; ws.Cell(6, 5).Style.Font.FontColor = XLColor.FromHtml("#15803D");
        ws.Cell(6, 7).Value = "EN TRÁMITE / ITO:"; ws.Cell(6, 8).SetValue(ToMoney(pend)); ws.Cell(6, 8).Style.NumberFormat.Format = fmtMoneda; ws.Cell(6, 8).Style.Font.Bold = true; ws.Cell(6, 8).Style.Font.FontColor = XLColor.FromHtml("#B45309");

        ws.Cell(7, 1).Value = "TOTAL OBRA PROYECTADO:"; ws.Cell(7, 2).SetValue(ToMoney(total)); ws.Cell(7, 2).Style.NumberFormat.Format = fmtMoneda; ws.Cell(7, 2).Style.Font.Bold = true; ws.Cell(7, 2).Style.Font.FontSize = 11;
        // The fill and outside border frame rows 6–7 across all 9 columns as one block.
        ws.Range(6, 1, 7, 9).Style.Fill.BackgroundColor = XLColor.FromHtml("#F8FAFC"); ws.Range(6, 1, 7, 9).Style.Border.OutsideBorder = XLBorderStyleValues.Thin; ws.Range(6, 1, 7, 9).Style.Border.OutsideBorderColor = XLColor.FromHtml("#E2E8F0");

        // Tabla de Órdenes de Cambio Registradas
        int hRow = 9; ClosedXmlExportStyler.SetHeaderRow(ws, hRow, new[] { "N° ADICIONAL", "TÍTULO", "ESTADO", "PARTIDAS", "FECHA", "CREADA POR", "COSTO DIRECTO", "VENTA NETA", "NOTA / JUSTIFICACIÓN" });
        int rRow = hRow + 1;
        // dataStart records the first data row (10) so the SUM formulas below can start there.
        int dataStart = rRow;
        foreach (var oc in orders)
        {
            ws.Cell(rRow, 1).Value = oc.Numero; ws.Cell(rRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center; ws.Cell(rRow, 1).Style.Font.Bold = true;
            ws.Cell(rRow, 2).Value = oc.Titulo;
            ws.Cell(rRow, 3).Value = oc.Estado; ws.Cell(rRow, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // This count includes title lines, since the whole Lineas list is counted.
            ws.Cell(rRow, 4).Value = oc.Lineas.Count; ws.Cell(rRow, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Cell(rRow, 5).Value = oc.FechaCreacion.ToString("dd/MM/yyyy"); ws.Cell(rRow, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // Unlike Export, this writes CreadoPor as it is, with no fallback name.
            ws.Cell(rRow, 6).Value = oc.CreadoPor;
            ws.Cell(rRow, 7).SetValue(ToMoney(oc.DeltaCostoUf)); ws.Cell(rRow, 7).Style.NumberFormat.Format = fmtMoneda;
            ws.Cell(rRow, 8).SetValue(ToMoney(oc.DeltaVentaUf)); ws.Cell(rRow, 8).Style.NumberFormat.Format = fmtMoneda; ws.Cell(rRow, 8).Style.Font.Bold = true;
            ws.Cell(rRow, 9).Value = oc.Nota;
            rRow++;
        }

        // With no orders, the table range falls back to the header row alone, and the totals row
        // below is skipped.
        int endRow = Math.Max(rRow - 1, hRow);
        ClosedXmlExportStyler.StyleClosedXmlTable(ws, hRow, 1, endRow, 9, "tbl_control_adicionales");

        if (endRow > hRow)
        {
            ws.Range(rRow, 1, rRow, 6).Merge(); ws.Cell(rRow, 1).Value = "TOTALES ACUMULADOS:"; ws.Cell(rRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right; ws.Cell(rRow, 1).Style.Font.Bold = true;
            // The sums cover every order listed, whatever its state, unlike the row-6 figures. For
            // example, three orders in rows 10–12 give =SUM(G10:G12).
            ws.Cell(rRow, 7).FormulaA1 = $"=SUM(G{dataStart}:G{endRow})"; ws.Cell(rRow, 7).Style.NumberFormat.Format = fmtMoneda; ws.Cell(rRow, 7).Style.Font.Bold = true;
            ws.Cell(rRow, 8).FormulaA1 = $"=SUM(H{dataStart}:H{endRow})"; ws.Cell(rRow, 8).Style.NumberFormat.Format = fmtMoneda; ws.Cell(rRow, 8).Style.Font.Bold = true;
            ws.Range(rRow, 1, rRow, 9).Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9");
        }

        ws.Column(1).Width = 14; ws.Column(2).Width = 36; ws.Column(3).Width = 14; ws.Column(4).Width = 10; ws.Column(5).Width = 12;
        ws.Column(6).Width = 18; ws.Column(7).Width = 18; ws.Column(8).Width = 18; ws.Column(9).Width = 30;
        ClosedXmlExportStyler.FinalizeClosedXmlWorksheet(ws);

        wb.SaveAs(filePath);
    }
}
