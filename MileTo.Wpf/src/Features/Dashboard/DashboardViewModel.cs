/*
 * Backs the start page in two modes, chosen by whether a project workspace is open. With no
 * project it shows recent project files and a tender portfolio ("cartera") with per-state KPIs;
 * with a project open it shows a cost cockpit of sale totals, cost split, top partidas, readiness,
 * alerts and a verdict. Load is the single entry point for both modes and rebuilds every bound
 * collection and label from one page state, and Refresh, the debounce timer, the UF update and
 * several commands all route back to it. Portfolio rows carry save and cancel callbacks that write
 * through the pipeline service and reload the list. Recent-project states appear first as unknown
 * and are then refined on a background task, with a generation counter discarding stale results.
 */
namespace MileTo.Wpf.Features.Dashboard;

using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;
using MileTo.Wpf.Features.Project;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Navigation;
using MileTo.Wpf.Shell;
using Velopack;

/// <summary>
/// Most members change bound collections and so run on the UI thread. LoadCartera and the
/// recent-project refresh marshal through the dispatcher when they are not already on it, and
/// Dispose only needs to stop and detach the debounce timer.
/// </summary>
public sealed class DashboardViewModel : ViewModelBase, IRefreshablePage, IDisposable
{
    /// <summary>Colección fuente de licitaciones en cartera.</summary>
    private readonly ObservableCollection<LicitacionRowVm> _carteraItems = new();

    /// <summary>Vista filtrada y ordenada que consume el DataGrid de cartera.</summary>
    private ICollectionView? _filteredCarteraItems;

    /// <summary>Texto de búsqueda global en la cartera.</summary>
    private string _carteraSearchText = "";

    /// <summary>Filtro de estado activo para la cartera ("ALL", "PENDIENTE", "ESTUDIO", "ENVIADO", "ADJUDICADO").</summary>
    private string _carteraStatusFilter = "ALL";

    /// <summary>Pestaña activa del landing de inicio indicando si se muestra 'Proyectos Recientes' (true) o 'Cartera Comercial' (false).</summary>
    private bool _isTabRecientes = true;

    /// <summary>Gets or sets ISTABRECIENTES.</summary>
    public bool IsTabRecientes
    {
        get => _isTabRecientes;
        set
        {
            // Selecting the recent tab clears the portfolio tab through its field rather than its
            // setter, so the portfolio is not reloaded and only the IsTabCartera notification is
            // raised. Setting this to false leaves IsTabCartera unchanged, so both tabs can read
            // false at once.
            if (this.SetProperty(ref _isTabRecientes, value))
            {
                if (value)
                {
                    _isTabCartera = false;
                    this.OnPropertyChanged(nameof(IsTabCartera));
                }
            }
        }
    }

    /// <summary>Pestaña activa de cartera comercial ocupada.</summary>
    private bool _isTabCartera;

    /// <summary>Gets or sets ISTABCARTERA.</summary>
    public bool IsTabCartera
    {
        get => _isTabCartera;
        set
        {
            // Selecting the portfolio tab clears the recent tab by field and then reloads the
            // portfolio from the pipeline service, so every switch to this tab shows fresh rows
            // and KPIs. Clearing it does not select the other tab.
            if (this.SetProperty(ref _isTabCartera, value))
            {
                if (value)
                {
                    _isTabRecientes = false;
                    this.OnPropertyChanged(nameof(IsTabRecientes));
                    this.LoadCartera();
                }
            }
        }
    }

    /// <summary>Gets CARTERAITEMS.</summary>
    public ObservableCollection<LicitacionRowVm> CarteraItems => _carteraItems;

    /// <summary>Gets FILTEREDCARTERAITEMS.</summary>
    public ICollectionView FilteredCarteraItems
    {
        get
        {
            // The view is created lazily on first read, so any Refresh call made before a binding
            // reads this property is skipped by the null-conditional. GetDefaultView returns the
            // one default view WPF keeps for the collection, so this filter also applies to any
            // other control bound directly to CarteraItems.
            if (_filteredCarteraItems is null)
            {
                _filteredCarteraItems = CollectionViewSource.GetDefaultView(_carteraItems);
                _filteredCarteraItems.Filter = this.FilterCarteraPredicate;
            }
            return _filteredCarteraItems;
        }
    }

    /// <summary>Indica si la cartera tiene licitaciones.</summary>
    public bool HasCarteraItems => _carteraItems.Count > 0;

    /// <summary>Gets or sets CARTERASEARCHTEXT.</summary>
    public string CarteraSearchText
    {
        get => _carteraSearchText;
        set
        {
            // A changed search text re-runs FilterCarteraPredicate over every row.
            // HasCarteraSearchText is computed, so its change has to be raised by name here.
            if (this.SetProperty(ref _carteraSearchText, value))
            {
                _filteredCarteraItems?.Refresh();
                this.OnPropertyChanged(nameof(HasCarteraSearchText));
            }
        }
    }

    /// <summary>Indica si la búsqueda tiene texto escrito.</summary>
    public bool HasCarteraSearchText => !string.IsNullOrWhiteSpace(_carteraSearchText);

    /// <summary>Gets or sets CARTERASTATUSFILTER.</summary>
    public string CarteraStatusFilter
    {
        get => _carteraStatusFilter;
        set
        {
            // A changed status filter re-filters the view and raises all five IsFilter flags,
            // because each is computed from _carteraStatusFilter and at most one of them reads
            // true for a known value.
            if (this.SetProperty(ref _carteraStatusFilter, value))
            {
                _filteredCarteraItems?.Refresh();
                this.OnPropertyChanged(nameof(IsFilterAll));
                this.OnPropertyChanged(nameof(IsFilterPending));
                this.OnPropertyChanged(nameof(IsFilterStudy));
                this.OnPropertyChanged(nameof(IsFilterSent));
                this.OnPropertyChanged(nameof(IsFilterWon));
            }
        }
    }

    public bool IsFilterAll
    {
        get => string.Equals(_carteraStatusFilter, "ALL", StringComparison.OrdinalIgnoreCase);
        // Acts only on true, so a radio button being unchecked when another is chosen does not
        // overwrite the filter; the newly checked button's setter decides the value. The four
        // setters below follow the same rule.
        set { if (value) this.CarteraStatusFilter = "ALL"; }
    }

    public bool IsFilterPending
    {
        get => string.Equals(_carteraStatusFilter, "PENDIENTE", StringComparison.OrdinalIgnoreCase);
        set { if (value) this.CarteraStatusFilter = "PENDIENTE"; }
    }

    public bool IsFilterStudy
    {
        get => string.Equals(_carteraStatusFilter, "ESTUDIO", StringComparison.OrdinalIgnoreCase);
        set { if (value) this.CarteraStatusFilter = "ESTUDIO"; }
    }

    public bool IsFilterSent
    {
        get => string.Equals(_carteraStatusFilter, "ENVIADO", StringComparison.OrdinalIgnoreCase);
        set { if (value) this.CarteraStatusFilter = "ENVIADO"; }
    }

    public bool IsFilterWon
    {
        get => string.Equals(_carteraStatusFilter, "ADJUDICADO", StringComparison.OrdinalIgnoreCase);
        set { if (value) this.CarteraStatusFilter = "ADJUDICADO"; }
    }

    /// <summary>Gets or sets kpipendingcount value.</summary>
    private int _kpiPendingCount;
    /// <summary>
    /// Each portfolio KPI below has a private setter and is written only by LoadCartera, which
    /// recomputes all of them in one pass over the pipeline items.
    /// </summary>
    public int KpiPendingCount { get => _kpiPendingCount; private set => this.SetProperty(ref _kpiPendingCount, value); }
    /// <summary>Gets or sets kpipendinguf value.</summary>
    private string _kpiPendingUf = "UF 0";
    /// <summary>
    /// Starting texts such as "UF 0" show only until the first LoadCartera, which runs from the
    /// constructor through InitCartera.
    /// </summary>
    public string KpiPendingUf { get => _kpiPendingUf; private set => this.SetProperty(ref _kpiPendingUf, value); }
    /// <summary>Gets or sets kpipendingdeadlinetext value.</summary>
    private string _kpiPendingDeadlineText = "Sin urgencias";
    public string KpiPendingDeadlineText { get => _kpiPendingDeadlineText; private set => this.SetProperty(ref _kpiPendingDeadlineText, value); }

    /// <summary>Gets or sets kpistudycount value.</summary>
    private int _kpiStudyCount;
    public int KpiStudyCount { get => _kpiStudyCount; private set => this.SetProperty(ref _kpiStudyCount, value); }
    /// <summary>Gets or sets kpistudyuf value.</summary>
    private string _kpiStudyUf = "UF 0";
    public string KpiStudyUf { get => _kpiStudyUf; private set => this.SetProperty(ref _kpiStudyUf, value); }

    /// <summary>Gets or sets kpisentcount value.</summary>
    private int _kpiSentCount;
    public int KpiSentCount { get => _kpiSentCount; private set => this.SetProperty(ref _kpiSentCount, value); }
    /// <summary>Gets or sets kpisentuf value.</summary>
    private string _kpiSentUf = "UF 0";
    public string KpiSentUf { get => _kpiSentUf; private set => this.SetProperty(ref _kpiSentUf, value); }

    /// <summary>Gets or sets kpiwoncount value.</summary>
    private int _kpiWonCount;
    public int KpiWonCount { get => _kpiWonCount; private set => this.SetProperty(ref _kpiWonCount, value); }
    /// <summary>Gets or sets kpiwonpct value.</summary>
    private string _kpiWonPct = "0%";
    /// <summary>
    /// Holds the share of won tenders among those won or sent, with one decimal, as computed near
    /// the end of LoadCartera.
    /// </summary>
    public string KpiWonPct { get => _kpiWonPct; private set => this.SetProperty(ref _kpiWonPct, value); }
    /// <summary>Gets or sets kpiwonuf value.</summary>
    private string _kpiWonUf = "UF 0";
    public string KpiWonUf { get => _kpiWonUf; private set => this.SetProperty(ref _kpiWonUf, value); }

    /// <summary>Gets or sets total registros en cartera.</summary>
    private int _kpiTotalCount;
    /// <summary>
    /// Counts every item returned by the service, including items whose state is outside the four
    /// KPI groups.
    /// </summary>
    public int KpiTotalCount { get => _kpiTotalCount; private set => this.SetProperty(ref _kpiTotalCount, value); }

    /// <summary>
    /// These two and the portfolio commands below are assigned in InitCartera, which the
    /// constructor calls before anything can bind to them; null! only silences the nullability
    /// check until then.
    /// </summary>
    public ICommand SelectTabRecientesCommand { get; private set; } = null!;
    public ICommand SelectTabCarteraCommand { get; private set; } = null!;

    public ICommand OpenNewLicitacionDialogCommand { get; private set; } = null!;
    public ICommand EditLicitacionCommand { get; private set; } = null!;
    public ICommand DeleteLicitacionCommand { get; private set; } = null!;
    public ICommand QuickCreatePresupuestoCommand { get; private set; } = null!;
    public ICommand OpenLicitacionQceCommand { get; private set; } = null!;
    public ICommand ClearCarteraSearchCommand { get; private set; } = null!;
    public ICommand SetCarteraFilterCommand { get; private set; } = null!;

    /// <summary>Servicio de persistencia de la cartera de licitaciones.</summary>
    private ILicitacionPipelineService? _licitacionPipeline;

    /// <summary>
    /// Must run after the shell field is assigned, because it reads shell.Host for the pipeline
    /// service; when there is no host, a new LicitacionPipelineService is created instead. It
    /// creates the row commands before calling LoadCartera because LoadCartera hands those same
    /// command instances to every row it builds.
    /// </summary>
    private void InitCartera()
    {
        _licitacionPipeline = shell.Host?.Services.LicitacionPipeline ?? new LicitacionPipelineService();

        // The recent setter already clears IsTabCartera, so the second assignment changes nothing.
        // In the portfolio command below, IsTabCartera = true is the step that triggers the
        // reload.
        SelectTabRecientesCommand = new RelayCommand(() =>
        {
            this.IsTabRecientes = true;
            this.IsTabCartera = false;
        });

        SelectTabCarteraCommand = new RelayCommand(() =>
        {
            this.IsTabRecientes = false;
            this.IsTabCartera = true;
        });

        OpenNewLicitacionDialogCommand = new RelayCommand(this.ExecuteAddNewInlineLicitacion);
        EditLicitacionCommand = new RelayCommand<LicitacionRowVm>(this.ExecuteEditLicitacion);
        DeleteLicitacionCommand = new RelayCommand<LicitacionRowVm>(this.ExecuteDeleteLicitacion);
        // The async work is started and its task discarded. ExecuteQuickCreatePresupuestoAsync
        // catches every exception from its body and shows a dialog, so failures there do not
        // escape the discarded task.
        QuickCreatePresupuestoCommand = new RelayCommand<LicitacionRowVm>(row => { _ = this.ExecuteQuickCreatePresupuestoAsync(row); });
        OpenLicitacionQceCommand = new RelayCommand<LicitacionRowVm>(row => { _ = this.ExecuteOpenLicitacionQceAsync(row); });
        ClearCarteraSearchCommand = new RelayCommand(() => { CarteraSearchText = ""; });
        // A null parameter from the view falls back to ALL, so the filter field never holds null;
        // FilterCarteraPredicate and the IsFilter flags read that field directly.
        SetCarteraFilterCommand = new RelayCommand<string>(filter => { CarteraStatusFilter = filter ?? "ALL"; });

        this.LoadCartera();
    }

    /// <summary>
    /// Runs once per row on each Refresh of the portfolio view. A row is kept only if it passes
    /// both the state filter and the text search, and any object that is not a LicitacionRowVm is
    /// hidden.
    /// </summary>
    private bool FilterCarteraPredicate(object obj)
    {
        if (obj is not LicitacionRowVm item) return false;

        // 1. Filter by tab status
        if (!string.Equals(_carteraStatusFilter, "ALL", StringComparison.OrdinalIgnoreCase))
        {
            // Each known filter value keeps rows in one state only: PENDIENTE maps to Borrador,
            // ESTUDIO to EnEstudio, ENVIADO to Postulada_Emitida and ADJUDICADO to Adjudicada.
            // These checks compare the exact upper-case text, so a non-ALL value that matches none
            // of them hides nothing at this step.
            if (_carteraStatusFilter == "PENDIENTE" && item.Estado != LicitacionEstado.Borrador) return false;
            if (_carteraStatusFilter == "ESTUDIO" && item.Estado != LicitacionEstado.EnEstudio) return false;
            if (_carteraStatusFilter == "ENVIADO" && item.Estado != LicitacionEstado.Postulada_Emitida) return false;
            if (_carteraStatusFilter == "ADJUDICADO" && item.Estado != LicitacionEstado.Adjudicada) return false;
        }

        // 2. Filter by global search box
        if (!string.IsNullOrWhiteSpace(_carteraSearchText))
        {
            // The query is trimmed and lower-cased once, and each field is lower-cased with the
            // invariant culture and searched as a substring. For example, typing " Hospital "
            // matches a row whose Nombre contains "HOSPITAL" or whose Empresa contains "hospital".
            var query = _carteraSearchText.Trim().ToLowerInvariant();
            // A null field counts as no match rather than throwing, because the null-conditional
            // call yields null and null == true is false. A row matches when any of the four
            // fields contains the query.
            bool matches = (item.Correlativo?.ToLowerInvariant().Contains(query) == true) ||
                           (item.Nombre?.ToLowerInvariant().Contains(query) == true) ||
                           (item.Empresa?.ToLowerInvariant().Contains(query) == true) ||
                           (item.Alcance?.ToLowerInvariant().Contains(query) == true);
            if (!matches) return false;
        }

        return true;
    }

