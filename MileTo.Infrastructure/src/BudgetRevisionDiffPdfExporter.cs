/*
 * Renders a PDF report comparing two budget revisions held in a BudgetVersionComparisonSummary,
 * and writes it to a file path. Export checks its arguments and runs two preparation calls. It
 * then builds the document in one pass through QuestPDF's fluent API: a header with a banner,
 * contract data and five total cards; a table with one row per entry of summary.Rows plus a totals
 * row; and a footer with three signature blocks and page numbering. The MuestraUf flag, read once
 * into uf, switches every amount between UF and CLP display and adds or drops a Δ CLP column, so
 * column definitions, header cells, row cells and the totals row must change together. All amounts
 * go through three local helpers that format with the es-CL culture.
 */
using System.Globalization;
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MileTo.Infrastructure;

/// <summary>
/// Genera informe formal PDF comparativo entre revisiones de presupuesto
/// (Añadidos, Deductivos, Modificados y Sin Cambios).
/// </summary>
public sealed class BudgetRevisionDiffPdfExporter : IBudgetRevisionDiffPdfExporter
{
    /// <summary>
    /// Palette shared by every section, as hex strings. Each *Bg color is the pale fill paired with
    /// its strong text and border color, for example CGreen with CGreenBg for additions and CRed
    /// with CRedBg for deductions.
    /// </summary>
    private const string CNavy = "#0B2442";
    private const string CBlue = "#1565C0";
    private const string CBlueSoft = "#EFF6FF";
    private const string CGreen = "#059669";
    private const string CGreenBg = "#ECFDF5";
    private const string CAmber = "#D97706";
    private const string CAmberBg = "#FFFBEB";
    private const string CRed = "#DC2626";
    private const string CRedBg = "#FEF2F2";
    private const string CText = "#1E293B";
    private const string CMuted = "#64748B";
    private const string CLine = "#CBD5E1";
    private const string CRowAlt = "#F8FAFC";
    private const string CWhite = "#FFFFFF";

    /// <summary>
    /// Builds and writes the whole report synchronously. The file is produced by the final
    /// GeneratePdf call, which receives outputPath directly.
    /// </summary>
    public void Export(BudgetVersionComparisonSummary summary, string outputPath)
    {
        // Arguments are checked before any folder or license work. A null summary throws
        // ArgumentNullException, and a null, empty or whitespace-only path throws
        // ArgumentException naming outputPath.
        ArgumentNullException.ThrowIfNull(summary);
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("Ruta de exportación requerida.", nameof(outputPath));
        }

        // Both preparation calls run before generation, since the final GeneratePdf call writes
        // straight to outputPath and rendering goes through QuestPDF.
        ExportPaths.EnsureFolderOf(outputPath);
        QuestPdfBootstrap.EnsureCommunityLicense();

        // Chilean culture for all amount formatting: '.' groups thousands and ',' marks decimals.
        var esCL = CultureInfo.GetCultureInfo("es-CL");
        // True makes UF the main unit with CLP as a secondary figure, giving 13 table columns.
        // False shows only CLP, giving 12 columns.
        var uf = summary.MuestraUf;

        // Always three decimals, so 1234.5 prints as "1.234,500".
        string FormatUf(decimal v) => v.ToString("#,##0.000", esCL);
        // No decimals and a "$ " prefix, so 1234.6 prints as "$ 1.235". A negative value keeps its
        // minus after the prefix, as in "$ -1.500".
        string FormatClp(decimal v) => "$ " + v.ToString("#,##0", esCL);
        // Up to two decimals with trailing zeros dropped, so 12.5 prints as "12,5" and 3 prints as
        // "3".
        string FormatQty(decimal v) => v.ToString("#,##0.##", esCL);

