/*
 * Renders a client-facing budget offer as a PDF in one of three page layouts and writes it to the
 * given path. Export does all the shared work first: it resolves the company identity, logo, folio
 * and date from the offer settings, falling back to the corporate theme or fixed defaults. It then
 * computes the cost breakdown, builds the client rows, and sums per-chapter and overall amounts in
 * the display currency before deriving net, 19% VAT and final totals. These values and two
 * formatting delegates go unchanged into one of three static render methods, chosen by the
 * template option. Each render method fills the header and content and ends with the same
 * signature block, and Export then adds one shared page-number footer.
 */
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MileTo.Infrastructure;

/// <summary>
/// Exportador PDF real que soporta las 3 variantes de exportación seleccionadas:
/// 1. Clásico Detallado Cliente (QubiCost)
/// 2. Estructura WBS de Capítulos Estilo Industrial (Qub)
/// 3. Informe de Propuesta Comercial Limpia Profesional (Zensaren)
/// </summary>
public sealed class QuestPdfOfferSummaryExporter : IOfferSummaryPdfExporter
{
    /// <summary>
    /// Used once per export to compute the cost breakdown, and only when the context carries budget
    /// settings.
    /// </summary>
    private readonly IBudgetCalculationService budgetCalculation;
    private readonly ICurrencyConversionService currencyConversion;

    /// <summary>
    /// Creates the concrete budget and currency services directly and chains to the injecting
    /// constructor, so the same null checks apply.
    /// </summary>
    public QuestPdfOfferSummaryExporter()
        : this(new BudgetCalculationService(), new CurrencyConversionService())
    {
    }

    /// <summary>
    /// Both services are required; a null for either throws ArgumentNullException at construction,
    /// before any export can run.
    /// </summary>
    public QuestPdfOfferSummaryExporter(IBudgetCalculationService budgetCalculation, ICurrencyConversionService currencyConversion)
    {
        this.budgetCalculation = budgetCalculation ?? throw new ArgumentNullException(nameof(budgetCalculation));
        this.currencyConversion = currencyConversion ?? throw new ArgumentNullException(nameof(currencyConversion));
    }

    /// <summary>
    /// Validates the inputs, prepares the target folder and the QuestPDF license, then computes
    /// every value the layouts share. It hands a single page definition to the layout picked by the
    /// template option and finally writes the PDF to path with GeneratePdf. Amount fields on the
    /// context are passed through PriceConversion.ClpToUf only when UF display is on; otherwise
    /// they are printed as they are.
    /// </summary>
    public void Export(ExportProjectContext ctx, string path)
    {
        // The context is checked before the path, so a call with both invalid reports the null
        // context.
        if (ctx is null)
        {
            throw new ArgumentNullException(nameof(ctx));
        }

        // Null, empty and whitespace-only paths are rejected here, before any folder or PDF work
        // starts.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Ruta de exportación vacía.", nameof(path));
        }

        // Runs ahead of the license setup and rendering, so folder handling for the target path
        // happens before GeneratePdf writes the file.
        ExportPaths.EnsureFolderOf(path);

        // Aplicar Licencia Community Gratuita si no existe de forma centralizada y segura (idempotente)
        QuestPdfBootstrap.EnsureCommunityLicense();

        // 1. Preparar configuraciones y corporativos
        var offer = ctx.OfferSettings;
        // The theme may be null; every theme read below is guarded by useTheme.
        var theme = ctx.CorporateTheme;
        var project = ctx.Project;
        // The es-CL culture drives the table quantities and amounts: thousands use dots and
        // decimals use a comma, so 1234.5 prints as 1.234,5 in the quantity format.
        var culture = CultureInfo.GetCultureInfo("es-CL");
        // A missing theme or a disabled one both give false here. This is what lets the theme!
        // dereferences below run only when a theme exists.
        var useTheme = theme?.Enabled ?? false;

        // Seleccionar plantilla actual
        var templateOpt = offer.ExcelTemplateOption <= 0 ? 1 : offer.ExcelTemplateOption;

        // Resolución de identidad premium
        var logoPath = !string.IsNullOrWhiteSpace(offer.LogoPath) && File.Exists(offer.LogoPath)
            ? offer.LogoPath
            : (useTheme && !string.IsNullOrWhiteSpace(theme!.LogoPath) && File.Exists(theme.LogoPath!) ? theme.LogoPath : null);

        // The logo is read into memory once and shared by whichever layout runs. The offer's own
        // logo takes priority over the theme's, and each candidate counts only if its file exists,
        // so a stale path falls through to the next one or to no logo. With no logo, the classic
        // and WBS layouts print the company name in its place; the minimal layout never draws a
        // logo.
        var logoBytes = logoPath != null ? File.ReadAllBytes(logoPath) : null;

        // Falls back from the offer's name to the enabled theme's name, then to a fixed
        // placeholder. Blank or whitespace-only values count as missing at every step.
        var companyName = !string.IsNullOrWhiteSpace(offer.CompanyName)
            ? offer.CompanyName!
            : (useTheme && !string.IsNullOrWhiteSpace(theme!.CompanyName) ? theme.CompanyName : "EMPRESA CONTRATISTA");

        // Contact fields are trimmed, and blank ones become empty strings. The classic layout
        // skips empty ones, the WBS layout joins address and phone regardless, and the minimal
        // layout does not print them.
        var companyAddress = !string.IsNullOrWhiteSpace(offer.CompanyAddress) ? offer.CompanyAddress.Trim() : "";
        var companyPhone = !string.IsNullOrWhiteSpace(offer.CompanyPhone) ? offer.CompanyPhone.Trim() : "";
        var companyEmail = !string.IsNullOrWhiteSpace(offer.CompanyEmail) ? offer.CompanyEmail.Trim() : "";

        // An unset offer date, equal to DateTime's default, is replaced by today's date. The same
        // value also feeds the default folio and the printed dates.
        var date = offer.OfferDate == default ? DateTime.Today : offer.OfferDate;
        // A blank offer number gives a generated folio: OFT-, then the date as year-month-day
        // digits, then the suffix -01. Two default folios for the same date are therefore
        // identical.
        var folio = !string.IsNullOrWhiteSpace(offer.OfferNumber)
            ? offer.OfferNumber.Trim()
            : $"OFT-{date:yyyyMMdd}-01";

        // Cálculos económicos maestros
        var valorUf = project.ValorUfClp > 0 ? project.ValorUfClp : PriceConversion.DefaultValorUfClp;
        // Picks the display currency for the whole document. True prints UF with three decimals;
        // false prints pesos rounded to whole units, and the label becomes UF or $ in every column
        // header and total caption.
        var muestraUf = ctx.MuestraUf;
        var currencyLabel = muestraUf ? "UF" : "$";

