/*
 * Renders a monthly payment statement to a PDF file with QuestPDF. Export checks its arguments and
 * prepares the output folder and the license. It then builds local formatting helpers that close
 * over the request's UF/peso mode and UF rate, so every amount on the document follows one mode.
 * The page definition stacks a header, a KPI strip, the itemized detail table, a totals box and
 * the yearly schedule table, and QuestPDF flows them onto as many A4 pages as needed. WriteKpi and
 * WriteTotalRow are static layout helpers called from the content section, and they use the same
 * color constants as Export.
 */
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MileTo.Infrastructure;

public sealed class EstadoPagoPdfExporter : IEstadoPagoPdfExporter
{
    /// <summary>
    /// Hex colors used by Export and both static helpers; CLine is both the border color and the
    /// light text color on the navy header band.
    /// </summary>
    private const string CNavy = "#0B2442";
    private const string CText = "#1E293B";
    private const string CMuted = "#64748B";
    private const string CLine = "#CBD5E1";
    private const string CWhite = "#FFFFFF";
    private const string CBand = "#F1F5F9";
    private const string CRowAlt = "#F8FAFC";
    private const string CHighlight = "#E2E8F0";

    /// <summary>
    /// Throws ArgumentNullException for a null request and ArgumentException for a null or blank
    /// path. Everything before the final GeneratePdf call only describes the layout; the file is
    /// written by that last call.
    /// </summary>
    public void Export(EstadoPagoExportRequest request, string outputPath)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (string.IsNullOrWhiteSpace(outputPath)) throw new ArgumentException("Ruta de exportación requerida.", nameof(outputPath));
        // Runs before any rendering, so the folder step for outputPath is done before GeneratePdf
        // writes there.
        ExportPaths.EnsureFolderOf(outputPath);

        // Called before Document.Create so the QuestPDF license setup precedes any document being
        // built.
        QuestPdfBootstrap.EnsureCommunityLicense();

        // es-CL puts '.' between thousands and ',' before decimals, so FmtPlain(1234.5m) gives
        // 1.234,500 and Pct(12.34m) gives 12,3 %.
        var esCL = CultureInfo.GetCultureInfo("es-CL");
        var muestraUf = request.MuestraUf;
        var ufRate = request.UfRate;

        // Always three decimals, whatever the scale of the input.
        string FmtPlain(decimal v) => v.ToString("#,##0.000", esCL);
        // FmtCLP formats with es-CL, so its thousands separator matches FmtPlain's; the UF
        // amount is multiplied by ufRate and rounded
        // to whole pesos, halves away from zero, so 2.5 UF at 10,001 gives 25,002.5, shown as
        // 25,003.
        string FmtCLP(decimal uf) => "$ " + Math.Round(uf * ufRate, 0, MidpointRounding.AwayFromZero).ToString("N0", esCL);
        // Columnas: monto según el modo activo.
        string Val(decimal uf) => muestraUf ? FmtPlain(uf) + " UF" : FmtCLP(uf);
        // Totales/hitos: principal + equivalente paralelo (sólo en modo UF).
        string ValPar(decimal uf) => muestraUf ? FmtPlain(uf) + " UF  ·  " + FmtCLP(uf) : FmtCLP(uf);
        // Feeds the EQUIV. $ column, which is only defined and filled in UF mode.
        string ParOnly(decimal uf) => muestraUf ? FmtCLP(uf) : "";
        // Tags column headings with the active unit; after ToUpperInvariant this gives, for
        // example, MONTO CONTRATADO UF in UF mode or TOTAL $ in peso mode.
        string Conc(string concepto) => concepto + (muestraUf ? " UF" : " $");
        string Pct(decimal v) => v.ToString("0.0", esCL) + " %";