    /// <summary>
    /// Rebuilds the portfolio rows and every portfolio KPI from the pipeline service in one pass.
    /// It is called from the tab setter, InitCartera, LoadLandingState and after every save, delete
    /// or quick-create, so any unsaved draft row present at that moment is dropped from the list.
    /// </summary>
    public void LoadCartera()
    {
        // Nothing loads until InitCartera has set the service.
        if (_licitacionPipeline is null) return;

        var app = System.Windows.Application.Current;
        var dispatcher = app?.Dispatcher;
        // When called from a background thread, the whole method runs again synchronously on the
        // UI dispatcher, because it clears and fills a collection bound to the grid. With no
        // running application it runs on the caller's thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(this.LoadCartera);
            return;
        }

        var items = _licitacionPipeline.GetAll();
        // Clearing and refilling the same collection keeps the default view and its filter
        // attached instead of replacing the bound object.
        _carteraItems.Clear();

        // Per-state sums of the tender amounts are kept as decimals and formatted only at the end,
        // so no rounding happens while summing.
        decimal pendingUf = 0;
        decimal studyUf = 0;
        decimal sentUf = 0;
        decimal wonUf = 0;
        int pendingCount = 0, studyCount = 0, sentCount = 0, wonCount = 0;
        // Starts at int.MaxValue, which means no pending tender with a deadline was seen. The
        // deadline text below checks for it to show the "no urgencies" message.
        int minHoursToDeadline = int.MaxValue;

        foreach (var item in items)
        {
            // Every row gets the same shared command instances and two callbacks, which the row
            // calls when the user confirms or cancels an inline edit.
            var row = new LicitacionRowVm(item)
            {
                CreatePresupuestoCommand = QuickCreatePresupuestoCommand,
                OpenQceCommand = OpenLicitacionQceCommand,
                EditCommand = EditLicitacionCommand,
                DeleteCommand = DeleteLicitacionCommand,
                OnSaveRequested = row =>
                {
                    // Saving writes the row's item through the service and then rebuilds the whole
                    // list, so the row object is replaced and every KPI is recomputed. The
                    // null-forgiving operator relies on the early return above having found the
                    // service set.
                    _licitacionPipeline!.Save(row.Item);
                    this.LoadCartera();
                },
                OnCancelRequested = row =>
                {
                    // Rows loaded from the service stay in place on cancel; only a row that
                    // reports IsNew is removed. HasCarteraItems and the view are refreshed by hand
                    // because nothing else recomputes them here.
                    if (row.IsNew)
                    {
                        _carteraItems.Remove(row);
                        this.OnPropertyChanged(nameof(HasCarteraItems));
                        _filteredCarteraItems?.Refresh();
                    }
                }
            };
            _carteraItems.Add(row);

            // Only the four listed states feed the KPI counts and sums. An item in any other state
            // is still shown as a row and counted in KpiTotalCount.
            switch (item.Estado)
            {
                case LicitacionEstado.Borrador:
                    pendingCount++;
                    pendingUf += item.MontoUf;
                    // Both sides are dates at midnight, so this is always a whole multiple of 24.
                    // A deadline today gives 0, tomorrow 24, in three days 72, and yesterday -24.
                    // A tender with no deadline set (DateTime.MinValue) is left out.
                    var h = (int)(item.FechaTope.Date - DateTime.Today).TotalHours;
                    // Keeps the smallest hour count across pending tenders, so the most overdue or
                    // nearest deadline wins. For instance, deadlines at -24 and 72 give -24, which
                    // the text below reports as overdue.
                    if (item.FechaTope != DateTime.MinValue && h < minHoursToDeadline) minHoursToDeadline = h;
                    break;
                case LicitacionEstado.EnEstudio:
                    studyCount++;
                    studyUf += item.MontoUf;
                    break;
                case LicitacionEstado.Postulada_Emitida:
                    sentCount++;
                    sentUf += item.MontoUf;
                    break;
                case LicitacionEstado.Adjudicada:
                    wonCount++;
                    wonUf += item.MontoUf;
                    break;
            }
        }

        KpiPendingCount = pendingCount;
        // Amounts are shown with no decimals and the current culture's group separator, so a sum
        // of 1234.6 shows as "UF 1,235" under an English culture.
        KpiPendingUf = $"UF {pendingUf:N0}";
        // From 0 to 48 hours the text shows hours, never fewer than 24, so today (0) and tomorrow
        // (24) both read "24h" and two days read "48h". Any negative value reads as overdue. A
        // larger real value is shown in whole days, so 72 gives "3 d". int.MaxValue gives the
        // no-urgency text.
        if (minHoursToDeadline <= 48 && minHoursToDeadline >= 0) KpiPendingDeadlineText = $"Próx. fatal: {Math.Max(minHoursToDeadline, 24)}h";
        else if (minHoursToDeadline < 0) KpiPendingDeadlineText = "¡Plazo vencido!";
        else if (minHoursToDeadline != int.MaxValue) KpiPendingDeadlineText = $"Próx. vencimiento: {minHoursToDeadline / 24} d";
        else KpiPendingDeadlineText = "Sin urgencias activas";

        KpiStudyCount = studyCount;
        KpiStudyUf = $"UF {studyUf:N0}";

        KpiSentCount = sentCount;
        KpiSentUf = $"UF {sentUf:N0}";

        KpiWonCount = wonCount;
        KpiWonUf = $"UF {wonUf:N0}";

        // The win rate uses only won and sent tenders as its base. With 3 won and 9 sent the base
        // is 12 and the rate is 25.0%; with none in either state it reads 0.0% instead of dividing
        // by zero.
        int closedCount = wonCount + sentCount;
        double winPct = closedCount > 0 ? ((double)wonCount / closedCount) * 100.0 : 0.0;
        KpiWonPct = $"{winPct:0.0}%";

        // Uses the service result directly, so it ignores the view's current filter and search.
        KpiTotalCount = items.Count;

