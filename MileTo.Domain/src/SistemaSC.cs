/*
 * System code with conductor count and waste percentage for cable lengths.
 */
namespace MileTo;

public sealed class SistemaSC
{
    public string Nombre { get; set; } = "";

    public string Descripcion { get; set; } = "";

    public decimal NumConductores { get; set; } = 3;

    public decimal MermaPct { get; set; }
}
