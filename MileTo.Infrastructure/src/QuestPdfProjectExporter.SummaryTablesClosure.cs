/*
 * Lays out parts of an electrical-project price offer in PDF with QuestPDF: a cost summary table
 * whose closing rows depend on the closing policy, a cost distribution bar with legend, a
 * regulatory note, an offer-parameters row, the itemized page, a table of costs per area, and the
 * brands section header. Most methods are handed to QuestPDF descriptors as callbacks
 * (ColumnsDefinition, Header, Row, Column, Text) and run when the document is composed. They share
 * instance state such as cost, netClp, offer, valorUf, areas and monedaDoc. The muestraUf flag
 * adds a third UF-equivalent column, so column definitions, headers and row methods must agree on
 * it or the cells would wrap into the wrong columns.
 */
using System.Linq;
using QuestPDF;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using MileTo.Application.Costing;

namespace MileTo.Infrastructure;

/// <summary>
/// Oferta económica profesional en PDF para proyectos eléctricos.
/// </summary>
public sealed partial class QuestPdfProjectExporter : IPdfProjectExporter
{
    private sealed partial class et
    {
        /// <summary>
        /// Column widths and header are set before any row, and rows fill cells left to right in
        /// call order. The alt argument is passed by hand on each row to stripe the rows. Each
        /// policy branch ends with one bold, highlighted total row showing netClp and then returns.
        /// </summary>
        internal void ComposeSummaryTable(TableDescriptor table)
        {
            table.ColumnsDefinition(DefineSummaryColumns);
            table.Header(ComposeSummaryHeader);

            ClosingPolicyType policy = cost.ClosingPolicy;

            AddSummaryRow(table, "Materiales", cost.MaterialesUf, false);
            AddSummaryRow(table, "Mano de obra", cost.ManoObraUf, true);
            AddSummaryRow(table, "Equipos", cost.EquiposUf, false);
            AddSummaryRow(table, "Subcontratos", cost.SubcontratosUf, true);
            // Tools and waste are summed into one row here, while the distribution bar below
            // groups them with equipment.
            AddSummaryRow(table, "Herramientas/mermas", cost.HerramientasUf + cost.MermasUf, false);
            AddSummaryRow(table, "Costo directo de ejecución", cost.CostoDirectoUf, true, bold: true);

            switch (policy)
            {
                case ClosingPolicyType.CostPlusFee:
                {
                    // When ClosingPolicyResult is null the fee falls back to netClp minus direct
                    // cost; for example, netClp 1,000 and direct cost 800 give a fee of 200.
                    decimal fee = cost.ClosingPolicyResult?.MargenClp ?? netClp - cost.CostoDirectoUf;
                    AddSummaryRow(table, "Honorario de administración (Fee)", fee, false, bold: true);
                    AddSummaryRow(table, "TOTAL REEMBOLSABLE + FEE (NETO)", netClp, true, bold: true, highlight: true);
                    return;
                }
                case ClosingPolicyType.LumpSum:
                {
                    AddSummaryRow(table, "Gastos generales y utilidad", cost.GastosGeneralesUf + cost.UtilidadUf, false);
                    // Contingency is netClp minus project cost, or minus direct cost when project
                    // cost is not positive. With netClp 1,200 and project cost 1,100 a 100 row
                    // appears, and with netClp 1,000 the row is left out.
                    decimal contingency = netClp - (cost.CostoProyectoUf > 0m ? cost.CostoProyectoUf : cost.CostoDirectoUf);
                    if (contingency > 0m)
                    {
                        AddSummaryRow(table, "Contingencia e imprevistos Suma Alzada", contingency, true);
                    }
                    AddSummaryRow(table, "PRECIO CERRADO SUMA ALZADA (NETO)", netClp, false, bold: true, highlight: true);
                    return;
                }
                case ClosingPolicyType.TargetPrice:
                {
                    // The margin is not clamped and can be shown as a negative amount when netClp
                    // is below direct cost.
                    decimal margin = netClp - cost.CostoDirectoUf;
                    AddSummaryRow(table, "Margen comercial disponible", margin, false);
                    AddSummaryRow(table, "PRECIO OBJETIVO OFERTADO (NETO)", netClp, true, bold: true, highlight: true);
                    return;
                }
                case ClosingPolicyType.UnitPriceSchedule:
                    AddSummaryRow(table, "Margen embebido en precios unitarios", cost.GastosGeneralesUf + cost.UtilidadUf, false);
                    AddSummaryRow(table, "TOTAL SERIE PRECIOS UNITARIOS (NETO)", netClp, true, bold: true, highlight: true);
                    return;
                case ClosingPolicyType.TargetCostContract:
                    AddSummaryRow(table, "Gastos generales y utilidad base", cost.GastosGeneralesUf + cost.UtilidadUf, false);
                    AddSummaryRow(table, "TOTAL OFERTA BASE (TARGET COST CONTRACT)", netClp, true, bold: true, highlight: true);
                    return;
                // Any policy not matched above, including unlisted enum values, gets the plain
                // overhead, profit and net total layout.
                default:
                    AddSummaryRow(table, "Gastos generales", cost.GastosGeneralesUf, false);
                    AddSummaryRow(table, "Utilidad", cost.UtilidadUf, true);
                    AddSummaryRow(table, "TOTAL NETO OFERTA", netClp, false, bold: true, highlight: true);
                    return;
            }
        }

