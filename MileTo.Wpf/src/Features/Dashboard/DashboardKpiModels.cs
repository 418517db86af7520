/*
 * Defines immutable, init-only view models that the dashboard binds to: KPI cards, workflow steps,
 * alerts, cost partidas, cost shares and offer readiness items, plus the brush palette they
 * default to. DashboardKpiBrushes looks each key up in the application resources and falls back to
 * a frozen solid brush built from a fixed hex value. DashboardPartidaVm derives its Pareto class,
 * labels and bar widths from its share and accumulated percentages. DashboardParetoSummary later
 * groups partidas by that class.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace MileTo.Wpf.Features.Dashboard;

/// <summary>
/// Card for one KPI. The gauge is drawn as two star-sized columns whose ratio is the filled share,
/// so the defaults leave a near-empty bar while keeping both weights above zero.
/// </summary>
public sealed class DashboardKpiCardVm
{
    public string Title { get; init; } = "";
    public string Value { get; init; } = "";
    public string Caption { get; init; } = "";
    /// <summary>
    /// Defaults are read from DashboardKpiBrushes when each instance is created, so a theme
    /// resource missing at that moment yields the fallback brush.
    /// </summary>
    public Brush AccentBrush { get; init; } = DashboardKpiBrushes.Blue;
    public Brush AccentSoftBrush { get; init; } = DashboardKpiBrushes.BlueSoft;
    public bool IsPrimary { get; init; }
    public DashboardExecutiveKpiAccent Accent { get; init; }
    public bool ShowUfUpdateButton { get; init; }
    public string ChipLabel { get; init; } = "";
    public string ChipKind { get; init; } = "mute";
    public string IconKind { get; init; } = "riesgo";
    public double GaugePercent { get; init; }
    public GridLength GaugeFillWidth { get; init; } = new(0.001, GridUnitType.Star);
    public GridLength GaugeRemainWidth { get; init; } = new(99.999, GridUnitType.Star);
}

public sealed class DashboardWorkflowStepVm
{
    public int Index { get; init; }
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public bool IsComplete { get; init; }
    public bool IsCurrent { get; init; }
    public bool IsLast { get; init; }
    public ICommand? NavigateCommand { get; init; }
}

public sealed class DashboardAlertVm
{
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public string SeverityLabel { get; init; } = "";
    public FinalReviewCategory Category { get; init; }
    public ICommand? NavigateCommand { get; init; }
}

/// <summary>
/// One cost line in a ranked list. AccumPct is compared against the class cut-offs, while SharePct
/// sizes its bar.
/// </summary>
public sealed class DashboardPartidaVm
{
    public string ItemId { get; init; } = "";
    public int Rank { get; init; }
    public string Item { get; init; } = "";
    public string Partida { get; init; } = "";
    public string TotalLabel { get; init; } = "";
    public string TotalShortLabel { get; init; } = "";
    public string TotalClpLabel { get; init; } = "";
    public string TotalUfLabel { get; init; } = "";
    public string Category { get; init; } = "Otros";
    public double SharePct { get; init; }
    public double AccumPct { get; init; }
    /// <summary>
    /// The 80.5 cut-off is the same bound ParetoClass uses for class A, so IsPareto80 is true
    /// exactly for class A lines.
    /// </summary>
    public bool IsPareto80 => AccumPct <= 80.5;
    /// <summary>
    /// The bounds are inclusive: AccumPct 80.5 gives A, 90 gives B, 95.0 gives B and 95.1 gives C.
    /// </summary>
    public string ParetoClass => AccumPct <= 80.5
        ? "A"
        : AccumPct <= 95.0 ? "B" : "C";
    public string ParetoClassBadge => $"Tipo {ParetoClass}";
    public string PercentLabel => $"{SharePct:N1}%";
    public string AccumPercentLabel => $"{AccumPct:N1}%";
    /// <summary>
    /// Fill and remainder weights sum to 100 for shares from 0 to 100. A share of 25 gives 25* and
    /// 75*. A share of 0 or 100 is lifted to 0.001* on the empty side, so neither column reaches
    /// zero weight.
    /// </summary>
    public GridLength FillWidth => new(Math.Max(0.001, SharePct), GridUnitType.Star);
    public GridLength RemainderWidth => new(Math.Max(0.001, 100 - SharePct), GridUnitType.Star);
}

public sealed class DashboardCostShareVm
{
    public string Label { get; init; } = "";
    public string AmountLabel { get; init; } = "";
    public string PercentageLabel { get; init; } = "";
    public double PercentageValue { get; init; }
    public Brush AccentBrush { get; init; } = DashboardKpiBrushes.Blue;
    public Brush AccentSoftBrush { get; init; } = DashboardKpiBrushes.BlueSoft;
    public DashboardExecutiveKpiAccent Accent { get; init; }
}

public sealed class DashboardOfferReadinessItemVm
{
    public string Label { get; init; } = "";
    public bool IsComplete { get; init; }
    public bool IsWarning { get; init; }
    public Brush StatusBrush { get; init; } = DashboardKpiBrushes.Green;
    public string Detail { get; init; } = "";
    public ICommand? NavigateCommand { get; init; }
}

/// <summary>
/// Every property is recomputed on each read, so callers get whatever the current theme provides
/// and, on a miss, a new brush instance.
/// </summary>
internal static class DashboardKpiBrushes
{
    public static Brush Blue => ThemeOrFallback("Brush.Blue", "#2563EB");
    public static Brush BlueDark => ThemeOrFallback("Brush.BlueDark", "#1D4ED8");
    public static Brush Blue2 => ThemeOrFallback("Brush.Blue2", "#3B82F6");
    public static Brush Cyan => ThemeOrFallback("Brush.Cyan", "#0891B2");
    public static Brush Slate => ThemeOrFallback("Brush.Slate", "#64748B");
    public static Brush Red => ThemeOrFallback("Brush.Red", "#C24141");
    public static Brush Amber => ThemeOrFallback("Brush.Amber", "#B45309");
    public static Brush DangerDark => ThemeOrFallback("Brush.DangerDark", "#B91C1C");
    public static Brush AmberRisk => ThemeOrFallback("Brush.AmberRisk", "#D97706");
    public static Brush Green => ThemeOrFallback("Brush.Green", "#15803D");
    public static Brush BlueSoft => ThemeOrFallback("Brush.BlueSoft", "#EAF1FF");
    public static Brush AmberSoft => ThemeOrFallback("Brush.AmberSoft", "#FFF5DD");
    public static Brush RedSoft => ThemeOrFallback("Brush.RedSoft", "#FFF0F0");
    public static Brush GreenSoft => ThemeOrFallback("Brush.GreenSoft", "#EAF8EF");
    public static Brush Muted => ThemeOrFallback("Brush.Muted", "#64748B");

    /// <summary>
    /// Primary and any accent not listed fall through to Blue, while the Blue accent itself maps to
    /// the darker BlueDark.
    /// </summary>
    public static Brush ForAccent(DashboardExecutiveKpiAccent accent) => accent switch
    {
        DashboardExecutiveKpiAccent.Primary     => Blue,
        DashboardExecutiveKpiAccent.Blue        => BlueDark,
        DashboardExecutiveKpiAccent.Orange      => Amber,
        DashboardExecutiveKpiAccent.RiskHigh    => DangerDark,
        DashboardExecutiveKpiAccent.RiskMedium  => AmberRisk,
        DashboardExecutiveKpiAccent.RiskLow     => Green,
        _ => Blue
    };

    /// <summary>
    /// Orange and RiskMedium share AmberSoft, and every accent with no soft variant of its own uses
    /// BlueSoft.
    /// </summary>
    public static Brush ForAccentSoft(DashboardExecutiveKpiAccent accent) => accent switch
    {
        DashboardExecutiveKpiAccent.RiskHigh => RedSoft,
        DashboardExecutiveKpiAccent.RiskMedium or DashboardExecutiveKpiAccent.Orange => AmberSoft,
        DashboardExecutiveKpiAccent.RiskLow => GreenSoft,
        _ => BlueSoft
    };

    /// <summary>
    /// Resources are searched from the application level, so with no running Application the
    /// fallback is used. The fallback is frozen, which makes it read-only and usable from any
    /// thread.
    /// </summary>
    private static Brush ThemeOrFallback(string resourceKey, string fallbackHex)
    {
        if (Application.Current?.TryFindResource(resourceKey) is Brush b) return b;
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallbackHex));
        brush.Freeze();
        return brush;
    }
}
