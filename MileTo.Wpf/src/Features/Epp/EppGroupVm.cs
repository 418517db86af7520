/*
 * Display models for an EPP group and its line items. Each item derives its total from quantity
 * times unit price, rounded to whole units, and the group sums those totals into a subtotal that
 * it divides by its headcount (Dotacion) for a per-worker cost. Label properties carry the
 * culture-formatted strings. Apart from the Items collection, PorcentajeTotal is the only value
 * that can change after construction, and it notifies its two dependent properties.
 */
using System.Collections.ObjectModel;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Epp;

/// <summary>
/// ViewModel de un ítem dentro de un EPP
/// </summary>
public sealed class EppGroupItemVm : ViewModelBase
{
    public string Concepto { get; init; } = "";
    public string Uso { get; init; } = "";
    public decimal Cantidad { get; init; }
    public decimal PrecioUnitario { get; init; }
    /// <summary>
    /// Math.Round without a mode rounds halves to even; Cantidad 1.5 at 3 gives 4.5, shown as 4.
    /// </summary>
    public decimal Total => Math.Round(Cantidad * PrecioUnitario);
    public string CantidadLabel => $"{Cantidad:N1}";
    public string PrecioUnitarioLabel => $"$ {PrecioUnitario:N0}";
    public string TotalLabel => $"$ {Total:N0}";
}

/// <summary>
/// ViewModel de un grupo completo de EPP
/// </summary>
public sealed class EppGroupVm : ViewModelBase
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Titulo { get; init; } = "";
    public string Subtitulo { get; init; } = "";
    public string Icon { get; init; } = "👷";
    public int Dotacion { get; init; }
    /// <summary>
    /// A zero or negative headcount shows the general team label.
    /// </summary>
    public string DotacionLabel => Dotacion > 0 ? $"{Dotacion} operarios" : "Equipo general";
    public string BadgeText { get; init; } = "";
    public string BadgeBrush { get; init; } = "Brush.BlueSoft";
    public string BadgeBorderBrush { get; init; } = "Brush.BlueFocus";
    public string AccentBrush { get; init; } = "Brush.Blue";

    public ObservableCollection<EppGroupItemVm> Items { get; } = [];

    /// <summary>
    /// Recomputed on each read from the items' already rounded totals.
    /// </summary>
    public decimal Subtotal => Items.Sum(i => i.Total);
    public string SubtotalLabel => $"$ {Subtotal:N0}";

    /// <summary>
    /// Zero headcount returns 0 instead of dividing; a 100000 subtotal over 12 workers gives
    /// 8333.33, rounded to 8333.
    /// </summary>
    public decimal CostoPorTrabajador => Dotacion > 0 ? Math.Round(Subtotal / Dotacion) : 0m;
    public string CostoPorTrabajadorLabel => Dotacion > 0 ? $"$ {CostoPorTrabajador:N0} / trabajador" : "Costo distribuido";

    public double PorcentajeTotal
    {
        get => field;
        set
        {
            // Dependent properties are notified only when SetProperty reports a change.
            if (SetProperty(ref field, value))
            {
                OnPropertyChanged(nameof(PorcentajeLabel));
                OnPropertyChanged(nameof(PorcentajeProgress));
            }
        }
    }

    /// <summary>
    /// PorcentajeTotal is a fraction; P1 multiplies by 100, so 0.25 shows as 25.0 %.
    /// </summary>
    public string PorcentajeLabel => $"{PorcentajeTotal:P1}";
    /// <summary>
    /// Scaled to 0..100 and clamped, so 1.3 gives 100 and -0.1 gives 0.
    /// </summary>
    public double PorcentajeProgress => Math.Clamp(PorcentajeTotal * 100, 0, 100);
}
