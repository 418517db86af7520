/*
 * Declares what a shell window offers its pages: route navigation with an optional workspace
 * context, project create, open, save and close, recent-file handling and chrome refresh. The
 * template, refresh, about and logout members have default bodies that do nothing.
 */
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Navigation;
using System.Threading.Tasks;

namespace MileTo.Wpf.Shell;

public interface IShellNavigationHost
{
    WpfAppHost Host { get; }

    ShellRoute CurrentRoute { get; }

    string ActiveProjectLabel { get; }

    bool RequestNavigate(ShellRoute route, bool force = false);

    bool RequestNavigate(ShellRoute route, WorkspaceNavigationContext context, bool force = false);

    Task NewProjectAsync();

    Task OpenProjectAsync();

    Task NewProjectWithTemplateAsync(string templateId)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// By default, an external file is opened through the recent-project path.
    /// </summary>
    Task OpenExternalFileAsync(string path)
    {
        return OpenRecentProjectAsync(path);
    }

    void RefreshCurrentPage() { }

    void ShowAboutDialog() { }

    Task LogoutAsync()
    {
        return Task.CompletedTask;
    }

    Task<bool> CloseProjectAsync();

    Task OpenRecentProjectAsync(string path);

    void RemoveRecentProject(string path);

    Task SaveProjectAsync();

    Task SaveProjectAsAsync();

    void RefreshChrome();
}
