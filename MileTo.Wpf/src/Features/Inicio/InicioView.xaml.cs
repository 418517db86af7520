/*
 * Code-behind for the start page, driving a DashboardViewModel held in DataContext. On Loaded it
 * asks the view model to load the dashboard and the portfolio. A recent project opens on
 * double-click or Enter, through the view model's open command and only after the guards pass. The
 * remaining handlers open a project card's context menu under its options button, focus an inline
 * name editor and show the about dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MileTo.Wpf.Features.Dashboard;

namespace MileTo.Wpf.Features.Inicio;

public partial class InicioView : UserControl
{
    public InicioView()
    {
        InitializeComponent();
        // WPF raises Loaded each time the control enters the visual tree, so both loads run again
        // whenever the page is shown again.
        Loaded += (_, _) =>
        {
            if (DataContext is DashboardViewModel vm)
            {
                vm.Load();
                vm.LoadCartera();
            }
        };
    }

    private void OnRecentProjectsSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection keeps current row; double click opens the project.
    }

    private void OnRecentProjectsMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        OpenSelectedRecentProject();
        // Marking the event handled stops it from being processed further after the project opens.
        e.Handled = true;
    }

    private void OnRecentProjectsPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // This runs in the preview (tunneling) phase, so Enter is seen before the list itself
        // handles it. All other keys pass through untouched.
        if (e.Key != Key.Enter)
        {
            return;
        }

        OpenSelectedRecentProject();
        e.Handled = true;
    }

    /// <summary>
    /// Nothing happens without a DashboardViewModel, a selected recent project or a non-blank path.
    /// The command still decides through CanExecute.
    /// </summary>
    private void OpenSelectedRecentProject()
    {
        if (DataContext is not DashboardViewModel vm)
        {
            return;
        }

        if (RecentProjectsList?.SelectedItem is not DashboardRecentProjectVm item)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(item.Path))
        {
            return;
        }

        if (vm.OpenRecentProjectCommand.CanExecute(item.Path))
        {
            vm.OpenRecentProjectCommand.Execute(item.Path);
        }
    }

    private void OnProjectOptionsButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement button)
        {
            // Walk up from the button to find the Grid (project card root) that owns the ContextMenu.
            DependencyObject? current = button;
            // The walk climbs the visual tree to the nearest Grid that has a ContextMenu. If none
            // is found before the root, no menu opens.
            while (current != null)
            {
                if (current is Grid grid && grid.ContextMenu != null)
                {
                    // The menu is anchored to the clicked button and opens below it.
                    grid.ContextMenu.PlacementTarget = button;
                    grid.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                    grid.ContextMenu.IsOpen = true;
                    break;
                }

                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
        }

        // The click is always marked handled, whether or not a menu was found.
        e.Handled = true;
    }

    private void OnInlineNombreLoaded(object sender, RoutedEventArgs e)
    {
        // Only a TextBox whose row is in editing mode gets focus. The focus and select-all are
        // queued at Input priority so they run after the current load pass.
        if (sender is TextBox { DataContext: LicitacionRowVm { IsEditing: true } } tb)
        {
            tb.Dispatcher.InvokeAsync(() =>
            {
                tb.Focus();
                tb.SelectAll();
            }, System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private void OnAboutClick(object sender, RoutedEventArgs e)
    {
        // If the control is not inside a window, the about dialog is not shown.
        var owner = Window.GetWindow(this);
        if (owner != null)
        {
            MileTo.Wpf.Shell.AboutDialog.Show(owner);
        }
    }
}
