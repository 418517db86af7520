/*
 * Defines the view models a waterfall chart binds to: one per row, axis tick and gridline, plus
 * the mapping from tone keys to brushes. BuildWaterfall fills each row with both star proportions
 * for a Grid layout and absolute pixel geometry for a Canvas. A view can therefore use either
 * layout.
 */
using System.Windows;
using System.Windows.Media;

namespace MileTo.Wpf.Features.Dashboard;

/// <summary>
/// Fila del waterfall horizontal del cockpit: label / importe / barra / conector.
/// Geometría en píxeles lógicos.
/// </summary>
public sealed class DashboardWaterfallRowVm
{
    public string Label { get; init; } = "";
    public string AmountLabel { get; init; } = "";
    public string Sign { get; init; } = "";
    /// <summary>
    /// Example: Sign "+" with AmountLabel "10" shows "+10"; totals carry an empty sign, so they
    /// show the bare amount.
    /// </summary>
    public string SignedAmountLabel => Sign + AmountLabel;
    public string ToneKey { get; init; } = DashboardWaterfallTones.Execution;
    public Brush BarBrush { get; init; } = DashboardKpiBrushes.Blue;
    public bool IsTotal { get; init; }
    public bool IsGrandTotal { get; init; }
    public bool IsDimmed { get; init; }
    public double LeftRatio { get; init; }
    public double WidthRatio { get; init; }
    public double RemainderRatio { get; init; }
    public GridLength BarOffset { get; init; }
    public GridLength BarLength { get; init; }
    public GridLength BarRemainder { get; init; }
    public double RowTop { get; init; }
    public double LabelTop { get; init; }
    public double ValueTop { get; init; }
    public double BarX { get; init; }
    public double BarWidth { get; init; }
    public double BarTop { get; init; }
    public double BarHeight { get; init; } = 16d;
    public double ConnectorX { get; init; } = -1d;
    /// <summary>
    /// −1 is the no-connector marker the composer sets on rows that are followed by a total or end
    /// the chart.
    /// </summary>
    public bool HasConnector => ConnectorX >= 0d;
    public double ConnectorTop { get; init; }
    public double ConnectorBottom { get; init; }
}

public sealed class DashboardWaterfallAxisVm
{
    public double X { get; init; }
    public double Y { get; init; }
    public string Text { get; init; } = "";
}

/// <summary>Gridlines alineadas al eje X.</summary>
public sealed class DashboardWaterfallGridVm
{
    public double X { get; init; }
    public double Y1 { get; init; }
    public double Y2 { get; init; }
}

/// <summary>Tonos semánticos del waterfall.</summary>
public static class DashboardWaterfallTones
{
    public const string Execution = "exec";
    public const string Overhead = "gg";
    public const string Factor = "fact";
    public const string Discount = "neg";
    public const string Tax = "iva";

    /// <summary>
    /// Keys match case-insensitively. The execution and factor keys, unknown keys and null all fall
    /// through to the default blue.
    /// </summary>
    public static Brush ToBrush(string? toneKey) => toneKey switch
    {
        var t when string.Equals(t, Discount, StringComparison.OrdinalIgnoreCase) => DashboardKpiBrushes.RedSoft,
        var t when string.Equals(t, Tax, StringComparison.OrdinalIgnoreCase) => DashboardKpiBrushes.Muted,
        var t when string.Equals(t, Overhead, StringComparison.OrdinalIgnoreCase) => DashboardKpiBrushes.BlueSoft,
        _ => DashboardKpiBrushes.Blue
    };
}
