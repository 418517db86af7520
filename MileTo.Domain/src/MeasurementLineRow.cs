namespace MileTo;

/// <summary>
/// Línea de medición de una partida: U×L×A×H con signo, o una fórmula libre.
/// </summary>
public sealed class MeasurementLineRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ItemId { get; set; } = "";
    public int Orden { get; set; }
    public string Comentario { get; set; } = "";
    /// <summary>1 suma, -1 resta.</summary>
    public int Signo { get; set; } = 1;
    public decimal Unidades { get; set; }
    public decimal Longitud { get; set; }
    public decimal Anchura { get; set; }
    public decimal Altura { get; set; }
    /// <summary>Fórmula de la parcial en modo avanzado; vacía usa U×L×A×H.</summary>
    public string FormulaParcial { get; set; } = "";
    public string Area { get; set; } = "General";
    public string CubicacionRowId { get; set; } = "";
    public string RecursoId { get; set; } = "";
    /// <summary>
    /// Defaults to -1 rather than 0.
    /// </summary>
    public int ZonaOffset { get; set; } = -1;
    public string Plano { get; set; } = "";
    public string RevisionPlano { get; set; } = "";
    public string Piso { get; set; } = "";
    public string Sector { get; set; } = "";
    public string Nota { get; set; } = "";
    public string Estado { get; set; } = "Pendiente";
    public string Origen { get; set; } = "";
    public DateTime? FechaModificacion { get; set; }
    public string UsuarioModificacion { get; set; } = "";
}
