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
        // A file handed over at start may already have shown its page (a .qcreq opens Solicitudes):
        // the dashboard is shown only when no page is.
        Loaded += (_, _) =>
        {
            if (ViewModel.CurrentView is null)
                ViewModel.RequestNavigate(ShellRoute.Dashboard, true);
        };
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
            // Currency has no screen of its own: it is shown inside the Project screen.
            .Where(r => r is not (ShellRoute.None or ShellRoute.Currency) && NavVisibilityPolicy.IsListed(r))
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

    /// <summary>Shell shortcuts that navigate, by action id of <see cref="ShellShortcutCatalog"/>.</summary>
    private static readonly (string ActionId, ShellRoute Route)[] NavigationShortcuts =
    {
        (ShellShortcutCatalog.NavInicio, ShellRoute.Dashboard),
        (ShellShortcutCatalog.NavDashboard, ShellRoute.Dashboard),
        (ShellShortcutCatalog.NavProject, ShellRoute.Project),
        (ShellShortcutCatalog.NavItemizado, ShellRoute.Itemized),
        (ShellShortcutCatalog.NavCubicacion, ShellRoute.Takeoff),
        (ShellShortcutCatalog.NavCubicacionSc, ShellRoute.CubicacionSc),
        (ShellShortcutCatalog.NavApu, ShellRoute.Apu),
        (ShellShortcutCatalog.NavPrecios, ShellRoute.Prices),
        (ShellShortcutCatalog.NavCotizaciones, ShellRoute.Quotes),
        (ShellShortcutCatalog.NavCompras, ShellRoute.Purchases),
        (ShellShortcutCatalog.NavCosto, ShellRoute.Costo),
        (ShellShortcutCatalog.NavOferta, ShellRoute.OfferDocuments),
        (ShellShortcutCatalog.NavPreferencias, ShellRoute.Preferences),
    };

    /// <summary>
    /// Shell shortcuts (the user's gestures from preferences, through <see cref="ShellShortcutRouting"/>).
    /// Runs on KeyDown, so a focused editor that handles a key itself (Ctrl+Z in a text box) keeps it.
    /// </summary>
    private void OnShellKeyDown(object sender, KeyEventArgs e)
    {
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

        if (e.Key == Key.Escape && ViewModel.IsSearchPaletteOpen)
            ViewModel.CloseQuickSearch();
        else if (ShellShortcutRouting.Matches(e, ShellShortcutCatalog.Help))
            ShellHelpCoordinator.HandleF1Help(this);
        else if (ShellShortcutRouting.Matches(e, ShellShortcutCatalog.CommandPalette) || (ctrl && e.Key == Key.P))
            ViewModel.OpenQuickSearch();
        else if (ShellShortcutRouting.Matches(e, ShellShortcutCatalog.QuickJump))
            ViewModel.OpenGlobalQuickJumpCommand.Execute(null);
        else if (ctrl && shift && e.Key == Key.S)
            _ = ViewModel.SaveProjectAsAsync();
        else if (ShellShortcutRouting.Matches(e, ShellShortcutCatalog.Save))
            _ = ViewModel.SaveProjectAsync();
        else if (ShellShortcutRouting.Matches(e, ShellShortcutCatalog.Undo))
            ViewModel.UndoCommand.Execute(null);
        else if (ShellShortcutRouting.Matches(e, ShellShortcutCatalog.Redo))
            ViewModel.RedoCommand.Execute(null);
        else if (ctrl && e.Key == Key.N)
            _ = ViewModel.NewProjectAsync();
        else if (ctrl && e.Key == Key.O)
            _ = ViewModel.OpenProjectAsync();
        else if (NavigationShortcuts.FirstOrDefault(n => ShellShortcutRouting.Matches(e, n.ActionId)) is { ActionId: not null } nav)
            ViewModel.Navigate(nav.Route);
        else
            return;

        e.Handled = true;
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
