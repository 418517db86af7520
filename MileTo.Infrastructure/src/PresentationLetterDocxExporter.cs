/*
 * Builds a Spanish-language presentation letter for a commercial offer as an editable Word file,
 * writing it to the given path with the Open XML SDK. Export first resolves every text and amount
 * from the offer settings, corporate theme and project, filling blanks with fixed defaults, and
 * works out the net amount from a manual UF value, the context's amount or a fresh budget
 * calculation. It then appends paragraphs, tables and a bordered box to the document body strictly
 * top to bottom, in the order the letter reads. Numbered sections appear only when their lists are
 * non-empty, and the private helpers each append one block with shared fonts, colours and spacing.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace MileTo.Infrastructure;

/// <summary>
/// Exports an editable Word (.docx) Presentation Letter.
/// </summary>
public sealed class PresentationLetterDocxExporter : IPresentationLetterDocxExporter
{
    /// <summary>
    /// Used only when neither a manual amount nor a positive context amount is available, to
    /// recalculate the budget on the fly.
    /// </summary>
    private readonly IBudgetCalculationService budgetCalculation;

    /// <summary>
    /// Parameterless form that wires in a new BudgetCalculationService, so callers without
    /// dependency injection still get a working exporter.
    /// </summary>
    public PresentationLetterDocxExporter()
        : this(new BudgetCalculationService())
    {
    }

    public PresentationLetterDocxExporter(IBudgetCalculationService budgetCalculation)
    {
        // Rejecting null here lets Export call the service without further checks.
        this.budgetCalculation = budgetCalculation ?? throw new ArgumentNullException(nameof(budgetCalculation));
    }

    public void Export(ExportProjectContext context, string path)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Ruta DOCX vacía.", nameof(path));

        // Runs before any file is touched.
        ExportPaths.EnsureFolderOf(path);

        // Any existing file at the path is removed first, so the document is always created fresh;
        // a locked file makes Delete throw before anything is written.
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        // A missing OfferSettings becomes a default instance, so all later reads of offer
        // properties go ahead without null checks.
        OfferPdfSettings offer = context.OfferSettings ?? new OfferPdfSettings();
        ExportCorporateThemeSettings corp = context.CorporateTheme;
        ProjectInfoRow project = context.Project;
        // The es-CL culture drives the Spanish month names in the date and the UF number format,
        // for example 1234.5 printed as "1.234,500".
        CultureInfo culture = CultureInfo.GetCultureInfo("es-CL");

        // Name priority: the offer's own name, then the corporate theme's name only when the theme
        // exists and is enabled, then a fixed generic placeholder.
        string companyName = string.IsNullOrWhiteSpace(offer.CompanyName)
            ? (corp != null && corp.Enabled && !string.IsNullOrWhiteSpace(corp.CompanyName) ? corp.CompanyName : "EMPRESA CONTRATISTA")
            : offer.CompanyName;
        // Safe turns blank values into "-", which later code treats as a "not provided" marker and
        // leaves out of the letter.
        string companyRut = Safe(offer.CompanyRut);
        string companyAddress = Safe(offer.CompanyAddress);
        string companyPhone = Safe(offer.CompanyPhone);
        string companyEmail = Safe(offer.CompanyEmail);
        string companyWebsite = Safe(offer.CompanyWebsite);

        // An unset (default) offer date falls back to today's date.
        DateTime offerDate = offer.OfferDate == default ? DateTime.Today : offer.OfferDate;
        string offerNumber = string.IsNullOrWhiteSpace(offer.OfferNumber) ? "S/N" : offer.OfferNumber.Trim();
        string revision = string.IsNullOrWhiteSpace(offer.RevisionTag) ? "Rev 0" : offer.RevisionTag.Trim();
        string offerTitle = string.IsNullOrWhiteSpace(offer.OfferTitle) ? "PRESUPUESTO INSTALACIONES ELÉCTRICAS" : offer.OfferTitle.Trim();

        string recipientName = Safe(offer.RecipientName);
        string recipientCompany = Safe(offer.RecipientCompany);
        string reference = Safe(offer.Reference);

        string projectName = context.ProjectTitle;
        // A zero or negative UF rate on the project falls back to PriceConversion's default rate,
        // so conversions never divide by or multiply with a non-positive rate.
        decimal ufRate = project.ValorUfClp > 0m ? project.ValorUfClp : PriceConversion.DefaultValorUfClp;

        decimal amountUf;
        decimal amountClp;
        // The manual amount wins only when the flag is set and the value is positive; a flag with
        // zero is ignored and the computed path is used.
        if (offer.UseManualNetAmountUf && offer.ManualNetAmountUf > 0m)
        {
            amountUf = offer.ManualNetAmountUf;
            amountClp = PriceConversion.UfToClp(amountUf, ufRate);
        }
        else
        {
            // The context's amount is held in amountClp; when it is zero or negative the budget is
            // recalculated from the cubicación, settings, APUs, itemizado and change orders
            // instead.
            amountClp = context.OfferNetAmountUf;
            if (amountClp <= 0m)
            {
                var settings = context.BudgetSettings;
                var breakdown = budgetCalculation.CalculateBudget(
                    context.Cubicacion,
                    settings,
                    context.Apus,
                    context.Itemizado,
                    context.OrdenesCambio);
                // The net sale total is preferred; the gross total is used only when the net one
                // is not positive.
                amountClp = breakdown.TotalVentaNetoUf > 0m ? breakdown.TotalVentaNetoUf : breakdown.TotalVentaUf;
            }

            // amountUf is derived from amountClp at ufRate through ClpToUf; a non-positive amount
            // gives 0, which is printed as "S/I".
            amountUf = amountClp > 0m ? PriceConversion.ClpToUf(amountClp, ufRate) : 0m;
        }

        string formattedNetAmount;
        // MuestraUf selects which of the two amounts appears in the letter; a non-positive amount
        // in the chosen unit is printed as "S/I" rather than a zero figure.
        if (context.MuestraUf)
        {
            formattedNetAmount = amountUf <= 0m ? "S/I" : $"{amountUf.ToString("#,##0.000", culture)} UF";
        }
        else
        {
            formattedNetAmount = amountClp <= 0m ? "S/I" : $"$ {Money.Round(amountClp):N0} CLP";
        }

        // When enabled, " + IVA" is appended right after the amount in the offer sentence.
        string ivaNote = offer.IncludeIvaNote ? " + IVA" : string.Empty;
        // Day, month name and year are joined with literal "de", spelled out through the es-CL
        // culture.
        string dateText = offerDate.ToString("d 'de' MMMM 'de' yyyy", culture);

        // Each multi-line text becomes a list of trimmed, non-blank lines; an empty list
        // suppresses its whole section below.
        List<string> scopeItems = SplitLines(offer.ScopeText);
        List<string> exclusionsItems = SplitLines(offer.ExclusionsText);
        List<(string Key, string Value)> conditions = SplitConditions(offer.CommercialConditionsText);
        List<string> observationsItems = SplitLines(offer.ObservationsText);
        List<string> presentationItems = SplitLines(offer.PresentationLetterText);

        // Plan references are resolved and grouped only when the drawing list is enabled;
        // otherwise an empty array means no plan sections are written.
        IReadOnlyList<(string Title, List<OfferPlanReferenceRow> Rows)> plans =
            offer.IncludeDrawingList
                ? OfferLetterPlanCatalog.Group(OfferLetterPlanCatalog.Resolve(offer, project.AntecedentesTecnicos))
                : Array.Empty<(string Title, List<OfferPlanReferenceRow> Rows)>();

        // Create the Word document.
        using (var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
        {
            // The main part and an empty body are created before any content, since every helper
            // appends straight into this Body.
            MainDocumentPart mainPart = doc.AddMainDocumentPart();
            mainPart.Document = new Document(new Body());
            Body body = mainPart.Document.Body!;

            // ─── HEADER ───
            AddParagraph(body, companyName.ToUpperInvariant(), 24, true, JustificationValues.Left, "0B2442");
            // Missing contact fields are left out, and the whole line is skipped when nothing
            // remains.
            string contactLine = BuildContactLine(offer, companyRut, companyAddress, companyPhone, companyEmail, companyWebsite);
            if (!string.IsNullOrWhiteSpace(contactLine))
            {
                AddParagraph(body, contactLine, 16, false, JustificationValues.Left, "5A6472");
            }

            // Font sizes passed to AddParagraph are half-points (24 is 12 pt); the rule here is a
            // bordered empty paragraph followed by 24 twips of space.
            AddHorizontalRule(body, "E87722", 24); // Orange line

            AddParagraph(body, $"Santiago, {dateText}", 18, false, JustificationValues.Right);
            AddEmptyLine(body, 120);

            AddParagraph(body, offerTitle.ToUpperInvariant(), 24, true, JustificationValues.Center, "0B2442");
            AddParagraph(body, projectName.ToUpperInvariant(), 22, true, JustificationValues.Center, "0B2442");
            AddParagraph(body, $"Presupuesto N° {offerNumber} · {revision}", 18, true, JustificationValues.Center, "5A6472");
            AddEmptyLine(body, 160);

            // ─── REFERENCE ───
            if (!string.IsNullOrWhiteSpace(reference) && reference != "-")
            {
                AddParagraph(body, $"Ref.: {reference}", 18, true, JustificationValues.Left, "0B2442");
            }
            AddParagraph(body, $"Obra: {projectName}", 18, true, JustificationValues.Left, "0B2442");
            AddEmptyLine(body, 120);

            // ─── RECIPIENT ───
            AddParagraph(body, "Estimado(s):", 18, false, JustificationValues.Left);
            // A missing recipient name is replaced by a generic plural salutation so the greeting
            // block is never empty.
            AddParagraph(body, !string.IsNullOrWhiteSpace(recipientName) && recipientName != "-" ? recipientName : "Señores Mandantes", 19, true, JustificationValues.Left, "1A2332");
            if (!string.IsNullOrWhiteSpace(recipientCompany) && recipientCompany != "-")
            {
                AddParagraph(body, recipientCompany, 18, false, JustificationValues.Left, "1A2332");
            }
            AddParagraph(body, "Presente:", 18, false, JustificationValues.Left);
            AddEmptyLine(body, 140);

            // ─── LETTER BODY ───
            if (offer.IncludePresentationLetter && presentationItems.Count > 0)
            {
                AddParagraph(body, "De nuestra consideración:", 19, true, JustificationValues.Left);
                foreach (string item in presentationItems)
                {
                    AddParagraph(body, item, 19, false, JustificationValues.Both);
                }
                AddEmptyLine(body, 140);
            }

            // Only sections that are actually written take a number, so with no optional content
            // the offer box is headed "1- OFERTA COMERCIAL".
            int sectionCounter = 1;

            // ─── PLANS SECTION ───
            foreach (var plan in plans)
            {
                // Each plan group gets its own numbered section and table, in the order the
                // catalog returned them.
                AddSectionHeader(body, $"{sectionCounter++}- {plan.Title.ToUpperInvariant()}");
                AddPlanosTable(body, plan.Rows);
                AddEmptyLine(body, 160);
            }

            // ─── SCOPE ───
            if (scopeItems.Count > 0)
            {
                AddSectionHeader(body, $"{sectionCounter++}- ALCANCES");
                foreach (string item in scopeItems)
                {
                    // Scope and exclusion lines go through AddBulletParagraph, so a marker line
                    // such as "---" or "[SALTO]" becomes a page break here.
                    AddBulletParagraph(body, item);
                }
                AddEmptyLine(body, 160);
            }

            // ─── EXCLUSIONS ───
            if (exclusionsItems.Count > 0)
            {
                AddSectionHeader(body, $"{sectionCounter++}- EXCLUSIONES");
                foreach (string item in exclusionsItems)
                {
                    AddBulletParagraph(body, item);
                }
                AddEmptyLine(body, 160);
            }

            // ─── COMMERCIAL CONDITIONS ───
            if (conditions.Count > 0)
            {
                AddSectionHeader(body, $"{sectionCounter++}- CONDICIONES COMERCIALES");
                // Lines of the form "key: value" become two-column rows; lines without a usable
                // colon keep an empty key.
                AddConditionsTable(body, conditions);
                AddEmptyLine(body, 160);
            }

            // ─── OBSERVATIONS ───
            if (observationsItems.Count > 0)
            {
                AddSectionHeader(body, $"{sectionCounter++}- OBSERVACIONES");
                foreach (string item in observationsItems)
                {
                    // Observation lines are written as plain justified paragraphs, so break
                    // markers are printed as text rather than acting as breaks.
                    AddParagraph(body, item, 19, false, JustificationValues.Both);
                }
                AddEmptyLine(body, 160);
            }

            // ─── COMMERCIAL OFFER (BORDERED BOX) ───
            AddSectionHeader(body, $"{sectionCounter++}- OFERTA COMERCIAL");
            AddHighlightedBox(body, $"El Valor Total Neto del Presupuesto asciende a {formattedNetAmount}{ivaNote}.");
            AddEmptyLine(body, 180);

            // ─── CLOSING ───
            AddParagraph(body, "Esperamos que nuestra oferta se ajuste a lo esperado por Uds. Cualquier duda o consulta la podemos aclarar oportunamente por reunión, correo o teléfono.", 18, false, JustificationValues.Both);
            AddEmptyLine(body, 100);
            AddParagraph(body, "Sin otro particular, les saluda cordialmente,", 18, false, JustificationValues.Left);
            AddEmptyLine(body, 300);

            // Blank signature name or role falls back to built-in defaults.
            string signatureName = string.IsNullOrWhiteSpace(offer.SignatureName) ? "PEDRO ROJAS" : offer.SignatureName;
            string signatureRole = string.IsNullOrWhiteSpace(offer.SignatureRole) ? "GERENTE GENERAL" : offer.SignatureRole;

            AddParagraph(body, signatureName, 20, true, JustificationValues.Left, "0B2442");
            if (!string.IsNullOrWhiteSpace(signatureRole))
            {
                AddParagraph(body, signatureRole, 18, false, JustificationValues.Left, "5A6472");
            }
            AddParagraph(body, companyName, 18, false, JustificationValues.Left, "5A6472");

            // Signature phone and email override the company values only when set; otherwise the
            // company values are used.
            string resolvedPhone = string.IsNullOrWhiteSpace(offer.SignaturePhone) ? companyPhone : offer.SignaturePhone.Trim();
            string resolvedEmail = string.IsNullOrWhiteSpace(offer.SignatureEmail) ? companyEmail : offer.SignatureEmail.Trim();
            if (!string.IsNullOrWhiteSpace(resolvedPhone)) AddParagraph(body, $"Fono: {resolvedPhone}", 16, false, JustificationValues.Left, "5A6472");
            if (!string.IsNullOrWhiteSpace(resolvedEmail)) AddParagraph(body, $"Email: {resolvedEmail}", 16, false, JustificationValues.Left, "5A6472");
            // The RUT line is skipped when the RUT was blank and turned into "-" by Safe.
            if (!string.IsNullOrWhiteSpace(companyRut) && companyRut != "-")
            {
                AddParagraph(body, $"RUT: {companyRut}", 16, false, JustificationValues.Left, "5A6472");
            }

            // Configure page layout settings for pagination.
            var sectionProps = new SectionProperties(
                new PageSize { Width = 12240, Height = 15840 }, // Letter (8.5x11 inch)
                new PageMargin { Top = 1080, Right = 1080, Bottom = 1080, Left = 1080, Header = 720, Footer = 720, Gutter = 0 }
            );
            // The section properties are appended last because Word reads the body's final sectPr
            // as the layout of the whole document; margins are 1080 twips (0.75 in) with header
            // and footer at 720 (0.5 in).
            body.Append(sectionProps);

            // Saving before the using block ends writes the document part; disposal then closes
            // the package on disk.
            mainPart.Document.Save();
        }
    }

    /// <summary>
    /// Each value equal to "-" becomes an empty entry and is filtered out, so only provided fields
    /// are joined with "  |  "; for example only a phone and an email give "Fono: x  |  y".
    /// </summary>
    private static string BuildContactLine(OfferPdfSettings offer, string rut, string address, string phone, string email, string website)
    {
        string[] parts = new[]
        {
            rut != "-" ? $"RUT: {rut}" : "",
            address != "-" ? address : "",
            phone != "-" ? $"Fono: {phone}" : "",
            email != "-" ? email : "",
            website != "-" ? website : ""
        };

        return string.Join("  |  ", parts.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>
    /// Every section title shares one style: 10 pt bold, left aligned, dark blue.
    /// </summary>
    private static void AddSectionHeader(Body body, string title)
    {
        AddParagraph(body, title, 20, true, JustificationValues.Left, "0B2442");
    }

    /// <summary>
    /// Two-column table at 100% width (Pct 5000 is in fiftieths of a percent), with outer top and
    /// bottom lines and light row separators but no vertical lines; border sizes are in eighths of
    /// a point.
    /// </summary>
    private static void AddPlanosTable(Body body, List<OfferPlanReferenceRow> rows)
    {
        Table table = new Table();

        TableProperties tblPr = new TableProperties(
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4, Color = "C8D8E8" },
                new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "C8D8E8" },
                new LeftBorder { Val = BorderValues.None },
                new RightBorder { Val = BorderValues.None },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "E2E8F0" },
                new InsideVerticalBorder { Val = BorderValues.None }
            ),
            new TableWidth { Type = TableWidthUnitValues.Pct, Width = "5000" }
        );
        table.Append(tblPr);

        // Header
        TableRow headerRow = new TableRow();
        AddTableCell(headerRow, "REV.", 16, true, "EBF2FB", "0B2442", JustificationValues.Center, 1200);
        AddTableCell(headerRow, "DESCRIPCIÓN / LÁMINA", 16, true, "EBF2FB", "0B2442", JustificationValues.Left, 7800);
        table.Append(headerRow);

        foreach (var item in rows)
        {
            TableRow row = new TableRow();
            // The code is prefixed only when it isn't already in the description,
            // case-insensitive: code "E-01" with "Planta" gives "E-01 Planta", while "Lámina e-01
            // Planta" stays unchanged.
            string desc = !string.IsNullOrWhiteSpace(item.Codigo) && !(item.Descripcion ?? "").Contains(item.Codigo, StringComparison.OrdinalIgnoreCase)
                ? $"{item.Codigo} {item.Descripcion}".Trim()
                : item.Descripcion ?? "";

            // Column widths 1200 and 7800 twips sum to 9000, the same total the conditions table
            // uses.
            AddTableCell(row, item.Revision, 16, false, "FFFFFF", "1A2332", JustificationValues.Center, 1200);
            AddTableCell(row, desc, 16, false, "FFFFFF", "1A2332", JustificationValues.Left, 7800);
            table.Append(row);
        }
        body.Append(table);
    }

    private static void AddConditionsTable(Body body, List<(string Key, string Value)> conditions)
    {
        Table table = new Table();

        TableProperties tblPr = new TableProperties(
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4, Color = "C8D8E8" },
                new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "C8D8E8" },
                new LeftBorder { Val = BorderValues.None },
                new RightBorder { Val = BorderValues.None },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "E2E8F0" },
                new InsideVerticalBorder { Val = BorderValues.None }
            ),
            new TableWidth { Type = TableWidthUnitValues.Pct, Width = "5000" }
        );
        table.Append(tblPr);

        // The flag alternates per row, so the first row is white, the second light grey, and so
        // on.
        bool rowIndex = false;
        foreach (var item in conditions)
        {
            TableRow row = new TableRow();
            string background = rowIndex ? "F8FAFC" : "FFFFFF";
            rowIndex = !rowIndex;

            AddTableCell(row, item.Key, 17, true, background, "0B2442", JustificationValues.Left, 2500);
            AddTableCell(row, item.Value, 17, false, background, "1A2332", JustificationValues.Left, 6500);
            table.Append(row);
        }
        body.Append(table);
    }

    /// <summary>
    /// Builds one shaded cell holding a single paragraph and run; text is in half-points and
    /// colours are hex RGB without "#". Null text is written as empty.
    /// </summary>
    private static void AddTableCell(TableRow tr, string text, int fontHalfPoints, bool bold, string bgHex, string textHex, JustificationValues align, int? widthDxa = null)
    {
        TableCell cell = new TableCell();

        TableCellProperties cellPr = new TableCellProperties(
            new Shading { Val = ShadingPatternValues.Clear, Fill = bgHex },
            new TableCellMargin(
                new TopMargin { Width = "100", Type = TableWidthUnitValues.Dxa },
                new BottomMargin { Width = "100", Type = TableWidthUnitValues.Dxa },
                new LeftMargin { Width = "120", Type = TableWidthUnitValues.Dxa },
                new RightMargin { Width = "120", Type = TableWidthUnitValues.Dxa }
            )
        );
        // The cell width is only set when given, leaving the column to Word's layout otherwise.
        if (widthDxa.HasValue)
        {
            cellPr.Append(new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = widthDxa.Value.ToString() });
        }
        cell.Append(cellPr);

        var paragraph = new Paragraph();
        var pPr = new ParagraphProperties(
            new Justification { Val = align },
            new SpacingBetweenLines { After = "0", Line = "240", LineRule = LineSpacingRuleValues.Auto }
        );
        paragraph.Append(pPr);

        var run = new Run();
        var runProperties = new RunProperties(
            new RunFonts { Ascii = "Segoe UI", HighAnsi = "Segoe UI" },
            new FontSize { Val = fontHalfPoints.ToString() },
            bold ? new Bold() : new Bold { Val = false },
            new DocumentFormat.OpenXml.Wordprocessing.Color { Val = textHex }
        );
        run.Append(runProperties);
        // Preserve keeps leading and trailing spaces that Word would otherwise drop.
        run.Append(new Text(text ?? "") { Space = SpaceProcessingModeValues.Preserve });
        paragraph.Append(run);

        cell.Append(paragraph);
        tr.Append(cell);
    }

    /// <summary>
    /// A single-cell table with a 1.5 pt border on all four sides and a light blue fill stands in
    /// for a highlighted text box, with the text centred in 11 pt bold.
    /// </summary>
    private static void AddHighlightedBox(Body body, string text)
    {
        Table table = new Table();

        TableProperties tblPr = new TableProperties(
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 12, Color = "0B2442" },
                new BottomBorder { Val = BorderValues.Single, Size = 12, Color = "0B2442" },
                new LeftBorder { Val = BorderValues.Single, Size = 12, Color = "0B2442" },
                new RightBorder { Val = BorderValues.Single, Size = 12, Color = "0B2442" }
            ),
            new TableWidth { Type = TableWidthUnitValues.Pct, Width = "5000" }
        );
        table.Append(tblPr);

        TableRow row = new TableRow();
        TableCell cell = new TableCell();

        TableCellProperties cellPr = new TableCellProperties(
            new Shading { Val = ShadingPatternValues.Clear, Fill = "EBF2FB" },
            new TableCellMargin(
                new TopMargin { Width = "160", Type = TableWidthUnitValues.Dxa },
                new BottomMargin { Width = "160", Type = TableWidthUnitValues.Dxa },
                new LeftMargin { Width = "200", Type = TableWidthUnitValues.Dxa },
                new RightMargin { Width = "200", Type = TableWidthUnitValues.Dxa }
            )
        );
        cell.Append(cellPr);

        var paragraph = new Paragraph();
        var pPr = new ParagraphProperties(
            new Justification { Val = JustificationValues.Center },
            new SpacingBetweenLines { After = "0", Line = "260", LineRule = LineSpacingRuleValues.Auto }
        );
        paragraph.Append(pPr);

        var run = new Run();
        var runProperties = new RunProperties(
            new RunFonts { Ascii = "Segoe UI", HighAnsi = "Segoe UI" },
            new FontSize { Val = "22" },
            new Bold(),
            new DocumentFormat.OpenXml.Wordprocessing.Color { Val = "0B2442" }
        );
        run.Append(runProperties);
        run.Append(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        paragraph.Append(run);

        cell.Append(paragraph);
        row.Append(cell);
        table.Append(row);
        body.Append(table);
    }

    /// <summary>
    /// The value is trimmed only for the marker check; a line equal to "---", "[SALTO]",
    /// "[SALTO_PAGINA]" or "[PAGE_BREAK]" (case-insensitive) emits a page break and no bullet.
    /// </summary>
    private static void AddBulletParagraph(Body body, string text)
    {
        string value = text.Trim();
        if (value == "---" || value.Equals("[SALTO]", StringComparison.OrdinalIgnoreCase) || value.Equals("[SALTO_PAGINA]", StringComparison.OrdinalIgnoreCase) || value.Equals("[PAGE_BREAK]", StringComparison.OrdinalIgnoreCase))
        {
            body.AppendChild(new Paragraph(new Run(new Break { Type = BreakValues.Page })));
            return;
        }

        var paragraph = new Paragraph();
        var pPr = new ParagraphProperties(
            new Justification { Val = JustificationValues.Both },
            new Indentation { Left = "400", Hanging = "250" },
            new SpacingBetweenLines { After = "80", Line = "260", LineRule = LineSpacingRuleValues.Auto }
        );
        paragraph.Append(pPr);

        var bulletRun = new Run();
        // Each run takes its own RunProperties instance, because an Open XML element can have only
        // one parent.
        bulletRun.Append(GetRunPropsLight());
        bulletRun.Append(new Text("•  ") { Space = SpaceProcessingModeValues.Preserve });
        paragraph.Append(bulletRun);

        var textRun = new Run();
        textRun.Append(GetRunPropsLight());
        textRun.Append(new Text(text ?? "") { Space = SpaceProcessingModeValues.Preserve });
        paragraph.Append(textRun);

        body.Append(paragraph);
    }

    /// <summary>
    /// A paragraph with only a bottom border draws a full-width line; heightDxa becomes the space
    /// after it in twips.
    /// </summary>
    private static void AddHorizontalRule(Body body, string colorHex, int heightDxa)
    {
        var paragraph = new Paragraph(
            new ParagraphProperties(
                new ParagraphBorders(
                    new BottomBorder { Val = BorderValues.Single, Size = 12, Color = colorHex }
                ),
                new SpacingBetweenLines { After = heightDxa.ToString(), Line = "100", LineRule = LineSpacingRuleValues.Auto }
            )
        );
        body.Append(paragraph);
    }

    /// <summary>
    /// Vertical gaps are made as empty paragraphs whose space-after, in twips, sets the height; for
    /// example 240 adds about 12 pt.
    /// </summary>
    private static void AddEmptyLine(Body body, int spaceDxa)
    {
        var paragraph = new Paragraph(
            new ParagraphProperties(
                new SpacingBetweenLines { After = spaceDxa.ToString(), Line = "100", LineRule = LineSpacingRuleValues.Auto }
            )
        );
        body.Append(paragraph);
    }

    /// <summary>
    /// Every body paragraph uses Segoe UI, 4 pt after and 1.08 line spacing (260/240); bold is only
    /// added when requested, and a null text is written as empty.
    /// </summary>
    private static void AddParagraph(Body body, string text, int fontHalfPoints, bool bold, JustificationValues justification, string colorHex = "1A2332")
    {
        var paragraph = new Paragraph();
        var pProperties = new ParagraphProperties(
            new Justification { Val = justification },
            new SpacingBetweenLines { After = "80", Line = "260", LineRule = LineSpacingRuleValues.Auto }
        );
        paragraph.Append(pProperties);

        var runProps = new RunProperties(
            new RunFonts { Ascii = "Segoe UI", HighAnsi = "Segoe UI" },
            new FontSize { Val = fontHalfPoints.ToString() },
            new DocumentFormat.OpenXml.Wordprocessing.Color { Val = colorHex }
        );
        if (bold)
        {
            runProps.Append(new Bold());
        }

        var run = new Run();
        run.Append(runProps);
        run.Append(new Text(text ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve });
        paragraph.Append(run);

        body.Append(paragraph);
    }

    /// <summary>
    /// Blank input maps to "-", otherwise the trimmed text.
    /// </summary>
    private static string Safe(string text) => string.IsNullOrWhiteSpace(text) ? "-" : text.Trim();
    /// <summary>
    /// Carriage returns are removed before splitting on line feeds, so both CRLF and LF input work;
    /// "a\r\n\r\n b " gives ["a", "b"].
    /// </summary>
    internal static List<string> SplitLines(string text)
    {
        return (text ?? "")
            .Replace("\r", "")
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .ToList();
    }

    internal static List<(string Key, string Value)> SplitConditions(string text)
    {
        var list = new List<(string Key, string Value)>();
        foreach (string line in (text ?? "").Replace("\r", "").Split('\n'))
        {
            // Only the first colon splits, so "Hora: 10:00" gives key "Hora" and value "10:00"; a
            // colon at position 0 fails the check and the whole trimmed line becomes a value with
            // an empty key.
            int idx = line.IndexOf(':');
            if (idx > 0)
            {
                list.Add((line.Substring(0, idx).Trim(), line.Substring(idx + 1).Trim()));
            }
            else if (!string.IsNullOrWhiteSpace(line))
            {
                // Blank lines are dropped, and a line without a colon keeps its text as the value.
                list.Add(("", line.Trim()));
            }
        }
        return list;
    }

    /// <summary>
    /// Returns a new 9.5 pt dark-grey Segoe UI property set on every call, so each run owns its own
    /// instance.
    /// </summary>
    internal static RunProperties GetRunPropsLight() => new RunProperties(
        new RunFonts { Ascii = "Segoe UI", HighAnsi = "Segoe UI" },
        new FontSize { Val = "19" },
        new DocumentFormat.OpenXml.Wordprocessing.Color { Val = "1A2332" }
    );
}
