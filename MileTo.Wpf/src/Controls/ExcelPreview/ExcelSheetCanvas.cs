/*
 * Draws a sheet model as a fixed picture. Layout asks for the sheet size plus a 24-unit margin on
 * each side. OnRender paints a white framed page, moves the origin into that margin, then draws
 * three passes in order: faint gridlines for unstyled cells, each cell's fill, borders and text,
 * and finally the embedded pictures. Brushes, pens, typefaces and decoded images come from static
 * caches keyed by their inputs, so all canvases reuse them across renders.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MileTo.Infrastructure.Excel;

namespace MileTo.Wpf.Controls.ExcelPreview;

/// <summary>
/// Renders an ExcelSheetDocument on screen with high fidelity, replicating cell layout and styles.
/// </summary>
public sealed class ExcelSheetCanvas : FrameworkElement
{
    /// <summary>
    /// The desired size comes from the document's Width and Height, so a new document must trigger
    /// both a re-measure and a redraw; the metadata flags and OnDocumentChanged both request this.
    /// </summary>
    public static readonly DependencyProperty DocumentProperty =
        DependencyProperty.Register(
            nameof(Document),
            typeof(ExcelSheetDocument),
            typeof(ExcelSheetCanvas),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender,
                OnDocumentChanged));

    public ExcelSheetDocument? Document
    {
        get => (ExcelSheetDocument?)GetValue(DocumentProperty);
        set => SetValue(DocumentProperty, value);
    }

    /// <summary>
    /// These caches are static for the whole process and no entry is ever removed, so each distinct
    /// color, pen, image and font combination stays loaded once it has been used.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SolidColorBrush> BrushCache = new();
    private static readonly ConcurrentDictionary<string, Pen> PenCache = new();
    private static readonly ConcurrentDictionary<int, BitmapSource> ImageCache = new();
    private static readonly ConcurrentDictionary<string, Typeface> TypefaceCache = new();

    private static void OnDocumentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ExcelSheetCanvas canvas)
        {
            canvas.InvalidateMeasure();
            canvas.InvalidateVisual();
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Document is null || Document.Width <= 0 || Document.Height <= 0)
            return new Size(0, 0);

        // The extra 48 is the 24-unit pad that OnRender applies on each side, so an 800 x 600
        // sheet asks for 848 x 648. A missing or zero-sized document takes no space at all.
        return new Size(Document.Width + 48.0, Document.Height + 48.0);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        return finalSize;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        if (Document is null || Document.Width <= 0 || Document.Height <= 0) return;

        double pad = 24.0;
        double offsetX = pad;
        double offsetY = pad;

        var frameRect = new Rect(offsetX, offsetY, Document.Width, Document.Height);
        var framePen = GetPen("#CBD5E1", 1.0);
        dc.DrawRectangle(Brushes.White, framePen, frameRect);

        // Cell and picture coordinates are relative to the sheet's top-left corner, so this shift
        // places them inside the frame. The matching Pop is in the finally block, which keeps the
        // drawing context balanced even if a pass throws.
        dc.PushTransform(new TranslateTransform(offsetX, offsetY));
        try
        {
            // 1. Draw gridlines
            if (Document.ShowGridLines)
            {
                var gridPen = GetPen("#E2E8F0", 0.75);
                foreach (var cell in Document.Cells)
                {
                    // A gridline is drawn only around a cell that has no fill and no border, so
                    // styled cells show only their own borders.
                    if (string.IsNullOrEmpty(cell.BackgroundColorHex)
                        && !cell.BorderTop && !cell.BorderBottom && !cell.BorderLeft && !cell.BorderRight)
                    {
                        dc.DrawRectangle(null, gridPen, new Rect(cell.X, cell.Y, cell.Width, cell.Height));
                    }
                }
            }

            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            // 2. Draw cell interior backgrounds, borders and text
            foreach (var cell in Document.Cells)
            {
                var rect = new Rect(cell.X, cell.Y, cell.Width, cell.Height);
                if (!string.IsNullOrEmpty(cell.BackgroundColorHex))
                {
                    var bgBrush = GetBrush(cell.BackgroundColorHex);
                    dc.DrawRectangle(bgBrush, null, rect);
                }

                // Draw borders
                if (cell.BorderTop && !string.IsNullOrEmpty(cell.BorderTopColorHex))
                {
                    var pen = GetPen(cell.BorderTopColorHex, 1.0);
                    dc.DrawLine(pen, new Point(cell.X, cell.Y), new Point(cell.X + cell.Width, cell.Y));
                }
                if (cell.IsDoubleBottomBorder && !string.IsNullOrEmpty(cell.BorderBottomColorHex))
                {
                    var pen = GetPen(cell.BorderBottomColorHex, 1.0);
                    dc.DrawLine(pen, new Point(cell.X, cell.Y + cell.Height - 2), new Point(cell.X + cell.Width, cell.Y + cell.Height - 2));
                    dc.DrawLine(pen, new Point(cell.X, cell.Y + cell.Height), new Point(cell.X + cell.Width, cell.Y + cell.Height));
                }
                else if (cell.BorderBottom && !string.IsNullOrEmpty(cell.BorderBottomColorHex))
                {
                    var pen = GetPen(cell.BorderBottomColorHex, 1.0);
                    dc.DrawLine(pen, new Point(cell.X, cell.Y + cell.Height), new Point(cell.X + cell.Width, cell.Y + cell.Height));
                }
                if (cell.BorderLeft && !string.IsNullOrEmpty(cell.BorderLeftColorHex))
                {
                    var pen = GetPen(cell.BorderLeftColorHex, 1.0);
                    dc.DrawLine(pen, new Point(cell.X, cell.Y), new Point(cell.X, cell.Y + cell.Height));
                }
                if (cell.BorderRight && !string.IsNullOrEmpty(cell.BorderRightColorHex))
                {
                    var pen = GetPen(cell.BorderRightColorHex, 1.0);
                    dc.DrawLine(pen, new Point(cell.X + cell.Width, cell.Y), new Point(cell.X + cell.Width, cell.Y + cell.Height));
                }

                // Draw text
                if (string.IsNullOrWhiteSpace(cell.Text)) continue;

                var typeface = GetTypeface(cell.FontName, cell.IsBold, cell.IsItalic);
                // The size is converted from points to device-independent units by a factor of 4/3
                // and then raised to at least 7.5. For example, 11 pt gives about 14.67, while 5
                // pt gives 6.67, which becomes 7.5.
                double fontSize = Math.Max(7.5, cell.FontSize * 1.3333333333333333);
                
                var brush = GetBrush(cell.TextColorHex ?? "#0F172A");
                // The text is kept to one line no wider than the cell minus 4 units (2 on each
                // side, matching x below), and longer text ends in an ellipsis. The width stays at
                // least 1 even for very narrow cells.
                var fmt = new FormattedText(
                    cell.Text,
                    CultureInfo.CurrentCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    typeface,
                    fontSize,
                    brush,
                    dpi)
                {
                    MaxTextWidth = Math.Max(1.0, cell.Width - 4.0),
                    MaxLineCount = 1,
                    Trimming = TextTrimming.CharacterEllipsis
                };

                // Code 1 centers the text and code 2 right-aligns it; any other value aligns left.
                // Alignment is applied within MaxTextWidth.
                if (cell.HorizontalAlignment == 1)
                    fmt.TextAlignment = TextAlignment.Center;
                else if (cell.HorizontalAlignment == 2)
                    fmt.TextAlignment = TextAlignment.Right;
                else
                    fmt.TextAlignment = TextAlignment.Left;

                double x = cell.X + 2.0;
                double y;
                // Code 0 places the text 2 units below the top, code 2 places it 2 units above the
                // bottom, and any other value centers it. For example, 14-unit text in a 20-unit
                // cell starts at Y + 3. The offset never drops below 1, so text taller than its
                // cell starts near the top and spills downward.
                if (cell.VerticalAlignment == 0)
                    y = cell.Y + 2.0;
                else if (cell.VerticalAlignment == 2)
                    y = cell.Y + Math.Max(1.0, cell.Height - fmt.Height - 2.0);
                else
                    y = cell.Y + Math.Max(1.0, (cell.Height - fmt.Height) / 2.0);

                dc.DrawText(fmt, new Point(x, y));
            }

            // 3. Draw images (logos)
            foreach (var pic in Document.Pictures)
            {
                if (pic.ImageData.Length == 0) continue;
                
                // The cache key is a hash of the full image content.
                var hash = new HashCode();
                // The key is a hash of every image byte, so identical pictures share one decoded
                // bitmap. The hash is recomputed on every render.
                hash.AddBytes(pic.ImageData);
                int key = hash.ToHashCode();
                // A picture that fails to decode is never cached, so the decode is attempted again
                // and skipped on every render.
                if (!ImageCache.TryGetValue(key, out var bitmap))
                {
                    try
                    {
                        using var ms = new MemoryStream(pic.ImageData);
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                        bmp.Freeze();
                        bitmap = bmp;
                        ImageCache[key] = bitmap;
                    }
                    catch
                    {
                        // skip invalid pictures
                    }
                }

                if (bitmap != null)
                {
                    dc.DrawImage(bitmap, new Rect(pic.X, pic.Y, pic.Width, pic.Height));
                }
            }
        }
        finally
        {
            dc.Pop();
        }
    }

    private static SolidColorBrush GetBrush(string hex)
    {
        // A color string that cannot be parsed gives the Transparent brush. That result is cached
        // too, so each bad value is parsed only once and then draws nothing.
        return BrushCache.GetOrAdd(hex, h =>
        {
            try
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(h));
                brush.Freeze();
                return brush;
            }
            catch
            {
                return Brushes.Transparent;
            }
        });
    }

    private static Pen GetPen(string hex, double thickness)
    {
        // The key joins color and thickness, for example "#E2E8F0_0.75", so one color at two
        // widths gives two pens that share one cached brush.
        string key = $"{hex}_{thickness}";
        return PenCache.GetOrAdd(key, k =>
        {
            var pen = new Pen(GetBrush(hex), thickness);
            pen.Freeze();
            return pen;
        });
    }

    private static Typeface GetTypeface(string? fontName, bool isBold, bool isItalic)
    {
        // A blank font name falls back to Segoe UI. The key covers family, weight and style, so
        // each combination builds its Typeface only once.
        string family = string.IsNullOrWhiteSpace(fontName) ? "Segoe UI" : fontName;
        string key = $"{family}_{isBold}_{isItalic}";
        return TypefaceCache.GetOrAdd(key, _ =>
        {
            return new Typeface(
                new FontFamily(family),
                isItalic ? FontStyles.Italic : FontStyles.Normal,
                isBold ? FontWeights.Bold : FontWeights.Normal,
                FontStretches.Normal);
        });
    }
}
