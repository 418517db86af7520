/*
 * Holds the quote's overhead, profit, equipment added value, risk, discount and VAT percentages,
 * together with the markup method and presentation switches, with defaults of 14% overhead, 18%
 * profit and 19% VAT added to the total. The Safe properties give each percentage held to [0, 100]
 * through the shared ClampPct, which the costing and family helpers also call. Validate reports
 * out-of-range raw values without changing them.
 */
namespace MileTo;

/// <summary>Politica de sobreprecios del cotizador.</summary>
public sealed class MarkupPolicy
{
    public decimal GastosGeneralesPct { get; set; } = 14m;
    public decimal UtilidadPct { get; set; } = 18m;
    public decimal ValorAgregadoEquiposPct { get; set; } = 0m;
    public bool PoliticaCostosExcel { get; set; } = false;
    public decimal RiesgoPct { get; set; } = 0m;
    public MarkupMethod MarkupMethod { get; set; } = MarkupMethod.SobreVenta;
    public decimal DescuentoPct { get; set; } = 0m;
    public decimal IvaPct { get; set; } = 19m;
    public bool IncluirIvaEnTotal { get; set; } = true;
    public bool FactoresPresentacionPorFamilia { get; set; } = false;

    // ─── Porcentajes acotados a [0-100] ─
    public decimal SafeGastosGeneralesPct => ClampPct(GastosGeneralesPct);
    public decimal SafeUtilidadPct => ClampPct(UtilidadPct);
    public decimal SafeValorAgregadoEquiposPct => ClampPct(ValorAgregadoEquiposPct);
    public decimal SafeRiesgoPct => ClampPct(RiesgoPct);
    public decimal SafeDescuentoPct => ClampPct(DescuentoPct);
    public decimal SafeIvaPct => ClampPct(IvaPct);

    /// <summary>
    /// The limits are inclusive: -5 gives 0, 150 gives 100, and 100 stays 100.
    /// </summary>
    public static decimal ClampPct(decimal value)
    {
        if (value < 0m) return 0m;
        if (value > 100m) return 100m;
        return value;
    }

    /// <summary>Valida rango razonable de %. Devuelve lista de avisos.</summary>
    public IReadOnlyList<string> Validate()
    {
        // This checks the raw values rather than the Safe ones, so it warns about values that the
        // Safe properties would quietly clamp. An empty list means every percentage is in range.
        var warnings = new List<string>();
        if (GastosGeneralesPct < 0m || GastosGeneralesPct > 100m)
            warnings.Add($"Gastos generales {GastosGeneralesPct:0.##}% fuera de rango [0-100].");
        if (UtilidadPct < 0m || UtilidadPct > 100m)
            warnings.Add($"Utilidad {UtilidadPct:0.##}% fuera de rango [0-100].");
        if (ValorAgregadoEquiposPct < 0m || ValorAgregadoEquiposPct > 100m)
            warnings.Add($"VA equipos {ValorAgregadoEquiposPct:0.##}% fuera de rango [0-100].");
        if (RiesgoPct < 0m || RiesgoPct > 100m)
            warnings.Add($"Riesgo {RiesgoPct:0.##}% fuera de rango [0-100].");
        if (DescuentoPct < 0m || DescuentoPct > 100m)
            warnings.Add($"Descuento {DescuentoPct:0.##}% fuera de rango [0-100].");
        if (IvaPct < 0m || IvaPct > 100m)
            warnings.Add($"IVA {IvaPct:0.##}% fuera de rango [0-100].");
        return warnings;
    }
}
