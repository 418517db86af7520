/*
 * Turns an APU's labor conditions into a cost multiplier, applies it to labor-type resources and
 * measures how far the real HH yield departs from the estimate. FactorCompuesto sums percentage
 * points from flags, fixed factors and two lookup tables. CostoUnitLabor multiplies by that
 * factor, and RequiereRevisionRendimiento builds on DesviacionRendimientoPct.
 */
using System;

namespace MileTo
{
public static class ApuLaborEngine
{
public static decimal FactorCompuesto(ApuCondicionesLaboralesRow? condiciones)
{
    if (condiciones == null)
        return 1.0m;

    decimal pct = 0;
    pct += condiciones.FactorAlturaPct;

    if (condiciones.TrabajoNocturno)
        pct += condiciones.RecargoNocturnoPct;

    if (condiciones.EdificioEnOperacion)
        pct += condiciones.RecargoOperacionPct;

    pct += FactorDificultadPct(condiciones.NivelDificultad);
    pct += condiciones.FactorRepetitividadPct;
    pct += FactorUbicacionPct(condiciones.Ubicacion, condiciones.FactorUbicacionPct);
    pct += condiciones.FactorCondicionesEspecialesPct;

    // Overtime adds its hours share times its surcharge: 20% of hours at a 50% surcharge adds 10
    // points.
    if (condiciones.HorasExtraordinariasPct > 0 && condiciones.RecargoHoraExtraPct > 0)
        pct += (condiciones.HorasExtraordinariasPct * condiciones.RecargoHoraExtraPct) / 100m;

    // The points become a multiplier with a floor: a total of 55 gives 1.55, while -80 would give
    // 0.2 and is raised to 0.25.
    return Math.Max(0.25m, 1m + (pct / 100m));
}

public static decimal CostoUnitLabor(ApuRecursoRow recurso, ApuCondicionesLaboralesRow? condiciones)
{
    if (recurso == null)
        return 0m;

    // Only labor, HH and subcontract resources are scaled; any other type keeps its unit cost.
    var aplica = recurso.Tipo == ApuTipoRecurso.ManoObra ||
                 recurso.Tipo == ApuTipoRecurso.HH ||
                 recurso.Tipo == ApuTipoRecurso.Subcontrato;
    if (!aplica)
        return recurso.CostoUnitUf;

    return recurso.CostoUnitUf * FactorCompuesto(condiciones);
}

public static decimal? DesviacionRendimientoPct(ApuCondicionesLaboralesRow? condiciones)
{
    // A missing or non-positive estimate gives null and avoids division by zero; a real yield of
    // 12 against an estimate of 10 gives 20.
    if (condiciones == null || condiciones.RendimientoEstimadoHH <= 0)
        return null;

    return ((condiciones.RendimientoRealHH - condiciones.RendimientoEstimadoHH) / condiciones.RendimientoEstimadoHH) * 100m;
}

public static bool RequiereRevisionRendimiento(ApuCondicionesLaboralesRow? condiciones, decimal umbralPct = 25m)
{
    var desv = DesviacionRendimientoPct(condiciones);
    // The absolute value flags both shortfall and excess. A deviation exactly at the threshold, or
    // a null one, is not flagged.
    return desv.HasValue && Math.Abs(desv.Value) > umbralPct;
}

private static decimal FactorDificultadPct(string? nivel)
{
    switch ((nivel ?? "").Trim().ToUpperInvariant())
    {
        case "BAJA": return -5m;
        case "ALTA": return 15m;
        case "EXTREMA": return 30m;
        default: return 0m;
    }
}

private static decimal FactorUbicacionPct(string? ubicacion, decimal manualPct)
{
    // Any nonzero manual percentage, negative ones included, overrides the location table.
    if (manualPct != 0m)
        return manualPct;

    switch ((ubicacion ?? "").Trim().ToUpperInvariant())
    {
        case "ALTURA": return 12m;
        case "SUBTERRÁNEO":
        case "SUBTERRANEO": return 8m;
        case "FACHADA": return 10m;
        case "ESPACIO CONFINADO": return 18m;
        default: return 0m;
    }
}
}
}
