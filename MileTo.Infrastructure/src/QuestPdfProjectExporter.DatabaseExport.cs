/*
 * Builds a quote PDF for one project with QuestPDF, writes it to disk and records the export.
 * ExportAsync reads the project, exchange rate and optional quote in one query, then loads the
 * chapters, the line items and the commercial-term text, and prices each line through
 * InfrastructureFinancialCalculator. It composes the pages in this order: a cover, a terms page
 * when any term rows exist, an executive summary when requested, and the item table. A local
 * header/footer function is shared by every page after the cover. The bytes go to outputPath
 * first, then a row is inserted into ExportHistory and its rowid is returned; OfferRow carries
 * chapter titles and priced lines from the grouping loop to the table renderer.
 */
using System.Globalization;
using MileTo.Application.CommercialTerms;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace MileTo.Infrastructure;

/// <summary>
/// Exportador PDF corporativo nativo con QuestPDF.
///
/// - Portada tipo cover page con franja decorativa y bloque de identidad de marca.
/// - Encabezado y pie de página profesionales con numeración dinámica de página.
/// - Sección de Resumen Ejecutivo con KPIs destacados y composición
///   de costos mediante barra gráfica horizontal proporcional generada dinámicamente via RowDescriptor.
/// - Tabla de Detalle de Ítems agrupada por capítulo.
/// </summary>
public sealed partial class QuestPdfProjectExporter : IPdfProjectExporter
{
    // Paleta corporativa (no usamos Tailwind acá: QuestPDF recibe hex directo).
    private const string CNavy      = "#1E3A8A";
    /// <summary>
    /// Hex colour strings passed straight to QuestPDF. CNavy and CBlue build the wordmark and
    /// headings, CAccent draws the cover stripe, the footer rule and the left edge of title rows,
    /// and CLight is the text colour on the navy total row.
    /// </summary>
    private const string CNavyDark  = "#112047";
    private const string CBlue      = "#2563EB";
    private const string CBlueLight = "#EFF6FF";
    private const string CText      = "#1E293B";
    private const string CMuted     = "#64748B";
    private const string CLine      = "#E2E8F0";
    private const string CSurface   = "#F8FAFC";
    /// <summary>
    /// CRowAlt is the colour for every other item row in the table, and CSurface is the background
    /// of the costs box. Both hold the same value, so editing one does not change the other.
    /// </summary>
    private const string CRowAlt    = "#F8FAFC";
    /// <summary>
    /// CHead is the background of the cover data table, the chapter title rows and the boxed blocks
    /// in the terms section.
    /// </summary>
    private const string CHead      = "#F1F5F9";
    private const string CAccent    = "#0EA5E9"; // franja turquesa
    private const string CWhite     = "#FFFFFF";
    private const string CLight     = "#FFFFFF";

    /// <summary>
    /// QuestPDF needs a licence type before it renders anything. Setting it in the static
    /// constructor means it is set once, before any instance can call GeneratePdf.
    /// </summary>
    static QuestPdfProjectExporter()
    {
        QuestPDF.Settings.License = LicenseType.Community;
    }

    // ═══════════════════════════════════════════════════════════════════════
    // EXPORTAR COTIZACIÓN
    // ═══════════════════════════════════════════════════════════════════════

    public Task<int> ExportAsync(
        int projectId,
        int exchangeRateId,
        string outputPath,
        CancellationToken cancellationToken = default,
        bool includeExecutiveSummary = false,
        bool is15Percent = false)
    {
        // The short overload passes projectId as the quoteId as well, so the quote looked up is
        // the one whose id equals the project id.
        return ExportAsync(projectId, exchangeRateId, projectId, outputPath, cancellationToken, includeExecutiveSummary, is15Percent);
    }

