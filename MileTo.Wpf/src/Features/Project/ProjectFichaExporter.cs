/*
 * Builds a one-off PDF technical sheet for a project from a `ProjectEditSnapshot` and writes it to
 * a file path, using the QuestPDF fluent layout API. A single static method sets the library
 * license and declares one Letter-size page template: a header with title and budget status, then
 * five numbered content sections, then a footer with page numbering. Snapshot properties go
 * straight into text spans; numbers are formatted with standard .NET format strings, so separators
 * follow the current culture. No state is kept between calls; the only shared setting touched is
 * QuestPDF's process-wide license.
 */
using System;
using System.IO;
using MileTo.Wpf.Features.Project;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MileTo.Wpf.Features.Project
{
    /// <summary>
    /// Stateless holder for the export routine; it has no fields, so concurrent calls share nothing
    /// except the global QuestPDF settings.
    /// </summary>
    public static class ProjectFichaExporter
    {
        /// <summary>
        /// `creationDate` and `modDate` are printed exactly as given, with no parsing, while the
        /// header date always comes from the system clock at export time. The file is produced only
        /// when `GeneratePdf(path)` runs after the whole layout is declared.
        /// </summary>
        public static void Export(ProjectEditSnapshot snapshot, string path, string creationDate, string modDate)
        {
            // The license is a process-wide static value that QuestPDF checks when generating. It
            // is assigned on every call, before `Document.Create`, so it is in place however
            // `Export` is reached.
            QuestPDF.Settings.License = LicenseType.Community;

            // Only one page template is declared. If the content column grows past one sheet,
            // QuestPDF continues it on further pages and repeats the header and footer on each
            // one.
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.Letter);
                    // The 1.5 cm margin applies to all four sides; header, content and footer all
                    // sit inside it.
                    page.Margin(1.5f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    // This base style applies to every text element below unless a call overrides
                    // size, weight or color. Most cells override `FontSize`.
                    page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(9.5f).FontColor(Colors.Grey.Darken4));

                    // Header
                    page.Header().Column(column =>
                    {
                        // The left item takes whatever width remains after the fixed-width
                        // metadata block on the right.
                        column.Item().Row(row =>
                        {
                            row.RelativeItem().Column(titleCol =>
                            {
                                titleCol.Item().Text("MileTo").FontSize(16).Bold().FontColor("#0B2447");
                                titleCol.Item().Text("FICHA TÉCNICA DE PROYECTO Y CONDICIONES").FontSize(9).Bold().FontColor("#19376D");
                            });

                            // `ConstantItem` width is in points, so the status/date block stays
                            // 150 points wide whatever the page size.
                            row.ConstantItem(150).AlignRight().Column(metaCol =>
                            {
                                // Status color: exactly "Aprobado" gives green, exactly "En
                                // revisión" gives blue, and any other text gives orange. The
                                // comparisons are case-sensitive, so "aprobado" would print as
                                // "APROBADO" in orange. `ToUpper` is called on the value, so it
                                // must not be null.
                                metaCol.Item().Text("ESTADO: " + snapshot.EstadoPresupuesto.ToUpper()).FontSize(9).Bold().FontColor(snapshot.EstadoPresupuesto == "Aprobado" ? "#10AC84" : (snapshot.EstadoPresupuesto == "En revisión" ? "#19376D" : "#FF9F43"));
                                // Uses a custom format. The "/" in it is replaced by the current
                                // culture's date separator, so the output may not use slashes on
                                // every machine.
                                metaCol.Item().Text("Fecha: " + DateTime.Now.ToString("dd/MM/yyyy")).FontSize(8).FontColor(Colors.Grey.Medium);
                            });
                        });

                        // Order matters: `PaddingTop(6)` and `PaddingBottom(12)` space the rule
                        // away from the title and the content before the line is drawn.
                        column.Item().PaddingTop(6).PaddingBottom(12).LineHorizontal(1).LineColor("#19376D");
                    });

                    // Content
                    page.Content().Column(column =>
                    {
                        // Section 1: General Identification
                        column.Item().Text("1. IDENTIFICACIÓN DEL PROYECTO").FontSize(11).Bold().FontColor("#0B2447");
                        // Padding placed before `Background` sits outside the shaded box, and
                        // `Padding(8)` after it sits inside. Swapping them changes which gap is
                        // gray.
                        column.Item().PaddingTop(4).Background("#F9FAFB").Padding(8).Column(c =>
                        {
                            c.Item().Row(r =>
                            {
                                r.RelativeItem().Text(t =>
                                {
                                    t.Span("Nombre: ").Bold();
                                    t.Span(snapshot.Nombre);
                                });
                            });
                            c.Item().PaddingTop(4).Row(r =>
                            {
                                // Relative weights 1.5 and 1 split the row 60% / 40% between
                                // client and project type.
                                r.RelativeItem(1.5f).Text(t =>
                                {
                                    t.Span("Cliente: ").Bold();
                                    t.Span(snapshot.Cliente);
                                });
                                r.RelativeItem().Text(t =>
                                {
                                    t.Span("Tipo: ").Bold();
                                    t.Span(snapshot.TipoProyecto);
                                });
                            });
                            c.Item().PaddingTop(4).Row(r =>
                            {
                                r.RelativeItem().Text(t =>
                                {
                                    t.Span("Ubicación: ").Bold();
                                    t.Span(snapshot.Ubicacion);
                                });
                            });
                        });

                        // Section 2: Estimator
                        column.Item().PaddingTop(12).Text("2. RESPONSABLE DEL PRESUPUESTO").FontSize(11).Bold().FontColor("#0B2447");
                        // Two relative items with equal weight, so estimator and role each take
                        // half the row.
                        column.Item().PaddingTop(4).Background("#F9FAFB").Padding(8).Row(r =>
                        {
                            r.RelativeItem().Text(t =>
                            {
                                t.Span("Estimador: ").Bold();
                                t.Span(snapshot.UsuarioNombre);
                            });
                            r.RelativeItem().Text(t =>
                            {
                                t.Span("Rol / Cargo: ").Bold();
                                t.Span(snapshot.UsuarioRol);
                            });
                        });

                        // Section 3: Commercial Conditions and Conversion
                        column.Item().PaddingTop(12).Text("3. CONDICIONES COMERCIALES Y CONVERSIÓN").FontSize(11).Bold().FontColor("#0B2447");
                        // Four equal columns. Cells fill left to right and wrap every four calls,
                        // so each row holds two parameter/value pairs. Inserting or removing a
                        // single cell shifts every later cell into the wrong column.
                        column.Item().PaddingTop(4).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1);
                            });

                            // Header row; the labels repeat because each row carries two pairs.
                            table.Cell().Background("#0B2447").Padding(4).Text("Parámetro").Bold().FontSize(8.5f).FontColor(Colors.White);
                            table.Cell().Background("#0B2447").Padding(4).Text("Valor").Bold().FontSize(8.5f).FontColor(Colors.White);
                            table.Cell().Background("#0B2447").Padding(4).Text("Parámetro").Bold().FontSize(8.5f).FontColor(Colors.White);
                            table.Cell().Background("#0B2447").Padding(4).Text("Valor").Bold().FontSize(8.5f).FontColor(Colors.White);

                            // Row shading alternates by hand: shaded rows set the `#F9FAFB`
                            // background on all four cells, and plain rows set none.
                            table.Cell().Background("#F9FAFB").Padding(4).Text("Moneda Base").FontSize(8);
                            table.Cell().Background("#F9FAFB").Padding(4).Text(snapshot.MonedaPresupuesto).Bold().FontSize(8);
                            table.Cell().Background("#F9FAFB").Padding(4).Text("Valor UF (CLP)").FontSize(8);
                            // "N0" rounds to a whole number with group separators. For example,
                            // 37123.6 becomes "37,124" under en-US or "37.124" under es-CL.
                            table.Cell().Background("#F9FAFB").Padding(4).Text(snapshot.ValorUfClp.ToString("N0")).Bold().FontSize(8);

                            table.Cell().Padding(4).Text("Gastos Generales (GG)").FontSize(8);
                            // The stored value is printed with one decimal and a "%" appended, not
                            // multiplied by 100. So 19 shows as "19.0%", and 0.19 would show as
                            // "0.2%".
                            table.Cell().Padding(4).Text(snapshot.GastosGeneralesPct.ToString("F1") + "%").Bold().FontSize(8);
                            table.Cell().Padding(4).Text("Margen Utilidad").FontSize(8);
                            table.Cell().Padding(4).Text(snapshot.UtilidadPct.ToString("F1") + "%").Bold().FontSize(8);

                            table.Cell().Background("#F9FAFB").Padding(4).Text("Impuesto IVA").FontSize(8);
                            table.Cell().Background("#F9FAFB").Padding(4).Text(snapshot.IvaPct.ToString("F1") + "%").Bold().FontSize(8);
                            table.Cell().Background("#F9FAFB").Padding(4).Text("Validez de Oferta").FontSize(8);
                            // Default integer formatting followed by the unit text, for example 30
                            // becomes "30 días".
                            table.Cell().Background("#F9FAFB").Padding(4).Text(snapshot.ValidityDays.ToString() + " días").Bold().FontSize(8);

                            table.Cell().Padding(4).Text("Superficie Obra").FontSize(8);
                            // Two decimals with group separators, for example 1250.5 becomes
                            // "1,250.50 m²" under en-US.
                            table.Cell().Padding(4).Text(snapshot.MetrosCuadrados.ToString("N2") + " m²").Bold().FontSize(8);
                            table.Cell().Padding(4).Text("Cambio USD (CLP)").FontSize(8);
                            table.Cell().Padding(4).Text(snapshot.TipoCambioUsdClp.ToString("N0")).Bold().FontSize(8);
                        });

                        // Section 4: Family Markups Table
                        column.Item().PaddingTop(12).Text("4. COEFICIENTES DE SOBREVENTA POR FAMILIA (MARKUPS)").FontSize(11).Bold().FontColor("#0B2447");
                        // Six columns alternating weights 1 and 0.6, for a total of 4.8. Each
                        // family label gets about 20.8% of the width and each factor exactly
                        // 12.5%.
                        column.Item().PaddingTop(4).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(0.6f);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(0.6f);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(0.6f);
                            });

                            // The header repeats three times, so each data row carries three
                            // family/factor pairs. The nine families below fill exactly three
                            // rows.
                            table.Cell().Background("#19376D").Padding(4).Text("Familia").Bold().FontSize(8).FontColor(Colors.White);
                            table.Cell().Background("#19376D").Padding(4).AlignCenter().Text("Factor").Bold().FontSize(8).FontColor(Colors.White);
                            table.Cell().Background("#19376D").Padding(4).Text("Familia").Bold().FontSize(8).FontColor(Colors.White);
                            table.Cell().Background("#19376D").Padding(4).AlignCenter().Text("Factor").Bold().FontSize(8).FontColor(Colors.White);
                            table.Cell().Background("#19376D").Padding(4).Text("Familia").Bold().FontSize(8).FontColor(Colors.White);
                            table.Cell().Background("#19376D").Padding(4).AlignCenter().Text("Factor").Bold().FontSize(8).FontColor(Colors.White);

                            table.Cell().Background("#F9FAFB").Padding(4).Text("Conductores").FontSize(7.5f);
                            // Factors print with two decimals and a trailing "x", for example 1.35
                            // becomes "1.35x".
                            table.Cell().Background("#F9FAFB").Padding(4).AlignCenter().Text(snapshot.MarkupConductores.ToString("F2") + "x").Bold().FontSize(7.5f);
                            table.Cell().Background("#F9FAFB").Padding(4).Text("Canalización").FontSize(7.5f);
                            table.Cell().Background("#F9FAFB").Padding(4).AlignCenter().Text(snapshot.MarkupCanalizacion.ToString("F2") + "x").Bold().FontSize(7.5f);
                            table.Cell().Background("#F9FAFB").Padding(4).Text("Tableros").FontSize(7.5f);
                            table.Cell().Background("#F9FAFB").Padding(4).AlignCenter().Text(snapshot.MarkupTableros.ToString("F2") + "x").Bold().FontSize(7.5f);

                            // This middle row has no background, which keeps the striping of the
                            // three data rows.
                            table.Cell().Padding(4).Text("Protecciones").FontSize(7.5f);
                            table.Cell().Padding(4).AlignCenter().Text(snapshot.MarkupProtecciones.ToString("F2") + "x").Bold().FontSize(7.5f);
                            table.Cell().Padding(4).Text("Iluminación").FontSize(7.5f);
                            table.Cell().Padding(4).AlignCenter().Text(snapshot.MarkupIluminacion.ToString("F2") + "x").Bold().FontSize(7.5f);
                            table.Cell().Padding(4).Text("Equipos").FontSize(7.5f);
                            table.Cell().Padding(4).AlignCenter().Text(snapshot.MarkupEquipos.ToString("F2") + "x").Bold().FontSize(7.5f);

                            table.Cell().Background("#F9FAFB").Padding(4).Text("Enchufes y T.").FontSize(7.5f);
                            table.Cell().Background("#F9FAFB").Padding(4).AlignCenter().Text(snapshot.MarkupEnchufes.ToString("F2") + "x").Bold().FontSize(7.5f);
                            table.Cell().Background("#F9FAFB").Padding(4).Text("Puesta a Tierra").FontSize(7.5f);
                            table.Cell().Background("#F9FAFB").Padding(4).AlignCenter().Text(snapshot.MarkupPuestaTierra.ToString("F2") + "x").Bold().FontSize(7.5f);
                            table.Cell().Background("#F9FAFB").Padding(4).Text("Accesorios").FontSize(7.5f);
                            table.Cell().Background("#F9FAFB").Padding(4).AlignCenter().Text(snapshot.MarkupAccesorios.ToString("F2") + "x").Bold().FontSize(7.5f);
                        });

                        // Section 5: Scope and Exclusions
                        column.Item().PaddingTop(12).Text("5. ALCANCE Y EXCLUSIONES").FontSize(11).Bold().FontColor("#0B2447");
                        // Two equal columns separated by a fixed 15-point spacer.
                        column.Item().PaddingTop(4).Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("ALCANCE DEL PROYECTO").FontSize(8.5f).Bold().FontColor("#19376D");
                                // Null, empty or whitespace-only scope text is replaced with a
                                // placeholder so the box is never empty. Non-blank text is printed
                                // unchanged, including its line breaks.
                                c.Item().PaddingTop(2).Background("#F9FAFB").Padding(6).Text(string.IsNullOrWhiteSpace(snapshot.ScopeText) ? "No especificado." : snapshot.ScopeText).FontSize(8);
                            });
                            row.ConstantItem(15);
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("EXCLUSIONES DE LA OFERTA").FontSize(8.5f).Bold().FontColor("#19376D");
                                // Same fallback rule as the scope box, with a different
                                // placeholder for missing exclusions.
                                c.Item().PaddingTop(2).Background("#F9FAFB").Padding(6).Text(string.IsNullOrWhiteSpace(snapshot.ExclusionsText) ? "Ninguna declarada." : snapshot.ExclusionsText).FontSize(8);
                            });
                        });

                        // Tech Sheet Footer Text
                        column.Item().PaddingTop(16).LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten2);
                        // These dates are part of the content column, so they appear once after
                        // the last section, not on every page like the footer.
                        column.Item().PaddingTop(4).Row(r =>
                        {
                            r.RelativeItem().Text("Creado: " + creationDate).FontSize(7.5f).FontColor(Colors.Grey.Medium);
                            r.RelativeItem().AlignRight().Text("Modificado: " + modDate).FontSize(7.5f).FontColor(Colors.Grey.Medium);
                        });
                    });

                    // Footer
                    page.Footer().Row(row =>
                    {
                        // The footer is repeated on every page generated from this template.
                        row.RelativeItem().Text("MileTo - Ficha Técnica Oficial").FontSize(8).FontColor(Colors.Grey.Medium);
                        row.RelativeItem().AlignRight().Text(x =>
                        {
                            // `CurrentPageNumber` and `TotalPages` are filled in by QuestPDF
                            // during layout. A three-page result shows "Página 2 de 3" on its
                            // second page.
                            x.Span("Página ").FontSize(8).FontColor(Colors.Grey.Medium);
                            x.CurrentPageNumber().FontSize(8).FontColor(Colors.Grey.Medium);
                            x.Span(" de ").FontSize(8).FontColor(Colors.Grey.Medium);
                            x.TotalPages().FontSize(8).FontColor(Colors.Grey.Medium);
                        });
                    });
                });
            }).GeneratePdf(path);
        }
    }
}
