/*
 * Holds the per-family cost report rows, whose values and preformatted labels are all set once
 * through init. Also provides a one-way multi-value converter that turns a family's share fraction
 * and the width of the available track into a bar width in device-independent units.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MileTo.Wpf.Features.Costo;

/// <summary>Fila de totalización por familia (desglose Ferretería por grupo).</summary>
public sealed class FerreteriaFamiliaVm
{
    public string Familia { get; init; } = "";
    public bool IsTotal { get; init; }
    public string MaterialesLabel { get; init; } = "";
    public string MaterialesUfLabel { get; init; } = "";
    public string FerreteriaLabel { get; init; } = "";
    public string FerreteriaUfLabel { get; init; } = "";
}

/// <summary>Fila del informe de costo por familia.</summary>
public sealed class CostoFamiliaVm
{
    public string Familia { get; init; } = "";
    public int MaterialesCount { get; init; }
    public decimal TotalClp { get; init; }
    public decimal TotalUf { get; init; }
    public string TotalLabel { get; init; } = "";
    public string TotalMonedaLabel { get; init; } = "";
    public string CountLabel { get; init; } = "";
    public double Share { get; init; }
    public string ShareLabel { get; init; } = "";
    public double BarWidth { get; init; }
}

/// <summary>Ancho de barra en función de participación y del ancho disponible del track.</summary>
public sealed class FamiliaShareWidthConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Any missing or non-double input becomes 0, which makes the converter return 0 instead of
        // throwing.
        var share = values.Length > 0 && values[0] is double s ? s : 0;
        var track = values.Length > 1 && values[1] is double w ? w : 0;
        // A zero or negative share, or a track that is not yet laid out (width 1 or less, NaN or
        // infinite), draws no bar at all.
        if (share <= 0 || track <= 1 || double.IsNaN(track) || double.IsInfinity(track))
            return 0.0;
        // The share is capped at 1 so the bar never exceeds the track, and a 6-unit floor keeps
        // tiny shares visible. For example, 0.25 of 200 gives 50, while 0.01 of 200 gives 2 and is
        // raised to 6.
        return Math.Max(6, Math.Min(share, 1.0) * track);
    }

    /// <summary>
    /// The binding is only ever one-way, so any write-back throws.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
