using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MileTo.Infrastructure;

/// <summary>
/// Renders a project's offer dossier as a single flowing A4 PDF: a cover letter, summary annexes,
/// an item-by-item budget table and an acceptance block. It works from the project context, the
/// budget computed by the injected calculation service, and optional corporate theme and image
/// files.
/// </summary>
public sealed class QuestPdfProjectExporter : IPdfProjectExporter
{
    /// <summary>Respaldo si no hay tema corporativo ni color en oferta (paleta azul profesional).</summary>
    private const string FallbackNavy = "#0B2442";
    /// <summary>
    /// Used for the accent colour whenever the corporate theme is off or has no accent. It fills
    /// the amount headline, the table header bands and the total bars.
    /// </summary>
    private const string FallbackBlue = "#1565C0";

    /// <summary>
    /// Light tint behind the second header band, which holds the execution period and contract
    /// mode.
    /// </summary>
    private const string CLight = "#E8F0FE";
    private const string CText = "#1A2332";
    private const string CMuted = "#5A6472";
    private const string CLine = "#C8D8E8";
    private const string CRowAlt = "#F7F9FC";
    private const string FallbackHead = "#EBF2FB";
    private const string CWhite = "#FFFFFF";
    private const string FallbackAccent = "#2962CC";

    /// <summary>
    /// Called twice per export: once for the full cost breakdown and once for the per-area totals
    /// shown in Annex B.
    /// </summary>
    private readonly IBudgetCalculationService budgetCalculation;
    private readonly ICurrencyConversionService currencyConversion;

    public QuestPdfProjectExporter(IBudgetCalculationService budgetCalculation, ICurrencyConversionService currencyConversion)
    {
        // The services are only stored here; neither is called until Export runs.
        this.budgetCalculation = budgetCalculation;
        this.currencyConversion = currencyConversion;
    }

