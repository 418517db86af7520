/*
 * Builds the immutable snapshot shown in the hero KPI bar. It takes a cost breakdown from the
 * presenter and splits the direct cost into materials, labour and a remainder. It turns those
 * shares into percentages and star widths for a proportional bar, and formats amounts in the
 * active display currency. A health badge is then chosen from the item counts in the summary
 * metrics, while Empty supplies the state used when no budget is open.
 */
using System.Windows;

namespace MileTo.Wpf.Features.Itemizado;

/// <summary>
/// Computa el snapshot completo para la barra de KPI del hero a partir del estado actual del presenter.
/// </summary>
public static class ItemizadoHeroKpiCoordinator
{
    /// <summary>
    /// Each access builds a new snapshot. Materials and labour get equal 50-star widths, so the bar
    /// shows two halves with nothing loaded, even though the percentage texts read 0.0%.
    /// </summary>
    public static ItemizadoHeroKpiSnapshot Empty => new(
        DirectCostText: "$ 0",
        TotalOfferText: "$ 0",
        MarginText: "0.0%",
        MaterialesClp: 0m,
        ManoObraClp: 0m,
        OtrosClp: 0m,
        MaterialesPct: 50.0,
        ManoObraPct: 50.0,
        OtrosPct: 0.0,
        MaterialesText: "$ 0",
        ManoObraText: "$ 0",
        OtrosText: "$ 0",
        MaterialesPctText: "0.0%",
        ManoObraPctText: "0.0%",
        OtrosPctText: "0.0%",
        MaterialesGridLength: new GridLength(50, GridUnitType.Star),
        ManoObraGridLength: new GridLength(50, GridUnitType.Star),
        OtrosGridLength: new GridLength(0),
        TotalPartidas: 0,
        Completas: 0,
        Incompletas: 0,
        SinPrecio: 0,
        Capitulos: 0,
        CompletionPct: 0,
        HealthBadgeText: "Sin partidas",
        HealthBadgeKind: "info",
        HealthDescriptionText: "Abra o cree un presupuesto.");

