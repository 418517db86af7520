/*
 * Collects cell, merged-range, size and picture requests for a pixel-based sheet, and turns them
 * into an ExcelSheetDocument with absolute coordinates. Callers set column widths and row heights
 * and add cells and pictures in any order. Nothing is positioned until BuildDocument runs.
 * BuildDocument sizes the grid from the largest column and row mentioned, accumulates per-column X
 * and per-row Y offsets, then places every recorded cell and picture against those offsets.
 * Building does not clear the stored state, so building again yields everything recorded so far.
 */
using System.Collections.Generic;
using System.Linq;

namespace MileTo.Infrastructure.Excel;

public sealed class ExcelSheetGridBuilder
{
    /// <summary>
    /// Pixels per point at 96 DPI: 96/72 ≈ 1.333, so SetRowHeightPt(r, 12) stores round(16.0) = 16
    /// px.
    /// </summary>
    private const double PointsToDpi = 96.0 / 72.0;

    /// <summary>
    /// Explicit column widths in pixels, keyed by 1-based column. Columns missing here use
    /// DefaultColWidth at build time, and setting a column again overwrites it.
    /// </summary>
    private readonly Dictionary<int, double> colWidths = new();
    /// <summary>
    /// Explicit row heights in pixels, keyed by 1-based row. Rows missing here use DefaultRowHeight
    /// at build time.
    /// </summary>
    private readonly Dictionary<int, double> rowHeights = new();
    /// <summary>
    /// Cells in insertion order. Two entries for the same position are both kept and both emitted
    /// by BuildDocument.
    /// </summary>
    private readonly List<GridCellEntry> cellEntries = new();
    /// <summary>
    /// Pictures keep only their anchor cell and pixel size until BuildDocument resolves the cell
    /// into X/Y.
    /// </summary>
    private readonly List<PendingPicture> pendingPictures = new();

    public string Title { get; set; } = "Resumen";
    public bool ShowGridLines { get; set; } = true;
    /// <summary>
    /// The defaults are read only when BuildDocument runs, so changing them after adding cells
    /// still affects every column or row without an explicit size.
    /// </summary>
    public double DefaultColWidth { get; set; } = 65;
    public double DefaultRowHeight { get; set; } = 20;

    /// <summary>Anchura en caracteres (estándar Excel ≈ 7.5 px por carácter + padding)</summary>
    public void SetColWidthChars(int col, double charWidth) => colWidths[col] = Math.Round(charWidth * 7.5 + 5);

    /// <summary>Anchura en píxeles</summary>
    public void SetColWidthPx(int col, double px) => colWidths[col] = px;

    /// <summary>Altura en puntos</summary>
    public void SetRowHeightPt(int row, double pt) => rowHeights[row] = Math.Round(pt * PointsToDpi);

    /// <summary>Altura en píxeles</summary>
    public void SetRowHeightPx(int row, double px) => rowHeights[row] = px;

    /// <summary>
    /// Single-cell shorthand that records a 1x1 merge, so its defaults and handling are identical
    /// to SetMergedCell.
    /// </summary>
    public void SetCell(int row, int col, string text,
        string fontName = "Segoe UI", double fontSize = 9,
        bool isBold = false, bool isItalic = false,
        string textColorHex = "#0F172A", string? bgHex = null,
        int hAlign = 0, int vAlign = 1,
        bool bTop = false, bool bBottom = false, bool bLeft = false, bool bRight = false,
        string? bTopColor = null, string? bBottomColor = null,
        string? bLeftColor = null, string? bRightColor = null,
        bool isDoubleBottom = false)
        => SetMergedCell(row, col, row, col, text, fontName, fontSize,
            isBold, isItalic, textColorHex, bgHex, hAlign, vAlign,
            bTop, bBottom, bLeft, bRight,
            bTopColor, bBottomColor, bLeftColor, bRightColor, isDoubleBottom);

