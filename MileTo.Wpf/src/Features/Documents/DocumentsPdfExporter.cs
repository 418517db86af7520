/*
 * Builds and writes a one-page-size Letter PDF listing the document records of a project, using
 * QuestPDF's fluent layout API. Export takes the project header fields and the already-prepared
 * row list, falls back to placeholders for missing header values, and then describes the page
 * once: a header with title and export date, a summary box, a six-column table with one body row
 * per record, and a footer with page numbering. QuestPDF repeats the page header and footer on
 * every page and flows the table across pages, and GeneratePdf lays everything out and writes the
 * file to the given path in one call.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MileTo.Wpf.Features.Documents;

public static class DocumentsPdfExporter
{
    /// <summary>
    /// No exception is caught here, so a failure while laying out or writing the file reaches the
    /// caller and may leave no file or a partial one at path.
    /// </summary>
    public static void Export(ProjectInfoRow projectInfo, IReadOnlyList<AntecedenteRowVm> rows, string path)
    {
        // The library requires a license type to be set before any document is generated; setting
        // it on every call keeps Export usable without separate startup code.
        QuestPDF.Settings.License = LicenseType.Community;

        // Null header values print as "S/I" so the summary labels never sit next to empty text.
        var clientName = projectInfo.Cliente ?? "S/I";
        var projName = projectInfo.Nombre ?? "S/I";
        var estimador = projectInfo.UsuarioNombre ?? "S/I";
        // The date is the local clock at export time, for example "07/03/2025" in day/month/year
        // order, independent of the record data.
        var dateStr = DateTime.Now.ToString("dd/MM/yyyy");

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.Letter);
                page.Margin(1.5f, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(9f).FontColor(Colors.Grey.Darken4));

                page.Header().Column(column =>
                {
                    // ENCABEZADO SUPERIOR
                    column.Item().Row(row =>
                    {
                        // The relative item takes whatever width remains after the fixed 150-point
                        // item on the right, so the title block shrinks on narrower pages while
                        // the metadata column keeps its size.
                        row.RelativeItem().Column(titleCol =>
                        {
                            titleCol.Item().Text("MileTo").Bold().FontSize(15f).FontColor((Color)"#0B2447");
                            titleCol.Item().Text("REGISTRO DE ANTECEDENTES Y PLANOS").Bold().FontSize(9f).FontColor((Color)"#19376D");
                        });

                        row.ConstantItem(150).AlignRight().Column(metaCol =>
                        {
                            metaCol.Item().Text("DOCUMENTACIÓN TÉCNICA").Bold().FontSize(8f).FontColor((Color)"#0B2447");
                            metaCol.Item().Text($"Fecha: {dateStr}").FontSize(8f).FontColor(Colors.Grey.Medium);
                        });
                    });

                    // The rule closes the header block, so it repeats on each page along with the
                    // title.
                    column.Item().PaddingTop(6).PaddingBottom(10).LineHorizontal(1).LineColor((Color)"#19376D");
                });

                page.Content().Column(column =>
                {
                    // RESUMEN DEL PROYECTO
                    column.Item().Background((Color)"#F9FAFB").Padding(10).Column(c =>
                    {
                        c.Item().Row(r =>
                        {
                            // Weights 1.2 and 0.8 split the row 60% and 40%, and the second
                            // summary row uses the same weights so the labels line up vertically.
                            r.RelativeItem(1.2f).Text(t =>
                            {
                                t.DefaultTextStyle(x => x.FontSize(8.5f));
                                t.Span("Proyecto: ").Bold();
                                t.Span(projName);
                            });
                            r.RelativeItem(0.8f).Text(t =>
                            {
                                t.DefaultTextStyle(x => x.FontSize(8.5f));
                                t.Span("Cliente: ").Bold();
                                t.Span(clientName);
                            });
                        });

                        c.Item().PaddingTop(4).Row(r =>
                        {
                            r.RelativeItem(1.2f).Text(t =>
                            {
                                t.DefaultTextStyle(x => x.FontSize(8.5f));
                                t.Span("Estimador: ").Bold();
                                t.Span(estimador);
                            });
                            r.RelativeItem(0.8f).Text(t =>
                            {
                                t.DefaultTextStyle(x => x.FontSize(8.5f));
                                t.Span("Registros totales: ").Bold();
                                // The count is the number of rows passed in, which matches the
                                // table body because the loop below emits one table row per item.
                                t.Span(rows.Count.ToString());
                            });
                        });
                    });

                    // An empty item with only top padding acts as a 12-point spacer between the
                    // summary box and the table.
                    column.Item().PaddingTop(12);
                    column.Item().Table(table =>
                    {
                        // The weights add up to 10, so each one is a tenth share of the width: the
                        // description column gets 47%, and the revision column only 5%, which fits
                        // short revision codes.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(1.2f); // Tipo
                            columns.RelativeColumn(1.4f); // Código
                            columns.RelativeColumn(0.5f); // Revisión
                            columns.RelativeColumn(4.7f); // Descripción
                            columns.RelativeColumn(1.2f); // Disciplina
                            columns.RelativeColumn(1.0f); // Estado
                        });

                        // Cells declared in the table header are repeated at the top of each page
                        // the table spans.
                        table.Header(header =>
                        {
                            header.Cell().Background((Color)"#0B2447").Padding(4).Text("Tipo").Bold().FontSize(8.5f).FontColor(Colors.White);
                            header.Cell().Background((Color)"#0B2447").Padding(4).Text("Código").Bold().FontSize(8.5f).FontColor(Colors.White);
                            header.Cell().Background((Color)"#0B2447").Padding(4).Text("Rev.").Bold().FontSize(8.5f).FontColor(Colors.White).AlignCenter();
                            header.Cell().Background((Color)"#0B2447").Padding(4).Text("Documento / Descripción").Bold().FontSize(8.5f).FontColor(Colors.White);
                            header.Cell().Background((Color)"#0B2447").Padding(4).Text("Disciplina").Bold().FontSize(8.5f).FontColor(Colors.White);
                            header.Cell().Background((Color)"#0B2447").Padding(4).Text("Estado").Bold().FontSize(8.5f).FontColor(Colors.White);
                        });

                        // The counter only drives row striping: even positions get white, odd ones
                        // light grey, so the first record is white.
                        int i = 0;
                        foreach (var row in rows)
                        {
                            var bgColor = i % 2 == 0 ? "#FFFFFF" : "#F9FAFB";
                            i++;

                            // QuestPDF fills cells left to right and wraps to a new row after six,
                            // so the six Cell calls per record must stay in the same order as the
                            // column definitions.
                            table.Cell().Background((Color)bgColor).Padding(4).Text(row.Tipo).FontSize(8.5f);
                            table.Cell().Background((Color)bgColor).Padding(4).Text(row.Codigo).FontSize(8.5f);
                            table.Cell().Background((Color)bgColor).Padding(4).Text(row.Revision).AlignCenter().FontSize(8.5f);
                            table.Cell().Background((Color)bgColor).Padding(4).Text(row.Descripcion).FontSize(8.5f);
                            // A missing discipline prints as an em dash rather than an empty cell.
                            table.Cell().Background((Color)bgColor).Padding(4).Text(row.Disciplina ?? "—").FontSize(8.5f);

                            var label = row.EstadoLabel;
                            // Any state text outside the three recognised labels keeps this dark
                            // slate colour but is still printed bold.
                            var labelColor = "#1E293B";
                            // Matching ignores case, so "vigente" and "VIGENTE" also turn green.
                            if (label.Equals("Vigente", StringComparison.OrdinalIgnoreCase))
                            {
                                labelColor = "#059669"; // Verde
                            }
                            else if (label.Equals("Pendiente mandante", StringComparison.OrdinalIgnoreCase))
                            {
                                labelColor = "#D97706"; // Ámbar
                            }
                            else if (label.Equals("Histórico", StringComparison.OrdinalIgnoreCase))
                            {
                                labelColor = "#DC2626"; // Rojo
                            }

                            table.Cell().Background((Color)bgColor).Padding(4).Text(label).Bold().FontSize(8.5f).FontColor((Color)labelColor);
                        }
                    });
                });

                page.Footer().Row(row =>
                {
                    row.RelativeItem().Text("MileTo - Listado de Antecedentes").FontSize(8f).FontColor(Colors.Grey.Medium);
                    row.RelativeItem().AlignRight().Text(x =>
                    {
                        x.Span("Página ").FontSize(8f).FontColor(Colors.Grey.Medium);
                        // The current and total page numbers are filled in by the library during
                        // layout, giving text such as "Página 2 de 5".
                        x.CurrentPageNumber().FontSize(8f).FontColor(Colors.Grey.Medium);
                        x.Span(" de ").FontSize(8f).FontColor(Colors.Grey.Medium);
                        x.TotalPages().FontSize(8f).FontColor(Colors.Grey.Medium);
                    });
                });
            });
        }).GeneratePdf(path);
    }
}
