/*
 * Turns a list of cost shares into donut segments. Each share's non-negative percentage is divided
 * by their sum and mapped to a slice of 360 degrees, starting at the top and running clockwise.
 * Each slice is drawn as a frozen open arc on a circle around Center. Each segment also gets an
 * amount label with any bracketed suffix trimmed, and a fallback brush picked by position when the
 * share has none. The partial control only loads its XAML.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MileTo.Wpf.Features.Dashboard;

/// <summary>
/// Builds the "Composición de la venta" data with WPF typed geometry for a premium dashboard donut.
/// </summary>
public static class DashboardCompositionComposer
{
    /// <summary>
    /// Arc points lie at this distance from (Center, Center), so on each axis they stay between 24
    /// and 176.
    /// </summary>
    public const double Radius = 76.0;
    public const double Center = 100.0;
    /// <summary>
    /// Each drawn arc stops this many degrees short of its slice end, leaving a gap, while the
    /// cursor still advances by the full slice.
    /// </summary>
    public const double GapDegrees = 3.2;

    /// <summary>
    /// Normalizes the supplied shares and returns a presentation-ready composition view model.
    /// </summary>
    public static DashboardCompositionVm Build(
        IReadOnlyList<DashboardCostShareVm>? shares,
        string totalLabel,
        string insight,
        string totalCaption = "Total venta")
    {
        shares ??= Array.Empty<DashboardCostShareVm>();
        // An empty list yields a model with only the two labels set; Insight, Segments and
        // Circumference keep their defaults.
        if (shares.Count == 0) return new DashboardCompositionVm { TotalLabel = totalLabel, TotalCaption = totalCaption };

        // For radius 76 this is about 477.5; it is only passed through to the view model.
        const double circ = 2.0 * Math.PI * Radius;
        double total = 0;
        foreach (var s in shares) total += Math.Max(0, s.PercentageValue);
        // If every percentage is zero or negative, the divisor becomes 1 so each share is 0
        // instead of dividing by zero.
        if (total <= 0) total = 1;

        var segments = new List<DashboardCompositionSegmentVm>(shares.Count);
        // In WPF's y-down coordinates -90 degrees points straight up, so slices begin at twelve
        // o'clock.
        double cursor = -90; // ángulo inicial
        for (int i = 0; i < shares.Count; i++)
        {
            var s = shares[i];
            double share = Math.Max(0, s.PercentageValue) / total;
            double full = 360.0 * share;

            double start = cursor;
            // Example: shares 30 and 70 give slices of 108 and 252 degrees; the first arc runs
            // from -90 to 14.8, the second from 18 to 266.8.
            double endDeg = start + full - GapDegrees;

            Geometry arcGeom = Geometry.Empty;
            // Slices of 3.2 degrees or less would end before they start, so they get empty
            // geometry.
            if (endDeg > start)
                arcGeom = BuildArc(start, endDeg);

            // Strip percentage from amount label for cleaner display
            var amtLabel = s.AmountLabel ?? "";
            int parenIdx = amtLabel.IndexOf(" (", StringComparison.Ordinal);
            // "A (5%)" becomes "A"; a label that starts with " (" or lacks it is kept whole.
            string amountOnly = parenIdx > 0 ? amtLabel.Substring(0, parenIdx) : amtLabel;

            segments.Add(new DashboardCompositionSegmentVm
            {
                Label = s.Label,
                AmountLabel = amountOnly,
                AmountFullLabel = amtLabel,
                PercentageLabel = s.PercentageLabel,
                PercentageValue = s.PercentageValue,
                ShareLabel = $"{(share * 100.0):N1}%",
                AccentBrush = s.AccentBrush ?? BrushFor(i),
                ArcGeometry = arcGeom
            });

            cursor += full;
        }

        return new DashboardCompositionVm
        {
            Segments = segments,
            TotalLabel = totalLabel,
            TotalCaption = totalCaption,
            Insight = insight,
            Circumference = circ
        };
    }

    /// <summary>
    /// Builds a real arc path using WPF PathFigure/ArcSegment.
    /// </summary>
    private static Geometry BuildArc(double startDegrees, double endDegrees)
    {
        double a1 = startDegrees * Math.PI / 180.0;
        double a2 = endDegrees * Math.PI / 180.0;

        var start = new Point(
            Center + Radius * Math.Cos(a1),
            Center + Radius * Math.Sin(a1));
        var end = new Point(
            Center + Radius * Math.Cos(a2),
            Center + Radius * Math.Sin(a2));

        // Sweeps above 180 degrees need the large-arc flag, or WPF would draw the shorter arc
        // between the same endpoints.
        bool isLargeArc = (endDegrees - startDegrees) > 180;

        var figure = new PathFigure
        {
            StartPoint = start,
            IsClosed = false,
            IsFilled = false
        };

        figure.Segments.Add(new ArcSegment(
            end,
            new Size(Radius, Radius),
            0,
            isLargeArc,
            SweepDirection.Clockwise,
            isStroked: true));

        var geom = new PathGeometry();
        geom.Figures.Add(figure);
        // Frozen geometry is read-only and can be used from other threads.
        geom.Freeze();
        return geom;
    }

    /// <summary>
    /// Every index past 2 gets Green.
    /// </summary>
    private static Brush BrushFor(int index) => index switch
    {
        0 => DashboardKpiBrushes.BlueDark,
        1 => DashboardKpiBrushes.Cyan,
        2 => DashboardKpiBrushes.Slate,
        _ => DashboardKpiBrushes.Green
    };
}

public partial class DashboardCompositionSection : UserControl
{
    public DashboardCompositionSection()
    {
        InitializeComponent();
    }
}
