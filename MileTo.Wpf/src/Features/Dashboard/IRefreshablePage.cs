/*
 * Contract with a single Refresh method for refreshable dashboard pages.
 */
namespace MileTo.Wpf.Features.Dashboard;

public interface IRefreshablePage
{
    void Refresh();
}
