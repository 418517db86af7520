
/*
 * Severity levels for application log entries, from informational up to critical.
 */
namespace MileTo;

public enum AppLogSeverity
{
    Info,
    Warning,
    Error,
    Critical
}
