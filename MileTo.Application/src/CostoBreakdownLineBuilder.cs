
/*
 * Turns a computed cost breakdown and project settings into ordered display rows. It also maps a
 * cost-origin string to a short description and projects overhead (GO) category amounts into a
 * stacked bar about 1000 units wide with a matching legend. BuildLines branches on
 * PoliticaCostosExcel: when true it shows an execution-cost layout with GG, additive utility,
 * equipment VA and a factor-difference row; otherwise it shows a direct-cost layout ending in a
 * subtotal and a utility or margin row. Every row carries a style tag ("regular", "total", "coef",
 * "subtotal", "grand"). IsMetroLine recognises the per-m² row by the label prefix BuildLines gives
 * it.
 */
namespace MileTo;

public static class CostoBreakdownLineBuilder
{
    public static IReadOnlyList<CostoBreakdownLine> BuildLines(CostBreakdown cost, ProjectInfoRow project)
    {
        var lines = new List<CostoBreakdownLine>(28);
        var isCasa = project.PoliticaCostosExcel;

        lines.Add(new CostoBreakdownLine(
            "Mano de obra", cost.ManoObraUf,
            isCasa ? "MO efectiva (módulo o cubicación/APU)" : "Suma de mano de obra valorizada desde APU",
            "regular"));
        // MaterialesUf includes hardware, so it is subtracted here and shown on its own row:
        // MaterialesUf 100 and FerreteriaUf 5 give a Materiales row of 95 and a Ferretería row of
        // 5.
        lines.Add(new CostoBreakdownLine("Materiales", cost.MaterialesUf - cost.FerreteriaUf,
            "Suma de materiales valorizados desde cubicación", "regular"));

        // Any nonzero hardware amount, negative included, gets its own row.
        if (cost.FerreteriaUf != 0m)
        {
            lines.Add(new CostoBreakdownLine(
                $"Ferretería ({project.FerreteriaPct:N1}%)", cost.FerreteriaUf,
                "Porcentaje sobre el costo de materiales de la cubicación. Sin mano de obra y sin equipos.", "regular"));
        }

        lines.Add(new CostoBreakdownLine("Equipos", cost.EquiposUf, "Equipos desde APU / costos complementarios", "regular"));

        // Under the Excel policy the GO row always appears, even at zero; otherwise it appears
        // only when the amount is positive.
        if (isCasa || cost.GastosOperacionalesUf > 0m)
        {
            lines.Add(new CostoBreakdownLine("Gastos operacionales", cost.GastosOperacionalesUf,
                "GO 3.1–3.6 del módulo Costos", "regular"));
        }

        lines.Add(new CostoBreakdownLine("Subcontratos", cost.SubcontratosUf, "Subcontratos desde APU", "regular"));
        lines.Add(new CostoBreakdownLine("Herramientas", cost.HerramientasUf, "Herramientas cuando aplica", "regular"));
        lines.Add(new CostoBreakdownLine("Mermas", cost.MermasUf, "Mermas cuando aplica", "regular"));
        lines.Add(new CostoBreakdownLine("Transporte", cost.TransporteUf, "Transporte desde APU", "regular"));
        lines.Add(new CostoBreakdownLine("Órdenes de cambio", cost.OrdenesCambioUf, "OC aprobadas — separadas de subcontratos", "regular"));
        // Both branches show the same CostoDirectoUf value; only the label and description change,
        // and this is the only row styled "total".
        lines.Add(new CostoBreakdownLine(isCasa ? "Costo de ejecución" : "Costo directo", cost.CostoDirectoUf,
            isCasa ? "Mat + MO + Equipos + GO + complementarios" : "Costo base del presupuesto", "total"));
        lines.Add(new CostoBreakdownLine("Riesgo", cost.RiesgoUf, "Imprevistos / riesgo comercial", "regular"));

        if (isCasa)
        {
            lines.Add(new CostoBreakdownLine($"Gastos generales ({project.GastosGeneralesPct:N1}%)", cost.GastosGeneralesUf,
                "GG sobre Mat + MO + GO (sin equipos)", "coef"));
            lines.Add(new CostoBreakdownLine($"Utilidades ({project.UtilidadPct:N1}%)", cost.UtilidadAditivaUf,
                "Utilidad aditiva sobre Mat + MO + GO", "coef"));
            lines.Add(new CostoBreakdownLine($"VA sobre equipos ({project.ValorAgregadoEquiposPct:N1}%)", cost.ValorAgregadoEquiposUf,
                "Valor agregado solo sobre equipos", "coef"));
            lines.Add(new CostoBreakdownLine("Costo total proyecto", cost.CostoProyectoUf, "Ejecución + GG + UT + VA", "subtotal"));
            lines.Add(new CostoBreakdownLine("Diferencia por factores", cost.DiferenciaFactoresUf,
                "Venta − costo proyecto (aporte de los × de presentación)", "coef"));
        }
        else
        {
            lines.Add(new CostoBreakdownLine($"Gastos generales ({project.GastosGeneralesPct:N1}%)", cost.GastosGeneralesUf,
                "GG sobre costo directo según política", "coef"));
            // The row appears if either the amount or the configured percentage is positive, so a
            // set percentage with no equipment still shows a 0 row.
            if (cost.ValorAgregadoEquiposUf > 0m || project.ValorAgregadoEquiposPct > 0m)
            {
                lines.Add(new CostoBreakdownLine($"VA sobre equipos ({project.ValorAgregadoEquiposPct:N1}%)", cost.ValorAgregadoEquiposUf,
                    "Valor agregado solo sobre equipos", "coef"));
            }

            lines.Add(new CostoBreakdownLine("Subtotal", cost.SubtotalUf, "Costo directo + riesgo + GG + VA", "subtotal"));
            // The comparison ignores case, and a null MarkupMethod falls through to the plain
            // "Utilidad" label.
            var utLabel = string.Equals(project.MarkupMethod, "SobreVenta", StringComparison.OrdinalIgnoreCase)
                ? $"Margen s/ venta ({project.UtilidadPct:N1}%)"
                : $"Utilidad ({project.UtilidadPct:N1}%)";
            lines.Add(new CostoBreakdownLine(utLabel, cost.UtilidadUf,
                "Utilidad / margen según política comercial", "coef"));
        }

        lines.Add(new CostoBreakdownLine("Descuento", cost.DescuentoUf, "Descuento comercial", "regular"));
        lines.Add(new CostoBreakdownLine("Total venta neto", cost.TotalVentaNetoUf, "Total antes de IVA", "subtotal"));
        lines.Add(new CostoBreakdownLine("IVA", cost.IvaUf, "IVA incluido en total", "regular"));
        lines.Add(new CostoBreakdownLine("TOTAL VENTA", cost.TotalVentaUf, "Neto + IVA", "grand"));

        // The per-m² row is added only for a positive area. Its label starts with "$" for CLP
        // budgets and "UF" otherwise, and IsMetroLine depends on exactly these prefixes.
        if (project.MetrosCuadrados > 0m)
        {
            lines.Add(new CostoBreakdownLine(
                $"{(IsClp(project) ? "$" : "UF")} / m² ({project.MetrosCuadrados:N0} m²)",
                cost.UfM2, "Total venta / m²", "regular"));
        }

        return lines;
    }

