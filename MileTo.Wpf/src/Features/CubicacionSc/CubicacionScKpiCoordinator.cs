/*
 * Computes the summary figures shown in the SC cubing toolbar from the boards and their circuits,
 * without changing any data. Every method first returns a zero-valued result when the empty state
 * is on or there is nothing to measure, then sums over the circuits that count for that figure.
 * Power, imbalance and SEC conformity rely on CuadroCargasSecEngine; the rest add circuit
 * properties directly.
 */
namespace MileTo.Wpf.Features.CubicacionSc;

/// <summary>
/// Pure KPI and toolbar metrics for CubicacionSc workspace.
/// </summary>
internal static class CubicacionScKpiCoordinator
{
    public static string GetCanalizacionText(bool showEmptyState, IReadOnlyList<CuadroCargaSCRow>? cuadros)
    {
        if (showEmptyState || cuadros is null || cuadros.Count == 0) return "0 m";
        // Only active circuits count; reserves add no meters.
        var totalMetros = cuadros
            .SelectMany(cuadro => cuadro.Circuitos)
            .Where(c => c.EsActivo)
            .Sum(c => c.MetrosBandejaEfectivo + c.MetrosTuberiaEfectivo);
        return $"{totalMetros:N1} m";
    }

    public static int GetCircuitosCount(bool showEmptyState, IReadOnlyList<CuadroCargaSCRow>? cuadros)
    {
        if (showEmptyState || cuadros is null || cuadros.Count == 0) return 0;
        // Unlike meters and boxes, this count also includes reserves that are equipped.
        return cuadros.Sum(t => t.Circuitos.Count(c => c.EsActivo || c.EsReservaEquipada));
    }

    public static string GetCajasTerminalesText(
        bool showEmptyState,
        IReadOnlyList<CuadroCargaSCRow>? cuadros,
        CubicacionScConfig? config)
    {
        if (showEmptyState || cuadros is null || cuadros.Count == 0) return "0 un / 0.0 m";

        var circuitosActivos = cuadros
            .SelectMany(cuadro => cuadro.Circuitos)
            .Where(c => c.EsActivo)
            .ToList();

        var totalCajas = circuitosActivos.Sum(c => c.TotalCajasEfectivas);

        decimal metrosFlexibles = 0m;
        foreach (var circuito in circuitosActivos)
        {
            // Finds the first flexible-conduit entry whose diameter equals the circuit's conduit
            // size, ignoring case; with no config or no match the circuit adds boxes but no
            // flexible meters.
            var flexMap = config?.Flexibles?.FirstOrDefault(f =>
                string.Equals(f.Diametro, circuito.SeccionTuberia, StringComparison.OrdinalIgnoreCase));
            if (flexMap is not null && circuito.TotalCajasEfectivas > 0 && flexMap.MetrosPorCaja > 0)
            {
                // Example: 4 effective boxes with an entry of 1.5 meters per box add 6.0 m.
                metrosFlexibles += circuito.TotalCajasEfectivas * flexMap.MetrosPorCaja;
            }
        }

        return $"{totalCajas} un / {metrosFlexibles:N1} m";
    }

    public static string GetPotenciaText(bool showEmptyState, IReadOnlyList<CuadroCargaSCRow>? cuadros)
    {
        if (showEmptyState || cuadros is null || cuadros.Count == 0) return "0.0 kW";
        var activos = cuadros.SelectMany(cuadro => cuadro.Circuitos)
            .Where(c => c.EsActivo || c.EsReservaEquipada)
            .ToList();
        // Returned early so no power estimate is attempted when no circuit counts.
        if (activos.Count == 0) return "0.0 kW";
        var wTotal = activos.Sum(CuadroCargasSecEngine.EstimateCircuitPowerW);
        // Watts are divided by 1000 and rounded to one decimal, so 12,345 W shows as 12.3 kW.
        var kw = Math.Round(wTotal / 1000m, 1);
        return $"{kw:N1} kW";
    }

    public static string GetDesbalanceText(bool showEmptyState, CuadroCargaSCRow? cuadro)
    {
        if (showEmptyState || cuadro is null)
            return "0.0% SEC";
        // Computed for the single board given, not for all boards, and recomputed on each call.
        var sec = CuadroCargasSecEngine.CalculateTableroSummary(cuadro);
        return $"{sec.PorcentajeDesbalance:N1}% {(sec.ConformeSec ? "✓ SEC" : "⚠ Desbalance")}";
    }

    public static bool GetIsDesbalanceConformeSec(bool showEmptyState, CuadroCargaSCRow? cuadro)
    {
        // With no board, reports conformity so no imbalance warning is shown.
        if (showEmptyState || cuadro is null)
            return true;
        return CuadroCargasSecEngine.CalculateTableroSummary(cuadro).ConformeSec;
    }
}
