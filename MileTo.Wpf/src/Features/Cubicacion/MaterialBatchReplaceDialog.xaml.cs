/*
 * Lets the user pick a material already used in the session's cubicación, choose a replacement
 * from a type-ahead search over the cubicación and, optionally, the price bank, preview the
 * affected lines, and then apply the swap. The constructor loads the used materials and selects
 * the first one, which triggers the first preview. Every later change of source, target or options
 * goes through RefreshPreview, which asks the batch service for a preview and updates the summary
 * and the Execute button. Execution hands the service an undo callback, stores its result and
 * closes with DialogResult true, which the static Execute helper turns into its return value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion
{
    public partial class MaterialBatchReplaceDialog : Window
    {
        private readonly BudgetProjectSession session;
        private readonly IPriceBankStore priceBankStore;
        private readonly WpfUndoService undo;
        /// <summary>
        /// Created here rather than passed in; both preview and execution call this same instance.
        /// </summary>
        private readonly IMaterialBatchReplaceService batchService;
        
        /// <summary>
        /// Holds the materials found in the session when the dialog opened and is not reloaded
        /// later, so the source list shows the state at construction.
        /// </summary>
        private readonly List<MaterialRow> usedMaterials;
        /// <summary>
        /// The current source and target picks; both must be non-null before a preview is built or
        /// the replacement runs.
        /// </summary>
        private MaterialRow? selectedSourceMaterial;
        private MaterialRow? selectedTargetMaterial;
        /// <summary>
        /// Stays false until the source combo has its items, so selection and option events raised
        /// while the window is still being built are ignored.
        /// </summary>
        private bool isInitialized = false;
        /// <summary>
        /// Set only while the search box text is written in code after a pick, so that write does
        /// not start a new search.
        /// </summary>
        private bool suppressTargetSearch;

        /// <summary>
        /// Filled only by a successful execution; stays null on cancel or when the window is closed
        /// any other way.
        /// </summary>
        public MaterialBatchReplaceResult? Result { get; private set; }

        public MaterialBatchReplaceDialog(BudgetProjectSession session, IPriceBankStore priceBankStore, WpfUndoService undo)
        {
            this.session = session;
            this.priceBankStore = priceBankStore;
            this.undo = undo;
            this.batchService = new MaterialBatchReplaceService();

            InitializeComponent();

            usedMaterials = batchService.GetUsedMaterials(session).ToList();
            // Materials without a code are shown by description alone, e.g. code "" with "Cemento"
            // gives "Cemento", while "C-01" gives "C-01 · Cemento".
            var comboItems = usedMaterials.Select(m => new MaterialComboItem(m, 
                string.IsNullOrWhiteSpace(m.Codigo) ? m.Descripcion : $"{m.Codigo} · {m.Descripcion}")).ToList();
            SourceMaterialCombo.ItemsSource = comboItems;
            // The flag is raised before the first selection so that setting SelectedIndex below
            // reaches the selection handler, which fills the details and the preview.
            isInitialized = true;

            if (comboItems.Count > 0)
            {
                SourceMaterialCombo.SelectedIndex = 0;
            }
            else
            {
                // With nothing to select no selection event fires, so the preview is reset to its
                // empty state directly.
                RefreshPreview();
            }
        }

        private void OnSourceMaterialSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!isInitialized) return;
            if (SourceMaterialCombo.SelectedItem is MaterialComboItem item)
            {
                selectedSourceMaterial = item.Material;
                SourceDetailsText.Text = $"Precio actual: $ {selectedSourceMaterial.MatClp:N0} CLP ({selectedSourceMaterial.Unidad})";
                RefreshPreview();
            }
        }

        private void OnTargetIncludeBankCheckChanged(object sender, RoutedEventArgs e)
        {
            if (!isInitialized) return;
            // Re-runs the search with the current text so the suggestion list adds or drops price
            // bank entries at once.
            OnTargetSearchTextChanged(TargetMaterialSearchBox, null!);
        }

        private void OnTargetSearchPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keyboard movement through the suggestion list and popup is handed to a shared
            // helper.
            SuggestionListKeyboard.Handle(e, TargetSuggestionsList, TargetSearchPopup);
        }

        private void OnTargetSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            if (suppressTargetSearch || !isInitialized)
            {
                return;
            }

            string query = TargetMaterialSearchBox.Text?.Trim() ?? "";

            // Any edit that makes the text differ from the chosen target's display drops that
            // target, clears its details and refreshes the preview, which disables execution.
            if (selectedTargetMaterial != null)
            {
                string expectedDisplay = $"{selectedTargetMaterial.Codigo} · {selectedTargetMaterial.Descripcion}";
                if (!string.Equals(query, expectedDisplay, StringComparison.OrdinalIgnoreCase))
                {
                    selectedTargetMaterial = null;
                    TargetDetailsText.Text = "";
                    RefreshPreview();
                }
            }

            var suggestions = new List<TargetSuggestionItem>();
            var seenCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // An empty query lists cubicación materials without filtering; the price bank is
            // searched only for a non-empty query.
            bool listAll = query.Length == 0;

            // Source 1: Materiales ya cubicados en la cubicación actual
            var cubicMatches = session.Cubicacion
                .Where(c => !string.IsNullOrWhiteSpace(c.Codigo) || !string.IsNullOrWhiteSpace(c.Descripcion))
                .Where(c => listAll || ((c.Codigo?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
                             || (c.Descripcion?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)))
                .GroupBy(c => !string.IsNullOrWhiteSpace(c.Codigo) ? c.Codigo.Trim() : c.Descripcion.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .Take(30)
                .ToList();

            // Matches were grouped case-insensitively by trimmed code, or by description when
            // there is no code, keeping the first row of each group and at most 30 groups; e.g.
            // rows "c-01" and "C-01 " become one suggestion.
            foreach (var cm in cubicMatches)
            {
                string code = cm.Codigo ?? "";
                // Codes recorded here make the bank loop skip entries already offered from the
                // cubicación; rows without a code add an empty string.
                seenCodes.Add(code);
                var materialRow = new MaterialRow
                {
                    Codigo = code,
                    Descripcion = cm.Descripcion ?? "",
                    Unidad = cm.Unidad ?? "",
                    Categoria = cm.Categoria ?? "",
                    MatClp = cm.PrecioUnitClp,
                    MatUf = cm.MatUf,
                    MoClp = cm.MoClp,
                    MoUf = cm.MoUf,
                    Proveedor = ""
                };
                suggestions.Add(new TargetSuggestionItem(code, cm.Descripcion ?? "", $"$ {cm.PrecioUnitClp:N0} ({cm.Unidad}) [Cubicación]", materialRow));
            }

            // Source 2: Materiales del Banco de Precios
            string? errorMessage = null;
            // The bank is consulted only for a non-empty query with the bank option checked.
            if (!listAll && (TargetIncludeBankCheck?.IsChecked ?? false))
            {
                try
                {
                    foreach (var entry in priceBankStore.Search(query))
                    {
                        // Skips entries whose code was already seen, either from the cubicación or
                        // earlier in this loop.
                        if (!seenCodes.Contains(entry.Codigo))
                        {
                            seenCodes.Add(entry.Codigo);
                            // Uses the session's UF value when it is set and positive, otherwise
                            // the default from PriceConversion.
                            var ufClp = session.ProjectInfo?.ValorUfClp ?? PriceConversion.DefaultValorUfClp;
                            if (ufClp <= 0) ufClp = PriceConversion.DefaultValorUfClp;
                            // A positive CLP material price wins; otherwise it is derived from UF,
                            // e.g. MatUf 2.5 with ValorUfClp 38000 gives 95000.
                            decimal matClpVal = entry.MatClp > 0 ? entry.MatClp : entry.MatUf * ufClp;

                            var materialRow = new MaterialRow
                            {
                                Codigo = entry.Codigo,
                                Descripcion = entry.Descripcion,
                                Unidad = entry.Unidad,
                                Categoria = entry.Categoria,
                                MatClp = matClpVal,
                                MoClp = entry.MoClp,
                                MatUf = entry.MatUf,
                                MoUf = entry.MoUf,
                                Proveedor = entry.Proveedor
                            };
                            suggestions.Add(new TargetSuggestionItem(entry.Codigo, entry.Descripcion, $"$ {matClpVal:N0} ({entry.Unidad}) [Banco]", materialRow));

                            // Checked after each addition, so the loop stops once the combined
                            // list holds 30 or more.
                            if (suggestions.Count >= 30)
                            {
                                break;
                            }
                        }
                    }
                }
                catch
                {
                    // Any failure of the bank search is reported in the status line; suggestions
                    // already gathered from the cubicación are still shown.
                    errorMessage = "No se pudo consultar el banco de precios. La cubicación no cambió.";
                }
            }

            // An error message takes precedence over the no-match text; the popup opens only when
            // there is something to pick.
            TargetSearchStatus.Text = errorMessage ?? (suggestions.Count == 0 ? "Sin coincidencias." : "");
            TargetSuggestionsList.ItemsSource = suggestions;
            TargetSearchPopup.IsOpen = suggestions.Count > 0;
        }

        private void OnTargetSuggestionSelected(object sender, SelectionChangedEventArgs e)
        {
            if (TargetSuggestionsList.SelectedItem is TargetSuggestionItem suggestion)
            {
                selectedTargetMaterial = suggestion.Material;
                // Writing the display text raises TextChanged; the flag makes that handler return
                // early so it neither searches again nor reopens the popup.
                suppressTargetSearch = true;
                TargetMaterialSearchBox.Text = $"{suggestion.Codigo} · {suggestion.Descripcion}";
                suppressTargetSearch = false;
                TargetSearchStatus.Text = "";

                TargetDetailsText.Text = $"Nuevo precio: $ {selectedTargetMaterial.MatClp:N0} CLP ({selectedTargetMaterial.Unidad})";
                TargetSearchPopup.IsOpen = false;
                RefreshPreview();
            }
        }

        private void OnOptionChanged(object sender, RoutedEventArgs e)
        {
            if (!isInitialized) return;
            RefreshPreview();
        }

        private void RefreshPreview()
        {
            // Null checks on the named controls stop this from failing if an event fires before
            // they are assigned.
            if (!isInitialized || PreviewGrid == null || ExecuteButton == null || SummaryPartidasCountText == null || SummaryTotalDeltaText == null) return;

            if (selectedSourceMaterial == null || selectedTargetMaterial == null)
            {
                PreviewGrid.ItemsSource = null;
                ExecuteButton.IsEnabled = false;
                SummaryPartidasCountText.Text = "0 partidas afectadas";
                SummaryTotalDeltaText.Text = "Variación: $ 0 CLP";
                return;
            }

            // Search using code if present, otherwise description
            string searchTerm = !string.IsNullOrWhiteSpace(selectedSourceMaterial.Codigo) ? selectedSourceMaterial.Codigo : selectedSourceMaterial.Descripcion;

            // Source matching uses the code when present and the description otherwise; the same
            // term is later passed to ExecuteReplacement.
            var preview = batchService.PreviewReplacements(session, searchTerm, selectedTargetMaterial);
            PreviewGrid.ItemsSource = preview;

            // Partidas are counted by distinct ItemId, e.g. three lines across two partidas give
            // "2 partidas afectadas (3 líneas)".
            int partidasCount = preview.Select(p => p.ItemId).Distinct().Count();
            decimal totalDelta = preview.Sum(p => p.DeltaClp);

            SummaryPartidasCountText.Text = $"{partidasCount} partidas afectadas ({preview.Count} líneas)";
            // Zero or positive deltas get a plus sign; negative ones get their minus from the
            // number format, e.g. deltas 1000 and -250 give "+ $ 750".
            SummaryTotalDeltaText.Text = $"Variación Total: {(totalDelta >= 0 ? "+ " : "")}$ {totalDelta:N0} CLP";
            // Execution is enabled only when the preview found at least one line.
            ExecuteButton.IsEnabled = preview.Count > 0;
        }

        private void OnExecuteReplaceClick(object sender, RoutedEventArgs e)
        {
            if (selectedSourceMaterial == null || selectedTargetMaterial == null) return;

            string searchTerm = !string.IsNullOrWhiteSpace(selectedSourceMaterial.Codigo) ? selectedSourceMaterial.Codigo : selectedSourceMaterial.Descripcion;
            // A checkbox with no value counts as not selected.
            bool replaceCubic = ReplaceCubicacionCheck.IsChecked ?? false;
            bool replaceApu = ReplaceApuCheck.IsChecked ?? false;

            // The service receives the undo push as a callback along with both scope flags, which
            // decide what it changes.
            this.Result = batchService.ExecuteReplacement(
                session,
                (s, desc) => undo.PushUndoPoint(s, desc),
                searchTerm,
                selectedTargetMaterial,
                replaceCubic,
                replaceApu
            );

            // Setting DialogResult ends ShowDialog with true, which Execute uses to return Result.
            this.DialogResult = true;
            this.Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        public static MaterialBatchReplaceResult? Execute(Window? owner, BudgetProjectSession session, IPriceBankStore priceBankStore, WpfUndoService undo)
        {
            var dialog = new MaterialBatchReplaceDialog(session, priceBankStore, undo);
            if (owner != null) dialog.Owner = owner;
            // Returns null on cancel or on any close without DialogResult true.
            return dialog.ShowDialog() == true ? dialog.Result : null;
        }
    }
}
