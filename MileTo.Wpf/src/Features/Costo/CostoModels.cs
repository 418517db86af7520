/*
 * Init-only view-model types for a legend, a stacked bar and two cost tables. Every label is
 * computed on each read from the stored numbers, so a label cannot drift from its value. No totals
 * or percentages are calculated here: the code that builds a row must supply TotalMensualClp,
 * TotalObraClp and Pct already consistent with each other. The direct and indirect row types have
 * the same shape, and the indirect one adds FraccionObra.
 */
using System.Windows.Media;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Costo;

// ──────────────────────────────────────────────
//  ViewModels for GoCompose legend and stacked bar
// ──────────────────────────────────────────────

public sealed class GoComposeLegendVm
{
    public Brush Fill { get; init; } = Brushes.Transparent;
    public string Codigo { get; init; } = "";
    /// <summary>
    /// Shown as "—" when the creator of the legend entry leaves it unset.
    /// </summary>
    public string PctLabel { get; init; } = "—";
}

public sealed class GoComposeSegmentVm
{
    /// <summary>
    /// Stored exactly as given, with no clamping or normalising, so the relation between segments
    /// is whatever the caller computed.
    /// </summary>
    public double WidthUnits { get; init; }
    public Brush Fill { get; init; } = Brushes.Transparent;
}

// ──────────────────────────────────────────────
//  ViewModels for MO cost tables
// ──────────────────────────────────────────────

public sealed class MoDirectaRowVm
{
    public string Cargo { get; init; } = "";
    public int Dotacion { get; init; }
    public decimal SueldoMensualClp { get; init; }
    public string Tag { get; init; } = "Dir";
    public int Meses { get; init; } = 12;
    /// <summary>
    /// Not derived from Dotacion times SueldoMensualClp here; whatever the caller sets is shown.
    /// </summary>
    public decimal TotalMensualClp { get; init; }
    public decimal TotalObraClp { get; init; }
    public decimal Pct { get; init; }

    public string DotacionLabel => Dotacion.ToString();
    public string SueldoLabel => CurrencyFormat.Clp(SueldoMensualClp);
    public string TotalMensualLabel => CurrencyFormat.Clp(TotalMensualClp);
    public string MesesLabel => Meses.ToString();
    public string TotalObraLabel => CurrencyFormat.Clp(TotalObraClp);
    /// <summary>
    /// TotalAnualClp and TotalLabel just alias the obra total and label; they hold no separate
    /// value.
    /// </summary>
    public decimal TotalAnualClp => TotalObraClp;
    public string TotalLabel => TotalObraLabel;
    /// <summary>
    /// Formatted with "N1" in the current culture, e.g. Pct 12.345 is shown as "12.3" (or "12,3"
    /// with a comma culture).
    /// </summary>
    public string PctLabel => $"{Pct:N1}";
}

public sealed class MoIndirectaRowVm
{
    public string Cargo { get; init; } = "";
    public int Dotacion { get; init; }
    public decimal SueldoMensualClp { get; init; }
    public string Tag { get; init; } = "Ind";
    /// <summary>
    /// Defaults to 1m when not set; FraccionLabel shows it with two decimals, e.g. 0.5 as "0.50".
    /// </summary>
    public decimal FraccionObra { get; init; } = 1m;
    public int Meses { get; init; } = 12;
    public decimal TotalMensualClp { get; init; }
    public decimal TotalObraClp { get; init; }
    public decimal Pct { get; init; }

    public string DotacionLabel => Dotacion.ToString();
    public string SueldoLabel => CurrencyFormat.Clp(SueldoMensualClp);
    public string FraccionLabel => $"{FraccionObra:N2}";
    public string TotalMensualLabel => CurrencyFormat.Clp(TotalMensualClp);
    public string MesesLabel => Meses.ToString();
    public string TotalObraLabel => CurrencyFormat.Clp(TotalObraClp);
    public decimal TotalAnualClp => TotalObraClp;
    public string TotalLabel => TotalObraLabel;
    public string PctLabel => $"{Pct:N1}";
}
