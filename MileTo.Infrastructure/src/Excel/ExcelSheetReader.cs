/*
 * Loads the first worksheet of an .xlsx file with ClosedXML and converts it into an
 * ExcelSheetDocument whose cells and pictures carry absolute pixel coordinates. The path overload
 * opens the workbook and turns a missing file, an empty workbook or a load error into a
 * placeholder document. The worksheet overload does the conversion. It first accumulates column X
 * and row Y offsets, then maps merged ranges so each merge is emitted once from its top-left cell
 * with the summed size. It then reads text, fill, borders, font and alignment for each grid
 * position, positions pictures from their anchor cells, and uses ColorToHex to turn ClosedXML
 * colors into #RRGGBB strings or null.
 */
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;

namespace MileTo.Infrastructure.Excel;

public static class ExcelSheetReader
{
    /// <summary>
    /// Points-to-pixels factor at 96 DPI, applied to row heights and to picture offsets and sizes.
    /// </summary>
    private const double PointsToDpi = 96.0 / 72.0;

    public static ExcelSheetDocument Read(string xlsxPath)
    {
        // A blank or nonexistent path returns an 800x400 placeholder without opening anything.
        if (string.IsNullOrWhiteSpace(xlsxPath) || !System.IO.File.Exists(xlsxPath))
            return new ExcelSheetDocument { Title = "Sin datos", Width = 800, Height = 400 };

        try
        {
            // The workbook is disposed when this block exits. That is after Read(ws) has copied
            // everything into plain objects, including picture bytes.
            using var wb = new XLWorkbook(xlsxPath);
            // Only the first worksheet is converted; any others are ignored.
            var ws = wb.Worksheets.FirstOrDefault();
            if (ws is null) return new ExcelSheetDocument { Title = "Hoja vacía", Width = 800, Height = 400 };
            return Read(ws);
        }
        catch (Exception ex)
        {
            // Any exception while opening or converting becomes a one-cell document that shows the
            // message in red, so callers receive a document instead of an exception.
            return new ExcelSheetDocument
            {
                Title = "Error",
                Width = 800,
                Height = 400,
                Cells = new List<ExcelCellData>
                {
                    new()
                    {
                        Row = 1, Column = 1, X = 20, Y = 20, Width = 760, Height = 40,
                        Text = $"No se pudo leer la hoja Excel: {ex.Message}",
                        TextColorHex = "#EF4444", FontSize = 11, IsBold = true
                    }
                }
            };
        }
    }

