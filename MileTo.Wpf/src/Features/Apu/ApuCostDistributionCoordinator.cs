/*
 * Turns an APU's direct-cost breakdown into values for a stacked distribution bar. Recalculate
 * stores the five category costs, the direct total, the currency and the UF rate. It then computes
 * each category's percentage of the direct cost and raises one change notification for all
 * properties. Every other member is a read-only projection of that state: star widths for grid
 * columns, visibility flags, and tooltip and badge text. Before the first call everything reads as
 * zero, in CLP.
 */
using System;
using MileTo.Wpf.Infrastructure;
using System.Windows;

namespace MileTo.Wpf.Features.Apu;

/// <summary>
/// Calculador y coordinador de valores de la barra de distribución de costos directos del APU
/// </summary>
public sealed class ApuCostDistributionCoordinator : ViewModelBase
{
    private double matPct;
    private double moPct;
    private double eqPct;
    private double scPct;
    private double otrosPct;

    private decimal costoMat;
    private decimal costoMo;
    private decimal costoEq;
    private decimal costoSc;
    private decimal costoOtros;
    private decimal costoDirecto;

    public double MatPct => matPct;
    public double MoPct  => moPct;
    public double EqPct  => eqPct;
    public double ScPct  => scPct;
    public double OtrosPct => otrosPct;

    /// <summary>
    /// A zero share still gets a 0.0001-star column rather than a zero width.
    /// </summary>
    public GridLength MatWidth => new GridLength(Math.Max(0.0001, matPct), GridUnitType.Star);
    public GridLength MoWidth  => new GridLength(Math.Max(0.0001, moPct),  GridUnitType.Star);
    public GridLength EqWidth  => new GridLength(Math.Max(0.0001, eqPct),  GridUnitType.Star);
    public GridLength ScWidth  => new GridLength(Math.Max(0.0001, scPct),  GridUnitType.Star);

    /// <summary>
    /// Segment flags require more than 0.05%, so 30 out of a direct cost of 100000 (0.03%) is
    /// hidden.
    /// </summary>
    public bool HasCost => costoDirecto > 0m && (matPct + moPct + eqPct + scPct + otrosPct > 0.01);
    public bool HasMat  => matPct > 0.05;
    public bool HasMo   => moPct  > 0.05;
    public bool HasEq   => eqPct  > 0.05;
    public bool HasSc   => scPct  > 0.05;
    public bool HasOtros => otrosPct > 0.05;

    public string MatTooltip => $"Materiales: {matPct:N1}% ({FmtClp(costoMat)}) — Suministros e insumos de la partida";
    public string MoTooltip => $"Mano de Obra: {moPct:N1}% ({FmtClp(costoMo)}) — Horas hombre e instalación eléctrica";
    public string EqTooltip => $"Equipos y Maquinaria: {eqPct:N1}% ({FmtClp(costoEq)}) — Equipamiento e instrumentos";
    public string ScTooltip => $"Subcontratos: {scPct:N1}% ({FmtClp(costoSc)}) — Servicios especializados y pruebas";
    public string OtrosTooltip => $"Transporte y Otros: {otrosPct:N1}% ({FmtClp(costoOtros)}) — Fletes y gastos auxiliares";

    /// <summary>
    /// Static, so one formatter instance serves every coordinator.
    /// </summary>
    private static readonly CurrencyConversionService Currency = new();
    private string moneda = "CLP";
    private decimal valorUfClp = PriceConversion.DefaultValorUfClp;

    private string FmtClp(decimal clp)
    {
        var (p, s) = Currency.FormatMoneyPairFromClp(clp, moneda, valorUfClp, 0m);
        // The secondary amount is appended in parentheses only when the service returns a
        // non-empty one.
        return s.Length > 0 ? p + " (" + s + ")" : p;
    }

    public string MatBadge => $"Materiales {matPct:N1}%";
    public string MoBadge  => $"Mano de Obra {moPct:N1}%";
    public string EqBadge  => $"Equipos {eqPct:N1}%";
    public string ScBadge  => $"Subcontratos {scPct:N1}%";
    public string OtrosBadge => $"Otros {otrosPct:N1}%";

    public void Recalculate(
        decimal mat, decimal mo, decimal eq, decimal sc, decimal otros,
        decimal directo,
        string? moneda = null,
        decimal valorUfClp = 0m)
    {
        costoMat   = mat;
        costoMo    = mo;
        costoEq    = eq;
        costoSc    = sc;
        costoOtros = otros;
        costoDirecto = directo;
        this.moneda = Currency.NormalizeCurrency(moneda);
        // A zero or negative rate falls back to the default UF value.
        this.valorUfClp = valorUfClp > 0m ? valorUfClp : PriceConversion.DefaultValorUfClp;

        if (directo <= 0m)
        {
            matPct = moPct = eqPct = scPct = otrosPct = 0d;
        }
        else
        {
            // For example, mat 400 with directo 1000 gives 40.0. Each share is clamped to 0–100 on
            // its own, so a negative cost shows as 0 and the shares sum to 100 only if the parts
            // add up to directo.
            matPct  = Math.Clamp((double)(mat  / directo * 100m), 0d, 100d);
            moPct   = Math.Clamp((double)(mo   / directo * 100m), 0d, 100d);
            eqPct   = Math.Clamp((double)(eq   / directo * 100m), 0d, 100d);
            scPct   = Math.Clamp((double)(sc   / directo * 100m), 0d, 100d);
            otrosPct= Math.Clamp((double)(otros/ directo * 100m), 0d, 100d);
        }

        // An empty property name tells WPF bindings that every property changed, which covers all
        // the computed members at once.
        OnPropertyChanged(string.Empty);
    }
}
