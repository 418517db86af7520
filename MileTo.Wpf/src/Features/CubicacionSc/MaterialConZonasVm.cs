/*
 * Material row in the flat list holding one quantity wrapper per zone. RecalcTotal sums the
 * wrappers' text into Total and then tells each wrapper to re-notify its value.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace MileTo.Wpf.Features.CubicacionSc;

public sealed class MaterialConZonasVm : FlatRowVm
{
    public override bool IsGroupHeader => false;

    public string Nombre { get; init; } = "";
    public string Unidad { get; init; } = "";
    public string Categoria { get; init; } = "";
    public decimal Total { get; set; }

    public string Codigo       => Nombre;
    public string Descripcion  => Nombre;
    public string TotalDisplay => Total.ToString("#,##0.##");
    public string CodigoDisplay => Nombre;

    public ObservableCollection<ZonaQtyWrapper> ZonaQties { get; } = new();

    internal ResumenScTomarViewModel? _parent;

    public void RecalcTotal()
    {
        // Text that fails to parse in the current culture counts as zero, so zones "3", "abc", ""
        // and "4" total 7.
        Total = ZonaQties.Sum(z => decimal.TryParse(z.Text, out var d) ? d : 0m);
        foreach (var z in ZonaQties)
            z.NotifyValueChanged();
    }
}
