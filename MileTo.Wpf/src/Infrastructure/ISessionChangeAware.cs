/*
 * Sets a session-change active flag and reports pending session changes.
 */
namespace MileTo.Wpf.Infrastructure;

public interface ISessionChangeAware
{
    void SetSessionChangeActive(bool active);
    bool HasPendingSessionChanges { get; }
}
