/*
 * Builds the folio and short SHA-256 fingerprints that identify an exported offer, and lays out
 * its PDF cover page with QuestPDF. BuildFolio and BuildHash each join their fields with "|" and
 * reduce the result through ShortHash. The folio is part of BuildHash's payload, so it has to be
 * built first and then passed in. RenderCover draws a fixed vertical stack: logos, title banner,
 * client and conditions card with the net total, issuer and signatory, and a footer.
 * RenderCoverSections and RenderCoverSectionCard instead place configurable section cards two per
 * row. All of them share the CoverField, CoverExcerpt and SafeText helpers.
 */
using System.Drawing;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MileTo.Infrastructure;

internal static class QuestPdfCoverComposer
{
    /// <summary>
    /// These colours stay the same whatever the caller passes; the primary and accent colours come
    /// in as RenderCover parameters.
    /// </summary>
    private const string CWhite = "#FFFFFF";
    private const string CLine = "#C8D8E8";
    private const string CMuted = "#5A6472";
    private const string CText = "#1A2332";

    /// <summary>
    /// Output is "PE-&lt;yyyyMMdd&gt;-&lt;sanitized offer number&gt;-&lt;8 hex&gt;". Without an
    /// offer number it is "PE-&lt;yyyyMMdd&gt;-&lt;8 hex&gt;". The hex suffix changes whenever the
    /// title, client, offer number, date or product version changes.
    /// </summary>
    public static string BuildFolio(ExportProjectContext ctx, DateTime date)
    {
        // The payload includes the offer number in its raw form, before sanitizing. So two numbers
        // that sanitize to the same text still give different hash suffixes.
        var raw = string.Join("|", ctx.ProjectTitle, ctx.ClientName, ctx.OfferSettings.OfferNumber, date.ToString("yyyyMMdd"), ProductVersionInfo.ProductVersion);
        var hash = ShortHash(raw, 8);
        // Formatting with the invariant culture keeps the date digits in the folio in the same
        // yyyyMMdd form whatever culture the process runs under.
        var d = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(ctx.OfferSettings.OfferNumber))
        {
            // For example, the offer number "OF 12/7" is sanitized to "OF127", which gives
            // "PE-<date>-OF127-<hash>".
            return $"PE-{d}-{SanitizeFolio(ctx.OfferSettings.OfferNumber)}-{hash}";
        }

