/*
 * Draws an animated dashed rectangle on top of the adorned element, at the area last passed to
 * UpdateRect. A render-priority timer shifts the dash offset every 90 ms and asks for a redraw.
 * The adorner ignores hit testing so clicks reach the element below, and Stop halts the timer and
 * detaches its handler.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace MileTo.Wpf.Infrastructure;

/// <summary>Adorner con l'animazione di "formiche in marcia" attorno alla cella copiata.</summary>
public sealed class CopyMarkerAdorner : Adorner
{
    /// <summary>Brush fisso (congelato) del marker.</summary>
    private static readonly SolidColorBrush MarkerBrush = CreateBrush();

    private readonly DispatcherTimer timer;
    private readonly Pen pen;

    private double dashOffset;
    private Rect rect = Rect.Empty;

    public CopyMarkerAdorner(UIElement adornedElement) : base(adornedElement)
    {
        IsHitTestVisible = false;
        pen = new Pen(MarkerBrush, 2);
        timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = System.TimeSpan.FromMilliseconds(90) };
        timer.Tick += OnTick;
        timer.Start();
    }

    public void UpdateRect(Rect newRect)
    {
        rect = newRect;
        InvalidateVisual();
    }

    public void Stop()
    {
        timer.Stop();
        timer.Tick -= OnTick;
    }

    private void OnTick(object? sender, System.EventArgs e)
    {
        // Avanza l'offset in modo ciclico per animare il tratteggio.
        dashOffset = (dashOffset + 1) % 8;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // Nothing is drawn until UpdateRect supplies an area with positive width and height.
        if (rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        // A new DashStyle is built on each render from the current offset; dashes and gaps are
        // measured in pen widths, so with thickness 2 they span 8 and 6 units.
        pen.DashStyle = new DashStyle(new double[] { 4, 3 }, dashOffset);
        drawingContext.DrawRectangle(null, pen, rect);
    }

    // Brush congelato, creato una sola volta.
    private static SolidColorBrush CreateBrush()
    {
        var brush = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xB0));
        brush.Freeze();
        return brush;
    }
}