        Document.Create(container =>
        {
            container.Page(page =>
            {
                // Landscape A4 is about 842 points wide, which leaves about 802 after the 20-point
                // margins. The fixed table columns take 664 points in UF mode and 624 in CLP mode,
                // so the description column gets roughly 138 or 178 points.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(20);
                // Every text below inherits this font, size and color unless it overrides them.
                page.DefaultTextStyle(x => x.FontFamily("Segoe UI").FontSize(8.5f).FontColor(CText));

                // =================================================================================
                // HEADER · Banner, datos del contrato y tarjetas de resumen
                // =================================================================================
                page.Header().Column(header =>
                {
                    // QuestPDF draws the page header on every page, so the banner, contract block
                    // and cards repeat on each page of a long table.
                    header.Item().Background(CNavy).Padding(12).Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("INFORME COMPARATIVO DE REVISIONES Y RECLAMO DE ADICIONALES")
                                .FontSize(13).Bold().FontColor(CWhite);
                            
                            c.Item().PaddingTop(2).Text(t =>
                            {
                                t.Span("Variación Contractual y Económica de Obras Eléctricas · ").FontColor("#94A3B8");
                                // The baseline revision label comes first and the current one
                                // second, matching the column order of the table.
                                t.Span(summary.BaselineLabel + "  vs  " + summary.CurrentLabel).Bold().FontColor(CWhite);
                            });
                        });
                        // Fixed 200-point block on the right; the title column takes the rest of
                        // the banner width.
                        row.ConstantItem(200).AlignRight().Column(c =>
                        {
                            // The date is formatted through string interpolation with the current
                            // thread culture, not esCL, so the '/' separator follows that culture.
                            c.Item().Text($"Fecha: {summary.FechaComparacion:dd/MM/yyyy}").FontSize(8).FontColor(CLine);
                            // The UF reference value appears only in UF mode and is printed as a
                            // CLP amount.
                            if (uf)
                            {
                                c.Item().Text("Valor UF Ref: " + FormatClp(summary.ValorUf)).FontSize(8.5f).Bold().FontColor(CWhite);
                            }
                            c.Item().Text("RaldeDor Electrical").FontSize(7.5f).FontColor("#94A3B8");
                        });
                    });

                    // Encabezado formal del contrato
                    header.Item().BorderBottom(1).BorderColor(CLine).Background("#F1F5F9").Padding(8).Row(row =>
                    {
                        // Two equal-weight halves: project and client on the left, contractor and
                        // purpose on the right.
                        row.RelativeItem(2).Column(c =>
                        {
                            c.Item().Text(t =>
                            {
                                t.Span("PROYECTO: ").Bold().FontColor(CNavy);
                                t.Span(summary.ProjectTitle);
                            });
                            c.Item().Text(t =>
                            {
                                t.Span("MANDANTE / CONSTRUCTORA: ").Bold().FontColor(CNavy);
                                t.Span(summary.ClientName);
                            });
                        });
                        row.RelativeItem(2).Column(c =>
                        {
                            c.Item().Text(t =>
                            {
                                t.Span("CONTRATISTA ELÉCTRICO: ").Bold().FontColor(CNavy);
                                t.Span(summary.ContractorName);
                            });
                            c.Item().Text(t =>
                            {
                                t.Span("PROPÓSITO: ").Bold().FontColor(CNavy);
                                // Fixed purpose text, the same for every summary.
                                t.Span("Reclamo formal y aprobación de adicionales por modificación de planos.");
                            });
                        });
                    });

                    // KPI Cards (Base, Modificado, Adicionales, Deductivos, Saldo Neto)
                    header.Item().PaddingTop(6).PaddingBottom(6).Row(kpis =>
                    {
                        // Card 1: Base
                        kpis.RelativeItem().Border(1).BorderColor(CLine).Background(CWhite).Padding(6).Column(c =>
                        {
                            // Each card follows the same pattern. UF mode shows a bold UF figure
                            // with a small CLP figure under it. CLP mode shows a single larger CLP
                            // figure.
                            c.Item().Text("PRESUPUESTO BASE").FontSize(7).Bold().FontColor(CMuted);
                            if (uf)
                            {
                                c.Item().Text(FormatUf(summary.BaselineUf) + " UF").FontSize(10).Bold().FontColor(CText);
                                c.Item().Text(FormatClp(summary.BaselineClp)).FontSize(7.5f).FontColor(CMuted);
                            }
                            else
                            {
                                c.Item().Text(FormatClp(summary.BaselineClp)).FontSize(11).Bold().FontColor(CText);
                            }
                        });

                        // 6-point gap between cards; there are four such gaps across the five
                        // cards.
                        kpis.ConstantItem(6);

                        // Card 2: Actual
                        kpis.RelativeItem().Border(1).BorderColor(CLine).Background(CWhite).Padding(6).Column(c =>
                        {
                            c.Item().Text("PRESUPUESTO MODIFICADO").FontSize(7).Bold().FontColor(CMuted);
                            if (uf)
                            {
                                c.Item().Text(FormatUf(summary.CurrentUf) + " UF").FontSize(10).Bold().FontColor(CText);
                                c.Item().Text(FormatClp(summary.CurrentClp)).FontSize(7.5f).FontColor(CMuted);
                            }
                            else
                            {
                                c.Item().Text(FormatClp(summary.CurrentClp)).FontSize(11).Bold().FontColor(CText);
                            }
                        });

                        kpis.ConstantItem(6);

                        // Card 3: Adicionales
                        kpis.RelativeItem().Border(1).BorderColor(CGreen).Background(CGreenBg).Padding(6).Column(c =>
                        {
                            // The label embeds AddedCount. The figures below always get a literal
                            // "+" prefix, whatever the sign of the totals.
                            c.Item().Text($"🟢 TOTAL ADICIONALES (+) · {summary.AddedCount} nuevas").FontSize(7).Bold().FontColor(CGreen);
                            if (uf)
                            {
                                c.Item().Text("+" + FormatUf(summary.TotalAdicionalesUf) + " UF").FontSize(10).Bold().FontColor(CGreen);
                                c.Item().Text("+" + FormatClp(summary.TotalAdicionalesClp)).FontSize(7.5f).Bold().FontColor(CGreen);
                            }
                            else
                            {
                                c.Item().Text("+" + FormatClp(summary.TotalAdicionalesClp)).FontSize(11).Bold().FontColor(CGreen);
                            }
                        });

                        kpis.ConstantItem(6);

                        // Card 4: Deductivos
                        kpis.RelativeItem().Border(1).BorderColor(CRed).Background(CRedBg).Padding(6).Column(c =>
                        {
                            // Deduction totals get no added sign, so they print with whatever sign
                            // the summary values carry.
                            c.Item().Text($"🔴 TOTAL DEDUCTIVOS (-) · {summary.RemovedCount} eliminadas").FontSize(7).Bold().FontColor(CRed);
                            if (uf)
                            {
                                c.Item().Text(FormatUf(summary.TotalDeductivosUf) + " UF").FontSize(10).Bold().FontColor(CRed);
                                c.Item().Text(FormatClp(summary.TotalDeductivosClp)).FontSize(7.5f).Bold().FontColor(CRed);
                            }
                            else
                            {
                                c.Item().Text(FormatClp(summary.TotalDeductivosClp)).FontSize(11).Bold().FontColor(CRed);
                            }
                        });

                        kpis.ConstantItem(6);

                        // Card 5: Variación Neta
                        var netBg = summary.NetVariationUf >= 0 ? CText : CRowAlt;
                        var netFg = summary.NetVariationUf >= 0 ? CWhite : CText;
                        var netAccent = summary.NetVariationUf >= 0 ? "#FCD34D" : CRed;
                        
                        // Weight 1.2 against 1 for the others. With 802 points minus 24 for the
                        // gaps, each plain card gets about 150 points and this one about 180.
                        kpis.RelativeItem(1.2f).Border(1).BorderColor(CNavy).Background(netBg).Padding(6).Column(c =>
                        {
                            c.Item().Text("⚡ SALDO NETO RECLAMO ADICIONAL").FontSize(7).Bold().FontColor(netAccent);
                            if (uf)
                            {
                                // "+" is added only when strictly positive. Zero gets no sign, and
                                // a negative value keeps the minus from FormatUf.
                                c.Item().Text((summary.NetVariationUf > 0 ? "+" : "") + FormatUf(summary.NetVariationUf) + " UF")
                                    .FontSize(11).Bold().FontColor(netFg);
                                // In the "+0.00;-0.00" format the first section covers positive
                                // values and zero, and the second covers negatives with a literal
                                // minus. So 4.257 shows as "+4.26", -1.2 as "-1.20" and 0 as
                                // "+0.00", using the current culture's decimal separator.
                                c.Item().Text($"{(summary.NetVariationClp > 0 ? "+" : "")}{FormatClp(summary.NetVariationClp)} ({summary.DeltaPct:+0.00;-0.00}%)")
                                    .FontSize(8).Bold().FontColor(netAccent);
                            }
                            else
                            {
                                c.Item().Text($"{(summary.NetVariationClp > 0 ? "+" : "")}{FormatClp(summary.NetVariationClp)} ({summary.DeltaPct:+0.00;-0.00}%)")
                                    .FontSize(11).Bold().FontColor(netFg);
                            }
                        });
                    });
                });

