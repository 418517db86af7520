/*
 * Runs one guided tour at a time over a window. StartTour closes any running tour, picks an
 * adorner layer, preferring that of the window's content, and shows the first step. For each step,
 * the engine runs the step's hook, forces layout, finds and scrolls to a target, and passes it to
 * the adorner. The card's buttons and the window's keys call Next, Previous and Close, and Close
 * removes the adorner and the key handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace MileTo.Wpf.Controls.Tour;

/// <summary>
/// Orchestrates interactive user onboarding guides over an active window element tree using adorner layers.
/// </summary>
public sealed class TourEngine
{
    /// <summary>
    /// Holds the running tour so that StartTour can close it first. Close clears this field only if
    /// it still points at the closing instance.
    /// </summary>
    private static TourEngine? _activeInstance;

    private readonly FrameworkElement _root;
    /// <summary>
    /// _contextRoot is the element the caller passed in, while _root hosts the adorner and may be
    /// the window content instead. Target lookups try the context root first.
    /// </summary>
    private readonly FrameworkElement _contextRoot;
    private readonly Window? _window;
    private readonly TourDefinition _tour;
    private readonly AdornerLayer _adornerLayer;
    private readonly TourCardControl _card;
    private readonly TourAdorner _adorner;

    private int _currentIndex;

    private TourEngine(FrameworkElement adornerRoot, FrameworkElement contextRoot, AdornerLayer layer, TourDefinition tour)
    {
        _root = adornerRoot;
        _contextRoot = contextRoot;
        _window = Window.GetWindow(contextRoot) ?? Window.GetWindow(adornerRoot);
        _tour = tour;
        _adornerLayer = layer;
        _card = new TourCardControl();
        
        _card.PreviousRequested += (_, _) => Previous();
        _card.NextRequested += (_, _) => Next();
        _card.CloseRequested += (_, _) => Close();

        _adorner = new TourAdorner(_root, _card);
    }

    /// <summary>
    /// Initiates a guided product tutorial walkthrough over a given target visual container.
    /// </summary>
    public static void StartTour(FrameworkElement root, TourDefinition tour)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(tour);

        // The running tour is closed even when the new tour has no steps, so starting an empty
        // tour only stops the current one.
        _activeInstance?.Close();
        if (tour.Steps.Count == 0) return;

        Window? window = Window.GetWindow(root) ?? root as Window;
        FrameworkElement adornerRoot = root;
        AdornerLayer? layer = null;

        // The adorner is hosted on the window's content when that content has an adorner layer;
        // otherwise the passed root is used. If neither has a layer, no tour starts.
        if (window?.Content is FrameworkElement rootShell)
        {
            layer = AdornerLayer.GetAdornerLayer(rootShell);
            if (layer is not null)
            {
                adornerRoot = rootShell;
            }
        }

        if (layer is null)
        {
            adornerRoot = root;
            layer = AdornerLayer.GetAdornerLayer(adornerRoot);
        }

        if (layer is null) return;

        _activeInstance = new TourEngine(adornerRoot, root, layer, tour);
        _activeInstance.AttachAndRun();
    }

    private void AttachAndRun()
    {
        _adornerLayer.Add(_adorner);
        if (_window is not null)
        {
            // PreviewKeyDown tunnels down from the window, so the tour sees these keys before the
            // focused control does.
            _window.PreviewKeyDown += OnWindowPreviewKeyDown;
        }
        _currentIndex = 0;
        ShowCurrentStep();
    }

    /// <summary>
    /// Navigates to the subsequent step in the instructional flow, or completes if on final step.
    /// </summary>
    public void Next()
    {
        // On the last step, Next closes the tour instead of advancing.
        if (_currentIndex < _tour.Steps.Count - 1)
        {
            _currentIndex++;
            ShowCurrentStep();
        }
        else
        {
            Close();
        }
    }

    /// <summary>
    /// Navigates to the preceding step in the instructional flow.
    /// </summary>
    public void Previous()
    {
        if (_currentIndex > 0)
        {
            _currentIndex--;
            ShowCurrentStep();
        }
    }

    /// <summary>
    /// Closes the guided tour, cleaning up adorners and event subscriptions.
    /// </summary>
    public void Close()
    {
        if (_window is not null)
        {
            _window.PreviewKeyDown -= OnWindowPreviewKeyDown;
        }
        _adornerLayer.Remove(_adorner);
        if (_activeInstance == this)
        {
            _activeInstance = null;
        }
    }

    private void ShowCurrentStep()
    {
        TourStep step = _tour.Steps[_currentIndex];

        // The hook runs on the context root and, if the adorner root is a different element, runs
        // again on it, so a hook may run twice for one step.
        step.OnBeforeShow?.Invoke(_contextRoot);
        if (_contextRoot != _root)
        {
            step.OnBeforeShow?.Invoke(_root);
        }

        // Layout is forced after the hook so that elements it reveals exist in the visual tree
        // before the search.
        _contextRoot.UpdateLayout();
        _root.UpdateLayout();

        FrameworkElement? target = null;
        // A selector is tried on the context root, then the adorner root, then the window. The
        // target name is used only if that finds nothing, in the same order; an empty name skips
        // this search.
        if (step.TargetSelector != null)
        {
            target = step.TargetSelector(_contextRoot) ?? step.TargetSelector(_root);
            if (target is null && _window is not null)
            {
                target = step.TargetSelector(_window);
            }
        }

        if (target is null && !string.IsNullOrWhiteSpace(step.TargetElementName))
        {
            target = FindVisualChildByName(_contextRoot, step.TargetElementName) ?? FindVisualChildByName(_root, step.TargetElementName);
            if (target is null && _window is not null)
            {
                target = FindVisualChildByName(_window, step.TargetElementName);
            }
        }

        // Only a visible target is scrolled into view, and layout is forced again so positions are
        // current before SetStep. Errors while scrolling are ignored.
        if (target != null && target.IsVisible)
        {
            try
            {
                target.BringIntoView();
                _contextRoot.UpdateLayout();
                _root.UpdateLayout();
            }
            catch
            {
                // Fail silently if scrolling is constrained or invalid.
            }
        }

        _adorner.SetStep(step, target, _currentIndex, _tour.Steps.Count);
    }

    /// <summary>
    /// Searches for a child visual element with the matching Name property using depth-first search.
    /// </summary>
    public static FrameworkElement? FindVisualChildByName(DependencyObject parent, string name)
    {
        // Depth-first in pre-order: the parent is checked first and the first match is returned,
        // so with duplicate names the earliest element wins.
        if (parent is FrameworkElement el && el.Name == name)
        {
            return el;
        }

        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            FrameworkElement? result = FindVisualChildByName(VisualTreeHelper.GetChild(parent, i), name);
            if (result is not null) return result;
        }

        return null;
    }

    /// <summary>
    /// Finds the first child of the specified type in the visual tree.
    /// </summary>
    public static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // The starting element itself is never matched here, only its descendants, unlike
        // FindVisualParent.
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
            {
                return typed;
            }

            T? nested = FindVisualChild<T>(child);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Finds the first ancestor of the specified type in the visual tree.
    /// </summary>
    public static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        // The walk starts at the child itself, so an element that is already a T returns itself.
        DependencyObject? parent = child;
        while (parent != null)
        {
            if (parent is T typed)
            {
                return typed;
            }

            parent = VisualTreeHelper.GetParent(parent);
        }

        return null;
    }

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes, Enter or Right goes forward, and Left goes back. Only these keys are
        // marked as handled.
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter || e.Key == Key.Right)
        {
            Next();
            e.Handled = true;
        }
        else if (e.Key == Key.Left)
        {
            Previous();
            e.Handled = true;
        }
    }
}
