/*
 * Lets the user pick a preset list of zone names and hand it back to the caller, either to replace
 * or to append to the caller's zones. On load, the presets are read from the store into an
 * unfiltered list and the category chips are built. ApplyFilter then copies the matching presets
 * into the observable collection bound to the list, and choosing a row fills the numbered preview.
 * Chip clicks and search typing call ApplyFilter directly, while creating and deleting reload from
 * the store first and reach it through ReloadPresets. The caller should read ZonasSeleccionadas
 * and ModoReemplazar only after the dialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;

namespace MileTo.Wpf.Features.Cubicacion
{
    public partial class PresetsZonasDialog : Window
    {
        /// <summary>
        /// Falls back to a ZonaStructurePresetStore built in the constructor when none is injected;
        /// every read, save and delete in the dialog goes through this field.
        /// </summary>
        private readonly IZonaStructurePresetStore _store;
        private readonly List<ZonaStructurePreset> _allPresets = new(); // Mantener inicializado para evitar NullReferenceException
        /// <summary>
        /// Bound as the list's ItemsSource once in the constructor, so ApplyFilter refills it in
        /// place instead of replacing it; assigning a new instance would leave the list showing the
        /// old collection.
        /// </summary>
        private readonly ObservableCollection<ZonaStructurePreset> _filteredPresets = new();
        /// <summary>
        /// Holds the chip text exactly as displayed, emoji included; ApplyFilter compares against
        /// these literal strings, so renaming a chip means renaming it there too.
        /// </summary>
        private string _selectedCategory = "Todos";

        /// <summary>
        /// Filled only by the replace and append handlers, as a copy of the chosen preset's zones;
        /// it stays empty if the dialog closes any other way.
        /// </summary>
        public List<string> ZonasSeleccionadas { get; } = new List<string>();
        /// <summary>
        /// True for replace, false for append; it keeps its initial true when the dialog is closed
        /// without choosing.
        /// </summary>
        public bool ModoReemplazar { get; private set; } = true;

        public PresetsZonasDialog(IZonaStructurePresetStore store = null)
        {
            InitializeComponent();
            _store = store ?? new ZonaStructurePresetStore(null);

            // Bound before any data is loaded, so later Clear and Add calls on the collection
            // reach the list without rebinding.
            PresetsList.ItemsSource = _filteredPresets;

            // Foco automático en búsqueda al cargar
            Loaded += OnWindowLoaded;
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // ReloadPresets ends in ApplyFilter, which already selects the first row; the check
            // below repeats that selection after the chips exist.
            ReloadPresets();
            BuildCategoryChips();

            if (_filteredPresets.Count > 0)
            {
                PresetsList.SelectedIndex = 0;
            }

            SearchBox.Focus();
        }

        private void ReloadPresets()
        {
            _allPresets.Clear();
            // Replaces the cached list with a fresh read from the store, so a preset saved or
            // deleted just before shows up here.
            _allPresets.AddRange(_store.GetAllPresets());

            TxtTotalPresets.Text = _allPresets.Count.ToString();
            // Custom count is the presets with IsFactory false; for example, 12 presets of which 9
            // are factory ones shows 12 and 3.
            TxtCustomPresets.Text = _allPresets.Count(p => !p.IsFactory).ToString();

            ApplyFilter();
        }

        private void BuildCategoryChips()
        {
            CategoriesPanel.Children.Clear();
            // The first two entries are special cases in ApplyFilter; the rest are matched against
            // preset categories after their emoji prefix is stripped.
            var categories = new[] { "Todos", "⭐ Mis Presets", "⛏️ Minería", "☀️ Solar", "🏭 Industrial", "🏢 Edificación", "🏥 Hospitalario", "⚡ Subestaciones" };

            foreach (var cat in categories)
            {
                var btn = new Button
                {
                    Content = cat,
                    Margin = new Thickness(0, 0, 6, 0),
                    Padding = new Thickness(12, 5, 12, 5),
                    Cursor = Cursors.Hand,
                    Tag = cat
                };

                // Only the chip equal to _selectedCategory gets the active style, so rebuilding
                // keeps the current choice highlighted.
                UpdateChipStyle(btn, cat == _selectedCategory);
                btn.Click += OnCategoryChipClick;

                CategoriesPanel.Children.Add(btn);
            }
        }

        /// <summary>
        /// Brushes come from FindResource, which throws if a key is not found in the window's
        /// resource scope.
        /// </summary>
        private void UpdateChipStyle(Button btn, bool isSelected)
        {
            if (isSelected)
            {
                btn.Background = (System.Windows.Media.Brush)FindResource("Brush.BlueDark");
                btn.Foreground = System.Windows.Media.Brushes.White;
                btn.BorderBrush = (System.Windows.Media.Brush)FindResource("Brush.BlueDark");
                btn.FontWeight = FontWeights.Bold;
            }
            else
            {
                btn.Background = (System.Windows.Media.Brush)FindResource("Brush.Surface");
                btn.Foreground = (System.Windows.Media.Brush)FindResource("Brush.Ink");
                btn.BorderBrush = (System.Windows.Media.Brush)FindResource("Brush.Line");
                btn.FontWeight = FontWeights.Normal;
            }
        }

        private void OnCategoryChipClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string cat)
            {
                _selectedCategory = cat;

                // Restyles every chip against the new selection; since the chip texts are
                // distinct, exactly one stays highlighted.
                foreach (var child in CategoriesPanel.Children.OfType<Button>())
                {
                    UpdateChipStyle(child, (string)child.Tag == _selectedCategory);
                }

                ApplyFilter();
            }
        }

        private void OnSearchBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // Trimming makes a query of only spaces count as empty, so no search filter is
            // applied.
            var query = SearchBox.Text.Trim();
            IEnumerable<ZonaStructurePreset> filtered = _allPresets;

            // Filtro por categoría
            if (_selectedCategory == "⭐ Mis Presets")
            {
                // Mis Presets means every non-factory preset whatever its Category, which includes
                // those created here with the "Personalizado" category.
                filtered = filtered.Where(p => !p.IsFactory);
            }
            else if (_selectedCategory != "Todos")
            {
                var cleanCat = _selectedCategory.Replace("⛏️ ", "").Replace("☀️ ", "").Replace("🏭 ", "").Replace("🏢 ", "").Replace("🏥 ", "").Replace("⚡ ", "").Trim();
                filtered = filtered.Where(p => string.Equals(p.Category, cleanCat, StringComparison.OrdinalIgnoreCase));
            }

            // Filtro por búsqueda rápida
            if (!string.IsNullOrEmpty(query))
            {
                // Case-insensitive substring match on name, description, category or any zone
                // name; "nivel" keeps a preset whose only match is the zone "Nivel 2". The filters
                // are chained, so a preset must pass both the category and the search.
                filtered = filtered.Where(p =>
                    p.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    p.Description.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    p.Category.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    p.Zonas.Any(z => z.Contains(query, StringComparison.OrdinalIgnoreCase)));
            }

            // Cleared and refilled in place so the bound list updates through collection
            // notifications.
            _filteredPresets.Clear();
            foreach (var preset in filtered)
            {
                _filteredPresets.Add(preset);
            }

            if (_filteredPresets.Count > 0)
            {
                // Selecting the first match lets the selection handler rebuild the preview and the
                // delete button.
                PresetsList.SelectedIndex = 0;
            }
            else
            {
                // With no matches, the preview and delete button are reset here, mirroring the
                // empty branch of the selection handler.
                PreviewZonasItems.ItemsSource = null;
                TxtPreviewCount.Text = "0 zonas";
                BtnDeletePreset.Visibility = Visibility.Collapsed;
            }
        }

        private void OnPresetsListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when nothing is selected, for example after the list is
            // emptied, and that case falls to the reset branch.
            if (PresetsList.SelectedItem is ZonaStructurePreset selected)
            {
                // Mostrar previsualización tipo mono enumerado
                var numberedList = selected.Zonas
                    .Select((z, i) => new
                    {
                        Numero = (i + 1) < 10 ? $"0{(i + 1)}" : (i + 1).ToString(),
                        Nombre = z
                    })
                    .ToList();

                // Numbers are padded to two digits only below 10: index 0 gives "01", index 9
                // gives "10" and index 99 gives "100"; the anonymous objects expose Numero and
                // Nombre as properties for binding.
                PreviewZonasItems.ItemsSource = numberedList;
                TxtPreviewCount.Text = $"{selected.Zonas.Count} zonas";
                // Delete is offered only for custom presets; factory presets keep the button
                // hidden.
                BtnDeletePreset.Visibility = selected.IsFactory ? Visibility.Collapsed : Visibility.Visible;
            }
            else
            {
                PreviewZonasItems.ItemsSource = null;
                TxtPreviewCount.Text = "0 zonas";
                BtnDeletePreset.Visibility = Visibility.Collapsed;
            }
        }

        private void OnDeletePresetClick(object sender, RoutedEventArgs e)
        {
            // Checks IsFactory again even though the button is hidden for factory presets.
            if (PresetsList.SelectedItem is ZonaStructurePreset selected && !selected.IsFactory)
            {
                var confirm = WpfDialogService.Confirm(
                    "Eliminar Preset Personalizado",
                    $"¿Está seguro de eliminar el preset \"{selected.Name}\"? Esta acción no se puede deshacer.");

                if (confirm)
                {
                    _store.DeletePreset(selected.Id);
                    // The reload rebuilds the filtered list, and ApplyFilter moves the selection
                    // to the first remaining match.
                    ReloadPresets();
                }
            }
        }

        private void OnCrearNuevoPresetClick(object sender, RoutedEventArgs e)
        {
            var nameStr = WpfDialogService.PromptText(
                "Nuevo Preset de Estructura",
                "Ingrese el nombre para la nueva plantilla:",
                defaultValue: "");

            // A blank name stops creation without a message, and nothing is saved.
            if (string.IsNullOrWhiteSpace(nameStr))
            {
                return;
            }

            var zonesStr = WpfDialogService.PromptText(
                "Zonas de la Estructura",
                "Ingrese los nombres de las zonas separados por comas o punto y coma:\nEj: Nivel 1, Nivel 2, Cubierta",
                defaultValue: "");

            if (string.IsNullOrWhiteSpace(zonesStr))
            {
                return;
            }

            // Splits on commas, semicolons and line breaks, then trims; "Nivel 1, Nivel 2;;
            // Cubierta" yields three zones, and the Where drops pieces that were only spaces.
            var zonesList = zonesStr.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrEmpty(s))
                .ToList();

            if (zonesList.Count == 0)
            {
                WpfDialogService.Info("Sin zonas válidas", "Debe ingresar al menos una zona para crear el preset.");
                return;
            }

            // Presets made here always get IsFactory false, which makes them deletable and counted
            // as custom; their "Personalizado" category has no chip of its own.
            var newPreset = new ZonaStructurePreset
            {
                Name = nameStr.Trim(),
                Category = "Personalizado",
                Icon = "⭐",
                Description = $"Preset definido por el usuario ({zonesList.Count} zonas).",
                Zonas = zonesList,
                IsFactory = false
            };

            _store.SavePreset(newPreset);
            ReloadPresets();

            // Finds the new preset by Id in the filtered list; if the current chip or search hides
            // it, the first match chosen by ApplyFilter stays selected.
            var created = _filteredPresets.FirstOrDefault(p => p.Id == newPreset.Id);
            if (created != null)
            {
                PresetsList.SelectedItem = created;
                PresetsList.ScrollIntoView(created);
            }
        }

        private void OnReplaceClick(object sender, RoutedEventArgs e)
        {
            if (PresetsList.SelectedItem is not ZonaStructurePreset selected)
            {
                WpfDialogService.Info("Seleccionar Preset", "Por favor seleccione un preset de la lista para continuar.");
                return;
            }

            // Clearing first ensures the list holds only this preset's zones even if it was filled
            // before.
            ZonasSeleccionadas.Clear();
            ZonasSeleccionadas.AddRange(selected.Zonas);
            ModoReemplazar = true;
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void OnAppendClick(object sender, RoutedEventArgs e)
        {
            if (PresetsList.SelectedItem is not ZonaStructurePreset selected)
            {
                WpfDialogService.Info("Seleccionar Preset", "Por favor seleccione un preset de la lista para continuar.");
                return;
            }

            ZonasSeleccionadas.Clear();
            ZonasSeleccionadas.AddRange(selected.Zonas);
            // Setting ModoReemplazar to false is the only difference from OnReplaceClick.
            ModoReemplazar = false;
            DialogResult = true;
        }

        /// <summary>
        /// Runs on the tunneling preview event, so these shortcuts fire before the focused child
        /// control sees the key.
        /// </summary>
        private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Foco automático en caja de búsqueda con Ctrl+F o Ctrl+B
            if ((e.Key == Key.B || e.Key == Key.F) && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
                return;
            }

            // Escape con texto en la búsqueda la limpia
            if (e.Key == Key.Escape && !string.IsNullOrEmpty(SearchBox.Text))
            {
                // When the box is already empty, Escape falls through unhandled here.
                SearchBox.Text = string.Empty;
                PresetsList.Focus();
                e.Handled = true;
                return;
            }
        }
    }
}
