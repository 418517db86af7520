/*
 * Renders one unit price analysis sheet from an ApuFichaDocumentData instance into a PDF file at a
 * given path. Export validates its arguments, prepares the target folder and the QuestPDF license,
 * then lays out a header with the item and price summary, three cost sections and a closing price
 * breakdown. Each cost section is drawn by RenderSectionTable as a seven-column table. Every
 * figure shown is read straight from the data object, so no total or subtotal is computed here.
 * The shared color fields keep the header, sections and closing table in one palette.
 */
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MileTo.Infrastructure;

public static class QuestPdfApuFichaExporter
{
    /// <summary>
    /// Hex color strings shared by Export and RenderSectionTable; changing one restyles every place
    /// that uses it.
    /// </summary>
    private static readonly string ColorNavy = "#0B1F37";
    private static readonly string ColorBlue = "#145491";
    private static readonly string ColorSuccessBg = "#DCFCE7";
    private static readonly string ColorSuccessText = "#166534";
    private static readonly string ColorMuted = "#64748B";
    private static readonly string ColorLine = "#E2E8F0";
    private static readonly string ColorSurface2 = "#F8FAFC";

    public static void Export(ApuFichaDocumentData data, string filePath)
    {
        // Both argument checks throw before the folder or license steps run, so a bad call does no
        // file work.
        if (data == null) throw new ArgumentNullException(nameof(data));
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Ruta de archivo inválida.", nameof(filePath));

        ExportPaths.EnsureFolderOf(filePath);
        QuestPdfBootstrap.EnsureCommunityLicense();

        // A single page template is declared; QuestPDF spreads the content column over as many A4
        // pages as it needs and repeats the header and footer on each of them.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(24, Unit.Point);
                // This is the default for every text that does not set its own size or color; most
                // texts below override the size.
                page.DefaultTextStyle(x => x.FontSize(8.5f).FontFamily("Segoe UI").FontColor("#1E293B"));

                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("FICHA TÉCNICA DE ANÁLISIS DE PRECIOS UNITARIOS (APU)").FontSize(13).Bold().FontColor(ColorNavy);
                            c.Item().Text($"Formato Corporativo Estándar de Licitación · {data.EmpresaNombre}").FontSize(8.5f).FontColor(ColorMuted);
                        });
                        // The right column keeps a fixed 150 points, and the title column takes
                        // whatever width is left.
                        row.ConstantItem(150).AlignRight().Column(c =>
                        {
                            c.Item().Text($"Fecha: {data.Fecha}").FontSize(8.5f).FontColor(ColorMuted);
                            // The leading $ is literal text; N0 uses the current culture's group
                            // separator and no decimals, so 38123.45 shows as 38,123 under an
                            // English culture.
                            c.Item().Text($"Paridad: ${data.ValorUf:N0} CLP/UF").FontSize(8.5f).Bold().FontColor(ColorNavy);
                        });
                    });

                    col.Item().PaddingTop(8).Border(1f).BorderColor(ColorLine).Background(ColorSurface2).Padding(8).Column(meta =>
                    {
                        meta.Item().Row(r =>
                        {
                            // Relative weights 2 and 1 split the box width, giving two thirds to
                            // the item details and one third to the price summary.
                            r.RelativeItem(2).Column(c =>
                            {
                                c.Item().Row(cr =>
                                {
                                    cr.AutoItem().Background(ColorNavy).PaddingHorizontal(5f).PaddingVertical(1f).Text(data.ItemCodigo).Bold().FontSize(8.5f).FontColor(Colors.White);
                                    cr.RelativeItem().PaddingLeft(6).Text(data.ItemDescripcion).Bold().FontSize(10.5f).FontColor(ColorNavy);
                                });
                                c.Item().PaddingTop(2).Text($"Proyecto: {data.ProyectoNombre} · Mandante: {data.ClienteNombre} · Moneda: {data.Moneda}").FontSize(8f).FontColor(ColorMuted);
                                c.Item().Text($"Cantidad Presupuestada: {data.Cantidad:N2} {data.Unidad}").FontSize(8f).Bold().FontColor(ColorNavy);
                            });

                            r.RelativeItem().AlignRight().Column(c =>
                            {
                                c.Item().Text("PRECIO UNITARIO DE VENTA OFERTADO (1 UD)").FontSize(7.5f).Bold().FontColor(ColorSuccessText);
                                // UF amounts use three decimals and CLP amounts none, the same
                                // convention the section tables and closing table use.
                                c.Item().Text($"{data.VentaUnitUf:N3} UF ($ {data.VentaUnitClp:N0})").FontSize(12).Bold().FontColor(ColorSuccessText);
                                c.Item().Text($"Total Partida: {data.TotalPartidaUf:N3} UF ($ {data.TotalPartidaClp:N0})").FontSize(8).FontColor(ColorMuted);
                            });
                        });
                    });

                    // This empty item exists only to add an 8-point gap between the header block
                    // and the page content.
                    col.Item().PaddingBottom(8);
                });

                page.Content().Column(col =>
                {
                    // Sections appear in call order. Each header array must hold seven labels
                    // because RenderSectionTable fills a fixed seven-column grid.
                    RenderSectionTable(col, "1. MATERIALES E INSUMOS DIRECTOS",
                        new[] { "CÓDIGO", "DESCRIPCIÓN DEL MATERIAL", "UD", "REND.", "P. UNITARIO", "COSTO ($ CLP)", "COSTO (UF)" },
                        data.Materiales, data.SubtotalMatClp, data.SubtotalMatUf);

                    // Only this section passes the optional footnote, which prints under its
                    // table.
                    RenderSectionTable(col, "2. MANO DE OBRA DIRECTA Y CUADRILLAS",
                        new[] { "CÓDIGO", "ESPECIALIDAD / CUADRILLA", "UD", "REND. (HH)", "TARIFA ($/HH)", "COSTO ($ CLP)", "COSTO (UF)" },
                        data.ManoObra, data.SubtotalMoClp, data.SubtotalMoUf,
                        "* Nota: La supervisión técnica general, prevención y faena están cubiertas en Gastos Generales (GG).");

                    RenderSectionTable(col, "3. HERRAMIENTAS, EQUIPOS Y OTROS",
                        new[] { "RUBRO", "DETALLE DEL RECURSO", "UD", "BASE", "FACTOR", "COSTO ($ CLP)", "COSTO (UF)" },
                        data.OtrosEquipos, data.SubtotalOtrosClp, data.SubtotalOtrosUf);

                    col.Item().PaddingTop(4).Border(1f).BorderColor(ColorBlue).Column(cierre =>
                    {
                        cierre.Item().Background(ColorBlue).Padding(4).Text("ESTRUCTURA DE PRECIO OFERTA (ANÁLISIS UNITARIO DE 1 UD)").FontSize(9).Bold().FontColor(Colors.White);
                        cierre.Item().Table(t =>
                        {
                            // The weights sum to 6.4, so the label column gets about 47% of the
                            // width, the percentage column about 16% and each amount column about
                            // 19%.
                            t.ColumnsDefinition(cd =>
                            {
                                cd.RelativeColumn(3); cd.RelativeColumn(1); cd.RelativeColumn(1.2f); cd.RelativeColumn(1.2f);
                            });

                            // Every row below is exactly four cells, one per column, because the
                            // table places cells left to right and wraps after the fourth.
                            t.Cell().BorderBottom(0.5f).BorderColor(ColorLine).Padding(3).Text("1. TOTAL COSTO DIRECTO (CD)").Bold();
                            t.Cell().BorderBottom(0.5f).BorderColor(ColorLine).Padding(3).AlignCenter().Text("100,0%").FontColor(ColorMuted);
                            t.Cell().BorderBottom(0.5f).BorderColor(ColorLine).Padding(3).AlignRight().Text($"$ {data.CostoDirectoClp:N0}").Bold();
                            t.Cell().BorderBottom(0.5f).BorderColor(ColorLine).Padding(3).AlignRight().Text($"{data.CostoDirectoUf:N3} UF").Bold();

                            t.Cell().BorderBottom(0.5f).BorderColor(ColorLine).Padding(3).Text($"(+) Gastos Generales de Obra ({data.GastosGeneralesPct:N1}%)");
                            // GastosGeneralesPct is taken as already expressed in percent, so a
                            // value of 12.5 prints as 12.5% rather than being multiplied by 100.
                            t.Cell().BorderBottom(0.5f).BorderColor(ColorLine).Padding(3).AlignCenter().Text($"{data.GastosGeneralesPct:N1}% s/CD").FontColor(ColorMuted);
                            t.Cell().BorderBottom(0.5f).BorderColor(ColorLine).Padding(3).AlignRight().Text($"$ {data.GastosGeneralesClp:N0}");
                            t.Cell().BorderBottom(0.5f).BorderColor(ColorLine).Padding(3).AlignRight().Text($"{data.GastosGeneralesUf:N3} UF");

                            t.Cell().BorderBottom(0.5f).BorderColor(ColorLine).Padding(3).Text($"(+) Utilidad Empresa ({data.UtilidadPct:N1}%)");
                            t.Cell().BorderBottom(0.5f).BorderColor(ColorLine).Padding(3).AlignCenter().Text($"{data.UtilidadPct:N1}%").FontColor(ColorMuted);
                            t.Cell().BorderBottom(0.5f).BorderColor(ColorLine).Padding(3).AlignRight().Text($"$ {data.UtilidadClp:N0}");
                            t.Cell().BorderBottom(0.5f).BorderColor(ColorLine).Padding(3).AlignRight().Text($"{data.UtilidadUf:N3} UF");

                            // The sale price and item total rows repeat the figures shown in the
                            // header, so both places read the same data fields.
                            t.Cell().Background(ColorSuccessBg).Padding(4).Text("(=) PRECIO UNITARIO DE VENTA OFERTA (P.U.)").Bold().FontColor(ColorSuccessText);
                            t.Cell().Background(ColorSuccessBg).Padding(4).AlignCenter().Text("OFERTA").Bold().FontColor(ColorSuccessText);
                            t.Cell().Background(ColorSuccessBg).Padding(4).AlignRight().Text($"$ {data.VentaUnitClp:N0}").Bold().FontColor(ColorSuccessText);
                            t.Cell().Background(ColorSuccessBg).Padding(4).AlignRight().Text($"{data.VentaUnitUf:N3} UF ✓").Bold().FontColor(ColorSuccessText);

                            t.Cell().Background(ColorSurface2).Padding(3).Text($"(=) TOTAL PARTIDA PRESUPUESTADA ({data.Cantidad:N2} {data.Unidad})").Bold();
                            t.Cell().Background(ColorSurface2).Padding(3).AlignCenter().Text("TOTAL OBRA").FontColor(ColorMuted);
                            t.Cell().Background(ColorSurface2).Padding(3).AlignRight().Text($"$ {data.TotalPartidaClp:N0}").Bold();
                            t.Cell().Background(ColorSurface2).Padding(3).AlignRight().Text($"{data.TotalPartidaUf:N3} UF ✓").Bold();
                        });
                    });
                });

                // QuestPDF fills in CurrentPageNumber and TotalPages at render time, giving text
                // such as Página 2 de 3.
                page.Footer().Row(row =>
                {
                    row.RelativeItem().Text("MileTo · Sistema de Presupuestos y Control de Obras").FontSize(7.5f).FontColor(ColorMuted);
                    row.RelativeItem().AlignRight().Text(x =>
                    {
                        x.Span("Página ").FontSize(7.5f).FontColor(ColorMuted);
                        x.CurrentPageNumber().FontSize(7.5f).FontColor(ColorMuted);
                        x.Span(" de ").FontSize(7.5f).FontColor(ColorMuted);
                        x.TotalPages().FontSize(7.5f).FontColor(ColorMuted);
                    });
                });
            });
        }).GeneratePdf(filePath);
    }

    /// <summary>
    /// Adds one bordered cost section to the given column: a title bar, a header row, one row per
    /// item or a placeholder, and a subtotal row. The subtotals are printed as passed and are not
    /// summed from the items.
    /// </summary>
    private static void RenderSectionTable(ColumnDescriptor col, string title, string[] headers, IReadOnlyList<ApuFichaItemRow> items, decimal subtotalClp, decimal subtotalUf, string? footerNote = null)
    {
        col.Item().PaddingBottom(8).Border(1f).BorderColor(ColorLine).Column(sec =>
        {
            sec.Item().Background(ColorNavy).Padding(3).Text(title).FontSize(8.5f).Bold().FontColor(Colors.White);

            sec.Item().Table(t =>
            {
                // The six constant widths add up to 324 points. On A4 with 24-point margins the
                // page body is about 547 points wide, so the description column gets roughly 221
                // points after the section borders.
                t.ColumnsDefinition(cd =>
                {
                    cd.ConstantColumn(60f);  // CÓDIGO
                    cd.RelativeColumn(3f);   // DESCRIPCIÓN
                    cd.ConstantColumn(28f);  // UD
                    cd.ConstantColumn(46f);  // REND
                    cd.ConstantColumn(62f);  // UNITARIO CLP
                    cd.ConstantColumn(68f);  // COSTO CLP
                    cd.ConstantColumn(60f);  // COSTO UF
                });

                // One header cell is emitted per label. Any count other than seven would shift
                // every following cell into the wrong column, since the table fills cells in
                // sequence.
                for (int h = 0; h < headers.Length; h++)
                {
                    var cell = t.Cell().Background(ColorSurface2).BorderBottom(0.5f).BorderColor(ColorLine).Padding(2);
                    // The fluent calls return a child container, so the aligned one is reassigned
                    // before Text. Labels from index 3 on sit over numeric columns and are
                    // right-aligned, and index 2 (unit) is centered.
                    if (h >= 3) cell = cell.AlignRight();
                    else if (h == 2) cell = cell.AlignCenter();
                    
                    cell.Text(headers[h]).FontSize(7.5f).Bold().FontColor(ColorMuted);
                }

                // An empty list still produces a full row, one cell spanning all seven columns, so
                // the subtotal row below stays aligned.
                if (items.Count == 0)
                {
                    t.Cell().ColumnSpan(7).Padding(4).AlignCenter().Text("(Sin registros en este rubro)").FontColor(ColorMuted).Italic();
                }
                else
                {
                    var zebraIdx = 0;
                    foreach (var item in items)
                    {
                        // Even positions get white and odd positions the surface color, so the
                        // first, third and fifth rows are white. The cast gives both branches of
                        // the conditional the string type.
                        var rowBg = zebraIdx % 2 == 1 ? ColorSurface2 : (string)Colors.White;
                        t.Cell().Background(rowBg).Padding(2).Text(item.Codigo).FontSize(7.5f);
                        t.Cell().Background(rowBg).Padding(2).Text(item.Descripcion).FontSize(7.5f);
                        t.Cell().Background(rowBg).Padding(2).AlignCenter().Text(item.Unidad).FontSize(7.5f);
                        // Yield shows four decimals, so 0.125 prints as 0.1250 under an English
                        // culture.
                        t.Cell().Background(rowBg).Padding(2).AlignRight().Text($"{item.Rendimiento:N4}").FontSize(7.5f);
                        t.Cell().Background(rowBg).Padding(2).AlignRight().Text($"$ {item.PrecioUnitarioClp:N0}").FontSize(7.5f);
                        t.Cell().Background(rowBg).Padding(2).AlignRight().Text($"$ {item.CostoTotalClp:N0}").FontSize(7.5f);
                        t.Cell().Background(rowBg).Padding(2).AlignRight().Text($"{item.CostoTotalUf:N3}").FontSize(7.5f);
                        zebraIdx++;
                    }
                }

                // The label spans the first five columns and the two amounts fill the last two,
                // completing a seven-cell row.
                t.Cell().ColumnSpan(5).Background(ColorSurface2).BorderTop(0.5f).BorderColor(ColorLine).Padding(3).AlignRight().Text("SUBTOTAL:").Bold().FontSize(8);
                t.Cell().Background(ColorSurface2).BorderTop(0.5f).BorderColor(ColorLine).Padding(3).AlignRight().Text($"$ {subtotalClp:N0}").Bold().FontSize(8);
                t.Cell().Background(ColorSurface2).BorderTop(0.5f).BorderColor(ColorLine).Padding(3).AlignRight().Text($"{subtotalUf:N3} UF").Bold().FontSize(8);
            });

            // The note is added below the table only when it has visible text; null, empty or
            // whitespace adds nothing.
            if (!string.IsNullOrWhiteSpace(footerNote))
            {
                sec.Item().Padding(3).Text(footerNote).FontSize(7).Italic().FontColor(ColorMuted);
            }
        });
    }
}
