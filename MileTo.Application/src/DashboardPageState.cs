namespace MileTo;

/// <summary>
/// Snapshot inmutable del dashboard para renderizado posterior.
/// </summary>
public sealed record DashboardPageState(
    ProjectInfoRow Project,
    CostBreakdown Cost,
    FinalReviewSummary Alerts,
    PartidaCompletionSummary Completion,
    DashboardExecutiveViewModel? Executive,
    bool IsDirty,
    int StateVersion,
    DateTime BuiltAt);
