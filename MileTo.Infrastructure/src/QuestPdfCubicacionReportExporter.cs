/*
 * Builds a three-section A4 cubicación report with QuestPDF and writes it to the given path.
 * Export checks its inputs, then resolves the theme colours, company name and logo, and groups the
 * cubicación rows by item id. Those groups feed the cover KPIs, the per-partida detail tables and
 * the area summary. Every money value enters formatting in UF and is printed either as a bare UF
 * number or through the injected currency conversion service, depending on ctx.MuestraUf. The
 * static helpers draw header cells, label/value pairs, KPI boxes and the running header and
 * footer, sharing only the colour strings passed to them and the two row-background constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MileTo.Infrastructure;

public sealed class QuestPdfCubicacionReportExporter : ICubicacionReportPdfExporter
{
    /// <summary>
    /// Formats every non-UF amount. The constructor rejects null, so the formatting lambdas in
    /// Export can call it without a check.
    /// </summary>
    private readonly ICurrencyConversionService currencyConversion;

    // Paleta corporativa premium Tormetor
    private const string CRowAlt = "#F8FAFC";
    /// <summary>
    /// Alternates with CRowAlt to stripe table rows, and is also the text colour of every table
    /// header cell.
    /// </summary>
    private const string CWhite = "#FFFFFF";

    /// <summary>
    /// Throws ArgumentNullException right away, so a missing conversion service fails at
    /// construction and not partway through rendering a PDF.
    /// </summary>
    public QuestPdfCubicacionReportExporter(ICurrencyConversionService currencyConversion)
    {
        this.currencyConversion = currencyConversion ?? throw new ArgumentNullException(nameof(currencyConversion));
    }

    /// <summary>
    /// Throws ArgumentNullException for a null ctx and ArgumentException for a null or whitespace
    /// path. It then builds the whole document in memory and writes it to path in the single
    /// GeneratePdf call at the end.
    /// </summary>
    public void Export(ExportProjectContext ctx, string path)
    {
        if (ctx == null)
        {
            throw new ArgumentNullException(nameof(ctx));
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Ruta vacía.", nameof(path));
        }

        // The target folder has to exist before GeneratePdf writes the file at the end of the
        // method.
        ExportPaths.EnsureFolderOf(path);
        // Called before Document.Create, so it runs before any QuestPDF document is composed or
        // generated.
        QuestPdfBootstrap.EnsureCommunityLicense();

        // All numbers and dates use es-CL formatting: "." groups thousands and "," marks decimals,
        // so 1234.5 prints as "1.234,5" through Fmt3.
        var cultureES = CultureInfo.GetCultureInfo("es-CL");
        bool muestraUf = ctx.MuestraUf;
        var theme = ctx.CorporateTheme;
        // A null theme or a disabled theme both give false. That is why the null-forgiving theme!
        // accesses below are only reached when the theme exists.
        var useTheme = theme?.Enabled == true;

        // Theme colours are used only when the theme is enabled and the hex value is non-blank.
        // They are trimmed but not otherwise checked; otherwise the fixed defaults apply.
        string resolvedPrimary = useTheme && !string.IsNullOrWhiteSpace(theme!.PrimaryHex) ? theme.PrimaryHex.Trim() : "#0B2442";
        string resolvedAccent = useTheme && !string.IsNullOrWhiteSpace(theme!.AccentHex) ? theme.AccentHex.Trim() : "#1565C0";

        // Primary colour for titles, rules, header fills and totals; accent colour for small
        // captions and KPI titles.
        string cNavy = resolvedPrimary;
        string cBlue = resolvedAccent;
        string cLight = "#F0F5FB";
        string cText = "#0F172A";
        string cMuted = "#64748B";
        string cLine = "#CBD5E1";

        // The name from the offer settings wins over the theme name. "MILETO" is used only when
        // both are blank or the theme is disabled.
        string companyName = !string.IsNullOrWhiteSpace(ctx.OfferSettings.CompanyName) ? ctx.OfferSettings.CompanyName : useTheme && !string.IsNullOrWhiteSpace(theme!.CompanyName) ? theme.CompanyName! : "MILETO";
        
        // Offer-settings logo wins if its file exists on disk. Next is the theme logo, only when
        // the theme is enabled and that file exists. Otherwise null, and the cover shows the
        // company name instead. The bytes are read once here and reused by the image.
        string? resolvedLogoPath = !string.IsNullOrWhiteSpace(ctx.OfferSettings.LogoPath) && File.Exists(ctx.OfferSettings.LogoPath) ? ctx.OfferSettings.LogoPath : useTheme && !string.IsNullOrWhiteSpace(theme!.LogoPath) && File.Exists(theme.LogoPath) ? theme.LogoPath : null;
        byte[]? logoBytes = resolvedLogoPath != null ? File.ReadAllBytes(resolvedLogoPath) : null;

        // Keeps rows that have an item id and either a code or a non-zero quantity. Grouping is
        // case-insensitive, so rows tagged "a1" and "A1" fall into one group keyed by the first
        // spelling seen.
        var rowsByItem = ctx.Cubicacion .Where(x => !string.IsNullOrWhiteSpace(x.ItemId) && (!string.IsNullOrWhiteSpace(x.Codigo) || x.Cantidad != 0)) .GroupBy(x => x.ItemId!, StringComparer.OrdinalIgnoreCase) .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        // Non-title itemizado entries that have at least one kept row. They stay in itemizado
        // order, which is the order the detail sections are printed in.
        var partidasConCubicacion = ctx.Itemizado.Where(x => !x.EsTitulo && rowsByItem.ContainsKey(x.Id)).ToList();

        // Both totals come from every group in rowsByItem. A group whose item id has no matching
        // itemizado entry still counts here, even though it gets no detail section.
        decimal totalGeneralUf = rowsByItem.Values.SelectMany(v => v).Sum(x => x.UfTotal);
        int totalLineas = rowsByItem.Values.Sum(v => v.Count);

        // FormatLargeClp always shows three decimals (2.5 → "2,500"). Fmt3 shows up to three and
        // drops trailing zeros (2.5 → "2,5", 3 → "3").
        string FormatLargeClp(decimal v) => v.ToString("#,##0.000", cultureES);
        string Fmt3(decimal v) => v.ToString("#,##0.###", cultureES);

        // Passes the UF amount, the currency label and the project's UF and USD rates to the
        // conversion service, which produces the final text.
        string TextWithUf(decimal uf) => currencyConversion.FormatMoneyFromUf(uf, ctx.CurrencyLabel, ctx.Project.ValorUfClp, ctx.Project.TipoCambioUsdClp);
        // In UF mode this prints the raw UF value with three decimals, and some callers add a "UF
        // " prefix. Otherwise it prints the converted currency text.
        string MoneyWithDualCurrency(decimal uf) => muestraUf ? FormatLargeClp(uf) : TextWithUf(uf);

        // Declares three page sets. Each can flow onto several physical pages when its content
        // overflows; the detail section usually does.
        Document.Create(composer =>
        {
            // PÁGINA 1: Portada y Resumen
            composer.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(36);
                page.DefaultTextStyle(s => s.FontFamily("Segoe UI").FontSize(9).FontColor(cText));

                page.Content().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().AlignMiddle().Column(c =>
                        {
                            // A logo is scaled to a 42-point height. Without one, the company name
                            // is printed in the primary colour in its place.
                            if (logoBytes != null)
                            {
                                c.Item().Height(42).AlignLeft().Image(logoBytes).FitHeight();
                            }
                            else
                            {
                                c.Item().Text(t => t.Span(companyName).FontSize(13).Bold().FontColor(cNavy));
                            }
                        });

                        row.AutoItem().AlignMiddle().Background(cLight).Border(1).BorderColor(cLine).PaddingHorizontal(10).PaddingVertical(4).Text(t => t.Span("MEMORIA TÉCNICA").FontSize(8.5f).Bold().FontColor(cBlue).LetterSpacing(0.04f));
                    });

                    col.Item().PaddingTop(12).LineHorizontal(1.5f).LineColor(cNavy);

                    col.Item().PaddingTop(24).Column(tc =>
                    {
                        tc.Item().Text(t => t.Span("MEMORIA TÉCNICA DE CUBICACIÓN").FontSize(20).Bold().FontColor(cNavy).LetterSpacing(0.02f));
                        tc.Item().PaddingTop(6).Text(t => t.Span(ctx.ProjectTitle).FontSize(14).Bold().FontColor(cText));
                        tc.Item().PaddingTop(4).Text(t => t.Span($"Mandante: {ctx.ClientName}  ·  Ubicación: {ctx.Location}").FontSize(10).FontColor(cMuted));
                    });

                    // Two-column data card of label/value pairs, split by a 24-point spacer.
                    col.Item().PaddingTop(20).Background(CRowAlt).Border(1).BorderColor(cLine).Padding(16).Column(card =>
                    {
                        card.Item().Text(t => t.Span("DATOS GENERALES DE LA CUBICACIÓN").FontSize(8.5f).Bold().FontColor(cNavy));
                        card.Item().PaddingTop(10).Row(cr =>
                        {
                            cr.RelativeItem().Column(c1 =>
                            {
                                FieldPair(c1, "Proyecto / Obra", ctx.ProjectTitle);
                                FieldPair(c1, "Cliente / Mandante", ctx.ClientName);
                                FieldPair(c1, "Ubicación", ctx.Location);
                            });
                            cr.ConstantItem(24);
                            cr.RelativeItem().Column(c2 =>
                            {
                                // The literal 'de' parts are quoted so they are not read as format
                                // specifiers. The month name comes out in Spanish from es-CL.
                                FieldPair(c2, "Fecha de Emisión", ctx.ExportedAt.ToString("dd 'de' MMMM 'de' yyyy", cultureES));
                                FieldPair(c2, "Moneda Presupuesto", ctx.CurrencyLabel);
                                // A non-blank revision tag from the offer settings takes priority
                                // over the context's version summary.
                                FieldPair(c2, "Revisión / Versión", string.IsNullOrWhiteSpace(ctx.OfferSettings.RevisionTag) ? ctx.VersionSummary : ctx.OfferSettings.RevisionTag);
                            });
                        });
                    });

                    col.Item().PaddingTop(18).Row(kpis =>
                    {
                        // Shows the number of partidas with a detail section, the number of lines
                        // across all item groups, and the overall amount.
                        KpiBox(kpis.RelativeItem(), "PARTIDAS CUBICADAS", partidasConCubicacion.Count.ToString("N0", cultureES), cNavy, cBlue, cLine);
                        kpis.ConstantItem(12);
                        KpiBox(kpis.RelativeItem(), "LÍNEAS DE DETALLE", totalLineas.ToString("N0", cultureES), cNavy, cBlue, cLine);
                        kpis.ConstantItem(12);
                        // The "UF " prefix is added only in UF mode, where MoneyWithDualCurrency
                        // returns a bare number.
                        KpiBox(kpis.RelativeItem(), "MONTO CUBICADO", (muestraUf ? "UF " : "") + MoneyWithDualCurrency(totalGeneralUf), cNavy, cBlue, cLine);
                    });

                    col.Item().PaddingTop(24).Background(cLight).Border(1).BorderColor(cLine).Padding(14).Column(box =>
                    {
                        box.Item().Text(t => t.Span("Documento Técnico de Control y Trazabilidad").FontSize(8.5f).Bold().FontColor(cBlue));
                        box.Item().PaddingTop(4).Text(t => t.Span("Este informe detalla las partidas, materiales, canalizaciones y artefactos calculados para la ejecución de la obra. Las cantidades reflejan los parámetros técnicos normativos RIC y factores de merma correspondientes.").FontSize(8.5f).FontColor(cMuted).LineHeight(1.35f));
                    });
                });
                page.Footer().Height(24).Row(footer =>
                {
                    footer.RelativeItem().AlignMiddle().Text(t => t.Span("MileTo — Software de Presupuestos y Cubicaciones Técnicas").FontSize(7.5f).FontColor(cMuted));
                    // Fixed text rather than a live page number, because this page set is the
                    // cover. The later page sets number themselves through SetupHeaderAndFooter.
                    footer.AutoItem().AlignMiddle().Text(t => t.Span("Página 1").FontSize(7.5f).FontColor(cMuted));
                });
            });

            // PÁGINA 2+: Detalle por Partida
            composer.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.MarginTop(30);
                page.MarginBottom(32);
                page.MarginHorizontal(32);
                page.DefaultTextStyle(s => s.FontFamily("Segoe UI").FontSize(8.5f).FontColor(cText));

                // Pages in this set and in the summary set share the same running header and live
                // "Página X de Y" footer.
                SetupHeaderAndFooter(page, ctx, companyName, cNavy, cMuted, cLine);

                page.Content().PaddingTop(8).Column(col =>
                {
                    col.Item().PaddingBottom(6).Row(hr =>
                    {
                        hr.RelativeItem().Text(t => t.Span("DETALLE TÉCNICO DE MATERIALES POR PARTIDA").FontSize(11).Bold().FontColor(cNavy));
                        hr.AutoItem().Text(t => t.Span($"Moneda: {ctx.CurrencyLabel}").FontSize(8.5f).FontColor(cMuted));
                    });

                    foreach (var item in partidasConCubicacion)
                    {
                        rowsByItem.TryGetValue(item.Id, out var partidaLines);
                        partidaLines ??= new List<CubicacionRow>();
                        if (partidaLines.Count == 0) continue;

                        // Rows are sorted by area, then code, with the default string comparer, so
                        // lines of the same area sit together inside each partida table.
                        var orderedRows = partidaLines.OrderBy(x => x.Area).ThenBy(x => x.Codigo).ToList();
                        // The partida subtotal is the sum of UfTotal over the group's rows, before
                        // any currency conversion.
                        decimal totalPartidaUf = orderedRows.Sum(x => x.UfTotal);

                        // ShowEntire keeps the partida banner whole. If it does not fit in the
                        // remaining space, it moves to the next page instead of being split.
                        col.Item().PaddingTop(10).ShowEntire().Column(partidaCol =>
                        {
                            partidaCol.Item().Background(cLight).Border(1).BorderColor(cLine).Padding(6).Row(pr =>
                            {
                                pr.RelativeItem().Column(pc =>
                                {
                                    pc.Item().Text(t => {
                                        t.Span("PARTIDA " + DashIfEmpty(item.Item) + " · ").FontSize(9).Bold().FontColor(cNavy);
                                        t.Span(DashIfEmpty(item.Descripcion)).FontSize(9).Bold().FontColor(cText);
                                    });
                                    pc.Item().PaddingTop(2).Text(t => t.Span("Unidad: " + DashIfEmpty(item.Unidad) + "   |   Cantidad presupuestada: " + Fmt3(item.Cantidad)).FontSize(7.5f).FontColor(cMuted));
                                });
                                pr.AutoItem().AlignMiddle().Column(sub =>
                                {
                                    sub.Item().AlignRight().Text(t => t.Span("Subtotal: " + (muestraUf ? "UF " : "") + MoneyWithDualCurrency(totalPartidaUf)).FontSize(9).Bold().FontColor(cNavy));
                                });
                            });
                        });

                        col.Item().Table(table =>
                        {
                            // Seven columns: six fixed widths in points, with the description
                            // column taking whatever width remains.
                            table.ColumnsDefinition(c =>
                            {
                                c.ConstantColumn(60);
                                c.ConstantColumn(52);
                                c.RelativeColumn();
                                c.ConstantColumn(26);
                                c.ConstantColumn(48);
                                c.ConstantColumn(56);
                                c.ConstantColumn(62);
                            });

                            // A table header in QuestPDF is repeated on each page when a long
                            // partida table breaks across pages.
                            table.Header(h =>
                            {
                                // The last two arguments are right-align and center. Only the unit
                                // column is centered; the numeric columns are right-aligned.
                                TableHeaderCell(h.Cell(), "Área", cNavy, false, false);
                                TableHeaderCell(h.Cell(), "Código", cNavy, false, false);
                                TableHeaderCell(h.Cell(), "Descripción del Material", cNavy, false, false);
                                TableHeaderCell(h.Cell(), "UD", cNavy, false, true);
                                TableHeaderCell(h.Cell(), "Cant.", cNavy, true, false);
                                // The header text follows the same UF-mode switch that
                                // MoneyWithDualCurrency uses for the cell values below.
                                TableHeaderCell(h.Cell(), muestraUf ? "P.U. UF" : "P.U. $", cNavy, true, false);
                                TableHeaderCell(h.Cell(), muestraUf ? "Total UF" : "Total $", cNavy, true, false);
                            });

                            // Striping starts over with a white row for every partida table.
                            bool rowAlt = false;
                            foreach (var line in orderedRows)
                            {
                                // Exactly seven cells are added per row, matching the seven
                                // defined columns, so each line fills one table row.
                                string bg = rowAlt ? CRowAlt : CWhite;

                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(cLine).PaddingVertical(3.5f).PaddingHorizontal(4f).Text(t => t.Span(DashIfEmpty(line.Area)).FontSize(7.5f).FontColor(cMuted));
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(cLine).PaddingVertical(3.5f).PaddingHorizontal(4f).Text(t => t.Span(DashIfEmpty(line.Codigo)).FontSize(7.5f).FontColor(cText));
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(cLine).PaddingVertical(3.5f).PaddingHorizontal(4f).Text(t => t.Span(DashIfEmpty(line.Descripcion)).FontSize(8f).FontColor(cText));
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(cLine).PaddingVertical(3.5f).PaddingHorizontal(4f).AlignCenter().Text(t => t.Span(DashIfEmpty(line.Unidad)).FontSize(7.5f).FontColor(cMuted));
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(cLine).PaddingVertical(3.5f).PaddingHorizontal(4f).AlignRight().Text(t => t.Span(Fmt3(line.Cantidad)).FontSize(8f).FontColor(cText));
                                // Unit price and line total both go through the same UF or
                                // converted formatting as the partida subtotal.
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(cLine).PaddingVertical(3.5f).PaddingHorizontal(4f).AlignRight().Text(t => t.Span(MoneyWithDualCurrency(line.UfUnit)).FontSize(8f).FontColor(cText));
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(cLine).PaddingVertical(3.5f).PaddingHorizontal(4f).AlignRight().Text(t => t.Span(MoneyWithDualCurrency(line.UfTotal)).FontSize(8f).Bold().FontColor(cText));

                                rowAlt = !rowAlt;
                            }
                        });
                    }
                });
            });

            // PÁGINA 3: Resumen Consolidado por Área
            composer.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.MarginTop(30);
                page.MarginBottom(32);
                page.MarginHorizontal(32);
                page.DefaultTextStyle(s => s.FontFamily("Segoe UI").FontSize(8.5f).FontColor(cText));

                SetupHeaderAndFooter(page, ctx, companyName, cNavy, cMuted, cLine);

                page.Content().PaddingTop(8).Column(col =>
                {
                    col.Item().PaddingBottom(8).Row(hr =>
                    {
                        hr.RelativeItem().Text(t => t.Span("RESUMEN CONSOLIDADO POR ÁREA").FontSize(11).Bold().FontColor(cNavy));
                        hr.AutoItem().Text(t => t.Span("Distribución técnica en la obra").FontSize(8.5f).FontColor(cMuted));
                    });

                    col.Item().Table(table =>
                    {
                        // Four columns, plus a fifth only in UF mode. Each row adds its fifth cell
                        // under the same condition, so the cell count matches the column count in
                        // both modes.
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(3);
                            c.RelativeColumn(1);
                            c.RelativeColumn(1);
                            c.RelativeColumn(2);
                            if (muestraUf)
                            {
                                c.RelativeColumn(2);
                            }
                        });

                        table.Header(h =>
                        {
                            TableHeaderCell(h.Cell(), "Área de Instalación", cNavy);
                            TableHeaderCell(h.Cell(), "Líneas", cNavy, right: true);
                            TableHeaderCell(h.Cell(), "Materiales Distintos", cNavy, right: true);
                            // In UF mode this column shows UF and the extra column shows the
                            // converted currency. Otherwise this single column shows the converted
                            // amount labelled with the currency.
                            TableHeaderCell(h.Cell(), muestraUf ? "Total UF" : $"Total {ctx.CurrencyLabel}", cNavy, right: true);
                            if (muestraUf)
                            {
                                TableHeaderCell(h.Cell(), $"Total {ctx.CurrencyLabel}", cNavy, right: true);
                            }
                        });

                        bool rowAlt = false;
                        // Filters directly on ctx.Cubicacion with no item-id requirement. Rows
                        // without an item id are therefore included here even though they are left
                        // out of totalLineas and totalGeneralUf.
                        var areaAgg = ctx.Cubicacion
                            .Where(x => !string.IsNullOrWhiteSpace(x.Codigo) || x.Cantidad != 0)
                            .GroupBy(x => string.IsNullOrWhiteSpace(x.Area) ? "General" : x.Area!.Trim())
                            .OrderByDescending(g => g.Sum(x => x.UfTotal))
                            .ToList();

                        foreach (var area in areaAgg)
                        {
                            decimal totalAreaUf = area.Sum(x => x.UfTotal);
                            var bg = rowAlt ? CRowAlt : CWhite;

                            table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(cLine).PaddingVertical(4).PaddingHorizontal(6).Text(t => t.Span(area.Key).FontSize(8.5f).Bold().FontColor(cText));
                            // Line count is every row in the area; materials count is the distinct
                            // non-blank codes, compared case-insensitively.
                            table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(cLine).PaddingVertical(4).PaddingHorizontal(6).AlignRight().Text(t => t.Span(area.Count().ToString("N0", cultureES)).FontSize(8.5f).FontColor(cText));
                            table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(cLine).PaddingVertical(4).PaddingHorizontal(6).AlignRight().Text(t => t.Span(area.Where(x => !string.IsNullOrWhiteSpace(x.Codigo)).Select(x => x.Codigo).Distinct(StringComparer.OrdinalIgnoreCase).Count().ToString("N0", cultureES)).FontSize(8.5f).FontColor(cText));
                            table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(cLine).PaddingVertical(4).PaddingHorizontal(6).AlignRight().Text(t => t.Span(MoneyWithDualCurrency(totalAreaUf)).FontSize(8.5f).Bold().FontColor(cNavy));
                            if (muestraUf)
                            {
                                // The second money column always uses the conversion service,
                                // giving the converted figure beside the UF one.
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(cLine).PaddingVertical(4).PaddingHorizontal(6).AlignRight().Text(t => t.Span(TextWithUf(totalAreaUf)).FontSize(8.5f).FontColor(cText));
                            }

                            rowAlt = !rowAlt;
                        }

                        // Fila total
                        var footerBg = cLight;
                        // The total row mixes sources. Lines and amount come from the item groups,
                        // while the distinct-material count is taken from all cubicación rows with
                        // a non-blank code, with no filter on item id or quantity.
                        table.Cell().Background(footerBg).BorderTop(1).BorderColor(cNavy).PaddingVertical(5).PaddingHorizontal(6).Text(t => t.Span("TOTAL GENERAL CUBICACIÓN").FontSize(9).Bold().FontColor(cNavy));
                        table.Cell().Background(footerBg).BorderTop(1).BorderColor(cNavy).PaddingVertical(5).PaddingHorizontal(6).AlignRight().Text(t => t.Span(totalLineas.ToString("N0", cultureES)).FontSize(9).Bold().FontColor(cNavy));
                        table.Cell().Background(footerBg).BorderTop(1).BorderColor(cNavy).PaddingVertical(5).PaddingHorizontal(6).AlignRight().Text(t => t.Span(ctx.Cubicacion.Where(x => !string.IsNullOrWhiteSpace(x.Codigo)).Select(x => x.Codigo).Distinct(StringComparer.OrdinalIgnoreCase).Count().ToString("N0", cultureES)).FontSize(9).Bold().FontColor(cNavy));
                        table.Cell().Background(footerBg).BorderTop(1).BorderColor(cNavy).PaddingVertical(5).PaddingHorizontal(6).AlignRight().Text(t => t.Span(MoneyWithDualCurrency(totalGeneralUf)).FontSize(9).Bold().FontColor(cNavy));
                        if (muestraUf)
                        {
                            table.Cell().Background(footerBg).BorderTop(1).BorderColor(cNavy).PaddingVertical(5).PaddingHorizontal(6).AlignRight().Text(t => t.Span(TextWithUf(totalGeneralUf)).FontSize(9).Bold().FontColor(cNavy));
                        }
                    });
                });
            });

        }).GeneratePdf(path);
    }

    /// <summary>
    /// Right alignment wins when both flags are set; with neither set, the text keeps its default
    /// alignment. Text is always white, bold and 7.5 points on the given fill colour.
    /// </summary>
    private static void TableHeaderCell(IContainer c, string text, string bgHex, bool right = false, bool alignCenter = false)
    {
        var container = c.Background(bgHex).PaddingHorizontal(4).PaddingVertical(4);
        if (right) container = container.AlignRight();
        else if (alignCenter) container = container.AlignCenter();

        container.Text(t => t.Span(text).FontSize(7.5f).Bold().FontColor(CWhite));
    }

    /// <summary>
    /// Its colours are fixed hex values equal to the default muted and text colours, so theme
    /// settings do not affect these pairs.
    /// </summary>
    private static void FieldPair(ColumnDescriptor col, string label, string value)
    {
        col.Item().PaddingTop(6).Column(c =>
        {
            c.Item().Text(t => t.Span(label).FontSize(7).Bold().FontColor("#64748B"));
            c.Item().PaddingTop(2).Text(t => t.Span(value).FontSize(9).FontColor("#0F172A"));
        });
    }

    /// <summary>
    /// Takes the container to fill, so the caller decides its width (for example a RelativeItem in
    /// a row). The caption uses the accent colour and the value uses the primary colour.
    /// </summary>
    private static void KpiBox(IContainer container, string title, string value, string navyHex, string blueHex, string lineHex)
    {
        container
            .Background(CRowAlt)
            .Border(1)
            .BorderColor(lineHex)
            .Padding(10)
            .Column(col =>
            {
                col.Item().Text(t => t.Span(title).FontSize(7).Bold().FontColor(blueHex).LetterSpacing(0.04f));
                col.Item().PaddingTop(4).Text(t => t.Span(value).FontSize(13).Bold().FontColor(navyHex));
            });
    }

    /// <summary>
    /// Used by both the detail and summary page sets. A null project title prints as empty text.
    /// The page numbers are live fields that count the cover, so the first detail page reads
    /// "Página 2 de N".
    /// </summary>
    private static void SetupHeaderAndFooter(PageDescriptor page, ExportProjectContext ctx, string companyName, string navyHex, string mutedHex, string lineHex)
    {
        page.Header().Height(26).BorderBottom(1).BorderColor(lineHex).Row(row =>
        {
            row.RelativeItem().AlignMiddle().Text(t => {
                t.Span(companyName).FontSize(7.5f).Bold().FontColor(navyHex);
                t.Span("  ·  Memoria Técnica de Cubicación").FontSize(7.5f).FontColor(mutedHex);
            });
            row.AutoItem().AlignMiddle().Text(t => t.Span(ctx.ProjectTitle ?? "").FontSize(7.5f).FontColor(mutedHex));
        });

        page.Footer().Height(20).BorderTop(0.5f).BorderColor(lineHex).Row(footer =>
        {
            footer.RelativeItem().AlignMiddle().Text(t => t.Span("Documento técnico de respaldo para ejecución de obra").FontSize(7f).FontColor(mutedHex));
            footer.AutoItem().AlignMiddle().Text(t =>
            {
                t.Span("Página ").FontSize(7f).FontColor(mutedHex);
                t.CurrentPageNumber().FontSize(7f).Bold().FontColor(mutedHex);
                t.Span(" de ").FontSize(7f).FontColor(mutedHex);
                t.TotalPages().FontSize(7f).Bold().FontColor(mutedHex);
            });
        });
    }

    private static string S(string? s) => string.IsNullOrWhiteSpace(s) ? "-" : s.Trim();
    /// <summary>
    /// Null or whitespace becomes "-"; any other value is trimmed, so "  A1 " prints as "A1".
    /// </summary>
    internal static string DashIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? "-" : s.Trim();
}
