/*
 * Renders a commercial offer letter as a PDF with QuestPDF from an ExportProjectContext, in one of
 * three layouts picked by the offer's TemplateOption. Export first validates its arguments and
 * then gathers everything the layouts need: palette, logo bytes, normalized company and recipient
 * strings, the net amount in both UF and CLP, parsed free-text blocks, plan groups and, for
 * layouts 2 and 3, a per-chapter price summary. It then composes one page template whose content
 * column flows over as many pages as needed, with a footer that repeats on each page. A single
 * section counter numbers headings in the order they are composed. The static helpers split free
 * text into lines or key-value pairs and recognize page-break markers, and the layouts use them to
 * decide where a block may split across pages.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Globalization;

namespace MileTo.Infrastructure;

/// <summary>
/// Keeps no per-call state: each Export call works only from its arguments and the injected
/// services, so one instance can be reused for several exports.
/// </summary>
public sealed class QuestPdfOfferLetterExporter : IOfferLetterPdfExporter
{
    /// <summary>
    /// Used only inside Export: once to compute a net total when the context carries none, and
    /// again to supply the CostBreakdown passed to OfferClienteRowBuilder when the chapter summary
    /// of layouts 2 and 3 is built.
    /// </summary>
    private readonly IBudgetCalculationService budgetCalculation;
    private readonly ICurrencyConversionService currencyConversion;

    /// <summary>
    /// Only stores the services; nothing is read, computed or rendered until Export runs.
    /// </summary>
    public QuestPdfOfferLetterExporter(IBudgetCalculationService budgetCalculation, ICurrencyConversionService currencyConversion)
    {
        this.budgetCalculation = budgetCalculation;
        this.currencyConversion = currencyConversion;
    }

    /// <summary>
    /// Requires a non-null ctx and a non-blank path, otherwise it throws ArgumentNullException or
    /// ArgumentException before any file is touched. Every value shown in the PDF is worked out up
    /// front into locals, and the compose lambdas only read those locals plus the sec counter. The
    /// file is written once, by the final GeneratePdf(path) call.
    /// </summary>
    public void Export(ExportProjectContext ctx, string path)
    {
        if (ctx is null)
        {
            throw new ArgumentNullException(nameof(ctx));
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Ruta vacia.", nameof(path));
        }

        // Both helpers run before logos are read or the document is composed, so whatever they set
        // up is in place before GeneratePdf writes to path.
        ExportPaths.EnsureFolderOf(path);

        QuestPdfBootstrap.EnsureCommunityLicense();

        var offer = ctx.OfferSettings;
        var theme = ctx.CorporateTheme;
        var project = ctx.Project;
        // es-CL drives the long date, the UF total text of layout 1 and the upper-casing of the
        // title. The N0 and N3 numbers in the tables and the CLP total text are formatted with the
        // current thread culture.
        CultureInfo cl = CultureInfo.GetCultureInfo("es-CL");

        // Zero or negative options become 1. Only 2 and 3 raise a flag, so any other value, for
        // example 4, goes down every else branch and renders exactly like layout 1.
        int templateOption = offer.TemplateOption <= 0 ? 1 : offer.TemplateOption;
        bool isOption2 = templateOption == 2;
        bool isOption3 = templateOption == 3;

        // A null theme yields false here. Every theme! dereference below sits behind useTheme, so
        // it only runs with a non-null theme.
        bool useTheme = theme?.Enabled ?? false;

        // Only layout 1 can take its primary colour from the theme, as the trimmed PrimaryHex when
        // the theme is enabled and that value is non-blank. Layouts 2 and 3 use fixed palettes. In
        // layout 1 cHeadText follows cNavy, so a theme colour also tints the plan-table header
        // text.
        string cNavy = isOption2 ? "#0F2A4A" : (isOption3 ? "#0F172A" : (useTheme && !string.IsNullOrWhiteSpace(theme!.PrimaryHex) ? theme.PrimaryHex.Trim() : "#0B2442"));
        string cHead = isOption2 ? "#0F2A4A" : (isOption3 ? "#F1F5F9" : "#EBF2FB");
        string cHeadText = isOption2 ? "#FFFFFF" : (isOption3 ? "#0F172A" : cNavy);
        string cText = "#1A2332";
        string cMuted = "#5A6472";
        string cLine = isOption2 ? "#94A3B8" : (isOption3 ? "#CBD5E1" : "#C8D8E8");
        string cAlt = isOption2 ? "#F8FAFC" : (isOption3 ? "#FAFAFA" : "#F7F9FC");

        string fontName = "Segoe UI";

        // The offer's own logo wins. The theme logo is a fallback only when the theme is enabled.
        // If the chosen path does not exist on disk, logoBytes stays null and the layout headers
        // print the company name as text instead.
        var logoPath = !string.IsNullOrWhiteSpace(offer.LogoPath) ? offer.LogoPath : (useTheme && !string.IsNullOrWhiteSpace(theme!.LogoPath) ? theme.LogoPath : null);
        var logoBytes = logoPath is not null && File.Exists(logoPath) ? File.ReadAllBytes(logoPath) : null;

        // The existence check runs before reading, so a stale path just leaves the client logo
        // out. Only the layout 1 header places this image.
        var clientLogoPath = !string.IsNullOrWhiteSpace(offer.ClientLogoPath) && File.Exists(offer.ClientLogoPath) ? offer.ClientLogoPath : null;
        var clientLogoBytes = clientLogoPath is not null ? File.ReadAllBytes(clientLogoPath) : null;

        // The fallback chain is offer name, then enabled-theme name, then a fixed placeholder, so
        // companyName always ends up non-blank.
        var companyName = !string.IsNullOrWhiteSpace(offer.CompanyName) ? offer.CompanyName : (useTheme && !string.IsNullOrWhiteSpace(theme!.CompanyName) ? theme.CompanyName : "EMPRESA CONTRATISTA");
        // S trims and turns null or whitespace into "", so the Length > 0 tests in the layouts
        // decide whether each contact line is printed at all.
        var companyRut = S(offer.CompanyRut);
        var companyAddress = S(offer.CompanyAddress);
        var companyPhone = S(offer.CompanyPhone);
        var companyEmail = S(offer.CompanyEmail);
        var companyWebsite = S(offer.CompanyWebsite);

        // An unset OfferDate (DateTime default) is replaced by today, so the letter never shows
        // the year-one default date.
        var date = offer.OfferDate == default ? DateTime.Today : offer.OfferDate;
        // Blank values fall back to fixed text. The layout 1 banner hides the revision when it
        // equals the default "Rev 0", ignoring case.
        var folio = !string.IsNullOrWhiteSpace(offer.OfferNumber) ? offer.OfferNumber.Trim() : "S/N";
        var revision = !string.IsNullOrWhiteSpace(offer.RevisionTag) ? offer.RevisionTag.Trim() : "Rev 0";
        var offerTitle = !string.IsNullOrWhiteSpace(offer.OfferTitle) ? offer.OfferTitle.Trim() : "PRESUPUESTO INSTALACIONES ELECTRICAS";

        var recipient = S(offer.RecipientName);
        var recipientCompany = S(offer.RecipientCompany);
        var reference = S(offer.Reference);

        // A missing or non-positive project UF value is replaced by the shared default, so valorUf
        // is used below as a positive divisor and multiplier.
        decimal valorUf = project.ValorUfClp > 0m ? project.ValorUfClp : PriceConversion.DefaultValorUfClp;
        decimal netUf;
        decimal rawNetClp;

        // The manual amount is used only when the flag is set and the amount is positive.
        // Otherwise it is ignored and the automatic path below runs.
        if (offer.UseManualNetAmountUf && offer.ManualNetAmountUf > 0m)
        {
            netUf = offer.ManualNetAmountUf;
            rawNetClp = PriceConversion.UfToClp(netUf, valorUf);
        }
        else
        {
            // The context's OfferNetAmountUf is taken as the raw amount. Only when it is zero or
            // negative is the full budget calculated here, preferring TotalVentaNetoUf and falling
            // back to TotalVentaUf when the net figure is not positive.
            rawNetClp = ctx.OfferNetAmountUf;
            if (rawNetClp <= 0m)
            {
                var bud = ctx.BudgetSettings;
                var breakdown = budgetCalculation.CalculateBudget(
                    ctx.Cubicacion,
                    bud,
                    ctx.Apus,
                    ctx.Itemizado,
                    ctx.OrdenesCambio);
                rawNetClp = breakdown.TotalVentaNetoUf > 0m ? breakdown.TotalVentaNetoUf : breakdown.TotalVentaUf;
            }
            // Conversion runs only for a positive raw amount, so netUf stays 0 when nothing usable
            // was found, and the "S/I" texts and the chapter fallback below key off that.
            netUf = rawNetClp > 0m ? PriceConversion.ClpToUf(rawNetClp, valorUf) : 0m;
        }

        // Used only in the layout 1 closing sentence. With MuestraUf set, 1234.5 formats under
        // es-CL as "1.234,500 UF". The CLP branch rounds through Money.Round first. A non-positive
        // amount prints "S/I" in either branch.
        string totalMontoText = ctx.MuestraUf
            ? (netUf > 0m ? netUf.ToString("#,##0.000", cl) + " UF" : "S/I")
            : (rawNetClp > 0m ? "$ " + Money.Round(rawNetClp).ToString("N0") + " CLP" : "S/I");

        string ivaNote = offer.IncludeIvaNote ? " + IVA" : "";
        // Produces the day, the Spanish month name and the four-digit year joined by "de", as used
        // after "Santiago, " in the layout 1 banner.
        string fechaLarga = date.ToString("d 'de' MMMM 'de' yyyy", cl);

        // Each block is split on newlines with blank lines dropped, so the empty checks below mean
        // "no text at all" and every surviving line is non-empty.
        List<string> scopeLines = SplitLines(offer.ScopeText);
        List<string> exclusionLines = SplitLines(offer.ExclusionsText);
        // Conditions are kept as key-value pairs so they can be drawn as a two-column table. Lines
        // without a usable colon become rows with an empty key.
        List<(string Key, string Value)> conditionsKv = SplitKeyValLines(offer.CommercialConditionsText);
        List<string> obsLines = SplitLines(offer.ObservationsText);
        List<string> introLines = SplitLines(offer.PresentationLetterText);

        // When the drawing list is off, an empty array makes the plan loop below render nothing
        // and consume no section number.
        IReadOnlyList<(string Sec, List<OfferPlanReferenceRow> Rows)> planoGroups = offer.IncludeDrawingList
    ? OfferLetterPlanCatalog.Group(OfferLetterPlanCatalog.Resolve(offer, project.AntecedentesTecnicos))
    : Array.Empty<(string, List<OfferPlanReferenceRow>)>();

        string montaje = S(offer.MontajeText);
        // obra is printed as given in tables and footers, while the layout 1 banner uses
        // obraTitulo, upper-cased with the es-CL text rules.
        string obra = ctx.ProjectTitle;
        string obraTitulo = cl.TextInfo.ToUpper(obra);

        // Each entry holds the chapter number, its description, its summed amount and that amount
        // converted with valorUf. Only layouts 2 and 3 fill and show this list.
        List<(string Sec, string Desc, decimal Clp, decimal UfTot)> chapters = [];

        if (isOption2 || isOption3)
        {
            // Any exception raised while calculating or grouping is swallowed. Chapters already
            // added before the failure are kept, and the single-chapter fallback below applies
            // only if none were added.
            try
            {
                if (ctx.Itemizado != null && ctx.Itemizado.Count > 0)
                {
                    // This is a second budget calculation, independent of the one in the amount
                    // fallback above. Without BudgetSettings an empty CostBreakdown is passed to
                    // the row builder instead.
                    CostBreakdown totalBudget = ctx.BudgetSettings != null
                        ? budgetCalculation.CalculateBudget(ctx.Cubicacion, ctx.BudgetSettings, ctx.Apus, ctx.Itemizado, ctx.OrdenesCambio)
                        : new CostBreakdown();

                    var clientRows = OfferClienteRowBuilder.Build(ctx.Itemizado, totalBudget, rawNetClp, obra);

                    string currentSec = "";
                    string currentDesc = "";
                    decimal currentClp = 0m;
                    bool hasChapter = false;

                    // Title rows open a chapter and other rows add to it. For example, rows Title
                    // A, 100, 50, Title B, Title C, 30 give A with 150 and C with 30, while B is
                    // dropped because its sum is 0.
                    foreach (var r in clientRows)
                    {
                        if (r.EsTitulo)
                        {
                            // A chapter is flushed only when its sum is positive, so empty or
                            // zero-valued chapters never reach the table.
                            if (hasChapter && currentClp > 0m)
                            {
                                decimal tuf = valorUf > 0m ? PriceConversion.ClpToUf(currentClp, valorUf) : 0m;
                                chapters.Add((currentSec, currentDesc, currentClp, tuf));
                            }

                            // A blank item code is numbered from the chapters emitted so far. In
                            // the example above, if C had no code it would become "2.0", because
                            // the dropped B took no number.
                            currentSec = string.IsNullOrWhiteSpace(r.Item) ? $"{chapters.Count + 1}.0" : r.Item.Trim();
                            currentDesc = r.Descripcion;
                            currentClp = 0m;
                            hasChapter = true;
                        }
                        else
                        {
                            // The row's TotalUf is added to the running currentClp, which later
                            // fills the Clp column and is converted to UfTot.
                            currentClp += r.TotalUf;
                        }
                    }

                    // The last chapter has no following title row to trigger its flush, so it is
                    // flushed here after the loop.
                    if (hasChapter && currentClp > 0m)
                    {
                        decimal tuf = valorUf > 0m ? PriceConversion.ClpToUf(currentClp, valorUf) : 0m;
                        chapters.Add((currentSec, currentDesc, currentClp, tuf));
                    }
                }
            }
            catch
            {
                // Fallback seguro
            }

            // When no positive chapter came out, the whole net amount becomes one chapter "1.0"
            // described by the montaje text or a default. With no positive amount, the list stays
            // empty and the summary section is skipped.
            if (chapters.Count == 0 && rawNetClp > 0m)
            {
                chapters.Add(("1.0", montaje.Length > 0 ? montaje : "Instalaciones Eléctricas de Fuerza, Alumbrado y Control", rawNetClp, netUf));
            }
        }

        // A single page template is declared. Its content column flows over as many pages as the
        // items need, and the footer is drawn on every page. Nothing is written until
        // GeneratePdf(path) runs at the end.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                // US Letter with 14 mm side margins and 11 mm top and bottom margins; the header,
                // body and footer all fit inside these margins.
                page.Size(PageSizes.Letter);
                page.MarginHorizontal(14f, Unit.Millimetre);
                page.MarginVertical(11f, Unit.Millimetre);
                // Every Text below inherits this family, 9 pt size and body colour unless it
                // overrides them.
                page.DefaultTextStyle(x => x.FontFamily(fontName).FontSize(9f).FontColor(cText));

                // Items are stacked in the order they are added, so the order of the blocks below
                // is the order they appear in the PDF.
                page.Content().Column(col =>
                {
                    // ======================================================================
                    // 1. ENCABEZADO DEL DOCUMENTO (Por opción)
                    // ======================================================================
                    if (isOption2)
                    {
                        // Layout 2 header: a flexible left column with the logo, or the company
                        // name when there is no logo, plus contact lines, and a fixed 190 pt meta
                        // box on the right for folio, revision and date.
                        col.Item().Row(r =>
                        {
                            r.RelativeItem(1).Column(info =>
                            {
                                if (logoBytes != null)
                                {
                                    info.Item().Width(150).Height(40).Image(logoBytes).FitArea();
                                }
                                else
                                {
                                    info.Item().Text(companyName).Bold().FontSize(13).FontColor(cNavy);
                                }
                                info.Item().PaddingTop(2).Text("DIVISIÓN LICITACIONES Y PROYECTOS").Bold().FontSize(7.5f).FontColor("#64748B");
                                if (companyRut.Length > 0) info.Item().Text("RUT: " + companyRut).FontSize(7.5f).FontColor(cMuted);
                                if (companyAddress.Length > 0) info.Item().Text(companyAddress).FontSize(7.5f).FontColor(cMuted);
                                // The Trim strips the separator when one side is empty. Phone 555
                                // with no email gives "555 · ", which trims to "555", and an empty
                                // phone gives " · x@y", which trims to "x@y".
                                if (companyPhone.Length > 0 || companyEmail.Length > 0) 
                                    info.Item().Text($"{companyPhone} · {companyEmail}".Trim('·', ' ')).FontSize(7.5f).FontColor(cMuted);
                            });
                            r.AutoItem().Width(190).Border(0.5f).BorderColor(cLine).Background("#F8FAFC").Padding(6).Column(meta =>
                            {
                                meta.Item().AlignRight().Text("PROPUESTA TÉCNICO-ECONÓMICA").Bold().FontSize(7.5f).FontColor("#64748B");
                                meta.Item().AlignRight().Text(folio).Bold().FontSize(12).FontColor(cNavy);
                                meta.Item().AlignRight().Text("Revisión: " + revision).FontSize(8).FontColor(cText);
                                meta.Item().AlignRight().Text("Fecha: " + fechaLarga).FontSize(8).FontColor(cText);
                            });
                        });
                        // A 1.5 pt tall block filled with cNavy acts as a rule under the header.
                        col.Item().PaddingTop(6).Height(1.5f).Background(cNavy);
                        
                        // Bloque cliente con bordes rectos
                        col.Item().PaddingTop(8).Border(0.5f).BorderColor(cLine).Table(tbl =>
                        {
                            // Four columns make two label-value pairs per row. Cells fill left to
                            // right, so the twelve cells below form three rows, and adding or
                            // removing one cell would shift every later label into a value column.
                            tbl.ColumnsDefinition(c => { c.RelativeColumn(1.8f); c.RelativeColumn(3.2f); c.RelativeColumn(1.8f); c.RelativeColumn(3.2f); });
                            tbl.Cell().Background("#E2E8F0").Padding(3).Text("MANDANTE:").Bold().FontSize(7.5f).FontColor(cNavy);
                            // The client name falls back to the recipient person and then to a
                            // fixed placeholder name.
                            tbl.Cell().Padding(3).Text(string.IsNullOrWhiteSpace(recipientCompany) ? ((!string.IsNullOrWhiteSpace(recipient)) ? recipient : "DORDALIA S.A.") : recipientCompany).Bold().FontSize(8);
                            tbl.Cell().Background("#E2E8F0").Padding(3).Text("ATENCIÓN:").Bold().FontSize(7.5f).FontColor(cNavy);
                            tbl.Cell().Padding(3).Text(string.IsNullOrWhiteSpace(recipient) ? "Sr. Administrador" : recipient).FontSize(8);
                            tbl.Cell().BorderTop(0.3f).BorderColor(cLine).Background("#E2E8F0").Padding(3).Text("PROYECTO:").Bold().FontSize(7.5f).FontColor(cNavy);
                            tbl.Cell().BorderTop(0.3f).BorderColor(cLine).Padding(3).Text(obra).Bold().FontSize(8);
                            tbl.Cell().BorderTop(0.3f).BorderColor(cLine).Background("#E2E8F0").Padding(3).Text("UBICACIÓN:").Bold().FontSize(7.5f).FontColor(cNavy);
                            tbl.Cell().BorderTop(0.3f).BorderColor(cLine).Padding(3).Text(string.IsNullOrWhiteSpace(ctx.Location) ? "Región Metropolitana" : ctx.Location).FontSize(8);
                            tbl.Cell().BorderTop(0.3f).BorderColor(cLine).Background("#E2E8F0").Padding(3).Text("ESPECIALIDAD:").Bold().FontSize(7.5f).FontColor(cNavy);
                            tbl.Cell().BorderTop(0.3f).BorderColor(cLine).Padding(3).Text(montaje.Length > 0 ? montaje : "Instalaciones Eléctricas BT/MT").FontSize(8);
                            tbl.Cell().BorderTop(0.3f).BorderColor(cLine).Background("#E2E8F0").Padding(3).Text("MODALIDAD:").Bold().FontSize(7.5f).FontColor(cNavy);
                            tbl.Cell().BorderTop(0.3f).BorderColor(cLine).Padding(3).Text("Suma Alzada sin Reajuste").Bold().FontSize(8);
                        });
                    }
                    else if (isOption3)
                    {
                        // Opción 3: Formal con bordes clásicos
                        col.Item().Border(1).BorderColor(cNavy).Table(tbl =>
                        {
                            // Three columns: the first row holds company, folio and emission. The
                            // second row is Mandante spanning two columns plus Proyecto, so the
                            // five cells fill exactly two rows.
                            tbl.ColumnsDefinition(c => { c.RelativeColumn(3.5f); c.RelativeColumn(1.8f); c.RelativeColumn(1.4f); });
                            
                            // Info Empresa
                            tbl.Cell().Padding(6).BorderRight(0.5f).BorderColor(cNavy).Column(emp =>
                            {
                                emp.Item().Text(companyName).Bold().FontSize(10.5f).FontColor(cNavy);
                                if (companyRut.Length > 0) emp.Item().Text("RUT: " + companyRut).FontSize(7.5f).FontColor(cMuted);
                                if (companyAddress.Length > 0) emp.Item().Text(companyAddress).FontSize(7.5f).FontColor(cMuted);
                                if (companyPhone.Length > 0 || companyEmail.Length > 0) 
                                    emp.Item().Text($"{companyPhone} · {companyEmail}".Trim('·', ' ')).FontSize(7.5f).FontColor(cMuted);
                            });

                            // Folio
                            tbl.Cell().Padding(6).BorderRight(0.5f).BorderColor(cNavy).Column(doc =>
                            {
                                doc.Item().Text("DOCUMENTO TÉCNICO").Bold().FontSize(7f).FontColor("#64748B");
                                doc.Item().Text(folio).Bold().FontSize(10.5f).FontColor(cNavy);
                                doc.Item().Text("Revisión: " + revision).FontSize(7.5f).FontColor(cMuted);
                            });

                            // Emisión
                            tbl.Cell().Padding(6).Column(em =>
                            {
                                em.Item().Text("EMISIÓN").Bold().FontSize(7f).FontColor("#64748B");
                                em.Item().Text(date.ToString("dd-MM-yyyy")).Bold().FontSize(8.5f).FontColor(cText);
                                // ValidityDays is printed as stored, with no check on its range.
                                em.Item().Text($"Validez: {offer.ValidityDays} Días").FontSize(7.5f).FontColor(cMuted);
                            });

                            // Mandante
                            tbl.Cell().ColumnSpan(2).Background("#F8FAFC").BorderTop(0.5f).BorderColor(cNavy).BorderRight(0.5f).BorderColor(cNavy).Padding(4).Column(man =>
                            {
                                man.Item().Text("MANDANTE / CLIENTE:").Bold().FontSize(7f).FontColor("#64748B");
                                // Uses the same fallback chain as the layout 2 client cell: client
                                // company, then recipient, then the fixed placeholder name.
                                man.Item().Text(!string.IsNullOrWhiteSpace(recipientCompany) ? recipientCompany : (!string.IsNullOrWhiteSpace(recipient) ? recipient : "DORDALIA S.A.")).Bold().FontSize(8.5f).FontColor(cNavy);
                                // The attention line is added only when a recipient name exists.
                                if (recipient.Length > 0) man.Item().Text($"Atención: {recipient}").FontSize(7.5f).FontColor(cText);
                            });

                            // Proyecto
                            tbl.Cell().Background("#F8FAFC").BorderTop(0.5f).BorderColor(cNavy).Padding(4).Column(pry =>
                            {
                                pry.Item().Text("PROYECTO:").Bold().FontSize(7f).FontColor("#64748B");
                                pry.Item().Text(obra).Bold().FontSize(8.5f).FontColor(cNavy);
                            });
                        });
                    }
                    else
                    {
                        // Opción 1: Clásico profesional
                        col.Item().Row(r =>
                        {
                            // The early return means that when a logo image exists the company
                            // name is not also printed beside it.
                            r.RelativeItem(1).AlignMiddle().Column(logo =>
                            {
                                if (logoBytes != null)
                                {
                                    logo.Item().Width(168).Height(52).Image(logoBytes).FitArea();
                                    return;
                                }
                                if (!string.IsNullOrWhiteSpace(companyName))
                                {
                                    logo.Item().Text(companyName).Bold().FontSize(16).FontColor(cNavy);
                                }
                            });
                            // The client logo sits at the right end of the same row and appears
                            // only when its file was read.
                            if (clientLogoBytes != null)
                            {
                                r.AutoItem().AlignMiddle().Width(72).Height(40).Image(clientLogoBytes).FitArea();
                            }
                        });
                        // A 5 pt tall coloured band separates the header from the banner text.
                        col.Item().PaddingTop(6).Height(5).Background("#E87722");

                        col.Item().PaddingTop(10).AlignRight().Text("Santiago, " + fechaLarga).FontSize(9).FontColor(cText);
                        col.Item().PaddingTop(8).AlignCenter().Text(offerTitle).FontSize(13).Bold().FontColor(cNavy);
                        col.Item().PaddingTop(4).AlignCenter().Text(obraTitulo).FontSize(12).Bold().FontColor(cNavy);
                        col.Item().PaddingTop(6).AlignCenter().Text("Presupuesto").FontSize(9).FontColor(cMuted);
                        col.Item().AlignCenter().Text(folio).FontSize(11).Bold().FontColor(cNavy);
                        // The revision is printed only when it differs from the default "Rev 0",
                        // ignoring case.
                        if (!string.IsNullOrWhiteSpace(revision) && !revision.Equals("Rev 0", StringComparison.OrdinalIgnoreCase))
                        {
                            col.Item().AlignCenter().Text(revision).FontSize(8).FontColor(cMuted);
                        }

                        // The montaje heading and text appear only when montaje text is non-empty.
                        if (montaje.Length > 0)
                        {
                            col.Item().PaddingTop(8).Text("Oferta por Montaje de:").Bold().FontSize(10).FontColor(cNavy);
                            col.Item().PaddingTop(2).Text(montaje).FontSize(10);
                        }

                        // A single-column bordered box. The Ref row is added only when a reference
                        // exists, while the Obra row is always present and always carries its top
                        // border.
                        col.Item().PaddingTop(8).Border(0.5f).BorderColor(cLine).Table(tbl =>
                        {
                            tbl.ColumnsDefinition(cd => cd.RelativeColumn(1));
                            if (reference.Length > 0)
                            {
                                tbl.Cell().PaddingHorizontal(5).PaddingVertical(3).Text(t =>
                                {
                                    t.Span("Ref.: ").Bold().FontSize(9);
                                    t.Span(reference).FontSize(9);
                                });
                            }
                            tbl.Cell().BorderTop(0.3f).BorderColor(cLine).PaddingHorizontal(5).PaddingVertical(3).Text(t =>
                            {
                                t.Span("Obra: ").Bold().FontSize(9);
                                t.Span(obra).FontSize(9);
                            });
                        });

                        col.Item().PaddingTop(10).Text("Estimado").FontSize(9);
                        // "Sr." stands in when no recipient name is given; the company line
                        // follows only if one exists.
                        col.Item().Text(string.IsNullOrWhiteSpace(recipient) ? "Sr." : recipient).FontSize(9);
                        if (!string.IsNullOrWhiteSpace(recipientCompany)) col.Item().Text(recipientCompany).FontSize(9);
                        col.Item().Text("Presente:").FontSize(9);
                    }

                    // Introducción
                    if (offer.IncludePresentationLetter && introLines.Count > 0)
                    {
                        // The presentation text shows only when the flag is on and the text has
                        // lines. A line that is exactly one of the break tokens forces a page
                        // break instead of printing.
                        col.Item().PaddingTop(6).Text("De nuestra consideración.").FontSize(9);
                        col.Item().PaddingTop(2).Column(b =>
                        {
                            for (int j = 0; j < introLines.Count; j++)
                            {
                                var pLine = introLines[j];
                                var pTrim = pLine.Trim();
                                // These are the same tokens IsPageBreakTag accepts. ShowEntire
                                // keeps each paragraph whole on one page rather than splitting it.
                                if (pTrim == "---" || pTrim.Equals("[SALTO]", StringComparison.OrdinalIgnoreCase) || pTrim.Equals("[SALTO_PAGINA]", StringComparison.OrdinalIgnoreCase) || pTrim.Equals("[PAGE_BREAK]", StringComparison.OrdinalIgnoreCase))
                                    b.Item().PageBreak();
                                else if (!string.IsNullOrWhiteSpace(pTrim))
                                    b.Item().ShowEntire().PaddingBottom(3).Text(pLine).FontSize(9).Justify();
                            }
                        });
                    }

                    // ======================================================================
                    // 2. ANTECEDENTES TÉCNICOS Y PLANOS
                    // ======================================================================
                    int sec = 1;

                    // sec is shared by every numbered heading below and grows by one per heading
                    // in composition order. Blocks that are skipped do not consume a number, so
                    // later sections renumber themselves.
                    foreach (var group in planoGroups)
                    {
                        // Layouts 2 and 3 give every plan group the same fixed title with an "N.0"
                        // prefix. Layout 1 uses the group's own name, so sec 1 and group "X" give
                        // "1-X".
                        string titleText = isOption2 ? $"{sec++}.0 ANTECEDENTES TÉCNICOS Y PLANOS DEL PROYECTO" : (isOption3 ? $"{sec++}.0 ANTECEDENTES TÉCNICOS Y PLANOS DE PROYECTO" : $"{sec++}-{group.Sec}");
                        // Element hands a bare container to the helper, which builds the titled
                        // table into it.
                        col.Item().PaddingTop(10).Element(e => PlanosTableWithTitle(e, titleText, group.Rows, cNavy, cHead, cLine, cAlt, cHeadText, isOption2, isOption3));
                    }

                    if (isOption3)
                    {
                        // Layout 3 always adds this standards block and takes a section number for
                        // it, even when no other section follows.
                        col.Item().ShowEntire().PaddingTop(10).Column(b =>
                        {
                            string title = $"{sec++}.0 BASES NORMATIVAS Y CONTROL DE CALIDAD";
                            b.Item().BorderBottom(1).BorderColor(cNavy).PaddingBottom(2).Text(title).Bold().FontSize(9.5f).FontColor(cNavy);
                            b.Item().PaddingTop(4).Border(0.5f).BorderColor("#CBD5E1").BorderLeft(3).BorderColor(cNavy).Background("#F8FAFC").Padding(5).Text(t =>
                            {
                                t.Span("Normativa de Cumplimiento Obligatorio: ").Bold().FontSize(8.5f);
                                t.Span("La ejecución de las obras se ceñirá íntegramente a las disposiciones del Decreto Supremo N° 8/2020 del Ministerio de Energía y los Pliegos Técnicos Normativos RIC N° 01 al RIC N° 19 emitidos por la Superintendencia de Electricidad y Combustibles (SEC). Incluye protocolo de medición de resistividad de mallas de tierra con telurómetro calibrado, protocolos de aislamiento dieléctrico y la tramitación final del Certificado TE-1 SEC.").FontSize(8.5f);
                            });
                        });
                    }

                    // ======================================================================
                    // 3. ALCANCES Y EXCLUSIONES
                    // ======================================================================
                    void TextSection(string title, List<string> lines)
                    {
                        // A local function that closes over col, sec and the layout flags. An
                        // empty list returns before any heading is composed, so it uses no section
                        // number.
                        if (lines.Count == 0)
                        {
                            return;
                        }

                        col.Item().PaddingTop(10).Column(b =>
                        {
                            // With sec at 3, layouts 2 and 3 produce "3.0 TITLE" and layout 1
                            // produces "3-TITLE".
                            string headerTitle = (isOption2 || isOption3) ? $"{sec++}.0 {title}" : $"{sec++}-{title}";

                            // Draws the heading in the style of the active layout, so the short
                            // and long paths below share one look.
                            void SectionHeader(ColumnDescriptor d)
                            {
                                if (isOption2)
                                {
                                    d.Item().Background("#F1F5F9").BorderLeft(3).BorderColor(cNavy).PaddingHorizontal(4).PaddingVertical(2).Text(headerTitle).Bold().FontSize(9.5f).FontColor(cNavy);
                                }
                                else if (isOption3)
                                {
                                    d.Item().BorderBottom(1).BorderColor(cNavy).PaddingBottom(2).Text(headerTitle).Bold().FontSize(9.5f).FontColor(cNavy);
                                }
                                else
                                {
                                    d.Item().Text(headerTitle).Bold().FontSize(10.5f).FontColor(cNavy);
                                }
                            }

                            // A short section of at most six lines with no break tags is kept on
                            // one page together with its heading.
                            if (lines.Count <= 6 && !lines.Any(IsPageBreakTag))
                            {
                                b.Item().ShowEntire().Column(full =>
                                {
                                    SectionHeader(full);
                                    foreach (var line in lines)
                                    {
                                        if (!string.IsNullOrWhiteSpace(line))
                                            full.Item().PaddingTop(2).PaddingBottom(2.5f).Text(line).FontSize(9).Justify();
                                    }
                                });
                                return;
                            }

                            int initialBatch = Math.Min(lines.Count, 2);
                            b.Item().ShowEntire().Column(top =>
                            {
                                SectionHeader(top);
                                for (int i = 0; i < initialBatch; i++)
                                {
                                    // A break tag among the first two lines is left out here
                                    // rather than breaking, because this block must stay whole.
                                    if (!IsPageBreakTag(lines[i]) && !string.IsNullOrWhiteSpace(lines[i]))
                                        top.Item().PaddingTop(i == 0 ? 4 : 0).PaddingBottom(2.5f).Text(lines[i]).FontSize(9).Justify();
                                }
                            });

                            for (int i = initialBatch; i < lines.Count; i++)
                            {
                                string line = lines[i];
                                // From the third line on, a break tag becomes a real page break
                                // and every other line is its own unsplittable item.
                                if (IsPageBreakTag(line))
                                    b.Item().PageBreak();
                                else if (!string.IsNullOrWhiteSpace(line))
                                    b.Item().ShowEntire().PaddingBottom(2.5f).Text(line).FontSize(9).Justify();
                            }
                        });
                    }

                    if (scopeLines.Count > 0)
                    {
                        // Each layout uses its own wording for the scope heading; only the section
                        // number is shared.
                        TextSection(isOption2 ? "ALCANCES DE MONTAJE" : (isOption3 ? "ALCANCE DE SUMINISTRO Y MONTAJE" : "ALCANCES:"), scopeLines);
                    }

                    if (exclusionLines.Count > 0)
                    {
                        TextSection(isOption2 ? "EXCLUSIONES PRINCIPALES" : (isOption3 ? "EXCLUSIONES EXPLÍCITAS" : "EXCLUSIONES:"), exclusionLines);
                    }

                    // ======================================================================
                    // 4. WBS O RESUMEN ECONÓMICO
                    // ======================================================================
                    if ((isOption2 || isOption3) && chapters.Count > 0)
                    {
                        // A summary of up to 14 chapters is kept whole on one page. A longer one
                        // may split, and the repeated table header carries the column titles onto
                        // the next page.
                        var wbsContainer = chapters.Count <= 14 ? col.Item().ShowEntire() : col.Item();
                        wbsContainer.Column(wbs =>
                        {
                            // Takes the next section number, so this summary is numbered after
                            // scope and exclusions.
                            string wbsTitle = isOption2 ? $"{sec++}.0 RESUMEN ECONÓMICO POR CAPÍTULOS (ESTRUCTURA WBS)" : $"{sec++}.0 RESUMEN ECONÓMICO DE LA PROPUESTA (SUMA ALZADA)";
                            
                            if (isOption2)
                            {
                                wbs.Item().PaddingTop(10).Background("#F1F5F9").BorderLeft(3).BorderColor(cNavy).PaddingHorizontal(4).PaddingVertical(2).Text(wbsTitle).Bold().FontSize(9.5f).FontColor(cNavy);
                            }
                            else
                            {
                                wbs.Item().PaddingTop(10).BorderBottom(1).BorderColor(cNavy).PaddingBottom(2).Text(wbsTitle).Bold().FontSize(9.5f).FontColor(cNavy);
                            }
                            
                            wbs.Item().PaddingTop(4).Border(0.5f).BorderColor(cLine).Table(tbl =>
                            {
                                // A fixed 38 pt item column followed by description, CLP and UF
                                // columns sharing the remaining width in a 5 : 2.5 : 2 ratio.
                                tbl.ColumnsDefinition(c =>
                                {
                                    c.ConstantColumn(38); 
                                    c.RelativeColumn(5);
                                    c.RelativeColumn(2.5f);
                                    c.RelativeColumn(2.0f);
                                });

                                // Cells added inside Header are repeated at the top of every page
                                // the table continues onto.
                                tbl.Header(h =>
                                {
                                    h.Cell().Background(cNavy).Padding(3).AlignCenter().Text("ITEM").Bold().FontSize(7.5f).FontColor(Colors.White);
                                    h.Cell().Background(cNavy).Padding(3).Text(isOption3 ? "SISTEMA / ESPECIALIDAD DE MONTAJE" : "CAPÍTULO / DESCRIPCIÓN").Bold().FontSize(7.5f).FontColor(Colors.White);
                                    h.Cell().Background(cNavy).Padding(3).AlignRight().Text("VALOR NETO (CLP)").Bold().FontSize(7.5f).FontColor(Colors.White);
                                    h.Cell().Background(cNavy).Padding(3).AlignRight().Text("SUBTOTAL (UF)").Bold().FontSize(7.5f).FontColor(Colors.White);
                                });

                                // Shading alternates per chapter starting with white, so rows 1,
                                // 3, 5 are white and rows 2, 4 use cAlt.
                                bool alt = false;
                                foreach (var ch in chapters)
                                {
                                    string bg = alt ? cAlt : Colors.White;
                                    alt = !alt;
                                    tbl.Cell().Background(bg).PaddingVertical(2).PaddingHorizontal(3).AlignCenter().Text(ch.Sec).Bold().FontSize(8);
                                    tbl.Cell().Background(bg).PaddingVertical(2).PaddingHorizontal(3).Text(ch.Desc).FontSize(8);
                                    // CLP is shown with no decimals and UF with three, both in the
                                    // current thread culture.
                                    tbl.Cell().Background(bg).PaddingVertical(2).PaddingHorizontal(3).AlignRight().Text("$ " + ch.Clp.ToString("N0")).FontSize(8);
                                    tbl.Cell().Background(bg).PaddingVertical(2).PaddingHorizontal(3).AlignRight().Text(ch.UfTot.ToString("N3") + " UF").FontSize(8);
                                }

                                // Total Fila
                                tbl.Cell().ColumnSpan(2).Background("#F1F5F9").BorderTop(1f).BorderColor(cNavy).BorderBottom(1f).BorderColor(cNavy).PaddingVertical(3).PaddingHorizontal(4).Text(isOption3 ? "VALOR TOTAL NETO DE LA PROPUESTA (SUMA ALZADA)" : "MONTO TOTAL OFERTA A SUMA ALZADA (NETO)").Bold().FontSize(8.5f).FontColor(cNavy);
                                // The total row shows the overall rawNetClp and netUf computed
                                // earlier, not a sum of the rows above. The two-column label plus
                                // these two value cells complete one four-column row.
                                tbl.Cell().Background("#F1F5F9").BorderTop(1f).BorderColor(cNavy).BorderBottom(1f).BorderColor(cNavy).PaddingVertical(3).PaddingHorizontal(4).AlignRight().Text("$ " + rawNetClp.ToString("N0")).Bold().FontSize(8.5f).FontColor(cNavy);
                                tbl.Cell().Background("#F1F5F9").BorderTop(1f).BorderColor(cNavy).BorderBottom(1f).BorderColor(cNavy).PaddingVertical(3).PaddingHorizontal(4).AlignRight().Text(netUf.ToString("N3") + " UF").Bold().FontSize(8.5f).FontColor(cNavy);
                            });

                            // The footnote restates the UF value used for every conversion, the
                            // project value or the shared default.
                            wbs.Item().PaddingTop(2).AlignRight().Text($"* Montos en valores netos. No incluye Impuesto al Valor Agregado (IVA 19%). UF contractual: $ {valorUf:N0} CLP").FontSize(7.5f).FontColor(cMuted);
                        });
                    }

                    // Condiciones Comerciales Tabla
                    if (conditionsKv.Count > 0)
                    {
                        // A list of up to 14 conditions is kept on one page; a longer one is
                        // allowed to flow across pages.
                        var ccContainer = conditionsKv.Count <= 14 ? col.Item().ShowEntire() : col.Item();
                        ccContainer.Column(cc =>
                        {
                            // Layouts 2 and 3 use "N.0 TITLE" numbering and layout 1 uses
                            // "N-TITLE:", as in the other sections.
                            string ccTitle = isOption2 ? $"{sec++}.0 CONDICIONES COMERCIALES Y DE CONTRATACIÓN" : (isOption3 ? $"{sec++}.0 CONDICIONES COMERCIALES Y PLAZOS CONTRACTUALES" : $"{sec++}-CONDICIONES COMERCIALES:");
                            
                            if (isOption2)
                            {
                                cc.Item().PaddingTop(10).Background("#F1F5F9").BorderLeft(3).BorderColor(cNavy).PaddingHorizontal(4).PaddingVertical(2).Text(ccTitle).Bold().FontSize(9.5f).FontColor(cNavy);
                            }
                            else if (isOption3)
                            {
                                cc.Item().PaddingTop(10).BorderBottom(1).BorderColor(cNavy).PaddingBottom(2).Text(ccTitle).Bold().FontSize(9.5f).FontColor(cNavy);
                            }
                            else
                            {
                                cc.Item().PaddingTop(12).Text(ccTitle).Bold().FontSize(10).FontColor(cNavy);
                            }

                            cc.Item().PaddingTop(4).Table(tbl =>
                            {
                                // Two columns, key and value, with every condition adding exactly
                                // two cells so rows stay paired.
                                tbl.ColumnsDefinition(c => { c.RelativeColumn(2); c.RelativeColumn(5); });
                                bool alt = false;
                                foreach (var kv in conditionsKv)
                                {
                                    string bg = alt ? cAlt : Colors.White;
                                    alt = !alt;
                                    // An empty key still gets a shaded blank cell. Skipping it
                                    // would push the value into the key column and misalign every
                                    // later row.
                                    if (kv.Key.Length > 0)
                                        tbl.Cell().Background(bg).PaddingVertical(2).PaddingHorizontal(4).Text(kv.Key).Bold().FontSize(8.5f).FontColor(cNavy);
                                    else
                                        tbl.Cell().Background(bg);
                                    tbl.Cell().Background(bg).PaddingVertical(2).PaddingHorizontal(4).Text(kv.Value).FontSize(8.5f);
                                }
                            });
                        });
                    }

                    // ======================================================================
                    // 5. OBSERVACIONES Y MARCAS
                    // ======================================================================
                    List<(string Key, string Value)> brandKv = offer.IncludeEquipmentBrands
                        ? (offer.Productos.Count > 0
                            ? offer.Productos.Select(p => (p.Categoria, (string.IsNullOrWhiteSpace(p.Especificacion) ? p.Marca : $"{p.Marca} · {p.Especificacion}"))).ToList()
                            : SplitKeyValLines(offer.EquipmentBrandsText))
                        : new List<(string, string)>();

                    // Brands come from the structured Productos list when it has entries, as
                    // category with brand or "brand · specification", and otherwise from the
                    // brands text parsed as key-value lines. With the brands flag off the list is
                    // empty. The section appears if either source has entries.
                    if (obsLines.Count > 0 || brandKv.Count > 0)
                    {
                        // More than ten combined entries, or any break tag among the observations,
                        // lets the section flow across pages. Otherwise it is kept on one page.
                        var obsContainer = (obsLines.Count + brandKv.Count) > 10 || obsLines.Any(IsPageBreakTag) ? col.Item() : col.Item().ShowEntire();
                        obsContainer.Column(oc =>
                        {
                            string obsTitle = isOption2 ? $"{sec++}.0 OBSERVACIONES Y MARCAS CONSIDERADAS" : (isOption3 ? $"{sec++}.0 ESPECIFICACIONES DE MARCAS HOMOLOGADAS" : $"{sec++}-OBSERVACIONES:");
                            
                            // The heading and the first entry form an unsplittable block, so the
                            // heading never ends a page alone.
                            oc.Item().ShowEntire().Column(top =>
                            {
                                if (isOption2)
                                {
                                    top.Item().PaddingTop(10).Background("#F1F5F9").BorderLeft(3).BorderColor(cNavy).PaddingHorizontal(4).PaddingVertical(2).Text(obsTitle).Bold().FontSize(9.5f).FontColor(cNavy);
                                }
                                else if (isOption3)
                                {
                                    top.Item().PaddingTop(10).BorderBottom(1).BorderColor(cNavy).PaddingBottom(2).Text(obsTitle).Bold().FontSize(9.5f).FontColor(cNavy);
                                }
                                else
                                {
                                    top.Item().PaddingTop(12).Text(obsTitle).Bold().FontSize(10.5f).FontColor(cNavy);
                                }

                                // The first entry is the first observation when it is printable
                                // text. Otherwise, with brands present, it is the first brand.
                                if (obsLines.Count > 0 && !IsPageBreakTag(obsLines[0]) && !string.IsNullOrWhiteSpace(obsLines[0]))
                                {
                                    top.Item().PaddingTop(3).PaddingBottom(2.5f).Text(obsLines[0]).FontSize(8.5f).Justify();
                                }
                                else if (brandKv.Count > 0)
                                {
                                    top.Item().PaddingTop(3).PaddingBottom(1.5f).Text(brandKv[0].Item1.Length > 0 ? $"{brandKv[0].Item1}: {brandKv[0].Item2}" : brandKv[0].Item2).FontSize(8.5f);
                                }
                            });

                            // Skips the observation already printed in the heading block; it
                            // starts at 0 when the first line was not printed there.
                            int startIdx = (obsLines.Count > 0 && !string.IsNullOrWhiteSpace(obsLines[0]) && !IsPageBreakTag(obsLines[0])) ? 1 : 0;
                            if (startIdx < obsLines.Count)
                            {
                                oc.Item().PaddingTop(1).Column(b =>
                                {
                                    for (int j = startIdx; j < obsLines.Count; j++)
                                    {
                                        var pLine = obsLines[j];
                                        var pTrim = pLine.Trim();
                                        if (pTrim == "---" || pTrim.Equals("[SALTO]", StringComparison.OrdinalIgnoreCase) || pTrim.Equals("[SALTO_PAGINA]", StringComparison.OrdinalIgnoreCase) || pTrim.Equals("[PAGE_BREAK]", StringComparison.OrdinalIgnoreCase))
                                            b.Item().PageBreak();
                                        else if (!string.IsNullOrWhiteSpace(pTrim))
                                            b.Item().ShowEntire().PaddingBottom(2.5f).Text(pLine).FontSize(8.5f).Justify();
                                    }
                                });
                            }

                            if (brandKv.Count > 0)
                            {
                                // Skips the first brand only when there were no observations at
                                // all.
                                int startBrand = obsLines.Count == 0 ? 1 : 0;
                                if (startBrand < brandKv.Count)
                                {
                                    oc.Item().PaddingTop(3).Column(b =>
                                    {
                                        for (int j = startBrand; j < brandKv.Count; j++)
                                        {
                                            var kv = brandKv[j];
                                            string k = kv.Key;
                                            string v = kv.Value;
                                            // A brand with a key prints as "Key: Value"; one
                                            // without a key prints the value alone.
                                            b.Item().ShowEntire().PaddingBottom(1.5f).Text(k.Length > 0 ? k + ": " + v : v).FontSize(8.5f);
                                        }
                                    });
                                }
                            }
                        });
                    }

                    // ======================================================================
                    // 6. BLOQUES DE FIRMA, SELLOS Y OFERTA COMERCIAL
                    // ======================================================================
                    if (isOption2)
                    {
                        // The layout 2 closing is one unsplittable block with two equal boxes, the
                        // bidder's signature and the client's acceptance.
                        col.Item().ShowEntire().Column(closeBlock =>
                        {
                            closeBlock.Item().PaddingTop(12).Row(r =>
                            {
                                r.RelativeItem(1).Border(0.5f).BorderColor(cLine).Background("#F8FAFC").Padding(6).Column(box =>
                                {
                                    box.Item().BorderBottom(0.3f).BorderColor(cLine).PaddingBottom(2).Text("POR EL CONTRATISTA PROPONENTE").Bold().FontSize(7.5f).FontColor("#64748B");
                                    // The signature image is read when this block is composed.
                                    // Without a readable file a blank 30 pt space is left for a
                                    // handwritten signature.
                                    if (!string.IsNullOrWhiteSpace(offer.SignatureImagePath) && File.Exists(offer.SignatureImagePath))
                                    {
                                        box.Item().Height(36).AlignCenter().Image(File.ReadAllBytes(offer.SignatureImagePath)).FitArea();
                                    }
                                    else
                                    {
                                        box.Item().Height(30);
                                    }
                                    // A 140 pt wide empty container with only a top border draws
                                    // the signature line.
                                    box.Item().AlignCenter().BorderTop(0.5f).BorderColor("#718096").Width(140);
                                    box.Item().PaddingTop(2).Text(offer.SignatureName).Bold().FontSize(9f);
                                    box.Item().Text(string.IsNullOrWhiteSpace(offer.SignatureRole) ? "Gerente Técnico" : offer.SignatureRole).FontSize(8f).FontColor(cMuted);
                                    box.Item().Text(companyName).Bold().FontSize(8f).FontColor(cNavy);
                                    if (companyRut.Length > 0) box.Item().Text("RUT: " + companyRut).FontSize(7.5f).FontColor(cMuted);
                                    // The registry line is printed only when a registry number is
                                    // given.
                                    if (!string.IsNullOrWhiteSpace(offer.SignatureRegistroSec)) box.Item().Text("Reg. SEC " + offer.SignatureSecClass + ": " + offer.SignatureRegistroSec).FontSize(7.5f).FontColor(cMuted);
                                });

                                // A fixed 12 pt gap separating the two boxes.
                                r.ConstantItem(12);

                                r.RelativeItem(1).Border(0.5f).BorderColor(cLine).Background("#F8FAFC").Padding(6).Column(box =>
                                {
                                    box.Item().BorderBottom(0.3f).BorderColor(cLine).PaddingBottom(2).Text("ACEPTACIÓN Y ADJUDICACIÓN MANDANTE").Bold().FontSize(7.5f).FontColor("#64748B");
                                    box.Item().Height(30).AlignCenter().AlignMiddle().Text("Firma y Timbre de Conformidad").FontSize(8f).FontColor("#94A3B8");
                                    box.Item().AlignCenter().BorderTop(0.5f).BorderColor("#718096").Width(140);
                                    box.Item().PaddingTop(2).Text("Nombre Representante: __________________________").FontSize(7.5f).FontColor(cText);
                                    box.Item().Text("RUT: ____________________ Fecha: _____/_____/2026").FontSize(7.5f).FontColor(cText);
                                    box.Item().Text("Empresa: " + (recipientCompany.Length > 0 ? recipientCompany : "DORDALIA S.A.")).Bold().FontSize(8f).FontColor(cNavy);
                                });
                            });
                        });
                    }
                    else if (isOption3)
                    {
                        // The layout 3 closing places the signer's details beside an issue-control
                        // box and is kept whole on one page.
                        col.Item().ShowEntire().Column(closeBlock =>
                        {
                            closeBlock.Item().PaddingTop(12).BorderTop(0.5f).BorderColor(cLine).Row(r =>
                            {
                                r.RelativeItem(3).Column(eng =>
                                {
                                    eng.Item().Text("Por el Oferente / Contratista:").Bold().FontSize(7.5f).FontColor("#64748B");
                                    eng.Item().PaddingTop(2).Text(offer.SignatureName).Bold().FontSize(10f).FontColor(cNavy);
                                    eng.Item().Text("Ingeniero Civil Electricista").FontSize(8.5f).FontColor(cText);
                                    // Trim removes leading and trailing spaces and separator dots
                                    // from the joined licence text.
                                    eng.Item().Text(("Instalador Autorizado SEC Licencia " + offer.SignatureSecClass + " · Reg. N° " + offer.SignatureRegistroSec).Trim(new char[] { ' ', '·' })).FontSize(8f).FontColor(cMuted);
                                    eng.Item().Text(companyName).Bold().FontSize(8.5f).FontColor(cNavy);
                                });

                                r.RelativeItem(2).Border(0.5f).BorderColor(cLine).Background("#FAFAFA").Padding(5).Column(seal =>
                                {
                                    seal.Item().Text("CONTROL DE EMISIÓN TÉCNICA").Bold().FontSize(7f).FontColor(cNavy);
                                    seal.Item().Text("Folio: " + folio + "-R0").Bold().FontSize(8f).FontColor(cText);
                                    seal.Item().Text("Trazabilidad: QubiCost Electrical").FontSize(7f).FontColor(cMuted);
                                    seal.Item().Text("Documento formal vinculante").FontSize(6.5f).FontColor(cMuted);
                                });
                            });
                        });
                    }
                    else
                    {
                        // Only layout 1 numbers its closing section, using the next sec value.
                        col.Item().ShowEntire().Column(closeBlock =>
                        {
                            closeBlock.Item().PaddingTop(12).Text($"{sec++}-OFERTA COMERCIAL:").Bold().FontSize(10.5f).FontColor(cNavy);
                            // The sentence embeds totalMontoText and, when IncludeIvaNote is set,
                            // the " + IVA" suffix.
                            closeBlock.Item().PaddingTop(4).Text("El Valor Total Neto del Presupuesto asciende a " + totalMontoText + ivaNote + ".").FontSize(10).Bold().FontColor(cNavy);
                            closeBlock.Item().PaddingTop(10).Text("Esperamos que nuestra oferta se ajuste a lo esperado por Uds., cualquier duda o consulta a este presupuesto la podemos aclarar en reunión, por mail o teléfono, como dispongan.").FontSize(9.5f);
                            closeBlock.Item().PaddingTop(3).Text("Sin otro particular, les saluda cordialmente,").FontSize(9.5f);

                            closeBlock.Item().PaddingTop(10).AlignCenter().Column(b =>
                            {
                                if (!string.IsNullOrWhiteSpace(offer.SignatureImagePath) && File.Exists(offer.SignatureImagePath))
                                {
                                    // The signature image gets the width and height from
                                    // OfferSignatureSizing and is fitted inside that box.
                                    b.Item().Width(OfferSignatureSizing.WidthPt(offer)).Height(OfferSignatureSizing.HeightPt(offer)).AlignCenter().AlignMiddle().Image(File.ReadAllBytes(offer.SignatureImagePath)).FitArea();
                                }

                                b.Item().AlignCenter().PaddingTop(2).Text(offer.SignatureName).Bold().FontSize(10.5f);
                                if (!string.IsNullOrWhiteSpace(companyName)) b.Item().AlignCenter().Text(companyName).FontSize(9.5f);
                                if (!string.IsNullOrWhiteSpace(offer.SignatureRole)) b.Item().AlignCenter().Text(offer.SignatureRole).FontSize(8.5f).FontColor(cMuted);
                                
                                // The signer's own phone and email take precedence; each falls
                                // back separately to the company value.
                                var pContact = !string.IsNullOrWhiteSpace(offer.SignaturePhone) ? offer.SignaturePhone.Trim() : companyPhone;
                                var pEmail = !string.IsNullOrWhiteSpace(offer.SignatureEmail) ? offer.SignatureEmail.Trim() : companyEmail;
                                if (!string.IsNullOrWhiteSpace(pContact)) b.Item().AlignCenter().Text(pContact).FontSize(8.5f).FontColor(cMuted);
                                if (!string.IsNullOrWhiteSpace(pEmail)) b.Item().AlignCenter().Text(pEmail).FontSize(8.5f).FontColor(cMuted);
                                
                                if (companyRut.Length > 0) b.Item().AlignCenter().Text("RUT: " + companyRut).FontSize(8f).FontColor(cMuted);
                                if (!string.IsNullOrWhiteSpace(offer.SignatureRegistroSec)) b.Item().AlignCenter().Text($"Reg. SEC {offer.SignatureSecClass}: {offer.SignatureRegistroSec}").FontSize(8f).FontColor(cMuted);
                            });
                        });
                    }
                });

                // Pie de página
                page.Footer().PaddingTop(4).BorderTop(0.5f).BorderColor(cLine).Column(foot =>
                {
                    // The footer is redrawn on every page. All three layouts pair identity text on
                    // the left with a page counter on the right.
                    if (isOption2)
                    {
                        foot.Item().Row(r =>
                        {
                            r.RelativeItem(1).Column(info =>
                            {
                                info.Item().Text("PROPUESTA FORMAL DE MONTAJE ELÉCTRICO · EXPEDIENTE TÉCNICO").Bold().FontSize(7.5f).FontColor(cNavy);
                                info.Item().Text("Folio " + folio + "  |  " + ctx.ProjectTitle).FontSize(6.5f).FontColor(cMuted);
                            });
                            r.AutoItem().AlignBottom().Text(t =>
                            {
                                t.Span("Pág. ").FontSize(7f).FontColor(cMuted);
                                // CurrentPageNumber and TotalPages are placeholders that QuestPDF
                                // fills in per page when it renders.
                                t.CurrentPageNumber().FontSize(7f).FontColor(cMuted);
                                t.Span(" / ").FontSize(7f).FontColor(cMuted);
                                t.TotalPages().FontSize(7f).FontColor(cMuted);
                            });
                        });
                    }
                    else if (isOption3)
                    {
                        foot.Item().Row(r =>
                        {
                            r.RelativeItem(1).Column(info =>
                            {
                                // The company name is upper-cased with invariant rules, unlike the
                                // banner title, which uses es-CL.
                                info.Item().Text(companyName.ToUpperInvariant() + " · EXPEDIENTE TÉCNICO-COMERCIAL").Bold().FontSize(7.5f).FontColor(cNavy);
                                if (!string.IsNullOrWhiteSpace(companyAddress) || !string.IsNullOrWhiteSpace(companyEmail))
                                {
                                    info.Item().Text($"{companyAddress} · {companyEmail}".Trim('·', ' ')).FontSize(6.5f).FontColor(cMuted);
                                }
                            });
                            r.AutoItem().AlignBottom().Text(t =>
                            {
                                t.Span("Página ").FontSize(7f).FontColor(cMuted);
                                t.CurrentPageNumber().FontSize(7f).FontColor(cMuted);
                                t.Span(" / ").FontSize(7f).FontColor(cMuted);
                                t.TotalPages().FontSize(7f).FontColor(cMuted);
                            });
                        });
                    }
                    else
                    {
                        // Opción 1 Bottom
                        var contactParts = new List<string>();
                        // Only non-blank contact values are collected, so the joined line never
                        // shows empty separators.
                        if (!string.IsNullOrWhiteSpace(companyPhone)) contactParts.Add("Fono: " + companyPhone);
                        if (!string.IsNullOrWhiteSpace(companyEmail)) contactParts.Add(companyEmail);
                        if (!string.IsNullOrWhiteSpace(companyWebsite)) contactParts.Add(companyWebsite);

                        foot.Item().Row(r =>
                        {
                            r.RelativeItem(1).Column(info =>
                            {
                                if (!string.IsNullOrWhiteSpace(companyName))
                                {
                                    info.Item().Text(companyName.ToUpperInvariant()).Bold().FontSize(7.5f).FontColor(cNavy);
                                }
                                if (!string.IsNullOrWhiteSpace(companyAddress))
                                {
                                    info.Item().Text("Dirección: " + companyAddress).FontSize(7f).FontColor(cMuted);
                                }
                                if (contactParts.Count > 0)
                                {
                                    // With phone and website present but no email this prints
                                    // "Fono: phone | website".
                                    info.Item().Text(string.Join("  |  ", contactParts)).FontSize(7f).FontColor(cMuted);
                                }
                            });
                            r.AutoItem().AlignBottom().Text(t =>
                            {
                                t.Span("Página ").FontSize(7f).FontColor(cMuted);
                                t.CurrentPageNumber().FontSize(7f).FontColor(cMuted);
                                t.Span(" / ").FontSize(7f).FontColor(cMuted);
                                t.TotalPages().FontSize(7f).FontColor(cMuted);
                            });
                        });
                        foot.Item().PaddingTop(2).Row(r =>
                        {
                            // The second footer row repeats folio and project title on every page.
                            r.RelativeItem(1).Text("Folio " + folio + "  |  " + ctx.ProjectTitle).FontSize(6.5f).FontColor(cMuted);
                        });
                    }
                });
            });
        }).GeneratePdf(path);
    }

    /// <summary>
    /// Builds one titled plan table. The title is placed in the table header, so it repeats
    /// together with the column headings on each page the table continues onto.
    /// </summary>
    private static void PlanosTableWithTitle(IContainer c, string title, List<OfferPlanReferenceRow> planos, string cNavy, string cHead, string cLine, string cAlt, string cHeadText, bool isOption2, bool isOption3)
    {
        // Layouts 2 and 3 draw a full cell grid on plain white. Layout 1 draws only bottom rules
        // with alternating shading.
        bool fullGrid = isOption2 || isOption3;
        c.Table(tbl =>
        {
            tbl.ColumnsDefinition(col => { col.ConstantColumn(52); col.RelativeColumn(); });
            tbl.Header(h =>
            {
                // The title cell spans both columns and sits first in the header, above the column
                // headings.
                var headerContainer = h.Cell().ColumnSpan(2).PaddingBottom(3);
                if (isOption2)
                {
                    headerContainer.Background("#F1F5F9").BorderLeft(3).BorderColor(cNavy).PaddingHorizontal(4).PaddingVertical(2).Text(title).Bold().FontSize(9.5f).FontColor(cNavy);
                }
                else if (isOption3)
                {
                    headerContainer.BorderBottom(1).BorderColor(cNavy).PaddingBottom(2).Text(title).Bold().FontSize(9.5f).FontColor(cNavy);
                }
                else
                {
                    headerContainer.Text(title).Bold().FontSize(10.5f).FontColor(cNavy);
                }

                var th1 = h.Cell().Background(cHead).Padding(3).AlignCenter().AlignMiddle();
                if (fullGrid) th1 = th1.Border(0.5f).BorderColor(cLine);
                th1.Text("REVISION").Bold().FontSize(8).FontColor(cHeadText);

                var th2 = h.Cell().Background(cHead).Padding(3).AlignMiddle();
                if (fullGrid) th2 = th2.Border(0.5f).BorderColor(cLine);
                th2.Text("DESCRIPCION").Bold().FontSize(8).FontColor(cHeadText);
            });

            bool alt = false;
            foreach (var plano in planos)
            {
                // Shading alternates only in layout 1, starting with white; full-grid rows stay
                // white.
                string bg = (!fullGrid && alt) ? cAlt : Colors.White;
                if (!fullGrid) alt = !alt;

                // The code is prefixed only when the description does not already contain it,
                // ignoring case. Code "E-01" with "Planta" gives "E-01 Planta", while "E-01
                // Planta" stays unchanged.
                string desc = (!string.IsNullOrWhiteSpace(plano.Codigo) && !(plano.Descripcion ?? "").Contains(plano.Codigo, StringComparison.OrdinalIgnoreCase))
                    ? (plano.Codigo + " " + plano.Descripcion).Trim()
                    : (plano.Descripcion ?? "");

                // A null revision prints as an empty cell.
                string rev = (plano.Revision ?? "").Trim();

                // Each cell is unsplittable, so a long description moves to the next page whole
                // instead of breaking mid-cell.
                var c1 = tbl.Cell().ShowEntire().Background(bg).PaddingVertical(2).PaddingHorizontal(4).AlignCenter().AlignMiddle();
                if (fullGrid) c1 = c1.Border(0.5f).BorderColor(cLine);
                else c1 = c1.BorderBottom(0.3f).BorderColor(cLine);
                c1.Text(rev).FontSize(8);

                var c2 = tbl.Cell().ShowEntire().Background(bg).PaddingVertical(2).PaddingHorizontal(4).AlignMiddle();
                if (fullGrid) c2 = c2.Border(0.5f).BorderColor(cLine);
                else c2 = c2.BorderBottom(0.3f).BorderColor(cLine);
                c2.Text(desc).FontSize(8);
            }
        });
    }

    private static void PlanosTable(IContainer c, List<OfferPlanReferenceRow> planos, string cNavy, string cHead, string cLine, string cAlt, string cHeadText, bool fullGrid)
    {
        c.Table(tbl =>
        {
            tbl.ColumnsDefinition(col => { col.ConstantColumn(52); col.RelativeColumn(); });
            tbl.Header(h =>
            {
                var th1 = h.Cell().Background(cHead).Padding(3.5f).AlignCenter().AlignMiddle();
                if (fullGrid) th1 = th1.Border(0.5f).BorderColor(cLine);
                th1.Text("REVISION").Bold().FontSize(8).FontColor(cHeadText);

                var th2 = h.Cell().Background(cHead).Padding(3.5f).AlignMiddle();
                if (fullGrid) th2 = th2.Border(0.5f).BorderColor(cLine);
                th2.Text("DESCRIPCION").Bold().FontSize(8).FontColor(cHeadText);
            });

            bool alt = false;
            foreach (var plano in planos)
            {
                string bg = (!fullGrid && alt) ? cAlt : Colors.White;
                if (!fullGrid) alt = !alt;

                string desc = (!string.IsNullOrWhiteSpace(plano.Codigo) && !(plano.Descripcion ?? "").Contains(plano.Codigo, StringComparison.OrdinalIgnoreCase))
                    ? (plano.Codigo + " " + plano.Descripcion).Trim()
                    : (plano.Descripcion ?? "");

                string rev = (plano.Revision ?? "").Trim();

                var c1 = tbl.Cell().ShowEntire().Background(bg).PaddingVertical(2).PaddingHorizontal(4).AlignCenter().AlignMiddle();
                if (fullGrid) c1 = c1.Border(0.5f).BorderColor(cLine);
                else c1 = c1.BorderBottom(0.3f).BorderColor(cLine);
                c1.Text(rev).FontSize(8);

                var c2 = tbl.Cell().ShowEntire().Background(bg).PaddingVertical(2).PaddingHorizontal(4).AlignMiddle();
                if (fullGrid) c2 = c2.Border(0.5f).BorderColor(cLine);
                else c2 = c2.BorderBottom(0.3f).BorderColor(cLine);
                c2.Text(desc).FontSize(8);
            }
        });
    }

    /// <summary>
    /// Carriage returns are removed before splitting so both line-ending styles work. "a\r\n\r\n  b
    /// " becomes ["a", "b"], because lines are trimmed and blank ones dropped.
    /// </summary>
    internal static List<string> SplitLines(string? text) =>
        (text ?? "").Replace("\r", "")
                    .Split('\n')
                    .Select(l => l.Trim())
                    .Where(l => !string.IsNullOrWhiteSpace(l))
                    .ToList();

    /// <summary>
    /// Splits at the first colon: "Plazo: 30 días" gives ("Plazo", "30 días") and "a:b:c" gives
    /// ("a", "b:c"). Blank lines are dropped, and the order of the input is kept.
    /// </summary>
    internal static List<(string Key, string Value)> SplitKeyValLines(string? text)
    {
        var result = new List<(string, string)>();
        foreach (var line in (text ?? "").Replace("\r", "").Split('\n'))
        {
            int idx = line.IndexOf(':');
            // A colon at position 0 does not count, so ":x" is kept whole as ("", ":x"). Key and
            // value are trimmed, so "k:" gives ("k", "").
            if (idx > 0)
            {
                result.Add((line[..idx].Trim(), line[(idx + 1)..].Trim()));
            }
            else if (!string.IsNullOrWhiteSpace(line))
            {
                result.Add(("", line.Trim()));
            }
        }
        return result;
    }

    /// <summary>
    /// Null or whitespace becomes "" and anything else is trimmed, so callers can test Length
    /// instead of null.
    /// </summary>
    private static string S(string? s) => !string.IsNullOrWhiteSpace(s) ? s.Trim() : "";

    /// <summary>
    /// A line counts as a break marker when, after trimming, it equals "---" or one of the
    /// bracketed tags, ignoring case. For example " [salto] " matches, while "--- x" does not.
    /// </summary>
    internal static bool IsPageBreakTag(string s)
    {
        var t = s.Trim();
        return t == "---" || t.Equals("[SALTO]", StringComparison.OrdinalIgnoreCase) || t.Equals("[SALTO_PAGINA]", StringComparison.OrdinalIgnoreCase) || t.Equals("[PAGE_BREAK]", StringComparison.OrdinalIgnoreCase);
    }
}
