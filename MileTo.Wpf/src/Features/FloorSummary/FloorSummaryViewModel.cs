/*
 * Builds a per-floor materials summary for the open project and lets the user filter and export
 * it. Refresh rebuilds everything: it reads session data, asks FloorSummaryService for summaries
 * in the chosen consolidation mode, and builds an unfiltered list of floor cards plus header
 * figures. ApplyFilters then refills the bound FloorCards collection from that list, using the
 * source filter and the search text, without reloading. Refresh runs at construction, on
 * consolidation mode change, on session change and from RefreshCommand. Export to Excel writes
 * only what FloorCards currently holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using MileTo.Wpf.Features.Dashboard;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.FloorSummary
{
    /// <summary>
    /// A read-only copy of one material line. Values are fixed at construction and never raise
    /// change notifications.
    /// </summary>
    public sealed class FloorMaterialItemVm : ViewModelBase
    {
        public string Codigo { get; }
        public string Descripcion { get; }
        public string Unidad { get; }
        public decimal Cantidad { get; }
        public decimal PrecioUnitClp { get; }
        public decimal SubtotalClp { get; }
        public string Fuente { get; }
        public string Categoria { get; }

        public FloorMaterialItemVm(FloorSummaryMaterialItemDto dto)
        {
            Codigo = dto.Codigo;
            Descripcion = dto.Descripcion;
            Unidad = dto.Unidad;
            Cantidad = dto.Cantidad;
            PrecioUnitClp = dto.PrecioUnitClp;
            SubtotalClp = dto.SubtotalClp;
            Fuente = dto.Fuente;
            Categoria = dto.Categoria;
        }
    }

    /// <summary>
    /// A floor card. Only IsExpanded changes after construction and notifies the view; the figures
    /// and the material list are copied from the DTO.
    /// </summary>
    public sealed class FloorCardVm : ViewModelBase
    {
        public string ZonaId { get; }
        public string ZonaNombre { get; }
        public int Orden { get; }
        public decimal CostoTotalClp { get; }
        public int MaterialesUnicosCount { get; }
        public decimal CantidadTotal { get; }
        public List<FloorMaterialItemVm> Materiales { get; }

        private bool isExpanded;
        public bool IsExpanded { get => isExpanded; set => SetProperty(ref isExpanded, value); }

        /// <summary>
        /// For example, 12 materials and 1234.5 units give "12 materiales · 1,234.5 unidades
        /// totales" under an en-US culture. The separators follow the current culture.
        /// </summary>
        public string MetaText => $"{MaterialesUnicosCount} materiales · {CantidadTotal:#,##0.##} unidades totales";

        public FloorCardVm(FloorSummaryDto dto, bool expandDefault = false)
        {
            ZonaId = dto.ZonaId;
            ZonaNombre = dto.ZonaNombre;
            Orden = dto.Orden;
            CostoTotalClp = dto.CostoTotalClp;
            MaterialesUnicosCount = dto.MaterialesUnicosCount;
            CantidadTotal = dto.CantidadTotal;
            Materiales = dto.Materiales.Select(m => new FloorMaterialItemVm(m)).ToList();
            isExpanded = expandDefault;
        }
    }

    public sealed class FloorSummaryViewModel : SessionAwareViewModelBase, IRefreshablePage
    {
        private readonly IShellNavigationHost shell;
        private readonly BudgetProjectSession session;
        private readonly IProjectWorkspaceService workspace;
        private readonly FloorSummaryService summarySvc;
        private readonly IFileDialogService fileDialog;
        private readonly IFileOpenService fileOpener;

        /// <summary>
        /// The view shows these labels, and SelectedConsolidacionModeValue maps them by exact text.
        /// Editing a label here without editing that switch turns it into "both".
        /// </summary>
        public List<string> ConsolidacionModeOptions { get; } = new()
        {
            "Mostrar ambos (duplicados)",
            "Automático (Usar Cubicación SC)",
            "Manual (Usar Cubicación regular)"
        };

        /// <summary>
        /// The default is "both", matching the first option.
        /// </summary>
        private string selectedConsolidacionMode = "Mostrar ambos (duplicados)";
        public string SelectedConsolidacionMode
        {
            get => selectedConsolidacionMode;
            set
            {
                // A changed mode reloads the summaries from the service, not just the filters,
                // because the mode is an input to GetSummary.
                if (SetProperty(ref selectedConsolidacionMode, value))
                {
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Any text other than the two known labels, including the default, maps to "both".
        /// </summary>
        private string SelectedConsolidacionModeValue => SelectedConsolidacionMode switch
        {
            "Automático (Usar Cubicación SC)" => "auto",
            "Manual (Usar Cubicación regular)" => "manual",
            _ => "both"
        };

        private bool showEmptyState = true;
        public bool ShowEmptyState { get => showEmptyState; private set => SetProperty(ref showEmptyState, value); }

        public System.Collections.ObjectModel.ObservableCollection<FloorCardVm> FloorCards { get; } = new();

        /// <summary>
        /// The unfiltered cards from the last Refresh. ApplyFilters reads from here and writes
        /// FloorCards, so clearing a filter brings material lines back without reloading.
        /// </summary>
        private List<FloorCardVm> allFloorCards = new();

        private string searchText = "";
        public string SearchText
        {
            get => searchText;
            set
            {
                if (SetProperty(ref searchText, value))
                {
                    // Search only re-filters the cards already loaded. The header figures stay as
                    // Refresh computed them.
                    ApplyFilters();
                }
            }
        }

        private string selectedSourceFilter = "Todos";
        public string SelectedSourceFilter
        {
            get => selectedSourceFilter;
            set
            {
                if (SetProperty(ref selectedSourceFilter, value))
                {
                    ApplyFilters();
                }
            }
        }

        private int totalFloors;
        public int TotalFloors { get => totalFloors; private set => SetProperty(ref totalFloors, value); }

        private int uniqueMaterialsCount;
        public int UniqueMaterialsCount { get => uniqueMaterialsCount; private set => SetProperty(ref uniqueMaterialsCount, value); }

        private decimal grandTotalCost;
        public decimal GrandTotalCost { get => grandTotalCost; private set => SetProperty(ref grandTotalCost, value); }

        private int takeoffLinesCount;
        public int TakeoffLinesCount { get => takeoffLinesCount; private set => SetProperty(ref takeoffLinesCount, value); }

        public ICommand RefreshCommand { get; }
        public ICommand ExportExcelCommand { get; }
        public ICommand FilterSourceCommand { get; }

        /// <summary>
        /// A convenience overload that pulls the session, workspace and dialog services from the
        /// app host.
        /// </summary>
        public FloorSummaryViewModel(IShellNavigationHost shell, WpfAppHost host)
            : this(shell, host.Session, host.ProjectWorkspace, host.FileDialog, host.FileOpener) { }

        [ActivatorUtilitiesConstructor]
        public FloorSummaryViewModel(IShellNavigationHost shell, BudgetProjectSession session, IProjectWorkspaceService workspace,
            IFileDialogService fileDialog, IFileOpenService fileOpener)
            : base(session)
        {
            this.shell = shell;
            this.session = session;
            this.workspace = workspace;
            this.fileDialog = fileDialog;
            this.fileOpener = fileOpener;
            // The summary service is created here rather than injected, so each view model has its
            // own instance.
            this.summarySvc = new FloorSummaryService();

            RefreshCommand = new RelayCommand(Refresh);
            // Export is allowed only while a project is open, because ShowEmptyState is true
            // exactly when none is.
            ExportExcelCommand = new RelayCommand(ExportExcel, () => !ShowEmptyState);
            FilterSourceCommand = new RelayCommand<string>(filter =>
            {
                SelectedSourceFilter = filter ?? "Todos";
            });

            // Loading in the constructor lets the page show data as soon as it is created.
            Refresh();
        }

        protected override void OnSessionChanged(object? sender, ProjectSessionChangedEventArgs e)
        {
            // The reload is queued on the UI dispatcher so that FloorCards, which the view binds
            // to, changes on the UI thread. If no Application exists, nothing is refreshed.
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(Refresh);
        }

        public void Refresh()
        {
            // With no open project, every list and figure resets to empty or zero and the export
            // command is disabled.
            ShowEmptyState = !workspace.HasOpenProject;
            if (ShowEmptyState)
            {
                FloorCards.Clear();
                allFloorCards.Clear();
                TotalFloors = 0;
                UniqueMaterialsCount = 0;
                GrandTotalCost = 0;
                TakeoffLinesCount = 0;
                return;
            }

            var activeData = session.Data;
            var versionData = BudgetVersionData.FromProjectFileData(activeData);

            var summaries = summarySvc.GetSummary(versionData, SelectedConsolidacionModeValue);
            
            // Only the first floor starts expanded. TotalFloors, computed next, counts only
            // summaries with a non-empty ZonaId.
            allFloorCards = summaries.Select((dto, idx) => new FloorCardVm(dto, expandDefault: idx == 0)).ToList();

            // Compute stats
            TotalFloors = summaries.Count(d => !string.IsNullOrEmpty(d.ZonaId));
            // Codes are de-duplicated across all floors ignoring case, and empty codes are not
            // counted. So "ab1" on one floor and "AB1" on another count once.
            UniqueMaterialsCount = summaries.SelectMany(d => d.Materiales.Select(m => m.Codigo)).Distinct(StringComparer.OrdinalIgnoreCase).Count(c => !string.IsNullOrEmpty(c));
            // This total and the other figures come from the unfiltered summaries, so the source
            // filter and search never change them.
            GrandTotalCost = summaries.Sum(d => d.CostoTotalClp);
            // This counts regular takeoff rows that have a code, plus active circuits across all
            // SC takeoffs. It reads session data directly, so it does not depend on the
            // consolidation mode.
            TakeoffLinesCount = activeData.Cubicacion.Count(c => !string.IsNullOrEmpty(c.Codigo)) + activeData.CubicacionSC.Sum(c => c.Circuitos.Count(cir => cir.EsActivo));

            // Filtering runs last so the visible cards reflect the current source and search
            // settings after a reload.
            ApplyFilters();
        }

        private void ApplyFilters()
        {
            // FloorCards is rebuilt from scratch on each call; cards in it are never updated in
            // place.
            FloorCards.Clear();

            foreach (var card in allFloorCards)
            {
                var filteredMaterials = card.Materiales.AsEnumerable();

                // 1. Filter Source
                if (SelectedSourceFilter == "Cubicación")
                {
                    // The source filter uses exact ordinal equality on Fuente.
                    filteredMaterials = filteredMaterials.Where(m => m.Fuente == "Cubicación");
                }
                else if (SelectedSourceFilter == "Cub. SC")
                {
                    filteredMaterials = filteredMaterials.Where(m => m.Fuente == "Cub. SC");
                }

                // 2. Filter Search Text
                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    // The term is trimmed and upper-cased, and a line matches if its code or
                    // description contains it. A null code or description counts as empty text.
                    // For example, " cable " matches a description "Cable THHN 12".
                    var term = SearchText.Trim().ToUpperInvariant();
                    filteredMaterials = filteredMaterials.Where(m => 
                        (m.Codigo ?? "").ToUpperInvariant().Contains(term) || 
                        (m.Descripcion ?? "").ToUpperInvariant().Contains(term));
                }

                // A floor whose filters leave no material lines is left out of FloorCards
                // entirely.
                var matsList = filteredMaterials.ToList();
                if (matsList.Count > 0)
                {
                    // Clone a filtered DTO
                    var filteredDto = new FloorSummaryDto
                    {
                        ZonaId = card.ZonaId,
                        ZonaNombre = card.ZonaNombre,
                        Orden = card.Orden,
                        Materiales = matsList.Select(m => new FloorSummaryMaterialItemDto
                        {
                            Codigo = m.Codigo,
                            Descripcion = m.Descripcion,
                            Unidad = m.Unidad,
                            Cantidad = m.Cantidad,
                            PrecioUnitClp = m.PrecioUnitClp,
                            Fuente = m.Fuente,
                            Categoria = m.Categoria
                        }).ToList()
                    };

                    // The new card takes IsExpanded from its counterpart in allFloorCards.
                    FloorCards.Add(new FloorCardVm(filteredDto, expandDefault: card.IsExpanded));
                }
            }
        }

        /// <summary>
        /// Writes what the screen shows: the header figures, then each visible floor with its
        /// filtered materials and the floor total.
        /// </summary>
        private void ExportExcel()
        {
            // The suggested file name uses the project name, or "Proyecto" when that name is null.
            var ruta = fileDialog.PromptSaveFile("Exportar resumen por piso",
                $"Resumen_Pisos_{session.ProjectInfo.Nombre ?? "Proyecto"}.xlsx", "Excel (*.xlsx)|*.xlsx");
            // A cancelled dialog returns blank text, and nothing is written.
            if (string.IsNullOrWhiteSpace(ruta)) return;

            try
            {
                // Sheet layout: title and project name in rows 1–2, header figures in rows 3–6,
                // column titles in row 8, and floor data from row 9 down.
                using var wb = new XLWorkbook();
                var ws = wb.Worksheets.Add("Resumen por piso");
                ws.Cell(1, 1).Value = "RESUMEN POR PISO";
                ws.Cell(1, 1).Style.Font.Bold = true;
                ws.Cell(2, 1).Value = "Proyecto: " + session.ProjectInfo.Nombre;
                ws.Cell(3, 1).Value = "Pisos";
                ws.Cell(3, 2).Value = TotalFloors;
                ws.Cell(4, 1).Value = "Materiales únicos";
                ws.Cell(4, 2).Value = UniqueMaterialsCount;
                ws.Cell(5, 1).Value = "Líneas cubicadas";
                ws.Cell(5, 2).Value = TakeoffLinesCount;
                ws.Cell(6, 1).Value = "Costo total";
                ws.Cell(6, 2).Value = GrandTotalCost;
                ws.Cell(6, 2).Style.NumberFormat.Format = "#,##0";

                var headers = new[] { "Piso", "Código", "Descripción", "Categoría", "Unidad", "Cantidad", "P. unit. CLP", "Subtotal CLP", "Fuente" };
                for (int c = 0; c < headers.Length; c++)
                    ws.Cell(8, c + 1).Value = headers[c];
                ws.Range(8, 1, 8, headers.Length).Style.Font.Bold = true;

                int row = 9;
                // Only the visible, filtered cards are written, so the file matches what the
                // screen shows.
                foreach (var card in FloorCards)
                {
                    foreach (var m in card.Materiales)
                    {
                        ws.Cell(row, 1).Value = card.ZonaNombre;
                        ws.Cell(row, 2).Value = m.Codigo;
                        ws.Cell(row, 3).Value = m.Descripcion;
                        ws.Cell(row, 4).Value = m.Categoria;
                        ws.Cell(row, 5).Value = m.Unidad;
                        ws.Cell(row, 6).Value = m.Cantidad;
                        ws.Cell(row, 7).Value = m.PrecioUnitClp;
                        ws.Cell(row, 8).Value = m.SubtotalClp;
                        ws.Cell(row, 9).Value = m.Fuente;
                        row++;
                    }

                    // Each floor ends with a bold total row in the subtotal column. The extra
                    // increment leaves one empty row before the next floor.
                    ws.Cell(row, 1).Value = "Total " + card.ZonaNombre;
                    ws.Cell(row, 8).Value = card.CostoTotalClp;
                    ws.Range(row, 1, row, headers.Length).Style.Font.Bold = true;
                    row += 2;
                }

                // Quantities in column 6 get two decimals, and the prices and subtotals in columns
                // 7–8 get whole-number formatting, from row 9 to the last row used.
                ws.Range(9, 6, Math.Max(9, row), 6).Style.NumberFormat.Format = "#,##0.00";
                ws.Range(9, 7, Math.Max(9, row), 8).Style.NumberFormat.Format = "#,##0";
                ws.Columns().AdjustToContents();
                // Saving sits inside the try, so a locked or unwritable path shows the error modal
                // instead of escaping.
                wb.SaveAs(ruta);
            }
            catch (Exception ex)
            {
                WpfDialogService.ErrorModal("Error al exportar", MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
                // On failure the method returns before the confirm, so the user is never offered
                // to open a file that was not written.
                return;
            }

            // The open prompt appears only after a successful save.
            if (WpfDialogService.Confirm("Exportación generada",
                    $"El archivo fue generado exitosamente:\n{ruta}\n\n¿Desea abrirlo ahora?"))
            {
                fileOpener.OpenFile(ruta);
            }
        }
    }
}
