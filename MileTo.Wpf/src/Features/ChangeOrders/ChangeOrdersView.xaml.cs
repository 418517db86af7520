/*
 * Maps keyboard shortcuts and toolbar, filter and row events of the change order list to calls on
 * the view model taken from DataContext. Every handler does nothing when that view model is
 * missing. Keys are caught in PreviewKeyDown, so the view sees them before the focused child
 * control does.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace MileTo.Wpf.Features.ChangeOrders;

public partial class ChangeOrdersView : UserControl
{
    public ChangeOrdersView()
    {
        InitializeComponent();

        // PreviewKeyDown tunnels from the view down to the focused control, so setting Handled
        // here keeps the key from reaching the grid or the search box.
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>
    /// Null when DataContext is unset or of another type; OnPreviewKeyDown then returns early and
    /// the click handlers skip their call.
    /// </summary>
    private ChangeOrdersViewModel? Vm => DataContext as ChangeOrdersViewModel;

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Vm == null)
            return;

        // The Control test is a bit mask, so Ctrl+Shift+N also matches; F5, Escape, Enter and
        // Delete below need no modifier at all.
        if (e.Key == Key.N && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            Vm.AddNew();
            e.Handled = true;
            return;
        }

        // Returns even when duplication is not allowed, but leaves the event unhandled so Ctrl+D
        // still reaches the focused control.
        if (e.Key == Key.D && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            if (Vm.CanDuplicate)
            {
                Vm.DuplicateSelected();
                e.Handled = true;
            }
            return;
        }

        if (e.Key == Key.F5 && Keyboard.Modifiers == ModifierKeys.None)
        {
            Vm.Refresh();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            SearchBox?.Focus();
            SearchBox?.SelectAll();
            e.Handled = true;
            return;
        }

        // Only a non-empty search is cleared and consumed; with an empty search, Escape passes on
        // to the child controls.
        if (e.Key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
        {
            if (!string.IsNullOrEmpty(Vm.SearchText))
            {
                Vm.SearchText = "";
                e.Handled = true;
            }
            return;
        }

        // Skipped when the key comes from a TextBox, so pressing Enter in the search box does not
        // open the selected change order.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None && e.OriginalSource is not TextBox)
        {
            if (Vm.CanEdit)
            {
                Vm.EditSelected();
                e.Handled = true;
            }
            return;
        }

        // Same TextBox exclusion, so Delete inside text removes characters rather than the
        // selected change order.
        if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None && e.OriginalSource is not TextBox)
        {
            if (Vm.CanDelete)
            {
                Vm.DeleteSelected();
                e.Handled = true;
            }
            return;
        }
    }

    private void OnAddClick(object sender, System.Windows.RoutedEventArgs e)
    {
        Vm?.AddNew();
    }

    private void OnEditClick(object sender, System.Windows.RoutedEventArgs e)
    {
        Vm?.EditSelected();
    }

    private void OnDuplicateClick(object sender, System.Windows.RoutedEventArgs e)
    {
        Vm?.DuplicateSelected();
    }

    private void OnDeleteClick(object sender, System.Windows.RoutedEventArgs e)
    {
        Vm?.DeleteSelected();
    }

    private void OnEnviarRevisionClick(object sender, System.Windows.RoutedEventArgs e)
    {
        Vm?.EnviarARevision();
    }

    private void OnAprobarClick(object sender, System.Windows.RoutedEventArgs e)
    {
        Vm?.AprobarSelected();
    }

    private void OnRechazarClick(object sender, System.Windows.RoutedEventArgs e)
    {
        Vm?.RechazarSelected();
    }

    private void OnReabrirClick(object sender, System.Windows.RoutedEventArgs e)
    {
        Vm?.ReabrirSelected();
    }

    private void OnRefreshClick(object sender, System.Windows.RoutedEventArgs e)
    {
        Vm?.Refresh();
    }

    private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a left-button double-click opens the editor; other buttons are ignored.
        if (e.ChangedButton == MouseButton.Left)
        {
            Vm?.EditSelected();
        }
    }

    private void OnFilterAllClick(object sender, System.Windows.RoutedEventArgs e)
    {
        Vm?.SetFilterAll();
    }

    private void OnFilterBorradorClick(object sender, System.Windows.RoutedEventArgs e)
    {
        Vm?.SetFilterBorrador();
    }

    private void OnFilterEnRevisionClick(object sender, System.Windows.RoutedEventArgs e)
    {
        Vm?.SetFilterEnRevision();
    }

    private void OnFilterAprobadoClick(object sender, System.Windows.RoutedEventArgs e)
    {
        Vm?.SetFilterAprobado();
    }

    private void OnFilterRechazadoClick(object sender, System.Windows.RoutedEventArgs e)
    {
        Vm?.SetFilterRechazado();
    }

    private void OnClearFiltersClick(object sender, System.Windows.RoutedEventArgs e)
    {
        Vm?.ClearFilters();
    }
}
