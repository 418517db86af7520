/*
 * Lets the user pick cubicación materials, assign each a replacement material, preview the cost
 * effect and apply the swap in bulk, optionally saving the result as a new budget version.
 * Initialize must run first: it stores the session, price bank and undo service and chooses the
 * batch and preset services, and until it runs most handlers return early. The filter, view mode
 * and auto-map actions fill and change the shared displayedMappings collection through the batch
 * service. The selected card and the row search popup set one mapping's target. Every change then
 * funnels into UpdateCockpit, and execution hands the collection back to the service before
 * raising Applied and CloseRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion
{
    public partial class CubicacionFamilyReplaceDrawerControl : UserControl
    {
        /// <summary>
        /// Raised after a replacement runs, with the service's result; it is always raised just
        /// before CloseRequested.
        /// </summary>
        public event EventHandler<FamilyBatchReplaceResult>? Applied;
        /// <summary>
        /// Raised by Escape, Close, Cancel and after a successful apply or variant creation; the
        /// host is expected to dismiss the drawer.
        /// </summary>
        public event EventHandler? CloseRequested;

        /// <summary>True cuando el modo de vista activo es por Partida; "Ir a Partida" emite <see cref="PartidaSelected"/>.</summary>
        public bool GroupByPartida => ViewModePartidasRadio?.IsChecked != false;

        /// <summary>
        /// These three stay null until Initialize; the handlers test them before use.
        /// </summary>
        private BudgetProjectSession? session;
        private IPriceBankStore? priceBankStore;
        private WpfUndoService? undo;

        /// <summary>
        /// Assigned in Initialize, falling back to default implementations when the caller passes
        /// none; the null-forgiving initializer only silences the compiler before then.
        /// </summary>
        private IFamilyBatchReplaceService batchService = null!;
        private IFamilyConversionPresetStore presetStore = null!;

        /// <summary>
        /// The one list every card, badge and cockpit figure reads; it is cleared and refilled in
        /// place so the ListBox bound in the constructor stays current.
        /// </summary>
        private ObservableCollection<FamilyItemMapping> displayedMappings = new ObservableCollection<FamilyItemMapping>();
        /// <summary>
        /// Row targeted by the inspector search; null when no card is selected, which makes the
        /// search and suggestion handlers return early.
        /// </summary>
        private FamilyItemMapping? selectedMapping;
        /// <summary>
        /// Guards handlers that WPF can fire while the XAML is still loading (checkbox and radio
        /// Checked events) from scanning or recomputing before Initialize has supplied a session.
        /// </summary>
        private bool isInitialized = false;
        /// <summary>
        /// Set only while the handler writes the chosen suggestion into RowSearchBox, so that write
        /// does not start a new search.
        /// </summary>
        private bool suppressRowSearch;

        /// <summary>Raised when the inspector's "Ir a Partida" header is clicked; carries the selected mapping's PartidaId.</summary>
        public event EventHandler<string>? PartidaSelected;

        /// <summary>
        /// Binding ItemsSource once to the observable collection means later Clear/Add calls update
        /// the cards with no rebinding.
        /// </summary>
        public CubicacionFamilyReplaceDrawerControl()
        {
            InitializeComponent();
            CardsListBox.ItemsSource = displayedMappings;
        }

        /// <summary>
        /// Scanning before UpdateCockpit matters: the cockpit is computed from displayedMappings,
        /// which is empty until the scan fills it.
        /// </summary>
        public void Initialize(BudgetProjectSession projSession, IPriceBankStore pbStore, WpfUndoService undoService, IFamilyBatchReplaceService? batchSvc = null, IFamilyConversionPresetStore? pStore = null)
        {
            session = projSession;
            priceBankStore = pbStore;
            undo = undoService;
            batchService = batchSvc ?? new FamilyBatchReplaceService();
            presetStore = pStore ?? new FamilyConversionPresetStore();

            isInitialized = true;

            ScanAndDisplayItems();
            UpdateCockpit();
        }

        /// <summary>
        /// Escape-key handler for the modal: closes the dialog on Escape, unless the row
        /// search popup is open (in which case Escape only closes the popup).
        /// </summary>
        private void OnDrawerPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Handled in the preview (tunnelling) phase so the drawer sees Escape before the
            // focused child does.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // An open popup takes Escape first; marking the event handled keeps the same key
                // press from closing the whole drawer.
                if (RowSearchPopup.IsOpen)
                {
                    RowSearchPopup.IsOpen = false;
                    e.Handled = true;
                    return;
                }

                CloseRequested?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>This drawer only applies on "Aplicar", so canceling just dismisses it.</summary>
        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The scan reads GroupByPartida, so switching modes needs a fresh scan; before Initialize
        /// there is no session to scan.
        /// </summary>
        private void OnViewModeChanged(object sender, RoutedEventArgs e)
        {
            if (!isInitialized) return;
            ScanAndDisplayItems();
        }

        /// <summary>
        /// Deep-links from a card's "Ir a Partida" header into the Cubicación module by raising
        /// <see cref="PartidaSelected"/> with the card's PartidaId.
        /// </summary>
        private void OnGoToPartidaClick(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the card's mapping; a card without a PartidaId raises
            // nothing.
            if (sender is FrameworkElement fe && fe.DataContext is FamilyItemMapping m && !string.IsNullOrWhiteSpace(m.PartidaId))
            {
                PartidaSelected?.Invoke(this, m.PartidaId);
            }
        }

        /// <summary>
        /// Checkbox clicks change IsSelected, which the cockpit totals read.
        /// </summary>
        private void OnCardCheckClicked(object sender, RoutedEventArgs e)
        {
            UpdateCockpit();
        }

        private void OnCardSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared or non-mapping selection falls to the else branch and resets the inspector
            // to its placeholder.
            if (CardsListBox.SelectedItem is FamilyItemMapping mapping)
            {
                selectedMapping = mapping;

                // Example: PartidaCodigo "3.1", SourceCodigo "M-10", description "Ladrillo" shows
                // "[3.1] M-10 (Ladrillo)"; with no PartidaCodigo the bracket prefix is left out.
                string prefix = !string.IsNullOrWhiteSpace(mapping.PartidaCodigo) ? $"[{mapping.PartidaCodigo}] " : "";
                SelectedRowInfoText.Text = $"{prefix}{mapping.SourceCodigo} ({mapping.SourceDescripcion})";

                // The search box and popup are reset so suggestions for the previous row do not
                // stay on screen for the new one.
                RowSearchBox.Text = "";
                RowSearchPopup.IsOpen = false;

                // Selecting a row also drives the primary view: focus its parent Partida in the cubicación.
                if (!string.IsNullOrWhiteSpace(mapping.PartidaId))
                {
                    PartidaSelected?.Invoke(this, mapping.PartidaId);
                }
            }
            else
            {
                selectedMapping = null;
                SelectedRowInfoText.Text = "(Seleccione una fila en la lista)";
            }
        }

        private void OnClearFilterClick(object sender, RoutedEventArgs e)
        {
            FilterBox.Text = "";
            ScanAndDisplayItems();
        }

        /// <summary>
        /// A non-null pattern overrides the filter box; otherwise the trimmed filter text is used,
        /// and an empty query is passed on to the service as is.
        /// </summary>
        private void ScanAndDisplayItems(string? pattern = null)
        {
            if (session == null || batchService == null) return;

            string query = pattern ?? FilterBox.Text?.Trim() ?? string.Empty;
            // GroupByPartida decides how the service groups the matches; the result replaces the
            // whole collection.
            var found = batchService.ScanMatchingMaterials(session, query, null, false, GroupByPartida);

            displayedMappings.Clear();
            foreach (var m in found)
            {
                // Each mapping is subscribed so edits made inside a card, such as toggling
                // IsSelected, refresh the cockpit.
                m.PropertyChanged += OnMappingPropertyChanged;
                displayedMappings.Add(m);
            }

            // Distinct source codes ignoring case; rows "A", "a" and "B" give 3 in the Partidas
            // badge and 2 in the Consolidado badge.
            int consolidadoCount = displayedMappings.Select(m => m.SourceCodigo)
                .Where(c => !string.IsNullOrEmpty(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();

            if (PartidasCountBadge != null) PartidasCountBadge.Text = $"{displayedMappings.Count}";
            if (ConsolidadoCountBadge != null) ConsolidadoCountBadge.Text = $"{consolidadoCount}";

            EmptyStatePanel.Visibility = displayedMappings.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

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

        private void OnFilterKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                ScanAndDisplayItems();
            }
        }

        /// <summary>
        /// Empty or blank prefix boxes pass empty strings to the service instead of null.
        /// </summary>
        private void OnAutoMapClick(object sender, RoutedEventArgs e)
        {
            string src = SourcePrefixBox.Text?.Trim() ?? string.Empty;
            string tgt = TargetPrefixBox.Text?.Trim() ?? string.Empty;
            ApplyAutoMapping(src, tgt);
        }

        private void ApplyAutoMapping(string srcPrefix, string tgtPrefix, IReadOnlyDictionary<string, string>? overrides = null)
        {
            // Nothing to map without rows, a session, the service and the price bank.
            if (displayedMappings.Count == 0 || session == null || batchService == null || priceBankStore == null) return;

            // The project's UF value in CLP converts UF prices; 39000 is the fallback used only
            // when the project provides none.
            decimal valorUf = session.ProjectInfo?.ValorUfClp ?? 39000.0m;

            batchService.AutoMapWithPriceBank(
                displayedMappings,
                srcPrefix,
                tgtPrefix,
                priceBankStore,
                valorUf,
                overrides,
                session);

            // Refresh makes the list re-read every card's bindings after the service has run.
            CardsListBox.Items.Refresh();
            UpdateCockpit();
        }

        private void OnSelectAllClick(object sender, RoutedEventArgs e)
        {
            // Bulk toggles are followed by a refresh so every card shows the new check state.
            foreach (var m in displayedMappings) m.IsSelected = true;
            CardsListBox.Items.Refresh();
            UpdateCockpit();
        }

        private void OnDeselectAllClick(object sender, RoutedEventArgs e)
        {
            foreach (var m in displayedMappings) m.IsSelected = false;
            CardsListBox.Items.Refresh();
            UpdateCockpit();
        }

        /// <summary>
        /// "Incluir Banco de Precios" toggled: re-run the inspector search with the query already typed so the
        /// suggestion list reflects the new scope. Does nothing while the control is not yet initialized.
        /// </summary>
        private void OnIncludePriceBankCheckChanged(object sender, RoutedEventArgs e)
        {
            if (!isInitialized) return;
            OnRowSearchTextChanged(RowSearchBox, null);
        }

        private void OnRowSearchPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            MileTo.Wpf.Infrastructure.SuggestionListKeyboard.Handle(e, RowSearchSuggestionsList, RowSearchPopup);
        }

        /// <summary>
        /// Searches the project's existing cubicación materials (all of them when the query is empty) and, only
        /// when the "Incluir Banco de Precios" checkbox is ticked AND the query is non-empty, the price bank for a
        /// material to use as the conversion target of the selected row.
        /// </summary>
        private void OnRowSearchTextChanged(object sender, TextChangedEventArgs? e)
        {
            // Runs only with an initialized control, a selected row and a session, and not while
            // the handler writes back the chosen suggestion.
            if (suppressRowSearch || !isInitialized || selectedMapping == null || session == null) return;

            string query = RowSearchBox.Text?.Trim() ?? "";
            // An empty query lists all materials and keeps the price bank out, since the bank is
            // searched only with text.
            bool listAll = query.Length == 0;

            var items = new List<FamilyRowSuggestionItem>();

            // DISTINCT: one suggestion per material code (the cubicación can list the same code in several
            // partidas, each with its own variant of the price — we just want the catalog's single entry).
            var seenCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Matches code or description case-insensitively, drops rows with neither, and keeps
            // the first row for each key (code, or trimmed description when the code is blank),
            // capped at 30.
            var cubicacionMatches = session.Cubicacion
                .Where(c => listAll || (c.Codigo?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
                            (c.Descripcion?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))
                .Where(c => !string.IsNullOrWhiteSpace(c.Codigo) || !string.IsNullOrWhiteSpace(c.Descripcion))
                .GroupBy(c => string.IsNullOrWhiteSpace(c.Codigo) ? c.Descripcion.Trim() : c.Codigo.Trim(),
                         StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .Take(30);

            foreach (var c in cubicacionMatches)
            {
                string codigo = c.Codigo ?? "";
                // Remembered so the price bank does not offer a code the cubicación already
                // listed.
                seenCodes.Add(codigo);

                // Wrapping the cubicación row as a PriceBankEntry lets selection treat both
                // sources alike; OrigenPrecio "Cubicación" is what OnRowSuggestionSelected checks
                // to set the InCubicacion status.
                var entry = new PriceBankEntry
                {
                    Codigo = codigo,
                    Descripcion = c.Descripcion ?? "",
                    Unidad = c.Unidad ?? "",
                    Categoria = c.Categoria ?? "",
                    MatUf = c.MatUf,
                    MoUf = c.MoUf,
                    MonedaPrecio = "CLP",
                    OrigenPrecio = "Cubicación",
                    ProyectoOrigen = session.ProjectInfo?.Nombre ?? "",
                    MatClp = c.PrecioUnitClp,
                    MoClp = c.MoClp,
                };

                items.Add(new FamilyRowSuggestionItem(
                    codigo,
                    c.Descripcion ?? "",
                    $"$ {c.PrecioUnitClp:N0} / {c.Unidad} (Cubicación)",
                    entry));
            }

            string? priceBankError = null;
            // The bank is queried only for a non-empty query with the checkbox ticked and a store
            // present.
            if (!listAll && IncludePriceBankCheck?.IsChecked == true && priceBankStore != null)
            {
                try
                {
                    decimal valorUf = session.ProjectInfo?.ValorUfClp ?? 39000.0m;
                    // A zero or negative project value is replaced by the same fallback so the
                    // UF-to-CLP conversion below never multiplies by a non-positive rate.
                    if (valorUf <= 0) valorUf = 39000.0m;

                    foreach (var bankEntry in priceBankStore.Search(query))
                    {
                        if (seenCodes.Contains(bankEntry.Codigo)) continue;
                        seenCodes.Add(bankEntry.Codigo);

                        // A positive CLP price wins; otherwise the UF price is converted, e.g.
                        // MatUf 0.5 at 40000 gives $ 20.000.
                        decimal precioClp = bankEntry.MatClp > 0 ? bankEntry.MatClp : bankEntry.MatUf * valorUf;
                        items.Add(new FamilyRowSuggestionItem(
                            bankEntry.Codigo,
                            bankEntry.Descripcion,
                            $"$ {precioClp:N0} / {bankEntry.Unidad} (Banco)",
                            bankEntry));

                        // Stops adding bank entries once the combined list reaches 30 items.
                        if (items.Count >= 30) break;
                    }
                }
                catch
                {
                    // Any exception from the bank search is turned into a status message; the
                    // suggestions gathered before it are still shown.
                    priceBankError = "No se pudo consultar el banco de precios.";
                }
            }

            // An error message wins over "Sin coincidencias."; the popup opens only when there is
            // something to pick.
            RowSearchStatus.Text = priceBankError ?? (items.Count == 0 ? "Sin coincidencias." : "");
            RowSearchSuggestionsList.ItemsSource = items;
            RowSearchPopup.IsOpen = items.Count > 0;
        }

        /// <summary>
        /// Applies the chosen catalog row (cubicación-known material OR price-bank entry) to the selected row's
        /// target fields: code, description, unit, category, material and labour prices and supplier.
        /// </summary>
        private void OnRowSuggestionSelected(object sender, SelectionChangedEventArgs e)
        {
            if (selectedMapping == null || session == null) return;
            if (!(RowSearchSuggestionsList.SelectedItem is FamilyRowSuggestionItem item)) return;

            var entry = item.Entry;
            decimal valorUf = session.ProjectInfo?.ValorUfClp ?? 39000.0m;
            if (valorUf <= 0) valorUf = 39000.0m;

            // Every target field is overwritten from the entry, so values from an earlier choice
            // do not carry over.
            selectedMapping.TargetCodigo = entry.Codigo;
            selectedMapping.TargetDescripcion = entry.Descripcion;
            // A blank unit on the entry keeps the source row's own unit.
            selectedMapping.TargetUnidad = !string.IsNullOrWhiteSpace(entry.Unidad) ? entry.Unidad : selectedMapping.SourceUnidad;
            selectedMapping.TargetCategoria = entry.Categoria;
            // Same price rule as the suggestion label: CLP price when positive, else UF times the
            // project rate (fallback 39000 when not positive).
            selectedMapping.NuevoPrecioClp = entry.MatClp > 0 ? entry.MatClp : entry.MatUf * valorUf;
            selectedMapping.TargetMatUf = entry.MatUf;
            selectedMapping.TargetMoClp = entry.MoClp;
            selectedMapping.TargetMoUf = entry.MoUf;
            selectedMapping.TargetProveedor = entry.Proveedor ?? "";
            selectedMapping.Status = entry.OrigenPrecio == "Cubicación"
                ? FamilyMappingStatus.InCubicacion
                : FamilyMappingStatus.InBank;

            RowSearchPopup.IsOpen = false;
            // The flag makes the TextChanged handler return at once while the box shows "code ·
            // description", so the popup stays closed.
            suppressRowSearch = true;
            RowSearchBox.Text = $"{entry.Codigo} · {entry.Descripcion}";
            suppressRowSearch = false;
            RowSearchStatus.Text = "";

            CardsListBox.Items.Refresh();
            UpdateCockpit();
        }

        private void OnScopeOptionChanged(object sender, RoutedEventArgs e)
        {
            if (!isInitialized) return;
            UpdateCockpit();
        }

        private void UpdateCockpit()
        {
            // Named elements can be null while the XAML is still being built and handlers fire
            // early; the cockpit waits until all exist.
            if (!isInitialized || batchService == null || session == null ||
                CockpitPartidasCountText == null || CockpitUnidadesText == null || CockpitDeltaText == null ||
                CockpitPorcentualText == null || ExecuteButton == null || CreateVariantButton == null)
            {
                return;
            }

            bool scopeCub = ReplaceCubicacionCheck?.IsChecked ?? false;
            bool scopeApu = ReplaceApuCheck?.IsChecked ?? false;

            // The service works out the cost delta and percentage for the chosen scopes; the
            // counts below are derived locally from the selection.
            var preview = batchService.CalculatePreview(session, displayedMappings, scopeCub, scopeApu);

            // "Partidas afectadas" y "Unidades a reemplazar" cuentan solo lo SELECCIONADO para aplicar
            int totalPartidasDistintas = displayedMappings
                .Select(m => m.PartidaId)
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();

            // Selected rows of the same Partida count once, case-insensitive; empty PartidaIds are
            // ignored.
            int selectedPartidasDistintas = displayedMappings
                .Where(m => m.IsSelected)
                .Select(m => m.PartidaId)
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();

            decimal selectedUnidadesTotal = displayedMappings
                .Where(m => m.IsSelected)
                .Sum(m => m.CantidadTotal);

            // Delta total
            string deltaSign = preview.DeltaTotalClp > 0 ? "+$ " : preview.DeltaTotalClp < 0 ? "-$ " : "$ ";
            // The sign goes in the prefix and the absolute value is formatted, so -125000 shows
            // "-$ 125.000" in a culture using dots as group separators.
            CockpitDeltaText.Text = $"{deltaSign}{Math.Abs(preview.DeltaTotalClp):N0}";
            // Only non-negative values get an explicit "+"; negatives bring their own minus, e.g.
            // 2.34 shows "+2.3% costo".
            CockpitPorcentualText.Text = $"{(preview.VariacionPorcentual >= 0 ? "+" : "")}{preview.VariacionPorcentual:N1}% costo";

            // Each sign of the delta (negative, positive, zero) gets its own text colour.
            if (preview.DeltaTotalClp < 0)
            {
                CockpitDeltaText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x15, 0x80, 0x3D));
            }
            else if (preview.DeltaTotalClp > 0)
            {
                CockpitDeltaText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB4, 0x53, 0x09));
            }
            else
            {
                CockpitDeltaText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0F, 0x17, 0x2A));
            }

            // Coverage by Partida: 3 of 4 distinct Partidas selected shows "3 / 4" and "75%
            // cubierto".
            if (totalPartidasDistintas > 0)
            {
                CockpitPartidasCountText.Text = $"{selectedPartidasDistintas} / {totalPartidasDistintas}";
                decimal cov = ((decimal)selectedPartidasDistintas / totalPartidasDistintas) * 100m;
                CockpitPartidasSubText.Text = $"{cov:N0}% cubierto";
            }
            else
            {
                // When no row carries a PartidaId, coverage falls back to row counts, with 0% for
                // an empty list to avoid dividing by zero.
                int selectedCount = displayedMappings.Count(m => m.IsSelected);
                CockpitPartidasCountText.Text = $"{selectedCount} / {displayedMappings.Count}";
                decimal cov = displayedMappings.Count > 0 ? ((decimal)selectedCount / displayedMappings.Count) * 100m : 0m;
                CockpitPartidasSubText.Text = $"{cov:N0}% cubierto";
            }

            CockpitUnidadesText.Text = $"{selectedUnidadesTotal:N0}";

            // A row counts as ready only if it is selected and has a target code or description;
            // both action buttons also need at least one scope ticked.
            int validRows = displayedMappings.Count(m => m.IsSelected && (!string.IsNullOrWhiteSpace(m.TargetCodigo) || !string.IsNullOrWhiteSpace(m.TargetDescripcion)));
            ExecuteButton.IsEnabled = validRows > 0 && (scopeCub || scopeApu);
            CreateVariantButton.IsEnabled = ExecuteButton.IsEnabled;
        }

        private void OnExecuteClick(object sender, RoutedEventArgs e)
        {
            if (session == null || batchService == null || undo == null) return;

            bool scopeCub = ReplaceCubicacionCheck.IsChecked == true;
            bool scopeApu = ReplaceApuCheck.IsChecked == true;

            // The service is handed an undo callback rather than the undo service itself.
            var result = batchService.ExecuteReplacement(
                session,
                (s, desc) => undo.PushUndoPoint(s, desc),
                displayedMappings,
                scopeCub,
                scopeApu);

            Applied?.Invoke(this, result);
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OnCreateVariantClick(object sender, RoutedEventArgs e)
        {
            if (session == null || batchService == null || undo == null) return;

            // Trim('/') strips only leading and trailing slashes, so a target prefix "HG/"
            // suggests "Variante HG".
            string defaultName = !string.IsNullOrWhiteSpace(TargetPrefixBox.Text)
                ? $"Variante {TargetPrefixBox.Text.Trim('/')}"
                : "Variante Ingeniería de Valor";

            string variantName = WpfDialogService.PromptText(
                "Crear Oferta Variante / Alternativa",
                "Nombre para la nueva versión variante:",
                defaultName);

            // A blank or missing name aborts before anything in the session changes.
            if (string.IsNullOrWhiteSpace(variantName)) return;

            // 1. Ensure V1 Base snapshot exists if this is the project's first variant
            if (session.Versiones.Count == 0)
            {
                // Taken before the replacement runs, so V1 keeps the budget as it was before the
                // swap.
                var baseData = BudgetVersionData.FromProjectFileData(session.CreateSnapshot());
                var baseVersion = new BudgetVersionRow()
                {
                    Codigo = "V1",
                    Nombre = "Presupuesto Base Original",
                    Estado = "Base",
                    CreadoPor = session.ProjectInfo.UsuarioNombre,
                    FechaCreacion = AppClock.Now,
                    FechaModificacion = AppClock.Now,
                    Snapshot = baseData
                };
                session.Versiones.Add(baseVersion);
            }

            // 2. Execute substitution
            bool scopeCub = ReplaceCubicacionCheck.IsChecked == true;
            bool scopeApu = ReplaceApuCheck.IsChecked == true;

            // Runs after the optional V1 snapshot and before the variant snapshot, so only the
            // variant holds the replaced materials.
            var result = batchService.ExecuteReplacement(
                session,
                (s, desc) => undo.PushUndoPoint(s, desc),
                displayedMappings,
                scopeCub,
                scopeApu);

            // 3. Create Version snapshot
            int nextVCode = session.Versiones.Count + 1;
            var versionData = BudgetVersionData.FromProjectFileData(session.CreateSnapshot());
            var variantVersion = new BudgetVersionRow()
            {
                Codigo = $"V{nextVCode}",
                Nombre = variantName.Trim(),
                Estado = "Variante",
                CreadoPor = session.ProjectInfo.UsuarioNombre,
                FechaCreacion = AppClock.Now,
                FechaModificacion = AppClock.Now,
                Snapshot = versionData
            };

            session.Versiones.Add(variantVersion);
            // The new variant becomes the active version, and the versions scope is marked dirty
            // so the change gets saved.
            session.ActiveVersionId = variantVersion.Id;
            session.MarkDirty(ProjectDirtyScope.Versiones);

            // 4. Notify user & close
            WpfDialogService.Info("Oferta Variante Creada", $"Se creó la versión «{variantVersion.Codigo} — {variantVersion.Nombre}» con {result.ItemsReemplazados} materiales actualizados.\nPuede alternar entre la oferta base y esta variante en el módulo Versiones.");
            Applied?.Invoke(this, result);
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
