/*
 * Code-behind for the quick search popup that forwards keys, clicks and list selection to the
 * ShellViewModel found in DataContext. Each handler does nothing if DataContext is not a
 * ShellViewModel, and the view model carries out all selection moves, execution and closing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MileTo.Wpf.Features.CommandPalette;

namespace MileTo.Wpf.Shell;

public partial class ShellQuickSearchControl : UserControl
{
    public ShellQuickSearchControl()
    {
        InitializeComponent();
    }

    /// <summary>Search box control for focus management (read-only access).</summary>
    public TextBox SearchBox => PopupSearchBox;

    private ShellViewModel? ViewModel => DataContext as ShellViewModel;

    private void OnSearchBoxGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
    }

    private void OnSearchBoxPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null) return;

        // Up/Down move the selection by one and PageUp/PageDown by five, but only while the
        // palette is open; otherwise the key stays unhandled and reaches the text box.
        if (e.Key == Key.Down)
        {
            if (vm.IsSearchPaletteOpen)
            {
                vm.SelectQuickSearchIndex(1);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Up)
        {
            if (vm.IsSearchPaletteOpen)
            {
                vm.SelectQuickSearchIndex(-1);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.PageDown)
        {
            if (vm.IsSearchPaletteOpen)
            {
                vm.SelectQuickSearchIndex(5);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.PageUp)
        {
            if (vm.IsSearchPaletteOpen)
            {
                vm.SelectQuickSearchIndex(-5);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Enter)
        {
            // Enter runs the search whether or not the palette is open; the task is not awaited,
            // so the handler returns immediately.
            _ = vm.ExecuteQuickSearchAsync();
            e.Handled = true;
        }
        else if (e.Key == Key.Tab)
        {
            // Cycle through command palette categories
            var categories = (CommandPaletteCategory[])Enum.GetValues(typeof(CommandPaletteCategory));
            // Wraps around: with N categories, index N-1 goes back to 0, and a category not in the
            // list gives -1, so the first one is chosen. Marking Tab handled keeps focus in the
            // box.
            var currentIndex = Array.IndexOf(categories, vm.SelectedPaletteCategory);
            var nextIndex = (currentIndex + 1) % categories.Length;
            vm.SelectedPaletteCategory = categories[nextIndex];
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            vm.CloseQuickSearch();
            e.Handled = true;
        }
    }

    private void OnQuickSearchItemClick(object sender, RoutedEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null) return;

        if (sender is FrameworkElement fe && fe.DataContext is ShellViewModel.QuickSearchItemVm item)
        {
            // The clicked row becomes the selection before execution, so the search acts on it and
            // not on the previous selection.
            vm.SelectedQuickSearchItem = item;
            _ = vm.ExecuteQuickSearchAsync();
        }
    }

    private void OnQuickSearchSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null) return;

        if (sender is ListBox listBox)
        {
            // A selected item of any other type sets the view model selection to null.
            vm.SelectedQuickSearchItem = listBox.SelectedItem as ShellViewModel.QuickSearchItemVm;
            // Scroll selected item into view
            if (listBox.SelectedItem is not null)
            {
                listBox.ScrollIntoView(listBox.SelectedItem);
            }
        }
    }
}