        /// <summary>
        /// Uses a 3:2 width ratio for the concept and amount columns, plus a third column of width
        /// 2 only when muestraUf is set. It must match the cell count in ComposeSummaryHeader and
        /// AddSummaryRow.
        /// </summary>
        internal void DefineSummaryColumns(TableColumnsDefinitionDescriptor c)
        {
            c.RelativeColumn(3);
            c.RelativeColumn(2);
            if (muestraUf)
            {
                c.RelativeColumn(2);
            }
        }

        internal void ComposeSummaryHeader(TableCellDescriptor h)
        {
            jd(h.Cell().Background(CNavy).Padding(4), "Concepto", false);
            jd(h.Cell().Background(CNavy).Padding(4), HdrMoneda, true);
            if (muestraUf)
            {
                jd(h.Cell().Background(CNavy).Padding(4), HdrEquivalente, true);
            }
        }

        internal void AddSummaryRow(TableDescriptor table, string label, decimal clp, bool alt, bool bold = false, bool highlight = false)
        {
            // Highlight takes priority over striping, so total rows keep the light background
            // whatever alt is.
            string background = highlight ? CLight : alt ? CRowAlt : CWhite;
            je(table.Cell().Background(background).PaddingHorizontal(6).PaddingVertical(3.5f), label, false, bold);
            // The amount cell text comes from bhh and the optional third cell from bhi, and both
            // get the same clp value.
            je(table.Cell().Background(background).PaddingHorizontal(6).PaddingVertical(3.5f), bhh(clp), true, bold);
            if (muestraUf)
            {
                je(table.Cell().Background(background).PaddingHorizontal(6).PaddingVertical(3.5f), bhi(clp), true, bold);
            }
        }

        /// <summary>
        /// Fills an ey helper with a back-reference to this instance, the sales total and five
        /// components. Its blj callback draws the 8-point-high bar and its blk callback draws the
        /// column below it.
        /// </summary>
        internal void ComposeCostDistribution(ColumnDescriptor costDistCol)
        {
            var distribution = new ey();
            distribution.bli = this;

            costDistCol.Item().Row(ComposeCostDistributionHeader);

            // Picks netClp if positive, else TotalVentaNetoUf if positive, else 1, so the total
            // passed on is positive even when both sources are zero or negative.
            distribution.totalVenta = netClp > 0m ? netClp : cost.TotalVentaNetoUf > 0m ? cost.TotalVentaNetoUf : 1m;

            decimal materiales = cost.MaterialesUf;
            decimal manoObra = cost.ManoObraUf;
            decimal equipos = cost.EquiposUf + cost.HerramientasUf + cost.MermasUf;
            decimal subcontratos = cost.SubcontratosUf;
            // The remainder after the four direct components is clamped at zero; a total of 1,000
            // against components of 1,100 gives a margin of 0, not −100.
            decimal margen = Math.Max(0m, distribution.totalVenta - (materiales + manoObra + equipos + subcontratos));

            // Five components in display order, each with its label, amount and hex fill color.
            distribution.components = new (string, decimal, string)[]
            {
                ("Materiales e Insumos", materiales, "#1E40AF"),
                ("Mano de Obra Especializada", manoObra, "#D97706"),
                ("Equipos y Herramientas", equipos, "#7C3AED"),
                ("Subcontratos y Especialidades", subcontratos, "#059669"),
                ("Gastos Generales, Riesgo y Margen", margen, "#2563EB"),
            };

            costDistCol.Item().PaddingTop(4).Height(8).Row(distribution.blj);
            costDistCol.Item().PaddingTop(6).Column(distribution.blk);
        }

        internal void ComposeCostDistributionHeader(RowDescriptor hdr)
        {
            hdr.RelativeItem().Text(ComposeCostDistributionTitle);
            hdr.ConstantItem(180).AlignRight().Text(er.bau.bco);
        }

        internal void ComposeCostDistributionTitle(TextDescriptor t)
        {
            t.Span("DISTRIBUCIÓN ESTRUCTURAL DEL COSTO").FontSize(9).Bold().FontColor(CNavy);
        }

