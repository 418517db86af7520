/*
 * Builds a Letter-size PDF report of material quantities for common services with QuestPDF and
 * writes it to the given path. Export first resolves the header text, then asks CubicacionSCEngine
 * for four aggregates before any layout is described: the project total, per-board groups,
 * per-floor groups and fixtures per zone. The layout lambdas only read those precomputed lists. A
 * single page template repeats its header and footer on every page. Its content column flows
 * across pages, and forced page breaks split it into four numbered sections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

public static class CubicacionScPdfExporter
{
    /// <summary>
    /// Expects non-null projectInfo, cuadros and zonas. Null text fields on projectInfo are
    /// tolerated and replaced by a placeholder. The same config and zonas are passed to the engine
    /// so the total, per-board and per-floor figures are computed consistently.
    /// </summary>
    public static void Export(
        ProjectInfoRow projectInfo,
        IReadOnlyList<CuadroCargaSCRow> cuadros,
        IReadOnlyList<ZonaProyecto> zonas,
        CubicacionScConfig config,
        string path)
    {
        // QuestPDF will not generate a document until a license type is chosen. This is a
        // process-wide static setting, so it is simply reassigned on every call.
        QuestPDF.Settings.License = LicenseType.Community;

        // Each null project field becomes "S/I", so every metadata span always receives text.
        var clientName = projectInfo.Cliente ?? "S/I";
        var projName = projectInfo.Nombre ?? "S/I";
        var estimador = projectInfo.UsuarioNombre ?? "S/I";
        // Uses the local clock at export time. The "/" in a custom format is replaced by the
        // current culture's date separator, so the result is not guaranteed to contain slashes.
        var dateStr = DateTime.Now.ToString("dd/MM/yyyy");

        // Compute Aggregates
        var totalMateriales = CubicacionSCEngine.AggregateTotal(cuadros, config);
        // Per-board groups feed section 2. Groups with no materials are skipped there rather than
        // here.
        var porTablero = CubicacionSCEngine.AggregatePorTablero(cuadros, config);
        // Per-floor grouping needs zonas in addition to the boards and config.
        var porPiso = CubicacionSCEngine.AggregateMaterialesPorPiso(cuadros, config, zonas);
        // Despite the variable name, each entry is a zone group with ZonaNombre and Artefactos,
        // and section 4 renders it per zone.
        var artefactosPorPiso = CubicacionSCEngine.AggregateArtefactosPorZona(cuadros, zonas);

        // The lambdas below only describe the layout. QuestPDF runs them and paginates when
        // GeneratePdf(path) is called at the end of the chain.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.Letter);
                page.Margin(1.5f, Unit.Centimetre);
                page.PageColor(Colors.White);
                // Every text element inherits Arial 9 in dark grey unless it overrides size or
                // colour, so most cells below set only their own font size.
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(9).FontColor(Colors.Grey.Darken4));

                // HEADER
                page.Header().Column(column =>
                {
                    column.Item().Row(row =>
                    {
                        row.RelativeItem().Column(titleCol =>
                        {
                            titleCol.Item().Text("MileTo").FontSize(15).Bold().FontColor("#0B2447");
                            titleCol.Item().Text("CUBICACIÓN DE SERVICIOS COMUNES (C.SC)").FontSize(9).Bold().FontColor("#19376D");
                        });

                        // The right block has a fixed width of 150 points. The title column, as a
                        // RelativeItem, takes all the remaining width.
                        row.ConstantItem(150).AlignRight().Column(metaCol =>
                        {
                            metaCol.Item().Text("INFORME DE MATERIALES").FontSize(8).Bold().FontColor("#0B2447");
                            metaCol.Item().Text($"Fecha: {dateStr}").FontSize(8).FontColor(Colors.Grey.Medium);
                        });
                    });

                    // The horizontal rule belongs to the header, so it repeats under the title on
                    // every page.
                    column.Item().PaddingTop(6).PaddingBottom(10).LineHorizontal(1).LineColor("#19376D");
                });

                // CONTENT
                page.Content().Column(column =>
                {
                    // Project Metadata Summary
                    column.Item().Background("#F9FAFB").Padding(10).Column(c =>
                    {
                        c.Item().Row(r =>
                        {
                            // Relative weights of 1.2 and 0.8 split the row 60% / 40%. Both
                            // metadata rows use the same weights so the labels line up vertically.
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
                                t.Span("Tableros: ").Bold();
                                // Counts every entry in cuadros, including boards that are later
                                // skipped in section 2 because they have no materials.
                                t.Span(cuadros.Count.ToString());
                            });
                        });
                    });

                    // SECTION 1: GENERAL SUMMARY
                    column.Item().PaddingTop(14);
                    column.Item().Text("1. RESUMEN GENERAL DE MATERIALES").FontSize(11).Bold().FontColor("#0B2447");
                    column.Item().PaddingTop(4).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // Weights 7:2:2 give the description about 64% of the width (7 of 11)
                            // and about 18% each to quantity and unit. The same split is reused in
                            // sections 2 and 3.
                            columns.RelativeColumn(7);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(2);
                        });

                        // Header cells of a QuestPDF table are repeated at the top of each page
                        // the table spills onto.
                        table.Header(header =>
                        {
                            header.Cell().Background("#0B2447").Padding(4).Text("Descripción de Material").Bold().FontSize(8.5f).FontColor(Colors.White);
                            header.Cell().Background("#0B2447").Padding(4).Text("Cantidad").Bold().FontSize(8.5f).FontColor(Colors.White).AlignRight();
                            header.Cell().Background("#0B2447").Padding(4).Text("Unidad").Bold().FontSize(8.5f).FontColor(Colors.White).AlignCenter();
                        });

                        // Row index for zebra striping: even rows are white and odd rows light
                        // grey, so the first row is white, the second grey and so on.
                        var totalCount = 0;
                        foreach (var mat in totalMateriales.Materiales)
                        {
                            var bg = totalCount % 2 == 0 ? "#FFFFFF" : "#F9FAFB";
                            totalCount++;

                            table.Cell().Background(bg).Padding(4).Text(mat.Nombre).FontSize(8.5f);
                            // "N0" shows no decimals and uses the current culture's group
                            // separator. A fractional value such as 1234.6 would print as "1,235"
                            // under a culture that uses a comma separator.
                            table.Cell().Background(bg).Padding(4).Text(mat.Cantidad.ToString("N0")).FontSize(8.5f).AlignRight();
                            table.Cell().Background(bg).Padding(4).Text(mat.Unidad).FontSize(8.5f).AlignCenter();
                        }
                    });

                    // Forces section 2 to start on a fresh page, whatever length the summary table
                    // has.
                    column.Item().PageBreak();

                    // SECTION 2: BY BOARD
                    column.Item().Text("2. DESGLOSE DE MATERIALES POR TABLERO").FontSize(11).Bold().FontColor("#0B2447");
                    column.Item().PaddingTop(4);

                    foreach (var tabGroup in porTablero)
                    {
                        // Boards with an empty material list produce no heading, detail line or
                        // table.
                        if (tabGroup.Materiales.Count == 0) continue;

                        column.Item().PaddingTop(8).Text(tabGroup.Nombre.ToUpper()).FontSize(9.5f).Bold().FontColor("#19376D");
                        // "N1" prints one decimal, so a conduit length of 12.34 appears as "12.3
                        // m". The values are not altered, only formatted.
                        column.Item().Text($"Detalle: {tabGroup.Detalle} (Canalización: {tabGroup.TuberiaMl:N1} m, Conductor: {tabGroup.ConductorMl:N1} m)").FontSize(8).FontColor(Colors.Grey.Darken2).Italic();

                        column.Item().PaddingTop(4).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(7);
                                columns.RelativeColumn(2);
                                columns.RelativeColumn(2);
                            });

                            table.Header(header =>
                            {
                                header.Cell().Background("#19376D").Padding(3).Text("Descripción").Bold().FontSize(8).FontColor(Colors.White);
                                header.Cell().Background("#19376D").Padding(3).Text("Cantidad").Bold().FontSize(8).FontColor(Colors.White).AlignRight();
                                header.Cell().Background("#19376D").Padding(3).Text("Unidad").Bold().FontSize(8).FontColor(Colors.White).AlignCenter();
                            });

                            // The stripe counter is declared inside each table, so every board's
                            // table starts with a white row.
                            var count = 0;
                            foreach (var mat in tabGroup.Materiales)
                            {
                                var bg = count % 2 == 0 ? "#FFFFFF" : "#F9FAFB";
                                count++;
                                table.Cell().Background(bg).Padding(3).Text(mat.Nombre).FontSize(8);
                                table.Cell().Background(bg).Padding(3).Text(mat.Cantidad.ToString("N0")).FontSize(8).AlignRight();
                                table.Cell().Background(bg).Padding(3).Text(mat.Unidad).FontSize(8).AlignCenter();
                            }
                        });
                        // Adds bottom spacing so consecutive board tables do not touch.
                        column.Item().PaddingBottom(8);
                    }

                    // Section 3 always begins on a new page.
                    column.Item().PageBreak();

                    // SECTION 3: BY FLOOR
                    column.Item().Text("3. DESGLOSE DE MATERIALES POR PISO").FontSize(11).Bold().FontColor("#0B2447");
                    column.Item().PaddingTop(4);

                    foreach (var floorGroup in porPiso)
                    {
                        // As with boards, floors without materials are omitted entirely.
                        if (floorGroup.Materiales.Count == 0) continue;

                        column.Item().PaddingTop(8).Text(floorGroup.Nombre.ToUpper()).FontSize(9.5f).Bold().FontColor("#19376D");
                        column.Item().Text($"Detalle: {floorGroup.Detalle} (Canalización: {floorGroup.TuberiaMl:N1} m, Conductor: {floorGroup.ConductorMl:N1} m)").FontSize(8).FontColor(Colors.Grey.Darken2).Italic();

                        column.Item().PaddingTop(4).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(7);
                                columns.RelativeColumn(2);
                                columns.RelativeColumn(2);
                            });

                            table.Header(header =>
                            {
                                // A slate header colour visually separates floor tables from the
                                // navy board tables, even though their columns are identical.
                                header.Cell().Background("#475569").Padding(3).Text("Descripción").Bold().FontSize(8).FontColor(Colors.White);
                                header.Cell().Background("#475569").Padding(3).Text("Cantidad").Bold().FontSize(8).FontColor(Colors.White).AlignRight();
                                header.Cell().Background("#475569").Padding(3).Text("Unidad").Bold().FontSize(8).FontColor(Colors.White).AlignCenter();
                            });

                            var count = 0;
                            foreach (var mat in floorGroup.Materiales)
                            {
                                var bg = count % 2 == 0 ? "#FFFFFF" : "#F9FAFB";
                                count++;
                                table.Cell().Background(bg).Padding(3).Text(mat.Nombre).FontSize(8);
                                table.Cell().Background(bg).Padding(3).Text(mat.Cantidad.ToString("N0")).FontSize(8).AlignRight();
                                table.Cell().Background(bg).Padding(3).Text(mat.Unidad).FontSize(8).AlignCenter();
                            }
                        });
                        column.Item().PaddingBottom(8);
                    }

                    // Section 4 always begins on a new page.
                    column.Item().PageBreak();

                    // SECTION 4: ARTEFACTOS POR ZONA
                    column.Item().Text("4. REGISTRO DE ARTEFACTOS POR ZONA DE PROYECTO").FontSize(11).Bold().FontColor("#0B2447");
                    column.Item().PaddingTop(4).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // The 5:4:2 weights give the zone name and the fixture name most of
                            // the width; the quantity column stays narrow.
                            columns.RelativeColumn(5);
                            columns.RelativeColumn(4);
                            columns.RelativeColumn(2);
                        });

                        table.Header(header =>
                        {
                            header.Cell().Background("#0B2447").Padding(4).Text("Zona / Recinto").Bold().FontSize(8.5f).FontColor(Colors.White);
                            header.Cell().Background("#0B2447").Padding(4).Text("Artefacto").Bold().FontSize(8.5f).FontColor(Colors.White);
                            header.Cell().Background("#0B2447").Padding(4).Text("Cantidad").Bold().FontSize(8.5f).FontColor(Colors.White).AlignRight();
                        });

                        // Unlike sections 2 and 3, one counter spans all zones, so striping
                        // continues across zone boundaries. For example, if the first zone has 3
                        // fixtures (indices 0–2), the next zone's first row is index 3 and is
                        // grey.
                        var count = 0;
                        foreach (var zone in artefactosPorPiso)
                        {
                            // Zones without fixtures add no rows, so their names never appear in
                            // the table.
                            if (zone.Artefactos.Count == 0) continue;

                            // The zone name is printed only on the zone's first row, so each zone
                            // reads as a block.
                            bool firstRow = true;
                            foreach (var art in zone.Artefactos)
                            {
                                var bg = count % 2 == 0 ? "#FFFFFF" : "#F9FAFB";
                                count++;

                                if (firstRow)
                                {
                                    table.Cell().Background(bg).Padding(4).Text(zone.ZonaNombre).FontSize(8.5f).Bold();
                                    firstRow = false;
                                }
                                else
                                {
                                    // Table cells fill left to right, three per row. This empty
                                    // cell keeps the fixture name and quantity in their own
                                    // columns on follow-up rows; leaving it out would shift every
                                    // later cell by one column.
                                    table.Cell().Background(bg).Padding(4).Text("").FontSize(8.5f);
                                }

                                table.Cell().Background(bg).Padding(4).Text(art.Nombre).FontSize(8.5f);
                                // "N0" formatting applies here as in the material tables.
                                table.Cell().Background(bg).Padding(4).Text(art.Cantidad.ToString("N0")).FontSize(8.5f).AlignRight();
                            }
                        }
                    });
                });

                // FOOTER
                page.Footer().Row(row =>
                {
                    row.RelativeItem().Text("MileTo - Cubicaciones Servicios Comunes").FontSize(8).FontColor(Colors.Grey.Medium);
                    // Page numbering is aligned right, sharing the row equally with the left-hand
                    // caption.
                    row.RelativeItem().AlignRight().Text(x =>
                    {
                        x.Span("Página ").FontSize(8).FontColor(Colors.Grey.Medium);
                        // QuestPDF fills the current page number and the total page count only
                        // during rendering, so the footer stays correct however many pages the
                        // content takes.
                        x.CurrentPageNumber().FontSize(8).FontColor(Colors.Grey.Medium);
                        x.Span(" de ").FontSize(8).FontColor(Colors.Grey.Medium);
                        x.TotalPages().FontSize(8).FontColor(Colors.Grey.Medium);
                    });
                });
            });
        }).GeneratePdf(path);
    }
}