    /// <summary>
    /// Records an inclusive 1-based rectangle. Alignment codes are the ones ExcelSheetReader
    /// produces: hAlign 0 left, 1 center, 2 right; vAlign 0 top, 1 middle, 2 bottom.
    /// </summary>
    public void SetMergedCell(int startRow, int startCol, int endRow, int endCol, string text,
        string fontName = "Segoe UI", double fontSize = 9,
        bool isBold = false, bool isItalic = false,
        string textColorHex = "#0F172A", string? bgHex = null,
        int hAlign = 0, int vAlign = 1,
        bool bTop = false, bool bBottom = false, bool bLeft = false, bool bRight = false,
        string? bTopColor = null, string? bBottomColor = null,
        string? bLeftColor = null, string? bRightColor = null,
        bool isDoubleBottom = false)
    {
        // Null text and null font name are replaced here, so built cells always carry strings for
        // them. Null colors stay null.
        cellEntries.Add(new GridCellEntry
        {
            StartRow = startRow, StartCol = startCol,
            EndRow = endRow, EndCol = endCol,
            Text = text ?? "",
            FontName = fontName ?? "Segoe UI",
            FontSize = fontSize,
            IsBold = isBold, IsItalic = isItalic,
            TextColorHex = textColorHex,
            BackgroundColorHex = bgHex,
            HorizontalAlignment = hAlign,
            VerticalAlignment = vAlign,
            BorderTop = bTop, BorderBottom = bBottom,
            BorderLeft = bLeft, BorderRight = bRight,
            BorderTopColorHex = bTopColor,
            BorderBottomColorHex = bBottomColor,
            BorderLeftColorHex = bLeftColor,
            BorderRightColorHex = bRightColor,
            IsDoubleBottomBorder = isDoubleBottom
        });
    }

    public void AddPicture(int startRow, int startCol, double width, double height, byte[] imageData)
    {
        // Null or empty image data is dropped without adding an entry.
        if (imageData is null || imageData.Length == 0) return;
        pendingPictures.Add(new PendingPicture
        {
            StartRow = startRow, StartCol = startCol,
            Width = width, Height = height, Data = imageData
        });
    }

