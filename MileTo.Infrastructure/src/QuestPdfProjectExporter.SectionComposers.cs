/*
 * Builds sections of the offer PDF with the QuestPDF fluent API: the products and plans tables,
 * the plans section heading, the contractual acceptance block with its verification line, and
 * small text and bar helpers for amounts. Each method receives a container from its caller and
 * adds content to it. Only the navy colour passed in, the static colour constants and the offer
 * data are shared between methods. Each table defines its columns and header first, then adds body
 * cells in groups that each fill exactly one row.
 */
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using MileTo.Application.Entradas.DTOs;

namespace MileTo.Infrastructure;

public sealed partial class QuestPdfProjectExporter : IPdfProjectExporter
{
    // Tabla de productos y marcas homologadas
    private static void ComposeProductsTable(TableDescriptor table, OfferPdfSettings offer, string cNavy)
    {
        // The loop below adds three cells per product, and QuestPDF places cells left to right,
        // wrapping by column count, so each product fills one row only if three columns are
        // declared here.
        table.ColumnsDefinition(DefineProductColumns);
        // QuestPDF draws the header above the body and repeats it on every page the table spans,
        // so long product lists keep their column titles.
        table.Header(h => ComposeProductsHeader(h, cNavy));

        // The shading toggles after each item, so the first, third and fifth rows get CWhite and
        // the second and fourth get CRowAlt. An empty list produces only the header.
        bool alt = false;
        foreach (var p in offer.Productos)
        {
            var bg = alt ? CRowAlt : CWhite;
            BodyCell(table.Cell().Background(bg).PaddingHorizontal(5).PaddingVertical(3), p.Categoria, false, false);
            BodyCell(table.Cell().Background(bg).PaddingHorizontal(5).PaddingVertical(3), p.Marca, false, false);
            BodyCell(table.Cell().Background(bg).PaddingHorizontal(5).PaddingVertical(3), p.Especificacion, false, false);
            alt = !alt;
        }
    }

    private static void ComposeProductsHeader(TableCellDescriptor h, string cNavy)
    {
        HeaderCell(h.Cell().Background(cNavy).Padding(4), "Categoría", false);
        HeaderCell(h.Cell().Background(cNavy).Padding(4), "Marca Homologada", false);
        HeaderCell(h.Cell().Background(cNavy).Padding(4), "Especificación Técnica", false);
    }

    // Título de la sección de planos
    private static void ComposePlansTitle(ColumnDescriptor sc, string cNavy)
    {
        sc.Item().PaddingTop(12).Row(r =>
        {
            r.AutoItem().Background(cNavy).PaddingHorizontal(6).PaddingVertical(2).Text(PlansSectionBadge);
            r.RelativeItem(1).PaddingLeft(6).AlignMiddle().Text(t =>
            {
                t.Span("LISTADO DE PLANOS Y DOCUMENTOS DE REFERENCIA").FontSize(9).Bold().FontColor(cNavy);
            });
        });
        sc.Item().PaddingTop(3).LineHorizontal(0.6f).LineColor(CLine);
    }

    // Tabla de planos y documentos de referencia
    private static void ComposePlansTable(TableDescriptor table, OfferPdfSettings offer, string cNavy)
    {
        // Four cells are added per plan, so rows line up only if four columns are declared here.
        table.ColumnsDefinition(DefinePlanColumns);
        table.Header(h => ComposePlansHeader(h, cNavy));

        bool alt = false;
        foreach (var p in offer.Planos)
        {
            var bg = alt ? CRowAlt : CWhite;
            BodyCell(table.Cell().Background(bg).PaddingHorizontal(5).PaddingVertical(3), p.Revision, false, false);
            BodyCell(table.Cell().Background(bg).PaddingHorizontal(5).PaddingVertical(3), p.Codigo, false, false);
            BodyCell(table.Cell().Background(bg).PaddingHorizontal(5).PaddingVertical(3), p.Descripcion, false, false);
            BodyCell(table.Cell().Background(bg).PaddingHorizontal(5).PaddingVertical(3), p.Disciplina, false, false);
            alt = !alt;
        }
    }

