/*
 * Lays out the addressee block, the offer reference, the economic synthesis card, the signature
 * block and the executive summary page of a PDF offer with the QuestPDF fluent API. Each method
 * takes a QuestPDF column, row or page descriptor and adds items to it. The values come from
 * fields shared by the enclosing instance: the offer settings, the project context, the cost
 * breakdown, the date and the precomputed totals netUf and netClp. The muestraUf flag decides
 * everywhere whether amounts appear in UF together with CLP or in CLP alone. Optional offer fields
 * are skipped when blank, so no empty labels are printed.
 */
using System;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using MileTo;

namespace MileTo.Infrastructure
{
    public sealed partial class QuestPdfProjectExporter : IPdfProjectExporter
    {
        private sealed partial class et
        {
            /// <summary>
            /// Adds the date, the client name and the project title as fixed lines, plus the
            /// recipient company and attention lines when they have content.
            /// </summary>
            internal void ComposeRecipient(ColumnDescriptor c)
            {
                c.Item().Text("Fecha: " + bhj(date)).FontSize(8).FontColor(CMuted);
                c.Item().PaddingTop(4).Text("SEÑORES:").FontSize(7.5f).Bold().FontColor(CNavy);
                c.Item().Text(ctx.ClientName).FontSize(10).Bold().FontColor(CText);
                // The company line is dropped when it only repeats the client name, ignoring case.
                // For example, client "Constructora Sur" with company "CONSTRUCTORA SUR" prints
                // the name once.
                if (!string.IsNullOrWhiteSpace(offer.RecipientCompany)
                    && !string.Equals(offer.RecipientCompany, ctx.ClientName, StringComparison.OrdinalIgnoreCase))
                    c.Item().Text(offer.RecipientCompany).FontSize(8).FontColor(CMuted);
                if (!string.IsNullOrWhiteSpace(offer.RecipientName))
                    c.Item().Text($"Atención: {offer.RecipientName}").FontSize(8).Italic().FontColor(CText);
                c.Item().PaddingTop(2).Text($"Proyecto: {ctx.ProjectTitle}").FontSize(8).FontColor(CMuted);
            }

            internal void ComposeOfferReference(ColumnDescriptor c)
            {
                // The whole offer number line is omitted when the number is blank. When the number
                // is present, RevisionTag is appended after the separator whether or not it has
                // text.
                if (!string.IsNullOrWhiteSpace(offer.OfferNumber))
                    c.Item().Text($"Oferta N°: {offer.OfferNumber} · {offer.RevisionTag}")
                        .FontSize(8.5f).Bold().FontColor(CNavy);
                if (!string.IsNullOrWhiteSpace(offer.Reference))
                    c.Item().PaddingTop(2).Text($"Ref.: {offer.Reference}").FontSize(7.5f).FontColor(CMuted);
                // Validity is always printed, even when no offer number or reference exists.
                c.Item().PaddingTop(2).Text($"Validez: {offer.ValidityDays} días corridos")
                    .FontSize(7.5f).FontColor(CMuted);
            }

            internal void ComposeProposalSynthesis(ColumnDescriptor card)
            {
                card.Item().Text("SÍNTESIS DE LA PROPUESTA ECONÓMICA")
                    .FontSize(8).Bold().FontColor(CNavy);
                // Two RelativeItem calls with no weight split the card width evenly between the
                // amount column and the duration and closing column.
                card.Item().PaddingTop(4).Row(cr =>
                {
                    cr.RelativeItem().Column(cc =>
                    {
                        cc.Item().Text("Total Propuesta Bruto (con IVA)").FontSize(8f).FontColor(CMuted);
                        // UF is formatted with cultureES to three decimals with digit grouping,
                        // and CLP with N0 and no decimals. With muestraUf false, only the CLP
                        // figure is shown.
                        cc.Item().Text(muestraUf
                                ? $"UF {netUf.ToString("#,##0.000", cultureES)}  ·  $ {netClp:N0} CLP"
                                : $"$ {netClp:N0}")
                            .FontSize(9.5f).Bold().FontColor(CNavy);
                        if (offer.IncludeIvaNote)
                            cc.Item().Text("Se indica valor Bruto para licitaciones públicas UTM (bruto).").FontSize(7.5f).FontColor(CSubtext);
                    });
                    cr.RelativeItem().Column(cc =>
                    {
                        cc.Item().Text("Plazo de Ejecución Estimado").FontSize(8).FontColor(CMuted);
                        cc.Item().Text(SafeText(offer.ProjectDuration)).FontSize(9).Bold().FontColor(CText);
                        cc.Item().PaddingTop(2).Text("Modalidad de Cierre").FontSize(8).FontColor(CMuted);
                        // ToString on the enum prints the member name as written, for example
                        // SumaAlzada, not a translated label.
                        cc.Item().Text(cost.ClosingPolicy.ToString()).FontSize(7.5f).FontColor(CText);
                    });
                });
            }

