/*
 * Edits the cuadros and circuitos held in the session's CubicacionSC list, together with its
 * catalog configuration, for one WPF page. Refresh wraps each session cuadro in a row view model.
 * Selecting a cuadro loads its circuitos into Circuitos. Edits change the session objects in place
 * and then go through MarkDirty, which pushes at most one undo point per operation, sets
 * HasPendingChanges, refreshes the KPI properties and marks the session dirty while
 * suppressSessionReload is set. JSON clones taken after each load or apply are the baseline that
 * TryDiscardChanges restores. The Generales/Deptos perspective, the search text and the floor
 * filter shape the derived lists, while drawers, clipboard, KPI and export work go to coordinator
 * objects.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using MileTo.Infrastructure;
using MileTo.Wpf.Features.Dashboard;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.CubicacionSc;

/// <summary>
/// Exposes pending-change and commit hooks through the page interfaces, so the shell can ask it to
/// apply or discard before leaving. Almost every command's CanExecute depends on the current
/// selection and on CanEdit.
/// </summary>
public sealed class CubicacionScViewModel : SessionAwareViewModelBase, IRefreshablePage, IPageWithPendingChanges, IPageWithCommitChanges
{
    private readonly IShellNavigationHost shell;
    private readonly IProjectWorkspaceService workspace;
    private readonly WpfUndoService undo;
    private readonly BudgetProjectSession session;
    private readonly ICubicacionSCReportExcelExporter cubScExcel;
    private readonly IPriceBankStore? priceBankStore;
    private CuadroScRowVm? selectedCuadro;
    private CircuitoScRowVm? selectedCircuito;
    private readonly CubicacionScExportCoordinator exportCoordinator;
    private readonly CubicacionScClipboardCoordinator clipboardCoordinator;
    /// <summary>
    /// True only while Refresh runs. MarkDirty checks it so that rebuilding the page, including
    /// adding a default cuadro, never pushes an undo point.
    /// </summary>
    private bool isLoading;
    /// <summary>
    /// Set once an operation has already pushed its own undo point. The MarkDirty that follows then
    /// skips pushing a generic one, and MarkDirty clears the flag in its finally block so the next
    /// independent edit gets its own point.
    /// </summary>
    private bool pendingUndoForEdit;
    /// <summary>
    /// Deep JSON copies of the cuadros and the config, taken by CaptureBaseline after each load or
    /// apply. They stay null while no project is open.
    /// </summary>
    private List<CuadroCargaSCRow>? baselineCuadros;
    private CubicacionScConfig? baselineConfig;
    /// <summary>
    /// Raised around this view model's own session.MarkDirty calls so that OnSessionChanged ignores
    /// the change event they fire, instead of reloading the grid mid-edit.
    /// </summary>
    private bool suppressSessionReload;
    private bool isAdvancedMode;
    private CubScPerspective currentPerspective = CubScPerspective.Generales;
    /// <summary>
    /// Only becomes true automatically, when a selected cuadro has a circuit with MetrosTuberia2
    /// above zero. Only the toggle command turns it off.
    /// </summary>
    private bool showSegundoDucto;

    public CubicacionScCatalogoDrawerCoordinator CatalogoDrawer { get; }
    /// <summary>
    /// The null-conditional makes this read false while the coordinator property has not been
    /// assigned yet during construction.
    /// </summary>
    public bool IsCatalogoDrawerOpen => CatalogoDrawer?.IsOpen ?? false;

    public CubicacionScArtefactosDrawerCoordinator ArtefactosDrawer { get; }
    public bool IsArtefactosDrawerOpen => ArtefactosDrawer?.IsOpen ?? false;

    public CubicacionScCambioLineaDrawerCoordinator CambioLineaDrawer { get; }
    public bool IsCambioLineaDrawerOpen => CambioLineaDrawer?.IsOpen ?? false;

    /// <summary>
    /// Invoked by the view's handler after the summary dialog closes, even when the dialog throws,
    /// so the grid can return focus to its previous cell.
    /// </summary>
    public Action? RequestRestoreActiveCell { get; set; }

    // Evento para auto-scroll y expansión
    public event Action<string>? CircuitoAdded;
    /// <summary>
    /// Raised before the row view model leaves Circuitos, so the view can still act on the row
    /// while it is displayed.
    /// </summary>
    public event Action<CircuitoScRowVm>? CircuitoRemoving;
    /// <summary>
    /// Asks the view to commit an in-progress cell edit. It fires before the selected cuadro
    /// changes and before applying, so the typed value lands in the old circuit's model and not in
    /// a reloaded one.
    /// </summary>
    public event Action? RequestCommitGridEdit;

    /// <summary>
    /// Convenience constructor that pulls every dependency out of the app host and forwards to the
    /// DI constructor below.
    /// </summary>
    public CubicacionScViewModel(
        IShellNavigationHost shell,
        WpfAppHost host)
        : this(shell, host.Session, host.ProjectWorkspace, host.UndoService, host.CubicacionSCReportExcelExporter, host.PriceBankStore)
    {
    }

    /// <summary>
    /// Replaceable confirmation used by RemoveCuadro. Returning false cancels the delete before any
    /// undo point is pushed or data changes.
    /// </summary>
    public Func<string, bool> ConfirmDelete { get; set; } = msg => 
        WpfDialogService.Confirm("Eliminar tablero", msg, true);
    
    /// <summary>
    /// Same contract as ConfirmDelete, for RemoveCircuito.
    /// </summary>
    public Func<string, bool> ConfirmDeleteCircuito { get; set; } = msg => 
        WpfDialogService.Confirm("Eliminar circuito", msg, true);

    // ═══════════════════════════════════════════════════════
    // Catálogos dinámicos desde CubicacionSCConfig
    // ═══════════════════════════════════════════════════════
    private readonly ObservableCollection<string> tipos = [];
    private readonly ObservableCollection<string> fases = [];
    private readonly ObservableCollection<string> tiposRecorrido = [];
    private readonly ObservableCollection<string> tiposBandeja = [];
    private readonly ObservableCollection<string> tiposTuberia = [];
    private readonly ObservableCollection<string> diametrosTuberia = [];
    private readonly ObservableCollection<string> tiposConductor = [];
    private readonly ObservableCollection<string> seccionesConductor = [];
    private readonly ObservableCollection<string> artefactosCatalogo = [];

    /// <summary>
    /// Cuadros holds every cuadro from both perspectives; the perspective only filters
    /// CuadrosFiltrados. Circuitos holds only the selected cuadro's circuits, sorted by Numero when
    /// loaded; circuits added later are appended at the end.
    /// </summary>
    public ObservableCollection<CuadroScRowVm> Cuadros { get; } = [];
    public ObservableCollection<CircuitoScRowVm> Circuitos { get; } = [];

    private string pisoFiltro = TodosPisos;
    private string searchText = "";

    public ObservableCollection<string> PisosDisponibles { get; } = [];

    /// <summary>
    /// Read through the session each time, because RestoreBaseline replaces the session's config
    /// object and any cached reference would go stale.
    /// </summary>
    private CubicacionScConfig Config => session.CubicacionScConfig;

    public ObservableCollection<string> Tipos => tipos;
    public ObservableCollection<string> Fases => fases;
    public ObservableCollection<string> TiposRecorrido => tiposRecorrido;
    public ObservableCollection<string> TiposBandeja => tiposBandeja;
    public ObservableCollection<string> TiposTuberia => tiposTuberia;
    public ObservableCollection<string> DiametrosTuberia => diametrosTuberia;
    public ObservableCollection<string> TiposConductor => tiposConductor;
    public ObservableCollection<string> SeccionesConductor => seccionesConductor;
    public ObservableCollection<string> ArtefactosCatalogo => artefactosCatalogo;

    /// <summary>
    /// Refills the combo-box sources in place, so bound controls keep the same collection instances
    /// and only see change notifications.
    /// </summary>
    public void RefreshCatalogCollections()
    {
        CatalogoDrawer?.RefreshData();

        // 1. Cargar Sistemas de Circuito (poblar tipos)
        var sistemas = Config.SistemasCircuito;
        // An empty or missing list falls back to the default configuration's codes, so the Tipos
        // column is never left without choices.
        if (sistemas is null || sistemas.Count == 0)
            sistemas = CubicacionScConfig.Default().SistemasCircuito;
        
        // Blank codes are dropped and duplicates are removed case-insensitively, keeping the first
        // spelling. For example, codes "A", "a" and " " yield just "A".
        ReplaceContents(
            tipos,
            sistemas!.Select(s => s.Codigo).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase));

        // 2. Cargar Fases
        ReplaceContents(fases, ["M", "T", "EM"]);

        // 3. Cargar Catálogos Listos
        ReplaceContents(tiposRecorrido, Config.TiposRecorrido);
        ReplaceContents(tiposBandeja, Config.TiposBandeja);
        ReplaceContents(tiposTuberia, Config.TiposTuberia);
        ReplaceContents(diametrosTuberia, Config.DiametrosTuberia);
        ReplaceContents(tiposConductor, Config.TiposConductor);
        ReplaceContents(seccionesConductor, Config.SeccionesConductor);
        // Artefact names are copied as they are, without removing blanks or duplicates.
        ReplaceContents(artefactosCatalogo, Config.Artefactos.Select(a => a.Nombre));
    }

    /// <summary>
    /// Clears first, then adds item by item. Each Add raises its own collection notification.
    /// </summary>
    private static void ReplaceContents(ObservableCollection<string> target, IEnumerable<string> source)
    {
        target.Clear();
        foreach (var item in source)
            target.Add(item);
    }

    // ═══════════════════════════════════════════════════════
    // Estado del panel flotante
    // ═══════════════════════════════════════════════════════
    private bool showEmptyState = true;
    private string statusMessage = "";

    // ═══════════════════════════════════════════════════════
    // Nuevo artefacto al catálogo
    // ═══════════════════════════════════════════════════════
    private string nuevoArtefactoNombre = "";
    /// <summary>
    /// Defaults to 1 and is reset to 1 after each AddArtefacto.
    /// </summary>
    private decimal nuevoArtefactoCantidad = 1;

    // ═══════════════════════════════════════════════════════
    // Constructor
    // ═══════════════════════════════════════════════════════
    [ActivatorUtilitiesConstructor]
    public CubicacionScViewModel(
        IShellNavigationHost shell,
        BudgetProjectSession session,
        IProjectWorkspaceService workspace,
        WpfUndoService undo,
        ICubicacionSCReportExcelExporter? cubScExcel = null,
        IPriceBankStore? priceBankStore = null)
        : base(session)
    {
        this.shell = shell;
        this.workspace = workspace;
        this.undo = undo;
        this.session = session;
        this.priceBankStore = priceBankStore;
        // Without an exporter from DI, the technical report exporter is created directly, and the
        // export coordinator below shares that same instance.
        this.cubScExcel = cubScExcel ?? new MileTo.Infrastructure.CubicacionSCTechnicalReportExcelExporter();
        exportCoordinator = new CubicacionScExportCoordinator(this.cubScExcel);
        clipboardCoordinator = new CubicacionScClipboardCoordinator();

        CatalogoDrawer = new CubicacionScCatalogoDrawerCoordinator(this, session);
        ArtefactosDrawer = new CubicacionScArtefactosDrawerCoordinator(this, session);
        CambioLineaDrawer = new CubicacionScCambioLineaDrawerCoordinator(this, session, undo, null, null);

        // Predicates that read selectedCuadro or selectedCircuito are re-evaluated only when the
        // selection setters call RaiseCanExecuteChanged on the matching commands.
        AddCuadroCommand = new RelayCommand(AddCuadro, () => !showEmptyState && CanEdit);
        // Enabled either for a cuadro passed as parameter, such as from a sidebar row, or for the
        // current selection.
        RemoveCuadroCommand = new RelayCommand<object?>(RemoveCuadro, param => CanEdit && (param is CuadroScRowVm || selectedCuadro != null));
        AddCircuitoCommand = new RelayCommand(AddCircuito, () => selectedCuadro != null && CanEdit);
        RemoveCircuitoCommand = new RelayCommand(RemoveCircuito, () => selectedCircuito != null && CanEdit);
        CopyCircuitoCommand = new RelayCommand(CopyCircuito, () => selectedCircuito != null && CanEdit);
        // Paste overwrites the selected circuit, so it needs both clipboard content and a target.
        PasteCircuitoCommand = new RelayCommand(PasteCircuito, () => clipboardCoordinator.HasClipboard && selectedCircuito != null && CanEdit);
        DuplicateCircuitoCommand = new RelayCommand(DuplicateCircuito, () => selectedCircuito != null && selectedCuadro != null && CanEdit);
        AddArtefactoCommand = new RelayCommand(AddArtefacto, () => selectedCircuito != null && CanEdit && !string.IsNullOrWhiteSpace(NuevoArtefactoNombre));
        RemoveArtefactoCommand = new RelayCommand<ArtefactoScRowVm>(RemoveArtefacto, a => a != null && CanEdit);
        ApplyCommand = new RelayCommand(ApplyChanges, () => HasPendingChanges && CanEdit);
        // The returned task is discarded; opening a project is left to the shell.
        OpenProjectCommand = new RelayCommand(() => _ = shell.OpenProjectAsync());
        OpenCatalogoCommand = new RelayCommand(AbrirCatalogo, () => !showEmptyState && CanEdit);
        OpenArtefactosCommand = new RelayCommand<CircuitoScRowVm?>(AbrirArtefactos, _ => !showEmptyState && CanEdit);
        OpenResumenCommand = new RelayCommand(AbrirResumen, () => !showEmptyState);
        ExportPdfCommand = new RelayCommand(ExportPdf, () => !showEmptyState);
        BalancearFasesCommand = new RelayCommand(BalancearFases, () => selectedCuadro != null && CanEdit);
        ExportarCuadroSecCommand = new RelayCommand(ExportarCuadroSec, () => !showEmptyState);
        ClearSearchCommand = new RelayCommand(() => { SearchText = string.Empty; }, () => HasSearchText);
        // Applies pending changes to the session state first, so the workspace save that follows
        // persists them, and only then reports success.
        SaveCommand = new RelayCommand(async () =>
        {
            TryApplyChanges();
            await workspace.SaveAsync();
            StatusMessage = "Cambios guardados.";
        }, () => !showEmptyState && CanEdit);

        SelectPerspectiveCommand = new RelayCommand<string?>(SelectPerspective);
        ToggleSegundoDuctoCommand = new RelayCommand(ToggleSegundoDucto);
        MoveCuadroPerspectiveCommand = new RelayCommand<CuadroScRowVm?>(MoveCuadroToOtherPerspective, _ => CanEdit);
        // Flips the field directly and raises the same three notifications as the IsAdvancedMode
        // setter.
        ToggleAdvancedModeCommand = new RelayCommand(() =>
        {
            isAdvancedMode = !isAdvancedMode;
            OnPropertyChanged(nameof(IsAdvancedMode));
            OnPropertyChanged(nameof(AdvancedModeLabel));
            OnPropertyChanged(nameof(ShowColBandejaAdvanced));
        });
        OpenFamilyBatchReplaceCommand = new RelayCommand(OpenFamilyBatchReplace, () => CanEdit);
        // Runs last because Refresh sets SelectedCuadro, whose setter casts several commands and
        // calls methods on them. Those commands must already exist.
        Refresh();
    }

    public ICommand ToggleAdvancedModeCommand { get; }
    public ICommand SelectPerspectiveCommand { get; }
    public ICommand MoveCuadroPerspectiveCommand { get; }

    public bool IsPerspectiveGenerales => currentPerspective == CubScPerspective.Generales;
    public bool IsPerspectiveDeptos => currentPerspective == CubScPerspective.Deptos;

    /// <summary>
    /// Sidebar and grid titles follow the current perspective.
    /// </summary>
    public string SidebarHeaderTitle => IsPerspectiveDeptos ? "TABLEROS DEPTOS" : "TABLEROS GENERALES";

    public string PlanillaTitle => IsPerspectiveDeptos
        ? "CUBICACIÓN DE CIRCUITOS · DEPARTAMENTOS"
        : "CUBICACIÓN DE CIRCUITOS · CTOS GENERALES";

    /// <summary>
    /// Enumerates the filtered query again on every read, so it always matches the current
    /// perspective and search text.
    /// </summary>
    public int CuadrosFiltradosCount => CuadrosFiltrados.Count();

    // Propiedades de control de visibilidad de columnas
    public bool ShowColUbicacion => IsPerspectiveGenerales;

    /// <summary>
    /// The bandeja-related and ubicación columns are shown only in the Generales perspective.
    /// </summary>
    public bool ShowColLBand => IsPerspectiveGenerales;

    public bool ShowColBandeja => IsPerspectiveGenerales;

    /// <summary>
    /// Needs both the Generales perspective and advanced mode. For this reason both
    /// SelectPerspective and the advanced-mode toggle raise it.
    /// </summary>
    public bool ShowColBandejaAdvanced => IsPerspectiveGenerales && isAdvancedMode;

    public bool ShowColTmf => IsPerspectiveGenerales;

    /// <summary>
    /// The dependent column, glyph and tooltip are notified only when the value actually changes.
    /// </summary>
    public bool ShowSegundoDucto
    {
        get => showSegundoDucto;
        set
        {
            if (SetProperty(ref showSegundoDucto, value))
            {
                OnPropertyChanged(nameof(ShowColSegundoDucto));
                OnPropertyChanged(nameof(SegundoDuctoButtonGlyph));
                OnPropertyChanged(nameof(SegundoDuctoButtonToolTip));
            }
        }
    }

    public bool ShowColSegundoDucto => ShowSegundoDucto;

    public string SegundoDuctoButtonGlyph => ShowSegundoDucto ? "-" : "+";

    public string SegundoDuctoButtonToolTip => ShowSegundoDucto ? "Ocultar segundo ducto" : "Agregar segundo ducto (Tuberia 2)";

    private void ToggleSegundoDucto()
    {
        ShowSegundoDucto = !ShowSegundoDucto;
    }

    /// <summary>
    /// Any value other than "Deptos" (case-insensitive), including null, selects Generales.
    /// Choosing the current perspective again returns immediately and keeps the selection.
    /// </summary>
    public void SelectPerspective(string? perspective)
    {
        var newPerspective = string.Equals(perspective, "Deptos", StringComparison.OrdinalIgnoreCase)
            ? CubScPerspective.Deptos
            : CubScPerspective.Generales;

        if (currentPerspective == newPerspective)
            return;

        currentPerspective = newPerspective;

        // Every property derived from the perspective must be re-raised here, because none of them
        // has a backing field that could notify on its own.
        OnPropertyChanged(nameof(IsPerspectiveGenerales));
        OnPropertyChanged(nameof(IsPerspectiveDeptos));
        OnPropertyChanged(nameof(SidebarHeaderTitle));
        OnPropertyChanged(nameof(PlanillaTitle));
        OnPropertyChanged(nameof(CuadrosFiltrados));
        OnPropertyChanged(nameof(CuadrosFiltradosCount));
        OnPropertyChanged(nameof(ShowColUbicacion));
        OnPropertyChanged(nameof(ShowColLBand));
        OnPropertyChanged(nameof(ShowColBandeja));
        OnPropertyChanged(nameof(ShowColBandejaAdvanced));
        OnPropertyChanged(nameof(ShowColTmf));
        OnPropertyChanged(nameof(ShowColSegundoDucto));

        // Reestablecer cuadro seleccionado si no corresponde a la nueva perspectiva
        var currentMatch = SelectedCuadro != null
            && (currentPerspective == CubScPerspective.Deptos) == SelectedCuadro.IsDepto;
        // A cuadro belonging to the old perspective is replaced by the first cuadro of the new
        // filtered list. That list also honours the search text, so the result can be null.
        if (!currentMatch)
        {
            SelectedCuadro = CuadrosFiltrados.FirstOrDefault();
        }

        UpdateStatusMessage();
    }

    /// <summary>
    /// Moves a cuadro between the two perspectives by toggling its category. The explicit undo
    /// point plus pendingUndoForEdit keeps MarkDirty from pushing a second one.
    /// </summary>
    public void MoveCuadroToOtherPerspective(CuadroScRowVm? target = null)
    {
        var cuadro = target ?? selectedCuadro;
        if (cuadro == null || !CanEdit)
            return;

        undo.PushUndoPoint(session, "Mover tablero de menú");
        pendingUndoForEdit = true;

        // Uses the same two category strings that AddCuadro assigns.
        cuadro.Categoria = cuadro.IsDepto ? "Generales" : "Deptos";

        OnPropertyChanged(nameof(CuadrosFiltrados));
        OnPropertyChanged(nameof(CuadrosFiltradosCount));

        // A moved cuadro that was selected has just left the visible list, so selection jumps to
        // the first cuadro still shown.
        if (selectedCuadro == cuadro)
        {
            SelectedCuadro = CuadrosFiltrados.FirstOrDefault();
        }

        MarkDirty();
    }

    /// <summary>
    /// The private setter raises the same notifications that the toggle command raises by hand.
    /// </summary>
    public bool IsAdvancedMode
    {
        get => isAdvancedMode;
        private set
        {
            if (isAdvancedMode == value) return;
            isAdvancedMode = value;
            OnPropertyChanged(nameof(IsAdvancedMode));
            OnPropertyChanged(nameof(AdvancedModeLabel));
            OnPropertyChanged(nameof(ShowColBandejaAdvanced));
        }
    }

    public string AdvancedModeLabel => isAdvancedMode ? "Vista entrada" : "Vista avanzada";

    /// <summary>
    /// Changes caused by this view model's own MarkDirty are ignored. A Versiones change syncs the
    /// existing grid instead of rebuilding it. A cubicación-scoped change is skipped while edits
    /// are pending, so they are not lost. Every other change schedules a full Refresh on the UI
    /// dispatcher.
    /// </summary>
    protected override void OnSessionChanged(object? sender, ProjectSessionChangedEventArgs e)
    {
        if (suppressSessionReload)
            return;

        if (e.Kind == ProjectSessionChangeKind.Versiones)
        {
            // Only a sync that reports true changes the page's dirty state.
            if (SincronizarGrillaConSesion())
                MarkDirty();
            return;
        }

        if (HasPendingChanges && string.Equals(e.Scope, "cubicacion_sc", StringComparison.OrdinalIgnoreCase))
            return;

        // Queued asynchronously, so the refresh runs after the event handler returns. Nothing is
        // queued when there is no current Application.
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(Refresh);
    }

    // ═══════════════════════════════════════════════════════
    // Colecciones
    // ═══════════════════════════════════════════════════════
    public IEnumerable<CuadroScRowVm> CuadrosFiltrados
    {
        // A deferred query re-evaluated on each enumeration: first by perspective, then by a
        // case-insensitive name match on the trimmed search. For example, searching " tda "
        // matches "TDA SC 1".
        get
        {
            var q = searchText?.Trim() ?? "";
            var porPerspectiva = Cuadros.Where(c => IsPerspectiveDeptos ? c.IsDepto : !c.IsDepto);
            if (string.IsNullOrEmpty(q)) return porPerspectiva;
            return porPerspectiva.Where(c => c.Nombre.Contains(q, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Applies the floor filter and then the search text. The search matches the circuit number,
    /// tipo, ubicación, estado or any floor name. For example, "2" matches circuit 12 and also a
    /// circuit with a tramo in zone "Piso 2".
    /// </summary>
    public IEnumerable<CircuitoScRowVm> CircuitosFiltrados
    {
        get
        {
            IEnumerable<CircuitoScRowVm> query = Circuitos;

            if (pisoFiltro != TodosPisos && !string.IsNullOrEmpty(pisoFiltro))
            {
                query = query.Where(c =>
                    CircuitoPisos(c).Contains(pisoFiltro, StringComparer.OrdinalIgnoreCase));
            }

            var q = searchText?.Trim() ?? "";
            if (!string.IsNullOrEmpty(q))
            {
                query = query.Where(c =>
                    c.Numero.ToString().Contains(q, StringComparison.OrdinalIgnoreCase)
                    || (c.Tipo?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (c.Ubicacion?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (c.Estado?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                    || CircuitoPisos(c).Any(p => p.Contains(q, StringComparison.OrdinalIgnoreCase)));
            }

            return query;
        }
    }

    /// <summary>
    /// Floors of a circuit: with tramos, the distinct trimmed zone names, with blank names reported
    /// as "Sin zona". Without tramos, the trimmed Ubicacion alone, or nothing when it is blank.
    /// </summary>
    private static IReadOnlyList<string> CircuitoPisos(CircuitoScRowVm vm)
    {
        var circuito = vm.Source;
        if (circuito.TienePisos)
        {
            return circuito.PisosTramos
                .Select(t => string.IsNullOrWhiteSpace(t.ZonaNombre) ? "Sin zona" : t.ZonaNombre.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        var ubicacion = circuito.Ubicacion?.Trim();
        return string.IsNullOrWhiteSpace(ubicacion) ? [] : [ubicacion];
    }

    // ═══════════════════════════════════════════════════════
    // Filtro por piso (basado en Ubicacion de circuitos)
    // ═══════════════════════════════════════════════════════
    private const string TodosPisos = "Todos los pisos";

    private void RefreshPisosDisponibles()
    {
        var prevFiltro = pisoFiltro;

        PisosDisponibles.Clear();
        PisosDisponibles.Add(TodosPisos);

        // Derivar desde los pisos asignados a cada circuito
        var pisosSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var cRow in Circuitos)
            foreach (var piso in CircuitoPisos(cRow))
                pisosSet.Add(piso);

        // Ordenar según el orden de la lista ZonasProyecto del proyecto activo.
        var ordenZona = session.ZonasProyecto
            .Select((z, i) => (z.Nombre, i))
            .GroupBy(x => x.Nombre, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().i, StringComparer.OrdinalIgnoreCase);

        // Repeated zone names keep the index of their first occurrence. The casing shown is the
        // casing first met among the circuits.
        foreach (var piso in pisosSet
            .OrderBy(p => ordenZona.TryGetValue(p, out var o) ? o : int.MaxValue)
            .ThenBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            PisosDisponibles.Add(piso);
        }

        // The previous filter survives only if an identical string is still listed; otherwise it
        // falls back to all floors. The field is written directly, so both notifications are
        // raised by hand.
        pisoFiltro = PisosDisponibles.Contains(prevFiltro) ? prevFiltro : TodosPisos;
        OnPropertyChanged(nameof(PisoFiltro));
        OnPropertyChanged(nameof(CircuitosFiltrados));
    }

    // ═══════════════════════════════════════════════════════
    // Catálogo de zonas del proyecto (banner informativo)
    // ═══════════════════════════════════════════════════════
    public IReadOnlyList<ZonaProyecto> ZonasProyecto => session.ZonasProyecto;

    // ═══════════════════════════════════════════════════════
    // Nuevo artefacto al catálogo
    // ═══════════════════════════════════════════════════════
    public string NuevoArtefactoNombre
    {
        get => nuevoArtefactoNombre;
        set
        {
            // Whether a name is filled in decides whether AddArtefactoCommand is enabled.
            if (!SetProperty(ref nuevoArtefactoNombre, value)) return;
            ((RelayCommand)AddArtefactoCommand).RaiseCanExecuteChanged();
        }
    }

    public decimal NuevoArtefactoCantidad
    {
        get => nuevoArtefactoCantidad;
        set => SetProperty(ref nuevoArtefactoCantidad, value);
    }

    /// <summary>
    /// Lets the view drop grid cell selection before the circuit list is replaced.
    /// </summary>
    public event Action? RequestClearGridSelection;

    /// <summary>
    /// Before switching, asks the view to clear the cell selection and commit the pending edit, so
    /// that edit reaches the old cuadro. The circuits are then reloaded and all selection-dependent
    /// KPIs and commands are refreshed.
    /// </summary>
    public CuadroScRowVm? SelectedCuadro
    {
        get => selectedCuadro;
        set
        {
            if (selectedCuadro == value)
                return;

            RequestClearGridSelection?.Invoke();
            RequestCommitGridEdit?.Invoke();

            if (!SetProperty(ref selectedCuadro, value))
                return;

            LoadCircuitos();
            OnPropertyChanged(nameof(HasSelectedCuadro));

            if (selectedCuadro != null)
            {
                // Any stored second-duct length forces the column visible. Switching to a cuadro
                // without one leaves the column as it was.
                var tieneDucto2 = selectedCuadro.Source.Circuitos.Any(c => c.MetrosTuberia2 > 0);
                if (tieneDucto2)
                {
                    ShowSegundoDucto = true;
                }
            }

            // Re-raised here although the value itself does not change on selection.
            OnPropertyChanged(nameof(HasPendingChanges));
            OnPropertyChanged(nameof(CircuitosFiltrados));
            OnPropertyChanged(nameof(KpiPotenciaText));
            OnPropertyChanged(nameof(KpiDesbalanceText));
            OnPropertyChanged(nameof(IsDesbalanceConformeSec));
            NotifySidebarTotals();
            ((RelayCommand)BalancearFasesCommand).RaiseCanExecuteChanged();
            ((RelayCommand<object?>)RemoveCuadroCommand).RaiseCanExecuteChanged();
            ((RelayCommand)AddCircuitoCommand).RaiseCanExecuteChanged();
        }
    }

    public bool HasSelectedCuadro => SelectedCuadro != null;

    /// <summary>
    /// Besides command states, keeps the open drawers following the grid selection. An open
    /// artefactos drawer is re-targeted to the newly selected circuit. Clearing the selection
    /// leaves the drawer as it is.
    /// </summary>
    public CircuitoScRowVm? SelectedCircuito
    {
        get => selectedCircuito;
        set
        {
            if (!SetProperty(ref selectedCircuito, value)) return;
            
            // Notificar cambio a coordinadores flotantes
            CatalogoDrawer?.NotifyActiveCircuitChanged();

            if (ArtefactosDrawer?.IsOpen == true && value != null && ArtefactosDrawer.ActiveCircuit != value)
            {
                ArtefactosDrawer.OpenForCircuit(value);
            }

            ((RelayCommand)RemoveCircuitoCommand).RaiseCanExecuteChanged();
            ((RelayCommand)CopyCircuitoCommand).RaiseCanExecuteChanged();
            ((RelayCommand)DuplicateCircuitoCommand).RaiseCanExecuteChanged();
            ((RelayCommand)AddArtefactoCommand).RaiseCanExecuteChanged();
            ((RelayCommand<CircuitoScRowVm?>)OpenArtefactosCommand).RaiseCanExecuteChanged();
            ((RelayCommand<ArtefactoScRowVm?>)RemoveArtefactoCommand).RaiseCanExecuteChanged();
            ((RelayCommand)PasteCircuitoCommand).RaiseCanExecuteChanged();
        }
    }

    public bool ShowEmptyState
    {
        get => showEmptyState;
        private set => SetProperty(ref showEmptyState, value);
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set => SetProperty(ref statusMessage, value);
    }

    /// <summary>
    /// Búsqueda en tiempo real para cuadros y circuitos.
    /// </summary>
    public string SearchText
    {
        get => searchText;
        set
        {
            // The search drives both lists, so both filtered views and the cuadro count are
            // raised.
            if (!SetProperty(ref searchText, value)) return;
            OnPropertyChanged(nameof(HasSearchText));
            OnPropertyChanged(nameof(CuadrosFiltrados));
            OnPropertyChanged(nameof(CuadrosFiltradosCount));
            OnPropertyChanged(nameof(CircuitosFiltrados));
            (ClearSearchCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public bool HasSearchText => !string.IsNullOrWhiteSpace(searchText);

    /// <summary>
    /// Piso/zona seleccionada en el filtro de la grilla de cubicación.
    /// </summary>
    public string PisoFiltro
    {
        get => pisoFiltro;
        set
        {
            // Only the circuit list depends on the floor filter.
            if (!SetProperty(ref pisoFiltro, value)) return;
            OnPropertyChanged(nameof(CircuitosFiltrados));
        }
    }

    /// <summary>
    /// Reads the session each time. Command states update only when something calls
    /// RaiseCanExecuteChanged.
    /// </summary>
    public bool CanEdit => !session.IsReadOnly;
    public bool IsGridReadOnly => session.IsReadOnly;

    /// <summary>
    /// The setter raises no notification. MarkDirty and ApplyChanges raise it explicitly after
    /// changing it.
    /// </summary>
    public bool HasPendingChanges { get; private set; }

    public bool IsLoading
    {
        get => isLoading;
        private set => SetProperty(ref isLoading, value);
    }

    // ═══════════════════════════════════════════════════════
    // Comandos
    // ═══════════════════════════════════════════════════════
    public ICommand AddCuadroCommand { get; }
    public ICommand RemoveCuadroCommand { get; }
    public ICommand AddCircuitoCommand { get; }
    public ICommand RemoveCircuitoCommand { get; }
    public ICommand CopyCircuitoCommand { get; }
    public ICommand PasteCircuitoCommand { get; }
    public ICommand DuplicateCircuitoCommand { get; }
    public ICommand AddArtefactoCommand { get; }
    public ICommand RemoveArtefactoCommand { get; }
    public ICommand ApplyCommand { get; }
    public ICommand OpenProjectCommand { get; }
    public ICommand OpenCatalogoCommand { get; }
    public ICommand OpenArtefactosCommand { get; }
    public ICommand OpenResumenCommand { get; }
    public ICommand ExportPdfCommand { get; }
    public ICommand BalancearFasesCommand { get; }
    public ICommand ExportarCuadroSecCommand { get; }
    public ICommand ClearSearchCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand ToggleSegundoDuctoCommand { get; }
    public ICommand OpenFamilyBatchReplaceCommand { get; }

    /// <summary>
    /// In read-only mode, only shows feedback. Otherwise closes the other two drawers so at most
    /// one is open, then toggles the cambio-de-línea drawer.
    /// </summary>
    private void OpenFamilyBatchReplace()
    {
        if (session.IsReadOnly)
        {
            global::MileTo.Wpf.Infrastructure.ModuleFeedback.NotifyReadOnly("Cambio de línea", session.ReadOnlyReason);
            return;
        }
        if (CatalogoDrawer.IsOpen) CatalogoDrawer.IsOpen = false;
        if (ArtefactosDrawer.IsOpen) ArtefactosDrawer.IsOpen = false;
        CambioLineaDrawer.Toggle();
    }

    /// <summary>
    /// Rebuilds the page from the session. With no open project, everything is cleared, including
    /// the baselines. Otherwise new row view models are built, the previous selections are restored
    /// by Id and a fresh baseline is captured.
    /// </summary>
    public void Refresh()
    {
        IsLoading = true;
        try
        {
            RefreshCatalogCollections();
            ShowEmptyState = !workspace.HasOpenProject;
            if (ShowEmptyState)
            {
                Cuadros.Clear();
                Circuitos.Clear();
                SelectedCuadro = null;
                StatusMessage = "";
                HasPendingChanges = false;
                baselineCuadros = null;
                baselineConfig = null;
                return;
            }

            // Ids are read before Cuadros is rebuilt, because the old row view models are
            // discarded.
            var previousCuadroId = selectedCuadro?.Id;
            var previousCircuitoId = selectedCircuito?.Id;

            Cuadros.Clear();
            foreach (var cuadro in session.CubicacionSC)
                Cuadros.Add(new CuadroScRowVm(cuadro, MarkDirty, () => CanEdit));

            // A project without cuadros receives a default one in the session itself. Because
            // IsLoading is set, no undo point is pushed, and HasPendingChanges is reset further
            // down.
            if (Cuadros.Count == 0)
                EnsureDefaultCuadro();

            // Looks for the previous cuadro among the visible cuadros of the current perspective,
            // falling back to the first visible one.
            SelectedCuadro = CuadrosFiltrados.FirstOrDefault(c => string.Equals(c.Id, previousCuadroId, StringComparison.Ordinal))
                             ?? CuadrosFiltrados.FirstOrDefault();

            // The SelectedCuadro setter has just reloaded Circuitos for the new row, so the
            // previous circuit is matched by Id in that fresh list.
            if (previousCircuitoId != null && SelectedCuadro != null)
            {
                var circ = Circuitos.FirstOrDefault(c => string.Equals(c.Id, previousCircuitoId, StringComparison.Ordinal));
                if (circ != null) SelectedCircuito = circ;
            }

            UpdateStatusMessage();
            // Right after loading, nothing is pending, and the baseline equals the current session
            // data.
            HasPendingChanges = false;
            CaptureBaseline();
            selectedCuadro?.NotifyCircuitosActivosChanged();
            NotifyKpiProperties();
            OnPropertyChanged(nameof(CuadrosFiltrados));
            OnPropertyChanged(nameof(CuadrosFiltradosCount));
            OnPropertyChanged(nameof(CircuitosFiltrados));
        }
        finally
        {
            // Cleared even when loading throws, so later edits can push undo points again.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Nothing pending means nothing to do. Otherwise the baseline clones go back into the session
    /// and Refresh rebuilds every view model from them. Always reports success.
    /// </summary>
    public bool TryDiscardChanges()
    {
        if (!HasPendingChanges) return true;
        RestoreBaseline();
        Refresh();
        StatusMessage = "Cambios descartados";
        return true;
    }

    /// <summary>
    /// Commits the in-progress cell edit first, so it is included. Returns false when ApplyChanges
    /// bails out in read-only mode and changes stay pending.
    /// </summary>
    public bool TryApplyChanges()
    {
        RequestCommitGridEdit?.Invoke();
        ApplyChanges();
        return !HasPendingChanges;
    }

    /// <summary>
    /// Explicit interface members forward to the public ones, so shell calls and direct calls
    /// behave the same.
    /// </summary>
    bool IPageWithPendingChanges.HasPendingChanges => HasPendingChanges;

    bool IPageWithPendingChanges.TryDiscardChanges() => TryDiscardChanges();

    bool IPageWithCommitChanges.TryApplyChanges() => TryApplyChanges();

    // ═══════════════════════════════════════════════════════
    // Cuadros / Circuitos
    // ═══════════════════════════════════════════════════════
    private void EnsureDefaultCuadro()
    {
        // Added to the session and to Cuadros without setting Categoria.
        var cuadro = new CuadroCargaSCRow { Nombre = "TDA SC", Descripcion = "Tablero servicios comunes" };
        session.CubicacionSC.Add(cuadro);
        Cuadros.Add(new CuadroScRowVm(cuadro, MarkDirty, () => CanEdit));
        MarkDirty();
    }

    /// <summary>
    /// Rebuilds the circuit row view models for the selected cuadro, looking up the model by Id and
    /// ordering by Numero. Every path, including the early exits, refreshes the floor list so the
    /// filter matches what is shown.
    /// </summary>
    private void LoadCircuitos()
    {
        // Clear any grid cell selection
        RequestClearGridSelection?.Invoke();

        Circuitos.Clear();
        // Clearing the selection also runs the SelectedCircuito side effects: drawer notification
        // and command states.
        SelectedCircuito = null;
        if (selectedCuadro == null)
        {
            RefreshPisosDisponibles();
            return;
        }

        var cuadro = session.CubicacionSC.FirstOrDefault(c => c.Id == selectedCuadro.Id);
        if (cuadro == null)
        {
            RefreshPisosDisponibles();
            return;
        }

        // Each row gets callbacks to update the cuadro's active-circuit totals, rebuild the floor
        // list, check editability and mark the page dirty.
        foreach (var c in cuadro.Circuitos.OrderBy(c => c.Numero))
            Circuitos.Add(new CircuitoScRowVm(
                c,
                Config,
                session.ZonasProyecto,
                selectedCuadro.NotifyCircuitosActivosChanged,
                OnCircuitoPisosChanged,
                () => CanEdit,
                MarkDirty));
        RefreshPisosDisponibles();
    }

    /// <summary>
    /// The new cuadro's number is the count of cuadros in the current perspective plus one. For
    /// example, with two Deptos cuadros it becomes "TDA DEPTO 3".
    /// </summary>
    private void AddCuadro()
    {
        var undoDesc = IsPerspectiveDeptos ? "Agregar tablero Deptos" : "Agregar tablero SC";
        // Pushed before the session changes, so undo returns to the state without the new cuadro.
        // pendingUndoForEdit stops MarkDirty from pushing a second point.
        undo.PushUndoPoint(session, undoDesc);
        pendingUndoForEdit = true;

        var prefix = IsPerspectiveDeptos ? "TDA DEPTO" : "TDA SC";
        var count = Cuadros.Count(c => IsPerspectiveDeptos ? c.IsDepto : !c.IsDepto);
        var nuevo = new CuadroCargaSCRow
        {
            Nombre = $"{prefix} {count + 1}",
            Categoria = IsPerspectiveDeptos ? "Deptos" : "Generales"
        };
        session.CubicacionSC.Add(nuevo);
        var vm = new CuadroScRowVm(nuevo, MarkDirty, () => CanEdit);
        Cuadros.Add(vm);

        OnPropertyChanged(nameof(CuadrosFiltrados));
        OnPropertyChanged(nameof(CuadrosFiltradosCount));

        // Selecting it loads its still-empty circuit list and refreshes commands and KPIs.
        SelectedCuadro = vm;
        MarkDirty();
        UpdateStatusMessage();
        ((RelayCommand<object?>)RemoveCuadroCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Deletes the cuadro passed in, or else the selected one. Confirmation happens before the undo
    /// point, so cancelling leaves the undo history untouched.
    /// </summary>
    private void RemoveCuadro(object? parameter = null)
    {
        var target = (parameter as CuadroScRowVm) ?? selectedCuadro;
        if (target == null || !CanEdit) return;

        // Buscar circuitos dentro del cuadro
        var cuadroNode = session.CubicacionSC.FirstOrDefault(c => c.Id == target.Id);
        int circuitosCount = cuadroNode?.Circuitos?.Count ?? 0;

        // The warning mentions the circuit count only when there are circuits. For example, 4
        // circuits produce the longer message.
        string msg = circuitosCount > 0
            ? $"¿Está seguro de que desea eliminar el tablero '{target.Nombre}' con sus {circuitosCount} circuitos asociados?\nSe eliminarán todas sus canalizaciones y artefactos."
            : $"¿Está seguro de que desea eliminar el tablero '{target.Nombre}'?";

        if (!ConfirmDelete(msg))
            return;

        var undoDesc = IsPerspectiveDeptos ? "Eliminar tablero Deptos" : "Eliminar tablero SC";
        undo.PushUndoPoint(session, undoDesc);
        pendingUndoForEdit = true;

        // The view-model row is removed even when no matching session cuadro was found.
        if (cuadroNode != null)
            session.CubicacionSC.Remove(cuadroNode);
        Cuadros.Remove(target);
        OnPropertyChanged(nameof(CuadrosFiltrados));
        OnPropertyChanged(nameof(CuadrosFiltradosCount));
        
        // When the removed cuadro was selected, or nothing was, the first visible cuadro is
        // selected. With none left, the grid and KPIs are cleared explicitly, because setting
        // SelectedCuadro to an already-null value does nothing.
        if (selectedCuadro == target || selectedCuadro == null)
        {
            SelectedCuadro = CuadrosFiltrados.FirstOrDefault();
            if (SelectedCuadro == null)
            {
                RequestClearGridSelection?.Invoke();
                Circuitos.Clear();
                SelectedCircuito = null;
                selectedCuadro?.NotifyCircuitosActivosChanged();
                NotifyKpiProperties();
            }
        }
        else
        {
            // Another cuadro was removed; the selection stays, but the totals that include the
            // removed cuadro must be recomputed.
            selectedCuadro?.NotifyCircuitosActivosChanged();
            NotifyKpiProperties();
        }
        MarkDirty();
        UpdateStatusMessage();
        ((RelayCommand<object?>)RemoveCuadroCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The new circuit's number comes from the clipboard coordinator's next-number rule. When a
    /// circuit is selected, its canalización serves as a template. Deptos cuadros then override the
    /// template with their fixed values.
    /// </summary>
    private void AddCircuito()
    {
        if (selectedCuadro == null) return;
        var cuadroNode = session.CubicacionSC.FirstOrDefault(c => c.Id == selectedCuadro.Id);
        if (cuadroNode == null) return;

        undo.PushUndoPoint(session, "Agregar circuito SC");
        pendingUndoForEdit = true;
        var nuevo = new CircuitoSCRow
        {
            Numero = CubicacionScClipboardCoordinator.NextCircuitoNumero(cuadroNode),
            Descripcion = "Circuito nuevo"
        };

        // If a circuit is currently selected, apply its canalization as template
        if (selectedCircuito != null)
        {
            CubicacionScClipboardCoordinator.ApplyCanalizacionTemplate(selectedCircuito.Source, nuevo);
        }

        // Reglas obligatorias para circuitos de Departamentos
        if (cuadroNode.EsDepto)
        {
            // Applied after the template, so Deptos circuits never inherit bandeja, distribución
            // conductor or box values from a Generales-style circuit.
            nuevo.MetrosBandeja = 0m;
            nuevo.TipoRecorrido = "Tubería";
            nuevo.TipoBandeja = "";
            nuevo.AnchoBandeja = 0m;
            nuevo.ConductorDistribucion = "";
            nuevo.SeccionDistribucion = "";
            nuevo.Cajas100x65 = 0m;
        }


        // Adds the circuit to the model and the grid, selects it and raises CircuitoAdded.
        InsertCircuitoVm(cuadroNode, nuevo);
    }

    // ─── Clipboard para copia de circuitos ───
    public void NotifyGridCellsEdited()
    {
        // Called by the view after cell edits. A batch gets one "Editar celdas SC" undo point
        // unless an operation already pushed one.
        if (!pendingUndoForEdit)
        {
            undo.PushUndoPoint(session, "Editar celdas SC");
            pendingUndoForEdit = true;
        }
        MarkDirty();
        // MarkDirty already clears the flag in its finally block. Clearing it again here keeps the
        // next batch starting fresh.
        pendingUndoForEdit = false;
        StatusMessage = "Celdas actualizadas · Ctrl+D duplica · Ctrl+C en N° copia circuito · Ctrl+V pega sobre el actual";
    }

    /// <summary>
    /// Does nothing on an empty clipboard. Otherwise the paste command must be disabled again.
    /// </summary>
    public void ClearCircuitoClipboard()
    {
        if (!clipboardCoordinator.HasClipboard)
            return;

        clipboardCoordinator.ClearClipboard();
        ((RelayCommand)PasteCircuitoCommand).RaiseCanExecuteChanged();
    }

    private void CopyCircuito()
    {
        if (selectedCircuito == null) return;
        // A null message leaves the current status text in place.
        var message = clipboardCoordinator.Copy(selectedCircuito);
        ((RelayCommand)PasteCircuitoCommand).RaiseCanExecuteChanged();
        if (message != null)
            StatusMessage = message;
    }

    private void PasteCircuito()
    {
        if (!clipboardCoordinator.HasClipboard || selectedCircuito == null) return;

        // Pegar sobre el circuito actual: mantener identidad y actualizar campos.
        undo.PushUndoPoint(session, "Pegar circuito SC");
        // The undo point captures the circuit before its fields are overwritten.
        pendingUndoForEdit = true;
        var message = clipboardCoordinator.Paste(selectedCircuito, selectedCuadro);

        MarkDirty();
        pendingUndoForEdit = false;
        if (message != null)
            StatusMessage = message;
    }

    /// <summary>
    /// The coordinator returns null when there is nothing to duplicate. Otherwise it returns a
    /// tuple whose first item is the new circuit and whose third item is the status text.
    /// </summary>
    private void DuplicateCircuito()
    {
        if (selectedCircuito == null || selectedCuadro == null) return;
        var cuadroNode = session.CubicacionSC.FirstOrDefault(c => c.Id == selectedCuadro.Id);
        if (cuadroNode == null) return;

        undo.PushUndoPoint(session, "Duplicar circuito SC");
        pendingUndoForEdit = true;
        var result = clipboardCoordinator.Duplicate(selectedCircuito, cuadroNode);
        if (result.HasValue)
        {
            InsertCircuitoVm(cuadroNode, result.Value.Item1);
            StatusMessage = result.Value.Item3;
        }
    }

    /// <summary>
    /// Appends the circuit to the model and the grid regardless of its Numero, then selects it.
    /// CircuitoAdded is raised last, so the view can scroll to and expand a row that already
    /// exists.
    /// </summary>
    private void InsertCircuitoVm(CuadroCargaSCRow cuadro, CircuitoSCRow circuito)
    {
        // Without a selected cuadro, nothing is added, not even to the model.
        if (selectedCuadro == null) return;

        cuadro.Circuitos.Add(circuito);
        var vm = new CircuitoScRowVm(circuito, Config, session.ZonasProyecto, selectedCuadro.NotifyCircuitosActivosChanged, OnCircuitoPisosChanged, () => CanEdit, MarkDirty);
        Circuitos.Add(vm);
        SelectedCircuito = vm;
        selectedCuadro.NotifyCircuitosActivosChanged();
        MarkDirty();

        // Notificar a la grilla para que haga ScrollIntoView y expanda la fila
        CircuitoAdded?.Invoke(circuito.Id);
    }

    // ═══════════════════════════════════════════════════════
    // Artefactos
    // ═══════════════════════════════════════════════════════
    private void AddArtefacto()
    {
        // The name is trimmed and its category resolved, which registers unknown names in the
        // catalog. The inputs are then reset to "" and 1, which disables the add command again.
        if (selectedCircuito == null || string.IsNullOrWhiteSpace(NuevoArtefactoNombre)) return;

        undo.PushUndoPoint(session, "Agregar artefacto SC");
        pendingUndoForEdit = true;
        var nombre = NuevoArtefactoNombre.Trim();
        var categoria = ResolveCategoriaYRegistrar(nombre);
        selectedCircuito.AddArtefacto(nombre, categoria, NuevoArtefactoCantidad, 0m);
        NuevoArtefactoNombre = "";
        NuevoArtefactoCantidad = 1;
        MarkDirty();
        pendingUndoForEdit = false;
    }

    private void RemoveArtefacto(ArtefactoScRowVm? artefacto)
    {
        // The undo point is pushed before the circuit loses the artefact.
        if (selectedCircuito == null || artefacto == null) return;
        undo.PushUndoPoint(session, "Eliminar artefacto SC");
        pendingUndoForEdit = true;
        selectedCircuito.RemoveArtefacto(artefacto);
        MarkDirty();
        pendingUndoForEdit = false;
    }

    /// <summary>
    /// Busca el nombre en el catálogo activo. Si existe retorna su categoría;
    /// si no, lo agrega como artefacto nuevo con categoría "Otro" en la configuración de la sesión.
    /// </summary>
    private string ResolveCategoriaYRegistrar(string nombre)
    {
        // Matching ignores case. For example, "luminaria" finds "Luminaria" and returns its
        // category. A catalog addition happens after the caller's undo point, so undo also removes
        // it.
        var existing = Config.Artefactos
            .FirstOrDefault(a => string.Equals(a.Nombre, nombre, StringComparison.OrdinalIgnoreCase));

        if (existing is not null)
            return existing.Categoria;

        // Registrar nuevo artefacto en el catálogo de la sesión activa
        Config.Artefactos.Add(new ArtefactoCatalogoItem
        {
            Nombre = nombre,
            Categoria = "Otro",
        });
        // Keeps the combo-box source in step with the catalog without a full refresh.
        artefactosCatalogo.Add(nombre);
        return "Otro";
    }

    // ═══════════════════════════════════════════════════════
    // Eliminar circuito
    // ═══════════════════════════════════════════════════════
    private void RemoveCircuito()
    {
        // The prompt names the circuit by number and description. For example, number 5 with
        // description "Bomba" gives "N° 5 ('Bomba')". Number 0 without a description gives
        // "seleccionado".
        if (selectedCuadro == null || selectedCircuito == null || !CanEdit) return;

        var name = selectedCircuito.Numero > 0
            ? (string.IsNullOrWhiteSpace(selectedCircuito.Descripcion) 
                ? $"N° {selectedCircuito.Numero}" 
                : $"N° {selectedCircuito.Numero} ('{selectedCircuito.Descripcion}')")
            : (string.IsNullOrWhiteSpace(selectedCircuito.Descripcion) ? "seleccionado" : $"'{selectedCircuito.Descripcion}'");

        var msg = $"¿Está seguro de que desea eliminar el circuito {name}?";
        // The extra warning appears only when there is data to lose: artefacts or a positive
        // length.
        if (selectedCircuito.TieneArtefactos || selectedCircuito.LargoCircuito > 0)
        {
            msg += "\nSe eliminarán sus mediciones de canalización, conductores y artefactos asociados.";
        }

        // Confirmation happens before the undo point, so cancelling leaves no trace.
        if (!ConfirmDeleteCircuito(msg))
            return;

        undo.PushUndoPoint(session, "Eliminar circuito SC");
        pendingUndoForEdit = true;
        // Looked up by Id. When either node is missing, only the grid row is removed.
        var cuadroNode = session.CubicacionSC.FirstOrDefault(c => c.Id == selectedCuadro.Id);
        var circNode = cuadroNode?.Circuitos.FirstOrDefault(c => c.Id == selectedCircuito.Id);
        if (circNode != null && cuadroNode != null)
            cuadroNode.Circuitos.Remove(circNode);

        var removedVm = selectedCircuito;
        CircuitoRemoving?.Invoke(removedVm);
        // The index is taken before removal and clamped afterwards. For example, removing index 3
        // of 5 selects the circuit that moved into index 3. Removing index 4 of 5 clamps to the
        // new last row, index 3.
        var idx = Circuitos.IndexOf(removedVm);
        Circuitos.Remove(removedVm);

        CircuitoScRowVm? siguiente = null;
        if (Circuitos.Count > 0)
        {
            var nextIdx = Math.Clamp(idx, 0, Circuitos.Count - 1);
            siguiente = Circuitos[nextIdx];
        }
        // With no circuits left, the selection becomes null.
        SelectedCircuito = siguiente;
        selectedCuadro.NotifyCircuitosActivosChanged();
        MarkDirty();
        pendingUndoForEdit = false;
    }

    // ═══════════════════════════════════════════════════════
    // Flyouts
    // ═══════════════════════════════════════════════════════
    private void AbrirCatalogo()
    {
        // Closing the other two drawers keeps at most one drawer open.
        if (ArtefactosDrawer.IsOpen) ArtefactosDrawer.IsOpen = false;
        if (CambioLineaDrawer.IsOpen) CambioLineaDrawer.IsOpen = false;
        CatalogoDrawer.Toggle();
    }

    private void AbrirArtefactos(CircuitoScRowVm? vm)
    {
        if (CatalogoDrawer.IsOpen) CatalogoDrawer.IsOpen = false;
        if (CambioLineaDrawer.IsOpen) CambioLineaDrawer.IsOpen = false;
        // The target is the circuit passed in, else the selected one, else the first loaded one.
        // The other drawers close even when no target is found or editing is blocked.
        var target = vm ?? selectedCircuito ?? Circuitos.FirstOrDefault();
        if (target == null || !CanEdit) return;

        if (selectedCircuito != target)
            SelectedCircuito = target;

        // Clicking again for the circuit already shown closes the drawer.
        if (ArtefactosDrawer.IsOpen && ArtefactosDrawer.ActiveCircuit == target)
        {
            ArtefactosDrawer.IsOpen = false;
        }
        else
        {
            ArtefactosDrawer.OpenForCircuit(target);
        }
    }

    /// <summary>
    /// Callers treat a true result as a grid-to-session change that needs MarkDirty.
    /// </summary>
    internal bool SincronizarGrillaConSesion() => CubicacionScSessionSync.SincronizarGrillaConSesion(Circuitos, session);

    /// <summary>
    /// Row view models call this when a circuit's floors change, so the floor filter list and the
    /// filtered circuits refresh.
    /// </summary>
    private void OnCircuitoPisosChanged()
    {
        RefreshPisosDisponibles();
    }

    /// <summary>
    /// Counts cuadros of the current perspective without applying the search. For example, two
    /// Generales cuadros with 3 and 4 circuits give "2 tablero(s) Generales · 7 circuitos".
    /// </summary>
    private void UpdateStatusMessage()
    {
        if (showEmptyState)
        {
            StatusMessage = "";
            return;
        }

        var cuadrosActuales = Cuadros.Where(c => IsPerspectiveDeptos ? c.IsDepto : !c.IsDepto).ToList();
        var totalCircuitos = cuadrosActuales.Sum(c => c.Source.Circuitos.Count);
        var perspectiveLabel = IsPerspectiveDeptos ? "Deptos" : "Generales";

        StatusMessage = $"{cuadrosActuales.Count} tablero(s) {perspectiveLabel} · {totalCircuitos} circuitos";
    }

    private void AbrirResumen()
    {
        if (showEmptyState) return;

        try
        {
            // Asegurar que los TMF y demás datos de la grilla estén sincronizados con la sesión antes de abrir el resumen
            if (SincronizarGrillaConSesion())
            {
                MarkDirty();
            }

            // The owner is the active window when there is one; otherwise it stays null. The
            // dialog is modal.
            var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            var dialog = new CubicacionScResumenDialog(
                session.CubicacionSC,
                session.ZonasProyecto,
                Config,
                IsPerspectiveDeptos)
            {
                Owner = owner
            };
            dialog.ShowDialog();
        }
        finally
        {
            // Runs even when the dialog throws, so the grid regains its cell.
            RequestRestoreActiveCell?.Invoke();
        }
    }

    // ═══════════════════════════════════════════════════════
    // Guardar
    // ═══════════════════════════════════════════════════════
    private void ApplyChanges()
    {
        // Returning here leaves HasPendingChanges set, which makes TryApplyChanges report false.
        if (!CanEdit) return;
        // Edits already live in the session objects. Applying only makes sure the session is
        // flagged dirty, with suppressSessionReload raised so its change event does not trigger a
        // reload.
        if (!session.IsDirty)
        {
            suppressSessionReload = true;
            try
            {
                session.MarkDirty(ProjectDirtyScope.CubicacionSc);
            }
            finally
            {
                suppressSessionReload = false;
            }
        }

        HasPendingChanges = false;
        OnPropertyChanged(nameof(HasPendingChanges));
        // The new baseline is what a later discard returns to, so applied changes can no longer be
        // discarded.
        CaptureBaseline();

        StatusMessage = "Cambios aplicados. Use Guardar en la barra superior para persistir el archivo.";
        shell.RefreshChrome();
        ((RelayCommand)ApplyCommand).RaiseCanExecuteChanged();
    }

    public void NotifyCatalogoDrawerOpenChanged() => OnPropertyChanged(nameof(IsCatalogoDrawerOpen));
    public void NotifyArtefactosDrawerOpenChanged() => OnPropertyChanged(nameof(IsArtefactosDrawerOpen));
    public void SetStatusMessage(string? msg) => StatusMessage = msg;

    /// <summary>
    /// The single dirty path, also passed to the row view models as their edit callback. It pushes
    /// a generic undo point unless one is already pending or the page is loading, then refreshes
    /// the pending state, totals, KPIs and the apply command, and finally flags the session.
    /// </summary>
    public void MarkDirty()
    {
        if (session.IsReadOnly)
            return;
        // For example, AddCuadro sets pendingUndoForEdit before calling this, so no second point
        // is pushed here, and the flag is cleared below.
        if (!pendingUndoForEdit && !IsLoading)
        {
            undo.PushUndoPoint(session, "Editar cubicación SC");
            pendingUndoForEdit = true;
        }
        HasPendingChanges = true;
        OnPropertyChanged(nameof(HasPendingChanges));
        selectedCuadro?.NotifyCircuitosActivosChanged();
        NotifyKpiProperties();
        ((RelayCommand)ApplyCommand).RaiseCanExecuteChanged();

        // Suppresses OnSessionChanged for the event fired by this call.
        suppressSessionReload = true;
        try
        {
            session.MarkDirty(ProjectDirtyScope.CubicacionSc);
        }
        finally
        {
            suppressSessionReload = false;
            // Cleared even if marking the session throws, so a failed edit cannot swallow the undo
            // point of the next one.
            pendingUndoForEdit = false;
        }
    }

    /// <summary>
    /// A JSON round trip gives copies that later in-place edits to the session objects cannot
    /// affect. Only what System.Text.Json serializes is kept.
    /// </summary>
    private void CaptureBaseline()
    {
        baselineCuadros = CloneJson(session.CubicacionSC.ToList());
        baselineConfig = CloneJson(Config);
    }

    /// <summary>
    /// Does nothing when there is no baseline, as in the empty state. The baseline is cloned again,
    /// so repeated discards each start from an untouched copy.
    /// </summary>
    private void RestoreBaseline()
    {
        if (baselineCuadros == null || baselineConfig == null)
            return;

        var cuadros = CloneJson(baselineCuadros);
        var config = CloneJson(baselineConfig);

        session.CubicacionSC.Clear();
        foreach (var cuadro in cuadros)
            session.CubicacionSC.Add(cuadro);

        // Replacing the config object is why Config reads the session every time.
        session.CubicacionScConfig = config;
    }

    /// <summary>
    /// Case-insensitive reading keeps the round trip working when property names differ only in
    /// case.
    /// </summary>
    private static readonly JsonSerializerOptions BaselineJsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// A null deserialization result throws, so a baseline is never silently null.
    /// </summary>
    private static T CloneJson<T>(T source)
    {
        var json = JsonSerializer.Serialize(source, BaselineJsonOptions);
        return JsonSerializer.Deserialize<T>(json, BaselineJsonOptions)
            ?? throw new InvalidOperationException($"No se pudo clonar {typeof(T).Name} para baseline SC.");
    }

    public string KpiCanalizacionText =>
        CubicacionScKpiCoordinator.GetCanalizacionText(showEmptyState, session.CubicacionSC);

    /// <summary>
    /// Counts every cuadro in the session, in both perspectives, and reads 0 while no project is
    /// open.
    /// </summary>
    public int KpiTablerosCount => showEmptyState ? 0 : session.CubicacionSC.Count;

    public int KpiCircuitosCount =>
        CubicacionScKpiCoordinator.GetCircuitosCount(showEmptyState, session.CubicacionSC);

    public string KpiCajasTerminalesText =>
        CubicacionScKpiCoordinator.GetCajasTerminalesText(showEmptyState, session.CubicacionSC, Config);

    public string KpiPotenciaText =>
        CubicacionScKpiCoordinator.GetPotenciaText(showEmptyState, session.CubicacionSC);

    /// <summary>
    /// Desbalance refers only to the selected cuadro; the other KPIs cover the whole session.
    /// </summary>
    public string KpiDesbalanceText =>
        CubicacionScKpiCoordinator.GetDesbalanceText(showEmptyState, selectedCuadro?.Source);

    public bool IsDesbalanceConformeSec =>
        CubicacionScKpiCoordinator.GetIsDesbalanceConformeSec(showEmptyState, selectedCuadro?.Source);

    /// <summary>
    /// These properties are computed on read, so every change to cuadros, circuits or selection
    /// must raise them here for the view to update.
    /// </summary>
    private void NotifyKpiProperties()
    {
        OnPropertyChanged(nameof(KpiCanalizacionText));
        OnPropertyChanged(nameof(KpiTablerosCount));
        OnPropertyChanged(nameof(KpiCircuitosCount));
        OnPropertyChanged(nameof(KpiCajasTerminalesText));
        OnPropertyChanged(nameof(KpiPotenciaText));
        OnPropertyChanged(nameof(KpiDesbalanceText));
        OnPropertyChanged(nameof(IsDesbalanceConformeSec));
        NotifySidebarTotals();
    }

    /// <summary>
    /// Sums over the visible cuadros, so the result follows perspective and search, and is rounded
    /// once after summing. For example, 12.34 + 5.55 = 17.89 becomes 17.9.
    /// </summary>
    public decimal TotalPerspectivePotenciaKw =>
        Math.Round(CuadrosFiltrados.Sum(c => c.TotalPotenciaKw), 1);

    public decimal TotalPerspectivePotenciaKva =>
        Math.Round(CuadrosFiltrados.Sum(c => c.TotalPotenciaKva), 1);

    public string TotalPerspectivePotenciaBadgeText =>
        $"{TotalPerspectivePotenciaKw:N1} kW / {TotalPerspectivePotenciaKva:N1} kVA";

    public int TotalPerspectiveCircuitosActivos =>
        CuadrosFiltrados.Sum(c => c.CircuitosActivos);

    public int TotalPerspectiveCircuitosProyectados =>
        CuadrosFiltrados.Sum(c => c.CircuitosProyectados);

    /// <summary>
    /// Without projected circuits, the percentage is 0 and no division happens. For example, 9
    /// active of 12 projected gives 75.0.
    /// </summary>
    public double TotalPerspectiveCapacidadPct
    {
        get
        {
            var proy = TotalPerspectiveCircuitosProyectados;
            if (proy <= 0) return 0.0;
            return Math.Round((double)TotalPerspectiveCircuitosActivos / proy * 100.0, 1);
        }
    }

    /// <summary>
    /// The bar stays within 0 to 100; for example, 120 % draws as 100.
    /// </summary>
    public double TotalPerspectiveCapacidadBarValue => Math.Clamp(TotalPerspectiveCapacidadPct, 0.0, 100.0);

    public string TotalPerspectiveCapacidadText =>
        $"{TotalPerspectiveCircuitosActivos}/{TotalPerspectiveCircuitosProyectados} circ";

    /// <summary>
    /// Only exactly one circuit uses the singular form; zero uses the plural.
    /// </summary>
    public string TotalPerspectiveCircuitosText =>
        TotalPerspectiveCircuitosActivos == 1
            ? "1 circuito"
            : $"{TotalPerspectiveCircuitosActivos} circuitos";

    /// <summary>
    /// The comparisons are strict: exactly 75.0 is Normal, anything above 75 up to 100.0 is
    /// Warning, and only values above 100 are Overload.
    /// </summary>
    public string TotalPerspectiveCapacidadEstado =>
        TotalPerspectiveCapacidadPct switch
        {
            > 100.0 => "Overload",
            > 75.0 => "Warning",
            _ => "Normal"
        };

    /// <summary>
    /// Uses the same strict thresholds as the capacity state, so the tooltip and the badge always
    /// agree.
    /// </summary>
    public string TotalPerspectiveCapacidadTooltip =>
        $"Vista {(IsPerspectiveDeptos ? "Departamentos" : "Tableros SC")}\n" +
        $"Potencia calculada total: {TotalPerspectivePotenciaKw:N1} kW / {TotalPerspectivePotenciaKva:N1} kVA\n" +
        $"Capacidad global: {TotalPerspectiveCircuitosActivos} de {TotalPerspectiveCircuitosProyectados} circuitos ({TotalPerspectiveCapacidadPct:N1}% ocupado)\n" +
        (TotalPerspectiveCapacidadPct > 100.0
            ? "⚠ Sobrecapacidad en el total de la vista"
            : TotalPerspectiveCapacidadPct > 75.0
                ? "⚠ Alerta SEC: reserva libre global inferior al 25% (RIC N°02)"
                : "✓ Capacidad y reserva global conforme SEC");

    /// <summary>
    /// Public, so other objects can ask for the sidebar totals to be recomputed after changing
    /// cuadro data.
    /// </summary>
    public void NotifySidebarTotals()
    {
        OnPropertyChanged(nameof(TotalPerspectivePotenciaKw));
        OnPropertyChanged(nameof(TotalPerspectivePotenciaKva));
        OnPropertyChanged(nameof(TotalPerspectivePotenciaBadgeText));
        OnPropertyChanged(nameof(TotalPerspectiveCircuitosActivos));
        OnPropertyChanged(nameof(TotalPerspectiveCircuitosProyectados));
        OnPropertyChanged(nameof(TotalPerspectiveCapacidadPct));
        OnPropertyChanged(nameof(TotalPerspectiveCapacidadBarValue));
        OnPropertyChanged(nameof(TotalPerspectiveCapacidadText));
        OnPropertyChanged(nameof(TotalPerspectiveCapacidadEstado));
        OnPropertyChanged(nameof(TotalPerspectiveCapacidadTooltip));
        OnPropertyChanged(nameof(TotalPerspectiveCircuitosText));
    }

    /// <summary>
    /// The engine rebalances the selected cuadro's model in place, so the circuit rows are rebuilt
    /// from it. That reload also clears the circuit selection.
    /// </summary>
    private void BalancearFases()
    {
        if (selectedCuadro == null || !CanEdit) return;

        undo.PushUndoPoint(session, "Auto-balancear fases SEC");
        CuadroCargasSecEngine.AutoBalancearFases(selectedCuadro.Source);
        LoadCircuitos();
        selectedCuadro?.NotifyCircuitosActivosChanged();
        NotifyKpiProperties();
        MarkDirty();
        
        // The summary is computed after balancing, so the message reports the resulting imbalance.
        // The SEC conformity wording is added only when the engine reports conformity.
        var summary = CuadroCargasSecEngine.CalculateTableroSummary(selectedCuadro.Source);
        var msg = summary.ConformeSec
            ? $"Fases auto-balanceadas: Desbalance {summary.PorcentajeDesbalance:N1}% (Conforme SEC RIC N°02 ≤ 10%)."
            : $"Fases auto-balanceadas: Desbalance {summary.PorcentajeDesbalance:N1}%.";
            
        StatusMessage = msg;
        ShellNotificationService.Instance.ShowSuccess(
            "Balanceo de Fases SEC",
            msg);
    }

    private void ExportarCuadroSec()
    {
        // Export work, including file handling, belongs to the coordinator that shares this view
        // model's exporter.
        exportCoordinator.ExportarCuadroSec(session);
    }

    private void ExportPdf()
    {
        // The PDF export receives the current perspective and config, so it matches what the page
        // shows.
        exportCoordinator.ExportPdf(session, IsPerspectiveDeptos, Config);
    }
}
