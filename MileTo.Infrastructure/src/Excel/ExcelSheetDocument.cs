using System.Collections.Generic;

namespace MileTo.Infrastructure.Excel;

/// <summary>
/// One worksheet laid out in 96 DPI pixels, as read from a workbook or built in code, for the
/// on-screen preview.
/// </summary>
public sealed class ExcelSheetDocument
{
    public string Title { get; set; } = string.Empty;
    public double Width { get; set; }
    public double Height { get; set; }
    public List<ExcelCellData> Cells { get; set; } = new();
    public List<ExcelPictureData> Pictures { get; set; } = new();
    public bool ShowGridLines { get; set; } = true;
}

/// <summary>
/// A cell (or the top-left cell of a merge, sized to the whole merge) with its position and style.
/// Alignment codes: horizontal 0 left, 1 centre, 2 right; vertical 0 top, 1 centre, 2 bottom.
/// </summary>
public sealed class ExcelCellData
{
    public int Row { get; set; }
    public int Column { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public string Text { get; set; } = string.Empty;
    public string FontName { get; set; } = "Segoe UI";
    public double FontSize { get; set; } = 9.0;
    public bool IsBold { get; set; }
    public bool IsItalic { get; set; }
    public string? TextColorHex { get; set; }
    public string? BackgroundColorHex { get; set; }
    public int HorizontalAlignment { get; set; }
    public int VerticalAlignment { get; set; } = 1;
    public bool BorderTop { get; set; }
    public bool BorderBottom { get; set; }
    public bool BorderLeft { get; set; }
    public bool BorderRight { get; set; }
    public string? BorderTopColorHex { get; set; }
    public string? BorderBottomColorHex { get; set; }
    public string? BorderLeftColorHex { get; set; }
    public string? BorderRightColorHex { get; set; }
    public bool IsDoubleBottomBorder { get; set; }
}

/// <summary>A picture placed on the sheet, with its encoded image bytes.</summary>
public sealed class ExcelPictureData
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public byte[] ImageData { get; set; } = [];
}
