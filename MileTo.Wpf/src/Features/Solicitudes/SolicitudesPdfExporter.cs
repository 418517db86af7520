/*
 * Builds a request form for materials and personal protective equipment as a US Letter PDF and
 * writes it to a file with the QuestPDF fluent API. Export first makes sure the library license is
 * set. It then defines one page template: a navy header band, a content column and a footer with
 * page numbers. The content column stacks a title, a boxed summary of the request fields, up to
 * two item tables and two signature blocks. Each table appears only when its list has rows. Long
 * tables continue onto further pages under the same header and footer.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using MileTo.Infrastructure;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MileTo.Wpf.Features.Solicitudes;

public static class SolicitudesPdfExporter
{
    /// <summary>
    /// Colour palette shared by every section of the page, given as hex strings that QuestPDF's
    /// colour methods accept; changing one value restyles every place that uses it.
    /// </summary>
    private const string CNavy = "#0B2442";
    private const string CBlue = "#0A59A1";
    private const string CHeader = "#F1F5F9";
    private const string CRowAlt = "#F8FAFC";
    private const string CText = "#1E293B";
    private const string CMuted = "#64748B";
    private const string CLine = "#E2E8F0";
    private const string CWhite = "#FFFFFF";

    /// <summary>
    /// The four header strings are printed exactly as given, with no formatting, so fecha must
    /// already be a display-ready date. materiales and epps must not be null, because LINQ Any
    /// throws on a null source, but either may be empty.
    /// </summary>
    public static void Export(string path, string correlativo, string obra, string solicitadoPor, string fecha,
        IReadOnlyList<SolicitudItemRowVm> materiales, IReadOnlyList<SolicitudItemRowVm> epps)
    {
        // Runs before any document is composed, because QuestPDF refuses to generate output until
        // a license type has been configured.
        QuestPdfBootstrap.EnsureCommunityLicense();

        // Document.Create only describes the layout through these callbacks; the layout is
        // measured and rendered when GeneratePdf runs on the result, writing the PDF to path.
        Document.Create(composer =>
        {
            composer.Page(page =>
            {
                page.Size(PageSizes.Letter);
                // A zero page margin lets the navy header band run to the paper edges; the
                // 36-point horizontal padding applied again in header, content and footer keeps
                // their text aligned in one column.
                page.Margin(0, Unit.Point);
                page.DefaultTextStyle(x => x.FontFamily("Segoe UI").FontSize(9.5f).FontColor(CText));

                // The header is repeated on every page at a fixed 42-point height, with the brand
                // on the left and the request number on the right.
                page.Header()
                    .Height(42)
                    .Background(CNavy)
                    .AlignMiddle()
                    .Row(row =>
                    {
                        row.RelativeItem()
                            .PaddingLeft(36)
                            .Text(t =>
                            {
                                t.Span("MILETO").Bold().FontSize(11).FontColor(Colors.White).LetterSpacing(0.05f);
                            });

                        row.RelativeItem()
                            .PaddingRight(36)
                            .AlignRight()
                            .Text(t =>
                            {
                                // The correlativo appears here and again in the summary box, so
                                // each continuation page still shows which request it belongs to.
                                t.Span("SOLICITUD N° " + correlativo).Bold().FontSize(9).FontColor("#94A3B8");
                            });
                    });

                page.Content()
                    .PaddingHorizontal(36)
                    .PaddingVertical(24)
                    .Column(col =>
                    {
                        col.Item().Text(t =>
                        {
                            t.Span("SOLICITUD DE MATERIALES Y EPP").Bold().FontSize(16).FontColor(CNavy);
                        });

                        col.Item().PaddingTop(2).Text(t =>
                        {
                            t.Span("Documento interno de control, despacho y provisión de materiales de obra.").FontSize(9).FontColor(CMuted);
                        });

                        // An empty item with only top padding acts as a 12-point vertical spacer;
                        // the later PaddingTop-only items work the same way.
                        col.Item().PaddingTop(12);

                        // Summary box split into two equal relative columns: request code and
                        // project on the left, date and requester on the right.
                        col.Item()
                           .Border(1).BorderColor(CLine)
                           .Background(CRowAlt)
                           .Padding(12)
                           .Row(row =>
                        {
                            row.RelativeItem().Column(stack =>
                               {
                                   stack.Item().Text(t =>
                                   {
                                       t.Span("CÓDIGO SOLICITUD: ").Bold().FontSize(8.5f).FontColor(CMuted);
                                       t.Span(correlativo).Bold().FontSize(9.5f).FontColor(CBlue);
                                   });
                                   stack.Item().PaddingTop(6).Text(t =>
                                   {
                                       t.Span("OBRA / PROYECTO:  ").Bold().FontSize(8.5f).FontColor(CMuted);
                                       t.Span(obra).Bold().FontSize(9.5f).FontColor(CNavy);
                                   });
                               });

                            row.RelativeItem().Column(stack =>
                            {
                                stack.Item().Text(t =>
                                {
                                    t.Span("FECHA SOLICITUD:  ").Bold().FontSize(8.5f).FontColor(CMuted);
                                    t.Span(fecha).FontSize(9.5f).FontColor(CText);
                                });
                                stack.Item().PaddingTop(6).Text(t =>
                                {
                                    t.Span("SOLICITADO POR:   ").Bold().FontSize(8.5f).FontColor(CMuted);
                                    t.Span(solicitadoPor).FontSize(9.5f).FontColor(CText);
                                });
                            });
                        });

                        col.Item().PaddingTop(20);

                        // The materials section, with its title, table and trailing spacer, is
                        // skipped when the list is empty. The EPP title keeps its "2." prefix
                        // either way.
                        if (materiales.Any())
                        {
                            col.Item().Text(t =>
                            {
                                t.Span("1. DETALLE DE MATERIALES E INSUMOS").Bold().FontSize(11).FontColor(CNavy);
                            });

                            col.Item().PaddingTop(6).Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    // Constant columns take 80 + 40 + 70 = 190 points. On Letter
                                    // width 612 minus 72 points of padding, 540 − 190 = 350 points
                                    // remain, split 3:2, so description gets 210 and observations
                                    // 140.
                                    columns.ConstantColumn(80);  // Código
                                    columns.RelativeColumn(3);  // Descripción
                                    columns.ConstantColumn(40);  // U.M.
                                    columns.ConstantColumn(70);  // Cantidad
                                    columns.RelativeColumn(2);  // Observaciones
                                });

                                // Cells declared in Header form the table's header row, which
                                // QuestPDF repeats at the top of each page the table spans.
                                table.Header(header =>
                                {
                                    header.Cell().Background(CHeader).BorderBottom(1.5f).BorderColor(CNavy).PaddingVertical(6).PaddingHorizontal(8)
                                        .Text(t => t.Span("Código").Bold().FontSize(8.5f).FontColor(CNavy));
                                    header.Cell().Background(CHeader).BorderBottom(1.5f).BorderColor(CNavy).PaddingVertical(6).PaddingHorizontal(8)
                                        .Text(t => t.Span("Descripción Material / Insumo").Bold().FontSize(8.5f).FontColor(CNavy));
                                    header.Cell().Background(CHeader).BorderBottom(1.5f).BorderColor(CNavy).PaddingVertical(6).PaddingHorizontal(8).AlignCenter()
                                        .Text(t => t.Span("U.M.").Bold().FontSize(8.5f).FontColor(CNavy));
                                    header.Cell().Background(CHeader).BorderBottom(1.5f).BorderColor(CNavy).PaddingVertical(6).PaddingHorizontal(8).AlignRight()
                                        .Text(t => t.Span("Cantidad").Bold().FontSize(8.5f).FontColor(CNavy));
                                    header.Cell().Background(CHeader).BorderBottom(1.5f).BorderColor(CNavy).PaddingVertical(6).PaddingHorizontal(8)
                                        .Text(t => t.Span("Observaciones").Bold().FontSize(8.5f).FontColor(CNavy));
                                });

                                // The flag flips after each item, so rows alternate white, tinted,
                                // white and so on, always starting white.
                                bool alt = false;
                                foreach (SolicitudItemRowVm item in materiales)
                                {
                                    string bg = alt ? CRowAlt : CWhite;
                                    // Table cells fill the grid left to right in call order, so
                                    // these five calls make one row. The column definitions, the
                                    // five header cells and these five row cells must change
                                    // together, or values slide into the wrong columns.
                                    table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).PaddingVertical(5).PaddingHorizontal(8)
                                        .Text(t => t.Span(item.Codigo ?? "").FontSize(8.5f).FontColor(CText));
                                    table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).PaddingVertical(5).PaddingHorizontal(8)
                                        .Text(t => t.Span(item.Descripcion ?? "").FontSize(8.5f).FontColor(CText));
                                    table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).PaddingVertical(5).PaddingHorizontal(8).AlignCenter()
                                        .Text(t => t.Span(item.Unidad ?? "").FontSize(8.5f).FontColor(CText));
                                    table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).PaddingVertical(5).PaddingHorizontal(8).AlignRight()
                                        .Text(t => t.Span(item.Cantidad.ToString("N0")).FontSize(8.5f).FontColor(CText));
                                    table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).PaddingVertical(5).PaddingHorizontal(8)
                                        .Text(t => t.Span(item.Observaciones ?? "").FontSize(8.5f).FontColor(CText));
                                    alt = !alt;
                                }
                            });

                            // A 24-point gap separates this section from whatever follows, either
                            // the EPP section or the signatures.
                            col.Item().PaddingTop(24);
                        }

                        if (epps.Any())
                        {
                            col.Item().Text(t =>
                            {
                                t.Span("2. ELEMENTOS DE PROTECCIÓN PERSONAL (EPP)").Bold().FontSize(11).FontColor(CNavy);
                            });

                            col.Item().PaddingTop(6).Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.ConstantColumn(80);  // Código
                                    columns.RelativeColumn(3);  // Descripción
                                    columns.ConstantColumn(40);  // U.M.
                                    columns.ConstantColumn(70);  // Cantidad
                                    columns.RelativeColumn(2);  // Observaciones
                                });

                                table.Header(header =>
                                {
                                    header.Cell().Background(CHeader).BorderBottom(1.5f).BorderColor(CNavy).PaddingVertical(6).PaddingHorizontal(8)
                                        .Text(t => t.Span("Código").Bold().FontSize(8.5f).FontColor(CNavy));
                                    header.Cell().Background(CHeader).BorderBottom(1.5f).BorderColor(CNavy).PaddingVertical(6).PaddingHorizontal(8)
                                        .Text(t => t.Span("Descripción Elemento EPP").Bold().FontSize(8.5f).FontColor(CNavy));
                                    header.Cell().Background(CHeader).BorderBottom(1.5f).BorderColor(CNavy).PaddingVertical(6).PaddingHorizontal(8).AlignCenter()
                                        .Text(t => t.Span("U.M.").Bold().FontSize(8.5f).FontColor(CNavy));
                                    header.Cell().Background(CHeader).BorderBottom(1.5f).BorderColor(CNavy).PaddingVertical(6).PaddingHorizontal(8).AlignRight()
                                        .Text(t => t.Span("Cantidad").Bold().FontSize(8.5f).FontColor(CNavy));
                                    header.Cell().Background(CHeader).BorderBottom(1.5f).BorderColor(CNavy).PaddingVertical(6).PaddingHorizontal(8)
                                        .Text(t => t.Span("Observaciones").Bold().FontSize(8.5f).FontColor(CNavy));
                                });

                                // Same structure as the materials table; only the section title
                                // and the description header text differ, so any layout change has
                                // to be made in both places.
                                bool alt = false;
                                foreach (SolicitudItemRowVm item in epps)
                                {
                                    string bg = alt ? CRowAlt : CWhite;
                                    table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).PaddingVertical(5).PaddingHorizontal(8)
                                        .Text(t => t.Span(item.Codigo ?? "").FontSize(8.5f).FontColor(CText));
                                    table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).PaddingVertical(5).PaddingHorizontal(8)
                                        .Text(t => t.Span(item.Descripcion ?? "").FontSize(8.5f).FontColor(CText));
                                    table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).PaddingVertical(5).PaddingHorizontal(8).AlignCenter()
                                        .Text(t => t.Span(item.Unidad ?? "").FontSize(8.5f).FontColor(CText));
                                    table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).PaddingVertical(5).PaddingHorizontal(8).AlignRight()
                                        .Text(t => t.Span(item.Cantidad.ToString("N0")).FontSize(8.5f).FontColor(CText));
                                    table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).PaddingVertical(5).PaddingHorizontal(8)
                                        .Text(t => t.Span(item.Observaciones ?? "").FontSize(8.5f).FontColor(CText));
                                    alt = !alt;
                                }
                            });

                            col.Item().PaddingTop(24);
                        }

                        // Firmas
                        col.Item().PaddingTop(16).Row(row =>
                        {
                            row.RelativeItem().Column(stack =>
                            {
                                // Signature line: an empty 180-point-wide item whose only visible
                                // part is its bottom border; the 40 points of top padding leave
                                // room above it for a handwritten signature.
                                stack.Item().BorderBottom(0.5f).BorderColor(CMuted).PaddingTop(40).Width(180);
                                stack.Item().PaddingTop(4).Text(t => t.Span("Firma Solicitante").FontSize(8).FontColor(CMuted));
                                // The requester's name is printed under their signature line,
                                // while the approval block leaves its name blank.
                                stack.Item().Text(t => t.Span(solicitadoPor).Bold().FontSize(9).FontColor(CText));
                            });
                            // A fixed 60-point gap between the two signature blocks; the two
                            // relative items share the remaining width equally.
                            row.ConstantItem(60);
                            row.RelativeItem().Column(stack =>
                            {
                                stack.Item().BorderBottom(0.5f).BorderColor(CMuted).PaddingTop(40).Width(180);
                                stack.Item().PaddingTop(4).Text(t => t.Span("Firma Aprobación Bodega").FontSize(8).FontColor(CMuted));
                                // The approver's name is left as an underscore line to be filled
                                // in by hand on the printed copy.
                                stack.Item().Text(t => t.Span("Nombre: ______________________").FontSize(8).FontColor(CMuted));
                            });
                        });
                    });

                // The footer is drawn on every page at a fixed 30-point height, with a fixed label
                // on the left and pagination on the right.
                page.Footer()
                    .Height(30)
                    .PaddingHorizontal(36)
                    .Row(row =>
                    {
                        row.RelativeItem().AlignMiddle().Text(t =>
                        {
                            t.Span("MileTo  •  Planilla de Pedido Interno").FontSize(7.5f).FontColor(CMuted);
                        });
                        row.RelativeItem().AlignMiddle().AlignRight().Text(x =>
                        {
                            x.Span("Página ").FontSize(7.5f).FontColor(CMuted);
                            // CurrentPageNumber and TotalPages are placeholders that QuestPDF
                            // fills in during layout; for example the second page of a three-page
                            // request reads "Página 2 de 3".
                            x.CurrentPageNumber().FontSize(7.5f).FontColor(CMuted);
                            x.Span(" de ").FontSize(7.5f).FontColor(CMuted);
                            x.TotalPages().FontSize(7.5f).FontColor(CMuted);
                        });
                    });
            });
        }).GeneratePdf(path);
    }
}
