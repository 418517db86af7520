/*
 * Builds an in-memory spreadsheet preview of an offer summary in one of three layouts, chosen by
 * the template option in the offer settings. Build picks the layout. Each layout method sets
 * column widths and a header area on an ExcelSheetGridBuilder, then gets a CostBreakdown from
 * BudgetCalculationService and turns the itemized list into offer rows through
 * OfferClienteRowBuilder. A first pass sums item totals per chapter, and a second pass writes
 * chapter and item rows below the table header. Net, IVA and grand-total rows follow, and
 * BuildDocument is called last, once every cell and row height has been set.
 */
using System.Globalization;

namespace MileTo.Infrastructure.Excel;

/// <summary>
/// Construye el documento en memoria de la vista previa del resumen de oferta
/// (Option 1, Option 2 y Option 3) según la plantilla configurada en la oferta.
/// </summary>
public static class OfferSummaryInMemoryPreviewBuilder
{
    /// <summary>
    /// Picks the layout from ExcelTemplateOption. A null context gives a small placeholder document
    /// with no grid content. Missing offer settings, a missing option and any value of zero or
    /// below all count as 1. The switch sends 2 and 3 to their layouts and every other value to
    /// Option 1, so an option of 0 or of 7 both produce the Option 1 sheet.
    /// </summary>
    public static ExcelSheetDocument Build(ExportProjectContext? ctx)
    {
        if (ctx is null)
            return new ExcelSheetDocument { Title = "Sin datos", Width = 800, Height = 400 };

        int option = ctx.OfferSettings?.ExcelTemplateOption ?? 1;
        if (option <= 0)
            option = 1;

        return option switch
        {
            2 => BuildOption2(ctx),
            3 => BuildOption3(ctx),
            _ => BuildOption1(ctx),
        };
    }