    /// <summary>
    /// Main entry point. It does all of its work synchronously and wraps the new ExportHistory id
    /// in an already completed Task.
    /// </summary>
    public Task<int> ExportAsync(
        int projectId,
        int exchangeRateId,
        int quoteId,
        string outputPath,
        CancellationToken cancellationToken = default,
        bool includeExecutiveSummary = false,
        bool is15Percent = false)
    {
        // Cancellation is checked here and the token is handed to each Query call. Layout, the
        // file write and the history insert run without any further check.
        cancellationToken.ThrowIfCancellationRequested();

        // The inner JOIN on ExchangeRates means an unknown @fx yields no row at all, exactly like
        // an unknown or soft-deleted project. The LEFT JOIN on ProjectQuotes still returns the
        // project row when @qid matches nothing, with the q columns null.
        const string sql = @"SELECT
    p.id, p.nombre, p.cliente,
    p.tiene_cop_visibility, p.maximo_beneficio_applicado, p.piloto_75,
    p.committed_factor_9200, p.committed_factor_checkpoint,
    p.fecha_inicio, p.fecha_termino, p.nombre_receptor,
    q.id, q.snapshot_nombre, q.snapshot_adicional,
    er.id, er.valor_clp, er.fecha
FROM Projects p
JOIN ExchangeRates er ON er.id = @fx
LEFT JOIN ProjectQuotes q ON q.id = @qid
WHERE p.id = @pid AND p.is_deleted = 0;";

        var oferta = Query<(
            int id, string nombre, string? cliente,
            bool tieneCopVisibility, bool maximoBeneficioApplicado, bool piloto75,
            decimal committedFactor9200, decimal committedFactorCheckpoint,
            string? fechaInicio, string? fechaTermino, string? nombreReceptor,
            int? quoteId, string? quoteName, string? quoteAdicional,
            int fxId, decimal fxValor, DateTime fxFecha
        )>(sql, cancellationToken, new
        {
            pid = projectId,
            qid = quoteId,
            fx  = exchangeRateId
        }).FirstOrDefault();

        // With no row, FirstOrDefault returns the default tuple, whose id is 0. That is how both
        // "project missing" and "rate missing" are detected and reported by this single message.
        if (oferta.id == 0)
            throw new InvalidOperationException(
                $"Proyecto {projectId} o ExchangeRate {exchangeRateId} no existe.");

        // Chapters are ordered by sort_order then code. This order drives the item table and the
        // summary's per-chapter groups.
        var chapters = Query<(
            int id, string codigo, string nombre, decimal pctBase
        )>(@"SELECT id, code AS codigo, name AS nombre, pct_base AS pctBase
             FROM ProjectChapters
             WHERE project_id = @pid
             ORDER BY sort_order, code;", cancellationToken, new { pid = projectId });

        // Adjunte cada línea al título de capítulo para generar bloques agrupados dinámicos bajo el formato CheckPoint.
        var items = Query<(
            int id, int chapterId,
            string codigo, string chapterNombre,
            string descripcion, string unidad,
            decimal cantidad,
            decimal precioCliente,
            decimal incidez,
            bool contableEnAnexo
        )>(@"SELECT i.id, i.chapter_id AS chapterId,
                    c.code AS codigo, c.name AS chapterNombre,
                    i.description AS descripcion, i.unit AS unidad,
                    i.quantity AS cantidad, i.unit_price_base AS precioCliente,
                    qi.incidez_pct AS incidez,
                    i.is_anexo_factor AS contableEnAnexo
             FROM ProjectChapters c
             JOIN ProjectItems i ON i.chapter_id = c.id
             LEFT JOIN ProjectQuoteItems qi ON qi.quote_id = @qid AND qi.project_item_id = i.id
             WHERE i.project_id = @pid
             ORDER BY c.sort_order, c.code, i.id;", cancellationToken, new { pid = projectId, qid = quoteId });

        // totalVenta is the sum of the calculator's final sale value for each line.
        // totalVentaBruto is quantity times base unit price. descuentoPct is 1 minus their ratio,
        // rounded to 4 places: a gross of 1,000,000 and a sale of 850,000 give 0.15, shown as 15.0
        // %. When the sale exceeds the gross, the value is negative, and a gross of zero or less
        // gives 0.
        decimal totalVenta = items.Sum(i => InfrastructureFinancialCalculator.CalculateLineFinalSaleClp(i.descripcion, i.cantidad, i.precioCliente, i.incidez, oferta.committedFactor9200, oferta.committedFactorCheckpoint, is15Percent));
        decimal totalVentaBruto = items.Sum(i => i.cantidad * i.precioCliente);
        decimal descuentoPct = totalVentaBruto > 0
            ? Math.Round(1m - (totalVenta / totalVentaBruto), 4)
            : 0m;
        // Mo and Beq test the chapter code (codigo is c.code), case-insensitively and
        // null-tolerant. Every item is therefore classed by the chapter it sits in, not by its own
        // text.
        bool Mo(string? x) => x?.StartsWith("M.O", StringComparison.OrdinalIgnoreCase) == true;
        bool Beq(string? x) => x?.StartsWith("Beq", StringComparison.OrdinalIgnoreCase) == true;
        // Labour and BEQ totals reuse the same per-line calculator call as totalVenta, so the
        // three parts add up to it.
        decimal totalMo = items.Where(i => Mo(i.codigo)).Sum(i => InfrastructureFinancialCalculator.CalculateLineFinalSaleClp(i.descripcion, i.cantidad, i.precioCliente, i.incidez, oferta.committedFactor9200, oferta.committedFactorCheckpoint, is15Percent));
        decimal totalBeq = items.Where(i => Beq(i.codigo)).Sum(i => InfrastructureFinancialCalculator.CalculateLineFinalSaleClp(i.descripcion, i.cantidad, i.precioCliente, i.incidez, oferta.committedFactor9200, oferta.committedFactorCheckpoint, is15Percent));
        // Materials are whatever remains: with a total of 1,000, M.O 300 and Beq 100, materials
        // are 600. A line in neither group always lands here.
        decimal totalMaterial = totalVenta - totalMo - totalBeq;

        // Texto dinámico fallback aislado desde la capa de aplicación
        var textSections = Query<(string Title, string Content, string Cat, bool IsTable)>(
            @"SELECT title AS Title, content AS Content, category AS Cat, is_tabla AS IsTable
              FROM CommercialTerms
              WHERE is_deleted = 0 AND category IN (@Tech, @Comm, @Refs)
              ORDER BY category, id;",
            cancellationToken, new { Tech = CommercialTermsService.CategoryTechnical, Comm = CommercialTermsService.CategoryCommercial, Refs = CommercialTermsService.CategoryReferences });

        // The rate's valor_clp serves as the UF value. Any value above zero switches every money
        // display to UF, while zero or less keeps everything in CLP and hides the equivalent
        // column.
        decimal valorUf = oferta.fxValor;
        bool muestraUf = valorUf > decimal.Zero;
        string fxLabel = oferta.fxFecha.ToString("dd-MM-yyyy");

        decimal netClp = totalVenta;
        // netUf is only computed when a positive rate exists, so ClpToUf is never given a zero
        // rate on this path.
        decimal netUf = muestraUf ? PriceConversion.ClpToUf(netClp, valorUf) : decimal.Zero;
        string HdrMoneda = muestraUf ? "UF" : "CLP";
        string HdrEquivalente = "Total CLP";

        // The rate date is embedded in the header text only in UF mode.
        string hdrTotalNeto = muestraUf ? $"SALE TOTAL NETO UF @ {fxLabel}" : "SALE TOTAL NETO CLP";

        // A non-blank quote snapshot name wins as the title; otherwise the project name is used.
        string titulo      = !string.IsNullOrWhiteSpace(oferta.quoteName) ? oferta.quoteName! : oferta.nombre;
        string subtitulo   = includeExecutiveSummary ? "Cotización Comercial + Resumen Ejecutivo" : "Cotización Comercial";
        // The projectId is zero-padded to six digits: project 42 with quote 7 gives
        // "ID-000042-Q7".
        string folio = $"ID-{projectId:D6}-Q{quoteId}";

        // ── Generar PDF ──────────────────────────────────────────────────
        var document = Document.Create(container =>
        {
            // ── PORTADA ───────────────────────────────────────────────
            container.Page(page =>
            {
                // The cover does not call DibujarHeaderPie, so it sets its own page colour and
                // default text style and has no header or footer.
                page.PageColor(CWhite);
                page.DefaultTextStyle(s => s.FontFamily("Arial").FontSize(8.5f).FontColor(CText));

                page.Content().Element(content => content.PaddingHorizontal(30).PaddingVertical(30)
                    .Column(portada =>
                    {
                        // The top row splits into two equal RelativeItems: the wordmark on the
                        // left and the right-aligned report title with its subtitle on the right.
                        portada.Item().Row(row =>
                        {
                            row.RelativeItem().Text(t =>
                            {
                                // The wordmark is a single Text block made of spans with different
                                // sizes and colours, so all its parts share one baseline.
                                t.Span("Q").FontFamily("Arial").Bold().FontSize(52).FontColor(CNavy);
                                t.Span("' ").FontFamily("Arial").Bold().FontSize(52).FontColor(CBlue);
                                t.Span("CAST").FontFamily("Arial").Bold().FontSize(38).FontColor(CNavy);
                                t.Span("®" ).FontSize(16).FontFamily("Arial");
                            });
                            row.RelativeItem().Column(col =>
                            {
                                col.Item().AlignRight().Text("Reporte de Costeo Profesional").Bold().FontSize(14).FontColor(CNavyDark);
                                col.Item().AlignRight().Text(subtitulo).FontSize(10).FontColor(CMuted);
                            });
                        });

                        // A fixed 110×3 block filled with CAccent forms the decorative stripe
                        // under the brand row.
                        portada.Item().PaddingTop(22).Height(3).Width(110).Background(CAccent);

                        portada.Item().PaddingTop(24).Text(titulo)
                            .Bold().FontSize(30).FontColor(CNavy);

                        portada.Item().PaddingTop(26).Border(0.8f).BorderColor(CLine)
                            .Background(CHead).Padding(18)
                            .Table(t =>
                            {
                                // A 1:2 relative split gives the labels one third of the width and
                                // the values two thirds. Cover appends one label/value pair per
                                // call, in the order listed.
                                t.ColumnsDefinition(c => { c.RelativeColumn(1); c.RelativeColumn(2); });
                                Cover(t, "FOLIO ÚNICO INTERNO INTERNO", folio);
                                Cover(t, "CONTRATISTA SOLICITADO", oferta.cliente ?? "—");
                                Cover(t, "ÁREA DE TRABAJO", oferta.nombre);
                                // The issue date is the current local time with es-CL month names,
                                // so the text depends on when and where the export runs.
                                Cover(t, "FECHA DE EMISIÓN", DateTime.Now.ToString("dd 'de' MMMM 'de' yyyy", new CultureInfo("es-CL")));
                                Cover(t, "FECHA DE INICIO", string.IsNullOrWhiteSpace(oferta.fechaInicio) ? "—" : oferta.fechaInicio!);
                                Cover(t, "PLAZO DE TERMINO", string.IsNullOrWhiteSpace(oferta.fechaTermino) ? "—" : oferta.fechaTermino!);
                                Cover(t, "NOMBRE DE OBRA", titulo);
                                Cover(t, "RECEPTOR A CARGO", string.IsNullOrWhiteSpace(oferta.nombreReceptor) ? "—" : oferta.nombreReceptor!);
                                Cover(t, "RUT", "76.000.000-0");
                                // The rate is shown without decimals, with its date, only when it
                                // is positive; otherwise a dash is shown.
                                Cover(t, "VALOR SALE USD (1 USD = CLP)", valorUf > decimal.Zero
                                    ? $"$ {valorUf:N0} (ref. {oferta.fxFecha:dd-MM-yyyy} · Fuente: USD - SIMPLIFIED SALE INTERNET VALUE)"
                                    : "—");
                                Cover(t, "IVA APLICADO (19%)", "No incluido (cotización exenta)");
                                // A trailing cell that spans both columns adds bottom padding and
                                // a border under the last pair.
                                t.Cell().ColumnSpan(2).Element(c =>
                                    c.PaddingTop(4).Background(CWhite).BorderBottom(0.6f).BorderColor(CLine));
                            });

                        // A thin rule separates the data table from the cover footer row.
                        portada.Item().PaddingTop(24).LineHorizontal(0.6f).LineColor(CLine);
                        portada.Item().PaddingTop(8).Row(ptFooter =>
                        {
                            // The folio is repeated here so the cover carries the same identifier
                            // as the data table.
                            ptFooter.RelativeItem().Text(t =>
                            {
                                t.Span("Empresa Ejemplo S.p.A.").FontColor(CNavy).Bold().FontSize(8.5f);
                                t.Span("   ·   ID FORMAL INTERNO: ").FontColor(CText).FontSize(8).Bold();
                                t.Span(folio).FontColor(CNavy).Bold().FontSize(8);
                            });
                            ptFooter.RelativeItem().AlignRight().Text(t =>
                            {
                                t.Span("Presupuesto V4.2 Calibrado - ").FontFamily("Arial").FontSize(8.5f).FontColor(CLight);
                                // Only the current year is printed after the version label.
                                t.Span($"{DateTime.Now:yyyy}").FontFamily("Arial").FontSize(8.5f).FontColor(CLight);
                            });
                        });
                    }));
            });

            // ── Header y Footer ───────────────────────────────────────
            void DibujarHeaderPie(PageDescriptor pg)
            {
                // Shared by the terms, summary and item pages, so a change here affects all of
                // them. It sets the page colour, the default text style, a two-sided header and a
                // footer with an accent rule.
                pg.PageColor(CWhite);
                pg.DefaultTextStyle(s => s.FontFamily("Arial").FontSize(8.5f).FontColor(CText));

                pg.Header().Element(hdr => hdr.PaddingHorizontal(36).PaddingTop(14).PaddingBottom(8)
                    .Row(row =>
                    {
                        row.RelativeItem().Text(t =>
                        {
                            t.Span("Empresa Ejemplo S.p.A.").FontColor(CNavy).Bold().FontSize(9f);
                            t.Span("   ·   R.U.T. 76.000.000-0").FontColor(CMuted).FontSize(8.5f);
                        });
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().AlignRight().Text($"Oferta: {oferta.nombre}").FontColor(CText).FontSize(8.5f);
                            // The header prints the export-time date and the rate with two
                            // decimals, even when the rate is zero.
                            col.Item().AlignRight().Text($"Fecha: {DateTime.Now:dd-MM-yyyy} · UF={valorUf:N2}").FontColor(CMuted).FontSize(8);
                        });
                    }));

                pg.Footer().Element(ftr => ftr.PaddingHorizontal(36).PaddingBottom(14).PaddingTop(6)
                    .Column(col =>
                    {
                        col.Item().LineHorizontal(1.2f).LineColor(CAccent);
                        col.Item().PaddingTop(4).Row(row =>
                        {
                            row.RelativeItem().Text(t =>
                            {
                                t.Span("GENERADO CON MOTOR Q'CAST® V4.2 CALIBRADO").FontSize(7.5f).FontColor(CMuted).Bold();
                                t.Span($"{DateTime.Now:dd-MM-yyyy}");
                            });
                            row.RelativeItem().AlignRight().Text(t =>
                            {
                                // CurrentPageNumber and TotalPages are placeholders that QuestPDF
                                // resolves during layout, giving footers such as "3 de 5".
                                t.CurrentPageNumber().FontSize(8).FontColor(CNavy).Bold();
                                t.Span(" de ").FontSize(8).FontColor(CMuted);
                                t.TotalPages().FontSize(8).FontColor(CMuted);
                            });
                        });
                    }));
            }

            // ── SECCIONES DE TEXTO (Alcance, Exclusiones, Bases, etc.) ──
            if (textSections.Any())
            {
                // The terms page is added only when CommercialTerms returned rows. Sections appear
                // in query order, category first and then id, and QuestPDF flows the content onto
                // extra pages as needed.
                container.Page(page =>
                {
                    DibujarHeaderPie(page);
                    page.Content().PaddingHorizontal(36).PaddingTop(14).PaddingBottom(14).Column(col =>
                    {
                        Header(col, "Bases Técnicas, Alcances y Condiciones", "Términos del suministro, exclusiones, condiciones comerciales y marco regulatorio.");
                        // secNum numbers the sections 1.0, 2.0, and so on, in the order they are
                        // rendered.
                        int secNum = 1;
                        foreach (var sec in textSections)
                        {
                            // ShowEntire keeps the numbered heading and its rule together, so a
                            // heading is not split across a page break.
                            col.Item().ShowEntire().Column(sc =>
                            {
                                sc.Item().PaddingTop(12).Row(r =>
                                {
                                    r.AutoItem().Background(CNavy).PaddingHorizontal(6).PaddingVertical(2).Text(t => t.Span($"{secNum}.0").FontSize(8).Bold().FontColor(CWhite));
                                    r.RelativeItem().PaddingLeft(6).AlignMiddle().Text(t => t.Span(sec.Title.ToUpperInvariant()).FontSize(9).Bold().FontColor(CNavy));
                                });
                                sc.Item().PaddingTop(3).LineHorizontal(0.7f).LineColor(CLine);
                            });

                            // A table section gets the RenderTable block. Any other section whose
                            // title contains "Comerciales" (any case) gets the reference box. Both
                            // appear before the bullet text, which every section renders.
                            if (sec.IsTable)
                            {
                                col.Item().PaddingTop(6).Background(CHead).Border(1f, Unit.Point).BorderColor("#CBD5E1").Padding(8).Column(RenderTable);
                            }
                            else if (sec.Title.Contains("Comerciales", StringComparison.OrdinalIgnoreCase))
                            {
                                col.Item().PaddingTop(6).Background(CHead).Border(1f, Unit.Point).BorderColor(CLine).Padding(6).Row(RenderReferenceBox);
                            }

                            col.Item().PaddingTop(6).Column(tc =>
                            {
                                // Content is split on any newline style, and empty pieces are
                                // dropped. Pieces made only of spaces are skipped after Trim, so
                                // each bullet has visible text; a null Content produces no
                                // bullets.
                                var lines = (sec.Content ?? "").Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (var line in lines)
                                {
                                    var item = line.Trim();
                                    if (string.IsNullOrWhiteSpace(item)) continue;
                                    tc.Item().PaddingBottom(4).Row(lr =>
                                    {
                                        lr.ConstantItem(12).PaddingTop(1).Text(t => t.Span("▪").FontColor(CBlue).FontSize(7.5f));
                                        lr.RelativeItem().Text(t => t.Span(item).FontColor(CText).FontSize(8.5f).LineHeight(1.35f));
                                    });
                                }
                            });
                            // The counter advances after each section, including one whose content
                            // produced no bullets.
                            secNum++;
                        }
                    });
                });
            }

            if (includeExecutiveSummary)
            {
                // Each chapter's total uses the same per-line calculation as totalVenta, and
                // Porcentaje is that chapter's share in percent: 250,000 of 1,000,000 gives 25.
                // Chapters without items still appear, with a total of 0.
                var offerChapterGroups = chapters
                    .Select(ch =>
                    {
                        var chItems = items.Where(i => i.chapterId == ch.id).ToList();
                        decimal chTotal = chItems.Sum(i => InfrastructureFinancialCalculator.CalculateLineFinalSaleClp(i.descripcion, i.cantidad, i.precioCliente, i.incidez, oferta.committedFactor9200, oferta.committedFactorCheckpoint, is15Percent));
                        return (Nombre: ch.nombre,
                                TotalClp: chTotal,
                                TotalUf: muestraUf ? PriceConversion.ClpToUf(chTotal, valorUf) : decimal.Zero,
                                Porcentaje: totalVenta > decimal.Zero ? chTotal / totalVenta * 100m : decimal.Zero,
                                Partidas: chItems.Count);
                    })
                    .ToList();

                // When there are no chapters, FirstOrDefault gives a default tuple with a null
                // Nombre, and the incidence note below is skipped.
                var maxChap = offerChapterGroups
                    .OrderByDescending(g => g.TotalClp)
                    .FirstOrDefault();

                container.Page(page =>
                {
                    DibujarHeaderPie(page);
                    page.Content().PaddingHorizontal(36).PaddingVertical(14)
                        .Column(col =>
                        {
                            Header(col, "Resumen Ejecutivo", "Indicadores económicos calibrados, variables y composición de ámbitos de trabajo.");

                            // The first row holds four KPIs. The first shows the header label
                            // built earlier as its value, and the discount is descuentoPct × 100
                            // with one decimal.
                            col.Item().PaddingTop(8).Row(row =>
                            {
                                Kpi(row, "COSTO NETO", hdrTotalNeto);
                                Kpi(row, "TOTAL DEL PROYECTO", muestraUf ? $"UF {FormatNumber(netUf)}" : $"$ {netClp:N0}");
                                Kpi(row, "DESCUENTO", $"{(descuentoPct * 100m):N1} %");
                                Kpi(row, "PARTIDAS", $"{items.Count:N0}");
                            });
                            col.Item().PaddingTop(4).Row(row =>
                            {
                                // Here net CLP is divided directly by the rate. That division only
                                // runs when muestraUf is true, so the rate is never zero on this
                                // path.
                                Kpi(row, $"AUSTE ({DateTime.Now:dd-MM-yyyy})", muestraUf ? $"UF {FormatNumber(netClp / valorUf)}" : $"$ {netClp:N0}");
                                Kpi(row, $"AUSTE ({fxLabel})", muestraUf ? $"$ {netClp:N0}" : "—");
                            });

                            if (maxChap.Nombre != null)
                            {
                                // The note names the heaviest chapter and its share with one
                                // decimal.
                                col.Item().PaddingTop(14).Element(titleBlock => titleBlock.PaddingHorizontal(0).PaddingVertical(10).Background(CBlueLight).Border(0.6f).BorderColor(CBlue)
                                    .Text(t =>
                                    {
                                        t.Span("Análisis de Incidencia: ").FontSize(7.5f).Bold().FontColor(CNavy);
                                        t.Span($"El capítulo de mayor peso técnico y presupuestario corresponde a '{maxChap.Nombre}', representando el {maxChap.Porcentaje:N1}% del total neto ofertado.").FontSize(7.5f).FontColor(CText);
                                    }));
                            }

                            // These colours are shared by the bar segments and the legend squares,
                            // so a given part has the same colour in both.
                            const string CMo = "#2563EB";
                            const string CBeq = "#0891B2";
                            const string CMat = "#F59E0B";

                            col.Item().PaddingTop(14).Text("ESTRUCTURA DE COMPOSICIÓN Y COSTOS")
                                .Bold().FontSize(8).FontColor(CMuted);

                            // The bar is a Row of three RelativeItems weighted by each part's
                            // share of totalVenta. For M.O 300k, Beq 100k and materials 600k out
                            // of 1M, the weights are 0.3, 0.1 and 0.6, labelled 30%, 10% and 60%.
                            // With a total of zero or less, the row stays empty.
                            col.Item().PaddingTop(6).Height(18).Row(row =>
                            {
                                if (totalVenta > decimal.Zero)
                                {
                                    // Math.Max floors each weight at 0.001, so a part with a zero
                                    // or negative share still receives a positive weight and a
                                    // very thin segment.
                                    row.RelativeItem((float)Math.Max(0.001m, totalMo / totalVenta)).Background(CMo).AlignMiddle().AlignCenter()
                                        .Text(t => t.Span(totalVenta > decimal.Zero ? $"{(totalMo / totalVenta * 100m):N0}%" : "").FontSize(7.5f).FontColor(CWhite).Bold());

                                    row.RelativeItem((float)Math.Max(0.001m, totalBeq / totalVenta)).Background(CBeq).AlignMiddle().AlignCenter()
                                        .Text(t => t.Span(totalVenta > decimal.Zero ? $"{(totalBeq / totalVenta * 100m):N0}%" : "").FontSize(7.5f).FontColor(CWhite).Bold());

                                    row.RelativeItem((float)Math.Max(0.001m, totalMaterial / totalVenta)).Background(CMat).AlignMiddle().AlignCenter()
                                        .Text(t => t.Span(totalVenta > decimal.Zero ? $"{(totalMaterial / totalVenta * 100m):N0}%" : "").FontSize(7.5f).FontColor(CWhite).Bold());
                                }
                            });

                            // The legend iterates this array, so its order, labels and colours
                            // must match the bar segments above.
                            var components = new (string Label, decimal Value, string Color)[]
                            {
                                ("Mano de Obra (M.O)", totalMo, CMo),
                                ("Seguridad y Riesgos (BEQ)", totalBeq, CBeq),
                                ("Materiales (Insumos)", totalMaterial, CMat)
                            };

                            col.Item().PaddingTop(10).Element(legend => legend.PaddingLeft(6).Column(detCol =>
                            {
                                foreach (var cmp in components)
                                {
                                    // The legend percentage is rounded to one decimal, while the
                                    // bar labels use none, so the two can differ slightly.
                                    decimal cmpPct = totalVenta > decimal.Zero ? Math.Round(cmp.Value / totalVenta * 100m, 1) : decimal.Zero;
                                    // The UF value is computed for every part but appears in the
                                    // text only in UF mode.
                                    decimal cmpUf = PriceConversion.ClpToUf(cmp.Value, valorUf);
                                    detCol.Item().PaddingBottom(3).Row(r =>
                                    {
                                        r.ConstantItem(8).PaddingTop(2).Height(5).Width(5).Background(cmp.Color);
                                        r.RelativeItem().PaddingLeft(6).Text(t =>
                                        {
                                            t.Span(cmp.Label).FontSize(7.5f).Bold().FontColor(CText);
                                            t.Span(muestraUf ? $"  ·  UF {cmpUf:N3}  ·  $ {cmp.Value:N0}" : $"  ·  $ {cmp.Value:N0}").FontSize(7).FontColor(CMuted);
                                        });
                                        r.ConstantItem(60).AlignRight().Text(t => t.Span($"{cmpPct:N1}%").FontSize(7.5f).Bold().FontColor(CNavy));
                                    });
                                }
                            }));
                        });
                });
            }

            // ── Cotización ─────────────────────────────────────────────
            var offerRows = new List<OfferRow>();
            // For each chapter, a title row is added, followed by its items in query order (by
            // id). Items are matched on chapterId, so an item whose chapter is not in the chapters
            // list never appears here.
            foreach (var ch in chapters)
            {
                offerRows.Add(OfferRow.Titulo($"{ch.codigo} · {ch.nombre}"));

                foreach (var item in items.Where(i => i.chapterId == ch.id))
                {
                    // This is the same final-sale calculation used for the totals, so the rows add
                    // up to the net total shown in the costs box and the footer.
                    decimal costo = InfrastructureFinancialCalculator.CalculateLineFinalSaleClp(
                        item.descripcion,
                        item.cantidad,
                        item.precioCliente,
                        item.incidez,
                        oferta.committedFactor9200,
                        oferta.committedFactorCheckpoint,
                        is15Percent
                    );

                    // The arguments are positional: pu receives costo, totalClp receives the
                    // per-unit value, and totalUf and incidez receive costo. The renderer reads
                    // only Item, Descripcion, Unidad, Cantidad, TotalUf and Observaciones, so
                    // costo in the totalUf slot is the line total it shows.
                    offerRows.Add(OfferRow.Partida(
                        string.Empty,
                        item.descripcion,
                        item.unidad,
                        item.cantidad,
                        costo,
                        item.cantidad > 0 ? costo / item.cantidad : 0m,
                        costo,
                        costo,
                        item.contableEnAnexo));
                }
            }

            // Items flagged is_anexo_factor appear a second time, under one extra title after all
            // the chapters. The totals above are not changed by this second listing.
            var itemsArchivados = items.Where(i => i.contableEnAnexo).ToList();
            if (itemsArchivados.Any())
            {
                offerRows.Add(OfferRow.Titulo("ANEXO DE VALORIZACIÓN SEPARADA · ITEMS MAXIMO BENEFICIO CON IVA"));
                foreach (var arc in itemsArchivados)
                {
                    // The CLP value is recomputed with the same arguments as the chapter row, so
                    // both listings show the same total.
                    decimal previewClp = InfrastructureFinancialCalculator.CalculateLineFinalSaleClp(
                        arc.descripcion,
                        arc.cantidad,
                        arc.precioCliente,
                        arc.incidez,
                        oferta.committedFactor9200,
                        oferta.committedFactorCheckpoint,
                        is15Percent
                    );
                    // In UF mode, preview is converted here. It goes into the pu and totalClp
                    // slots, which the renderer does not read.
                    decimal preview = muestraUf ? PriceConversion.ClpToUf(previewClp, valorUf) : previewClp;

                    // Annex rows are labelled "Á. " plus the chapter code. previewClp fills the
                    // TotalUf slot and is what the table displays, converted again as usual.
                    offerRows.Add(OfferRow.Partida(
                        $"Á. {arc.codigo}",
                        arc.descripcion,
                        arc.unidad,
                        arc.cantidad,
                        preview,
                        arc.cantidad > decimal.Zero ? preview / arc.cantidad : decimal.Zero,
                        previewClp,
                        arc.incidez,
                        true));
                }
            }

            // With showPu fixed to true, totalCols is 7 in UF mode (Ítem, Descripción, UD, Cant,
            // P.U., Total, Equivalente) and 6 otherwise. totalSpan is 5 in both cases, so the
            // total label plus one or two value cells fill the row exactly.
            bool showPu = true;
            int totalCols = 5 + (showPu ? 1 : 0) + (muestraUf ? 1 : 0);
            int totalSpan = totalCols - (muestraUf ? 2 : 1);

            // The costs box sits above the table and shows the net total, the discount and, in UF
            // mode only, the CLP amount.
            void DrawCostsBox(ColumnDescriptor colDesc)
            {
                colDesc.Item().PaddingBottom(6).Element(cbox => cbox.Border(1f, Unit.Point).BorderColor(CNavy)
                    .Background(CSurface).Padding(8)
                    .Column(inner =>
                    {
                        inner.Item().PaddingBottom(4).Text("Resumen de Totales Ejecutivos")
                            .FontSize(9).Bold().FontColor(CNavy);

                        inner.Item().LineHorizontal(0.5f).LineColor(CLine);

                        inner.Item().PaddingTop(5).Row(row =>
                        {
                            row.RelativeItem().Text("Costo Neto (Total de la obra):").FontSize(8).Bold().FontColor(CText);
                            row.ConstantItem(110).AlignRight().Text(t => t.Span(muestraUf ? $"UF {FormatNumber(netUf)}" : $"$ {netClp:N0}").FontSize(9).Bold().FontColor(CNavy));
                        });

                        inner.Item().PaddingTop(2).Row(row =>
                        {
                            row.RelativeItem().Text("Descuento Aplicado (%):").FontSize(8).Bold().FontColor(CText);
                            row.ConstantItem(110).AlignRight().Text(t => t.Span($"{(descuentoPct * 100m):N1} %").FontSize(9).Bold().FontColor(CNavy));
                        });

                        if (muestraUf)
                        {
                            inner.Item().PaddingTop(2).Row(row =>
                            {
                                row.RelativeItem().Text("Ajuste (CLP) a tasa de hoy:").FontSize(8).Bold().FontColor(CText);
                                row.ConstantItem(110).AlignRight().Text(t => t.Span($"$ {netClp:N0}").FontSize(9).Bold().FontColor(CNavy));
                            });
                        }
                    }));
            }

            container.Page(page =>
            {
                DibujarHeaderPie(page);
                page.Content().PaddingHorizontal(36).PaddingVertical(14)
                    .Column(tableCol =>
                    {
                        Header(tableCol, "Detalle de Ítems de Oferta", $"Conversión estricta al corte UF={valorUf:N2} · IVA=No incluido");
                        tableCol.Item().PaddingTop(8).Column(DrawCostsBox);

                        tableCol.Item().PaddingTop(6).Table(table =>
                        {
                            table.ColumnsDefinition(c =>
                            {
                                // The column definitions, header cells and per-row cells all use
                                // the same showPu and muestraUf conditions. They must stay in
                                // step, or cells will shift into the wrong columns.
                                c.ConstantColumn(36);                          // Ítem
                                c.RelativeColumn(showPu ? 4f : 4.6f);          // Descripción
                                c.ConstantColumn(26);                          // UD
                                c.ConstantColumn(38);                          // Cant
                                if (showPu) c.ConstantColumn(52);              // P.U.
                                c.ConstantColumn(58);                          // Total
                                if (muestraUf) c.ConstantColumn(72);           // Equivalente
                            });

                            table.Header(h =>
                            {
                                Hd(h.Cell().Background(CNavy).Padding(4), "Ítem", false);
                                Hd(h.Cell().Background(CNavy).Padding(4), "Descripción", false);
                                Hd(h.Cell().Background(CNavy).Padding(4), "UD", false);
                                Hd(h.Cell().Background(CNavy).Padding(4), "Cant.", true);
                                if (showPu)
                                    Hd(h.Cell().Background(CNavy).Padding(4), "P.U. " + HdrMoneda, true);
                                Hd(h.Cell().Background(CNavy).Padding(4), "Total " + HdrMoneda, true);
                                if (muestraUf)
                                    Hd(h.Cell().Background(CNavy).Padding(4), HdrEquivalente, true);
                            });

                            // alt alternates the row backgrounds and is reset at each title, so
                            // the first item under every chapter starts on CWhite.
                            bool alt = false;
                            foreach (var r in offerRows)
                            {
                                if (r.EsTitulo)
                                {
                                    // A title row is one cell spanning every column. It uses only
                                    // Descripcion, so the null fields set by Titulo are never
                                    // read.
                                    table.Cell().ColumnSpan((uint)totalCols).Background(CHead)
                                        .BorderLeft(3f).BorderColor(CAccent)
                                        .PaddingLeft(8).PaddingRight(5).PaddingVertical(6)
                                        .Text(t => t.Span(r.Descripcion)
                                            .FontSize(8.5f).Bold().FontColor(CNavy));
                                    alt = false;
                                    continue;
                                }

                                string rowBg = alt ? CRowAlt : CWhite;
                                Tc(table.Cell().Background(rowBg).PaddingHorizontal(5).PaddingVertical(3), r.Item, false);
                                
                                var descCell = table.Cell().Background(rowBg).PaddingHorizontal(5).PaddingVertical(3);
                                // Rows built above pass no observaciones, so they take the plain
                                // branch. A non-blank value would add one indented, muted bullet
                                // per non-empty line under the description.
                                if (string.IsNullOrWhiteSpace(r.Observaciones))
                                {
                                    descCell.Text(t => t.Span(r.Descripcion).FontSize(8f).FontColor(CText));
                                }
                                else
                                {
                                    descCell.Column(tc =>
                                    {
                                        tc.Item().Text(t => t.Span(r.Descripcion).FontSize(8).FontColor(CText));

                                        var obsLines = r.Observaciones.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                                        foreach (var line in obsLines)
                                        {
                                            var t = line.Trim();
                                            if (string.IsNullOrWhiteSpace(t)) continue;
                                            tc.Item().PaddingTop(3).PaddingLeft(10).Row(rr =>
                                            {
                                                rr.ConstantItem(10).PaddingTop(0.5f).Text(pp => pp.Span("▪").FontSize(6.5f).FontColor(CBlue));
                                                rr.RelativeItem().Text(pp => pp.Span(t).FontSize(7.5f).FontColor(CMuted));
                                            });
                                        }
                                    });
                                }

                                Tc(table.Cell().Background(rowBg).PaddingHorizontal(5).PaddingVertical(3), r.Unidad, false);
                                Tc(table.Cell().Background(rowBg).PaddingHorizontal(5).PaddingVertical(3), moneyFormatter(r.Cantidad), true);
                                
                                // TotalUf holds the line total in CLP, as set by the builders
                                // above, and is converted to UF here for display. In CLP mode, a
                                // total of 1,200,000 with quantity 4 gives a P.U. of "$ 300,000".
                                // A quantity of zero or less leaves P.U. blank, and a total of
                                // zero or less leaves the total and equivalent cells blank.
                                decimal totalClpRow = r.TotalUf;
                                decimal totalUf = PriceConversion.ClpToUf(totalClpRow, valorUf);
                                if (showPu)
                                {
                                    decimal puUf = r.Cantidad > decimal.Zero ? totalUf / r.Cantidad : decimal.Zero;
                                    string puText = !(r.Cantidad > decimal.Zero)
                                        ? ""
                                        : muestraUf ? FormatNumber(puUf) : $"$ {totalClpRow / r.Cantidad:N0}";
                                    Tc(table.Cell().Background(rowBg).PaddingHorizontal(5).PaddingVertical(3), puText, true);
                                }

                                string totalText = !(totalClpRow > decimal.Zero)
                                    ? ""
                                    : muestraUf ? FormatNumber(totalUf) : $"$ {totalClpRow:N0}";
                                Tc(table.Cell().Background(rowBg).PaddingHorizontal(5).PaddingVertical(3), totalText, true);
                                if (muestraUf)
                                    Tc(table.Cell().Background(rowBg).PaddingHorizontal(5).PaddingVertical(3), totalClpRow > decimal.Zero ? FormatEquivalente(totalClpRow) : "", true);

                                alt = !alt;
                            }

                            // The label cell spans totalSpan columns, and the one or two total
                            // cells that follow complete the last row.
                            table.Cell().ColumnSpan((uint)totalSpan)
                                .Background(CNavy).PaddingVertical(5).PaddingHorizontal(6)
                                .Text(t => t.Span("TOTAL SIN IVA MEMO B").FontSize(8.5f).Bold().FontColor(CLight));
                            // The grand total is netClp, which equals totalVenta, so it matches
                            // the costs box and the executive summary. It does not include the
                            // annex rows a second time.
                            TcTotal(table.Cell().Background(CNavy).PaddingHorizontal(5).PaddingVertical(5),
                               muestraUf ? "UF " + FormatNumber(netUf) : $"$ {netClp:N0}", true);
                            if (muestraUf)
                                TcTotal(table.Cell().Background(CNavy).PaddingHorizontal(5).PaddingVertical(5),
                                   FormatEquivalente(netClp), true);
                        });
                    });
            });
        });

        // The whole document is laid out in memory and only then written to disk. A layout failure
        // therefore leaves no file and no history row.
        var bytes = document.GeneratePdf();
        
        // GetFullPath resolves a relative outputPath against the current directory before the
        // parent folder is created. For a root path the directory is null, and creation is
        // skipped.
        var dir = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        // WriteAllBytes replaces any existing file at this path.
        File.WriteAllBytes(outputPath, bytes);

        // The history row is inserted only after the file is written, on the connection returned
        // by Open. OR IGNORE makes a constraint conflict skip the insert instead of throwing.
        using var con = Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"INSERT OR IGNORE INTO ExportHistory (project_id, quote_id, path_archivo, tipo_documento, include_executive_summary)
            VALUES (@p, @q, @path, 'PDF', @inc);";
        cmd.Parameters.AddWithValue("@p",    projectId);
        cmd.Parameters.AddWithValue("@q",    quoteId);
        cmd.Parameters.AddWithValue("@path", outputPath);
        cmd.Parameters.AddWithValue("@inc",  includeExecutiveSummary ? 1 : 0);
        cmd.ExecuteNonQuery();
        // The same command is reused to read last_insert_rowid on that connection. It comes back
        // as a long and is narrowed to int for the result.
        cmd.CommandText = "SELECT last_insert_rowid();";
        return Task.FromResult((int)(long)cmd.ExecuteScalar()!);
    }
    