            internal void ComposeSignatureRow(RowDescriptor fr)
            {
                // Weights 3 and 2 give the signature column three fifths of the row. The trailing
                // empty item holds the remaining two fifths blank.
                fr.RelativeItem(3).Column(sc =>
                {
                    // The image is only drawn when signature bytes are present. Its box height
                    // comes from OfferSignatureSizing and FitHeight scales the image to that
                    // height, aligned left.
                    if (signatureBytes is not null)
                    {
                        sc.Item().Height(OfferSignatureSizing.HeightPt(offer))
                            .AlignLeft()
                            .Image(signatureBytes).FitHeight();
                    }

                    // A 1-point tall item with a bottom border draws the signature line under the
                    // image, or alone when no image exists.
                    sc.Item().Height(1).BorderBottom(1).BorderColor(CLine);
                    sc.Item().PaddingTop(4).Text(jc(offer.SignatureName)).FontSize(9).Bold().FontColor(CNavy);
                    if (!string.IsNullOrWhiteSpace(offer.SignatureRole))
                        sc.Item().Text(offer.SignatureRole).FontSize(7.5f).FontColor(CMuted);
                    // The SEC line appears if either the registration or the class is filled. The
                    // registration suffix is added only when the registration itself has text.
                    if (!string.IsNullOrWhiteSpace(offer.SignatureRegistroSec)
                        || !string.IsNullOrWhiteSpace(offer.SignatureSecClass))
                    {
                        string secText = "Instalador Autorizado SEC " + jc(offer.SignatureSecClass);
                        if (!string.IsNullOrWhiteSpace(offer.SignatureRegistroSec))
                            secText += $" · Reg. N° {offer.SignatureRegistroSec}";
                        sc.Item().Text(secText).FontSize(7.5f).FontColor(CMuted);
                    }

                    sc.Item().Text(jc(companyName)).FontSize(7.5f).FontColor(CMuted);
                    // Phone and email are joined with a spaced dot, skipping blank values. Phone
                    // only gives just the phone, and both blank give an empty string that the next
                    // check skips.
                    var contact = string.Join("  ·  ",
                        new[] { offer.SignaturePhone, offer.SignatureEmail }
                            .Where(v => !string.IsNullOrWhiteSpace(v)));
                    if (!string.IsNullOrWhiteSpace(contact))
                        sc.Item().Text(contact).FontSize(7.5f).FontColor(CMuted);
                });
                fr.RelativeItem(2);
            }

            internal void ComposeSummaryPage(PageDescriptor page)
            {
                bhk(page);
                page.Content().PaddingHorizontal(36).PaddingTop(14).PaddingBottom(14).Column(col =>
                {
                    bht(col, "Resumen Ejecutivo de la Oferta", "Síntesis económica, parámetros de contratación y estructura de costos");
                    // Header facts sit in two equal columns separated by a fixed 24-point gap.
                    col.Item().PaddingTop(10).Background("#F8FAFC").Border(1).BorderColor(CLine).Padding(10).Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            QuestPdfProjectExporter.SummaryField(c, "Proyecto", ctx.ProjectTitle);
                            QuestPdfProjectExporter.SummaryField(c, "Cliente", ctx.ClientName);
                            QuestPdfProjectExporter.SummaryField(c, "Referencia", QuestPdfProjectExporter.jc(offer.Reference));
                            QuestPdfProjectExporter.SummaryField(c, "N° Oferta", QuestPdfProjectExporter.jc(offer.OfferNumber) + " · " + QuestPdfProjectExporter.jc(offer.RevisionTag));
                        });
                        row.ConstantItem(24);
                        row.RelativeItem().Column(c =>
                        {
                            QuestPdfProjectExporter.SummaryField(c, "Fecha", bhj(date));
                            // The validity line, with its computed end date, is controlled by the
                            // template rather than the offer.
                            if (template.ShowPriceValidity)
                                QuestPdfProjectExporter.SummaryField(c, "Validez", $"{offer.ValidityDays} días · hasta {valid:dd/MM/yyyy}");
                            QuestPdfProjectExporter.SummaryField(c, "Plazo ejec.", QuestPdfProjectExporter.jc(offer.ProjectDuration));
                            QuestPdfProjectExporter.SummaryField(c, "Estado", ctx.BudgetStatus);
                        });
                    });

