/*
 * Renders change orders as PDF files with QuestPDF: Export lays out one order with its line table,
 * signature boxes and an optional materials annex, while ExportList lays out a landscape summary
 * table of many orders with totals. Both methods share only the colour constants and build their
 * own pair of local amount formatters, which close over muestraUf and ufRate. Every amount arrives
 * in UF, and the formatters either print it in UF or turn it into a rounded peso figure. Each
 * method calls QuestPdfBootstrap.EnsureCommunityLicense, then describes a page template of header,
 * content and footer, and writes the file only when GeneratePdf(filePath) runs at the end of the
 * chain. QuestPDF spreads that template over as many pages as the content needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using MileTo.Infrastructure;

namespace MileTo.Wpf.Features.ChangeOrders;

/// <summary>
/// Generador premium de documento formal PDF en C# para la Orden de Cambio (OC) / ADO.
/// </summary>
public static class ChangeOrderPdfExporter
{
    /// <summary>
    /// Hex colour strings used by both exports; they are passed straight to QuestPDF colour
    /// setters, so any change here recolours both documents.
    /// </summary>
    private const string CNavy     = "#0B2447";
    private const string CBlue     = "#0A59A1";
    private const string CHeaderBg = "#F1F5F9";
    private const string CRowAlt   = "#F8FAFC";
    private const string CText     = "#1E293B";
    private const string CMuted    = "#64748B";
    private const string CLine     = "#E2E8F0";

    // ─────────────────────────────────────────────────────────────
    //  EXPORTACIÓN DE DOCUMENTO DE LA ORDEN DE CAMBIO INDIVIDUAL
    // ─────────────────────────────────────────────────────────────
    public static void Export(ChangeOrderRow oc, ProjectInfoRow project, bool muestraUf, decimal ufRate, string filePath)
    {
        // 1. Formateador interno que respeta estrictamente las preferencias del usuario (UF vs Pesos)
        string fmtVal(decimal ufAmount)
        {
            // With muestraUf set, the amount is printed in UF with three decimals and no
            // conversion. ufRate is ignored on this path.
            if (muestraUf)
            {
                return $"{ufAmount:N3} UF";
            }
            // Pesos are rounded to whole units with midpoints going away from zero, so 2.5 becomes
            // 3 and -2.5 becomes -3. Each value is rounded on its own, so peso rows need not add
            // up to a peso total that was rounded once.
            decimal clp = Math.Round(ufAmount * ufRate, 0, MidpointRounding.AwayFromZero);
            return $"$ {clp:N0}";
        }

        // Prints a signed amount for deltas and subtotals, unlike fmtVal, which never adds a plus
        // sign. For example, 1.5 UF at a rate of 37000 gives 55500, shown as "+$ 55,500"; -0.0001
        // UF gives -3.7, rounded to -4 and shown as "- $ 4". The group separator follows the
        // current culture.
        string fmtDeltaVal(decimal ufAmount)
        {
            if (muestraUf)
            {
                // The three-section custom format puts "+" on positives and "-" on negatives, and
                // uses the third section for zero, so zero prints as "0.000 UF" with no sign.
                return $"{ufAmount:+0.000;-0.000;0.000} UF";
            }
            decimal clp = Math.Round(ufAmount * ufRate, 0, MidpointRounding.AwayFromZero);
            // The sign is chosen after rounding, so a tiny delta such as 0.00001 UF at a rate of
            // 37000 (0.37 pesos) rounds to 0 and prints as "$ 0", not "+$ 0". Negatives print with
            // a space after the minus and use the absolute value.
            return clp > 0 ? $"+$ {clp:N0}" : clp < 0 ? $"- $ {Math.Abs(clp):N0}" : "$ 0";
        }

        // Called before Document.Create, so whatever setup it performs is in place before any
        // layout or generation begins.
        QuestPdfBootstrap.EnsureCommunityLicense();

        // Nothing is written while the layout lambdas are declared; they run during GeneratePdf at
        // the end of the chain, which is also where a bad path or a layout error surfaces.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                // Letter portrait is used here. The nine-column line table is sized to fit the
                // width left after the 1.5 cm margins on each side, which is about 527 points.
                page.Size(PageSizes.Letter);
                page.Margin(1.5f, Unit.Centimetre);
                page.PageColor(Colors.White);
                // Every Text call below inherits this style and overrides only size, weight or
                // colour.
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(9).FontColor(CText));

                // ── CABECERA CORPORATIVA ──
                page.Header().Column(header =>
                {
                    header.Item().Row(row =>
                    {
                        // Logo y Empresa (izquierda)
                        row.RelativeItem(1).Column(titleCol =>
                        {
                            titleCol.Item().Text("MILETO")
                                .FontSize(14).Bold().FontColor(CNavy).LetterSpacing(0.04f);
                            titleCol.Item().Text("DOCUMENTO FORMAL DE ADICIONAL DE OBRA / ORDEN DE CAMBIO")
                                .FontSize(8.5f).Bold().FontColor(CBlue);
                        });

                        // Metadatos del Documento (derecha)
                        row.ConstantItem(210).AlignRight().Column(metaCol =>
                        {
                            // oc.Numero is printed as is, so the number shows exactly as stored on
                            // the order.
                            metaCol.Item().Text($"N° ADICIONAL: {oc.Numero}")
                                .FontSize(11).Bold().FontColor(CNavy);
                            metaCol.Item().Text($"Fecha: {oc.FechaCreacion:dd/MM/yyyy}")
                                .FontSize(8.5f).FontColor(CMuted);
                            metaCol.Item().PaddingTop(2).Text(t => {
                                t.Span("ESTADO: ").FontSize(8).Bold().FontColor(CMuted);
                                // The status colour depends on exact, case-sensitive matches to
                                // three literals. Any other value, such as "aprobado" in lower
                                // case or "Borrador", gets the fallback colour. The label itself
                                // is shown in upper case.
                                t.Span(oc.Estado.ToUpperInvariant()).FontSize(8.5f).Bold()
                                    .FontColor(oc.Estado == "Aprobado" ? "#15803D" : oc.Estado == "Rechazado" ? "#B91C1C" : oc.Estado == "En revisión" ? "#B45309" : "#475569");
                            });
                        });
                    });

                    // Línea divisoria corporativa
                    header.Item().PaddingTop(6).PaddingBottom(10).LineHorizontal(1.5f).LineColor(CNavy);
                });

                // ── CONTENIDO PRINCIPAL ──
                page.Content().Column(col =>
                {
                    // 1. Bloque de Metadatos del Proyecto y del Adicional
                    col.Item().Border(1f).BorderColor(CLine).Background(CRowAlt).Padding(10).Column(info =>
                    {
                        info.Item().Row(r =>
                        {
                            r.RelativeItem(1.4f).Text(t => {
                                t.Span("OBRA / PROYECTO: ").FontSize(8.5f).Bold().FontColor(CMuted);
                                // Each project field falls back to a fixed Spanish placeholder
                                // when null. An empty string is not replaced and prints blank.
                                t.Span(project.Nombre ?? "Sin nombre").FontSize(9.5f).Bold().FontColor(CNavy);
                            });
                            r.RelativeItem(1).Text(t => {
                                t.Span("TIPO OBRA: ").FontSize(8.5f).Bold().FontColor(CMuted);
                                t.Span(project.TipoProyecto ?? "Instalación Eléctrica").FontSize(9.5f).Bold().FontColor(CText);
                            });
                        });

                        info.Item().PaddingTop(4).Row(r =>
                        {
                            r.RelativeItem(1.4f).Text(t => {
                                t.Span("CLIENTE / MANDANTE: ").FontSize(8.5f).Bold().FontColor(CMuted);
                                t.Span(project.Cliente ?? "Sin mandante").FontSize(9).FontColor(CText);
                            });
                            r.RelativeItem(1).Text(t => {
                                t.Span("UBICACIÓN: ").FontSize(8.5f).Bold().FontColor(CMuted);
                                t.Span(project.Ubicacion ?? "Sin ubicación").FontSize(9).FontColor(CText);
                            });
                        });

                        info.Item().PaddingTop(4).Row(r =>
                        {
                            r.RelativeItem(1.4f).Text(t => {
                                t.Span("TÍTULO ADICIONAL: ").FontSize(8.5f).Bold().FontColor(CMuted);
                                t.Span(oc.Titulo).FontSize(9.5f).Bold().FontColor(CBlue);
                            });
                            r.RelativeItem(1).Text(t => {
                                t.Span("ELABORADO POR: ").FontSize(8.5f).Bold().FontColor(CMuted);
                                // The author comes from the order first. If CreadoPor is null,
                                // empty or whitespace, it falls back to the project's
                                // UsuarioNombre, and then to "Estimador" if that is null too.
                                t.Span(string.IsNullOrWhiteSpace(oc.CreadoPor) ? (project.UsuarioNombre ?? "Estimador") : oc.CreadoPor).FontSize(9).FontColor(CText);
                            });
                        });

                        // The note row is added only when the note has visible text, so a
                        // whitespace-only note leaves no empty labelled row.
                        if (!string.IsNullOrWhiteSpace(oc.Nota))
                        {
                            info.Item().PaddingTop(4).Text(t => {
                                t.Span("JUSTIFICACIÓN / NOTA: ").FontSize(8.5f).Bold().FontColor(CMuted);
                                t.Span(oc.Nota).FontSize(8.5f).Italic().FontColor(CText);
                            });
                        }
                    });

                    // An empty item with top padding acts only as a vertical spacer between
                    // blocks.
                    col.Item().PaddingTop(12);

                    // Cuadros de resumen financiero del adicional
                    col.Item().Row(row =>
                    {
                        // The summary boxes show the order's stored delta fields. They are not
                        // recalculated from the lines, so they match the table only if the stored
                        // deltas are consistent with the lines.
                        row.RelativeItem(1).Border(1f).BorderColor(CLine).Background(CHeaderBg).Padding(8).Column(box =>
                        {
                            box.Item().Text("COSTO DIRECTO NETO").FontSize(7.5f).Bold().FontColor(CMuted);
                            box.Item().PaddingTop(2).Text(fmtDeltaVal(oc.DeltaCostoUf)).FontSize(11).Bold().FontColor(CNavy);
                        });

                        // A fixed 6-point gutter. The three gutters take 18 points before the
                        // relative widths split what is left.
                        row.ConstantItem(6);

                        row.RelativeItem(1).Border(1f).BorderColor(CLine).Background(CHeaderBg).Padding(8).Column(box =>
                        {
                            // The percentage label uses N1, so 12.345 shows as 12.3%. Rounding
                            // here does not affect the amount beside it, which comes from
                            // DeltaGastosGeneralesUf.
                            box.Item().Text($"GASTOS GENERALES ({oc.GastosGeneralesPct:N1}%)").FontSize(7.5f).Bold().FontColor(CMuted);
                            box.Item().PaddingTop(2).Text(fmtDeltaVal(oc.DeltaGastosGeneralesUf)).FontSize(11).Bold().FontColor(CNavy);
                        });

                        row.ConstantItem(6);

                        row.RelativeItem(1).Border(1f).BorderColor(CLine).Background(CHeaderBg).Padding(8).Column(box =>
                        {
                            box.Item().Text($"UTILIDAD ({oc.UtilidadPct:N1}%)").FontSize(7.5f).Bold().FontColor(CMuted);
                            box.Item().PaddingTop(2).Text(fmtDeltaVal(oc.DeltaUtilidadUf)).FontSize(11).Bold().FontColor(CNavy);
                        });

                        row.ConstantItem(6);

                        // With relative weights 1, 1, 1 and 1.2, the total box gets 1.2/4.2 (about
                        // 29%) of the space left after the gutters.
                        row.RelativeItem(1.2f).Border(1.5f).BorderColor("#15803D").Background("#F0FDF4").Padding(8).Column(box =>
                        {
                            box.Item().Text("TOTAL VENTA NETO ADICIONAL").FontSize(8).Bold().FontColor("#15803D");
                            box.Item().PaddingTop(2).Text(fmtDeltaVal(oc.DeltaVentaUf)).FontSize(12).Bold().FontColor("#15803D");
                        });
                    });

                    // Spacer between the summary boxes and the line-item table.
                    col.Item().PaddingTop(14);

                    // 2. Desglose de Partidas en Cuadro Dinámico (con EXCEL style header)
                    col.Item().Text("1. DESGLOSE DE PARTIDAS Y MEDICIÓN")
                        .FontSize(10.5f).Bold().FontColor(CNavy);

                    // The table header declared below repeats on each page if the rows spill onto
                    // another page.
                    col.Item().PaddingTop(4).Table(table =>
                    {
                        // Fixed columns add up to 456 points. On Letter portrait with 1.5 cm
                        // margins (about 527 points usable), the description column gets roughly
                        // 71 points. Widening any fixed column shrinks it further.
                        table.ColumnsDefinition(cols =>
                        {
                            // The table has nine columns. Every data row below must add exactly
                            // nine cells, and every footer row spans 7 + 2, or the cells shift
                            // into the wrong columns.
                            cols.ConstantColumn(42);   // ÍTEM
                            cols.RelativeColumn(3.8f); // DESCRIPCIÓN
                            cols.ConstantColumn(80);   // TIPO
                            cols.ConstantColumn(32);   // UD
                            cols.ConstantColumn(48);   // BASE
                            cols.ConstantColumn(48);   // Δ CANT
                            cols.ConstantColumn(48);   // NUEVA
                            cols.ConstantColumn(74);   // P.U. VENTA
                            cols.ConstantColumn(84);   // SUBTOTAL
                        });

                        // Encabezados Cuadrados
                        table.Header(h =>
                        {
                            h.Cell().Background(CNavy).Padding(4).AlignCenter().Text("ÍTEM").FontSize(8).Bold().FontColor(Colors.White);
                            h.Cell().Background(CNavy).Padding(4).Text("DESCRIPCIÓN DE LA PARTIDA").FontSize(8).Bold().FontColor(Colors.White);
                            h.Cell().Background(CNavy).Padding(4).AlignCenter().Text("TIPO").FontSize(8).Bold().FontColor(Colors.White);
                            h.Cell().Background(CNavy).Padding(4).AlignCenter().Text("UD").FontSize(8).Bold().FontColor(Colors.White);
                            h.Cell().Background(CNavy).Padding(4).AlignRight().Text("BASE").FontSize(8).Bold().FontColor(Colors.White);
                            h.Cell().Background(CNavy).Padding(4).AlignRight().Text("Δ CANT").FontSize(8).Bold().FontColor(Colors.White);
                            h.Cell().Background(CNavy).Padding(4).AlignRight().Text("NUEVA").FontSize(8).Bold().FontColor(Colors.White);
                            h.Cell().Background(CNavy).Padding(4).AlignRight().Text("P.U. VENTA").FontSize(8).Bold().FontColor(Colors.White);
                            h.Cell().Background(CNavy).Padding(4).AlignRight().Text("SUBTOTAL").FontSize(8).Bold().FontColor(Colors.White);
                        });

                        // Counts only data rows, so title rows do not disturb the alternating
                        // background.
                        int rowIdx2 = 0;
                        foreach (var linea in oc.Lineas)
                        {
                            // Title rows fill all nine columns with the item code and description,
                            // and leave rowIdx2 unchanged. For the sequence title, data, data,
                            // title, data, the data rows get white, alternate, white.
                            if (linea.EsTitulo)
                            {
                                table.Cell().ColumnSpan(9).Background(CLine).Padding(4).Text(t => {
                                    t.Span(linea.Item).FontSize(8.5f).Bold().FontColor(CNavy);
                                    t.Span("  ");
                                    t.Span(linea.DescripcionPartida).FontSize(8.5f).Bold().FontColor(CNavy);
                                });
                            }
                            else
                            {
                                // The first data row is white because the counter starts at 0 and
                                // is checked before it is increased.
                                string rowBg = (rowIdx2 % 2 == 0) ? Colors.White : CRowAlt;
                                rowIdx2++;

                                table.Cell().Background(rowBg).Padding(3).AlignCenter().Text(linea.Item).FontSize(8.5f);
                                table.Cell().Background(rowBg).Padding(3).Text(linea.DescripcionPartida).FontSize(8.5f);
                                // The type column is decided by a boolean only: anything not
                                // contractual is labelled "Extraordinaria".
                                table.Cell().Background(rowBg).Padding(3).AlignCenter().Text(linea.EsContractual ? "Contractual" : "Extraordinaria")
                                    .FontSize(7.5f).FontColor(linea.EsContractual ? "#B45309" : CBlue);
                                table.Cell().Background(rowBg).Padding(3).AlignCenter().Text(linea.Unidad).FontSize(8);
                                // Quantities use one decimal (N1), so 12.34 shows as 12.3. The
                                // annex shows the same delta with two decimals.
                                table.Cell().Background(rowBg).Padding(3).AlignRight().Text(linea.CantidadBase.ToString("N1")).FontSize(8);
                                
                                // Delta medición en bold
                                table.Cell().Background(rowBg).Padding(3).AlignRight()
                                    .Text(linea.CantidadAdicional > 0 ? $"+{linea.CantidadAdicional:N1}" : linea.CantidadAdicional.ToString("N1"))
                                    .FontSize(8).Bold();

                                // The new quantity is stored on the line, not computed here as
                                // base plus delta.
                                table.Cell().Background(rowBg).Padding(3).AlignRight().Text(linea.CantidadNueva.ToString("N1")).FontSize(8);
                                
                                // USAMOS EL FORMATEADOR DUAL CLP/UF SEGÚN LA PREFERENCIA DE MONEDA ACTIVADA
                                table.Cell().Background(rowBg).Padding(3).AlignRight().Text(fmtVal(linea.PrecioUnitarioContratoUf)).FontSize(8);
                                // The unit price uses the unsigned formatter, while the subtotal
                                // uses the signed one, so a negative line subtotal shows with a
                                // minus.
                                table.Cell().Background(rowBg).Padding(3).AlignRight().Text(fmtDeltaVal(linea.SubtotalUf)).FontSize(8.5f).Bold();
                            }
                        }

                        // Caja subtotales compacta alineada a la derecha
                        table.Cell().ColumnSpan(7).Background(CHeaderBg).Padding(4).AlignRight().Text("SUBTOTAL COSTO DIRECTO:").FontSize(8.5f).Bold().FontColor(CNavy);
                        // The footer amounts repeat the order-level deltas. The line subtotals
                        // above are not summed, so a peso footer can differ from the sum of the
                        // rounded peso rows.
                        table.Cell().ColumnSpan(2).Background(CHeaderBg).Padding(4).AlignRight().Text(fmtDeltaVal(oc.DeltaCostoUf)).FontSize(9).Bold().FontColor(CNavy);

                        // The percentage labels repeat the header boxes, and the amounts again
                        // come from the stored delta fields.
                        table.Cell().ColumnSpan(7).Background(CHeaderBg).Padding(3).AlignRight().Text($"GASTOS GENERALES ({oc.GastosGeneralesPct:N1}%):").FontSize(8).FontColor(CMuted);
                        table.Cell().ColumnSpan(2).Background(CHeaderBg).Padding(3).AlignRight().Text(fmtDeltaVal(oc.DeltaGastosGeneralesUf)).FontSize(8.5f).FontColor(CText);

                        table.Cell().ColumnSpan(7).Background(CHeaderBg).Padding(3).AlignRight().Text($"UTILIDAD ({oc.UtilidadPct:N1}%):").FontSize(8).FontColor(CMuted);
                        table.Cell().ColumnSpan(2).Background(CHeaderBg).Padding(3).AlignRight().Text(fmtDeltaVal(oc.DeltaUtilidadUf)).FontSize(8.5f).FontColor(CText);

                        // FILA FINAL: DELTA VENTA ADICIONAL
                        table.Cell().ColumnSpan(7).Background("#DCFCE7").Padding(5).AlignRight().Text("TOTAL VENTA NETO ADICIONAL:").FontSize(9).Bold().FontColor("#15803D");
                        // The last row shows the total sale delta that also appears in the summary
                        // box, in the same signed format.
                        table.Cell().ColumnSpan(2).Background("#DCFCE7").Padding(5).AlignRight().Text(fmtDeltaVal(oc.DeltaVentaUf)).FontSize(10.5f).Bold().FontColor("#15803D");
                    });

                    // Larger gap that separates the priced table from the signature area.
                    col.Item().PaddingTop(24);

                    // Firmas de aprobación
                    col.Item().Row(r =>
                    {
                        // Two bordered boxes of equal relative width with an 18-point gutter, each
                        // with a blank line for a handwritten signature. No names are filled in.
                        r.RelativeItem(1).Border(1f).BorderColor(CLine).Padding(10).Column(signBox =>
                        {
                            signBox.Item().AlignCenter().Text("POR EMPRESA CONTRATISTA").Bold().FontSize(8.5f).FontColor(CNavy);
                            signBox.Item().PaddingTop(32).LineHorizontal(1).LineColor(CLine);
                            signBox.Item().PaddingTop(4).Text("Nombre / Cargo:").FontSize(8).FontColor(CMuted);
                            signBox.Item().PaddingTop(2).Text("Firma y Timbre:").FontSize(8).FontColor(CMuted);
                            // The date is left as blanks for hand completion. The printed "20___"
                            // assumes a year that starts with 20.
                            signBox.Item().PaddingTop(2).Text("Fecha: _____ / _____ / 20___").FontSize(8).FontColor(CMuted);
                        });

                        r.ConstantItem(18);

                        r.RelativeItem(1).Border(1f).BorderColor(CLine).Padding(10).Column(signBox =>
                        {
                            signBox.Item().AlignCenter().Text("POR INSPECCIÓN TÉCNICA / MANDANTE").Bold().FontSize(8.5f).FontColor(CNavy);
                            signBox.Item().PaddingTop(32).LineHorizontal(1).LineColor(CLine);
                            signBox.Item().PaddingTop(4).Text("Nombre / Cargo:").FontSize(8).FontColor(CMuted);
                            signBox.Item().PaddingTop(2).Text("Firma de Aprobación:").FontSize(8).FontColor(CMuted);
                            signBox.Item().PaddingTop(2).Text("Fecha: _____ / _____ / 20___").FontSize(8).FontColor(CMuted);
                        });
                    });

                    // 3. ANEXO TÉCNICO: MATERIALES POR PARTIDA
                    var linesWithMats = oc.Lineas.Where(l => !l.EsTitulo && l.Materiales?.Count > 0).ToList();
                    // The annex, with its page break and headings, appears only when at least one
                    // line has materials. Otherwise the document ends with the signatures.
                    if (linesWithMats.Count > 0)
                    {
                        // Forces the annex to start on a new page, after the signature block.
                        col.Item().PageBreak();
                        col.Item().Text("2. ANEXO TÉCNICO: DESGLOSE DE CUBICACIÓN Y MATERIALES").FontSize(12).Bold().FontColor(CNavy);
                        col.Item().Text("Detalle de los recursos, insumos y cubicaciones unitarias que componen cada partida del adicional.")
                            .FontSize(8.5f).FontColor(CMuted);
                        col.Item().PaddingTop(8);

                        foreach (var linea in linesWithMats)
                        {
                            // A shaded banner names the line and its quantity delta. Each annex
                            // table below belongs to the banner just above it.
                            col.Item().PaddingTop(10).Background(CRowAlt).Border(1f).BorderColor(CLine).Padding(6).Row(pr =>
                            {
                                pr.RelativeItem(1).Text(t => {
                                    t.Span("Partida ").Bold().FontColor(CMuted);
                                    t.Span(linea.Item).Bold().FontColor(CNavy);
                                    t.Span(": ");
                                    t.Span(linea.DescripcionPartida).Bold().FontColor(CNavy);
                                });
                                pr.ConstantItem(160).AlignRight().Text(t => {
                                    t.Span("Δ Medición: ").FontColor(CMuted);
                                    // Shown with N2 and a bare sign, unlike the main table, which
                                    // uses N1 and an explicit plus for positives.
                                    t.Span($"{linea.CantidadAdicional:N2} {linea.Unidad}").Bold().FontColor(CBlue);
                                });
                            });

                            col.Item().Table(matTable =>
                            {
                                // Fixed widths add up to 350 points, leaving about 177 points for
                                // the description on portrait Letter. The table has six columns,
                                // and the subtotal row spans 5 + 1.
                                matTable.ColumnsDefinition(mcols =>
                                {
                                    mcols.ConstantColumn(85);   // CÓDIGO
                                    mcols.RelativeColumn(3.5f); // DESCRIPCIÓN
                                    mcols.ConstantColumn(35);   // UD
                                    mcols.ConstantColumn(60);   // CANTIDAD
                                    mcols.ConstantColumn(80);   // P.U. COSTO
                                    mcols.ConstantColumn(90);   // TOTAL COSTO
                                });

                                matTable.Header(mh =>
                                {
                                    mh.Cell().Background(CBlue).Padding(3).Text("CÓDIGO").FontSize(7.5f).Bold().FontColor(Colors.White);
                                    mh.Cell().Background(CBlue).Padding(3).Text("DESCRIPCIÓN RECURSO / MATERIAL").FontSize(7.5f).Bold().FontColor(Colors.White);
                                    mh.Cell().Background(CBlue).Padding(3).AlignCenter().Text("UD").FontSize(7.5f).Bold().FontColor(Colors.White);
                                    mh.Cell().Background(CBlue).Padding(3).AlignRight().Text("CANTIDAD").FontSize(7.5f).Bold().FontColor(Colors.White);
                                    mh.Cell().Background(CBlue).Padding(3).AlignRight().Text("P.U. COSTO").FontSize(7.5f).Bold().FontColor(Colors.White);
                                    mh.Cell().Background(CBlue).Padding(3).AlignRight().Text("TOTAL COSTO").FontSize(7.5f).Bold().FontColor(Colors.White);
                                });

                                // The stripe counter restarts for each line's table, so every
                                // materials table starts with a white row.
                                int mi = 0;
                                // The null-forgiving operator is backed by the linesWithMats
                                // filter, which admitted only lines whose Materiales is non-null
                                // and non-empty.
                                foreach (var mat in linea.Materiales!)
                                {
                                    string mbg = (mi % 2 == 0) ? Colors.White : CRowAlt;
                                    mi++;
                                    matTable.Cell().Background(mbg).Padding(2.5f).Text(mat.Codigo).FontSize(7.5f);
                                    matTable.Cell().Background(mbg).Padding(2.5f).Text(mat.Descripcion).FontSize(7.5f);
                                    matTable.Cell().Background(mbg).Padding(2.5f).AlignCenter().Text(mat.Unidad).FontSize(7.5f);
                                    matTable.Cell().Background(mbg).Padding(2.5f).AlignRight().Text(mat.Cantidad.ToString("N2")).FontSize(7.5f);
                                    // Unit and total costs use the unsigned formatter, so cost
                                    // figures never get a plus sign.
                                    matTable.Cell().Background(mbg).Padding(2.5f).AlignRight().Text(fmtVal(mat.UfUnit)).FontSize(7.5f);
                                    matTable.Cell().Background(mbg).Padding(2.5f).AlignRight().Text(fmtVal(mat.UfTotal)).FontSize(7.5f).Bold();
                                }

                                // Subtotal costo materiales
                                var sumMatCost = linea.Materiales.Sum(m => m.UfTotal);
                                matTable.Cell().ColumnSpan(5).Background(CHeaderBg).Padding(3).AlignRight()
                                    .Text("SUBTOTAL MATERIALES PARTIDA:").FontSize(7.5f).Bold().FontColor(CNavy);
                                
                                // USAMOS EL FORMATEADOR DUAL CLP/UF SEGÚN LA PREFERENCIA DE MONEDA ACTIVADA
                                matTable.Cell().Background(CHeaderBg).Padding(3).AlignRight()
                                    .Text(fmtVal(sumMatCost)).FontSize(8).Bold().FontColor(CNavy);
                            });

                            // Spacer so consecutive line banners do not touch the table before
                            // them.
                            col.Item().PaddingTop(6);
                        }
                    }
                });

                // ── PIE DE PÁGINA CORPORATIVO ──
                page.Footer().Height(20).Row(row =>
                {
                    // The footer has a fixed 20-point height and sits on every page. Longer text
                    // here could overflow it.
                    row.RelativeItem().Text(t => 
                    {
                        t.Span("MileTo · Sistema de Presupuestos & Control de Obras")
                            .FontSize(7.5f).FontColor(CMuted);
                    });
                    row.ConstantItem(120).AlignRight().Text(t => 
                    {
                        // QuestPDF fills in the current page and the total page count when the
                        // file is generated, so the "n / total" text stays correct as the content
                        // grows.
                        t.CurrentPageNumber().FontSize(8).FontColor(CMuted);
                        t.Span(" / ").FontSize(8).FontColor(CMuted);
                        t.TotalPages().FontSize(8).FontColor(CMuted);
                    });
                });
            });
        })
        .GeneratePdf(filePath);
    }

    // ─────────────────────────────────────────────────────────────
    //  EXPORTACIÓN DE PLANILLA GENERAL DE ADICIONALES DEL PROYECTO
    // ─────────────────────────────────────────────────────────────
    public static void ExportList(
        IReadOnlyList<ChangeOrderRow> orders,
        ProjectInfoRow project,
        decimal originalContractUf,
        bool muestraUf,
        decimal ufRate,
        string filePath)
    {
        // 1. Formateador interno que respeta estrictamente las preferencias del usuario (UF vs Pesos)
        string fmtVal(decimal ufAmount)
        {
            // Same formatter logic as in Export, duplicated inside this method, so a change to one
            // must be copied to the other to keep both documents consistent.
            if (muestraUf)
            {
                return $"{ufAmount:N3} UF";
            }
            decimal clp = Math.Round(ufAmount * ufRate, 0, MidpointRounding.AwayFromZero);
            return $"$ {clp:N0}";
        }

        // Signed variant used for order deltas and accumulated totals. It rounds after the
        // UF-to-peso conversion and prints zero with no sign.
        string fmtDeltaVal(decimal ufAmount)
        {
            if (muestraUf)
            {
                return $"{ufAmount:+0.000;-0.000;0.000} UF";
            }
            decimal clp = Math.Round(ufAmount * ufRate, 0, MidpointRounding.AwayFromZero);
            return clp > 0 ? $"+$ {clp:N0}" : clp < 0 ? $"- $ {Math.Abs(clp):N0}" : "$ 0";
        }

        // Same setup call as in Export, made before any document is described.
        QuestPdfBootstrap.EnsureCommunityLicense();

        // Status matching is exact and case-sensitive. Only "Aprobado" counts toward the approved
        // total.
        decimal totalAprobadoUf = orders.Where(x => x.Estado == "Aprobado").Sum(x => x.DeltaVentaUf);
        // "Borrador" and "En revisión" count as in progress. "Rechazado" and any other status are
        // left out of both this total and the approved total.
        decimal totalTramiteUf = orders.Where(x => x.Estado == "Borrador" || x.Estado == "En revisión").Sum(x => x.DeltaVentaUf);
        // The projection adds only approved deltas to the original contract. For example, an
        // original of 1000 UF with approved deltas of 50 and -10 projects 1040 UF, whatever is
        // still in progress.
        decimal totalProyectadoUf = originalContractUf + totalAprobadoUf;

        Document.Create(container =>
        {
            container.Page(page =>
            {
                // Landscape Letter gives about 707 usable points across, which the ten-column
                // table needs.
                page.Size(PageSizes.Letter.Landscape());
                page.Margin(1.5f, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(9).FontColor(CText));

                // ── CABECERA CORPORATIVA ──
                page.Header().Column(header =>
                {
                    header.Item().Row(row =>
                    {
                        row.RelativeItem(1).Column(titleCol =>
                        {
                            titleCol.Item().Text("MILETO")
                                .FontSize(14).Bold().FontColor(CNavy);
                            titleCol.Item().Text("PLANILLA DE CONTROL GENERAL DE ADICIONALES Y AUMENTOS DE CONTRATO")
                                .FontSize(8.5f).Bold().FontColor(CBlue);
                        });

                        row.ConstantItem(220).AlignRight().Column(metaCol =>
                        {
                            metaCol.Item().Text($"Proyecto: {project.Nombre ?? "Sin nombre"}")
                                .FontSize(9.5f).Bold().FontColor(CNavy);
                            // The issue date is the local clock at the moment of generation, not a
                            // date taken from any order.
                            metaCol.Item().Text($"Fecha emisión: {DateTime.Now:dd/MM/yyyy}")
                                .FontSize(8.5f).FontColor(CMuted);
                            // Counts every order passed in, whatever its status.
                            metaCol.Item().Text($"Total Adicionales: {orders.Count}")
                                .FontSize(8.5f).FontColor(CText);
                        });
                    });
                    header.Item().PaddingTop(6).PaddingBottom(10).LineHorizontal(1.5f).LineColor(CNavy);
                });

                // ── CONTENIDO PLANILLA ──
                page.Content().Column(col =>
                {
                    // 1. Mini Cuadros de Resumen Financiero
                    col.Item().Row(row =>
                    {
                        row.RelativeItem(1).Border(1f).BorderColor(CLine).Background(CHeaderBg).Padding(8).Column(box =>
                        {
                            box.Item().Text("CONTRATO ORIGINAL").FontSize(7.5f).Bold().FontColor(CMuted);
                            box.Item().PaddingTop(2).Text(fmtVal(originalContractUf)).FontSize(11).Bold().FontColor(CNavy);
                        });

                        row.ConstantItem(8);

                        // These boxes use the signed formatter because they show net changes. The
                        // original contract and the projected total use the unsigned one.
                        row.RelativeItem(1).Border(1f).BorderColor("#15803D").Background("#F0FDF4").Padding(8).Column(box =>
                        {
                            box.Item().Text("APROBADOS MANDANTE").FontSize(7.5f).Bold().FontColor("#15803D");
                            box.Item().PaddingTop(2).Text(fmtDeltaVal(totalAprobadoUf)).FontSize(11).Bold().FontColor("#15803D");
                        });

                        row.ConstantItem(8);

                        row.RelativeItem(1).Border(1f).BorderColor("#B45309").Background("#FEF3C7").Padding(8).Column(box =>
                        {
                            box.Item().Text("EN TRÁMITE / ITO").FontSize(7.5f).Bold().FontColor("#B45309");
                            box.Item().PaddingTop(2).Text(fmtDeltaVal(totalTramiteUf)).FontSize(11).Bold().FontColor("#B45309");
                        });

                        row.ConstantItem(8);

                        row.RelativeItem(1).Border(1.5f).BorderColor(CNavy).Background(CRowAlt).Padding(8).Column(box =>
                        {
                            box.Item().Text("TOTAL OBRA PROYECTADO").FontSize(7.5f).Bold().FontColor(CNavy);
                            box.Item().PaddingTop(2).Text(fmtVal(totalProyectadoUf)).FontSize(11.5f).Bold().FontColor(CNavy);
                        });
                    });

                    col.Item().PaddingTop(14);

                    // 2. Cuadro Consolidado de Adicionales (Encabezados Cuadrados tipo Excel)
                    col.Item().Table(table =>
                    {
                        // Fixed columns take 585 points. The roughly 122 points left are split
                        // 3.5:2, so the title gets about 78 points and the note about 44. The ten
                        // columns match the ten cells added for each order and the 7 + 1 + 1 + 1
                        // footer.
                        table.ColumnsDefinition(cols =>
                        {
                            cols.ConstantColumn(30);   // #
                            cols.ConstantColumn(65);   // N° OC
                            cols.RelativeColumn(3.5f); // TÍTULO
                            cols.ConstantColumn(80);   // ESTADO
                            cols.ConstantColumn(60);   // PARTIDAS
                            cols.ConstantColumn(75);   // FECHA
                            cols.ConstantColumn(90);   // CREADO POR
                            cols.ConstantColumn(90);   // COSTO
                            cols.ConstantColumn(95);   // VENTA
                            cols.RelativeColumn(2);    // NOTA
                        });

                        table.Header(h =>
                        {
                            h.Cell().Background(CNavy).Padding(4).AlignCenter().Text("#").FontSize(8).Bold().FontColor(Colors.White);
                            h.Cell().Background(CNavy).Padding(4).AlignCenter().Text("N° OC").FontSize(8).Bold().FontColor(Colors.White);
                            h.Cell().Background(CNavy).Padding(4).Text("TÍTULO DEL ADICIONAL").FontSize(8).Bold().FontColor(Colors.White);
                            h.Cell().Background(CNavy).Padding(4).AlignCenter().Text("ESTADO").FontSize(8).Bold().FontColor(Colors.White);
                            h.Cell().Background(CNavy).Padding(4).AlignCenter().Text("PARTIDAS").FontSize(8).Bold().FontColor(Colors.White);
                            h.Cell().Background(CNavy).Padding(4).AlignCenter().Text("FECHA").FontSize(8).Bold().FontColor(Colors.White);
                            h.Cell().Background(CNavy).Padding(4).Text("CREADO POR").FontSize(8).Bold().FontColor(Colors.White);
                            h.Cell().Background(CNavy).Padding(4).AlignRight().Text("COSTO DIRECTO").FontSize(8).Bold().FontColor(Colors.White);
                            h.Cell().Background(CNavy).Padding(4).AlignRight().Text("VENTA NETA").FontSize(8).Bold().FontColor(Colors.White);
                            h.Cell().Background(CNavy).Padding(4).Text("NOTA").FontSize(8).Bold().FontColor(Colors.White);
                        });

                        // roit serves as both the visible row number and the stripe key. Because
                        // it starts at 1, the first order row gets the alternate background,
                        // unlike the first data row in Export.
                        int roit = 1;
                        foreach (var o in orders)
                        {
                            string ot = (roit % 2 == 0) ? Colors.White : CRowAlt;
                            table.Cell().Background(ot).Padding(3).AlignCenter().Text(roit.ToString()).FontSize(8);
                            table.Cell().Background(ot).Padding(3).AlignCenter().Text(o.Numero).FontSize(8.5f).Bold();
                            table.Cell().Background(ot).Padding(3).Text(o.Titulo).FontSize(8.5f);
                            table.Cell().Background(ot).Padding(3).AlignCenter().Text(o.Estado).FontSize(7.5f).Bold()
                                .FontColor(o.Estado == "Aprobado" ? "#15803D" : o.Estado == "Rechazado" ? "#B91C1C" : o.Estado == "En revisión" ? "#B45309" : "#475569");
                            // Counts every entry in Lineas, including title rows, so the count can
                            // be higher than the number of priced lines.
                            table.Cell().Background(ot).Padding(3).AlignCenter().Text($"{o.Lineas.Count} part.").FontSize(8);
                            table.Cell().Background(ot).Padding(3).AlignCenter().Text(o.FechaCreacion.ToString("dd/MM/yyyy")).FontSize(8);
                            // CreadoPor is printed raw here, without the fallback chain used in
                            // Export.
                            table.Cell().Background(ot).Padding(3).Text(o.CreadoPor).FontSize(8);
                            
                            // USAMOS EL FORMATEADOR DUAL CLP/UF SEGÚN LA PREFERENCIA DE MONEDA ACTIVADA
                            table.Cell().Background(ot).Padding(3).AlignRight().Text(fmtDeltaVal(o.DeltaCostoUf)).FontSize(8);
                            table.Cell().Background(ot).Padding(3).AlignRight().Text(fmtDeltaVal(o.DeltaVentaUf)).FontSize(8.5f).Bold();
                            table.Cell().Background(ot).Padding(3).Text(o.Nota).FontSize(7.5f).FontColor(CMuted);
                            // Incremented after the cells are added, so the row number and the
                            // stripe stay in step with the order's position.
                            roit++;
                        }

                        // Totales en footer
                        decimal gTotalCost = orders.Sum(x => x.DeltaCostoUf);
                        decimal gTotalVenta = orders.Sum(x => x.DeltaVentaUf);

                        table.Cell().ColumnSpan(7).Background(CHeaderBg).Padding(5).AlignRight()
                            .Text("TOTALES ACUMULADOS DE ADICIONALES:").FontSize(8.5f).Bold().FontColor(CNavy);
                        // The cost and sale totals fill columns 8 and 9, below the matching
                        // per-order columns.
                        table.Cell().Background(CHeaderBg).Padding(5).AlignRight().Text(fmtDeltaVal(gTotalCost))
                            .FontSize(9).Bold().FontColor(CNavy);
                        table.Cell().Background("#DCFCE7").Padding(5).AlignRight().Text(fmtDeltaVal(gTotalVenta))
                            .FontSize(9.5f).Bold().FontColor("#15803D");
                        // An empty cell fills the tenth (note) column so that the footer row is
                        // complete and keeps its shaded background.
                        table.Cell().Background(CHeaderBg).Padding(5).Text("");
                    });
                });

                // ── PIE DE PÁGINA CORPORATIVO ──
                page.Footer().Height(20).Row(row =>
                {
                    row.RelativeItem().Text(t => 
                    {
                        t.Span("MileTo · Planilla General de Adicionales")
                            .FontSize(7.5f).FontColor(CMuted);
                    });
                    // The page counter uses the same setup as in Export. Both parts are resolved
                    // when the file is generated, not while the layout is being described.
                    row.ConstantItem(120).AlignRight().Text(t => 
                    {
                        t.CurrentPageNumber().FontSize(8).FontColor(CMuted);
                        t.Span(" / ").FontSize(8).FontColor(CMuted);
                        t.TotalPages().FontSize(8).FontColor(CMuted);
                    });
                });
            });
        })
        .GeneratePdf(filePath);
    }
}
