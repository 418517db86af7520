/*
 * Drives the material-control page. It asks the material-control service to build rows from the
 * session's Cubicacion, Materiales and Solicitudes using a tolerance percentage, wraps each result
 * in a row view model and shows the service's summary totals. A default collection view over the
 * rows applies status, floor and text filters; text changes are debounced by a dispatcher timer,
 * and a count line is refreshed after each filter pass. Selecting a row copies its requests and
 * floor breakdown into observable lists and raises notifications for every derived Selected
 * property. Session and tolerance changes rebuild everything through Reload, and the rows can be
 * exported to an Excel workbook.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using MileTo.Wpf.Features.Dashboard;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Navigation;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.MaterialControl;

public sealed class MaterialControlViewModel : SessionAwareViewModelBase, IRefreshablePage
{
    private readonly IShellNavigationHost shell;
    private readonly BudgetProjectSession session;
    private readonly IProjectWorkspaceService workspace;
    private readonly IPermissionService permissions;
    private readonly IMaterialControlService materialControl;

    private readonly ObservableCollection<MaterialControlRowVm> rows = new();
    private readonly ICollectionView rowsView;
    private readonly DispatcherTimer searchDebounceTimer;

    private string searchText = "";
    private string filterMode = "all";
    private MaterialControlRowVm? selectedRow;

    private readonly ObservableCollection<MaterialSolicitudUso> selectedSolicitudes = new();
    private readonly ObservableCollection<MaterialPisoDesglose> selectedDesglosePisos = new();
    private readonly ObservableCollection<string> pisosOptions = new();
    private string selectedPiso = "Todos los pisos";
    /// <summary>
    /// Tolerance passed to the service's Build. It starts at 5, and the ToleranciaPct setter keeps
    /// it within 0–50.
    /// </summary>
    private decimal toleranciaPct = 5m;

    private decimal totalCubicado;
    private decimal totalSolicitado;
    private decimal totalPendiente;
    private decimal totalExceso;
    private int cantidadSobrepedidos;
    private int cantidadPendientes;
    private int cantidadCompletos;
    private double porcentajeGlobal;

    /// <summary>
    /// Convenience constructor that takes the session, workspace, permissions and material-control
    /// service from the app host and forwards them to the main constructor.
    /// </summary>
    public MaterialControlViewModel(
        IShellNavigationHost shell,
        WpfAppHost host)
        : this(
            shell,
            host.Session,
            host.ProjectWorkspace,
            host.Permissions,
            host.MaterialControl)
    {
    }

    /// <summary>
    /// This attribute makes ActivatorUtilities pick this overload when the view model is created
    /// through dependency injection. Commands, the filtered view and the debounce timer are all set
    /// up before Reload runs, because Reload refreshes rowsView and needs it to be assigned.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public MaterialControlViewModel(
        IShellNavigationHost shell,
        BudgetProjectSession session,
        IProjectWorkspaceService workspace,
        IPermissionService permissions,
        IMaterialControlService materialControl)
        : base(session)
    {
        this.shell = shell;
        this.session = session;
        this.workspace = workspace;
        this.permissions = permissions;
        this.materialControl = materialControl;

        RefreshCommand = new RelayCommand(Refresh);
        // Export is enabled only with an open project and at least one row. ExportExcel repeats
        // the same check in case it is invoked without consulting CanExecute.
        ExportExcelCommand = new RelayCommand(ExportExcel, () => HasProject && rows.Count > 0);
        SetFilterCommand = new RelayCommand<string>(SetFilter);
        ClearSearchCommand = new RelayCommand(() => SearchText = string.Empty, () => HasSearchText);
        ResetFiltersCommand = new RelayCommand(ResetFilters, () => HasActiveFilters);
        GoToSolicitudesCommand = new RelayCommand(() => shell.RequestNavigate(ShellRoute.Solicitudes, false));
        OpenProjectCommand = new RelayCommand(() => shell.OpenProjectAsync());

        rowsView = CollectionViewSource.GetDefaultView(rows);
        // FilterItem decides, row by row, what the default view of rows shows to any control bound
        // to it.
        rowsView.Filter = FilterItem;

        // Each search change restarts this 180 ms timer, so filtering runs once after typing
        // pauses instead of on every keystroke. The tick stops the timer so it fires only once per
        // pause.
        searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        searchDebounceTimer.Tick += (_, _) =>
        {
            searchDebounceTimer.Stop();
            rowsView.Refresh();
            UpdateCountText();
        };

        Reload();
    }

    public ObservableCollection<MaterialControlRowVm> Rows => rows;
    public ICollectionView FilteredRows => rowsView;
    public ObservableCollection<MaterialSolicitudUso> SelectedSolicitudes => selectedSolicitudes;
    public ObservableCollection<MaterialPisoDesglose> SelectedDesglosePisos => selectedDesglosePisos;
    public ObservableCollection<string> PisosOptions => pisosOptions;

    public bool HasProject => workspace.HasOpenProject;

    private bool showEmptyState = true;
    public bool ShowEmptyState
    {
        get => showEmptyState;
        private set => SetProperty(ref showEmptyState, value);
    }

    public string SearchText
    {
        get => searchText;
        set
        {
            if (SetProperty(ref searchText, value))
            {
                OnPropertyChanged(nameof(HasSearchText));
                OnPropertyChanged(nameof(HasActiveFilters));
                
                // Without a running WPF application, as in a unit test, there is no dispatcher
                // loop to fire the timer, so filtering happens immediately.
                if (Application.Current == null)
                {
                    rowsView.Refresh();
                    UpdateCountText();
                }
                else
                {
                    searchDebounceTimer.Stop();
                    searchDebounceTimer.Start();
                }
            }
        }
    }

    public bool HasSearchText => !string.IsNullOrWhiteSpace(searchText);

    public string FilterMode
    {
        get => filterMode;
        set
        {
            // Status filters apply at once with no debounce. The four IsFilter flags are re-raised
            // so controls bound to them update.
            if (SetProperty(ref filterMode, value))
            {
                rowsView.Refresh();
                UpdateCountText();
                OnPropertyChanged(nameof(IsFilterAll));
                OnPropertyChanged(nameof(IsFilterAlert));
                OnPropertyChanged(nameof(IsFilterPending));
                OnPropertyChanged(nameof(IsFilterCompleted));
                OnPropertyChanged(nameof(HasActiveFilters));
            }
        }
    }

    public bool IsFilterAll => filterMode == "all";
    public bool IsFilterAlert => filterMode == "alert";
    public bool IsFilterPending => filterMode == "pending";
    public bool IsFilterCompleted => filterMode == "completed";

    public string SelectedPiso
    {
        get => selectedPiso;
        set
        {
            if (SetProperty(ref selectedPiso, value))
            {
                rowsView.Refresh();
                UpdateCountText();
                OnPropertyChanged(nameof(HasActiveFilters));
                OnPropertyChanged(nameof(SelectedPisoLabel));
            }
        }
    }

    /// <summary>
    /// A blank selection is shown with the all-floors label.
    /// </summary>
    public string SelectedPisoLabel => string.IsNullOrWhiteSpace(selectedPiso) ? "Todos los pisos" : selectedPiso;

    /// <summary>
    /// True when search text, a status mode other than 'all', or a specific floor narrows the list.
    /// This value enables ResetFiltersCommand.
    /// </summary>
    public bool HasActiveFilters =>
        HasSearchText ||
        FilterMode != "all" ||
        (!string.IsNullOrWhiteSpace(selectedPiso) && !string.Equals(selectedPiso, "Todos los pisos", StringComparison.OrdinalIgnoreCase));

    public decimal ToleranciaPct
    {
        get => toleranciaPct;
        set
        {
            // The input is clamped before it is stored: setting 80 stores 50, and setting -3
            // stores 0. A changed tolerance rebuilds every row, because it is an input to Build.
            if (SetProperty(ref toleranciaPct, Math.Clamp(value, 0, 50)))
            {
                Reload();
            }
        }
    }

    public MaterialControlRowVm? SelectedRow
    {
        get => selectedRow;
        set
        {
            if (SetProperty(ref selectedRow, value))
            {
                UpdateSelectedDetails();
            }
        }
    }

    public decimal TotalCubicado { get => totalCubicado; private set => SetProperty(ref totalCubicado, value); }
    public decimal TotalSolicitado { get => totalSolicitado; private set => SetProperty(ref totalSolicitado, value); }
    public decimal TotalPendiente { get => totalPendiente; private set => SetProperty(ref totalPendiente, value); }
    public decimal TotalExceso { get => totalExceso; private set => SetProperty(ref totalExceso, value); }

    public int CantidadSobrepedidos { get => cantidadSobrepedidos; private set => SetProperty(ref cantidadSobrepedidos, value); }
    public int CantidadPendientes { get => cantidadPendientes; private set => SetProperty(ref cantidadPendientes, value); }
    public int CantidadCompletos { get => cantidadCompletos; private set => SetProperty(ref cantidadCompletos, value); }
    public double PorcentajeGlobal { get => porcentajeGlobal; private set => SetProperty(ref porcentajeGlobal, value); }

    /// <summary>
    /// Alerts count only over-ordered materials.
    /// </summary>
    public bool TieneAlertas => CantidadSobrepedidos > 0;

    private string summaryCountText = "0 materiales";
    public string SummaryCountText
    {
        get => summaryCountText;
        private set => SetProperty(ref summaryCountText, value);
    }

    public bool HasSelection => SelectedRow != null;

    public string SelectedCodigo => SelectedRow?.Codigo ?? "—";
    public string SelectedDescripcion => SelectedRow?.Descripcion ?? "Seleccione un material";
    public string SelectedUnidad => SelectedRow?.Unidad ?? "UN";
    public string SelectedCategoria => SelectedRow?.Categoria ?? "General";

    public decimal SelectedCubicado => SelectedRow?.CantidadCubicada ?? 0;
    public decimal SelectedSolicitado => SelectedRow?.CantidadSolicitada ?? 0;
    /// <summary>
    /// Shows the excess when the material is over-ordered and the pending quantity otherwise, or 0
    /// with no selection.
    /// </summary>
    public decimal SelectedSaldo => SelectedRow?.TieneSobrepedido == true ? SelectedRow!.CantidadExceso : (SelectedRow?.CantidadPendiente ?? 0);
    /// <summary>
    /// The label is chosen by TieneSobreconsumo, which is a separate flag from the TieneSobrepedido
    /// check that picks SelectedSaldo.
    /// </summary>
    public string SelectedSaldoLabel => SelectedRow?.TieneSobreconsumo == true ? "Sobreconsumo en Faena" : "Falta por Pedir";
    public bool SelectedEsSobrepedido => SelectedRow?.TieneSobrepedido == true;
    public bool SelectedTieneSobreconsumo => SelectedRow?.TieneSobreconsumo == true;

    public string SelectedBadgeStatus => SelectedRow != null ? SelectedRow.EstadoControl.ToUpperInvariant() : "SIN SELECCIÓN";
    /// <summary>
    /// Uses one decimal in the current culture, followed by '(Excedido)' when the material is
    /// over-ordered. With a dot decimal separator, 112.5 over-ordered gives '112.5% (Excedido)'.
    /// </summary>
    public string SelectedPctText => SelectedRow != null ? $"{SelectedRow.PorcentajeAvance:N1}% {(SelectedRow.TieneSobrepedido ? "(Excedido)" : "solicitado")}" : "";
    public double SelectedBarWidthPct => SelectedRow != null ? Math.Clamp(SelectedRow.PorcentajeAvance, 0, 100) : 0;

    public string SelectedSolicitudesCountText => $"{selectedSolicitudes.Count} pedidos registrados";

    public string SelectedPisosResumen => SelectedRow?.PisosResumen ?? "General";
    public int SelectedCantidadPisos => SelectedRow?.CantidadPisos ?? 0;
    public bool HasDesglosePisos => selectedDesglosePisos.Count > 0;

    public ICommand RefreshCommand { get; }
    public ICommand ExportExcelCommand { get; }
    public ICommand SetFilterCommand { get; }
    public ICommand ClearSearchCommand { get; }
    public ICommand ResetFiltersCommand { get; }
    public ICommand GoToSolicitudesCommand { get; }
    public ICommand OpenProjectCommand { get; }

    public void Refresh()
    {
        Reload();
    }

    /// <summary>
    /// Reload is queued on the application dispatcher instead of running in the handler, so the
    /// bound collections change on the UI thread. When Application.Current is null, nothing is
    /// reloaded.
    /// </summary>
    protected override void OnSessionChanged(object? sender, ProjectSessionChangedEventArgs e)
    {
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(Reload);
    }

    private void Reload()
    {
        // The rows and detail lists are cleared first, in both branches.
        rows.Clear();
        selectedSolicitudes.Clear();
        selectedDesglosePisos.Clear();

        // Without an open project, every total and count is zeroed and the floor list falls back
        // to the single all-floors entry.
        if (!HasProject)
        {
            ShowEmptyState = true;
            TotalCubicado = 0;
            TotalSolicitado = 0;
            TotalPendiente = 0;
            TotalExceso = 0;
            CantidadSobrepedidos = 0;
            CantidadPendientes = 0;
            CantidadCompletos = 0;
            PorcentajeGlobal = 0;
            pisosOptions.Clear();
            pisosOptions.Add("Todos los pisos");
            OnPropertyChanged(nameof(TieneAlertas));
            rowsView.Refresh();
            UpdateCountText();
            UpdateSelectedDetails();
            return;
        }

        // The same computed result feeds both the row view models and GetSummary, so the totals
        // describe exactly the rows shown.
        var computedRows = materialControl.Build(
            session.Cubicacion,
            session.Materiales,
            session.Solicitudes,
            toleranciaPct);

        foreach (var item in computedRows)
        {
            rows.Add(new MaterialControlRowVm(item));
        }

        var summary = materialControl.GetSummary(computedRows);
        TotalCubicado = summary.TotalCubicado;
        TotalSolicitado = summary.TotalSolicitado;
        TotalPendiente = summary.TotalPendiente;
        TotalExceso = summary.TotalExceso;
        CantidadSobrepedidos = summary.CantidadSobrepedidos;
        CantidadPendientes = summary.CantidadPendientes;
        CantidadCompletos = summary.CantidadCompletos;
        PorcentajeGlobal = summary.PorcentajeGlobal;
        OnPropertyChanged(nameof(TieneAlertas));

        pisosOptions.Clear();
        pisosOptions.Add("Todos los pisos");
        var uniquePisos = rows
            .SelectMany(r => r.DesglosePisos)
            .Select(p => p.PisoNombre)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p);
        foreach (var p in uniquePisos)
        {
            pisosOptions.Add(p);
        }

        ShowEmptyState = rows.Count == 0;

        // The first row is selected after each rebuild. UpdateSelectedDetails is still called
        // below, so the details are refilled even if the selection reports no change.
        if (rows.Count > 0)
        {
            SelectedRow = rows[0];
        }

        rowsView.Refresh();
        UpdateCountText();
        UpdateSelectedDetails();
    }

    private void SetFilter(string? mode)
    {
        // Blank modes are ignored, and others are lower-cased so 'Alert' selects 'alert'. A mode
        // other than the four known ones lets every row through FilterItem, yet it still counts as
        // an active filter.
        if (string.IsNullOrWhiteSpace(mode)) return;
        FilterMode = mode.ToLowerInvariant();
    }

    private void ResetFilters()
    {
        // The backing fields are written directly so the three setters' separate refreshes and the
        // search debounce are skipped. Notifications are then raised by hand, and the view is
        // refreshed once.
        searchText = string.Empty;
        filterMode = "all";
        selectedPiso = "Todos los pisos";
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(FilterMode));
        OnPropertyChanged(nameof(SelectedPiso));
        OnPropertyChanged(nameof(HasSearchText));
        OnPropertyChanged(nameof(HasActiveFilters));
        OnPropertyChanged(nameof(IsFilterAll));
        OnPropertyChanged(nameof(IsFilterAlert));
        OnPropertyChanged(nameof(IsFilterPending));
        OnPropertyChanged(nameof(IsFilterCompleted));
        rowsView.Refresh();
        UpdateCountText();
    }

    private bool FilterItem(object? obj)
    {
        if (obj is not MaterialControlRowVm row) return false;

        // 'alert' keeps over-ordered rows, 'pending' keeps rows in progress or not yet requested,
        // and 'completed' keeps complete rows. 'all' or any other value skips these checks.
        if (FilterMode == "alert" && !row.TieneSobrepedido) return false;
        if (FilterMode == "pending" && !row.EstaEnProceso && !row.SinPedir) return false;
        if (FilterMode == "completed" && !row.EstaCompleto) return false;

        // A specific floor keeps only rows whose breakdown names that floor, compared without
        // regard to case.
        if (!string.IsNullOrWhiteSpace(selectedPiso) && !string.Equals(selectedPiso, "Todos los pisos", StringComparison.OrdinalIgnoreCase))
        {
            if (!row.DesglosePisos.Any(p => string.Equals(p.PisoNombre, selectedPiso, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
        }

        // The search text is trimmed and matched as a case-insensitive substring of the code,
        // description, category or any floor name, and one match is enough. For example, ' losa '
        // looks for 'losa'.
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var q = SearchText.Trim();
            var matchCode = (row.Codigo ?? "").Contains(q, StringComparison.OrdinalIgnoreCase);
            var matchDesc = (row.Descripcion ?? "").Contains(q, StringComparison.OrdinalIgnoreCase);
            var matchCat = (row.Categoria ?? "").Contains(q, StringComparison.OrdinalIgnoreCase);
            var matchPiso = row.DesglosePisos.Any(p => p.PisoNombre.Contains(q, StringComparison.OrdinalIgnoreCase));

            if (!matchCode && !matchDesc && !matchCat && !matchPiso) return false;
        }

        return true;
    }

    private void UpdateCountText()
    {
        // Enumerating the view yields only rows that pass the filter: 3 visible of 10 gives
        // 'Mostrando 3 de 10 materiales'.
        var cnt = rowsView.Cast<object>().Count();
        SummaryCountText = $"Mostrando {cnt} de {rows.Count} materiales";
    }

    private void UpdateSelectedDetails()
    {
        // The row's lists are copied into observable collections so bound lists receive clear and
        // add notifications.
        selectedSolicitudes.Clear();
        selectedDesglosePisos.Clear();
        if (SelectedRow != null)
        {
            foreach (var req in SelectedRow.Solicitudes)
            {
                selectedSolicitudes.Add(req);
            }
            foreach (var p in SelectedRow.DesglosePisos)
            {
                selectedDesglosePisos.Add(p);
            }
        }
        // The Selected properties are computed from SelectedRow and have no backing fields, so
        // each one must be raised here for bindings to read it again.
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectedCodigo));
        OnPropertyChanged(nameof(SelectedDescripcion));
        OnPropertyChanged(nameof(SelectedUnidad));
        OnPropertyChanged(nameof(SelectedCategoria));
        OnPropertyChanged(nameof(SelectedCubicado));
        OnPropertyChanged(nameof(SelectedSolicitado));
        OnPropertyChanged(nameof(SelectedSaldo));
        OnPropertyChanged(nameof(SelectedSaldoLabel));
        OnPropertyChanged(nameof(SelectedEsSobrepedido));
        OnPropertyChanged(nameof(SelectedTieneSobreconsumo));
        OnPropertyChanged(nameof(SelectedBadgeStatus));
        OnPropertyChanged(nameof(SelectedPctText));
        OnPropertyChanged(nameof(SelectedBarWidthPct));
        OnPropertyChanged(nameof(SelectedSolicitudesCountText));
        OnPropertyChanged(nameof(SelectedPisosResumen));
        OnPropertyChanged(nameof(SelectedCantidadPisos));
        OnPropertyChanged(nameof(HasDesglosePisos));
    }

    private void ExportExcel()
    {
        if (!HasProject || rows.Count == 0) return;

        var dialog = new SaveFileDialog
        {
            Title = "Exportar Informe de Control de Materiales",
            Filter = "Libro de Excel (*.xlsx)|*.xlsx",
            FileName = $"Control_Materiales_{session.ProjectInfo.Nombre.Replace(" ", "_")}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
        };

        if (dialog.ShowDialog() == true)
        {
            // A file held open by another program is reported before any workbook is built.
            if (MileTo.Infrastructure.OperationFailureMessages.IsFileLocked(dialog.FileName))
            {
                WpfDialogService.Error("Archivo en uso", "No se pudo guardar el archivo porque está abierto en otra aplicación (por ejemplo Excel o Adobe Reader) o bloqueado por sincronización en la nube.\n\nQué hacer ahora: Cierra el archivo en la otra aplicación y vuelve a intentar.");
                return;
            }

            try
            {
                // Rows 1–3 hold the title and project lines, row 5 holds the headers, and data
                // starts at row 6 across the same 11 columns.
                using var wb = new XLWorkbook();
                var ws = wb.Worksheets.Add("ControlMateriales");

                // Cabecera
                ws.Cell(1, 1).Value = "INFORME DE CONTROL DE MATERIALES DE OBRA";
                ws.Cell(1, 1).Style.Font.Bold = true;
                ws.Cell(1, 1).Style.Font.FontSize = 14;

                ws.Cell(2, 1).Value = "Proyecto: " + session.ProjectInfo.Nombre + " · " + session.ProjectInfo.Cliente;
                ws.Cell(3, 1).Value = $"Fecha de emisión: {DateTime.Now:dd/MM/yyyy HH:mm}";

                var headerRow = 5;
                ws.Cell(headerRow, 1).Value = "Código";
                ws.Cell(headerRow, 2).Value = "Descripción";
                ws.Cell(headerRow, 3).Value = "Unidad";
                ws.Cell(headerRow, 4).Value = "Categoría";
                ws.Cell(headerRow, 5).Value = "Pisos / Sectores";
                ws.Cell(headerRow, 6).Value = "Cubicado (Presupuesto)";
                ws.Cell(headerRow, 7).Value = "Solicitado (Faena)";
                ws.Cell(headerRow, 8).Value = "Falta por Pedir";
                ws.Cell(headerRow, 9).Value = "Exceso / Sobrepedido";
                ws.Cell(headerRow, 10).Value = "% Avance";
                ws.Cell(headerRow, 11).Value = "Estado";

                var headerRange = ws.Range(headerRow, 1, headerRow, 11);
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Fill.BackgroundColor = XLColor.FromTheme(XLThemeColor.Accent1);
                headerRange.Style.Font.FontColor = XLColor.White;

                int currentRow = headerRow + 1;
                // Every row is written, not just the filtered view, so the file holds all
                // materials whatever filters the page has.
                foreach (var r in rows)
                {
                    ws.Cell(currentRow, 1).Value = r.Codigo;
                    ws.Cell(currentRow, 2).Value = r.Descripcion;
                    ws.Cell(currentRow, 3).Value = r.Unidad;
                    ws.Cell(currentRow, 4).Value = r.Categoria;
                    ws.Cell(currentRow, 5).Value = r.PisosResumen;
                    ws.Cell(currentRow, 6).Value = r.CantidadCubicada;
                    ws.Cell(currentRow, 7).Value = r.CantidadSolicitada;
                    ws.Cell(currentRow, 8).Value = r.CantidadPendiente;
                    ws.Cell(currentRow, 9).Value = r.CantidadExceso;
                    // This is stored as a fraction because the '0.0%' format multiplies by 100: 85
                    // becomes 0.85 and is shown as 85.0%.
                    ws.Cell(currentRow, 10).Value = r.PorcentajeAvance / 100.0;
                    ws.Cell(currentRow, 11).Value = r.EstadoControl;

                    // Over-ordered rows get a pale red fill and a bold red status cell.
                    if (r.TieneSobrepedido)
                    {
                        ws.Range(currentRow, 1, currentRow, 11).Style.Fill.BackgroundColor = XLColor.FromHtml("#FEE2E2");
                        ws.Cell(currentRow, 11).Style.Font.FontColor = XLColor.Red;
                        ws.Cell(currentRow, 11).Style.Font.Bold = true;
                    }

                    currentRow++;
                }

                // The formats cover row 6 through the last row written. The early return ensures
                // at least one data row, so the range is never inverted.
                ws.Range(6, 6, currentRow - 1, 9).Style.NumberFormat.Format = "#,##0.00";
                ws.Range(6, 10, currentRow - 1, 10).Style.NumberFormat.Format = "0.0%";

                ws.Columns().AdjustToContents();
                wb.SaveAs(dialog.FileName);

                WpfDialogService.Info("Exportación Exitosa", "El informe de control de materiales se ha exportado correctamente.");
            }
            catch (Exception ex)
            {
                // Any failure while building or saving the workbook becomes a user message instead
                // of propagating.
                WpfDialogService.Error("Error de Exportación", MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
            }
        }
    }
}