    public ExcelSheetDocument BuildDocument()
    {
        // The grid extent is the largest column named by an explicit width or by any cell's end
        // column, with a minimum of 1. Pictures do not extend it. Example: a width set for column
        // 3 and a cell ending at column 5 give maxCol 5.
        int maxCol = Math.Max(
            colWidths.Keys.DefaultIfEmpty(1).Max(),
            cellEntries.Select(c => c.EndCol).DefaultIfEmpty(1).Max());
        int maxRow = Math.Max(
            rowHeights.Keys.DefaultIfEmpty(1).Max(),
            cellEntries.Select(c => c.EndRow).DefaultIfEmpty(1).Max());

        // Arrays are indexed by 1-based column, so index 0 is unused and a size of maxCol+2 leaves
        // room for index maxCol.
        var colX = new double[maxCol + 2];
        var colW = new double[maxCol + 2];
        double totalW = 0;
        for (int c = 1; c <= maxCol; c++)
        {
            // Each left edge is the running total of the widths before it. Example: column 1 set
            // to 80 px and column 2 at the default 65 give colX[1]=0, colX[2]=80 and totalW=145.
            colX[c] = totalW;
            double w = colWidths.TryGetValue(c, out var cw) ? cw : DefaultColWidth;
            colW[c] = w;
            totalW += w;
        }

        var rowY = new double[maxRow + 2];
        var rowH = new double[maxRow + 2];
        double totalH = 0;
        for (int r = 1; r <= maxRow; r++)
        {
            rowY[r] = totalH;
            double h = rowHeights.TryGetValue(r, out var rh) ? rh : DefaultRowHeight;
            rowH[r] = h;
            totalH += h;
        }

        var cells = new List<ExcelCellData>(cellEntries.Count);
        foreach (var e in cellEntries)
        {
            // A start beyond the grid is clamped to the origin of the last column or row. Span
            // sums add sizes only up to maxCol/maxRow.
            double x = colX[Math.Min(e.StartCol, maxCol)];
            double y = rowY[Math.Min(e.StartRow, maxRow)];
            double w = 0;
            // With the example widths, a cell spanning columns 1–2 gets w = 80 + 65 = 145.
            for (int c = e.StartCol; c <= e.EndCol && c <= maxCol; c++) w += colW[c];
            double h = 0;
            for (int r = e.StartRow; r <= e.EndRow && r <= maxRow; r++) h += rowH[r];

            // Width and height are floored at 1, so a span that sums to nothing, such as EndCol
            // below StartCol, still has a positive size.
            cells.Add(new ExcelCellData
            {
                Row = e.StartRow, Column = e.StartCol,
                X = x, Y = y,
                Width = Math.Max(w, 1), Height = Math.Max(h, 1),
                Text = e.Text,
                FontName = e.FontName,
                FontSize = e.FontSize,
                IsBold = e.IsBold,
                IsItalic = e.IsItalic,
                TextColorHex = e.TextColorHex,
                BackgroundColorHex = e.BackgroundColorHex,
                HorizontalAlignment = e.HorizontalAlignment,
                VerticalAlignment = e.VerticalAlignment,
                BorderTop = e.BorderTop,
                BorderBottom = e.BorderBottom,
                BorderLeft = e.BorderLeft,
                BorderRight = e.BorderRight,
                BorderTopColorHex = e.BorderTopColorHex,
                BorderBottomColorHex = e.BorderBottomColorHex,
                BorderLeftColorHex = e.BorderLeftColorHex,
                BorderRightColorHex = e.BorderRightColorHex,
                IsDoubleBottomBorder = e.IsDoubleBottomBorder,
            });
        }

        var pictures = new List<ExcelPictureData>();
        foreach (var p in pendingPictures)
        {
            // A picture sits at its anchor cell's top-left plus an 8 px horizontal and 4 px
            // vertical inset. Its own width and height pass through unchanged.
            double px = colX[Math.Min(p.StartCol, maxCol)] + 8; // padding
            double py = rowY[Math.Min(p.StartRow, maxRow)] + 4;
            pictures.Add(new ExcelPictureData { X = px, Y = py, Width = p.Width, Height = p.Height, ImageData = p.Data });
        }

        // The document size is the sum of all grid column widths and row heights, including
        // defaulted ones.
        return new ExcelSheetDocument
        {
            Title = Title,
            Width = totalW,
            Height = totalH,
            Cells = cells,
            Pictures = pictures,
            ShowGridLines = ShowGridLines
        };
    }

    // ═══════════════════════════════════════════════════════════════════════
    // Internal DTOs
    // ═══════════════════════════════════════════════════════════════════════

    private sealed class GridCellEntry
    {
        /// <summary>
        /// Start and End bounds are inclusive and 1-based; a single cell has Start equal to End.
        /// </summary>
        public int StartRow { get; init; }
        public int StartCol { get; init; }
        public int EndRow { get; init; }
        public int EndCol { get; init; }
        public string Text { get; init; } = "";

        public string FontName { get; init; } = "Segoe UI";
        public double FontSize { get; init; } = 9;
        public bool IsBold { get; init; }
        public bool IsItalic { get; init; }
        public string TextColorHex { get; init; } = "";
        public string? BackgroundColorHex { get; init; }
        public int HorizontalAlignment { get; init; }
        public int VerticalAlignment { get; init; }

        public bool BorderTop { get; init; }
        public bool BorderBottom { get; init; }
        public bool BorderLeft { get; init; }
        public bool BorderRight { get; init; }

        public string? BorderTopColorHex { get; init; }
        public string? BorderBottomColorHex { get; init; }
        public string? BorderLeftColorHex { get; init; }
        public string? BorderRightColorHex { get; init; }

        public bool IsDoubleBottomBorder { get; init; }
    }

    private sealed class PendingPicture
    {
        /// <summary>
        /// StartRow and StartCol name the anchor cell; Width and Height are already in pixels.
        /// </summary>
        public int StartRow { get; init; }
        public int StartCol { get; init; }
        public double Width { get; init; }
        public double Height { get; init; }
        public byte[] Data { get; init; } = Array.Empty<byte>();
    }
}
