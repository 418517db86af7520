/*
 * Builds one Excel worksheet for an economic offer from the project export context: a company and
 * project header, an itemized budget table, net, VAT and grand-total rows, and two signature
 * boxes. Build reads the offer settings, corporate theme and project, resolving fallbacks for
 * blank values. It then asks the budget calculation service for a cost breakdown and passes it to
 * OfferClienteRowBuilder to get the client rows. The rows are written top to bottom with a running
 * row index. Each item total, group subtotal and the three final totals are Excel formulas, so the
 * sheet recalculates when quantities or unit prices are edited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;

namespace MileTo.Infrastructure;

/// <summary>
/// Stateless builder; all layout comes from a single call to Build, which appends a new sheet to
/// the workbook it is given.
/// </summary>
public static class OfferSummaryOption3SheetBuilder
{
    /// <summary>
    /// Writes everything in fixed order, starting at row 1 and moving down. It dereferences
    /// ctx.OfferSettings and ctx.Project without null checks, so both must be set. Adding a sheet
    /// whose name is already in the workbook makes ClosedXML throw, so this runs once per workbook.
    /// </summary>
    public static void Build(
        XLWorkbook wb,
        ExportProjectContext ctx,
        IBudgetCalculationService budgetCalculation)
    {
        // Sheet-wide font, size and vertical centering set here act as defaults; cells restyled
        // later override them one by one.
        var ws = wb.Worksheets.Add("MYCING");
        ws.ShowGridLines = true;
        ws.Style.Font.FontName = "Segoe UI";
        ws.Style.Font.FontSize = 9;
        ws.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        ws.Column(1).Width = 9;
        ws.Column(2).Width = 92;
        ws.Column(3).Width = 10;
        ws.Column(4).Width = 11;
        ws.Column(5).Width = 14.5;
        ws.Column(6).Width = 17;

        // Short aliases used throughout the method: o for offer settings, tema for the optional
        // corporate theme, proj for the project.
        var o = ctx.OfferSettings;
        var tema = ctx.CorporateTheme;
        var proj = ctx.Project;

        // The theme may be null or disabled; temaOk guards every later read of tema so a missing
        // theme never dereferences null.
        bool temaOk = tema?.Enabled == true;
        // Company name fallback chain: offer settings first, then the enabled theme's name, then
        // the literal "EMPRESA CONTRATISTA". Whitespace-only values count as missing at each step.
        string companyName = !string.IsNullOrWhiteSpace(o.CompanyName) ? o.CompanyName
            : temaOk && !string.IsNullOrWhiteSpace(tema.CompanyName) ? tema.CompanyName : "EMPRESA CONTRATISTA";
        // Address, phone and email become empty strings when blank. They are still printed after
        // their labels, so a missing phone shows as "Fono: " with nothing after it.
        string companyAddr = !string.IsNullOrWhiteSpace(o.CompanyAddress) ? o.CompanyAddress.Trim() : "";
        string companyPhone = !string.IsNullOrWhiteSpace(o.CompanyPhone) ? o.CompanyPhone.Trim() : "";
        string companyEmail = !string.IsNullOrWhiteSpace(o.CompanyEmail) ? o.CompanyEmail.Trim() : "";
        // Recipient comes from the offer settings, then the client name, then "Mandante". The !
        // only silences the nullable warning; the whitespace check already rules out null.
        string recipient = !string.IsNullOrWhiteSpace(o.RecipientCompany) ? o.RecipientCompany
            : !string.IsNullOrWhiteSpace(ctx.ClientName) ? ctx.ClientName! : "Mandante";
        // An unset DateTime (default) means no date was chosen, so today's date is used. This date
        // drives the header cell, the generated offer number and the year on the acceptance line.
        DateTime offerDate = o.OfferDate == default ? DateTime.Today : o.OfferDate;
        // With no offer number set, one is built as "OFT-" plus the offer date in yyyyMMdd form
        // plus "-01". The suffix is always -01, so two offers on the same date get the same
        // generated number.
        string offerNumber = !string.IsNullOrWhiteSpace(o.OfferNumber)
            ? o.OfferNumber.Trim()
            : $"OFT-{offerDate:yyyyMMdd}-01";
        // A zero or negative UF rate on the project falls back to
        // PriceConversion.DefaultValorUfClp. This rate is only used when unit prices are shown in
        // UF.
        decimal ufClp = proj.ValorUfClp > 0 ? proj.ValorUfClp : PriceConversion.DefaultValorUfClp;
        // u picks the display currency for the whole table. cur is the label printed in headers
        // and totals, and mf is the number format applied to every money cell: three decimals for
        // UF, or whole pesos with a "$ " prefix.
        bool u = ctx.MuestraUf;
        string cur = u ? "UF" : "$";
        string unitFmt = "#,##0.000";
        string clpFmt = "$ #,##0";
        string mf = u ? unitFmt : clpFmt;

        var C_BLUE = XLColor.FromHtml("#2C3E50");
        var C_ORANGE = XLColor.FromHtml("#F59E0B");
        var C_CREAM = XLColor.FromHtml("#FEF3C7");
        var C_BROWN = XLColor.FromHtml("#78350F");
        var C_TEXT = XLColor.FromHtml("#1E293B");
        var C_GREY_D = XLColor.FromHtml("#475569");
        var C_GREY = XLColor.FromHtml("#64748B");
        var C_BG_L = XLColor.FromHtml("#F1F5F9");
        var C_BORDER = XLColor.FromHtml("#CBD5E1");
        var C_ROW_B = XLColor.FromHtml("#E2E8F0");

        // These widths replace the ones set just above on columns 1 to 6, so these are the widths
        // the sheet ends with.
        ws.Column(1).Width = 3.5;
        ws.Column(2).Width = 11;
        ws.Column(3).Width = 52;
        ws.Column(4).Width = 10;
        ws.Column(5).Width = 12;
        ws.Column(6).Width = 16;
        ws.Column(7).Width = 18;

        // Título único compacto
        ws.Row(1).Height = 28;
        // The title spans A to F, the same six columns as the budget table below.
        ws.Range("A1:F1").Merge();
        ws.Cell("A1").Value = "PROPUESTA ECONÓMICA DE INSTALACIONES ELÉCTRICAS";
        ws.Cell("A1").Style.Font.Bold = true;
        ws.Cell("A1").Style.Font.FontSize = 12;
        ws.Cell("A1").Style.Font.FontColor = XLColor.White;
        ws.Cell("A1").Style.Fill.BackgroundColor = C_BLUE;
        ws.Cell("A1").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Rows 2 and 7 are kept short (8 points) as spacers between the blocks.
        ws.Row(2).Height = 8;

        // ------------------------------------------------
        // BLOQUES A y B (Izquierda: Empresa / Derecha: Proyecto)
        // ------------------------------------------------
        for (int row = 3; row <= 6; row++)
        {
            // Rows 3 to 6 are painted white across A to F before the two bordered blocks are
            // drawn, so the header area has no gridlines showing through.
            ws.Row(row).Height = 18;
            for (int ccc = 1; ccc <= 6; ccc++)
                ws.Cell(row, ccc).Style.Fill.BackgroundColor = XLColor.White;
        }

        // Fila 3: Nombre empresa / Proyecto
        var r3 = ws.Range("A3:B6"); r3.Style.Border.OutsideBorder = XLBorderStyleValues.Thin; r3.Style.Border.OutsideBorderColor = C_BORDER;
        // The company name is upper-cased and gets a fixed legal suffix appended. The left block
        // (A3:B6) holds the company, and the right block (C3:F6) holds the project.
        ws.Range("A3:B3").Merge(); ws.Cell("A3").Value = companyName.ToUpperInvariant() + " INGENIERÍA ELÉCTRICA LTDA.";
        ws.Cell("A3").Style.Font.Bold = true; ws.Cell("A3").Style.Font.FontSize = 10.5; ws.Cell("A3").Style.Font.FontColor = C_BLUE;

        // The RUT prefix appears only when the offer settings carry one; otherwise just the
        // contractor description is shown.
        ws.Range("A4:B4").Merge(); ws.Cell("A4").Value = !string.IsNullOrWhiteSpace(o.CompanyRut) ? $"RUT: {o.CompanyRut} · Contratista de Obras Eléctricas" : "Contratista de Obras Eléctricas";
        ws.Cell("A4").Style.Font.FontSize = 8.5; ws.Cell("A4").Style.Font.FontColor = C_GREY;

        ws.Range("A5:B5").Merge(); ws.Cell("A5").Value = $"Fono: {companyPhone}  |  Email: {companyEmail}";
        ws.Cell("A5").Style.Font.FontSize = 8.5; ws.Cell("A5").Style.Font.FontColor = C_GREY;

        ws.Range("A6:B6").Merge(); ws.Cell("A6").Value = $"Dirección: {companyAddr}";
        ws.Cell("A6").Style.Font.FontSize = 8.5; ws.Cell("A6").Style.Font.FontColor = C_GREY;

        var r3d = ws.Range("C3:F6"); r3d.Style.Border.OutsideBorder = XLBorderStyleValues.Thin; r3d.Style.Border.OutsideBorderColor = C_BORDER;
        // A null project title prints as "PROYECTO: " with nothing after it.
        ws.Range("C3:F3").Merge(); ws.Cell("C3").Value = "PROYECTO: " + (ctx.ProjectTitle ?? "").ToUpperInvariant();
        ws.Cell("C3").Style.Font.Bold = true; ws.Cell("C3").Style.Font.FontSize = 10.5; ws.Cell("C3").Style.Font.FontColor = C_BLUE;
        ws.Cell("C3").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        ws.Range("C4:F4").Merge(); ws.Cell("C4").Value = "MANDANTE: " + (recipient ?? "").ToUpperInvariant();
        ws.Cell("C4").Style.Font.Bold = true; ws.Cell("C4").Style.Font.FontSize = 9.0; ws.Cell("C4").Style.Font.FontColor = C_GREY_D;
        ws.Cell("C4").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Location text is fixed. ValidityDays is printed as stored, so zero prints "0 DÍAS".
        ws.Range("C5:F5").Merge(); ws.Cell("C5").Value = $"UBICACIÓN: SANTIAGO DE CHILE · VALIDEZ OFERTA: {o.ValidityDays} DÍAS";
        ws.Cell("C5").Style.Font.FontSize = 8.5; ws.Cell("C5").Style.Font.FontColor = C_GREY;
        ws.Cell("C5").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Row 6 of the right block is split into four cells (label, date, revision, offer number)
        // instead of being merged like rows 3 to 5.
        ws.Cell("C6").Value = "FECHA:";
        ws.Cell("C6").Style.Font.Bold = true; ws.Cell("C6").Style.Font.FontSize = 8.5; ws.Cell("C6").Style.Font.FontColor = C_BROWN; ws.Cell("C6").Style.Fill.BackgroundColor = C_CREAM;
        ws.Cell("C6").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        ws.Cell("D6").Value = offerDate.ToString("dd-MM-yyyy");
        ws.Cell("D6").Style.Font.Bold = true; ws.Cell("D6").Style.Font.FontSize = 8.5; ws.Cell("D6").Style.Font.FontColor = C_BROWN; ws.Cell("D6").Style.Fill.BackgroundColor = C_CREAM;
        ws.Cell("D6").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Only a null revision tag falls back to "REV.01"; an empty string is written as is.
        ws.Cell("E6").Value = o.RevisionTag ?? "REV.01";
        ws.Cell("E6").Style.Font.Bold = true; ws.Cell("E6").Style.Font.FontSize = 8.5; ws.Cell("E6").Style.Font.FontColor = C_BLUE; ws.Cell("E6").Style.Fill.BackgroundColor = C_BG_L;
        ws.Cell("E6").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        ws.Cell("F6").Value = offerNumber;
        ws.Cell("F6").Style.Font.Bold = true; ws.Cell("F6").Style.Font.FontSize = 8.5; ws.Cell("F6").Style.Font.FontColor = C_BLUE; ws.Cell("F6").Style.Fill.BackgroundColor = C_BG_L;
        ws.Cell("F6").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        ws.Row(7).Height = 8;

        // ------------------------------------------------
        // PLANILLA PRESUPUESTARIA (Item, Designacion, Unidad, Cantidad, P.U., P.Total)
        // ------------------------------------------------
        int r = 8;
        // Row 8 is the table header; r stays 8 afterwards and is used again as the anchor for the
        // fallback net-total range.
        ws.Row(r).Height = 24;
        ws.Cell(r, 1).Value = "ITEM";
        ws.Cell(r, 2).Value = "DESIGNACION";
        ws.Cell(r, 3).Value = "UNIDAD";
        ws.Cell(r, 4).Value = "CANTIDAD";
        // The price headers carry the currency label, for example "P.  UNIT. UF" or "P.  TOTAL $".
        ws.Cell(r, 5).Value = $"P.  UNIT. {cur}";
        ws.Cell(r, 6).Value = $"P.  TOTAL {cur}";

        for (int ccc = 1; ccc <= 6; ccc++)
        {
            var cell = ws.Cell(r, ccc);
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontSize = 9.5;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = C_BLUE;
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            cell.Style.Border.TopBorder = XLBorderStyleValues.Medium; cell.Style.Border.TopBorderColor = C_BLUE;
            cell.Style.Border.BottomBorder = XLBorderStyleValues.Medium; cell.Style.Border.BottomBorderColor = C_BLUE;
            cell.Style.Border.LeftBorder = XLBorderStyleValues.Thin; cell.Style.Border.LeftBorderColor = C_ROW_B;
            cell.Style.Border.RightBorder = XLBorderStyleValues.Thin; cell.Style.Border.RightBorderColor = C_ROW_B;
        }

        // Items de cliente mapeando presupuestos estándar
        var budget = ctx.BudgetSettings != null
            ? budgetCalculation.CalculateBudget(ctx.Cubicacion, ctx.BudgetSettings, ctx.Apus, ctx.Itemizado, ctx.OrdenesCambio)
            : new CostBreakdown();
        bool occ = o.OcultarGgYUtilidadEnResumen;
        // Picks the net amount handed to the row builder. When GG and profit are hidden in the
        // summary, a positive ctx.OfferNetAmountUf wins, otherwise budget.TotalVentaNetoUf. When
        // they are not hidden, a positive direct cost wins, otherwise TotalVentaNetoUf.
        decimal clientNetUf = occ
            ? (ctx.OfferNetAmountUf > 0 ? ctx.OfferNetAmountUf : budget.TotalVentaNetoUf)
            : (budget.CostoDirectoUf > 0 ? budget.CostoDirectoUf : budget.TotalVentaNetoUf);
        var cliRows = OfferClienteRowBuilder.Build(ctx.Itemizado, budget, clientNetUf, ctx.ProjectTitle ?? "Proyecto");
        // cr is the next free sheet row. Data starts right under the header, at row 9.
        int cr = r + 1;

        // hhRefs gathers the F-cell address of every title row for the net total. hdrRowIndex and
        // titleFirstChildRow track the open group; -1 means no title has been seen yet.
        var hhRefs = new List<string>();
        int hdrRowIndex = -1;
        int titleFirstChildRow = -1;
        int currentTitleNum = 0;
        int currentChildNum = 0;

        // Rows arrive as a flat list where title rows open a group and the rows after them are its
        // children. A group's subtotal can only be written once the next title, or the end of the
        // list, shows where it stops.
        for (int i = 0; i < cliRows.Count; i++)
        {
            var rr = cliRows[i];
            if (rr.EsTitulo)
            {
                // Closes the previous group. For example, title at row 9 with children at rows 10
                // to 12, and the next title reached with cr = 13, gives F9 = SUM(F10:F12). A title
                // with no children leaves cr - 1 below titleFirstChildRow, so its F cell gets no
                // formula and stays empty.
                if (hdrRowIndex != -1 && (cr - 1) >= titleFirstChildRow)
                    ws.Cell(hdrRowIndex, 6).FormulaA1 = $"=SUM(F{titleFirstChildRow}:F{cr - 1})";

                // Titles are numbered 1, 2, 3… in sheet order, and the child counter restarts at
                // each title.
                currentTitleNum++;
                currentChildNum = 0;
                hdrRowIndex = cr;
                hhRefs.Add($"F{hdrRowIndex}");
                ws.Row(cr).Height = 20;
                
                var cIt = ws.Cell(cr, 1); 
                cIt.Value = currentTitleNum;
                cIt.Style.Font.Bold = true; cIt.Style.Font.FontSize = 9.5; cIt.Style.Font.FontColor = XLColor.White; cIt.Style.Fill.BackgroundColor = C_ORANGE; cIt.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center; cIt.Style.Border.OutsideBorder = XLBorderStyleValues.Thin; cIt.Style.Border.OutsideBorderColor = C_BORDER;

                var cNam = ws.Cell(cr, 2); 
                cNam.Value = (rr.Descripcion ?? "").ToUpperInvariant();
                cNam.Style.Font.Bold = true; cNam.Style.Font.FontSize = 9.5; cNam.Style.Font.FontColor = C_BLUE; cNam.Style.Fill.BackgroundColor = C_BG_L; cNam.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                
                // Columns C to E of a title row stay empty but get the light fill, so the band
                // runs across the whole row.
                for (int ccn = 3; ccn <= 5; ccn++) ws.Cell(cr, ccn).Style.Fill.BackgroundColor = C_BG_L;
                
                var cTot = ws.Cell(cr, 6);
                // The title's total cell is only styled here; its SUM formula is written later,
                // when its group is closed.
                cTot.Style.Font.Bold = true; cTot.Style.Font.FontSize = 9.5; cTot.Style.Font.FontColor = C_BLUE; cTot.Style.Fill.BackgroundColor = C_BG_L; cTot.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right; cTot.Style.NumberFormat.Format = mf;
                
                var rt = ws.Range(cr, 2, cr, 6);
                rt.Style.Border.TopBorder = XLBorderStyleValues.Thin; rt.Style.Border.TopBorderColor = C_BORDER;
                rt.Style.Border.BottomBorder = XLBorderStyleValues.Thin; rt.Style.Border.BottomBorderColor = C_BORDER;
                rt.Style.Border.RightBorder = XLBorderStyleValues.Thin; rt.Style.Border.RightBorderColor = C_BORDER;

                // Children, if any, start on the row right after this title.
                titleFirstChildRow = cr + 1;
                cr++;
            }
            else
            {
                currentChildNum++;
                int dr = cr;
                ws.Row(dr).Height = 18;
                
                // Child numbers combine the current title and child counters, for example "3.2"
                // for the second child of the third title. Rows that come before any title are
                // numbered "0.1", "0.2" and so on.
                var cr1 = ws.Cell(dr, 1); cr1.Value = $"{currentTitleNum}.{currentChildNum}"; cr1.Style.Font.FontSize = 8.5; cr1.Style.Font.FontColor = C_GREY; cr1.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center; cr1.Style.Fill.BackgroundColor = XLColor.White; cr1.Style.Border.BottomBorder = XLBorderStyleValues.Thin; cr1.Style.Border.BottomBorderColor = C_ROW_B; cr1.Style.Border.LeftBorder = XLBorderStyleValues.Thin; cr1.Style.Border.LeftBorderColor = C_BORDER;
                var cr2 = ws.Cell(dr, 2); cr2.Value = rr.Descripcion; cr2.Style.Font.FontSize = 9.0; cr2.Style.Font.FontColor = C_TEXT; cr2.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left; cr2.Style.Fill.BackgroundColor = XLColor.White; cr2.Style.Border.BottomBorder = XLBorderStyleValues.Thin; cr2.Style.Border.BottomBorderColor = C_ROW_B;
                var cr3 = ws.Cell(dr, 3); cr3.Value = rr.Unidad; cr3.Style.Font.FontSize = 8.5; cr3.Style.Font.FontColor = C_GREY_D; cr3.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center; cr3.Style.Fill.BackgroundColor = XLColor.White; cr3.Style.Border.BottomBorder = XLBorderStyleValues.Thin; cr3.Style.Border.BottomBorderColor = C_ROW_B;
                
                // Whole quantities get a format without decimals; fractional ones show up to two,
                // so 2.5 displays as "2.5" and 4 as "4". Both branches store the same double
                // value.
                if (rr.Cantidad % 1 == 0) 
                {
                    ws.Cell(dr, 4).SetValue((double)rr.Cantidad);
                    ws.Cell(dr, 4).Style.NumberFormat.Format = "#,##0";
                }
                else 
                {
                    ws.Cell(dr, 4).SetValue((double)rr.Cantidad);
                    ws.Cell(dr, 4).Style.NumberFormat.Format = "#,##0.##";
                }
                var cr4 = ws.Cell(dr, 4); cr4.Style.Font.FontSize = 9.0; cr4.Style.Font.FontColor = C_TEXT; cr4.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center; cr4.Style.Fill.BackgroundColor = XLColor.White; cr4.Style.Border.BottomBorder = XLBorderStyleValues.Thin; cr4.Style.Border.BottomBorderColor = C_ROW_B;

                // The unit price is the row total divided by the quantity. In UF mode the total
                // first goes through PriceConversion.ClpToUf with the resolved UF rate. A zero or
                // negative quantity gives a unit price of 0 instead of dividing.
                decimal unitVal = u 
                    ? (rr.Cantidad > 0 ? PriceConversion.ClpToUf(rr.TotalUf, ufClp) / rr.Cantidad : 0m)
                    : (rr.Cantidad > 0 ? rr.TotalUf / rr.Cantidad : 0m);
                ws.Cell(dr, 5).SetValue((double)unitVal);
                var cr5 = ws.Cell(dr, 5); cr5.Style.Font.FontSize = 9.0; cr5.Style.Font.FontColor = C_TEXT; cr5.Style.NumberFormat.Format = mf; cr5.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right; cr5.Style.Fill.BackgroundColor = XLColor.White; cr5.Style.Border.BottomBorder = XLBorderStyleValues.Thin; cr5.Style.Border.BottomBorderColor = C_ROW_B;
                
                // The row total is a formula, not a stored value, so it matches quantity × unit
                // price and the group sums follow any edit. Rounding of unitVal can make it differ
                // slightly from rr.TotalUf.
                ws.Cell(dr, 6).FormulaA1 = $"=D{dr}*E{dr}";
                var cr6 = ws.Cell(dr, 6); cr6.Style.Font.FontSize = 9.0; cr6.Style.Font.FontColor = C_TEXT; cr6.Style.NumberFormat.Format = mf; cr6.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right; cr6.Style.Fill.BackgroundColor = XLColor.White; cr6.Style.Border.BottomBorder = XLBorderStyleValues.Thin; cr6.Style.Border.BottomBorderColor = C_ROW_B;
                cr6.Style.Border.RightBorder = XLBorderStyleValues.Thin; cr6.Style.Border.RightBorderColor = C_BORDER;

                cr++;
            }
        }

        // Closes the last open group, since no further title will trigger the check inside the
        // loop.
        if (hdrRowIndex != -1 && (cr - 1) >= titleFirstChildRow)
            ws.Cell(hdrRowIndex, 6).FormulaA1 = $"=SUM(F{titleFirstChildRow}:F{cr - 1})";

        // Leaves one blank row between the last item and the totals.
        cr++;

        // FILA: TOTAL PRESUPUESTO NETO (sin GG/UTIL: suma ítems cliente)
        int rNeto = cr;
        ws.Row(rNeto).Height = 22;
        ws.Range(rNeto, 1, rNeto, 5).Merge();
        ws.Cell(rNeto, 1).Value = $"TOTAL PRESUPUESTO NETO {cur}";
        ws.Cell(rNeto, 1).Style.Font.Bold = true; ws.Cell(rNeto, 1).Style.Font.FontSize = 10.5; ws.Cell(rNeto, 1).Style.Font.FontColor = XLColor.White; ws.Cell(rNeto, 1).Style.Fill.BackgroundColor = C_BLUE; ws.Cell(rNeto, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        // With titles present, the net total adds only the title subtotals, for example
        // "=F9+F13+F20". Rows placed before the first title belong to no group and are not in that
        // sum. With no titles, it sums every F cell from row 9 down to the row above, including
        // the blank spacer.
        if (hhRefs.Count > 0)
            ws.Cell(rNeto, 6).FormulaA1 = "=" + string.Join("+", hhRefs);
        else
            ws.Cell(rNeto, 6).FormulaA1 = $"=SUM(F{r + 1}:F{rNeto - 1})";
        ws.Cell(rNeto, 6).Style.Font.Bold = true; ws.Cell(rNeto, 6).Style.Font.FontSize = 11; ws.Cell(rNeto, 6).Style.Font.FontColor = XLColor.White; ws.Cell(rNeto, 6).Style.Fill.BackgroundColor = C_BLUE; ws.Cell(rNeto, 6).Style.NumberFormat.Format = mf; ws.Cell(rNeto, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        for (int ccf = 1; ccf <= 6; ccf++)
        {
            ws.Cell(rNeto, ccf).Style.Border.TopBorder = XLBorderStyleValues.Medium; ws.Cell(rNeto, ccf).Style.Border.TopBorderColor = C_BLUE;
            ws.Cell(rNeto, ccf).Style.Border.BottomBorder = XLBorderStyleValues.Thin; ws.Cell(rNeto, ccf).Style.Border.BottomBorderColor = C_ROW_B;
        }
        cr++;

        // FILA: IVA (19%)
        int rIva = cr;
        ws.Row(rIva).Height = 20;
        ws.Range(rIva, 1, rIva, 5).Merge();
        ws.Cell(rIva, 1).Value = "IMPUESTO AL VALOR AGREGADO (19% IVA)";
        ws.Cell(rIva, 1).Style.Font.Bold = true; ws.Cell(rIva, 1).Style.Font.FontSize = 9.5; ws.Cell(rIva, 1).Style.Font.FontColor = C_GREY_D; ws.Cell(rIva, 1).Style.Fill.BackgroundColor = XLColor.White; ws.Cell(rIva, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        // VAT is a flat 19 % of the net total cell.
        ws.Cell(rIva, 6).FormulaA1 = $"=F{rNeto}*0.19";
        ws.Cell(rIva, 6).Style.Font.Bold = true; ws.Cell(rIva, 6).Style.Font.FontSize = 10; ws.Cell(rIva, 6).Style.Font.FontColor = C_GREY_D; ws.Cell(rIva, 6).Style.Fill.BackgroundColor = XLColor.White; ws.Cell(rIva, 6).Style.NumberFormat.Format = mf; ws.Cell(rIva, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        for (int ccg = 1; ccg <= 6; ccg++)
        {
            ws.Cell(rIva, ccg).Style.Border.TopBorder = XLBorderStyleValues.Thin; ws.Cell(rIva, ccg).Style.Border.TopBorderColor = C_ROW_B;
            ws.Cell(rIva, ccg).Style.Border.BottomBorder = XLBorderStyleValues.Thin; ws.Cell(rIva, ccg).Style.Border.BottomBorderColor = C_ROW_B;
        }
        cr++;

        // FILA: TOTAL FINAL C/IVA
        int rTot = cr;
        ws.Row(rTot).Height = 24;
        ws.Range(rTot, 1, rTot, 5).Merge();
        ws.Cell(rTot, 1).Value = $"TOTAL PRESUPUESTO {cur}";
        ws.Cell(rTot, 1).Style.Font.Bold = true; ws.Cell(rTot, 1).Style.Font.FontSize = 11; ws.Cell(rTot, 1).Style.Font.FontColor = XLColor.White; ws.Cell(rTot, 1).Style.Fill.BackgroundColor = C_BLUE; ws.Cell(rTot, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        // The grand total is net plus VAT; a net of 100 gives 19 of VAT and 119 in total.
        ws.Cell(rTot, 6).FormulaA1 = $"=F{rNeto}+F{rIva}";
        ws.Cell(rTot, 6).Style.Font.Bold = true; ws.Cell(rTot, 6).Style.Font.FontSize = 12; ws.Cell(rTot, 6).Style.Font.FontColor = XLColor.White; ws.Cell(rTot, 6).Style.Fill.BackgroundColor = C_BLUE; ws.Cell(rTot, 6).Style.NumberFormat.Format = mf; ws.Cell(rTot, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        for (int ccg = 1; ccg <= 6; ccg++)
        {
            ws.Cell(rTot, ccg).Style.Border.TopBorder = XLBorderStyleValues.Thin; ws.Cell(rTot, ccg).Style.Border.TopBorderColor = C_BORDER;
            ws.Cell(rTot, ccg).Style.Border.BottomBorder = XLBorderStyleValues.Double; ws.Cell(rTot, ccg).Style.Border.BottomBorderColor = C_BLUE;
        }
        // Skips two blank rows before the signature section.
        cr += 3;

        // ------------------------------------------------
        // FOOTERS (Firmas y Aceptación)
        // ------------------------------------------------
        int rConf = cr;
        // The signature section is a full-width banner followed by three rows that form two boxes
        // side by side: A–C for the contractor and D–F for the client.
        ws.Row(rConf).Height = 22;
        ws.Range(rConf, 1, rConf, 6).Merge();
        ws.Cell(rConf, 1).Value = "CONFORMIDAD Y CIERRE COMERCIAL";
        ws.Cell(rConf, 1).Style.Font.Bold = true; ws.Cell(rConf, 1).Style.Font.FontSize = 10; ws.Cell(rConf, 1).Style.Font.FontColor = C_BLUE;
        ws.Cell(rConf, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Cell(rConf, 1).Style.Fill.BackgroundColor = C_BG_L;
        for (int ccf = 1; ccf <= 6; ccf++)
        {
            ws.Cell(rConf, ccf).Style.Border.TopBorder = XLBorderStyleValues.Medium; ws.Cell(rConf, ccf).Style.Border.TopBorderColor = C_BLUE;
            ws.Cell(rConf, ccf).Style.Border.BottomBorder = XLBorderStyleValues.Thin; ws.Cell(rConf, ccf).Style.Border.BottomBorderColor = C_BORDER;
        }
        cr++;

        // FILA: CAJONES DE FIRMA
        int rSign = cr;
        ws.Row(rSign).Height = 20;

        // Blank signature name or role falls back to fixed default texts. The later
        // null-coalescing on these two values never triggers, because both are already non-null
        // here.
        string sName = !string.IsNullOrWhiteSpace(o.SignatureName) ? o.SignatureName : "RESPONSABLE TÉCNICO";
        string sRole = !string.IsNullOrWhiteSpace(o.SignatureRole) ? o.SignatureRole : "Ingeniero Eléctrico";

        ws.Range(rSign, 1, rSign, 3).Merge();
        ws.Cell(rSign, 1).Value = (sName ?? "").ToUpperInvariant() + " · " + (sRole ?? "").ToUpperInvariant();
        ws.Cell(rSign, 1).Style.Font.Bold = true; ws.Cell(rSign, 1).Style.Font.FontSize = 9.5; ws.Cell(rSign, 1).Style.Font.FontColor = C_BLUE; ws.Cell(rSign, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center; ws.Cell(rSign, 1).Style.Fill.BackgroundColor = XLColor.White;
        ws.Range(rSign, 4, rSign, 6).Merge();
        ws.Cell(rSign, 4).Value = "ACEPTACIÓN PRESUPUESTO · MANDANTE";
        ws.Cell(rSign, 4).Style.Font.Bold = true; ws.Cell(rSign, 4).Style.Font.FontSize = 9.5; ws.Cell(rSign, 4).Style.Font.FontColor = C_BLUE; ws.Cell(rSign, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center; ws.Cell(rSign, 4).Style.Fill.BackgroundColor = XLColor.White;
        // Box outlines are drawn cell by cell: a medium left border on each box's first column and
        // a right border on its last. Merging the range does not add outer borders on its own.
        for (int ccg = 1; ccg <= 3; ccg++)
        {
            if (ccg == 1) { ws.Cell(rSign, ccg).Style.Border.LeftBorder = XLBorderStyleValues.Medium; ws.Cell(rSign, ccg).Style.Border.LeftBorderColor = C_BLUE; }
            if (ccg == 3) { ws.Cell(rSign, ccg).Style.Border.RightBorder = XLBorderStyleValues.Medium; ws.Cell(rSign, ccg).Style.Border.RightBorderColor = C_BLUE; }
        }
        for (int ccg = 4; ccg <= 6; ccg++)
        {
            if (ccg == 4) { ws.Cell(rSign, ccg).Style.Border.LeftBorder = XLBorderStyleValues.Medium; ws.Cell(rSign, ccg).Style.Border.LeftBorderColor = C_BLUE; }
            if (ccg == 6) { ws.Cell(rSign, ccg).Style.Border.RightBorder = XLBorderStyleValues.Medium; ws.Cell(rSign, ccg).Style.Border.RightBorderColor = C_BLUE; }
        }
        cr++;

        // FILA: ESPACIO PARA FIRMAS
        int rSig = cr;
        // The tall empty middle row is the space left for handwritten signatures; it keeps the
        // same side borders so both boxes stay closed.
        ws.Row(rSig).Height = 50;
        ws.Range(rSig, 1, rSig, 3).Merge();
        for (int ccg = 1; ccg <= 3; ccg++) 
        { 
            var c = ws.Cell(rSig, ccg); 
            c.Style.Fill.BackgroundColor = XLColor.White;
            if (ccg == 1) { c.Style.Border.LeftBorder = XLBorderStyleValues.Medium; c.Style.Border.LeftBorderColor = C_BLUE; }
            if (ccg == 3) { c.Style.Border.RightBorder = XLBorderStyleValues.Medium; c.Style.Border.RightBorderColor = C_BLUE; }
        }
        ws.Range(rSig, 4, rSig, 6).Merge(); 
        for (int ccg = 4; ccg <= 6; ccg++) 
        { 
            var c = ws.Cell(rSig, ccg); 
            c.Style.Fill.BackgroundColor = XLColor.White;
            if (ccg == 4) { c.Style.Border.LeftBorder = XLBorderStyleValues.Medium; c.Style.Border.LeftBorderColor = C_BLUE; }
            if (ccg == 6) { c.Style.Border.RightBorder = XLBorderStyleValues.Medium; c.Style.Border.RightBorderColor = C_BLUE; }
        }
        cr++;

        // FILA: RUT Y DIA
        int rSt = cr;
        ws.Row(rSt).Height = 20;
        // The contractor footer reuses the resolved company name with "LTDA." and the trimmed
        // phone and email. The client side leaves blanks for RUT, day and month, and pre-fills
        // only the offer date's year.
        ws.Range(rSt, 1, rSt, 3).Merge(); ws.Cell(rSt, 1).Value = $"{companyName} LTDA. · {companyPhone} · {companyEmail}"; ws.Cell(rSt, 1).Style.Font.FontSize = 8; ws.Cell(rSt, 1).Style.Font.FontColor = C_GREY; ws.Cell(rSt, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center; ws.Cell(rSt, 1).Style.Fill.BackgroundColor = XLColor.White;
        ws.Range(rSt, 4, rSt, 6).Merge(); ws.Cell(rSt, 4).Value = $"RUT: ____________________   Fecha: ___/___/{offerDate:yyyy}"; ws.Cell(rSt, 4).Style.Font.FontSize = 8; ws.Cell(rSt, 4).Style.Font.FontColor = C_GREY; ws.Cell(rSt, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center; ws.Cell(rSt, 4).Style.Fill.BackgroundColor = XLColor.White;
        // The medium bottom border on this last row closes both signature boxes.
        for (int ccg = 1; ccg <= 3; ccg++) { 
            ws.Cell(rSt, ccg).Style.Border.BottomBorder = XLBorderStyleValues.Medium; ws.Cell(rSt, ccg).Style.Border.BottomBorderColor = C_BLUE;
            if (ccg == 1) { ws.Cell(rSt, ccg).Style.Border.LeftBorder = XLBorderStyleValues.Medium; ws.Cell(rSt, ccg).Style.Border.LeftBorderColor = C_BLUE; }
            if (ccg == 3) { ws.Cell(rSt, ccg).Style.Border.RightBorder = XLBorderStyleValues.Medium; ws.Cell(rSt, ccg).Style.Border.RightBorderColor = C_BLUE; }
        }
        for (int ccg = 4; ccg <= 6; ccg++) { 
            ws.Cell(rSt, ccg).Style.Border.BottomBorder = XLBorderStyleValues.Medium; ws.Cell(rSt, ccg).Style.Border.BottomBorderColor = C_BLUE;
            if (ccg == 4) { ws.Cell(rSt, ccg).Style.Border.LeftBorder = XLBorderStyleValues.Medium; ws.Cell(rSt, ccg).Style.Border.LeftBorderColor = C_BLUE; }
            if (ccg == 6) { ws.Cell(rSt, ccg).Style.Border.RightBorder = XLBorderStyleValues.Medium; ws.Cell(rSt, ccg).Style.Border.RightBorderColor = C_BLUE; }
        }
    }
}