        // HasCarteraItems is computed from the collection count, so its change is raised here
        // after the rebuild.
        this.OnPropertyChanged(nameof(HasCarteraItems));
        _filteredCarteraItems?.Refresh();
    }

    /// <summary>
    /// Adds an unsaved draft row at the end of the list for inline editing. It is persisted only
    /// when the row requests a save.
    /// </summary>
    private void ExecuteAddNewInlineLicitacion()
    {
        if (_licitacionPipeline is null) return;

        // The state filter and the search are reset first so the new Borrador row, which starts
        // without a name, is not hidden by the current view.
        if (!string.Equals(_carteraStatusFilter, "ALL", StringComparison.OrdinalIgnoreCase))
            CarteraStatusFilter = "ALL";
        if (!string.IsNullOrWhiteSpace(_carteraSearchText))
            CarteraSearchText = "";

        // Asks the service for the next correlative. Cancelling this row afterwards makes no
        // further call to the service.
        string nextCorr = _licitacionPipeline.GetNextCorrelativo();
        // The draft gets a deadline seven days from today and the Borrador state. Once saved, it
        // counts as pending, and its 168-hour lead shows as "7 d" if it is the nearest deadline.
        var newItem = new LicitacionItem
        {
            Correlativo = nextCorr,
            FechaTope = DateTime.Today.AddDays(7),
            Estado = LicitacionEstado.Borrador,
            Estimador = "Joaquín"
        };

        // Unlike rows built in LoadCartera, this row is flagged isNew, and its cancel callback
        // removes it without checking any flag.
        var row = new LicitacionRowVm(newItem, isNew: true)
        {
            CreatePresupuestoCommand = QuickCreatePresupuestoCommand,
            OpenQceCommand = OpenLicitacionQceCommand,
            EditCommand = EditLicitacionCommand,
            DeleteCommand = DeleteLicitacionCommand,
            OnSaveRequested = row =>
            {
                _licitacionPipeline!.Save(row.Item);
                this.LoadCartera();
            },
            OnCancelRequested = row =>
            {
                _carteraItems.Remove(row);
                this.OnPropertyChanged(nameof(HasCarteraItems));
                _filteredCarteraItems?.Refresh();
            }
        };

        // HasCarteraItems and the view are refreshed by hand because this row is added outside
        // LoadCartera.
        _carteraItems.Add(row);
        this.OnPropertyChanged(nameof(HasCarteraItems));
        _filteredCarteraItems?.Refresh();
    }

    private void ExecuteEditLicitacion(LicitacionRowVm? row)
    {
        if (row is null) return;
        // The row itself handles editing; saving or cancelling comes back through the callbacks
        // set when the row was built.
        row.StartEdit();
    }

    private void ExecuteDeleteLicitacion(LicitacionRowVm? row)
    {
        if (row is null || _licitacionPipeline is null) return;

        // Deletion happens only after the user confirms a warning dialog that shows the
        // correlative and the name; declining returns without touching the service.
        if (!WpfDialogService.Confirm("Eliminar Licitación",
                $"¿Estás seguro de que deseas eliminar la licitación \"{row.Correlativo} — {row.Nombre}\" de la cartera?",
                isWarning: true)) return;

        // Deletes by the row's Id and reloads, which rebuilds every row and KPI.
        _licitacionPipeline.Delete(row.Id);
        this.LoadCartera();
    }

    /// <summary>
    /// Links a portfolio row to a .qce budget named after its correlative. An existing file is
    /// reused and opened; otherwise a new project is created with preference defaults, saved there,
    /// opened and shown on the takeoff page. In both branches the item moves to EnEstudio and is
    /// saved before the file opens, and any exception after the null check ends in an error dialog.
    /// </summary>
    private async Task ExecuteQuickCreatePresupuestoAsync(LicitacionRowVm? row)
    {
        if (row is null) return;
        try
        {
            var host = shell.Host;
            // The target folder defaults to a subfolder of the user's Documents. It is replaced by
            // the preferred project folder only when that folder is set and already exists, and
            // CreateDirectory then makes sure the chosen folder is present.
            var projectsFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Presupuestos Electricos");

            var userPrefs = host?.UserPreferencesStore.Load();
            if (!string.IsNullOrWhiteSpace(userPrefs?.DefaultProjectFolder) && Directory.Exists(userPrefs.DefaultProjectFolder))
            {
                projectsFolder = userPrefs.DefaultProjectFolder;
            }

            Directory.CreateDirectory(projectsFolder);

            // Hyphens and spaces are removed. If no capital A remains and at least six characters
            // are left, the name is rebuilt as "PEL" plus the middle characters (all but the first
            // three and the last four), then "A", then the last four. For example, "PEL-0012-2024"
            // becomes "PEL00122024" and then "PEL0012A2024". A correlative that already contains
            // "A" is used as stripped.
            string baseFileName = row.Correlativo.Replace("-", "").Replace(" ", "");
            if (!baseFileName.Contains("A") && baseFileName.Length >= 6)
            {
                string numericPart = baseFileName.Substring(3, baseFileName.Length - 7);
                string yearPart = baseFileName.Substring(baseFileName.Length - 4);
                baseFileName = "PEL" + numericPart + "A" + yearPart;
            }

            string fullPath = Path.Combine(projectsFolder, $"{baseFileName}.qce");

            // If a file already exists at the derived path, it is linked and opened as it is,
            // without creating a project over it. A second quick-create for the same tender takes
            // this branch.
            if (File.Exists(fullPath))
            {
                // Linking sets the file path and the EnEstudio state, then saves and reloads the
                // portfolio before the project is opened.
                row.Item.QceFilePath = fullPath;
                row.Item.Estado = LicitacionEstado.EnEstudio;
                _licitacionPipeline?.Save(row.Item);
                this.LoadCartera();
                await shell.OpenRecentProjectAsync(fullPath);
                return;
            }

            // Creating a project needs the host's session and workspace. Without a host, nothing
            // is created or saved beyond the folder.
            if (host is not null)
            {
                var session = host.Session;
                var userName = session.ProjectInfo.UsuarioNombre;
                var userRole = session.ProjectInfo.UsuarioRol;

                // Markup percentages and currency come from user preferences, with fixed fallbacks
                // of 14, 18, 3 and 2 percent and "UF" when preferences are missing or the currency
                // is blank.
                decimal defGg = userPrefs?.DefaultGastosGeneralesPct ?? 14.0m;
                decimal defUt = userPrefs?.DefaultUtilidadPct ?? 18.0m;
                decimal defMer = userPrefs?.DefaultMermasPct ?? 3.0m;
                decimal defHer = userPrefs?.DefaultHerramientasPct ?? 2.0m;
                string defMoneda = !string.IsNullOrWhiteSpace(userPrefs?.DefaultMoneda) ? userPrefs.DefaultMoneda : "UF";

                // NewProject runs before InitializeProjectParameters, which fills in the tender's
                // name and company, an empty third value, the chosen currency and the default
                // closing policy.
                session.NewProject(userName, userRole, defGg, defUt, defMer, defHer, defMoneda);
                session.InitializeProjectParameters(
                    row.Nombre,
                    row.Empresa,
                    "",
                    defMoneda,
                    ClosingPolicySelection.Default());

                // The project is written to disk before the tender item is updated, so an
                // exception here leaves the item unchanged and shows the error dialog.
                await host.ProjectWorkspace.SaveAsAsync(fullPath);

                row.Item.QceFilePath = fullPath;
                row.Item.Estado = LicitacionEstado.EnEstudio;
                _licitacionPipeline?.Save(row.Item);
                // The portfolio reloads before the project opens, so the row already shows its new
                // state and file link.
                this.LoadCartera();

                await shell.OpenRecentProjectAsync(fullPath);
                // Only a newly created project navigates to takeoff; the existing-file branch
                // above stops after opening.
                shell.RequestNavigate(MileTo.Wpf.Navigation.ShellRoute.Takeoff);
            }
        }
        catch (Exception ex)
        {
            WpfDialogService.Error("Crear Presupuesto Rápido", "No se pudo generar el archivo .qce:\n" + ex.Message);
        }
    }

    /// <summary>
    /// Opens the linked budget when the row has one. Otherwise it falls back to quick-create, which
    /// also reuses a file already present at the derived path.
    /// </summary>
    private async Task ExecuteOpenLicitacionQceAsync(LicitacionRowVm? row)
    {
        if (row is null) return;

        if (row.HasQceFile && !string.IsNullOrWhiteSpace(row.QceFilePath))
        {
            await shell.OpenRecentProjectAsync(row.QceFilePath);
        }
        else
        {
            await this.ExecuteQuickCreatePresupuestoAsync(row);
        }
    }

    /// <summary>Gets or sets blockingalertcount value.</summary>
    private int blockingAlertCount;
    /// <summary>Gets or sets blockingalertcount value.</summary>
    public int BlockingAlertCount
    {
        get => blockingAlertCount;
        private set
        {
            // VerdictActionLabel, BlockingAlertLabel and HasBlockingAlerts are computed from this
            // count, so they are raised here whenever it changes.
            if (this.SetProperty(ref blockingAlertCount, value))
            {
                this.OnPropertyChanged(nameof(VerdictActionLabel));
                this.OnPropertyChanged(nameof(BlockingAlertLabel));
                this.OnPropertyChanged(nameof(HasBlockingAlerts));
            }
        }
    }

    /// <summary>Gets or sets verdictactionlabel value.</summary>
    public string VerdictActionLabel =>
        this.BlockingAlertCount > 0 ? "Resolver " + DashboardCockpitComposer.BlockingLabel(this.BlockingAlertCount) : "Ver revisión";
    /// <summary>Gets or sets blockingalertlabel value.</summary>
    public string BlockingAlertLabel => DashboardCockpitComposer.BlockingLabel(this.BlockingAlertCount);

    /// <summary>Gets or sets topPartidasSearchText value.</summary>
    private string topPartidasSearchText = "";
    /// <summary>Gets or sets topPartidasSearchText value.</summary>
    public string TopPartidasSearchText
    {
        get => this.topPartidasSearchText;
        set
        {
            // The search text feeds FilteredCockpitPartidas and its count label, both computed on
            // read, so their changes are raised by name.
            if (this.SetProperty(ref this.topPartidasSearchText, value))
            {
                this.OnPropertyChanged(nameof(FilteredCockpitPartidas));
                this.OnPropertyChanged(nameof(HasTopPartidasSearchText));
                this.OnPropertyChanged(nameof(FilteredCockpitPartidasCountLabel));
            }
        }
    }

    /// <summary>Gets or sets hastoppartidassearchtext value.</summary>
    public bool HasTopPartidasSearchText => !string.IsNullOrWhiteSpace(this.topPartidasSearchText);

    /// <summary>Limpia el filtro de búsqueda de partidas del cockpit.</summary>
    public void ClearTopPartidasSearch()
    {
        // Goes through the property setter rather than the field, so the filtered list and its
        // labels are raised again.
        this.TopPartidasSearchText = "";
    }

    /// <summary>Gets or sets cleartoppartidassearchcommand value.</summary>
    public System.Windows.Input.ICommand ClearTopPartidasSearchCommand => new RelayCommand(this.ClearTopPartidasSearch);

    /// <summary>Gets partidas del cockpit filtradas por búsqueda.</summary>
    public System.Collections.Generic.IEnumerable<DashboardPartidaVm> FilteredCockpitPartidas
    {
        get
        {
            // Filters are applied in the order category, Pareto class, then text. The query is
            // deferred, so every enumeration, by the view or by the count label, walks TopPartidas
            // again.
            var q = this.TopPartidas.AsEnumerable();
            if (!string.IsNullOrEmpty(this.SelectedCategoryFilter))
            {
                q = q.Where(p => p.Category == this.SelectedCategoryFilter);
            }
            if (!string.IsNullOrEmpty(this.SelectedParetoFilter))
            {
                q = q.Where(p => p.ParetoClass == this.SelectedParetoFilter);
            }
            if (!string.IsNullOrWhiteSpace(this.topPartidasSearchText))
            {
                // The term is trimmed and matched case-insensitively as a substring of the item
                // code or the partida description; a null field never matches.
                var term = this.topPartidasSearchText.Trim();
                q = q.Where(p =>
                    (p.Item?.Contains(term, StringComparison.OrdinalIgnoreCase) == true) ||
                    (p.Partida?.Contains(term, StringComparison.OrdinalIgnoreCase) == true)
                );
            }
            return q;
        }
    }

    /// <summary>Gets or sets filteredcockpitpartidascountlabel value.</summary>
    public string FilteredCockpitPartidasCountLabel
    {
        get
        {
            // Compares the filtered count with the full list. With 10 partidas of which 3 match,
            // the label is "3 de 10"; with no filter, or a filter that keeps all 10, it is "10
            // partidas".
            var total = this.TopPartidas.Count;
            var filtered = this.FilteredCockpitPartidas.Count();
            if (filtered != total)
            {
                return $"{filtered} de {total}";
            }
            return $"{total} partidas";
        }
    }

    /// <summary>Gets or sets recalculatedashboardcommand value.</summary>
    public ICommand RecalculateDashboardCommand => new RelayCommand(() =>
    {
        // Rebuilds the whole dashboard from the session and then asks the shell to refresh its
        // chrome.
        this.Load();
        shell.RefreshChrome();
    });

    /// <summary>Gets or sets saveprojectquickcommand value.</summary>
    public ICommand SaveProjectQuickCommand => new RelayCommand(async () =>
    {
        // Saves through the shell first and reloads only after the save has finished.
        await shell.SaveProjectAsync();
        this.Load();
    });

    /// <summary>Gets or sets gotoitemizadodirectcommand value.</summary>
    public ICommand GoToItemizadoDirectCommand => new RelayCommand(() => shell.RequestNavigate(ShellRoute.Itemized));
    /// <summary>Gets or sets gototakeoffdirectcommand value.</summary>
    public ICommand GoToTakeoffDirectCommand => new RelayCommand(() => shell.RequestNavigate(ShellRoute.Takeoff));
    /// <summary>Gets or sets gotoapudirectcommand value.</summary>
    public ICommand GoToApuDirectCommand => new RelayCommand(() => shell.RequestNavigate(ShellRoute.Apu));
    /// <summary>Gets or sets gotoCostodirectcommand value.</summary>
    public ICommand GoToCostoDirectCommand => new RelayCommand(() => shell.RequestNavigate(ShellRoute.Costo));

    /// <summary>Gets or sets navigatekpicardcommand value.</summary>
    public ICommand NavigateKpiCardCommand => new RelayCommand<DashboardKpiCardVm>(kpi =>
    {
        if (kpi is null) return;
        // Routes a KPI card by keywords in its upper-cased title, checked in order, so the first
        // match wins. A title with both "MARGEN" and "VENTA" goes to the itemized page because
        // VENTA is tested first, and a title with no known keyword also goes there.
        var title = kpi.Title.ToUpperInvariant();
        if (title.Contains("VENTA") || title.Contains("PRECIO"))
        {
            shell.RequestNavigate(ShellRoute.Itemized);
        }
        else if (title.Contains("LISTAS") || title.Contains("PARTIDAS"))
        {
            shell.RequestNavigate(ShellRoute.Review);
        }
        else if (title.Contains("M²"))
        {
            shell.RequestNavigate(ShellRoute.Project);
        }
        else if (title.Contains("RIESGO") || title.Contains("CONCENTRACIÓN"))
        {
            shell.RequestNavigate(ShellRoute.Review);
        }
        else if (title.Contains("MARGEN") || title.Contains("COSTO"))
        {
            shell.RequestNavigate(ShellRoute.Costo);
        }
        else
        {
            shell.RequestNavigate(ShellRoute.Itemized);
        }
    });

    /// <summary>Gets projectlocationlabel value.</summary>
    public string ProjectLocationLabel => !string.IsNullOrWhiteSpace(session.CurrentLocation) ? session.CurrentLocation : "Sin ubicación";
    /// <summary>Gets projectstatuslabel value.</summary>
    public string ProjectStatusLabel => !string.IsNullOrWhiteSpace(session.CurrentBudgetStatus) ? session.CurrentBudgetStatus : "Borrador";
    /// <summary>Gets or sets projectcurrencydisplay value.</summary>
    public string ProjectCurrencyDisplay => session.ProjectCurrency == "CLP" ? "Moneda: CLP ($)" : $"{session.ProjectCurrency} · UF ${session.ValorUfClp:N0}";
    /// <summary>Gets or sets projectlockstatusdisplay value.</summary>
    public string ProjectLockStatusDisplay => !session.IsReadOnly ? "Editor Exclusivo" : (!string.IsNullOrWhiteSpace(session.ReadOnlyReason) ? $"Solo Lectura ({session.ReadOnlyReason})" : "Solo Lectura");
    /// <summary>Gets or sets isprojectreadonly value.</summary>
    public bool IsProjectReadOnly => session.IsReadOnly;

    /// <summary>Gets or sets greetingtext value.</summary>
    public string GreetingText
    {
        get
        {
            // Prefers the display name and falls back to the e-mail; when both are blank, the
            // greeting has no name.
            var context = MileTo.Wpf.Auth.CollaborationSessionBridge.CurrentUserContext();
            var name = string.IsNullOrWhiteSpace(context.DisplayName) ? context.Email : context.DisplayName;
            return string.IsNullOrWhiteSpace(name) ? "Buenos días" : $"Buenos días, {name}";
        }
    }

    /// <summary>Gets or sets closingpolicylabel value.</summary>
    private string closingPolicyLabel = "Costo + Markup";
    /// <summary>Gets or sets closingpolicylabel value.</summary>
    public string ClosingPolicyLabel
    {
        get => this.closingPolicyLabel;
        private set => this.SetProperty(ref this.closingPolicyLabel, value);
    }

    /// <summary>Gets or sets projectclient value.</summary>
    private string projectClient = "";
    /// <summary>Gets or sets projectclient value.</summary>
    public string ProjectClient
    {
        get => this.projectClient;
        private set => this.SetProperty(ref this.projectClient, value);
    }

    /// <summary>Gets or sets project title.</summary>
    private string projectTitle = "";
    /// <summary>Gets or sets project title.</summary>
    public string ProjectTitle
    {
        get => this.projectTitle;
        private set => this.SetProperty(ref this.projectTitle, value);
    }

    private string costGo = "—";
    public string CostGo
    {
        get => this.costGo;
        private set => this.SetProperty(ref this.costGo, value);
    }

    private string costMargin = "—";
    public string CostMargin
    {
        get => this.costMargin;
        private set => this.SetProperty(ref this.costMargin, value);
    }

    private string margenRealPctLabel = "—";
    public string MargenRealPctLabel
    {
        get => this.margenRealPctLabel;
        private set => this.SetProperty(ref this.margenRealPctLabel, value);
    }

    /// <summary>Gets or sets goSharewidth value.</summary>
    private GridLength goShareWidth = new(0);
    /// <summary>Gets or sets goSharewidth value.</summary>
    public GridLength GoShareWidth
    {
        get => this.goShareWidth;
        private set => this.SetProperty(ref this.goShareWidth, value);
    }

    /// <summary>Gets or sets marginSharewidth value.</summary>
    private GridLength marginShareWidth = new(0);
    /// <summary>Gets or sets marginSharewidth value.</summary>
    public GridLength MarginShareWidth
    {
        get => this.marginShareWidth;
        private set => this.SetProperty(ref this.marginShareWidth, value);
    }

    /// <summary>Gets or sets parETosummary value.</summary>
    private DashboardParetoSummary paretoSummary = DashboardParetoSummary.Empty;

    /// <summary>Gets or sets parETosummary.</summary>
    public DashboardParetoSummary ParetoSummary
    {
        get => this.paretoSummary;
        private set => this.SetProperty(ref this.paretoSummary, value);
    }

    /// <summary>Gets or sets waterfall value.</summary>
    private DashboardWaterfallVm waterfall = DashboardWaterfallVm.Empty;

    /// <summary>Gets or sets waterfall.</summary>
    public DashboardWaterfallVm Waterfall
    {
        get => this.waterfall;
        private set => this.SetProperty(ref this.waterfall, value);
    }

    /// <summary>Gets or sets composition value.</summary>
    private DashboardCompositionVm composition = DashboardCompositionVm.Empty;

    /// <summary>Gets or sets composition.</summary>
    public DashboardCompositionVm Composition
    {
        get => this.composition;
        private set => this.SetProperty(ref this.composition, value);
    }

    /// <summary>Gets or sets readiness value.</summary>
    private DashboardReadinessContract readiness = DashboardReadinessContract.Empty;

    /// <summary>Gets or sets readiness.</summary>
    public DashboardReadinessContract Readiness
    {
        get => this.readiness;
        private set => this.SetProperty(ref this.readiness, value);
    }

    /// <summary>Gets or sets veredicto title value.</summary>
    private string verdictTitle = "Sin itemizado";
    /// <summary>Gets or sets veredicto title value.</summary>
    public string VerdictTitle
    {
        get => this.verdictTitle;
        private set => this.SetProperty(ref this.verdictTitle, value);
    }
    /// <summary>Gets or sets veredicto reason value.</summary>
    private string verdictReason = "";
    /// <summary>Gets or sets veredicto reason value.</summary>
    public string VerdictReason
    {
        get => this.verdictReason;
        private set => this.SetProperty(ref this.verdictReason, value);
    }
    /// <summary>Gets or sets veredicto kind value.</summary>
    private string verdictKind = "mute";
    /// <summary>Gets or sets veredicto kind value.</summary>
    public string VerdictKind
    {
        get => this.verdictKind;
        private set
        {
            // IsVerdictOk, IsVerdictWarn and IsVerdictBad are computed from this string and raised
            // here. A kind other than ok, warn or bad leaves all three false, which selects the
            // muted verdict brush.
            if (this.SetProperty(ref this.verdictKind, value))
            {
                this.OnPropertyChanged(nameof(this.IsVerdictOk));
                this.OnPropertyChanged(nameof(this.IsVerdictWarn));
                this.OnPropertyChanged(nameof(this.IsVerdictBad));
            }
        }
    }
    /// <summary>Gets or sets veredicto ok value.</summary>
    public bool IsVerdictOk => this.verdictKind == "ok";
    /// <summary>Gets or sets veredicto warn value.</summary>
    public bool IsVerdictWarn => this.verdictKind == "warn";
    /// <summary>Gets or sets veredicto bad value.</summary>
    public bool IsVerdictBad => this.verdictKind == "bad";

    /// <summary>Gets or sets sElectedParETofilter value.</summary>
    private string? selectedParetoFilter = null;

    /// <summary>Gets or sets selectedParETofilter.</summary>
    public string? SelectedParetoFilter
    {
        get => this.selectedParetoFilter;
        set
        {
            // A Pareto filter change raises both filtered lists, the count label and the four
            // class flags; null or empty means every class.
            if (this.SetProperty(ref this.selectedParetoFilter, value))
            {
                this.OnPropertyChanged(nameof(this.FilteredTopPartidas));
                this.OnPropertyChanged(nameof(this.FilteredCockpitPartidas));
                this.OnPropertyChanged(nameof(this.FilteredCockpitPartidasCountLabel));
                this.OnPropertyChanged(nameof(this.IsParetoFilterAll));
                this.OnPropertyChanged(nameof(this.IsParetoFilterA));
                this.OnPropertyChanged(nameof(this.IsParetoFilterB));
                this.OnPropertyChanged(nameof(this.IsParetoFilterC));
            }
        }
    }

    /// <summary>Gets or sets isParetoFilterAll value.</summary>
    public bool IsParetoFilterAll => string.IsNullOrEmpty(this.selectedParetoFilter);
    /// <summary>Gets or sets isParetoFilterA value.</summary>
    public bool IsParetoFilterA => this.selectedParetoFilter == "A";
    /// <summary>Gets or sets isParetoFilterB value.</summary>
    public bool IsParetoFilterB => this.selectedParetoFilter == "B";
    /// <summary>Gets or sets isParetoFilterC value.</summary>
    public bool IsParetoFilterC => this.selectedParetoFilter == "C";

    /// <summary>Gets or sets gotopartidacommand value.</summary>
    public ICommand GoToPartidaCommand { get; }
    /// <summary>Gets or sets goToApuPartidaCommand value.</summary>
    public ICommand GoToApuPartidaCommand { get; }

    /// <summary>Gets or sets setparETofilterCommand value.</summary>
    public ICommand SetParetoFilterCommand { get; }

    /// <summary>Gets or sets veredicto square brush value.</summary>
    public Brush VerdictSquareBrush => this.IsVerdictOk ? DashboardKpiBrushes.Green :
        this.IsVerdictWarn ? DashboardKpiBrushes.AmberRisk :
        this.IsVerdictBad ? DashboardKpiBrushes.DangerDark :
        DashboardKpiBrushes.Muted;

    /// <summary>Gets or sets statumeterFill value.</summary>
    public GridLength StatusMeterFill => new(Math.Max(0.001, this.OfferReadinessRingPercent), GridUnitType.Star);

    /// <summary>Gets or sets statumeterRemain value.</summary>
    public GridLength StatusMeterRemain => new(Math.Max(0.001, 100.0 - this.OfferReadinessRingPercent), GridUnitType.Star);

    /// <summary>Gets or sets statumeterPercentLabel value.</summary>
    public string StatusMeterPercentLabel => $"{this.OfferReadinessRingPercent:N0}%";


    /// <summary>
    /// Fills KeyFigures and Composition from values Load has already set, including ParetoSummary,
    /// Readiness, MargenRealPctLabel, CostMargin, CostUfM2, CostShares and
    /// MaterialImpact10PctLabel, so Load must call it after all of them. The formatter delegates
    /// are Load's local functions, bound to the project's currency.
    /// </summary>
    private void BuildKeyFigures(
        DashboardPageState state,
        ProjectInfoRow project,
        decimal valorUf,
        decimal totalVentaClp,
        decimal totalVentaUf,
        bool enClpResumen,
        Func<decimal, string> formatMoney,
        Func<decimal, string> formatAxisMoney)
    {
        this.KeyFigures.Clear();

        // The risk text comes from the executive KPI titled "RIESGO OFERTA", in any case. When
        // that KPI is missing or its text is blank, it shows "Sin evaluar".
        var riskLabel = state.Executive.Kpis
            .FirstOrDefault(k => string.Equals(k.Title, "RIESGO OFERTA", StringComparison.OrdinalIgnoreCase))?.TextValue ?? "";
        if (string.IsNullOrWhiteSpace(riskLabel)) riskLabel = "Sin evaluar";

        // The version delta is shown only when a comparison exists. Its kind is "neg" when the
        // caption starts with a minus sign and "up" otherwise, so "-2.1%" gives "neg".
        var versionDeltaLabelLocal = this.HasVersionComparison ? this.VersionDeltaCaption : "";
        var versionKindLocal = !this.HasVersionComparison ? "" :
            versionDeltaLabelLocal.StartsWith("-", StringComparison.Ordinal) ? "neg" : "up";

        string noteVenta = project.IncluirIvaEnTotal
            ? "Valor oficial de la oferta (con IVA)"
            : "Valor oficial de la oferta (Neto)";
        // Detail parts are joined with " · " after blank ones are dropped. The net amount appears
        // only when totals include IVA, and the area only when it is positive.
        string ventaDetail = string.Join(" · ", new[]
        {
            project.IncluirIvaEnTotal ? "Neto: " + formatMoney(state.Cost.TotalVentaNetoUf) : "",
            $"{totalVentaUf:N1} UF",
            this.CostUfM2,
            project.MetrosCuadrados > 0 ? $"{project.MetrosCuadrados:N0} m²" : ""
        }.Where(part => !string.IsNullOrWhiteSpace(part)));

        // The margin percent is also passed as a flag that is true at 10% or more.
        double margenPct = (double)state.Cost.MargenRealPct;
        var paretoNote = this.ParetoSummary.CountA > 0
            ? $"{this.ParetoSummary.CountA} partidas cubren el 80% del costo directo"
            : "Aún sin partidas críticas Tipo A";

        // With two or more saved versions that have a positive sale, the history series is their
        // amounts in creation order, plus the current total when it differs from the last by more
        // than 0.01.
        var history = new List<double>();
        var versiones = this.session.Versiones
            .Where(v => v.MontoVentaUf > 0)
            .OrderBy(v => v.FechaCreacion)
            .ToList();
        if (versiones.Count >= 2)
        {
            foreach (var v in versiones)
            {
                history.Add((double)v.MontoVentaUf);
            }
            if (totalVentaUf > 0 && Math.Abs((double)totalVentaUf - history[history.Count - 1]) > 0.01)
            {
                history.Add((double)totalVentaUf);
            }
        }
        else
        {
            // With fewer versions, the series is a six-point ramp scaled from the current total: a
            // total of 1000 gives 760, 840, 890, 940, 980 and 1000. A zero or negative total
            // leaves the series empty.
            var currentU = (double)totalVentaUf;
            if (currentU > 0)
            {
                history.AddRange(new[] { currentU * 0.76, currentU * 0.84, currentU * 0.89, currentU * 0.94, currentU * 0.98, currentU });
            }
        }

        var keyFigureRows = DashboardKeyFiguresComposer.Build(new DashboardKeyFiguresInput(
            formatMoney(totalVentaClp),
            versionDeltaLabelLocal,
            versionKindLocal,
            ventaDetail,
            this.MargenRealPctLabel,
            this.CostMargin + " sobre la venta neta",
            margenPct >= 10,
            $"{this.Readiness.Listas:N0} / {this.Readiness.TotalPartidas:N0}",
            this.Readiness.Pendientes,
            this.PartidasReadyPercent,
            riskLabel,
            this.MaterialImpact10PctLabel,
            "Escenario: +10% en precios de materiales",
            this.ParetoSummary.PctA,
            this.ParetoSummary.CountA,
            paretoNote,
            history,
            noteVenta));

        foreach (var item in keyFigureRows)
        {
            this.KeyFigures.Add(item);
        }

        // Sums the first two cost shares for the caption, whatever they hold, and uses 0 when
        // there are fewer than two. Shares of 55 and 30 give "El 85% ...".
        var compositionShareSum = this.CostShares.Count >= 2 ? this.CostShares[0].PercentageValue + this.CostShares[1].PercentageValue : 0;
        // The centre label is the short CLP amount in CLP mode; otherwise it is the net sale
        // converted to UF with the project's UF value.
        this.Composition = DashboardCompositionComposer.Build(
            this.CostShares,
            enClpResumen ? DashboardMoneyShort.Format(state.Cost.TotalVentaNetoUf) : DashboardMoneyShort.FormatUf(PriceConversion.ClpToUf(state.Cost.TotalVentaNetoUf, valorUf)),
            $"El {compositionShareSum:N0}% del total son materiales y mano de obra directos.",
            "Venta neta");
        return;
    }

    /// <summary>
    /// Injected services: shell provides navigation and project opening, session holds the open
    /// budget data, and dashboard builds the page state that Load renders.
    /// </summary>
    private readonly IShellNavigationHost shell;
    private readonly MileTo.BudgetProjectSession session;
    private readonly MileTo.IProjectWorkspaceService projectWorkspace;
    private readonly MileTo.ProjectAuditRecorder audit;
    private readonly MileTo.ICurrencyConversionService currency;
    private readonly DashboardPresenter dashboard;
    private readonly MileTo.IProjectRepository projectRepo;
    private readonly RecentProjectsService recentProjectsService;
    private readonly DashboardReadinessCoordinator readinessCoordinator;

    /// <summary>
    /// Convenience constructor that takes each service from the application host and delegates to
    /// the injectable constructor below.
    /// </summary>
    public DashboardViewModel(
        MileTo.Wpf.Shell.IShellNavigationHost shell,
        MileTo.Wpf.Infrastructure.WpfAppHost host)
        : this(
            shell,
            host.Session,
            host.ProjectWorkspace,
            host.Audit,
            host.Currency,
            host.Dashboard,
            host.ProjectRepository,
            host.UndoService)
    {
    }

    /// <summary>Gets or sets recentSearchText value.</summary>
    private string recentSearchText = "";

    /// <summary>
    /// The attribute makes dependency injection pick this constructor when several could be
    /// satisfied.
    /// </summary>
    [Microsoft.Extensions.DependencyInjection.ActivatorUtilitiesConstructor]
    public DashboardViewModel(
        MileTo.Wpf.Shell.IShellNavigationHost shell,
        MileTo.BudgetProjectSession session,
        MileTo.IProjectWorkspaceService projectWorkspace,
        MileTo.ProjectAuditRecorder audit,
        MileTo.ICurrencyConversionService currency,
        MileTo.DashboardPresenter dashboard,
        MileTo.IProjectRepository projectRepo,
        WpfUndoService undo)
    {
        this.shell = shell;
        this.session = session;
        this.projectWorkspace = projectWorkspace;
        this.audit = audit;
        this.currency = currency;
        this.dashboard = dashboard;
        this.projectRepo = projectRepo;
        // The recent-projects service and the readiness coordinator are created here instead of
        // injected; the coordinator shares this session, shell and currency service.
        this.recentProjectsService = new RecentProjectsService();
        this.readinessCoordinator = new DashboardReadinessCoordinator(session, shell, currency);
        this.ufUpdater = new DashboardUfUpdateService(session, undo);
        KpiCards = [];
        KeyFigures = [];
        CostShares = [];
        WorkflowSteps = [];
        Alerts = [];
        OfferReadinessItems = [];
        TopPartidas = [];
        RecentProjects = [];
        // Lets WPF accept changes to RecentProjects made under recentProjectsLock from another
        // thread. Every Clear and Add on it in this class takes that lock.
        BindingOperations.EnableCollectionSynchronization(RecentProjects, recentProjectsLock);
        QuickSummaryCards = [];
        QuickTemplates = [];
        RecentAuditEntries = [];
        SensitivityCurve = [];
        // Collections are created before InitCartera, which loads the portfolio at once, and
        // before the commands below.
        PopulateQuickTemplates();
        InitCartera();

        NewProjectCommand = new RelayCommand(() => shell.NewProjectAsync());
        // A null template id falls back to "residential_building".
        CreateProjectFromTemplateCommand = new RelayCommand<string>(templateId => shell.NewProjectWithTemplateAsync(templateId ?? "residential_building"));
        OpenFolderRecentProjectCommand = new RelayCommand<string>(path => DashboardLandingCoordinator.OpenProjectFolder(path));
        CopyRecentProjectPathCommand = new RelayCommand<string>(path => DashboardLandingCoordinator.CopyProjectPathToClipboard(path));
        // Pin and remove pass LoadLandingState as a callback, so the landing list is rebuilt after
        // the change.
        TogglePinRecentProjectCommand = new RelayCommand<string>(path => DashboardLandingCoordinator.TogglePin(recentProjectsService, path, LoadLandingState));
        RemoveRecentProjectCommand = new RelayCommand<string>(path => DashboardLandingCoordinator.RemoveRecent(recentProjectsService, shell, path, LoadLandingState));
        OpenProjectCommand = new RelayCommand(() => shell.OpenProjectAsync());
        // The can-execute check reads PuedeActualizarUf, which is false while an update runs, when
        // no project is open, or when the session is read-only.
        ActualizarUfCommand = new RelayCommand(() => this.ActualizarUfAsync(), () => this.PuedeActualizarUf);
        // Project-only navigation commands are disabled in the empty state; ShowEmptyState's
        // setter raises their CanExecuteChanged.
        continueTakeoffCommand = new RelayCommand(() => shell.RequestNavigate(ShellRoute.Takeoff), () => !ShowEmptyState);
        // The primary action opens a project when none is open; otherwise it goes to the route
        // chosen by the last Load from the next-step result.
        primaryCtaCommand = new RelayCommand(() =>
        {
            if (ShowEmptyState)
            {
                shell.OpenProjectAsync();
            }
            else
            {
                shell.RequestNavigate(primaryCtaRoute);
            }
        });
        goToProjectCommand = new RelayCommand(() => shell.RequestNavigate(ShellRoute.Project), () => !ShowEmptyState);
        goToReviewCommand = new RelayCommand(() => shell.RequestNavigate(ShellRoute.Review), () => !ShowEmptyState);
        goToOfferDocumentsCommand = new RelayCommand(() => shell.RequestNavigate(ShellRoute.OfferDocuments), () => !ShowEmptyState);
        goToItemizadoCommand = new RelayCommand(() => shell.RequestNavigate(ShellRoute.Itemized), () => !ShowEmptyState);
        toggleDetailCommand = new RelayCommand(() => IsDetailExpanded = !IsDetailExpanded);
        goToVersionsCommand = new RelayCommand(() => shell.RequestNavigate(ShellRoute.Versions), () => !ShowEmptyState);
        GoToPriceBankCommand = new RelayCommand(() => shell.RequestNavigate(ShellRoute.Prices));
        GoToTemplatesCommand = new RelayCommand(() => shell.RequestNavigate(ShellRoute.Templates));
        GoToPreferencesCommand = new RelayCommand(() => shell.RequestNavigate(ShellRoute.Preferences));
        // Opening a recent project is enabled only for a non-blank path; the empty-string fallback
        // covers a null parameter.
        OpenRecentProjectCommand = new RelayCommand<string>(path => shell.OpenRecentProjectAsync(path ?? string.Empty), path => !string.IsNullOrWhiteSpace(path));
        ExitApplicationCommand = new RelayCommand(ExitApplication);
        LogoutCommand = new RelayCommand(async () => await shell.LogoutAsync());
        ClearRecentSearchCommand = new RelayCommand(() => RecentSearchText = string.Empty);
        SetRecentFilterAllCommand = new RelayCommand(() => IsRecentFilterPinnedOnly = false);
        SetRecentFilterPinnedCommand = new RelayCommand(() => IsRecentFilterPinnedOnly = true);

        // Stores the partida's item id on the session and then navigates to the itemized page. A
        // partida without a matched id does nothing.
        GoToPartidaCommand = new RelayCommand<DashboardPartidaVm>(p =>
        {
            if (p is not null && !string.IsNullOrWhiteSpace(p.ItemId))
            {
                session.PendingItemizadoSelectionId = p.ItemId;
                shell.RequestNavigate(ShellRoute.Itemized);
            }
        });

        // Opens the APU page with a context carrying the item id, code and description; it is
        // skipped when the id is blank.
        GoToApuPartidaCommand = new RelayCommand<DashboardPartidaVm>(p =>
        {
            if (p is not null && !string.IsNullOrWhiteSpace(p.ItemId))
            {
                shell.RequestNavigate(
                    ShellRoute.Apu,
                    new MileTo.Wpf.Features.Apu.ApuNavContext(p.ItemId, p.Item, p.Partida));
            }
        });

        // Clicking the active Pareto class clears it and clicking another selects it, so "A" then
        // "A" again returns to no filter.
        SetParetoFilterCommand = new RelayCommand<string>(f => SelectedParetoFilter = SelectedParetoFilter == f ? null : f);

        // The theme toggles globally, and IsDarkMode, which reads the theme manager, is raised by
        // hand.
        ToggleThemeCommand = new RelayCommand(() =>
        {
            MileTo.Wpf.DesignSystem.ThemeManager.Toggle();
            OnPropertyChanged(nameof(IsDarkMode));
        });

        // The category filter toggles like the Pareto one: choosing the same category twice clears
        // it.
        ToggleFilterCommand = new RelayCommand<string>(category =>
        {
            SelectedCategoryFilter = SelectedCategoryFilter == category ? null : category;
        });
    }

    /// <summary>Gets or sets sessionrefreshdebouncetimer value.</summary>
    private DispatcherTimer? sessionRefreshDebounceTimer;
    /// <summary>Gets or sets diSPOSED value.</summary>
    private bool disposed;

    /// <summary>
    /// Debounces simulator edits. Each call restarts a 300 ms timer, so a burst of changes produces
    /// a single Refresh 300 ms after the last one. The timer is created on first use.
    /// </summary>
    private void ScheduleSessionRefresh()
    {
        sessionRefreshDebounceTimer ??= new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };

        sessionRefreshDebounceTimer.Stop();
        // Removing the handler before adding it keeps exactly one attached, however many times
        // this runs.
        sessionRefreshDebounceTimer.Tick -= OnSessionRefreshDebounceTick;
        sessionRefreshDebounceTimer.Tick += OnSessionRefreshDebounceTick;
        sessionRefreshDebounceTimer.Start();
    }

    private void OnSessionRefreshDebounceTick(object? sender, EventArgs e)
    {
        // Stopping first makes the refresh run once per burst instead of every 300 ms.
        sessionRefreshDebounceTimer?.Stop();
        this.Refresh();
    }

    /// <summary>Execute dispose.</summary>
    public void Dispose()
    {
        // Dispose is idempotent; a second call returns at once.
        if (disposed)
        {
            return;
        }

        disposed = true;

        // Stopping the timer and detaching the handler keeps a pending tick from calling Refresh
        // on a disposed instance.
        if (sessionRefreshDebounceTimer is not null)
        {
            sessionRefreshDebounceTimer.Stop();
            sessionRefreshDebounceTimer.Tick -= OnSessionRefreshDebounceTick;
            sessionRefreshDebounceTimer = null;
        }
    }

    private static void ExitApplication()
    {
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Used only by the background recent-project state check.
    /// </summary>
    private readonly ProjectFileFormatDetector formatDetector = new();

    /// <summary>Gets or sets kpicards value.</summary>
    public ObservableCollection<DashboardKpiCardVm> KpiCards { get; }
    /// <summary>Gets or sets keyfigures value.</summary>
    public ObservableCollection<DashboardKeyFigureVm> KeyFigures { get; }
    /// <summary>Gets or sets costshares value.</summary>
    public ObservableCollection<DashboardCostShareVm> CostShares { get; }
    /// <summary>Gets or sets workflowsteps value.</summary>
    public ObservableCollection<DashboardWorkflowStepVm> WorkflowSteps { get; }
    /// <summary>Gets or sets alertas value.</summary>
    public ObservableCollection<DashboardAlertVm> Alerts { get; }
    /// <summary>Gets or sets offerreadinessitems value.</summary>
    public ObservableCollection<DashboardOfferReadinessItemVm> OfferReadinessItems { get; }
    /// <summary>Gets or sets toppartidas value.</summary>
    public ObservableCollection<DashboardPartidaVm> TopPartidas { get; }
    /// <summary>Gets or sets recentprojects value.</summary>
    public ObservableCollection<DashboardRecentProjectVm> RecentProjects { get; }
    /// <summary>Gets or sets recentProjectsLock value.</summary>
    private readonly object recentProjectsLock = new object();

    /// <summary>Gets or sets quicksummarycards value.</summary>
    public ObservableCollection<DashboardMetricVm> QuickSummaryCards { get; }
    // Active project / session helpers
    /// <summary>Gets or sets activeprojectlabel value.</summary>
    public string ActiveProjectLabel => shell.ActiveProjectLabel;

    /// <summary>Gets or sets hasOpenProject value.</summary>
    public bool HasOpenProject => this.projectWorkspace.HasOpenProject;

    /// <summary>Gets or sets showemptystate value.</summary>
    private bool showEmptyState = true;
    /// <summary>Gets or sets showemptystate value.</summary>
    public bool ShowEmptyState
    {
        get => this.showEmptyState;
        private set
        {
            // Every guarded command's can-execute reads ShowEmptyState, so each one is told to
            // re-query when it changes.
            if (this.SetProperty(ref this.showEmptyState, value))
            {
                this.continueTakeoffCommand.RaiseCanExecuteChanged();
                this.primaryCtaCommand.RaiseCanExecuteChanged();
                this.goToProjectCommand.RaiseCanExecuteChanged();
                this.goToReviewCommand.RaiseCanExecuteChanged();
                this.goToOfferDocumentsCommand.RaiseCanExecuteChanged();
                this.goToItemizadoCommand.RaiseCanExecuteChanged();
                this.goToVersionsCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>Gets or sets isLoading value.</summary>
    private bool isLoading;
    /// <summary>Gets or sets isLoading value.</summary>
    public bool IsLoading
    {
        get => this.isLoading;
        private set => this.SetProperty(ref this.isLoading, value);
    }


    /// <summary>Gets or sets proximotitle value.</summary>
    private string nextStepTitle = "Siguiente paso";
    /// <summary>Gets or sets proximotitle value.</summary>
    public string NextStepTitle
    {
        get => this.nextStepTitle;
        private set => this.SetProperty(ref this.nextStepTitle, value);
    }

    /// <summary>Gets or sets nextStepDetail value.</summary>
    private string nextStepDetail = "";
    /// <summary>Gets or sets nextStepDetail value.</summary>
    public string NextStepDetail
    {
        get => this.nextStepDetail;
        private set => this.SetProperty(ref this.nextStepDetail, value);
    }

    /// <summary>Gets or sets primaryCtalabel value.</summary>
    private string primaryCtaLabel = "Continuar";
    /// <summary>Gets or sets primaryCtalabel value.</summary>
    public string PrimaryCtaLabel
    {
        get => this.primaryCtaLabel;
        private set => this.SetProperty(ref this.primaryCtaLabel, value);
    }

    /// <summary>Gets or sets primaryCtaroute value.</summary>
    private ShellRoute primaryCtaRoute = ShellRoute.Takeoff;

    /// <summary>Gets or sets partidasReadylabel value.</summary>
    private string partidasReadyLabel = "—";
    /// <summary>Gets or sets partidasReadylabel value.</summary>
    public string PartidasReadyLabel
    {
        get => this.partidasReadyLabel;
        private set => this.SetProperty(ref this.partidasReadyLabel, value);
    }

    /// <summary>Gets or sets partidasReadypercent value.</summary>
    private double partidasReadyPercent;
    /// <summary>Gets or sets partidasReadypercent value.</summary>
    public double PartidasReadyPercent
    {
        get => this.partidasReadyPercent;
        private set => this.SetProperty(ref this.partidasReadyPercent, value);
    }

    /// <summary>Gets or sets isDetailExpanded value.</summary>
    private bool isDetailExpanded;

    /// <summary>Gets or sets isDetailExpanded.</summary>
    public bool IsDetailExpanded
    {
        get => this.isDetailExpanded;
        set => this.SetProperty(ref this.isDetailExpanded, value);
    }

    /// <summary>Gets or sets topAlerttitle value.</summary>
    private string topAlertTitle = "";
    /// <summary>Gets or sets topAlerttitle value.</summary>
    public string TopAlertTitle
    {
        get => this.topAlertTitle;
        private set => this.SetProperty(ref this.topAlertTitle, value);
    }

    /// <summary>Gets or sets topAlertdetail value.</summary>
    private string topAlertDetail = "";
    /// <summary>Gets or sets topAlertdetail value.</summary>
    public string TopAlertDetail
    {
        get => this.topAlertDetail;
        private set => this.SetProperty(ref this.topAlertDetail, value);
    }

    /// <summary>Gets or sets hasTop value.</summary>
    private bool hasTopAlert;
    /// <summary>Gets or sets hasTop value.</summary>
    public bool HasTopAlert
    {
        get => this.hasTopAlert;
        private set => this.SetProperty(ref this.hasTopAlert, value);
    }


    /// <summary>Gets or sets subtitle value.</summary>
    private string subtitleText = "";
    /// <summary>Gets or sets subtitle value.</summary>
    public string SubtitleText
    {
        get => this.subtitleText;
        private set => this.SetProperty(ref this.subtitleText, value);
    }

    /// <summary>Gets or sets priceValiditylabel value.</summary>
    private string priceValidityLabel = "—";
    /// <summary>Gets or sets priceValiditylabel value.</summary>
    public string PriceValidityLabel
    {
        get => this.priceValidityLabel;
        private set => this.SetProperty(ref this.priceValidityLabel, value);
    }

    /// <summary>Gets or sets priceValidityCaption value.</summary>
    private string priceValidityCaption = "";
    /// <summary>Gets or sets priceValidityCaption value.</summary>
    public string PriceValidityCaption
    {
        get => this.priceValidityCaption;
        private set => this.SetProperty(ref this.priceValidityCaption, value);
    }

    /// <summary>Gets or sets priceValidityPercent value.</summary>
    private double priceValidityPercent;
    /// <summary>Gets or sets priceValidityPercent value.</summary>
    public double PriceValidityPercent
    {
        get => this.priceValidityPercent;
        private set => this.SetProperty(ref this.priceValidityPercent, value);
    }

    /// <summary>Gets or sets versionComparisonlabel value.</summary>
    private string versionComparisonLabel = "Sin versiones comparables";
    /// <summary>Gets or sets versionComparisonlabel value.</summary>
    public string VersionComparisonLabel
    {
        get => this.versionComparisonLabel;
        private set => this.SetProperty(ref this.versionComparisonLabel, value);
    }

    /// <summary>Gets or sets versionDeltacaption value.</summary>
    private string versionDeltaCaption = "Guarde al menos dos versiones";
    /// <summary>Gets or sets versionDeltacaption value.</summary>
    public string VersionDeltaCaption
    {
        get => this.versionDeltaCaption;
        private set => this.SetProperty(ref this.versionDeltaCaption, value);
    }

    /// <summary>Gets or sets versionDirectCostDeltaPercent value.</summary>
    private double versionDirectCostDeltaPercent;

    /// <summary>Gets or sets versionDirectCostDeltaPercent.</summary>
    public double VersionDirectCostDeltaPercent
    {
        get => this.versionDirectCostDeltaPercent;
        private set => this.SetProperty(ref this.versionDirectCostDeltaPercent, value);
    }

    /// <summary>Gets or sets hasVersionComparison value.</summary>
    private bool hasVersionComparison;
    /// <summary>Gets or sets hasVersionComparison value.</summary>
    public bool HasVersionComparison
    {
        get => this.hasVersionComparison;
        private set => this.SetProperty(ref this.hasVersionComparison, value);
    }

    /// <summary>
    /// Gets or sets readinessPercent value.</summary>
    private double offerReadinessRingPercent;

    /// <summary>
    /// Gets or sets readinessPercent value.</summary>
    public double OfferReadinessRingPercent
    {
        get => this.offerReadinessRingPercent;
        private set => this.SetProperty(ref this.offerReadinessRingPercent, value);
    }

    private bool hasRecentProjects;
    public bool HasRecentProjects
    {
        get => this.hasRecentProjects;
        private set => this.SetProperty(ref this.hasRecentProjects, value);
    }

    /// <summary>Gets or sets lastRefreshTask value.</summary>
    public System.Threading.Tasks.Task LastRefreshTask { get; private set; } = null!;

    /// <summary>Gets or sets landingLoadGeneration value.</summary>
    private int landingLoadGeneration;

    /// <summary>Gets or sets costmaterials value.</summary>
    private string costMaterials = "—";
    /// <summary>Gets or sets costmaterials value.</summary>
    public string CostMaterials
    {
        get => this.costMaterials;
        private set => this.SetProperty(ref this.costMaterials, value);
    }
    /// <summary>Gets or sets costlabor value.</summary>
    private string costLabor = "—";
    /// <summary>Gets or sets costlabor value.</summary>
    public string CostLabor
    {
        get => this.costLabor;
        private set => this.SetProperty(ref this.costLabor, value);
    }
    /// <summary>Gets or sets costOtherDirect value.</summary>
    private string costOtherDirect = "—";
    /// <summary>Gets or sets costOtherDirect value.</summary>
    public string CostOtherDirect
    {
        get => this.costOtherDirect;
        private set => this.SetProperty(ref this.costOtherDirect, value);
    }
    /// <summary>Gets or sets costdirectlocalized value.</summary>
    private string costDirect = "—";
    /// <summary>Gets or sets costdirectlocalized value.</summary>
    public string CostDirect
    {
        get => this.costDirect;
        private set => this.SetProperty(ref this.costDirect, value);
    }
    /// <summary>Gets or sets costtotallocalized value.</summary>
    private string costTotal = "—";
    /// <summary>Gets or sets costtotallocalized value.</summary>
    public string CostTotal
    {
        get => this.costTotal;
        private set => this.SetProperty(ref this.costTotal, value);
    }
    /// <summary>Gets or sets costufM2localized value.</summary>
    private string costUfM2 = "—";
    /// <summary>Gets or sets costufM2localized value.</summary>
    public string CostUfM2
    {
        get => this.costUfM2;
        private set => this.SetProperty(ref this.costUfM2, value);
    }

    /// <summary>Gets or sets materialSharewidth value.</summary>
    private GridLength materialShareWidth = new(0);
    /// <summary>Gets or sets materialSharewidth value.</summary>
    public GridLength MaterialShareWidth
    {
        get => this.materialShareWidth;
        private set => this.SetProperty(ref this.materialShareWidth, value);
    }
    /// <summary>Gets or sets laborSharewidth value.</summary>
    private GridLength laborShareWidth = new(0);
    /// <summary>Gets or sets laborSharewidth value.</summary>
    public GridLength LaborShareWidth
    {
        get => this.laborShareWidth;
        private set => this.SetProperty(ref this.laborShareWidth, value);
    }
    /// <summary>Gets or sets otherSharewidth value.</summary>
    private GridLength otherShareWidth = new(0);
    /// <summary>Gets or sets otherSharewidth value.</summary>
    public GridLength OtherShareWidth
    {
        get => this.otherShareWidth;
        private set => this.SetProperty(ref this.otherShareWidth, value);
    }

    /// <summary>Gets or sets ggsimulatedPct value.</summary>
    private double gastosGeneralesSimulatedPct;
    /// <summary>Gets or sets ggsimulatedPct value.</summary>
    public double GastosGeneralesSimulatedPct
    {
        get => this.gastosGeneralesSimulatedPct;
        set
        {
            if (this.SetProperty(ref this.gastosGeneralesSimulatedPct, value))
            {
                // The value is written back to the session only for user changes: not while Load
                // is copying project values, not without an open project, and not when it equals
                // the session value. A real change marks project info dirty and schedules a
                // debounced refresh.
                if (!this.isRefreshing && this.HasOpenProject && this.session.GastosGeneralesPct != (decimal)value)
                {
                    this.session.GastosGeneralesPct = (decimal)value;
                    this.session.MarkDirty(ProjectDirtyScope.ProjectInfo);
                    this.ScheduleSessionRefresh();
                }
            }
        }
    }

    /// <summary>Gets or sets utilidadSimulatedPct value.</summary>
    private double utilidadSimulatedPct;
    /// <summary>Gets or sets utilidadSimulatedPct value.</summary>
    public double UtilidadSimulatedPct
    {
        get => this.utilidadSimulatedPct;
        set
        {
            if (this.SetProperty(ref this.utilidadSimulatedPct, value))
            {
                // Same write-back rule as for general expenses: user changes only, marked dirty,
                // then a debounced refresh.
                if (!this.isRefreshing && this.HasOpenProject && this.session.UtilidadPct != (decimal)value)
                {
                    this.session.UtilidadPct = (decimal)value;
                    this.session.MarkDirty(ProjectDirtyScope.ProjectInfo);
                    this.ScheduleSessionRefresh();
                }
            }
        }
    }

    /// <summary>Gets or sets isRefreshing value.</summary>
    private bool isRefreshing;

    /// <summary>Gets or sets sELECTEDCategoryFilter value.</summary>
    private string? selectedCategoryFilter = null;

    /// <summary>Gets or sets sELECTEDCategoryFilter.</summary>
    public string? SelectedCategoryFilter
    {
        get => this.selectedCategoryFilter;
        set
        {
            // The category filter feeds both filtered partida lists, their count label and the
            // computed flags below, so all of them are raised by name.
            if (this.SetProperty(ref this.selectedCategoryFilter, value))
            {
                this.OnPropertyChanged(nameof(FilteredTopPartidas));
                this.OnPropertyChanged(nameof(FilteredCockpitPartidas));
                this.OnPropertyChanged(nameof(FilteredCockpitPartidasCountLabel));
                this.OnPropertyChanged(nameof(IsFilteringMateriales));
                this.OnPropertyChanged(nameof(IsFilteringLabor));
                this.OnPropertyChanged(nameof(IsFilteringOtros));
                this.OnPropertyChanged(nameof(IsAnyFilterActive));
            }
        }
    }

    /// <summary>Gets filteredToppartidas.</summary>
    public System.Collections.Generic.IEnumerable<DashboardPartidaVm> FilteredTopPartidas
    {
        get
        {
            // Same category and Pareto filtering as FilteredCockpitPartidas, without the text
            // search.
            var q = this.TopPartidas.AsEnumerable();
            if (!string.IsNullOrEmpty(this.SelectedCategoryFilter))
            {
                q = q.Where(p => p.Category == this.SelectedCategoryFilter);
            }
            if (!string.IsNullOrEmpty(this.SelectedParetoFilter))
            {
                q = q.Where(p => p.ParetoClass == this.SelectedParetoFilter);
            }
            return q;
        }
    }

    /// <summary>Gets or sets isFilteringMateriales value.</summary>
    public bool IsFilteringMateriales => this.SelectedCategoryFilter == "Materiales";
    /// <summary>Gets or sets isFilteringLabor value.</summary>
    public bool IsFilteringLabor => this.SelectedCategoryFilter == "Mano de Obra";
    /// <summary>Gets or sets isFilteringOtros value.</summary>
    public bool IsFilteringOtros => this.SelectedCategoryFilter == "Otros";
    /// <summary>Gets or sets isAnyFilterActive value.</summary>
    public bool IsAnyFilterActive => !string.IsNullOrEmpty(this.SelectedCategoryFilter);

    public ICommand OpenProjectCommand { get; }

    /// <summary>Gets or sets continuacommand value.</summary>
    private readonly RelayCommand continueTakeoffCommand;
    /// <summary>Gets or sets continueTakeoffcommand value.</summary>
    public ICommand ContinueTakeoffCommand => continueTakeoffCommand;
    private readonly RelayCommand primaryCtaCommand;
    public ICommand PrimaryCtaCommand => primaryCtaCommand;
    /// <summary>Gets or sets toggledetailcommand value.</summary>
    private readonly RelayCommand toggleDetailCommand;
    /// <summary>Gets or sets toggledetailcommand value.</summary>
    public ICommand ToggleDetailCommand => toggleDetailCommand;
    /// <summary>Gets or sets gotoprojectcommand value.</summary>
    private readonly RelayCommand goToProjectCommand;

    /// <summary>Gets or sets gotoprojectcommand.</summary>
    public ICommand GoToProjectCommand => goToProjectCommand;
    /// <summary>Gets or sets gotoreviewcommand value.</summary>
    private readonly RelayCommand goToReviewCommand;
    /// <summary>Gets or sets gotoreviewcommand value.</summary>
    public ICommand GoToReviewCommand => goToReviewCommand;
    /// <summary>Gets or sets gotoOfferDocumentscommand value.</summary>
    private readonly RelayCommand goToOfferDocumentsCommand;
    /// <summary>Gets or sets gotoOfferDocumentscommand value.</summary>
    public ICommand GoToOfferDocumentsCommand => goToOfferDocumentsCommand;
    /// <summary>Gets or sets gotoitemizadocommand value.</summary>
    private readonly RelayCommand goToItemizadoCommand;
    /// <summary>Gets or sets gotoitemizadocommand value.</summary>
    public ICommand GoToItemizadoCommand => goToItemizadoCommand;
    private readonly RelayCommand goToVersionsCommand;
    /// <summary>Gets or sets gotoVersionscommand value.</summary>
    public ICommand GoToVersionsCommand => goToVersionsCommand;
    /// <summary>Gets or sets open price bank value.</summary>
    public ICommand GoToPriceBankCommand { get; }
    /// <summary>Gets or sets open plantillas command value.</summary>
    public ICommand GoToTemplatesCommand { get; }
    /// <summary>Gets or sets open preferencias command value.</summary>
    public ICommand GoToPreferencesCommand { get; }
    /// <summary>Gets or sets openReciento command value.</summary>
    public ICommand OpenRecentProjectCommand { get; }
    /// <summary>Gets or sets newprojectcommand value.</summary>
    public ICommand NewProjectCommand { get; }
    /// <summary>Gets or sets createprojectfromplantillacommand value.</summary>
    public ICommand CreateProjectFromTemplateCommand { get; }
    /// <summary>Gets or sets openfolderreciento projectcommand value.</summary>
    public ICommand OpenFolderRecentProjectCommand { get; }
    /// <summary>Gets or sets copyreciento projectcommand value.</summary>
    public ICommand CopyRecentProjectPathCommand { get; }
    /// <summary>Gets or sets toggleppinreciento projectcommand value.</summary>
    public ICommand TogglePinRecentProjectCommand { get; }
    /// <summary>Gets or sets remove reciento project command value.</summary>
    public ICommand RemoveRecentProjectCommand { get; }
    /// <summary>Gets or sets exit application command value.</summary>
    public ICommand ExitApplicationCommand { get; }
    /// <summary>Gets or sets logoutcommand value.</summary>
    public ICommand LogoutCommand { get; }
    /// <summary>Gets or sets clear búsqueda command value.</summary>
    public ICommand ClearRecentSearchCommand { get; }
    /// <summary>Gets or sets recentFilterAllCommand value.</summary>
    public ICommand SetRecentFilterAllCommand { get; }
    /// <summary>Gets or sets recentFilterPinnedCommand value.</summary>
    public ICommand SetRecentFilterPinnedCommand { get; }

    /// <summary>Gets or sets filteredrecentprojects value.</summary>
    private ICollectionView? filteredRecentProjects;
    /// <summary>Gets or sets filteredrecentprojects value.</summary>
    public ICollectionView FilteredRecentProjects
    {
        get
        {
            if (this.filteredRecentProjects is null)
            {
                // Default view of RecentProjects, created lazily with the recent filter attached.
                // Refresh calls made before the first access are skipped by the null-conditional.
                this.filteredRecentProjects = CollectionViewSource.GetDefaultView(RecentProjects);
                this.filteredRecentProjects.Filter = this.FilterRecentProjectsPredicate;
            }
            return this.filteredRecentProjects;
        }
    }

    /// <summary>Gets or sets recentSearchtext value.</summary>
    public string RecentSearchText
    {
        get => this.recentSearchText;
        set
        {
            // Search edits re-filter the recent list and raise the computed flags that depend on
            // the filtered result.
            if (this.SetProperty(ref this.recentSearchText, value))
            {
                this.FilteredRecentProjects?.Refresh();
                this.OnPropertyChanged(nameof(HasRecentSearchText));
                this.OnPropertyChanged(nameof(HasFilteredRecentProjects));
            }
        }
    }

    /// <summary>Gets or sets hasreciente search text value.</summary>
    public bool HasRecentSearchText => !string.IsNullOrWhiteSpace(this.recentSearchText);

    /// <summary>Gets or sets isrecentFilterPinnedOnly value.</summary>
    private bool isRecentFilterPinnedOnly;
    /// <summary>Gets or sets isrecentFilterPinnedOnly value.</summary>
    public bool IsRecentFilterPinnedOnly
    {
        get => this.isRecentFilterPinnedOnly;
        set
        {
            if (this.SetProperty(ref this.isRecentFilterPinnedOnly, value))
            {
                this.FilteredRecentProjects?.Refresh();
                this.OnPropertyChanged(nameof(IsRecentFilterAll));
                this.OnPropertyChanged(nameof(HasFilteredRecentProjects));
            }
        }
    }

    /// <summary>Gets or sets isrecentFilterAll value.</summary>
    public bool IsRecentFilterAll
    {
        get => !this.isRecentFilterPinnedOnly;
        // Writes the inverse flag, so both radio-style properties stay consistent through one
        // field.
        set => this.IsRecentFilterPinnedOnly = !value;
    }

    /// <summary>Gets or sets pinnedprojects count value.</summary>
    public int PinnedProjectsCount => RecentProjects.Count(p => p.IsPinned);

    /// <summary>Gets or sets totalrecentprojects count value.</summary>
    public int TotalRecentProjectsCount => RecentProjects.Count;

    /// <summary>Gets or sets hasfiltraderecentproyectos value.</summary>
    public bool HasFilteredRecentProjects => this.FilteredRecentProjects is not null && !this.FilteredRecentProjects.IsEmpty;

    private bool FilterRecentProjectsPredicate(object item)
    {
        if (item is not DashboardRecentProjectVm project)
        {
            return false;
        }

        // The pinned-only check runs before the search, so pinned-only with a blank search shows
        // every pinned project.
        if (this.isRecentFilterPinnedOnly && !project.IsPinned)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(this.recentSearchText))
        {
            return true;
        }

        // The search is trimmed and matched case-insensitively in name, path or status text; a
        // null field counts as no match.
        var query = this.recentSearchText.Trim();
        return (project.Name?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
               (project.Path?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
               (project.StatusText?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    /// <summary>Gets or sets toggletheme command value.</summary>
    public ICommand ToggleThemeCommand { get; }
    /// <summary>Gets or sets alternar filtro de visión de partidas command value.</summary>
    public ICommand ToggleFilterCommand { get; }

    /// <summary>Gets or sets quicktemplates value.</summary>
    public ObservableCollection<DashboardTemplateCardVm> QuickTemplates { get; }
    /// <summary>Gets or sets auditoria reciente value.</summary>
    public ObservableCollection<ProjectAuditEntryVm> RecentAuditEntries { get; }
    /// <summary>Gets or sets sensibilidad curva value.</summary>
    public ObservableCollection<DashboardSensitivityPoint> SensitivityCurve { get; }

    /// <summary>Gets or sets materialImpact10Pctlabel value.</summary>
    private string materialImpact10PctLabel = "+10% → —";
    /// <summary>Gets or sets materialImpact10Pctlabel value.</summary>
    public string MaterialImpact10PctLabel
    {
        get => materialImpact10PctLabel;
        private set => this.SetProperty(ref materialImpact10PctLabel, value);
    }

    /// <summary>Gets or sets paretoAxisMaxPct value.</summary>
    private double paretoAxisMaxPct = 10.0;
    /// <summary>Gets or sets paretoAxisMaxPct value.</summary>
    public double ParetoAxisMaxPct
    {
        get => paretoAxisMaxPct;
        private set => this.SetProperty(ref paretoAxisMaxPct, value);
    }

    /// <summary>Gets or sets majoralertcount value.</summary>
    public int MajorAlertCount => Alerts
        .Count(a => a.SeverityLabel is "Crítico" or "Mayor");

    /// <summary>Gets or sets hasblocking alerts value.</summary>
    public bool HasBlockingAlerts => this.BlockingAlertCount > 0;

    /// <summary>Gets or sets hasmajor alerts value.</summary>
    public bool HasMajorAlerts => this.MajorAlertCount > 0;

    /// <summary>Gets or sets isdark mode value.</summary>
    public bool IsDarkMode => MileTo.Wpf.DesignSystem.ThemeManager.IsDarkMode;

    public string VersionLabel => $"v{ProductVersionInfo.ProductVersion}";

    /// <summary>Gets or sets syncfooterlabel value.</summary>
    public string SyncFooterLabel =>
        $"Sincronización correcta · Base SQLite v{ProductVersionInfo.DatabaseSchemaVersion} · Auditoría activa";



    /// <summary>Gets or sets hasalertas value.</summary>
    public bool HasAlerts => Alerts.Count > 0;
    /// <summary>Gets or sets hasToppartidas value.</summary>
    public bool HasTopPartidas => TopPartidas.Count > 0;
    /// <summary>Gets or sets hasauditreciente value.</summary>
    public bool HasRecentAudit => RecentAuditEntries.Count > 0;
    /// <summary>Gets or sets isofferlisto value.</summary>
    public bool IsOfferReady => OfferReadinessRingPercent >= 99.5;
    /// <summary>Gets or sets readinessBadgelabel value.</summary>
    public string ReadinessBadgeLabel => IsOfferReady ? "Listo" : "En curso";

    /// <summary>
    /// Refresh is the shell's refresh hook and the debounce target; it runs Load.
    /// </summary>
    public void Refresh()
    {
        this.Load();
    }

    /// <summary>
    /// Rebuilds the dashboard for the current workspace. With no open project it clears the cockpit
    /// and loads the landing page and portfolio; otherwise it builds one page state and derives
    /// every cockpit figure from it. IsLoading stays true for the whole call and is reset in the
    /// outer finally, even on exceptions.
    /// </summary>
    public void Load()
    {
        this.IsLoading = true;
        try
        {
            var app = System.Windows.Application.Current;
            // Invokes an empty operation at Render priority, so operations already queued at that
            // priority or higher are processed before the rebuild starts.
            app?.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);


            this.OnPropertyChanged(nameof(ActiveProjectLabel));
            this.OnPropertyChanged(nameof(HasOpenProject));
            this.OnPropertyChanged(nameof(IsDarkMode));

            // The mode comes only from the workspace; the setter also re-queries the guarded
            // commands.
            this.ShowEmptyState = !this.projectWorkspace.HasOpenProject;

            if (this.ShowEmptyState)
            {
                KpiCards.Clear();
                KeyFigures.Clear();
                Composition = DashboardCompositionVm.Empty;
                CostShares.Clear();
                WorkflowSteps.Clear();
                Alerts.Clear();
                OfferReadinessItems.Clear();
                TopPartidas.Clear();
                ParetoSummary = DashboardParetoSummary.Empty;
                Waterfall = DashboardWaterfallVm.Empty;
                Readiness = DashboardReadinessContract.Empty;
                VerdictTitle = "Abra un proyecto";
                VerdictReason = "Cree o abra un archivo .qce para ver venta, margen y preparación de la oferta.";
                VerdictKind = "mute";
                RecentAuditEntries.Clear();
                this.LoadLandingState();

                // Every cost label resets to a dash and every share width to zero, so nothing from
                // a previously open project stays visible.
                CostMaterials = CostLabor = CostOtherDirect = CostDirect = CostTotal = CostUfM2 = CostGo = CostMargin = MargenRealPctLabel = "—";
                this.MaterialShareWidth = new GridLength(0);
                this.LaborShareWidth = new GridLength(0);
                this.OtherShareWidth = new GridLength(0);
                GoShareWidth = new GridLength(0);
                MarginShareWidth = new GridLength(0);
                NextStepTitle = "Abra un proyecto";
                NextStepDetail = "Cree o abra un archivo .qce para ver el resumen ejecutivo.";
                PrimaryCtaLabel = "Abrir proyecto";
                // In the empty state the primary action ignores this route and opens a project
                // instead.
                this.primaryCtaRoute = ShellRoute.Dashboard;
                PartidasReadyLabel = "—";
                this.BlockingAlertCount = 0;
                HasTopAlert = false;
                TopAlertTitle = "";
                TopAlertDetail = "";
                this.OnPropertyChanged(nameof(HasAlerts));
                this.OnPropertyChanged(nameof(HasTopPartidas));
                this.OnPropertyChanged(nameof(HasRecentAudit));
                this.OnPropertyChanged(nameof(IsOfferReady));
                this.OnPropertyChanged(nameof(ReadinessBadgeLabel));
                this.primaryCtaCommand.RaiseCanExecuteChanged();
                return;
            }

            // isRefreshing stops the simulator setters from writing to the session while this
            // method sets them; the inner finally clears it.
            this.isRefreshing = true;
            try
            {
                DashboardPageState state = this.dashboard.BuildPageState();
                var project = state.Project;
                // A fixed fallback UF value is used when the project has none above zero, so the
                // UF conversions below always get a positive value.
                var valorUf = project.ValorUfClp > 0 ? project.ValorUfClp : 39000;
                // The simulator values are set through their fields and announced by hand, so the
                // setters' write-back never runs here.
                this.gastosGeneralesSimulatedPct = (double)project.GastosGeneralesPct;
                this.utilidadSimulatedPct = (double)project.UtilidadPct;
                OnPropertyChanged(nameof(GastosGeneralesSimulatedPct));
                OnPropertyChanged(nameof(UtilidadSimulatedPct));
                var totalVentaClp = state.Cost.TotalVentaClp;
                var totalVentaUf = PriceConversion.ClpToUf(totalVentaClp, valorUf);
                this.WorkflowSteps.Clear();
                // Workflow, alerts and readiness all come from the same state.Alerts list. They
                // must be built first because DetermineNextStep below reads WorkflowSteps and
                // PartidasReadyLabel set here.
                foreach (var item in this.readinessCoordinator.BuildWorkflow(state.Alerts, this.ShowEmptyState))
                {
                    this.WorkflowSteps.Add(item);
                }

                Alerts.Clear();
                foreach (var item in this.readinessCoordinator.BuildAlerts(state.Alerts))
                {
                    Alerts.Add(item);
                }

                var readinessResult = this.readinessCoordinator.BuildReadiness(state.Alerts, this.ShowEmptyState);
                this.Readiness = readinessResult.Contract;
                PartidasReadyLabel = readinessResult.PartidasReadyLabel;
                PartidasReadyPercent = readinessResult.PartidasReadyPercent;
                this.BlockingAlertCount = readinessResult.BlockingAlertCount;
                OfferReadinessRingPercent = readinessResult.RingPercent;
                OfferReadinessItems.Clear();
                foreach (var item in readinessResult.Items)
                {
                    OfferReadinessItems.Add(item);
                }

                var priceResult = this.readinessCoordinator.BuildPriceValidity();
                PriceValidityLabel = priceResult.Label;
                PriceValidityCaption = priceResult.Caption;
                PriceValidityPercent = priceResult.Percent;

                var versionResult = this.readinessCoordinator.BuildVersionComparison();
                HasVersionComparison = versionResult.HasComparison;
                VersionComparisonLabel = versionResult.Label;
                VersionDeltaCaption = versionResult.Caption;
                VersionDirectCostDeltaPercent = versionResult.DeltaPercent;
                // The next-step result also chooses the primary action route and the top alert
                // banner.
                var nextStepResult = this.readinessCoordinator.DetermineNextStep(state.Alerts, WorkflowSteps, PartidasReadyLabel);
                NextStepTitle = nextStepResult.NextStepTitle;
                NextStepDetail = nextStepResult.NextStepDetail;
                SubtitleText = nextStepResult.SubtitleText;
                PrimaryCtaLabel = nextStepResult.PrimaryCtaLabel;
                this.primaryCtaRoute = nextStepResult.PrimaryCtaRoute;
                HasTopAlert = nextStepResult.HasTopAlert;
                TopAlertTitle = nextStepResult.TopAlertTitle;
                TopAlertDetail = nextStepResult.TopAlertDetail;
                this.primaryCtaCommand.RaiseCanExecuteChanged();
                this.OnPropertyChanged(nameof(HasAlerts));
                this.OnPropertyChanged(nameof(IsOfferReady));
                this.OnPropertyChanged(nameof(ReadinessBadgeLabel));
                this.OnPropertyChanged(nameof(MajorAlertCount));
                this.OnPropertyChanged(nameof(HasBlockingAlerts));
                this.OnPropertyChanged(nameof(HasMajorAlerts));

                ProjectClient = string.IsNullOrWhiteSpace(project.Cliente) ? "Sin cliente" : project.Cliente;
                ProjectTitle = string.IsNullOrWhiteSpace(project.Nombre) ? "Proyecto sin nombre" : project.Nombre;
                
                // A project with no closing policy, or with an unlisted policy type, shows "Costo
                // + Markup".
                var policy = this.session.Data.ClosingPolicy?.Policy ?? ClosingPolicyType.CostPlusMarkup;
                this.ClosingPolicyLabel = policy switch
                {
                    ClosingPolicyType.CostPlusMarkup => "Costo + Markup",
                    ClosingPolicyType.TargetPrice => "Precio Objetivo",
                    ClosingPolicyType.LumpSumEpc => "Suma Alzada / EPC",
                    ClosingPolicyType.CostPlusFee => "Costo + Fee",
                    ClosingPolicyType.UnitPricePure => "Precio Unitario Puro",
                    ClosingPolicyType.GainsharePainshare => "Gainshare / Painshare",
                    _ => "Costo + Markup"
                };

                CostMaterials = FormatMoneyPair(state.Cost.MaterialesUf);
                CostLabor = FormatMoneyPair(state.Cost.ManoObraUf);
                // Direct cost is floored at zero. Other direct is what remains after materials and
                // labor, also floored, and GO adds operational expenses to it. With direct 1000,
                // materials 600, labor 300 and operational 150, other direct is 100 and GO is 250;
                // with a net sale of 1400, the margin below is 1400 - (1000 + 150) = 250.
                var costoDirectoT = Math.Max(0m, state.Cost.CostoDirectoUf);
                var otrosDirectosT = Math.Max(0m, costoDirectoT - state.Cost.MaterialesUf - state.Cost.ManoObraUf);
                CostOtherDirect = FormatMoneyPair(otrosDirectosT);
                CostDirect = FormatMoneyPair(costoDirectoT);
                CostTotal = FormatMoneyPair(state.Cost.TotalVentaUf);
                var goT = otrosDirectosT + state.Cost.GastosOperacionalesUf;
                CostGo = FormatMoneyPair(goT);
                // The margin is floored at zero, so a loss shows as zero here, while
                // MargenRealPctLabel shows the reported percentage as it is.
                var margenT = Math.Max(0m, state.Cost.TotalVentaNetoUf - (costoDirectoT + state.Cost.GastosOperacionalesUf));
                CostMargin = FormatMoneyPair(margenT);
                MargenRealPctLabel = $"{state.Cost.MargenRealPct:N1}%";

                var enClpResumen = string.Equals(project.MonedaPresupuesto, "CLP", StringComparison.OrdinalIgnoreCase);

                // CLP projects show pesos per m² with no decimals; other currencies show UF per m²
                // with three decimals plus the pesos. For example, 78,000,000 over 1000 m² gives
                // "$ 78,000/m²". A zero area shows a prompt to configure it.
                CostUfM2 = project.MetrosCuadrados > 0
                    ? (enClpResumen ? $"$ {totalVentaClp / project.MetrosCuadrados:N0}/m²" :
                       $"{PriceConversion.ClpToUf(totalVentaClp / project.MetrosCuadrados, valorUf):N3} UF/m² · $ {totalVentaClp / project.MetrosCuadrados:N0}/m²")
                    : "Configure m² en datos del proyecto";

                var costDistribution = this.readinessCoordinator.BuildCostDistribution(
                    state.Cost.TotalVentaNetoUf,
                    state.Cost.MaterialesUf,
                    state.Cost.ManoObraUf,
                    goT,
                    margenT,
                    CostMaterials,
                    CostLabor,
                    CostGo,
                    CostMargin);

                // Share widths and the cost share list come from the coordinator, using the
                // amounts and labels computed above.
                this.MaterialShareWidth = costDistribution.MaterialShareWidth;
                this.LaborShareWidth = costDistribution.LaborShareWidth;
                GoShareWidth = costDistribution.GoShareWidth;
                MarginShareWidth = costDistribution.MarginShareWidth;
                this.CostShares.Clear();
                foreach (var share in costDistribution.Items)
                {
                    this.CostShares.Add(share);
                }

                TopPartidas.Clear();
                double acumP = 0;
                int rankP = 1;
                // Only the first ten top partidas are shown. Each share is its total over the
                // floored direct cost, and the running sum gives the Pareto accumulation: with
                // direct cost 1000 and totals 300 and 200, the shares are 30 and 20 and the
                // accumulated values 30 and 50. Both values are clamped to 0..100, and every share
                // is 0 when direct cost is zero.
                foreach (var row in state.Executive.TopPartidas.Take(10))
                {
                    var share = costoDirectoT > 0 ? (double)(row.TotalUf / costoDirectoT * 100m) : 0;
                    acumP += share;

                    var category = DashboardReadinessCoordinator.GetCategoryForPartida(row.Item, row.Partida);

                    var totalClp = row.TotalUf;
                    var totalUf = PriceConversion.ClpToUf(totalClp, valorUf);
                    // The itemized id is found by matching either the item code or the
                    // description, ignoring case, and the first match wins. No match leaves the id
                    // empty, and the partida navigation commands ignore an empty id.
                    var itemEncontrado = this.session.Itemizado.FirstOrDefault(x => 
                        string.Equals(x.Item, row.Item, StringComparison.OrdinalIgnoreCase) || 
                        string.Equals(x.Descripcion, row.Partida, StringComparison.OrdinalIgnoreCase));
                    var itemIdDash = itemEncontrado?.Id ?? "";

                    TopPartidas.Add(new DashboardPartidaVm
                    {
                        Rank = rankP++,
                        ItemId = itemIdDash,
                        Item = row.Item,
                        Partida = row.Partida,
                        TotalLabel = FormatMoneyPair(totalClp),
                        TotalShortLabel = FormatMoney(totalClp),
                        TotalClpLabel = FormatClp(totalClp),
                        TotalUfLabel = $"{totalUf:N3} UF",
                        SharePct = Math.Clamp(share, 0, 100),
                        AccumPct = Math.Clamp(acumP, 0, 100),
                        Category = category
                    });
                }

                // ParetoSummary is computed after TopPartidas is filled and before the KPI cards
                // and key figures, which read it.
                ParetoSummary = DashboardParetoSummary.Calculate(
                    this.TopPartidas,
                    costoDirectoT,
                    valorUf);

                this.OnPropertyChanged(nameof(FilteredCockpitPartidasCountLabel));
                this.OnPropertyChanged(nameof(FilteredCockpitPartidas));

                // The axis maximum is rounded up to the next multiple of five, with a floor of
                // five: a highest share of 23.4 gives 25, a highest share of 3 gives 5, and an
                // empty list starts from 10 and gives 10.
                double maxShareP = TopPartidas.Count > 0 ? TopPartidas.Max(p => p.SharePct) : 10.0;
                ParetoAxisMaxPct = Math.Max(5.0, Math.Ceiling(maxShareP / 5.0) * 5.0);
                this.OnPropertyChanged(nameof(FilteredTopPartidas));

                this.OnPropertyChanged(nameof(HasTopPartidas));

                KpiCards.Clear();
                foreach (var item in this.readinessCoordinator.BuildExecutiveKpis(
                             state,
                             valorUf,
                             totalVentaClp,
                             this.HasVersionComparison,
                             this.VersionDirectCostDeltaPercent,
                             this.Readiness.Pendientes,
                             this.PartidasReadyPercent,
                             this.MargenRealPctLabel,
                             this.CostMargin,
                             this.ParetoSummary))
                {
                    KpiCards.Add(item);
                }

                // The waterfall uses the project's percentages, with 19 used in place of an IVA
                // percentage of zero or less.
                Waterfall = DashboardCockpitComposer.BuildWaterfall(
                    state.Cost,
                    new DashboardWaterfallPolicy(
                        project.RiesgoPct,
                        project.GastosGeneralesPct,
                        project.UtilidadPct,
                        project.ValorAgregadoEquiposPct,
                        project.DescuentoPct,
                        project.IvaPct <= 0 ? 19m : project.IvaPct,
                        project.IncluirIvaEnTotal),
                    FormatCompactMoney,
                    FormatAxisMoney);

                // The verdict reads Readiness, which was set earlier in this method.
                this.UpdateVerdict(state.Executive.MaterialImpact10Pct);

                this.SensitivityCurve.Clear();
                foreach (var point in state.Executive.SensitivityCurve)
                {
                    this.SensitivityCurve.Add(point);
                }

                // The custom format always shows a sign and one decimal: 2.34 gives "+10% →
                // +2.3%", -1.5 gives "-1.5%" and zero gives "0.0%".
                MaterialImpact10PctLabel = $"+10% → {state.Executive.MaterialImpact10Pct:+0.0;-0.0;0.0}%";

                // Runs late because it reads values set above: Pareto summary, readiness, margins,
                // cost shares and the material impact label.
                this.BuildKeyFigures(state, project, valorUf, totalVentaClp, totalVentaUf, enClpResumen, FormatMoney, FormatAxisMoney);

                RecentAuditEntries.Clear();
                // Only the five most recent audit entries are shown.
                foreach (var entry in this.audit.GetRecentEntries(5))
                {
                    RecentAuditEntries.Add(new ProjectAuditEntryVm(entry));
                }

                this.OnPropertyChanged(nameof(HasRecentAudit));
                shell.RefreshChrome();

                // These local helpers capture project and valorUf from this Load call, so they
                // always format with the currency settings of the page state just built. This one
                // returns "main (secondary)", or only main when the secondary text is empty.
                string FormatMoneyPair(decimal clp)
                {
                    var (main, secondary) = this.currency.FormatMoneyPairFromClp(clp, project.MonedaPresupuesto, valorUf, project.TipoCambioUsdClp);
                    return secondary.Length != 0 ? main + " (" + secondary + ")" : main;
                }

                string FormatMoney(decimal clp) =>
                    this.currency.FormatMoneyFromClp(clp, project.MonedaPresupuesto, valorUf, project.TipoCambioUsdClp);

                // Zero or negative values show "0". CLP projects use the short CLP format, UF
                // projects convert to UF and use the short UF format, and any other currency gets
                // the full formatted amount.
                string FormatAxisMoney(decimal value)
                {
                    if (value <= 0)
                    {
                        return "0";
                    }
                    if (enClpResumen)
                    {
                        return DashboardMoneyShort.Format(value);
                    }
                    if (string.Equals(project.MonedaPresupuesto, "UF", StringComparison.OrdinalIgnoreCase))
                    {
                        return DashboardMoneyShort.FormatUf(PriceConversion.ClpToUf(value, valorUf));
                    }
                    return FormatMoney(value);
                }

                string FormatCompactMoney(decimal clp) => enClpResumen ? DashboardMoneyShort.Format(clp) : FormatMoney(clp);
            }
            finally
            {
                // Reset even when building the state throws, so later simulator edits can write to
                // the session again.
                this.isRefreshing = false;
            }
        }
        finally
        {
            this.IsLoading = false;
        }

        string FormatClp(decimal clp) => $"$ {clp:N0}";
    }

    /// <summary>Execute loadLandingstate.</summary>
    private void LoadLandingState()
    {
        // Fills the landing list at once, with every recent project marked Unknown, then updates
        // counters and the summary, reloads the portfolio and starts the background state check.
        // Each built item gets this method as its callback, so pinning or removing a project runs
        // it again.
        var recents = this.recentProjectsService.GetProjects();
        var list = recents
            .Select(project => DashboardLandingCoordinator.BuildRecentProject(
                project,
                DashboardProjectStateKind.Unknown,
                shell,
                recentProjectsService,
                LoadLandingState))
            .ToList();

        // Cleared and refilled under the same lock that was registered with
        // EnableCollectionSynchronization.
        lock (this.recentProjectsLock)
        {
            this.RecentProjects.Clear();
            foreach (var item in list)
            {
                this.RecentProjects.Add(item);
            }
        }

        // Gives provisional states first: every file is shown as Unknown (a missing one with its
        // "not found" badge), until the background check replaces them.
        this.HasRecentProjects = this.RecentProjects.Count > 0;
        this.filteredRecentProjects?.Refresh();
        this.OnPropertyChanged(nameof(PinnedProjectsCount));
        this.OnPropertyChanged(nameof(TotalRecentProjectsCount));
        this.OnPropertyChanged(nameof(HasFilteredRecentProjects));
        this.UpdateLandingSummary(list);
        this.LoadCartera();

        var generation = ++this.landingLoadGeneration;
        var snapshot = recents;

        // The list is already filled with provisional Unknown states above. This task refines
        // each entry's state off the UI thread and is exposed so callers can await it.
        this.LastRefreshTask = this.RefreshRecentProjectStatesAsync(snapshot, generation);
    }

    /// <summary>Execute updateLandingsummary.</summary>
    private void UpdateLandingSummary(IReadOnlyList<DashboardRecentProjectVm> items)
    {
        // Summary cards are rebuilt from whichever item list was last shown, provisional or
        // refined.
        QuickSummaryCards.Clear();
        foreach (var item in DashboardLandingCoordinator.CreateLandingSummary(items))
        {
            QuickSummaryCards.Add(item);
        }
    }

    /// <summary>Execute refreshReciente proyectoStatesAsync.</summary>
    private async Task RefreshRecentProjectStatesAsync(IReadOnlyList<RecentProjectInfo> projects, int generation)
    {
        // Each project's state is determined on a thread-pool thread, keeping the UI responsive.
        // The result pairs each project with its state.
        var updatedItems = await Task.Run(() => projects
            .Select(project => (project, DashboardLandingCoordinator.DetermineProjectState(project, this.formatDetector, this.projectRepo)))
            .ToList());
        // Results are dropped if a project has been opened since, or if LoadLandingState ran
        // again, for example after a pin toggle, so an older check never overwrites newer data.
        if (!this.ShowEmptyState || generation != this.landingLoadGeneration)
        {
            return;
        }

        var updatedVms = updatedItems
            .Select(item => DashboardLandingCoordinator.BuildRecentProject(
                item.project,
                item.Item2,
                shell,
                recentProjectsService,
                LoadLandingState))
            .ToList();

        var app = System.Windows.Application.Current;
        var dispatcher = app?.Dispatcher;
        // Both branches apply the same update; the dispatcher path is taken when the continuation
        // did not resume on the UI thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() =>
            {
                lock (recentProjectsLock)
                {
                    RecentProjects.Clear();
                    foreach (var item in updatedVms)
                    {
                        RecentProjects.Add(item);
                    }
                }
                HasRecentProjects = RecentProjects.Count > 0;
                filteredRecentProjects?.Refresh();
                OnPropertyChanged(nameof(PinnedProjectsCount));
                OnPropertyChanged(nameof(TotalRecentProjectsCount));
                OnPropertyChanged(nameof(HasFilteredRecentProjects));
                this.UpdateLandingSummary(updatedVms);
            });
        }
        else
        {
            lock (recentProjectsLock)
            {
                RecentProjects.Clear();
                foreach (var item in updatedVms)
                {
                    RecentProjects.Add(item);
                }
            }
            HasRecentProjects = RecentProjects.Count > 0;
            filteredRecentProjects?.Refresh();
            OnPropertyChanged(nameof(PinnedProjectsCount));
            OnPropertyChanged(nameof(TotalRecentProjectsCount));
            OnPropertyChanged(nameof(HasFilteredRecentProjects));
            this.UpdateLandingSummary(updatedVms);
        }
    }

    /// <summary>Execute populateRapid templates.</summary>
    private void PopulateQuickTemplates()
    {
        // Templates are built once, from the constructor.
        QuickTemplates.Clear();
        foreach (var item in DashboardLandingCoordinator.CreateQuickTemplates(shell))
        {
            QuickTemplates.Add(item);
        }
    }

    /// <summary>Execute updateVeredicto.</summary>
    private void UpdateVerdict(decimal materialImpact10Pct)
    {
        // The material scenario label is built only when there is at least one partida; otherwise
        // the verdict gets an empty scenario text.
        var scenarioLabel = Readiness.TotalPartidas > 0
            ? DashboardCockpitComposer.BuildScenarioLabel(10m, materialImpact10Pct)
            : "";

        // The composer returns the verdict kind, and VerdictKind's setter raises the ok, warn and
        // bad flags derived from it.
        var (title, reason, kind) = DashboardCockpitComposer.BuildVerdict(Readiness, scenarioLabel);
        this.VerdictTitle = title;
        this.VerdictReason = reason;
        this.VerdictKind = kind;
    }

    /// <summary>Gets or sets actualizarufcommand value.</summary>
    public ICommand ActualizarUfCommand { get; }

    /// <summary>Gets or sets ufUpdaterservice value.</summary>
    private DashboardUfUpdateService? ufUpdater;

    /// <summary>Gets or sets ufUpdatelabel value.</summary>
    private string _ufUpdateLabel = UfUpdateLabelIdle;

    /// <summary>
    /// Shown until an update in this session succeeds; after that, the label shows the fetched peso
    /// value.
    /// </summary>
    private const string UfUpdateLabelIdle = "Actualizar UF al día";

    /// <summary>Gets or sets ufUpdatelabel value.</summary>
    public string UfUpdateLabel
    {
        get => _ufUpdateLabel;
        private set => this.SetProperty(ref _ufUpdateLabel, value);
    }

    /// <summary>Gets or sets isupdatingUf value.</summary>
    private bool _isUpdatingUf;

    /// <summary>Gets or sets isupdatingUf value.</summary>
    public bool IsUpdatingUf
    {
        get => _isUpdatingUf;
        private set
        {
            // PuedeActualizarUf depends on this flag, so it is raised here.
            if (this.SetProperty(ref _isUpdatingUf, value))
            {
                this.OnPropertyChanged(nameof(this.PuedeActualizarUf));
            }
        }
    }

    /// <summary>Gets or sets puedeactualizarUf value.</summary>
    public bool PuedeActualizarUf => !this.IsUpdatingUf && this.HasOpenProject && !this.session.IsReadOnly;

    /// <summary>Execute actualizarUfAsync.</summary>
    private async Task ActualizarUfAsync()
    {
        // Repeats the command's own conditions, so calls that bypass the command are still ignored
        // while an update runs or when no project is open.
        if (this.IsUpdatingUf || !this.HasOpenProject)
        {
            return;
        }

        if (this.session.IsReadOnly)
        {
            ModuleFeedback.NotifyReadOnly("Actualizar UF", null);
            return;
        }

        // The flag is set before the await and cleared in finally, so overlapping calls return
        // early and a failure re-enables the command.
        this.IsUpdatingUf = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so when this is called from
            // the UI thread, the label changes and Refresh below run on it.
            var outcome = await this.ufUpdater!.ActualizarAsync().ConfigureAwait(true);
            switch (outcome.Status)
            {
                // No change still updates the label with the current value but skips the reload.
                // Any status other than the two named ones counts as an update and triggers a full
                // Refresh.
                case UfUpdateStatus.SinCambios:
                    this.UfUpdateLabel = $"UF al día · $ {outcome.ValorClp:N0}";
                    ModuleFeedback.NotifySuccess(
                        "UF al día",
                        $"La UF del proyecto ya corresponde al {outcome.Fecha:dd/MM/yyyy}: $ {outcome.ValorClp:N0}.");
                    break;
                case UfUpdateStatus.SoloLectura:
                    ModuleFeedback.NotifyReadOnly("Actualizar UF");
                    break;
                default:
                    this.UfUpdateLabel = $"UF al día · $ {outcome.ValorClp:N0}";
                    ModuleFeedback.NotifySuccess(
                        "UF actualizada",
                        $"1 UF = $ {outcome.ValorClp:N0} · vigente al {outcome.Fecha:dd/MM/yyyy}.");
                    this.Refresh();
                    break;
            }
        }
        catch (HttpRequestException)
        {
            // Network failures, cancellations or timeouts, malformed JSON and invalid data all
            // show the same connection message; any other exception propagates.
            ShowUfFetchError();
        }
        catch (TaskCanceledException)
        {
            ShowUfFetchError();
        }
        catch (JsonException)
        {
            ShowUfFetchError();
        }
        catch (InvalidDataException)
        {
            ShowUfFetchError();
        }
        finally
        {
            this.IsUpdatingUf = false;
        }
    }

    /// <summary>Execute showUfFetchError.</summary>
    private static void ShowUfFetchError()
    {
        ModuleFeedback.NotifyError(
            "Actualizar UF",
            "No se pudo obtener la UF del día en Chile. Revisa tu conexión a internet e inténtalo de nuevo.");
    }


}
