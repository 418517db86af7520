/*
 * Renders a project's cost offer as an A4 PDF with QuestPDF. All of the work happens inside one
 * method, whose local functions capture shared state set up at its start: the template, the offer
 * settings, the currency presenter, any loaded image bytes and the derived totals. Data from the
 * export context and the cost breakdown becomes formatted strings, a list of cost areas and a list
 * of chapters. These then feed up to six page groups, added in a fixed order: cover, presentation
 * letter, executive summary, chapter chart, terms and itemized detail. Each group is switched on
 * or off by template or offer flags. Generation runs synchronously, so the returned task is
 * already complete.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MileTo.Infrastructure;

public sealed partial class QuestPdfProjectExporter : IPdfProjectExporter
{
    /// <summary>
    /// Builds the whole document before returning. Exceptions from reading settings or writing the
    /// PDF are thrown from this call itself rather than stored in the returned task, because the
    /// method is not async.
    /// </summary>
    public Task ExportAsync(ExportProjectContext ctx, CostBreakdown cost, string outputPath)
    {
        // When the context carries no template, a default standard commercial template is used, so
        // every later template read has an object to read from.
        var template = ctx.ReportTemplate ?? ExportReportTemplateSettings.CreateDefault(ExportReportTemplates.StandardCommercial);
        // The es-CL culture uses a dot as the thousands separator and a comma as the decimal
        // separator, and it gives Spanish month names. All local number and date helpers below
        // format through it.
        var cultureES = new System.Globalization.CultureInfo("es-CL");
        // The presenter decides which currency the document displays, its reference currency and
        // its UF value. The string helpers and the currency flags below all ask it.
        var monedaDoc = new ExportCurrencyPresenter(template, 40000m);

        // ─── Corporate Design Theme ───
        var CNavy = "#1E3A8A";               // Dark blue
        var CBlue = "#3B82F6";               // Accent blue
        const string CSlate = "#475569";     // Muted text
        const string CBg = "#F8FAFC";        // Table alt row background
        var CHead = "#F1F5F9";               // Table header background
        var CAccent = "#0369A1";             // Sky blue accent

        // Local helpers for text formatting
        string Num(decimal v) => v.ToString("#,##0.000", cultureES);
        // Rounds to whole units with group separators, so 1234567 becomes "1.234.567". It is only
        // used for the UF reference value card.
        string NumClp(decimal v) => v.ToString("N0", cultureES);
        // Presents an amount given in CLP in the document's display currency, leaving the
        // formatting to the currency presenter.
        string FmtClp(decimal clp) => monedaDoc.DesdeClp(clp);
        // Presents a CLP amount as its equivalent in the reference currency. The summary and chart
        // pages use it when the display currency is CLP.
        string EquivClp(decimal clp) => monedaDoc.EquivalenteClp(clp);
        // Writes the day, the Spanish month name and the year, joined by the literal word "de",
        // for example "5 de marzo de 2025".
        string FmtDate(DateTime d) => d.ToString("d 'de' MMMM 'de' yyyy", cultureES);

        // Logo bytes
        byte[]? logoBytes = null;
        // A blank path skips the check entirely, and a path that does not point to a file leaves
        // logoBytes null. In both cases the header falls back to printing the company name.
        if (!string.IsNullOrWhiteSpace(template.CompanyLogoPath) && File.Exists(template.CompanyLogoPath))
        {
            // Any read failure is swallowed and leaves the bytes null, so a locked or unreadable
            // logo drops the image instead of aborting the export.
            try { logoBytes = File.ReadAllBytes(template.CompanyLogoPath); } catch { /* ignore */ }
        }

        // Offer details
        var offer = OfferPdfSettings.FromProject(ctx);
        // Shown as text in the header when no logo is available, and after the folio in the footer
        // when it is not blank.
        var companyName = ctx.Project.EmpresaNombre;
        // The folio is today's date as eight digits, followed by a slash and the project name. It
        // is recomputed on every export, so exporting the same project on another day gives a
        // different folio.
        var folio = $"{DateTime.Today:yyyyMMdd}/{ctx.Project.Nombre}";
        // The project's last modification date is shown in the footer as the date up to which
        // prices apply.
        var fechaMaxima = ctx.Project.FechaModificacion;

        // Client logo bytes
        byte[]? clientLogoBytes = null;
        // The client logo is loaded only when the offer asks for the client letterhead. Otherwise
        // every logo row leaves its left slot empty.
        if (offer.IncludeClientLetterhead &&
            !string.IsNullOrWhiteSpace(offer.ClientLogoPath) &&
            File.Exists(offer.ClientLogoPath))
        {
            // As with the company logo, a failed read is ignored and the client logo is simply not
            // drawn.
            try { clientLogoBytes = File.ReadAllBytes(offer.ClientLogoPath); } catch { /* ignore */ }
        }

        // Offer summary totals
        var netUf = PriceConversion.ClpToUf(cost.Total, PriceConversion.UfValue);
        // The cost breakdown total is the net amount in CLP. It is the denominator for every
        // percentage in the document.
        var netClp = cost.Total;
        var hash = ExportHelpers.ShortHash(ctx.Project.Guid);
        var date = DateTime.Today;
        // The validity end date is today plus the offer's validity days, for example 30 days after
        // the issue date. It is printed on the cover.
        var valid = date.AddDays(offer.ValidityDays);

        // Signature bytes
        byte[]? signatureBytes = null;
        // The signature image is loaded only when the offer enables the digital signature. Even
        // then, the cover shows it only for the box and letterhead layouts.
        if (offer.IncludeDigitalSignature &&
            !string.IsNullOrWhiteSpace(offer.SignatureImagePath) &&
            File.Exists(offer.SignatureImagePath))
        {
            // A read failure leaves the bytes null, which removes the whole signature block from
            // the cover.
            try { signatureBytes = File.ReadAllBytes(offer.SignatureImagePath); } catch { /* ignore */ }
        }
        var displayCurrency = monedaDoc.EffectiveCurrency;
        // Any display currency other than "CLP" switches the summary, chart and detail pages to
        // their UF-style values and headers.
        var muestraUf = displayCurrency != "CLP";
        // The presenter's UF value is used when a non-CLP currency is shown. Otherwise the global
        // value from PriceConversion applies. This rate drives the chapter conversions and the
        // detail unit prices.
        var valorUf = muestraUf ? monedaDoc.ValorUf : PriceConversion.UfValue;
        // Builds one flat list that mixes title rows and item rows. The chapter pass and the
        // detail table both walk it in this order.
        var offerRows = PdfProjectExportData.BuildOfferRows(ctx, template);
        // These column headings for the detail table depend on the display currency: the display
        // currency name and the reference currency name, or the fixed CLP and UF labels.
        var HdrMoneda = muestraUf ? $"P. UNIT ({displayCurrency})" : "P. UNIT (CLP)";
        var HdrEquivalente = muestraUf ? $"P. UNIT EQUIV. ({monedaDoc.ReferenceCurrency})" : "P. UNIT EQUIV. (UF)";

        // Desglose de áreas
        var areas = new[]
        {
            ("Tableros Eléctricos + M.O.", cost.TablerosSum),
            ("Bandejas / Canalizaciones", cost.BandejasSum),
            ("Barras Blindobarras", cost.BarrasSum),
            ("Puesta a Tierra", cost.SptSum),
            ("Pararrayos & Manta", cost.PararayosSum + cost.MantaSum),
            ("Sistemas Auxiliares", cost.ExtraItemsSum)
        }.Where(a => a.Item2 > 0m).ToList();

        // Sets up every page except the cover: A4 with no margin, so content insets come from
        // explicit padding; a default text style; the optional draft watermark; a 34pt navy header
        // band; and a 28pt footer.
        void ConfigurePage(PageDescriptor page)
        {
            page.Size(PageSizes.A4);
            page.Margin(0);
            page.DefaultTextStyle(x => x.FontSize(9.5f).FontColor(CSlate));
            // The watermark needs both conditions: the export is a draft, and the template allows
            // watermarks. Drawing it in the foreground layer puts it over the page content.
            if (ctx.IsDraft && template.ShowDraftWatermark)
            {
                page.Foreground().AlignCenter().AlignMiddle()
                    .Text(t => t.Span("REVISIÓN PRELIMINAR").FontSize(46).Bold().FontColor("#E5E7EB"));
            }

            // The header and footer are drawn by QuestPDF on each physical page of a page group,
            // so long tables that spill over still carry them.
            page.Header().Height(34f).Background(CNavy).PaddingHorizontal(36f).Row(ComposeHeader);
            page.Footer().Height(28f).PaddingHorizontal(36f).BorderTop(0.5f).BorderColor("#CBD5E1").Row(ComposeFooter);
        }

        // Splits the header 2:3. The left part holds the company logo, or the company name when no
        // logo loaded, followed by a fixed trade label. The right part holds the project title
        // and, when present, the client name.
        void ComposeHeader(RowDescriptor row)
        {
            row.RelativeItem(2f).AlignMiddle().Row(lr =>
            {
                if (logoBytes != null)
                {
                    // The logo is scaled to fit a 20pt height, so wide logos keep their aspect
                    // ratio inside the 34pt band.
                    lr.AutoItem().Height(20f).Image(logoBytes).FitHeight();
                }
                else
                {
                    lr.AutoItem().Text(t =>
                    {
                        t.Span(companyName).FontSize(8.5f).Bold().FontColor(CWhite);
                    });
                }

                lr.RelativeItem(1f).PaddingLeft(10f).AlignMiddle().Text(t =>
                {
                    t.Span("INSTALACIONES ELÉCTRICAS").FontSize(8.5f).Bold().FontColor(CWhite);
                });
            });

            row.RelativeItem(3f).AlignMiddle().AlignRight().Text(t =>
            {
                t.Span(ctx.ProjectTitle).FontSize(8f).Bold().FontColor(CWhite);
                // A blank client name drops the separator as well, so no dangling dot appears
                // after the title.
                if (!string.IsNullOrWhiteSpace(ctx.ClientName))
                {
                    t.Span("  ·  " + ctx.ClientName).FontSize(7.5f).FontColor("#93C5FD");
                }
            });
        }

        // Splits the footer into three parts weighted 2:3:1: folio and company on the left, price
        // validity in the middle, page counter on the right.
        void ComposeFooter(RowDescriptor row)
        {
            row.RelativeItem(2f).AlignMiddle().Text(t =>
            {
                t.Span("Folio: " + folio).FontSize(7.5f).Bold().FontColor(CNavy);
                if (!string.IsNullOrWhiteSpace(companyName))
                {
                    t.Span("  ·  " + companyName).FontSize(7.5f).FontColor(CMuted);
                }
            });

            row.RelativeItem(3f).AlignMiddle().AlignCenter().Text(t =>
            {
                // The validity days count is printed as given, next to the modification date, not
                // next to the computed validity end date.
                t.Span($"Precios vigentes al {fechaMaxima:dd/MM/yyyy} · Validez: {offer.ValidityDays} días corridos")
                 .FontSize(7f).FontColor(CMuted).Italic();
            });
            row.RelativeItem(1f).AlignMiddle().AlignRight().Text(t =>
            {
                t.Span("Pág. ").FontSize(7.5f).FontColor(CMuted);
                // QuestPDF fills in the current page number and the total page count at generation
                // time, so the counter covers pages from every group, including the cover.
                t.CurrentPageNumber().FontSize(7.5f).Bold().FontColor(CNavy);
                t.Span(" / ").FontSize(7.5f).FontColor(CMuted);
                t.TotalPages().FontSize(7.5f).FontColor(CMuted);
            });
        }

        // Draws an uppercase title and an optional italic subtitle, followed by a 1.2pt navy rule.
        // It appends items to the caller's column, so it must be called inside a column layout.
        void SectionTitle(ColumnDescriptor col, string title, string? subtitle = null)
        {
            col.Item().Row(r =>
            {
                r.RelativeItem(1f).Column(tc =>
                {
                    tc.Item().Text(t =>
                    {
                        t.Span(title.ToUpperInvariant()).FontSize(11.5f).Bold().FontColor(CNavy).LetterSpacing(0.03f);
                    });
                    if (!string.IsNullOrWhiteSpace(subtitle))
                    {
                        tc.Item().PaddingTop(2f).Text(t =>
                        {
                            t.Span(subtitle).FontSize(8f).FontColor(CMuted).Italic();
                        });
                    }
                });
            });
            col.Item().PaddingTop(4f).LineHorizontal(1.2f).LineColor(CNavy);
        }

        // Adds each page group in the order it appears here. That order is the reading order of
        // the PDF. The chapter list is built between the letter and the summary, so both
        // chapter-dependent pages can use it.
        void ComposeDocument(IDocumentContainer composer)
        {
            // The cover repeats the page setup inline instead of calling ConfigurePage, which
            // leaves it without the header band and footer.
            if (template.ShowCover)
            {
                // Blank cover titles fall back to the offer title. Non-blank ones are trimmed
                // before they are uppercased below.
                var coverTitle = string.IsNullOrWhiteSpace(template.CoverTitle) ? offer.OfferTitle : template.CoverTitle.Trim();
                var coverSubtitle = string.IsNullOrWhiteSpace(template.CoverSubtitle) ? template.TemplateName : template.CoverSubtitle.Trim();
                // The layout resolved from the template's ordered fields controls only whether the
                // signature block may appear on this page.
                var coverLayout = ReportTemplateCoverLayout.Resolve(template.OrderedFields);

                composer.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(0);
                    page.DefaultTextStyle(x => x.FontSize(9.5f).FontColor(CSlate));
                    if (ctx.IsDraft && template.ShowDraftWatermark)
                    {
                        page.Foreground().AlignCenter().AlignMiddle()
                            .Text("REVISIÓN PRELIMINAR").FontSize(46).Bold().FontColor("#E5E7EB");
                    }

                    page.Content().PaddingLeft(46).Column(col =>
                    {
                        // Each page begins with this 48pt row: client logo on the left and company
                        // logo on the right, each fitted to 28pt. A slot whose image is missing
                        // stays empty but still takes its half of the width.
                        col.Item().Height(48).AlignLeft().AlignMiddle().Row(lr =>
                        {
                            lr.RelativeItem(1f).AlignLeft().AlignMiddle().Element(slot =>
                            {
                                if (clientLogoBytes != null) slot.Height(28).Image(clientLogoBytes).FitHeight();
                            });
                            lr.RelativeItem(1f).AlignRight().AlignMiddle().Element(slot =>
                            {
                                if (logoBytes != null) slot.Height(28).Image(logoBytes).FitHeight();
                            });
                        });

                        // This empty item only adds vertical space, pushing the title card 100pt
                        // down the cover.
                        col.Item().PaddingTop(100f);

                        // Card block
                        col.Item().Border(0.5f).BorderColor("#CBD5E1").Background(CBg).Padding(16f).Column(box =>
                        {
                            box.Spacing(10);

                            // OFERTA TÉCNICO ECONÓMICA
                            box.Item().Row(r =>
                            {
                                r.RelativeItem().Text(t =>
                                {
                                    t.Span(coverTitle.ToUpperInvariant()).FontSize(22f).Bold().FontColor(CNavy).LetterSpacing(0.02f);
                                });
                            });

                            // Línea de tablero
                            box.Item().PaddingVertical(6f).LineHorizontal(0.8f).LineColor(CBlue);
                        });

                        // Vigencia destacada
                        col.Item().PaddingTop(14f).Border(1.2f).BorderColor(CBlue).Background(CHead).Padding(10f).Row(r =>
                        {
                            r.RelativeItem().AlignMiddle().Text(t =>
                            {
                                t.Span("FECHA DE EMISIÓN: ").FontSize(8.5f).Bold().FontColor(CNavy);
                                t.Span(FmtDate(date)).FontSize(8.5f).FontColor(CSlate);
                            });
                            r.RelativeItem().AlignMiddle().AlignRight().Text(t =>
                            {
                                t.Span("VIGENTE HASTA: ").FontSize(8.5f).Bold().FontColor(CNavy);
                                t.Span(FmtDate(valid)).FontSize(8.5f).FontColor(CSlate);
                            });
                        });

                        // Sección de firma profesional
                        if (signatureBytes != null && (coverLayout.Mode == CoverMode.Box || coverLayout.Mode == CoverMode.Letterhead))
                        {
                            col.Item().PaddingTop(20f).Row(r =>
                            {
                                // The 1.2 / 0.8 / 1.2 weights leave an empty left spacer, centre
                                // the signature column and put the client approval slot on the
                                // right.
                                r.RelativeItem(1.2f);
                                r.RelativeItem(0.8f).AlignCenter().Column(sig =>
                                {
                                    sig.Item().AlignCenter().Height(32).Image(signatureBytes).FitHeight();
                                    sig.Item().PaddingTop(2f).LineHorizontal(0.5f).LineColor(CNavy);
                                    sig.Item().AlignCenter().Text(t =>
                                    {
                                        t.Span("Atentamente,").FontSize(7.5f).FontColor(CMuted);
                                    });
                                    sig.Item().AlignCenter().Text(t =>
                                    {
                                        // A blank signer name falls back to a generic commercial
                                        // manager title, so the signature line is never left
                                        // unlabelled.
                                        t.Span(string.IsNullOrWhiteSpace(offer.SignerName) ? "Gerente Comercial" : offer.SignerName).FontSize(7.5f).Bold().FontColor(CNavy);
                                    });
                                    if (!string.IsNullOrWhiteSpace(offer.SignerRut))
                                    {
                                        sig.Item().AlignCenter().Text(t => t.Span($"RUT: {offer.SignerRut}").FontSize(7.2f).FontColor(CMuted));
                                    }
                                });
                                r.RelativeItem(1.2f).AlignMiddle().AlignRight().Element(slot =>
                                {
                                    // The fixed 110pt width keeps the client approval line short
                                    // and aligned to the bottom of its slot, no matter how tall
                                    // the signature column grows.
                                    slot.Width(110).AlignBottom().Column(foot =>
                                    {
                                        foot.Item().PaddingBottom(3f).Text(t => t.Span("Firma cliente conforme:").FontSize(7.5f).Italic().FontColor(CMuted));
                                        foot.Item().LineHorizontal(0.6f).LineColor(CNavy);
                                        foot.Item().PaddingTop(2f).AlignCenter().Text(t => t.Span("Visto Bueno Cliente").FontSize(7.5f).Bold().FontColor(CNavy));
                                    });
                                });
                            });
                        }

                        col.Item().PaddingTop(32f).Text("Documento confidencial y de propiedad exclusiva de la empresa emisora. NO comprometemos valores unitarios project.")
                           .FontSize(7.5f).Italic().FontColor(CMuted);
                    });
                });
            }

            // ──────────────────────────────────────────────────────
            // Página de Carta de Presentación y Contrato
            // ──────────────────────────────────────────────────────
            if (offer.IncludePresentationLetter && !string.IsNullOrWhiteSpace(offer.PresentationLetterText))
            {
                // The letter page appears only when enabled with non-blank text. Its title falls
                // back to a default heading when none is given.
                var letterTitle = string.IsNullOrWhiteSpace(offer.PresentationLetterTitle) ? "CARTA DE PRESENTACIÓN DE LA OFERTA" : offer.PresentationLetterTitle.Trim();
                var letterText = offer.PresentationLetterText;

                composer.Page(page =>
                {
                    ConfigurePage(page);

                    page.Content().PaddingLeft(46).Column(col =>
                    {
                        // Top Logos area
                        col.Item().Height(48).AlignLeft().AlignMiddle().Row(lr =>
                        {
                            lr.RelativeItem(1f).AlignLeft().AlignMiddle().Element(slot =>
                            {
                                if (clientLogoBytes != null) slot.Height(28).Image(clientLogoBytes).FitHeight();
                            });
                            lr.RelativeItem(1f).AlignRight().AlignMiddle().Element(slot =>
                            {
                                if (logoBytes != null) slot.Height(28).Image(logoBytes).FitHeight();
                            });
                        });

                        // Header navy band
                        col.Item().PaddingTop(40f).Background(CNavy).Padding(8f).Text(t =>
                        {
                            t.Span(letterTitle.ToUpperInvariant())
                             .FontSize(14.5f).Bold().FontColor(CWhite).LetterSpacing(0.03f);
                        });

                        // Borde de acento
                        col.Item().LineHorizontal(1.5f).LineColor(CBlue);

                        // The letter text is written as a single span, so its length decides
                        // whether this page group grows to more than one page.
                        col.Item().PaddingTop(18f).Text(t =>
                        {
                            t.Span(letterText)
                             .FontSize(9.5f).FontColor(CSlate).LineHeight(1.65f);
                        });
                    });
                });
            }

            // ──────────────────────────────────────────────────────
            // Cálculos de Distribución de Capítulos
            // ──────────────────────────────────────────────────────
            var chapters = new List<(string name, decimal clp, decimal uf, decimal pct, int count)>();
            // Item rows that come before the first title row are collected under this default
            // chapter name.
            string currentChapterName = "1. INSTALACIONES GENERALES";
            decimal currentChapterClp = 0m;
            int currentChapterCount = 0;

            // Walks the rows once. A title row closes the running chapter and starts a new one.
            // Item rows add their TotalUf to the running amount and raise the item count. For
            // example: title A, two items, title B, one item gives chapter A with two items and
            // chapter B with one.
            foreach (var r in offerRows)
            {
                if (r.EsTitulo)
                {
                    // A chapter is kept only if it has items or a positive amount. Two title rows
                    // in a row therefore drop the first one, and so does an empty default chapter.
                    if (currentChapterCount > 0 || currentChapterClp > 0m)
                    {
                        decimal uf = PriceConversion.ClpToUf(currentChapterClp, valorUf);
                        // The share is the chapter amount over the net total times 100. For
                        // example, 250000 of 1000000 gives 25. A zero or negative net total gives
                        // 0 instead of dividing by zero.
                        decimal pct = netClp > 0 ? (currentChapterClp / netClp) * 100m : 0m;
                        chapters.Add((currentChapterName, currentChapterClp, uf, pct, currentChapterCount));
                    }
                    currentChapterName = r.Descripcion;
                    currentChapterClp = 0m;
                    currentChapterCount = 0;
                }
                else
                {
                    currentChapterClp += r.TotalUf;
                    currentChapterCount++;
                }
            }
            // The loop only closes chapters when it meets a title, so the last running chapter has
            // to be closed here under the same keep rule.
            if (currentChapterCount > 0 || currentChapterClp > 0m)
            {
                decimal uf = PriceConversion.ClpToUf(currentChapterClp, valorUf);
                decimal pct = netClp > 0 ? (currentChapterClp / netClp) * 100m : 0m;
                chapters.Add((currentChapterName, currentChapterClp, uf, pct, currentChapterCount));
            }

            // ──────────────────────────────────────────────────────
            // Página de Resumen General de Estimación
            // ──────────────────────────────────────────────────────
            if (template.ShowExecutiveSummary)
            {
                composer.Page(page =>
                {
                    ConfigurePage(page);

                    // The executive summary always shows the three value cards. The area table
                    // below it is added only when at least one area has a positive amount.
                    page.Content().PaddingLeft(46).Column(col =>
                    {
                        // Top Logos area
                        col.Item().Height(48).AlignLeft().AlignMiddle().Row(lr =>
                        {
                            lr.RelativeItem(1f).AlignLeft().AlignMiddle().Element(slot =>
                            {
                                if (clientLogoBytes != null) slot.Height(28).Image(clientLogoBytes).FitHeight();
                            });
                            lr.RelativeItem(1f).AlignRight().AlignMiddle().Element(slot =>
                            {
                                if (logoBytes != null) slot.Height(28).Image(logoBytes).FitHeight();
                            });
                        });

                        // Centered title band
                        col.Item().PaddingTop(100f).Background(CNavy).Padding(18f).Column(titleCol =>
                        {
                            titleCol.Item().AlignCenter().Text(t =>
                            {
                                t.Span("RESUMEN EJECUTIVO DE ESTIMACIÓN DE OBRA")
                                 .FontSize(24f).Bold().FontColor(CWhite).LetterSpacing(0.04f);
                            });
                            titleCol.Item().PaddingTop(4).AlignCenter().Text(t =>
                            {
                                t.Span("ANÁLISIS TÉCNICO ECONÓMICO POR CAPÍTULOS ELÉCTRICOS")
                                 .FontSize(10f).FontColor("#93C5FD").LetterSpacing(0.06f);
                            });
                        });

                        col.Item().PaddingTop(24f);

                        // Resumen Card (3 cards in a row)
                        col.Item().Row(r =>
                        {
                            // Card 1: Suma Neta
                            r.RelativeItem(1f).Border(0.5f).BorderColor("#CBD5E1").Background(CBg).Padding(12f).Column(cardCol =>
                            {
                                cardCol.Item().AlignCenter().Text(t =>
                                {
                                    t.Span("VALOR NETO TOTAL").FontSize(8f).Bold().FontColor(CNavy);
                                });
                                cardCol.Item().PaddingTop(6).AlignCenter().Text(t =>
                                {
                                    // The net total is shown in the display currency through the
                                    // presenter, while the second card shows its reference value.
                                    t.Span(FmtClp(netClp)).FontSize(14.5f).Bold().FontColor(CAccent);
                                });
                            });

                            r.ConstantItem(12f);

                            // Card 2: Valor de Referencia UF
                            r.RelativeItem(1f).Border(0.5f).BorderColor("#CBD5E1").Background(CBg).Padding(12f).Column(cardCol =>
                            {
                                cardCol.Item().AlignCenter().Text(t =>
                                {
                                    t.Span("VALOR DE REFERENCIA").FontSize(8f).Bold().FontColor(CNavy);
                                });
                                cardCol.Item().PaddingTop(6).AlignCenter().Text(t =>
                                {
                                    // With a non-CLP display the card shows the UF total, which
                                    // was converted with the global UF value. Otherwise it shows
                                    // the presenter's equivalent of the CLP net total.
                                    t.Span(muestraUf ? $"UF {Num(netUf)}" : EquivClp(netClp)).FontSize(14.5f).Bold().FontColor(CAccent);
                                });
                            });

                            r.ConstantItem(12f);

                            // Card 3: UF Value
                            r.RelativeItem(1f).Border(0.5f).BorderColor("#CBD5E1").Background(CBg).Padding(12f).Column(cardCol =>
                            {
                                cardCol.Item().AlignCenter().Text(t =>
                                {
                                    t.Span("%s VALOR UF REF.").FontSize(8f).Bold().FontColor(CNavy);
                                });
                                cardCol.Item().PaddingTop(6).AlignCenter().Text(t =>
                                {
                                    // Always shows the global UF value from PriceConversion in
                                    // whole units, whatever the display currency.
                                    t.Span($"$ {NumClp(PriceConversion.UfValue)}").FontSize(14.5f).Bold().FontColor(CAccent);
                                });
                            });
                        });

                        if (areas.Count > 0)
                        {
                            col.Item().PaddingTop(18f).BorderBottom(0.4f).BorderColor("#CBD5E1").PaddingBottom(6).Text(t =>
                            {
                                t.Span("DETALLE DE COSTOS DIRECTOS POR ÁREA DE OBRA").FontSize(8.5f).Bold().FontColor(CNavy);
                            });

                            // One row per area, in the breakdown's fixed order, after the filter
                            // above has dropped zero and negative sums. Lightning protection and
                            // blanket are shown together as one summed row.
                            col.Item().PaddingTop(6f).Table(tbl =>
                            {
                                tbl.ColumnsDefinition(table =>
                                {
                                    table.RelativeColumn(3f); // Área
                                    table.ConstantColumn(85f); // Valor
                                    table.ConstantColumn(45f); // %
                                });

                                // Headers
                                tbl.Header(hdr =>
                                {
                                    // Cells declared inside Header repeat at the top of each page
                                    // if the table breaks across pages.
                                    hdr.Cell().Background(CNavy).Padding(6).Text(t => t.Span("Ítem Económico").FontSize(8.5f).Bold().FontColor(CWhite));
                                    hdr.Cell().Background(CNavy).Padding(6).AlignRight().Text(t => t.Span("Valor CLP").FontSize(8.5f).Bold().FontColor(CWhite));
                                    hdr.Cell().Background(CNavy).Padding(6).AlignRight().Text(t => t.Span("% Participación").FontSize(8.5f).Bold().FontColor(CWhite));
                                });

                                var i = 0;
                                foreach (var area in areas)
                                {
                                    var bgC = i % 2 == 1 ? CBg : CBg;
                                    // For example, an area of 250000 out of a net total of 1000000
                                    // gives 25, shown as "25,000%". A net total of zero or less
                                    // shows 0.
                                    var pct = netClp > 0 ? (area.Item2 / netClp) * 100 : 0m;

                                    tbl.Cell().Background(bgC).Padding(6).Text(t => t.Span(area.Item1).FontSize(8.5f).FontColor(CSlate));
                                    tbl.Cell().Background(bgC).Padding(6).AlignRight().Text(t => t.Span(FmtClp(area.Item2)).FontSize(8.5f).FontColor(CSlate));
                                    tbl.Cell().Background(bgC).Padding(6).AlignRight().Text(t => t.Span($"{Num(pct)}%").FontSize(8.5f).FontColor(CSlate));
                                    i++;
                                }

                                // Total Row
                                tbl.Cell().Background(CHead).Padding(6).Text(t => t.Span("VALOR TOTAL OFERTADO (NETO)").FontSize(9f).Bold().FontColor(CNavy));
                                tbl.Cell().Background(CHead).Padding(6).AlignRight().Text(t => t.Span(FmtClp(netClp)).FontSize(9.5f).Bold().FontColor(CNavy));
                                // The percentage cell in the total row is literal text, not
                                // computed from the rows above.
                                tbl.Cell().Background(CHead).Padding(6).AlignRight().Text(t => t.Span("100,00%").FontSize(9f).Bold().FontColor(CNavy));
                            });
                        }

                        col.Item().PaddingTop(24f).PaddingHorizontal(20f).AlignCenter().Border(0.4f).BorderColor("#CBD5E1").Background("#F1F5F9").Padding(10f).Text(t =>
                         {
                             t.Span("Resumen Ejecutivo Generado Electrónicamente para validación comercial. Los desgloses y especificaciones técnicas se detallan a continuación.")
                              .FontSize(7.5f).Italic().FontColor(CMuted);
                         });
                    });
                });
            }
            // ──────────────────────────────────────────────────────
            // Página para Distribución Gráfica por Capítulo
            // ──────────────────────────────────────────────────────
            if (template.ShowChapterDistributionChart && chapters.Count > 0)
            {
                composer.Page(page =>
                {
                    ConfigurePage(page);

                    page.Content().PaddingLeft(46).Column(col =>
                    {
                        col.Item().Height(48).AlignLeft().AlignMiddle().Row(lr =>
                        {
                            lr.RelativeItem(1f).AlignLeft().AlignMiddle().Element(slot =>
                            {
                                if (clientLogoBytes != null) slot.Height(28).Image(clientLogoBytes).FitHeight();
                            });
                            lr.RelativeItem(1f).AlignRight().AlignMiddle().Element(slot =>
                            {
                                if (logoBytes != null) slot.Height(28).Image(logoBytes).FitHeight();
                            });
                        });

                        col.Item().PaddingTop(40f).Background(CNavy).Padding(12f).Text(t =>
                        {
                            t.Span("DISTRIBUCIÓN DE COSTOS DIRECTOS POR CAPÍTULO")
                             .FontSize(14.5f).Bold().FontColor(CWhite).LetterSpacing(0.04f);
                        });

                        col.Item().LineHorizontal(1.2f).LineColor(CBlue);

                        col.Item().PaddingTop(16f).Text(t =>
                        {
                            t.Span("GRÁFICO DE PARTICIPACIÓN POR CAPÍTULOS (BASE IONEDA SELECCIONADA)").FontSize(10f).Bold().FontColor(CNavy);
                        });

                        col.Item().PaddingTop(10f).PaddingBottom(10f).Table(tbl =>
                        {
                            tbl.ColumnsDefinition(ColumnsDefinition =>
                            {
                                ColumnsDefinition.RelativeColumn(3.5f); // Gráfico
                                ColumnsDefinition.RelativeColumn(6.5f);   // Capítulo, UF, CLP y %
                            });

                            // Encabezado de la tabla del gráfico
                            tbl.Cell().Background(CNavy).Padding(6).Text(t => t.Span("Barra de Participación").FontSize(8.5f).Bold().FontColor(CWhite));
                            tbl.Cell().Background(CNavy).Padding(6).Text(t => t.Span("Detalle Técnico Económico por Capítulo").FontSize(8.5f).Bold().FontColor(CWhite));

                            foreach (var chap in chapters)
                            {
                                // Celda de la gráfica horizontal
                                tbl.Cell().PaddingVertical(10).Border(0.4f).BorderColor("#CBD5E1").Column(barCol =>
                                {
                                    barCol.Item().PaddingBottom(4).Row(rowBar =>
                                    {
                                        rowBar.RelativeItem(1f).Text(t => t.Span(chap.name).FontSize(7.5f).Bold().FontColor(CNavy));
                                        rowBar.RelativeItem(1f).AlignRight().Text(t => t.Span($"{Num(chap.pct)}%").FontSize(8.5f).Bold().FontColor(CAccent));
                                    });

                                    barCol.Item().Height(12f).Row(bar =>
                                    {
                                        // The filled and empty parts are weighted by the share and
                                        // by 100 minus the share, so 25 draws a quarter-length
                                        // bar. The 0.01 floor keeps both weights positive when a
                                        // share is 0 or at least 100.
                                        bar.RelativeItem((float)Math.Max(chap.pct, 0.01m)).Background(CAccent).Border(0.3f).BorderColor(CNavy);
                                        bar.RelativeItem((float)Math.Max(100m - chap.pct, 0.01m));
                                    });
                                });

                                // Celda de la descripción técnica-comercial del capítulo
                                tbl.Cell().PaddingVertical(10).Border(0.4f).BorderColor("#CBD5E1").Column(descCol =>
                                {
                                    descCol.Item().Text(t => t.Span(chap.name).FontSize(8.5f).Bold().FontColor(CNavy));
                                    descCol.Item().Text(t => t.Span($"Ítems técnicos del capítulo: {chap.count} posiciones contratadas").FontSize(7.5f).FontColor("#003399"));
                                    // With a non-CLP display this line shows the chapter's
                                    // converted value. Otherwise it shows the presenter's
                                    // equivalent of the chapter amount.
                                    descCol.Item().Text(t => t.Span(muestraUf ? $"Inversión en Referencia UF: {Num(chap.uf)}" : EquivClp(chap.clp)).FontSize(7.5f).FontColor("#0284C7"));
                                    descCol.Item().Text(t => t.Span($"Inversión Neta: {FmtClp(chap.clp)}").FontSize(8f).Bold().FontColor(CAccent));
                                });
                            }
                        });
                    });
                });
            }

            // ──────────────────────────────────────────────────────
            // Página de Alcance, Normativa, Exclusiones y Condiciones
            // ──────────────────────────────────────────────────────
            if (template.ShowTermsAndConditions)
            {
                // Seleccionar secciones visibles y con contenido
                var textSections = new List<(string title, string text, string categoryCode, bool isNormative)>();

                // Sections are collected in a fixed order: scope, exclusions, commercial
                // conditions, normative assumptions and observations. Each is added only when its
                // text is not blank.
                if (!string.IsNullOrWhiteSpace(offer.ScopeText))
                    textSections.Add(("Alcance Incluido y Suministros", offer.ScopeText, "ALCANCE", false));

                if (!string.IsNullOrWhiteSpace(offer.ExclusionsText))
                    textSections.Add(("Exclusiones de la Oferta", offer.ExclusionsText, "EXCLUSIONES", false));

                if (!string.IsNullOrWhiteSpace(offer.CommercialConditionsText))
                    textSections.Add(("Condiciones Comerciales y de Pago", offer.CommercialConditionsText, "COMERCIAL", false));

                // The normative section needs its own template flag as well as text, unlike the
                // other sections, which only need text.
                if (template.ShowNormativeAssumptions && !string.IsNullOrWhiteSpace(offer.NormativeAssumptionsText))
                    textSections.Add(("Supuestos Normativos y Regulatorios SEC", offer.NormativeAssumptionsText, "NORMATIVA SEC", true));

                if (!string.IsNullOrWhiteSpace(offer.ObservationsText))
                    textSections.Add(("Observaciones y Notas Técnicas", offer.ObservationsText, "OBSERVACIONES", false));

                // When every section is blank, no terms page is added at all, even though the
                // template asks for one.
                if (textSections.Count > 0)
                {
                    composer.Page(page =>
                    {
                        ConfigurePage(page);

                        page.Content().PaddingLeft(46).Column(col =>
                        {
                            // Top Logos
                            col.Item().Height(48).AlignLeft().AlignMiddle().Row(lr =>
                            {
                                lr.RelativeItem(1f).AlignLeft().AlignMiddle().Element(slot =>
                                {
                                    if (clientLogoBytes != null) slot.Height(28).Image(clientLogoBytes).FitHeight();
                                });
                                lr.RelativeItem(1f).AlignRight().AlignMiddle().Element(slot =>
                                {
                                    if (logoBytes != null) slot.Height(28).Image(logoBytes).FitHeight();
                                });
                            });

                            col.Item().PaddingTop(24f);

                            foreach (var section in textSections)
                            {
                                col.Item().PaddingBottom(22f);

                                // Encabezado transparente sin franjas azules sólidas
                                SectionTitle(col, section.title);

                                col.Item().PaddingTop(10).Element(container =>
                                {
                                    var certBox = container.PaddingTop(18).PaddingHorizontal(24);
                                    // Only the commercial conditions section contains this phrase
                                    // in its title, so only that section gets the extra 12pt inner
                                    // padding.
                                    if (section.title.Contains("Condiciones Comerciales"))
                                    {
                                        certBox.Padding(12).Text(section.text).FontSize(9.2f).FontColor(CSlate).LineHeight(1.65f);
                                    }
                                    else
                                    {
                                        certBox.Text(section.text).FontSize(9.2f).FontColor(CSlate).LineHeight(1.65f);
                                    }
                                });
                            }
                        });
                    });
                }
            }

            // ──────────────────────────────────────────────────────
            // Página Detalle Analítico Desglosado
            // ──────────────────────────────────────────────────────
            if (template.ShowItemizedDetail)
            {
                // The detail table can run over many pages. Its declared header row and the page
                // header and footer repeat on each page.
                composer.Page(page =>
                {
                    ConfigurePage(page);

                    page.Content().PaddingLeft(46).Column(col =>
                    {
                        // Logos header
                        col.Item().Height(48).AlignLeft().AlignMiddle().Row(lr =>
                        {
                            lr.RelativeItem(1f).AlignLeft().AlignMiddle().Element(slot =>
                            {
                                if (clientLogoBytes != null) slot.Height(28).Image(clientLogoBytes).FitHeight();
                            });
                            lr.RelativeItem(1f).AlignRight().AlignMiddle().Element(slot =>
                            {
                                if (logoBytes != null) slot.Height(28).Image(logoBytes).FitHeight();
                            });
                        });

                        col.Item().PaddingTop(40f).Text(t =>
                        {
                            t.Span("DETALLE ANALÍTICO DESGLOSADO POR ÍTEMS ELÉCTRICOS").FontSize(14.5f).Bold().FontColor(CNavy);
                        });
                        col.Item().LineHorizontal(1.2f).LineColor(CNavy);
                        col.Item().PaddingTop(14f).Text(t =>
                        {
                            t.Span("Tabla de especificaciones técnicas y precios unitarios de materiales y montaje.").FontSize(8.5f).Italic().FontColor(CMuted);
                        });

                        col.Item().PaddingTop(8f);

                        // Analytical Table
                        col.Item().Table(tbl =>
                        {
                            // The two relative columns share whatever width the six fixed columns
                            // leave, in a ratio of 0.5 to 4, between the item number and the
                            // description.
                            tbl.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(0.5f);  // #
                                cols.RelativeColumn(4f);    // Descripción Detallada
                                cols.ConstantColumn(40f);   // Cant
                                cols.ConstantColumn(35f);   // Unid
                                cols.ConstantColumn(65f);   // P. Unit ($)
                                cols.ConstantColumn(70f);   // P. Unit equivalente
                                cols.ConstantColumn(50f);   // Depr.
                                cols.ConstantColumn(50f);   // Fact.
                            });

                            // Header Row
                            tbl.Header(hdr =>
                            {
                                hdr.Cell().Background(CNavy).Padding(4).Text(t => t.Span("#").FontSize(8).Bold().FontColor(CWhite));
                                hdr.Cell().Background(CNavy).Padding(4).Text(t => t.Span("Descripción Técnica Detallada y Equipamiento").FontSize(8).Bold().FontColor(CWhite));
                                hdr.Cell().Background(CNavy).Padding(4).AlignCenter().Text(t => t.Span("CANT.").FontSize(8).Bold().FontColor(CWhite));
                                hdr.Cell().Background(CNavy).Padding(4).AlignCenter().Text(t => t.Span("UNID.").FontSize(8).Bold().FontColor(CWhite));
                                hdr.Cell().Background(CNavy).Padding(4).AlignRight().Text(t => t.Span(HdrMoneda).FontSize(8).Bold().FontColor(CWhite));
                                hdr.Cell().Background(CNavy).Padding(4).AlignRight().Text(t => t.Span(HdrEquivalente).FontSize(8).Bold().FontColor(CWhite));
                                hdr.Cell().Background(CNavy).Padding(4).AlignRight().Text(t => t.Span("DEPR.").FontSize(8).Bold().FontColor(CWhite));
                                hdr.Cell().Background(CNavy).Padding(4).AlignRight().Text(t => t.Span("FACT.").FontSize(8).Bold().FontColor(CWhite));
                            });

                            foreach (var r in offerRows)
                            {
                                // A title row spans all eight columns, and continue skips the item
                                // cells, so the next row starts at the first column again.
                                if (r.EsTitulo)
                                {
                                    tbl.Cell().ColumnSpan(8).Background(CHead).Padding(4).Text(t =>
                                    {
                                        t.Span(r.Descripcion.ToUpperInvariant()).FontSize(8.8f).Bold().FontColor(CNavy);
                                    });
                                    continue;
                                }

                                var rBg = CBg;
                                // With a non-CLP display the unit price is UnitarioUf times the UF
                                // value, rounded by RoundClp and formatted by the presenter. For
                                // example, 2.5 at 38000 gives 95000 before formatting. With CLP
                                // the raw value is printed with two decimals.
                                var rowPrecio = muestraUf ? FmtClp(PriceConversion.RoundClp(r.UnitarioUf * valorUf)) : r.UnitarioUf.ToString("0.00");
                                var rowPrecioEquiv = muestraUf ? EquivClp(r.UnitarioUf) : r.UnitarioUf.ToString("0.00");

                                tbl.Cell().Background(rBg).Padding(4).AlignCenter().Text(t => t.Span(r.ItemNumero).FontSize(8f).FontColor(CSlate));
                                tbl.Cell().Background(rBg).Padding(4).Text(t => t.Span(r.Descripcion).FontSize(8f).FontColor(CSlate));
                                // The quantity shows at most two decimals and drops trailing
                                // zeros, using the thread's current culture rather than es-CL.
                                tbl.Cell().Background(rBg).Padding(4).AlignCenter().Text(t => t.Span(r.TotalQty.ToString("0.##")).FontSize(8f).FontColor(CSlate));
                                // A missing unit is shown as "un".
                                tbl.Cell().Background(rBg).Padding(4).AlignCenter().Text(t => t.Span(r.Unidad ?? "un").FontSize(8f).FontColor(CSlate));
                                tbl.Cell().Background(rBg).Padding(4).AlignRight().Text(t => t.Span(rowPrecio).FontSize(8f).FontColor(CSlate));
                                tbl.Cell().Background(rBg).Padding(4).AlignRight().Text(t => t.Span(rowPrecioEquiv).FontSize(8f).FontColor(CSlate));
                                // Adding two empty cells gives each item row exactly eight cells.
                                // Without them the following cells would shift into the wrong
                                // columns.
                                tbl.Cell().Background(rBg);
                                tbl.Cell().Background(rBg);
                            }
                        });
                    });
                });
            }
        }

        // QuestPDF calls ComposeDocument to lay out every page group, then writes the file to
        // outputPath, blocking until it is done.
        Document.Create(ComposeDocument).GeneratePdf(outputPath);

        return Task.CompletedTask;
    }
}
