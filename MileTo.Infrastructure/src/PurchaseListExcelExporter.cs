/*
 * Writes three kinds of single-sheet Excel workbooks with ClosedXML: a consolidated purchase list,
 * a request for quotation for suppliers, and a purchase order. Each public method checks its
 * arguments, deletes any file already at the path, and fills a header block, one header row and
 * one row per request row. It then applies table styling, number formats, a totals block and
 * frozen header rows, and saves. Derived columns are written as Excel formulas on the same row, so
 * totals recompute when the workbook is edited. Unit prices come from PrecioUnitario, which picks
 * UF or peso values and converts UF to pesos with a fallback rate.
 */
#nullable disable
using System;
using ClosedXML.Excel;
using System.Linq;
using System.IO;

namespace MileTo.Infrastructure;

/// <summary>
/// Holds no fields, so an instance carries no state between exports and the three methods do not
/// depend on call order.
/// </summary>
public sealed class PurchaseListExcelExporter : IPurchaseListExcelExporter
{
    /// <summary>
    /// Builds the consolidated purchase list, where purchase quantity and totals are sheet formulas
    /// built from net quantity, tolerance and unit price.
    /// </summary>
    public void Export(string path, PurchaseListExcelRequest request)
    {
        // Both argument checks run before the file system is touched, so a bad call leaves any
        // existing file in place.
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Ruta de exportación requerida.", nameof(path));
        if (request is null)
            throw new ArgumentNullException(nameof(request));

        // The old file is removed before the workbook is built, so if building or saving throws,
        // no file remains at the path.
        if (File.Exists(path))
            File.Delete(path);

        // The using declaration disposes the workbook when the method returns, after SaveAs has
        // written it.
        using var wb = new XLWorkbook();
        wb.Style.Font.FontName = "Segoe UI";
        wb.Style.Font.FontSize = 9;

        var ws = wb.Worksheets.Add("ListaCompra");
        ClosedXmlExportStyler.PrepareClosedXmlSheet(ws);
        ClosedXmlExportStyler.AddSheetTitle(ws, "LISTA DE COMPRA CONSOLIDADA", columnCount: 12);

        ws.Cell(2, 1).Value = "Proyecto";
        ws.Cell(2, 2).Value = request.ProjectTitle;
        ws.Cell(2, 4).Value = "Tolerancia";
        // ToleranciaPct is held in percent units and divided by 100 so the "0.00%" format displays
        // it correctly, e.g. 5 becomes 0.05 and shows as 5.00%.
        ws.Cell(2, 5).SetValue(ClosedXmlExportStyler.ToDouble(request.ToleranciaPct / 100m));
        ws.Cell(2, 5).Style.NumberFormat.Format = "0.00%";
        ws.Cell(2, 7).Value = "Fecha";
        // The timestamp is stored as a date value rather than text, so the cell format controls
        // how it appears.
        ws.Cell(2, 8).SetValue(AppClock.Now);
        ws.Cell(2, 8).Style.NumberFormat.Format = "dd-mm-yyyy hh:mm";
        ws.Range(2, 1, 2, 8).Style.Font.Bold = true;

        var headerRow = 4;
        // The same MuestraUf flag chooses this label, the unit price in PrecioUnitario and the
        // format from FormatoMoneda, which keeps headers, values and formats in the same currency.
        var monedaLabel = request.MuestraUf ? "UF" : "$";
        ClosedXmlExportStyler.SetHeaderRow(ws, headerRow, new[]
        {
            "RANK",
            "CÓDIGO",
            "DESCRIPCIÓN",
            "UNIDAD",
            "CATEGORÍA",
            "CANTIDAD NETA",
            "TOLERANCIA %",
            "CANTIDAD COMPRA",
            $"PRECIO MAT {monedaLabel}",
            $"TOTAL NETO {monedaLabel}",
            $"TOTAL COMPRA {monedaLabel}",
            "LÍNEAS"
        }, 1);

        // Data starts on the row right below the header, and rank follows the enumeration order of
        // request.Rows without re-sorting.
        var r = headerRow + 1;
        var rank = 1;
        foreach (var x in request.Rows)
        {
            ws.Cell(r, 1).SetValue(rank++);
            ws.Cell(r, 2).Value = x.Codigo;
            ws.Cell(r, 3).Value = x.Descripcion;
            ws.Cell(r, 4).Value = x.Unidad;
            ws.Cell(r, 5).Value = x.Categoria;
            ws.Cell(r, 6).SetValue(ClosedXmlExportStyler.ToDouble(x.CantidadNeta));
            ws.Cell(r, 7).SetValue(ClosedXmlExportStyler.ToDouble(x.ToleranciaPct / 100m));
            // Purchase quantity is H = F*(1+G), e.g. net 100 with tolerance 0.05 gives 105;
            // editing F or G in Excel updates H and the totals that depend on it.
            ws.Cell(r, 8).FormulaA1 = $"F{r}*(1+G{r})";
            ws.Cell(r, 9).SetValue(ClosedXmlExportStyler.ToDouble(PrecioUnitario(x, request)));
            // J is the net total (net quantity times price) and K the purchase total (purchase
            // quantity times price), both on the same row.
            ws.Cell(r, 10).FormulaA1 = $"F{r}*I{r}";
            ws.Cell(r, 11).FormulaA1 = $"H{r}*I{r}";
            ws.Cell(r, 12).SetValue(x.Lineas);
            r++;
        }

        // With no rows, r is still headerRow + 1, so lastRow equals headerRow and the table covers
        // only the header.
        var lastRow = Math.Max(r - 1, headerRow);
        ClosedXmlExportStyler.StyleClosedXmlTable(ws, headerRow, firstColumn: 1, lastRow, lastColumn: 12, "tbl_lista_compra");
        // Math.Max keeps every format range at least one row below the header, so an empty list
        // still yields a valid range.
        ws.Range(headerRow + 1, 6, Math.Max(lastRow, headerRow + 1), 6).Style.NumberFormat.Format = "#,##0.00";
        ws.Range(headerRow + 1, 7, Math.Max(lastRow, headerRow + 1), 7).Style.NumberFormat.Format = "0.00%";
        ws.Range(headerRow + 1, 8, Math.Max(lastRow, headerRow + 1), 8).Style.NumberFormat.Format = "#,##0.00";
        ws.Range(headerRow + 1, 9, Math.Max(lastRow, headerRow + 1), 11).Style.NumberFormat.Format = FormatoMoneda(request);
        ws.Range(headerRow + 1, 12, Math.Max(lastRow, headerRow + 1), 12).Style.NumberFormat.Format = "#,##0";

        // One blank row separates the data from the totals row.
        var totRow = lastRow + 2;
        ws.Cell(totRow, 10).Value = $"TOTAL COMPRA {monedaLabel}";
        ws.Cell(totRow, 10).Style.Font.Bold = true;
        // The SUM is written only when data rows exist; otherwise a constant 0 avoids a range that
        // would end above its start, such as K5:K4.
        ws.Cell(totRow, 11).FormulaA1 = lastRow > headerRow ? $"SUM(K{headerRow + 1}:K{lastRow})" : "0";
        ws.Cell(totRow, 11).Style.NumberFormat.Format = FormatoMoneda(request);
        ws.Range(totRow, 10, totRow, 11).Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(0xE5, 0xF1, 0xFF));
        ws.Range(totRow, 10, totRow, 11).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

