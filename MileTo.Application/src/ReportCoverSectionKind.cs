/*
 * The six section kinds used for report covers.
 */
using MileTo;

namespace MileTo;

public enum ReportCoverSectionKind
{
    Project,
    Client,
    Summary,
    Itemized,
    Conditions,
    Signature
}
