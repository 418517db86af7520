/*
 * Translates a review target into the shell route that opens it; any target without its own route
 * goes to the Review page.
 */
using MileTo.Wpf.Navigation;

namespace MileTo.Wpf.Shell;

public static class ShellRouteMapper
{
    public static ShellRoute FromReviewTarget(WorkspaceReviewTarget target) => target switch
    {
        WorkspaceReviewTarget.Project => ShellRoute.Project,
        WorkspaceReviewTarget.Documents => ShellRoute.Documents,
        WorkspaceReviewTarget.Itemized => ShellRoute.Itemized,
        WorkspaceReviewTarget.Takeoff => ShellRoute.Takeoff,
        WorkspaceReviewTarget.Apu => ShellRoute.Apu,
        WorkspaceReviewTarget.Prices => ShellRoute.Prices,
        _ => ShellRoute.Review
    };
}