    /// <summary>Tabla cerrada integrada en el dossier: una fila por ítem del itemizado (TituloSeccion o Partida).</summary>
    private sealed class OfferRow
    {
        /// <summary>
        /// Item code shown in the narrow first column of Annex C; title rows do not print it.
        /// </summary>
        public string Item { get; set; } = "";
        public string Descripcion { get; set; } = "";
        public string Unidad { get; set; } = "";
        public decimal Cantidad { get; set; }
        /// <summary>
        /// Before printing, Export passes this value through PriceConversion.ClpToUf with the
        /// reference UF value.
        /// </summary>
        public decimal TotalUf { get; set; }
        /// <summary>
        /// When true, Annex C prints the row as one bold line spanning all four columns, showing
        /// only the description, and moves to the next row.
        /// </summary>
        public bool EsTitulo { get; set; }
        public string Observaciones { get; set; } = "";
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string SafeText(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();

    /// <summary>
    /// The name the program gives each closing policy (as the new project dialog lists them), printed
    /// as the contract mode.
    /// </summary>
    private static string ClosingPolicyName(ClosingPolicyType policy) => policy switch
    {
        ClosingPolicyType.CostPlusMarkup => "Costo + Markup (motor)",
        ClosingPolicyType.TargetPrice => "Precio Objetivo",
        ClosingPolicyType.LumpSumEpc => "Suma Alzada / EPC",
        ClosingPolicyType.CostPlusFee => "Costo + Fee",
        ClosingPolicyType.UnitPricePure => "Precio Unitario Puro",
        ClosingPolicyType.GainsharePainshare => "Gainshare / Painshare",
        _ => ""
    };

    /// <summary>
    /// Lays out a label/value pair: the label gets a colon appended and a fixed 108-point column,
    /// and the value takes the remaining width. Each pair is padded 6 points from the item above.
    /// </summary>
    private static void SummaryField(QuestPDF.Fluent.ColumnDescriptor col, string label, string value)
    {
        col.Item().PaddingTop(6).Row(row =>
        {
            row.ConstantItem(108).Text(t => t.Span(label + ":").FontSize(8).FontColor(CMuted));
            row.RelativeItem().Text(t => t.Span(value).FontSize(8).FontColor(CText));
        });
    }

    /// <summary>
    /// Computes the budget and every derived amount first, reads the optional images, then builds
    /// the whole document in one Document.Create call and writes it to path. Header and footer
    /// repeat on every page, and the content column flows onto as many pages as it needs.
    /// </summary>
    public void Export(ExportProjectContext ctx, string path)
    {
        // Both guards run before any file system or rendering work, so a bad call leaves nothing
        // on disk.
        if (ctx is null) throw new ArgumentNullException(nameof(ctx));
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Ruta vacía.", nameof(path));
        // The target folder must exist before GeneratePdf writes to path at the end.
        ExportPaths.EnsureFolderOf(path);
        // The QuestPDF licence must be set before Document.Create, so this call must stay ahead of
        // the rendering block.
        QuestPdfBootstrap.EnsureCommunityLicense();

        // Settings are built from the project and then enriched with the project data, so the
        // budget below sees both sources.
        var settings = ExcelCostosBridge.EnrichFromProjectData(BudgetSettings.FromProject(ctx.Project), ctx.Data);
        // The cubicación, APUs, itemizado and change orders all feed this one breakdown, which
        // supplies the fallback net amount, the closing policy and the rows for Annex C.
        var cost = budgetCalculation.CalculateBudget(ctx.Cubicacion, settings, ctx.Apus, ctx.Itemizado, ctx.OrdenesCambio);
        var proj = ctx.Project;
        // A non-positive UF value on the project falls back to the default, so the divisions in
        // the UF conversions below never use zero from this source.
        var valorUf = proj.ValorUfClp > 0m ? proj.ValorUfClp : PriceConversion.DefaultValorUfClp;
        // Picks the first positive amount in this order: the offer's own net amount, the budget's
        // net sale total, then the gross sale total. For example, with no offer amount and a net
        // total of 0, TotalVentaUf is used.
        var netClp = ctx.OfferNetAmountUf > 0m ? ctx.OfferNetAmountUf : (cost.TotalVentaNetoUf > 0m ? cost.TotalVentaNetoUf : cost.TotalVentaUf);
        // Converts the chosen amount with the reference UF value. Every UF figure in the letter,
        // Annex A, the Annex B percentages and the Annex C total line comes from this one value.
        var netUf = PriceConversion.ClpToUf(netClp, valorUf);
        var offer = ctx.OfferSettings;
        var template = ctx.ReportTemplate;
        // An unset offer date (default DateTime) is replaced by today, which also anchors the
        // validity date.
        var date = offer.OfferDate == default ? DateTime.Today : offer.OfferDate;
        // Validity is at least one day. For example, ValidityDays of 0 or -5 gives date plus 1,
        // and 30 gives date plus 30.
        var valid = date.AddDays(Math.Max(1, offer.ValidityDays));
        // Takes the latest material price date, skipping unset dates; with no dated materials it
        // falls back to the offer date.
        var fechaMaxima = ctx.Materiales
            .Where(m => m.FechaPrecio != default)
            .Select(m => m.FechaPrecio)
            .DefaultIfEmpty(date)
            .Max();
        // The folio is built before the hash because the hash takes the folio as an input.
        var folio = QuestPdfCoverComposer.BuildFolio(ctx, date);
        var hash = QuestPdfCoverComposer.BuildHash(ctx, cost, netUf, folio);

        // The Chilean culture formats the UF reference value and the spelled-out letter date,
        // giving '.' as the thousands separator and ',' as the decimal mark.
        var cultureES = CultureInfo.GetCultureInfo("es-CL");
        // Cotización principal en UF aunque la medición haya usado CLP/USD como moneda base.
        var monedaDoc = ctx.Currency;
        var muestraUf = ctx.MuestraUf;
        // The main currency heading is printed in the footer as the base currency.
        var HdrMoneda = monedaDoc.EncabezadoPrincipal;
        var HdrEquivalente = monedaDoc.EncabezadoEquivalenteClp;

        // The row builder receives the same net amount that was converted to netUf, so the item
        // rows and the total line start from one source.
        var offerRows = BuildOfferRows(ctx, cost, netClp);
        // Materialised once, because it is checked with Any() and then enumerated again when Annex
        // B is built.
        var areas = budgetCalculation.GetAreaTotals(ctx.Cubicacion).ToList();

        var ct = ctx.CorporateTheme;
        // useCorp is false whenever the theme is null, so the ct! dereferences below only run when
        // a theme exists and is enabled.
        var useCorp = ct?.Enabled ?? false;
        // Each theme colour is used only when it is non-blank, and it is trimmed; otherwise the
        // matching fallback constant applies.
        var CNavy = useCorp && !string.IsNullOrWhiteSpace(ct!.PrimaryHex) ? ct.PrimaryHex.Trim() : FallbackNavy;
        var CBlue = useCorp && !string.IsNullOrWhiteSpace(ct!.AccentHex) ? ct.AccentHex.Trim() : FallbackBlue;
        var CAccent = CBlue;
        var CHead = useCorp && !string.IsNullOrWhiteSpace(ct!.BackgroundHex) ? ct.BackgroundHex.Trim() : FallbackHead;

        // Name precedence: the offer's company name, then the enabled corporate theme's name, then
        // the built-in literal.
        string companyName = !string.IsNullOrWhiteSpace(offer.CompanyName)
            ? offer.CompanyName
            : useCorp && !string.IsNullOrWhiteSpace(ct!.CompanyName)
                ? ct.CompanyName!
                : "MileTo";

        byte[]? logoBytes = null;
        // The offer's logo path wins over the corporate one, and the corporate one is considered
        // only when the theme is enabled.
        var logoPath = !string.IsNullOrWhiteSpace(offer.LogoPath)
            ? offer.LogoPath
            : useCorp && !string.IsNullOrWhiteSpace(ct!.LogoPath)
                ? ct.LogoPath
                : null;
        // A missing file is skipped silently. A file that exists but cannot be read is logged as a
        // warning, and the header then renders without a logo instead of failing the export.
        if (!string.IsNullOrWhiteSpace(logoPath) && File.Exists(logoPath))
        {
            try { logoBytes = File.ReadAllBytes(logoPath); }
            catch (Exception ex) { AppLog.Warning("Pdf", $"No se pudo leer el logo '{logoPath}' para la oferta", ex); logoBytes = null; }
        }

        byte[]? clientLogoBytes = null;
        var clientLogoPath = offer.ClientLogoPath;
        // Read with the same pattern as the company logo: a missing file is skipped and a read
        // failure is logged, leaving the bytes null.
        if (!string.IsNullOrWhiteSpace(clientLogoPath) && File.Exists(clientLogoPath))
        {
            try { clientLogoBytes = File.ReadAllBytes(clientLogoPath); }
            catch (Exception ex) { AppLog.Warning("Pdf", $"No se pudo leer el logo del cliente '{clientLogoPath}' para la oferta", ex); clientLogoBytes = null; }
        }

        byte[]? signatureBytes = null;
        // The signature image follows the same rules. When it is null, the closing section still
        // reserves the image box but leaves it empty.
        if (!string.IsNullOrWhiteSpace(offer.SignatureImagePath) && File.Exists(offer.SignatureImagePath))
        {
            try { signatureBytes = File.ReadAllBytes(offer.SignatureImagePath); }
            catch (Exception ex) { AppLog.Warning("Pdf", $"No se pudo leer la firma '{offer.SignatureImagePath}' para la oferta", ex); signatureBytes = null; }
        }

        // A single page definition is used: header, footer and background repeat on every
        // generated page, while the content column breaks across pages as needed.
        Document.Create(doc =>
        {
            doc.Page(pg =>
            {
                // A4 with a 30-point margin. The 8.5-point default text style applies wherever a
                // span sets no size of its own.
                pg.Size(PageSizes.A4);
                pg.Margin(30);
                pg.PageColor(CWhite);
                pg.DefaultTextStyle(s => s.FontSize(8.5f).FontColor(CText));

                // Placed in the page background so the rotated draft stamp sits behind the content
                // on every page.
                pg.Background().AlignCenter().AlignMiddle().Rotate(-20)
                    .Text(t => t.Span("BORRADOR").FontSize(72).Bold().FontColor("#1A0C3B5E"));

                // ── HEADER ──────────────────────────────────────────────────
                pg.Header().Column(col =>
                {
                    // Dark band: the company block on the left, and a fixed 200-point column on
                    // the right for the net offered amount.
                    col.Item().Background(CNavy).PaddingVertical(14).PaddingHorizontal(14).Row(row =>
                    {
                        row.RelativeItem().Row(inner =>
                        {
                            // The 56-point logo slot exists only when the image was read;
                            // otherwise the name starts flush left.
                            if (logoBytes is not null)
                                inner.ConstantItem(56).Width(56).Height(44).Image(logoBytes).FitArea();
                            // The 12-point gap is added only when a logo precedes the name.
                            inner.RelativeItem().PaddingLeft(logoBytes is not null ? 12 : 0).Column(c =>
                            {
                                c.Item().Text(t => t.Span(companyName).FontSize(18).Bold().FontColor(CWhite));
                                c.Item().Text(t => t.Span("DOSSIER DE OFERTA").FontSize(7.5f).Bold().FontColor("#93C5FD").LetterSpacing(0.04f));
                            });
                        });
                        row.ConstantItem(200).AlignRight().Column(c =>
                        {
                            c.Item().AlignRight().Text(t => t.Span("Monto Neto Ofertado:").FontSize(7.5f).FontColor(CMuted));
                            // N2 uses the current culture's separators, unlike the footer UF
                            // value, which is formatted explicitly with es-CL.
                            c.Item().AlignRight().Text(t => t.Span($"UF {netUf:N2}").FontSize(14).Bold().FontColor(CBlue));
                            c.Item().AlignRight().Text(t => t.Span("Valores netos · agregar 19% IVA").FontSize(7).Italic().FontColor(CMuted));
                        });
                    });

                    // Light band with the execution period centred in an 80-point slot and the
                    // contract mode on the right.
                    col.Item().Background(CLight).PaddingVertical(7).PaddingHorizontal(14).Row(row =>
                    {
                        row.RelativeItem().Text(t => t.Span("Plazo de Ejecución:").FontSize(7.5f).FontColor(CMuted));
                        // The offer's own execution period text; the footer repeats it.
                        row.ConstantItem(80)
                            .AlignCenter()
                            .Text(t => t.Span(SafeText(offer.ProjectDuration)).FontSize(8).Bold().FontColor(CBlue));
                        // Policies without a mapped name yield an empty string, which SafeText
                        // prints as a dash.
                        row.RelativeItem().AlignRight().Text(t => t.Span(SafeText(ClosingPolicyName(cost.ClosingPolicy))).FontSize(8).Bold().FontColor(CBlue));
                        row.RelativeItem().AlignRight().Text(t => t.Span("Modalidad de Contrato:").FontSize(7.5f).FontColor(CMuted));
                    });
                });

                // ── FOOTER ──────────────────────────────────────────────────
                pg.Footer().Column(col =>
                {
                    // The footer stacks two legal reference lines above a single row of reference
                    // data and the page counter.
                    col.Item().Text(t => t.Span("Incidencia en Venta Neta").FontSize(7.5f).FontColor(CMuted));
                    col.Item().Text("Decreto Supremo N° 8/2019 · Pliegos Técnicos Normativos RIC (RIC N° 01 al RIC N° 19)")
                        .FontSize(7).FontColor(CMuted);
                    col.Item().PaddingTop(4).Row(r =>
                    {
                        r.RelativeItem().Row(info =>
                        {
                            info.AutoItem().Text(t => t.Span("VALOR UF REF:").FontSize(6.5f).Bold().FontColor(CMuted));
                            // The format "#,0.#" in es-CL shows at most one decimal. For example,
                            // 37250.55 prints as "37.250,6" and 37250 prints as "37.250".
                            info.AutoItem().Text(t => t.Span($" {valorUf.ToString("#,0.#", cultureES)} | ").FontSize(6.5f).FontColor(CMuted));
                            info.AutoItem().Text(t => t.Span("VALIDEZ OFERTA:").FontSize(6.5f).Bold().FontColor(CMuted));
                            // The validity date is printed day-month-year with literal hyphens.
                            info.AutoItem().Text(t => t.Span(" " + valid.ToString("dd-MM-yyyy") + " | ").FontSize(6.5f).FontColor(CMuted));
                            info.AutoItem().Text(t => t.Span("PLAZO EJECUCIÓN:").FontSize(6.5f).Bold().FontColor(CMuted));
                            info.AutoItem().Text(t => t.Span($" {SafeText(offer.ProjectDuration)} | ").FontSize(6.5f).FontColor(CMuted));
                            info.AutoItem().Text(t => t.Span("MONEDA BASE:").FontSize(6.5f).Bold().FontColor(CMuted));
                            info.AutoItem().Text(t => t.Span($" {HdrMoneda}").FontSize(6.5f).FontColor(CMuted));
                        });
                        // QuestPDF fills the current and total page numbers at render time, so the
                        // counter is correct on each page.
                        r.ConstantItem(60).AlignRight()
                            .Text(t => { t.Span("Página ").FontSize(6.5f).FontColor(CMuted); t.CurrentPageNumber().FontSize(6.5f).FontColor(CMuted); t.Span(" de ").FontSize(6.5f).FontColor(CMuted); t.TotalPages().FontSize(6.5f).FontColor(CMuted); });
                    });
                });

                // The 10-point vertical padding separates the flowing content from the repeated
                // header and footer.
                pg.Content().PaddingVertical(10).Column(col =>
                {
                    // ── TÍTULO CENTRADO ─────────────────────────────────────
                    col.Item().PaddingBottom(14).AlignCenter().Column(tc =>
                    {
                        tc.Item().AlignCenter().Text(t => t.Span(companyName).FontSize(22).Bold().FontColor(CNavy));
                        tc.Item().AlignCenter().Text(t => t.Span("DOSSIER DE OFERTA Y CIERRE CONTRACTUAL").FontSize(22).Bold().FontColor(CNavy));
                        tc.Item().AlignCenter().Text(t => t.Span("OFERTA TÉCNICO-ECONÓMICA").FontSize(11).FontColor(CMuted));
                    });

                    // ── CARTA DE PRESENTACIÓN COMERCIAL ─────────────────────
                    col.Item().Background(CRowAlt).Border(1).BorderColor(CLine).Padding(16).Column(letter =>
                    {
                        // The date is spelled out with the Spanish month name from es-CL, and the
                        // literal words are quoted inside the format string.
                        letter.Item().AlignRight().Text(t => t.Span(date.ToString("dd \"de\" MMMM \"del\" yyyy", cultureES)).FontSize(8.5f).FontColor(CMuted));

                        letter.Item().PaddingTop(10).Column(n =>
                        {
                            n.Item().Text(t => t.Span($"Señores {SafeText(offer.RecipientCompany)}").FontSize(9.5f).Bold().FontColor(CNavy));
                            n.Item().Text(t => t.Span($"Att. {SafeText(offer.RecipientName)}").FontSize(8.5f).FontColor(CText));
                            n.Item().Text(t => t.Span($"RUT: {SafeText(offer.ClientRut)}").FontSize(8.5f).FontColor(CText));
                            n.Item().Text(t => t.Span($"Dirección: {SafeText(offer.ClientAddress)}").FontSize(8.5f).FontColor(CText));
                        });

                        // The project title goes through SafeText, so a missing title prints as a
                        // dash inside the quotes.
                        letter.Item().PaddingTop(8).Text(t =>
                        {
                            t.Span("Estimados, junto con saludarles reciban cordialmente, adjuntamos nuestra propuesta económica ");
                            t.Span($"para el proyecto '{SafeText(ctx.ProjectTitle)}', el cual cotizamos a continuación:");
                        });

                        // A four-column summary table: the description gets three shares of the
                        // width and each amount column gets one.
                        letter.Item().PaddingTop(16).Table(tbl =>
                        {
                            tbl.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(3); // Descripción
                                c.RelativeColumn(1); // Subtotal
                                c.RelativeColumn(1); // 19% IVA
                                c.RelativeColumn(1); // Total
                            });

                            tbl.Header(headerRow =>
                            {
                                headerRow.Cell().Background(CNavy).Padding(5).Text(t => t.Span("Descripción").FontSize(8).Bold().FontColor(CWhite));
                                headerRow.Cell().Background(CNavy).Padding(5).AlignRight().Text(t => t.Span("Subtotal UF").FontSize(8).Bold().FontColor(CWhite));
                                headerRow.Cell().Background(CNavy).Padding(5).AlignRight().Text(t => t.Span("19% IVA UF").FontSize(8).Bold().FontColor(CWhite));
                                headerRow.Cell().Background(CNavy).Padding(5).AlignRight().Text(t => t.Span("Total UF").FontSize(8).Bold().FontColor(CWhite));
                            });

                            // The kilometre value is formatted with two decimals, even when the
                            // offer leaves it at zero.
                            tbl.Cell().BorderBottom(1).BorderColor(CLine).Padding(8).Text(t => t.Span($"Presupuesto {SafeText(ctx.ProjectTitle)} (Kilómetro {offer.ClientKilometer:N2})").FontSize(8.5f).FontColor(CText));
                            tbl.Cell().BorderBottom(1).BorderColor(CLine).Padding(8).AlignRight().Text(t => t.Span($"UF {netUf:N2}").FontSize(8.5f).FontColor(CText));
                            // VAT is 19% of the net UF amount, rounded to 2 decimals away from
                            // zero. For example, 1234.56 gives 234.5664, which rounds to 234.57,
                            // so the total is 1469.13.
                            var iva19 = Math.Round(netUf * 0.19m, 2, MidpointRounding.AwayFromZero);
                            tbl.Cell().BorderBottom(1).BorderColor(CLine).Padding(8).AlignRight().Text(t => t.Span($"UF {iva19:N2}").FontSize(8.5f).FontColor(CText));
                            var totalConIva = netUf + iva19;
                            tbl.Cell().BorderBottom(1).BorderColor(CLine).Padding(8).AlignRight().Text(t => t.Span($"UF {totalConIva:N2}").FontSize(8.5f).Bold().FontColor(CBlue));
                        });

                        letter.Item().PaddingTop(10).Text(t =>
                        {
                            t.Span("La valorización en pesos se calcula utilizando el valor UF del día ");
                            // The "#,0" format prints the UF value as a whole number, rounded,
                            // with es-CL grouping.
                            t.Span(valorUf.ToString("#,0", cultureES)).Bold();
                            t.Span(".");
                        });

                        letter.Item().PaddingTop(10).Text(t => t.Span("Ambos montos netos. (No incluye IVA).").Italic().SemiBold());
                        letter.Item().Text(t => t.Span("Sin otro particular y a su entera disposición para cualquier aclaración técnica o comercial, saluda atentamente a ustedes,").FontSize(8.5f).FontColor(CText).Italic());

                        // The left side holds the optional signer name and role above blank client
                        // signature lines; the right side repeats the net amount in a fixed
                        // 180-point column aligned to the bottom.
                        letter.Item().PaddingTop(16).Row(row =>
                        {
                            row.RelativeItem().Column(n =>
                            {
                                // Nombre y Cargo como líneas informativas
                                if (!string.IsNullOrWhiteSpace(offer.SignatureName)) n.Item().Text(t => t.Span(offer.SignatureName).FontSize(9).Bold().FontColor(CNavy));
                                if (!string.IsNullOrWhiteSpace(offer.SignatureRole)) n.Item().Text(t => t.Span(offer.SignatureRole).FontSize(8.5f).Italic().FontColor(CMuted));

                                // Espacio para la firma manual del cliente
                                n.Item().PaddingTop(34).Text(t => t.Span("______________________________").FontColor(CMuted));
                                n.Item().Text(t => t.Span("Firma del Cliente").FontSize(8.5f).Bold().FontColor(CText));
                                n.Item().Text(t => t.Span("Nombre: __________________________________").FontSize(7.5f).FontColor(CMuted));
                                n.Item().Text(t => t.Span("RUT:       __________________________________").FontSize(7.5f).FontColor(CMuted));
                            });
                            row.ConstantItem(180).AlignBottom().Column(c =>
                            {
                                c.Item().Text(t => t.Span("Monto Neto Ofertado Total").FontSize(7.5f).FontColor(CMuted));
                                c.Item().Background(CBlue).Padding(8).AlignRight().Text(t => t.Span($"UF {netUf:N2}").FontSize(11).Bold().FontColor(CWhite));
                                c.Item().PaddingTop(4).AlignRight().Text(t => t.Span("Valores netos · agregar 19% IVA").FontSize(7).Italic().FontColor(CMuted));
                            });
                        });
                    });

                    // ── ANEXO A: Cuadro de Resumen Ejecutivo ────────────────
                    col.Item().PaddingTop(18).Column(s =>
                    {
                        // The annex headings are dark bands with white text; the tables below them
                        // use the accent colour for their headers.
                        s.Item().Background(CNavy).Padding(8).Text(t => t.Span("ANEXO A").FontSize(8).Bold().FontColor(CWhite));
                        s.Item().PaddingTop(8).Table(tbl =>
                        {
                            tbl.ColumnsDefinition(c => { c.RelativeColumn(1.2f); c.RelativeColumn(1.2f); c.RelativeColumn(2.6f); });
                            tbl.Header(headerRow =>
                            {
                                headerRow.Cell().Background(CBlue).Padding(6).Text(t => t.Span("Monto Neto").FontSize(8).Bold().FontColor(CWhite));
                                headerRow.Cell().Background(CBlue).Padding(6).Text(t => t.Span("19% IVA (Provisorio)").FontSize(8).Bold().FontColor(CWhite));
                                headerRow.Cell().Background(CBlue).Padding(6).Text(t => t.Span("Monto Total Neto (Pesos/UF)").FontSize(8).Bold().FontColor(CWhite));
                            });
                            // The same formula and rounding as in the letter, so Annex A always
                            // shows the same VAT and total as the cover table.
                            var iva19 = Math.Round(netUf * 0.19m, 2, MidpointRounding.AwayFromZero);
                            tbl.Cell().BorderBottom(1).BorderColor(CLine).Padding(6).AlignCenter().Text(t => t.Span($"{netUf:N2} UF").FontSize(8).FontColor(CText));
                            tbl.Cell().BorderBottom(1).BorderColor(CLine).Padding(6).AlignCenter().Text(t => t.Span($"{iva19:N2} UF").FontSize(8).FontColor(CText));
                            var total = netUf + iva19;
                            tbl.Cell().BorderBottom(1).BorderColor(CLine).Padding(6).AlignCenter().Text(t => t.Span($"{total:N2} UF").FontSize(8.5f).Bold().FontColor(CBlue));
                        });
                    });

                    // ── ANEXO B: Desglose Técnico por Área ──────────────────
                    if (areas.Any())
                    {
                        col.Item().PaddingTop(10).Column(s =>
                        {
                            s.Item().Background(CNavy).Padding(8).Text(t => t.Span("ANEXO B").FontSize(8).Bold().FontColor(CWhite));
                            s.Item().PaddingTop(8).Table(tbl =>
                            {
                                tbl.ColumnsDefinition(c => { c.RelativeColumn(1.2f); c.RelativeColumn(1.2f); c.RelativeColumn(2.6f); });
                                tbl.Header(headerRow =>
                                {
                                    headerRow.Cell().Background(CBlue).Padding(6).Text(t => t.Span("Área Técnica o Sistema").FontSize(8).Bold().FontColor(CWhite));
                                    headerRow.Cell().Background(CBlue).Padding(6).AlignRight().Text(t => t.Span("Subtotal UF Neto").FontSize(8).Bold().FontColor(CWhite));
                                    headerRow.Cell().Background(CBlue).Padding(6).AlignRight().Text(t => t.Span("% del Proyecto").FontSize(8).Bold().FontColor(CWhite));
                                });
                                // Each area total is converted to UF with the same reference value
                                // as the net amount.
                                foreach (var (area, totalArea) in areas)
                                {
                                    var areaUf = PriceConversion.ClpToUf(totalArea, valorUf);
                                    // The percentage is relative to the net offered amount, not to
                                    // the sum of the areas, so the rows need not add up to 100. A
                                    // zero net amount prints 0%. For example, 250 UF out of 1000
                                    // gives 25, and 12.345 prints as "12.3%".
                                    var pct = netUf == 0m ? 0m : (areaUf / netUf) * 100m;
                                    tbl.Cell().BorderBottom(1).BorderColor(CLine).Padding(5).Text(t => t.Span(area).FontSize(7.5f).FontColor(CText));
                                    tbl.Cell().BorderBottom(1).BorderColor(CLine).Padding(5).AlignRight().Text(t => t.Span($"{areaUf:N2} UF").FontSize(7.5f).FontColor(CText));
                                    tbl.Cell().BorderBottom(1).BorderColor(CLine).Padding(5).AlignRight().Text(t => t.Span($"{pct:0.#}%").FontSize(7.5f).FontColor(CText));
                                }
                            });
                        });
                    }

                    // ── ANEXO C: Detalle del Presupuesto — partidas del itemizado (incl. títulos de sección), sin duplicados por cubicación ──
                    col.Item().PaddingTop(10).Column(s =>
                    {
                        s.Item().Background(CNavy).Padding(8).Text(t => t.Span("ANEXO C").FontSize(8).Bold().FontColor(CWhite));
                        s.Item().PaddingTop(8).Column(table =>
                        {
                            table.Item().Table(tbl =>
                            {
                                tbl.ColumnsDefinition(c =>
                                {
                                    // Three fixed columns of 36, 90 and 85 points; the description
                                    // column takes whatever width remains.
                                    c.ConstantColumn(36); // ITEM
                                    c.ConstantColumn(90); // UNIDAD
                                    c.RelativeColumn();   // DESCRIPCIÓN
                                    c.ConstantColumn(85); // TOTAL UF
                                });
                                tbl.Header(headerRow =>
                                {
                                    // The header cells repeat at the top of each page when the
                                    // table breaks across pages.
                                    headerRow.Cell().Background(CBlue).MinHeight(13).AlignCenter().AlignMiddle().Text(t => t.Span("ITEM").FontSize(8).Bold().FontColor(CWhite));
                                    headerRow.Cell().Background(CBlue).MinHeight(13).AlignCenter().AlignMiddle().Text(t => t.Span("UNIDAD").FontSize(8).Bold().FontColor(CWhite));
                                    headerRow.Cell().Background(CBlue).MinHeight(13).AlignLeft().AlignMiddle().PaddingLeft(4).Text(t => t.Span("DESCRIPCIÓN DEL ÍTEM").FontSize(8).Bold().FontColor(CWhite));
                                    headerRow.Cell().Background(CBlue).MinHeight(13).AlignRight().AlignMiddle().PaddingRight(4).Text(t => t.Span("TOTAL UF").FontSize(8).Bold().FontColor(CWhite));
                                });

                                // Rows are printed in the order the row builder returned them, so
                                // section titles appear before their items.
                                foreach (var r in offerRows)
                                {
                                    if (r.EsTitulo)
                                    {
                                        tbl.Cell().ColumnSpan(4).BorderBottom(1).BorderColor(CLine).MinHeight(13).AlignLeft().AlignMiddle().PaddingVertical(3).PaddingLeft(4)
                                            .Text(t => t.Span(SafeText(r.Descripcion)).FontSize(8.5f).Bold().FontColor(CNavy));
                                        continue;
                                    }

                                    tbl.Cell().BorderBottom(1).BorderColor(CLine).MinHeight(10).AlignCenter().AlignMiddle().PaddingVertical(3)
                                        .Text(t => t.Span(r.Item).FontSize(7.5f).FontColor(CText));
                                    tbl.Cell().BorderBottom(1).BorderColor(CLine).MinHeight(10).AlignCenter().AlignMiddle().PaddingVertical(3)
                                        .Text(t => t.Span(SafeText(r.Unidad)).FontSize(7.5f).FontColor(CText));
                                    tbl.Cell().BorderBottom(1).BorderColor(CLine).MinHeight(10).AlignLeft().AlignMiddle().PaddingLeft(4).PaddingVertical(3)
                                        .Text(t => t.Span(SafeText(r.Descripcion)).FontSize(7.5f).FontColor(CText));
                                    // The row amount is passed through ClpToUf with valorUf and
                                    // printed with two decimals, without a currency prefix.
                                    tbl.Cell().BorderBottom(1).BorderColor(CLine).MinHeight(10).AlignRight().AlignMiddle().PaddingRight(4).PaddingVertical(3)
                                        .Text(t => t.Span($"{PriceConversion.ClpToUf(r.TotalUf, valorUf):N2}").FontSize(7.5f).FontColor(CText));
                                }

                                // The closing row spans the first three columns for the label and
                                // puts netUf in the last one; the sum of the printed rows is not
                                // used here.
                                tbl.Cell().ColumnSpan(3).Background(CBlue).MinHeight(14).AlignRight().AlignMiddle().PaddingVertical(2).PaddingRight(8)
                                    .Text(t => t.Span("TOTAL NETO OFERTADO").FontSize(8).Bold().FontColor(CWhite));
                                tbl.Cell().Background(CBlue).MinHeight(14).AlignRight().AlignMiddle().PaddingVertical(2).PaddingRight(4)
                                    .Text(t => t.Span($"{netUf:N2}").FontSize(8.5f).Bold().FontColor(CWhite));
                            });
                            // This note sits outside the table, so it follows the table's last
                            // row.
                            table.Item().PaddingTop(4).Text(t => t.Span("Valores netos · agregar IVA cuando corresponda.").FontSize(7.5f).FontColor(CMuted).Italic());
                        });
                    });

                    // ── SECCIÓN DE CIERRE (CARTA DE ACEPTACIÓN) ──
                    col.Item().PaddingTop(18).Column(s =>
                    {
                        // The closing block ends the content column, so it always comes after the
                        // annexes.
                        s.Item().Background(CNavy).Padding(8).Text(t => t.Span("CIERRE").FontSize(8).Bold().FontColor(CWhite));
                        s.Item().PaddingTop(8).Background(CRowAlt).Border(1).BorderColor(CLine).Padding(14).Column(letter =>
                        {
                            letter.Item().Text(t => t.Span(
                                "La presente oferta se emite para revisión, aceptación y formalización contractual por parte del mandante. Cualquier modificación al proyecto, obras extraordinarias o aumentos de cantidades deberán formalizarse mediante Orden de Cambio aprobada previamente por las partes.")
                                .FontSize(8).FontColor(CMuted).LineHeight(1.35f).Italic());

                            letter.Item().PaddingTop(14).Row(row =>
                            {
                                row.ConstantItem(125)
                                    .PaddingRight(14)
                                    .AlignMiddle()
                                    .Column(imgCol =>
                                    {
                                        // Signature box size: a non-positive width or height falls
                                        // back to 36 or 18; otherwise the value is capped at 80 or
                                        // 35. For example, a width of 100 becomes 80.
                                        var mw = offer.SignatureWidthMm <= 0 ? 36 : Math.Min(offer.SignatureWidthMm, 80);
                                        var mh = offer.SignatureHeightMm <= 0 ? 18 : Math.Min(offer.SignatureHeightMm, 35);
                                        imgCol.Item().Width(mw).Height(mh).AlignMiddle().AlignCenter()
                                            .Element(x => { if (signatureBytes is not null) x.Image(signatureBytes).FitArea(); });
                                        imgCol.Item().PaddingTop(6).AlignCenter().Text(t => t.Span("______________________________").FontSize(7.5f).FontColor(CMuted));
                                    });

                                // The acceptance fields are blank lines for the client to fill in
                                // by hand.
                                row.RelativeItem().Column(c =>
                                {
                                    c.Item().Text(t => t.Span("Firma y Aceptación Conforme").FontSize(8.5f).Bold().FontColor(CText));
                                    c.Item().PaddingTop(8).Text(t => t.Span("Nombre: __________________________________").FontSize(7.5f).FontColor(CMuted));
                                    c.Item().PaddingTop(2).Text(t => t.Span("RUT:       __________________________________").FontSize(7.5f).FontColor(CMuted));
                                });
                            });
                        });
                    });
                });
            });
        })
        .GeneratePdf(path);
    }

    /// <summary>
    /// Copies the builder's rows into the local row type. The netUf parameter receives the same
    /// amount Export used before its UF conversion.
    /// </summary>
    private List<OfferRow> BuildOfferRows(ExportProjectContext ctx, CostBreakdown cost, decimal netUf)
    {
        var partidas = OfferClienteRowBuilder.Build(ctx.Itemizado, cost, netUf, ctx.ProjectTitle);
        return partidas.Select(r => new OfferRow
        {
            Item = r.Item,
            Descripcion = r.Descripcion,
            Unidad = r.Unidad,
            Cantidad = r.Cantidad,
            TotalUf = r.TotalUf,
            EsTitulo = r.EsTitulo,
            Observaciones = r.Observaciones
        }).ToList();
    }

    // Reusables
    internal static string DashIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? "—" : s.Trim();
    /// <summary>
    /// White bold 8-point text, meant for cells that already have a dark background; right is set
    /// for numeric columns.
    /// </summary>
    internal static void HeaderCell(IContainer c, string text, bool right = false)
    {
        var cell = right ? c.AlignRight() : c;
        cell.Text(t => t.Span(text).FontSize(8).Bold().FontColor(CWhite));
    }
    /// <summary>
    /// 8-point body text in the main text colour, with optional right alignment and bold.
    /// </summary>
    internal static void BodyCell(IContainer c, string text, bool right = false, bool bold = false)
    {
        var cell = right ? c.AlignRight() : c;
        cell.Text(t =>
        {
            var span = t.Span(text).FontSize(8).FontColor(CText);
            if (bold) span.Bold();
        });
    }
    /// <summary>
    /// Uses the same style as HeaderCell, for cells on a coloured total bar.
    /// </summary>
    internal static void TotalCell(IContainer c, string text, bool right = false)
    {
        var cell = right ? c.AlignRight() : c;
        cell.Text(t => t.Span(text).FontSize(8).Bold().FontColor(CWhite));
    }
}
