/*
 * Shows a consolidated, filterable purchase list for the open budget project on a WPF page, and
 * exports it to Excel in three forms: a full list, a supplier quotation request (RFQ) and purchase
 * orders. Rows come from the purchase list service. It builds them from the session's takeoff and
 * materials, using either per-category tolerances or one flat percentage, plus per-material
 * overrides collected from row edits. One default collection view over the rows holds the search
 * and category filter, the sort and the grouping. Summaries and group or visible-row exports read
 * that view, while the full-list and RFQ exports read every row. Tolerance, session and filter
 * changes end in a rebuild or view refresh, followed by a new summary and fresh export-command
 * states; selecting a row loads where that material is used in the takeoff.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using ClosedXML.Excel;
using Microsoft.Win32;
using MileTo.Infrastructure;
using MileTo;
using MileTo.Wpf.Features.Dashboard;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Navigation;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.Purchases;

/// <summary>
/// View model for the purchase list page; it reacts to session changes through its base class, and
/// its public Refresh rebuilds everything from the current session.
/// </summary>
public sealed class PurchaseListViewModel : SessionAwareViewModelBase, IRefreshablePage
{
    /// <summary>
    /// These strings are both the texts shown in the grouping selector and the keys ApplyGrouping
    /// compares against, ignoring case, so renaming one changes matching as well as display.
    /// </summary>
    public const string GroupingByProvider = "Por proveedor";
    public const string GroupingByFamily   = "Por familia / categoría";
    public const string GroupingNone       = "Sin agrupar";

    private readonly IShellNavigationHost shell;
    private readonly BudgetProjectSession session;
    private readonly IProjectWorkspaceService workspace;
    private readonly IPermissionService permissions;
    private readonly IMaterialSearchService materialSearch;
    private readonly IPurchaseListService purchaseList;
    private readonly IPurchaseListExcelExporter purchaseListExcel;
    /// <summary>
    /// Holds every built row; filtering never removes items from it, it only hides them in
    /// rowsView.
    /// </summary>
    private readonly ObservableCollection<CompraMaterialViewModel> rows = [];
    private readonly ObservableCollection<string> categoryOptions = [];
    /// <summary>
    /// Default view of rows, set up in the constructor with FilterRow, a two-key sort and the
    /// grouping chosen by ApplyGrouping.
    /// </summary>
    private readonly ICollectionView rowsView;
    private readonly RelayCommand refreshCommand;
    private readonly RelayCommand exportExcelCommand;
    private readonly RelayCommand exportRfqCommand;
    private readonly RelayCommand exportPurchaseOrderCommand;
    private readonly RelayCommand<object> exportGroupPurchaseOrderCommand;
    private readonly RelayCommand clearFiltersCommand;
    private readonly RelayCommand clearSearchCommand;
    private readonly RelayCommand goToOriginCommand;
    private readonly RelayCommand goToUsageCommand;
    private readonly RelayCommand groupByProviderCommand;
    private readonly RelayCommand groupByFamilyCommand;
    private readonly RelayCommand clearGroupingCommand;
    /// <summary>
    /// Delays search filtering until typing pauses for 200 ms.
    /// </summary>
    private readonly DispatcherTimer searchDebounceTimer;
    private string searchText = "";
    private string selectedCategory = "Todas";
    /// <summary>
    /// Flat tolerance percentage, used only when useCategoryDefaults is false; the ToleranciaPct
    /// setter keeps it within 0 to 50.
    /// </summary>
    private decimal toleranciaPct = 5m;
    private string statusMessage = "Lista de compra no calculada.";
    private string summaryText = "0 materiales";
    private string projectSummary = "Sin proyecto abierto.";

    private bool hasNoFilterResults;
    private bool showEmptyState = true;
    private string selectedGroupingOption = GroupingByProvider;
    private bool isGroupedByProvider;
    private bool isGroupedByFamily;
    private CompraMaterialViewModel? selectedRow;
    private readonly ObservableCollection<MaterialUsageBreakdown> materialUsages = [];
    private MaterialUsageBreakdown? selectedUsage;
    private int activeTab;

    public CategoryToleranceConfig CategoryConfig { get; } = new();
    /// <summary>
    /// Per-material tolerance overrides keyed by material code, ignoring case. Row edits fill it,
    /// and every Build call receives it, so edits survive rebuilds until a preset change, reset or
    /// apply clears them.
    /// </summary>
    private readonly Dictionary<string, decimal> customTolerances = new(StringComparer.OrdinalIgnoreCase);
    private string selectedTolerancePreset = "Por categoría (Recomendado)";
    /// <summary>
    /// Chooses which Build call UpdateRows makes: category percentages from CategoryConfig when
    /// true, the flat toleranciaPct when false.
    /// </summary>
    private bool useCategoryDefaults = true;
    /// <summary>
    /// ApplyTolerancePreset recognises these texts by their prefix and by the digits they contain,
    /// so renaming an entry can change which tolerance it selects.
    /// </summary>
    public ObservableCollection<string> TolerancePresetOptions { get; } = ["Por categoría (Recomendado)", "Personalizado por categoría", "Plana 5 %", "Plana 10 %", "Sin tolerancia (0 %)"];
    public ObservableCollection<string> GroupingOptions { get; } = [GroupingByProvider, GroupingByFamily, GroupingNone];

    public PurchaseListViewModel(IShellNavigationHost shell, WpfAppHost host)
        : this(shell, host.Session, host.ProjectWorkspace, host.Permissions, host.MaterialSearch, host.PurchaseList, host.PurchaseListExcel)
    {
    }

    /// <summary>
    /// Marks this overload as the one ActivatorUtilities uses; the constructor above unpacks the
    /// same services from the app host.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public PurchaseListViewModel(IShellNavigationHost shell, BudgetProjectSession session, IProjectWorkspaceService workspace, IPermissionService permissions, IMaterialSearchService materialSearch, IPurchaseListService purchaseList, IPurchaseListExcelExporter purchaseListExcel)
        : base(session)
    {
        this.shell = shell;
        this.session = session;
        this.workspace = workspace;
        this.permissions = permissions;
        this.materialSearch = materialSearch;
        this.purchaseList = purchaseList;
        this.purchaseListExcel = purchaseListExcel;
        // Commands given a second argument are enabled only while it returns true; later code
        // calls RaiseCanExecuteChanged after relevant state changes so bound controls recheck it.
        refreshCommand          = new RelayCommand(Refresh);
        exportExcelCommand      = new RelayCommand(ExportExcel, CanExportExcel);
        exportRfqCommand        = new RelayCommand(ExportRfq, CanExportExcel);
        exportPurchaseOrderCommand = new RelayCommand(ExportPurchaseOrder, CanExportExcel);
        // Group headers pass their CollectionViewGroup as the parameter; enablement ignores it and
        // follows the same rule as the other exports.
        exportGroupPurchaseOrderCommand = new RelayCommand<object>(ExportGroupPurchaseOrder, _ => CanExportExcel());
        clearFiltersCommand     = new RelayCommand(ClearFilters);
        clearSearchCommand      = new RelayCommand(() => SearchText = string.Empty, () => HasSearchText);
        goToOriginCommand       = new RelayCommand(GoToOrigin, () => selectedRow is not null);
        goToUsageCommand        = new RelayCommand(GoToSelectedUsage, () => SelectedUsage is not null || selectedRow is not null);
        groupByProviderCommand  = new RelayCommand(ToggleGroupByProvider);
        groupByFamilyCommand    = new RelayCommand(() => SelectedGroupingOption = GroupingByFamily);
        clearGroupingCommand    = new RelayCommand(() => SelectedGroupingOption = GroupingNone);
        viewTraceabilityCommand = new RelayCommand(OpenTraceabilityTab, () => selectedRow is not null);
        ToggleCategoryEditorCommand = new RelayCommand(() => IsCustomCategoryEditorVisible = !IsCustomCategoryEditorVisible);
        ResetCategoryTolerancesCommand = new RelayCommand(ResetCategoryTolerances);
        ApplyCategoryTolerancesCommand = new RelayCommand(ApplyCategoryTolerances);
        // The task returned by OpenProjectAsync is discarded, so its outcome is not observed here.
        OpenProjectCommand      = new RelayCommand(() => _ = shell.OpenProjectAsync());
        // GetDefaultView returns the view WPF shares for this collection, so the filter, sort and
        // grouping set here also apply to any binding made directly to Rows, not only to
        // FilteredRows.
        rowsView = CollectionViewSource.GetDefaultView(rows);
        rowsView.Filter = FilterRow;
        // Rows sort by purchase total descending, and rows with equal totals sort by code
        // ascending.
        rowsView.SortDescriptions.Add(new SortDescription(nameof(CompraMaterialViewModel.TotalCompraUf), ListSortDirection.Descending));
        rowsView.SortDescriptions.Add(new SortDescription(nameof(CompraMaterialViewModel.Codigo), ListSortDirection.Ascending));
        searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        // When the pause ends, the timer stops itself so it fires once per burst of typing, then
        // reapplies the filter and recomputes the summary.
        searchDebounceTimer.Tick += (_, _) =>
        {
            searchDebounceTimer.Stop();
            rowsView.Refresh();
            UpdateSummary();
        };
        // Rows are built immediately so the page has data on first display; grouping is then
        // applied for the default provider option.
        Refresh();
        ApplyGrouping(selectedGroupingOption);
    }

    protected override void OnSessionChanged(object? sender, ProjectSessionChangedEventArgs e)
    {
        // The rebuild is queued on the UI dispatcher because it touches bound collections; with no
        // running Application nothing is refreshed. MuestraUf is renotified after the rebuild
        // because the project's currency may have changed.
        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            Refresh();
            NotifyMonedaChanged();
        });
    }

    public ObservableCollection<CompraMaterialViewModel> Rows => rows;
    public ICollectionView FilteredRows => rowsView;
    public ObservableCollection<string> CategoryOptions => categoryOptions;
    public bool HasProject => workspace.HasOpenProject;
    /// <summary>
    /// Any budget currency other than CLP, compared ignoring case, shows UF amounts: 'clp' hides
    /// them and 'UF' shows them.
    /// </summary>
    public bool MuestraUf => !string.Equals(session.ProjectInfo.MonedaPresupuesto, "CLP", StringComparison.OrdinalIgnoreCase);

    private void NotifyMonedaChanged()
    {
        OnPropertyChanged(nameof(MuestraUf));
        UpdateSummary();
    }
    public bool HasSearchText => !string.IsNullOrWhiteSpace(searchText);
    /// <summary>
    /// Category counts as an active filter only when it is set to something other than 'Todas'.
    /// </summary>
    public bool HasActiveFilters => HasSearchText || (!string.IsNullOrEmpty(selectedCategory) && !string.Equals(selectedCategory, "Todas", StringComparison.OrdinalIgnoreCase));

    public string SearchText
    {
        get => searchText;
        set
        {
            // Nothing happens when the value is unchanged, so re-entering the same text does not
            // refilter.
            if (!SetProperty(ref searchText, value))
                return;

            OnPropertyChanged(nameof(HasSearchText));
            OnPropertyChanged(nameof(HasActiveFilters));
            (ClearSearchCommand as RelayCommand)?.RaiseCanExecuteChanged();

            // Clearing the search applies at once instead of waiting. With no WPF Application the
            // dispatcher timer is bypassed and every change filters immediately.
            if (string.IsNullOrWhiteSpace(value) || Application.Current is null)
            {
                searchDebounceTimer.Stop();
                rowsView.Refresh();
                UpdateSummary();
                return;
            }

            // Stopping before starting restarts the 200 ms interval, so filtering runs only after
            // the last keystroke of a burst.
            searchDebounceTimer.Stop();
            searchDebounceTimer.Start();
        }
    }
    /// <summary>
    /// Category changes filter immediately, with no debouncing.
    /// </summary>
    public string SelectedCategory { get => selectedCategory; set { if (!SetProperty(ref selectedCategory, value)) return; OnPropertyChanged(nameof(HasActiveFilters)); rowsView.Refresh(); UpdateSummary(); } }
    public string SelectedGroupingOption { get => selectedGroupingOption; set { if (!SetProperty(ref selectedGroupingOption, value)) return; ApplyGrouping(value); } }
    public string SelectedTolerancePreset { get => selectedTolerancePreset; set { if (!SetProperty(ref selectedTolerancePreset, value)) return; ApplyTolerancePreset(value); } }

    /// <summary>
    /// Parses the preset text, not its position in the list. 'Por categoría…' switches to category
    /// defaults; otherwise the first matching digit wins. 'Plana 5 %' gives 5, and 'Plana 10 %'
    /// gives 10 because the '5' test fails and '10' is checked before '0'. 'Sin tolerancia (0 %)'
    /// gives 0, while 'Personalizado por categoría' matches nothing, so both flags keep their
    /// earlier values. Per-row overrides are cleared in every case before the rebuild.
    /// </summary>
    private void ApplyTolerancePreset(string preset)
    {
        customTolerances.Clear();
        if (preset.StartsWith("Por categor", StringComparison.OrdinalIgnoreCase)) { useCategoryDefaults = true; }
        else if (preset.Contains("5")) { useCategoryDefaults = false; toleranciaPct = 5m; }
        else if (preset.Contains("10")) { useCategoryDefaults = false; toleranciaPct = 10m; }
        else if (preset.Contains("0")) { useCategoryDefaults = false; toleranciaPct = 0m; }
        OnPropertyChanged(nameof(ToleranciaPct));
        UpdateRows();
    }

    /// <summary>
    /// The value is clamped before comparison, so entering 75 stores 50 and entering -3 stores 0.
    /// Rows are rebuilt only when the stored value changes, and the rebuild uses it only while
    /// useCategoryDefaults is false.
    /// </summary>
    public decimal ToleranciaPct { get => toleranciaPct; set { if (!SetProperty(ref toleranciaPct, Math.Clamp(value, 0m, 50m))) return; UpdateRows(); } }
    public string StatusMessage { get => statusMessage; private set => SetProperty(ref statusMessage, value); }
    public string SummaryText { get => summaryText; private set => SetProperty(ref summaryText, value); }
    public string ProjectSummary { get => projectSummary; private set => SetProperty(ref projectSummary, value); }
    public bool ShowEmptyState { get => showEmptyState; private set => SetProperty(ref showEmptyState, value); }
    /// <summary>
    /// These texts are computed on read; UpdateRows raises their change notifications because
    /// HasProject raises none of its own.
    /// </summary>
    public string EmptyStateTitle => !HasProject ? "Sin proyecto abierto" : "Lista vacía";
    public string EmptyStateDescription => !HasProject
        ? "Abra un proyecto para consolidar la lista de compra desde la cubicación."
        : "Aún no hay recursos comprables en la cubicación activa.";

    public bool IsGroupedByProvider { get => isGroupedByProvider; private set => SetProperty(ref isGroupedByProvider, value); }
    public bool IsGroupedByFamily { get => isGroupedByFamily; private set => SetProperty(ref isGroupedByFamily, value); }
    public bool IsGrouped => isGroupedByProvider || isGroupedByFamily;

    public ObservableCollection<MaterialUsageBreakdown> MaterialUsages => materialUsages;
    public MaterialUsageBreakdown? SelectedUsage
    {
        get => selectedUsage;
        set
        {
            if (!SetProperty(ref selectedUsage, value))
                return;
            goToUsageCommand.RaiseCanExecuteChanged();
        }
    }
    /// <summary>
    /// True whenever the selected material has at least one usage loaded, regardless of whether a
    /// usage is actually selected.
    /// </summary>
    public bool HasSelectedUsage => materialUsages.Count > 0;

    public string SelectedMaterialHeader => selectedRow is null ? "Seleccione un material" : $"{selectedRow.Codigo} · {selectedRow.Descripcion}";
    /// <summary>
    /// Shows the quantity with two decimals and the number of loaded usages, so it is current only
    /// after UpdateMaterialUsages runs.
    /// </summary>
    public string SelectedMaterialTotalText => selectedRow is null ? "" : $"{selectedRow.CantidadCompra:N2} {selectedRow.Unidad} (en {materialUsages.Count:N0} partida/área)";
    public CompraMaterialViewModel? SelectedRow
    {
        get => selectedRow;
        set
        {
            // A new selection re-evaluates the commands that depend on it and reloads the usage
            // breakdown, which also resets SelectedUsage to the first usage.
            if (!SetProperty(ref selectedRow, value))
                return;
            goToOriginCommand.RaiseCanExecuteChanged();
            viewTraceabilityCommand.RaiseCanExecuteChanged();
            goToUsageCommand.RaiseCanExecuteChanged();
            exportPurchaseOrderCommand.RaiseCanExecuteChanged();
            UpdateMaterialUsages();
        }
    }

    public ICommand RefreshCommand => refreshCommand;
    public ICommand ExportExcelCommand => exportExcelCommand;
    public ICommand ExportRfqCommand => exportRfqCommand;
    public ICommand ExportPurchaseOrderCommand => exportPurchaseOrderCommand;
    public ICommand ExportGroupPurchaseOrderCommand => exportGroupPurchaseOrderCommand;
    public ICommand ClearFiltersCommand => clearFiltersCommand;
    public ICommand ClearSearchCommand => clearSearchCommand;
    public ICommand GoToOriginCommand => goToOriginCommand;
    public ICommand GoToUsageCommand => goToUsageCommand;
    public ICommand GroupByProviderCommand => groupByProviderCommand;
    public ICommand GroupByFamilyCommand => groupByFamilyCommand;
    public ICommand ClearGroupingCommand => clearGroupingCommand;
    public ICommand ViewTraceabilityCommand => viewTraceabilityCommand;
    public ICommand OpenProjectCommand { get; }

    public bool HasNoFilterResults { get => hasNoFilterResults; private set => SetProperty(ref hasNoFilterResults, value); }

    /// <summary>
    /// Restores CategoryConfig's defaults and drops per-row overrides. useCategoryDefaults is left
    /// as it is, so with a flat preset active the rebuild still uses the flat percentage.
    /// </summary>
    private void ResetCategoryTolerances()
    {
        CategoryConfig.ResetToDefaults();
        OnPropertyChanged(nameof(CategoryConfig));
        customTolerances.Clear();
        UpdateRows();
    }

    /// <summary>
    /// Writes the preset field directly instead of through its setter, which would parse the text
    /// and would do nothing if the preset already had this value. Forcing useCategoryDefaults to
    /// true makes the rebuild use the edited CategoryConfig.
    /// </summary>
    private void ApplyCategoryTolerances()
    {
        customTolerances.Clear();
        useCategoryDefaults = true;
        selectedTolerancePreset = "Personalizado por categoría";
        OnPropertyChanged(nameof(SelectedTolerancePreset));
        UpdateRows();
    }

    private bool isCustomCategoryEditorVisible;
    public bool IsCustomCategoryEditorVisible
    {
        get => isCustomCategoryEditorVisible;
        set => SetProperty(ref isCustomCategoryEditorVisible, value);
    }

    public RelayCommand ToggleCategoryEditorCommand { get; }
    public RelayCommand ResetCategoryTolerancesCommand { get; }
    public RelayCommand ApplyCategoryTolerancesCommand { get; }
    private readonly RelayCommand viewTraceabilityCommand;

    public int ActiveTab { get => activeTab; set { if (activeTab != value) { activeTab = value; OnPropertyChanged(nameof(ActiveTab)); } } }

    /// <summary>
    /// Reloads usages for the current row before switching to tab index 1, so the traceability tab
    /// never shows a previous material's data.
    /// </summary>
    private void OpenTraceabilityTab()
    {
        if (selectedRow is null) return;
        UpdateMaterialUsages();
        ActiveTab = 1;
    }

    public void Refresh()
    {
        UpdateProjectSummary();
        UpdateRows();
    }

    /// <summary>
    /// Handlers are detached from the old rows before clearing, so discarded rows can no longer
    /// write into customTolerances. Rows are built only when a project is open; otherwise the list
    /// stays empty and the empty state shows.
    /// </summary>
    private void UpdateRows()
    {
        foreach (var r in rows) r.ToleranceChanged -= OnRowToleranceChanged;
        rows.Clear();
        if (HasProject)
        {
            // Both calls pass customTolerances; the first applies CategoryConfig percentages, the
            // second applies the single flat ToleranciaPct.
            var built = useCategoryDefaults
                ? purchaseList.Build(session.Cubicacion, session.Materiales, customTolerances, useCategoryDefaults: true, CategoryConfig)
                : purchaseList.Build(session.Cubicacion, session.Materiales, customTolerances, useCategoryDefaults: false, toleranciaPct: ToleranciaPct);
            foreach (var row in built) { row.ToleranceChanged += OnRowToleranceChanged; rows.Add(row); }
        }
        // Category options are rebuilt from the new rows before the view refresh, so a category
        // that vanished falls back to 'Todas' before filtering.
        BuildCategoryOptions();
        ApplyGrouping(selectedGroupingOption);
        rowsView.Refresh();
        UpdateSummary();
        UpdateProjectSummary();
        ShowEmptyState = !HasProject || rows.Count == 0;
        OnPropertyChanged(nameof(EmptyStateTitle));
        OnPropertyChanged(nameof(EmptyStateDescription));
        // Set after UpdateSummary, so this message replaces the totals message UpdateSummary just
        // wrote. Later summary updates (search, category, row tolerance edits) bring the totals
        // message back.
        StatusMessage = !HasProject
            ? "Abre o crea un proyecto para consolidar la lista de compra."
            : rows.Count == 0
                ? "No hay recursos comprables en la cubicación actual."
                : $"Lista consolidada con {rows.Count:N0} materiales.";
        exportExcelCommand.RaiseCanExecuteChanged();
        exportRfqCommand.RaiseCanExecuteChanged();
        exportPurchaseOrderCommand.RaiseCanExecuteChanged();
        exportGroupPurchaseOrderCommand.RaiseCanExecuteChanged();
    }

    private void OnRowToleranceChanged(object? sender, EventArgs e)
    {
        // A row's tolerance edit is recorded under its material code so the next rebuild keeps it;
        // only the summary is recomputed here, not the row list.
        if (sender is CompraMaterialViewModel r) { customTolerances[r.Codigo] = r.ToleranciaPct; UpdateSummary(); }
    }

    private void BuildCategoryOptions()
    {
        // Blank categories become 'Sin categoría' and the rest are trimmed, then de-duplicated and
        // sorted ignoring case, with 'Todas' always first. For example, 'Acero', ' acero ' and ''
        // give 'Todas', one 'Acero' entry in whichever casing appears first, then 'Sin categoría'.
        var options = rows.Select(x => string.IsNullOrWhiteSpace(x.Categoria) ? "Sin categoría" : x.Categoria.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        categoryOptions.Clear();
        categoryOptions.Add("Todas");
        foreach (var item in options) categoryOptions.Add(item);
        // Assigning through the property refreshes the view and summary when the previous
        // selection no longer exists among the new rows.
        if (!categoryOptions.Contains(SelectedCategory, StringComparer.OrdinalIgnoreCase))
            SelectedCategory = "Todas";
    }

    /// <summary>
    /// rowsView calls this for each row on every refresh. The search text and the row's code,
    /// description, category and unit go through the material search normaliser, and the row passes
    /// if its normalised text contains the normalised search. Category matching uses the same
    /// blank-to-'Sin categoría' and trim rules as BuildCategoryOptions, so each option selects the
    /// rows it was built from.
    /// </summary>
    private bool FilterRow(object obj)
    {
        if (obj is not CompraMaterialViewModel row) return false;
        var search = materialSearch.Normalize(SearchText);
        if (!string.IsNullOrWhiteSpace(search) && !materialSearch.Normalize(string.Join(' ', row.Codigo, row.Descripcion, row.Categoria, row.Unidad)).Contains(search, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(SelectedCategory, "Todas", StringComparison.OrdinalIgnoreCase) && !string.Equals(string.IsNullOrWhiteSpace(row.Categoria) ? "Sin categoría" : row.Categoria.Trim(), SelectedCategory, StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    private void UpdateSummary()
    {
        // Without a project, only the summary and status texts are reset and the export commands
        // rechecked.
        if (!HasProject)
        {
            SummaryText = "Sin proyecto abierto";
            StatusMessage = "Abre o crea un proyecto para consolidar la lista de compra.";
            exportExcelCommand.RaiseCanExecuteChanged();
            exportRfqCommand.RaiseCanExecuteChanged();
            exportPurchaseOrderCommand.RaiseCanExecuteChanged();
            exportGroupPurchaseOrderCommand.RaiseCanExecuteChanged();
            return;
        }
        // Every total and count below covers only rows visible through the current filter.
        var visibleCount = rowsView.Cast<object>().Count();
        var neto = rowsView.Cast<CompraMaterialViewModel>().Sum(x => x.TotalNetoUf);
        var compra = rowsView.Cast<CompraMaterialViewModel>().Sum(x => x.TotalCompraUf);
        // Falls back to PriceConversion.DefaultValorUfClp when the session has no positive UF
        // value.
        var ufValor = session.ValorUfClp > 0 ? session.ValorUfClp : PriceConversion.DefaultValorUfClp;
        // A row's own CLP total is used when positive; otherwise its UF total is converted. With
        // an exchange value of 1,000, a row with TotalNetoClp 0 and TotalNetoUf 2.5 adds 2,500.
        var netoClp = rowsView.Cast<CompraMaterialViewModel>().Sum(x => x.TotalNetoClp > 0 ? x.TotalNetoClp : x.TotalNetoUf * ufValor);
        var compraClp = rowsView.Cast<CompraMaterialViewModel>().Sum(x => x.TotalCompraClp > 0 ? x.TotalCompraClp : x.TotalCompraUf * ufValor);
        // A row counts as unpriced only when neither its UF nor its CLP unit price is positive.
        var unpriced = rowsView.Cast<CompraMaterialViewModel>().Count(x => x.MatUfUnitario <= 0 && x.MatClpUnitario <= 0);
        SummaryText = $"{visibleCount:N0} visibles · {rows.Count:N0} total · {unpriced:N0} sin precio";
        // True only when rows exist but the filter hides all of them, so an empty list does not
        // show the no-match message.
        HasNoFilterResults = rows.Count > 0 && visibleCount == 0;
        StatusMessage = rows.Count == 0
            ? "Todavía no hay materiales en la lista de compra."
            : HasNoFilterResults
                ? "Sin coincidencias."
                : MuestraUf
                    ? $"Lista consolidada: {neto:N3} UF ($ {netoClp:N0}) neto · {compra:N3} UF ($ {compraClp:N0}) compra."
                    : $"Lista consolidada: $ {netoClp:N0} neto · $ {compraClp:N0} compra.";
        exportExcelCommand.RaiseCanExecuteChanged();
        exportRfqCommand.RaiseCanExecuteChanged();
        exportPurchaseOrderCommand.RaiseCanExecuteChanged();
        exportGroupPurchaseOrderCommand.RaiseCanExecuteChanged();
    }

    private void UpdateProjectSummary()
    {
        ProjectSummary = !HasProject
            ? "Sin proyecto abierto."
            : $"{session.ProjectInfo.Nombre} · {session.Cubicacion.Count:N0} recursos";
    }

    /// <summary>
    /// One enablement rule for every export: an open project, at least one row and export
    /// permission. Filtering does not affect it, so a view that hides every row can still be
    /// exported.
    /// </summary>
    private bool CanExportExcel() => HasProject && rows.Count > 0 && permissions.CanExportDocuments;

    private void ExportExcel()
    {
        if (!CanExportExcel()) return;
        try
        {
            string? path = PromptSaveFile();
            if (path is null) return;
            // The full row list is passed, including rows hidden by the current search or category
            // filter.
            var visibleRows = rows.ToList();
            purchaseListExcel.Export(path, new PurchaseListExcelRequest(session.ProjectInfo.Nombre, ToleranciaPct, visibleRows, MuestraUf, session.ValorUfClp));
            StatusMessage = "Lista de compra exportada: " + Path.GetFileName(path);
            WpfDialogService.Info("Lista de compra", "La exportación se completó correctamente.");
        }
        catch (Exception ex)
        {
            AppLog.Error("Purchases", "Falló exportar lista de compra", ex);
            var message = OperationFailureMessages.ToUserMessage(ex);
            StatusMessage = message;
            WpfDialogService.Error("Exportar lista de compra", message);
        }
    }

    private void ExportRfq()
    {
        if (!CanExportExcel()) return;
        try
        {
            // The project name is sanitised for the default file name; a blank name uses a fixed
            // default.
            string defaultName = string.IsNullOrWhiteSpace(session.ProjectInfo.Nombre) ? "RFQ_Cotizacion_Materiales.xlsx" : "RFQ_" + SanitizeFilename(session.ProjectInfo.Nombre) + ".xlsx";
            var dialog = new SaveFileDialog { Title = "Exportar Solicitud de Cotización para Distribuidores (RFQ)", Filter = "Excel (*.xlsx)|*.xlsx", FileName = defaultName, OverwritePrompt = true };
            if (dialog.ShowDialog() != true) return;
            var visibleRows = rows.ToList();
            // The company name falls back from the offer PDF company to the client and then to the
            // project name, skipping each one that is blank.
            string companyName = !string.IsNullOrWhiteSpace(session.ProjectInfo.OfertaPdf?.CompanyName)
                ? session.ProjectInfo.OfertaPdf.CompanyName
                : (!string.IsNullOrWhiteSpace(session.ProjectInfo.Cliente) ? session.ProjectInfo.Cliente : session.ProjectInfo.Nombre);
            purchaseListExcel.ExportRfq(dialog.FileName, new PurchaseListRfqRequest(session.ProjectInfo.Nombre, companyName, ToleranciaPct, visibleRows));
            StatusMessage = "Solicitud RFQ exportada: " + Path.GetFileName(dialog.FileName);
            WpfDialogService.Info("Solicitud de Cotización (RFQ)", "La plantilla para distribuidores se exportó correctamente lista para enviar por email.");
        }
        catch (Exception ex)
        {
            AppLog.Error("Purchases", "Falló exportar solicitud RFQ", ex);
            var message = OperationFailureMessages.ToUserMessage(ex);
            StatusMessage = message;
            WpfDialogService.Error("Exportar Solicitud RFQ", message);
        }
    }

    /// <summary>
    /// Grouped lists pass the group; any other parameter, including null, goes through the
    /// selection-based export.
    /// </summary>
    public void ExportGroupPurchaseOrder(object? parameter)
    {
        if (parameter is CollectionViewGroup group)
        {
            ExportPurchaseOrderForGroup(group);
        }
        else
        {
            ExportPurchaseOrder();
        }
    }

    public void ExportPurchaseOrderForGroup(CollectionViewGroup group)
    {
        if (!CanExportExcel()) return;
        // Group items are the rows the view placed in that group, so filtered-out rows are
        // excluded, and an empty group exports nothing. A null group name becomes 'Proveedor'.
        var itemsInGroup = group.Items.OfType<CompraMaterialViewModel>().ToList();
        if (itemsInGroup.Count == 0) return;

        string targetName = group.Name?.ToString() ?? "Proveedor";
        ExportPurchaseOrderInternal(itemsInGroup, targetName);
    }

    public void ExportPurchaseOrder()
    {
        if (!CanExportExcel()) return;
        
        // Priority 1: If a material with a specific supplier is selected, export for that supplier
        if (selectedRow is not null && !string.IsNullOrWhiteSpace(selectedRow.Proveedor))
        {
            // The trimmed supplier is matched against every row, filtered or not, ignoring case
            // but without trimming the other rows' values. When nothing matches, execution falls
            // through to the visible-rows export.
            string prov = selectedRow.Proveedor.Trim();
            var itemsInGroup = rows.Where(r => string.Equals(r.Proveedor, prov, StringComparison.OrdinalIgnoreCase)).ToList();
            if (itemsInGroup.Count > 0)
            {
                ExportPurchaseOrderInternal(itemsInGroup, prov);
                return;
            }
        }

        // Priority 2: If no row is selected or has no supplier, export all visible materials
        var allVisibleItems = rowsView.Cast<CompraMaterialViewModel>().ToList();
        // This list is empty when the filter hides every row; the export still proceeds because
        // CanExportExcel counts all rows.
        ExportPurchaseOrderInternal(allVisibleItems, "General");
    }

    /// <summary>
    /// Shared by the selection and group exports. It builds a default file name and folio from the
    /// sanitised project and target names, asks for a path and hands everything to the exporter.
    /// Cancelling the dialog ends the call without changing StatusMessage; any exception is logged,
    /// turned into a user message and shown instead of propagating.
    /// </summary>
    private void ExportPurchaseOrderInternal(IReadOnlyList<CompraMaterialViewModel> items, string targetName)
    {
        try
        {
            string sanitizedTarget = SanitizeFilename(targetName);
            string projName = string.IsNullOrWhiteSpace(session.ProjectInfo.Nombre) ? "Proyecto" : SanitizeFilename(session.ProjectInfo.Nombre);
            string defaultName = $"OC_{projName}_{sanitizedTarget}.xlsx";
            
            var dialog = new SaveFileDialog { Title = "Exportar Orden de Compra (OC) — " + targetName, Filter = "Excel (*.xlsx)|*.xlsx", FileName = defaultName, OverwritePrompt = true };
            if (dialog.ShowDialog() != true) return;

            string companyName = !string.IsNullOrWhiteSpace(session.ProjectInfo.OfertaPdf?.CompanyName)
                ? session.ProjectInfo.OfertaPdf.CompanyName
                : (!string.IsNullOrWhiteSpace(session.ProjectInfo.Cliente) ? session.ProjectInfo.Cliente : session.ProjectInfo.Nombre);
            // For project 'Obra Norte' and target 'Bodega Sur', the folio is
            // 'OC-Obra_Norte-Bodega_Sur-' plus AppClock's current date as yyyyMMdd. The same parts
            // form the default file name 'OC_Obra_Norte_Bodega_Sur.xlsx'.
            string folio = $"OC-{projName}-{sanitizedTarget}-{AppClock.Now:yyyyMMdd}";

            purchaseListExcel.ExportPurchaseOrder(
                dialog.FileName, 
                new PurchaseOrderExcelRequest(
                    session.ProjectInfo.Nombre, 
                    targetName, 
                    companyName, 
                    ToleranciaPct, 
                    items, 
                    MuestraUf, 
                    session.ValorUfClp, 
                    folio));

            StatusMessage = "Orden de Compra exportada: " + Path.GetFileName(dialog.FileName);
            WpfDialogService.Info("Orden de Compra (OC)", $"La Orden de Compra para '{targetName}' con {items.Count:N0} materiales se exportó correctamente en Excel.");
        }
        catch (Exception ex)
        {
            AppLog.Error("Purchases", "Falló exportar orden de compra", ex);
            var message = OperationFailureMessages.ToUserMessage(ex);
            StatusMessage = message;
            WpfDialogService.Error("Exportar Orden de Compra", message);
        }
    }

    
    /// <summary>
    /// Drops every character the platform forbids in file names, then turns spaces into
    /// underscores, so 'Obra: Norte 2' becomes 'Obra_Norte_2'.
    /// </summary>
    private static string SanitizeFilename(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return string.Concat(name.Where(c => !invalid.Contains(c))).Replace(' ', '_');
    }

    /// <summary>
    /// Writes both backing fields directly and raises their notifications by hand, so the view
    /// refreshes and the summary is recomputed once rather than once per setter. The pending
    /// debounce tick is stopped first so it cannot refresh again afterwards, and the final status
    /// message replaces the one UpdateSummary sets.
    /// </summary>
    private void ClearFilters() { searchDebounceTimer.Stop(); searchText = ""; OnPropertyChanged(nameof(SearchText)); OnPropertyChanged(nameof(HasSearchText)); selectedCategory = "Todas"; OnPropertyChanged(nameof(SelectedCategory)); OnPropertyChanged(nameof(HasActiveFilters)); (ClearSearchCommand as RelayCommand)?.RaiseCanExecuteChanged(); rowsView.Refresh(); UpdateSummary(); StatusMessage = "Filtros limpiados."; }
    /// <summary>
    /// Switches between provider grouping and no grouping; from family grouping it goes to provider
    /// grouping.
    /// </summary>
    private void ToggleGroupByProvider() => SelectedGroupingOption = SelectedGroupingOption == GroupingByProvider ? GroupingNone : GroupingByProvider;

    /// <summary>
    /// Existing group descriptions are cleared first so options never stack. 'Familia' is accepted
    /// as an alias for family grouping; any unrecognised text leaves the view ungrouped with both
    /// flags false.
    /// </summary>
    private void ApplyGrouping(string option)
    {
        rowsView.GroupDescriptions.Clear();
        if (string.Equals(option, GroupingByProvider, StringComparison.OrdinalIgnoreCase))
        {
            rowsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(CompraMaterialViewModel.GrupoProveedor)));
            IsGroupedByProvider = true; IsGroupedByFamily = false;
        }
        else if (string.Equals(option, GroupingByFamily, StringComparison.OrdinalIgnoreCase) || string.Equals(option, "Familia", StringComparison.OrdinalIgnoreCase))
        {
            rowsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(CompraMaterialViewModel.GrupoFamilia)));
            IsGroupedByProvider = false; IsGroupedByFamily = true;
        }
        else
        {
            IsGroupedByProvider = false; IsGroupedByFamily = false;
        }
        OnPropertyChanged(nameof(IsGrouped));
        rowsView.Refresh();
    }
    /// <summary>
    /// Loads usages from the purchase list service for the selected code, the session takeoff and
    /// its itemisation. With no row or no project the list stays empty and SelectedUsage becomes
    /// null.
    /// </summary>
    private void UpdateMaterialUsages()
    {
        materialUsages.Clear();
        if (selectedRow is not null && HasProject)
        {
            foreach (var u in purchaseList.GetMaterialUsage(selectedRow.Codigo, session.Cubicacion, session.Itemizado))
                materialUsages.Add(u);
        }
        SelectedUsage = materialUsages.FirstOrDefault();
        OnPropertyChanged(nameof(HasSelectedUsage));
        OnPropertyChanged(nameof(SelectedMaterialHeader));
        OnPropertyChanged(nameof(SelectedMaterialTotalText));
    }

    /// <summary>
    /// Opens the takeoff page at the first takeoff entry whose code equals the selected row's code,
    /// ignoring case; if no entry has that code, it opens the takeoff page without a target.
    /// </summary>
    private void GoToOrigin()
    {
        if (selectedRow is null)
            return;

        var firstItemId = session.Cubicacion
            .Where(c => string.Equals(c.Codigo, selectedRow.Codigo, StringComparison.OrdinalIgnoreCase))
            .Select(c => c.ItemId)
            .FirstOrDefault();

        if (firstItemId is null)
        {
            shell.RequestNavigate(ShellRoute.Takeoff);
            return;
        }

        shell.RequestNavigate(
            ShellRoute.Takeoff,
            new TakeoffNavigationContext(firstItemId, selectedRow.Codigo, selectedRow.Descripcion));
    }

    /// <summary>
    /// Prefers the selected usage when it carries an item id; otherwise it falls back to the row's
    /// first takeoff entry through GoToOrigin.
    /// </summary>
    private void GoToSelectedUsage()
    {
        var usage = SelectedUsage;
        if (usage is not null && !string.IsNullOrWhiteSpace(usage.ItemId))
        {
            shell.RequestNavigate(
                ShellRoute.Takeoff,
                new TakeoffNavigationContext(usage.ItemId, usage.Codigo, usage.Descripcion));
            return;
        }

        GoToOrigin();
    }

    /// <summary>
    /// Returns the chosen path, or null when the dialog is cancelled or closed, since ShowDialog
    /// returns true only on confirmation.
    /// </summary>
    private static string? PromptSaveFile()
    {
        var dialog = new SaveFileDialog { Title = "Exportar lista de compra", Filter = "Excel (*.xlsx)|*.xlsx", FileName = "ListaCompra.xlsx", OverwritePrompt = true };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
