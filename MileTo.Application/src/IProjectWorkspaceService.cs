/*
 * Contract for the open project session: open from a path, save in place or to a new path,
 * validate the current state, and discard changes.
 */
using MileTo;

namespace MileTo;

public interface IProjectWorkspaceService
{
    BudgetProjectSession Session { get; }
    bool HasOpenProject { get; }

    Task OpenAsync(string path, CancellationToken cancellationToken = default);
    Task SaveAsync(CancellationToken cancellationToken = default);
    Task SaveAsAsync(string path, CancellationToken cancellationToken = default);
    BudgetValidationResult ValidateCurrent();
    void DiscardChanges();
}
