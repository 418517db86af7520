namespace MileTo;

/// <summary>
/// Detecta partidas no manuales de tipo material (MAT o sin tipo) cuya
/// categoría corresponde a una familia de equipo, y permite
/// reclasificarlas con Tipo=EQ.
/// </summary>
public sealed class ClasificacionEquiposService
{
    /// <summary>
    /// Manually typed rows are excluded so user-set types are never overridden.
    /// </summary>
    public IReadOnlyList<CubicacionRow> Detectar(IEnumerable<CubicacionRow> rows)
    {
        return (rows ?? Enumerable.Empty<CubicacionRow>())
            .Where(r => r is not null && !r.TipoManual && EsMaterial(r) && TipoRecursoFamilia.EsFamiliaEquipo(r.Categoria))
            .ToList();
    }

    public decimal CostoDetectado(IEnumerable<CubicacionRow> rows)
        => Detectar(rows).Sum(r => r.Cantidad * r.MatClpConFallback);

    public int Corregir(IEnumerable<CubicacionRow> rows)
    {
        var corregidas = 0;
        foreach (var row in Detectar(rows))
        {
            // Only the Tipo is rewritten; TipoManual stays false so the row remains automatically
            // classified.
            row.Tipo = "EQ";
            row.TipoManual = false;
            corregidas++;
        }

        return corregidas;
    }

    private static bool EsMaterial(CubicacionRow row)
    {
        // A null or blank Tipo counts as material.
        var tipo = (row.Tipo ?? "MAT").Trim().ToUpperInvariant();
        return tipo.Length == 0 || tipo == "MAT";
    }
}
