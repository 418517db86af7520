/*
 * Lets a page report unsaved changes and try to discard them.
 */
namespace MileTo.Wpf.Shell;

public interface IPageWithPendingChanges
{
    bool HasPendingChanges { get; }

    bool TryDiscardChanges();
}