    /// <summary>
    /// Computa todos los valores del hero KPI.
    /// </summary>
    /// <param name="presenter">Presenter activo del itemizado.</param>
    /// <param name="session">Sesión del proyecto de presupuesto.</param>
    /// <param name="summary">Métricas resumen de partidas.</param>
    /// <param name="capitulosCount">Cantidad de capítulos detectados.</param>
    /// <param name="currencyCtx">Contexto de formato de moneda.</param>
    public static ItemizadoHeroKpiSnapshot Compute(
        ItemizadoPresenter presenter,
        BudgetProjectSession session,
        ItemizadoSummaryMetrics summary,
        int capitulosCount,
        CurrencyPresentationContext currencyCtx)
    {
        CostBreakdown breakdown;
        // Any exception thrown while building the breakdown is swallowed and replaced by a default
        // CostBreakdown, so the KPI bar still renders instead of the refresh failing.
        try
        {
            breakdown = presenter.BuildCostBreakdown();
        }
        catch
        {
            breakdown = new CostBreakdown();
        }

        var total = breakdown.CostoDirectoClp;
        var materiales = breakdown.MaterialesClp;
        var manoObra = breakdown.ManoObraClp;
        // The remainder is clamped at zero. With a total of 1000, materials of 600 and labour of
        // 300, it is 100. If materials plus labour exceed the total, it is 0.
        var otros = Math.Max(0m, total - materiales - manoObra);

        // Shares are computed only for a positive total; otherwise the split falls back to 50/50,
        // as in Empty. For example, 600/1000 gives 60.0, 300/1000 gives 30.0, and the rest gets
        // 10.0.
        var pctMat = total > 0 ? (double)(materiales / total * 100m) : 50.0;
        var pctCap = total > 0 ? (double)(manoObra / total * 100m) : 50.0;
        var pctOtr = total > 0 ? Math.Max(0, 100.0 - pctMat - pctCap) : 0.0;

        // Star widths are floored at 1 so a zero share still shows a sliver. The remainder segment
        // instead collapses to a fixed width of 0 when there is no remainder.
        var wMat = new GridLength(Math.Max(pctMat, 1), GridUnitType.Star);
        var wCap = new GridLength(Math.Max(pctCap, 1), GridUnitType.Star);
        var wOtr = pctOtr > 0 ? new GridLength(pctOtr, GridUnitType.Star) : new GridLength(0);

        var fmtMat = FormatAmount(materiales, currencyCtx);
        var fmtCap = FormatAmount(manoObra, currencyCtx);
        var fmtOtr = FormatAmount(otros, currencyCtx);
        var fmtTot = FormatAmount(total, currencyCtx);

        // The margin comes from the project's UtilidadPct, or 0 when ProjectInfo is null; it is
        // not derived from the breakdown.
        var utilidad = session.ProjectInfo?.UtilidadPct ?? 0;
        var utilidadText = $"{utilidad:N1}%";
        var ventaText = FormatAmount(breakdown.TotalVentaClp, currencyCtx);

        var total_p = summary.TotalPartidas;
        var comp = summary.Completas;
        var incomp = summary.Incompletas;
        var sinPrecio = summary.SinPrecio;
        // Math.Round uses banker's rounding by default, so a CompletedPct of 62.5 shows as 62. The
        // value is forced to 0 when there are no items.
        var completePct = total_p > 0 ? (int)Math.Round(summary.CompletedPct) : 0;

        string cubPctText;
        string cubKind;
        string cubSub;
        // The cases are checked in order: no items gives info, no incomplete items gives ok, and
        // anything else gives warn with the pending count. SinPrecio does not affect the badge.
        if (total_p == 0)
        {
            cubPctText = "Sin partidas";
            cubKind = "info";
            cubSub = "Agregue o importe partidas para comenzar el presupuesto.";
        }
        else if (incomp == 0)
        {
            cubPctText = "100% Cubicado";
            cubKind = "ok";
            cubSub = "Todas las partidas cuentan con cubicación y APU valorizado.";
        }
        else
        {
            cubPctText = $"{incomp} pendientes";
            cubKind = "warn";
            cubSub = $"{incomp} partida(s) requieren APU o cubicación para valorizar.";
        }

        return new ItemizadoHeroKpiSnapshot(
            DirectCostText: fmtTot,
            TotalOfferText: ventaText,
            MarginText: utilidadText,
            MaterialesClp: materiales,
            ManoObraClp: manoObra,
            OtrosClp: otros,
            MaterialesPct: pctMat,
            ManoObraPct: pctCap,
            OtrosPct: pctOtr,
            MaterialesText: fmtMat,
            ManoObraText: fmtCap,
            OtrosText: fmtOtr,
            MaterialesPctText: $"{pctMat:F1}%",
            ManoObraPctText: $"{pctCap:F1}%",
            OtrosPctText: $"{pctOtr:F1}%",
            MaterialesGridLength: wMat,
            ManoObraGridLength: wCap,
            OtrosGridLength: wOtr,
            TotalPartidas: total_p,
            Completas: comp,
            Incompletas: incomp,
            SinPrecio: sinPrecio,
            Capitulos: capitulosCount,
            CompletionPct: completePct,
            HealthBadgeText: cubPctText,
            HealthBadgeKind: cubKind,
            HealthDescriptionText: cubSub);
    }

    /// <summary>
    /// Formatea un monto CLP según la moneda de presentación activa.
    /// </summary>
    private static string FormatAmount(decimal clpAmount, CurrencyPresentationContext ctx)
    {
        // CLP is shown unconverted with no decimals. Other currencies are converted first: USD and
        // EUR show no decimals, and any other code falls through to UF with three decimals.
        if (ctx.Currency == "CLP")
            return $"$ {clpAmount:N0}";
        var converted = ItemizadoCurrencyCoordinator.ConvertClpToDelivery(clpAmount, ctx);
        return ctx.Currency switch
        {
            "USD" => $"US$ {converted:N0}",
            "EUR" => $"€ {converted:N0}",
            _ => $"{converted:N3} UF"
        };
    }
}
