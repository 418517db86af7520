using System;
using System.Windows;

namespace MileTo.Wpf.Controls.Tour;

/// <summary>
/// Represents a single navigation step in a guided interactive tutorial.
/// </summary>
public sealed class TourStep
{
    /// <summary>
    /// Gets the unique identifier for this tutorial step.
    /// </summary>
    public string Id { get; init; } = "";

    /// <summary>
    /// Gets the exact Name assigned in XAML to locate target elements.
    /// </summary>
    public string TargetElementName { get; init; } = "";

    /// <summary>
    /// Gets the customizable selector returning the target within the view.
    /// </summary>
    public Func<FrameworkElement, FrameworkElement?>? TargetSelector { get; init; }

    /// <summary>
    /// Gets the callback executed just before showing the step (useful to switch active tabs).
    /// </summary>
    public Action<FrameworkElement>? OnBeforeShow { get; init; }

    /// <summary>
    /// Gets the high-level category badge (e.g. Overview, Projects, Calculation).
    /// </summary>
    public string Category { get; init; } = "";

    /// <summary>
    /// Gets the step title.
    /// </summary>
    public string Title { get; init; } = "";

    /// <summary>
    /// Gets the step description text.
    /// </summary>
    public string Description { get; init; } = "";

    /// <summary>
    /// Gets the optional callout/highlight text block.
    /// </summary>
    public string? Callout { get; init; }

    /// <summary>
    /// Gets the preferred card placement relative to the target element.
    /// </summary>
    public TourPlacement Placement { get; init; } = TourPlacement.Right;
}
