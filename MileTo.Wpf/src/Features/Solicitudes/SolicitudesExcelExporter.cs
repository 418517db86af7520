/*
 * Builds a two-sheet Excel workbook for an internal request and saves it to the given path. One
 * sheet lists materials and the other lists personal protective equipment. Both sheets share one
 * layout: a title, the request code, project, requester and date in rows 2–3, column headers in
 * row 5, and one row per item from row 6 on. Each sheet goes through ClosedXmlExportStyler in a
 * fixed order: prepare, title, header row, table styling, then finalize.
 */
using System.IO;
using ClosedXML.Excel;
using MileTo.Infrastructure;

namespace MileTo.Wpf.Features.Solicitudes;

public static class SolicitudesExcelExporter
{
    public static void Export(string path,
        string correlativo,
        string obra,
        string solicitadoPor,
        string fecha,
        IReadOnlyList<SolicitudItemRowVm> materiales,
        IReadOnlyList<SolicitudItemRowVm> epps)
    {
        // Any existing file is removed first, so the later SaveAs writes a new file rather than
        // reusing the old one.
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        using var workbook = new XLWorkbook();
        // These font settings are made on the workbook before any sheet is added.
        workbook.Style.Font.FontName = "Segoe UI";
        workbook.Style.Font.FontSize = 9;

        // Sheet 1: Materiales
        var ws1 = workbook.Worksheets.Add("Materiales e Insumos");
        ClosedXmlExportStyler.PrepareClosedXmlSheet(ws1);
        ClosedXmlExportStyler.AddSheetTitle(ws1, $"PEDIDO INTERNO - MATERIALES Y HERRAMIENTAS ({correlativo})", 6);

        ws1.Cell(2, 1).Value = "Código Solicitud";
        ws1.Cell(2, 2).Value = correlativo;
        ws1.Cell(2, 4).Value = "Obra / Proyecto";
        ws1.Cell(2, 5).Value = obra;
        ws1.Cell(3, 1).Value = "Solicitado por";
        ws1.Cell(3, 2).Value = solicitadoPor;
        ws1.Cell(3, 4).Value = "Fecha de Solicitud";
        ws1.Cell(3, 5).Value = fecha;
        ws1.Range(2, 1, 3, 5).Style.Font.Bold = true;

        // Row 4 stays blank between the request details and the table, and item rows start at row
        // 6 on both sheets.
        const int headerRow = 5;
        ClosedXmlExportStyler.SetHeaderRow(ws1, headerRow,
                ["CÓDIGO", "DESCRIPCIÓN MATERIAL / INSUMO", "U.M.", "CANTIDAD", "ENLACE / LINK", "OBSERVACIONES"], startColumn: 1);

        var row = headerRow + 1;
        foreach (var item in materiales)
        {
            ws1.Cell(row, 1).Value = item.Codigo;
            ws1.Cell(row, 2).Value = item.Descripcion;
            ws1.Cell(row, 3).Value = item.Unidad;
            // Converting Cantidad to a number lets the "#,##0" format below apply. That format
            // shows thousands separators and no decimals.
            ws1.Cell(row, 4).SetValue(ClosedXmlExportStyler.ToDouble(item.Cantidad));
            ws1.Cell(row, 5).Value = item.Link;
            ws1.Cell(row, 6).Value = item.Observaciones;
            row++;
        }

        // For example, three items fill rows 6–8, leaving row at 9, so last1 is 8. With no items,
        // row - 1 is 5, and Max keeps the table on the header row alone.
        var last1 = System.Math.Max(row - 1, headerRow);
        ClosedXmlExportStyler.StyleClosedXmlTable(ws1, headerRow, 1, last1, 6, "tbl_materiales");
        ws1.Range(headerRow + 1, 4, last1, 4).Style.NumberFormat.Format = "#,##0";
        ws1.Column(2).Width = 48;
        ws1.Column(5).Width = 24;
        ws1.Column(6).Width = 30;

        ClosedXmlExportStyler.FinalizeClosedXmlWorksheet(ws1);

        // Sheet 2: EPP
        var ws2 = workbook.Worksheets.Add("EPP");
        ClosedXmlExportStyler.PrepareClosedXmlSheet(ws2);
        ClosedXmlExportStyler.AddSheetTitle(ws2, $"PEDIDO INTERNO - ELEMENTOS DE PROTECCIÓN PERSONAL ({correlativo})", 6);

        ws2.Cell(2, 1).Value = "Código Solicitud";
        ws2.Cell(2, 2).Value = correlativo;
        ws2.Cell(2, 4).Value = "Obra / Proyecto";
        ws2.Cell(2, 5).Value = obra;
        ws2.Cell(3, 1).Value = "Solicitado por";
        ws2.Cell(3, 2).Value = solicitadoPor;
        ws2.Cell(3, 4).Value = "Fecha de Solicitud";
        ws2.Cell(3, 5).Value = fecha;
        ws2.Range(2, 1, 3, 5).Style.Font.Bold = true;

        ClosedXmlExportStyler.SetHeaderRow(ws2, headerRow,
            ["CÓDIGO", "DESCRIPCIÓN ELEMENTO EPP", "U.M.", "CANTIDAD", "ENLACE / LINK", "OBSERVACIONES"], startColumn: 1);

        // Resetting row makes the protective-equipment items also start at row 6.
        row = headerRow + 1;
        foreach (var item in epps)
        {
            ws2.Cell(row, 1).Value = item.Codigo;
            ws2.Cell(row, 2).Value = item.Descripcion;
            ws2.Cell(row, 3).Value = item.Unidad;
            ws2.Cell(row, 4).SetValue(ClosedXmlExportStyler.ToDouble(item.Cantidad));
            ws2.Cell(row, 5).Value = item.Link;
            ws2.Cell(row, 6).Value = item.Observaciones;
            row++;
        }

        var last2 = System.Math.Max(row - 1, headerRow);
        ClosedXmlExportStyler.StyleClosedXmlTable(ws2, headerRow, 1, last2, 6, "tbl_epps");
        ws2.Range(headerRow + 1, 4, last2, 4).Style.NumberFormat.Format = "#,##0";
        ws2.Column(2).Width = 48;
        ws2.Column(5).Width = 24;
        ws2.Column(6).Width = 30;

        ClosedXmlExportStyler.FinalizeClosedXmlWorksheet(ws2);

        // The file is written only after both sheets are finished, and the using declaration
        // disposes the workbook afterwards.
        workbook.SaveAs(path);
    }
}