        // Without budget settings no calculation runs, and a default-constructed breakdown stands
        // in, so the GG and utility amounts come from its defaults.
        var breakdown = ctx.BudgetSettings != null
            ? budgetCalculation.CalculateBudget(ctx.Cubicacion, ctx.BudgetSettings, ctx.Apus, ctx.Itemizado, ctx.OrdenesCambio)
            : new CostBreakdown();

        // When true, the totals boxes drop the subtotal, GG and utility lines, and the net equals
        // the item subtotal alone.
        var ocultarGgUt = offer.OcultarGgYUtilidadEnResumen;
        // Base amount handed to the row builder. With GG and utility hidden, it prefers the
        // context's offer net amount when positive; otherwise it prefers the breakdown's direct
        // cost when positive. Either way it falls back to the breakdown's net sale total.
        var offerNetAmountBase = ocultarGgUt
            ? (ctx.OfferNetAmountUf > 0m ? ctx.OfferNetAmountUf : breakdown.TotalVentaNetoUf)
            : (breakdown.CostoDirectoUf > 0m ? breakdown.CostoDirectoUf : breakdown.TotalVentaNetoUf);

        // Construir filas para cliente
        var offerRows = OfferClienteRowBuilder.Build(ctx.Itemizado, breakdown, offerNetAmountBase, ctx.ProjectTitle);

        // Calcular sub-totales por capítulos/partidas directas
        var chapterTotals = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // Holds the code of the most recent title row. Chapter keys compare ignoring case, so
        // codes that differ only in case share one total.
        var currentChapter = "";
        // Running sum of every non-title row in display currency, including rows that come before
        // any chapter title.
        decimal subtotalMonto = 0m;

        // A single pass in row order: a title row opens a chapter and zeroes its total, and each
        // item row after it adds its display amount to both the subtotal and that chapter.
        // Example: rows T1, a 100, b 50, T2, c 30 give T1 = 150, T2 = 30 and a subtotal of 180. A
        // title that repeats an earlier code resets that key to zero, so the earlier chapter's sum
        // is replaced by the later one.
        foreach (var row in offerRows)
        {
            if (row.EsTitulo)
            {
                // A null item code becomes the empty key. It is stored with zero, but the check
                // below never adds to it.
                currentChapter = row.Item ?? "";
                chapterTotals[currentChapter] = 0m;
            }
            else
            {
                // Uses the same conversion as the row totals printed in the tables, so a chapter
                // total equals the sum of its rows' unrounded printed totals.
                var mt = muestraUf ? PriceConversion.ClpToUf(row.TotalUf, valorUf) : row.TotalUf;
                subtotalMonto += mt;
                // Items before the first title, or under a title with an empty code, count toward
                // the subtotal only.
                if (!string.IsNullOrEmpty(currentChapter) && chapterTotals.ContainsKey(currentChapter))
                {
                    chapterTotals[currentChapter] += mt;
                }
            }
        }

        // In UF mode the GG amount is converted only when positive and is otherwise zero; in peso
        // mode the breakdown value is used directly.
        var ggMonto = muestraUf
            ? (breakdown.GastosGeneralesUf > 0 ? PriceConversion.ClpToUf(breakdown.GastosGeneralesUf, valorUf) : 0m)
            : breakdown.GastosGeneralesUf;
        // Same rule as GG: converted only when positive in UF mode, taken as is in peso mode.
        var utMonto = muestraUf
            ? (breakdown.UtilidadUf > 0 ? PriceConversion.ClpToUf(breakdown.UtilidadUf, valorUf) : 0m)
            : breakdown.UtilidadUf;

        // With GG and utility hidden, the net is the item subtotal alone; otherwise both are added
        // on top. Example: a subtotal of 1,000,000 with GG 100,000 and utility 50,000 gives a net
        // of 1,150,000.
        var netoMonto = ocultarGgUt ? subtotalMonto : (subtotalMonto + ggMonto + utMonto);
        // VAT is a fixed 19% of the net. Continuing the example, 1,150,000 gives 218,500 VAT and a
        // final total of 1,368,500.
        var ivaMonto = netoMonto * 0.19m;
        var totalFinalMonto = netoMonto + ivaMonto;

        // Formato de montos: en pesos sin decimales, en UF con 3 decimales
        Func<decimal, string> FmtMoney = (val) =>
        {
            // Pesos are rounded through Money.Round and printed with group separators and no
            // decimals, after a $ prefix. Neither branch passes a culture, so separators here come
            // from the thread's current culture.
            if (!muestraUf)
            {
                return $"$ {Money.Round(val):N0}";
            }
            // En UF: mostrar 3 decimales
            return $"{val:N3} UF";
        };

        Func<decimal, string> FmtQty = (qty) =>
        {
            // Whole quantities print with no decimals; others keep up to two, with trailing zeros
            // dropped, in es-CL format. Example: 12 gives 12, 2.50 gives 2,5, and 1234.567 gives
            // 1.234,57.
            return qty % 1 == 0 ? qty.ToString("N0", culture) : qty.ToString("#,##0.##", culture);
        };

