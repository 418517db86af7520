/*
 * Lets the user pick material rows from the session's cubicación by a code pattern, map each one
 * to a replacement item, preview the cost effect and apply the swap to the live session. The batch
 * service's scan fills an observable list that is bound to the grid. Auto-mapping, a per-row
 * search popup over the cubicación and the price bank, or a typed code then fill each row's target
 * fields. Most changes end in UpdateCockpit, which asks the service for a preview and enables the
 * action buttons. Presets store prefixes and per-code overrides, and selecting one rescans and
 * remaps.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MileTo.Infrastructure;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Ventana interactiva para el Reemplazo Masivo de Familias (Ingeniería de Valor).
/// </summary>
public partial class FamilyBatchReplaceDialog : Window
{
    private readonly BudgetProjectSession session;
    private readonly IPriceBankStore priceBankStore;
    private readonly WpfUndoService undo;
    private readonly IFamilyBatchReplaceService batchService;
    private readonly IFamilyConversionPresetStore presetStore;

    /// <summary>
    /// Grid item source, refilled on each scan. The same instances go to the service for
    /// auto-mapping, preview and execution, so what is edited in the grid is what gets applied.
    /// </summary>
    private readonly ObservableCollection<FamilyItemMapping> displayedMappings = new();
    private FamilyItemMapping? selectedMapping;
    private FamilyConversionPreset? currentPreset;
    /// <summary>
    /// Set only after InitializeComponent and the grid binding. Handlers check it so that events
    /// raised while the window is still being built do not touch controls or lists that are not
    /// ready yet.
    /// </summary>
    private bool isInitialized;
    /// <summary>
    /// Raised while the code itself writes to RowSearchBox, so that the text change does not rerun
    /// the search and reopen the popup.
    /// </summary>
    private bool suppressRowSearch;

    /// <summary>
    /// Filled by either execute action. Execute returns it only when the dialog closed with
    /// DialogResult true.
    /// </summary>
    public FamilyBatchReplaceResult? Result { get; private set; }

    public FamilyBatchReplaceDialog(
        BudgetProjectSession session,
        IPriceBankStore priceBankStore,
        WpfUndoService undo,
        IFamilyBatchReplaceService? batchService = null,
        IFamilyConversionPresetStore? presetStore = null)
    {
        this.session = session;
        this.priceBankStore = priceBankStore;
        this.undo = undo;
        // The services are optional so callers can inject them; without them, the concrete service
        // and preset store are created here.
        this.batchService = batchService ?? new FamilyBatchReplaceService();
        this.presetStore = presetStore ?? new FamilyConversionPresetStore();

        InitializeComponent();
        MappingGrid.ItemsSource = displayedMappings;

        // Set before LoadPresets, so that selecting the first preset runs
        // OnPresetSelectionChanged, which scans and auto-maps with that preset.
        isInitialized = true;

        LoadPresets();
        // A preset selection has already scanned; with no preset, the rows come from the filter
        // box text instead.
        if (currentPreset is null)
        {
            ScanAndDisplayItems();
        }

        UpdateCockpit();
    }

    /// <summary>
    /// Lanza y muestra el cuadro de diálogo de forma sincrónica.
    /// Si el usuario confirma, devuelve el resultado del reemplazo. De lo contrario, devuelve null.
    /// </summary>
    public static FamilyBatchReplaceResult? Execute(Window? owner, BudgetProjectSession session, IPriceBankStore priceBankStore, WpfUndoService undo, string? initialSourcePrefix = null, string? initialTargetPrefix = null)
    {
        var dlg = new FamilyBatchReplaceDialog(session, priceBankStore, undo);
        if (owner is not null)
        {
            dlg.Owner = owner;
        }

        // A given source prefix replaces whatever the first preset loaded: the prefix and filter
        // boxes are set and the grid is rescanned with that prefix.
        if (!string.IsNullOrWhiteSpace(initialSourcePrefix))
        {
            dlg.SourcePrefixBox.Text = initialSourcePrefix;
            dlg.FilterBox.Text = initialSourcePrefix;
            dlg.ScanAndDisplayItems(initialSourcePrefix);
        }

        // Auto-maps against the source prefix box, which holds either the initial source prefix or
        // the preset's. No preset overrides are passed here.
        if (!string.IsNullOrWhiteSpace(initialTargetPrefix))
        {
            dlg.TargetPrefixBox.Text = initialTargetPrefix;
            dlg.ApplyAutoMapping(dlg.SourcePrefixBox.Text, initialTargetPrefix);
        }

        return dlg.ShowDialog() == true ? dlg.Result : null;
    }

    private void LoadPresets()
    {
        var presets = presetStore.GetAllPresets();
        PresetComboBox.ItemsSource = presets;
        // Selecting index 0 raises OnPresetSelectionChanged. With an empty list nothing is
        // selected and currentPreset is left as it was.
        if (presets.Count > 0)
        {
            PresetComboBox.SelectedIndex = 0;
        }
    }

    private void OnPresetSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!isInitialized)
        {
            return;
        }

        // Fills both prefix boxes and the filter, then rescans by the source prefix and maps with
        // the preset's per-code overrides. Factory presets keep the delete button disabled.
        if (PresetComboBox.SelectedItem is FamilyConversionPreset preset)
        {
            currentPreset = preset;
            SourcePrefixBox.Text = preset.SourcePrefix;
            TargetPrefixBox.Text = preset.TargetPrefix;
            FilterBox.Text = preset.SourcePrefix;
            DeletePresetBtn.IsEnabled = !preset.IsFactory;

            ScanAndDisplayItems(preset.SourcePrefix);
            ApplyAutoMapping(preset.SourcePrefix, preset.TargetPrefix, preset.ItemOverrides);
        }
    }

    private void ScanAndDisplayItems(string? pattern = null)
    {
        // An explicit pattern wins; otherwise the trimmed filter text is used, or empty when the
        // box has no text.
        var pat = pattern ?? FilterBox.Text?.Trim() ?? string.Empty;
        var results = batchService.ScanMatchingMaterials(session, pat, null, false, false);

        displayedMappings.Clear();
        foreach (var r in results)
        {
            // Hooking each mapping's PropertyChanged makes edits made in grid cells refresh the
            // cockpit figures.
            r.PropertyChanged += OnMappingPropertyChanged;
            displayedMappings.Add(r);
        }

        UpdateCockpit();
    }

    private void OnMappingPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        UpdateCockpit();
    }

    private void OnFilterClick(object sender, RoutedEventArgs e)
    {
        ScanAndDisplayItems();
    }

    private void OnFilterKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ScanAndDisplayItems();
        }
    }

    private void OnAutoMapClick(object sender, RoutedEventArgs e)
    {
        // Uses the typed prefixes but the overrides of whichever preset was last selected.
        var src = SourcePrefixBox.Text?.Trim() ?? string.Empty;
        var tgt = TargetPrefixBox.Text?.Trim() ?? string.Empty;

        ApplyAutoMapping(src, tgt, currentPreset?.ItemOverrides);
    }

    private void ApplyAutoMapping(string? srcPrefix, string tgtPrefix, IReadOnlyDictionary<string, string>? overrides = null)
    {
        // There is nothing to map on an empty grid, so the service is not called.
        if (displayedMappings.Count == 0)
        {
            return;
        }

        // The rate comes from the project info and falls back to the default only when that lookup
        // yields null.
        var ufClp = session.ProjectInfo?.ValorUfClp ?? PriceConversion.DefaultValorUfClp;
        batchService.AutoMapWithPriceBank(displayedMappings, srcPrefix, tgtPrefix, priceBankStore, ufClp, overrides, session);

        // Items.Refresh re-reads every row, so values written by the service show in the grid.
        MappingGrid.Items.Refresh();
        UpdateCockpit();
    }

    private void OnSelectAllClick(object sender, RoutedEventArgs e)
    {
        // Only the IsSelected flag changes; it drives the preview totals and whether execution is
        // enabled.
        foreach (var item in displayedMappings)
        {
            item.IsSelected = true;
        }

        MappingGrid.Items.Refresh();
        UpdateCockpit();
    }

    private void OnDeselectAllClick(object sender, RoutedEventArgs e)
    {
        foreach (var item in displayedMappings)
        {
            item.IsSelected = false;
        }

        MappingGrid.Items.Refresh();
        UpdateCockpit();
    }

    private void OnGridCellCheckChanged(object sender, RoutedEventArgs e)
    {
        // Forzar actualización del cockpit si cambian las selecciones
        UpdateCockpit();
    }

    private void OnIncludePriceBankCheckChanged(object sender, RoutedEventArgs e)
    {
        // Passes null event args; OnRowSearchTextChanged reads only the box text, so the search
        // runs again with the current query.
        if (isInitialized)
        {
            // Re-disparar la búsqueda en vivo si el usuario cambia el check de Banco de Precios
            OnRowSearchTextChanged(RowSearchBox, null!);
        }
    }

    private void OnTargetCodeCellLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb)
        {
            return;
        }

        if (tb.DataContext is not FamilyItemMapping mapping)
        {
            return;
        }

        var newCode = tb.Text?.Trim() ?? string.Empty;
        // A blank cell is ignored and leaves the row as it is; any other trimmed code is resolved
        // by LookupAndAssignCode.
        if (!string.IsNullOrWhiteSpace(newCode))
        {
            LookupAndAssignCode(mapping, newCode);
        }
    }

    private void OnMappingGridSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (MappingGrid.SelectedItem is FamilyItemMapping item)
        {
            // The selected grid row becomes the one the side search writes into.
            selectedMapping = item;
            SelectedRowInfoText.Text = $"Fila: {item.SourceCodigo} ({item.SourceDescripcion})";
            // Clearing the box raises OnRowSearchTextChanged, which with an empty query lists
            // cubicación rows and opens the popup. Closing it on the next line keeps the popup
            // hidden until the user types.
            RowSearchBox.Text = string.Empty;
            RowSearchPopup.IsOpen = false;
        }
        else
        {
            selectedMapping = null;
            SelectedRowInfoText.Text = "(Seleccione una fila en la tabla)";
        }
    }

    private void OnRowSearchPreviewKeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
    {
        // Keyboard movement between the box and the suggestion list is handled by the shared
        // helper.
        SuggestionListKeyboard.Handle(e, RowSearchSuggestionsList, RowSearchPopup);
    }

    private void OnRowSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        // No search runs without a selected row, since a pick needs a mapping to write into.
        if (suppressRowSearch || !isInitialized || selectedMapping == null)
        {
            return;
        }

        var query = RowSearchBox.Text?.Trim() ?? string.Empty;
        // An empty query lists cubicación rows without filtering and skips the price bank.
        var listAll = query.Length == 0;
        var items = new List<FamilyRowSuggestionItem>();
        // Codes already offered, compared ignoring case, so a bank entry sharing a cubicación code
        // is not listed twice.
        var seenCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1. Buscar en Cubicación actual
        var rowsMatch = session.Cubicacion
            .Where(c => !string.IsNullOrWhiteSpace(c.Codigo) || !string.IsNullOrWhiteSpace(c.Descripcion))
            .Where(c => listAll || (c.Codigo?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
                        (c.Descripcion?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))
            .GroupBy(c => !string.IsNullOrWhiteSpace(c.Codigo) ? c.Codigo.Trim() : c.Descripcion.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Take(30);

        // Rows need a code or a description. Grouping on the trimmed code, or on the description
        // when there is no code, keeps the first row of each group, and at most 30 are taken. For
        // example, rows coded "ab-1" and "AB-1" yield one suggestion.
        foreach (var r in rowsMatch)
        {
            var code = r.Codigo ?? "";
            // A row without a code adds an empty string here.
            seenCodes.Add(code);

            // The row is wrapped as a PriceBankEntry so both sources share one suggestion type.
            // The OrigenPrecio text "Cubicación" is what OnRowSuggestionSelected compares to mark
            // the row InCubicacion.
            var entry = new PriceBankEntry
            {
                Codigo = code,
                Descripcion = r.Descripcion ?? "",
                Unidad = r.Unidad ?? "",
                Categoria = r.Categoria ?? "",
                MatUf = r.MatUf,
                MoUf = r.MoUf,
                MonedaPrecio = "CLP",
                OrigenPrecio = "Cubicación",
                ProyectoOrigen = session.ProjectInfo?.Nombre ?? "",
                MatClp = r.PrecioUnitClp,
                MoClp = r.MoClp
            };

            items.Add(new FamilyRowSuggestionItem(
                code,
                r.Descripcion ?? "",
                $"$ {r.PrecioUnitClp:N0} / {r.Unidad} (En Cubicación)",
                entry));
        }

        // 2. Buscar en Banco de Precios como opción secundaria
        string? statusMessage = null;
        // The bank is searched only for a non-empty query with the check box ticked.
        if (!listAll && (IncludePriceBankCheck?.IsChecked ?? false))
        {
            try
            {
                var ufClp = session.ProjectInfo?.ValorUfClp ?? PriceConversion.DefaultValorUfClp;
                // A rate of zero or less falls back to the default so that UF prices still
                // convert.
                if (ufClp <= 0m)
                {
                    ufClp = PriceConversion.DefaultValorUfClp;
                }

                foreach (var bankEntry in priceBankStore.Search(query))
                {
                    if (!seenCodes.Contains(bankEntry.Codigo))
                    {
                        seenCodes.Add(bankEntry.Codigo);
                        // The CLP price is used when positive; otherwise it is converted from UF.
                        // For example, MatClp 0, MatUf 2.5 and a rate of 40000 give 100000.
                        var finalPriceClp = bankEntry.MatClp > 0m ? bankEntry.MatClp : (bankEntry.MatUf * ufClp);
                        items.Add(new FamilyRowSuggestionItem(
                            bankEntry.Codigo,
                            bankEntry.Descripcion,
                            $"$ {finalPriceClp:N0} / {bankEntry.Unidad} (Banco)",
                            bankEntry));

                        // The cap counts cubicación rows too, so with 30 of those already listed
                        // only one bank entry is added before the loop stops.
                        if (items.Count >= 30)
                        {
                            break;
                        }
                    }
                }
            }
            catch
            {
                // Any bank failure keeps the cubicación suggestions already gathered and reports
                // the problem in the status line.
                statusMessage = "No se pudo consultar el banco de precios. La fila quedó como estaba.";
            }
        }

        // A status message takes precedence; otherwise "no matches" shows for an empty list. The
        // popup opens only when there is something to pick.
        RowSearchStatus.Text = statusMessage ?? (items.Count == 0 ? "Sin coincidencias." : "");
        RowSearchSuggestionsList.ItemsSource = items;
        RowSearchPopup.IsOpen = items.Count > 0;
    }

    private void OnRowSuggestionSelected(object sender, SelectionChangedEventArgs e)
    {
        if (selectedMapping == null || RowSearchSuggestionsList.SelectedItem is not FamilyRowSuggestionItem suggestion)
        {
            return;
        }

        var entry = suggestion.Entry;
        var ufClp = session.ProjectInfo?.ValorUfClp ?? PriceConversion.DefaultValorUfClp;
        if (ufClp <= 0m)
        {
            ufClp = PriceConversion.DefaultValorUfClp;
        }

        // Asignar los datos completos a la fila seleccionada
        selectedMapping.TargetCodigo = entry.Codigo;
        selectedMapping.TargetDescripcion = entry.Descripcion;
        // An empty target unit keeps the source row's unit.
        selectedMapping.TargetUnidad = string.IsNullOrWhiteSpace(entry.Unidad) ? selectedMapping.SourceUnidad : entry.Unidad;
        selectedMapping.TargetCategoria = entry.Categoria;
        // Same rule as the suggestion text: the CLP price when positive, else UF times the rate.
        selectedMapping.NuevoPrecioClp = entry.MatClp > 0m ? entry.MatClp : (entry.MatUf * ufClp);
        selectedMapping.TargetMatUf = entry.MatUf;
        selectedMapping.TargetMoClp = entry.MoClp;
        selectedMapping.TargetMoUf = entry.MoUf;
        selectedMapping.TargetProveedor = entry.Proveedor ?? "";

        // Suggestions built from cubicación rows carry this origin; anything else, including bank
        // entries, is marked Manual.
        if (entry.OrigenPrecio == "Cubicación")
        {
            selectedMapping.Status = FamilyMappingStatus.InCubicacion;
        }
        else
        {
            selectedMapping.Status = FamilyMappingStatus.Manual;
        }
        
        // Ocultar el popup y actualizar la celda en la grilla
        RowSearchPopup.IsOpen = false;
        // Writing the picked item into the box would raise OnRowSearchTextChanged and reopen the
        // popup; the flag makes that call return early.
        suppressRowSearch = true;
        RowSearchBox.Text = entry.Codigo + " · " + entry.Descripcion;
        suppressRowSearch = false;
        RowSearchStatus.Text = "";
        MappingGrid.Items.Refresh();
        UpdateCockpit();
    }

    private void LookupAndAssignCode(FamilyItemMapping mapping, string code)
    {
        var ufClp = session.ProjectInfo?.ValorUfClp ?? PriceConversion.DefaultValorUfClp;
        if (ufClp <= 0m)
        {
            ufClp = PriceConversion.DefaultValorUfClp;
        }

        // The typed code is kept whatever the lookup finds.
        mapping.TargetCodigo = code;

        // The cubicación is tried first, comparing trimmed codes ignoring case; the first match
        // supplies all target fields.
        var cubRow = session.Cubicacion.FirstOrDefault(c => string.Equals(c.Codigo?.Trim(), code.Trim(), StringComparison.OrdinalIgnoreCase));
        if (cubRow is not null)
        {
            // Match seguro dentro de la cubicación con copiado completo de costos
            mapping.TargetDescripcion = cubRow.Descripcion ?? "";
            mapping.TargetUnidad = string.IsNullOrWhiteSpace(cubRow.Unidad) ? mapping.SourceUnidad : cubRow.Unidad;
            mapping.TargetCategoria = cubRow.Categoria ?? "";
            mapping.NuevoPrecioClp = cubRow.PrecioUnitClp;
            mapping.TargetMatUf = cubRow.MatUf;
            mapping.TargetMoClp = cubRow.MoClp;
            mapping.TargetMoUf = cubRow.MoUf;
            mapping.TargetProveedor = "";
            mapping.Status = FamilyMappingStatus.InCubicacion;
            
            MappingGrid.Items.Refresh();
            UpdateCockpit();
            return;
        }

        PriceBankEntry? bankEntry = null;
        try
        {
            // Exact code lookup comes first. If it returns null, the first search hit whose code
            // equals the input ignoring case is used.
            bankEntry = priceBankStore.GetByCodigo(code) ?? priceBankStore.Search(code).FirstOrDefault(x => string.Equals(x.Codigo, code, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            // On a bank error the code stays, the row becomes NotFound and the reason appears in
            // the side status line.
            mapping.Status = FamilyMappingStatus.NotFound;
            RowSearchStatus.Text = "No se pudo consultar el banco de precios. El código quedó escrito, sin precio del banco.";
            MappingGrid.Items.Refresh();
            UpdateCockpit();
            return;
        }

        if (bankEntry is not null)
        {
            mapping.TargetDescripcion = bankEntry.Descripcion;
            mapping.TargetUnidad = string.IsNullOrWhiteSpace(bankEntry.Unidad) ? mapping.SourceUnidad : bankEntry.Unidad;
            mapping.TargetCategoria = bankEntry.Categoria;
            mapping.NuevoPrecioClp = bankEntry.MatClp > 0m ? bankEntry.MatClp : (bankEntry.MatUf * ufClp);
            mapping.TargetMatUf = bankEntry.MatUf;
            mapping.TargetMoClp = bankEntry.MoClp;
            mapping.TargetMoUf = bankEntry.MoUf;
            mapping.TargetProveedor = bankEntry.Proveedor ?? "";
            mapping.Status = FamilyMappingStatus.InBank;
        }
        else
        {
            // For an unknown code, the code becomes the description, the unit is the source's and
            // the new price equals the current one.
            mapping.TargetDescripcion = code;
            mapping.TargetUnidad = mapping.SourceUnidad;
            mapping.NuevoPrecioClp = mapping.PrecioActualClp;
            mapping.Status = FamilyMappingStatus.Manual;
        }

        MappingGrid.Items.Refresh();
        UpdateCockpit();
    }

    private void OnScopeOptionChanged(object sender, RoutedEventArgs e)
    {
        if (!isInitialized)
        {
            return;
        }

        UpdateCockpit();
    }

    private void UpdateCockpit()
    {
        // Called from the constructor and from handlers that may fire before the named controls
        // exist, so it returns while anything it touches is null.
        if (!isInitialized || batchService == null || session == null || CockpitPartidasText == null || CockpitUnidadesText == null || CockpitCostosText == null || CockpitDeltaText == null || ExecuteButton == null || CreateVariantButton == null)
        {
            return;
        }

        var includesCubicacion = ReplaceCubicacionCheck?.IsChecked ?? false;
        var includesApu = ReplaceApuCheck?.IsChecked ?? false;

        var preview = batchService.CalculatePreview(session, displayedMappings, includesCubicacion, includesApu);

        // Textos básicos
        CockpitPartidasText.Text = $"{preview.PartidasAfectadasCount} Partidas afectadas";

        // Units count only selected rows, summing their CantidadTotal.
        decimal totalUnits = displayedMappings.Where(m => m.IsSelected).Sum(m => m.CantidadTotal);
        CockpitUnidadesText.Text = $"{totalUnits:N1} Unidades totales";

        CockpitCostosText.Text = $"Costo Anterior: $ {preview.CostoTotalAnteriorClp:N0} ➔ Nuevo: $ {preview.CostoTotalNuevoClp:N0}";
        // Negative deltas already carry a minus from the number format, so only positive ones get
        // an explicit plus.
        var deltaSign = preview.DeltaTotalClp > 0 ? "+ " : "";
        CockpitDeltaText.Text = $"Variación: {deltaSign}$ {preview.DeltaTotalClp:N0} CLP ({preview.VariacionPorcentual:N1}%)";

        // Color dinámico de la variación
        if (preview.DeltaTotalClp < 0)
        {
            // A saving shows green, an increase amber and no change ink. Each brush is taken from
            // resources, with a fixed colour when the key is not found.
            CockpitDeltaText.Foreground = (TryFindResource("Brush.Green") as System.Windows.Media.Brush) ?? System.Windows.Media.Brushes.Green;
        }
        else if (preview.DeltaTotalClp > 0)
        {
            CockpitDeltaText.Foreground = (TryFindResource("Brush.Amber") as System.Windows.Media.Brush) ?? System.Windows.Media.Brushes.Goldenrod;
        }
        else
        {
            CockpitDeltaText.Foreground = (TryFindResource("Brush.Ink") as System.Windows.Media.Brush) ?? System.Windows.Media.Brushes.Black;
        }

        // Habilitar o no el botón de ejecución
        var selectedWithTarget = displayedMappings.Count(m => m.IsSelected &&
            (!string.IsNullOrWhiteSpace(m.TargetCodigo) || !string.IsNullOrWhiteSpace(m.TargetDescripcion)));

        // Execution needs at least one selected row with a target code or description and at least
        // one scope box checked; the variant button follows the same rule.
        ExecuteButton.IsEnabled = selectedWithTarget > 0 && (includesCubicacion || includesApu);
        CreateVariantButton.IsEnabled = ExecuteButton.IsEnabled;
    }

    private void OnSavePresetClick(object sender, RoutedEventArgs e)
    {
        var input = WpfDialogService.PromptText(
            "Guardar Perfil de Conversión",
            "Nombre del perfil (ej: Bticino Magic a Sinthesi)",
            currentPreset?.Name ?? "Mi Regla Personalizada");

        if (string.IsNullOrWhiteSpace(input))
        {
            return;
        }

        var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Overrides come from every displayed row with a target code, selected or not. They are
        // keyed by source code ignoring case, so a later duplicate source wins.
        foreach (var m in displayedMappings.Where(m => !string.IsNullOrWhiteSpace(m.TargetCodigo)))
        {
            overrides[m.SourceCodigo] = m.TargetCodigo;
        }

        var newPreset = new FamilyConversionPreset
        {
            Name = input.Trim(),
            Description = "Regla personalizada: " + (SourcePrefixBox.Text + " ➔ " + TargetPrefixBox.Text),
            SourcePrefix = SourcePrefixBox.Text?.Trim() ?? "",
            TargetPrefix = TargetPrefixBox.Text?.Trim() ?? "",
            ItemOverrides = overrides,
            IsFactory = false
        };

        presetStore.SavePreset(newPreset);
        // Reloading selects the first preset, which rescans and remaps. The new preset is then
        // found by Id and selected, which rescans and remaps again with its own prefixes and
        // overrides.
        LoadPresets();
        
        var saved = ((IReadOnlyList<FamilyConversionPreset>)PresetComboBox.ItemsSource).FirstOrDefault(p => string.Equals(p.Id, newPreset.Id, StringComparison.OrdinalIgnoreCase));
        if (saved is not null)
        {
            PresetComboBox.SelectedItem = saved;
        }

        WpfDialogService.Info("Perfil Guardado", $"El perfil «{input}» fue guardado exitosamente.");
    }

    private void OnDeletePresetClick(object sender, RoutedEventArgs e)
    {
        // Only user presets can be deleted; after deletion the list reloads and the first preset
        // is selected.
        if (currentPreset == null || currentPreset.IsFactory)
        {
            return;
        }

        if (WpfDialogService.Confirm("Eliminar Perfil", $"¿Desea eliminar el perfil «{currentPreset.Name}»?", true))
        {
            presetStore.DeletePreset(currentPreset.Id);
            LoadPresets();
        }
    }

    private void OnExecuteClick(object sender, RoutedEventArgs e)
    {
        bool includesCubicacion = ReplaceCubicacionCheck.IsChecked == true;
        bool includesApu = ReplaceApuCheck.IsChecked == true;

        // The service receives the undo service's PushUndoPoint as a callback, plus the grid's
        // mapping instances and the scope flags.
        this.Result = batchService.ExecuteReplacement(session, (s, desc) => undo.PushUndoPoint(s, desc), displayedMappings, includesCubicacion, includesApu);
        
        // Setting DialogResult ends the modal loop, which is what lets Execute return Result.
        this.DialogResult = true;
        Close();
    }

    private void OnCreateVariantClick(object sender, RoutedEventArgs e)
    {
        // Trim('/') drops slashes at both ends of the target prefix; for example, "/SIN/" gives
        // "Variante SIN".
        var defaultName = !string.IsNullOrWhiteSpace(TargetPrefixBox.Text)
            ? "Variante " + TargetPrefixBox.Text.Trim('/')
            : "Variante Ingeniería de Valor";

        var input = WpfDialogService.PromptText(
            "Crear Oferta Variante / Alternativa",
            "Nombre para la nueva versión variante:",
            defaultName);

        if (string.IsNullOrWhiteSpace(input))
        {
            return;
        }

        // 1. Asegurar que exista al menos una Versión Base registrada si es la primera vez que se usa el módulo de ofertas
        if (session.Versiones.Count == 0)
        {
            // On first use, the project is stored as base version V1 before any replacement runs.
            var baseSnap = BudgetVersionData.FromProjectFileData(session.CreateSnapshot());
            var baseVer = new BudgetVersionRow
            {
                Codigo = "V1",
                Nombre = "Presupuesto Base Original",
                Estado = "Base",
                CreadoPor = session.ProjectInfo.UsuarioNombre,
                FechaCreacion = AppClock.Now,
                FechaModificacion = AppClock.Now,
                Snapshot = baseSnap
            };
            session.Versiones.Add(baseVer);
        }

        // 2. Ejecutar el reemplazo masivo en estado vivo
        bool includesCubicacion = ReplaceCubicacionCheck.IsChecked == true;
        bool includesApu = ReplaceApuCheck.IsChecked == true;

        // The replacement goes through the same undo callback as in OnExecuteClick.
        this.Result = batchService.ExecuteReplacement(session, (s, desc) => undo.PushUndoPoint(s, desc), displayedMappings, includesCubicacion, includesApu);

        // 3. Capturar instantánea del proyecto resultante y registrar como nueva versión variante
        int nextIndex = session.Versiones.Count + 1;
        // The next code is the count plus one, taken before adding, so on first use V1 is the base
        // and the variant becomes V2. This snapshot is taken after the replacement.
        var snapshot = BudgetVersionData.FromProjectFileData(session.CreateSnapshot());

        var variantVer = new BudgetVersionRow
        {
            Codigo = $"V{nextIndex}",
            Nombre = input.Trim(),
            Estado = "Variante",
            CreadoPor = session.ProjectInfo.UsuarioNombre,
            FechaCreacion = AppClock.Now,
            FechaModificacion = AppClock.Now,
            Snapshot = snapshot
        };

        session.Versiones.Add(variantVer);
        // The variant becomes the active version, and the versions scope is marked dirty.
        session.ActiveVersionId = variantVer.Id;
        session.MarkDirty(ProjectDirtyScope.Versiones);

        // 4. Informar y concluir
        WpfDialogService.Info(
            "Oferta Variante Creada",
            $"Se creó la versión «{variantVer.Codigo} — {variantVer.Nombre}» con {Result.ItemsReemplazados} materiales actualizados.\n" +
            "Puede alternar entre la oferta base y esta variante en el módulo Versiones.");

        this.DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // Cancel leaves Result unset by this dialog, so Execute returns null.
        this.DialogResult = false;
        Close();
    }
}
