/*
 * Turns C.SC material totals into cubicación rows under one fixed itemized partida. BuildResult
 * only counts totals and checks flexible configuration for a preview, leaving both price counts at
 * zero. Apply finds or creates the partida, replaces its rows, prices each total from the material
 * catalog and returns the priced and unpriced counts. BuildResumenHash gives a text fingerprint of
 * the totals in the same key order Apply uses.
 */
using System.Globalization;
using System.Text;

namespace MileTo;

/// <summary>
/// Resultado de enviar cubicación C.SC al presupuesto.
/// </summary>
public sealed record SendCubicacionSCResult(
    int TotalMateriales,
    int ConPrecio,
    int SinPrecio,
    string PartidaDescripcion,
    bool HayFlexiblesSinConfig);

/// <summary>
/// Lógica pura (totales → filas de cubicación + previsualización).
/// </summary>
public static class CubicacionSCBudgetService
{
    private const string PartidaDesc = "CUBICACION SERVICIOS COMUNES (C.SC)";
    private const string PartidaItem = "C.SC";

    /// <summary>Previsualización: no muta proyecto; <c>null</c> si no hay totales.</summary>
    public static SendCubicacionSCResult? BuildResult(
        IReadOnlyDictionary<string, CubicacionSCEngine.MaterialSC> totals,
        IEnumerable<CuadroCargaSCRow> cuadros,
        CubicacionScConfig config)
    {
        // Empty totals yield null, so there is no preview to show.
        if (totals.Count == 0)
            return null;

        var hayFlexiblesSinConfig = CubicacionSCEngine.HasFlexiblesWithoutConfig(cuadros, config);
        return new SendCubicacionSCResult(totals.Count, 0, 0, PartidaDesc, hayFlexiblesSinConfig);
    }

    /// <summary>Aplica totales al proyecto (itemizado + cubicación).</summary>
    public static SendCubicacionSCResult? Apply(
        IReadOnlyDictionary<string, CubicacionSCEngine.MaterialSC> totals,
        IEnumerable<CuadroCargaSCRow> cuadros,
        CubicacionScConfig config,
        List<ItemizadoRow> itemizado,
        List<CubicacionRow> cubicacion,
        IEnumerable<MaterialRow> materiales)
    {
        ArgumentNullException.ThrowIfNull(totals);
        ArgumentNullException.ThrowIfNull(itemizado);
        ArgumentNullException.ThrowIfNull(cubicacion);
        ArgumentNullException.ThrowIfNull(materiales);

        var hayFlexiblesSinConfig = CubicacionSCEngine.HasFlexiblesWithoutConfig(cuadros, config);

        // The partida is found by description, ignoring case, not by its Item code; a different
        // description leads to a second partida being created.
        var partida = itemizado.FirstOrDefault(i =>
            string.Equals(i.Descripcion, PartidaDesc, StringComparison.OrdinalIgnoreCase));

        if (partida == null)
        {
            partida = new ItemizadoRow
            {
                Id = Guid.NewGuid().ToString("N"),
                Item = PartidaItem,
                Descripcion = PartidaDesc,
                Unidad = "GL",
                Cantidad = 1m
            };
            itemizado.Add(partida);
        }

        // The partida's earlier rows are cleared first, so repeated Apply calls replace rows
        // instead of duplicating them; this ItemId match is exact and case-sensitive.
        cubicacion.RemoveAll(c => c.ItemId == partida.Id);

        // Blank descriptions are skipped, and when several materials share a description, ignoring
        // case, the first in sequence order wins; codes below follow the same rule.
        var materialsByDesc = materiales
            .Where(m => !string.IsNullOrWhiteSpace(m.Descripcion))
            .GroupBy(m => m.Descripcion, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var materialsByCodigo = materiales
            .Where(m => !string.IsNullOrWhiteSpace(m.Codigo))
            .GroupBy(m => m.Codigo, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        int conPrecio = 0;
        int n = 1;
        // Sorting keys makes fallback codes stable across runs, and n advances for every total,
        // priced or not: with keys "a", "b", "c" where only "c" is unmatched, it gets CSC-003.
        foreach (var kvp in totals.OrderBy(static k => k.Key, StringComparer.OrdinalIgnoreCase))
        {
            var mat = ResolveMaterial(kvp.Key, materialsByDesc, materialsByCodigo);

            // Quantity is rounded to two decimals, prices default to 0 when no material matched,
            // and the unit comes from the material unless that is empty.
            cubicacion.Add(new CubicacionRow
            {
                ItemId = partida.Id,
                Codigo = mat?.Codigo ?? $"CSC-{n:000}",
                Descripcion = kvp.Key,
                Unidad = !string.IsNullOrEmpty(mat?.Unidad) ? mat!.Unidad : kvp.Value.Unidad,
                Cantidad = Math.Round(kvp.Value.Cantidad, 2),
                MatClp = mat?.MatClp ?? 0,
                MoClp = mat?.MoClp ?? 0,
                MatUf = mat?.MatUf ?? 0,
                MoUf = mat?.MoUf ?? 0,
                Tipo = "MAT",
                Area = PartidaItem
            });

            if (mat != null) conPrecio++;
            n++;
        }

        return new SendCubicacionSCResult(totals.Count, conPrecio, totals.Count - conPrecio, PartidaDesc, hayFlexiblesSinConfig);
    }

    private static MaterialRow? ResolveMaterial(
        string key,
        IReadOnlyDictionary<string, MaterialRow> byDescripcion,
        IReadOnlyDictionary<string, MaterialRow> byCodigo)
    {
        // Description is tried before code, so a key equal to one material's description and
        // another's code resolves to the first.
        if (byDescripcion.TryGetValue(key, out var m)) return m;
        if (byCodigo.TryGetValue(key, out m)) return m;
        return null;
    }

    /// <summary>Huella determinista de totales (ordenada por clave sin distinguir mayúsculas); inmune al orden del diccionario.</summary>
    public static string BuildResumenHash(IReadOnlyDictionary<string, CubicacionSCEngine.MaterialSC> totals)
    {
        // Example: {"Tubo"=1.5, "codo"=2} gives "codo=2;Tubo=1.5;"; the format rounds 1.234 to
        // "1.23", and the invariant culture keeps '.' as the separator.
        var sb = new StringBuilder();
        foreach (var kvp in totals.OrderBy(static k => k.Key, StringComparer.OrdinalIgnoreCase))
            sb.Append(kvp.Key).Append('=')
              .Append(kvp.Value.Cantidad.ToString("0.##", CultureInfo.InvariantCulture))
              .Append(';');
        return sb.ToString();
    }
}
