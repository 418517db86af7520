/*
 * Backs the templates page, which manages two libraries. APU templates come from an optional
 * template store. Takeoff sets ("conjuntos") live in a global library store when one is readable,
 * and otherwise in the open project's session. Load fills both lists; edits to sets change the
 * in-memory list conjuntosBase and set a pending-changes flag, which SaveConjuntos clears after
 * writing the library and mirroring it into an editable open project. The selected set's resource
 * grid and its master/slave operations are delegated to PlantillasHierarchyCoordinator, which
 * shares the ConjuntoRecursos collection and whose properties and commands are re-exposed here.
 * APU templates are saved straight to their store and can be imported from or exported to JSON.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using MileTo.Wpf.Features.Dashboard;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.Templates;

public sealed class PlantillasVm : ViewModelBase, IRefreshablePage, IPageWithPendingChanges, IPageWithCommitChanges
{
    /// <summary>
    /// Service instance handed to the coordinator for expanding the selected set into the preview.
    /// </summary>
    private readonly ConjuntoElectricoService conjuntosPreviewer = new();
    private readonly IShellNavigationHost shell;
    private readonly BudgetProjectSession session;
    private readonly IPermissionService permissions;
    private readonly IPriceBankStore priceBankStore;
    private readonly IApuTemplateStore? templateStore;
    /// <summary>
    /// Not readonly: ReloadConjuntosBase sets it to null when the library cannot be read, and
    /// nothing assigns it again, so the page stays in project-only mode for the rest of this
    /// instance's life.
    /// </summary>
    private IConjuntoTemplateStore? conjuntoStore;
    /// <summary>
    /// True from the first set edit until a save or reload; drives SaveCommand and the shell's
    /// pending-changes checks.
    /// </summary>
    private bool hasPendingChanges;
    private readonly PlantillasHierarchyCoordinator hierarchyCoordinator;

    /// <summary>
    /// Punto de entrada del shell: resuelve dependencias desde <see cref="WpfAppHost"/>.
    /// </summary>
    public PlantillasVm(IShellNavigationHost shell, WpfAppHost host)
        : this(shell, host.Session, host.Permissions, host.PriceBankStore, host.Services.ApuTemplateStore, host.Services.ConjuntoTemplateStore)
    {
    }

    /// <summary>
    /// Constructor con dependencias por inyección (preferido cuando el contenedor DI
    /// las provee).
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public PlantillasVm(IShellNavigationHost shell, BudgetProjectSession session, IPermissionService permissions, IPriceBankStore priceBankStore,
        IApuTemplateStore? apuTemplateStore = null, IConjuntoTemplateStore? conjuntoTemplateStore = null)
    {
        this.shell = shell;
        this.session = session;
        this.permissions = permissions;
        this.priceBankStore = priceBankStore;
        // When no store is injected, a default one is built; if that construction throws, the
        // store stays null and the command guards disable the features that depend on it.
        templateStore = apuTemplateStore ?? TryGetTemplateStore();
        conjuntoStore = conjuntoTemplateStore ?? TryGetConjuntoStore();
        Templates = [];
        Conjuntos = [];
        TemplateRecursos = [];
        ConjuntoRecursos = [];

        // The guards read CanEdit and the store on each evaluation, but they are only re-queried
        // when RaiseCanExecuteChanged is called, which Load and the mutating actions do for the
        // affected commands.
        CreateTemplateCommand = new RelayCommand(CreateTemplate, () => templateStore != null && CanEdit);
        DeleteTemplateCommand = new RelayCommand<ApuTemplateItemVm>(DeleteTemplate, t => t != null && CanEdit);
        DuplicateTemplateCommand = new RelayCommand<ApuTemplateItemVm>(DuplicateTemplate, t => t != null && CanEdit);
        RenameTemplateCommand = new RelayCommand<ApuTemplateItemVm>(RenameTemplate, t => t != null && CanEdit);
        ImportCommand = new RelayCommand(ImportLibrary, () => templateStore != null && CanEdit);
        ExportCommand = new RelayCommand(ExportLibrary, () => templateStore != null && Templates.Count > 0 && permissions.CanExportDocuments);
        CreateConjuntoCommand = new RelayCommand(CreateConjunto, () => CanEdit);
        DeleteConjuntoCommand = new RelayCommand<ConjuntoItemVm>(DeleteConjunto, c => c != null && CanEdit);
        DuplicateConjuntoCommand = new RelayCommand<ConjuntoItemVm>(DuplicateConjunto, c => c != null && CanEdit);
        RenameConjuntoCommand = new RelayCommand<ConjuntoItemVm>(RenameConjunto, c => c != null && CanEdit);
        AddRecursoCommand = new RelayCommand(AddRecurso, () => SelectedConjunto != null && CanEdit);
        DeleteRecursoCommand = new RelayCommand<ConjuntoRecursoVm>(DeleteRecurso, r => r != null && CanEdit);
        OpenProjectCommand = new RelayCommand(() => shell.OpenProjectAsync());
        // Enabled only while the page is editable and has unsaved set edits; the bool result of
        // SaveConjuntos is discarded here.
        SaveCommand = new RelayCommand(() => SaveConjuntos(), () => CanEdit && hasPendingChanges);

        // The coordinator gets the same ConjuntoRecursos instance and OnPropertyChanged as its
        // callback, so its notifications surface on this object under the names of the forwarding
        // properties below.
        hierarchyCoordinator = new PlantillasHierarchyCoordinator(
            () => CanEdit,
            () => SelectedConjunto,
            ConjuntoRecursos,
            session,
            conjuntosPreviewer,
            MarkConjuntosDirty,
            UpdateKpis,
            msg => StatusMessage = msg,
            OnPropertyChanged);

        // The selection commands are exposed from the coordinator so XAML bindings stay on this VM.
        MarcarMaestrosSeleccionCommand = hierarchyCoordinator.MarcarMaestrosSeleccionCommand;
        AsignarMaestroSeleccionCommand = hierarchyCoordinator.AsignarMaestroSeleccionCommand;
        LiberarSeleccionCommand = hierarchyCoordinator.LiberarSeleccionCommand;
        EliminarSeleccionCommand = hierarchyCoordinator.EliminarSeleccionCommand;
        ToggleAyudaCommand = new RelayCommand(() => ShowRulesStrip = !ShowRulesStrip);

        // Runs last because Load casts and raises several commands that must already exist.
        Load();
    }

    public ObservableCollection<ApuTemplateItemVm> Templates { get; }
    public ObservableCollection<ConjuntoItemVm> Conjuntos { get; }
    public ObservableCollection<ApuRecursoRow> TemplateRecursos { get; }
    public ObservableCollection<ConjuntoRecursoVm> ConjuntoRecursos { get; }

    /// <summary>
    /// Working list of all sets, filtered into Conjuntos for display. In library mode it holds the
    /// library contents plus adopted project sets; in project-only mode it is the session's own
    /// list, so edits change the project directly.
    /// </summary>
    private List<ConjuntoElectricoRow> conjuntosBase = [];
    private string templateFilter = "";
    private string conjuntoFilter = "";
    private string statusMessage = "";
    private bool showRulesStrip = true;

    public ApuTemplateItemVm? SelectedTemplate
    {
        get => selectedTemplate;
        set
        {
            // Resources are reloaded and commands re-evaluated only when the selection actually
            // changes.
            if (!SetProperty(ref selectedTemplate, value)) return;
            LoadTemplateRecursos(value);
            ((RelayCommand<ApuTemplateItemVm>)DeleteTemplateCommand).RaiseCanExecuteChanged();
            ((RelayCommand<ApuTemplateItemVm>)DuplicateTemplateCommand).RaiseCanExecuteChanged();
            ((RelayCommand<ApuTemplateItemVm>)RenameTemplateCommand).RaiseCanExecuteChanged();
        }
    }
    private ApuTemplateItemVm? selectedTemplate;

    public ConjuntoItemVm? SelectedConjunto
    {
        get => selectedConjunto;
        set
        {
            // Switching sets reloads the resource grid, which also clears the row selection and
            // rebuilds the tree and the preview.
            if (!SetProperty(ref selectedConjunto, value)) return;
            LoadConjuntoRecursos(value);
            ((RelayCommand)AddRecursoCommand).RaiseCanExecuteChanged();
            ((RelayCommand<ConjuntoRecursoVm>)DeleteRecursoCommand).RaiseCanExecuteChanged();
        }
    }
    private ConjuntoItemVm? selectedConjunto;

    /// <summary>
    /// Both filters reload their list on every assignment, even when the value did not change.
    /// </summary>
    public string TemplateFilter { get => templateFilter; set { SetProperty(ref templateFilter, value); ApplyTemplateFilter(); } }
    public string ConjuntoFilter { get => conjuntoFilter; set { SetProperty(ref conjuntoFilter, value); ApplyConjuntoFilter(); } }
    public bool ShowEmptyState { get => showEmptyState; private set => SetProperty(ref showEmptyState, value); }
    private bool showEmptyState;

    public string StatusMessage { get => statusMessage; private set => SetProperty(ref statusMessage, value); }
    public int ActiveTab { get => activeTab; set => SetProperty(ref activeTab, value); }
    private int activeTab;

    public bool HasTemplateStore => templateStore != null;
    public int KpiConjuntosCount => Conjuntos.Count;
    public int KpiTemplatesCount => Templates.Count;
    /// <summary>
    /// Sums the resources of the visible (filtered) sets and templates, not of the whole libraries.
    /// </summary>
    public int KpiTotalRecursos => Conjuntos.Sum(c => c.RecursoCount) + Templates.Sum(t => t.RecursoCount);
    /// <summary>
    /// Read from the session each time; Load re-raises CanEdit and IsReadOnly so bindings pick up a
    /// change after the project changes.
    /// </summary>
    public bool CanEdit => !session.IsReadOnly;
    public bool IsReadOnly => session.IsReadOnly;
    public bool HasPendingChanges => hasPendingChanges;
    public int SelectedRecursosCount => hierarchyCoordinator.SelectedRecursosCount;
    public bool HasSelectedRecursos => hierarchyCoordinator.HasSelectedRecursos;
    public string SelectedRecursosLabel => hierarchyCoordinator.SelectedRecursosLabel;
    public IReadOnlyList<MaestroOptionVm> MaestrosParaSeleccion => hierarchyCoordinator.MaestrosParaSeleccion;
    /// <summary>
    /// The setter goes straight to the coordinator, which clears the value and links the selected
    /// rows to the chosen master.
    /// </summary>
    public MaestroOptionVm? MaestroDestinoSeleccion { get => hierarchyCoordinator.MaestroDestinoSeleccion; set => hierarchyCoordinator.MaestroDestinoSeleccion = value; }
    public int ConteoMaestros => hierarchyCoordinator.ConteoMaestros;
    public int ConteoEsclavos => hierarchyCoordinator.ConteoEsclavos;
    public int ConteoOperaciones => hierarchyCoordinator.ConteoOperaciones;
    public ObservableCollection<JerarquiaNodoVm> Jerarquia => hierarchyCoordinator.Jerarquia;
    public ObservableCollection<PreviewFilaVm> PreviewFilas => hierarchyCoordinator.PreviewFilas;

    public bool ShowRulesStrip
    {
        get => showRulesStrip;
        set => SetProperty(ref showRulesStrip, value);
    }

    public ICommand CreateTemplateCommand { get; }
    public ICommand DeleteTemplateCommand { get; }
    public ICommand DuplicateTemplateCommand { get; }
    public ICommand RenameTemplateCommand { get; }
    public ICommand ImportCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand CreateConjuntoCommand { get; }
    public ICommand DeleteConjuntoCommand { get; }
    public ICommand DuplicateConjuntoCommand { get; }
    public ICommand RenameConjuntoCommand { get; }
    public ICommand AddRecursoCommand { get; }
    public ICommand DeleteRecursoCommand { get; }
    public ICommand OpenProjectCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand MarcarMaestrosSeleccionCommand { get; }
    public ICommand AsignarMaestroSeleccionCommand { get; }
    public ICommand LiberarSeleccionCommand { get; }
    public ICommand EliminarSeleccionCommand { get; }
    public ICommand ToggleAyudaCommand { get; }

    /// <summary>
    /// Any budget currency other than CLP, compared ignoring case, shows the UF column: "clp" hides
    /// it, while "UF" or an unset value shows it.
    /// </summary>
    public bool MuestraUf =>
        !string.Equals(session.ProjectInfo.MonedaPresupuesto, "CLP", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The project may have changed, so the currency-driven column flag is re-raised after
    /// reloading.
    /// </summary>
    public void Refresh()
    {
        Load();
        OnPropertyChanged(nameof(MuestraUf));
    }

    // ── Load ──
    public void Load()
    {
        // Order matters: conjuntosBase must be reloaded before LoadConjuntos filters it. Reloading
        // discards unsaved edits, so the pending flag is reset and SaveCommand is re-evaluated.
        LoadTemplates();
        ReloadConjuntosBase();
        LoadConjuntos();
        // The empty state depends only on whether an APU template store exists.
        ShowEmptyState = !HasTemplateStore;
        hasPendingChanges = false;
        OnPropertyChanged(nameof(HasPendingChanges));
        ((RelayCommand)SaveCommand).RaiseCanExecuteChanged();
        UpdateKpis();
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(IsReadOnly));
        ((RelayCommand)ExportCommand).RaiseCanExecuteChanged();
        ((RelayCommand)CreateTemplateCommand).RaiseCanExecuteChanged();
        ((RelayCommand)ImportCommand).RaiseCanExecuteChanged();
    }

    private void LoadTemplates()
    {
        Templates.Clear();
        if (templateStore == null) return;

        string filter = templateFilter.Trim();
        // A blank or whitespace filter lists everything; otherwise the store's search runs with
        // the trimmed text.
        var rows = string.IsNullOrWhiteSpace(filter) ? templateStore.GetAll() : templateStore.Search(filter);
        foreach (var r in rows)
            Templates.Add(new ApuTemplateItemVm(r));
    }

    /// <summary>
    /// With a readable library, project sets whose Id (ignoring case) is not in the library are
    /// appended, and the whole list is written back. Example: library {A, B} and project {B, C}
    /// give {A, B, C}. Null project entries are skipped. A failed write is only logged and leaves
    /// the adopted sets in memory.
    /// </summary>
    private void ReloadConjuntosBase()
    {
        if (conjuntoStore != null)
        {
            /* La biblioteca global manda. Si quedó corrupta, la pantalla no puede
             * explotar: se degrada a la sesión del proyecto y queda el error en el log. */
            try
            {
                conjuntosBase = conjuntoStore.GetAll().ToList();
            }
            catch (Exception ex)
            {
                AppLog.Error("Templates", "Biblioteca global de conjuntos ilegible; se degrada a la sesión del proyecto", ex);
                conjuntoStore = null;
            }
        }
        if (conjuntoStore == null)
        {
            // Assigns the session list itself, not a copy, so later additions and removals land in
            // the project.
            conjuntosBase = session.ConjuntosElectricos ?? [];
            return;
        }

        var proyecto = (session.ConjuntosElectricos ?? [])
            .Where(s => s != null && !conjuntosBase.Any(g => string.Equals(g.Id, s.Id, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // With nothing to adopt, the library is not written.
        if (proyecto.Count == 0) return;

        conjuntosBase.AddRange(proyecto);
        try { conjuntoStore.SaveAll(conjuntosBase); }
        catch (Exception ex) { AppLog.Error("Templates", "No se pudieron adoptar conjuntos del proyecto a la biblioteca global", ex); }
    }

    private void LoadConjuntos()
    {
        Conjuntos.Clear();
        // Substring match on name or code, ignoring case, so "tab" finds "Tablero".
        string filter = conjuntoFilter.Trim().ToLowerInvariant();
        foreach (var r in conjuntosBase)
        {
            if (string.IsNullOrWhiteSpace(filter) ||
                r.Nombre.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                r.Codigo.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                // Each item reports its own edits by marking the sets unsaved and refreshing the
                // KPIs.
                Conjuntos.Add(new ConjuntoItemVm(r, () => { MarkConjuntosDirty(); UpdateKpis(); }));
            }
        }
    }

    /// <summary>
    /// In project-only mode the session is marked dirty on every call. The pending flag and its
    /// notifications are raised only on the first call after a save or load.
    /// </summary>
    private void MarkConjuntosDirty()
    {
        /* Solo el fallback degradado vive en el proyecto: con biblioteca global
         * los cambios se guardan sobre la biblioteca. */
        if (conjuntoStore == null)
        {
            session.MarkDirty(ProjectDirtyScope.ConjuntosElectricos);
        }
        if (hasPendingChanges) return;

        hasPendingChanges = true;
        OnPropertyChanged(nameof(HasPendingChanges));
        ((RelayCommand)SaveCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Outcomes: if the library write succeeds, pending is cleared. If it throws but an open
    /// editable project received the mirror, pending is cleared and the message says the changes
    /// stayed in the project. If it throws and nothing was mirrored, pending is kept and false is
    /// returned. Without a library nothing is written here; pending is cleared and the message says
    /// the sets live only in the project.
    /// </summary>
    private bool SaveConjuntos()
    {
        /* La biblioteca se intenta siempre, aunque no haya proyecto abierto.
         * Con proyecto abierto y editable, además se refleja en la sesión. */
        string? error = null;
        try
        {
            conjuntoStore?.SaveAll(conjuntosBase);
        }
        catch (Exception ex)
        {
            AppLog.Error("Templates", "No se pudieron guardar los conjuntos en la biblioteca global", ex);
            error = ex.Message;
        }

        // A project counts only when it has a path and is not read-only.
        var hayProyecto = !string.IsNullOrEmpty(session.CurrentProjectPath) && !session.IsReadOnly;
        var reflejadoEnSesion = false;
        if (conjuntoStore != null && hayProyecto)
        {
            try
            {
                // The session list is replaced by clones, so the project does not share row
                // objects with the library list.
                session.ConjuntosElectricos.Clear();
                foreach (var r in conjuntosBase)
                    session.ConjuntosElectricos.Add(ConjuntoElectricoService.CloneConjunto(r));
                session.MarkDirty(ProjectDirtyScope.ConjuntosElectricos);
                reflejadoEnSesion = true;
            }
            catch (Exception ex)
            {
                AppLog.Error("Templates", "No se pudo reflejar la biblioteca en el proyecto abierto", ex);
            }
        }

        // Pending changes are cleared unless the library save failed and the project did not
        // receive the mirror, in which case they stay unsaved.
        hasPendingChanges = error != null && !reflejadoEnSesion;
        OnPropertyChanged(nameof(HasPendingChanges));
        ((RelayCommand)SaveCommand).RaiseCanExecuteChanged();
        StatusMessage = error != null
            ? $"No se pudo guardar en la biblioteca global: {error}" +
              (reflejadoEnSesion ? " Los cambios quedaron en el proyecto abierto." : "")
            : conjuntoStore == null
                ? "Biblioteca global no disponible: plantillas solo en el proyecto abierto."
                : "Plantillas guardadas.";
        // False only when the edits were kept nowhere, so the shell does not navigate away and
        // lose them; the outcome is also reported through StatusMessage.
        return !hasPendingChanges;
    }

    bool IPageWithPendingChanges.HasPendingChanges => hasPendingChanges;

    /// <summary>
    /// Reloading from storage replaces the in-memory lists and resets the pending flag; discarding
    /// always reports success.
    /// </summary>
    bool IPageWithPendingChanges.TryDiscardChanges()
    {
        Load();
        return true;
    }

    /// <summary>
    /// The shell's apply step runs the same save as the Save button.
    /// </summary>
    bool IPageWithCommitChanges.TryApplyChanges() => SaveConjuntos();

    /// <summary>
    /// Template resources are stored as a JSON array whose property names are matched ignoring
    /// case. Invalid JSON or a null result leaves the list empty instead of failing.
    /// </summary>
    private void LoadTemplateRecursos(ApuTemplateItemVm? item)
    {
        TemplateRecursos.Clear();
        if (item == null || string.IsNullOrWhiteSpace(item.Source.JsonRecursos)) return;

        try
        {
            var recursos = System.Text.Json.JsonSerializer.Deserialize<List<ApuRecursoRow>>(item.Source.JsonRecursos, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (recursos == null) return;
            foreach (var r in recursos)
                TemplateRecursos.Add(r);
        }
        catch { /* invalid JSON */ }
    }

    /// <summary>
    /// Looks up the code in the session's materials, ignoring case; a blank code or a missing
    /// material list returns null.
    /// </summary>
    private MaterialRow? LookupMaterial(string codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo)) return null;
        var bp = session.Materiales;
        if (bp == null) return null;
        return bp.FirstOrDefault(m => string.Equals(m.Codigo, codigo, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds one row view model per model row of the set, in model order.
    /// </summary>
    private void LoadConjuntoRecursos(ConjuntoItemVm? item)
    {
        ConjuntoRecursos.Clear();
        if (item?.Source.Recursos != null)
        {
            foreach (var r in item.Source.Recursos)
                ConjuntoRecursos.Add(CreateRecursoVm(r));
        }
        // La selección anterior pertenece al conjunto previo:
        // no debe sobrevivir al cambio de colección visible.
        hierarchyCoordinator.SetSelectedRecursos(null);
        // Fully rebuilds the counts, tree, preview and master options for the new rows.
        hierarchyCoordinator.RefreshMaestroOptions();
    }

    /// <summary>
    /// Wires a row view model to this page. Edits mark the sets unsaved, refresh the KPIs and
    /// rebuild the preview. Material lookup and master options come from this class and the
    /// coordinator, and structural changes run the coordinator's full refresh.
    /// </summary>
    private ConjuntoRecursoVm CreateRecursoVm(ConjuntoRecursoRow r)
    {
        return new ConjuntoRecursoVm(
            r,
            () => { MarkConjuntosDirty(); UpdateKpis(); hierarchyCoordinator.RebuildPreview(); },
            LookupMaterial,
            hierarchyCoordinator.GetMaestroOptions,
            hierarchyCoordinator.RefreshMaestroOptions,
            msg => StatusMessage = msg,
            // La liga a maestro es global del conjunto, no de la colección filtrada.
            () => SelectedConjunto?.Source.Recursos is { } recursos ? recursos : []);
    }

    /// <summary>
    /// Called by the view with the grid's selected items.
    /// </summary>
    public void SetSelectedRecursos(IEnumerable<ConjuntoRecursoVm> seleccion) =>
        hierarchyCoordinator.SetSelectedRecursos(seleccion);

    public void RefreshMaestroOptions() => hierarchyCoordinator.RefreshMaestroOptions();

    public void RebuildPreview() => hierarchyCoordinator.RebuildPreview();

    // ── Filters ──
    private void ApplyTemplateFilter() => LoadTemplates();
    private void ApplyConjuntoFilter() => LoadConjuntos();

    /// <summary>
    /// Only raises notifications; the KPI values are computed in their getters.
    /// </summary>
    private void UpdateKpis()
    {
        OnPropertyChanged(nameof(KpiConjuntosCount));
        OnPropertyChanged(nameof(KpiTemplatesCount));
        OnPropertyChanged(nameof(KpiTotalRecursos));
    }

    // ── TemplateBuilder actions ──
    private void CreateTemplate()
    {
        // Either prompt can cancel: a blank name or a null category ends without saving. A blank
        // category becomes "APU", and new templates start with unit "GL" and an empty resource
        // array.
        if (!CanEdit || templateStore == null) return;
        string? nombre = WpfDialogService.PromptText("Nueva plantilla", "Nombre de la plantilla:", "");
        if (string.IsNullOrWhiteSpace(nombre)) return;
        string? categoria = WpfDialogService.PromptText("Nueva plantilla", "Categoría:", "APU");
        if (categoria == null) return;

        var row = new ApuTemplateRow
        {
            Nombre = nombre.Trim(),
            Categoria = string.IsNullOrWhiteSpace(categoria) ? "APU" : categoria.Trim(),
            Descripcion = "",
            Unidad = "GL",
            JsonRecursos = "[]"
        };
        templateStore.Save(row);
        LoadTemplates();
        // The list is reloaded from the store, and the new template is then reselected by Id.
        SelectedTemplate = Templates.FirstOrDefault(t => string.Equals(t.Source.Id, row.Id, StringComparison.OrdinalIgnoreCase));
        UpdateKpis();
        ((RelayCommand)ExportCommand).RaiseCanExecuteChanged();
    }

    private void DeleteTemplate(ApuTemplateItemVm item)
    {
        // After confirmation, the store row and the list item are removed without reloading.
        if (!CanEdit || item == null || templateStore == null) return;
        if (!WpfDialogService.Confirm("Eliminar plantilla", $"¿Eliminar '{item.Nombre}'? Esta acción no se puede deshacer.", true))
            return;
        templateStore.Delete(item.Source.Id);
        Templates.Remove(item);
        if (SelectedTemplate == item) SelectedTemplate = null;
        UpdateKpis();
        ((RelayCommand)ExportCommand).RaiseCanExecuteChanged();
        StatusMessage = $"Plantilla '{item.Nombre}' eliminada.";
    }

    private void DuplicateTemplate(ApuTemplateItemVm item)
    {
        // The copy is saved as "<name> (copia)" and appended directly to the visible list, without
        // reapplying the filter.
        if (item == null || templateStore == null) return;
        var row = new ApuTemplateRow
        {
            Nombre = $"{item.Nombre} (copia)",
            Categoria = item.Categoria,
            Descripcion = item.Descripcion,
            Unidad = item.Unidad,
            JsonRecursos = item.Source.JsonRecursos,
        };
        templateStore.Save(row);
        Templates.Add(new ApuTemplateItemVm(row));
        UpdateKpis();
        ((RelayCommand)ExportCommand).RaiseCanExecuteChanged();
    }

    private void RenameTemplate(ApuTemplateItemVm item)
    {
        if (item == null || templateStore == null) return;
        string? nombre = WpfDialogService.PromptText("Renombrar plantilla", "Nuevo nombre:", item.Nombre);
        // Nothing happens when the new name is blank, or equal to the current one after trimming
        // (case-sensitive).
        if (string.IsNullOrWhiteSpace(nombre) || string.Equals(nombre.Trim(), item.Nombre, StringComparison.Ordinal)) return;
        item.Source.Nombre = nombre.Trim();
        item.Source.ActualizadoEn = AppClock.Now;
        templateStore.Save(item.Source);
        LoadTemplates();
        SelectedTemplate = Templates.FirstOrDefault(t => string.Equals(t.Source.Id, item.Source.Id, StringComparison.OrdinalIgnoreCase));
        StatusMessage = $"Plantilla renombrada a '{nombre.Trim()}'.";
    }

    // ── TakeoffWorkspace: conjunto CRUD ──
    private void CreateConjunto()
    {
        // The set goes into conjuntosBase only; nothing is written until a save.
        if (!CanEdit) return;
        string? nombre = WpfDialogService.PromptText("Nueva plantilla de takeoff", "Nombre de la plantilla:", "");
        if (string.IsNullOrWhiteSpace(nombre)) return;
        // Codigo is built from the visible count; for example, three sets shown gives "CONJ_4".
        var row = new ConjuntoElectricoRow
        {
            Codigo = "CONJ_" + (Conjuntos.Count + 1),
            Nombre = nombre.Trim(),
            TipoConjunto = "General",
            Descripcion = "",
            Unidad = "UN",
            Recursos = []
        };
        conjuntosBase.Add(row);
        MarkConjuntosDirty();
        LoadConjuntos();
        // Reselecting by Id after the reload loads the new set's empty grid.
        SelectedConjunto = Conjuntos.FirstOrDefault(c => string.Equals(c.Source.Id, row.Id, StringComparison.OrdinalIgnoreCase));
        UpdateKpis();
        StatusMessage = $"Plantilla '{nombre.Trim()}' creada.";
    }

    private void DeleteConjunto(ConjuntoItemVm item)
    {
        if (item == null || !CanEdit) return;
        if (!WpfDialogService.Confirm("Eliminar plantilla de takeoff",
            $"¿Eliminar la plantilla '{item.Nombre}'? Esta acción no se puede deshacer.", true))
            return;
        conjuntosBase.Remove(item.Source);
        MarkConjuntosDirty();
        Conjuntos.Remove(item);
        // When the deleted set was selected, clearing the selection also empties the resource grid
        // through the SelectedConjunto setter.
        if (SelectedConjunto == item) SelectedConjunto = null;
        UpdateKpis();
        StatusMessage = $"Plantilla '{item.Nombre}' eliminada.";
    }

    private void DuplicateConjunto(ConjuntoItemVm item)
    {
        if (item == null) return;
        // The clone gets the "_COPIA" and "(copia)" suffixes and is selected after the list
        // reloads.
        var clone = ConjuntoElectricoService.CloneConjunto(item.Source);
        clone.Codigo = item.Codigo + "_COPIA";
        clone.Nombre = item.Nombre + " (copia)";
        conjuntosBase.Add(clone);
        MarkConjuntosDirty();
        LoadConjuntos();
        SelectedConjunto = Conjuntos.FirstOrDefault(c => string.Equals(c.Source.Id, clone.Id, StringComparison.OrdinalIgnoreCase));
        UpdateKpis();
        StatusMessage = $"Plantilla '{item.Nombre}' duplicada.";
    }

    private void RenameConjunto(ConjuntoItemVm item)
    {
        if (item == null || !CanEdit) return;
        string? nombre = WpfDialogService.PromptText("Renombrar plantilla de takeoff", "Nuevo nombre:", item.Nombre);
        if (string.IsNullOrWhiteSpace(nombre) || string.Equals(nombre.Trim(), item.Nombre, StringComparison.Ordinal)) return;
        // Renames through the item view model; only the pending flag is set here, and the list is
        // not reloaded.
        item.Nombre = nombre.Trim();
        MarkConjuntosDirty();
        StatusMessage = $"Plantilla renombrada a '{nombre.Trim()}'.";
    }

    // ── Conjunto recursos ──
    private void AddRecurso()
    {
        if (SelectedConjunto == null || !CanEdit) return;
        // The picker lists the project's materials first, then price-bank entries whose code,
        // after CodeHelper.Normalize and ignoring case, is not already in the project. Bank
        // entries without a currency are taken as CLP, and a minimum date becomes today.
        var bp = session.Materiales ?? [];
        var catalog = priceBankStore.GetAll().Select(e => new MaterialRow
        {
            Codigo = e.Codigo ?? "",
            Descripcion = e.Descripcion ?? "",
            Unidad = e.Unidad ?? "",
            Categoria = e.Categoria ?? "",
            MatClp = e.MatClp,
            MoClp = e.MoClp,
            MonedaPrecio = string.IsNullOrWhiteSpace(e.MonedaPrecio) ? "CLP" : e.MonedaPrecio,
            Proveedor = e.Proveedor ?? "",
            FechaPrecio = e.FechaPrecio == DateTime.MinValue ? DateTime.Today : e.FechaPrecio,
            OrigenPrecio = "Banco de precios"
        }).ToList();

        var codigosProyecto = new HashSet<string>(bp.Select(m => CodeHelper.Normalize(m.Codigo)),
            StringComparer.OrdinalIgnoreCase);
        var dlg = new MaterialPickerDialog(
            bp.Concat(catalog.Where(m => !codigosProyecto.Contains(CodeHelper.Normalize(m.Codigo)))).ToList());
        if (System.Windows.Application.Current.MainWindow != null)
            dlg.Owner = System.Windows.Application.Current.MainWindow;
        if (dlg.ShowDialog() == true && dlg.SelectedMaterials.Count > 0)
        {
            foreach (var mat in dlg.SelectedMaterials)
            {
                // Each picked material becomes a material row with rendimiento and factor 1, no
                // waste and the material's UF price. It is added to the model list and to the grid
                // together, so the two stay aligned.
                var row = new ConjuntoRecursoRow
                {
                    Tipo = ApuTipoRecurso.Material,
                    Codigo = mat.Codigo,
                    Descripcion = mat.Descripcion,
                    Unidad = mat.Unidad,
                    Rendimiento = 1m,
                    Factor = 1m,
                    PrecioUf = mat.MatUf,
                    MermaPct = 0m,
                };
                SelectedConjunto.Source.Recursos.Add(row);
                ConjuntoRecursos.Add(CreateRecursoVm(row));
            }
            SelectedConjunto.RefreshRecursoCount();
            // Runs the full refresh so the new rows appear as master options and in the tree and
            // preview.
            RefreshMaestroOptions();
            MarkConjuntosDirty();
            UpdateKpis();
            StatusMessage = $"{dlg.SelectedMaterials.Count} material(es) agregado(s) a la plantilla.";
        }
    }

    private void DeleteRecurso(ConjuntoRecursoVm recurso)
    {
        if (SelectedConjunto == null || recurso == null || !CanEdit) return;
        SelectedConjunto.Source.Recursos.Remove(recurso.Source);
        // The returned count is the number of slaves that were linked to the deleted row and have
        // been unlinked.
        int liberados = ConjuntoElectricoService.LiberarEsclavos(SelectedConjunto.Source, recurso.Source.Id);
        SelectedConjunto.RefreshRecursoCount();
        MarkConjuntosDirty();
        ConjuntoRecursos.Remove(recurso);
        RefreshMaestroOptions();
        UpdateKpis();
        StatusMessage = liberados > 0
            ? $"Material eliminado ({liberados} esclavo(s) liberado(s) como maestro)."
            : "Material eliminado de la plantilla.";
    }

    // ── Library Import/Export ──
    private void ImportLibrary()
    {
        // The file must exist; a cancelled dialog or a missing path ends silently.
        if (templateStore == null) return;
        string? path = WpfDialogService.PromptOpenJson("Importar biblioteca de plantillas APU");
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        // Any exception, including an unreadable or unrecognised file, is logged and shown as an
        // error dialog.
        try
        {
            var items = ParseLibraryFile(path);
            if (items.Count == 0)
            {
                WpfDialogService.Info("Importar biblioteca", "El archivo no contiene plantillas APU reconocidas.");
                return;
            }
            // Imported rows matched by name take the stored Id and creation date, so Save
            // overwrites the existing template; other rows are saved as new. Example: a stored
            // "Tablero 1" and an imported " tablero 1 " count as one update. Imported rows with a
            // blank name are skipped.
            int creadas = 0, actualizadas = 0;
            // Existing templates are keyed by trimmed, upper-cased name; when two stored names
            // collide this way, the first one is used.
            var byName = templateStore.GetAll()
                .GroupBy(t => t.Nombre.Trim().ToUpperInvariant())
                .ToDictionary(g => g.Key, g => g.First());
            foreach (var row in items)
            {
                string key = (row.Nombre ?? "").Trim().ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(key)) continue;
                if (byName.TryGetValue(key, out var existing))
                {
                    row.Id = existing.Id;
                    row.CreadoEn = existing.CreadoEn;
                    actualizadas++;
                }
                else creadas++;
                templateStore.Save(row);
            }
            LoadTemplates();
            UpdateKpis();
            ((RelayCommand)ExportCommand).RaiseCanExecuteChanged();
            StatusMessage = $"Biblioteca importada: +{creadas} nuevas, {actualizadas} actualizadas.";
        }
        catch (Exception ex)
        {
            AppLog.Error("Templates", "Falló importar biblioteca de plantillas", ex);
            WpfDialogService.Error("Importar biblioteca", global::MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
        }
    }

    private void ExportLibrary()
    {
        if (templateStore == null) return;
        // The suggested file name carries the current date in yyyyMMdd form.
        string? path = WpfDialogService.PromptSaveJson($"PlantillasAPU_{AppClock.Now:yyyyMMdd}");
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            var templates = templateStore.GetAll().ToList();
            // Writes a wrapper object holding the export time and every stored template, indented,
            // in camelCase and UTF-8; ParseLibraryFile reads this format back.
            var file = new ApuTemplateLibraryFile
            {
                ExportedAt = AppClock.Now,
                Templates = templates
            };
            var opts = new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
            string json = JsonSerializer.Serialize(file, opts);
            File.WriteAllText(path, json, Encoding.UTF8);
            StatusMessage = $"{templates.Count} plantilla(s) exportadas a {Path.GetFileName(path)}.";
        }
        catch (Exception ex)
        {
            AppLog.Error("Templates", "Falló exportar biblioteca de plantillas", ex);
            WpfDialogService.Error("Exportar biblioteca", global::MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
        }
    }

    /// <summary>
    /// Accepts either the wrapper object or a bare array of templates, and takes a format only when
    /// it yields at least one template. Parse errors from each attempt are swallowed. When neither
    /// format works, an InvalidDataException is thrown, which ImportLibrary reports.
    /// </summary>
    private static List<ApuTemplateRow> ParseLibraryFile(string path)
    {
        string json = File.ReadAllText(path, Encoding.UTF8);
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        try
        {
            var file = JsonSerializer.Deserialize<ApuTemplateLibraryFile>(json, opts);
            if (file?.Templates is { Count: > 0 } list) return list;
        }
        catch { }
        try
        {
            var list = JsonSerializer.Deserialize<List<ApuTemplateRow>>(json, opts);
            if (list is { Count: > 0 }) return list;
        }
        catch { }
        throw new InvalidDataException("El archivo JSON no contiene plantillas APU reconocidas.");
    }

    /// <summary>
    /// Returns null when the default store cannot be constructed, which disables the template
    /// commands and shows the empty state instead of failing the page.
    /// </summary>
    private static IApuTemplateStore? TryGetTemplateStore()
    {
        try { return new global::MileTo.Infrastructure.ApuTemplateStore(null); }
        catch { return null; }
    }

    /// <summary>
    /// Returns null when the default sets library cannot be constructed, which puts the page in
    /// project-only mode.
    /// </summary>
    private static IConjuntoTemplateStore? TryGetConjuntoStore()
    {
        try { return new global::MileTo.Infrastructure.ConjuntoTemplateStore(null); }
        catch { return null; }
    }
}
