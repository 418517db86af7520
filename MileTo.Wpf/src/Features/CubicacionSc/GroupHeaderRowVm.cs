/*
 * Header row for a group in the flat list, exposing its name, total and material count as display
 * strings; all of them are fixed at creation.
 */
namespace MileTo.Wpf.Features.CubicacionSc;

public sealed class GroupHeaderRowVm : FlatRowVm
{
    public override bool IsGroupHeader => true;

    public string              Nombre        { get; init; } = "";
    public decimal             TotalMl       { get; init; }
    public int                 MaterialCount { get; init; }

    public string MaterialCountDisplay => MaterialCount.ToString();
    public string Subtitle => $"{MaterialCount} material(es)";

    /// <summary>
    /// A plain auto-property, so changing it raises no change notification.
    /// </summary>
    public bool IsExpanded { get; set; } = true;
    public string CodigoDisplay => $"📁 {Nombre.ToUpperInvariant()} ({MaterialCount} materiales)";
    public string Unidad => "";
    /// <summary>
    /// Zero or negative totals show blank; 1234.5 renders as "1,234.5" under an English culture.
    /// </summary>
    public string TotalDisplay => TotalMl > 0 ? TotalMl.ToString("#,##0.##") : "";
}
