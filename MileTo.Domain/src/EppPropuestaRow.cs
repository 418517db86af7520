namespace MileTo;

/// <summary>
/// Propuesta sencilla de Equipos de Protección Personal (EPP) para el prevencionista.
/// </summary>
public sealed class EppItemRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Concepto { get; set; } = "";

    /// <summary>
    /// Quantity and unit price are stored separately; no line total is kept on the row.
    /// </summary>
    public decimal Cantidad { get; set; }

    /// <summary>
    /// Unit price in CLP.
    /// </summary>
    public decimal PrecioUnitarioClp { get; set; }
}

public sealed class EppSeccionRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Titulo { get; set; } = "";

    /// <summary>Badge corto (ej "P01", "PRE-1").</summary>
    public string Badge { get; set; } = "";

    /// <summary>
    /// Sections group items; each item keeps its own Id apart from the section's.
    /// </summary>
    public List<EppItemRow> Items { get; set; } = new();
}
