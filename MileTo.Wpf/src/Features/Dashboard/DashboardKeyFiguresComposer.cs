/*
 * Builds the five dashboard KPI cards from one input record. GenerateSparkline scales a cost trend
 * into a line path, a closed area path and a dot offset, all in WPF path markup. Build maps the
 * input fields to card view models and attaches that sparkline only to the first card. The card
 * view model derives star-sized bar columns and the flags that decide whether a bar or sparkline
 * appears.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using MileTo.Wpf;

namespace MileTo.Wpf.Features.Dashboard;

public sealed class DashboardKeyFigureVm
{
    public string Label { get; init; } = "";
    public string Value { get; init; } = "";
    public bool IsCompactValue { get; init; }
    public string DeltaText { get; init; } = "";
    public string DeltaKind { get; init; } = "";
    public string DeltaIcon { get; init; } = "";
    public string Caption { get; init; } = "";
    public double BarPercent { get; init; }
    public string BarKind { get; init; } = "";
    public string SparklineLineData { get; init; } = "";
    public string SparklineAreaData { get; init; } = "";
    public Thickness SparklineDotMargin { get; init; } = new(0);
    public Brush SparklineStroke { get; init; } = DashboardKpiBrushes.Blue;
    public Brush SparklineAreaFill { get; init; } = DashboardKpiBrushes.Blue;

    /// <summary>
    /// Only cards given a BarKind show a bar; BarPercent alone does nothing.
    /// </summary>
    public bool HasBar => BarKind.Length > 0;
    /// <summary>
    /// Percent 30 splits into 30* and 70*; at 0 or 100 the empty side keeps a weight of 0.001
    /// rather than zero.
    /// </summary>
    public GridLength BarFill => new(Math.Max(0.001, BarPercent), GridUnitType.Star);
    public GridLength BarRemain => new(Math.Max(0.001, 100.0 - BarPercent), GridUnitType.Star);
    /// <summary>
    /// GenerateSparkline returns empty line data for fewer than two points, which hides the
    /// sparkline.
    /// </summary>
    public bool HasSparkline => !string.IsNullOrEmpty(SparklineLineData);
}

public sealed record DashboardKeyFiguresInput(
    string TotalLabel,
    string TotalDeltaText,
    string TotalDeltaKind,
    string TotalCaption,
    string MargenLabel,
    string MargenCaption,
    bool MargenHealthy,
    string PartidasLabel,
    int PartidasPendientes,
    double PartidasConfianza,
    string RiesgoLabel,
    string RiesgoDeltaText,
    string RiesgoCaption,
    double ConcentracionPct,
    int ConcentracionCount,
    string ConcentracionCaption,
    IReadOnlyList<double>? CostTrendPoints = null,
    string? TotalTitle = null);

/// <summary>
/// Composes the five primary KPIs, including their sparklines.
/// </summary>
public static class DashboardKeyFiguresComposer
{
    /// <summary>
    /// Genera el sparkline line/area/dot-margin a partir de los puntos de la tendencia.
    /// </summary>
    public static (string line, string area, Thickness dotMargin) GenerateSparkline(IReadOnlyList<double>? points, double width = 110, double height = 22)
    {
        // Fewer than two points also rules out the division by Count - 1 used for the x spacing
        // below.
        if (points == null || points.Count < 2)
            return ("", "", new Thickness(0));

        double minP = double.MaxValue;
        double maxP = double.MinValue;
        foreach (var p in points)
        {
            if (p < minP) minP = p;
            if (p > maxP) maxP = p;
        }

        double padTop = 3.0;
        double padBottom = 3.0;
        // With height 22 the inner band is 16 units; the floor of 1 covers heights of 6 or less.
        double hInner = Math.Max(1.0, height - padTop - padBottom);
        double range = maxP - minP;

        var coords = new List<(double x, double y)>(points.Count);
        for (int i = 0; i < points.Count; i++)
        {
            double cx = i * (width / (points.Count - 1));
            // A flat series (range under 0.0001) is drawn along the middle, avoiding division by
            // zero.
            double cy = range < 0.0001
                ? height / 2.0
                : height - padBottom - ((points[i] - minP) / range * hInner);
            // Values are rounded to one decimal, and the "0.#" format then drops a trailing ".0".
            coords.Add((Math.Round(cx, 1), Math.Round(cy, 1)));
        }

        var sbLine = new StringBuilder();
        // Invariant culture keeps "." as the decimal mark, so the comma between x and y stays
        // unambiguous in any UI culture.
        sbLine.Append(System.Globalization.CultureInfo.InvariantCulture,
            $"M {coords[0].x:0.#},{coords[0].y:0.#}");
        for (int i = 1; i < coords.Count; i++)
        {
            sbLine.Append(System.Globalization.CultureInfo.InvariantCulture,
                $" L {coords[i].x:0.#},{coords[i].y:0.#}");
        }

        var sbArea = new StringBuilder(sbLine.ToString());
        // Closes the area along the bottom edge; for the example this appends " L 120,22 L 0,22
        // Z".
        sbArea.Append(System.Globalization.CultureInfo.InvariantCulture,
            $" L {coords[coords.Count - 1].x:0.#},{height:0.#} L {coords[0].x:0.#},{height:0.#} Z");

        var lastCoord = coords[coords.Count - 1];
        // The dot is offset 2.5 up and left of the last point, clamped at 0; the example gives a
        // margin of 117.5, 0.5.
        double dotMarginLeft = Math.Max(0.0, lastCoord.x - 2.5);
        double dotMarginTop = Math.Max(0.0, lastCoord.y - 2.5);
        var dotMargin = new Thickness(dotMarginLeft, dotMarginTop, 0, 0);

        return (sbLine.ToString(), sbArea.ToString(), dotMargin);
    }

    public static IReadOnlyList<DashboardKeyFigureVm> Build(DashboardKeyFiguresInput? input)
    {
        // A null input becomes an all-empty record, so all five cards are still built with their
        // fixed labels.
        input ??= new DashboardKeyFiguresInput(
            TotalLabel: "",
            TotalDeltaText: "",
            TotalDeltaKind: "",
            TotalCaption: "",
            MargenLabel: "",
            MargenCaption: "",
            MargenHealthy: false,
            PartidasLabel: "",
            PartidasPendientes: 0,
            PartidasConfianza: 0,
            RiesgoLabel: "",
            RiesgoDeltaText: "",
            RiesgoCaption: "",
            ConcentracionPct: 0,
            ConcentracionCount: 0,
            ConcentracionCaption: "");

        // Build draws the sparkline 120 wide, not the default 110.
        var spark = GenerateSparkline(input.CostTrendPoints, 120, 22);
        var sl = spark.line;
        var sa = spark.area;
        var sm = spark.dotMargin;

        return new List<DashboardKeyFigureVm>
        {
            new()
            {
                Label = string.IsNullOrWhiteSpace(input.TotalTitle) ? "Valor oficial de la oferta" : input.TotalTitle,
                Value = input.TotalLabel,
                DeltaText = input.TotalDeltaText,
                DeltaKind = input.TotalDeltaKind,
                DeltaIcon = input.TotalDeltaKind == "neg" ? "alert" : "up",
                Caption = input.TotalCaption,
                SparklineLineData = sl,
                SparklineAreaData = sa,
                SparklineDotMargin = sm,
                SparklineStroke = DashboardKpiBrushes.Blue,
                SparklineAreaFill = DashboardKpiBrushes.Blue
            },
            new()
            {
                Label = "Margen real",
                Value = input.MargenLabel,
                DeltaText = input.MargenHealthy ? "Saludable" : "Ajustado",
                DeltaKind = input.MargenHealthy ? "up" : "warn",
                DeltaIcon = input.MargenHealthy ? "check" : "alert",
                Caption = input.MargenCaption
            },
            new()
            {
                Label = "Partidas listas",
                Value = input.PartidasLabel,
                IsCompactValue = true,
                BarPercent = Math.Clamp(input.PartidasConfianza, 0, 100),
                BarKind = "brand",
                Caption = input.PartidasPendientes > 0
                    ? $"{input.PartidasPendientes:N0} pendientes · confianza {input.PartidasConfianza:N0}%"
                    : $"Sin pendientes · confianza {input.PartidasConfianza:N0}%"
            },
            new()
            {
                Label = "Riesgo de oferta",
                Value = input.RiesgoLabel,
                DeltaText = input.RiesgoDeltaText,
                DeltaKind = "warn",
                DeltaIcon = "alert",
                Caption = input.RiesgoCaption
            },
            new()
            {
                Label = "Concentración clase A",
                Value = $"{input.ConcentracionPct:N1}%",
                BarPercent = Math.Clamp(input.ConcentracionPct, 0, 100),
                BarKind = "warn",
                Caption = input.ConcentracionCaption
            }
        };
    }
}