    private static void ComposePlansHeader(TableCellDescriptor h, string cNavy)
    {
        HeaderCell(h.Cell().Background(cNavy).Padding(4), "Rev.", false);
        HeaderCell(h.Cell().Background(cNavy).Padding(4), "Código", false);
        HeaderCell(h.Cell().Background(cNavy).Padding(4), "Descripción del Documento", false);
        HeaderCell(h.Cell().Background(cNavy).Padding(4), "Disciplina", false);
    }

    // Bloque de aceptación contractual y firmas
    private static void ComposeSignatureBlock(
        ColumnDescriptor signBlock,
        ExportProjectContext ctx,
        OfferPdfSettings offer,
        string cNavy,
        string companyName,
        string folio,
        string hash,
        DateTime date,
        byte[]? signatureBytes)
    {
        // AutoItem sizes the badge to its text, and the relative item takes the remaining width
        // for the section title.
        signBlock.Item().PaddingTop(14).Row(r =>
        {
            r.AutoItem().Background(cNavy).PaddingHorizontal(6).PaddingVertical(2).Text(SignSectionBadge);
            r.RelativeItem(1).PaddingLeft(6).AlignMiddle().Text(t =>
            {
                t.Span("ACEPTACIÓN CONTRACTUAL Y FIRMAS").FontSize(9).Bold().FontColor(cNavy);
            });
        });
        signBlock.Item().PaddingTop(3).LineHorizontal(0.6f).LineColor(CLine);
        signBlock.Item().PaddingTop(8).Text(SignSectionIntro);

        // The two boxes have equal relative weight, so each gets half the width that remains after
        // the fixed 14-point gap.
        signBlock.Item().PaddingTop(14).Row(row =>
        {
            row.RelativeItem(1).Border(1).BorderColor(CLine).Background("#F8FAFC").Padding(10)
                .Column(c => ComposeContractorSignature(c, offer, cNavy, companyName, signatureBytes));
            row.ConstantItem(14);
            row.RelativeItem(1).Border(1).BorderColor(CLine).Background("#F8FAFC").Padding(10)
                .Column(c => ComposeClientAcceptance(c, cNavy, date));
        });

        // The top border and inner padding separate the folio and hash line from the signature
        // boxes above it.
        signBlock.Item().PaddingTop(12).BorderTop(0.5f).BorderColor(CLine).PaddingTop(4)
            .Text(t => ComposeVerificationLine(t, ctx, folio, hash));
    }

