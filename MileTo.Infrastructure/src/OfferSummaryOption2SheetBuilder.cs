/*
 * Adds an "itemizado" worksheet to a ClosedXML workbook, laid out as a client-facing budget: an
 * issuer box and an offer box, project and specialty lines, an itemized table, net total with VAT,
 * and a signature footer. Build reads offer settings, theme and project from the export context
 * and fills blank fields with fallbacks. When budget settings exist, it asks the budget
 * calculation service for a cost breakdown, which feeds OfferClienteRowBuilder. The resulting
 * title and detail rows are written top to bottom by moving a row cursor. Amounts below the unit
 * price are Excel formulas, so they recompute when quantities or prices are edited in the sheet.
 */
using System;
using System.Collections.Generic;
using ClosedXML.Excel;

namespace MileTo.Infrastructure;

public static class OfferSummaryOption2SheetBuilder
{
    /// <summary>
    /// Writes every row in one pass, with fixed rows 1 to 10 and then a cursor r that only moves
    /// down. Any new block must advance r before the next block reads it, or rows overwrite each
    /// other.
    /// </summary>
    public static void Build(XLWorkbook wb, ExportProjectContext ctx, IBudgetCalculationService budgetCalculation)
    {
        // ClosedXML rejects a second sheet with the same name, so this must run at most once per
        // workbook.
        var ws = wb.Worksheets.Add("itemizado");
        ws.ShowGridLines = true;
        // These worksheet-level font and alignment settings are the default for every cell. Later
        // per-cell settings only override size, colour, weight and horizontal alignment.
        ws.Style.Font.FontName = "Segoe UI";
        ws.Style.Font.FontSize = 9;
        ws.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        ws.Column(1).Width = 3.5;
        ws.Column(2).Width = 12;
        ws.Column(3).Width = 75;
        ws.Column(4).Width = 12;
        ws.Column(5).Width = 10;
        ws.Column(6).Width = 18.5;
        ws.Column(7).Width = 21;

        var offerSettings = ctx.OfferSettings;
        var theme = ctx.CorporateTheme;
        var project = ctx.Project;
        // A null theme counts as disabled. Because of this, the later theme! dereferences are only
        // reached when theme is non-null and enabled.
        bool hasTheme = theme?.Enabled ?? false;

        // Order of preference: the offer's company name, then the enabled theme's company name,
        // then a fixed placeholder. Whitespace-only values count as missing at each step.
        string companyName = !string.IsNullOrWhiteSpace(offerSettings.CompanyName)
            ? offerSettings.CompanyName
            : (hasTheme && !string.IsNullOrWhiteSpace(theme!.CompanyName) ? theme.CompanyName : "EMPRESA CONTRATISTA");
            
        // Address, phone and email fall back to an empty string rather than a placeholder. The
        // header and footer lines still print their labels with nothing after them.
        string companyAddress = !string.IsNullOrWhiteSpace(offerSettings.CompanyAddress) ? offerSettings.CompanyAddress.Trim() : "";
        string companyPhone = !string.IsNullOrWhiteSpace(offerSettings.CompanyPhone) ? offerSettings.CompanyPhone.Trim() : "";
        string companyEmail = !string.IsNullOrWhiteSpace(offerSettings.CompanyEmail) ? offerSettings.CompanyEmail.Trim() : "";
        // Recipient order: the offer's recipient company, then the context's client name, then the
        // fixed word "Mandante".
        string recipientCompany = !string.IsNullOrWhiteSpace(offerSettings.RecipientCompany) ? offerSettings.RecipientCompany : (!string.IsNullOrWhiteSpace(ctx.ClientName) ? ctx.ClientName : "Mandante");
        // An unset offer date (DateTime default) is replaced by today. That date then drives the
        // offer number fallback, the header date and the year printed on the acceptance line.
        DateTime date = offerSettings.OfferDate == default ? DateTime.Today : offerSettings.OfferDate;
        // Without an explicit number, one is built from the date as OFT-yyyyMMdd-01, so the suffix
        // is always 01.
        string offerNum = !string.IsNullOrWhiteSpace(offerSettings.OfferNumber) ? offerSettings.OfferNumber.Trim() : $"OFT-{date:yyyyMMdd}-01";
        // A zero or negative project UF value falls back to PriceConversion.DefaultValorUfClp.
        // This keeps the UF unit-price conversion below from using a non-positive rate.
        decimal valorUf = project.ValorUfClp > 0m ? project.ValorUfClp : PriceConversion.DefaultValorUfClp;
        bool muestraUf = ctx.MuestraUf;
        // One switch, MuestraUf, sets the currency label in the headings and totals and the number
        // format of every amount cell.
        string monedaSafe = muestraUf ? "UF" : "$";
        string ufFormatStr = "#,##0.000";
        string clpFormatStr = "$ #,##0";
        // The UF format shows three decimals, for example 1234.5 displays as 1,234.500. The peso
        // format rounds to whole units with a "$ " prefix.
        string currentFormat = muestraUf ? ufFormatStr : clpFormatStr;

        // The theme's hex colour is used only when the theme is enabled and the value is
        // non-blank. It is trimmed before ClosedXML parses it. Otherwise a fixed blue is used.
        XLColor primaryColor = hasTheme && !string.IsNullOrWhiteSpace(theme!.PrimaryHex)
            ? XLColor.FromHtml(theme.PrimaryHex!.Trim())
            : XLColor.FromHtml("#004B87");
        XLColor darkColor = XLColor.FromHtml("#0F172A");
        XLColor grayDark = XLColor.FromHtml("#475569");
        XLColor grayMed = XLColor.FromHtml("#64748B");
        XLColor grayLight = XLColor.FromHtml("#F1F5F9");
        XLColor borderColor = XLColor.FromHtml("#CBD5E1");
        XLColor borderLight = XLColor.FromHtml("#E2E8F0");

        // --- CONFIGURACIÓN DE COLUMNAS
        ws.Column(1).Width = 3.5;  // Margen izquierdo (A=1)
        ws.Column(2).Width = 11;   // Ítem (B=2)
        ws.Column(3).Width = 52;   // Descripción (C=3)
        ws.Column(4).Width = 10;   // Unidad (D=4)
        ws.Column(5).Width = 12;   // Cantidad (E=5)
        ws.Column(6).Width = 16;   // Precio Unit (F=6)
        ws.Column(7).Width = 18;   // Total (G=7)

        // Márgenes sutiles y tabla de encabezado limpia
        ws.Row(1).Height = 14;
        // Filling B2:G5 white hides the sheet gridlines inside the header boxes, while
        // ShowGridLines stays on for the rest of the sheet.
        for (int row = 2; row <= 5; row++)
        {
            ws.Row(row).Height = 18;
            for (int c = 2; c <= 7; c++)
            {
                ws.Cell(row, c).Style.Fill.BackgroundColor = XLColor.White;
            }
        }

        // Bordes perimetrales de las cajas/secciones en las filas 2-5
        var emisorBox = ws.Range("B2:D5");
        emisorBox.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        emisorBox.Style.Border.OutsideBorderColor = borderColor;

        var ofertaBox = ws.Range("E2:G5");
        ofertaBox.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ofertaBox.Style.Border.OutsideBorderColor = borderColor;

        // Fila 2: Empresa emisora
        ws.Range("B2:D2").Merge();
        // The merged range's value lives in its top-left cell, B2. The fixed company-type suffix
        // is appended to whatever name was chosen, including the placeholder.
        ws.Cell("B2").Value = (companyName ?? "").ToUpperInvariant() + " INGENIERÍA ELÉCTRICA SPA";
        ws.Cell("B2").Style.Font.Bold = true;
        ws.Cell("B2").Style.Font.FontSize = 10.5;
        ws.Cell("B2").Style.Font.FontColor = primaryColor;

        // Fila 3: RUT y Especialidad
        ws.Range("B3:D3").Merge();
        // With a RUT, it is shown with a short specialty note. Without one, only a longer fixed
        // specialty line is shown.
        ws.Cell("B3").Value = !string.IsNullOrWhiteSpace(offerSettings.CompanyRut)
            ? "RUT: " + offerSettings.CompanyRut + " · Instalaciones Eléctricas"
            : "Instalaciones Eléctricas en Baja y Media Tensión";
        ws.Cell("B3").Style.Font.FontSize = 8.5;
        ws.Cell("B3").Style.Font.FontColor = grayDark;

        // Fila 4: Contacto y Teléfono
        ws.Range("B4:D4").Merge();
        ws.Cell("B4").Value = "Fono: " + companyPhone + "  |  Email: " + companyEmail;
        ws.Cell("B4").Style.Font.FontSize = 8.5;
        ws.Cell("B4").Style.Font.FontColor = grayMed;

        // Fila 5: Dirección
        ws.Range("B5:D5").Merge();
        ws.Cell("B5").Value = "Dirección: " + companyAddress;
        ws.Cell("B5").Style.Font.FontSize = 8.5;
        ws.Cell("B5").Style.Font.FontColor = grayMed;

        // Fila 2: Datos Oficiales Oferta
        ws.Range("E2:G2").Merge();
        ws.Cell("E2").Value = "PRESUPUESTO OFICIAL · " + offerNum;
        ws.Cell("E2").Style.Font.Bold = true;
        ws.Cell("E2").Style.Font.FontSize = 10.5;
        ws.Cell("E2").Style.Font.FontColor = primaryColor;
        ws.Cell("E2").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Fila 3: Fecha y Validez
        ws.Range("E3:G3").Merge();
        // ValidityDays is printed as stored, with no check for zero or negative values.
        ws.Cell("E3").Value = $"Fecha: {date:dd-MM-yyyy}   |   Validez: {offerSettings.ValidityDays} días";
        ws.Cell("E3").Style.Font.FontSize = 8.5;
        ws.Cell("E3").Style.Font.FontColor = grayDark;
        ws.Cell("E3").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Fila 4: Mandante
        ws.Range("E4:G4").Merge();
        ws.Cell("E4").Value = "Mandante: " + (recipientCompany ?? "").ToUpperInvariant();
        ws.Cell("E4").Style.Font.Bold = true;
        ws.Cell("E4").Style.Font.FontSize = 8.5;
        ws.Cell("E4").Style.Font.FontColor = darkColor;
        ws.Cell("E4").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Fila 5: Estado Moneda
        ws.Range("E5:G5").Merge();
        ws.Cell("E5").Value = "Moneda: " + monedaSafe + "   |   Estado: Emisión Oficial";
        ws.Cell("E5").Style.Font.FontSize = 8.0;
        ws.Cell("E5").Style.Font.FontColor = grayMed;
        ws.Cell("E5").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Rows 6 and 9 are thin spacers separating the header boxes, the project box and the
        // table.
        ws.Row(6).Height = 6;

        // Secciones de OBRA y ESPECIALIDAD en recuadros limpios
        for (int row = 7; row <= 8; row++)
        {
            ws.Row(row).Height = 19;
            for (int c = 2; c <= 7; c++)
            {
                ws.Cell(row, c).Style.Fill.BackgroundColor = XLColor.White;
            }
        }
        // The project box spans the full table width, B:G, over rows 7 and 8.
        var obraBox = ws.Range("B7:G8");
        obraBox.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        obraBox.Style.Border.OutsideBorderColor = borderColor;

        // Obra (Fila 7)
        ws.Range("B7:G7").Merge();
        // A null project title becomes an empty string, so the line reads "OBRA: " with nothing
        // after it.
        ws.Cell("B7").Value = "OBRA: " + (ctx.ProjectTitle ?? "").ToUpperInvariant();
        ws.Cell("B7").Style.Font.Bold = true;
        ws.Cell("B7").Style.Font.FontSize = 10.5;
        ws.Cell("B7").Style.Font.FontColor = darkColor;

        // Linea de Especialidad (Fila 8)
        ws.Range("B8:G8").Merge();
        ws.Cell("B8").Value = "ESPECIALIDAD: INSTALACIONES ELÉCTRICAS Y CORRIENTES DÉBILES EN BAJA TENSIÓN";
        ws.Cell("B8").Style.Font.Bold = true;
        ws.Cell("B8").Style.Font.FontSize = 9.0;
        ws.Cell("B8").Style.Font.FontColor = primaryColor;

        ws.Row(9).Height = 8;

        // --- TABLA DE DATOS (FILA 10)
        int r_header = 10;
        ws.Row(r_header).Height = 25;

        // Headers de la tabla corporativos: ÍTEM (B), DESCRIPCIÓN (C), UNIDAD (D), CANTIDAD (E), PxU (F), TOTAL (G)
        ws.Cell(r_header, 2).Value = "Ítem";
        ws.Cell(r_header, 3).Value = "Descripción";
        ws.Cell(r_header, 4).Value = "Unidad";
        ws.Cell(r_header, 5).Value = "Cantidad";
        // The unit-price and total headings carry the same currency label as the totals block, so
        // they switch together with MuestraUf.
        ws.Cell(r_header, 6).Value = "PRECIO UNIT " + monedaSafe;
        ws.Cell(r_header, 7).Value = "PRECIO TOTAL " + monedaSafe;

        for (int c = 2; c <= 7; c++)
        {
            var cell = ws.Cell(r_header, c);
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontSize = 9;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = primaryColor;
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            
            cell.Style.Border.TopBorder = XLBorderStyleValues.Medium;
            cell.Style.Border.TopBorderColor = primaryColor;
            cell.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
            cell.Style.Border.BottomBorderColor = primaryColor;
            cell.Style.Border.LeftBorder = XLBorderStyleValues.Thin;
            cell.Style.Border.LeftBorderColor = borderLight;
            cell.Style.Border.RightBorder = XLBorderStyleValues.Thin;
            cell.Style.Border.RightBorderColor = borderLight;
        }

        // --- CÁLCULO UNIFICADO DEL PRESUPUESTO
        var breakdown = ctx.BudgetSettings != null
            ? budgetCalculation.CalculateBudget(ctx.Cubicacion, ctx.BudgetSettings, ctx.Apus, ctx.Itemizado, ctx.OrdenesCambio)
            : new CostBreakdown();

        // With indirect costs hidden, the base is the offer's net amount or, if that is not
        // positive, the breakdown's net sale total. Otherwise it is the direct cost, falling back
        // to the same net sale total. Example: hidden and OfferNetAmountUf 0 gives
        // TotalVentaNetoUf. Not hidden, with CostoDirectoUf 500, gives 500.
        bool hideIndirect = offerSettings.OcultarGgYUtilidadEnResumen;
        decimal clientBaseSinIva = hideIndirect
            ? (ctx.OfferNetAmountUf > 0m ? ctx.OfferNetAmountUf : breakdown.TotalVentaNetoUf)
            : (breakdown.CostoDirectoUf > 0m ? breakdown.CostoDirectoUf : breakdown.TotalVentaNetoUf);
        // The returned list mixes title rows (EsTitulo) and detail rows in display order. The loop
        // below relies on that order to group details under the title before them.
        var rowsOfertaCliente = OfferClienteRowBuilder.Build(
            ctx.Itemizado,
            breakdown,
            clientBaseSinIva,
            ctx.ProjectTitle ?? "Proyecto");
        int r = r_header + 1;
        // Collects the G-column address of each subtotal row. The net total adds these cells
        // rather than summing the whole table, so title and subtotal rows are not counted twice.
        var subtotalRefs = new List<string>();
        // -1 means no item is open yet. Otherwise it holds the first detail row of the current
        // item, which is the row after its title.
        int startItemRow = -1;
        int itemCounter = 0;
        // Detail numbering restarts at each title, giving codes like ITEM.2.1, ITEM.2.2.
        int subCounter = 0;

        for (int i = 0; i < rowsOfertaCliente.Count; i++)
        {
            var rowCliente = rowsOfertaCliente[i];

            // A title closes the previous item before opening a new one, because subtotals are
            // only written when the next title or the end of the list arrives.
            if (rowCliente.EsTitulo)
            {
                // Cierre del item antecedente con Subtotal
                if (startItemRow != -1 && r - 1 >= startItemRow)
                {
                    int subRow = r;
                    ws.Row(subRow).Height = 20;
                    for (int c = 2; c <= 7; c++)
                    {
                        ws.Cell(subRow, c).Style.Fill.BackgroundColor = XLColor.White;
                    }
                    ws.Cell(subRow, 3).Value = "SUBTOTAL";
                    ws.Cell(subRow, 3).Style.Font.Bold = true;
                    ws.Cell(subRow, 3).Style.Font.FontSize = 8.5;
                    ws.Cell(subRow, 3).Style.Font.FontColor = darkColor;
                    ws.Cell(subRow, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                    
                    // Example: details in rows 12 and 13 put this subtotal at row 14 as
                    // =SUM(G12:G13).
                    ws.Cell(subRow, 7).FormulaA1 = $"=SUM(G{startItemRow}:G{subRow - 1})";
                    ws.Cell(subRow, 7).Style.Font.Bold = true;
                    ws.Cell(subRow, 7).Style.Font.FontSize = 9.0;
                    ws.Cell(subRow, 7).Style.Font.FontColor = primaryColor;
                    ws.Cell(subRow, 7).Style.NumberFormat.Format = currentFormat;
                    ws.Cell(subRow, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                    subtotalRefs.Add($"G{subRow}");

                    var bottomSubBorder = ws.Range(subRow, 2, subRow, 7);
                    bottomSubBorder.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                    bottomSubBorder.Style.Border.TopBorderColor = borderLight;
                    bottomSubBorder.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                    bottomSubBorder.Style.Border.BottomBorderColor = borderColor;
                    
                    r++;
                }

                // Detail rows that appear before any title are numbered with item 0, as ITEM.0.n.
                // They fall outside every subtotal range because startItemRow is still -1.
                itemCounter++;
                subCounter = 0;

                int titleRow = r;
                ws.Row(titleRow).Height = 22;

                ws.Cell(titleRow, 2).Value = $"ITEM.{itemCounter}";
                ws.Cell(titleRow, 2).Style.Font.Bold = true;
                ws.Cell(titleRow, 2).Style.Font.FontSize = 8.5;
                ws.Cell(titleRow, 2).Style.Font.FontColor = primaryColor;
                ws.Cell(titleRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Cell(titleRow, 2).Style.Fill.BackgroundColor = grayLight;

                ws.Cell(titleRow, 3).Value = (rowCliente.Descripcion ?? "").ToUpperInvariant();
                ws.Cell(titleRow, 3).Style.Font.Bold = true;
                ws.Cell(titleRow, 3).Style.Font.FontSize = 9.0;
                ws.Cell(titleRow, 3).Style.Font.FontColor = darkColor;
                ws.Cell(titleRow, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                ws.Cell(titleRow, 3).Style.Fill.BackgroundColor = grayLight;

                for (int cAlt = 4; cAlt <= 7; cAlt++)
                {
                    ws.Cell(titleRow, cAlt).Style.Fill.BackgroundColor = grayLight;
                }

                var borderBoxTitle = ws.Range(titleRow, 2, titleRow, 7);
                borderBoxTitle.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                borderBoxTitle.Style.Border.TopBorderColor = borderColor;
                borderBoxTitle.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                borderBoxTitle.Style.Border.BottomBorderColor = borderColor;

                // The next detail row is the first row summed by this item's subtotal.
                startItemRow = r + 1;
                r++;
            }
            else
            {
                subCounter++;
                int detailRow = r;
                ws.Row(detailRow).Height = 18;

                string subCode = $"ITEM.{itemCounter}.{subCounter}";
                ws.Cell(detailRow, 2).Value = subCode;
                ws.Cell(detailRow, 2).Style.Font.FontSize = 8.5;
                ws.Cell(detailRow, 2).Style.Font.FontColor = grayMed;
                ws.Cell(detailRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Cell(detailRow, 2).Style.Fill.BackgroundColor = XLColor.White;

                ws.Cell(detailRow, 3).Value = rowCliente.Descripcion;
                ws.Cell(detailRow, 3).Style.Font.FontSize = 9.0;
                ws.Cell(detailRow, 3).Style.Font.FontColor = darkColor;
                ws.Cell(detailRow, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                ws.Cell(detailRow, 3).Style.Fill.BackgroundColor = XLColor.White;

                ws.Cell(detailRow, 4).Value = rowCliente.Unidad;
                ws.Cell(detailRow, 4).Style.Font.FontSize = 8.5;
                ws.Cell(detailRow, 4).Style.Font.FontColor = grayDark;
                ws.Cell(detailRow, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Cell(detailRow, 4).Style.Fill.BackgroundColor = XLColor.White;

                // Both branches write the same value and differ only in format. A whole quantity
                // such as 3 shows as 3. A fractional one such as 2.5 shows as 2.5, with at most
                // two decimals.
                if (rowCliente.Cantidad % 1 == 0)
                {
                    ws.Cell(detailRow, 5).SetValue((double)rowCliente.Cantidad);
                    ws.Cell(detailRow, 5).Style.NumberFormat.Format = "#,##0";
                }
                else
                {
                    ws.Cell(detailRow, 5).SetValue((double)rowCliente.Cantidad);
                    ws.Cell(detailRow, 5).Style.NumberFormat.Format = "#,##0.##";
                }
                ws.Cell(detailRow, 5).Style.Font.FontSize = 9.0;
                ws.Cell(detailRow, 5).Style.Font.FontColor = darkColor;
                ws.Cell(detailRow, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                ws.Cell(detailRow, 5).Style.Fill.BackgroundColor = XLColor.White;

                // In UF mode, the row's TotalUf is passed through PriceConversion.ClpToUf at
                // valorUf and then divided by the quantity. In the other mode, TotalUf is divided
                // by the quantity directly. A zero or negative quantity gives a unit price of 0
                // instead of dividing by zero.
                decimal precioUnitVenta = muestraUf
                    ? (rowCliente.Cantidad > 0m ? PriceConversion.ClpToUf(rowCliente.TotalUf, valorUf) / rowCliente.Cantidad : 0m)
                    : (rowCliente.Cantidad > 0m ? rowCliente.TotalUf / rowCliente.Cantidad : 0m);
                // The unit price is stored as a double constant. Column G is then derived from it,
                // so editing E or F in the sheet updates the row total.
                ws.Cell(detailRow, 6).SetValue((double)precioUnitVenta);
                ws.Cell(detailRow, 6).Style.Font.FontSize = 9.0;
                ws.Cell(detailRow, 6).Style.Font.FontColor = darkColor;
                ws.Cell(detailRow, 6).Style.NumberFormat.Format = currentFormat;
                ws.Cell(detailRow, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                ws.Cell(detailRow, 6).Style.Fill.BackgroundColor = XLColor.White;

                // Example: row 12 gets =E12*F12. With quantity 4 and unit price 2.5, the cell
                // shows 10.
                ws.Cell(detailRow, 7).FormulaA1 = $"=E{detailRow}*F{detailRow}";
                ws.Cell(detailRow, 7).Style.Font.FontSize = 9.0;
                ws.Cell(detailRow, 7).Style.Font.FontColor = darkColor;
                ws.Cell(detailRow, 7).Style.NumberFormat.Format = currentFormat;
                ws.Cell(detailRow, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                ws.Cell(detailRow, 7).Style.Fill.BackgroundColor = XLColor.White;

                var dataBox = ws.Range(detailRow, 2, detailRow, 7);
                dataBox.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                dataBox.Style.Border.BottomBorderColor = borderLight;

                r++;
            }
        }

        // Cierre del último item si quedó abierto
        if (startItemRow != -1 && r - 1 >= startItemRow)
        {
            int lastSubRow = r;
            ws.Row(lastSubRow).Height = 20;
            for (int c = 2; c <= 7; c++)
            {
                ws.Cell(lastSubRow, c).Style.Fill.BackgroundColor = XLColor.White;
            }
            ws.Cell(lastSubRow, 3).Value = "SUBTOTAL";
            ws.Cell(lastSubRow, 3).Style.Font.Bold = true;
            ws.Cell(lastSubRow, 3).Style.Font.FontSize = 8.5;
            ws.Cell(lastSubRow, 3).Style.Font.FontColor = darkColor;
            ws.Cell(lastSubRow, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            
            // This subtotal mirrors the in-loop subtotal. Any change to that layout or formula
            // should be made in both places.
            ws.Cell(lastSubRow, 7).FormulaA1 = $"=SUM(G{startItemRow}:G{lastSubRow - 1})";
            ws.Cell(lastSubRow, 7).Style.Font.Bold = true;
            ws.Cell(lastSubRow, 7).Style.Font.FontSize = 9.0;
            ws.Cell(lastSubRow, 7).Style.Font.FontColor = primaryColor;
            ws.Cell(lastSubRow, 7).Style.NumberFormat.Format = currentFormat;
            ws.Cell(lastSubRow, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            subtotalRefs.Add($"G{lastSubRow}");

            var bottomSubBorder = ws.Range(lastSubRow, 2, lastSubRow, 7);
            bottomSubBorder.Style.Border.TopBorder = XLBorderStyleValues.Thin;
            bottomSubBorder.Style.Border.TopBorderColor = borderLight;
            bottomSubBorder.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            bottomSubBorder.Style.Border.BottomBorderColor = borderColor;
            
            r++;
        }

        // --- BLOQUE ANTES DEL TOTAL: Separador ---
        r += 1;

        // Total Presupuesto Principal
        int totalRow = r;
        ws.Row(totalRow).Height = 22;

        ws.Range(totalRow, 2, totalRow, 6).Merge();
        ws.Cell(totalRow, 2).Value = "TOTAL PRESUPUESTO NETO " + monedaSafe;
        ws.Cell(totalRow, 2).Style.Font.Bold = true;
        ws.Cell(totalRow, 2).Style.Font.FontSize = 10.5;
        ws.Cell(totalRow, 2).Style.Font.FontColor = darkColor;
        ws.Cell(totalRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        // Suma de subtotales o, sin ellos, del rango completo
        if (subtotalRefs.Count > 0)
        {
            // Example: subtotals at G14 and G20 give =G14+G20.
            ws.Cell(totalRow, 7).FormulaA1 = "=" + string.Join("+", subtotalRefs);
        }
        else
        {
            // Without any subtotal, the total sums G11 through the row above it, including the
            // empty separator row.
            ws.Cell(totalRow, 7).FormulaA1 = $"=SUM(G{r_header + 1}:G{totalRow - 1})";
        }
        ws.Cell(totalRow, 7).Style.Font.Bold = true;
        ws.Cell(totalRow, 7).Style.Font.FontSize = 11.0;
        ws.Cell(totalRow, 7).Style.Font.FontColor = primaryColor;
        ws.Cell(totalRow, 7).Style.NumberFormat.Format = currentFormat;
        ws.Cell(totalRow, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        for (int c = 2; c <= 7; c++)
        {
            ws.Cell(totalRow, c).Style.Fill.BackgroundColor = XLColor.White;
            ws.Cell(totalRow, c).Style.Border.TopBorder = XLBorderStyleValues.Medium;
            ws.Cell(totalRow, c).Style.Border.TopBorderColor = primaryColor;
            ws.Cell(totalRow, c).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            ws.Cell(totalRow, c).Style.Border.BottomBorderColor = borderLight;
        }

        // Bloque IVA
        r++;
        int ivaRow = r;
        ws.Row(ivaRow).Height = 20;

        ws.Range(ivaRow, 2, ivaRow, 6).Merge();
        ws.Cell(ivaRow, 2).Value = "IMPUESTO AL VALOR AGREGADO (19% IVA)";
        ws.Cell(ivaRow, 2).Style.Font.Bold = true;
        ws.Cell(ivaRow, 2).Style.Font.FontSize = 9.5;
        ws.Cell(ivaRow, 2).Style.Font.FontColor = grayDark;
        ws.Cell(ivaRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        // VAT is fixed at 19% of the net total cell, matching the label text. Changing the rate
        // means editing both.
        ws.Cell(ivaRow, 7).FormulaA1 = $"=G{totalRow}*0.19";
        ws.Cell(ivaRow, 7).Style.Font.Bold = true;
        ws.Cell(ivaRow, 7).Style.Font.FontSize = 10.0;
        ws.Cell(ivaRow, 7).Style.Font.FontColor = grayDark;
        ws.Cell(ivaRow, 7).Style.NumberFormat.Format = currentFormat;
        ws.Cell(ivaRow, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        for (int c = 2; c <= 7; c++)
        {
            ws.Cell(ivaRow, c).Style.Fill.BackgroundColor = XLColor.White;
            ws.Cell(ivaRow, c).Style.Border.TopBorder = XLBorderStyleValues.Thin;
            ws.Cell(ivaRow, c).Style.Border.TopBorderColor = borderLight;
            ws.Cell(ivaRow, c).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            ws.Cell(ivaRow, c).Style.Border.BottomBorderColor = borderLight;
        }

        // Bloque Total Incl IVA
        r++;
        int totalGeneralRow = r;
        ws.Row(totalGeneralRow).Height = 24;

        ws.Range(totalGeneralRow, 2, totalGeneralRow, 6).Merge();
        ws.Cell(totalGeneralRow, 2).Value = "TOTAL PRESUPUESTO " + monedaSafe;
        ws.Cell(totalGeneralRow, 2).Style.Font.Bold = true;
        ws.Cell(totalGeneralRow, 2).Style.Font.FontSize = 11.0;
        ws.Cell(totalGeneralRow, 2).Style.Font.FontColor = primaryColor;
        ws.Cell(totalGeneralRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        // The grand total adds the net total cell and the VAT cell, so it follows edits to either.
        ws.Cell(totalGeneralRow, 7).FormulaA1 = $"=G{totalRow}+G{ivaRow}";
        ws.Cell(totalGeneralRow, 7).Style.Font.Bold = true;
        ws.Cell(totalGeneralRow, 7).Style.Font.FontSize = 12.0;
        ws.Cell(totalGeneralRow, 7).Style.Font.FontColor = primaryColor;
        ws.Cell(totalGeneralRow, 7).Style.NumberFormat.Format = currentFormat;
        ws.Cell(totalGeneralRow, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        for (int c = 2; c <= 7; c++)
        {
            ws.Cell(totalGeneralRow, c).Style.Fill.BackgroundColor = grayLight;
            ws.Cell(totalGeneralRow, c).Style.Border.TopBorder = XLBorderStyleValues.Thin;
            ws.Cell(totalGeneralRow, c).Style.Border.TopBorderColor = borderColor;
            ws.Cell(totalGeneralRow, c).Style.Border.BottomBorder = XLBorderStyleValues.Double;
            ws.Cell(totalGeneralRow, c).Style.Border.BottomBorderColor = primaryColor;
        }

        // --- PIE DE PÁGINA CORPORATIVO: VALIDACIÓN Y FIRMA ---
        r += 3;
        int signRow = r;
        ws.Row(signRow).Height = 22;

        // Blank signer name or role fall back to fixed generic titles.
        string signName = !string.IsNullOrWhiteSpace(offerSettings.SignatureName) ? offerSettings.SignatureName : "RESPONSABLE TÉCNICO";
        string signRole = !string.IsNullOrWhiteSpace(offerSettings.SignatureRole) ? offerSettings.SignatureRole : "Ingeniero Eléctrico";

        ws.Range(signRow, 2, signRow, 4).Merge();
        ws.Cell(signRow, 2).Value = (signName ?? "").ToUpperInvariant() + " · " + (signRole ?? "").ToUpperInvariant();
        ws.Cell(signRow, 2).Style.Font.Bold = true;
        ws.Cell(signRow, 2).Style.Font.FontSize = 9.5;
        ws.Cell(signRow, 2).Style.Font.FontColor = primaryColor;
        ws.Cell(signRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Cell(signRow, 2).Style.Fill.BackgroundColor = grayLight;

        ws.Range(signRow, 5, signRow, 7).Merge();
        ws.Cell(signRow, 5).Value = "ACEPTACIÓN PRESUPUESTO · MANDANTE";
        ws.Cell(signRow, 5).Style.Font.Bold = true;
        ws.Cell(signRow, 5).Style.Font.FontSize = 9.5;
        ws.Cell(signRow, 5).Style.Font.FontColor = primaryColor;
        ws.Cell(signRow, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Cell(signRow, 5).Style.Fill.BackgroundColor = grayLight;

        // Together with the side borders on the next two rows, these borders draw two boxes. The
        // left box covers B:D and the right box covers E:G. Each box has its top edge on this row
        // and its bottom edge on the company row.
        for (int c = 2; c <= 4; c++)
        {
            ws.Cell(signRow, c).Style.Border.TopBorder = XLBorderStyleValues.Medium;
            ws.Cell(signRow, c).Style.Border.TopBorderColor = primaryColor;
            if (c == 2) { ws.Cell(signRow, c).Style.Border.LeftBorder = XLBorderStyleValues.Medium; ws.Cell(signRow, c).Style.Border.LeftBorderColor = primaryColor; }
            if (c == 4) { ws.Cell(signRow, c).Style.Border.RightBorder = XLBorderStyleValues.Medium; ws.Cell(signRow, c).Style.Border.RightBorderColor = primaryColor; }
        }
        for (int c = 5; c <= 7; c++)
        {
            ws.Cell(signRow, c).Style.Border.TopBorder = XLBorderStyleValues.Medium;
            ws.Cell(signRow, c).Style.Border.TopBorderColor = primaryColor;
            if (c == 5) { ws.Cell(signRow, c).Style.Border.LeftBorder = XLBorderStyleValues.Medium; ws.Cell(signRow, c).Style.Border.LeftBorderColor = primaryColor; }
            if (c == 7) { ws.Cell(signRow, c).Style.Border.RightBorder = XLBorderStyleValues.Medium; ws.Cell(signRow, c).Style.Border.RightBorderColor = primaryColor; }
        }

        r++;
        int lineRow = r;
        // The tall empty merged row is the space left for handwritten signatures.
        ws.Row(lineRow).Height = 50;

        ws.Range(lineRow, 2, lineRow, 4).Merge();
        for (int c = 2; c <= 4; c++)
        {
            var sigCell = ws.Cell(lineRow, c);
            sigCell.Style.Fill.BackgroundColor = XLColor.White;
            if (c == 2) { sigCell.Style.Border.LeftBorder = XLBorderStyleValues.Medium; sigCell.Style.Border.LeftBorderColor = primaryColor; }
            if (c == 4) { sigCell.Style.Border.RightBorder = XLBorderStyleValues.Medium; sigCell.Style.Border.RightBorderColor = primaryColor; }
        }

        ws.Range(lineRow, 5, lineRow, 7).Merge();
        for (int c = 5; c <= 7; c++)
        {
            var sigCell = ws.Cell(lineRow, c);
            sigCell.Style.Fill.BackgroundColor = XLColor.White;
            if (c == 5) { sigCell.Style.Border.LeftBorder = XLBorderStyleValues.Medium; sigCell.Style.Border.LeftBorderColor = primaryColor; }
            if (c == 7) { sigCell.Style.Border.RightBorder = XLBorderStyleValues.Medium; sigCell.Style.Border.RightBorderColor = primaryColor; }
        }

        r++;
        int empresaRow = r;
        ws.Row(empresaRow).Height = 20;

        ws.Range(empresaRow, 2, empresaRow, 4).Merge();
        // This line uses the unmodified company name, without the suffix added in the header.
        // Empty phone or email still leave their separators.
        ws.Cell(empresaRow, 2).Value = companyName + " · " + companyPhone + " · " + companyEmail;
        ws.Cell(empresaRow, 2).Style.Font.FontSize = 8.0;
        ws.Cell(empresaRow, 2).Style.Font.FontColor = grayMed;
        ws.Cell(empresaRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Cell(empresaRow, 2).Style.Fill.BackgroundColor = XLColor.White;

        ws.Range(empresaRow, 5, empresaRow, 7).Merge();
        // Only the year comes from the offer date. The client fills in day, month and RUT by hand.
        ws.Cell(empresaRow, 5).Value = $"RUT: ________________________   Fecha: _____ / _____ / {date:yyyy}";
        ws.Cell(empresaRow, 5).Style.Font.FontSize = 8.0;
        ws.Cell(empresaRow, 5).Style.Font.FontColor = grayMed;
        ws.Cell(empresaRow, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Cell(empresaRow, 5).Style.Fill.BackgroundColor = XLColor.White;

        // These two loops close the bottom of both signature boxes and repeat their side edges on
        // this last row.
        for (int c = 2; c <= 4; c++) { ws.Cell(empresaRow, c).Style.Border.BottomBorder = XLBorderStyleValues.Medium; ws.Cell(empresaRow, c).Style.Border.BottomBorderColor = primaryColor; if(c == 2) { ws.Cell(empresaRow, c).Style.Border.LeftBorder = XLBorderStyleValues.Medium; ws.Cell(empresaRow, c).Style.Border.LeftBorderColor = primaryColor; } if(c == 4) { ws.Cell(empresaRow, c).Style.Border.RightBorder = XLBorderStyleValues.Medium; ws.Cell(empresaRow, c).Style.Border.RightBorderColor = primaryColor; } }
        for (int c = 5; c <= 7; c++) { ws.Cell(empresaRow, c).Style.Border.BottomBorder = XLBorderStyleValues.Medium; ws.Cell(empresaRow, c).Style.Border.BottomBorderColor = primaryColor; if(c == 5) { ws.Cell(empresaRow, c).Style.Border.LeftBorder = XLBorderStyleValues.Medium; ws.Cell(empresaRow, c).Style.Border.LeftBorderColor = primaryColor; } if(c == 7) { ws.Cell(empresaRow, c).Style.Border.RightBorder = XLBorderStyleValues.Medium; ws.Cell(empresaRow, c).Style.Border.RightBorderColor = primaryColor; } }
    }
}
