namespace MileTo;

/// <summary>
/// Plantilla de APU reutilizable. Guarda los recursos del APU (en JSON) para poder
/// instanciarlos en cualquier proyecto nuevo sin estar atada a uno específico.
/// </summary>
public sealed class ApuTemplateRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Nombre { get; set; } = "";
    public string Categoria { get; set; } = ""; // Estructuras, Bandejas, Puesta a tierra, Excavaciones, Electricidad, Auxiliares
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "";
    /// <summary>
    /// Serialized resource list; "[]" means a template with no resources.
    /// </summary>
    public string JsonRecursos { get; set; } = "[]";
    /// <summary>
    /// Stored in UTC, unlike the AppClock timestamps on the other rows.
    /// </summary>
    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    public DateTime ActualizadoEn { get; set; } = DateTime.UtcNow;
}