        // Freezing through headerRow keeps the title, project block and column headers visible
        // while scrolling.
        ws.SheetView.FreezeRows(headerRow);
        ws.Column(3).Width = 48;
        ws.Column(5).Width = 22;
        ClosedXmlExportStyler.FinalizeClosedXmlWorksheet(ws);

        wb.SaveAs(path);
    }

    /// <summary>
    /// Adapts the request to the three-argument overload that ExportPurchaseOrder also uses.
    /// </summary>
    private static decimal PrecioUnitario(CompraMaterialViewModel x, PurchaseListExcelRequest request) =>
        PrecioUnitario(x, request.MuestraUf, request.ValorUfClp);

    /// <summary>
    /// In UF mode the UF unit price is returned as is; in peso mode a positive peso price wins,
    /// otherwise the UF price is converted, e.g. a peso price of 0 with a UF price of 2 and a rate
    /// of 40000 gives 80000.
    /// </summary>
    private static decimal PrecioUnitario(CompraMaterialViewModel x, bool muestraUf, decimal valorUfClp)
    {
        if (muestraUf)
            return x.MatUfUnitario;
        if (x.MatClpUnitario > 0)
            return x.MatClpUnitario;
        return x.MatUfUnitario * ValorUf(valorUfClp);
    }

    /// <summary>
    /// A rate of zero or below is replaced by PriceConversion.DefaultValorUfClp, so a missing rate
    /// does not zero out converted prices.
    /// </summary>
    private static decimal ValorUf(decimal valorUfClp) => valorUfClp > 0 ? valorUfClp : PriceConversion.DefaultValorUfClp;

    private static string FormatoMoneda(PurchaseListExcelRequest request) =>
        request.MuestraUf ? ClosedXmlExportStyler.UfExcelFormat() : "$ #,##0";

    /// <summary>
    /// Builds a quotation sheet for suppliers, where price, delivery time, offered brand and
    /// remarks are left empty to be filled in, and totals follow as prices are typed.
    /// </summary>
    public void ExportRfq(string path, PurchaseListRfqRequest request)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Ruta de exportación requerida.", nameof(path));
        if (request is null)
            throw new ArgumentNullException(nameof(request));

        if (File.Exists(path))
            File.Delete(path);

        using var wb = new XLWorkbook();
        wb.Style.Font.FontName = "Segoe UI";
        wb.Style.Font.FontSize = 9;

        var ws = wb.Worksheets.Add("Cotizacion_RFQ");
        ClosedXmlExportStyler.PrepareClosedXmlSheet(ws);
        ClosedXmlExportStyler.AddSheetTitle(ws, "SOLICITUD DE COTIZACIÓN DE MATERIALES (RFQ)", columnCount: 12);

        // An empty or whitespace company name falls back to fixed text; otherwise the name is
        // trimmed.
        var empresa = string.IsNullOrWhiteSpace(request.CompanyName) ? "MileTo" : request.CompanyName.Trim();
        ws.Cell(2, 1).Value = "Proyecto:";
        ws.Cell(2, 2).Value = request.ProjectTitle;
        ws.Cell(2, 4).Value = "Empresa solicitante:";
        ws.Cell(2, 5).Value = empresa;
        ws.Cell(2, 7).Value = "Fecha emisión:";
        ws.Cell(2, 8).SetValue(AppClock.Now);
        ws.Cell(2, 8).Style.NumberFormat.Format = "dd-mm-yyyy";
        ws.Range(2, 1, 2, 8).Style.Font.Bold = true;
        ws.Cell(3, 1).Value = "Instrucciones:";
        ws.Cell(3, 2).Value = "Favor ingresar Precio Unitario Neto, Plazo de Entrega y Marca Ofertada en las columnas correspondientes. Enviar planilla formalmente cotizada.";
        // The instruction text is merged across columns B to L so it reads as one line over the
        // table width.
        ws.Range(3, 2, 3, 12).Merge();
        ws.Cell(3, 1).Style.Font.Bold = true;
        ws.Cell(3, 2).Style.Font.Italic = true;

        var headerRow = 5;
        ClosedXmlExportStyler.SetHeaderRow(ws, headerRow, new[]
        {
            "ÍTEM",
            "CÓDIGO",
            "DESCRIPCIÓN DEL MATERIAL",
            "UD.",
            "CANTIDAD REQUERIDA",
            "CATEGORÍA",
            "MARCA / REF.",
            "PRECIO UNITARIO NETO ($)",
            "TOTAL NETO ($)",
            "PLAZO ENTREGA (DÍAS)",
            "MARCA OFERTADA",
            "OBSERVACIONES / EQUIVALENCIAS"
        }, 1);
        // Column H gets its own header colours, matching the pale fill given to each price cell
        // below, to mark the column suppliers must complete.
        ws.Cell(headerRow, 8).Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(0xFE, 0xF0, 0x8A));
        ws.Cell(headerRow, 8).Style.Font.FontColor = XLColor.FromColor(System.Drawing.Color.FromArgb(0x71, 0x3F, 0x12));

        var r = headerRow + 1;
        var item = 1;
        foreach (var x in request.Rows)
        {
            ws.Cell(r, 1).SetValue(item++);
            ws.Cell(r, 2).Value = x.Codigo;
            ws.Cell(r, 3).Value = x.Descripcion;
            ws.Cell(r, 4).Value = x.Unidad;
            // Quantity here is CantidadCompra, not the net quantity used by Export, and is written
            // as a number.
            ws.Cell(r, 5).SetValue(ClosedXmlExportStyler.ToDouble(x.CantidadCompra));
            ws.Cell(r, 6).Value = x.Categoria;
            // An empty supplier reference shows a dash instead of a blank cell.
            ws.Cell(r, 7).Value = string.IsNullOrWhiteSpace(x.Proveedor) ? "—" : x.Proveedor;
            // The price cell is left blank; Excel treats a blank as 0 in E*H, so the row total
            // shows 0 until a price is entered.
            ws.Cell(r, 8).Value = Blank.Value;
            ws.Cell(r, 8).Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(0xFE, 0xFC, 0xE8));
            ws.Cell(r, 9).FormulaA1 = $"E{r}*H{r}";
            ws.Cell(r, 10).Value = Blank.Value;
            ws.Cell(r, 11).Value = Blank.Value;
            ws.Cell(r, 12).Value = Blank.Value;
            r++;
        }

        var lastRow = Math.Max(r - 1, headerRow);
        ClosedXmlExportStyler.StyleClosedXmlTable(ws, headerRow, firstColumn: 1, lastRow, lastColumn: 12, "tbl_rfq_proveedor");
        ws.Range(headerRow + 1, 1, Math.Max(lastRow, headerRow + 1), 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Range(headerRow + 1, 4, Math.Max(lastRow, headerRow + 1), 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Range(headerRow + 1, 5, Math.Max(lastRow, headerRow + 1), 5).Style.NumberFormat.Format = "#,##0.00";
        // This request has no currency choice here, so price and total columns are always
        // formatted in pesos.
        ws.Range(headerRow + 1, 8, Math.Max(lastRow, headerRow + 1), 9).Style.NumberFormat.Format = "$ #,##0";
        ws.Range(headerRow + 1, 10, Math.Max(lastRow, headerRow + 1), 10).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        var totRow = lastRow + 2;
        ws.Cell(totRow, 8).Value = "TOTAL OFERTA PROVEEDOR NETO ($)";
        ws.Cell(totRow, 8).Style.Font.Bold = true;
        ws.Cell(totRow, 9).FormulaA1 = lastRow > headerRow ? $"SUM(I{headerRow + 1}:I{lastRow})" : "0";
        ws.Cell(totRow, 9).Style.NumberFormat.Format = "$ #,##0";
        ws.Cell(totRow, 9).Style.Font.Bold = true;
        ws.Range(totRow, 8, totRow, 9).Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(0xE5, 0xF1, 0xFF));
        ws.Range(totRow, 8, totRow, 9).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

        ws.SheetView.FreezeRows(headerRow);
        ws.Column(1).Width = 8;
        ws.Column(2).Width = 16;
        ws.Column(3).Width = 44;
        ws.Column(4).Width = 8;
        ws.Column(5).Width = 18;
        ws.Column(6).Width = 18;
        ws.Column(7).Width = 18;
        ws.Column(8).Width = 24;
        ws.Column(9).Width = 20;
        ws.Column(10).Width = 18;
        ws.Column(11).Width = 24;
        ws.Column(12).Width = 32;
        ClosedXmlExportStyler.FinalizeClosedXmlWorksheet(ws);

        wb.SaveAs(path);
    }

    /// <summary>
    /// Builds a purchase order with line totals, a net subtotal, 19% IVA, a grand total and a
    /// signature block.
    /// </summary>
    public void ExportPurchaseOrder(string path, PurchaseOrderExcelRequest request)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Ruta de exportación requerida.", nameof(path));
        if (request is null)
            throw new ArgumentNullException(nameof(request));

        if (File.Exists(path))
            File.Delete(path);

        using var wb = new XLWorkbook();
        wb.Style.Font.FontName = "Segoe UI";
        wb.Style.Font.FontSize = 9;

        var ws = wb.Worksheets.Add("OrdenDeCompra");
        ClosedXmlExportStyler.PrepareClosedXmlSheet(ws);
        ClosedXmlExportStyler.AddSheetTitle(ws, "ORDEN DE COMPRA — MATERIALES ELÉCTRICOS", columnCount: 7);

        var empresa = string.IsNullOrWhiteSpace(request.CompanyName) ? "MileTo" : request.CompanyName.Trim();
        // A blank order number is replaced by one built from AppClock.Now in the form
        // OC-yyyyMMdd-HHmm.
        var numeroOc = !string.IsNullOrWhiteSpace(request.NumeroOc) ? request.NumeroOc : $"OC-{AppClock.Now:yyyyMMdd}-{AppClock.Now:HHmm}";

        ws.Cell(2, 1).Value = "N° Orden de Compra:";
        ws.Cell(2, 2).Value = numeroOc;
        ws.Cell(2, 4).Value = "Empresa Emisora:";
        ws.Cell(2, 5).Value = empresa;
        ws.Cell(2, 6).Value = "Fecha Emisión:";
        ws.Cell(2, 7).SetValue(AppClock.Now);
        ws.Cell(2, 7).Style.NumberFormat.Format = "dd-mm-yyyy";
        ws.Range(2, 1, 2, 7).Style.Font.Bold = true;

        ws.Cell(3, 1).Value = "Proyecto / Obra:";
        ws.Cell(3, 2).Value = request.ProjectTitle;
        ws.Cell(3, 4).Value = "Proveedor / Distribuidor:";
        // A blank supplier name falls back to fixed placeholder text.
        ws.Cell(3, 5).Value = string.IsNullOrWhiteSpace(request.Proveedor) ? "Distribuidor Autorizado" : request.Proveedor;
        ws.Cell(3, 6).Value = "Moneda:";
        // Row 3 states the currency so the sheet reads correctly without the header labels.
        ws.Cell(3, 7).Value = request.MuestraUf ? "UF" : "CLP ($)";
        ws.Range(3, 1, 3, 7).Style.Font.Bold = true;

        ws.Cell(4, 1).Value = "Lugar de Entrega:";
        ws.Cell(4, 2).Value = "En Faena / Obra según coordinación con Jefe de Terreno.";
        ws.Range(4, 2, 4, 7).Merge();
        ws.Cell(4, 1).Style.Font.Bold = true;
        ws.Cell(4, 2).Style.Font.Italic = true;

        var headerRow = 6;
        var monedaLabel = request.MuestraUf ? "UF" : "$";
        ClosedXmlExportStyler.SetHeaderRow(ws, headerRow, new[]
        {
            "ÍTEM",
            "CÓDIGO",
            "DESCRIPCIÓN DEL MATERIAL",
            "UD.",
            "CANTIDAD A COMPRAR",
            $"PRECIO UNITARIO NETO ({monedaLabel})",
            $"TOTAL NETO ({monedaLabel})"
        }, 1);

        var r = headerRow + 1;
        var item = 1;
        foreach (var x in request.Rows)
        {
            ws.Cell(r, 1).SetValue(item++);
            ws.Cell(r, 2).Value = x.Codigo;
            ws.Cell(r, 3).Value = x.Descripcion;
            ws.Cell(r, 4).Value = x.Unidad;
            ws.Cell(r, 5).SetValue(ClosedXmlExportStyler.ToDouble(x.CantidadCompra));
            // Uses the same price selection as Export through the three-argument overload, since
            // this request type differs.
            ws.Cell(r, 6).SetValue(ClosedXmlExportStyler.ToDouble(PrecioUnitario(x, request.MuestraUf, request.ValorUfClp)));
            // Line total G = E*F, so editing quantity or price updates the subtotal chain below.
            ws.Cell(r, 7).FormulaA1 = $"E{r}*F{r}";
            r++;
        }

        var lastRow = Math.Max(r - 1, headerRow);
        ClosedXmlExportStyler.StyleClosedXmlTable(ws, headerRow, firstColumn: 1, lastRow, lastColumn: 7, "tbl_orden_compra");
        ws.Range(headerRow + 1, 1, Math.Max(lastRow, headerRow + 1), 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Range(headerRow + 1, 4, Math.Max(lastRow, headerRow + 1), 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Range(headerRow + 1, 5, Math.Max(lastRow, headerRow + 1), 5).Style.NumberFormat.Format = "#,##0.00";
        ws.Range(headerRow + 1, 6, Math.Max(lastRow, headerRow + 1), 7).Style.NumberFormat.Format = request.MuestraUf ? ClosedXmlExportStyler.UfExcelFormat() : "$ #,##0";

        // Subtotal, IVA and total sit on three consecutive rows after one blank row, and the IVA
        // and total formulas refer to those row numbers.
        var subtotalRow = lastRow + 2;
        var ivaRow = subtotalRow + 1;
        var totalRow = ivaRow + 1;
        var fmt = request.MuestraUf ? ClosedXmlExportStyler.UfExcelFormat() : "$ #,##0";
        ws.Cell(subtotalRow, 6).Value = $"SUBTOTAL NETO ({monedaLabel})";
        ws.Cell(subtotalRow, 6).Style.Font.Bold = true;
        // The subtotal sums G over the data rows, or is a constant 0 when there are none, as in
        // the other exports.
        ws.Cell(subtotalRow, 7).FormulaA1 = lastRow > headerRow ? $"SUM(G{headerRow + 1}:G{lastRow})" : "0";
        ws.Cell(subtotalRow, 7).Style.NumberFormat.Format = fmt;
        ws.Cell(subtotalRow, 7).Style.Font.Bold = true;
        ws.Cell(ivaRow, 6).Value = $"IVA (19%) ({monedaLabel})";
        ws.Cell(ivaRow, 6).Style.Font.Bold = true;
        // IVA is a fixed 19% of the subtotal, e.g. a subtotal of 1000 gives 190 and a total of
        // 1190.
        ws.Cell(ivaRow, 7).FormulaA1 = $"G{subtotalRow}*0.19";
        ws.Cell(ivaRow, 7).Style.NumberFormat.Format = fmt;
        ws.Cell(totalRow, 6).Value = $"TOTAL ORDEN DE COMPRA ({monedaLabel})";
        ws.Cell(totalRow, 6).Style.Font.Bold = true;
        ws.Cell(totalRow, 7).FormulaA1 = $"G{subtotalRow}+G{ivaRow}";
        ws.Cell(totalRow, 7).Style.NumberFormat.Format = fmt;
        ws.Cell(totalRow, 7).Style.Font.Bold = true;
        // The medium outside border and thin inner borders frame the three total rows as one
        // block.
        ws.Range(subtotalRow, 6, totalRow, 7).Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(0xE5, 0xF1, 0xFF));
        ws.Range(subtotalRow, 6, totalRow, 7).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        ws.Range(subtotalRow, 6, totalRow, 7).Style.Border.InsideBorder = XLBorderStyleValues.Thin;

        // The signature block starts two blank rows below the grand total, with signature lines
        // two rows under each label.
        var firmasRow = totalRow + 3;
        ws.Cell(firmasRow, 2).Value = "Solicitado por (Adquisiciones / Estimador)";
        ws.Cell(firmasRow, 2).Style.Font.Bold = true;
        ws.Cell(firmasRow, 5).Value = "Aprobado por (Jefatura de Obra / Gerencia)";
        ws.Cell(firmasRow, 5).Style.Font.Bold = true;
        ws.Cell(firmasRow + 2, 2).Value = "Firma: ___________________________";
        ws.Cell(firmasRow + 2, 5).Value = "Firma: ___________________________";

        // Freezes the rows through the column headers, as in the other two exports.
        ws.SheetView.FreezeRows(headerRow);
        ws.Column(1).Width = 8;
        ws.Column(2).Width = 16;
        ws.Column(3).Width = 46;
        ws.Column(4).Width = 8;
        ws.Column(5).Width = 20;
        ws.Column(6).Width = 22;
        ws.Column(7).Width = 22;
        ClosedXmlExportStyler.FinalizeClosedXmlWorksheet(ws);

        wb.SaveAs(path);
    }
}
