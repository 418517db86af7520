namespace MileTo;

/// <summary>
/// Calcula el factor de ajuste MO (fa_mo) por proyecto.
/// <para>
/// El factor ajusta el costo fijo de mano de obra de las líneas que dependen directamente
/// de cada partida (<c>UsarPorcentajeMo = false</c>), para que la suma de su MO cubierta
/// alcance la MO real del proyecto sin duplicar: si la MO de obra ya cubre todo, fa queda
/// en <see langword="null"/> y la cotización NO cambia.
/// </para>
/// <para>
/// <c>fa_mo = (MoReal - Σ(MoFijaClp_i · Cantidad_i)) / Σ(MoBaseClp_i · Cantidad_i)</c>
/// (sobre las líneas con porcentaje &gt; 0), acotado a [<see cref="FaMinimo"/>, <see cref="FaMaximo"/>].
/// Redondeo a 2 decimales. Si no hay base porcentual para diluir (Σ base = 0) o no queda
/// remanente el resultado queda indefinido (<see cref="FactorAjusteMoResultado.Fa"/>
/// en <see langword="null"/> y <see cref="FactorAjusteMoResultado.PuedeCalcular"/> en false) y
/// el usuario decide.
/// </para>
/// </summary>
public static class FactorAjusteMoCalculator
{
    public static FactorAjusteMoResultado Calcular(
        decimal moRealClp,
        IEnumerable<FactorAjusteMoLinea> lineas)
    {
        // A negative real labour cost is treated as 0, so there is no remaining amount and Fa
        // stays null.
        var realBus = Math.Max(0m, moRealClp);
        var cubierta = 0m;
        var baseTotal = 0m;
        var lineasPorcentaje = 0;

        foreach (var l in lineas ?? Enumerable.Empty<FactorAjusteMoLinea>())
        {
            // Lines with zero or negative quantity are skipped, so they count neither toward the
            // covered labour nor toward the base.
            if (l.Cantidad <= 0m)
            {
                continue;
            }

            // Negative fixed labour is clamped to 0, so it can never raise the remaining amount.
            cubierta += Math.Max(0m, l.MoFijaClp) * l.Cantidad;
            if (l.BasePorcentajeClp > 0m)
            {
                baseTotal += l.BasePorcentajeClp * l.Cantidad;
                lineasPorcentaje++;
            }
        }

        var remanente = realBus - cubierta;
        decimal? fa = null;
        // Example: real 1,000,000, covered 400,000, base 300,000 gives 600,000 / 300,000 = fa
        // 2.00. If covered reaches or passes real, fa stays null.
        if (baseTotal > 0m && remanente > 0m)
        {
            var crudo = remanente / baseTotal;
            // The clamp is applied before rounding, so fa always lies between 0.01 and 1000
            // inclusive.
            fa = Math.Round(Math.Clamp(crudo, FaMinimo, FaMaximo), 2, MidpointRounding.AwayFromZero);
        }

        return new FactorAjusteMoResultado(realBus, cubierta, baseTotal, lineasPorcentaje, fa);
    }

    /// <summary>Cotas del factor para evitar valores absurdos por errores de captura.</summary>
    public const decimal FaMinimo = 0.01m;
    public const decimal FaMaximo = 1000m;
}

/// <summary>
/// Línea proyectada de costo fijo de mano de obra para el cálculo de <c>fa_mo</c>.
/// Modela los dos sabores de una línea cotizada con <c>UsarPorcentajeMo = false</c>:
/// <list type="bullet">
///   <item>Costo fijo propio: <c>MoFijaClp &gt; 0</c>, <c>BasePorcentajeClp = 0</c>.</item>
///   <item>Porcentaje de MO del instalador (típico de partidas manuales): <c>MoFijaClp = 0</c>,
///   <c>BasePorcentajeClp &gt; 0</c> sobre total MO mano de obra.</item>
/// </list>
/// <c>Cantidad</c> es la cantidad cotizada de la línea.
/// </summary>
public readonly record struct FactorAjusteMoLinea(
    decimal MoFijaClp,
    decimal BasePorcentajeClp,
    decimal Cantidad);

/// <summary>
/// Resultado del cálculo de <c>fa_mo</c>: MO rentada, MO cubierta por las líneas y el
/// factor. <c>Fa = null</c> cuando no se puede calcular (no hay línea con base porcentual
/// que diluir o no queda MO remanente); en ese caso el ejecutor debe dejar el campo en null
/// y avisar al usuario.
/// </summary>
public sealed record FactorAjusteMoResultado(
    decimal MoRealClp,
    decimal MoCubiertaClp,
    decimal BasePorcentajeClp,
    int LineasPorcentaje,
    decimal? Fa)
{
    /// <summary>MO remanente que absorben las líneas con %.</summary>
    public decimal RemanenteClp => MoRealClp - MoCubiertaClp;

    /// <summary>
    /// These flags let a caller tell apart the reasons Fa is null: no real labour, no base, or
    /// nothing left to cover.
    /// </summary>
    public bool TienePlanMo => MoRealClp > 0m;
    public bool HayBase => BasePorcentajeClp > 0m;
    public bool PuedeCalcular => Fa is not null;

    /// <summary>
    /// Σ(MO itemizada) de las líneas, usando <paramref name="indiceFa"/>.
    /// Sirve para auditar la cotización resultante: <c>= MoCubiertaClp + base · fa</c>.
    /// </summary>
    public decimal MoItemizadoClp(decimal indiceFa) => MoCubiertaClp + BasePorcentajeClp * Math.Max(0m, indiceFa);

    /// <summary>
    /// Desviación en % entre la MO itemizada y la MO real.
    /// Positivo = sobre el objetivo; en 0 = calce exacto.
    /// </summary>
    public static decimal DesviacionPct(decimal moItemizadoClp, decimal moRealClp)
        => moRealClp == 0m
            ? 0m
            : Math.Round(((moItemizadoClp - moRealClp) / moRealClp) * 100m, 2, MidpointRounding.AwayFromZero);
}