                    col.Item().PaddingTop(14).Text("DESGLOSE ECONÓMICO Y POLÍTICA DE CIERRE")
                        .FontSize(9.5f).Bold().FontColor(CNavy);

                    col.Item().PaddingTop(6).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(3);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(2);
                        });
                        bhe(table, new[] { "Concepto", "Unidad", "Importe" },
                            new[] { false, true, true });
                        // In UF mode each CLP amount is divided by valorUf and shown with three
                        // decimals in the current culture. For example, 3,700,000 CLP at a valorUf
                        // of 37,000 gives 100 UF.
                        bhf(table, 0, "Subtotal Neto Directo", muestraUf
                            ? $"UF {(cost.CostoDirecto / valorUf):N3}"
                            : $"$ {cost.CostoDirecto:N0}");
                        bhf(table, 1, "Subtotal Neto Total", muestraUf
                            ? $"UF {(cost.SubtotalNeto / valorUf):N3}"
                            : $"$ {cost.SubtotalNeto:N0}");
                        // P0 renders TaxRate as a whole percentage in the current culture, so 0.19
                        // shows as 19 with the culture's percent sign.
                        bhf(table, 2, $"IVA ({cost.TaxRate:P0})", muestraUf
                            ? $"UF {(cost.Iva / valorUf):N3}"
                            : $"$ {cost.Iva:N0}");
                        // The final total reuses the precomputed netUf and netClp instead of
                        // dividing again, and it is the only row passed emphasize: true.
                        bhf(table, 3, "Total Propuesta (PSV)", muestraUf
                            ? $"UF {netUf:N3}  ·  ${netClp:N0}"
                            : $"$ {netClp:N0}", last: false, emphasize: true);
                    });

                    // The value read from UfM2 is treated here as CLP per square metre and
                    // converted to UF. The line is printed only when it is positive.
                    var clpM2 = cost.UfM2;
                    var ufM2 = PriceConversion.ClpToUf(clpM2, valorUf);
                    if (clpM2 > 0)
                    {
                        // The format 0.#### prints up to four UF decimals and drops trailing
                        // zeros.
                        col.Item().PaddingTop(4).AlignRight().Text(
                            $"PSV: UF {ufM2:0.####} / m²  =  ${clpM2:N0} CLP+IVA / m²")
                            .FontSize(7.5f).Bold().FontColor(CSubtext);
                    }

                    // Each of the four known closing policies gets its own explanatory note. Any
                    // other value falls back to a generic note about commercial valuation.
                    string explicacionNota = cost.ClosingPolicy switch
                    {
                        ClosingPolicyType.CostoMas =>
                            "Modalidad Costo + Fee: los costos directos se reembolsan 1:1 previa comprobación de facturas y planillas. El honorario retribuye la administración y dirección técnica.",
                        ClosingPolicyType.SumaAlzada =>
                            "Modalidad Suma Alzada / EPC: el precio ofertado es cerrado e inamovible, e incluye toda contingencia e imprevisto dentro de las especificaciones técnicas licitadas.",
                        ClosingPolicyType.PrecioUnitario =>
                            "Modalidad Precios Unitarios: el pago se liquidará mensualmente según las cantidades efectivamente ejecutadas multiplicadas por los P.U. contractuales.",
                        ClosingPolicyType.CostoObjetivo =>
                            "Modalidad Costo Objetivo Compartido: se pacta un Costo Objetivo con el mandante. Las desviaciones en la liquidación final se compartirán según el porcentaje acordado.",
                        _ => "Este resumen corresponde a la valorización comercial del alcance indicado. El detalle de cubicación y APU queda como respaldo interno.",
                    };

                    col.Item().PaddingTop(10).Background(CHead).BorderLeft(3).BorderColor(CNavy).Padding(10).Text(explicacionNota)
                        .FontSize(8).FontColor(CText).LineHeight(1.3f);

                    // The cost component distribution section is appended after the note, and only
                    // when the offer enables it.
                    if (offer.ShowCostComponentDistribution)
                    {
                        col.Item().PaddingTop(12).Column(bje);
                    }
                });
            }
        }
    }
}
