/*
 * Targets a workspace review can point to, from Review through Prices.
 */
using MileTo;

namespace MileTo;

public enum WorkspaceReviewTarget
{
    Review,
    Project,
    Documents,
    Itemized,
    Takeoff,
    Apu,
    Prices
}
