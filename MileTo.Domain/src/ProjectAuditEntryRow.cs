/*
 * Records one audit event in a project: when it happened, who acted and from which machine, which
 * action hit which entity and field, and the old and new values as text.
 */
using System;

namespace MileTo;

public sealed class ProjectAuditEntryRow
{
    public string Id { get; set; }        = Guid.NewGuid().ToString("N");
    public DateTime OccurredAt { get; set; } = AppClock.Now;
    public string UserId { get; set; }    = "";
    public string UserDisplayName { get; set; } = "";
    public string UserEmail { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string Action { get; set; }    = "";
    public string Entity { get; set; }    = "";
    public string EntityId { get; set; }  = "";
    public string Field { get; set; }     = "";
    public string OldValue { get; set; }  = "";
    public string NewValue { get; set; }  = "";
    public string Detail { get; set; }    = "";
}
