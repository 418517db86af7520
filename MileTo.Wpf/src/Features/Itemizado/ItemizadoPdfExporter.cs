/*
 * Renders an itemized structure list as a Letter-size PDF with QuestPDF and wraps that in a
 * save-dialog flow for the WPF app. Export builds one document: a header with the title and
 * today's date, a shaded block with project, client and estimator, a three-column table with one
 * row per item, and a footer showing the current page and the total. ExportWithPrompt asks the
 * user for a path, stops if the file is locked, calls Export, and reports success or failure
 * through dialog messages. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Win32;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MileTo.Wpf.Features.Itemizado
{
    public static class ItemizadoPdfExporter
    {
        /// <summary>
        /// Writes the PDF straight to path and catches nothing, so any layout or file error reaches
        /// the caller; ExportWithPrompt is the caller that turns such errors into messages.
        /// </summary>
        public static void Export(ProjectInfoRow projectInfo, IReadOnlyList<ItemizadoRowVm> rows, string path)
        {
            // QuestPDF requires a license type before a document is generated, so it is set on
            // every call rather than relying on startup code.
            QuestPDF.Settings.License = LicenseType.Community;

            // Missing project fields fall back to "S/I", so the text spans below never receive
            // null.
            string clientName = projectInfo.Cliente ?? "S/I";
            string projName = projectInfo.Nombre ?? "S/I";
            string estimador = projectInfo.UsuarioNombre ?? "S/I";
            // Uses the local clock at export time, formatted as two-digit day, two-digit month and
            // four-digit year.
            string dateStr = DateTime.Now.ToString("dd/MM/yyyy");

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.Letter);
                    page.Margin(1.5f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(9).FontColor(Colors.Grey.Darken4));

                    page.Header().Column(column =>
                    {
                        column.Item().Row(row =>
                        {
                            // The title column takes whatever width is left after the fixed
                            // 150-point metadata column on its right.
                            row.RelativeItem(1).Column(titleCol =>
                            {
                                titleCol.Item().Text("MileTo").FontSize(15).Bold().FontColor("#0B2447");
                                titleCol.Item().Text("ESTRUCTURA DEL ITEMIZADO").FontSize(9).Bold().FontColor("#19376D");
                            });
                            row.ConstantItem(150).AlignRight().Column(metaCol =>
                            {
                                metaCol.Item().Text("INFORME DE ESTRUCTURA").FontSize(8).Bold().FontColor("#0B2447");
                                metaCol.Item().Text($"Fecha: {dateStr}").FontSize(8).FontColor(Colors.Grey.Medium);
                            });
                        });
                        column.Item().PaddingTop(6).PaddingBottom(10).LineHorizontal(1).LineColor("#19376D");
                    });

                    page.Content().Column(column =>
                    {
                        column.Item().Background("#F9FAFB").Padding(10).Column(c =>
                        {
                            c.Item().Row(r =>
                            {
                                // Both info rows use the same 1.2 : 0.8 ratio, a 60/40 split, so
                                // the "Proyecto"/"Estimador" labels and the "Cliente" and unit
                                // labels line up vertically.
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
                                    t.Span("Unidades de Medida").Bold();
                                });
                            });
                        });

                        column.Item().PaddingTop(12);
                        column.Item().Table(table =>
                        {
                            // Relative widths add up to 10, so the columns get 12%, 80% and 8% of
                            // the table width.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(1.2f); // Ítem
                                columns.RelativeColumn(8f);   // Descripción
                                columns.RelativeColumn(0.8f); // Unidad
                            });

                            // Header cells in a QuestPDF table repeat at the top of each page when
                            // the table spills over.
                            table.Header(header =>
                            {
                                header.Cell().Background("#0B2447").Padding(4).Text("Ítem").FontColor(Colors.White).FontSize(8.5f).Bold();
                                header.Cell().Background("#0B2447").Padding(4).Text("Descripción").FontColor(Colors.White).FontSize(8.5f).Bold();
                                header.Cell().Background("#0B2447").Padding(4).Text("Ud").FontColor(Colors.White).FontSize(8.5f).Bold().AlignCenter();
                            });

                            // rowIndex counts every row, title rows included, so a title uses up a
                            // stripe position. For rows title, item, item, the items get #F9FAFB
                            // and then #FFFFFF.
                            int rowIndex = 0;
                            foreach (var row in rows)
                            {
                                string bg = rowIndex % 2 == 0 ? "#FFFFFF" : "#F9FAFB";
                                rowIndex++;

                                // Title rows ignore the stripe colour and use a fixed tint with
                                // bold text.
                                if (row.EsTitulo)
                                {
                                    table.Cell().Background("#F0F3FF").Padding(4).Text(row.Item).FontColor("#19376D").FontSize(8.5f).Bold();
                                    table.Cell().Background("#F0F3FF").Padding(4).Text(row.Descripcion).FontColor("#19376D").FontSize(8.5f).Bold();
                                    // The empty third cell is needed because the table fills cells
                                    // left to right. Without it, every later row would shift one
                                    // column.
                                    table.Cell().Background("#F0F3FF").Padding(4).Text("").FontSize(8.5f);
                                }
                                else
                                {
                                    table.Cell().Background(bg).Padding(4).Text(row.Item).FontSize(8.5f);
                                    table.Cell().Background(bg).Padding(4).Text(row.Descripcion).FontSize(8.5f);
                                    // Only regular rows show their unit, centred in the narrow
                                    // column.
                                    table.Cell().Background(bg).Padding(4).Text(row.Unidad).FontSize(8.5f).AlignCenter();
                                }
                            }
                        });
                    });

                    page.Footer().Row(row =>
                    {
                        row.RelativeItem(1).Text("MileTo - Informe de Estructura").FontSize(8).FontColor(Colors.Grey.Medium);
                        row.RelativeItem(1).AlignRight().Text(x =>
                        {
                            x.Span("Página ").FontSize(8).FontColor(Colors.Grey.Medium);
                            // QuestPDF fills in CurrentPageNumber and TotalPages during layout,
                            // which gives the "Página N de M" footer.
                            x.CurrentPageNumber().FontSize(8).FontColor(Colors.Grey.Medium);
                            x.Span(" de ").FontSize(8).FontColor(Colors.Grey.Medium);
                            x.TotalPages().FontSize(8).FontColor(Colors.Grey.Medium);
                        });
                    });
                });
            }).GeneratePdf(path);
        }

        public static void ExportWithPrompt(ProjectInfoRow projectInfo, IReadOnlyList<ItemizadoRowVm> rows)
        {
            try
            {
                // The suggested file name uses the project name, or "Proyecto" when it is null.
                var d = new SaveFileDialog { Filter = "Archivo PDF (*.pdf)|*.pdf", FileName = $"Itemizado_{projectInfo.Nombre ?? "Proyecto"}.pdf" };
                // ShowDialog returns a nullable bool. Only an explicit true goes on; cancelling or
                // closing the dialog does nothing.
                if (d.ShowDialog() == true)
                {
                    // The lock check comes before rendering, so a file held open by another
                    // program gets a specific message instead of the generic one from the catch
                    // below.
                    if (MileTo.Infrastructure.OperationFailureMessages.IsFileLocked(d.FileName))
                    {
                        MileTo.Wpf.Infrastructure.WpfDialogService.Error("Archivo en uso", "No se pudo guardar el archivo porque está abierto en otra aplicación (por ejemplo Excel o Adobe Reader) o bloqueado por sincronización en la nube.\n\nQué hacer ahora: Cierra el archivo en la otra aplicación y vuelve a intentar.");
                        return;
                    }
                    Export(projectInfo, rows, d.FileName);
                    // This message is reached only after Export returns without throwing.
                    MileTo.Wpf.Infrastructure.WpfDialogService.Info("Exportación Exitosa", $"Se ha exportado el itemizado valorado a {d.FileName}");
                }
            }
            catch (Exception ex)
            {
                // Every exception from the dialog, the lock check or the export ends here and
                // becomes a user message; none is rethrown.
                MileTo.Wpf.Infrastructure.WpfDialogService.Error("Error al exportar", MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
            }
        }
    }
}
