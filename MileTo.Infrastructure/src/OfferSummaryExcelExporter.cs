/*
 * Writes an offer summary workbook to a file path with ClosedXML. Export checks its inputs,
 * removes any file already at the path, creates a workbook with a default font and picks a layout
 * from the offer settings' template option: 2 and 3 go to separate sheet builders, and every other
 * value goes to the single-sheet layout built here. That layout fills a fixed grid of columns B to
 * K from top to bottom with a running row counter: header and contact blocks, a line table whose
 * chapter and total cells are Excel formulas pointing at row numbers recorded along the way, then
 * totals and signature boxes. The budget breakdown comes from the injected calculation service,
 * and the table lines come from OfferClienteRowBuilder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;

namespace MileTo.Infrastructure;

/// <summary>
/// Builds the offer summary Excel workbook (resumen de la oferta). Option 1 writes the single sheet <c>-=RESUMEN DE OFERTA=-</c>,
/// with branded header, client block, summary tables, global lines and signatures.
/// </summary>
public class OfferSummaryExcelExporter : IOfferSummaryExcelExporter, ISolvozoOfferSummaryExcelExporter
{
    /// <summary>
    /// Used only when BudgetSettings is present: it turns the cubication, APUs, itemization and
    /// change orders into the cost breakdown that drives the line rows and the overhead and profit
    /// amounts.
    /// </summary>
    private readonly IBudgetCalculationService budgetCalculation;
    /// <summary>
    /// Stored and null-checked, but the single-sheet layout converts amounts through the static
    /// PriceConversion helper rather than through this service.
    /// </summary>
    private readonly ICurrencyConversionService currencyConversion;

    /// <summary>
    /// Parameterless entry point that wires in new default calculation and conversion services.
    /// </summary>
    public OfferSummaryExcelExporter()
        : this(new BudgetCalculationService(), new CurrencyConversionService())
    {
    }

    /// <summary>
    /// Both dependencies are required, and a null for either throws at construction, so the methods
    /// below never check them again.
    /// </summary>
    public OfferSummaryExcelExporter(
        IBudgetCalculationService budgetCalculation,
        ICurrencyConversionService currencyConversion)
    {
        this.budgetCalculation = budgetCalculation ?? throw new ArgumentNullException(nameof(budgetCalculation));
        this.currencyConversion = currencyConversion ?? throw new ArgumentNullException(nameof(currencyConversion));
    }

    /// <summary>
    /// Builds the whole workbook in memory and writes it once at the end, so an exception from any
    /// sheet builder leaves no file at the path, because any earlier file was already deleted.
    /// </summary>
    public void Export(ExportProjectContext context, string path)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));
        // A path that is null, empty or only whitespace is rejected before anything on disk is
        // touched.
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Ruta de exportación requerida.", nameof(path));

        // Any existing file is deleted first, so a file that cannot be removed makes the export
        // fail before the workbook is built.
        ExportPaths.EnsureFolderOf(path);
        if (File.Exists(path)) File.Delete(path);

        // The workbook is disposed when Export returns, after SaveAs has written it.
        using var wb = new XLWorkbook();
        // Workbook-wide defaults; the single-sheet layout sets the same font again on its own
        // sheet.
        wb.Style.Font.FontName = "Segoe UI";
        wb.Style.Font.FontSize = 9;

        // A missing settings object gives option 1, and zero or negative values are also forced to
        // 1; any other unknown number, such as 7, reaches the default branch and builds option 1
        // too.
        int opt = context.OfferSettings?.ExcelTemplateOption ?? 1;
        if (opt <= 0) opt = 1;

        switch (opt)
        {
            case 2:
                // Options 2 and 3 receive the workbook, the context and the calculation service
                // and build their own sheets; nothing below runs for them.
                OfferSummaryOption2SheetBuilder.Build(wb, context, budgetCalculation);
                break;
            case 3:
                OfferSummaryOption3SheetBuilder.Build(wb, context, budgetCalculation);
                break;
            default:
                BuildResumenSheetOption1(wb, context);
                break;
        }

        wb.SaveAs(path);
    }

    /// <summary>
    /// Lays out the single sheet row by row. Rows 1 to 7 are fixed (spacer, logo band, four contact
    /// and client rows, table header); from row 8 on, every block's position depends on how many
    /// lines OfferClienteRowBuilder returns, and the total formulas refer to row numbers captured
    /// while writing.
    /// </summary>
    private void BuildResumenSheetOption1(XLWorkbook wb, ExportProjectContext ctx)
    {
        var ws = wb.Worksheets.Add("-=RESUMEN DE OFERTA=-");
        ws.ShowGridLines = true;
        ws.Style.Font.FontName = "Segoe UI";
        // Balanced font size for readability
        ws.Style.Font.FontSize = 9;
        ws.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        // Column widths for A to K; F and K are the widest because they hold the end of the merged
        // description and the comments text.
        ws.Column(1).Width = 4.1; // A: Margin
        ws.Column(2).Width = 8.7;
        ws.Column(3).Width = 16.4;
        ws.Column(4).Width = 11.5;
        ws.Column(5).Width = 9.1;
        ws.Column(6).Width = 52.7;
        ws.Column(7).Width = 16.5;
        ws.Column(8).Width = 11.9;
        ws.Column(9).Width = 11.7;
        ws.Column(10).Width = 12.5;
        ws.Column(11).Width = 63.8;

        var settings = ctx.OfferSettings;
        var theme = ctx.CorporateTheme;
        var project = ctx.Project;

        // The corporate theme supplies fallbacks (company name, logo, main color) only when it
        // exists and is enabled; offer settings always win when filled in.
        bool useTheme = theme?.Enabled == true;

        // Fallback order: the offer settings' company name, then the enabled theme's name, then a
        // fixed placeholder text.
        string companyName = !string.IsNullOrWhiteSpace(settings.CompanyName)
            ? settings.CompanyName
            : (useTheme && !string.IsNullOrWhiteSpace(theme.CompanyName)
                ? theme.CompanyName
                : "EMPRESA CONTRATISTA");

        // A path is taken only if the file exists at this moment; otherwise the enabled theme's
        // logo is tried the same way, and null makes InsertLogo print the company name instead.
        string? customLogoPath = !string.IsNullOrWhiteSpace(settings.LogoPath) && File.Exists(settings.LogoPath)
            ? settings.LogoPath
            : (useTheme && !string.IsNullOrWhiteSpace(theme.LogoPath) && File.Exists(theme.LogoPath) ? theme.LogoPath : null);

        // An unset offer date (DateTime default) means today. Without an offer number the number
        // is built from that date, as OFT- followed by the date in yyyyMMdd and the suffix -01.
        DateTime offerDate = settings.OfferDate == default ? DateTime.Today : settings.OfferDate;
        string offerNumber = !string.IsNullOrWhiteSpace(settings.OfferNumber)
            ? settings.OfferNumber.Trim()
            : $"OFT-{offerDate:yyyyMMdd}-01";

        // A project UF value of zero or below falls back to PriceConversion.DefaultValorUfClp, so
        // the later UF conversions always receive a positive rate.
        decimal ufToClp = project.ValorUfClp > 0 ? project.ValorUfClp : PriceConversion.DefaultValorUfClp;
        // MuestraUf switches the label symbol, the number format (three decimals for UF, whole
        // amounts with a dollar sign otherwise) and how unit prices, overhead and profit are
        // converted.
        bool muestraUf = ctx.MuestraUf;
        string monedaSimbolo = muestraUf ? "UF" : "$";
        const string numFormatUf = "#,##0.000";
        const string numFormatClp = "$ #,##0";
        string monedaNumFormat = muestraUf ? numFormatUf : numFormatClp;

        // The main color used for borders, header fill and e-mail text comes from the enabled
        // theme's PrimaryHex, trimmed, or from a fixed default color.
        var colorMainTheme = (useTheme && !string.IsNullOrWhiteSpace(theme.PrimaryHex))
            ? XLColor.FromHtml(theme.PrimaryHex.Trim())
            : XLColor.FromHtml("#004B87");

        var lightBlueBg = XLColor.FromArgb(237, 242, 247);
        var borderLightColor = XLColor.FromArgb(203, 213, 225);

        // Row 1 empty
        ws.Row(1).Height = 16.2;

        // HEADER BRANDING BOX (Row 2)
        ws.Row(2).Height = 79.2;
        // B2:K2 is merged into one band boxed on top, left and right only; the contact and client
        // boxes below close it from underneath.
        var headerBox = ws.Range("B2:K2");
        headerBox.Merge();
        headerBox.Style.Border.TopBorder = XLBorderStyleValues.Medium;
        headerBox.Style.Border.LeftBorder = XLBorderStyleValues.Medium;
        headerBox.Style.Border.RightBorder = XLBorderStyleValues.Medium;
        headerBox.Style.Border.TopBorderColor = colorMainTheme;
        headerBox.Style.Border.LeftBorderColor = colorMainTheme;
        headerBox.Style.Border.RightBorderColor = colorMainTheme;

        // Draw Logo inside header left side (falls back to the company name as text)
        InsertLogo(ws, "B2", customLogoPath, companyName, colorMainTheme);

        // Each contact value becomes an empty string when blank, so the cells below are written
        // with empty text instead of being skipped.
        string? companyAddr = !string.IsNullOrWhiteSpace(settings.CompanyAddress) ? settings.CompanyAddress.Trim() : "";
        string? companyPhone = !string.IsNullOrWhiteSpace(settings.CompanyPhone) ? settings.CompanyPhone.Trim() : "";
        string? companyEmail = !string.IsNullOrWhiteSpace(settings.CompanyEmail) ? settings.CompanyEmail.Trim() : "";

        ws.Row(3).Height = 16.2;
        ws.Row(4).Height = 16.2;
        ws.Row(5).Height = 16.2;
        ws.Row(6).Height = 16.2;
        ws.Range("B3:E3").Merge();
        ws.Cell("B3").Value = companyName;
        ws.Cell("B3").Style.Font.Bold = true;
        ws.Cell("B3").Style.Font.FontSize = 8.5;
        ws.Cell("B3").Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        ws.Range("B4:E4").Merge();
        ws.Cell("B4").Value = (string.IsNullOrWhiteSpace(companyAddr) ? "" : companyAddr);
        ws.Cell("B4").Style.Font.Bold = true;
        ws.Cell("B4").Style.Font.FontSize = 8;
        ws.Cell("B4").Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        ws.Range("B5:E5").Merge();
        // The FONO: prefix is added only when a phone number exists, so a missing phone leaves the
        // cell empty instead of showing a bare label.
        ws.Cell("B5").Value = (string.IsNullOrWhiteSpace(companyPhone) ? "" : "FONO: " + companyPhone);
        ws.Cell("B5").Style.Font.Bold = true;
        ws.Cell("B5").Style.Font.FontSize = 8;
        ws.Cell("B5").Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        ws.Range("B6:E6").Merge();
        ws.Cell("B6").Value = (string.IsNullOrWhiteSpace(companyEmail) ? "" : companyEmail);
        ws.Cell("B6").Style.Font.FontSize = 9.5;
        ws.Cell("B6").Style.Font.FontColor = colorMainTheme;
        ws.Cell("B6").Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        // Border box for B3:E6
        var contactBox = ws.Range("B3:E6");
        contactBox.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        contactBox.Style.Border.OutsideBorderColor = colorMainTheme;

        // Client block
        ws.Range("F3:K3").Merge();
        ws.Cell("F3").Value = "DATOS CLIENTES";
        ws.Cell("F3").Style.Font.Bold = true;
        ws.Cell("F3").Style.Font.FontSize = 8.5;
        ws.Cell("F3").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Cell("F3").Style.Fill.BackgroundColor = XLColor.FromArgb(226, 232, 240);

        ws.Cell("F4").Value = "Mandante";
        ws.Cell("F4").Style.Font.Bold = true;
        ws.Cell("F4").Style.Font.FontSize = 8;
        ws.Range("G4:K4").Merge();
        // Mandante and Nombre each fall back first to the context's client name and then to the
        // literal Cliente, so both show the same client name when the recipient fields are empty.
        ws.Cell("G4").Value = !string.IsNullOrWhiteSpace(settings.RecipientCompany) 
            ? settings.RecipientCompany 
            : (!string.IsNullOrWhiteSpace(ctx.ClientName) ? ctx.ClientName : "Cliente");
        ws.Cell("G4").Style.Font.FontSize = 10.5;

        ws.Cell("F5").Value = "Nombre";
        ws.Cell("F5").Style.Font.Bold = true;
        ws.Cell("F5").Style.Font.FontSize = 8;
        ws.Range("G5:K5").Merge();
        ws.Cell("G5").Value = !string.IsNullOrWhiteSpace(settings.RecipientName) 
            ? settings.RecipientName 
            : (!string.IsNullOrWhiteSpace(ctx.ClientName) ? ctx.ClientName : "Cliente");
        ws.Cell("G5").Style.Font.FontSize = 10.5;

        ws.Cell("F6").Value = "Carta de Oferta";
        ws.Cell("F6").Style.Font.Bold = true;
        ws.Cell("F6").Style.Font.FontSize = 8;
        ws.Range("G6:K6").Merge();
        ws.Cell("G6").Value = offerNumber;
        ws.Cell("G6").Style.Font.Bold = true;
        ws.Cell("G6").Style.Font.FontSize = 10.5;

        // Medium theme-colored frame around the client block, with dashed light lines between its
        // label and value cells.
        var clientBox = ws.Range("F3:K6");
        clientBox.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        clientBox.Style.Border.OutsideBorderColor = colorMainTheme;
        clientBox.Style.Border.InsideBorder = XLBorderStyleValues.Dashed;
        clientBox.Style.Border.InsideBorderColor = borderLightColor;

        // Row 7 is the table header; every later row number is counted from it, and line rows
        // start at tableHeaderRow + 1.
        int row = 7;
        int tableHeaderRow = row;
        ws.Row(tableHeaderRow).Height = 31.95;
        ws.Cell(tableHeaderRow, 2).Value = "ITEM";
        ws.Range(tableHeaderRow, 3, tableHeaderRow, 6).Merge();
        ws.Cell(tableHeaderRow, 3).Value = "DESCRIPCIÓN";
        ws.Cell(tableHeaderRow, 7).Value = "UNIDAD";
        ws.Cell(tableHeaderRow, 8).Value = "CANTIDAD T.";
        // The price column titles carry the currency symbol chosen above, for example UF UNIT and
        // TOTAL UF when UF is shown.
        ws.Cell(tableHeaderRow, 9).Value = $"{monedaSimbolo} UNIT";
        ws.Cell(tableHeaderRow, 10).Value = $"TOTAL {monedaSimbolo}";
        ws.Cell(tableHeaderRow, 11).Value = "COMENTARIOS";

        var headerRange = ws.Range(tableHeaderRow, 2, tableHeaderRow, 11);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Font.FontSize = 8.5;
        headerRange.Style.Font.FontColor = XLColor.White;
        headerRange.Style.Fill.BackgroundColor = colorMainTheme;
        headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        headerRange.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        headerRange.Style.Border.OutsideBorderColor = colorMainTheme;
        headerRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        headerRange.Style.Border.InsideBorderColor = XLColor.FromArgb(100, 150, 200);

        // Without budget settings the calculation service is not called and an empty CostBreakdown
        // is used, so its amounts feed the rows, overhead and profit.
        var breakdown = ctx.BudgetSettings != null
            ? budgetCalculation.CalculateBudget(
                ctx.Cubicacion,
                ctx.BudgetSettings,
                ctx.Apus,
                ctx.Itemizado,
                ctx.OrdenesCambio)
            : new CostBreakdown();

        // When overhead and profit are hidden, the amount handed to the row builder is the
        // context's net offer amount if positive, otherwise the breakdown's net sale total; when
        // they are shown it is the direct cost if positive, otherwise the same net sale total.
        bool ocultarGgYUtilidad = settings.OcultarGgYUtilidadEnResumen;
        decimal subtotalLines = ocultarGgYUtilidad
            ? (ctx.OfferNetAmountUf > 0 ? ctx.OfferNetAmountUf : breakdown.TotalVentaNetoUf)
            : (breakdown.CostoDirectoUf > 0 ? breakdown.CostoDirectoUf : breakdown.TotalVentaNetoUf);

        // Código /CODE: Usar OfferClienteRowBuilder en lugar de duplicar lógica de construcción
        var offerRows = OfferClienteRowBuilder.Build(
            ctx.Itemizado,
            breakdown,
            subtotalLines,
            ctx.ProjectTitle);

        row = tableHeaderRow + 1;
        // chapterSubtotalRows collects the J cell of each chapter title row (for example J8, J12)
        // so the Subtotal or net total can add them; the two ints track the open chapter, with -1
        // meaning none is open yet.
        var chapterSubtotalRows = new List<string>();
        int currentChapterStart = -1;
        int currentChapterHeaderRow = -1;

        for (int i = 0; i < offerRows.Count; i++)
        {
            var or = offerRows[i];

            // A title row starts a new chapter. Its J cell gets no value now; it receives a SUM
            // formula only once the chapter's last line row is known, either at the next title or
            // after the loop.
            if (or.EsTitulo)
            {
                // Close the previous chapter subtotal
                if (currentChapterHeaderRow != -1 && (row - 1) >= currentChapterStart)
                {
                    ws.Cell(currentChapterHeaderRow, 10).FormulaA1 = $"=SUM(J{currentChapterStart}:J{row - 1})";
                }

                currentChapterHeaderRow = row;
                // The title row is recorded before its formula exists, so every chapter appears in
                // the Subtotal sum even if its own sum is never written.
                chapterSubtotalRows.Add($"J{row}");
                currentChapterStart = row + 1;

                ws.Row(row).Height = 21;
                ws.Cell(row, 2).Value = or.Item;
                ws.Cell(row, 2).Style.Font.Bold = true;
                ws.Cell(row, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                ws.Range(row, 3, row, 6).Merge();
                ws.Cell(row, 3).Value = or.Descripcion;
                ws.Cell(row, 3).Style.Font.Bold = true;

                // Unit, quantity and price cells of a title row are set to empty text so the row
                // shows only the item, description and chapter total.
                ws.Cell(row, 7).Value = "";
                ws.Cell(row, 8).Value = "";
                ws.Cell(row, 9).Value = "";
                ws.Cell(row, 10).Style.Font.Bold = true;
                ws.Cell(row, 10).Style.NumberFormat.Format = monedaNumFormat;
                ws.Cell(row, 10).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                ws.Cell(row, 11).Value = "Subtotal Capítulo";
                ws.Cell(row, 11).Style.Font.Italic = true;

                var headerLine = ws.Range(row, 2, row, 11);
                headerLine.Style.Fill.BackgroundColor = lightBlueBg;
                headerLine.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                headerLine.Style.Border.OutsideBorderColor = borderLightColor;
            }
            else
            {
                ws.Row(row).Height = 19;
                ws.Cell(row, 2).Value = or.Item;
                ws.Cell(row, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                ws.Range(row, 3, row, 6).Merge();
                ws.Cell(row, 3).Value = or.Descripcion;
                ws.Cell(row, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                ws.Cell(row, 7).Value = or.Unidad;
                ws.Cell(row, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                // Both branches store the same double; only the display format changes, so 3 is
                // shown as 3 and 2.5 as 2.5, with at most two decimals shown.
                if (or.Cantidad % 1 == 0)
                {
                    ws.Cell(row, 8).SetValue((double)or.Cantidad);
                    ws.Cell(row, 8).Style.NumberFormat.Format = "#,##0";
                }
                else
                {
                    ws.Cell(row, 8).SetValue((double)or.Cantidad);
                    ws.Cell(row, 8).Style.NumberFormat.Format = "#,##0.##";
                }
                ws.Cell(row, 8).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                // Unit price is the line total divided by quantity; in UF mode the total first
                // goes through PriceConversion.ClpToUf with the UF rate. A quantity of zero or
                // less gives a unit price of 0, so that line's J formula also yields 0.
                decimal unitMonedaSeleccionada = muestraUf
                    ? (or.Cantidad > 0 ? PriceConversion.ClpToUf(or.TotalUf, ufToClp) / or.Cantidad : 0m)
                    : (or.Cantidad > 0 ? or.TotalUf / or.Cantidad : 0m);

                ws.Cell(row, 9).SetValue((double)unitMonedaSeleccionada);
                ws.Cell(row, 9).Style.NumberFormat.Format = monedaNumFormat;
                ws.Cell(row, 9).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                ws.Cell(row, 10).FormulaA1 = $"=H{row}*I{row}";
                ws.Cell(row, 10).Style.NumberFormat.Format = monedaNumFormat;
                ws.Cell(row, 10).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                ws.Cell(row, 11).Value = or.Observaciones;
                ws.Cell(row, 11).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                // Thin light borders inside and around each line row; the outer frame below must
                // be applied after this, because it replaces the left and right edges with the
                // medium theme border.
                var itemRange = ws.Range(row, 2, row, 11);
                itemRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                itemRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                itemRange.Style.Border.OutsideBorderColor = borderLightColor;
                itemRange.Style.Border.InsideBorderColor = borderLightColor;
            }

            // Outer frame borders on the left and right edges of the table
            ws.Cell(row, 2).Style.Border.LeftBorder = XLBorderStyleValues.Medium;
            ws.Cell(row, 2).Style.Border.LeftBorderColor = colorMainTheme;
            
            ws.Cell(row, 11).Style.Border.RightBorder = XLBorderStyleValues.Medium;
            ws.Cell(row, 11).Style.Border.RightBorderColor = colorMainTheme;

            row++;
        }

        // Finalize last chapter subtotal
        if (currentChapterHeaderRow != -1 && (row - 1) >= currentChapterStart)
        {
            ws.Cell(currentChapterHeaderRow, 10).FormulaA1 = $"=SUM(J{currentChapterStart}:J{row - 1})";
        }

        // With no lines at all, row - 1 is the header row, so the range is clamped to start and
        // end at the first data row, for example SUM(J8:J8), rather than running over the header.
        int lastItemRow = Math.Max(row - 1, tableHeaderRow + 1);

        // Subtotal, overhead and profit rows are written only when they are not hidden, and always
        // in this order, because the net total formula finds them by fixed offsets from its own
        // row.
        if (!ocultarGgYUtilidad)
        {
            int subtLineRow = row;
            ws.Row(subtLineRow).Height = 18;
            ws.Range(subtLineRow, 2, subtLineRow, 9).Merge();
            ws.Cell(subtLineRow, 2).Value = "Subtotal";
            ws.Cell(subtLineRow, 2).Style.Font.Bold = true;
            ws.Cell(subtLineRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            if (chapterSubtotalRows.Count > 0)
            {
                // When at least one chapter exists, the Subtotal adds only the chapter title
                // cells, for example =J8+J12; otherwise it sums the line totals J8 to the last
                // line row directly.
                ws.Cell(subtLineRow, 10).FormulaA1 = "=" + string.Join("+", chapterSubtotalRows);
            }
            else
            {
                ws.Cell(subtLineRow, 10).FormulaA1 = $"=SUM(J{tableHeaderRow + 1}:J{lastItemRow})";
            }
            ws.Cell(subtLineRow, 10).Style.Font.Bold = true;
            ws.Cell(subtLineRow, 10).Style.NumberFormat.Format = monedaNumFormat;
            ws.Cell(subtLineRow, 10).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            var subtLineRange = ws.Range(subtLineRow, 2, subtLineRow, 11);
            subtLineRange.Style.Border.TopBorder = XLBorderStyleValues.Thin;
            subtLineRange.Style.Border.BottomBorder = XLBorderStyleValues.Double;
            subtLineRange.Style.Border.TopBorderColor = borderLightColor;
            subtLineRange.Style.Border.BottomBorderColor = borderLightColor;

            subtLineRange.Style.Border.LeftBorder = XLBorderStyleValues.Medium;
            subtLineRange.Style.Border.LeftBorderColor = colorMainTheme;
            subtLineRange.Style.Border.RightBorder = XLBorderStyleValues.Medium;
            subtLineRange.Style.Border.RightBorderColor = colorMainTheme;
            row++;

            // Overhead is shown as one global unit: quantity 1 times the unit price set here,
            // converted to UF only in UF mode; in UF mode a value of zero or below is shown as 0
            // instead of being converted.
            decimal ggMonedaSeleccionada = muestraUf
                ? (breakdown.GastosGeneralesUf > 0 ? PriceConversion.ClpToUf(breakdown.GastosGeneralesUf, ufToClp) : 0m)
                : breakdown.GastosGeneralesUf;

            int ggRowIdx = row;
            ws.Row(ggRowIdx).Height = 18;
            ws.Range(ggRowIdx, 2, ggRowIdx, 6).Merge();
            ws.Cell(ggRowIdx, 2).Value = "Gastos Generales";
            ws.Cell(ggRowIdx, 2).Style.Font.Bold = true;

            ws.Cell(ggRowIdx, 7).Value = "GL";
            ws.Cell(ggRowIdx, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            ws.Cell(ggRowIdx, 8).SetValue(1);
            ws.Cell(ggRowIdx, 8).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            ws.Cell(ggRowIdx, 9).SetValue((double)ggMonedaSeleccionada);
            ws.Cell(ggRowIdx, 9).Style.NumberFormat.Format = monedaNumFormat;
            ws.Cell(ggRowIdx, 9).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            ws.Cell(ggRowIdx, 10).FormulaA1 = $"=H{ggRowIdx}*I{ggRowIdx}";
            ws.Cell(ggRowIdx, 10).Style.Font.Bold = true;
            ws.Cell(ggRowIdx, 10).Style.NumberFormat.Format = monedaNumFormat;
            ws.Cell(ggRowIdx, 10).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            var ggRange = ws.Range(ggRowIdx, 2, ggRowIdx, 11);
            ggRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ggRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            ggRange.Style.Border.OutsideBorderColor = borderLightColor;
            ggRange.Style.Border.InsideBorderColor = borderLightColor;
            ggRange.Style.Border.LeftBorder = XLBorderStyleValues.Medium;
            ggRange.Style.Border.LeftBorderColor = colorMainTheme;
            ggRange.Style.Border.RightBorder = XLBorderStyleValues.Medium;
            ggRange.Style.Border.RightBorderColor = colorMainTheme;
            row++;

            // Profit follows the same rule as overhead: one global unit at this price, converted
            // to UF only in UF mode and only when positive.
            decimal utilMonedaSeleccionada = muestraUf
                ? (breakdown.UtilidadUf > 0 ? PriceConversion.ClpToUf(breakdown.UtilidadUf, ufToClp) : 0m)
                : breakdown.UtilidadUf;

            int utilRowIdx = row;
            ws.Row(utilRowIdx).Height = 18;
            ws.Range(utilRowIdx, 2, utilRowIdx, 6).Merge();
            ws.Cell(utilRowIdx, 2).Value = "Utilidad";
            ws.Cell(utilRowIdx, 2).Style.Font.Bold = true;

            ws.Cell(utilRowIdx, 7).Value = "GL";
            ws.Cell(utilRowIdx, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            ws.Cell(utilRowIdx, 8).SetValue(1);
            ws.Cell(utilRowIdx, 8).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            ws.Cell(utilRowIdx, 9).SetValue((double)utilMonedaSeleccionada);
            ws.Cell(utilRowIdx, 9).Style.NumberFormat.Format = monedaNumFormat;
            ws.Cell(utilRowIdx, 9).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            ws.Cell(utilRowIdx, 10).FormulaA1 = $"=H{utilRowIdx}*I{utilRowIdx}";
            ws.Cell(utilRowIdx, 10).Style.Font.Bold = true;
            ws.Cell(utilRowIdx, 10).Style.NumberFormat.Format = monedaNumFormat;
            ws.Cell(utilRowIdx, 10).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            var utilRange = ws.Range(utilRowIdx, 2, utilRowIdx, 11);
            utilRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            utilRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            utilRange.Style.Border.OutsideBorderColor = borderLightColor;
            utilRange.Style.Border.InsideBorderColor = borderLightColor;
            utilRange.Style.Border.LeftBorder = XLBorderStyleValues.Medium;
            utilRange.Style.Border.LeftBorderColor = colorMainTheme;
            utilRange.Style.Border.RightBorder = XLBorderStyleValues.Medium;
            utilRange.Style.Border.RightBorderColor = colorMainTheme;
            row++;
        }

        // Totals block: TOTAL PRESUPUESTO NETO, IVA and TOTAL on the right, commercial conditions on the left
        int totalNetoRow = row;
        int ivaRow = totalNetoRow + 1;
        int totalRow = totalNetoRow + 2;
        ws.Row(totalNetoRow).Height = 16.5;
        ws.Row(ivaRow).Height = 16.5;
        ws.Row(totalRow).Height = 16.5;

        ws.Range(totalNetoRow, 2, totalNetoRow, 6).Merge();
        ws.Cell(totalNetoRow, 2).Value = "Condiciones Comerciales";
        ws.Cell(totalNetoRow, 2).Style.Font.Bold = true;
        ws.Cell(totalNetoRow, 2).Style.Font.FontSize = 10;
        ws.Cell(totalNetoRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Cell(totalNetoRow, 2).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        var leftTotalRange = ws.Range(totalNetoRow, 2, totalNetoRow, 6);
        leftTotalRange.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        leftTotalRange.Style.Border.OutsideBorderColor = colorMainTheme;

        ws.Range(totalNetoRow, 7, totalNetoRow, 9).Merge();
        ws.Cell(totalNetoRow, 7).Value = $"TOTAL PRESUPUESTO NETO {monedaSimbolo}";
        ws.Cell(totalNetoRow, 7).Style.Font.Bold = true;
        ws.Cell(totalNetoRow, 7).Style.Font.FontSize = 9;
        ws.Cell(totalNetoRow, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        ws.Cell(totalNetoRow, 7).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        var totalLabelRange = ws.Range(totalNetoRow, 7, totalNetoRow, 9);
        totalLabelRange.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        totalLabelRange.Style.Border.OutsideBorderColor = colorMainTheme;

        ws.Range(totalNetoRow, 10, totalNetoRow, 11).Merge();
        // With overhead and profit hidden there is no Subtotal row, so the net total repeats the
        // Subtotal logic: the sum of chapter cells, or a straight SUM over the line rows.
        if (ocultarGgYUtilidad)
        {
            if (chapterSubtotalRows.Count > 0)
            {
                ws.Cell(totalNetoRow, 10).FormulaA1 = "=" + string.Join("+", chapterSubtotalRows);
            }
            else
            {
                ws.Cell(totalNetoRow, 10).FormulaA1 = $"=SUM(J{tableHeaderRow + 1}:J{lastItemRow})";
            }
        }
        else
        {
            // These offsets assume the three rows written just above. Example: lines end at row
            // 11, Subtotal 12, overhead 13, profit 14, net total at 15, giving =J12+J13+J14;
            // adding or removing a row in that block shifts these references.
            int subtRowIdx = totalNetoRow - 3; // subtotal row
            int ggRowIdx = totalNetoRow - 2; // gastos generales row
            int utilRowIdx = totalNetoRow - 1; // utilidad row
            ws.Cell(totalNetoRow, 10).FormulaA1 = $"=J{subtRowIdx}+J{ggRowIdx}+J{utilRowIdx}";
        }
        ws.Cell(totalNetoRow, 10).Style.Font.Bold = true;
        ws.Cell(totalNetoRow, 10).Style.Font.FontSize = 9;
        ws.Cell(totalNetoRow, 10).Style.NumberFormat.Format = monedaNumFormat;
        ws.Cell(totalNetoRow, 10).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        ws.Cell(totalNetoRow, 10).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        var totalValueRange = ws.Range(totalNetoRow, 10, totalNetoRow, 11);
        totalValueRange.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        totalValueRange.Style.Border.OutsideBorderColor = colorMainTheme;

        // The left box spans the IVA and total rows (B to F) and holds a single reference text in
        // place of the conditions detail.
        ws.Range(ivaRow, 2, totalRow, 6).Merge();
        ws.Cell(ivaRow, 2).Value = "VER CARTA OFERTA";
        ws.Cell(ivaRow, 2).Style.Font.Bold = true;
        ws.Cell(ivaRow, 2).Style.Font.FontSize = 8.5;
        ws.Cell(ivaRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Cell(ivaRow, 2).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        ws.Range(ivaRow, 2, totalRow, 6).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        ws.Range(ivaRow, 2, totalRow, 6).Style.Border.OutsideBorderColor = colorMainTheme;

        ws.Range(ivaRow, 7, ivaRow, 9).Merge();
        ws.Cell(ivaRow, 7).Value = "IVA (19%)";
        ws.Cell(ivaRow, 7).Style.Font.FontSize = 8.5;
        ws.Cell(ivaRow, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        ws.Cell(ivaRow, 7).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        ws.Range(ivaRow, 7, ivaRow, 9).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        ws.Range(ivaRow, 7, ivaRow, 9).Style.Border.OutsideBorderColor = colorMainTheme;

        ws.Range(ivaRow, 10, ivaRow, 11).Merge();
        // IVA is the net total times 0.19, matching the 19% in the label; with net total 1,000
        // this cell shows 190 and the total row 1,190.
        ws.Cell(ivaRow, 10).FormulaA1 = $"=J{totalNetoRow}*0.19";
        ws.Cell(ivaRow, 10).Style.Font.FontSize = 8.5;
        ws.Cell(ivaRow, 10).Style.NumberFormat.Format = monedaNumFormat;
        ws.Cell(ivaRow, 10).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        ws.Cell(ivaRow, 10).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        ws.Range(ivaRow, 10, ivaRow, 11).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        ws.Range(ivaRow, 10, ivaRow, 11).Style.Border.OutsideBorderColor = colorMainTheme;

        ws.Range(totalRow, 7, totalRow, 9).Merge();
        ws.Cell(totalRow, 7).Value = $"TOTAL {monedaSimbolo}";
        ws.Cell(totalRow, 7).Style.Font.Bold = true;
        ws.Cell(totalRow, 7).Style.Font.FontSize = 9;
        ws.Cell(totalRow, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        ws.Cell(totalRow, 7).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        ws.Range(totalRow, 7, totalRow, 9).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        ws.Range(totalRow, 7, totalRow, 9).Style.Border.OutsideBorderColor = colorMainTheme;

        ws.Range(totalRow, 10, totalRow, 11).Merge();
        // The grand total is net total plus IVA, both referenced by row so it follows any edits to
        // the lines above.
        ws.Cell(totalRow, 10).FormulaA1 = $"=J{totalNetoRow}+J{ivaRow}";
        ws.Cell(totalRow, 10).Style.Font.Bold = true;
        ws.Cell(totalRow, 10).Style.Font.FontSize = 9;
        ws.Cell(totalRow, 10).Style.NumberFormat.Format = monedaNumFormat;
        ws.Cell(totalRow, 10).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        ws.Cell(totalRow, 10).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        ws.Range(totalRow, 10, totalRow, 11).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        ws.Range(totalRow, 10, totalRow, 11).Style.Border.OutsideBorderColor = colorMainTheme;

        // LAST SIGNATURE BLOCK BOXES (below TOTAL)
        int sigNameRow = totalRow + 1;
        int sigRow = totalRow + 2;
        ws.Row(sigNameRow).Height = 16.5;
        ws.Row(sigRow).Height = 16.5;

        // Signer name falls back from the offer settings to the project's user name and then to a
        // fixed default; the role falls back to a fixed title. The text shown is NAME - ROLE in
        // upper case.
        string signName = !string.IsNullOrWhiteSpace(settings.SignatureName) ? settings.SignatureName : (!string.IsNullOrWhiteSpace(project.UsuarioNombre) ? project.UsuarioNombre : "PEDRO ROJAS");
        string signRole = !string.IsNullOrWhiteSpace(settings.SignatureRole) ? settings.SignatureRole : "GERENTE GENERAL";
        string signValueText = string.IsNullOrWhiteSpace(signRole) ? signName.ToUpperInvariant() : signName.ToUpperInvariant() + " - " + signRole.ToUpperInvariant();

        // Two merged boxes over two rows: the contractor's signer on the left, the client's
        // acceptance text on the right.
        ws.Range(sigNameRow, 2, sigRow, 6).Merge();
        ws.Cell(sigNameRow, 2).Value = signValueText;
        ws.Cell(sigNameRow, 2).Style.Font.Bold = true;
        ws.Cell(sigNameRow, 2).Style.Font.FontSize = 9;
        ws.Cell(sigNameRow, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Cell(sigNameRow, 2).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        ws.Range(sigNameRow, 2, sigRow, 6).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        ws.Range(sigNameRow, 2, sigRow, 6).Style.Border.OutsideBorderColor = colorMainTheme;

        ws.Range(sigNameRow, 7, sigRow, 11).Merge();
        ws.Cell(sigNameRow, 7).Value = "ACEPTO PRESUPUESTO. Nombre, apellidos y firma del cliente.";
        ws.Cell(sigNameRow, 7).Style.Font.Bold = true;
        ws.Cell(sigNameRow, 7).Style.Font.FontSize = 8;
        ws.Cell(sigNameRow, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Cell(sigNameRow, 7).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        ws.Range(sigNameRow, 7, sigRow, 11).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        ws.Range(sigNameRow, 7, sigRow, 11).Style.Border.OutsideBorderColor = colorMainTheme;

        // Two reserved signature rows
        int name1Row = sigRow + 1;
        int name2Row = sigRow + 2;
        ws.Row(name1Row).Height = 25.0;
        ws.Row(name2Row).Height = 25.0;

        ws.Range(name1Row, 2, name2Row, 6).Merge();
        ws.Range(name1Row, 2, name2Row, 6).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        ws.Range(name1Row, 2, name2Row, 6).Style.Border.OutsideBorderColor = colorMainTheme;

        ws.Range(name1Row, 7, name2Row, 11).Merge();
        ws.Range(name1Row, 7, name2Row, 11).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        ws.Range(name1Row, 7, name2Row, 11).Style.Border.OutsideBorderColor = colorMainTheme;
    }

    /// <summary>
    /// Tries to place the logo image at the given cell; if the path is missing, cannot be opened or
    /// the picture cannot be added, it writes the company name into that cell in bold, large,
    /// centered theme-colored text instead.
    /// </summary>
    private static void InsertLogo(IXLWorksheet ws, string cellRef, string? customLogoPath, string companyName, XLColor navyColor)
    {
        Stream? imageStream = null;
        // The file check is repeated here because the file may have been removed since the path
        // was resolved, and an open failure is swallowed so the text fallback is used.
        if (!string.IsNullOrWhiteSpace(customLogoPath) && File.Exists(customLogoPath))
        {
            try
            {
                imageStream = File.OpenRead(customLogoPath);
            }
            catch
            {
                // ignore
            }
        }

        if (imageStream != null)
        {
            try
            {
                // The stream is disposed when the using block ends, including through the early
                // return after a successful placement.
                using (imageStream)
                {
                    IXLPicture picture = ws.AddPicture(imageStream, "LogoPresupuesto");
                    // The picture is offset 8 pixels right and 4 pixels down from the cell's
                    // corner and sized to 354 by 89 pixels, which stays inside the tall merged
                    // header row.
                    picture.MoveTo(ws.Cell(cellRef), 8, 4);
                    picture.WithSize(354, 89);
                    // Returning here skips the text fallback; reaching the lines below means no
                    // picture was placed.
                    return;
                }
            }
            catch
            {
                // ignore stream issues
            }
        }

        var cell = ws.Cell(cellRef);
        cell.Value = companyName;
        cell.Style.Font.Bold = true;
        cell.Style.Font.FontSize = 18;
        cell.Style.Font.FontColor = navyColor;
        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
    }
}
