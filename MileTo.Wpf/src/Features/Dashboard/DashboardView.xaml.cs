/*
 * Code-behind and value converters for the dashboard summary view. The view asks its view model to
 * load each time the control raises Loaded, and a button handler starts the guided tour. The
 * converters turn view-model data into coordinates on fixed-size drawing canvases: Pareto bar
 * heights, the Pareto cumulative polyline, and the sensitivity chart's line, area, markers, Y-axis
 * labels and single-point X/Y positions. The sensitivity converters share the same plot rectangle
 * (X 60 to 730, Y 20 to 235), so markers positioned with the X and Y converters land on the
 * geometry drawn by SensitivityChartConverter.
 */
using System.Windows;
using System.Windows.Controls;
using MileTo.Wpf.Controls.Tour;

namespace MileTo.Wpf.Features.Dashboard;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
        // WPF can raise Loaded more than once, for example when the control is removed from the
        // visual tree and added back, so Load may run again; a DataContext that is not a
        // DashboardViewModel is ignored.
        Loaded += (_, _) =>
        {
            if (DataContext is DashboardViewModel vm)
            {
                vm.Load();
            }
        };
    }

    /// <summary>Tour guiado mínimo del Resumen Ejecutivo.</summary>
    private void OnStartTourClicked(object sender, RoutedEventArgs e) =>
        TourEngine.StartTour(this, TourCatalog.ResumenTour);
}

/// <summary>
/// Maps a percentage against a maximum to a bar height in pixels on a 200-pixel scale.
/// </summary>
public sealed class ParetoBarHeightConverter : System.Windows.Data.IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // A first value that is not a double becomes 0; a missing or non-positive maximum falls
        // back to 10.
        var pct = values.Length > 0 ? values[0] as double? ?? 0 : 0;
        var max = values.Length > 1 && values[1] is double m && m > 0 ? m : 10;
        // The result is clamped to 1.5..200, so a zero bar stays visible; for example, pct 5 with
        // max 10 gives 100.
        return Math.Max(1.5, Math.Min(200, pct / max * 200));
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotImplementedException();
}

/// <summary>
/// Builds the cumulative-percentage polyline, one point per item, sorted by Rank so the line runs
/// left to right; any other input yields an empty collection.
/// </summary>
public sealed class ParetoCumPointsConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        var points = new System.Windows.Media.PointCollection();
        if (value is IEnumerable<DashboardPartidaVm> items)
        {
            foreach (var item in items.OrderBy(x => x.Rank))
            {
                // Ranks below 1 are treated as 1, and AccumPct is clamped to 0..100 before
                // scaling. For example, rank 3 at 80% gives x = 79 + 2*68 = 215 and y = 250 - 160
                // = 90, so 100% sits at y 50 and 0% at y 250.
                points.Add(new System.Windows.Point(79 + (Math.Max(1, item.Rank) - 1) * 68, 250 - Math.Clamp(item.AccumPct, 0, 100) * 2));
            }
        }
        return points;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotImplementedException();
}

public sealed class SensitivityChartConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// These bounds define the plot rectangle; the Y and X point converters below hard-code the
    /// same numbers.
    /// </summary>
    private const double Left = 60;
    private const double Right = 730;
    private const double Top = 20;
    private const double Bottom = 235;

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        var points = ToPoints(value);
        var geometry = new System.Windows.Media.StreamGeometry();
        using var ctx = geometry.Open();
        // With fewer than two scenarios, ToPoints returns nothing and an empty frozen geometry is
        // returned.
        if (points.Count == 0)
        {
            ctx.Close();
            // A frozen geometry cannot change afterwards and can be shared across threads.
            geometry.Freeze();
            return geometry;
        }

        // The parameter selects what is drawn: "markers", "area", or anything else (including
        // null) for an open line.
        var mode = parameter as string ?? "line";
        if (mode == "markers")
        {
            foreach (var point in points)
            {
                const double radius = 3.5;
                // Each marker is a closed, filled circle of radius 3.5, drawn as two half-circle
                // arcs through the left and right points.
                ctx.BeginFigure(new System.Windows.Point(point.X - radius, point.Y), true, true);
                ctx.ArcTo(new System.Windows.Point(point.X + radius, point.Y), new System.Windows.Size(radius, radius), 0, false, System.Windows.Media.SweepDirection.Counterclockwise, true, false);
                ctx.ArcTo(new System.Windows.Point(point.X - radius, point.Y), new System.Windows.Size(radius, radius), 0, false, System.Windows.Media.SweepDirection.Counterclockwise, true, false);
            }
        }
        else if (mode == "area")
        {
            // The area figure starts and ends on the bottom edge, so the filled shape lies under
            // the curve.
            ctx.BeginFigure(new System.Windows.Point(points[0].X, Bottom), true, true);
            foreach (var point in points)
            {
                ctx.LineTo(point, true, false);
            }
            ctx.LineTo(new System.Windows.Point(points[^1].X, Bottom), true, false);
        }
        else
        {
            // The line figure is open and unfilled, so only its stroke is visible.
            ctx.BeginFigure(points[0], false, false);
            foreach (var point in points.Skip(1))
            {
                ctx.LineTo(point, true, false);
            }
        }

        ctx.Close();
        geometry.Freeze();
        return geometry;
    }

    private static List<System.Windows.Point> ToPoints(object? value)
    {
        var points = new List<System.Windows.Point>();
        if (value is not IEnumerable<DashboardSensitivityPoint> source)
        {
            return points;
        }

        var list = source.ToList();
        // Fewer than two scenarios produce no points, because min and max could not span a range.
        if (list.Count < 2)
        {
            return points;
        }

        var minX = list.Min(p => p.MaterialVariationPct);
        var maxX = list.Max(p => p.MaterialVariationPct);
        var minY = list.Min(p => p.TotalVentaUf);
        var maxY = list.Max(p => p.TotalVentaUf);
        foreach (var item in list)
        {
            // X is normalised between the minimum and maximum variation. When all variations are
            // equal, every point goes to the centre, 60 + 0.5*670 = 395.
            var x = Left + ((maxX == minX ? 0.5 : (double)((item.MaterialVariationPct - minX) / (maxX - minX))) * (Right - Left));
            // Y is inverted so the highest total sits at Top (20); when all totals are equal,
            // points sit at the midpoint 127.5.
            var y = maxY == minY ? (Top + Bottom) / 2 : Bottom - (double)((item.TotalVentaUf - minY) / (maxY - minY)) * (Bottom - Top);
            points.Add(new System.Windows.Point(x, y));
        }

        return points;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotImplementedException();
}