        internal void ComposeRegulatoryNote(ColumnDescriptor nc)
        {
            nc.Item().Row(ComposeRegulatoryRow);
        }

        internal void ComposeRegulatoryRow(RowDescriptor nr)
        {
            nr.RelativeItem().Column(ComposeRegulatoryText);
            // The badge is added only when SignatureSecClass is not blank, and
            // ComposeSecClassBadge relies on this check before calling ToUpperInvariant.
            if (!string.IsNullOrWhiteSpace(offer.SignatureSecClass))
            {
                nr.AutoItem().AlignMiddle().Background(CNavy).PaddingHorizontal(6).PaddingVertical(3).Text(ComposeSecClassBadge);
            }
        }

        internal void ComposeRegulatoryText(ColumnDescriptor nl)
        {
            nl.Item().Text(ComposeRegulatoryTitle);
            nl.Item().PaddingTop(1).Text(er.bau.bcr);
        }

        internal void ComposeRegulatoryTitle(TextDescriptor t)
        {
            t.Span("MARCO REGULATORIO ELÉCTRICO NACIONAL · SUPERINTENDENCIA DE ELECTRICIDAD Y COMBUSTIBLES (SEC)").FontSize(7.5f).Bold().FontColor(CNavy);
        }

        internal void ComposeSecClassBadge(TextDescriptor t)
        {
            t.Span("SEC CLASE " + offer.SignatureSecClass.ToUpperInvariant()).FontSize(7.5f).Bold().FontColor(CWhite);
        }

        /// <summary>
        /// The UF value column comes first and only when muestraUf is set. Validity, duration and
        /// currency follow, and all items share the width equally as relative items.
        /// </summary>
        internal void ComposeOfferParameters(RowDescriptor pr)
        {
            if (muestraUf)
            {
                pr.RelativeItem().Column(ComposeUfValueColumn);
            }
            pr.RelativeItem().Column(ComposeValidityColumn);
            pr.RelativeItem().Column(ComposeDurationColumn);
            pr.RelativeItem().Column(ComposeCurrencyColumn);
        }

        internal void ComposeUfValueColumn(ColumnDescriptor pc)
        {
            pc.Item().Text(er.bau.bcs);
            pc.Item().Text(ComposeUfValueText);
        }

        internal void ComposeUfValueText(TextDescriptor t)
        {
            // The N0 format uses thousands grouping with no decimals, following the current
            // culture.
            t.Span($"$ {valorUf:N0} CLP").FontSize(8).Bold().FontColor(CNavy);
        }

        internal void ComposeValidityColumn(ColumnDescriptor pc)
        {
            pc.Item().Text(er.bau.bct);
            pc.Item().Text(ComposeValidityText);
        }

        internal void ComposeValidityText(TextDescriptor t)
        {
            t.Span($"{offer.ValidityDays} días corridos").FontSize(8).Bold().FontColor(CText);
        }

        internal void ComposeDurationColumn(ColumnDescriptor pc)
        {
            pc.Item().Text(er.bau.bcu);
            pc.Item().Text(ComposeDurationText);
        }

        internal void ComposeDurationText(TextDescriptor t)
        {
            t.Span(SafeText(offer.ProjectDuration)).FontSize(8).Bold().FontColor(CText);
        }

        internal void ComposeCurrencyColumn(ColumnDescriptor pc)
        {
            pc.Item().Text(er.bau.bcv);
            pc.Item().Text(ComposeCurrencyText);
        }

        internal void ComposeCurrencyText(TextDescriptor t)
        {
            t.Span(ctx.CurrencyLabel).FontSize(8).Bold().FontColor(CText);
        }

        /// <summary>
        /// Page-level setup from bhk runs before the content is padded 36 points horizontally and
        /// 14 vertically.
        /// </summary>
        internal void ComposeItemizedPage(PageDescriptor page)
        {
            bhk(page);
            page.Content().PaddingHorizontal(36).PaddingTop(14).PaddingBottom(14).Column(ComposeItemizedContent);
        }

        /// <summary>
        /// Fills an fi helper with a back-reference and column counts. Its bmz callback then builds
        /// the itemized table.
        /// </summary>
        internal void ComposeItemizedContent(ColumnDescriptor col)
        {
            var itemized = new fi();
            itemized.bmw = this;

            bht(col, "Tabla de Partidas e Itemizado Contractual", "Desglose valorizado de partidas, cubicaciones y valorizaciones contractuales.");

            itemized.showPu = offer.ShowUnitPricesInItemizado;
            // Four fixed columns, one more when unit prices are shown, plus the currency columns.
            // With unit prices shown and two currency columns, totalCols is 7 and totalSpan is 5,
            // the span of the columns before the currency ones.
            itemized.totalCols = 4 + (itemized.showPu ? 1 : 0) + monedaDoc.ColumnasMoneda;
            itemized.totalSpan = itemized.totalCols - monedaDoc.ColumnasMoneda;

            col.Item().PaddingTop(10).Table(itemized.bmz);

            // The IVA note is printed under the table only when the offer asks for it.
            if (offer.IncludeIvaNote)
            {
                col.Item().PaddingTop(6).Text(er.bau.bcx);
            }
        }

