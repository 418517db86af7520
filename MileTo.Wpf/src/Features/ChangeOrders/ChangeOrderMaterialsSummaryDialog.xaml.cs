/*
 * Builds a modal summary that merges the materials of the given change-order lines into one priced
 * row per code, description, unit and type, and shows a grand total in UF or CLP. The constructor
 * flattens, filters, groups and prices the materials, then fills the grid, the count badge and the
 * total labels. The static Show creates the dialog, sets its owner and blocks until it is closed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MileTo.Wpf.Features.ChangeOrders;

public partial class ChangeOrderMaterialsSummaryDialog : Window
{
    public ChangeOrderMaterialsSummaryDialog(
        IEnumerable<ChangeOrderLineVm> lineas,
        bool muestraUf,
        decimal ufRate)
    {
        InitializeComponent();
        // The owner defaults to the main window, and Show may replace it.
        Owner = Application.Current?.MainWindow;

        // A zero or negative ufRate falls back to the default, so the later rate checks fail only
        // if that default is not positive.
        var rate = ufRate > 0m ? ufRate : PriceConversion.DefaultValorUfClp;

        // Null line lists or null Materiales count as empty, and rows with neither a code nor a
        // description are dropped.
        var consolidado = (lineas ?? Enumerable.Empty<ChangeOrderLineVm>())
            .SelectMany(l => l.Materiales ?? Enumerable.Empty<CubicacionRow>())
            .Where(m => !string.IsNullOrWhiteSpace(m.Codigo) ||
                        !string.IsNullOrWhiteSpace(m.Descripcion))
            .ToList();

        // Keys are trimmed, and a missing unit or type becomes "UN" or "MAT", so " A1" and "A1"
        // merge into one row.
        var agrupadoTodos = consolidado
            .GroupBy(m => (
                Codigo: (m.Codigo ?? "").Trim(),
                Desc:   (m.Descripcion ?? "").Trim(),
                Unidad: (m.Unidad ?? "UN").Trim(),
                Tipo:   (m.Tipo ?? "MAT").Trim()))
            .Select(g =>
            {
                var cant      = g.Sum(x => x.Cantidad);
                // Material and labor are each rounded to whole pesos per row before summing, so
                // 2.5 × 101 = 252.5 becomes 253.
                var totalClp  = g.Sum(x =>
                    System.Math.Round(
                        x.Cantidad * x.MatClpConFallback,
                        0, System.MidpointRounding.AwayFromZero) +
                    System.Math.Round(
                        x.Cantidad * x.MoClpConFallback,
                        0, System.MidpointRounding.AwayFromZero));
                var totalUf = rate > 0m
                    ? PriceConversion.ClpToUf(totalClp, rate)
                    : 0m;
                return new ChangeOrderConsolidatedMaterialRow
                {
                    Tipo           = g.Key.Tipo,
                    Codigo         = g.Key.Codigo,
                    Descripcion    = g.Key.Desc,
                    Unidad         = g.Key.Unidad,
                    CantidadTotal  = cant,
                    SubtotalClp    = totalClp,
                    SubtotalUf     = totalUf,
                    SubtotalDisplay = muestraUf
                        ? $"{totalUf:N3} UF"
                        : $"$ {totalClp:N0}",
                };
            })
            .OrderBy(r => r.Codigo)
            .ToList();

        ConsolidadoGrid.ItemsSource = agrupadoTodos;
        CountBadgeText.Text = $"{agrupadoTodos.Count} recursos consolidados";

        // Cálculo de subtotales de totalizador respetando UF vs CLP
        var totalSoloMatClp = agrupadoTodos.Sum(g => g.SubtotalClp);
        // The UF total converts the sum of the rounded CLP subtotals once, so it can differ
        // slightly from adding the rows' UF values.
        var totalSoloMatUf = rate > 0m
            ? PriceConversion.ClpToUf(totalSoloMatClp, rate)
            : 0m;

        if (muestraUf)
        {
            TotalMatText.Text     = $"{totalSoloMatUf:N3} UF";
            TotalGeneralText.Text = $"{totalSoloMatUf:N3} UF";
        }
        else
        {
            TotalMatText.Text     = $"$ {totalSoloMatClp:N0}";
            TotalGeneralText.Text = $"$ {totalSoloMatClp:N0}";
        }
    }

    public static void Show(
        Window owner,
        IEnumerable<ChangeOrderLineVm> lineas,
        bool muestraUf,
        decimal ufRate)
    {
        var w = new ChangeOrderMaterialsSummaryDialog(lineas, muestraUf, ufRate);
        // A null owner keeps the main window set by the constructor.
        if (owner is not null) w.Owner = owner;
        w.ShowDialog();
    }
}
