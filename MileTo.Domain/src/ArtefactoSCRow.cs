namespace MileTo;

public sealed class ArtefactoSCRow
{
    public string Nombre { get; set; } = "";

    public string Categoria { get; set; } = "Otro";

    /// <summary>
    /// Defaults to one unit, so a newly added row already counts toward boxes and drops once named.
    /// </summary>
    public decimal Cantidad { get; set; } = 1;

    public decimal AlturaBajada { get; set; }

    /// <summary>Zona en planos (piso/nivel); vacío = sin asignar en plano.</summary>
    public string ZonaId { get; set; } = "";
}
