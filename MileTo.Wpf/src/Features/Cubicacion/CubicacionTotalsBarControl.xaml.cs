namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Totals strip at the foot of the takeoff: material, labour, direct cost, unit and sale prices of
/// the selected partida, bound to <see cref="CubicacionViewModel"/>.
/// </summary>
public partial class CubicacionTotalsBarControl
{
    public CubicacionTotalsBarControl()
    {
        InitializeComponent();
    }
}
