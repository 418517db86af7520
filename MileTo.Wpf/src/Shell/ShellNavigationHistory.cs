using MileTo.Wpf.Navigation;

namespace MileTo.Wpf.Shell;

public sealed class ShellNavigationHistory
{
    private readonly Stack<ShellRoute> backStack = new();
    private readonly Stack<ShellRoute> forwardStack = new();
    private bool isNavigating;

    public bool CanNavigateBack => backStack.Count > 0;
    public bool CanNavigateForward => forwardStack.Count > 0;
    public int BackCount => backStack.Count;
    public int ForwardCount => forwardStack.Count;

    /// <summary>
    /// Revisiting the same route adds no entry. A new route clears forward history, as in a
    /// browser.
    /// </summary>
    public void RecordNavigation(ShellRoute newRoute, ShellRoute? currentRoute)
    {
        // During back/forward this call records nothing, so the move is not pushed twice.
        if (isNavigating)
            return;

        if (currentRoute.HasValue && currentRoute.Value != newRoute)
        {
            backStack.Push(currentRoute.Value);
            forwardStack.Clear();
        }
    }

    public bool TryNavigateBack(ShellRoute currentRoute, out ShellRoute targetRoute)
    {
        if (backStack.Count == 0)
        {
            // On an empty stack the target falls back to Dashboard, but false means the caller
            // must not navigate.
            targetRoute = ShellRoute.Dashboard;
            return false;
        }

        // The flag stays set until EndNavigation, so the navigation the caller makes to the target
        // is not recorded again.
        isNavigating = true;
        // The current route moves to the opposite stack, so one back followed by one forward
        // returns to the start.
        targetRoute = backStack.Pop();
        forwardStack.Push(currentRoute);
        return true;
    }

    public bool TryNavigateForward(ShellRoute currentRoute, out ShellRoute targetRoute)
    {
        if (forwardStack.Count == 0)
        {
            targetRoute = ShellRoute.Dashboard;
            return false;
        }

        isNavigating = true;
        targetRoute = forwardStack.Pop();
        backStack.Push(currentRoute);
        return true;
    }

    /// <summary>
    /// Ends a back or forward move started by TryNavigateBack or TryNavigateForward, once the
    /// caller has navigated (or failed to).
    /// </summary>
    public void EndNavigation() => isNavigating = false;

    public void Clear()
    {
        backStack.Clear();
        forwardStack.Clear();
        isNavigating = false;
    }
}