    /// <summary>
    /// Option 1 uses columns 2 to 11 with column 1 as a narrow margin. A banner row comes first,
    /// then a four-row block with company data on the left and client data on the right, the item
    /// table from row 7, and the subtotal and general-expense rows. Commercial conditions, totals
    /// and signature blocks close the sheet.
    /// </summary>
    private static ExcelSheetDocument BuildOption1(ExportProjectContext ctx)
    {
        var b = new ExcelSheetGridBuilder
        {
            Title = "-=RESUMEN DE OFERTA=-",
            ShowGridLines = true,
        };

        // Columnas (A-K).
        b.SetColWidthChars(1, 4.1);
        b.SetColWidthChars(2, 8.7);
        b.SetColWidthChars(3, 16.4);
        b.SetColWidthChars(4, 11.5);
        b.SetColWidthChars(5, 9.1);
        // Columns 3 to 6 together hold the merged description in every table row, and column 11
        // holds the comments column, so these two widths set most of the sheet width.
        b.SetColWidthChars(6, 52.7);
        b.SetColWidthChars(7, 16.5);
        b.SetColWidthChars(8, 11.9);
        b.SetColWidthChars(9, 11.7);
        b.SetColWidthChars(10, 12.5);
        b.SetColWidthChars(11, 63.8);

        // Picks the format from the fractional part: a whole number such as 7 is written as "7",
        // while 2.5 is written as "2.50". Separators follow the current culture.
        string FormatQuantity(decimal qty)
        {
            var isWhole = (qty % 1m) == 0m;
            return qty.ToString(isWhole ? "N0" : "N2", CultureInfo.CurrentCulture);
        }

        // ── Datos base ─
        var cfg = ctx.OfferSettings;
        // The theme may be null. isThemeEnabled is false in that case, so every later theme!
        // access sits behind that flag and is only reached when the theme is enabled.
        var theme = ctx.CorporateTheme;
        var p = ctx.Project;
        bool isThemeEnabled = theme?.Enabled == true;

        // The company name comes from the offer settings first, then from an enabled theme, and
        // finally from a fixed placeholder. A whitespace-only value counts as missing at each
        // step.
        string companyName = !string.IsNullOrWhiteSpace(cfg.CompanyName)
            ? cfg.CompanyName!
            : isThemeEnabled && !string.IsNullOrWhiteSpace(theme!.CompanyName)
                ? theme.CompanyName!
                : "EMPRESA CONTRATISTA";
        // Address, phone and email are trimmed when present and become empty strings otherwise, so
        // the cells below never receive null.
        string companyAddress = !string.IsNullOrWhiteSpace(cfg.CompanyAddress)
            ? cfg.CompanyAddress!.Trim()
            : "";
        string companyPhone = !string.IsNullOrWhiteSpace(cfg.CompanyPhone)
            ? cfg.CompanyPhone!.Trim()
            : "";
        string companyEmail = !string.IsNullOrWhiteSpace(cfg.CompanyEmail)
            ? cfg.CompanyEmail!.Trim()
            : "";
        // The logo path must point at an existing file. The offer settings path wins, an enabled
        // theme's path is the fallback, and the result is null when neither file exists.
        string? logoPath = !string.IsNullOrWhiteSpace(cfg.LogoPath) && File.Exists(cfg.LogoPath)
            ? cfg.LogoPath
            : isThemeEnabled
                && !string.IsNullOrWhiteSpace(theme!.LogoPath)
                && File.Exists(theme.LogoPath!)
                    ? theme.LogoPath
                    : null;

        // An unset offer date (default DateTime) falls back to today, and that date feeds the
        // generated offer code.
        DateTime offerFecha = cfg.OfferDate == default ? DateTime.Today : cfg.OfferDate;
        // When no offer number is set, the code is built as "OFT-", the offer date as year, month
        // and day digits, and the suffix "-01".
        string offerCode = !string.IsNullOrWhiteSpace(cfg.OfferNumber)
            ? cfg.OfferNumber!.Trim()
            : $"OFT-{offerFecha:yyyyMMdd}-01";

        // A project UF value of zero or less is replaced by PriceConversion.DefaultValorUfClp, so
        // a non-positive value never reaches ClpToUf.
        decimal valorUf = p.ValorUfClp > 0m ? p.ValorUfClp : PriceConversion.DefaultValorUfClp;

        // In UF mode amounts show three decimals and no symbol, so 12.5 becomes "12.500".
        // Otherwise they are rounded to whole units with a "$ " prefix, so 1234.6 becomes "$
        // 1,235" under a culture that uses a comma group separator.
        bool muestraUf = ctx.MuestraUf;
        string FormatMoney(decimal value) =>
            muestraUf
                ? value.ToString("N3", CultureInfo.CurrentCulture)
                : "$ " + value.ToString("N0", CultureInfo.CurrentCulture);
        // This symbol goes into the column headers and the total labels, so they match the format
        // FormatMoney uses.
        string monedaSimbolo = muestraUf ? "UF" : "$";

        // Color corporativo (theme.PrimaryHex).
        string corp = isThemeEnabled && !string.IsNullOrWhiteSpace(theme!.PrimaryHex)
            ? theme.PrimaryHex!.Trim()
            : "#004B87";
        // This background marks chapter title rows in the item table.
        string headerBg = "#EDF2F7";
        string grayBorder = "#CBD5E1";

        // ── Fila 1: espaciador superior ──
        b.SetRowHeightPt(1, 16.2);

        // ── Fila 2: Banner principal (PrimaryHex bold 18pt centrado) ──
        b.SetRowHeightPt(2, 79.2);
        // The banner merges row 2 across columns 2 to 11 and shows the company name in the
        // corporate color.
        b.SetMergedCell(2, 2, 2, 11, companyName, "Segoe UI", 18, true, false, corp, null,
            1, 1, true, false, true, true, corp, null, corp, corp, false);

        // Logo sobre el banner (fila 2, col 2).
        if (!string.IsNullOrWhiteSpace(logoPath) && File.Exists(logoPath))
        {
            // The file is checked again before reading because it may have been removed since
            // logoPath was chosen. Any read or insert failure is swallowed, and the sheet is then
            // built without a picture.
            try
            {
                byte[] bytes = File.ReadAllBytes(logoPath);
                int logoRow = 2;
                int logoCol = 2;
                // The picture is anchored at row 2, column 2, so it sits over the left end of the
                // banner.
                b.AddPicture(logoRow, logoCol, 354, 89, bytes);
            }
            catch
            {
                // Fallback: no logo.
            }
        }

        // ── Fila 3-6: Cuadro Empresa (izq) + Datos Clientes (der) ──
        for (int i = 3; i <= 6; i++)
            b.SetRowHeightPt(i, 16.2);

        // Fila 3: Empresa (razón social, bold)
        b.SetMergedCell(3, 2, 3, 5, companyName, "Segoe UI", 8.5, true, false, "#0F172A", null,
            0, 1, true, false, true, false, corp, null, corp, null, false);
        // Fila 4: Dirección
        b.SetMergedCell(4, 2, 4, 5, companyAddress, "Segoe UI", 8, true, false, "#0F172A", null,
            0, 1, false, false, true, false, null, null, corp, null, false);
        // Fila 5: Teléfono
        b.SetMergedCell(5, 2, 5, 5,
            string.IsNullOrWhiteSpace(companyPhone) ? "" : $"FONO: {companyPhone}",
            "Segoe UI", 8, true, false, "#0F172A", null,
            0, 1, false, false, true, false, null, null, corp, null, false);
        // Fila 6: Email
        b.SetMergedCell(6, 2, 6, 5, companyEmail, "Segoe UI", 9.5, false, false, corp, null,
            0, 1, false, true, true, false, null, corp, corp, null, false);

        // Cuadro "DATOS CLIENTES" derecha (cols 6-11).
        b.SetMergedCell(3, 6, 3, 11, "DATOS CLIENTES", "Segoe UI", 8.5, true, false, "#0F172A", "#E2E8F0",
            1, 1, true, false, false, true, corp, null, null, corp, false);
        // Labels go in column 6 and values are merged over columns 7 to 11. The client company
        // falls back to the context client name and then to "Cliente".
        b.SetCell(4, 6, "Mandante", "Segoe UI", 8, true, false, "#0F172A", null, 0, 1,
            true, false, false, false, grayBorder, null, null, null, false);
        b.SetMergedCell(4, 7, 4, 11,
            !string.IsNullOrWhiteSpace(cfg.RecipientCompany) ? cfg.RecipientCompany! : (!string.IsNullOrWhiteSpace(ctx.ClientName) ? ctx.ClientName! : "Cliente"),
            "Segoe UI", 10.5, false, false, "#0F172A", null, 0, 1,
            false, false, false, true, null, null, null, corp, false);

        // The recipient name uses the same fallback chain, starting from RecipientName instead of
        // RecipientCompany.
        b.SetCell(5, 6, "Nombre", "Segoe UI", 8, true, false, "#0F172A", null, 0, 1,
            true, false, false, false, grayBorder, null, null, null, false);
        b.SetMergedCell(5, 7, 5, 11,
            !string.IsNullOrWhiteSpace(cfg.RecipientName) ? cfg.RecipientName! : (!string.IsNullOrWhiteSpace(ctx.ClientName) ? ctx.ClientName! : "Cliente"),
            "Segoe UI", 10.5, false, false, "#0F172A", null, 0, 1,
            false, false, false, true, null, null, null, corp, false);

        // The offer code row closes the client box, using either the offer number or the generated
        // code.
        b.SetCell(6, 6, "Carta de Oferta", "Segoe UI", 8, true, false, "#0F172A", null, 0, 1,
            true, true, false, false, grayBorder, corp, null, null, false);
        b.SetMergedCell(6, 7, 6, 11,
            offerCode, "Segoe UI", 10.5, true, false, "#0F172A", null,
            0, 1, false, true, false, true, null, corp, null, corp, false);

        // ── Fila 7: Header de la tabla de partida (PrimaryHex + texto blanco) ──
        int hdrRow = 7;
        // Row 7 is the table header. The item rows start right below it, and its labels carry the
        // currency symbol for the unit and total columns.
        b.SetRowHeightPt(hdrRow, 31.95);
        b.SetCell(hdrRow, 2, "ITEM", "Segoe UI", 8.5, true, false, "#FFFFFF", corp,
            1, 1, true, true, true, true, corp, corp, corp, "#6496C8", false);
        b.SetMergedCell(hdrRow, 3, hdrRow, 6, "DESCRIPCIÓN", "Segoe UI", 8.5, true, false, "#FFFFFF", corp,
            1, 1, true, true, true, true, corp, corp, "#6496C8", "#6496C8", false);
        b.SetCell(hdrRow, 7, "UNIDAD", "Segoe UI", 8.5, true, false, "#FFFFFF", corp,
            1, 1, true, true, true, true, corp, corp, "#6496C8", "#6496C8", false);
        b.SetCell(hdrRow, 8, "CANTIDAD T.", "Segoe UI", 8.5, true, false, "#FFFFFF", corp,
            1, 1, true, true, true, true, corp, corp, "#6496C8", "#6496C8", false);
        b.SetCell(hdrRow, 9, $"{monedaSimbolo} UNIT", "Segoe UI", 8.5, true, false, "#FFFFFF", corp,
            1, 1, true, true, true, true, corp, corp, "#6496C8", "#6496C8", false);
        b.SetCell(hdrRow, 10, $"TOTAL {monedaSimbolo}", "Segoe UI", 8.5, true, false, "#FFFFFF", corp,
            1, 1, true, true, true, true, corp, corp, "#6496C8", "#6496C8", false);
        b.SetCell(hdrRow, 11, "COMENTARIOS", "Segoe UI", 8.5, true, false, "#FFFFFF", corp,
            1, 1, true, true, true, true, corp, corp, "#6496C8", corp, false);

        // ── Filas 8..N: Items o títulos ──
        var calculationService = new BudgetCalculationService();
        // Without budget settings an empty CostBreakdown is used, so the cost, general-expense and
        // utility figures come from its defaults instead of a calculation.
        var costBreakdown = ctx.BudgetSettings != null
            ? calculationService.CalculateBudget(ctx.Cubicacion, ctx.BudgetSettings, ctx.Apus, ctx.Itemizado, ctx.OrdenesCambio)
            : new CostBreakdown();

        // When general expenses and utility are hidden, the net offer amount is used when it is
        // positive, otherwise the breakdown's net sale total. When they are shown, the direct cost
        // is used when positive, with the same net sale fallback. The chosen value is passed to
        // OfferClienteRowBuilder.
        bool ocultarGgUtilidad = cfg.OcultarGgYUtilidadEnResumen;
        decimal directCostUf = ocultarGgUtilidad
            ? (ctx.OfferNetAmountUf > 0 ? ctx.OfferNetAmountUf : costBreakdown.TotalVentaNetoUf)
            : (costBreakdown.CostoDirectoUf > 0 ? costBreakdown.CostoDirectoUf : costBreakdown.TotalVentaNetoUf);
        var offerRows = OfferClienteRowBuilder.Build(
            ctx.Itemizado,
            costBreakdown,
            directCostUf,
            ctx.ProjectTitle ?? "Proyecto");

        // The first pass keys each chapter total by the title row's index. For rows [title 0, item
        // 100, item 50, title 3, item 30] the dictionary ends as {0: 150, 3: 30}. Items that come
        // before the first title have no chapter, so their totals are never stored.
        var chapterTotals = new Dictionary<int, decimal>();
        int currentChapterIdx = -1;
        decimal currentChapterTotal = 0m;
        for (int i = 0; i < offerRows.Count; i++)
        {
            if (offerRows[i].EsTitulo)
            {
                // A new title closes the previous chapter. Its running total is saved before the
                // counter resets to zero.
                if (currentChapterIdx >= 0)
                    chapterTotals[currentChapterIdx] = currentChapterTotal;
                currentChapterIdx = i;
                currentChapterTotal = 0m;
            }
            else
            {
                // In UF mode each row's TotalUf goes through PriceConversion.ClpToUf with valorUf.
                // In peso mode it is summed unchanged, so chapter totals use the same unit as the
                // item cells.
                decimal itemTotalCh = muestraUf
                    ? PriceConversion.ClpToUf(offerRows[i].TotalUf, valorUf)
                    : offerRows[i].TotalUf;
                currentChapterTotal += itemTotalCh;
            }
        }
        // The last chapter has no following title to close it, so it is stored here once the loop
        // ends.
        if (currentChapterIdx >= 0)
            chapterTotals[currentChapterIdx] = currentChapterTotal;

        // Each iteration writes exactly one sheet row and advances currentRow by one, so sheet
        // rows follow offerRows one to one.
        int currentRow = hdrRow + 1;

        for (int i = 0; i < offerRows.Count; i++)
        {
            var row = offerRows[i];

            // A title row shows the chapter item and description on the shaded background, leaves
            // the unit, quantity and unit-price cells empty, and puts the chapter total in column
            // 10.
            if (row.EsTitulo)
            {
                b.SetRowHeightPt(currentRow, 21);
                b.SetCell(currentRow, 2, row.Item, "Segoe UI", 8.5, true, false, "#0F172A", headerBg,
                    1, 1, true, true, true, false, grayBorder, grayBorder, corp, null, false);
                b.SetMergedCell(currentRow, 3, currentRow, 6, row.Descripcion, "Segoe UI", 8.5, true, false, "#0F172A", headerBg,
                    0, 1, true, true, false, false, grayBorder, grayBorder, null, null, false);
                b.SetCell(currentRow, 7, "", "Segoe UI", 9, false, false, "#0F172A", headerBg,
                    0, 1, true, true, false, false, grayBorder, grayBorder, null, null, false);
                b.SetCell(currentRow, 8, "", "Segoe UI", 9, false, false, "#0F172A", headerBg,
                    0, 1, true, true, false, false, grayBorder, grayBorder, null, null, false);
                b.SetCell(currentRow, 9, "", "Segoe UI", 9, false, false, "#0F172A", headerBg,
                    0, 1, true, true, false, false, grayBorder, grayBorder, null, null, false);
                // The first pass stores every title index, so this lookup finds it. A title
                // followed directly by another title gets 0.
                decimal chapterTotCh = chapterTotals.TryGetValue(i, out var ct) ? ct : 0m;
                b.SetCell(currentRow, 10, FormatMoney(chapterTotCh), "Segoe UI", 8.5, true, false, "#0F172A", headerBg,
                    2, 1, true, true, false, false, grayBorder, grayBorder, null, null, false);
                b.SetCell(currentRow, 11, "Subtotal Capítulo", "Segoe UI", 8.5, false, true, "#0F172A", headerBg,
                    0, 1, true, true, false, true, grayBorder, grayBorder, null, corp, false);
            }
            else
            {
                // An item row fills item, merged description, unit, quantity, unit price, total
                // and observations in columns 2 to 11.
                b.SetRowHeightPt(currentRow, 19);
                b.SetCell(currentRow, 2, row.Item, "Segoe UI", 8.5, false, false, "#0F172A", null,
                    1, 1, true, true, true, true, grayBorder, grayBorder, corp, grayBorder, false);
                b.SetMergedCell(currentRow, 3, currentRow, 6, row.Descripcion, "Segoe UI", 8.5, false, false, "#0F172A", null,
                    0, 1, true, true, false, true, grayBorder, grayBorder, null, grayBorder, false);
                b.SetCell(currentRow, 7, row.Unidad, "Segoe UI", 8.5, false, false, "#0F172A", null,
                    1, 1, true, true, false, true, grayBorder, grayBorder, null, grayBorder, false);
                b.SetCell(currentRow, 8, FormatQuantity(row.Cantidad), "Segoe UI", 8.5, false, false, "#0F172A", null,
                    2, 1, true, true, false, true, grayBorder, grayBorder, null, grayBorder, false);

                // The unit price is the row total divided by the quantity, converted first in UF
                // mode. A total of 1,000 with quantity 4 gives 250. A quantity of zero or below
                // gives 0 instead of dividing.
                decimal unitPrice = muestraUf
                    ? (row.Cantidad > 0m ? PriceConversion.ClpToUf(row.TotalUf, valorUf) / row.Cantidad : 0m)
                    : (row.Cantidad > 0m ? row.TotalUf / row.Cantidad : 0m);
                decimal itemTotal = muestraUf
                    ? PriceConversion.ClpToUf(row.TotalUf, valorUf)
                    : row.TotalUf;

                b.SetCell(currentRow, 9, FormatMoney(unitPrice), "Segoe UI", 8.5, false, false, "#0F172A", null,
                    2, 1, true, true, false, true, grayBorder, grayBorder, null, grayBorder, false);
                b.SetCell(currentRow, 10, FormatMoney(itemTotal), "Segoe UI", 8.5, false, false, "#0F172A", null,
                    2, 1, true, true, false, true, grayBorder, grayBorder, null, grayBorder, false);
                b.SetCell(currentRow, 11, row.Observaciones, "Segoe UI", 8.5, false, false, "#0F172A", null,
                    0, 1, true, true, false, true, grayBorder, grayBorder, null, corp, false);
            }

            currentRow++;
        }

        // ── Bloque de totales ──
        decimal subtotalUf = chapterTotals.Values.Sum();
        // In UF mode, general expenses and utility are converted only when positive and become 0
        // otherwise. In peso mode they are taken as they are.
        decimal ggUf = muestraUf
            ? (costBreakdown.GastosGeneralesUf > 0m ? PriceConversion.ClpToUf(costBreakdown.GastosGeneralesUf, valorUf) : 0m)
            : costBreakdown.GastosGeneralesUf;
        decimal utilUf = muestraUf
            ? (costBreakdown.UtilidadUf > 0m ? PriceConversion.ClpToUf(costBreakdown.UtilidadUf, valorUf) : 0m)
            : costBreakdown.UtilidadUf;
        // With hidden expenses the net total is the subtotal alone. Otherwise general expenses and
        // utility are added: a subtotal of 180 with 20 and 10 gives 210.
        decimal totalNetoUf = ocultarGgUtilidad ? subtotalUf : subtotalUf + ggUf + utilUf;
        // IVA is a flat 19% of the net total. For 210 that is 39.9, which makes a total of 249.9.
        decimal ivaUf = totalNetoUf * 0.19m;
        decimal totalUf = totalNetoUf + ivaUf;

        // These three rows appear only when expenses and utility are shown. Each of the
        // general-expense and utility rows uses unit "GL" and quantity 1, with the same amount as
        // both unit price and total.
        if (!ocultarGgUtilidad)
        {
            b.SetRowHeightPt(currentRow, 18);
            b.SetMergedCell(currentRow, 2, currentRow, 9, "Subtotal", "Segoe UI", 9, true, false, "#0F172A", null,
                2, 1, true, true, true, false, grayBorder, grayBorder, corp, null, true);
            b.SetCell(currentRow, 10, FormatMoney(subtotalUf), "Segoe UI", 9, true, false, "#0F172A", null,
                2, 1, true, true, false, false, grayBorder, grayBorder, null, null, true);
            b.SetCell(currentRow, 11, "", "Segoe UI", 9, false, false, "#0F172A", null,
                0, 1, true, true, false, true, grayBorder, grayBorder, null, corp, true);
            currentRow++;

            b.SetRowHeightPt(currentRow, 18);
            b.SetMergedCell(currentRow, 2, currentRow, 6, "Gastos Generales", "Segoe UI", 9, true, false, "#0F172A", null,
                0, 1, true, true, true, false, grayBorder, grayBorder, corp, null, false);
            b.SetCell(currentRow, 7, "GL", "Segoe UI", 8.5, false, false, "#0F172A", null, 1, 1,
                true, true, false, false, grayBorder, grayBorder, null, null, false);
            b.SetCell(currentRow, 8, "1", "Segoe UI", 8.5, false, false, "#0F172A", null, 2, 1,
                true, true, false, false, grayBorder, grayBorder, null, null, false);
            b.SetCell(currentRow, 9, FormatMoney(ggUf), "Segoe UI", 8.5, false, false, "#0F172A", null, 2, 1,
                true, true, false, false, grayBorder, grayBorder, null, null, false);
            b.SetCell(currentRow, 10, FormatMoney(ggUf), "Segoe UI", 9, true, false, "#0F172A", null, 2, 1,
                true, true, false, false, grayBorder, grayBorder, null, null, false);
            b.SetCell(currentRow, 11, "", "Segoe UI", 9, false, false, "#0F172A", null,
                0, 1, true, true, false, true, grayBorder, grayBorder, null, corp, false);
            currentRow++;

            b.SetRowHeightPt(currentRow, 18);
            b.SetMergedCell(currentRow, 2, currentRow, 6, "Utilidad", "Segoe UI", 9, true, false, "#0F172A", null,
                0, 1, true, true, true, false, grayBorder, grayBorder, corp, null, false);
            b.SetCell(currentRow, 7, "GL", "Segoe UI", 8.5, false, false, "#0F172A", null, 1, 1,
                true, true, false, false, grayBorder, grayBorder, null, null, false);
            b.SetCell(currentRow, 8, "1", "Segoe UI", 8.5, false, false, "#0F172A", null, 2, 1,
                true, true, false, false, grayBorder, grayBorder, null, null, false);
            b.SetCell(currentRow, 9, FormatMoney(utilUf), "Segoe UI", 8.5, false, false, "#0F172A", null, 2, 1,
                true, true, false, false, grayBorder, grayBorder, null, null, false);
            b.SetCell(currentRow, 10, FormatMoney(utilUf), "Segoe UI", 9, true, false, "#0F172A", null, 2, 1,
                true, true, false, false, grayBorder, grayBorder, null, null, false);
            b.SetCell(currentRow, 11, "", "Segoe UI", 9, false, false, "#0F172A", null,
                0, 1, true, true, false, true, grayBorder, grayBorder, null, corp, false);
            currentRow++;
        }

        // "Condiciones Comerciales" + total neto/iva/total.
        int hdrTotCond = currentRow;
        b.SetRowHeightPt(hdrTotCond, 16.5);
        b.SetMergedCell(hdrTotCond, 2, hdrTotCond, 6, "Condiciones Comerciales", "Segoe UI", 10, true, false, "#0F172A", null,
            1, 1, true, true, true, true, corp, corp, corp, corp, false);
        b.SetMergedCell(hdrTotCond, 7, hdrTotCond, 9, $"TOTAL PRESUPUESTO NETO {monedaSimbolo}", "Segoe UI", 9, true, false, "#0F172A", null,
            2, 1, true, true, true, true, corp, corp, corp, corp, false);
        b.SetMergedCell(hdrTotCond, 10, hdrTotCond, 11, FormatMoney(totalNetoUf), "Segoe UI", 9, true, false, "#0F172A", null,
            2, 1, true, true, true, true, corp, corp, corp, corp, false);
        currentRow++;

        int totCondRow1 = currentRow;
        int totCondRow2 = currentRow + 1;
        b.SetRowHeightPt(totCondRow1, 16.5);
        // "VER CARTA OFERTA" is merged over two rows, so it stands beside both the IVA row and the
        // total row on the right.
        b.SetMergedCell(totCondRow1, 2, totCondRow2, 6, "VER CARTA OFERTA", "Segoe UI", 8.5, true, false, "#0F172A", null,
            1, 1, true, true, true, true, corp, corp, corp, corp, false);
        b.SetMergedCell(totCondRow1, 7, totCondRow1, 9, "IVA (19%)", "Segoe UI", 8.5, false, false, "#0F172A", null,
            2, 1, true, true, true, true, corp, corp, corp, corp, false);
        b.SetMergedCell(totCondRow1, 10, totCondRow1, 11, FormatMoney(ivaUf), "Segoe UI", 8.5, false, false, "#0F172A", null,
            2, 1, true, true, true, true, corp, corp, corp, corp, false);
        // currentRow is advanced after each of the two rows, which the merged left cell spans, so
        // it ends on the row after the total.
        currentRow++;

        b.SetRowHeightPt(totCondRow2, 16.5);
        b.SetMergedCell(totCondRow2, 7, totCondRow2, 9, $"TOTAL {monedaSimbolo}", "Segoe UI", 9, true, false, "#0F172A", null,
            2, 1, true, true, true, true, corp, corp, corp, corp, false);
        b.SetMergedCell(totCondRow2, 10, totCondRow2, 11, FormatMoney(totalUf), "Segoe UI", 9, true, false, "#0F172A", null,
            2, 1, true, true, true, true, corp, corp, corp, corp, false);
        currentRow++;

        // "Firmas" (Proveedor + Cliente).
        int firmaHdrRow = currentRow;
        int firmaRow1 = currentRow + 1;
        b.SetRowHeightPt(firmaHdrRow, 16.5);
        b.SetRowHeightPt(firmaRow1, 16.5);

        // The signer name comes from the offer settings, then from the project user name, then
        // from a fixed literal. The role falls back to a fixed literal as well.
        string signName = !string.IsNullOrWhiteSpace(cfg.SignatureName)
            ? cfg.SignatureName
            : (!string.IsNullOrWhiteSpace(p.UsuarioNombre) ? p.UsuarioNombre : "MARIO ROJAS");
        string signRole = !string.IsNullOrWhiteSpace(cfg.SignatureRole) ? cfg.SignatureRole : "GERENTE GENERAL";
        // Name and role are upper-cased with the invariant culture and joined as "NAME - ROLE".
        string providerSig = string.IsNullOrWhiteSpace(signRole)
            ? signName.ToUpperInvariant()
            : $"{signName.ToUpperInvariant()} - {signRole.ToUpperInvariant()}";

        b.SetMergedCell(firmaHdrRow, 2, firmaRow1, 6, providerSig, "Segoe UI", 9, true, false, "#0F172A", null,
            1, 1, true, true, true, true, corp, corp, corp, corp, false);
        b.SetMergedCell(firmaHdrRow, 7, firmaRow1, 11, "ACEPTO PRESUPUESTO. Nombre, apellidos y firma del cliente.", "Segoe UI", 8, true, false, "#0F172A", null,
            1, 1, true, true, true, true, corp, corp, corp, corp, false);
        // The cursor moves by two because both signature label blocks span firmaHdrRow and
        // firmaRow1.
        currentRow += 2;

        // Espacios en blanco para firma.
        int firmaSpace1 = currentRow;
        int firmaSpace2 = currentRow + 1;
        b.SetRowHeightPt(firmaSpace1, 25);
        b.SetRowHeightPt(firmaSpace2, 25);
        b.SetMergedCell(firmaSpace1, 2, firmaSpace2, 6, "", "Segoe UI", 9, false, false, "#0F172A", null,
            0, 1, true, true, true, true, corp, corp, corp, corp, false);
        b.SetMergedCell(firmaSpace1, 7, firmaSpace2, 11, "", "Segoe UI", 9, false, false, "#0F172A", null,
            0, 1, true, true, true, true, corp, corp, corp, corp, false);

        // BuildDocument is called only after every row height and cell has been set.
        return b.BuildDocument();
    }