        return $"PE-{d}-{hash}";
    }

    /// <summary>
    /// Produces a 16-character uppercase hex fingerprint of the export. Changing the folio,
    /// versions, title, client, export timestamp, net UF, total sale UF or the counts of itemized
    /// rows, quantity takeoffs or APUs changes it.
    /// </summary>
    public static string BuildHash(ExportProjectContext ctx, CostBreakdown cost, decimal netUf, string folio)
    {
        // Timestamp and decimals are written with invariant formats ("O" round-trip, invariant
        // culture), so the same export gives the same payload whatever culture the process runs
        // under.
        var raw = string.Join("|",
            folio,
            ctx.ProductVersion,
            ctx.ProjectFormatVersion,
            ctx.CalculationEngineVersion,
            ctx.ProjectTitle,
            ctx.ClientName,
            ctx.ExportedAt.ToString("O", CultureInfo.InvariantCulture),
            netUf.ToString(CultureInfo.InvariantCulture),
            cost.TotalVentaUf.ToString(CultureInfo.InvariantCulture),
            ctx.Itemizado.Count,
            ctx.Cubicacion.Count,
            ctx.Apus.Count);
        return ShortHash(raw, 16);
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the payload, with null treated as empty text. It returns the first
    /// length characters of the 64-character uppercase hex digest. A length above 64 returns all 64
    /// characters.
    /// </summary>
    public static string ShortHash(string payload, int length)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(payload ?? ""));
        var hex = Convert.ToHexString(bytes);
        return hex[..Math.Min(length, hex.Length)];
    }

    /// <summary>
    /// Keeps only letters, digits, '-' and '_', so spaces, slashes and dots are dropped. The letter
    /// test is Unicode, so accented letters such as "Ñ" survive. If nothing is left, the result is
    /// "OFERTA", so the folio never gets an empty middle segment.
    /// </summary>
    public static string SanitizeFolio(string value)
    {
        var chars = value.Trim().Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_').ToArray();
        var clean = new string(chars);
        return string.IsNullOrWhiteSpace(clean) ? "OFERTA" : clean;
    }

    /// <summary>
    /// Lays out the whole cover inside content, from top to bottom. The hash must be at least 12
    /// characters long because the footer slices hash[..12]; BuildHash output (16 characters) meets
    /// this.
    /// </summary>
    public static void RenderCover(
        IContainer content,
        ExportProjectContext ctx,
        OfferPdfSettings offer,
        ExportReportTemplateSettings template,
        byte[]? logoBytes,
        byte[]? clientLogoBytes,
        string coverTitle,
        string coverSubtitle,
        decimal netUf,
        decimal netClp,
        string folio,
        string hash,
        DateTime date,
        DateTime valid,
        CultureInfo cultureES,
        byte[]? signatureBytes,
        ReportTemplateCoverLayout layout,
        string primaryColor,
        string accentColor,
        ICurrencyConversionService currencyConversion)
    {
        // Issuer name priority: the offer's company name, then the corporate theme's name when the
        // theme is enabled and has one, and otherwise a built-in default. This same value fills
        // the top band and the issuer block.
        var compName = !string.IsNullOrWhiteSpace(offer.CompanyName) ? offer.CompanyName :
            ctx.CorporateTheme?.Enabled == true && !string.IsNullOrWhiteSpace(ctx.CorporateTheme.CompanyName) ? ctx.CorporateTheme.CompanyName : "SOLVOZO | INGENIERÍA ELÉCTRICA";

        content.Padding(36).Column(page =>
        {
            // Top band
            page.Item().Row(r =>
            {
                r.RelativeItem().AlignMiddle().Column(c =>
                {
                    // The logo is used only when the layout allows it and bytes exist. Otherwise
                    // the issuer name is printed as text, so the top-left corner always has
                    // content.
                    if (layout.ShowLogo && logoBytes != null)
                    {
                        c.Item().Height(46).AlignLeft().Image(logoBytes).FitHeight();
                    }
                    else
                    {
                        c.Item().Text(t => t.Span(compName).FontSize(15).Bold().FontColor(primaryColor));
                    }
                });
                // The client logo sits at the right edge in an auto-width item, so the issuer
                // column takes the rest of the row.
                if (clientLogoBytes != null)
                {
                    r.AutoItem().AlignMiddle().Height(42).Image(clientLogoBytes).FitHeight();
                }
            });
            page.Item().PaddingTop(14).LineHorizontal(1.5f).LineColor(primaryColor);

            // Banner title
            page.Item().PaddingTop(28).Column(tc =>
            {
                tc.Item().Text(t => t.Span("DOSSIER DE PROPUESTA TÉCNICA Y ECONÓMICA").FontSize(11).Bold().FontColor(primaryColor).LetterSpacing(0.06f));
                // SafeText turns a blank title into an em dash before it is uppercased, so the
                // banner never renders empty.
                tc.Item().PaddingTop(6).Text(t => t.Span(SafeText(ctx.ProjectTitle).ToUpperInvariant()).FontSize(22).Bold().FontColor(CText));
                if (!string.IsNullOrWhiteSpace(offer.MontajeText))
                {
                    tc.Item().PaddingTop(4).Text(t => t.Span(offer.MontajeText).FontSize(11).FontColor(CMuted));
                }
                tc.Item().PaddingTop(10).Row(br =>
                {
                    br.AutoItem()
                        .Background("#F1F5F9")
                        .Border(1f)
                        .BorderColor(CLine)
                        .PaddingHorizontal(8)
                        .PaddingVertical(3)
                        .Text(t =>
                        {
                            t.Span("Folio: ").FontSize(8.5f).Bold().FontColor(primaryColor);
                            t.Span(folio).FontSize(8.5f).Bold().FontColor(CText);
                            t.Span("   |   Revisión: ").FontSize(8.5f).Bold().FontColor(primaryColor);
                            t.Span(SafeText(offer.RevisionTag)).FontSize(8.5f).FontColor(CText);
                            t.Span("   |   Fecha: ").FontSize(8.5f).Bold().FontColor(primaryColor);
                            // The month name and word order come from cultureES, not from the
                            // current thread culture.
                            t.Span(date.ToString("d 'de' MMMM 'de' yyyy", cultureES)).FontSize(8.5f).FontColor(CText);
                        });
                });
            });

            // Info card
            page.Item().PaddingTop(24).Background("#F8FAFC").Border(1f).BorderColor(CLine).Padding(16).Column(card =>
            {
                card.Item().Row(cr =>
                {
                    cr.RelativeItem(3f).Column(c1 =>
                    {
                        c1.Item().Text(t => t.Span("DATOS DEL CLIENTE / MANDANTE").FontSize(7.5f).Bold().FontColor(primaryColor));
                        c1.Item().PaddingTop(4).Text(t => t.Span(SafeText(ctx.ClientName)).FontSize(12).Bold().FontColor(CText));
                        if (!string.IsNullOrWhiteSpace(offer.RecipientName))
                        {
                            c1.Item().PaddingTop(2).Text(t => t.Span("Atención: " + offer.RecipientName).FontSize(8.5f).Italic().FontColor(CMuted));
                        }
                        c1.Item().PaddingTop(2).Text(t => t.Span("Ubicación: " + SafeText(ctx.Location)).FontSize(8.5f).FontColor(CMuted));
                    });
                    cr.RelativeItem(2f).Column(c2 =>
                    {
                        c2.Item().Text(t => t.Span("CONDICIONES DE OFERTA").FontSize(7.5f).Bold().FontColor(primaryColor));
                        c2.Item().PaddingTop(4).Text(t =>
                        {
                            t.Span("Plazo: ").FontSize(8.5f).Bold();
                            t.Span(SafeText(offer.ProjectDuration)).FontSize(8.5f);
                        });
                        c2.Item().PaddingTop(2).Text(t =>
                        {
                            t.Span("Validez: ").FontSize(8.5f).Bold();
                            t.Span($"{offer.ValidityDays} días corridos").FontSize(8.5f);
                        });
                        c2.Item().PaddingTop(2).Text(t =>
                        {
                            t.Span("Moneda: ").FontSize(8.5f).Bold();
                            t.Span(ctx.CurrencyLabel).FontSize(8.5f);
                        });
                    });
                });
                // Total
                card.Item().PaddingTop(12).LineHorizontal(0.5f).LineColor(CLine);
                card.Item().PaddingTop(10).Row(totRow =>
                {
                    totRow.RelativeItem().Column(tl =>
                    {
                        tl.Item().Text(t => t.Span("VALOR TOTAL NETO PROPUESTA").FontSize(8.5f).Bold().FontColor(primaryColor));
                        var valorUfCover = ctx.Project.ValorUfClp > 0 ? ctx.Project.ValorUfClp : PriceConversion.DefaultValorUfClp;
                        // MuestraUf picks the headline currency. With UF, the amount shows to
                        // three decimals with the CLP net value in brackets; without it, only the
                        // CLP amount shows, at the larger size.
                        if (ctx.MuestraUf)
                        {
                            tl.Item().PaddingTop(2).Text(t =>
                            {
                                // With a Spanish culture that groups with '.' and uses ',' for
                                // decimals, a netUf of 1234.5 shows as "UF 1.234,500".
                                t.Span($"UF {netUf.ToString("#,##0.000", cultureES)}").FontSize(20).Bold().FontColor(primaryColor);
                                t.Span($"   ($ {netClp:N0} CLP)").FontSize(11).Bold().FontColor(CMuted);
                            });
                        }
                        else
                        {
                            tl.Item().PaddingTop(2).Text(t => t.Span($"$ {netClp:N0} CLP").FontSize(20).Bold().FontColor(primaryColor));
                        }
                    });
                    if (offer.IncludeIvaNote)
                    {
                        // The note is bottom-aligned beside the total and names a fixed 19% rate
                        // regardless of the amounts.
                        totRow.AutoItem().AlignBottom().Text(t => t.Span("Valores netos · Agregar 19% IVA").FontSize(8).Italic().FontColor(CMuted));
                    }
                });
            });

            // Midline: Contractor & Signatory
            page.Item().PaddingTop(24).Row(br =>
            {
                br.RelativeItem(3f).Column(ec =>
                {
                    ec.Item().Text(t => t.Span("EMPRESA EMISORA").FontSize(7.5f).Bold().FontColor(primaryColor));
                    ec.Item().PaddingTop(4).Text(t => t.Span(compName).FontSize(10.5f).Bold().FontColor(CText));
                    if (!string.IsNullOrWhiteSpace(offer.CompanyRut))
                    {
                        ec.Item().Text(t => t.Span("RUT: " + offer.CompanyRut).FontSize(8).FontColor(CMuted));
                    }
                    if (!string.IsNullOrWhiteSpace(offer.CompanyAddress))
                    {
                        ec.Item().Text(t => t.Span("Dirección: " + offer.CompanyAddress).FontSize(8).FontColor(CMuted));
                    }
                    // Phone, email and website are joined with " · " only when they are non-blank.
                    // For example, only an email and a website give "email  ·  web". When all
                    // three are blank, the line is skipped.
                    var contact = string.Join("  ·  ", new[] { offer.CompanyPhone, offer.CompanyEmail, offer.CompanyWebsite }.Where(x => !string.IsNullOrWhiteSpace(x)));
                    if (!string.IsNullOrWhiteSpace(contact))
                    {
                        ec.Item().Text(t => t.Span(contact).FontSize(8).FontColor(CMuted));
                    }
                });
                // The signatory column takes two fifths of the row width against the issuer's
                // three fifths, and its contents are right-aligned.
                br.RelativeItem(2f).AlignRight().Column(sc =>
                {
                    sc.Item().Text(t => t.Span("PROFESIONAL RESPONSABLE").FontSize(7.5f).Bold().FontColor(primaryColor));
                    if (signatureBytes != null)
                    {
                        sc.Item().PaddingTop(4).Height(38).AlignRight().Image(signatureBytes).FitHeight();
                    }
                    if (!string.IsNullOrWhiteSpace(offer.SignatureName))
                    {
                        sc.Item().PaddingTop(4).Text(t => t.Span(offer.SignatureName).FontSize(9.5f).Bold().FontColor(CText));
                    }
                    if (!string.IsNullOrWhiteSpace(offer.SignatureRole))
                    {
                        sc.Item().Text(t => t.Span(offer.SignatureRole).FontSize(8).FontColor(CMuted));
                    }
                    if (!string.IsNullOrWhiteSpace(offer.SignatureRegistroSec))
                    {
                        // The SEC class is printed next to the registration number but is not
                        // checked itself; only the registration number decides whether the line
                        // appears.
                        sc.Item().Text(t => t.Span("Reg. SEC " + offer.SignatureSecClass + ": " + offer.SignatureRegistroSec).FontSize(8).FontColor(CMuted));
                    }
                });
            });

            // Footer line
            page.Item().PaddingTop(30).Row(tr =>
            {
                tr.RelativeItem().Text(t => t.Span($"Documento oficial generado por MileTo · Folio {folio}").FontSize(7).FontColor(CMuted));
                // Only the first 12 hex characters of the fingerprint are shown here.
                tr.AutoItem().Text(t => t.Span($"Hash: {hash[..12]}").FontSize(7).FontColor(CMuted));
            });
        });
    }

    /// <summary>
    /// Lays out the configured cover sections as cards, two per row. An empty section list falls
    /// back to ReportTemplateCoverLayout.DefaultSections. With five sections, the rows are (0,1),
    /// (2,3) and (4); the last card sits alone and takes the full row width.
    /// </summary>
    private static void RenderCoverSections(
        ColumnDescriptor col,
        ExportProjectContext ctx,
        OfferPdfSettings offer,
        ExportReportTemplateSettings template,
        decimal netUf,
        decimal netClp,
        string folio,
        string hash,
        DateTime date,
        DateTime valid,
        CultureInfo cultureES,
        byte[]? signatureBytes,
        ReportTemplateCoverLayout layout,
        string primaryColor,
        string accentColor,
        ICurrencyConversionService currencyConversion)
    {
        var sections = layout.Sections.Count == 0 ? ReportTemplateCoverLayout.DefaultSections : layout.Sections;
        for (var i = 0; i < sections.Count; i += 2)
        {
            var left = sections[i];
            ReportCoverSectionKind? right = i + 1 < sections.Count ? sections[i + 1] : null;
            // The first row gets 18 points of top padding and later rows get 14, so the block
            // starts a little further from the content above it.
            col.Item().PaddingTop(i == 0 ? 18 : 14).Row(row =>
            {
                row.RelativeItem().Element(c => RenderCoverSectionCard(c, left, ctx, offer, template, netUf, netClp, folio, hash, date, valid, cultureES, signatureBytes, primaryColor, accentColor, currencyConversion));
                if (right.HasValue)
                {
                    // This fixed 18-point gutter is added only when a second card exists, so a
                    // lone card is not shifted.
                    row.ConstantItem(18);
                    row.RelativeItem().Element(c => RenderCoverSectionCard(c, right.Value, ctx, offer, template, netUf, netClp, folio, hash, date, valid, cultureES, signatureBytes, primaryColor, accentColor, currencyConversion));
                }
            });
        }
    }

    /// <summary>
    /// Draws one bordered white card. It starts with a title from CoverSectionTitle and then adds
    /// the fields for the given section kind. A kind not handled by the switch gets only its title.
    /// </summary>
    private static void RenderCoverSectionCard(
        IContainer container,
        ReportCoverSectionKind section,
        ExportProjectContext ctx,
        OfferPdfSettings offer,
        ExportReportTemplateSettings template,
        decimal netUf,
        decimal netClp,
        string folio,
        string hash,
        DateTime date,
        DateTime valid,
        CultureInfo cultureES,
        byte[]? signatureBytes,
        string primaryColor,
        string accentColor,
        ICurrencyConversionService currencyConversion)
    {
        container.Background(CWhite).Border(1f).BorderColor(CLine).Padding(14).Column(card =>
        {
            card.Item().Text(t => t.Span(CoverSectionTitle(section, ctx.MuestraUf)).FontSize(10).Bold().FontColor(primaryColor));
            switch (section)
            {
                case ReportCoverSectionKind.Project:
                    CoverField(card, "Proyecto", ctx.ProjectTitle);
                    CoverField(card, "Obra", ctx.Location);
                    CoverField(card, "Oferta", $"{SafeText(offer.OfferNumber)}  ·  {SafeText(offer.RevisionTag)}");
                    CoverField(card, "Fecha", date.ToString("dd/MM/yyyy", cultureES));
                    break;
                case ReportCoverSectionKind.Client:
                    CoverField(card, "Cliente", ctx.ClientName);
                    CoverField(card, "Destinatario", SafeText(offer.RecipientName));
                    // The company shown falls back to the client name when no recipient company is
                    // set.
                    var empresa = !string.IsNullOrWhiteSpace(offer.RecipientCompany) ? offer.RecipientCompany : ctx.ClientName;
                    CoverField(card, "Empresa", SafeText(empresa));
                    CoverField(card, "Referencia", SafeText(offer.Reference));
                    break;
                case ReportCoverSectionKind.Summary:
                    // When the project has no positive UF-to-CLP rate, the default rate from
                    // PriceConversion is used. That rate feeds the secondary money line below.
                    var valorUfCover = ctx.Project.ValorUfClp > 0 ? ctx.Project.ValorUfClp : PriceConversion.DefaultValorUfClp;
                    if (ctx.MuestraUf)
                    {
                        card.Item().PaddingTop(6).Text(t => t.Span($"UF {netUf.ToString("#,##0.000", cultureES)}").FontSize(24).Bold().FontColor(primaryColor));
                        // The conversion service formats the UF amount into the export's currency
                        // label, using the project's UF rate and its USD-to-CLP rate.
                        card.Item().PaddingTop(2).Text(t => t.Span(currencyConversion.FormatMoneyFromUf(netUf, ctx.CurrencyLabel, valorUfCover, ctx.Project.TipoCambioUsdClp)).FontSize(12).FontColor(accentColor));
                    }
                    else
                    {
                        card.Item().PaddingTop(6).Text(t => t.Span($"$ {netClp:N0}").FontSize(24).Bold().FontColor(primaryColor));
                        card.Item().PaddingTop(2).Text(t => t.Span("CLP · neto").FontSize(12).FontColor(accentColor));
                    }
                    if (offer.IncludeIvaNote)
                    {
                        card.Item().PaddingTop(8).Text(t => t.Span("Valores netos · agregar IVA cuando corresponda.").FontSize(7.5f).FontColor(CMuted).Italic());
                    }
                    break;
                case ReportCoverSectionKind.Itemized:
                    // Rows are split on EsTitulo, so the "Partidas" and "Títulos" counts always
                    // add up to the total itemized count. Numbers are written with cultureES.
                    CoverField(card, "Partidas", ctx.Itemizado.Count(x => !x.EsTitulo).ToString(cultureES));
                    CoverField(card, "Títulos", ctx.Itemizado.Count(x => x.EsTitulo).ToString(cultureES));
                    CoverField(card, "Cubicaciones", ctx.Cubicacion.Count.ToString(cultureES));
                    CoverField(card, "APU", ctx.Apus.Count.ToString(cultureES));
                    break;
                case ReportCoverSectionKind.Conditions:
                    // The day count and the end date come from separate inputs (ValidityDays and
                    // valid); nothing here derives one from the other.
                    CoverField(card, "Validez", $"{offer.ValidityDays} días · hasta {valid:dd/MM/yyyy}");
                    CoverField(card, "Plazo", SafeText(offer.ProjectDuration));
                    // Long conditions and exclusions texts are cut to a 140-character single-line
                    // excerpt. Blank ones are left out entirely.
                    CoverExcerpt(card, "Condiciones", offer.CommercialConditionsText);
                    CoverExcerpt(card, "Exclusiones", offer.ExclusionsText);
                    break;
                case ReportCoverSectionKind.Signature:
                    CoverField(card, "Folio", folio);
                    CoverField(card, "Hash", hash);
                    // The version and engine lines appear only when the template enables cover
                    // traceability. Folio and hash are always shown.
                    if (template.ShowCoverTraceability)
                    {
                        CoverField(card, "Versión", ctx.VersionSummary);
                        CoverField(card, "Motor", ctx.CalculationEngineVersion.ToString(cultureES));
                    }
                    // A signature image takes precedence. Signer name and role are listed only
                    // when there is no image and a name exists.
                    if (signatureBytes != null)
                    {
                        card.Item().PaddingTop(10).Height(OfferSignatureSizing.HeightPt(offer)).Image(signatureBytes).FitHeight();
                    }
                    else if (!string.IsNullOrWhiteSpace(offer.SignatureName))
                    {
                        CoverField(card, "Firmante", SafeText(offer.SignatureName));
                        if (!string.IsNullOrWhiteSpace(offer.SignatureRole))
                        {
                            CoverField(card, "Cargo", SafeText(offer.SignatureRole));
                        }
                    }
                    break;
            }
        });
    }

    /// <summary>
    /// Adds a small muted label above a larger value. The value is printed as given, so callers
    /// wrap it in SafeText wherever a blank value should show as a dash.
    /// </summary>
    private static void CoverField(ColumnDescriptor col, string label, string value)
    {
        col.Item().PaddingTop(10).Column(c =>
        {
            c.Item().Text(t => t.Span(label).FontSize(7).FontColor(CMuted).Bold());
            c.Item().PaddingTop(3).Text(t => t.Span(value).FontSize(10).FontColor(CText));
        });
    }

    /// <summary>
    /// Does nothing for blank text. Otherwise it adds a label and a flattened, truncated excerpt of
    /// the value.
    /// </summary>
    private static void CoverExcerpt(ColumnDescriptor col, string label, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }
        col.Item().PaddingTop(6).Text(t => t.Span(label).FontSize(7).Bold().FontColor(CMuted));
        col.Item().PaddingTop(2).Text(t => t.Span(Excerpt(value, 140)).FontSize(8).FontColor(CText));
    }

    /// <summary>
    /// The summary title reflects the headline currency chosen by MuestraUf. Unmatched values fall
    /// back to "Portada".
    /// </summary>
    private static string CoverSectionTitle(ReportCoverSectionKind section, bool muestraUf) => section switch
    {
        ReportCoverSectionKind.Project => "Proyecto",
        ReportCoverSectionKind.Client => "Cliente",
        ReportCoverSectionKind.Summary => muestraUf ? "Resumen UF" : "Resumen $",
        ReportCoverSectionKind.Itemized => "Itemizado",
        ReportCoverSectionKind.Conditions => "Condiciones",
        ReportCoverSectionKind.Signature => "Firma",
        _ => "Portada"
    };

    /// <summary>
    /// Line breaks become spaces, so "\r\n" turns into two spaces. Text longer than maxChars keeps
    /// maxChars-1 characters plus "…": a 200-character text with a limit of 140 becomes 139
    /// characters plus the ellipsis, 140 in all. With a limit of zero, only "…" is returned.
    /// </summary>
    private static string Excerpt(string value, int maxChars)
    {
        var clean = value.Replace("\r", " ").Replace("\n", " ").Trim();
        return clean.Length <= maxChars ? clean : clean[..Math.Max(0, maxChars - 1)] + "…";
    }

    /// <summary>
    /// Null, empty or whitespace-only values become an em dash; any other value is trimmed.
    /// </summary>
    private static string SafeText(string value) => string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
}
