/*
 * Modal picker over a list of materials. The search box filters on description or code with a
 * case-insensitive substring match, and the Down arrow moves focus into the grid. Enter,
 * double-click or the button confirm: SelectedMaterials receives the grid's selected rows, or the
 * first visible row when none is selected, and DialogResult becomes true only when that list is
 * not empty. Escape in the grid closes with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MileTo.Wpf.Features.Templates;

public partial class MaterialPickerDialog : Window
{
    private readonly List<MaterialRow> allMaterials;

    public List<MaterialRow> SelectedMaterials { get; private set; } = new();

    public MaterialPickerDialog(IEnumerable<MaterialRow> materials)
    {
        // Copied once; each filter builds a new list from this copy, and a blank filter restores
        // it.
        allMaterials = (materials ?? Enumerable.Empty<MaterialRow>()).ToList();
        InitializeComponent();
        // WPF formats bound values in en-US unless Language is set, so this makes numbers in the
        // grid follow the user's culture.
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag);
        MaterialsGrid.ItemsSource = allMaterials;
        if (MaterialsGrid.Items.Count > 0)
            MaterialsGrid.SelectedIndex = 0;
        MaterialsGrid.PreviewKeyDown += MaterialsGrid_PreviewKeyDown;
        MileTo.Wpf.Infrastructure.DataGridExcelNavigation.SetEnable(MaterialsGrid, true);
        Loaded += (_, _) => SearchBox.Focus();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filter = SearchBox.Text.Trim();
        MaterialsGrid.ItemsSource = string.IsNullOrWhiteSpace(filter)
            ? allMaterials
            : allMaterials.Where(m =>
                    (m.Descripcion ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase)
                    || (m.Codigo ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase))
                .ToList();
        // Reselecting the top hit lets Enter confirm it right after typing.
        if (MaterialsGrid.Items.Count > 0)
            MaterialsGrid.SelectedIndex = 0;
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Down is handled, and only when rows are visible; other keys stay in the search box.
        if (e.Key != Key.Down || MaterialsGrid.Items.Count <= 0) return;
        if (MaterialsGrid.SelectedIndex < 0)
            MaterialsGrid.SelectedIndex = 0;
        MaterialsGrid.Focus();
        e.Handled = true;
    }

    private void MaterialsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ConfirmSelection();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
        }
    }

    private void BtnSeleccionar_Click(object sender, RoutedEventArgs e)
    {
        ConfirmSelection();
    }

    private void MaterialsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ConfirmSelection();
    }

    private void ConfirmSelection()
    {
        SelectedMaterials = MaterialsGrid.SelectedItems.Cast<MaterialRow>().ToList();
        // With nothing selected, the first visible row is used, so an empty grid never confirms.
        if (SelectedMaterials.Count == 0 && MaterialsGrid.Items.Count > 0)
            SelectedMaterials = MaterialsGrid.Items.Cast<MaterialRow>().Take(1).ToList();
        if (SelectedMaterials.Count > 0)
            DialogResult = true;
    }
}
