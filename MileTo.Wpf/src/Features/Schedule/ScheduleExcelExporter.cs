/*
 * Writes the schedule to a one-sheet workbook at path. The sheet has a title block, then a header
 * in row 5 with nine fixed columns and one narrow S column per week. Below that comes one row per
 * schedule row with its week range, dates, incidence and a shaded bar over its weeks. Formats,
 * column widths and the frozen header are set after all rows are written, and saving comes last.
 */
using ClosedXML.Excel;

namespace MileTo.Wpf.Features.Schedule;

/// <summary>
/// Exporta el cronograma de obra a Excel: una fila por capítulo/partida con sus semanas y fechas
/// (las mismas reglas de la pantalla: la semana 1 parte en la fecha de inicio) y una carta Gantt
/// de columnas S1..Sn sombreadas.
/// </summary>
public static class ScheduleExcelExporter
{
    public static void Export(ProjectInfoRow project, IReadOnlyList<ScheduleChapterRow> rows, int totalSemanas, DateTime fechaInicio, string path)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Cronograma");

        ws.Cell(1, 1).Value = "CRONOGRAMA DE OBRA";
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 14;
        ws.Cell(2, 1).Value = "Proyecto: " + project.Nombre + " · " + project.Cliente;
        ws.Cell(3, 1).Value = $"Inicio: {fechaInicio:dd-MM-yyyy} · Plazo: {totalSemanas} semanas";

        const int headerRow = 5;
        string[] headers = ["Ítem", "Descripción", "Semana inicio", "Duración (semanas)", "Semana fin", "Inicio", "Fin", "Predecesora", "% Incidencia"];
        for (int c = 0; c < headers.Length; c++)
            ws.Cell(headerRow, c + 1).Value = headers[c];
        // With nine fixed headers the first week column is 10, so S1 is column 10 and week w lands
        // in column 9 + w.
        var firstWeekCol = headers.Length + 1;
        for (int w = 1; w <= totalSemanas; w++)
        {
            ws.Cell(headerRow, firstWeekCol + w - 1).Value = $"S{w}";
            ws.Column(firstWeekCol + w - 1).Width = 4;
        }

        var header = ws.Range(headerRow, 1, headerRow, firstWeekCol + totalSemanas - 1);
        header.Style.Font.Bold = true;
        header.Style.Fill.BackgroundColor = XLColor.FromTheme(XLThemeColor.Accent1);
        header.Style.Font.FontColor = XLColor.White;

        var row = headerRow + 1;
        foreach (var r in rows)
        {
            // The last week is inclusive: start 3 with duration 2 gives 3 + 2 − 1 = 4, and a zero
            // duration at week 1 gives 0, which is raised to 1.
            var semanaFin = Math.Max(1, r.SemanaInicio + r.DuracionSemanas - 1);
            ws.Cell(row, 1).Value = r.ItemCode;
            // Indents two spaces per level below the first; level 3 gets four spaces, and levels 0
            // and 1 get none.
            ws.Cell(row, 2).Value = new string(' ', Math.Max(0, r.NivelJerarquico - 1) * 2) + r.Descripcion;
            ws.Cell(row, 3).Value = r.SemanaInicio;
            ws.Cell(row, 4).Value = r.DuracionSemanas;
            ws.Cell(row, 5).Value = semanaFin;
            ws.Cell(row, 6).Value = fechaInicio.AddDays((r.SemanaInicio - 1) * 7);
            ws.Cell(row, 7).Value = fechaInicio.AddDays(semanaFin * 7);
            ws.Cell(row, 8).Value = r.Predecesora;
            // Stored as a fraction so the 0.0% format shows it: 12.5 becomes 0.125 and shows as
            // 12.5%.
            ws.Cell(row, 9).Value = r.PorcentajeIncidencia / 100m;
            if (r.EsTitulo)
                ws.Range(row, 1, row, headers.Length).Style.Font.Bold = true;

            // Shading is clipped to weeks 1..totalSemanas, so a bar past the plazo is cut and a
            // row starting after it gets no shading.
            for (int w = Math.Max(1, r.SemanaInicio); w <= Math.Min(totalSemanas, semanaFin); w++)
                ws.Cell(row, firstWeekCol + w - 1).Style.Fill.BackgroundColor = r.EsTitulo ? XLColor.FromHtml("#1E3A8A") : XLColor.FromHtml("#60A5FA");
            row++;
        }

        if (row > headerRow + 1)
        {
            ws.Range(headerRow + 1, 6, row - 1, 7).Style.DateFormat.Format = "dd-MM-yyyy";
            ws.Range(headerRow + 1, 9, row - 1, 9).Style.NumberFormat.Format = "0.0%";
        }

        for (int c = 1; c <= headers.Length; c++)
            ws.Column(c).AdjustToContents();
        ws.SheetView.FreezeRows(headerRow);
        wb.SaveAs(path);
    }
}