    public static ExcelSheetDocument Read(IXLWorksheet ws)
    {
        if (ws is null) return new ExcelSheetDocument { Title = "Hoja nula" };

        var usedRange = ws.RangeUsed();
        // A sheet with no used range yields a document carrying only the sheet name as title.
        if (usedRange is null) return new ExcelSheetDocument { Title = ws.Name };

        int firstRow = 1;
        // The grid always starts at row and column 1 and covers at least 7 columns and 20 rows,
        // even for a tiny used range. Every position in it becomes a cell, including empty ones.
        int lastCol = Math.Max(usedRange.LastColumn().ColumnNumber(), 7);
        int firstCol = 1;
        int lastRow = Math.Max(usedRange.LastRow().RowNumber(), 20);

        // Calcular coordenadas X/Y
        var colXStart = new double[lastCol + 2];
        var colWidth = new double[lastCol + 2];
        double logicalWidth = 0;

        for (int c = firstCol; c <= lastCol; c++)
        {
            colXStart[c] = logicalWidth;
            var col = ws.Column(c);
            // Widths are in Excel character units. An unset width falls back to 8.43 and uses the
            // builder's 7.5 px per character + 5 formula: 8.43 → round(68.225) = 68 px.
            double wChars = col.Width > 0 ? col.Width : 8.43;
            double wPx = Math.Round(wChars * 7.5 + 5.0);
            colWidth[c] = wPx;
            logicalWidth += wPx;
        }

        var rowYStart = new double[lastRow + 2];
        var rowHeight = new double[lastRow + 2];
        double logicalHeight = 0;

        for (int r = firstRow; r <= lastRow; r++)
        {
            rowYStart[r] = logicalHeight;
            var row = ws.Row(r);
            // An unset height falls back to 15 pt, which converts to round(15 × 96/72) = 20 px.
            double hPoint = row.Height > 0 ? row.Height : 15.0;
            double hPx = Math.Round(hPoint * PointsToDpi);
            rowHeight[r] = hPx;
            logicalHeight += hPx;
        }

        // Mapear celdas mezcladas para no repetirlas
        var mergedMapping = new Dictionary<(int r, int c), (int maxR, int maxC)>();
        var childrenCells = new HashSet<(int r, int c)>();
        // Each merge maps its top-left to its bottom-right, and every other position in it goes
        // into childrenCells. Example: B2:C3 maps (2,2)→(3,3) and marks (2,3), (3,2) and (3,3) as
        // children.
        foreach (var merge in ws.MergedRanges)
        {
            int r1 = merge.RangeAddress.FirstAddress.RowNumber;
            int c1 = merge.RangeAddress.FirstAddress.ColumnNumber;
            int r2 = merge.RangeAddress.LastAddress.RowNumber;
            int c2 = merge.RangeAddress.LastAddress.ColumnNumber;
            mergedMapping[(r1, c1)] = (r2, c2);

            for (int r = r1; r <= r2; r++)
            {
                for (int c = c1; c <= c2; c++)
                {
                    if (r != r1 || c != c1)
                        childrenCells.Add((r, c));
                }
            }
        }

        var cells = new List<ExcelCellData>();

        for (int r = firstRow; r <= lastRow; r++)
        {
            for (int c = firstCol; c <= lastCol; c++)
            {
                // Skipping children means a merged block is emitted once, from its top-left cell.
                if (childrenCells.Contains((r, c))) continue;

                var cell = ws.Cell(r, c);
                double startX = colXStart[c];
                double startY = rowYStart[r];
                double cW = colWidth[c];
                double cH = rowHeight[r];

                // A merge parent's size is the sum of the spanned columns and rows, stopping at
                // lastCol/lastRow.
                if (mergedMapping.TryGetValue((r, c), out var mergeParent))
                {
                    cW = 0;
                    for (int mc = c; mc <= mergeParent.maxC && mc <= lastCol; mc++)
                        cW += colWidth[mc];

                    cH = 0;
                    for (int mr = r; mr <= mergeParent.maxR && mr <= lastRow; mr++)
                        cH += rowHeight[mr];
                }

                string text = "";
                try
                {
                    // A formula cell uses its cached value first, then the formatted string if
                    // that is blank or threw. Other cells use the formatted string. If anything
                    // escapes, GetString is tried, and if that also throws the text stays empty.
                    if (cell.HasFormula)
                    {
                        try
                        {
                            var cachedValue = cell.CachedValue;
                            text = cachedValue.ToString() ?? "";
                        }
                        catch { }

                        if (string.IsNullOrWhiteSpace(text))
                        {
                            try { text = cell.GetFormattedString(null); } catch { }
                        }
                    }
                    else
                    {
                        text = cell.GetFormattedString(null);
                    }
                }
                catch
                {
                    try { text = cell.GetString(); } catch { }
                }

                string? bgHex = null;
                // Only solid fills produce a background; other pattern types leave it null.
                if (cell.Style.Fill.PatternType == XLFillPatternValues.Solid)
                    bgHex = ColorToHex(cell.Style.Fill.BackgroundColor);

                // Any border style other than None counts as present. Only Double sets the
                // double-bottom flag.
                bool bTop = cell.Style.Border.TopBorder != XLBorderStyleValues.None;
                bool bBottom = cell.Style.Border.BottomBorder != XLBorderStyleValues.None;
                bool bLeft = cell.Style.Border.LeftBorder != XLBorderStyleValues.None;
                bool bRight = cell.Style.Border.RightBorder != XLBorderStyleValues.None;
                bool doubleBottom = cell.Style.Border.BottomBorder == XLBorderStyleValues.Double;

                // A present border whose color is missing, transparent or unreadable gets #CBD5E1.
                // An absent border gets null.
                string? bTopColor = bTop ? ColorToHex(cell.Style.Border.TopBorderColor) ?? "#CBD5E1" : null;
                string? bBottomColor = bBottom ? ColorToHex(cell.Style.Border.BottomBorderColor) ?? "#CBD5E1" : null;
                string? bLeftColor = bLeft ? ColorToHex(cell.Style.Border.LeftBorderColor) ?? "#CBD5E1" : null;
                string? bRightColor = bRight ? ColorToHex(cell.Style.Border.RightBorderColor) ?? "#CBD5E1" : null;

                int hAlign = 0;
                // Horizontal codes: 0 left (also general, justify, fill and others), 1 center or
                // center-across-selection, 2 right.
                switch (cell.Style.Alignment.Horizontal)
                {
                    case XLAlignmentHorizontalValues.Center:
                    case XLAlignmentHorizontalValues.CenterContinuous:
                        hAlign = 1; break;
                    case XLAlignmentHorizontalValues.Right:
                        hAlign = 2; break;
                    default:
                        hAlign = 0; break;
                }

                int vAlign = 1;
                // Vertical codes: 0 top, 1 middle (also justify and any unlisted value), 2 bottom.
                switch (cell.Style.Alignment.Vertical)
                {
                    case XLAlignmentVerticalValues.Top:
                        vAlign = 0; break;
                    case XLAlignmentVerticalValues.Center:
                    case XLAlignmentVerticalValues.Justify:
                        vAlign = 1; break;
                    case XLAlignmentVerticalValues.Bottom:
                        vAlign = 2; break;
                    default:
                        vAlign = 1; break;
                }

                // Trailing whitespace is trimmed. Font name, size and color fall back to Segoe UI,
                // 9 and #0F172A, the same defaults the builder uses.
                cells.Add(new ExcelCellData
                {
                    Row = r,
                    Column = c,
                    X = startX,
                    Y = startY,
                    Width = cW,
                    Height = cH,
                    Text = text?.TrimEnd() ?? "",
                    FontName = !string.IsNullOrWhiteSpace(cell.Style.Font.FontName) ? cell.Style.Font.FontName : "Segoe UI",
                    FontSize = cell.Style.Font.FontSize > 0 ? cell.Style.Font.FontSize : 9.0,
                    IsBold = cell.Style.Font.Bold,
                    IsItalic = cell.Style.Font.Italic,
                    TextColorHex = ColorToHex(cell.Style.Font.FontColor) ?? "#0F172A",
                    BackgroundColorHex = bgHex,
                    HorizontalAlignment = hAlign,
                    VerticalAlignment = vAlign,
                    BorderTop = bTop,
                    BorderBottom = bBottom,
                    BorderLeft = bLeft,
                    BorderRight = bRight,
                    BorderTopColorHex = bTopColor,
                    BorderBottomColorHex = bBottomColor,
                    BorderLeftColorHex = bLeftColor,
                    BorderRightColorHex = bRightColor,
                    IsDoubleBottomBorder = doubleBottom,
                });
            }
        }

        var pictures = new List<ExcelPictureData>();
        // A failure while reading pictures stops the loop. Pictures added before it are kept,
        // later ones are skipped, and the cells are still returned.
        try
        {
            foreach (var pic in ws.Pictures)
            {
                int topRow = pic.TopLeftCell.Address.RowNumber;
                int leftCol = pic.TopLeftCell.Address.ColumnNumber;

                // An anchor outside the grid starts from 0. Offsets and sizes are scaled by 96/72,
                // and a non-positive width or height falls back to 200 or 60 px.
                double pX = (leftCol <= lastCol ? colXStart[leftCol] : 0) + (pic.Left * PointsToDpi);
                double pY = (topRow <= lastRow ? rowYStart[topRow] : 0) + (pic.Top * PointsToDpi);
                double wPx = pic.Width > 0 ? pic.Width * PointsToDpi : 200;
                double hPx = pic.Height > 0 ? pic.Height * PointsToDpi : 60;

                using var ms = new MemoryStream();
                // The stream is rewound so the copy always starts from the first byte, even if it
                // was read before.
                pic.ImageStream.Position = 0;
                pic.ImageStream.CopyTo(ms);

                pictures.Add(new ExcelPictureData
                {
                    X = pX,
                    Y = pY,
                    Width = wPx,
                    Height = hPx,
                    ImageData = ms.ToArray()
                });
            }
        }
        catch { }

        return new ExcelSheetDocument
        {
            Title = ws.Name,
            Width = logicalWidth,
            Height = logicalHeight,
            Cells = cells,
            Pictures = pictures,
            ShowGridLines = ws.ShowGridLines
        };
    }

    /// <summary>
    /// Returns null for an absent color, an unset color, a fully transparent color (alpha 0) or one
    /// whose resolution throws. Callers then apply their own defaults. Otherwise alpha is dropped,
    /// so R=255, G=0, B=0 gives "#FF0000".
    /// </summary>
    private static string? ColorToHex(XLColor? color)
    {
        if (color is null || !color.HasValue) return null;
        try
        {
            var c = color.Color;
            if (c.A == 0) return null;
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }
        catch { return null; }
    }
}
