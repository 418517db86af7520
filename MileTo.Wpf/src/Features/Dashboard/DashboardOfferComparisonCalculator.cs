
/*
 * Immutable records pairing label and caption text with a percentage, for price validity and
 * version comparison.
 */
namespace MileTo.Wpf.Features.Dashboard;

public sealed record DashboardPriceValidityResult(string Label, string Caption, double Percent);

public sealed record DashboardVersionComparisonResult(
    bool HasComparison,
    string Label,
    string Caption,
    double DeltaPercent);