        /// <summary>
        /// Places the badge-and-title row above a 0.6-point horizontal rule in the line color.
        /// </summary>
        internal void ComposeAreasSectionHeader(ColumnDescriptor sc)
        {
            sc.Item().PaddingTop(12).Row(ComposeAreasSectionRow);
            sc.Item().PaddingTop(3).LineHorizontal(0.6f).LineColor(CLine);
        }

        internal void ComposeAreasSectionRow(RowDescriptor r)
        {
            r.AutoItem().Background(CNavy).PaddingHorizontal(6).PaddingVertical(2).Text(er.bau.bcy);
            r.RelativeItem().PaddingLeft(6).AlignMiddle().Text(ComposeAreasSectionTitle);
        }

        internal void ComposeAreasSectionTitle(TextDescriptor t)
        {
            t.Span("RESUMEN DE COSTOS POR ÁREAS Y RECINTOS").FontSize(9).Bold().FontColor(CNavy);
        }

        internal void ComposeAreasTable(TableDescriptor table)
        {
            table.ColumnsDefinition(DefineAreasColumns);
            table.Header(ComposeAreasHeader);

            bool alt = false;
            // Each area is a tuple of label (Item1) and CLP amount (Item2). The alt flag flips
            // after each row, so the first row is white and the rows alternate after that.
            foreach (var area in areas)
            {
                string background = alt ? CRowAlt : CWhite;
                je(table.Cell().Background(background).PaddingHorizontal(5).PaddingVertical(3), area.Item1, false, false);

                // The UF conversion runs on every row, but it is only shown when muestraUf is set.
                decimal uf = PriceConversion.ClpToUf(area.Item2, valorUf);
                IContainer amountCell = table.Cell().Background(background).PaddingHorizontal(5).PaddingVertical(3);
                // Without UF the second column shows the CLP amount with a "$ " prefix. With UF it
                // shows the bhf text of the converted value, and bhi of the CLP amount fills the
                // third column.
                string amountText = !muestraUf ? $"$ {area.Item2:N0}" : bhf(uf);
                je(amountCell, amountText, true, false);

                if (muestraUf)
                {
                    je(table.Cell().Background(background).PaddingHorizontal(5).PaddingVertical(3), bhi(area.Item2), true, false);
                }

                alt = !alt;
            }
        }

        /// <summary>
        /// Mirrors the summary columns, with a 3:2 ratio and an optional third column when
        /// muestraUf is set, which must match ComposeAreasHeader and the cells written per area.
        /// </summary>
        internal void DefineAreasColumns(TableColumnsDefinitionDescriptor c)
        {
            c.RelativeColumn(3);
            c.RelativeColumn(2);
            if (muestraUf)
            {
                c.RelativeColumn(2);
            }
        }

        internal void ComposeAreasHeader(TableCellDescriptor h)
        {
            jd(h.Cell().Background(CNavy).Padding(4), "Área / Sector", false);
            jd(h.Cell().Background(CNavy).Padding(4), HdrMoneda, true);
            if (muestraUf)
            {
                jd(h.Cell().Background(CNavy).Padding(4), HdrEquivalente, true);
            }
        }

        /// <summary>
        /// Uses the same structure as the areas section header: a navy badge, a title and a thin
        /// rule below.
        /// </summary>
        internal void ComposeBrandsSectionHeader(ColumnDescriptor sc)
        {
            sc.Item().PaddingTop(12).Row(ComposeBrandsSectionRow);
            sc.Item().PaddingTop(3).LineHorizontal(0.6f).LineColor(CLine);
        }

        internal void ComposeBrandsSectionRow(RowDescriptor r)
        {
            r.AutoItem().Background(CNavy).PaddingHorizontal(6).PaddingVertical(2).Text(er.bau.bcz);
            r.RelativeItem().PaddingLeft(6).AlignMiddle().Text(ComposeBrandsSectionTitle);
        }

        internal void ComposeBrandsSectionTitle(TextDescriptor t)
        {
            t.Span("MARCAS HOMOLOGADAS Y ESPECIFICACIONES TÉCNICAS").FontSize(9).Bold().FontColor(CNavy);
        }
    }
}
