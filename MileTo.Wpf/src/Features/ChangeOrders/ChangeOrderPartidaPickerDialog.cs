/*
 * A modal window lets the user pick one line item from a list, narrowed live by a search box. The
 * constructor keeps a master copy of the items and binds a filtered copy to the grid. Each change
 * to the search text rebuilds that filtered copy, rebinds the grid and selects the first row.
 * Enter in the search box, a double-click or the select button passes the chosen row to
 * ConfirmSelection, which stores it and closes the dialog. SelectPartida wraps the whole flow and
 * returns the chosen item, or null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MileTo.Wpf.Features.ChangeOrders;

public sealed class ChangeOrderPartidaPickerItem
{
    public string Id { get; init; } = "";
    public string Item { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public string Unidad { get; init; } = "";
    public decimal CantidadContrato { get; init; }
    public decimal PrecioUnitarioUf { get; init; }
    public decimal PrecioUnitarioClp { get; init; }
    public bool MuestraUf { get; init; } = true;

    /// <summary>
    /// A UF price shows three decimals; a CLP price is rounded to whole pesos away from zero, so
    /// 1234.5 shows as "$ 1,235" with the culture's group separator.
    /// </summary>
    public string PrecioUnitarioDisplay => MuestraUf
        ? $"{PrecioUnitarioUf:N3} UF"
        : $"$ {System.Math.Round(PrecioUnitarioClp, 0, System.MidpointRounding.AwayFromZero):N0}";

    /// <summary>
    /// Whole quantities print without decimals, so 12 shows as "12" plus the unit; fractional ones
    /// keep up to two decimals, so 2.5 shows as "2.5".
    /// </summary>
    public string CantidadDisplay => CantidadContrato % 1 == 0
        ? $"{System.Math.Round(CantidadContrato, System.MidpointRounding.AwayFromZero):N0} {Unidad}"
        : $"{CantidadContrato:#,##0.##} {Unidad}";
}

public partial class ChangeOrderPartidaPickerDialog : Window
{
    private readonly List<ChangeOrderPartidaPickerItem> _allItems;
    private List<ChangeOrderPartidaPickerItem> _filteredItems;

    public ChangeOrderPartidaPickerItem? SelectedItem { get; private set; }

    public ChangeOrderPartidaPickerDialog(IEnumerable<ChangeOrderPartidaPickerItem> items)
    {
        // A null sequence yields an empty list; ToList copies the input, so later changes by the
        // caller do not reach the dialog.
        _allItems = items?.ToList() ?? new List<ChangeOrderPartidaPickerItem>();
        _filteredItems = new List<ChangeOrderPartidaPickerItem>(_allItems);

        InitializeComponent();

        // Defaults the owner to the main window; SelectPartida replaces it when given an owner.
        Owner = Application.Current?.MainWindow;
        PartidasGrid.ItemsSource = _filteredItems;
        UpdateCount();

        // Runs after the window loads, so the search box can take keyboard focus.
        Loaded += (_, _) =>
        {
            SearchBox.Focus();
            if (_filteredItems.Count > 0)
            {
                PartidasGrid.SelectedIndex = 0;
            }
        };
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        var query = SearchBox.Text.Trim();
        // Uses the trimmed text, so a query of only spaces still shows the watermark.
        SearchWatermark.Visibility = string.IsNullOrEmpty(query) ? Visibility.Visible : Visibility.Collapsed;

        if (string.IsNullOrWhiteSpace(query))
        {
            _filteredItems = new List<ChangeOrderPartidaPickerItem>(_allItems);
        }
        else
        {
            _filteredItems = _allItems.Where(p =>
                    p.Item.Contains(query, System.StringComparison.OrdinalIgnoreCase) ||
                    p.Descripcion.Contains(query, System.StringComparison.OrdinalIgnoreCase) ||
                    p.Unidad.Contains(query, System.StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // Reassigned because filtering builds a new List, and a plain List does not notify the
        // grid of changes.
        PartidasGrid.ItemsSource = _filteredItems;
        UpdateCount();

        if (_filteredItems.Count > 0)
        {
            PartidasGrid.SelectedIndex = 0;
        }
    }

    private void UpdateCount()
    {
        CountLabel.Text = $"{_filteredItems.Count} de {_allItems.Count} partidas";
    }

    private void OnSearchPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Down arrow moves focus from the search box into the grid; marking the event handled
        // keeps the text box from also acting on it.
        if (e.Key == Key.Down && _filteredItems.Count > 0)
        {
            PartidasGrid.Focus();
            if (PartidasGrid.SelectedIndex < 0)
            {
                PartidasGrid.SelectedIndex = 0;
            }

            e.Handled = true;
            return;
        }

        // Enter confirms only when a row is selected; otherwise the key passes on unhandled.
        if (e.Key == Key.Enter)
        {
            if (PartidasGrid.SelectedItem is ChangeOrderPartidaPickerItem selected)
            {
                ConfirmSelection(selected);
                e.Handled = true;
            }
        }
    }

    private void OnGridDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (PartidasGrid.SelectedItem is ChangeOrderPartidaPickerItem item)
        {
            ConfirmSelection(item);
        }
    }

    private void OnGridSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SelectBtn.IsEnabled = PartidasGrid.SelectedItem is ChangeOrderPartidaPickerItem;
    }

    private void OnSelectClick(object sender, RoutedEventArgs e)
    {
        if (PartidasGrid.SelectedItem is ChangeOrderPartidaPickerItem item)
        {
            ConfirmSelection(item);
        }
    }

    private void ConfirmSelection(ChangeOrderPartidaPickerItem item)
    {
        SelectedItem = item;
        // Setting DialogResult on a window shown with ShowDialog closes it and makes ShowDialog
        // return true.
        DialogResult = true;
    }

    public static ChangeOrderPartidaPickerItem? SelectPartida(
        Window? owner,
        IEnumerable<ChangeOrderPartidaPickerItem> items)
    {
        var dialog = new ChangeOrderPartidaPickerDialog(items);
        if (owner != null)
        {
            dialog.Owner = owner;
        }

        // Closing or cancelling the dialog leaves the result not true, so the caller gets null.
        return dialog.ShowDialog() == true ? dialog.SelectedItem : null;
    }
}