    public static bool IsClp(ProjectInfoRow project) =>
        string.Equals(project.MonedaPresupuesto, "CLP", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is an ordinal, case-sensitive prefix check against the label built in BuildLines, so
    /// changing that label format stops rows from matching.
    /// </summary>
    public static bool IsMetroLine(string label) =>
        label.StartsWith("UF / m", StringComparison.Ordinal) || label.StartsWith("$ / m", StringComparison.Ordinal);
}

public static class CostoOrigenDescriptor
{
    /// <summary>
    /// Checks run in order and the first match wins: an origin containing both "Cubic" and "APU"
    /// gets the takeoff text. Null or blank input gets a generic text, and unmatched input is
    /// returned unchanged.
    /// </summary>
    public static string Describe(string origen)
    {
        if (string.IsNullOrWhiteSpace(origen)) return "Origen del costo directo";
        if (origen.Contains("Cubic", StringComparison.OrdinalIgnoreCase)) return "Partidas valorizadas desde takeoff";
        if (origen.Contains("APU", StringComparison.OrdinalIgnoreCase)) return "Complementarios y ajustes de APU";
        if (origen.Contains("OC", StringComparison.OrdinalIgnoreCase) || origen.Contains("Orden", StringComparison.OrdinalIgnoreCase))
            return "Órdenes de cambio aprobadas";
        if (origen.Contains("Global", StringComparison.OrdinalIgnoreCase) || origen.Contains("Herramient", StringComparison.OrdinalIgnoreCase)
            || origen.Contains("Merma", StringComparison.OrdinalIgnoreCase))
            return "Recargos globales del motor";
        return origen;
    }
}

/// <summary>Compose “from” GO: barra 0…1000 apilada por categoría (unidades ~ proporción de monto GO).</summary>
public sealed record CostoGoComposeSegment(int PaletteIndex, double WidthUnits, double FillOpacity);

/// <summary>
/// PaletteIndex equals the category's position, the same index its bar segment gets, so colours
/// line up between bar and legend.
/// </summary>
public sealed record CostoGoComposeLegendItem(int PaletteIndex, string Codigo, string PctLabel);

public sealed record CostoGoComposeProjection(
    IReadOnlyList<CostoGoComposeSegment> Segments,
    IReadOnlyList<CostoGoComposeLegendItem> Legend);

/// <summary>
/// Bar widths come from MontoClp; Pct is used only for the legend label.
/// </summary>
public sealed record CostoGoCategoryShare(string Codigo, decimal MontoClp, decimal Pct);

public static class CostoGoComposeProjectionBuilder
{
    public static CostoGoComposeProjection Build(IReadOnlyList<CostoGoCategoryShare> categories, decimal totalGoClp)
    {
        // With no categories, both the bar and the legend are empty.
        if (categories.Count == 0)
            return new CostoGoComposeProjection(Array.Empty<CostoGoComposeSegment>(), Array.Empty<CostoGoComposeLegendItem>());

        // With no positive total, one faint full-width placeholder segment is drawn, and every
        // category is still listed with a "—" label.
        if (totalGoClp <= 0m)
        {
            var segments0 = new List<CostoGoComposeSegment>
            {
                new(0, 1000, 0.22),
            };
            var legend0 = categories
                .Select((c, i) => new CostoGoComposeLegendItem(i, c.Codigo, "—"))
                .ToList();
            return new CostoGoComposeProjection(segments0, legend0);
        }

        var segments = new List<CostoGoComposeSegment>(categories.Count);
        var legend = new List<CostoGoComposeLegendItem>(categories.Count);

        for (var i = 0; i < categories.Count; i++)
        {
            var c = categories[i];
            // The ratio is computed in decimal and then converted to double; the total is known to
            // be positive here.
            var value = (double)(c.MontoClp / totalGoClp);
            // Positive amounts get at least 18 units so thin slices stay visible, and zero or
            // negative amounts get 0.01. A total of 1000 CLP with a category of 5 CLP gives 5
            // units, raised to 18, so widths can add up to more than 1000.
            var width = Math.Max(value * 1000.0, c.MontoClp > 0m ? 18.0 : 0.01);
            segments.Add(new CostoGoComposeSegment(i, width, 1.0));
            // The label formats the supplied Pct with no decimals using the current culture,
            // independent of the width ratio.
            legend.Add(new CostoGoComposeLegendItem(i, c.Codigo, $"{c.Pct:N0}%"));
        }

        return new CostoGoComposeProjection(segments, legend);
    }
}