    /// <summary>
    /// Option 2: cabecera con datos de la empresa y de la oferta, bandas de obra y
    /// especialidad, tabla con header en color corporativo y totales neto, IVA y total general.
    /// </summary>
    private static ExcelSheetDocument BuildOption2(ExportProjectContext ctx)
    {
        // Option 2 uses columns 2 to 7 with column 1 as a margin. It has a two-box header, project
        // and specialty bands, a table header at row 10, and net, IVA and general total rows at
        // the end.
        var b = new ExcelSheetGridBuilder
        {
            Title = "itemizado",
            ShowGridLines = true,
        };

        // Columnas A-G.
        b.SetColWidthChars(1, 3.5);   // pad
        b.SetColWidthChars(2, 11.0);  // Item
        b.SetColWidthChars(3, 52.0);  // Desc
        b.SetColWidthChars(4, 10.0);  // unid
        b.SetColWidthChars(5, 12.0);  // cant
        b.SetColWidthChars(6, 16.0);  // precio unit
        b.SetColWidthChars(7, 18.0);  // precio total

        // Same whole-versus-fractional quantity format as the other layouts, so 7 shows as "7" and
        // 2.5 as "2.50".
        string FormatQuantity(decimal qty)
        {
            var isWhole = (qty % 1m) == 0m;
            return qty.ToString(isWhole ? "N0" : "N2", CultureInfo.CurrentCulture);
        }

        var cfg = ctx.OfferSettings;
        var theme = ctx.CorporateTheme;
        var p = ctx.Project;
        bool isThemeEnabled = theme?.Enabled == true;

        // Company data, offer date and code, the UF value and the money format follow the same
        // fallbacks and rules as in Option 1.
        string companyName = !string.IsNullOrWhiteSpace(cfg.CompanyName)
            ? cfg.CompanyName!
            : isThemeEnabled && !string.IsNullOrWhiteSpace(theme!.CompanyName)
                ? theme.CompanyName!
                : "EMPRESA CONTRATISTA";
        string companyAddress = !string.IsNullOrWhiteSpace(cfg.CompanyAddress)
            ? cfg.CompanyAddress!.Trim()
            : "";
        string companyPhone = !string.IsNullOrWhiteSpace(cfg.CompanyPhone)
            ? cfg.CompanyPhone!.Trim()
            : "";
        string companyEmail = !string.IsNullOrWhiteSpace(cfg.CompanyEmail)
            ? cfg.CompanyEmail!.Trim()
            : "";
        // The client shown in the header falls back from the recipient company to the context
        // client name and finally to "Mandante".
        string mandante = !string.IsNullOrWhiteSpace(cfg.RecipientCompany)
            ? cfg.RecipientCompany!
            : (!string.IsNullOrWhiteSpace(ctx.ClientName) ? ctx.ClientName! : "Mandante");
        DateTime offerFecha = cfg.OfferDate == default ? DateTime.Today : cfg.OfferDate;
        string offerCode = !string.IsNullOrWhiteSpace(cfg.OfferNumber)
            ? cfg.OfferNumber!.Trim()
            : $"OFT-{offerFecha:yyyyMMdd}-01";

        decimal valorUf = p.ValorUfClp > 0m ? p.ValorUfClp : PriceConversion.DefaultValorUfClp;

        bool muestraUf = ctx.MuestraUf;
        string FormatMoney(decimal value) =>
            muestraUf
                ? value.ToString("N3", CultureInfo.CurrentCulture)
                : "$ " + value.ToString("N0", CultureInfo.CurrentCulture);
        string monedaSimbolo = muestraUf ? "UF" : "$";

        // Colores: corporativo (theme.PrimaryHex), bordes y textos grises.
        string corp = isThemeEnabled && !string.IsNullOrWhiteSpace(theme!.PrimaryHex)
            ? theme.PrimaryHex!.Trim()
            : "#004B87";
        // Five colors are used here: the border gray, two text grays, the chapter background and
        // the line under item rows.
        string grayBorder = "#CBD5E1";
        string textDark = "#475569";
        string grayText = "#64748B";
        string chapterBg = "#F1F5F9";
        string lineGray = "#E2E8F0";

        // Row 1 is a spacer, and rows 2 to 5 hold the two header boxes at a fixed height.
        b.SetRowHeightPt(1, 14);

        for (int i = 2; i <= 5; i++)
            b.SetRowHeightPt(i, 18);

        // Cuadro izquierdo: datos de la empresa (ocupa rows 2..5, cols 2..4).
        b.SetMergedCell(2, 2, 2, 4, companyName.ToUpperInvariant() + " INGENIERÍA ELÉCTRICA SPA", "Segoe UI", 10.5, true, false, corp, null,
            0, 1, true, false, true, false, grayBorder, null, grayBorder, null, false);
        // When a company RUT is set it is shown with a "RUT: " prefix. Otherwise this row shows a
        // fixed description line.
        b.SetMergedCell(3, 2, 3, 4,
            !string.IsNullOrWhiteSpace(cfg.CompanyRut) ? $"RUT: {cfg.CompanyRut}" : "Instalaciones Eléctricas en Baja y Media Tensión",
            "Segoe UI", 8.5, false, false, textDark, null, 0, 1,
            false, false, true, false, null, null, grayBorder, null, false);
        // Phone and email are joined in one cell even when empty, so blank values leave only the
        // labels and the separator.
        b.SetMergedCell(4, 2, 4, 4,
            $"Fono: {companyPhone}  |  Email: {companyEmail}",
            "Segoe UI", 8.5, false, false, grayText, null, 0, 1,
            false, false, true, false, null, null, grayBorder, null, false);
        // The address row closes the left box, and its border settings draw the box's lower edge.
        b.SetMergedCell(5, 2, 5, 4,
            $"Dirección: {companyAddress}",
            "Segoe UI", 8.5, false, false, grayText, null, 0, 1,
            false, true, true, true, null, grayBorder, grayBorder, grayBorder, false);

        // Cuadro derecho: OFERTA (rows 2..5, cols 5..7).
        b.SetMergedCell(2, 5, 2, 7, $"PRESUPUESTO OFICIAL · {offerCode}", "Segoe UI", 10.5, true, false, corp, null,
            1, 1, true, false, false, true, grayBorder, null, null, grayBorder, false);
        // The date is written as day-month-year with dashes, and ValidityDays is printed as it is,
        // followed by "días".
        b.SetMergedCell(3, 5, 3, 7, $"Fecha: {offerFecha:dd-MM-yyyy}   |   Validez: {cfg.ValidityDays} días", "Segoe UI", 8.5, false, false, textDark, null,
            1, 1, false, false, false, true, null, null, null, grayBorder, false);
        // The client name is upper-cased with the invariant culture before being shown.
        b.SetMergedCell(4, 5, 4, 7, $"Mandante: {mandante.ToUpperInvariant()}", "Segoe UI", 8.5, true, false, "#0F172A", null,
            1, 1, false, false, false, true, null, null, null, grayBorder, false);
        // The currency line reuses monedaSimbolo, so it matches the table headers and the money
        // format.
        b.SetMergedCell(5, 5, 5, 7, $"Moneda: {monedaSimbolo}   |   Estado: Emisión Oficial", "Segoe UI", 8, false, false, grayText, null,
            1, 1, false, true, false, true, null, grayBorder, null, grayBorder, false);

        // Fila 6: separador (altura mínima 6)
        b.SetRowHeightPt(6, 6);

        // Fila 7: banda OBRA fusionada a través de cols 2-7.
        b.SetRowHeightPt(7, 19);
        // The project band shows "OBRA: " followed by the upper-cased title. A null title leaves
        // only the label.
        b.SetMergedCell(7, 2, 7, 7, "OBRA: " + (ctx.ProjectTitle ?? "").ToUpperInvariant(),
            "Segoe UI", 10.5, true, false, "#0F172A", null,
            0, 1, true, false, true, true, grayBorder, null, grayBorder, grayBorder, false);

        // Fila 8: banda especialidad.
        b.SetRowHeightPt(8, 19);
        // The specialty band holds fixed text and does not depend on the context.
        b.SetMergedCell(8, 2, 8, 7, "ESPECIALIDAD: INSTALACIONES ELÉCTRICAS Y CORRIENTES DÉBILES EN BAJA TENSIÓN",
            "Segoe UI", 9, true, false, corp, null,
            0, 1, false, true, true, true, null, grayBorder, grayBorder, grayBorder, false);

        // Fila 9: separador fino
        b.SetRowHeightPt(9, 8);

        // Fila 10: Header de tabla PARTIDA (Item, Descripción, Unid, Cant, Precio Unit, Precio Total)
        int tableHeaderRow = 10;
        // Row 10 is the table header, and data rows begin at row 11.
        b.SetRowHeightPt(tableHeaderRow, 25);
        b.SetCell(tableHeaderRow, 2, "Ítem", "Segoe UI", 9, true, false, "#FFFFFF", corp,
            1, 1, true, true, false, false, corp, corp, null, null, false);
        b.SetCell(tableHeaderRow, 3, "Descripción", "Segoe UI", 9, true, false, "#FFFFFF", corp,
            1, 1, true, true, false, false, corp, corp, null, null, false);
        b.SetCell(tableHeaderRow, 4, "Unidad", "Segoe UI", 9, true, false, "#FFFFFF", corp,
            1, 1, true, true, false, false, corp, corp, null, null, false);
        b.SetCell(tableHeaderRow, 5, "Cantidad", "Segoe UI", 9, true, false, "#FFFFFF", corp,
            1, 1, true, true, false, false, corp, corp, null, null, false);
        b.SetCell(tableHeaderRow, 6, $"PRECIO UNIT {monedaSimbolo}", "Segoe UI", 9, true, false, "#FFFFFF", corp,
            1, 1, true, true, false, false, corp, corp, null, null, false);
        b.SetCell(tableHeaderRow, 7, $"PRECIO TOTAL {monedaSimbolo}", "Segoe UI", 9, true, false, "#FFFFFF", corp,
            1, 1, true, true, false, false, corp, corp, null, null, false);

        // Rows de items. Acumulamos subtotal por capítulo para mostrarlo en la fila del capítulo.
        int currentRow = tableHeaderRow + 1;

        // The cost breakdown and offer rows are obtained exactly as in Option 1.
        var calculationService = new BudgetCalculationService();
        var costBreakdown = ctx.BudgetSettings != null
            ? calculationService.CalculateBudget(ctx.Cubicacion, ctx.BudgetSettings, ctx.Apus, ctx.Itemizado, ctx.OrdenesCambio)
            : new CostBreakdown();

        // Cuando OcultarGgYUtilidadEnResumen está ON, el GG va embebido por item:
        // no debemos añadirlo por separado en totales.
        bool ocultarGgUtilidad = cfg.OcultarGgYUtilidadEnResumen;
        // The same base-amount choice as in Option 1. OcultarGgYUtilidadEnResumen selects the net
        // offer amount or the direct cost, and both fall back to the net sale total when not
        // positive.
        decimal directCostUf = ocultarGgUtilidad
            ? (ctx.OfferNetAmountUf > 0 ? ctx.OfferNetAmountUf : costBreakdown.TotalVentaNetoUf)
            : (costBreakdown.CostoDirectoUf > 0 ? costBreakdown.CostoDirectoUf : costBreakdown.TotalVentaNetoUf);
        var offerRows = OfferClienteRowBuilder.Build(
            ctx.Itemizado,
            costBreakdown,
            directCostUf,
            ctx.ProjectTitle ?? "Proyecto");

        // Same two-pass chapter total scheme: totals are keyed by title row index, and items
        // before the first title are left out.
        var optionTwoChapterTotals = new Dictionary<int, decimal>();
        int optionTwoCurrentChapterIdx = -1;
        decimal optionTwoCurrentChapterTotal = 0m;
        for (int i = 0; i < offerRows.Count; i++)
        {
            if (offerRows[i].EsTitulo)
            {
                if (optionTwoCurrentChapterIdx >= 0)
                    optionTwoChapterTotals[optionTwoCurrentChapterIdx] = optionTwoCurrentChapterTotal;
                optionTwoCurrentChapterIdx = i;
                optionTwoCurrentChapterTotal = 0m;
            }
            else
            {
                decimal itemTotalCh = muestraUf
                    ? PriceConversion.ClpToUf(offerRows[i].TotalUf, valorUf)
                    : offerRows[i].TotalUf;
                optionTwoCurrentChapterTotal += itemTotalCh;
            }
        }
        // Flushes the last open chapter, which no later title closes.
        if (optionTwoCurrentChapterIdx >= 0)
            optionTwoChapterTotals[optionTwoCurrentChapterIdx] = optionTwoCurrentChapterTotal;

        for (int i = 0; i < offerRows.Count; i++)
        {
            var row = offerRows[i];

            if (row.EsTitulo)
            {
                // A chapter row shows the item, the upper-cased description merged over columns 3
                // to 6, and the chapter total in column 7.
                b.SetRowHeightPt(currentRow, 22);
                b.SetCell(currentRow, 2, row.Item, "Segoe UI", 9, true, false, "#0F172A", chapterBg,
                    1, 1, true, true, false, false, grayBorder, grayBorder, null, null, false);
                b.SetMergedCell(currentRow, 3, currentRow, 6, row.Descripcion.ToUpperInvariant(), "Segoe UI", 9, true, false, "#0F172A", chapterBg,
                    0, 1, true, true, false, false, grayBorder, grayBorder, null, null, false);
                decimal chapterTotCh = optionTwoChapterTotals.TryGetValue(i, out var ct) ? ct : 0m;
                b.SetCell(currentRow, 7, FormatMoney(chapterTotCh), "Segoe UI", 9.5, true, false, "#0F172A", chapterBg,
                    2, 1, true, true, false, false, grayBorder, grayBorder, null, null, false);
            }
            else
            {
                // Item rows use separate, unmerged cells with a light line under each row. Unlike
                // Option 1 there is no observations column.
                b.SetRowHeightPt(currentRow, 18);
                b.SetCell(currentRow, 2, row.Item, "Segoe UI", 8.5, false, false, "#0F172A", null,
                    1, 1, false, true, false, false, null, lineGray, null, null, false);
                b.SetCell(currentRow, 3, row.Descripcion, "Segoe UI", 8.5, false, false, "#0F172A", null,
                    0, 1, false, true, false, false, null, lineGray, null, null, false);
                b.SetCell(currentRow, 4, row.Unidad, "Segoe UI", 8.5, false, false, "#0F172A", null,
                    1, 1, false, true, false, false, null, lineGray, null, null, false);
                b.SetCell(currentRow, 5, FormatQuantity(row.Cantidad), "Segoe UI", 8.5, false, false, "#0F172A", null,
                    2, 1, false, true, false, false, null, lineGray, null, null, false);

                // The unit price rule is the same as in Option 1: the row total, converted first
                // in UF mode, divided by a positive quantity, and 0 for a quantity of zero or
                // below.
                decimal unitPrice = muestraUf
                    ? (row.Cantidad > 0m ? PriceConversion.ClpToUf(row.TotalUf, valorUf) / row.Cantidad : 0m)
                    : (row.Cantidad > 0m ? row.TotalUf / row.Cantidad : 0m);
                decimal itemTotal = muestraUf
                    ? PriceConversion.ClpToUf(row.TotalUf, valorUf)
                    : row.TotalUf;

                b.SetCell(currentRow, 6, FormatMoney(unitPrice), "Segoe UI", 8.5, false, false, "#0F172A", null,
                    2, 1, false, true, false, false, null, lineGray, null, null, false);
                b.SetCell(currentRow, 7, FormatMoney(itemTotal), "Segoe UI", 8.5, false, false, "#0F172A", null,
                    2, 1, false, true, false, false, null, lineGray, null, null, false);
            }

            currentRow++;
        }

        // Fila de totales: TOTAL NETO PRESUPUESTO con bordes en color corporativo.
        decimal subtotalNetoUf = optionTwoChapterTotals.Values.Sum();
        decimal ggNetoUfOption2 = muestraUf
            ? (costBreakdown.GastosGeneralesUf > 0m ? PriceConversion.ClpToUf(costBreakdown.GastosGeneralesUf, valorUf) : 0m)
            : costBreakdown.GastosGeneralesUf;
        decimal utilNetoUfOption2 = muestraUf
            ? (costBreakdown.UtilidadUf > 0m ? PriceConversion.ClpToUf(costBreakdown.UtilidadUf, valorUf) : 0m)
            : costBreakdown.UtilidadUf;
        decimal totalNetoUf = ocultarGgUtilidad
            ? subtotalNetoUf
            : subtotalNetoUf + ggNetoUfOption2 + utilNetoUfOption2;
        // IVA is 19% of the net total and the general total is their sum, so a net of 1,000 gives
        // IVA 190 and a total of 1,190.
        decimal ivaUf = totalNetoUf * 0.19m;
        decimal ufTotal = totalNetoUf + ivaUf;

        // The net total label is merged over columns 2 to 6, with the amount in column 7.
        b.SetRowHeightPt(currentRow, 20);
        b.SetMergedCell(currentRow, 2, currentRow, 6, "TOTAL NETO PRESUPUESTO", "Segoe UI", 9.5, true, false, "#0F172A", null,
            2, 1, true, true, false, false, corp, corp, null, null, false);
        b.SetCell(currentRow, 7, FormatMoney(totalNetoUf), "Segoe UI", 9.5, true, false, "#0F172A", null,
            2, 1, true, true, false, false, corp, corp, null, null, false);
        currentRow++;

        // IVA.
        b.SetRowHeightPt(currentRow, 18);
        // The IVA row follows the net total directly and uses the same column split.
        b.SetMergedCell(currentRow, 2, currentRow, 6, "IVA (19%)", "Segoe UI", 9, false, false, "#0F172A", null,
            2, 1, false, true, false, false, null, grayBorder, null, null, false);
        b.SetCell(currentRow, 7, FormatMoney(ivaUf), "Segoe UI", 9, false, false, "#0F172A", null,
            2, 1, false, true, false, false, null, grayBorder, null, null, false);
        currentRow++;

        // Total General con fondo corporativo.
        b.SetRowHeightPt(currentRow, 22);
        // The general total row is drawn in white text on the corporate color, with the currency
        // symbol in its label.
        b.SetMergedCell(currentRow, 2, currentRow, 6, $"TOTAL GENERAL ({monedaSimbolo})", "Segoe UI", 10.5, true, false, "#FFFFFF", corp,
            2, 1, false, false, false, false, null, null, null, null, false);
        b.SetCell(currentRow, 7, FormatMoney(ufTotal), "Segoe UI", 10.5, true, false, "#FFFFFF", corp,
            2, 1, false, false, false, false, null, null, null, null, false);

        return b.BuildDocument();
    }

