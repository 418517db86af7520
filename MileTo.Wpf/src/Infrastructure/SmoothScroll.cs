/*
 * Attached properties that replace a ScrollViewer's mouse-wheel scrolling with an eased animation.
 * Setting Enable creates a private controller and stores it in a private attached property,
 * disposing any earlier controller first. The controller takes PreviewMouseWheel and moves a
 * target offset by StepSize per wheel notch. On each CompositionTarget.Rendering frame, it moves
 * VerticalOffset by a fraction of the remaining distance, with the fraction set by DecayConstant.
 * ScrollChanged keeps the target in step with scrolling the animation did not cause. A nested
 * ScrollViewer that can still scroll in the wheel's direction keeps the event for itself.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MileTo.Wpf.Infrastructure;

public static class SmoothScroll
{
    /// <summary>
    /// Only takes effect on a ScrollViewer; on any other element, the change handler returns
    /// without doing anything.
    /// </summary>
    public static readonly DependencyProperty EnableProperty =
        DependencyProperty.RegisterAttached(
            "Enable",
            typeof(bool),
            typeof(SmoothScroll),
            new PropertyMetadata(false, OnEnableChanged));

    /// <summary>
    /// The distance the target moves per wheel notch of 120 delta, in the viewer's offset units.
    /// The default is 130.
    /// </summary>
    public static readonly DependencyProperty StepSizeProperty =
        DependencyProperty.RegisterAttached(
            "StepSize",
            typeof(double),
            typeof(SmoothScroll),
            new PropertyMetadata(130.0));

    /// <summary>
    /// The decay rate per second. With the default of 20 and a 1/60 s frame, each frame covers 1 −
    /// e^(−20/60) ≈ 0.28 of the remaining distance.
    /// </summary>
    public static readonly DependencyProperty DecayConstantProperty =
        DependencyProperty.RegisterAttached(
            "DecayConstant",
            typeof(double),
            typeof(SmoothScroll),
            new PropertyMetadata(20.0));

    /// <summary>
    /// Holds the live controller so that a later Enable change can find it and dispose it.
    /// </summary>
    private static readonly DependencyProperty ControllerProperty =
        DependencyProperty.RegisterAttached(
            "Controller",
            typeof(SmoothScrollController),
            typeof(SmoothScroll),
            new PropertyMetadata(null));

    public static bool GetEnable(DependencyObject obj) => (bool)obj.GetValue(EnableProperty);
    public static void SetEnable(DependencyObject obj, bool value) => obj.SetValue(EnableProperty, value);

    public static double GetStepSize(DependencyObject obj) => (double)obj.GetValue(StepSizeProperty);
    public static void SetStepSize(DependencyObject obj, double value) => obj.SetValue(StepSizeProperty, value);

    public static double GetDecayConstant(DependencyObject obj) => (double)obj.GetValue(DecayConstantProperty);
    public static void SetDecayConstant(DependencyObject obj, double value) => obj.SetValue(DecayConstantProperty, value);

    /// <summary>
    /// Any existing controller is disposed before a new one is created, so a viewer never has two
    /// sets of handlers attached.
    /// </summary>
    private static void OnEnableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer scrollViewer)
        {
            return;
        }

        // Remove state if exists
        if (scrollViewer.GetValue(ControllerProperty) is SmoothScrollController existingController)
        {
            existingController.Dispose();
            scrollViewer.ClearValue(ControllerProperty);
        }

        if ((bool)e.NewValue)
        {
            var controller = new SmoothScrollController(scrollViewer);
            scrollViewer.SetValue(ControllerProperty, controller);
        }
    }

    private sealed class SmoothScrollController : IDisposable
    {
        private readonly ScrollViewer _scrollViewer;
        /// <summary>
        /// _targetOffset is where the animation is heading. _lastOffsetSet is the last offset the
        /// animation itself wrote, and it is used to tell the animation's own scrolls from outside
        /// ones.
        /// </summary>
        private double _targetOffset;
        private double _lastOffsetSet;
        private bool _isAnimating;
        private readonly Stopwatch _stopwatch = new();

        public SmoothScrollController(ScrollViewer scrollViewer)
        {
            _scrollViewer = scrollViewer;
            _targetOffset = scrollViewer.VerticalOffset;
            _lastOffsetSet = scrollViewer.VerticalOffset;

            // Dispose removes exactly these four handlers and also stops the Rendering
            // subscription.
            _scrollViewer.PreviewMouseWheel += OnPreviewMouseWheel;
            _scrollViewer.ScrollChanged += OnScrollChanged;
            _scrollViewer.Loaded += OnLoaded;
            _scrollViewer.Unloaded += OnUnloaded;
        }

        public void Dispose()
        {
            StopAnimation();
            _scrollViewer.PreviewMouseWheel -= OnPreviewMouseWheel;
            _scrollViewer.ScrollChanged -= OnScrollChanged;
            _scrollViewer.Loaded -= OnLoaded;
            _scrollViewer.Unloaded -= OnUnloaded;
        }

        /// <summary>
        /// Resynchronizes the target when the viewer re-enters the tree, so stale offsets from
        /// before do not cause a jump.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _targetOffset = _scrollViewer.VerticalOffset;
            _lastOffsetSet = _scrollViewer.VerticalOffset;
        }

        /// <summary>
        /// CompositionTarget.Rendering is a static event, so it would keep the controller and keep
        /// firing after unload unless the animation is stopped here.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            StopAnimation();
        }

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // If scroll position changed externally (not by our animation), sync target
            if (_isAnimating)
            {
                // While animating, ScrollChanged also fires for the animation's own moves. An
                // offset within 1.0 of _lastOffsetSet counts as the animation's own (for example,
                // 200.3 written and 200 reported); anything further away counts as an outside
                // scroll that cancels the animation.
                if (Math.Abs(_scrollViewer.VerticalOffset - _lastOffsetSet) > 1.0)
                {
                    // User or system adjusted scroll, interrupt animation
                    StopAnimation();
                    _targetOffset = _scrollViewer.VerticalOffset;
                }
            }
            else
            {
                // When idle, the target simply follows the actual offset, whatever moved it.
                _targetOffset = _scrollViewer.VerticalOffset;
            }

            // Clamp target offset
            if (_targetOffset > _scrollViewer.ScrollableHeight)
            {
                // Keeps the target reachable when ScrollableHeight shrinks, for example after
                // content is removed.
                _targetOffset = _scrollViewer.ScrollableHeight;
            }
        }

        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // With nothing to scroll, the event is left unhandled so default routing applies.
            if (_scrollViewer.ScrollableHeight <= 0)
            {
                return;
            }

            // An inner scroller that can still move in the wheel's direction gets the event; the
            // outer viewer takes over once the inner one reaches its end.
            if (HasActiveScrollableChild(e.OriginalSource as DependencyObject, e.Delta))
            {
                return;
            }

            e.Handled = true;

            double step = SmoothScroll.GetStepSize(_scrollViewer);
            // A delta of −120 with the default step gives scrollDelta −130, so subtracting it
            // moves the target 130 further down.
            double scrollDelta = (e.Delta / 120.0) * step;

            if (!_isAnimating)
            {
                // When idle, the target starts from the real offset. During an animation, notches
                // accumulate instead, so two quick notches aim 260 past the start.
                _targetOffset = _scrollViewer.VerticalOffset;
            }

            _targetOffset -= scrollDelta;
            _targetOffset = Math.Clamp(_targetOffset, 0, _scrollViewer.ScrollableHeight);

            StartAnimation();
        }

        /// <summary>
        /// Walks up from the event source toward this viewer, stopping at null or at the viewer
        /// itself. A negative delta means scrolling down, so an inner viewer counts if it is not
        /// yet at its bottom; a positive delta means scrolling up, so it counts if it is not yet at
        /// its top. Both checks use a 0.5 tolerance.
        /// </summary>
        private bool HasActiveScrollableChild(DependencyObject? source, int delta)
        {
            DependencyObject? cursor = source;
            while (cursor is not null && !ReferenceEquals(cursor, _scrollViewer))
            {
                // Inner viewers with at most 1 unit of scrollable height are treated as not
                // scrollable.
                if (cursor is ScrollViewer child && !ReferenceEquals(child, _scrollViewer) && child.ScrollableHeight > 1)
                {
                    if (delta < 0 && child.VerticalOffset < child.ScrollableHeight - 0.5)
                    {
                        return true;
                    }

                    if (delta > 0 && child.VerticalOffset > 0.5)
                    {
                        return true;
                    }
                }

                cursor = VisualTreeHelperSafe.GetParentSafe(cursor);
            }

            return false;
        }

        /// <summary>
        /// Calls while an animation is running are no-ops. Restarting the stopwatch makes the first
        /// frame's delta time measure from now.
        /// </summary>
        private void StartAnimation()
        {
            if (_isAnimating)
            {
                return;
            }

            _isAnimating = true;
            _stopwatch.Restart();
            CompositionTarget.Rendering += OnRendering;
        }

        private void StopAnimation()
        {
            if (!_isAnimating)
            {
                return;
            }

            _isAnimating = false;
            _stopwatch.Stop();
            CompositionTarget.Rendering -= OnRendering;
        }

        private void OnRendering(object? sender, EventArgs e)
        {
            if (!_isAnimating)
            {
                return;
            }

            // The stopwatch restarts every frame, so deltaTime is the time since the previous
            // frame.
            double deltaTime = _stopwatch.Elapsed.TotalSeconds;
            _stopwatch.Restart();

            if (deltaTime <= 0)
            {
                return;
            }

            // Cap deltaTime to avoid huge jumps if app is frozen
            if (deltaTime > 0.1)
            {
                // After a 0.1 s cap, one frame covers at most 1 − e^(−2) ≈ 0.86 of the remaining
                // distance with the default decay.
                deltaTime = 0.1;
            }

            double currentOffset = _scrollViewer.VerticalOffset;
            double remainingDistance = _targetOffset - currentOffset;

            // Close enough, lock to target
            if (Math.Abs(remainingDistance) < 0.5 || double.IsNaN(remainingDistance))
            {
                // Snapping ends the animation exactly on the target; without the 0.5 threshold,
                // the exponential tail would keep approaching it without arriving.
                _scrollViewer.ScrollToVerticalOffset(_targetOffset);
                _lastOffsetSet = _targetOffset;
                StopAnimation();
                return;
            }

            double decay = SmoothScroll.GetDecayConstant(_scrollViewer);
            // Exponential smoothing step:
            // step = (1 - exp(- decay * deltaTime)) * remainingDistance
            double factor = 1.0 - Math.Exp(-decay * deltaTime);
            // With 130 remaining, the default decay and a 1/60 s frame, this step is about 37.
            double stepDistance = remainingDistance * factor;

            // Ensure small steps progress
            if (Math.Abs(stepDistance) < 0.25)
            {
                // With 0.6 remaining and a factor of 0.28, the step would be 0.17, so it is raised
                // to 0.25. It cannot overshoot, because at least 0.5 remains whenever this line
                // runs.
                stepDistance = Math.Sign(remainingDistance) * 0.25;
            }

            double nextOffset = currentOffset + stepDistance;
            // The offset is recorded before scrolling, so any ScrollChanged raised by this move
            // compares against the new value.
            _lastOffsetSet = nextOffset;
            _scrollViewer.ScrollToVerticalOffset(nextOffset);
        }
    }
}