    private static void ComposeContractorSignature(
        ColumnDescriptor c,
        OfferPdfSettings offer,
        string cNavy,
        string companyName,
        byte[]? signatureBytes)
    {
        c.Item().Text(t => t.Span("POR LA EMPRESA CONTRATISTA").FontSize(7.5f).Bold().FontColor(cNavy));
        c.Item().PaddingTop(6);

        // Without an image, a fixed 30-point spacer stands in, matching the blank height of the
        // client box so both signature lines sit at similar depths. With an image, the box height
        // comes from OfferSignatureSizing and FitHeight scales the picture to that height.
        if (signatureBytes != null)
        {
            c.Item().Height(OfferSignatureSizing.HeightPt(offer)).AlignLeft().Image(signatureBytes).FitHeight();
        }
        else
        {
            c.Item().Height(30);
        }

        // A one-point-high item with only a bottom border draws the line to sign on.
        c.Item().BorderBottom(1).BorderColor(CLine).Height(1);
        c.Item().PaddingTop(6).Text(t => t.Span(SafeText(offer.SignatureName)).FontSize(9).Bold().FontColor(CText));

        if (!string.IsNullOrWhiteSpace(offer.SignatureRut))
        {
            c.Item().Text(t => t.Span("RUT: " + offer.SignatureRut).FontSize(7.5f).FontColor(CMuted));
        }

        if (!string.IsNullOrWhiteSpace(offer.SignatureRole))
        {
            c.Item().Text(t => t.Span(SafeText(offer.SignatureRole)).FontSize(7.5f).FontColor(CMuted));
        }

        // The line appears if either the SEC class or the registration is filled in. For example,
        // class "A" with registration "123" gives "Instalador Autorizado SEC A · Reg. 123". With
        // only the class set, the " · Reg." part is left out.
        if (!string.IsNullOrWhiteSpace(offer.SignatureRegistroSec) || !string.IsNullOrWhiteSpace(offer.SignatureSecClass))
        {
            var sec = "Instalador Autorizado SEC " + SafeText(offer.SignatureSecClass);
            if (!string.IsNullOrWhiteSpace(offer.SignatureRegistroSec))
            {
                sec = sec + " · Reg. " + offer.SignatureRegistroSec;
            }
            c.Item().Text(t => ComposeSecLine(t, sec));
        }

        c.Item().Text(t => t.Span(SafeText(companyName)).FontSize(7.5f).FontColor(CMuted));

        // Blank values are dropped before joining. A phone alone prints by itself, both values
        // print as "phone  ·  email", and with neither the result is empty and the line is
        // skipped.
        var contact = string.Join("  ·  ", new[] { offer.SignaturePhone, offer.SignatureEmail }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (!string.IsNullOrWhiteSpace(contact))
        {
            c.Item().Text(t => ComposeContactLine(t, contact));
        }
    }

    private static void ComposeClientAcceptance(ColumnDescriptor c, string cNavy, DateTime date)
    {
        c.Item().Text(t => t.Span("ACEPTACIÓN DEL MANDANTE / CLIENTE").FontSize(7.5f).Bold().FontColor(cNavy));
        c.Item().PaddingTop(6).Height(30);
        c.Item().BorderBottom(1).BorderColor(CLine).Height(1);
        c.Item().PaddingTop(6).Text(ClientFieldLine1);
        c.Item().PaddingTop(6).Text(ClientFieldLine2);
        c.Item().PaddingTop(5).Text(ClientFieldLine3);
        c.Item().PaddingTop(5).Text(ClientFieldLine4);
        // Only the year is printed from the date. Day and month stay as blanks to be filled in by
        // hand.
        c.Item().PaddingTop(5).Text(t => t.Span($"Fecha:     ______ / ______ / {date:yyyy}").FontSize(7.5f).FontColor(CMuted));
    }

    // Línea de verificación del documento
    private static void ComposeVerificationLine(TextDescriptor t, ExportProjectContext ctx, string folio, string hash)
    {
        // A 64-character SHA-256 hex string is cut to its first 16 characters plus "...". Hashes
        // of 16 characters or fewer are printed unchanged.
        var shortHash = hash.Length > 16 ? hash.Substring(0, 16) + "..." : hash;
        t.Span($"Folio: {folio}   ·   Hash Verificación SHA-256: {shortHash}   ·   Versión {ctx.VersionSummary}").FontSize(6.5f).FontColor(CMuted);
    }

    // Valor referencial por metro cuadrado
    private static void ComposeAreaReference(TextDescriptor t, bool muestraUf, CultureInfo cultureES, decimal ufM2, decimal clpM2)
    {
        // The UF value keeps three decimals and uses the Spanish culture's separators. The CLP
        // value uses N0 with cultureES as well, so both amounts share the same separators.
        t.Span(muestraUf
                ? $"UF/m² referencial: {ufM2.ToString("#,##0.000", cultureES)}  ·  $ {clpM2.ToString("N0", cultureES)} CLP/m²"
                : $"$ {clpM2.ToString("N0", cultureES)} CLP/m²")
            .FontSize(7.5f).FontColor(CMuted).Italic(true);
    }

    // Nota explicativa de montos
    private static void ComposeExplanationNote(TextDescriptor t, string explicacionNota)
    {
        // The extra line height of 1.35 spreads out wrapped lines of the note.
        t.Span(explicacionNota).FontSize(7.5f).FontColor(CMuted).LineHeight(1.35f);
    }

    // Barra segmentada con la participación de cada componente en la venta
    private static void ComposeSegmentBar(RowDescriptor segBar, (string, decimal, string)[] components, decimal totalVenta)
    {
        foreach (var (_, value, color) in components)
        {
            // Zero and negative components get no segment at all.
            if (value <= 0m) continue;

            // The weight is the component's percentage of the total, clamped to the range 1–100.
            // For example, 250 of 1000 gives 25. A 0.2 % share is raised to 1 so its segment stays
            // visible. Since RelativeItem weights are proportional to each other, the segments
            // still split the full width when the clamped weights no longer add up to 100.
            var weight = (float)Math.Clamp(value / totalVenta * 100m, 1m, 100m);
            segBar.RelativeItem(weight).Background(color);
        }
    }
}
