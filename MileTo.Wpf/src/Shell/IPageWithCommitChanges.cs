/*
 * Lets a page try to apply its changes and report success.
 */
namespace MileTo.Wpf.Shell;

public interface IPageWithCommitChanges
{
    bool TryApplyChanges();
}
