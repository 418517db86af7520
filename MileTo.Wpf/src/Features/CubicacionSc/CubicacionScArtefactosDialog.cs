namespace MileTo.Wpf.Features.CubicacionSc;

/// <summary>
/// Floors among which the fixtures of one circuit are distributed.
/// </summary>
internal static class CubicacionScArtefactosDialog
{
    private const string SinZona = "Sin zona";

    /// <summary>
    /// Returns the circuit's floor sections in their order (named after the active project zone
    /// when it still exists), then any active project zone a fixture already uses. "Sin zona" (id
    /// "") leads when the circuit has no floors, or when a fixture has no floor or an unknown one.
    /// </summary>
    public static IReadOnlyList<(string Id, string Nombre)> ResolverPisos(
        CircuitoSCRow circuito,
        IEnumerable<ZonaProyecto>? zonasProyecto,
        IEnumerable<string?> zonaIdsUsadas)
    {
        var activas = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var zona in (zonasProyecto ?? []).Where(z => z.Activa).OrderBy(z => z.Orden))
            activas.TryAdd(zona.Id, zona.Nombre);

        var pisos = new List<(string Id, string Nombre)>();
        var vistos = new HashSet<string>(StringComparer.Ordinal);
        foreach (var tramo in circuito.PisosTramos)
        {
            if (string.IsNullOrEmpty(tramo.ZonaId) || !vistos.Add(tramo.ZonaId))
                continue;
            var nombre = activas.TryGetValue(tramo.ZonaId, out var actual) ? actual : tramo.ZonaNombre;
            pisos.Add((tramo.ZonaId, string.IsNullOrWhiteSpace(nombre) ? SinZona : nombre.Trim()));
        }

        var usadas = zonaIdsUsadas.Select(id => id ?? "").ToList();
        foreach (var id in usadas)
        {
            if (id.Length > 0 && activas.TryGetValue(id, out var nombre) && vistos.Add(id))
                pisos.Add((id, nombre));
        }

        if (pisos.Count == 0 || usadas.Any(id => !vistos.Contains(id)))
            pisos.Insert(0, ("", SinZona));
        return pisos;
    }
}
