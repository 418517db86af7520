namespace MileTo;

public sealed class CuadroCargaSCRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Nombre { get; set; } = "TDA SC";

    public string Descripcion { get; set; } = "";

    public int CircuitosProyectados { get; set; } = 40;

    public List<CircuitoSCRow> Circuitos { get; set; } = new();

    /// <summary>
    /// Tipo de cuadro por departamento / área:
    /// «Generales» (sin prefijo), «Deptos» (prefijo D##-) u «Otros/…» (prefijo O##-).
    /// </summary>
    public string Categoria { get; set; } = "Generales";

    /// <summary>
    /// True by category or by "DEPTO"/"DEPARTAMENTO" in the name or Id, case-insensitive; null
    /// Nombre or Id counts as no match.
    /// </summary>
    public bool EsDepto => string.Equals(Categoria, "Deptos", StringComparison.OrdinalIgnoreCase) ||
                           (Nombre?.Contains("DEPTO", StringComparison.OrdinalIgnoreCase) ?? false) ||
                           (Nombre?.Contains("DEPARTAMENTO", StringComparison.OrdinalIgnoreCase) ?? false) ||
                           (Id?.Contains("DEPTO", StringComparison.OrdinalIgnoreCase) ?? false);
}
