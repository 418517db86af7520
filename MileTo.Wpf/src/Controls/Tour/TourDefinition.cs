using System.Collections.Generic;

namespace MileTo.Wpf.Controls.Tour;

/// <summary>
/// Represents a structured onboarding tour containing ordered instructional steps.
/// </summary>
public sealed class TourDefinition
{
    /// <summary>
    /// Gets the unique operational identifier for the tutorial flow definition.
    /// </summary>
    public string TourId { get; init; } = "";

    /// <summary>
    /// Gets the human-readable tutorial title shown in interactive help menus.
    /// </summary>
    public string Title { get; init; } = "";

    /// <summary>
    /// Gets the ordered collection of sequential instructing navigation steps.
    /// </summary>
    public IReadOnlyList<TourStep> Steps { get; init; } = System.Array.Empty<TourStep>();
}