        // Ejecución de renderizado por plantilla
        Document.Create(container =>
        {
            // One page template covers the whole document. QuestPDF repeats its header and footer
            // on every generated page and flows the content over as many pages as the table needs.
            container.Page(page =>
            {
                // US Letter with 14 mm margins. The base text style set here applies wherever a
                // layout does not override size or color.
                page.Size(PageSizes.Letter);
                page.Margin(14, Unit.Millimetre);
                page.DefaultTextStyle(x => x.FontSize(8.5f).FontColor("#1A2332").FontFamily("Segoe UI"));

                // Dispatches on the template option: 2 picks the WBS layout, 3 the minimal layout.
                // Every other value falls back to the classic layout, including the 1 substituted
                // for zero or negative options and any number above 3.
                if (templateOpt == 2)
                {
                    // All three render methods share one parameter list, so a new shared value has
                    // to be added to each signature and to each of these calls.
                    RenderOption2Wbs(page, ctx, offer, project, date, folio, logoBytes, companyName, companyAddress, companyPhone, companyEmail, currencyLabel, muestraUf, valorUf, culture, offerRows, chapterTotals, subtotalMonto, ggMonto, utMonto, netoMonto, ivaMonto, totalFinalMonto, ocultarGgUt, FmtMoney, FmtQty);
                }
                else if (templateOpt == 3)
                {
                    RenderOption3Zensaren(page, ctx, offer, project, date, folio, logoBytes, companyName, companyAddress, companyPhone, companyEmail, currencyLabel, muestraUf, valorUf, culture, offerRows, chapterTotals, subtotalMonto, ggMonto, utMonto, netoMonto, ivaMonto, totalFinalMonto, ocultarGgUt, FmtMoney, FmtQty);
                }
                else
                {
                    RenderOption1Classic(page, ctx, offer, project, date, folio, logoBytes, companyName, companyAddress, companyPhone, companyEmail, currencyLabel, muestraUf, valorUf, culture, offerRows, chapterTotals, subtotalMonto, ggMonto, utMonto, netoMonto, ivaMonto, totalFinalMonto, ocultarGgUt, FmtMoney, FmtQty);
                }

                // Added after the chosen layout, so every template gets the same centered
                // page-X-of-Y footer, filled in by QuestPDF's current-page and total-pages
                // counters.
                page.Footer().AlignCenter().Text(x =>
                {
                    x.Span("Página ").FontSize(7.5f).FontColor("#5A6472");
                    x.CurrentPageNumber().FontSize(7.5f).FontColor("#5A6472");
                    x.Span(" de ").FontSize(7.5f).FontColor("#5A6472");
                    x.TotalPages().FontSize(7.5f).FontColor("#5A6472");
                });
            });
        }).GeneratePdf(path);
    }

    // =========================================================================================
    // OPCIÓN 1: CLÁSICO (CORPORATIVO DETALLADO CON ENCABEZADO DE DATOS CLIENTES PREMIUM)
    // =========================================================================================
    private static void RenderOption1Classic(
        PageDescriptor page,
        ExportProjectContext ctx,
        OfferPdfSettings offer,
        ProjectInfoRow project,
        DateTime date,
        string folio,
        byte[]? logoBytes,
        string companyName,
        string companyAddress,
        string companyPhone,
        string companyEmail,
        string currencyLabel,
        bool muestraUf,
        decimal valorUf,
        CultureInfo culture,
        IReadOnlyList<OfferClienteRow> offerRows,
        Dictionary<string, decimal> chapterTotals,
        decimal subtotalMonto,
        decimal ggMonto,
        decimal utMonto,
        decimal netoMonto,
        decimal ivaMonto,
        decimal totalFinalMonto,
        bool ocultarGgUt,
        Func<decimal, string> FmtMoney,
        Func<decimal, string> FmtQty)
    {
        // --- CABECERA CORPORATIVA (Con QuestPDF) ---
        page.Header().Column(col =>
        {
            // 1. Fila Superior: Logo
            col.Item().Row(r =>
            {
                // The logo is fitted into a 160 by 42 point box with its aspect ratio kept.
                // Without a logo, the company name prints large in the same spot.
                r.RelativeItem().AlignLeft().Column(c =>
                {
                    if (logoBytes != null)
                    {
                        c.Item().Height(42f).Width(160f).Image(logoBytes).FitArea();
                    }
                    else
                    {
                        c.Item().Text(companyName).FontSize(13).Bold().FontColor("#004B87");
                    }
                });
            });

            // Padded empty items serve as vertical spacers between the header blocks.
            col.Item().PaddingTop(4f);

            // 2. Bloque con los datos de la empresa y los datos del cliente
            col.Item().Border(1f).BorderColor("#004B87").Row(box =>
            {
                // Left half of the bordered box lists the contractor. Each contact line is added
                // only when non-empty, so a missing phone leaves no dangling FONO label.
                box.RelativeItem(3f).BorderRight(1f).BorderColor("#004B87").PaddingHorizontal(8f).PaddingVertical(5f).Column(emp =>
                {
                    emp.Item().Text(companyName).FontSize(8.5f).Bold();
                    if (!string.IsNullOrWhiteSpace(companyAddress))
                    {
                        emp.Item().Text(companyAddress).FontSize(8f);
                    }
                    if (!string.IsNullOrWhiteSpace(companyPhone))
                    {
                        emp.Item().Text("FONO: " + companyPhone).FontSize(8f);
                    }
                    if (!string.IsNullOrWhiteSpace(companyEmail))
                    {
                        emp.Item().Text(companyEmail).FontSize(8.5f).FontColor("#004B87");
                    }
                });

                // Right half takes the same relative width and holds a shaded caption bar above
                // the client detail lines.
                box.RelativeItem(3f).Column(t =>
                {
                    t.Item().Background("#E2E8F0").BorderBottom(0.5f).BorderColor("#CBD5E1").PaddingVertical(2f).AlignCenter()
                     .Text("DATOS CLIENTES").FontSize(8.5f).Bold();

                    t.Item().PaddingHorizontal(8f).PaddingVertical(3f).Column(det =>
                    {
                        // The client company falls back to the context's client name, then a
                        // placeholder. The person name falls back to the same client name, so with
                        // both recipient fields blank the client name appears on both lines.
                        var rClientName = !string.IsNullOrWhiteSpace(offer.RecipientCompany) ? offer.RecipientCompany : (!string.IsNullOrWhiteSpace(ctx.ClientName) ? ctx.ClientName : "Cliente sin nombre");
                        var rPersonName = !string.IsNullOrWhiteSpace(offer.RecipientName) ? offer.RecipientName : (!string.IsNullOrWhiteSpace(ctx.ClientName) ? ctx.ClientName : "Presente");

                        // Adds one label and value line with an 80-point label column. boldVal
                        // highlights the value, which only the folio line uses.
                        void AddClientInfoRow(string label, string value, bool boldVal = false)
                        {
                            det.Item().BorderBottom(0.3f).BorderColor("#E2E8F0").PaddingVertical(1f).Row(ir =>
                            {
                                ir.ConstantItem(80f).Text(label).FontSize(8f).Bold();
                                var vt = ir.RelativeItem().Text(value).FontSize(8f);
                                if (boldVal)
                                {
                                    vt.Bold().FontColor("#004B87");
                                }
                            });
                        }

                        AddClientInfoRow("Mandante", rClientName);
                        AddClientInfoRow("Nombre", rPersonName);
                        AddClientInfoRow("Carta de Oferta", folio, true);
                    });
                });
            });

            col.Item().PaddingTop(6f);
        });

        // --- CONTENIDO DETALLADO ---
        page.Content().Column(col =>
        {
            // Seven columns: five fixed widths totalling 258 points, plus description and comments
            // sharing the rest five to two. Each row below must emit exactly seven cells, because
            // QuestPDF places cells left to right and wraps to the next row, so a missing or extra
            // cell would shift every later row.
            col.Item().Table(tbl =>
            {
                tbl.ColumnsDefinition(c =>
                {
                    c.ConstantColumn(40f);
                    c.RelativeColumn(5f);
                    c.ConstantColumn(36f);
                    c.ConstantColumn(46f);
                    c.ConstantColumn(64f);
                    c.ConstantColumn(72f);
                    c.RelativeColumn(2f);
                });

                // Encabezado de tabla azul corporativo con mayor refinamiento
                tbl.Header(h =>
                {
                    // QuestPDF repeats these header cells on each page the table spans. Alignment
                    // is decided by the local Cell helper from the title text and the right flag.
                    Cell(h.Cell(), "ITEM");
                    Cell(h.Cell(), "DESCRIPCIÓN");
                    Cell(h.Cell(), "UNIDAD");
                    Cell(h.Cell(), "CANTIDAD T.", right: true);
                    Cell(h.Cell(), $"{currencyLabel} UNIT", right: true);
                    Cell(h.Cell(), $"TOTAL {currencyLabel}", right: true);
                    Cell(h.Cell(), "COMENTARIOS");
                });

                foreach (var row in offerRows)
                {
                    // A title row shows the chapter code and description, then its total in the
                    // total column, with a caption in the comments column.
                    if (row.EsTitulo)
                    {
                        // Looks up the chapter's total from the dictionary built in Export. A code
                        // without an entry, or the empty code, shows zero.
                        var tot = chapterTotals.TryGetValue(row.Item ?? "", out var v) ? v : 0m;
                        // Chapter totals are formatted like the detail row totals rather than
                        // through FmtMoney, so no currency symbol appears in the table body.
                        var totalFmt = muestraUf ? tot.ToString("N3", culture) : Money.Round(tot).ToString("N0", culture);

                        tbl.Cell().Border(0.5f).BorderColor("#CBD5E1").PaddingVertical(2)
                           .PaddingHorizontal(4).AlignCenter().Text(row.Item).FontSize(8).Bold();

                        tbl.Cell().BorderTop(0.5f).BorderBottom(0.5f).BorderColor("#CBD5E1").PaddingVertical(2)
                           .PaddingHorizontal(4).Text(row.Descripcion).FontSize(8).Bold();

                        // Three empty cells fill the unit, quantity and unit price columns to keep
                        // the seven-cell row shape.
                        tbl.Cell().BorderTop(0.5f).BorderBottom(0.5f).BorderColor("#CBD5E1").Text("");
                        tbl.Cell().BorderTop(0.5f).BorderBottom(0.5f).BorderColor("#CBD5E1").Text("");
                        tbl.Cell().BorderTop(0.5f).BorderBottom(0.5f).BorderColor("#CBD5E1").Text("");

                        tbl.Cell().BorderTop(0.5f).BorderBottom(0.5f).BorderColor("#CBD5E1").PaddingVertical(2)
                           .PaddingHorizontal(4).AlignRight().Text(totalFmt).FontSize(8).Bold();

                        tbl.Cell().BorderTop(0.5f).BorderBottom(0.5f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).Text("Subtotal Capítulo").Italic().FontSize(7.5f)
                           .FontColor("#475569");
                    }
                    else
                    {
                        // En UF el precio unitario se deriva del total convertido: Cantidad × PU = Total
                        var pu = muestraUf
                            ? (row.Cantidad > 0 ? PriceConversion.ClpToUf(row.TotalUf, valorUf) / row.Cantidad : 0m)
                            : (row.Cantidad > 0 ? (row.TotalUf / row.Cantidad) : 0m);

                        // The row total in display currency, converted the same way as the unit
                        // price so that quantity times unit price matches it. Example: quantity 4
                        // and a converted total of 10 give a unit price of 2.500. A zero or
                        // negative quantity prints a unit price of zero.
                        var total = muestraUf ? PriceConversion.ClpToUf(row.TotalUf, valorUf) : row.TotalUf;

                        // In this layout the item cell stays blank on detail rows; only chapter
                        // rows show a code.
                        tbl.Cell().BorderBottom(0.3f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).AlignCenter().Text("");

                        tbl.Cell().BorderBottom(0.3f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingLeft(6).Text(row.Descripcion).FontSize(7.5f);

                        tbl.Cell().BorderBottom(0.3f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).AlignCenter().Text(row.Unidad).FontSize(7.5f);

                        tbl.Cell().BorderBottom(0.3f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).AlignRight().Text(FmtQty(row.Cantidad)).FontSize(7.5f);

                        tbl.Cell().BorderBottom(0.3f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).AlignRight().Text(muestraUf ? pu.ToString("N3", culture) : Money.Round(pu).ToString("N0", culture)).FontSize(7.5f);

                        tbl.Cell().BorderBottom(0.3f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).AlignRight().Text(muestraUf ? total.ToString("N3", culture) : Money.Round(total).ToString("N0", culture)).FontSize(7.5f);

                        tbl.Cell().BorderBottom(0.3f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).Text(row.Observaciones).FontSize(7.5f);
                    }
                }
            });

            // Cuadro de resumen financiero comercial corporativo
            col.Item().PaddingTop(6f).Row(rTot =>
            {
                // The conditions box takes three sevenths of the width and the totals box four
                // sevenths, with an 8-point fixed gap between them.
                rTot.RelativeItem(3f).Border(0.6f).BorderColor("#004B87").Column(cc =>
                {
                    cc.Item().Background("#004B87").PaddingVertical(2.5f).PaddingHorizontal(4).AlignCenter()
                       .Text("Condiciones Comerciales").FontSize(8).Bold().FontColor(Colors.White);

                    cc.Item().Padding(4).Column(det =>
                    {
                        // The validity line appears only when the number of days is positive.
                        if (offer.ValidityDays > 0)
                        {
                            det.Item().Text($"• Validez de la oferta: {offer.ValidityDays} días corridos.").FontSize(7.5f);
                        }
                        // A custom conditions text replaces the default exclusion line completely.
                        // The single default line is printed only when that text is blank.
                        if (!string.IsNullOrWhiteSpace(offer.CommercialConditionsText))
                        {
                            det.Item().Text(offer.CommercialConditionsText!).FontSize(7.5f);
                        }
                        else
                        {
                            det.Item().Text("• Oferta no incluye obras civiles ni derechos municipales.").FontSize(7.5f);
                        }
                    });
                });

                rTot.ConstantItem(8f);

                // A two-column table, label and amount at three to two, so each pair of cells
                // forms one totals line.
                rTot.RelativeItem(4f).Border(0.6f).BorderColor("#004B87").Table(tot =>
                {
                    tot.ColumnsDefinition(c =>
                    {
                        c.RelativeColumn(3f);
                        c.RelativeColumn(2f);
                    });

                    // Emits two cells, the label and the FmtMoney amount, which the two-column
                    // table places as one row. An optional background is applied to both cells so
                    // the row reads as one band.
                    void AddTotalRow(string label, decimal amount, bool bold = false, string? bg = null, string? textColor = null, float fontSize = 8f)
                    {
                        var cell = tot.Cell();
                        if (bg != null) cell = cell.Background(bg);
                        var labelBox = cell.PaddingVertical(2.0f).PaddingHorizontal(6f);

                        var cell2 = tot.Cell();
                        if (bg != null) cell2 = cell2.Background(bg);
                        var valueBox = cell2.PaddingVertical(2.0f).PaddingHorizontal(6f).AlignRight();

                        var tl = labelBox.Text(label).FontSize(fontSize);
                        var tv = valueBox.Text(FmtMoney(amount)).FontSize(fontSize);

                        if (bold) { tl.Bold(); tv.Bold(); }
                        if (textColor != null) { tl.FontColor(textColor); tv.FontColor(textColor); }
                    }

                    // The subtotal, GG and utility lines appear only when GG and utility are not
                    // hidden, and GG and utility each only when positive. Net, VAT and the final
                    // total always appear.
                    if (!ocultarGgUt)
                    {
                        AddTotalRow("Subtotal", subtotalMonto, bold: true);
                        if (ggMonto > 0) AddTotalRow("Gastos Generales", ggMonto);
                        if (utMonto > 0) AddTotalRow("Utilidad", utMonto);
                    }

                    AddTotalRow($"TOTAL PRESUPUESTO NETO {currencyLabel}", netoMonto, bold: true, bg: "#EDF2F7", textColor: "#004B87");
                    AddTotalRow("IVA (19%)", ivaMonto, fontSize: 7.5f);
                    AddTotalRow($"TOTAL PRESUPUESTO {currencyLabel}", totalFinalMonto, bold: true, bg: "#004B87", textColor: Colors.White, fontSize: 8.5f);
                });
            });

            // The signatures are appended after the totals inside the content column, so they move
            // to the next page when the totals end near the bottom.
            RenderClassicSignatures(col, offer, project, companyName, "#475569");

            // Header cell styling: right-aligned when asked, centered for the exact titles ITEM
            // and UNIDAD, left-aligned otherwise. Renaming those two titles therefore changes
            // their alignment.
            static void Cell(IContainer cell, string title, bool right = false)
            {
                var c = cell.Background("#004B87").BorderBottom(1f).BorderColor("#0A2540")
                    .PaddingVertical(3.5f).PaddingHorizontal(4);

                if (right)
                {
                    c.AlignRight().Text(title).FontSize(8).Bold().FontColor(Colors.White);
                }
                else if (title == "ITEM" || title == "UNIDAD")
                {
                    c.AlignCenter().Text(title).FontSize(8).Bold().FontColor(Colors.White);
                }
                else
                {
                    c.AlignLeft().Text(title).FontSize(8).Bold().FontColor(Colors.White);
                }
            }
        });
    }

    // =========================================================================================
    // OPCIÓN 2: ESTRUCTURA WBS POR CAPÍTULOS (INDUSTRIAL CON QUBI-COSTS)
    // =========================================================================================
    private static void RenderOption2Wbs(
        PageDescriptor page,
        ExportProjectContext ctx,
        OfferPdfSettings offer,
        ProjectInfoRow project,
        DateTime date,
        string folio,
        byte[]? logoBytes,
        string companyName,
        string companyAddress,
        string companyPhone,
        string companyEmail,
        string currencyLabel,
        bool muestraUf,
        decimal valorUf,
        CultureInfo culture,
        IReadOnlyList<OfferClienteRow> offerRows,
        Dictionary<string, decimal> chapterTotals,
        decimal subtotalMonto,
        decimal ggMonto,
        decimal utMonto,
        decimal netoMonto,
        decimal ivaMonto,
        decimal totalFinalMonto,
        bool ocultarGgUt,
        Func<decimal, string> FmtMoney,
        Func<decimal, string> FmtQty)
    {
        // --- CABECERA WBS (Proyecto, Mandante, Oferta y Fecha) ---
        page.Header().Column(col =>
        {
            // A shaded, bordered header box: company identity on the left and the offer reference
            // block on the right, split three to two.
            col.Item().Border(1).BorderColor("#CBD5E1").Background("#F8FAFC").Padding(8)
                .Row(r =>
                {
                    r.RelativeItem(3).Column(c =>
                    {
                        // Without a logo the company name prints large here and again in the
                        // smaller line just below.
                        if (logoBytes != null)
                        {
                            c.Item().Height(36f).Width(140f).Image(logoBytes).FitArea();
                        }
                        else
                        {
                            c.Item().Text(companyName).FontSize(12).Bold().FontColor("#004B87");
                        }
                        c.Item().Text(companyName).FontSize(8.5f).Bold();
                        // Address and phone are joined with a fixed separator and the Fono label,
                        // even when either is empty.
                        c.Item().Text(companyAddress + " · Fono: " + companyPhone).FontSize(7.5f).FontColor("#475569");
                    });

                    r.RelativeItem(2).AlignRight().Column(c =>
                    {
                        c.Item().Text("RESUMEN ITEMIZADO (WBS)").FontSize(9.5f).Bold().FontColor("#004B87");
                        // Project title and client name come straight from the context, without
                        // the recipient fallbacks the classic layout applies.
                        c.Item().Text(t => { t.Span("Proyecto: ").FontSize(8).Bold(); t.Span(ctx.ProjectTitle).FontSize(8); });
                        c.Item().Text(t => { t.Span("Mandante: ").FontSize(8).Bold(); t.Span(ctx.ClientName).FontSize(8); });
                        c.Item().Text(t =>
                        {
                            t.Span("Oferta N°: ").FontSize(8).Bold();
                            t.Span(folio).FontSize(8).Bold().FontColor("#004B87");
                        });
                        c.Item().Text(t =>
                        {
                            t.Span("Fecha: ").FontSize(7.5f);
                            // The date prints as day-month-year with dashes.
                            t.Span(date.ToString("dd-MM-yyyy")).FontSize(7.5f);
                        });
                    });
                });

            col.Item().PaddingTop(6f);
        });

        // --- CONTENIDO DETALLADO ---
        page.Content().Column(col =>
        {
            // Same seven-cell row shape as the classic table, with a slightly wider first column
            // for the WBS code.
            col.Item().Table(tbl =>
            {
                tbl.ColumnsDefinition(c =>
                {
                    c.ConstantColumn(44f);
                    c.RelativeColumn(5f);
                    c.ConstantColumn(36f);
                    c.ConstantColumn(46f);
                    c.ConstantColumn(64f);
                    c.ConstantColumn(72f);
                    c.RelativeColumn(2f);
                });

                tbl.Header(h =>
                {
                    // The alignment flag is passed positionally here. Titles WBS and UND are
                    // centered by the local helper.
                    Cell(h.Cell(), "WBS", false);
                    Cell(h.Cell(), "DESCRIPCIÓN DE PARTIDA", false);
                    Cell(h.Cell(), "UND", false);
                    Cell(h.Cell(), "CANT.", true);
                    Cell(h.Cell(), $"P. UNIT ({currencyLabel})", true);
                    Cell(h.Cell(), $"VALOR ({currencyLabel})", true);
                    Cell(h.Cell(), "NOTAS TÉCNICAS", false);
                });

                foreach (var row in offerRows)
                {
                    if (row.EsTitulo)
                    {
                        // The chapter total comes from the Export dictionary, and a missing key
                        // shows zero.
                        var tot = chapterTotals.TryGetValue(row.Item ?? "", out var v) ? v : 0m;
                        // Chapter rows get a tinted background, with a thick left accent on the
                        // code cell.
                        tbl.Cell().Background("#EBF2FB").BorderLeft(3f).BorderColor("#004B87").BorderBottom(0.5f).BorderColor("#CBD5E1")
                           .PaddingVertical(2.5f).PaddingHorizontal(4).AlignCenter().Text(row.Item).FontSize(8.5f).Bold().FontColor("#004B87");

                        tbl.Cell().Background("#EBF2FB").BorderBottom(0.5f).BorderColor("#CBD5E1").PaddingVertical(2.5f)
                           .PaddingHorizontal(4).Text(row.Descripcion).FontSize(8.5f).Bold().FontColor("#004B87");

                        tbl.Cell().Background("#EBF2FB").BorderBottom(0.5f).BorderColor("#CBD5E1").Text("");
                        tbl.Cell().Background("#EBF2FB").BorderBottom(0.5f).BorderColor("#CBD5E1").Text("");
                        tbl.Cell().Background("#EBF2FB").BorderBottom(0.5f).BorderColor("#CBD5E1").Text("");

                        // Unlike the classic table, chapter totals here go through FmtMoney, so
                        // they carry the currency symbol or UF suffix.
                        tbl.Cell().Background("#EBF2FB").BorderBottom(0.5f).BorderColor("#CBD5E1")
                           .PaddingVertical(2.5f).PaddingHorizontal(4).AlignRight().Text($"{FmtMoney(tot)}").FontSize(8.5f).Bold().FontColor("#004B87");

                        tbl.Cell().Background("#EBF2FB").BorderBottom(0.5f).BorderColor("#CBD5E1")
                           .PaddingVertical(2.5f).PaddingHorizontal(4).Text("Subtotal WBS").FontSize(7.5f)
                           .FontColor("#475569");
                    }
                    else
                    {
                        // In UF mode the unit price is the converted total divided by the
                        // quantity; a zero or negative quantity gives zero.
                        var pu = muestraUf
                            ? (row.Cantidad > 0 ? PriceConversion.ClpToUf(row.TotalUf, valorUf) / row.Cantidad : 0m)
                            : (row.Cantidad > 0 ? (row.TotalUf / row.Cantidad) : 0m);

                        var total = muestraUf ? PriceConversion.ClpToUf(row.TotalUf, valorUf) : row.TotalUf;

                        // This layout prints the item code on detail rows as well as on chapter
                        // rows.
                        tbl.Cell().BorderBottom(0.3f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).AlignCenter().Text(row.Item).FontSize(7.5f);

                        tbl.Cell().BorderBottom(0.3f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingLeft(8).Text(row.Descripcion).FontSize(7.5f);

                        tbl.Cell().BorderBottom(0.3f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).AlignCenter().Text(row.Unidad).FontSize(7.5f);

                        tbl.Cell().BorderBottom(0.3f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).AlignRight().Text(FmtQty(row.Cantidad)).FontSize(7.5f);

                        tbl.Cell().BorderBottom(0.3f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).AlignRight().Text(muestraUf ? pu.ToString("N3", culture) : Money.Round(pu).ToString("N0", culture)).FontSize(7.5f);

                        tbl.Cell().BorderBottom(0.3f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).AlignRight().Text(muestraUf ? total.ToString("N3", culture) : Money.Round(total).ToString("N0", culture)).FontSize(7.5f);

                        tbl.Cell().BorderBottom(0.3f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).Text(row.Observaciones).FontSize(7.5f);
                    }
                }
            });

            // Resumen FinancieroWBS
            col.Item().PaddingTop(8).AlignRight().Width(300).Border(1).BorderColor("#004B87").Column(tot =>
            {
                // A 300-point box aligned right. The caption bar sits above the totals lines that
                // AddTotalRow adds.
                tot.Item().Background("#004B87").Padding(4).AlignCenter()
                   .Text("ESTRUCTURA DE CIERRE COMERCIAL").FontSize(8.5f).Bold().FontColor(Colors.White);

                // Each call adds one Row item with the label and the FmtMoney amount split three
                // to two. The optional background and text color apply to both halves.
                void AddTotalRow(string label, decimal amount, bool bold = false, string? bg = null, string? textColor = null)
                {
                    tot.Item().Row(r =>
                    {
                        var c1 = r.RelativeItem(3);
                        if (bg != null) c1 = c1.Background(bg);
                        var t1 = c1.PaddingVertical(2.5f).PaddingHorizontal(6).Text(label).FontSize(8);

                        var c2 = r.RelativeItem(2);
                        if (bg != null) c2 = c2.Background(bg);
                        var t2 = c2.PaddingVertical(2.5f).PaddingHorizontal(6).AlignRight().Text(FmtMoney(amount)).FontSize(8);

                        if (bold) { t1.Bold(); t2.Bold(); }
                        if (textColor != null) { t1.FontColor(textColor); t2.FontColor(textColor); }
                    });
                }

                // Same visibility rules as the classic box: breakdown lines only when not hidden,
                // GG and utility only when positive.
                if (!ocultarGgUt)
                {
                    AddTotalRow("Costo Directo Itemizado", subtotalMonto, bold: true);
                    if (ggMonto > 0) AddTotalRow("Gastos Generales Obra", ggMonto);
                    if (utMonto > 0) AddTotalRow("Margen Utilidad", utMonto);
                }

                AddTotalRow($"SUBTOTAL NETO {currencyLabel}", netoMonto, bold: true, bg: "#EBF2FB", textColor: "#004B87");
                AddTotalRow("Impuesto al Valor Agregado (IVA 19%)", ivaMonto);
                AddTotalRow($"MONTO TOTAL PROPUESTA ({currencyLabel})", totalFinalMonto, bold: true, bg: "#004B87", textColor: Colors.White);
            });

            // The same signature block as the classic layout, placed after the totals.
            RenderClassicSignatures(col, offer, project, companyName, "#475569");

            // Header cell styling for this layout: centered for the exact titles WBS and UND,
            // right-aligned when flagged, left-aligned otherwise.
            static void Cell(IContainer cell, string title, bool right = false)
            {
                var c = cell.Background("#004B87").BorderBottom(1.5f).BorderColor("#0B2442")
                    .PaddingVertical(3f).PaddingHorizontal(4);

                if (right)
                {
                    c.AlignRight().Text(title).FontSize(8).Bold().FontColor(Colors.White);
                }
                else if (title == "WBS" || title == "UND")
                {
                    c.AlignCenter().Text(title).FontSize(8).Bold().FontColor(Colors.White);
                }
                else
                {
                    c.AlignLeft().Text(title).FontSize(8).Bold().FontColor(Colors.White);
                }
            }
        });
    }

    // =========================================================================================
    // OPCIÓN 3: INFORME COMERCIAL MINIMALISTA (ESTILO ZENSAREN)
    // =========================================================================================
    private static void RenderOption3Zensaren(
        PageDescriptor page,
        ExportProjectContext ctx,
        OfferPdfSettings offer,
        ProjectInfoRow project,
        DateTime date,
        string folio,
        byte[]? logoBytes,
        string companyName,
        string companyAddress,
        string companyPhone,
        string companyEmail,
        string currencyLabel,
        bool muestraUf,
        decimal valorUf,
        CultureInfo culture,
        IReadOnlyList<OfferClienteRow> offerRows,
        Dictionary<string, decimal> chapterTotals,
        decimal subtotalMonto,
        decimal ggMonto,
        decimal utMonto,
        decimal netoMonto,
        decimal ivaMonto,
        decimal totalFinalMonto,
        bool ocultarGgUt,
        Func<decimal, string> FmtMoney,
        Func<decimal, string> FmtQty)
    {
        // --- CABECERA MINIMALISTA CORPORATIVA PROPUESTA ---
        page.Header().Column(col =>
        {
            // A dark full-width band with the company name on the left and a highlighted caption
            // badge on the right.
            col.Item().Background("#1E293B").PaddingHorizontal(10).PaddingVertical(6).Row(r =>
            {
                r.RelativeItem(1).Column(c =>
                {
                    // The company name is forced to upper case with invariant rules. The line
                    // below is fixed text, shown the same for every company.
                    c.Item().Text(companyName.ToUpperInvariant()).FontSize(11).Bold().FontColor(Colors.White);
                    c.Item().Text("INGENIERÍA & CONSTRUCCIÓN ELÉCTRICA").FontSize(7).FontColor("#94A3B8");
                });

                r.RelativeItem(1).AlignRight().PaddingTop(2).Background("#FEF3C7").PaddingHorizontal(8).PaddingVertical(2)
                 .Text("RESUMEN DE PROPUESTA").FontSize(8.5f).Bold().FontColor("#78350F");
            });

            // Project and client come straight from the context on the left; folio and issue date
            // sit on the right.
            col.Item().PaddingVertical(4).Row(r =>
            {
                r.RelativeItem(1).Column(c =>
                {
                    c.Item().Text(t =>
                    {
                        t.Span("PROYECTO: ").FontSize(8).Bold().FontColor("#1E293B");
                        t.Span(ctx.ProjectTitle).FontSize(8);
                    });
                    c.Item().Text(t =>
                    {
                        t.Span("CLIENTE: ").FontSize(8).Bold().FontColor("#1E293B");
                        t.Span(ctx.ClientName).FontSize(8);
                    });
                });

                r.RelativeItem(1).AlignRight().Column(c =>
                {
                    c.Item().Text(t =>
                    {
                        t.Span("REF / FOLIO: ").FontSize(8).Bold().FontColor("#D97706");
                        t.Span(folio).FontSize(8).Bold();
                    });
                    c.Item().Text(t =>
                    {
                        t.Span("EMISIÓN: ").FontSize(7.5f).FontColor("#64748B");
                        // The issue date prints as year-month-day with dashes, unlike the
                        // day-first format of the WBS layout.
                        t.Span(date.ToString("yyyy-MM-dd")).FontSize(7.5f);
                    });
                });
            });
            // A one-point tinted rule separates the header from the table.
            col.Item().Height(1f).Background("#CBD5E1");
            col.Item().PaddingTop(4f);
        });

        // --- CONTENIDO DETALLADO MINIMALISTA ---
        page.Content().Column(col =>
        {
            // Same seven-cell row shape as the other layouts, with a first column 42 points wide.
            col.Item().Table(tbl =>
            {
                tbl.ColumnsDefinition(c =>
                {
                    c.ConstantColumn(42f);
                    c.RelativeColumn(5f);
                    c.ConstantColumn(36f);
                    c.ConstantColumn(46f);
                    c.ConstantColumn(64f);
                    c.ConstantColumn(72f);
                    c.RelativeColumn(2f);
                });

                tbl.Header(h =>
                {
                    Cell(h.Cell(), "ÍTEM");
                    Cell(h.Cell(), "PARTIDA / ESPECIFICACIÓN");
                    Cell(h.Cell(), "U.M.");
                    Cell(h.Cell(), "CANT.", right: true);
                    Cell(h.Cell(), $"P. UNIT ({currencyLabel})", right: true);
                    Cell(h.Cell(), $"TOTAL ({currencyLabel})", right: true);
                    Cell(h.Cell(), "NOTAS");
                });

                // Counts detail rows across the whole table for zebra striping. Chapter rows do
                // not advance it and it is never reset, so the stripes continue across chapters.
                int lineCount = 0;
                foreach (var row in offerRows)
                {
                    if (row.EsTitulo)
                    {
                        var tot = chapterTotals.TryGetValue(row.Item ?? "", out var v) ? v : 0m;
                        // The chapter code sits in an amber badge inside the chapter row.
                        tbl.Cell().Background("#F1F5F9").BorderBottom(0.5f).BorderColor("#CBD5E1").PaddingVertical(2)
                           .PaddingHorizontal(3).AlignCenter().Background("#FEF3C7").PaddingVertical(1).Text(row.Item).FontSize(8).Bold().FontColor("#78350F");

                        // Chapter descriptions are shown in invariant upper case.
                        tbl.Cell().Background("#F1F5F9").BorderBottom(0.5f).BorderColor("#CBD5E1").PaddingVertical(2)
                           .PaddingHorizontal(4).Text(row.Descripcion.ToUpperInvariant()).FontSize(8).Bold().FontColor("#1E293B");

                        tbl.Cell().Background("#F1F5F9").BorderBottom(0.5f).BorderColor("#CBD5E1").Text("");
                        tbl.Cell().Background("#F1F5F9").BorderBottom(0.5f).BorderColor("#CBD5E1").Text("");
                        tbl.Cell().Background("#F1F5F9").BorderBottom(0.5f).BorderColor("#CBD5E1").Text("");

                        // Chapter totals go through FmtMoney, so they carry the currency symbol or
                        // UF suffix.
                        tbl.Cell().Background("#F1F5F9").BorderBottom(0.5f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).AlignRight().Text(FmtMoney(tot)).FontSize(8).Bold().FontColor("#D97706");

                        tbl.Cell().Background("#F1F5F9").BorderBottom(0.5f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).Text("Subtotal").FontSize(7.5f)
                           .FontColor("#64748B");
                    }
                    else
                    {
                        // The first detail row gets count 1 and a white background; the second
                        // gets the tinted one, and so on.
                        lineCount++;
                        var bg = lineCount % 2 == 0 ? "#F8FAFC" : "#FFFFFF";

                        // In UF mode the unit price is the converted total divided by the
                        // quantity; a zero or negative quantity gives zero.
                        var pu = muestraUf
                            ? (row.Cantidad > 0 ? PriceConversion.ClpToUf(row.TotalUf, valorUf) / row.Cantidad : 0m)
                            : (row.Cantidad > 0 ? (row.TotalUf / row.Cantidad) : 0m);

                        var total = muestraUf ? PriceConversion.ClpToUf(row.TotalUf, valorUf) : row.TotalUf;

                        tbl.Cell().Background(bg).BorderBottom(0.3f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).AlignCenter().Text(row.Item).FontSize(7.5f);

                        tbl.Cell().Background(bg).BorderBottom(0.3f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).Text(row.Descripcion).FontSize(7.5f);

                        tbl.Cell().Background(bg).BorderBottom(0.3f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).AlignCenter().Text(row.Unidad).FontSize(7.5f);

                        tbl.Cell().Background(bg).BorderBottom(0.3f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).AlignRight().Text(FmtQty(row.Cantidad)).FontSize(7.5f);

                        tbl.Cell().Background(bg).BorderBottom(0.3f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).AlignRight().Text(muestraUf ? pu.ToString("N3", culture) : Money.Round(pu).ToString("N0", culture)).FontSize(7.5f);

                        tbl.Cell().Background(bg).BorderBottom(0.3f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).AlignRight().Text(muestraUf ? total.ToString("N3", culture) : Money.Round(total).ToString("N0", culture)).FontSize(7.5f);

                        tbl.Cell().Background(bg).BorderBottom(0.3f).BorderColor("#CBD5E1")
                           .PaddingVertical(2).PaddingHorizontal(4).Text(row.Observaciones).FontSize(7.5f);
                    }
                }
            });

            // Cuadro Financiero MINIMALISTA
            col.Item().PaddingTop(8).AlignRight().Width(280f).Border(0.8f).BorderColor("#CBD5E1").BorderLeft(3.5f).BorderColor("#D97706").Column(tot =>
            {
                // Each call adds one Row item with the label and the FmtMoney amount split three
                // to two. The optional background and text color apply to both halves.
                void AddTotalRow(string label, decimal amount, bool bold = false, string? bg = null, string? textColor = null)
                {
                    tot.Item().Row(r =>
                    {
                        var c1 = r.RelativeItem(3);
                        if (bg != null) c1 = c1.Background(bg);
                        var t1 = c1.PaddingVertical(2.5f).PaddingHorizontal(6).Text(label).FontSize(8);

                        var c2 = r.RelativeItem(2);
                        if (bg != null) c2 = c2.Background(bg);
                        var t2 = c2.PaddingVertical(2.5f).PaddingHorizontal(6).AlignRight().Text(FmtMoney(amount)).FontSize(8);

                        if (bold) { t1.Bold(); t2.Bold(); }
                        if (textColor != null) { t1.FontColor(textColor); t2.FontColor(textColor); }
                    });
                }

                // Same visibility rules as the other layouts: breakdown lines only when not
                // hidden, GG and utility only when positive.
                if (!ocultarGgUt)
                {
                    AddTotalRow("Subtotal Venta", subtotalMonto, bold: true);
                    if (ggMonto > 0) AddTotalRow("Gastos Generales", ggMonto);
                    if (utMonto > 0) AddTotalRow("Utilidad", utMonto);
                }

                AddTotalRow($"TOTAL NETO ({currencyLabel})", netoMonto, bold: true, bg: "#F1F5F9", textColor: "#1E293B");
                AddTotalRow("IVA (19%)", ivaMonto);
                AddTotalRow($"PRECIO FINAL ({currencyLabel})", totalFinalMonto, bold: true, bg: "#1E293B", textColor: Colors.White);
            });

            // Shared signature block, drawn with this layout's own muted text color.
            RenderClassicSignatures(col, offer, project, companyName, "#64748B");

            // Header cell styling for this layout: centered for the exact titles ÍTEM and U.M.,
            // right-aligned when flagged, left-aligned otherwise.
            static void Cell(IContainer cell, string title, bool right = false)
            {
                var c = cell.Background("#1E293B").BorderBottom(2f).BorderColor("#D97706")
                    .PaddingVertical(3).PaddingHorizontal(4);

                if (right)
                {
                    c.AlignRight().Text(title).FontSize(8).Bold().FontColor(Colors.White);
                }
                else if (title == "ÍTEM" || title == "U.M.")
                {
                    c.AlignCenter().Text(title).FontSize(8).Bold().FontColor(Colors.White);
                }
                else
                {
                    c.AlignLeft().Text(title).FontSize(8).Bold().FontColor(Colors.White);
                }
            }
        });
    }

    // Firmas de aceptación: a la izquierda el responsable de la oferta, a la derecha el bloque que firma el cliente
    private static void RenderClassicSignatures(ColumnDescriptor col, OfferPdfSettings offer, ProjectInfoRow project, string companyName, string cMuted)
    {
        // One row with two equal halves, each padded 20 points toward the middle. Each half opens
        // with a 24-point blank area underlined to leave room for a handwritten signature.
        col.Item().PaddingTop(22f).Row(r =>
        {
            // The signer falls back from the offer's signature name to the project user name, then
            // to a fixed title. The role falls back only to a fixed title.
            var signName = !string.IsNullOrWhiteSpace(offer.SignatureName) ? offer.SignatureName : (!string.IsNullOrWhiteSpace(project.UsuarioNombre) ? project.UsuarioNombre : "RESPONSABLE TÉCNICO");
            var signRole = !string.IsNullOrWhiteSpace(offer.SignatureRole) ? offer.SignatureRole : "JEFE DE PROYECTOS";

            // Firma Izquierda: nombre del firmante, cargo y empresa contratista
            r.RelativeItem().PaddingRight(20f).Column(s =>
            {
                // The underline comes from this empty item's bottom border; the captions are
                // centered beneath it.
                s.Item().BorderBottom(0.8f).BorderColor(Colors.Black).Height(24f);
                s.Item().PaddingTop(3f).AlignCenter().Text(signName).Bold().FontSize(8.5f);
                s.Item().AlignCenter().Text(signRole).FontSize(7.5f).FontColor(cMuted);
                s.Item().AlignCenter().Text(companyName).FontSize(7.5f).FontColor(cMuted);
            });

            // Firma Derecha: El bloque original para que lo rellene y firme manuscrito el cliente aceptando
            r.RelativeItem().PaddingLeft(20f).Column(s =>
            {
                // The client half uses only fixed captions, so the client fills in name, ID number
                // and date by hand.
                s.Item().BorderBottom(0.8f).BorderColor(Colors.Black).Height(24f);
                s.Item().PaddingTop(3f).AlignCenter().Text("ACEPTO PRESUPUESTO").Bold().FontSize(8.5f);
                s.Item().AlignCenter().Text("Nombre, Apellidos y Firma del Mandante").FontSize(7.5f).FontColor(cMuted);
                s.Item().AlignCenter().Text("RUT y Fecha:").FontSize(7.5f).FontColor(cMuted);
            });
        });
    }
}
