/*
 * Builds a one-sheet Excel offer with ClosedXML that lists chapters, priced items and the
 * measurement lines under each item. Export checks its arguments, deletes any file already at the
 * path, creates a workbook with a default font and passes it to BuildPartidasAbiertasSheet before
 * saving. The sheet builder gets the budget from the injected calculation service and takes each
 * item's total from OfferClienteRowBuilder. It then spreads that total over the item's measurement
 * lines in proportion to their cost. Item and grand totals are Excel formulas, so edits made
 * inside the workbook recalculate them. InsertLogo places an image logo, or the company name as
 * text when no image can be used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace MileTo.Infrastructure;

public sealed class PartidasAbiertasExcelExporter : IPartidasAbiertasExcelExporter
{
    private readonly IBudgetCalculationService budgetCalculation;
    private readonly ICurrencyConversionService currencyConversion;

    /// <summary>
    /// Parameterless constructor that creates the concrete budget and currency services through the
    /// injecting constructor.
    /// </summary>
    public PartidasAbiertasExcelExporter()
        : this(new BudgetCalculationService(), new CurrencyConversionService())
    {
    }

    /// <summary>
    /// Both services are required; a null argument throws ArgumentNullException before any field is
    /// set.
    /// </summary>
    public PartidasAbiertasExcelExporter(IBudgetCalculationService budgetCalculation, ICurrencyConversionService currencyConversion)
    {
        this.budgetCalculation = budgetCalculation ?? throw new ArgumentNullException(nameof(budgetCalculation));
        this.currencyConversion = currencyConversion ?? throw new ArgumentNullException(nameof(currencyConversion));
    }

    /// <summary>
    /// Throws for a null context or a blank or whitespace path. An existing file at the path is
    /// deleted before saving, so the output is always a fresh workbook rather than an edit of an
    /// old one.
    /// </summary>
    public void Export(ExportProjectContext context, string path)
    {
        if (context is null) throw new ArgumentNullException(nameof(context));
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Ruta de exportación requerida.", nameof(path));

        ExportPaths.EnsureFolderOf(path);
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        using var workbook = new XLWorkbook();
        workbook.Style.Font.FontName = "Segoe UI";
        workbook.Style.Font.FontSize = 9;

        BuildPartidasAbiertasSheet(workbook, context);
        workbook.SaveAs(path);
    }

    private void BuildPartidasAbiertasSheet(XLWorkbook wb, ExportProjectContext ctx)
    {
        // The layout uses fixed rows. Rows 1–6 hold the header and row 9 holds the column titles.
        // Data starts at row 10, and the totals follow after one blank row. Column A is only a
        // narrow margin, and columns B to L carry the content.
        var ws = wb.Worksheets.Add("-=DETALLE PARTIDAS=-");
        ws.ShowGridLines = true;
        ws.Style.Font.FontName = "Segoe UI";
        ws.Style.Font.FontSize = 9;
        ws.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        ws.Column(1).Width = 3;      // A
        ws.Column(2).Width = 10;     // B : ITEM
        ws.Column(3).Width = 18;     // C : CODIGO
        ws.Column(4).Width = 46;     // D : DESCRIPCION
        ws.Column(5).Width = 9;      // E : UNIDAD
        ws.Column(6).Width = 13;     // F : CANTIDAD
        ws.Column(7).Width = 14;     // G : P.U MAT
        ws.Column(8).Width = 14;     // H : P.U MO
        ws.Column(9).Width = 15;     // I : COSTO DIR
        ws.Column(10).Width = 16;     // J : P.U VENTA
        ws.Column(11).Width = 18;     // K : TOTAL VENTA
        ws.Column(12).Width = 24;     // L : OBSERVACIONES

        var offer = ctx.OfferSettings;
        var corporate = ctx.CorporateTheme;
        var project = ctx.Project;
        
        bool hasCorporateTheme = corporate?.Enabled == true;
        
        // The company name comes from the offer settings first. Next comes the corporate theme,
        // only when the theme is enabled and has a name. Otherwise a fixed placeholder is used.
        var emisorName = !string.IsNullOrWhiteSpace(offer.CompanyName)
            ? offer.CompanyName
            : (hasCorporateTheme && !string.IsNullOrWhiteSpace(corporate.CompanyName) ? corporate.CompanyName : "EMPRESA CONTRATISTA");

        var emisorAddress = !string.IsNullOrWhiteSpace(offer.CompanyAddress) ? offer.CompanyAddress.Trim() : "";
        var emisorPhone = !string.IsNullOrWhiteSpace(offer.CompanyPhone) ? offer.CompanyPhone.Trim() : "";
        var emisorEmail = !string.IsNullOrWhiteSpace(offer.CompanyEmail) ? offer.CompanyEmail.Trim() : "";

        // Each candidate logo path must be non-blank and must exist on disk. The offer logo wins
        // over the theme logo. A null result makes InsertLogo write the company name as text
        // instead.
        var logoPath = !string.IsNullOrWhiteSpace(offer.LogoPath) && File.Exists(offer.LogoPath)
            ? offer.LogoPath
            : (hasCorporateTheme && !string.IsNullOrWhiteSpace(corporate.LogoPath) && File.Exists(corporate.LogoPath) ? corporate.LogoPath : null);

        // An unset OfferDate (the DateTime default) becomes today. The date is used only to build
        // the fallback offer number "OFT-" + yyyyMMdd + "-01".
        var offerDate = offer.OfferDate == default ? DateTime.Today : offer.OfferDate;
        var offerNumber = !string.IsNullOrWhiteSpace(offer.OfferNumber) ? offer.OfferNumber.Trim() : $"OFT-{offerDate:yyyyMMdd}-01";

        // A project UF value of zero or below falls back to PriceConversion.DefaultValorUfClp. The
        // value is used only to convert item totals when the sheet is shown in UF.
        decimal ufValue = project.ValorUfClp > 0 ? project.ValorUfClp : PriceConversion.DefaultValorUfClp;
        var showInUf = ctx.MuestraUf;
        var moneyFormat2 = "#,##0.000";
        var moneyFormat0 = "$ #,##0";
        var moneyFmt = showInUf ? moneyFormat2 : moneyFormat0;

        // --- COLORS ---
        var navyColor = XLColor.FromHtml("#004B87");
        var accentColor = navyColor;
        var subtleBgColor = XLColor.FromArgb(237, 242, 247);
        var tableHighlightBg = XLColor.FromArgb(234, 241, 251);
        var thinBorderColor = XLColor.FromArgb(203, 213, 225);

        // ==========================================
        // 1. HEADER
        // ==========================================
        ws.Row(1).Height = 16.2; // Padding above border
        ws.Row(2).Height = 79.2; // Header height

        // Top header border for the full header width B2:L2
        var headerTopBorderRange = ws.Range("B2:L2");
        // B2:L2 is merged into one cell so the logo anchored at B2 sits inside a single framed box
        // across the full table width. Only the top, left and right edges get borders; the blocks
        // below continue the frame.
        headerTopBorderRange.Merge();
        headerTopBorderRange.Style.Border.TopBorder = XLBorderStyleValues.Medium;
        headerTopBorderRange.Style.Border.LeftBorder = XLBorderStyleValues.Medium;
        headerTopBorderRange.Style.Border.RightBorder = XLBorderStyleValues.Medium;
        headerTopBorderRange.Style.Border.TopBorderColor = navyColor;
        headerTopBorderRange.Style.Border.LeftBorderColor = navyColor;
        headerTopBorderRange.Style.Border.RightBorderColor = navyColor;

        // Logo (image or company name fallback)
        InsertLogo(ws, "B2", logoPath, emisorName, navyColor);

        // Company info block (B3 to B6)
        ws.Row(3).Height = 16.2;
        ws.Row(4).Height = 16.2;
        ws.Row(5).Height = 16.2;
        ws.Row(6).Height = 16.2;

        ws.Cell("B3").Value = emisorName;
        ws.Cell("B3").Style.Font.Bold = true;
        ws.Cell("B3").Style.Font.FontSize = 8.5;

        ws.Cell("B4").Value = emisorAddress;
        ws.Cell("B4").Style.Font.Bold = true;
        ws.Cell("B4").Style.Font.FontSize = 8;

        ws.Cell("B5").Value = string.IsNullOrWhiteSpace(emisorPhone) ? "" : $"FONO: {emisorPhone}";
        ws.Cell("B5").Style.Font.Bold = true;
        ws.Cell("B5").Style.Font.FontSize = 8;

        ws.Cell("B6").Value = emisorEmail;
        ws.Cell("B6").Style.Font.FontSize = 9.5;
        ws.Cell("B6").Style.Font.FontColor = navyColor;

        // Only the left and right sides of B3:E6 are bordered, so the four company lines read as
        // one block that continues the row 2 frame.
        var companyBordersRange = ws.Range("B3:E6");
        companyBordersRange.Style.Border.LeftBorder = XLBorderStyleValues.Medium;
        companyBordersRange.Style.Border.LeftBorderColor = navyColor;
        companyBordersRange.Style.Border.RightBorder = XLBorderStyleValues.Medium;
        companyBordersRange.Style.Border.RightBorderColor = navyColor;

        // Client data box (F3 to L6) with grid borders
        ws.Range("F3:L3").Merge();
        ws.Cell("F3").Value = "DATOS CLIENTES";
        ws.Cell("F3").Style.Font.Bold = true;
        ws.Cell("F3").Style.Font.FontSize = 8.5;
        ws.Cell("F3").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Cell("F3").Style.Fill.BackgroundColor = XLColor.FromArgb(226, 232, 240);

        ws.Cell("F4").Value = "Mandante";
        ws.Cell("F4").Style.Font.Bold = true;
        ws.Cell("F4").Style.Font.FontSize = 8;
        ws.Range("G4:L4").Merge();
        // Mandante and Nombre each use the offer recipient field first, then ctx.ClientName, then
        // the literal "Cliente".
        ws.Cell("G4").Value = !string.IsNullOrWhiteSpace(offer.RecipientCompany) ? offer.RecipientCompany : (!string.IsNullOrWhiteSpace(ctx.ClientName) ? ctx.ClientName : "Cliente");
        ws.Cell("G4").Style.Font.FontSize = 10.5;

        ws.Cell("F5").Value = "Nombre";
        ws.Cell("F5").Style.Font.Bold = true;
        ws.Cell("F5").Style.Font.FontSize = 8;
        ws.Range("G5:L5").Merge();
        ws.Cell("G5").Value = !string.IsNullOrWhiteSpace(offer.RecipientName) ? offer.RecipientName : (!string.IsNullOrWhiteSpace(ctx.ClientName) ? ctx.ClientName : "Cliente");
        ws.Cell("G5").Style.Font.FontSize = 10.5;

        ws.Cell("F6").Value = "Carta de Oferta";
        ws.Cell("F6").Style.Font.Bold = true;
        ws.Cell("F6").Style.Font.FontSize = 8;
        ws.Range("G6:L6").Merge();
        ws.Cell("G6").Value = offerNumber;
        ws.Cell("G6").Style.Font.Bold = true;
        ws.Cell("G6").Style.Font.FontSize = 10.5;

        // Grid borders on client box
        var clientBoxRange = ws.Range("F3:L6");
        clientBoxRange.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        clientBoxRange.Style.Border.OutsideBorderColor = navyColor;
        clientBoxRange.Style.Border.InsideBorder = XLBorderStyleValues.Dashed;
        clientBoxRange.Style.Border.InsideBorderColor = thinBorderColor;

        // ==========================================
        // 2. COLUMN HEADERS (Row 9)
        // ==========================================
        int headerRow = 9;
        ws.Row(headerRow).Height = 24;
        ws.Cell(headerRow, 2).Value = "ÍTEM";
        ws.Cell(headerRow, 3).Value = "CÓDIGO";
        ws.Cell(headerRow, 4).Value = "DESCRIPCIÓN";
        ws.Cell(headerRow, 5).Value = "UNIDAD";
        ws.Cell(headerRow, 6).Value = "CANTIDAD";
        ws.Cell(headerRow, 7).Value = "P.U. MAT ($)";
        ws.Cell(headerRow, 8).Value = "P.U. M.O. ($)";
        ws.Cell(headerRow, 9).Value = "COSTO DIR. ($)";
        // Only the J and K titles switch between UF and $, which matches the columns that moneyFmt
        // formats.
        ws.Cell(headerRow, 10).Value = showInUf ? "P.U. VENTA (UF)" : "P.U. VENTA ($)";
        ws.Cell(headerRow, 11).Value = showInUf ? "TOTAL VENTA (UF)" : "TOTAL VENTA ($)";
        ws.Cell(headerRow, 12).Value = "OBSERVACIONES";

        var tableHeaderRange = ws.Range(headerRow, 2, headerRow, 12);
        tableHeaderRange.Style.Fill.BackgroundColor = accentColor;
        tableHeaderRange.Style.Font.FontColor = XLColor.White;
        tableHeaderRange.Style.Font.Bold = true;
        tableHeaderRange.Style.Font.FontSize = 9.5;
        tableHeaderRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        tableHeaderRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        // ==========================================
        // 3. DATA ROWS
        // ==========================================
        CostBreakdown costs = ctx.BudgetSettings != null
            ? budgetCalculation.CalculateBudget(ctx.Cubicacion, ctx.BudgetSettings, ctx.Apus, ctx.Itemizado, ctx.OrdenesCambio)
            : new CostBreakdown();

        // When GG and utilidad are hidden, the offer's net amount is used if positive, otherwise
        // the net sale total. When they are shown, the direct cost is used if positive, otherwise
        // the net sale total. Example: hidden, OfferNetAmountUf 0 and TotalVentaNetoUf 1200 gives
        // 1200. The value only goes to the row builder.
        var hideGgUt = offer.OcultarGgYUtilidadEnResumen;
        decimal denominatorUf = hideGgUt
            ? (ctx.OfferNetAmountUf > 0 ? ctx.OfferNetAmountUf : costs.TotalVentaNetoUf)
            : (costs.CostoDirectoUf > 0 ? costs.CostoDirectoUf : costs.TotalVentaNetoUf);

        var rowsGenerados = OfferClienteRowBuilder.Build(ctx.Itemizado, costs, denominatorUf, ctx.ProjectTitle);
        // Title rows and rows without an Item are left out. Items that differ only in case share
        // one entry, and the first one is kept. This lookup is keyed by the Item text, while the
        // measurement lookup below uses the item's Id.
        var rowDict = rowsGenerados
            .Where(r => !r.EsTitulo && !string.IsNullOrWhiteSpace(r.Item))
            .GroupBy(r => r.Item, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // A measurement row is kept only if it has an ItemId and either a code or a non-zero
        // quantity. GroupBy and ToDictionary both compare keys case-insensitively, so ItemIds
        // that differ only in case share one group.
        var partidasByItemId = ctx.Cubicacion
            .Where(x => !string.IsNullOrWhiteSpace(x.ItemId) && (!string.IsNullOrWhiteSpace(x.Codigo) || x.Cantidad != 0))
            .GroupBy(x => x.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        // currentRow advances by one row per chapter, one per item and one per measurement line.
        // partidaRows collects only the K address of each item's main row, for the TOTAL NETO
        // formula.
        int currentRow = headerRow + 1;
        var partidaRows = new List<string>();

        foreach (var it in ctx.Itemizado)
        {
            ws.Row(currentRow).Height = 20;

            // In a chapter row, C and D are merged for the description and E to K are written as
            // empty. Chapter rows are never added to partidaRows, so they add nothing to the net
            // total.
            if (it.EsTitulo)
            {
                ws.Cell(currentRow, 2).Value = it.Item;
                ws.Cell(currentRow, 2).Style.Font.Bold = true;
                ws.Cell(currentRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                ws.Range(currentRow, 3, currentRow, 4).Merge();
                ws.Cell(currentRow, 3).Value = it.Descripcion;
                ws.Cell(currentRow, 3).Style.Font.Bold = true;

                ws.Cell(currentRow, 5).Value = "";
                ws.Cell(currentRow, 6).Value = "";
                ws.Cell(currentRow, 7).Value = "";
                ws.Cell(currentRow, 8).Value = "";
                ws.Cell(currentRow, 9).Value = "";
                ws.Cell(currentRow, 10).Value = "";
                ws.Cell(currentRow, 11).Value = "";
                ws.Cell(currentRow, 12).Value = "Capítulo";
                ws.Cell(currentRow, 12).Style.Font.Italic = true;

                var rowRange = ws.Range(currentRow, 2, currentRow, 12);
                rowRange.Style.Fill.BackgroundColor = subtleBgColor;
                rowRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                rowRange.Style.Border.OutsideBorderColor = thinBorderColor;

                currentRow++;
            }
            else
            {
                int mainRowIndex = currentRow;
                partidaRows.Add($"K{mainRowIndex}");

                // When no client row matches the item, clientRow stays null and the item total is
                // 0. That yields 0 in J on the main row and 0 for every weighted line below it.
                rowDict.TryGetValue(it.Item, out var clientRow);
                var totalUnitPrice = clientRow?.TotalUf ?? 0m;
                // The client row holds pesos; in UF mode the value is converted with ufValue. That can
                // be the 39000 fallback when the project has no UF value set.
                var unitValueInDisplay = showInUf ? PriceConversion.ClpToUf(totalUnitPrice, ufValue) : totalUnitPrice;

                // Main-row J is the item total divided by the item quantity, and a quantity of
                // zero or below gives 0. Example: total 1000 and Cantidad 4 gives 250.
                var partidaUnitPricePerUnit = it.Cantidad > 0 ? unitValueInDisplay / it.Cantidad : 0;

                ws.Cell(currentRow, 2).Value = it.Item;
                ws.Cell(currentRow, 2).Style.Font.Bold = true;
                ws.Cell(currentRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                // C is empty for partida row
                ws.Cell(currentRow, 3).Value = "";

                ws.Cell(currentRow, 4).Value = it.Descripcion;
                ws.Cell(currentRow, 4).Style.Font.Bold = true;

                ws.Cell(currentRow, 5).Value = it.Unidad;
                ws.Cell(currentRow, 5).Style.Font.Bold = true;
                ws.Cell(currentRow, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                ws.Cell(currentRow, 6).SetValue((double)it.Cantidad);
                ws.Cell(currentRow, 6).Style.Font.Bold = true;
                // Whole quantities are shown without decimals and others with up to two. Only the
                // display is rounded; the stored double keeps its full value.
                ws.Cell(currentRow, 6).Style.NumberFormat.Format = (it.Cantidad % 1 == 0) ? "#,##0" : "#,##0.##";
                ws.Cell(currentRow, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                // G, H, I in partida main row remain empty
                ws.Cell(currentRow, 7).Value = "";
                ws.Cell(currentRow, 8).Value = "";
                ws.Cell(currentRow, 9).Value = "";

                // J: P.U VENTA
                ws.Cell(currentRow, 10).SetValue((double)partidaUnitPricePerUnit);
                ws.Cell(currentRow, 10).Style.Font.Bold = true;
                ws.Cell(currentRow, 10).Style.NumberFormat.Format = moneyFmt;
                ws.Cell(currentRow, 10).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                // K: TOTAL VENTA
                ws.Cell(currentRow, 11).Style.Font.Bold = true;
                ws.Cell(currentRow, 11).Style.NumberFormat.Format = moneyFmt;
                ws.Cell(currentRow, 11).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                // L: OBSERVACIONES
                ws.Cell(currentRow, 12).Value = string.IsNullOrWhiteSpace(it.Observaciones) ? "" : it.Observaciones;

                var rowRange = ws.Range(currentRow, 2, currentRow, 12);
                rowRange.Style.Fill.BackgroundColor = tableHighlightBg;
                rowRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                rowRange.Style.Border.OutsideBorderColor = thinBorderColor;

                // SUB-ITEMS (PARTIDA LINES)
                partidasByItemId.TryGetValue(it.Id, out var matchingPartidas);
                matchingPartidas ??= new List<CubicacionRow>();

                // firstPartidaRow is taken before currentRow moves down, so the later SUM range
                // starts at the first measurement line.
                int firstPartidaRow = currentRow + 1;
                currentRow++;

                // Weighted distribution denominator
                decimal totalPartidasCostoClp = matchingPartidas.Sum(c => c.Cantidad * c.PrecioUnitClpConFallback);

                // Lines are ordered by Area and then Codigo. The order only changes the row
                // layout, not the weights.
                foreach (var c in matchingPartidas.OrderBy(x => x.Area).ThenBy(x => x.Codigo))
                {
                    ws.Row(currentRow).Height = 18;

                    // B is empty for partida sub-row
                    ws.Cell(currentRow, 2).Value = "";

                    ws.Cell(currentRow, 3).Value = c.Codigo;
                    ws.Cell(currentRow, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                    ws.Cell(currentRow, 4).Value = c.Descripcion;
                    ws.Cell(currentRow, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                    ws.Cell(currentRow, 5).Value = c.Unidad; // UNIDAD
                    ws.Cell(currentRow, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    ws.Cell(currentRow, 6).SetValue((double)c.Cantidad); // CANTIDAD subpartida editable
                    ws.Cell(currentRow, 6).Style.NumberFormat.Format = (c.Cantidad % 1 == 0) ? "#,##0" : "#,##0.##";
                    ws.Cell(currentRow, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                    // G, H, I: Internal COSTO values (CLP)
                    decimal matClp = c.MatClpConFallback;
                    decimal moClp = c.MoClpConFallback;

                    ws.Cell(currentRow, 7).SetValue((double)matClp); // P.U. MAT
                    ws.Cell(currentRow, 7).Style.NumberFormat.Format = moneyFormat0; // always $ CLP
                    ws.Cell(currentRow, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                    ws.Cell(currentRow, 8).SetValue((double)moClp); // P.U. MO
                    ws.Cell(currentRow, 8).Style.NumberFormat.Format = moneyFormat0; // always $ CLP
                    ws.Cell(currentRow, 8).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                    // Direct cost is a formula, so editing G or H in the workbook updates column
                    // I.
                    ws.Cell(currentRow, 9).FormulaA1 = $"=G{currentRow}+H{currentRow}"; // COSTO DIR
                    ws.Cell(currentRow, 9).Style.NumberFormat.Format = moneyFormat0; // always $ CLP
                    ws.Cell(currentRow, 9).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                    // J: P.U VENTA distributed allocation
                    decimal allocatedAmount = partidaUnitPricePerUnit;
                    decimal regCostClp = c.Cantidad * c.PrecioUnitClpConFallback;

                    // Example: the item total in display units is 1000 and two lines cost 300 and
                    // 100 pesos. Their weights are 0.75 and 0.25, so they are allocated 750 and
                    // 250. With Cantidad 5 on the first line, J is 150, and the K formula F*J
                    // gives back 750. The K values of the lines then add up to the item total of
                    // 1000.
                    if (totalPartidasCostoClp > 0)
                    {
                        var weight = regCostClp / totalPartidasCostoClp;
                        allocatedAmount = unitValueInDisplay * weight;
                    }
                    else
                    {
                        // When every line costs zero, no weights exist. Each line then takes its
                        // own UF total or peso subtotal, depending on the mode, and the item's SUM
                        // need not equal its client total.
                        allocatedAmount = showInUf ? c.UfTotal : c.SubtotalClp;
                    }

                    // A line with Cantidad zero or below gets J = 0. Its K is then 0, so its
                    // weighted share does not reach the item's SUM.
                    decimal partidaUnitPrice = c.Cantidad > 0 ? allocatedAmount / c.Cantidad : 0;

                    ws.Cell(currentRow, 10).SetValue((double)partidaUnitPrice); // P.U. VENTA
                    ws.Cell(currentRow, 10).Style.NumberFormat.Format = moneyFmt; // UF/$ CLP
                    ws.Cell(currentRow, 10).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                    // K: TOTAL VENTA (=F * J)
                    ws.Cell(currentRow, 11).FormulaA1 = $"=F{currentRow}*J{currentRow}";
                    ws.Cell(currentRow, 11).Style.NumberFormat.Format = moneyFmt;
                    ws.Cell(currentRow, 11).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                    // L: OBSERVACIONES
                    var descrTag = !string.IsNullOrWhiteSpace(c.Area) && c.Area != "General" ? $"[{c.Area}]" : "";
                    ws.Cell(currentRow, 12).Value = descrTag;

                    // No sub-row background color
                    var subRowRange = ws.Range(currentRow, 2, currentRow, 12);
                    subRowRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    subRowRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    subRowRange.Style.Border.OutsideBorderColor = thinBorderColor;
                    subRowRange.Style.Border.InsideBorderColor = thinBorderColor;

                    currentRow++;
                }

                // Parent partida total uses SUM of sub-partidas K
                if (matchingPartidas.Count > 0)
                {
                    int lastPartidaRow = currentRow - 1;
                    ws.Cell(mainRowIndex, 11).FormulaA1 = $"=SUM(K{firstPartidaRow}:K{lastPartidaRow})"; // PARTIDA K total
                }
                else
                {
                    ws.Cell(mainRowIndex, 11).FormulaA1 = $"=F{mainRowIndex}*J{mainRowIndex}";
                }
            }
        }

        // ==========================================
        // 4. FOOTER / TOTALS
        // ==========================================
        currentRow++;
        ws.Row(currentRow).Height = 22;
        ws.Cell(currentRow, 9).Value = "TOTAL NETO:";
        ws.Cell(currentRow, 9).Style.Font.Bold = true;
        ws.Cell(currentRow, 9).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        // TOTAL NETO adds only the items' main rows, whose K already include their lines, so no
        // line is counted twice. Example: items at rows 11 and 14 give "=SUM(K11,K14)". With no
        // items the formula is "=0".
        var totalSumFormula = partidaRows.Any() ? $"=SUM({string.Join(",", partidaRows)})" : "=0";
        ws.Cell(currentRow, 11).FormulaA1 = totalSumFormula;
        ws.Cell(currentRow, 11).Style.Font.Bold = true;
        ws.Cell(currentRow, 11).Style.NumberFormat.Format = moneyFmt;
        ws.Cell(currentRow, 11).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        var totalNetoRange = ws.Range(currentRow, 9, currentRow, 11);
        totalNetoRange.Style.Fill.BackgroundColor = subtleBgColor;
        totalNetoRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        totalNetoRange.Style.Border.OutsideBorderColor = thinBorderColor;

        int totalNetoRowIndex = currentRow;
        currentRow++;

        ws.Row(currentRow).Height = 20;
        ws.Cell(currentRow, 9).Value = "IVA (19%):";
        ws.Cell(currentRow, 9).Style.Font.Bold = true;
        ws.Cell(currentRow, 9).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        // IVA is a fixed 19% of the net total cell, written as a formula so it follows any edits
        // to the item values.
        ws.Cell(currentRow, 11).FormulaA1 = $"=K{totalNetoRowIndex}*0.19";
        ws.Cell(currentRow, 11).Style.Font.Bold = true;
        ws.Cell(currentRow, 11).Style.NumberFormat.Format = moneyFmt;
        ws.Cell(currentRow, 11).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        var ivaRange = ws.Range(currentRow, 9, currentRow, 11);
        ivaRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ivaRange.Style.Border.OutsideBorderColor = thinBorderColor;

        int ivaRowIndex = currentRow;
        currentRow++;

        ws.Row(currentRow).Height = 22;
        ws.Cell(currentRow, 9).Value = "TOTAL CON IVA:";
        ws.Cell(currentRow, 9).Style.Font.Bold = true;
        ws.Cell(currentRow, 9).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        // The grand total adds the net and IVA cells by address, so it stays linked to both
        // formulas above.
        ws.Cell(currentRow, 11).FormulaA1 = $"=K{totalNetoRowIndex}+K{ivaRowIndex}";
        ws.Cell(currentRow, 11).Style.Font.Bold = true;
        ws.Cell(currentRow, 11).Style.Font.FontSize = 10.5;
        ws.Cell(currentRow, 11).Style.NumberFormat.Format = moneyFmt;
        ws.Cell(currentRow, 11).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        var totalConIvaRange = ws.Range(currentRow, 9, currentRow, 11);
        totalConIvaRange.Style.Fill.BackgroundColor = tableHighlightBg;
        totalConIvaRange.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        totalConIvaRange.Style.Border.OutsideBorderColor = navyColor;

        // Freeze headers below row 9
        ws.SheetView.FreezeRows(9);

        ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        // FitToPages(1, 0) prints the sheet one page wide with no limit on the number of pages
        // tall.
        ws.PageSetup.FitToPages(1, 0);
    }

    /// <summary>
    /// Opens the image at customLogoPath and places it at cellRef, offset 8 pixels right and 4
    /// down, sized 354 by 89 pixels. An error while opening the file or adding the picture is
    /// swallowed, and the company name is written as text instead.
    /// </summary>
    private static void InsertLogo(IXLWorksheet ws, string cellRef, string? customLogoPath, string companyName, XLColor navyColor)
    {
        System.IO.Stream? logoStream = null;

        // Custom logo file path from settings
        if (!string.IsNullOrWhiteSpace(customLogoPath) && File.Exists(customLogoPath))
        {
            try
            {
                logoStream = File.OpenRead(customLogoPath);
            }
            catch { }
        }

        if (logoStream != null)
        {
            try
            {
                // The using block disposes the stream whether AddPicture succeeds or throws. The
                // return skips the text fallback only after the picture has been placed.
                using (logoStream)
                {
                    var pic = ws.AddPicture(logoStream, "LogoPartidasAbiertas");
                    pic.MoveTo(ws.Cell(cellRef), 8, 4);
                    pic.WithSize(354, 89);
                    return;
                }
            }
            catch { }
        }

        // Fallback to text company name
        var logoCell = ws.Cell(cellRef);
        logoCell.Value = companyName;
        logoCell.Style.Font.Bold = true;
        logoCell.Style.Font.FontSize = 18;
        logoCell.Style.Font.FontColor = navyColor;
        logoCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        logoCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
    }
}
