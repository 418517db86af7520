/*
 * Draws a selection outline with a small square handle at its bottom-right corner, a dashed
 * translucent ghost rectangle, and an optional text tooltip on top of the adorned element. Callers
 * drive it only through its five settable properties, and OnRender paints everything from that
 * stored state in one pass. The adorner ignores hit testing, so the element underneath keeps the
 * mouse, and HandleRect gives callers the handle's square to test against themselves.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace MileTo.Wpf.Infrastructure;

public sealed class DataGridAutoFillAdorner : Adorner
{
    private string? _previewTooltipText;
    private Point _tooltipPosition;
    private const double HandleSize = 5;

    private static readonly SolidColorBrush HandleBrush = CreateBrush(16, 124, 65);
    private static readonly Pen OutlinePen = CreatePen(16, 124, 65, 1.5);
    private static readonly Pen HandleBorderPen = new(Brushes.White, 0.75);
    private static readonly Pen GhostPen = new(CreateBrush(16, 124, 65), 1.5)
    {
        DashStyle = new DashStyle(new double[] { 3, 2 }, 0)
    };
    private static readonly SolidColorBrush GhostFillBrush = new(Color.FromArgb(28, 16, 124, 65));
    private static readonly SolidColorBrush TooltipBackground = Brushes.White;
    private static readonly Pen TooltipBorderPen = new(new SolidColorBrush(Color.FromRgb(209, 213, 219)), 1);
    private static readonly SolidColorBrush TooltipShadowBrush = new(Color.FromArgb(35, 0, 0, 0));
    private static readonly Typeface TooltipTypeface = new(
        new FontFamily("Segoe UI"),
        FontStyles.Normal,
        FontWeights.SemiBold,
        FontStretches.Normal);

    /// <summary>
    /// Pens and brushes built inline are frozen here, while CreateBrush and CreatePen freeze their
    /// own results; frozen Freezables are immutable and can be shared by every instance and across
    /// threads.
    /// </summary>
    static DataGridAutoFillAdorner()
    {
        HandleBorderPen.Freeze();
        GhostPen.Freeze();
        GhostFillBrush.Freeze();
        TooltipBorderPen.Freeze();
        TooltipShadowBrush.Freeze();
    }

    private static SolidColorBrush CreateBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private static Pen CreatePen(byte r, byte g, byte b, double thickness)
    {
        var pen = new Pen(CreateBrush(r, g, b), thickness);
        pen.Freeze();
        return pen;
    }
    private Rect _selectionBounds = Rect.Empty;
    private Rect _dragGhostBounds = Rect.Empty;
    private bool _showHandle = true;

    public DataGridAutoFillAdorner(UIElement adornedElement)
        : base(adornedElement)
    {
        // Mouse input passes through to the adorned element, so detecting a press on the handle
        // must be done by the caller using HandleRect.
        IsHitTestVisible = false;
    }

    /// <summary>
    /// Each setter below calls InvalidateVisual only on an actual change, so assigning the same
    /// value repeatedly while dragging causes no extra render.
    /// </summary>
    public Rect SelectionBounds
    {
        get => _selectionBounds;
        set
        {
            if (_selectionBounds != value)
            {
                _selectionBounds = value;
                InvalidateVisual();
            }
        }
    }

    public Rect DragGhostBounds
    {
        get => _dragGhostBounds;
        set
        {
            if (_dragGhostBounds != value)
            {
                _dragGhostBounds = value;
                InvalidateVisual();
            }
        }
    }

    public bool ShowHandle
    {
        get => _showHandle;
        set
        {
            if (_showHandle != value)
            {
                _showHandle = value;
                InvalidateVisual();
            }
        }
    }

    public string? PreviewTooltipText
    {
        get => _previewTooltipText;
        set
        {
            if (_previewTooltipText != value)
            {
                _previewTooltipText = value;
                InvalidateVisual();
            }
        }
    }

    public Point TooltipPosition
    {
        get => _tooltipPosition;
        set
        {
            if (_tooltipPosition != value)
            {
                _tooltipPosition = value;
                InvalidateVisual();
            }
        }
    }

    /// <summary>
    /// The handle is a HandleSize square centred on the selection's bottom-right corner: bounds
    /// (10, 20, 100, 30) give Right 110 and Bottom 50, so the handle is (107.5, 47.5, 5, 5). It is
    /// empty when there is no selection, either side is zero or the handle is hidden.
    /// </summary>
    public Rect HandleRect
    {
        get
        {
            if (_selectionBounds.IsEmpty || !_showHandle || _selectionBounds.Width <= 0 || _selectionBounds.Height <= 0)
            {
                return Rect.Empty;
            }

            return new Rect(
                _selectionBounds.Right - HandleSize / 2,
                _selectionBounds.Bottom - HandleSize / 2,
                HandleSize,
                HandleSize);
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        // A selection with zero width or height draws nothing, neither outline nor handle.
        if (!_selectionBounds.IsEmpty && _selectionBounds.Width > 0 && _selectionBounds.Height > 0)
        {
            dc.DrawRectangle(null, OutlinePen, _selectionBounds);

            if (_showHandle)
            {
                var handle = HandleRect;
                if (!handle.IsEmpty)
                {
                    dc.DrawRectangle(HandleBrush, HandleBorderPen, handle);
                }
            }
        }

        // The ghost is drawn after the outline, so its translucent fill lies over it where they
        // overlap.
        if (!_dragGhostBounds.IsEmpty && _dragGhostBounds.Width > 0 && _dragGhostBounds.Height > 0)
        {
            dc.DrawRectangle(GhostFillBrush, GhostPen, _dragGhostBounds);
        }

        if (!string.IsNullOrEmpty(_previewTooltipText))
        {
            // PixelsPerDip lets FormattedText measure and render the text correctly for the
            // monitor's scaling.
            var dpi = VisualTreeHelper.GetDpi(this);
            var formattedText = new FormattedText(
                _previewTooltipText,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                TooltipTypeface,
                11,
                new SolidColorBrush(Color.FromRgb(31, 41, 55)),
                dpi.PixelsPerDip);

            const double padH = 6;
            const double padV = 3;
            var textWidth = formattedText.Width + padH * 2;
            var textHeight = formattedText.Height + padV * 2;

            // The tooltip starts 14 units right of and below TooltipPosition.
            var origin = new Point(_tooltipPosition.X + 14, _tooltipPosition.Y + 14);

            if (AdornedElement is FrameworkElement fe)
            {
                // If the box would come within 4 units of the right edge it flips to the left of
                // the point: X 300, box width 80, element width 350 gives 394 > 346, so X becomes
                // max(4, 212) = 212. This check happens only when the adorned element is a
                // FrameworkElement.
                if (origin.X + textWidth > fe.ActualWidth - 4)
                {
                    origin.X = Math.Max(4, _tooltipPosition.X - textWidth - 8);
                }

                if (origin.Y + textHeight > fe.ActualHeight - 4)
                {
                    origin.Y = Math.Max(4, _tooltipPosition.Y - textHeight - 8);
                }
            }

            // The shadow is painted first, offset by 1.5, so the background covers it except for a
            // thin strip along the bottom and right.
            var shadowRect = new Rect(origin.X + 1.5, origin.Y + 1.5, textWidth, textHeight);
            dc.DrawRoundedRectangle(TooltipShadowBrush, null, shadowRect, 3, 3);

            var bgRect = new Rect(origin.X, origin.Y, textWidth, textHeight);
            dc.DrawRoundedRectangle(TooltipBackground, TooltipBorderPen, bgRect, 3, 3);

            dc.DrawText(formattedText, new Point(origin.X + padH, origin.Y + padV));
        }
    }
}
