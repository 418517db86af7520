/*
 * A search-and-pick dialog: it takes a list of items, shows those that match every word typed in
 * the search box, and keeps a selection that normally sits on a selectable item. Typing re-runs
 * ApplyFilter, which refills FilteredItems and fixes up the selection. The arrow and page keys
 * move only among selectable items. Enter or a double-click closes the dialog with DialogResult
 * true, and Escape closes it with false. The caller then reads SelectedPartidaId.
 * QuickJumpPartidaItem is the init-only row type, and its category text also takes part in
 * matching.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace MileTo.Wpf.Controls;

public partial class QuickJumpPartidaDialog : Window, INotifyPropertyChanged
{
    private readonly IReadOnlyList<QuickJumpPartidaItem> allItems;
    private QuickJumpPartidaItem? selectedItem;

    public event PropertyChangedEventHandler? PropertyChanged;

    public QuickJumpPartidaItem? SelectedItem
    {
        get => selectedItem;
        set
        {
            // The check is by identity, so a distinct but equal item still counts as a change,
            // while setting the same instance again raises no notification.
            if (ReferenceEquals(selectedItem, value))
                return;

            selectedItem = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedItem)));
        }
    }

    public string? SelectedPartidaId => SelectedItem?.Id;

    /// <summary>
    /// This one instance lives as long as the dialog and is cleared and refilled in place, so
    /// anything bound to it sees Clear/Add notifications rather than a new collection.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<QuickJumpPartidaItem> FilteredItems { get; } = new();

    public QuickJumpPartidaDialog(IReadOnlyList<QuickJumpPartidaItem> items, string? initialSelectedId = null)
    {
        // This must run before ApplyFilter, because ApplyFilter and SelectFirstValidItem use the
        // named elements CountLabel and ResultsList.
        InitializeComponent();

        DataContext = this;
        // A null list becomes empty: no rows, the label shows "0 elemento(s)" and SelectedItem
        // stays null.
        allItems = items ?? Array.Empty<QuickJumpPartidaItem>();

        // An empty query gives no tokens, so every item passes. Because nothing is selected yet,
        // ApplyFilter also selects the first selectable item.
        ApplyFilter(string.Empty);

        if (!string.IsNullOrWhiteSpace(initialSelectedId))
        {
            // The ID is matched ignoring case. If nothing matches, the selection made by
            // ApplyFilter stays as it is.
            var found = FilteredItems.FirstOrDefault(x => string.Equals(x.Id, initialSelectedId, StringComparison.OrdinalIgnoreCase));
            if (found != null)
            {
                SelectedItem = found;
                ResultsList.ScrollIntoView(found);
            }
        }
        else
        {
            SelectFirstValidItem();
        }

        // Focus and scrolling are repeated once the window has loaded, because the calls in the
        // constructor run before the window is shown and laid out.
        Loaded += (_, _) =>
        {
            SearchBox.Focus();
            if (SelectedItem != null)
                ResultsList.ScrollIntoView(SelectedItem);
        };
    }

    private void OnSearchBoxTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ApplyFilter(SearchBox.Text);
    }

    /// <summary>
    /// Rebuilds FilteredItems in the original order. The current selection is kept if it is still
    /// listed; otherwise the first selectable match is taken. The label counts only selectable
    /// rows: three matches, one of them non-selectable, show "2 elemento(s)".
    /// </summary>
    private void ApplyFilter(string? query)
    {
        FilteredItems.Clear();

        string[] tokens = Tokenize(query);

        foreach (QuickJumpPartidaItem item in allItems)
        {
            if (!Matches(item, tokens))
                continue;

            FilteredItems.Add(item);
        }

        CountLabel.Text = $"{FilteredItems.Count(x => x.IsSelectable)} elemento(s)";

        if (SelectedItem == null || !FilteredItems.Contains(SelectedItem))
            SelectFirstValidItem();
    }

    private void SelectFirstValidItem()
    {
        SelectedItem = FilteredItems.FirstOrDefault(x => x.IsSelectable);
        if (SelectedItem != null)
            ResultsList.ScrollIntoView(SelectedItem);
    }

    /// <summary>
    /// Splits the text on spaces and tabs and normalizes each piece. For example, "  Cáble  3x2.5 "
    /// gives ["cable", "3x2.5"]. A piece made only of other whitespace, such as a newline,
    /// normalizes to empty and is dropped.
    /// </summary>
    private static string[] Tokenize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<string>();

        return text
            .Trim()
            .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(Normalize)
            .Where(t => t.Length > 0)
            .ToArray();
    }

    /// <summary>
    /// Every token must occur as a substring in at least one of the four normalized fields, so the
    /// test is AND across tokens and OR across fields. Tokens ["cap", "2"] match a Capitulo item
    /// whose normalized badge "capitulo" contains "cap", as long as "2" appears in one of its
    /// fields too.
    /// </summary>
    private static bool Matches(QuickJumpPartidaItem item, string[] tokens)
    {
        if (tokens.Length == 0)
            return true;

        string codigo = Normalize(item.Codigo);
        string descripcion = Normalize(item.Descripcion);
        string capitulo = Normalize(item.Capitulo ?? "");
        string categoria = Normalize(item.CategoryBadgeText);

        foreach (string token in tokens)
        {
            bool ok =
                codigo.Contains(token, StringComparison.OrdinalIgnoreCase) ||
                descripcion.Contains(token, StringComparison.OrdinalIgnoreCase) ||
                capitulo.Contains(token, StringComparison.OrdinalIgnoreCase) ||
                categoria.Contains(token, StringComparison.OrdinalIgnoreCase);

            if (!ok)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Decomposes the text (FormD), drops the combining marks, recomposes it and lowercases it. So
    /// "Iluminación" becomes "iluminacion" and "año" becomes "ano", which lets unaccented queries
    /// find accented text. Null or whitespace-only input gives an empty string.
    /// </summary>
    private static string Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return string.Empty;

        string normalized = input.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(normalized.Length);

        foreach (char c in normalized)
        {
            var uc = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
            if (uc != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }

        return sb.ToString()
            .Normalize(System.Text.NormalizationForm.FormC)
            .ToLowerInvariant();
    }

    /// <summary>
    /// Each handled key sets Handled so the text box does not also act on it. PageDown and PageUp
    /// jump ten selectable items at a time.
    /// </summary>
    private void OnSearchBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down)
        {
            MoveSelection(1);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Up)
        {
            MoveSelection(-1);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.PageDown)
        {
            MoveSelection(10);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.PageUp)
        {
            MoveSelection(-10);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            ConfirmSelection();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
            e.Handled = true;
        }
    }

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
            e.Handled = true;
            return;
        }

        // Enter is confirmed here only when focus is outside a TextBox; in the search box, Enter
        // is left to that box's own handler.
        if (e.Key == Key.Enter &&
            System.Windows.Input.Keyboard.FocusedElement is not System.Windows.Controls.TextBox)
        {
            ConfirmSelection();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Moves by index within the selectable items only, clamped to both ends. With 5 selectable
    /// items and the current one at index 3, PageDown gives 13, clamped to 4. With no current item
    /// the index is -1, so Down gives 0 and Up gives -2, clamped to 0.
    /// </summary>
    private void MoveSelection(int delta)
    {
        if (FilteredItems.Count == 0)
            return;

        List<QuickJumpPartidaItem> selectableItems = FilteredItems.Where(x => x.IsSelectable).ToList();
        if (selectableItems.Count == 0)
            return;

        int currentIndex = SelectedItem != null ? selectableItems.IndexOf(SelectedItem) : -1;
        int next = currentIndex + delta;

        if (next < 0)
            next = 0;
        if (next >= selectableItems.Count)
            next = selectableItems.Count - 1;

        SelectedItem = selectableItems[next];
        ResultsList.ScrollIntoView(SelectedItem);
    }

    private void ConfirmSelection()
    {
        // Only a selectable item closes the dialog with true; otherwise Enter does nothing and the
        // dialog stays open.
        if (SelectedItem == null || !SelectedItem.IsSelectable)
            return;

        DialogResult = true;
        Close();
    }

    private void OnResultsListMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SelectedItem != null && SelectedItem.IsSelectable)
        {
            DialogResult = true;
            Close();
        }
    }

    /// <summary>
    /// If SelectedItem holds a non-selectable item after the list selection changes, it moves to
    /// the first selectable item in the list, not to the nearest one.
    /// </summary>
    private void OnResultsListSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (SelectedItem != null && !SelectedItem.IsSelectable)
            SelectFirstValidItem();
    }
}

public sealed class QuickJumpPartidaItem
{
    public decimal Cantidad { get; init; }
    public bool EsTitulo { get; init; }
    public QuickJumpItemKind Kind { get; init; }
    public string? SecondaryId { get; init; }
    public string? BadgeText { get; init; }
    public string? Capitulo { get; init; }
    
    /// <summary>
    /// Code and description are joined by two spaces: "01.02" and "Zanja" give "01.02  Zanja". With
    /// no code, only the description is shown.
    /// </summary>
    public string DisplayLabel => !string.IsNullOrWhiteSpace(Codigo)
        ? Codigo + "  " + Descripcion
        : Descripcion;

    public string Id { get; init; } = "";
    public string Codigo { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public string Unidad { get; init; } = "";
    
    /// <summary>
    /// A title shows "". A zero or negative quantity shows only the unit. Otherwise the quantity is
    /// formatted with two decimals in the current culture, so 12.5 with "m" gives "12.50 m" or
    /// "12,50 m". An empty unit leaves just the number after Trim.
    /// </summary>
    public string CantidadUnidadText => EsTitulo || Cantidad <= 0
        ? (EsTitulo || string.IsNullOrWhiteSpace(Unidad) ? "" : Unidad)
        : $"{Cantidad:N2} {Unidad}".Trim();

    public bool IsSelectable { get; init; } = true;
    
    public bool HasBadge => !string.IsNullOrWhiteSpace(BadgeText);
    public bool HasCapitulo => !string.IsNullOrWhiteSpace(Capitulo);
    
    /// <summary>
    /// Matches also searches this text, so typing "tablero" finds TableroSc items. Changing these
    /// strings changes the search results.
    /// </summary>
    public string CategoryBadgeText => Kind switch
    {
        QuickJumpItemKind.Capitulo => "CAPÍTULO",
        QuickJumpItemKind.TableroSc => "TABLERO SC",
        QuickJumpItemKind.CircuitoSc => "CIRCUITO",
        _ => "PARTIDA"
    };
    
    public string CategoryBadgeBackground => Kind switch
    {
        QuickJumpItemKind.Capitulo => "#1A8B5CF6", // Purple semi-transparent
        QuickJumpItemKind.TableroSc => "#1AF59E0B", // Amber semi-transparent
        QuickJumpItemKind.CircuitoSc => "#1A10B981", // Emerald semi-transparent
        _ => "#14007ACC" // Default blue
    };
    
    public string CategoryBadgeForeground => Kind switch
    {
        QuickJumpItemKind.Capitulo => "#8B5CF6",
        QuickJumpItemKind.TableroSc => "#F59E0B",
        QuickJumpItemKind.CircuitoSc => "#10B981",
        _ => "#007ACC"
    };
}
