/*
 * Runs the shell's quick-search command palette. The search text and the selected category are
 * passed to a lazily created CommandPaletteEngine, and each row it returns is wrapped in a
 * QuickSearchItemVm inside an observable collection. Changing the text re-runs the search and
 * opens the palette. Each rebuild keeps the previous selection when a row with the same title
 * comes back, and otherwise selects the first row. Change notifications go to this object's
 * listeners and also to the optional shell callback. Running an item always closes the palette
 * first.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MileTo.Wpf.Features.CommandPalette;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Shell;

public sealed class ShellCommandPaletteCoordinator : ObservableObject
{
    private readonly BudgetProjectSession session;
    private readonly IShellNavigationHost navigationHost;
    private readonly IPriceBankStore priceBankStore;
    private readonly IProjectWorkspaceService projectWorkspace;
    private readonly WpfUndoService undo;
    private readonly Action<string>? onShellPropertyChanged;

    private string searchText = string.Empty;
    private bool isSearchPaletteOpen;
    private CommandPaletteCategory selectedPaletteCategory;
    private readonly ObservableCollection<ShellViewModel.QuickSearchItemVm> quickSearchResults = [];
    private ShellViewModel.QuickSearchItemVm? selectedQuickSearchItem;
    private CommandPaletteEngine? commandPaletteEngine;

    /// <summary>
    /// All services are required except the callback. They are kept only to build the palette
    /// engine on the first search.
    /// </summary>
    public ShellCommandPaletteCoordinator(
        BudgetProjectSession session,
        IShellNavigationHost navigationHost,
        IPriceBankStore priceBankStore,
        IProjectWorkspaceService projectWorkspace,
        WpfUndoService undo,
        Action<string>? onShellPropertyChanged = null)
    {
        this.session = session ?? throw new ArgumentNullException(nameof(session));
        this.navigationHost = navigationHost ?? throw new ArgumentNullException(nameof(navigationHost));
        this.priceBankStore = priceBankStore ?? throw new ArgumentNullException(nameof(priceBankStore));
        this.projectWorkspace = projectWorkspace ?? throw new ArgumentNullException(nameof(projectWorkspace));
        this.undo = undo ?? throw new ArgumentNullException(nameof(undo));
        this.onShellPropertyChanged = onShellPropertyChanged;

        ClearSearchCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(ClearSearch);
        SetPaletteCategoryCommand = new CommunityToolkit.Mvvm.Input.RelayCommand<object?>(SetPaletteCategory);
        ExecuteQuickSearchItemCommand = new AsyncRelayCommand<ShellViewModel.QuickSearchItemVm?>(ExecuteQuickSearchItemAsync, CanExecuteQuickSearchItem);
    }

    public string SearchText
    {
        get => searchText;
        set
        {
            // An unchanged value returns early, so no search runs again.
            if (!SetProperty(ref searchText, value))
            {
                return;
            }

            Notify(nameof(SearchText));
            Notify(nameof(HasSearchText));
            RefreshQuickSearchResults();
            // Any real change, including clearing through ClearSearch, opens the palette.
            IsSearchPaletteOpen = true;
        }
    }

    public bool HasSearchText => !string.IsNullOrWhiteSpace(searchText);

    public bool HasQuickSearchResults => quickSearchResults.Count > 0;

    /// <summary>
    /// Uses the singular form only for exactly one result, so 0 results gives "0 coincidencias" and
    /// 3 results gives "3 coincidencias".
    /// </summary>
    public string ResultCountLabel =>
        quickSearchResults.Count == 1
            ? "1 coincidencia"
            : $"{quickSearchResults.Count} coincidencias";

    public bool IsSearchPaletteOpen
    {
        get => isSearchPaletteOpen;
        set
        {
            if (SetProperty(ref isSearchPaletteOpen, value))
            {
                Notify(nameof(IsSearchPaletteOpen));
            }
        }
    }

    public CommandPaletteCategory SelectedPaletteCategory
    {
        get => selectedPaletteCategory;
        set
        {
            if (SetProperty(ref selectedPaletteCategory, value))
            {
                Notify(nameof(SelectedPaletteCategory));
                RefreshQuickSearchResults();
            }
        }
    }

    public ObservableCollection<ShellViewModel.QuickSearchItemVm> QuickSearchResults => quickSearchResults;

    public ShellViewModel.QuickSearchItemVm? SelectedQuickSearchItem
    {
        get => selectedQuickSearchItem;
        set
        {
            if (!SetProperty(ref selectedQuickSearchItem, value))
            {
                return;
            }

            Notify(nameof(SelectedQuickSearchItem));
            // The execute command is only enabled while an item is selected, so every selection
            // change must re-query CanExecute.
            ExecuteQuickSearchItemCommand.NotifyCanExecuteChanged();
        }
    }

    public IRelayCommand ClearSearchCommand { get; }
    public IRelayCommand<object?> SetPaletteCategoryCommand { get; }
    public IAsyncRelayCommand<ShellViewModel.QuickSearchItemVm?> ExecuteQuickSearchItemCommand { get; }

    public void ClearSearch() => SearchText = string.Empty;

    /// <summary>
    /// Accepts either an enum value or its name as a string, matched case-insensitively. Any other
    /// parameter, or an unknown name, is ignored and the category stays unchanged.
    /// </summary>
    public void SetPaletteCategory(object? param)
    {
        if (param is CommandPaletteCategory cat)
        {
            SelectedPaletteCategory = cat;
            return;
        }

        if (param is string s && Enum.TryParse<CommandPaletteCategory>(s, ignoreCase: true, out var parsed))
        {
            SelectedPaletteCategory = parsed;
        }
    }

    public void OpenQuickSearch()
    {
        RefreshQuickSearchResults();
        IsSearchPaletteOpen = true;
    }

    public void CloseQuickSearch() => IsSearchPaletteOpen = false;

    /// <summary>
    /// Falls back to the first result when nothing is selected, and does nothing on an empty list.
    /// The palette closes before the item's work is awaited.
    /// </summary>
    public async Task ExecuteQuickSearchAsync()
    {
        var item = SelectedQuickSearchItem ?? quickSearchResults.FirstOrDefault();
        if (item is null)
        {
            return;
        }

        CloseQuickSearch();
        await item.ExecuteAsync();
    }

    /// <summary>
    /// Moves the selection and wraps at the ends instead of using modulo. With 3 results and no
    /// selection, any offset picks index 0. From index 0, an offset of -1 gives -1, which wraps to
    /// 2. From index 2, an offset of +1 gives 3, which wraps to 0. From index 1, an offset of +5
    /// gives 6, which snaps to 0.
    /// </summary>
    public void SelectQuickSearchIndex(int offset)
    {
        if (quickSearchResults.Count == 0)
        {
            return;
        }

        var currentIndex = SelectedQuickSearchItem is null ? -1 : quickSearchResults.IndexOf(SelectedQuickSearchItem);
        var targetIndex = currentIndex < 0 ? 0 : currentIndex + offset;
        if (targetIndex < 0)
        {
            targetIndex = quickSearchResults.Count - 1;
        }

        if (targetIndex >= quickSearchResults.Count)
        {
            targetIndex = 0;
        }

        SelectedQuickSearchItem = quickSearchResults[targetIndex];
    }

    public void SelectFirstQuickSearchItem()
    {
        if (quickSearchResults.Count > 0)
        {
            SelectedQuickSearchItem = quickSearchResults[0];
        }
    }

    /// <summary>
    /// The engine is created on first use and reused by every later search.
    /// </summary>
    private CommandPaletteEngine PaletteEngine => commandPaletteEngine ??= new CommandPaletteEngine(
        session, navigationHost, priceBankStore, projectWorkspace, undo);

    /// <summary>
    /// Rebuilds the whole result list from the engine. The engine receives a callback that shows a
    /// success notification with each executed command's message.
    /// </summary>
    public void RefreshQuickSearchResults()
    {
        var normalized = SearchText ?? string.Empty;
        // The selection is captured before the list is rebuilt so it can be restored afterwards.
        var previousSelection = SelectedQuickSearchItem;
        quickSearchResults.Clear();

        var rows = PaletteEngine.Search(
            normalized,
            SelectedPaletteCategory,
            msg => ShellNotificationService.Instance.ShowSuccess("Comando ejecutado", msg));

        foreach (var row in rows)
        {
            quickSearchResults.Add(new ShellViewModel.QuickSearchItemVm(row));
        }

        Notify(nameof(HasQuickSearchResults));
        Notify(nameof(ResultCountLabel));

        if (quickSearchResults.Count == 0)
        {
            // With no results the selection is cleared, which also disables the execute command.
            SelectedQuickSearchItem = null;
            return;
        }

        if (previousSelection is not null)
        {
            // Each refresh creates new wrapper instances, so the old selection is matched by Title
            // rather than by reference. When titles repeat, the first match wins.
            var match = quickSearchResults.FirstOrDefault(item => item.Title == previousSelection.Title);
            if (match is not null)
            {
                SelectedQuickSearchItem = match;
                return;
            }
        }

        SelectedQuickSearchItem = quickSearchResults[0];
    }

    /// <summary>
    /// Command path. It runs only the item passed in, with no fallback to the first result, and
    /// closes the palette before starting it.
    /// </summary>
    private Task ExecuteQuickSearchItemAsync(ShellViewModel.QuickSearchItemVm? item)
    {
        if (item is null)
        {
            return Task.CompletedTask;
        }

        CloseQuickSearch();
        return item.ExecuteAsync();
    }

    private bool CanExecuteQuickSearchItem(ShellViewModel.QuickSearchItemVm? item) => item is not null;

    /// <summary>
    /// Raises the change on this object and relays the same property name to the owning shell
    /// through the callback.
    /// </summary>
    private void Notify(string propertyName)
    {
        OnPropertyChanged(propertyName);
        onShellPropertyChanged?.Invoke(propertyName);
    }
}
