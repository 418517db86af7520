/*
 * Draws a dark overlay over the adorned element with a rounded cutout and a blue ring around one
 * target element, and places a single card child beside that target. SetStep stores the step and
 * target, fills the card through BindStep, then invalidates layout and rendering. ArrangeOverride
 * and OnRender then each recompute the same target rectangle: the target's origin translated into
 * the adorned element's coordinates, inflated by 6 on every side. Resizing the adorned element
 * triggers the same invalidation. Without a visible target the card is centered and the whole area
 * is darkened. Otherwise the card goes on the step's requested side, flips to the opposite side
 * when it does not fit, and is kept 14 units inside the edges.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace MileTo.Wpf.Controls.Tour;

internal sealed class TourAdorner : Adorner
{
    /// <summary>
    /// Holds the card as the adorner's only visual child; VisualChildrenCount and GetVisualChild
    /// expose this collection so layout and rendering reach the card.
    /// </summary>
    private readonly VisualCollection _visualChildren;
    private readonly TourCardControl _card;
    /// <summary>
    /// Both this and _currentStep stay null until SetStep runs, and while null the arrange and
    /// render code take their fallback branches.
    /// </summary>
    private FrameworkElement? _targetElement;
    private TourStep? _currentStep;

    // Paint resources for the dark overlay and spotlight ring
    private static readonly Brush DarkMaskBrush;
    private static readonly Pen SpotlightPen;

    /// <summary>
    /// Freezing makes the shared static brush and pen immutable, which lets every adorner instance
    /// and any thread use them.
    /// </summary>
    static TourAdorner()
    {
        DarkMaskBrush = new SolidColorBrush(Color.FromArgb(190, 11, 15, 25));
        SpotlightPen = new Pen(new SolidColorBrush(Color.FromRgb(37, 99, 235)), 2.5);
        DarkMaskBrush.Freeze();
        SpotlightPen.Freeze();
    }

    /// <summary>
    /// Creating the VisualCollection with this adorner as parent makes the card a visual child, so
    /// it is measured, arranged and drawn as part of the adorner.
    /// </summary>
    public TourAdorner(UIElement adornedElement, TourCardControl card) : base(adornedElement)
    {
        _card = card;
        _visualChildren = new VisualCollection(this);
        _visualChildren.Add(_card);

        // Hit testing and focus are turned on so the adorner and its card can take mouse and
        // keyboard input.
        IsHitTestVisible = true;
        Focusable = true;

        if (adornedElement is FrameworkElement fe)
        {
            // Layout and overlay are recomputed whenever the adorned element changes size, so the
            // cutout and card follow resizes.
            fe.SizeChanged += OnAdornedElementSizeChanged;
        }
    }

    /// <summary>
    /// currentIndex is zero-based (the card displays currentIndex + 1). Measure is invalidated
    /// because the card's new text can change its desired size, and the visual because the cutout
    /// moves to the new target.
    /// </summary>
    public void SetStep(TourStep step, FrameworkElement targetElement, int currentIndex, int totalCount)
    {
        _currentStep = step;
        _targetElement = targetElement;

        _card.BindStep(step, currentIndex, totalCount);
        InvalidateMeasure();
        InvalidateVisual();
    }

    private void OnAdornedElementSizeChanged(object sender, SizeChangedEventArgs e)
    {
        InvalidateMeasure();
        InvalidateVisual();
    }

    protected override int VisualChildrenCount => _visualChildren.Count;

    protected override Visual GetVisualChild(int index) => _visualChildren[index];

    protected override Size MeasureOverride(Size constraint)
    {
        // The card gets the full constraint, and the adorner reports that same size so it covers
        // the whole adorned area.
        _card.Measure(constraint);
        return constraint;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The step is required here, and not in OnRender, because it supplies the placement side.
        if (_targetElement is not null && _targetElement.IsVisible && _currentStep is not null)
        {
            // Translate target element coordinates relative to adorned element coordinate frame
            Point relativePoint = _targetElement.TranslatePoint(new Point(0, 0), AdornedElement);
            Rect targetRect = new Rect(relativePoint, _targetElement.RenderSize);
            // Both rendering and placement use this inflation: a 100x40 target at (50,20) becomes
            // 112x52 at (44,14).
            targetRect.Inflate(6, 6); // Spotlight halo padding

            Rect cardRect = CalculateCardRect(targetRect, _card.DesiredSize, finalSize, _currentStep.Placement);
            _card.Arrange(cardRect);
        }
        else
        {
            // Fallback: Center card in the page container
            double x = Math.Max(12.0, (finalSize.Width - _card.DesiredSize.Width) / 2.0);
            double y = Math.Max(12.0, (finalSize.Height - _card.DesiredSize.Height) / 2.0);
            _card.Arrange(new Rect(x, y, _card.DesiredSize.Width, _card.DesiredSize.Height));
        }

        return finalSize;
    }

    /// <summary>
    /// The card is placed with a 14-unit gap on the requested side. Example for Right: target Right
    /// 300, card width 200, container width 450 gives x = 314. Because 314 + 200 exceeds 436, the
    /// card moves to the left side (x = Left − 214) when the target's Left is at least 214;
    /// otherwise it is pinned at x = 450 − 200 − 14 = 236.
    /// </summary>
    private static Rect CalculateCardRect(Rect targetRect, Size cardSize, Size containerSize, TourPlacement placement)
    {
        double x = 0;
        double y = 0;

        switch (placement)
        {
            case TourPlacement.Right:
                x = targetRect.Right + 14;
                // Centering on the target can give a negative or overflowing y; the final clamp
                // corrects it.
                y = targetRect.Top + (targetRect.Height - cardSize.Height) / 2.0;
                if (x + cardSize.Width > containerSize.Width - 14)
                {
                    if (targetRect.Left >= cardSize.Width + 14) x = targetRect.Left - cardSize.Width - 14;
                    else x = containerSize.Width - cardSize.Width - 14;
                }
                break;

            case TourPlacement.Left:
                x = targetRect.Left - cardSize.Width - 14;
                y = targetRect.Top + (targetRect.Height - cardSize.Height) / 2.0;
                if (x < 14)
                {
                    if (containerSize.Width - targetRect.Right >= cardSize.Width + 14) x = targetRect.Right + 14;
                    else x = 14;
                }
                break;

            case TourPlacement.Bottom:
                x = targetRect.Left + (targetRect.Width - cardSize.Width) / 2.0;
                y = targetRect.Bottom + 14;
                if (y + cardSize.Height > containerSize.Height - 14)
                {
                    if (targetRect.Top >= cardSize.Height + 14) y = targetRect.Top - cardSize.Height - 14;
                    else y = containerSize.Height - cardSize.Height - 14;
                }
                break;

            case TourPlacement.Top:
                x = targetRect.Left + (targetRect.Width - cardSize.Width) / 2.0;
                y = targetRect.Top - cardSize.Height - 14;
                if (y < 14)
                {
                    if (containerSize.Height - targetRect.Bottom >= cardSize.Height + 14) y = targetRect.Bottom + 14;
                    else y = 14;
                }
                break;

            case TourPlacement.Center:
            default:
                // Center ignores the target rectangle entirely.
                x = (containerSize.Width - cardSize.Width) / 2.0;
                y = (containerSize.Height - cardSize.Height) / 2.0;
                break;
        }

        // Clamp coordinates to safe container layout boundaries
        x = Math.Clamp(x, 14, Math.Max(14, containerSize.Width - cardSize.Width - 14));
        y = Math.Clamp(y, 14, Math.Max(14, containerSize.Height - cardSize.Height - 14));

        return new Rect(x, y, cardSize.Width, cardSize.Height);
    }

    /// <summary>
    /// The target rectangle is rebuilt with the same translation and 6-unit inflation as
    /// ArrangeOverride, so the hole lines up with where the card was placed.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        // Full layout rectangle
        Rect fullRect = new Rect(new Point(0, 0), RenderSize);

        if (_targetElement is not null && _targetElement.IsVisible)
        {
            Point relativePoint = _targetElement.TranslatePoint(new Point(0, 0), AdornedElement);
            Rect targetRect = new Rect(relativePoint, _targetElement.RenderSize);
            targetRect.Inflate(6, 6); // Padding matches layout alignment

            // Cut a rounded "hole" out of the overlay to spotlight the target area
            RectangleGeometry outerGeometry = new RectangleGeometry(fullRect);
            RectangleGeometry holeGeometry = new RectangleGeometry(targetRect, 8, 8);
            // Exclude subtracts the rounded hole from the full rectangle, so the target shows
            // through undimmed.
            CombinedGeometry geom = new CombinedGeometry(GeometryCombineMode.Exclude, outerGeometry, holeGeometry);

            dc.DrawGeometry(DarkMaskBrush, null, geom);

            // Draw spotlight halo border ring around the highlighted control
            dc.DrawRoundedRectangle(null, SpotlightPen, targetRect, 8, 8);
        }
        else
        {
            // Fallback: Just fill the whole adorned page area with the solid dark overlay
            dc.DrawRectangle(DarkMaskBrush, null, fullRect);
        }
    }
}