                // =================================================================================
                // CONTENT · Tabla principal de partidas
                // =================================================================================
                page.Content().Column(col =>
                {
                    // A single table holds the header row, one row per summary entry and a final
                    // totals row.
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(cols =>
                        {
                            // Widths are in points. Their order must match the order in which
                            // header, row and totals cells are emitted below, because QuestPDF
                            // fills the table cell by cell from left to right.
                            cols.ConstantColumn(42);   // Item
                            cols.RelativeColumn(3);    // Descripción
                            cols.ConstantColumn(28);   // Unit
                            cols.ConstantColumn(46);   // Qty Base
                            cols.ConstantColumn(46);   // Qty Actual
                            cols.ConstantColumn(46);   // Delta Qty
                            cols.ConstantColumn(60);   // P.U. Base
                            cols.ConstantColumn(60);   // P.U. Actual
                            cols.ConstantColumn(62);   // Total Base
                            cols.ConstantColumn(62);   // Total Actual
                            // Delta Total is narrower in UF mode to leave room for the extra Δ CLP
                            // column.
                            cols.ConstantColumn(uf ? 64 : 72); // Delta Total
                            
                            if (uf)
                            {
                                cols.ConstantColumn(68); // Delta CLP
                            }

                            cols.ConstantColumn(80); // Estado
                        });

                        // Header cells are listed in the same order as the column definitions
                        // above.
                        table.Header(h =>
                        {
                            h.Cell().Background(CNavy).Padding(4).AlignCenter().Text("ÍTEM").Bold().FontSize(7.5f).FontColor(CWhite);
                            h.Cell().Background(CNavy).Padding(4).Text("DESCRIPCIÓN DE LA PARTIDA").Bold().FontSize(7.5f).FontColor(CWhite);
                            h.Cell().Background(CNavy).Padding(4).AlignCenter().Text("UD").Bold().FontSize(7.5f).FontColor(CWhite);
                            h.Cell().Background(CNavy).Padding(4).AlignRight().Text("Q BASE").Bold().FontSize(7.5f).FontColor(CWhite);
                            h.Cell().Background(CNavy).Padding(4).AlignRight().Text("Q ACT.").Bold().FontSize(7.5f).FontColor(CWhite);
                            h.Cell().Background(CNavy).Padding(4).AlignRight().Text("Δ Q").Bold().FontSize(7.5f).FontColor(CWhite);
                            
                            // Unit labels follow uf, so the same positions read UF in one mode and
                            // $ in the other.
                            h.Cell().Background(CNavy).Padding(4).AlignRight().Text(uf ? "P.U. BASE (UF)" : "P.U. BASE ($)").Bold().FontSize(7.5f).FontColor(CWhite);
                            h.Cell().Background(CNavy).Padding(4).AlignRight().Text(uf ? "P.U. ACT. (UF)" : "P.U. ACT. ($)").Bold().FontSize(7.5f).FontColor(CWhite);
                            h.Cell().Background(CNavy).Padding(4).AlignRight().Text(uf ? "BASE UF" : "BASE $").Bold().FontSize(7.5f).FontColor(CWhite);
                            h.Cell().Background(CNavy).Padding(4).AlignRight().Text(uf ? "ACT. UF" : "ACT. $").Bold().FontSize(7.5f).FontColor(CWhite);
                            h.Cell().Background(CNavy).Padding(4).AlignRight().Text(uf ? "Δ UF" : "Δ TOTAL $").Bold().FontSize(7.5f).FontColor(CWhite);
                            
                            if (uf)
                            {
                                // The only extra column in UF mode. It must stay paired with the
                                // extra ColumnSpan definition above and the extra row and totals
                                // cells below.
                                h.Cell().Background(CNavy).Padding(4).AlignRight().Text("Δ CLP").Bold().FontSize(7.5f).FontColor(CWhite);
                            }
                            
                            h.Cell().Background(CNavy).Padding(4).AlignCenter().Text("ESTADO").Bold().FontSize(7.5f).FontColor(CWhite);
                        });

                        // Row counter for striping. It is incremented before use, so the first row
                        // (i = 1) is white, the second light gray, and so on alternately.
                        int i = 0;
                        foreach (var r in summary.Rows)
                        {
                            i++;
                            var bg = i % 2 == 0 ? CRowAlt : CWhite;
                            var badgeBg = CWhite;
                            var badgeFg = CMuted;
                            var deltaFg = CText;

                            // Coloring by DiffKind: additions are green, deductions red, and
                            // modified rows get an amber badge. Any other kind, including
                            // SinCambio, keeps a white badge with muted text and a default-colored
                            // delta.
                            if (r.DiffKind == RevisionDiffKind.Adicional)
                            {
                                badgeBg = CGreenBg;
                                badgeFg = CGreen;
                                deltaFg = CGreen;
                            }
                            else if (r.DiffKind == RevisionDiffKind.Deductivo)
                            {
                                badgeBg = CRedBg;
                                badgeFg = CRed;
                                deltaFg = CRed;
                            }
                            else if (r.DiffKind == RevisionDiffKind.Modificado)
                            {
                                badgeBg = CAmberBg;
                                badgeFg = CAmber;
                                // For modified rows the delta color follows the sign of DeltaUf.
                                // It applies to the UF and the CLP delta cells alike, and also in
                                // CLP mode, so a DeltaUf of -0.5 turns the figures red.
                                deltaFg = r.DeltaUf > 0 ? CGreen : (r.DeltaUf < 0 ? CRed : CText);
                            }

                            // Celdas de la fila principal
                            table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3).AlignCenter().Text(r.Item).FontSize(7.5f);

                            // Descripción con detalle del cambio si corresponde
                            table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3).Column(c =>
                            {
                                c.Item().Text(r.Descripcion).Bold().FontSize(8);
                                // The change detail line appears only when its text is not blank
                                // and the row is not SinCambio. It takes the badge text color,
                                // which is muted for kinds without their own color.
                                if (!string.IsNullOrWhiteSpace(r.DetalleCambio) && r.DiffKind != RevisionDiffKind.SinCambio)
                                {
                                    c.Item().Text(r.DetalleCambio!).FontSize(7).FontColor(badgeFg);
                                }
                            });

                            table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3).AlignCenter().Text(r.Unidad).FontSize(7.5f);
                            table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3).AlignRight().Text(FormatQty(r.CantidadBase)).FontSize(7.5f);
                            table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3).AlignRight().Text(FormatQty(r.CantidadActual)).FontSize(7.5f);
                            // Zero shows as a dash, positives get "+", and negatives keep their
                            // own minus. So 2.5 shows as "+2,5" and -3 shows as "-3".
                            table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3).AlignRight().Text(
                                r.DeltaCantidad == 0 ? "—" : (r.DeltaCantidad > 0 ? "+" + FormatQty(r.DeltaCantidad) : FormatQty(r.DeltaCantidad)))
                                .FontSize(7.5f).Bold();

                            if (uf)
                            {
                                // A unit price that is zero or negative shows as a dash instead of
                                // a number.
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3).AlignRight()
                                    .Text(r.PuUfBase > 0 ? FormatUf(r.PuUfBase) : "—").FontSize(7.5f);
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3).AlignRight()
                                    .Text(r.PuUfActual > 0 ? FormatUf(r.PuUfActual) : "—").FontSize(7.5f);
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3).AlignRight()
                                    .Text(FormatUf(r.BaselineUf)).FontSize(7.5f);
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3).AlignRight()
                                    .Text(FormatUf(r.CurrentUf)).FontSize(7.5f);
                                
                                // Both deltas follow the same rule: a dash for exactly zero, "+"
                                // for positive values, and the value's own minus for negative
                                // ones.
                                var deltaStrUf = r.DeltaUf == 0 ? "—" : (r.DeltaUf > 0 ? "+" + FormatUf(r.DeltaUf) : FormatUf(r.DeltaUf));
                                var deltaStrClp = r.DeltaClp == 0 ? "—" : (r.DeltaClp > 0 ? "+" + FormatClp(r.DeltaClp) : FormatClp(r.DeltaClp));
                                
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3).AlignRight().Text(deltaStrUf)
                                    .FontSize(8).Bold().FontColor(deltaFg);
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3).AlignRight().Text(deltaStrClp)
                                    .FontSize(7.5f).FontColor(deltaFg);
                            }
                            else
                            {
                                // CLP unit prices are derived by multiplying the UF unit price by
                                // summary.ValorUf; 2.5 UF at 36000 gives 90000, shown as "$
                                // 90.000". The line totals use the row's own CLP values instead.
                                var pubClp = r.PuUfBase * summary.ValorUf;
                                var puactClp = r.PuUfActual * summary.ValorUf;
                                
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3).AlignRight()
                                    .Text(pubClp > 0 ? FormatClp(pubClp) : "—").FontSize(7.5f);
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3).AlignRight()
                                    .Text(puactClp > 0 ? FormatClp(puactClp) : "—").FontSize(7.5f);
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3).AlignRight()
                                    .Text(FormatClp(r.BaselineClp)).FontSize(7.5f);
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3).AlignRight()
                                    .Text(FormatClp(r.CurrentClp)).FontSize(7.5f);
                                
                                // CLP mode has a single delta cell, so the row stays at 12 cells.
                                var deltaStr = r.DeltaClp == 0 ? "—" : (r.DeltaClp > 0 ? "+" + FormatClp(r.DeltaClp) : FormatClp(r.DeltaClp));
                                
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(3).AlignRight().Text(deltaStr)
                                    .FontSize(8).Bold().FontColor(deltaFg);
                            }

                            // Badge de Estado
                            table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(CLine).Padding(2).AlignCenter()
                                .Background(badgeBg).Border(0.5f).BorderColor(badgeFg).PaddingVertical(2).PaddingHorizontal(4)
                                .Text(r.DisplayBadge).FontSize(6.5f).Bold().FontColor(badgeFg);
                        }

                        // Fila de Totales Finales
                        table.Cell().ColumnSpan(8).Background("#E2E8F0").Padding(4).AlignRight().Text("TOTALES COMPARATIVOS:").Bold().FontSize(8.5f);
                        
                        // The label cell before this one spans the first eight columns, item
                        // through current unit price. That places these cells under Total Base,
                        // Total Actual and Δ, and they print the summary's own totals.
                        table.Cell().Background("#E2E8F0").Padding(4).AlignRight().Text(uf ? FormatUf(summary.BaselineUf) : FormatClp(summary.BaselineClp)).Bold().FontSize(8.5f);
                        table.Cell().Background("#E2E8F0").Padding(4).AlignRight().Text(uf ? FormatUf(summary.CurrentUf) : FormatClp(summary.CurrentClp)).Bold().FontSize(8.5f);
                        // Sign and color follow summary.DeltaUf even when the CLP figure is shown.
                        // "+" appears only above zero, and green is used at zero or above.
                        table.Cell().Background("#E2E8F0").Padding(4).AlignRight()
                            .Text((summary.DeltaUf > 0 ? "+" : "") + (uf ? FormatUf(summary.DeltaUf) : FormatClp(summary.DeltaClp)))
                            .Bold().FontSize(9).FontColor(summary.DeltaUf >= 0 ? CGreen : CRed);
                            
                        if (uf)
                        {
                            // In UF mode the Δ CLP total follows its own sign for both the "+"
                            // prefix and the color.
                            table.Cell().Background("#E2E8F0").Padding(4).AlignRight()
                                .Text((summary.DeltaClp > 0 ? "+" : "") + FormatClp(summary.DeltaClp))
                                .Bold().FontSize(8.5f).FontColor(summary.DeltaClp >= 0 ? CGreen : CRed);
                        }
                        
                        // The last cell falls under the status column and shows how many rows the
                        // summary holds.
                        table.Cell().Background("#E2E8F0").Padding(4).AlignCenter().Text($"{summary.Rows.Count} partidas").FontSize(7.5f).FontColor(CMuted);
                    });
                });

                // =================================================================================
                // FOOTER · Firmas y paginación
                // =================================================================================
                page.Footer().Column(f =>
                {
                    // The footer repeats on every page. It has three equal signature blocks, in
                    // order contractor, site inspection and client.
                    f.Item().PaddingTop(12).BorderTop(1).BorderColor(CLine).Row(signatures =>
                    {
                        signatures.RelativeItem(1).PaddingHorizontal(16).Column(col =>
                        {
                            // 30 points of blank space above each signature line, left for a
                            // handwritten signature.
                            col.Item().Height(30);
                            col.Item().BorderTop(1).BorderColor("#94A3B8").PaddingTop(4).AlignCenter().Text(summary.ContractorName).Bold().FontSize(8);
                            col.Item().AlignCenter().Text("Jefe de Proyecto Eléctrico / Registro SEC").FontSize(7).FontColor(CMuted);
                            col.Item().AlignCenter().Text("EMISIÓN Y JUSTIFICACIÓN DE ADICIONALES").FontSize(6.5f).FontColor(CBlue).Bold();
                        });
                        
                        signatures.RelativeItem(1).PaddingHorizontal(16).Column(col =>
                        {
                            col.Item().Height(30);
                            col.Item().BorderTop(1).BorderColor("#94A3B8").PaddingTop(4).AlignCenter().Text("Inspección Técnica de Obra (ITO)").Bold().FontSize(8);
                            col.Item().AlignCenter().Text("Conforme Cubicación y Replanteo en Terreno").FontSize(7).FontColor(CMuted);
                            col.Item().AlignCenter().Text("VALIDACIÓN TÉCNICA").FontSize(6.5f).FontColor(CNavy).Bold();
                        });
                        
                        signatures.RelativeItem(1).PaddingHorizontal(16).Column(col =>
                        {
                            col.Item().Height(30);
                            col.Item().BorderTop(1).BorderColor("#94A3B8").PaddingTop(4).AlignCenter().Text(summary.ClientName).Bold().FontSize(8);
                            col.Item().AlignCenter().Text("Administrador de Obra / Gerencia Técnica").FontSize(7).FontColor(CMuted);
                            col.Item().AlignCenter().Text("APROBACIÓN ORDEN DE CAMBIO").FontSize(6.5f).FontColor(CGreen).Bold();
                        });
                    });

                    // A bottom line with the document note on the left and page numbering on the
                    // right.
                    f.Item().PaddingTop(6).Row(bot =>
                    {
                        bot.RelativeItem(1).Text("Documento formal de auditoría y respaldo contractual de presupuesto · RaldeDor Electrical")
                            .FontSize(7).FontColor(CMuted);

                        bot.RelativeItem(1).AlignRight().Text(t =>
                        {
                            // QuestPDF fills the current and total page numbers at render time,
                            // giving text such as "Página 2 de 5".
                            t.Span("Página "); t.CurrentPageNumber(); t.Span(" de "); t.TotalPages();
                        });
                    });
                });
            });
        }).GeneratePdf(outputPath);
    }
}