        Document.Create(container => container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(16);
            page.DefaultTextStyle(x => x.FontFamily("Segoe UI").FontSize(8.5f).FontColor(CText));

            var mes = request.Mes;
            // Counts item rows across all sections, with chapter headings excluded, for the
            // PARTIDAS figure in the status band.
            int partidas = 0;
            foreach (var seccion in mes.Secciones) partidas += seccion.Filas.Count;

            page.Header().Column(header =>
            {
                header.Item().Background(CNavy).Padding(10).Row(row =>
                {
                    row.RelativeItem().Column(col =>
                    {
                        col.Item().Text("ESTADO DE PAGO").FontSize(13).Bold().FontColor(CWhite);
                        col.Item().PaddingTop(2).Text(t =>
                        {
                            t.Span($"{mes.MesNombre} {mes.Anio} · ").FontColor("#94A3B8");
                            t.Span(mes.Folio).Bold().FontColor(CWhite);
                        });
                    });
                    // The fixed 210-point block keeps project and issue date right-aligned, while
                    // the relative item on the left takes the remaining width.
                    row.ConstantItem(210).AlignRight().Column(col =>
                    {
                        col.Item().Text("Proyecto: " + request.ProjectTitle).FontSize(8).FontColor(CLine);
                        col.Item().Text($"Emitido: {mes.FechaEmision:dd/MM/yyyy}").FontSize(8).FontColor(CLine);
                        col.Item().Text("RaldeDor Electrical").FontSize(7.5f).FontColor("#94A3B8");
                    });
                });

                header.Item().Background(CBand).BorderBottom(1).BorderColor(CLine).Padding(6).Row(row =>
                {
                    row.RelativeItem().Text(t =>
                    {
                        t.Span("ESTADO: ").Bold().FontColor(CNavy);
                        t.Span(mes.EstadoLabel);
                    });
                    row.RelativeItem().Text(t =>
                    {
                        t.Span("APROBADO POR: ").Bold().FontColor(CNavy);
                        // A blank or whitespace approver is shown as a dash rather than left
                        // empty.
                        t.Span(string.IsNullOrWhiteSpace(mes.AprobadoPor) ? "—" : mes.AprobadoPor);
                    });
                    row.RelativeItem().Text(t =>
                    {
                        t.Span("PARTIDAS: ").Bold().FontColor(CNavy);
                        t.Span(partidas.ToString(esCL));
                    });
                });
            });

            page.Content().PaddingTop(8).Column(col =>
            {
                var t = mes.Totales;
                // Three equal relative cards separated by 6-point constant spacers; the ACUMULADO
                // card appends the percentage, as in "… · 45,0 %".
                col.Item().Row(kpis =>
                {
                    WriteKpi(kpis, "TRABAJO DEL MES", ValPar(t.TrabajoMes), CText);
                    kpis.ConstantItem(6);
                    WriteKpi(kpis, "ACUMULADO", ValPar(t.Acum) + " · " + Pct(t.PctAcum), CText);
                    kpis.ConstantItem(6);
                    WriteKpi(kpis, "TOTAL A PAGAR", ValPar(t.Total), CNavy, destacado: true);
                });

                col.Item().PaddingTop(10).Table(detalle =>
                {
                    // Must equal the number of ColumnsDefinition entries and the number of cells
                    // added per row. It is also the ColumnSpan for the chapter rows and the
                    // empty-table row. Adding a column means changing all of these places
                    // together, or the cells shift into the wrong columns.
                    int columnas = muestraUf ? 8 : 7;

                    detalle.ColumnsDefinition(cols =>
                    {
                        cols.ConstantColumn(48);
                        cols.RelativeColumn(3);
                        cols.ConstantColumn(76);
                        cols.ConstantColumn(58);
                        cols.ConstantColumn(56);
                        cols.ConstantColumn(76);
                        cols.ConstantColumn(56);
                        if (muestraUf) cols.ConstantColumn(76);
                    });

                    // Header cells are added in the same order as the column definitions, with the
                    // EQUIV. $ heading only in UF mode.
                    detalle.Header(h =>
                    {
                        h.Cell().Background(CNavy).Padding(4).AlignCenter().Text("CÓDIGO").Bold().FontColor(CWhite).FontSize(7.5f);
                        h.Cell().Background(CNavy).Padding(4).Text("PARTIDA (ITEMIZADO)").Bold().FontColor(CWhite).FontSize(7.5f);
                        h.Cell().Background(CNavy).Padding(4).AlignRight().Text(Conc("MONTO CONTRATADO").ToUpperInvariant()).Bold().FontColor(CWhite).FontSize(7.5f);
                        h.Cell().Background(CNavy).Padding(4).AlignRight().Text("AV. ANTERIOR %").Bold().FontColor(CWhite).FontSize(7.5f);
                        h.Cell().Background(CNavy).Padding(4).AlignRight().Text("AV. MES %").Bold().FontColor(CWhite).FontSize(7.5f);
                        h.Cell().Background(CNavy).Padding(4).AlignRight().Text(Conc("MONTO DEL MES").ToUpperInvariant()).Bold().FontColor(CWhite).FontSize(7.5f);
                        h.Cell().Background(CNavy).Padding(4).AlignRight().Text("ACUMULADO %").Bold().FontColor(CWhite).FontSize(7.5f);
                        if (muestraUf)
                            h.Cell().Background(CNavy).Padding(4).AlignRight().Text("EQUIV. $").Bold().FontColor(CWhite).FontSize(7.5f);
                    });

                    // Counts data rows across all sections without resetting at chapters, so
                    // striping runs continuously through headings: the first row is white, the
                    // second CRowAlt, and so on.
                    int n = 0;
                    foreach (var sec in mes.Secciones)
                    {
                        // A section with a blank chapter name gets no heading row, and its items
                        // follow the previous section's items directly.
                        if (!string.IsNullOrWhiteSpace(sec.Capitulo))
                        {
                            detalle.Cell().ColumnSpan((uint)columnas).Background(CBand).Padding(3)
                                .Text(sec.Capitulo).Bold().FontSize(7.5f).FontColor(CNavy);
                        }

                        foreach (var fila in sec.Filas)
                        {
                            n++;
                            var bg = n % 2 == 0 ? CRowAlt : CWhite;

                            // The cells must follow the column order: code, description,
                            // contracted amount, previous progress, month progress, month amount
                            // (bold), accumulated percent and, in UF mode only, the peso
                            // equivalent.
                            detalle.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3)
                                .AlignCenter().Text(fila.Item).FontSize(7.5f);
                            detalle.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3)
                                .Text(fila.Descripcion).FontSize(7.5f);
                            detalle.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3)
                                .AlignRight().Text(Val(fila.Monto)).FontSize(7.5f);
                            detalle.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3)
                                .AlignRight().Text(Pct(fila.AvanceAnterior)).FontSize(7.5f);
                            detalle.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3)
                                .AlignRight().Text(Pct(fila.AvanceMes)).FontSize(7.5f);
                            detalle.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3)
                                .AlignRight().Text(Val(fila.MontoMes)).FontSize(7.5f).Bold();
                            detalle.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3)
                                .AlignRight().Text(Pct(fila.AcumPct)).FontSize(7.5f);
                            if (muestraUf)
                                detalle.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3)
                                    .AlignRight().Text(ParOnly(fila.MontoMes)).FontSize(7.5f);
                        }
                    }

                    // Chapter headings never increment n, so the placeholder appears even when
                    // headings were printed but no section had rows.
                    if (n == 0)
                    {
                        detalle.Cell().ColumnSpan((uint)columnas).Padding(6).AlignCenter()
                            .Text("Sin partidas en el Itemizado.").FontColor(CMuted);
                    }
                });

                var cfg = request.Config;
                // The totals box is a fixed 380 points wide and sits against the right margin.
                col.Item().PaddingTop(8).Width(380).AlignRight()
                    .Border(1).BorderColor(CLine).Padding(6).Column(totals =>
                    {
                        totals.Item().Text("TOTALES DEL MES").FontSize(8).Bold().FontColor(CNavy);
                        WriteTotalRow(totals, "Trabajo del mes", ValPar(t.TrabajoMes));
                        WriteTotalRow(totals, "Acumulado a la fecha", ValPar(t.Acum));
                        // The 0.## format drops trailing zeros, so a configured 19.00 appears as
                        // (19 %).
                        WriteTotalRow(totals, $"Recupero de anticipo ({cfg.AnticipoPct:0.##} %)", ValPar(t.RecuperoMes));
                        WriteTotalRow(totals, $"Retención garantía ({cfg.RetencionPct:0.##} %)", ValPar(t.RetencionMes));
                        WriteTotalRow(totals, "Neto antes de IVA", ValPar(t.Neto));
                        WriteTotalRow(totals, $"IVA ({cfg.IvaPct:0.##} %)", ValPar(t.Iva));
                        // The final total uses 9-point text in a 190-point value column on a
                        // shaded band, setting it apart from the 8-point, 170-point rows written
                        // by WriteTotalRow.
                        totals.Item().PaddingTop(4).Background(CHighlight).Padding(4).Row(r =>
                        {
                            r.RelativeItem().Text("TOTAL A PAGAR").FontSize(9).Bold();
                            r.ConstantItem(190).AlignRight().Text(ValPar(t.Total)).FontSize(9).Bold();
                        });
                    });

                col.Item().PaddingTop(12).Text("CRONOGRAMA ANUAL DE ESTADOS DE PAGO").FontSize(9).Bold().FontColor(CNavy);
                col.Item().PaddingTop(4).Table(crono =>
                {
                    crono.ColumnsDefinition(cols =>
                    {
                        cols.RelativeColumn(2);
                        cols.RelativeColumn(2);
                        cols.RelativeColumn(2);
                        cols.ConstantColumn(100);
                    });

                    crono.Header(h =>
                    {
                        h.Cell().Background(CNavy).Padding(4).Text("MES").Bold().FontColor(CWhite).FontSize(7.5f);
                        h.Cell().Background(CNavy).Padding(4).Text("FOLIO").Bold().FontColor(CWhite).FontSize(7.5f);
                        h.Cell().Background(CNavy).Padding(4).Text("ESTADO").Bold().FontColor(CWhite).FontSize(7.5f);
                        h.Cell().Background(CNavy).Padding(4).AlignRight().Text(Conc("TOTAL").ToUpperInvariant()).Bold().FontColor(CWhite).FontSize(7.5f);
                    });

                    // Separate stripe counter for the schedule table; odd rows are white and even
                    // rows CRowAlt.
                    int row = 0;
                    foreach (var c in request.Cronograma)
                    {
                        row++;
                        var bg = row % 2 == 0 ? CRowAlt : CWhite;
                        // A null Total marks a month without an issued amount, and both folio and
                        // total then show a dash. Total!.Value is only evaluated in the non-null
                        // branch of the ternary.
                        var active = c.Total is null;

                        crono.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3)
                            .Text(c.MesNombre).FontSize(7.5f);
                        crono.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3)
                            .Text(active ? "—" : c.Folio).FontSize(7.5f);
                        crono.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3)
                            .Text(c.EstadoLabel).FontSize(7.5f);
                        crono.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3)
                            .AlignRight().Text(active ? "—" : Val(c.Total!.Value)).FontSize(7.5f);
                    }
                });
            });

            // QuestPDF fills the current and total page numbers during layout, giving for example
            // "Página 2 de 3" on every page.
            page.Footer().Row(foot =>
            {
                foot.RelativeItem().Text("Estado de pago · RaldeDor Electrical").FontSize(7).FontColor(CMuted);
                foot.RelativeItem().AlignRight().Text(txt =>
                {
                    txt.Span("Página ");
                    txt.CurrentPageNumber();
                    txt.Span(" de ");
                    txt.TotalPages();
                });
            });
        })).GeneratePdf(outputPath);
    }

    /// <summary>
    /// Adds one card as a relative item, so cards added to the same row share its width. With
    /// destacado, the border and background turn navy, the label turns a lighter gray and the value
    /// is white at 11 points, so the color argument only affects cards that are not highlighted.
    /// </summary>
    private static void WriteKpi(RowDescriptor kpis, string label, string valor, string color, bool destacado = false)
    {
        kpis.RelativeItem().Border(1).BorderColor(destacado ? CNavy : CLine)
            .Background(destacado ? CNavy : CWhite).Padding(6).Column(c =>
            {
                c.Item().Text(label).FontSize(7).Bold().FontColor(destacado ? "#94A3B8" : CMuted);
                c.Item().Text(valor).FontSize(destacado ? 11f : 10f).Bold().FontColor(destacado ? CWhite : color);
            });
    }

    /// <summary>
    /// Adds one label/value line with 3 points of top spacing, with the label taking the free width
    /// and the bold value right-aligned in a 170-point column.
    /// </summary>
    private static void WriteTotalRow(ColumnDescriptor totals, string label, string valor)
    {
        totals.Item().PaddingTop(3).Row(r =>
        {
            r.RelativeItem().Text(label).FontSize(8);
            r.ConstantItem(170).AlignRight().Text(valor).FontSize(8).Bold();
        });
    }
}
