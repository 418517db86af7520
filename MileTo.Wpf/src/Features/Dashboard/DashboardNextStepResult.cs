/*
 * Bundles the dashboard's next-step text, the primary call-to-action label with its ShellRoute
 * target, and an optional top alert.
 */
using MileTo.Wpf.Navigation;

namespace MileTo.Wpf.Features.Dashboard;

public sealed record DashboardNextStepResult(
    string NextStepTitle,
    string NextStepDetail,
    string SubtitleText,
    string PrimaryCtaLabel,
    ShellRoute PrimaryCtaRoute,
    bool HasTopAlert,
    string TopAlertTitle,
    string TopAlertDetail);
