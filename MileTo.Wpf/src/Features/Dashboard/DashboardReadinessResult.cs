
/*
 * Immutable readiness snapshot: a contract, the partidas-ready label and percent, the blocking
 * alert count, the ring percent and the item list.
 */
namespace MileTo.Wpf.Features.Dashboard;

public sealed record DashboardReadinessResult(
    DashboardReadinessContract Contract,
    string PartidasReadyLabel,
    double PartidasReadyPercent,
    int BlockingAlertCount,
    double RingPercent,
    IReadOnlyList<DashboardOfferReadinessItemVm> Items);
