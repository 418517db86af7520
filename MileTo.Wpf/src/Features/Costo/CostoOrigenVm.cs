/*
 * Init-only view model for one cost origin: materials, labor, equipment and total in UF, plus
 * origin and description labels.
 */
namespace MileTo.Wpf.Features.Costo;

public sealed class CostoOrigenVm
{
    public decimal MaterialesUf { get; init; }
    public decimal ManoObraUf { get; init; }
    public decimal EquiposUf { get; init; }
    public decimal TotalUf { get; init; }
    public string Origen { get; init; } = "";
    public string Descripcion { get; init; } = "";
}
