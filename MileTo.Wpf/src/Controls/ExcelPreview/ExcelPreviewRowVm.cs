/*
 * Holds one row of the preview table as immutable init-only values. Every text column, including
 * numeric ones such as Cantidad, is a string that defaults to empty, and the style defaults to a
 * white background, dark text and normal weight.
 */
namespace MileTo.Wpf.Controls.ExcelPreview;

/// <summary>
/// Represents a row in the Excel preview table.
/// </summary>
public sealed class ExcelPreviewRowVm
{
    public int RowIndex { get; init; }
    public string Item { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public string Unidad { get; init; } = "";
    public string Cantidad { get; init; } = "";
    public string PrecioUnitario { get; init; } = "";
    public string Total { get; init; } = "";
    public string Observaciones { get; init; } = "";

    public bool EsTitulo { get; init; }
    public bool EsTotalDestacado { get; init; }
    public bool EsTotalGeneral { get; init; }

    public string BackgroundHex { get; init; } = "#FFFFFF";
    public string TextColorHex { get; init; } = "#0F172A";
    public bool IsBold { get; init; }
}