    /// <summary>
    /// Option 3: barra superior oscura con el nombre de la empresa en blanco, header de tabla oscuro,
    /// títulos de capítulo con ítem y total en ámbar, y totales neto y general al final.
    /// </summary>
    private static ExcelSheetDocument BuildOption3(ExportProjectContext ctx)
    {
        // Option 3 uses columns 1 to 6 with no margin column. It has a dark company bar, a dark
        // table header at row 4, chapter rows on a dark fill, and net and general total rows at
        // the end.
        var b = new ExcelSheetGridBuilder
        {
            Title = "MYCING",
            ShowGridLines = true,
        };

        // Anchos de columna (A-F).
        b.SetColWidthChars(1, 9.0);
        // Column 2 holds descriptions and, on chapter rows, the merged title over columns 2 to 5,
        // which is why it is by far the widest.
        b.SetColWidthChars(2, 92.0);
        b.SetColWidthChars(3, 10.0);
        b.SetColWidthChars(4, 11.0);
        b.SetColWidthChars(5, 14.5);
        b.SetColWidthChars(6, 17.0);

        string FormatQuantity(decimal qty)
        {
            var isWhole = (qty % 1m) == 0m;
            return qty.ToString(isWhole ? "N0" : "N2", CultureInfo.CurrentCulture);
        }

        var cfg = ctx.OfferSettings;
        var theme = ctx.CorporateTheme;
        var p = ctx.Project;
        bool isThemeEnabled = theme?.Enabled == true;

        // The company name falls back from the offer settings to an enabled theme and then to a
        // fixed placeholder. This layout uses no other company data.
        string companyName = !string.IsNullOrWhiteSpace(cfg.CompanyName)
            ? cfg.CompanyName!
            : isThemeEnabled && !string.IsNullOrWhiteSpace(theme!.CompanyName)
                ? theme.CompanyName!
                : "EMPRESA CONTRATISTA";

        // The UF value fallback and the money format are the same as in the other two layouts.
        decimal valorUf = p.ValorUfClp > 0m ? p.ValorUfClp : PriceConversion.DefaultValorUfClp;

        bool muestraUf = ctx.MuestraUf;
        string FormatMoney(decimal value) =>
            muestraUf
                ? value.ToString("N3", CultureInfo.CurrentCulture)
                : "$ " + value.ToString("N0", CultureInfo.CurrentCulture);
        string monedaSimbolo = muestraUf ? "UF" : "$";

        // Colores:
        //   Header oscuro        = #1E293B
        //   Ámbar (acentos)      = #D97706
        //   Fonts                = #0F172A/#FFFFFF
        const string blackHeader = "#1E293B";
        // Fixed colors for this layout. Unlike the other layouts, no color here comes from the
        // corporate theme.
        const string amberHeader = "#D97706";
        const string blackText = "#0F172A";
        const string whiteText = "#FFFFFF";
        const string lineGray = "#E2E8F0";

        // Fila 1: espaciador arriba.
        b.SetRowHeightPt(1, 14);

        // Fila 2: Barra superior oscura con nombre de empresa (cols 1-6).
        b.SetRowHeightPt(2, 36);
        // The company bar merges row 2 across all six columns and shows the upper-cased company
        // name.
        b.SetMergedCell(2, 1, 2, 6, companyName.ToUpperInvariant(), "Segoe UI", 14, true, false,
            whiteText, blackHeader, 1, 1, false, false, false, false, null, null, null, null, false);

        // Fila 3: espaciador.
        b.SetRowHeightPt(3, 8);

        // Fila 4: Header de tabla oscuro con títulos.
        int tableHeaderRow = 4;
        // Row 4 is the table header, so item rows start at row 5.
        b.SetRowHeightPt(tableHeaderRow, 24);
        b.SetCell(tableHeaderRow, 1, "Ítem", "Segoe UI", 9, true, false, "#FFFFFF", blackHeader,
            1, 1, false, false, false, false, null, null, null, null, false);
        b.SetCell(tableHeaderRow, 2, "Descripción de Partidas", "Segoe UI", 9, true, false, "#FFFFFF", blackHeader,
            0, 1, false, false, false, false, null, null, null, null, false);
        b.SetCell(tableHeaderRow, 3, "Unidad", "Segoe UI", 9, true, false, "#FFFFFF", blackHeader,
            1, 1, false, false, false, false, null, null, null, null, false);
        b.SetCell(tableHeaderRow, 4, "Cantidad", "Segoe UI", 9, true, false, "#FFFFFF", blackHeader,
            2, 1, false, false, false, false, null, null, null, null, false);
        b.SetCell(tableHeaderRow, 5, $"P. Unitario {monedaSimbolo}", "Segoe UI", 9, true, false, "#FFFFFF", blackHeader,
            2, 1, false, false, false, false, null, null, null, null, false);
        b.SetCell(tableHeaderRow, 6, $"Total {monedaSimbolo}", "Segoe UI", 9, true, false, "#FFFFFF", blackHeader,
            2, 1, false, false, false, false, null, null, null, null, false);

        // Rows de items.
        var calculationService = new BudgetCalculationService();
        var costBreakdown = ctx.BudgetSettings != null
            ? calculationService.CalculateBudget(ctx.Cubicacion, ctx.BudgetSettings, ctx.Apus, ctx.Itemizado, ctx.OrdenesCambio)
            : new CostBreakdown();

        // Cuando OcultarGgYUtilidadEnResumen está ON, el GG va embebido por item:
        // no debemos añadirlo por separado en totales.
        bool ocultarGgUtilidad = ctx.OfferSettings.OcultarGgYUtilidadEnResumen;
        decimal directCostUf = ocultarGgUtilidad
            ? (ctx.OfferNetAmountUf > 0 ? ctx.OfferNetAmountUf : costBreakdown.TotalVentaNetoUf)
            : (costBreakdown.CostoDirectoUf > 0 ? costBreakdown.CostoDirectoUf : costBreakdown.TotalVentaNetoUf);
        var offerRows = OfferClienteRowBuilder.Build(
            ctx.Itemizado,
            costBreakdown,
            directCostUf,
            ctx.ProjectTitle ?? "Proyecto");

        // Chapter totals are gathered in the same first pass, keyed by title row index. Items
        // before the first title are left out.
        var optionThreeChapterTotals = new Dictionary<int, decimal>();
        int optionThreeCurrentChapterIdx = -1;
        decimal optionThreeCurrentChapterTotal = 0m;
        for (int i = 0; i < offerRows.Count; i++)
        {
            if (offerRows[i].EsTitulo)
            {
                if (optionThreeCurrentChapterIdx >= 0)
                    optionThreeChapterTotals[optionThreeCurrentChapterIdx] = optionThreeCurrentChapterTotal;
                optionThreeCurrentChapterIdx = i;
                optionThreeCurrentChapterTotal = 0m;
            }
            else
            {
                decimal itemTotalCh = muestraUf
                    ? PriceConversion.ClpToUf(offerRows[i].TotalUf, valorUf)
                    : offerRows[i].TotalUf;
                optionThreeCurrentChapterTotal += itemTotalCh;
            }
        }
        if (optionThreeCurrentChapterIdx >= 0)
            optionThreeChapterTotals[optionThreeCurrentChapterIdx] = optionThreeCurrentChapterTotal;

        int currentRow = tableHeaderRow + 1;

        for (int i = 0; i < offerRows.Count; i++)
        {
            var row = offerRows[i];

            if (row.EsTitulo)
            {
                b.SetRowHeightPt(currentRow, 22);
                // A chapter row puts the item and total in the accent color at columns 1 and 6 on
                // a dark fill, with the upper-cased description merged over columns 2 to 5.
                b.SetCell(currentRow, 1, row.Item, "Segoe UI", 9, true, false, amberHeader, blackText,
                    1, 1, false, false, false, false, null, null, null, null, false);
                b.SetMergedCell(currentRow, 2, currentRow, 5, row.Descripcion.ToUpperInvariant(), "Segoe UI", 9, true, false, whiteText, blackText,
                    0, 1, false, false, false, false, null, null, null, null, false);
                decimal chapterTotCh = optionThreeChapterTotals.TryGetValue(i, out var ct) ? ct : 0m;
                b.SetCell(currentRow, 6, FormatMoney(chapterTotCh), "Segoe UI", 9.5, true, false, amberHeader, blackText,
                    2, 1, false, false, false, false, null, null, null, null, false);
            }
            else
            {
                // Item rows fill columns 1 to 6 as separate cells, each with a light bottom line.
                b.SetRowHeightPt(currentRow, 18);
                b.SetCell(currentRow, 1, row.Item, "Segoe UI", 8.5, false, false, blackText, null,
                    1, 1, false, true, false, false, null, lineGray, null, null, false);
                b.SetCell(currentRow, 2, row.Descripcion, "Segoe UI", 8.5, false, false, blackText, null,
                    0, 1, false, true, false, false, null, lineGray, null, null, false);
                b.SetCell(currentRow, 3, row.Unidad, "Segoe UI", 8.5, false, false, blackText, null,
                    1, 1, false, true, false, false, null, lineGray, null, null, false);
                b.SetCell(currentRow, 4, FormatQuantity(row.Cantidad), "Segoe UI", 8.5, false, false, blackText, null,
                    2, 1, false, true, false, false, null, lineGray, null, null, false);

                // The unit price follows the same rule: the row total, converted in UF mode,
                // divided by the quantity, and 0 for a quantity of zero or below.
                decimal unitPrice = muestraUf
                    ? (row.Cantidad > 0m ? PriceConversion.ClpToUf(row.TotalUf, valorUf) / row.Cantidad : 0m)
                    : (row.Cantidad > 0m ? row.TotalUf / row.Cantidad : 0m);
                decimal itemTotal = muestraUf
                    ? PriceConversion.ClpToUf(row.TotalUf, valorUf)
                    : row.TotalUf;

                b.SetCell(currentRow, 5, FormatMoney(unitPrice), "Segoe UI", 8.5, false, false, blackText, null,
                    2, 1, false, true, false, false, null, lineGray, null, null, false);
                b.SetCell(currentRow, 6, FormatMoney(itemTotal), "Segoe UI", 8.5, false, false, blackText, null,
                    2, 1, false, true, false, false, null, lineGray, null, null, false);
            }

            currentRow++;
        }

        // Fila TOTAL NETO (texto oscuro con bordes ámbar).
        decimal subtotalNetoUf = optionThreeChapterTotals.Values.Sum();
        decimal ggNetoUfOption3 = muestraUf
            ? (costBreakdown.GastosGeneralesUf > 0m ? PriceConversion.ClpToUf(costBreakdown.GastosGeneralesUf, valorUf) : 0m)
            : costBreakdown.GastosGeneralesUf;
        decimal utilNetoUfOption3 = muestraUf
            ? (costBreakdown.UtilidadUf > 0m ? PriceConversion.ClpToUf(costBreakdown.UtilidadUf, valorUf) : 0m)
            : costBreakdown.UtilidadUf;
        decimal totalNetoUf = ocultarGgUtilidad
            ? subtotalNetoUf
            : subtotalNetoUf + ggNetoUfOption3 + utilNetoUfOption3;
        // IVA is computed and included in the general total, but this layout has no IVA row, so
        // the general total shown is the net total times 1.19.
        decimal ivaUf = totalNetoUf * 0.19m;
        decimal ufTotal = totalNetoUf + ivaUf;

        // The net total label is merged over columns 1 to 5, with the amount in column 6 and
        // borders in the accent color.
        b.SetRowHeightPt(currentRow, 20);
        b.SetMergedCell(currentRow, 1, currentRow, 5, "TOTAL NETO", "Segoe UI", 9.5, true, false, blackText, null,
            2, 1, true, true, false, false, amberHeader, amberHeader, null, null, false);
        b.SetCell(currentRow, 6, FormatMoney(totalNetoUf), "Segoe UI", 9.5, true, false, blackText, null,
            2, 1, true, true, false, false, amberHeader, amberHeader, null, null, false);
        currentRow++;

        // Fila TOTAL GENERAL sobre fondo oscuro.
        b.SetRowHeightPt(currentRow, 22);
        // The general total sits on the dark fill, and its amount is shown in the accent color.
        b.SetMergedCell(currentRow, 1, currentRow, 5, $"TOTAL GENERAL ({monedaSimbolo})", "Segoe UI", 10.5, true, false, whiteText, blackHeader,
            2, 1, false, false, false, false, null, null, null, null, false);
        b.SetCell(currentRow, 6, FormatMoney(ufTotal), "Segoe UI", 10.5, true, false, amberHeader, blackHeader,
            2, 1, false, false, false, false, null, null, null, null, false);

        return b.BuildDocument();
    }
}
