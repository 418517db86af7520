using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MileTo.Wpf.Controls;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Navigation;

namespace MileTo.Wpf.Shell;

/// <summary>
/// Ventana principal: aloja la página del <see cref="ShellViewModel"/>, la navegación por grupos
/// de rutas, la paleta de comandos, la ayuda y los avisos. Cerrarla cierra la aplicación salvo en
/// un cambio de usuario (<see cref="SuppressShutdownOnClose"/>).
/// </summary>
public partial class ShellWindow : Window
{
    /// <summary>True from the moment the app is exiting: no new modal dialog may open then.</summary>
    private static bool exiting;

    private readonly ShellFileDropHandler dropHandler;
    private readonly Dictionary<string, NavDropdownGroup> navGroups = new();
    private bool exitConfirmed;

    public ShellWindow(WpfAppHost host)
    {
        InitializeComponent();
        ViewModel = new ShellViewModel(host);
        ViewModel.ShowAboutRequested = () => AboutDialog.Show(this);
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        DataContext = ViewModel;
        dropHandler = new ShellFileDropHandler(ViewModel);
        HelpCenter.CloseRequested += (_, _) => HelpCenter.Visibility = Visibility.Collapsed;
        BuildNavigation();
        Loaded += (_, _) => ViewModel.RequestNavigate(ShellRoute.Dashboard, true);
    }

    public ShellViewModel ViewModel { get; }

    /// <summary>Set when the window closes to swap users (logout): the app then keeps running.</summary>
    public bool SuppressShutdownOnClose { get; set; }

    /// <summary>
    /// Modal dialogs may open only on the UI thread of a running application that is not exiting;
    /// otherwise callers get their "cancel" answer without a dialog.
    /// </summary>
    public static bool CanShowModalDialog =>
        !exiting
        && System.Windows.Application.Current?.Dispatcher is { HasShutdownStarted: false } dispatcher
        && dispatcher.CheckAccess();

    /// <summary>
    /// Returns keyboard focus to the current page's grid when a dialog or popup left it nowhere,
    /// so that spreadsheet-style keys keep working.
    /// </summary>
    public static void RestoreWorkspaceGridFocus()
    {
        if (System.Windows.Application.Current?.MainWindow is not ShellWindow shell || !shell.IsActive)
            return;

        var focused = Keyboard.FocusedElement;
        if (focused is not null && focused != shell)
            return;

        if (shell.PageHost.Content is DependencyObject page && FindVisibleGrid(page) is { } grid)
            grid.Focus();
    }

    /// <summary>Opens the help center inside the shell on the given topic.</summary>
    public void OpenHelpTopic(string topicId)
    {
        HelpCenter.Visibility = Visibility.Visible;
        HelpCenter.SelectTopic(topicId);
    }

    /// <summary>One dropdown per route group, in catalogue order, with the routes the policy lists.</summary>
    private void BuildNavigation()
    {
        var groups = Enum.GetValues<ShellRoute>()
            .Where(r => r != ShellRoute.None && NavVisibilityPolicy.IsListed(r))
            .Select(ShellRouteCatalog.Get)
            .GroupBy(info => info.Group);

        var dropdowns = new List<NavDropdownGroup>();
        foreach (var group in groups)
        {
            var dropdown = new NavDropdownGroup
            {
                GroupTitle = group.Key,
                SectionLabel = group.Key,
                Items = group.Select(info => new NavDropdownItem { Route = info.Route, Label = info.Title, Badge = "" }).ToList()
            };
            navGroups[group.Key] = dropdown;
            dropdowns.Add(dropdown);
        }

        NavGroupsHost.ItemsSource = dropdowns;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.CurrentRoute))
        {
            var group = ShellRouteCatalog.Get(ViewModel.CurrentRoute).Group;
            foreach (var pair in navGroups)
                pair.Value.SetActiveState(pair.Key == group);
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        switch (e.Key)
        {
            case Key.F1 when !ctrl:
                ShellHelpCoordinator.HandleF1Help(this);
                e.Handled = true;
                break;
            case Key.P or Key.K when ctrl:
                ViewModel.OpenQuickSearch();
                e.Handled = true;
                break;
            case Key.S when ctrl && shift:
                _ = ViewModel.SaveProjectAsAsync();
                e.Handled = true;
                break;
            case Key.S when ctrl:
                _ = ViewModel.SaveProjectAsync();
                e.Handled = true;
                break;
            case Key.N when ctrl:
                _ = ViewModel.NewProjectAsync();
                e.Handled = true;
                break;
            case Key.O when ctrl:
                _ = ViewModel.OpenProjectAsync();
                e.Handled = true;
                break;
            case Key.Escape when ViewModel.IsSearchPaletteOpen:
                ViewModel.CloseQuickSearch();
                e.Handled = true;
                break;
        }
    }

    private void OnQuickSearchOpened(object? sender, EventArgs e)
    {
        ViewModel.SelectFirstQuickSearchItem();
        QuickSearch.SearchBox.Focus();
    }

    private void OnNewProjectClick(object sender, RoutedEventArgs e) => _ = ViewModel.NewProjectAsync();
    private void OnOpenProjectClick(object sender, RoutedEventArgs e) => _ = ViewModel.OpenProjectAsync();
    private void OnSaveProjectClick(object sender, RoutedEventArgs e) => _ = ViewModel.SaveProjectAsync();
    private void OnSaveProjectAsClick(object sender, RoutedEventArgs e) => _ = ViewModel.SaveProjectAsAsync();
    private void OnCloseProjectClick(object sender, RoutedEventArgs e) => _ = ViewModel.CloseProjectAsync();
    private void OnExitClick(object sender, RoutedEventArgs e) => Close();
    private void OnQuickSearchClick(object sender, RoutedEventArgs e) => ViewModel.OpenQuickSearch();
    private void OnHelpClick(object sender, RoutedEventArgs e) => ShellHelpCoordinator.OpenTopic("search", this);
    private void OnShortcutsClick(object sender, RoutedEventArgs e) => KeyboardShortcutsDialog.Show(this);
    private void OnAboutClick(object sender, RoutedEventArgs e) => ViewModel.ShowAboutDialog();

    private void OnRecentProjectClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { DataContext: RecentProjectInfo recent })
            _ = ViewModel.OpenRecentProjectAsync(recent.Path);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = ShellFileDropHandler.HasValidDroppedFiles(e) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        await dropHandler.HandleDropAsync(e);
    }

    /// <summary>
    /// Closing asks the shell to settle unsaved work first (save, discard or cancel); the window
    /// closes only once that answer allows it. A logout has already closed the project.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (exitConfirmed || SuppressShutdownOnClose)
            return;

        e.Cancel = true;
        if (!await ViewModel.PrepareForAppExitAsync())
            return;

        exitConfirmed = true;
        // Close may not be called again from inside Closing, so it is queued.
        Dispatcher.BeginInvoke(new Action(Close));
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        ViewModel.Dispose();
        if (!SuppressShutdownOnClose)
        {
            exiting = true;
            System.Windows.Application.Current?.Shutdown();
        }
    }

    private static DataGrid? FindVisibleGrid(DependencyObject root)
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is DataGrid { IsVisible: true } grid)
                return grid;
            if (FindVisibleGrid(child) is { } nested)
                return nested;
        }

        return null;
    }
}