    /// <summary>
    /// Holds one table row, either a title or a priced line. Setters are private init, so rows are
    /// created only through the two factories below and never change after that.
    /// </summary>
    private sealed class OfferRow
    {
        public bool EsTitulo { get; private init; }
        public string Item { get; private init; } = null!;
        public string Descripcion { get; private init; } = null!;
        public string Unidad { get; private init; } = null!;
        public decimal Cantidad { get; private init; }
        public decimal Pu { get; private init; }
        public decimal TotalClp { get; private init; }
        public decimal TotalUf { get; private init; }
        public decimal Incidez { get; private init; }
        public bool ContableEnAnexo { get; private init; }
        public string Observaciones { get; private init; } = null!;

        /// <summary>
        /// A title carries only its text in Descripcion. The other fields are placeholders (null!,
        /// zero, Incidez 1) that the table renderer does not read for title rows.
        /// </summary>
        public static OfferRow Titulo(string texto) =>
            new()
            {
                EsTitulo = true,
                Item = null!,
                Descripcion = texto,
                Unidad = null!,
                Cantidad = 0m,
                Pu = 0m,
                TotalClp = 0m,
                TotalUf = 0m,
                Incidez = 1m,
                ContableEnAnexo = false,
                Observaciones = null!
            };

        /// <summary>
        /// Builds a priced line. observaciones defaults to null!, which the renderer treats as "no
        /// notes" through IsNullOrWhiteSpace.
        /// </summary>
        public static OfferRow Partida(
            string item,
            string descripcion,
            string unidad,
            decimal cantidad,
            decimal pu,
            decimal totalClp,
            decimal totalUf,
            decimal incidez,
            bool contableEnAnexo,
            string observaciones = null!) =>
            new()
            {
                EsTitulo = false,
                Item = item,
                Descripcion = descripcion,
                Unidad = unidad,
                Cantidad = cantidad,
                Pu = pu,
                TotalClp = totalClp,
                TotalUf = totalUf,
                Incidez = incidez,
                ContableEnAnexo = contableEnAnexo,
                Observaciones = observaciones
            };
    }
}
