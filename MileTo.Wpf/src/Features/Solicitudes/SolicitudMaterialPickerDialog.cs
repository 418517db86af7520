/*
 * Lets the user pick materials from a fixed list, narrowing a shown copy by free text and category
 * while the selection state lives on the items themselves. The constructor loads the list, fills
 * the category box and applies the filter, and every search or category change rebuilds the shown
 * collection from the full list. The Add button confirms with all checked items or the highlighted
 * row, and a double-click confirms with that row only. Cancel and Escape return false and leave
 * SelectedItems empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Solicitudes;

/// <summary>
/// A selectable picker row with quoted and requested amounts. IsSelected raises change notification
/// through SetProperty.
/// </summary>
public sealed class MaterialPickerItem : ViewModelBase
{
    private bool isSelected;

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }

    public decimal CantidadCubicada { get; set; }
    public decimal CantidadSolicitada { get; set; }

    /// <summary>
    /// Clamped at zero: 10 quoted and 12 requested gives 0 available, while TieneSobrepedido is
    /// true.
    /// </summary>
    public decimal CantidadDisponible => Math.Max(0.0m, CantidadCubicada - CantidadSolicitada);

    public bool TieneSobrepedido => CantidadSolicitada > CantidadCubicada;

    public string Codigo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "UN";
    public string Categoria { get; set; } = "";
}

public partial class SolicitudMaterialPickerDialog : Window
{
    public IReadOnlyList<MaterialPickerItem> SelectedItems { get; private set; } = [];

    private readonly List<MaterialPickerItem> allItems;
    private readonly ObservableCollection<MaterialPickerItem> filteredItems = [];

    public SolicitudMaterialPickerDialog(IEnumerable<MaterialPickerItem> items)
    {
        InitializeComponent();
        // A null source gives an empty list. Copying to a list means later changes to the caller's
        // sequence do not reach the picker.
        allItems = items?.ToList() ?? [];
        // The grid is bound once to this collection, which ApplyFilter clears and refills in
        // place.
        DgMaterials.ItemsSource = filteredItems;
        PopulateCategories();
        ApplyFilter();
    }

    private void PopulateCategories()
    {
        // Blank categories become "General" and names are trimmed. Names that differ only in case
        // collapse into one entry before sorting.
        var categories = allItems
            .Select(x => string.IsNullOrWhiteSpace(x.Categoria) ? "General" : x.Categoria.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList();

        // This entry at index 0 means no category filter and is selected by default.
        categories.Insert(0, "Todas las categorías");
        CmbCategory.ItemsSource = categories;
        CmbCategory.SelectedIndex = 0;
    }

    private void ApplyFilter()
    {
        var search = TxtSearch.Text?.Trim() ?? "";
        var category = CmbCategory.SelectedItem as string ?? "Todas las categorías";

        var filtered = allItems.AsEnumerable();

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The search text matches anywhere in the code, the description or the raw category,
            // ignoring case. Items with a blank category are therefore not found by typing
            // "General".
            filtered = filtered.Where(x =>
                (x.Codigo ?? "").Contains(search, StringComparison.OrdinalIgnoreCase) ||
                (x.Descripcion ?? "").Contains(search, StringComparison.OrdinalIgnoreCase) ||
                (x.Categoria ?? "").Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.Equals(category, "Todas las categorías", StringComparison.OrdinalIgnoreCase))
        {
            // Categoria is normalized as in PopulateCategories, so items with a blank category
            // match "General" and surrounding spaces are ignored.
            filtered = filtered.Where(x => string.Equals(string.IsNullOrWhiteSpace(x.Categoria) ? "General" : x.Categoria.Trim(), category, StringComparison.OrdinalIgnoreCase));
        }

        filteredItems.Clear();
        foreach (var item in filtered)
        {
            filteredItems.Add(item);
        }

        // The count is measured against the full list, for example "12 de 40 materiales".
        TxtCount.Text = $"{filteredItems.Count} de {allItems.Count} materiales";
    }

    private void OnSearchTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void OnCategorySelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void OnSelectAllClick(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.CheckBox chk)
        {
            bool isChecked = chk.IsChecked ?? false;
            // Only the shown items change. Checked items hidden by the filter keep their state and
            // are still returned by Add.
            foreach (var item in filteredItems)
            {
                item.IsSelected = isChecked;
            }
        }
    }

    private void OnGridDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DgMaterials.SelectedItem is MaterialPickerItem selected)
        {
            selected.IsSelected = true;
            // A double-click returns just this row, even when other rows are checked.
            SelectedItems = [selected];
            DialogResult = true;
            Close();
        }
    }

    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        // Reads from the full list rather than the filtered one, so selections made before a
        // filter change are kept.
        var selected = allItems.Where(x => x.IsSelected).ToList();
        // When nothing is checked, the highlighted row is used as a single selection.
        if (selected.Count == 0 && DgMaterials.SelectedItem is MaterialPickerItem single)
        {
            selected.Add(single);
        }

        if (selected.Count == 0)
        {
            WpfDialogService.InfoModal("Selección", "Por favor seleccione al menos un material marcando su casilla o haciendo doble clic.");
            return;
        }

        SelectedItems = selected;
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
        }
    }
}
