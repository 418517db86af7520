/*
 * Switches the shell between pages, keeping one view and view-model pair per route in the page
 * cache and building a pair through ShellPageFactory on a route's first visit. RequestNavigate
 * first lets the current page leave unless forced, then takes one of three paths: refresh the page
 * already shown, reactivate a cached page, or create and cache a new one. The caller's route, view
 * and view-model are updated through ref parameters. View-models implementing ISessionChangeAware
 * listen to session changes only while they are the current page. ApplyNavigationContext then
 * hands any context to the matching view.
 */
using System.Windows.Controls;
using MileTo.Wpf.Features.Apu;
using MileTo.Wpf.Features.Cubicacion;
using MileTo.Wpf.Features.CubicacionSc;
using MileTo.Wpf.Features.Itemizado;
using MileTo.Wpf.Features.Prices;
using MileTo.Wpf.Features.Project;
using MileTo.Wpf.Features.Solicitudes;
using MileTo.Wpf.Features.Contracts;
using MileTo.Wpf.Features.Dashboard;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Navigation;

namespace MileTo.Wpf.Shell;

/// <summary>
/// The delegates let the coordinator ask the shell to commit pending page edits, check the shell's
/// read-only mode and refresh its context.
/// </summary>
internal sealed class ShellNavigationCoordinator(
    ShellPageCache pageCache,
    BudgetProjectSession session,
    IProjectWorkspaceService projectWorkspace,
    AutoSaveService autoSave,
    Func<bool> tryApplyCurrentPageChanges,
    Func<bool> isShellReadOnly,
    Action refreshContext)
{
    private readonly ShellPageCache pageCache = pageCache;
    private readonly BudgetProjectSession session = session;
    private readonly IProjectWorkspaceService projectWorkspace = projectWorkspace;
    private readonly AutoSaveService autoSave = autoSave;
    private readonly Func<bool> tryApplyCurrentPageChanges = tryApplyCurrentPageChanges;
    private readonly Func<bool> isShellReadOnly = isShellReadOnly;
    private readonly Action refreshContext = refreshContext;

    public ShellPageCache Cache => pageCache;

    /// <summary>
    /// The cache is cleared first, disposing any IDisposable view-models, and the caller's callback
    /// clears the page on screen afterwards.
    /// </summary>
    public void ClearCacheKeepingSurface(Action clearCurrentSurface)
    {
        pageCache.Clear();
        clearCurrentSurface();
    }

    public void SeedForTests(ShellRoute route, object viewModel)
        => pageCache.Seed(route, viewModel);

    /// <summary>
    /// Unlike RequestNavigate, this runs no leave check, refresh or context step; it only turns on
    /// session listening.
    /// </summary>
    public bool TryActivateSeededForTests(ShellRoute route, out UserControl view, out object viewModel)
    {
        if (!pageCache.TryGet(route, out view, out viewModel))
            return false;

        SetSessionListening(viewModel, active: true);
        return true;
    }

    public bool RequestNavigate(
        ref ShellRoute currentRoute,
        ref UserControl currentView,
        ref object currentPageVm,
        IShellNavigationHost shell,
        ShellRoute route,
        WorkspaceNavigationContext? context,
        bool force)
    {
        // Currency is redirected to Project, so Currency never gets its own cache entry.
        if (route == ShellRoute.Currency)
            route = ShellRoute.Project;

        // Passing force skips the leave check, so edits that cannot be applied produce no warning
        // and do not block navigation.
        if (!force && !TryLeaveCurrentPage(currentPageVm))
            return false;

        // The pending takeoff context is stored on the session before any page change, including
        // when the route is unchanged.
        if (context is TakeoffNavigationContext takeoffContext)
            session.PendingTakeoffNavigation = takeoffContext;

        if (route == currentRoute && currentView is not null)
        {
            // On the same page, a refresh happens only when no context is given, so a
            // context-driven navigation changes selection without reloading.
            if (context is null && currentPageVm is IRefreshablePage refreshable)
                refreshable.Refresh();

            ApplyNavigationContext(context, currentView);
            return true;
        }

        // The outgoing page stops listening to session changes before another page becomes
        // current.
        SetSessionListening(currentPageVm, active: false);

        if (pageCache.TryGet(route, out var cachedView, out var cachedViewModel))
        {
            currentRoute = route;
            currentView = cachedView;
            currentPageVm = cachedViewModel;
            SetSessionListening(currentPageVm, active: true);
            // With a context, any refreshable page refreshes. Without one, only pages that are not
            // ISessionChangeAware refresh. For example, a page implementing both interfaces
            // refreshes only when a context arrives.
            if (context is not null && currentPageVm is IRefreshablePage pageToRefresh)
                pageToRefresh.Refresh();

            else if (currentPageVm is not ISessionChangeAware && currentPageVm is IRefreshablePage all)
                all.Refresh();

            refreshContext();
            ApplyNavigationContext(context, cachedView);
            return true;
        }

        currentRoute = route;
        // A missing DI provider throws InvalidOperationException here, before anything is cached.
        var (newView, newVm) = ShellPageFactory.Create(
            route,
            WpfAppHost.Provider ?? throw new InvalidOperationException("Contenedor DI no inicializado."),
            shell);

        // Caching the new pair lets later visits reuse it through the cached branch above.
        pageCache.Set(route, newView, newVm);
        currentView = newView;
        currentPageVm = newVm;
        SetSessionListening(currentPageVm, active: true);
        refreshContext();
        ApplyNavigationContext(context, newView);
        return true;
    }

    /// <summary>
    /// Returns false only when the shell cannot apply the current page's changes. The warning then
    /// shows the page's OpenEditorError if it has one, or a generic message otherwise.
    /// </summary>
    public bool TryLeaveCurrentPage(object currentPageVm)
    {
        if (!tryApplyCurrentPageChanges())
        {
            var message = currentPageVm is IPageWithOpenEditor editorPage
                && !string.IsNullOrWhiteSpace(editorPage.OpenEditorError)
                    ? editorPage.OpenEditorError
                    : "No se pudieron aplicar los cambios de esta pantalla. Corrija el error antes de salir.";
            WpfDialogService.Warning("Cambios pendientes", message);
            return false;
        }

        // With no open project, a read-only shell or session, or a clean session, leaving needs no
        // save.
        if (!projectWorkspace.HasOpenProject)
            return true;

        if (isShellReadOnly() || session.IsReadOnly)
            return true;

        if (!session.IsDirty)
            return true;

        // A save is requested, but the page is left regardless of the save's outcome.
        autoSave.RequestPersistSoon();
        return true;
    }

    private static void SetSessionListening(object? pageVm, bool active)
    {
        // Null or non-aware view-models are ignored.
        if (pageVm is ISessionChangeAware aware)
            aware.SetSessionChangeActive(active);
    }

    internal static void ApplyNavigationContext(WorkspaceNavigationContext? context, UserControl view)
    {
        // Dispatches on the pair of context type and view type; the first matching branch wins. A
        // null context or a mismatched pair does nothing.
        if (context is ApuNavContext apuContext && view is ApuView apuView)
            apuView.ApplyNavContext(apuContext);
        else if (context is PriceBankNavigationContext priceBankContext && view is PriceBankView priceBankView)
            priceBankView.ApplyNavContext(priceBankContext);
        else if (context is TakeoffNavigationContext takeoffContext && view is CubicacionView cubView
            && cubView.DataContext is CubicacionViewModel cubViewModel)
        {
            // The partida is matched by ItemId ignoring case. If none matches, nothing is
            // selected.
            var part = cubViewModel.Partidas.FirstOrDefault(p =>
                string.Equals(p.Id, takeoffContext.ItemId, StringComparison.OrdinalIgnoreCase));
            if (part is not null)
            {
                cubViewModel.SelectPartida(part);
                if (!string.IsNullOrWhiteSpace(takeoffContext.TargetRowId) || !string.IsNullOrWhiteSpace(takeoffContext.TargetCode))
                {
                    // A blank TargetRowId or TargetCode is ignored. Otherwise the first row
                    // matching either value wins; with TargetRowId "r1" and TargetCode "A", the
                    // earliest row whose Id is "r1" or whose Codigo is "A" is chosen.
                    var row = cubViewModel.Rows.FirstOrDefault(r =>
                        (!string.IsNullOrWhiteSpace(takeoffContext.TargetRowId)
                         && string.Equals(r.Id, takeoffContext.TargetRowId, StringComparison.OrdinalIgnoreCase))
                        || (!string.IsNullOrWhiteSpace(takeoffContext.TargetCode)
                            && string.Equals(r.Codigo, takeoffContext.TargetCode, StringComparison.OrdinalIgnoreCase)));
                    if (row is not null)
                    {
                        // The view-model selection is set before the view scrolls to that row.
                        cubViewModel.SelectedRow = row;
                        cubView.SelectAndScrollToRow(row);
                    }
                }
            }
        }
        else if (context is ContractEditorNavContext contractEditorCtx
                 && view is ContractEditorView cev)
            cev.ApplyNavContext(contractEditorCtx);
        else if (context is ContractVersionsNavContext contractVersionsCtx
                 && view is ContractVersionsView cvv)
            cvv.ApplyNavContext(contractVersionsCtx);
        else if (context is ItemizadoNavigationContext itemizadoContext
                 && view is ItemizadoView itemizadoView)
            itemizadoView.ApplyNavContext(itemizadoContext);
        else if (context is CubicacionScNavigationContext cubicacionScContext
                 && view is CubicacionScView cubicacionScView)
            cubicacionScView.ApplyNavContext(cubicacionScContext);
        else if (context is ProjectNavigationContext projectContext
                 && view is ProjectView projectView)
            projectView.ApplyNavContext(projectContext);
        else if (context is SolicitudNavigationContext solicitudContext
                 && view is SolicitudesView solicitudesView)
            solicitudesView.ApplyNavContext(solicitudContext);
    }
}
