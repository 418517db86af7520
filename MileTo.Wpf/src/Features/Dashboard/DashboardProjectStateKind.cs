/*
 * Four dashboard project states: Draft, InProgress, Complete and Unknown.
 */
namespace MileTo.Wpf.Features.Dashboard;

public enum DashboardProjectStateKind
{
    Draft,
    InProgress,
    Complete,
    Unknown
}
