/*
 * Holds one view and view-model pair per route for the navigation coordinator. Set overwrites an
 * existing entry without disposing the old pair. Clear disposes every view-model that implements
 * IDisposable, then empties the dictionary. Seed stores a view-model behind a blank UserControl.
 */
using System.Windows.Controls;
using MileTo.Wpf.Navigation;

namespace MileTo.Wpf.Shell;

internal sealed class ShellPageCache
{
    private readonly Dictionary<ShellRoute, Entry> entries = new();

    public bool TryGet(ShellRoute route, out UserControl view, out object viewModel)
    {
        if (entries.TryGetValue(route, out var entry))
        {
            view = entry.View;
            viewModel = entry.ViewModel;
            return true;
        }

        // On a miss, both out values are null despite their non-nullable types, so callers must
        // check the return value.
        view = null!;
        viewModel = null!;
        return false;
    }

    public void Set(ShellRoute route, UserControl view, object viewModel)
        => entries[route] = new Entry(view, viewModel);

    public void Clear()
    {
        foreach (var entry in entries.Values)
        {
            if (entry.ViewModel is IDisposable disposable)
                disposable.Dispose();
        }

        entries.Clear();
    }

    public void Seed(ShellRoute route, object viewModel)
        => Set(route, new UserControl(), viewModel);

    private sealed record Entry(UserControl View, object ViewModel);
}