/// <summary>
/// Etiqueta del eje Y del gráfico de sensibilidad: total de venta en UF interpolado entre el
/// máximo y el mínimo de los escenarios según el paso indicado en el parámetro
/// (0 = máximo, 5 = mínimo).
/// </summary>
public sealed class SensitivityAxisLabelConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not IEnumerable<DashboardSensitivityPoint> src)
        {
            return string.Empty;
        }
        var list = src.ToList();
        if (list.Count == 0)
        {
            return string.Empty;
        }
        var axisVal = parameter as string;
        int sigma;
        // A missing or non-numeric parameter is treated as step 0, which gives the maximum.
        sigma = axisVal is not null && int.TryParse(axisVal, out var parsed) ? parsed : 0;
        var max = list.Max(p => p.TotalVentaUf);
        var min = list.Min(p => p.TotalVentaUf);
        // For example, with max 1000, min 500 and step 2, the label is 1000 - 500*2/5 = 800. The
        // interpolated string formats with the current culture, not the converter's culture
        // argument.
        var val = max - (max - min) * sigma / 5m;
        return $"{val:N0}";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotImplementedException();
}

/// <summary>
/// Y-coordinate de un punto del escenario en el lienzo SVG del gráfico de sensibilidad,
/// mapeando el valor más bajo al fondo (Bottom=235) y el más alto al tope (20). Si todos los
/// escenarios tienen el mismo total, todos caen al medio.
/// </summary>
public sealed class SensitivityPointYConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // The parameter is parsed with the binding's culture. Any failure returns 0, which is the
        // top edge of the canvas rather than the plot area.
        if (value is not IEnumerable<DashboardSensitivityPoint> src
            || parameter is not string raw
            || !decimal.TryParse(raw, System.Globalization.NumberStyles.Any, culture, out var target))
        {
            return 0d;
        }
        var list = src.ToList();
        if (list.Count < 2)
        {
            return 0d;
        }
        var minVar = list.Min(p => p.MaterialVariationPct);
        var maxVar = list.Max(p => p.MaterialVariationPct);
        var minV = list.Min(p => p.TotalVentaUf);
        var maxV = list.Max(p => p.TotalVentaUf);
        // The scenario is matched by exact decimal equality on the variation; if none matches, the
        // first scenario's total is used.
        var item = list.FirstOrDefault(p => p.MaterialVariationPct == target) ?? list[0];
        // The constants 235 and 215 equal Bottom and Bottom - Top of SensitivityChartConverter.
        return maxV == minV ? 127.5 : (235 - (double)((item.TotalVentaUf - minV) / (maxV - minV)) * 215);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotImplementedException();
}

/// <summary>
/// Paridad con `SensitivityChartConverter.ToPoints` (X en SVG): el mapeo del eje X es
/// `60 + ((pct - min) / (max - min)) * 670`. Acepta el `MaterialVariationPct` como parámetro y se
/// alinea con la polilínea, que lo lee del mismo VM.
/// </summary>
public sealed class SensitivityPointXConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not IEnumerable<DashboardSensitivityPoint> src
            || parameter is not string raw
            || !decimal.TryParse(raw, System.Globalization.NumberStyles.Any, culture, out var target))
        {
            // The fallback 60 is the left edge of the plot area.
            return 60d;
        }
        var list = src.ToList();
        if (list.Count < 2)
        {
            return 60d;
        }
        var minPct = list.Min(p => p.MaterialVariationPct);
        var maxPct = list.Max(p => p.MaterialVariationPct);
        var item = list.FirstOrDefault(p => p.MaterialVariationPct == target) ?? list[0];
        // Equal variations put the point at the centre, 395, matching ToPoints; an unmatched
        // parameter falls back to the first scenario's position.
        return 60 + ((maxPct == minPct ? 0.5 : (double)((item.MaterialVariationPct - minPct) / (maxPct - minPct))) * 670);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotImplementedException();
}
