/*
 * Builds a multi-page offer PDF with QuestPDF from an exported offer JSON byte array, and returns
 * null when the input is empty or the parsed offer has no line items. The JSON is parsed into an
 * offer, its metadata is filled in, and a report template is decoded from the offer's layout JSON.
 * Logos are read from disk, and CLP totals are computed along with optional UF equivalents. Items
 * are grouped into chapters ranked by CLP total. Pages are then emitted in a fixed order: the
 * cover, the chapter breakdown, an optional presentation letter, and a closing page whose annex
 * tables depend on the offer's data and the template's active tokens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MileTo.Application.Services;
using MileTo.Domain;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MileTo.Infrastructure;

public sealed partial class QuestPdfProjectExporter : IPdfProjectExporter
{
    // ---------------------------------------------------------------------
    // GENERATE
    // ---------------------------------------------------------------------
    public byte[]? Generate(
        byte[] exportDatosJson,
        decimal? currencyConversion = null,
        IReadOnlyList<ConsolidatedOfferSection>? consolidatedSections = null,
        ContextExportPackage? contextPackage = null,
        IReadOnlyList<ProjectExportImageOptions>? imageOptions = null,
        string? coverTitle = null,
        string? coverSubtitle = null,
        ReportTemplateCoverLayout coverLayout = ReportTemplateCoverLayout.Standard)
    {
        // The license is set on QuestPDF's global settings before any document is built, and every
        // call sets it again.
        QuestPDF.Settings.License = LicenseType.Community;

        // Null and zero-length input both return null before any parsing happens.
        if (exportDatosJson is null || exportDatosJson.Length == 0)
            return null;

        byte[] logoBytes = Array.Empty<byte>();
        byte[] clientLogoBytes = Array.Empty<byte>();

        // An offer that fails to parse, or parses with no items, also yields null rather than an
        // empty PDF.
        var offer = OfferDocumentService.Parse(exportDatosJson);
        if (offer is null || offer.Partidas.Count == 0)
            return null;

        // Reads the same JSON bytes again to fill the offer's metadata. It has to run before the
        // template decode, which reads offer.Meta.PdfLayoutJson.
        OfferDocumentService.PopulateMetadata(offer, exportDatosJson);

        // There are two fallbacks: a null layout JSON is replaced by the default JSON, and a
        // decode that returns null is replaced by the default template.
        var template = ReportTemplateJsonCodec.Decode(
                           offer.Meta.PdfLayoutJson ?? ReportTemplateJsonCodec.DefaultJson)
                       ?? ReportTemplateJsonCodec.Default();

        if (!string.IsNullOrWhiteSpace(offer.Meta.LogoPath) && File.Exists(offer.Meta.LogoPath))
        {
            // Any read error is swallowed, and the logo then stays the empty array declared above,
            // so the cover still renders.
            try { logoBytes = File.ReadAllBytes(offer.Meta.LogoPath); } catch { }
        }

        if (offer.Meta is not null &&
            !string.IsNullOrWhiteSpace(offer.Meta.ClienteLogoPath) &&
            File.Exists(offer.Meta.ClienteLogoPath))
        {
            // The client logo follows the same rule: a path that is blank, missing or unreadable
            // leaves the empty array.
            try { clientLogoBytes = File.ReadAllBytes(offer.Meta.ClienteLogoPath); } catch { }
        }

        // The cover-logo token in the template decides whether a generated folio is shown or a
        // dash placeholder.
        bool hasCoverExtra = ReportTemplateSemantics.Has(
            template.ActiveTokenIds,
            ReportTemplateSemantics.TokenCoverLogo);
        byte[] signatureBytes = Array.Empty<byte>();

        // Colores del informe
        Color CNavy = Color.FromHex("#104B81");
        Color CBlue = Color.FromHex("#3B8ED0");
        // CHead only backs the highlight box for the highest-incidence chapter.
        Color CHead = Color.FromHex("#DDEBF7");

        // The folio joins the current date with the current millisecond padded to three digits. At
        // 7 ms on a given day, the suffix is "-007".
        string folio = hasCoverExtra ? $"COT-{DateTime.Now:yyyyMMdd}-{DateTime.Now.Millisecond:000}" : "—";
        string? hash = null;
        // No culture argument is given, so the month name follows the thread's current culture
        // rather than cultureES.
        string date = DateTime.Now.ToString("dd 'de' MMMM, yyyy");
        // The validity date is today plus offer.Meta.Validity days. A validity of 30 gives the
        // date thirty days from now.
        string valid = DateTime.Now.AddDays(offer.Meta.Validity).ToString("dd-MM-yyyy");
        // The same es-CL culture object is also assigned to culture below, and the cover receives
        // it twice.
        var cultureES = System.Globalization.CultureInfo.CreateSpecificCulture("es-CL");

        // The net CLP total is the plain sum of every item's SubTotal, and chapter percentages and
        // the total rows are measured against it.
        decimal netClp = offer.Partidas.Sum(p => p.SubTotal);
        // An explicit currencyConversion argument takes precedence over the rate stored in the
        // offer's metadata.
        decimal? uf = currencyConversion ?? offer.Meta.CurrencyValue;
        // Converts CLP to UF only when the rate is positive and returns 0 otherwise, which avoids
        // a division by zero. With a rate of 36000, 1,800,000 CLP becomes 50 UF.
        decimal ToUf(decimal clp) => uf is > 0m ? clp / uf.Value : 0m;
        decimal netUf = ToUf(netClp);
        // Only the net UF total is rounded here, to two decimals. Chapter and area UF values keep
        // full precision.
        netUf = Math.Round(netUf, 2);
        // This flag adds or removes the UF column in every table below, so each column definition,
        // header and row must test it the same way.
        bool muestraUf = uf is > 0m;
        string HdrMoneda = "Subtotal (CLP)";
        string HdrEquivalente = "Equivalente CLP";

        // Desglose por capítulo
        var chapters = GetChapters(offer.Partidas)
            .Select(g =>
            {
                // The chapter's CLP total is the sum of its items, and its UF value comes from the
                // same ToUf conversion.
                decimal tClp = g.Sum(p => p.SubTotal);
                decimal tUf = ToUf(tClp);
                // The share is rounded to one decimal. For example, 250,000 of 1,000,000 gives
                // 25.0, and a net total of zero gives 0 for every chapter.
                return (Name: g.Key, ClpTotal: tClp, UfPartida: tUf, Pct: netClp > 0 ? Math.Round(tClp / netClp * 100m, 1) : 0m, Count: g.Count());
            })
            .OrderByDescending(x => x.ClpTotal)
            .ToList();

        var culture = cultureES;
        // Each container.Page call appends one page section in call order, and GeneratePdf renders
        // the whole document into the byte array returned at the end.
        var bytes = Document.Create(container =>
        {
            // ---- Portada estilo infografía (oferta) ------------------------
            container.Page(page =>
            {
                // The cover uses A4 with zero margin so the composer can draw edge to edge.
                page.Size(PageSizes.A4);
                page.Margin(0);
                // The cover receives the logos, totals, folio and dates computed above. When no
                // title or subtitle is passed, the fixed Spanish defaults are used.
                QuestPdfCoverComposer.RenderCover(
                    page.Content(),
                    culture,
                    offer,
                    template,
                    logoBytes,
                    clientLogoBytes,
                    coverTitle ?? "Cotización de Proyecto Redes y Datos",
                    coverSubtitle ?? "En Proyectos de Red LAN",
                    netUf,
                    netClp,
                    folio,
                    hash,
                    date,
                    valid,
                    cultureES,
                    signatureBytes,
                    coverLayout,
                    CNavy,
                    CBlue,
                    currencyConversion);
            });

            // ---- Página de desglose por capítulo ---------------------------
            if (chapters.Count > 0)
            {
                // The breakdown page is added only when GetChapters produced at least one group.
                container.Page(page =>
                {
                    // The same shared page setup is applied to the letter and closing pages as
                    // well.
                    EurusSetup(page);
                    page.Content().PaddingHorizontal(36).PaddingTop(14).PaddingBottom(14)
                    .Column(col =>
                    {
                        SectionTitle(col, "Distribución y Desglose por Capítulos", "Composición presupuestaria e incidencia porcentual por especialidad técnica.");

                        col.Item().PaddingTop(12).Column(barsCol =>
                        {
                            foreach (var ch in chapters)
                            {
                                barsCol.Item().PaddingBottom(8).Column(bc =>
                                {
                                    // Fila: nombre capítulo + totales
                                    bc.Item().Row(r =>
                                    {
                                        // Left side of the row: the chapter name, plus the item
                                        // count with a singular or plural label.
                                        r.RelativeItem().Text(t =>
                                        {
                                            t.Span(ch.Name).FontSize(8.5f).Bold().FontColor(CNavy);
                                            t.Span($"  ({ch.Count} {(ch.Count == 1 ? "partida" : "partidas")})").FontSize(7).FontColor(CMuted);
                                        });
                                        r.ConstantItem(220).AlignRight()
                                            .Text(t => {
                                                // With a UF rate, the bold figure is UF to three
                                                // decimals followed by the CLP amount. Without one,
                                                // only the CLP amount appears. Both end with the
                                                // percentage.
                                                t.Span(muestraUf ? $"UF {ch.UfPartida:N3}" : $"$ {ch.ClpTotal:N0}").FontSize(8).Bold().FontColor(CNavy);
                                                if (muestraUf)
                                                    t.Span($"  ·  $ {ch.ClpTotal:N0}  ·  ").FontSize(7.5f).FontColor(CMuted);
                                                else
                                                    t.Span("  ·  ").FontSize(7.5f).FontColor(CMuted);
                                                t.Span($"{ch.Pct:N1}%").FontSize(8).Bold().FontColor(CBlue);
                                            });
                                    });
                                    // Barra visual
                                    bc.Item().PaddingTop(2)
                                .Height(6).Background("#E2E8F0")
                                    .Row(br =>
                                    {
                                        // The share is clamped to at least 0.5 so that a tiny
                                        // chapter still shows a visible sliver. A chapter at 0.2%
                                        // draws items weighted 0.5 and 99.5.
                                        float pct = (float)Math.Clamp(ch.Pct, 0.5m, 100m);
                                        br.RelativeItem(pct)
                                            .Background(CNavy);
                                        // At 99.5% or more, the grey remainder is left out and the
                                        // bar is drawn as a single filled item.
                                        if (pct < 99.5f)
                                            br.RelativeItem(100 - pct)
                                                .Background("#E2E8F0");
                                    });
                                });
                            }
                        });

                        // Tabla resumen
                        col.Item().PaddingTop(10).Table(tbl =>
                        {
                            // QuestPDF fills table cells left to right, so the column count here
                            // must equal the number of header cells and the number of cells per
                            // row. That gives five columns with UF and four without.
                            tbl.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(4);
                                c.ConstantColumn(42);
                                if (muestraUf)
                                    c.ConstantColumn(70);
                                c.ConstantColumn(85);
                                c.ConstantColumn(55);
                            });

                            tbl.Header(h =>
                            {
                                HeaderCell(h.Cell().Background(CNavy).Padding(4), "Capítulo / Especialidad", false);
                                HeaderCell(h.Cell().Background(CNavy).Padding(4), "Partidas", true);
                                if (muestraUf)
                                    HeaderCell(h.Cell().Background(CNavy).Padding(4), "Subtotal UF", true);
                                HeaderCell(h.Cell().Background(CNavy).Padding(4), muestraUf ? HdrEquivalente : HdrMoneda, true);
                                HeaderCell(h.Cell().Background(CNavy).Padding(4), "Incidencia", true);
                            });

                            // Row backgrounds alternate, starting with white for the first
                            // chapter.
                            bool aRow = false;
                            foreach (var ch in chapters)
                            {
                                string bg = aRow ? CRowAlt : CWhite;
                                BodyCell(tbl.Cell().Background(bg).PaddingHorizontal(5).PaddingVertical(3), ch.Name, false, false);
                                BodyCell(tbl.Cell().Background(bg).PaddingHorizontal(5).PaddingVertical(3), ch.Count.ToString(), true, false);
                                if (muestraUf)
                                    BodyCell(tbl.Cell().Background(bg).PaddingHorizontal(5).PaddingVertical(3), evUf(ch.UfPartida), true, false);
                                BodyCell(tbl.Cell().Background(bg).PaddingHorizontal(5).PaddingVertical(3), evUs(ch.ClpTotal), true, false);
                                BodyCell(tbl.Cell().Background(bg).PaddingHorizontal(5).PaddingVertical(3), $"{ch.Pct:N1}%", true, true);
                                aRow = !aRow;
                            }
                            // Fila total
                            tbl.Cell().ColumnSpan(2).Background(CNavy).PaddingHorizontal(5).PaddingVertical(5).Text(t => t.Span("TOTAL GENERAL PRESUPUESTO").FontSize(7.5f).Bold().FontColor(CWhite));
                            // The label cell spans the name and count columns, which keeps the
                            // total row at the same column count as the data rows.
                            if (muestraUf)
                                TotalCell(tbl.Cell().Background(CNavy).PaddingHorizontal(5).PaddingVertical(5), "UF " + evUf(netUf), true);
                            TotalCell(tbl.Cell().Background(CNavy).PaddingHorizontal(5).PaddingVertical(5), evUs(netClp), true);
                            // The total's percentage is a fixed literal, even though the rounded
                            // chapter shares may not add up to exactly 100.
                            TotalCell(tbl.Cell().Background(CNavy).PaddingHorizontal(5).PaddingVertical(5), "100.0%", true);
                        });

                        // Capítulo de mayor incidencia
                        var maxChap = chapters.OrderByDescending(x => x.ClpTotal).FirstOrDefault();
                        // The chapters are already sorted by CLP total, so this picks the first
                        // one. With no chapters, FirstOrDefault returns a default tuple whose Name
                        // is null, and the blank-name test skips the box.
                        if (!string.IsNullOrWhiteSpace(maxChap.Name))
                        {
                            // The highlight box uses a light fill with a blue left border. Its
                            // text comes from ChapterHighlight for the top chapter.
                            col.Item().PaddingTop(10).Background(CHead).BorderLeft(3).BorderColor(CBlue).Padding(8)
                                .Text(t => ChapterHighlight(t, maxChap));
                        }
                    });
                });
            }

            // ---- Carta presentación ----
            {
                // Title and subtitle are trimmed, and null becomes empty, so that whitespace-only
                // values count as absent.
                var letterTitle = offer.Meta.Title?.Trim() ?? "";
                var letterText = offer.Meta.Subtitle?.Trim() ?? "";
                // The letter page is created only when at least one of the two has text, and each
                // of them is printed only if it is non-blank.
                if (!string.IsNullOrWhiteSpace(letterTitle) || !string.IsNullOrWhiteSpace(letterText))
                {
                    container.Page(page =>
                    {
                        EurusSetup(page);
                        page.Content().PaddingHorizontal(36).PaddingTop(14).PaddingBottom(14)
                            .Column(col =>
                            {
                                SectionTitle(col, "Sección Informativa", "Documento formal destinado al cliente institucional.");
                                if (!string.IsNullOrWhiteSpace(letterTitle))
                                    col.Item().PaddingTop(9).Text(letterTitle)
                                        .FontSize(11.5f).Bold().FontColor(CNavy);
                                if (!string.IsNullOrWhiteSpace(letterText))
                                    col.Item().PaddingTop(9).Text(letterText)
                                        .FontSize(8.5f).LineHeight(1.65f).FontColor(CText);
                            });
                    });
                }
            }

            // ---- Contexto inferior (áreas/productos/planos) ----
            bool hasAreas = offer.Areas?.Count > 0
                && ReportTemplateSemantics.Has(template.ActiveTokenIds, ReportTemplateSemantics.TokenAreas);
            // Each annex needs both a non-empty collection on the offer and its token active in
            // the template. A null collection makes the comparison false.
            bool hasProductos = offer.Productos?.Count > 0
                && ReportTemplateSemantics.Has(template.ActiveTokenIds, ReportTemplateSemantics.TokenProductos);
            bool hasPlanos = offer.Planos?.Count > 0
                && ReportTemplateSemantics.Has(template.ActiveTokenIds, ReportTemplateSemantics.TokenPlanos);

            // The closing page is always added, whether or not any annex table appears on it.
            container.Page(page =>
            {
                EurusSetup(page);
                page.Content().PaddingHorizontal(36).PaddingTop(14).PaddingBottom(14)
                    .Column(col =>
                    {
                        // The page heading changes with the content: an annex title when any table
                        // will follow, and an acceptance-only title when only the signature block
                        // remains.
                        string ctxTitulo = hasAreas || hasProductos || hasPlanos
                            ? "Anexos Técnicos de Respaldo y Cierre"
                            : "Aceptación y Cierre de Oferta";
                        string ctxSub = hasAreas || hasProductos || hasPlanos
                            ? "Documentación complementaria, especificaciones técnicas, antecedentes y formalización."
                            : "Formalización comercial y firmas de conformidad de las partes.";
                        SectionTitle(col, ctxTitulo, ctxSub);

                        // Áreas de trabajo con totales
                        if (hasAreas)
                        {
                            // ShowEntire keeps the heading block on one page instead of splitting
                            // it across a page break.
                            col.Item().ShowEntire().Column(c => AreasHeading(c));
                            col.Item().PaddingTop(6).Table(t =>
                            {
                                t.ColumnsDefinition(cols =>
                                {
                                    // There are four or five relative columns. The optional UF
                                    // column sits before the CLP column and must match the header
                                    // and body order.
                                    cols.RelativeColumn(1.8f);
                                    cols.RelativeColumn(1.2f);
                                    cols.RelativeColumn(1.3f);
                                    if (muestraUf)
                                    {
                                        cols.RelativeColumn(1.5f);
                                    }
                                    cols.RelativeColumn(1.5f);
                                });
                                t.Header(h =>
                                {
                                    HeaderCell(h.Cell().Background(CNavy).Padding(4), "Área de Trabajo", false);
                                    HeaderCell(h.Cell().Background(CNavy).Padding(4), "Piso", false);
                                    HeaderCell(h.Cell().Background(CNavy).Padding(4), "Referencia", false);
                                    if (muestraUf)
                                    {
                                        HeaderCell(h.Cell().Background(CNavy).Padding(4), "Subtotal UF", true);
                                    }
                                    HeaderCell(h.Cell().Background(CNavy).Padding(4), "Subtotal CLP", true);
                                });
                                // Areas are listed by NroArea. Each area's total is recomputed
                                // from the items whose AreaId equals the area's Id.
                                foreach (var area in offer.Areas.OrderBy(x => x.NroArea))
                                {
                                    // Items not linked to any listed area appear in no row, so the
                                    // area rows need not add up to the net total.
                                    decimal areaClp = offer.Partidas.Where(p => p.AreaId == area.Id).Sum(p => p.SubTotal);
                                    decimal areaUf = ToUf(areaClp);
                                    BodyCell(t.Cell(), area.Nombre, false, false);
                                    // A missing floor name or reference is shown as a dash.
                                    BodyCell(t.Cell(), area.NombrePiso ?? "-", false, false);
                                    BodyCell(t.Cell(), area.Referencia?.Nombre ?? "-", false, false);
                                    if (muestraUf)
                                    {
                                        BodyCell(t.Cell(), evUf(areaUf), true, false);
                                    }
                                    BodyCell(t.Cell(), evUs(areaClp), true, false);
                                }
                            });
                        }

                        if (hasProductos)
                        {
                            col.Item().ShowEntire().Column(c => ProductosHeading(c));
                            // Product prices come straight from each product's stored fields and
                            // are not converted with ToUf, so the UF column shows PrecioUfNeto as
                            // stored.
                            col.Item().PaddingTop(6).Table(t =>
                            {
                                t.ColumnsDefinition(cols =>
                                {
                                    cols.RelativeColumn(1.6f);
                                    cols.RelativeColumn(2.3f);
                                    if (muestraUf)
                                    {
                                        cols.RelativeColumn(1.4f);
                                    }
                                    cols.RelativeColumn(1.3f);
                                    cols.RelativeColumn(1.4f);
                                });
                                t.Header(h =>
                                {
                                    HeaderCell(h.Cell().Background(CNavy).Padding(4), "Código", false);
                                    HeaderCell(h.Cell().Background(CNavy).Padding(4), "Descripción Técnica Completa", false);
                                    if (muestraUf)
                                    {
                                        HeaderCell(h.Cell().Background(CNavy).Padding(4), "P. Unit. UF", true);
                                    }
                                    HeaderCell(h.Cell().Background(CNavy).Padding(4), "P. Unit. CLP", true);
                                    HeaderCell(h.Cell().Background(CNavy).Padding(4), "Total Neto CLP", true);
                                });
                                // Products are listed by code in ascending order.
                                foreach (var prod in offer.Productos.OrderBy(u => u.Codigo))
                                {
                                    BodyCell(t.Cell(), prod.Codigo, false, false);
                                    // The description cell is given a fixed width of 160.
                                    BodyCell(t.Cell().Width(160), prod.Descripcion, false, false);
                                    if (muestraUf)
                                    {
                                        BodyCell(t.Cell(), evUf(prod.PrecioUfNeto), true, false);
                                    }
                                    BodyCell(t.Cell(), evUs(prod.PrecioClpNeto), true, false);
                                    BodyCell(t.Cell(), evUs(prod.SubTotalNeto), true, false);
                                }
                            });
                        }

                        if (hasPlanos)
                        {
                            col.Item().ShowEntire().Column(c => PlanosHeading(c));
                            col.Item().PaddingTop(6).Table(t =>
                            {
                                t.ColumnsDefinition(cols =>
                                {
                                    cols.RelativeColumn(3.5f);
                                    cols.RelativeColumn(1.5f);
                                });
                                t.Header(h =>
                                {
                                    HeaderCell(h.Cell().Background(CNavy).Padding(4), "Nombre del Plano / Planimetría", false);
                                    HeaderCell(h.Cell().Background(CNavy).Padding(4), "Revisión", false);
                                });
                                // Plans are listed newest upload first. The revision column always
                                // shows the literal "N/A".
                                foreach (var pl in offer.Planos.OrderByDescending(x => x.Uploaded))
                                {
                                    BodyCell(t.Cell(), pl.Name, false, false);
                                    BodyCell(t.Cell(), "N/A", false, false);
                                }
                            });
                        }

                        // The signature block is always the last item on the closing page and is
                        // kept whole on one page.
                        col.Item().ShowEntire().Column(c => FirmaSection(c));
                    });
            });
            }).GeneratePdf();

        // Returns the rendered PDF bytes. Null is returned only by the early exits above.
        return bytes;
    }
}
