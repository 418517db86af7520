/*
 * Holds the readiness counts for a bid and derives a ready count, pass/fail flags and a 0–100 ring
 * percentage from them. Build normalizes the raw counts, and the cockpit verdict and checklist
 * read the derived properties. The file also has a compact es-CL money formatter and the view
 * models for a composition chart.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace MileTo.Wpf.Features.Dashboard;

/// <summary>
/// Estado de preparación para ofertar — anillo (0–100%) + QA.
/// </summary>
public sealed class DashboardReadinessContract
{
    public int TotalPartidas { get; init; }
    public int EmptyPartidas { get; init; }
    public int MaterialsWithoutPrice { get; init; }
    public int BlockingCount { get; init; }
    public int CriticalCount { get; init; }
    public int Listas { get; init; }

    public int Pendientes => EmptyPartidas + MaterialsWithoutPrice;
    public double ListasPercent => TotalPartidas <= 0 ? 0 : Math.Min(100d, Listas * 100d / TotalPartidas);
    public bool CubIcacionOk => TotalPartidas > 0 && EmptyPartidas == 0;
    public bool PreciosOk => TotalPartidas > 0 && MaterialsWithoutPrice == 0;
    public bool RevisioNOk => BlockingCount == 0 && CriticalCount == 0;
    /// <summary>
    /// Ready only when partidas exist, every one is listo and there are no blocking or critical
    /// alerts. Empty, with all counts zero, is therefore never ready.
    /// </summary>
    public bool ListoParaOfertar => TotalPartidas > 0 && Listas == TotalPartidas && RevisioNOk;

    public static DashboardReadinessContract Build(
        int totalPartidas,
        int emptyPartidas,
        int materialsWithoutPrice,
        int blockingCount,
        int criticalCount)
    {
        // A negative total becomes 0 and empty partidas are capped at the total, but blocking and
        // critical counts are stored as given. Example: 10 total, 2 empty and 3 without price give
        // Listas 5 and ListasPercent 50.
        totalPartidas = Math.Max(0, totalPartidas);
        emptyPartidas = Math.Clamp(emptyPartidas, 0, totalPartidas);
        materialsWithoutPrice = Math.Max(0, materialsWithoutPrice);
        var pending = emptyPartidas + materialsWithoutPrice;
        return new DashboardReadinessContract
        {
            TotalPartidas = totalPartidas,
            EmptyPartidas = emptyPartidas,
            MaterialsWithoutPrice = materialsWithoutPrice,
            BlockingCount = blockingCount,
            CriticalCount = criticalCount,
            Listas = Math.Max(0, totalPartidas - pending)
        };
    }

    /// <summary>
    /// % anillo = promedio de cumplimiento: cubicación, precios y revisión.
    /// Solo baja si hay partidas pendientes o revisión crítica/bloqueante real.
    /// </summary>
    public double RingPercent
    {
        get
        {
            // Each part is a 0–100 score. With the example above plus one critical but no blocking
            // alert, cub 80, pre 70 and rev 50 average to about 66.7. The clamp keeps the result
            // at 0 or above when missing prices exceed the total.
            if (TotalPartidas <= 0) return 0d;
            var cub = (TotalPartidas - EmptyPartidas) * 100d / TotalPartidas;
            var pre = (TotalPartidas - MaterialsWithoutPrice) * 100d / TotalPartidas;
            var rev = RevisioNOk ? 100d : (BlockingCount > 0 ? 0d : 50d);
            return Math.Clamp((cub + pre + rev) / 3d, 0d, 100d);
        }
    }

    /// <summary>
    /// Shared all-zero instance that the composer substitutes for a null contract.
    /// </summary>
    public static DashboardReadinessContract Empty { get; } = new();
}

/// <summary>Formato compacto es-CL para ribbon/cockpit ($ K / M).</summary>
public static class DashboardMoneyShort
{
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    public static string Format(decimal value)
    {
        // Divides by powers of a thousand, with one decimal for millions and billions and none for
        // thousands. Examples: 2_400_000 gives "$ 2,4 M", 45_600 gives "$ 46 K" and −500 gives "−$
        // 500".
        var neg = value < 0;
        var abs = Math.Abs(value);
        string body;
        if (abs >= 1_000_000_000m) body = (abs / 1_000_000_000m).ToString("N1", Cl) + " MM";
        else if (abs >= 1_000_000m) body = (abs / 1_000_000m).ToString("N1", Cl) + " M";
        else if (abs >= 1_000m) body = (abs / 1_000m).ToString("N0", Cl) + " K";
        else body = abs.ToString("N0", Cl);
        return (neg ? "−$ " : "$ ") + body;
    }

    public static string FormatUf(decimal value)
    {
        var abs = Math.Abs(value);
        string body;
        // Same thresholds without a billions tier and with one decimal in every range; for
        // example, 1_500 gives "1,5K UF".
        if (abs >= 1_000_000m) body = (abs / 1_000_000m).ToString("N1", Cl) + "M";
        else if (abs >= 1_000m) body = (abs / 1_000m).ToString("N1", Cl) + "K";
        else body = abs.ToString("N1", Cl);
        return body + " UF";
    }
}

/// <summary>
/// Fila de composición (donut/ranking). <see cref="PercentageValue"/> está en escala
/// 0–100 (positiva).
/// </summary>
public sealed class DashboardCompositionSegmentVm
{
    public string Label { get; init; } = "";
    public string AmountLabel { get; init; } = "";
    public string AmountFullLabel { get; init; } = "";
    public double PercentageValue { get; init; }
    public string PercentageLabel { get; init; } = "";
    public Brush AccentBrush { get; init; } = DashboardKpiBrushes.Blue;
    public Geometry ArcGeometry { get; init; } = Geometry.Empty;
    public string ShareLabel { get; init; } = "";
}

public sealed class DashboardCompositionVm
{
    /// <summary>
    /// Derived from Segments, so an instance with no segments, such as Empty, reports no data.
    /// </summary>
    public bool HasData => Segments.Count > 0;
    public IReadOnlyList<DashboardCompositionSegmentVm> Segments { get; init; } =
        Array.Empty<DashboardCompositionSegmentVm>();
    public string TotalLabel { get; init; } = "";
    public string TotalCaption { get; init; } = "Total venta";
    public string Insight { get; init; } = "";
    public double Circumference { get; init; } = 477.52;

    public static DashboardCompositionVm Empty { get; } = new();
}
