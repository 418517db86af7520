/*
 * Edits the open project's current draft request as two row collections, Materiales and Epps. Each
 * row is tagged with the code built from the project's correlative. SaveToSession writes the rows
 * back into session.Solicitudes, keeps the rows of every other code, and rebuilds the history
 * grouped by code. Reload rebuilds everything from the session on construction, on Refresh and on
 * a session reset. Approval and a confirmed PDF or Excel preview raise the correlative, so the
 * draft moves to a new code while earlier rows stay listed under theirs. Material lookups and the
 * ranked autocomplete draw on cubication, the material master and the material control service,
 * and the autocomplete source is cached until InvalidateMaterialCache clears it. A request can
 * also travel as an indented JSON .qcreq packet carrying an HMAC-SHA256 signature, or be read from
 * an xlsx workbook.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using ClosedXML.Excel;
using MileTo.Wpf.Features.Dashboard;
using MileTo.Wpf.Infrastructure;
using MileTo.Infrastructure;
using MileTo.Wpf.Infrastructure.Security;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.Solicitudes;

/// <summary>
/// The base class delivers session change events to the OnSessionChanged override below. Refresh,
/// required by IRefreshablePage, simply reruns Reload.
/// </summary>
public sealed class SolicitudesViewModel : SessionAwareViewModelBase, IRefreshablePage
{
    private readonly IShellNavigationHost shell;
    private readonly BudgetProjectSession session;
    private readonly IProjectWorkspaceService workspace;
    private readonly IPermissionService permissions;
    private readonly IMaterialControlService materialControl;
    /// <summary>
    /// Optional. When it is null, deletions still happen but record no undo point.
    /// </summary>
    private readonly WpfUndoService? undo;

    private bool showEmptyState = true;
    private string requestedBy = "";
    private string workName = "";
    private string requestDate = "";
    /// <summary>
    /// Status text kept only in this view model. SendSolicitud sets it, approval resets it to
    /// "Borrador" and a packet import may overwrite it. SaveToSession never copies it into a row.
    /// </summary>
    private string statusLabel = "Borrador";
    private bool autocompleteVisible;
    private HistorialSolicitudVm? selectedHistorialSolicitud;
    private int selectedTabIndex;
    /// <summary>
    /// Suggestion source built by GetCachedSuggestions on the first query. Null means it is rebuilt
    /// on the next query, and Reload and InvalidateMaterialCache both set it back to null.
    /// </summary>
    private List<SolicitudAutocompleteSuggestionVm>? _cachedSuggestions;

    public bool AutocompleteVisible
    {
        get => autocompleteVisible;
        set => SetProperty(ref autocompleteVisible, value);
    }

    public HistorialSolicitudVm? SelectedHistorialSolicitud
    {
        get => selectedHistorialSolicitud;
        set
        {
            // HasSelectedHistorial is raised only when the selection actually changed, so controls
            // bound to it update together with the selection.
            if (SetProperty(ref selectedHistorialSolicitud, value))
            {
                OnPropertyChanged(nameof(HasSelectedHistorial));
            }
        }
    }

    public bool HasSelectedHistorial => SelectedHistorialSolicitud is not null;

    public int SelectedTabIndex
    {
        get => selectedTabIndex;
        set
        {
            // Any real tab change hides the autocomplete list, including the programmatic switch
            // done by ReutilizarSolicitud.
            if (SetProperty(ref selectedTabIndex, value))
            {
                AutocompleteVisible = false;
            }
        }
    }

    public bool ShowEmptyState { get => showEmptyState; private set => SetProperty(ref showEmptyState, value); }
    /// <summary>
    /// A correlative of 3 gives "SM 3", and a missing ProjectInfo or correlative gives "SM 1".
    /// Every draft filter in this class compares row codes with this value, so raising the
    /// correlative moves the draft to a new code.
    /// </summary>
    public string CodigoSolicitud => $"SM {session?.ProjectInfo?.SolicitudCorrelativo ?? 1}";
    public bool HasProject => workspace.HasOpenProject;
    /// <summary>
    /// The command CanExecute lambdas read these role checks each time they are evaluated. Approval
    /// needs Admin, while import accepts Admin or Operador.
    /// </summary>
    public bool CanApproveSolicitud => permissions.CurrentRole == UserRole.Admin;
    public bool CanImportSolicitud => permissions.CurrentRole is UserRole.Admin or UserRole.Operador;
    /// <summary>
    /// Typing here writes through to ProjectInfo.UsuarioNombre and marks ProjectInfo dirty. Reload,
    /// OnSessionChanged and imports set the backing field directly, so loading values does not mark
    /// the project dirty.
    /// </summary>
    public string RequestedBy { get => requestedBy; set { if (SetProperty(ref requestedBy, value)) { session.ProjectInfo.UsuarioNombre = value; session.MarkDirty(ProjectDirtyScope.ProjectInfo); } } }
    /// <summary>
    /// Same write-through as RequestedBy, targeting ProjectInfo.Nombre.
    /// </summary>
    public string WorkName { get => workName; set { if (SetProperty(ref workName, value)) { session.ProjectInfo.Nombre = value; session.MarkDirty(ProjectDirtyScope.ProjectInfo); } } }
    /// <summary>
    /// Not stored in ProjectInfo. Reload sets it to today's date as dd/MM/yyyy, and new rows copy
    /// it into their Fecha.
    /// </summary>
    public string RequestDate { get => requestDate; set => SetProperty(ref requestDate, value); }
    public string StatusLabel { get => statusLabel; private set => SetProperty(ref statusLabel, value); }

    public ICommand AddMaterialCommand { get; }
    public ICommand AddEppCommand { get; }
    public ICommand DeleteMaterialCommand { get; }
    public ICommand DeleteEppCommand { get; }
    public ICommand AddEppPresetCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand ExportPdfCommand { get; }
    public ICommand ExportExcelCommand { get; }
    public ICommand ImportPacketCommand { get; }
    public ICommand ExportPacketCommand { get; }
    public ICommand ApproveSolicitudCommand { get; }
    public ICommand OpenLinkCommand { get; }
    public ICommand SendSolicitudCommand { get; }
    public ICommand OpenProjectCommand { get; }
    public ICommand OpenMaterialPickerCommand { get; }
    public ICommand ReutilizarSolicitudCommand { get; }
    public ICommand ExportarHistorialPdfCommand { get; }
    public ICommand ExportarHistorialExcelCommand { get; }

    /// <summary>
    /// Takes the services from the app host and forwards them to the injectable constructor below.
    /// </summary>
    public SolicitudesViewModel(IShellNavigationHost shell, WpfAppHost host)
        : this(shell, host.Session, host.ProjectWorkspace, host.Permissions, host.MaterialControl, host.UndoService)
    {
    }

    public ObservableCollection<SolicitudItemRowVm> Materiales { get; } = [];
    public ObservableCollection<SolicitudItemRowVm> Epps { get; } = [];
    public ObservableCollection<HistorialSolicitudVm> HistorialSolicitudes { get; } = [];
    public ObservableCollection<SolicitudAutocompleteSuggestionVm> AutocompleteResults { get; } = [];

    /// <summary>
    /// Fixed EPP list used by SearchEpp and AddEppPreset. A preset key must equal one of these
    /// codes, ignoring case.
    /// </summary>
    private static readonly List<AutocompleteItem> EppCatalog = new()
    {
        new AutocompleteItem { Codigo = "EPP-CASCO-B", Descripcion = "Casco de Seguridad Blanco", Unidad = "UN" },
        new AutocompleteItem { Codigo = "EPP-GUANTE-C", Descripcion = "Guantes de Cabritilla", Unidad = "PAR" },
        new AutocompleteItem { Codigo = "EPP-ZAPAT-S", Descripcion = "Zapatos de Seguridad Diag.", Unidad = "PAR" },
        new AutocompleteItem { Codigo = "EPP-LENTE-C", Descripcion = "Lentes de Seguridad Claros", Unidad = "UN" },
        new AutocompleteItem { Codigo = "EPP-CHAL-G", Descripcion = "Chaleco Reflectante Geólogo", Unidad = "UN" },
        new AutocompleteItem { Codigo = "EPP-ARNES-4", Descripcion = "Arnés de Seguridad 4 Argollas", Unidad = "UN" },
        new AutocompleteItem { Codigo = "EPP-TAPA-O", Descripcion = "Tapones Auditivos de Silicona", Unidad = "PAR" },
        new AutocompleteItem { Codigo = "EPP-MASC-95", Descripcion = "Mascarilla N95 descartable", Unidad = "CJA" }
    };

    /// <summary>
    /// The attribute makes ActivatorUtilities choose this constructor. Import, export packet,
    /// approve, send, picker and reuse carry CanExecute guards. The add, delete and save commands
    /// have none and rely on read-only checks inside their handlers.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public SolicitudesViewModel(IShellNavigationHost shell, BudgetProjectSession session, IProjectWorkspaceService workspace, IPermissionService permissions, IMaterialControlService materialControl, WpfUndoService? undo = null)
        : base(session)
    {
        this.shell = shell;
        this.session = session;
        this.workspace = workspace;
        this.permissions = permissions;
        this.materialControl = materialControl;
        this.undo = undo;
        AddMaterialCommand = new RelayCommand(AddMaterial);
        AddEppCommand = new RelayCommand(AddEpp);
        DeleteMaterialCommand = new RelayCommand<SolicitudItemRowVm>(DeleteMaterialRow);
        DeleteEppCommand = new RelayCommand<SolicitudItemRowVm>(DeleteEppRow);
        // The null-forgiving operator only adapts the method to the delegate type; AddEppPreset
        // itself returns early on a null or empty key.
        AddEppPresetCommand = new RelayCommand<string>(AddEppPreset!);
        SaveCommand = new RelayCommand(SaveAndNotify);
        ExportPdfCommand = new RelayCommand(ExportPdf);
        ExportExcelCommand = new RelayCommand(ExportExcel);
        ImportPacketCommand = new RelayCommand(ImportPacket, () => HasProject && !session.IsReadOnly && CanImportSolicitud);
        ExportPacketCommand = new RelayCommand(ExportPacket, () => HasProject);
        ApproveSolicitudCommand = new RelayCommand(ApproveSolicitud, () => HasProject && !session.IsReadOnly && CanApproveSolicitud);
        OpenLinkCommand = new RelayCommand<string>(OpenLink!);
        SendSolicitudCommand = new RelayCommand(SendSolicitud, () => HasProject && !session.IsReadOnly);
        OpenProjectCommand = new RelayCommand(() => shell.OpenProjectAsync());
        OpenMaterialPickerCommand = new RelayCommand(OpenMaterialPicker, () => HasProject && !session.IsReadOnly);
        ReutilizarSolicitudCommand = new RelayCommand<HistorialSolicitudVm>(ReutilizarSolicitud, h => h is not null && !session.IsReadOnly);
        ExportarHistorialPdfCommand = new RelayCommand<HistorialSolicitudVm>(ExportarHistorialPdf, h => h is not null);
        ExportarHistorialExcelCommand = new RelayCommand<HistorialSolicitudVm>(ExportarHistorialExcel, h => h is not null);
        // Loads the draft and history at once, so the page is populated the first time it is
        // shown.
        Reload();
    }

    public void Refresh() => Reload();

    protected override void OnSessionChanged(object? sender, ProjectSessionChangedEventArgs e)
    {
        if (e.Kind is ProjectSessionChangeKind.Reset)
        {
            // Reload is queued on the application dispatcher so the bound ObservableCollections
            // change on the UI thread. Without a current Application, nothing is reloaded.
            Application.Current?.Dispatcher.InvokeAsync(Reload);
        }
        else if (e.Kind == ProjectSessionChangeKind.Saved && workspace.HasOpenProject)
        {
            // After a save only the two header fields are resynced, through their backing fields,
            // so the setters do not mark ProjectInfo dirty again right after the save.
            SetProperty(ref requestedBy, session.ProjectInfo.UsuarioNombre, nameof(RequestedBy));
            SetProperty(ref workName, session.ProjectInfo.Nombre, nameof(WorkName));
        }
    }

    /// <summary>
    /// Clears the suggestion cache and all three collections first. With no open project it only
    /// switches on the empty state; otherwise it loads the header, the date, the draft rows and the
    /// history.
    /// </summary>
    private void Reload()
    {
        InvalidateMaterialCache();
        Materiales.Clear();
        Epps.Clear();
        HistorialSolicitudes.Clear();
        var hasProject = workspace.HasOpenProject;
        ShowEmptyState = !hasProject;
        if (hasProject)
        {
            SetProperty(ref requestedBy, session.ProjectInfo.UsuarioNombre, nameof(RequestedBy));
            SetProperty(ref workName, session.ProjectInfo.Nombre, nameof(WorkName));
            RequestDate = AppClock.Now.ToString("dd/MM/yyyy");

            // Load items of current draft (code "SM X")
            var items = session.Solicitudes
                .Where(s => string.Equals(s.SolicitudCodigo, CodigoSolicitud, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Fallback for legacy or migrated data with missing or unassigned code
            if (items.Count == 0 && session.Solicitudes.Any(s => s.Estado != "Aprobado"))
            {
                // If no row carries the draft code but some rows are not "Aprobado", those rows
                // become the draft and are retagged in place. For example, rows with an empty code
                // and Estado "Borrador" turn into "SM 1" rows when the correlative is 1.
                items = session.Solicitudes.Where(s => s.Estado != "Aprobado").ToList();
                foreach (var legacy in items) legacy.SolicitudCodigo = CodigoSolicitud;
            }

            foreach (var row in items)
            {
                // Routing is by exact Tipo text: only "Material" goes to Materiales, and any other
                // value, including null or "EPP", goes to Epps.
                if (row.Tipo == "Material") Materiales.Add(new SolicitudItemRowVm(this, row));
                else Epps.Add(new SolicitudItemRowVm(this, row));
            }

            ReloadHistorial();
        }
    }

    /// <summary>
    /// Rebuilds HistorialSolicitudes from every row in session.Solicitudes, the current draft
    /// included, with one entry per request code.
    /// </summary>
    private void ReloadHistorial()
    {
        HistorialSolicitudes.Clear();
        // A null session or an empty list leaves the history empty, and the current selection is
        // not touched.
        if (session is null || session.Solicitudes.Count == 0)
        {
            return;
        }

        // Agrupar solicitudes archivadas por código (ej. SM 1, SM 2)
        var groups = session.Solicitudes
            .GroupBy(s => string.IsNullOrWhiteSpace(s.SolicitudCodigo) ? "SM 1" : s.SolicitudCodigo.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Key)
            .ToList();

        // Groups are keyed by the trimmed code, case-insensitively, and blank codes are counted as
        // "SM 1". Ordering compares the key strings, so the keys SM 1, SM 2 and SM 10 come out as
        // SM 2, SM 10, SM 1.
        foreach (var g in groups)
        {
            // Date and requester come from the group's first row only.
            var first = g.First();
            // The history builds its own row view models, separate from those held in Materiales
            // and Epps.
            var items = g.Select(row => new SolicitudItemRowVm(this, row)).ToList();

            // A group reads "Aprobado" only when every row is approved; otherwise it shows the
            // first row's state. States [Borrador, Aprobado] show Borrador, while [Aprobado,
            // Borrador] show Aprobado. TotalUnidades adds quantities regardless of their unit.
            var hist = new HistorialSolicitudVm
            {
                Codigo = g.Key,
                Fecha = first.Fecha,
                SolicitadoPor = first.SolicitadoPor,
                Estado = g.All(x => x.Estado == "Aprobado") ? "Aprobado" : first.Estado,
                ItemsCount = items.Count,
                TotalUnidades = items.Sum(x => x.Cantidad)
            };

            foreach (var item in items)
            {
                hist.Items.Add(item);
            }

            HistorialSolicitudes.Add(hist);
        }

        // Keeps the previous selection while it is still listed; otherwise it falls back to the
        // first entry, or to null when the history is empty.
        if (SelectedHistorialSolicitud is null || !HistorialSolicitudes.Contains(SelectedHistorialSolicitud))
        {
            SelectedHistorialSolicitud = HistorialSolicitudes.FirstOrDefault();
        }
    }

    /// <summary>
    /// Appends a blank material row with unit UN and quantity 1, stamped with the draft code, date
    /// and requester. It then saves at once, so the session and history include the row.
    /// </summary>
    private void AddMaterial()
    {
        if (session.IsReadOnly) return;
        var row = new SolicitudItemRow
        {
            Tipo = "Material",
            Unidad = "UN",
            Cantidad = 1,
            SolicitudCodigo = CodigoSolicitud,
            Fecha = RequestDate,
            SolicitadoPor = RequestedBy,
            Estado = "Borrador"
        };
        Materiales.Add(new SolicitudItemRowVm(this, row));
        SaveToSession();
    }

    /// <summary>
    /// Same as AddMaterial, but the row's Tipo is "EPP" and it goes into Epps.
    /// </summary>
    private void AddEpp()
    {
        if (session.IsReadOnly) return;
        var row = new SolicitudItemRow
        {
            Tipo = "EPP",
            Unidad = "UN",
            Cantidad = 1,
            SolicitudCodigo = CodigoSolicitud,
            Fecha = RequestDate,
            SolicitadoPor = RequestedBy,
            Estado = "Borrador"
        };
        Epps.Add(new SolicitudItemRowVm(this, row));
        SaveToSession();
    }

    /// <summary>
    /// Rows with neither code nor description are deleted without asking. Any other row needs a
    /// confirmation whose default answer is No.
    /// </summary>
    private void DeleteMaterialRow(SolicitudItemRowVm? row)
    {
        if (row is null || session.IsReadOnly) return;
        if (!string.IsNullOrWhiteSpace(row.Codigo) || !string.IsNullOrWhiteSpace(row.Descripcion))
        {
            var desc = !string.IsNullOrWhiteSpace(row.Descripcion) ? row.Descripcion : row.Codigo;
            var confirmed = WpfDialogService.Confirm("Eliminar ítem", $"¿Eliminar '{desc}' de la solicitud?", defaultNo: true);
            if (!confirmed) return;
        }
        // The undo point is pushed before the row leaves the collection and before SaveToSession
        // rewrites the session list.
        undo?.PushUndoPoint(session, "Eliminar ítem de solicitud");
        Materiales.Remove(row);
        SaveToSession();
    }

    /// <summary>
    /// Same flow as DeleteMaterialRow, applied to Epps with its own dialog and undo captions.
    /// </summary>
    private void DeleteEppRow(SolicitudItemRowVm? row)
    {
        if (row is null || session.IsReadOnly) return;
        if (!string.IsNullOrWhiteSpace(row.Codigo) || !string.IsNullOrWhiteSpace(row.Descripcion))
        {
            var desc = !string.IsNullOrWhiteSpace(row.Descripcion) ? row.Descripcion : row.Codigo;
            var confirmed = WpfDialogService.Confirm("Eliminar EPP", $"¿Eliminar '{desc}' de la solicitud?", defaultNo: true);
            if (!confirmed) return;
        }
        undo?.PushUndoPoint(session, "Eliminar EPP de solicitud");
        Epps.Remove(row);
        SaveToSession();
    }

    /// <summary>
    /// Each press adds 5 units of a catalog item. A row with that code gets +5, so 5 becomes 10;
    /// otherwise a new row with quantity 5 and the catalog description and unit is added. Unknown
    /// keys do nothing.
    /// </summary>
    private void AddEppPreset(string? presetKey)
    {
        if (string.IsNullOrEmpty(presetKey) || session.IsReadOnly) return;
        var catalogItem = EppCatalog.FirstOrDefault(e => e.Codigo.Equals(presetKey, StringComparison.OrdinalIgnoreCase));
        if (catalogItem is null) return;

        // This match is exact and case-sensitive on the catalog's code, unlike the
        // case-insensitive catalog lookup just above.
        var existing = Epps.FirstOrDefault(e => e.Codigo == catalogItem.Codigo);
        if (existing is not null)
        {
            existing.Cantidad += 5m;
        }
        else
        {
            var row = new SolicitudItemRow
            {
                Tipo = "EPP",
                Codigo = catalogItem.Codigo,
                Descripcion = catalogItem.Descripcion,
                Unidad = catalogItem.Unidad,
                Cantidad = 5,
                SolicitudCodigo = CodigoSolicitud,
                Fecha = RequestDate,
                SolicitadoPor = RequestedBy,
                Estado = "Borrador"
            };
            Epps.Add(new SolicitudItemRowVm(this, row));
        }
        SaveToSession();
    }

    /// <summary>
    /// Replaces session.Solicitudes with the rows of every other code, including rows with no code,
    /// followed by the current draft rows produced by ToRow. Other code in this class calls it
    /// after each edit, and it does nothing while the session is read-only.
    /// </summary>
    public void SaveToSession()
    {
        if (session.IsReadOnly)
        {
            return;
        }

        // Conservar historial (ítems de otras solicitudes del proyecto)
        var otherItems = session.Solicitudes
            .Where(s => !string.Equals(s.SolicitudCodigo, CodigoSolicitud, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Material rows are written before EPP rows, so the draft's order in the session is all
        // materials first.
        var currentItems = new List<SolicitudItemRow>();
        currentItems.AddRange(Materiales.Select(m => m.ToRow()));
        currentItems.AddRange(Epps.Select(e => e.ToRow()));

        // Clearing and refilling keeps the same list instance in the session rather than assigning
        // a new list.
        session.Solicitudes.Clear();
        session.Solicitudes.AddRange(otherItems);
        session.Solicitudes.AddRange(currentItems);
        session.MarkDirty(ProjectDirtyScope.Solicitudes);
        // The history is rebuilt on every save, so its item counts and unit totals follow each
        // edit.
        ReloadHistorial();
    }

    /// <summary>
    /// The save itself is the same as SaveToSession; only the confirmation message is added.
    /// </summary>
    private void SaveAndNotify()
    {
        SaveToSession();
        WpfDialogService.Info("Solicitudes", "Solicitud de materiales y EPP guardada con éxito en el proyecto.");
    }

    /// <summary>
    /// Looks up one code, ignoring case, first in cubication and then in the material master, and
    /// the first hit wins. A missing unit becomes "UN", and blank input or no match returns null.
    /// </summary>
    public AutocompleteItem? FindMaterialByCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;

        // Search in Cubicacion first
        var cub = session.Cubicacion.FirstOrDefault(c => string.Equals(c.Codigo, code, StringComparison.OrdinalIgnoreCase));
        if (cub is not null)
        {
            return new AutocompleteItem
            {
                Codigo = cub.Codigo ?? "",
                Descripcion = cub.Descripcion ?? "",
                Unidad = cub.Unidad ?? "UN"
            };
        }

        // Search in Materiales Master
        var master = session.Materiales.FirstOrDefault(m => string.Equals(m.Codigo, code, StringComparison.OrdinalIgnoreCase));
        if (master is not null)
        {
            return new AutocompleteItem
            {
                Codigo = master.Codigo ?? "",
                Descripcion = master.Descripcion ?? "",
                Unidad = master.Unidad ?? "UN"
            };
        }

        return null;
    }

    /// <summary>
    /// Substring search on code or description over cubication and then the master. Results keep
    /// source order and are cut to 15.
    /// </summary>
    public List<AutocompleteItem> SearchMaterials(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return new List<AutocompleteItem>();
        }

        var results = new List<AutocompleteItem>();
        // Search in Cubicacion
        var seenCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in session.Cubicacion)
        {
            // The code is recorded as seen before the text test. A code met once, even without a
            // match, is therefore skipped in every later row, including master rows whose
            // description would match.
            if (!string.IsNullOrWhiteSpace(c.Codigo) && seenCodes.Add(c.Codigo) &&
                (c.Codigo.Contains(query, StringComparison.OrdinalIgnoreCase) || (c.Descripcion ?? "").Contains(query, StringComparison.OrdinalIgnoreCase)))
            {
                results.Add(new AutocompleteItem { Codigo = c.Codigo, Descripcion = c.Descripcion ?? "", Unidad = c.Unidad ?? "UN" });
            }
        }

        // Search in Materiales Master
        foreach (var m in session.Materiales)
        {
            if (!string.IsNullOrWhiteSpace(m.Codigo) && seenCodes.Add(m.Codigo) &&
                (m.Codigo.Contains(query, StringComparison.OrdinalIgnoreCase) || (m.Descripcion ?? "").Contains(query, StringComparison.OrdinalIgnoreCase)))
            {
                results.Add(new AutocompleteItem { Codigo = m.Codigo, Descripcion = m.Descripcion ?? "", Unidad = m.Unidad ?? "UN" });
            }
        }

        return results.Take(15).ToList();
    }

    /// <summary>
    /// Searches only the fixed EPP list and returns at most 5 matches on code or description.
    /// </summary>
    public List<AutocompleteItem> SearchEpp(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return new List<AutocompleteItem>();
        }
        return EppCatalog.Where(e => e.Codigo.Contains(query, StringComparison.OrdinalIgnoreCase) || e.Descripcion.Contains(query, StringComparison.OrdinalIgnoreCase)).Take(5).ToList();
    }

    public void InvalidateMaterialCache() => _cachedSuggestions = null;

    /// <summary>
    /// Builds the autocomplete source once and reuses it until the cache is cleared. It takes the
    /// material control rows first, built from cubication, master and requests with 5m as the last
    /// argument, then master rows whose code has not been seen yet, with zero quantities.
    /// </summary>
    private List<SolicitudAutocompleteSuggestionVm> GetCachedSuggestions()
    {
        if (_cachedSuggestions is not null)
        {
            return _cachedSuggestions;
        }

        var results = new List<SolicitudAutocompleteSuggestionVm>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1. From MaterialControlService (Cubicacion + MaterialMaster + Solicitudes)
        var controlRows = materialControl.Build(session.Cubicacion, session.Materiales, session.Solicitudes, 5m);
        foreach (var row in controlRows)
        {
            // A row needs a code or a description. Rows with an empty code bypass the seen-set, so
            // several code-less rows can all appear.
            if ((!string.IsNullOrWhiteSpace(row.Codigo) || !string.IsNullOrWhiteSpace(row.Descripcion)))
            {
                var code = row.Codigo ?? "";
                if (string.IsNullOrEmpty(code) || seen.Add(code))
                {
                    results.Add(new SolicitudAutocompleteSuggestionVm
                    {
                        Codigo = code,
                        Descripcion = row.Descripcion ?? "",
                        Unidad = string.IsNullOrWhiteSpace(row.Unidad) ? "UN" : row.Unidad,
                        Categoria = row.Categoria ?? "",
                        CantidadCubicada = row.CantidadCubicada,
                        CantidadSolicitada = row.CantidadSolicitada
                    });
                }
            }
        }

        // 2. Extra Material Master rows not in MaterialControl
        foreach (var master in session.Materiales)
        {
            if ((!string.IsNullOrWhiteSpace(master.Codigo) || !string.IsNullOrWhiteSpace(master.Descripcion)))
            {
                var code = master.Codigo ?? "";
                if (string.IsNullOrEmpty(code) || seen.Add(code))
                {
                    results.Add(new SolicitudAutocompleteSuggestionVm
                    {
                        Codigo = code,
                        Descripcion = master.Descripcion ?? "",
                        Unidad = string.IsNullOrWhiteSpace(master.Unidad) ? "UN" : master.Unidad,
                        Categoria = master.Categoria ?? "",
                        CantidadCubicada = 0,
                        CantidadSolicitada = 0
                    });
                }
            }
        }

        _cachedSuggestions = results;
        return results;
    }

    /// <summary>
    /// Ranks the cached suggestions against the query and fills AutocompleteResults. Blank input
    /// clears the list and hides the popup.
    /// </summary>
    public void SearchMaterialsAutocomplete(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            AutocompleteResults.Clear();
            AutocompleteVisible = false;
            return;
        }

        var q = query.Trim();
        // Terms split on spaces and tabs are used only for the description checks. Code checks use
        // the whole trimmed query.
        var terms = q.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

        var suggestions = GetCachedSuggestions();

        var results = new List<(SolicitudAutocompleteSuggestionVm Item, int Score)>();
        for (var i = 0; i < suggestions.Count; i++)
        {
            var item = suggestions[i];
            var score = 0;

            // Code scoring takes only one branch: an exact match scores 1000, a prefix 500 and a
            // substring 250.
            if (!string.IsNullOrEmpty(item.Codigo))
            {
                if (string.Equals(item.Codigo, q, StringComparison.OrdinalIgnoreCase)) score += 1000;
                else if (item.Codigo.StartsWith(q, StringComparison.OrdinalIgnoreCase)) score += 500;
                else if (item.Codigo.Contains(q, StringComparison.OrdinalIgnoreCase)) score += 250;
            }

            // The description adds 300 if it starts with the whole query, else 150 if it contains
            // every term, else 50 if it contains any term. Query "pvc" against code "PVC-20" with
            // description "Codo PVC" scores 500 + 150 = 650.
            if (!string.IsNullOrEmpty(item.Descripcion))
            {
                if (item.Descripcion.StartsWith(q, StringComparison.OrdinalIgnoreCase))
                {
                    score += 300;
                }
                else if (terms.Length > 0 && terms.All(t => item.Descripcion.Contains(t, StringComparison.OrdinalIgnoreCase)))
                {
                    score += 150;
                }
                else if (terms.Length > 0 && terms.Any(t => item.Descripcion.Contains(t, StringComparison.OrdinalIgnoreCase)))
                {
                    score += 50;
                }
            }

            // Suggestions that score zero are dropped rather than listed last.
            if (score > 0)
            {
                results.Add((item, score));
            }
        }

        // On equal scores, items with CantidadDisponible above zero come first, and only the top
        // 25 are shown.
        var sorted = results
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.Item.CantidadDisponible > 0)
            .Select(x => x.Item)
            .Take(25)
            .ToList();

        // The same bound collection is cleared and refilled item by item, so the view keeps its
        // binding.
        AutocompleteResults.Clear();
        for (var i = 0; i < sorted.Count; i++)
        {
            AutocompleteResults.Add(sorted[i]);
        }
        // The popup opens only when at least one suggestion scored.
        AutocompleteVisible = AutocompleteResults.Count > 0;
    }

    /// <summary>
    /// Opens the picker over the material control rows and merges the chosen items into Materiales.
    /// It does nothing without a project or in read-only mode, and an empty source only shows a
    /// message.
    /// </summary>
    private void OpenMaterialPicker()
    {
        if (!HasProject || session.IsReadOnly) return;
        var items = BuildPickerItems();
        if (items.Count == 0)
        {
            WpfDialogService.Info("Sin Materiales Cubicados", "El proyecto no contiene recursos cubicados en las partidas o banco de materiales.");
            return;
        }
        var dialog = new SolicitudMaterialPickerDialog(items);
        // The main window becomes the owner when it exists, so the dialog sits over it.
        if (Application.Current?.MainWindow is not null)
            dialog.Owner = Application.Current.MainWindow;

        if (dialog.ShowDialog() == true && dialog.SelectedItems.Count > 0)
        {
            foreach (var sel in dialog.SelectedItems)
            {
                // A chosen code already in the draft, matched ignoring case, gets more quantity
                // instead of a new row. The amount added is CantidadDisponible when positive, else
                // 1: an existing 4 with 6 available becomes 10, and with 0 available it becomes 5.
                var existing = Materiales.FirstOrDefault(m => string.Equals(m.Codigo, sel.Codigo, StringComparison.OrdinalIgnoreCase));
                if (existing is not null)
                {
                    existing.Cantidad += (sel.CantidadDisponible > 0 ? sel.CantidadDisponible : 1m);
                }
                else
                {
                    var row = new SolicitudItemRow
                    {
                        Tipo = "Material",
                        Codigo = sel.Codigo,
                        Descripcion = sel.Descripcion,
                        Unidad = sel.Unidad,
                        Cantidad = sel.CantidadDisponible > 0 ? sel.CantidadDisponible : 1m,
                        SolicitudCodigo = CodigoSolicitud,
                        Fecha = RequestDate,
                        SolicitadoPor = RequestedBy,
                        Estado = "Borrador"
                    };
                    Materiales.Add(new SolicitudItemRowVm(this, row));
                }
            }
            // One save covers all selections. The message counts every selection, including those
            // merged into existing rows.
            SaveToSession();
            WpfDialogService.Info("Materiales Agregados", $"Se han agregado {dialog.SelectedItems.Count} material(es) a la solicitud desde la cubicación.");
        }
    }

    /// <summary>
    /// Material control rows sorted by code become picker items carrying the cubicated and
    /// requested quantities, using the same 5m argument as GetCachedSuggestions.
    /// </summary>
    private List<MaterialPickerItem> BuildPickerItems()
    {
        var controlRows = materialControl.Build(
            session.Cubicacion, session.Materiales, session.Solicitudes,
            5m);

        return controlRows
            .OrderBy(r => r.Codigo)
            .Select(r => new MaterialPickerItem
            {
                Codigo = r.Codigo,
                Descripcion = r.Descripcion,
                Unidad = r.Unidad,
                Categoria = r.Categoria,
                CantidadCubicada = r.CantidadCubicada,
                CantidadSolicitada = r.CantidadSolicitada
            })
            .ToList();
    }

    /// <summary>
    /// Saves first, then writes the PDF into a fixed subfolder of the temp directory. The file name
    /// uses the project name with spaces turned to underscores, or "Proyecto" when the name is
    /// blank, plus a timestamp.
    /// </summary>
    private void ExportPdf()
    {
        SaveToSession();
        try
        {
            var folder = Path.Combine(Path.GetTempPath(), "QubiCost");
            Directory.CreateDirectory(folder);
            var safeName = string.IsNullOrWhiteSpace(WorkName) ? "Proyecto" : WorkName.Replace(" ", "_");
            var path = Path.Combine(folder, $"Solicitud_Materiales_{safeName}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
            SolicitudesPdfExporter.Export(path, CodigoSolicitud, WorkName, RequestedBy, RequestDate, Materiales.ToList(), Epps.ToList());
            var dialog = new SolicitudPdfPreviewDialog(path);
            if (Application.Current?.MainWindow is not null)
                dialog.Owner = Application.Current.MainWindow;

            // Only a preview closed with a true result consumes the folio; closing it any other
            // way keeps the current code.
            if (dialog.ShowDialog() == true)
                ConsumirFolio();
        }
        catch (Exception ex)
        {
            // Failures in export or preview are turned into a user message instead of propagating.
            WpfDialogService.Error("Error de Vista Previa", OperationFailureMessages.ToUserMessage(ex));
        }
    }

    // Consumir folio al confirmar desde la vista previa: el borrador sigue con el folio nuevo y
    // la solicitud exportada queda en el historial con el suyo.
    private void ConsumirFolio()
    {
        // With correlative 3, it becomes 4 and CodigoSolicitud turns from "SM 3" into "SM 4". The
        // draft rows are retagged to SM 4, and the save keeps every row not tagged SM 4 and
        // appends the retagged draft.
        session.ProjectInfo.SolicitudCorrelativo++;
        session.MarkDirty(ProjectDirtyScope.ProjectInfo);
        // CodigoSolicitud is computed, so its change notification has to be raised by hand.
        OnPropertyChanged(nameof(CodigoSolicitud));
        foreach (var r in Materiales.Concat(Epps)) r.SolicitudCodigo = CodigoSolicitud;
        SaveToSession();
    }

    /// <summary>
    /// Like ExportPdf, except that the preview dialog receives the draft lists and header values
    /// and produces the workbook itself. A true result consumes the folio.
    /// </summary>
    private void ExportExcel()
    {
        SaveToSession();
        try
        {
            var dialog = new SolicitudExcelPreviewDialog(CodigoSolicitud, WorkName, RequestedBy, Materiales.ToList(), Epps.ToList());
            if (Application.Current?.MainWindow is not null)
                dialog.Owner = Application.Current.MainWindow;

            if (dialog.ShowDialog() == true)
                ConsumirFolio();
        }
        catch (Exception ex)
        {
            WpfDialogService.Error("Error de Vista Previa", OperationFailureMessages.ToUserMessage(ex));
        }
    }

    /// <summary>
    /// Saves first, asks for a target file and writes the draft as an indented JSON packet marked
    /// "Pendiente", together with its signature.
    /// </summary>
    private void ExportPacket()
    {
        SaveToSession();
        var sfd = new SaveFileDialog
        {
            Title = "Exportar Paquete de Solicitud",
            Filter = "Paquete de Solicitud (*.qcreq)|*.qcreq",
            FileName = $"Pedido_{WorkName.Replace(" ", "_")}_{DateTime.Now:yyyyMMdd_HHmmss}.qcreq"
        };

        if (sfd.ShowDialog() == true)
        {
            // A locked target is reported before any write is attempted, and nothing is written.
            if (OperationFailureMessages.IsFileLocked(sfd.FileName))
            {
                WpfDialogService.Error("Archivo en uso", "No se pudo guardar el archivo porque está abierto en otra aplicación (por ejemplo Excel o Adobe Reader) o bloqueado por sincronización en la nube.\n\nQué hacer ahora: Cierra el archivo en la otra aplicación y vuelve a intentar.");
                return;
            }

            try
            {
                // Items are read from session.Solicitudes by draft code after the save above, so
                // the packet holds the session rows rather than the view models.
                var packet = new SolicitudPacket
                {
                    Correlativo = CodigoSolicitud,
                    Obra = WorkName,
                    SolicitadoPor = RequestedBy,
                    Fecha = RequestDate,
                    Estado = "Pendiente",
                    Items = session.Solicitudes.Where(s => string.Equals(s.SolicitudCodigo, CodigoSolicitud, StringComparison.OrdinalIgnoreCase)).ToList()
                };
                // The signature is computed after every other field is set and before serializing.
                // It covers Correlativo, Obra, SolicitadoPor, Fecha and each item's code, quantity
                // and type, but not Estado or the other item fields.
                packet.SignatureHash = ComputeSignature(packet);

                var json = System.Text.Json.JsonSerializer.Serialize(packet, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(sfd.FileName, json);

                WpfDialogService.Info("Exportar Paquete", "Paquete de solicitud (.qcreq) exportado con éxito para envío.");
            }
            catch (Exception ex)
            {
                WpfDialogService.Error("Error al exportar", OperationFailureMessages.ToUserMessage(ex));
            }
        }
    }

    /// <summary>
    /// Imports a .qcreq packet or an .xlsx workbook into the draft, replacing its rows. It returns
    /// false for a blank or missing path, an unknown extension, a declined signature prompt or any
    /// caught error, and shows the error to the user.
    /// </summary>
    public bool LoadPacketFile(string? filePath, bool showSuccessMessage = true)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return false;

        try
        {
            // Lowercasing makes the extension test case-insensitive, so ".QCREQ" is accepted.
            var extension = Path.GetExtension(filePath).ToLowerInvariant();

            if (extension == ".qcreq")
            {
                var json = File.ReadAllText(filePath);
                var packet = System.Text.Json.JsonSerializer.Deserialize<SolicitudPacket>(json);
                if (packet is null) throw new Exception("El paquete está vacío o corrupto.");

                // The signature is recomputed from the packet's own fields. A mismatch only warns;
                // the user may go on, and the prompt defaults to No.
                var currentSig = ComputeSignature(packet);
                if (packet.SignatureHash != currentSig)
                {
                    if (!WpfDialogService.Confirm("Firma de Integridad Inválida", "ADVERTENCIA DE SEGURIDAD: El hash de integridad de este archivo de solicitud no coincide. Esto indica que el archivo pudo haber sido modificado o editado manualmente fuera de Qubi Cost. \n\n¿Desea importar la solicitud de todas formas?", defaultNo: true))
                        return false;
                }

                // Header values go through the backing fields with manual notification. Unlike
                // typing, they do not write ProjectInfo or mark it dirty.
                workName = packet.Obra; OnPropertyChanged(nameof(WorkName));
                requestedBy = packet.SolicitadoPor; OnPropertyChanged(nameof(RequestedBy));
                RequestDate = packet.Fecha;
                // A blank Estado keeps the current status label.
                if (!string.IsNullOrWhiteSpace(packet.Estado)) StatusLabel = packet.Estado;
                Materiales.Clear();
                Epps.Clear();
                if (packet.Items is not null)
                {
                    foreach (var it in packet.Items)
                    {
                        // Every item is retagged with this project's current draft code. A missing
                        // date or requester is filled from the packet header, and Estado is kept
                        // as imported.
                        it.SolicitudCodigo = CodigoSolicitud;
                        if (string.IsNullOrWhiteSpace(it.Fecha)) it.Fecha = packet.Fecha;
                        if (string.IsNullOrWhiteSpace(it.SolicitadoPor)) it.SolicitadoPor = packet.SolicitadoPor;

                        if (it.Tipo == "Material") Materiales.Add(new SolicitudItemRowVm(this, it));
                        else Epps.Add(new SolicitudItemRowVm(this, it));
                    }
                }
                // One save writes the imported rows into the session and rebuilds the history.
                SaveToSession();
                if (showSuccessMessage) WpfDialogService.Info("Importación Exitosa", $"Se cargó la solicitud del proyecto '{packet.Obra}' enviada por '{packet.SolicitadoPor}'.");
                return true;
            }
            else if (extension == ".xlsx")
            {
                // The workbook must follow a fixed layout. The first sheet whose name contains
                // "Materiales" holds the project name in E2 and the requester in B3. Item rows
                // start at row 6 with code, description, unit, quantity, link and notes in columns
                // A to F.
                using var workbook = new XLWorkbook(filePath);
                var wsMaterials = workbook.Worksheets.FirstOrDefault(w => w.Name.Contains("Materiales"));
                var materialsList = new List<SolicitudItemRow>();
                if (wsMaterials is not null)
                {
                    // The header fields are updated here, before any rows are checked, so they
                    // stay changed even if the import later fails for lack of rows.
                    var projNombre = wsMaterials.Cell(2, 5).Value.ToString();
                    var solNombre = wsMaterials.Cell(3, 2).Value.ToString();
                    if (!string.IsNullOrWhiteSpace(projNombre)) { workName = projNombre; OnPropertyChanged(nameof(WorkName)); }
                    if (!string.IsNullOrWhiteSpace(solNombre)) { requestedBy = solNombre; OnPropertyChanged(nameof(RequestedBy)); }

                    // With no used rows the last row defaults to 5, and the loop does not run.
                    var lastRow = wsMaterials.LastRowUsed()?.RowNumber() ?? 5;
                    for (var r = 6; r <= lastRow; r++)
                    {
                        var desc = wsMaterials.Cell(r, 2).Value.ToString();
                        // Rows with a blank description are skipped, whatever the other columns
                        // hold.
                        if (!string.IsNullOrWhiteSpace(desc))
                        {
                            // The quantity falls back to 1 when the cell text does not parse as a
                            // decimal under the current culture. Estado is not set for these rows.
                            materialsList.Add(new SolicitudItemRow
                            {
                                Tipo = "Material",
                                Codigo = wsMaterials.Cell(r, 1).Value.ToString(),
                                Descripcion = desc,
                                Unidad = wsMaterials.Cell(r, 3).Value.ToString(),
                                Cantidad = decimal.TryParse(wsMaterials.Cell(r, 4).Value.ToString(), out var qty) ? qty : 1m,
                                Link = wsMaterials.Cell(r, 5).Value.ToString(),
                                Observaciones = wsMaterials.Cell(r, 6).Value.ToString(),
                                SolicitudCodigo = CodigoSolicitud,
                                Fecha = RequestDate,
                                SolicitadoPor = RequestedBy
                            });
                        }
                    }
                }

                // The EPP sheet is the first whose name contains "EPP". Only its item rows are
                // read, with the same columns and start row; no header cells are read from it.
                var wsEpps = workbook.Worksheets.FirstOrDefault(w => w.Name.Contains("EPP"));
                var eppsList = new List<SolicitudItemRow>();
                if (wsEpps is not null)
                {
                    var lastRow = wsEpps.LastRowUsed()?.RowNumber() ?? 5;
                    for (var r = 6; r <= lastRow; r++)
                    {
                        var desc = wsEpps.Cell(r, 2).Value.ToString();
                        if (!string.IsNullOrWhiteSpace(desc))
                        {
                            eppsList.Add(new SolicitudItemRow
                            {
                                Tipo = "EPP",
                                Codigo = wsEpps.Cell(r, 1).Value.ToString(),
                                Descripcion = desc,
                                Unidad = wsEpps.Cell(r, 3).Value.ToString(),
                                Cantidad = decimal.TryParse(wsEpps.Cell(r, 4).Value.ToString(), out var qty) ? qty : 1m,
                                Link = wsEpps.Cell(r, 5).Value.ToString(),
                                Observaciones = wsEpps.Cell(r, 6).Value.ToString(),
                                SolicitudCodigo = CodigoSolicitud,
                                Fecha = RequestDate,
                                SolicitadoPor = RequestedBy
                            });
                        }
                    }
                }

                // The draft is replaced only when at least one row was read. Otherwise the
                // exception below lands in the catch and the existing rows stay as they were.
                if (materialsList.Count > 0 || eppsList.Count > 0)
                {
                    Materiales.Clear();
                    Epps.Clear();
                    foreach (var m in materialsList) Materiales.Add(new SolicitudItemRowVm(this, m));
                    foreach (var e in eppsList) Epps.Add(new SolicitudItemRowVm(this, e));
                    SaveToSession();
                    if (showSuccessMessage) WpfDialogService.Info("Importación Exitosa", $"Se cargaron {materialsList.Count} materiales y {eppsList.Count} EPPs desde el archivo.");
                    return true;
                }
                else
                {
                    throw new Exception("No se encontraron filas válidas para importar en el archivo.");
                }
            }
            return false;
        }
        catch (Exception ex)
        {
            // Unlike the export paths, this shows the raw exception message.
            WpfDialogService.Error("Error de Importación", "No se pudo importar el archivo: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Lets the user pick a packet or workbook and imports it with a success message. Returns early
    /// in read-only mode, and cancelling the dialog changes nothing.
    /// </summary>
    private void ImportPacket()
    {
        if (session.IsReadOnly) return;
        var ofd = new OpenFileDialog
        {
            Title = "Importar Solicitud de Pedido",
            Filter = "Archivos de Solicitud (*.qcreq;*.xlsx)|*.qcreq;*.xlsx|Paquete de Solicitud (*.qcreq)|*.qcreq|Libro de Excel (*.xlsx)|*.xlsx"
        };

        if (ofd.ShowDialog() == true)
        {
            LoadPacketFile(ofd.FileName, true);
        }
    }

    /// <summary>
    /// Only the status text changes; no row or session data is touched.
    /// </summary>
    private void SendSolicitud()
    {
        if (!HasProject || session.IsReadOnly) return;
        StatusLabel = "Enviado";
        WpfDialogService.Info("Solicitudes", "La solicitud quedó marcada como Enviado (estado de sesión).");
    }

    /// <summary>
    /// Approves the draft in two saves. The first stores the rows as "Aprobado" under the current
    /// code; the correlative then advances, and the second save runs with an empty draft.
    /// </summary>
    private void ApproveSolicitud()
    {
        if (session.IsReadOnly) return;

        try
        {
            // The code is captured before the correlative changes, so the rows and the message use
            // the approved code.
            var approvedCodigo = CodigoSolicitud;

            // Aprobar ítems del borrador actual
            foreach (var m in Materiales)
            {
                // Every row is stamped with the current code, date and requester before being
                // marked approved.
                m.SolicitudCodigo = approvedCodigo;
                m.Fecha = RequestDate;
                m.SolicitadoPor = RequestedBy;
                m.Estado = "Aprobado";
            }
            foreach (var e in Epps)
            {
                e.SolicitudCodigo = approvedCodigo;
                e.Fecha = RequestDate;
                e.SolicitadoPor = RequestedBy;
                e.Estado = "Aprobado";
            }

            // Guardar para conservar los ítems aprobados en el historial del proyecto
            SaveToSession();

            // Consumir folio al aprobar
            session.ProjectInfo.SolicitudCorrelativo++;
            // The correlative is raised only after the first save, so the approved rows keep the
            // old code.
            session.MarkDirty(ProjectDirtyScope.ProjectInfo);
            OnPropertyChanged(nameof(CodigoSolicitud));

            // Limpiar el borrador actual para la nueva solicitud (los ítems aprobados se conservan intactos en session.Solicitudes)
            Materiales.Clear();
            Epps.Clear();
            // With empty collections and the new code, this save keeps every row of the approved
            // code and writes no draft rows. Approving SM 2 with 3 rows leaves those 3 rows as SM
            // 2 and an empty SM 3 draft.
            SaveToSession();

            // The status returns to "Borrador" for the new draft.
            StatusLabel = "Borrador";
            WpfDialogService.Info("Solicitud Aprobada", $"La solicitud '{approvedCodigo}' ha sido aprobada oficialmente y archivada en el Historial de Solicitudes.\n\nSe ha iniciado el nuevo borrador: {CodigoSolicitud}.");
        }
        catch (Exception ex)
        {
            WpfDialogService.Error("Error", "No se pudo aprobar la solicitud: " + ex.Message);
        }
    }

    /// <summary>
    /// Copies a history entry's items into the current draft as new "Borrador" rows with the
    /// current code, date and requester. They are appended without merging duplicates, and Tipo
    /// routing follows Reload.
    /// </summary>
    private void ReutilizarSolicitud(HistorialSolicitudVm? hist)
    {
        if (hist is null || session.IsReadOnly) return;

        // Here the confirmation defaults to Yes.
        if (!WpfDialogService.Confirm("Reutilizar Solicitud",
            $"¿Desea cargar los {hist.ItemsCount} ítems de la solicitud '{hist.Codigo}' en el borrador actual ({CodigoSolicitud})?\n\nLos ítems se agregarán al listado de materiales y EPP listos para ajustar.",
            defaultNo: false))
            return;

        foreach (var i in hist.Items)
        {
            var row = new SolicitudItemRow
            {
                Tipo = i.Tipo,
                Codigo = i.Codigo,
                Descripcion = i.Descripcion,
                Unidad = i.Unidad,
                Cantidad = i.Cantidad,
                Link = i.Link,
                Observaciones = i.Observaciones,
                SolicitudCodigo = CodigoSolicitud,
                Fecha = RequestDate,
                SolicitadoPor = RequestedBy,
                Estado = "Borrador"
            };
            if (i.Tipo == "Material")
                Materiales.Add(new SolicitudItemRowVm(this, row));
            else
                Epps.Add(new SolicitudItemRowVm(this, row));
        }
        SaveToSession();
        // Switches to the first tab, which also hides the autocomplete list through the
        // SelectedTabIndex setter.
        SelectedTabIndex = 0;
        WpfDialogService.Info("Ítems Cargados", $"Se cargaron los materiales de '{hist.Codigo}' en el borrador actual.");
    }

    /// <summary>
    /// Exports a history entry with its own code, requester and date but the current WorkName. No
    /// folio is consumed, whatever the preview returns.
    /// </summary>
    private void ExportarHistorialPdf(HistorialSolicitudVm? hist)
    {
        if (hist is null) return;
        try
        {
            var folder = Path.Combine(Path.GetTempPath(), "QubiCost");
            Directory.CreateDirectory(folder);
            var safeName = string.IsNullOrWhiteSpace(WorkName) ? "Proyecto" : WorkName.Replace(" ", "_");
            var path = Path.Combine(folder, $"Solicitud_{hist.Codigo.Replace(" ", "_")}_{safeName}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");

            var materiales = hist.Items.Where(x => x.Tipo == "Material").ToList();
            // Any item not typed "Material" goes into the EPP list, matching the routing used for
            // the draft.
            var epps = hist.Items.Where(x => x.Tipo != "Material").ToList();

            SolicitudesPdfExporter.Export(path, hist.Codigo, WorkName, hist.SolicitadoPor, hist.Fecha, materiales, epps);
            var dialog = new SolicitudPdfPreviewDialog(path);
            if (Application.Current?.MainWindow is not null)
                dialog.Owner = Application.Current.MainWindow;
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            WpfDialogService.Error("Error de Vista Previa", OperationFailureMessages.ToUserMessage(ex));
        }
    }

    /// <summary>
    /// Same split as ExportarHistorialPdf, handed to the Excel preview. It never consumes a folio.
    /// </summary>
    private void ExportarHistorialExcel(HistorialSolicitudVm? hist)
    {
        if (hist is null) return;
        try
        {
            var materiales = hist.Items.Where(x => x.Tipo == "Material").ToList();
            var epps = hist.Items.Where(x => x.Tipo != "Material").ToList();
            var dialog = new SolicitudExcelPreviewDialog(hist.Codigo, WorkName, hist.SolicitadoPor, materiales, epps);
            if (Application.Current?.MainWindow is not null)
                dialog.Owner = Application.Current.MainWindow;
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            WpfDialogService.Error("Error de Vista Previa", OperationFailureMessages.ToUserMessage(ex));
        }
    }

    /// <summary>
    /// Produces a Base64 HMAC-SHA256 over a pipe-joined string of the packet fields, with the items
    /// as code:quantity:type joined by commas. Item order therefore matters.
    /// </summary>
    private string ComputeSignature(SolicitudPacket packet)
    {
        var itemsList = new List<string>();
        if (packet.Items is not null)
        {
            foreach (var it in packet.Items)
            {
                // The quantity is formatted by interpolation under the current culture, so 2.5 may
                // appear as "2,5", and the signature depends on that text.
                itemsList.Add($"{it.Codigo}:{it.Cantidad}:{it.Tipo}");
            }
        }
        var itemsString = string.Join(",", itemsList);
        // The sending project's name and user travel in the packet as Obra and SolicitadoPor, so
        // the importing project checks the signature with the sender's values, not its own.
        var projectName = packet.Obra ?? "QCE_PROJECT";
        // A null SolicitadoPor is replaced only in this second copy; the direct field in the raw
        // string stays empty.
        var userName = packet.SolicitadoPor ?? "USER";
        // Obra and SolicitadoPor appear twice in the raw string, once directly and once through
        // the fallback values.
        var rawString = $"{packet.Correlativo}|{packet.Obra}|{packet.SolicitadoPor}|{packet.Fecha}|{itemsString}|{projectName}|{userName}";
        // The HMAC key is the SHA-256 of a text built from the project name and the database
        // schema version. A different schema version therefore gives a different key and a
        // different signature.
        var appKey = System.Text.Encoding.UTF8.GetBytes($"QCE_SIGN_{projectName}_{ProductVersionInfo.DatabaseSchemaVersion}");
        using var sha = System.Security.Cryptography.SHA256.Create();
        var keyHash = sha.ComputeHash(appKey);
        using var hmac = new System.Security.Cryptography.HMACSHA256(keyHash);
        var rawBytes = System.Text.Encoding.UTF8.GetBytes(rawString);
        var sigBytes = hmac.ComputeHash(rawBytes);
        return Convert.ToBase64String(sigBytes);
    }

    /// <summary>
    /// Blank input is ignored. A launcher failure is shown with its error text, or a default
    /// message when none is given.
    /// </summary>
    private void OpenLink(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;

        if (!SafeProcessLauncher.TryOpenUrl(url, out var error))
        {
            WpfDialogService.Error("Error al abrir enlace", error ?? "No se pudo abrir el enlace.");
        }
    }
}
