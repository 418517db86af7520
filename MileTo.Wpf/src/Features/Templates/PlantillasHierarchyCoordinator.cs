/*
 * Holds the row selection of the resource grid for the selected parametric set, applies
 * master/slave changes to it, and rebuilds the derived views: role counts, a master→slave tree and
 * a quantity preview. The owning view model supplies everything through delegates and a shared row
 * collection: whether editing is allowed, which set is selected, how to mark changes dirty, how to
 * refresh KPIs and how to post status text. Selection arrives through SetSelectedRecursos. Each
 * bulk action (mark as master, link to master, release, delete) checks PuedeEditarSeleccion, edits
 * the row view models and reports a count in the status message. It then recomputes the master
 * options and the enabled state of the commands. RefreshMaestroOptions is the full refresh that
 * rebuilds counts, tree and preview after structural changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Templates;

/// <summary>
/// Coordinador jerárquico de partidas paramétricas.
/// Contiene la selección multi, la asignación de maestros, los conteos por rol, la vista jerárquica,
/// el preview y la lógica de selección del combo de maestro.
/// </summary>
public sealed class PlantillasHierarchyCoordinator : ObservableObject
{
    /// <summary>
    /// Read on every check rather than cached, so a change in read-only state is seen the next time
    /// the commands are re-evaluated.
    /// </summary>
    private readonly Func<bool> canEdit;
    /// <summary>
    /// Queried each time it is needed; its Source.Recursos is the model list that master options,
    /// deletion and the preview work on.
    /// </summary>
    private readonly Func<ConjuntoItemVm?> getSelectedConjunto;
    /// <summary>
    /// The same collection instance that the owning view model displays; the coordinator removes
    /// rows from it on delete and walks it for the counts and the tree.
    /// </summary>
    private readonly ObservableCollection<ConjuntoRecursoVm> conjuntoRecursos;
    private readonly BudgetProjectSession? session;
    private readonly ConjuntoElectricoService conjuntoSvc;
    private readonly Action markConjuntosDirty;
    private readonly Action updateKpis;
    /// <summary>
    /// Receives the one-line outcome of each bulk action, for example "2 fila(s) marcada(s) como
    /// maestro.".
    /// </summary>
    private readonly Action<string> setStatusMessage;
    /// <summary>
    /// Optional; gets every property name raised through Notify so the owner can re-raise it on its
    /// own forwarding properties, which use the same names.
    /// </summary>
    private readonly Action<string>? onVmPropertyChanged;

    /// <summary>
    /// The setter always leaves this null; it exists only so the combo binding has a value to read.
    /// </summary>
    private MaestroOptionVm? maestroDestinoSeleccion;
    /// <summary>
    /// Cached by UpdateRoleCounts so the getters stay cheap for bindings; the counts stay stale
    /// until that method runs again.
    /// </summary>
    private int conteoMaestros;
    private int conteoEsclavos;
    private int conteoOperaciones;

    public ObservableCollection<JerarquiaNodoVm> Jerarquia { get; } = new();

    public ObservableCollection<PreviewFilaVm> PreviewFilas { get; } = new();

    /// <summary>
    /// Replaced, never mutated, on each refresh, so a single property notification updates the
    /// combo.
    /// </summary>
    public IReadOnlyList<MaestroOptionVm> MaestrosParaSeleccion { get; private set; } = Array.Empty<MaestroOptionVm>();

    public PlantillasHierarchyCoordinator(
        Func<bool> canEdit,
        Func<ConjuntoItemVm?> getSelectedConjunto,
        ObservableCollection<ConjuntoRecursoVm> conjuntoRecursos,
        BudgetProjectSession? session,
        ConjuntoElectricoService conjuntoSvc,
        Action markConjuntosDirty,
        Action updateKpis,
        Action<string> setStatusMessage,
        Action<string>? onVmPropertyChanged = null)
    {
        // Every dependency except the property-change callback is required; a null argument throws
        // at construction.
        this.canEdit = canEdit ?? throw new ArgumentNullException(nameof(canEdit));
        this.getSelectedConjunto = getSelectedConjunto ?? throw new ArgumentNullException(nameof(getSelectedConjunto));
        this.conjuntoRecursos = conjuntoRecursos ?? throw new ArgumentNullException(nameof(conjuntoRecursos));
        this.session = session ?? throw new ArgumentNullException(nameof(session));
        this.conjuntoSvc = conjuntoSvc ?? throw new ArgumentNullException(nameof(conjuntoSvc));
        this.markConjuntosDirty = markConjuntosDirty ?? throw new ArgumentNullException(nameof(markConjuntosDirty));
        this.updateKpis = updateKpis ?? throw new ArgumentNullException(nameof(updateKpis));
        this.setStatusMessage = setStatusMessage ?? throw new ArgumentNullException(nameof(setStatusMessage));
        this.onVmPropertyChanged = onVmPropertyChanged;

        // All selection commands share PuedeEditarSeleccion as their guard; the assign command
        // also needs a non-blank master id as its parameter.
        MarcarMaestrosSeleccionCommand = new RelayCommand(MarcarMaestrosSeleccion, PuedeEditarSeleccion);
        AsignarMaestroSeleccionCommand = new RelayCommand<string>(AsignarMaestroSeleccion, id => PuedeEditarSeleccion() && !string.IsNullOrWhiteSpace(id));
        LiberarSeleccionCommand = new RelayCommand(LiberarSeleccion, PuedeEditarSeleccion);
        EliminarSeleccionCommand = new RelayCommand(EliminarSeleccion, PuedeEditarSeleccion);
    }

    /// <summary>
    /// Row view models in selection order, with no duplicates and no nulls; only
    /// SetSelectedRecursos clears and refills it.
    /// </summary>
    private readonly List<ConjuntoRecursoVm> selectedRecursos = new();

    #region Selección

    public int SelectedRecursosCount => selectedRecursos.Count;

    public bool HasSelectedRecursos => selectedRecursos.Count > 0;

    public string SelectedRecursosLabel => $"{selectedRecursos.Count} fila(s) seleccionada(s)";

    public MaestroOptionVm? MaestroDestinoSeleccion
    {
        get => maestroDestinoSeleccion;
        set
        {
            // Siempre limpia el estado del combo para permitir elegir la misma opción siguiente
            // vez (p. ej. el mismo maestro en otra fila, sin cambiar de conjunto).
            maestroDestinoSeleccion = null;

            Notify(nameof(MaestroDestinoSeleccion));

            // A null option or one with a blank id only resets the combo; a real option runs the
            // same assignment as the command, after the combo has already been cleared.
            if (value is not null && !string.IsNullOrWhiteSpace(value.Id))
            {
                AsignarMaestroSeleccion(value.Id);
            }
        }
    }

    /// <summary>
    /// Replaces the whole selection rather than merging, and null clears it. Duplicates are dropped
    /// via Contains, so [A, A, null, B] leaves [A, B]. The count properties, master options and
    /// command states are refreshed afterwards because all of them depend on the selection.
    /// </summary>
    public void SetSelectedRecursos(IEnumerable<ConjuntoRecursoVm>? seleccion)
    {
        selectedRecursos.Clear();
        if (seleccion is not null)
        {
            foreach (ConjuntoRecursoVm? vm in seleccion)
            {
                if (vm is null)
                {
                    continue;
                }

                if (!selectedRecursos.Contains(vm))
                {
                    selectedRecursos.Add(vm);
                }
            }
        }

        Notify(nameof(SelectedRecursosCount));
        Notify(nameof(HasSelectedRecursos));
        Notify(nameof(SelectedRecursosLabel));
        RefreshMaestrosParaSeleccion();
        RaiseSelectionCommands();
    }

    #endregion

    #region Conteos y comandos de selección

    public int ConteoMaestros => conteoMaestros;

    public int ConteoEsclavos => conteoEsclavos;

    public int ConteoOperaciones => conteoOperaciones;

    public RelayCommand MarcarMaestrosSeleccionCommand { get; }

    public RelayCommand<string> AsignarMaestroSeleccionCommand { get; }

    public RelayCommand LiberarSeleccionCommand { get; }

    public RelayCommand EliminarSeleccionCommand { get; }

    /// <summary>
    /// All three conditions must hold: editing is allowed, a set is selected and at least one row
    /// is selected.
    /// </summary>
    public bool PuedeEditarSeleccion() =>
        canEdit() && getSelectedConjunto() is not null && selectedRecursos.Count > 0;

    /// <summary>
    /// The commands do not watch the selection themselves, so every path that changes the selection
    /// or the editing state must call this.
    /// </summary>
    public void RaiseSelectionCommands()
    {
        MarcarMaestrosSeleccionCommand.RaiseCanExecuteChanged();
        AsignarMaestroSeleccionCommand.RaiseCanExecuteChanged();
        LiberarSeleccionCommand.RaiseCanExecuteChanged();
        EliminarSeleccionCommand.RaiseCanExecuteChanged();
    }

    #endregion

    #region Maestros disponibles y estructura

    /// <summary>
    /// Recalcula las opciones de maestro disponibles para la selección actual.
    /// </summary>
    public void RefreshMaestrosParaSeleccion()
    {
        // An empty selfId excludes no row, because GetMaestroOptions already skips rows with a
        // blank Id.
        MaestrosParaSeleccion = GetMaestroOptions(string.Empty);
        Notify(nameof(MaestrosParaSeleccion));
    }

    /// <summary>
    /// Runs after any structural change. Each row view model is told first so its own derived
    /// values update; then counts, tree, preview and combo options are rebuilt from the current
    /// rows.
    /// </summary>
    public void RefreshMaestroOptions()
    {
        foreach (ConjuntoRecursoVm r in conjuntoRecursos)
        {
            r.NotifyStructureChanged();
        }

        UpdateRoleCounts();
        RebuildJerarquia();
        RebuildPreview();
        RefreshMaestrosParaSeleccion();
        RaiseSelectionCommands();
    }

    /// <summary>
    /// Builds master candidates from the model rows of the selected set, not from the visible view
    /// models. A row qualifies only when its Id is non-blank and differs from selfId (ignoring
    /// case), when it is not itself linked to a master, and when it is not labour, subcontract or
    /// expense. With no set selected the list is empty.
    /// </summary>
    public IReadOnlyList<MaestroOptionVm> GetMaestroOptions(string selfId)
    {
        var rows = getSelectedConjunto()?.Source.Recursos;
        if (rows is null)
        {
            return Array.Empty<MaestroOptionVm>();
        }

        var list = new List<MaestroOptionVm>();
        foreach (var r in rows)
        {
            if (string.IsNullOrWhiteSpace(r.Id) ||
                string.Equals(r.Id, selfId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(r.MaestroId))
            {
                continue; // esclavos no pueden ser maestro
            }

            if (r.Tipo is ApuTipoRecurso.ManoObra or ApuTipoRecurso.Subcontrato or ApuTipoRecurso.Gasto)
            {
                continue;
            }

            list.Add(new MaestroOptionVm(r.Id, LabelOpcionRecurso(r)));
        }

        return list;
    }

    /// <summary>
    /// Example: code " T-1 " with description "Tablero" gives "T-1 — Tablero"; a code alone gives
    /// "T-1"; with neither, the label is "(sin código)".
    /// </summary>
    private static string LabelOpcionRecurso(ConjuntoRecursoRow r)
    {
        var code = (r.Codigo ?? string.Empty).Trim();
        var desc = (r.Descripcion ?? string.Empty).Trim();

        if (code.Length > 0 && desc.Length > 0)
        {
            return $"{code} — {desc}";
        }

        if (code.Length > 0)
        {
            return code;
        }

        return desc.Length > 0 ? desc : "(sin código)";
    }

    #endregion

    #region Asignación

    /// <summary>
    /// Clearing both the formula and the master link turns each selected row into a master. Only
    /// rows that were a slave or an operation before count as promoted, so re-marking rows that are
    /// already masters reports that nothing changed.
    /// </summary>
    public void MarcarMaestrosSeleccion()
    {
        if (!PuedeEditarSeleccion())
        {
            return;
        }

        int promovidos = 0;
        foreach (ConjuntoRecursoVm vm in selectedRecursos.ToList())
        {
            bool eraLinkado = vm.EsEsclavo || vm.EsOperacion;
            vm.Operacion = string.Empty;
            vm.MaestroId = string.Empty;
            if (eraLinkado)
            {
                promovidos++;
            }
        }

        setStatusMessage(promovidos > 0 ? $"{promovidos} fila(s) marcada(s) como maestro." : "Las filas seleccionadas ya eran maestros.");
        RefreshMaestrosParaSeleccion();
        RaiseSelectionCommands();
    }

    /// <summary>
    /// For each selected row, the master itself is skipped, as is any row whose own
    /// MaestrosDisponibles no longer lists that id. Otherwise the formula is cleared and MaestroId
    /// is set. The row counts as linked only if it reports EsEsclavo afterwards; otherwise it
    /// counts as skipped. Example: selecting master M plus rows A and B, with M offered to both,
    /// gives "2 fila(s) vinculada(s) a «…» · 1 omitida(s).".
    /// </summary>
    public void AsignarMaestroSeleccion(string maestroId)
    {
        if (!PuedeEditarSeleccion() || string.IsNullOrWhiteSpace(maestroId))
        {
            return;
        }

        // The label comes from the current combo options; if the id is not among them, the raw id
        // is shown instead.
        string maestroLabel = MaestrosParaSeleccion.FirstOrDefault(o => string.Equals(o.Id, maestroId, StringComparison.OrdinalIgnoreCase))?.Label ?? maestroId;

        int asignados = 0;
        int omitidos = 0;

        foreach (ConjuntoRecursoVm vm in selectedRecursos.ToList())
        {
            if (string.Equals(vm.Id, maestroId, StringComparison.OrdinalIgnoreCase))
            {
                omitidos++;
                continue;
            }

            // Solo vincula a opciones que siguen vigentes para la fila.
            bool vigente = vm.MaestrosDisponibles.Any(o => string.Equals(o.Id, maestroId, StringComparison.OrdinalIgnoreCase));
            if (!vigente)
            {
                omitidos++;
                continue;
            }

            vm.Operacion = string.Empty;
            vm.MaestroId = maestroId;
            if (vm.EsEsclavo)
            {
                asignados++;
            }
            else
            {
                omitidos++;
            }
        }

        setStatusMessage(asignados > 0
            ? $"{asignados} fila(s) vinculada(s) a «{maestroLabel}»{(omitidos > 0 ? $" · {omitidos} omitida(s)." : ".")}"
            : "Ninguna fila pudo vincularse a ese maestro.");

        RefreshMaestrosParaSeleccion();
        RaiseSelectionCommands();
    }

    /// <summary>
    /// Only slave rows are unlinked; masters and operations in the selection are left untouched and
    /// are not counted.
    /// </summary>
    public void LiberarSeleccion()
    {
        if (!PuedeEditarSeleccion())
        {
            return;
        }

        int liberados = 0;
        foreach (ConjuntoRecursoVm vm in selectedRecursos.ToList())
        {
            if (!vm.EsEsclavo)
            {
                continue;
            }

            vm.MaestroId = string.Empty;
            liberados++;
        }

        setStatusMessage(liberados > 0
            ? $"{liberados} fila(s) liberada(s) — ahora calculan su propia cantidad."
            : "Ninguna fila seleccionada estaba vinculada a un maestro.");
        RefreshMaestrosParaSeleccion();
        RaiseSelectionCommands();
    }

    /// <summary>
    /// Removes each selected row from the selected set's model list and from the shared grid
    /// collection. Each removal also unlinks the slaves that pointed to the removed row, and their
    /// count is added to the message. Rows not found in the model list are skipped. Afterwards the
    /// selection is cleared before the full refresh, so options and commands are computed without
    /// the deleted rows.
    /// </summary>
    public void EliminarSeleccion()
    {
        if (!PuedeEditarSeleccion())
        {
            return;
        }

        ConjuntoItemVm? conjunto = getSelectedConjunto();
        var seleccion = selectedRecursos.ToList();
        int eliminados = 0;
        int esclavosLiberados = 0;

        foreach (ConjuntoRecursoVm vm in seleccion)
        {
            if (conjunto is null || !conjunto.Source.Recursos.Contains(vm.Source))
            {
                continue;
            }

            conjunto.Source.Recursos.Remove(vm.Source);
            // Uses the removed row's Id after it has left the model list; the returned count of
            // freed slaves feeds the status text.
            esclavosLiberados += ConjuntoElectricoService.LiberarEsclavos(conjunto.Source, vm.Source.Id);
            conjuntoRecursos.Remove(vm);
            eliminados++;
        }

        // Updates the set's displayed row count and marks the sets unsaved, even when nothing was
        // removed.
        conjunto?.RefreshRecursoCount();
        markConjuntosDirty();
        SetSelectedRecursos(null);
        RefreshMaestroOptions();
        updateKpis();
        setStatusMessage(eliminados > 0
            ? $"{eliminados} material(es) eliminado(s){(esclavosLiberados > 0 ? $" ({esclavosLiberados} esclavo(s) liberado(s))." : ".")}"
            : "No se eliminó ninguna fila.");
    }

    #endregion

    #region Vista jerárquica y preview

    /// <summary>
    /// Each row falls into at most one bucket, checked in the order master, slave, operation; a row
    /// matching none is not counted.
    /// </summary>
    public void UpdateRoleCounts()
    {
        int m = 0, e = 0, o = 0;
        foreach (var item in conjuntoRecursos)
        {
            if (item.EsMaestro) m++;
            else if (item.EsEsclavo) e++;
            else if (item.EsOperacion) o++;
        }

        conteoMaestros = m; conteoEsclavos = e; conteoOperaciones = o;
        Notify(nameof(ConteoMaestros)); Notify(nameof(ConteoEsclavos)); Notify(nameof(ConteoOperaciones));
    }

    /// <summary>Reconstruye la vista jerárquica read-only: maestro → esclavos (por <c>MaestroId</c>), filas sin rol de maestro ni esclavo, y huérfanos.</summary>
    public void RebuildJerarquia()
    {
        // Rebuilt from scratch on every call; nothing else keeps the read-only tree in sync.
        Jerarquia.Clear();
        if (conjuntoRecursos.Count == 0)
        {
            return;
        }

        // Index by Id ignoring case, used only to check whether a slave's MaestroId still exists
        // among the rows.
        var byId = new Dictionary<string, ConjuntoRecursoVm>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in conjuntoRecursos)
        {
            if (!string.IsNullOrWhiteSpace(r.Id))
            {
                byId[r.Id] = r;
            }
        }

        var enlazados = new List<(string MaestroId, ConjuntoRecursoVm Esclavo)>();
        var huerfanos = new List<ConjuntoRecursoVm>();
        foreach (var r in conjuntoRecursos)
        {
            if (!r.EsEsclavo)
            {
                continue;
            }

            // A slave whose MaestroId is blank or matches no row goes to the orphan list.
            if (!string.IsNullOrWhiteSpace(r.MaestroId) && byId.ContainsKey(r.MaestroId))
            {
                enlazados.Add((r.MaestroId, r));
            }
            else
            {
                huerfanos.Add(r);
            }
        }

        // Tree order: each master with its linked slaves as children, then rows that are neither
        // master nor slave, then orphans flagged "orphan". Example: master A, slave B linked to A,
        // operation C and slave D linked to a missing X give A(B), C, D(orphan).
        foreach (var raiz in conjuntoRecursos.Where(r => r.EsMaestro))
        {
            var esclavos = enlazados
                .Where(t => string.Equals(t.MaestroId, raiz.Id, StringComparison.OrdinalIgnoreCase))
                .Select(t => BuildJerarquiaNodo(t.Esclavo))
                .ToList();

            var nodo = BuildJerarquiaNodo(raiz, tieneHijos: esclavos.Count > 0);
            foreach (var h in esclavos)
            {
                nodo.Hijos.Add(h);
            }

            Jerarquia.Add(nodo);
        }

        // Filas que no son maestro ni esclavo (p. ej. operaciones).
        foreach (var sin in conjuntoRecursos.Where(r => !r.EsMaestro && !r.EsEsclavo))
        {
            Jerarquia.Add(BuildJerarquiaNodo(sin));
        }

        foreach (var h in huerfanos)
        {
            Jerarquia.Add(BuildJerarquiaNodo(h, kindOverride: "orphan"));
        }
    }

    /// <summary>
    /// kindOverride wins. Otherwise the kind follows the same master, slave, operation order, and
    /// "master" is also used when no role flag is set.
    /// </summary>
    private static JerarquiaNodoVm BuildJerarquiaNodo(ConjuntoRecursoVm vm, bool tieneHijos = false, string? kindOverride = null)
    {
        var kind = kindOverride ?? (vm.EsMaestro ? "master" : vm.EsEsclavo ? "slave" : vm.EsOperacion ? "op" : "master");
        return new JerarquiaNodoVm
        {
            Kind = kind,
            Codigo = vm.Codigo,
            Descripcion = vm.Descripcion,
            Regla = DescribeRegla(vm),
            TieneHijos = tieneHijos
        };
    }

    /// <summary>
    /// Text for the rule column. Example: a count-based slave with spacing 2.5 shows "÷ 2.5 m"; a
    /// factor slave with 1.333 shows "× 1.33"; an operation without a formula shows "sin fórmula";
    /// any other row is the base of the item.
    /// </summary>
    private static string DescribeRegla(ConjuntoRecursoVm vm)
    {
        if (vm.EsOperacion)
        {
            return string.IsNullOrWhiteSpace(vm.Operacion) ? "sin fórmula" : "ƒ " + vm.Operacion;
        }

        if (vm.EsEsclavo)
        {
            return vm.TipoCalculo == TipoCalculoParametrico.Conteo
                ? $"÷ {vm.Espaciamiento:0.##} m"
                : $"× {vm.Factor:0.##}";
        }

        return "base de la partida";
    }

    /// <summary>Muestra cómo quedaría la cubicación de la partida seleccionada (sin crear una obra).</summary>
    public void RebuildPreview()
    {
        // Cleared first, so with no set, or a set with no rows, the preview stays empty.
        PreviewFilas.Clear();
        ConjuntoElectricoRow? conjunto = getSelectedConjunto()?.Source;
        if (conjunto?.Recursos is null || conjunto.Recursos.Count == 0)
        {
            return;
        }

        // Expands the set against a synthetic itemized line with quantity 1, so the preview lists
        // quantities for one unit of the set, priced from the session's materials.
        var item = new ItemizadoRow { Id = string.Empty, Descripcion = conjunto.Nombre, Unidad = conjunto.Unidad, Cantidad = 1m };
        var document = conjuntoSvc.ExpandToCubicacion(conjunto, item, session!.Materiales, false, null);

        foreach (var fila in document.Rows)
        {
            // Quantities show up to three decimals: 1.23456 becomes "1.235" and 2 becomes "2".
            PreviewFilas.Add(new PreviewFilaVm
            {
                Codigo = fila.Codigo ?? string.Empty,
                Descripcion = fila.Descripcion ?? string.Empty,
                Unidad = fila.Unidad ?? string.Empty,
                Cantidad = fila.Cantidad.ToString("0.###")
            });
        }
    }

    #endregion

    /// <summary>
    /// Raises the change on this object and forwards the same name to the owner, whose forwarding
    /// properties share these names.
    /// </summary>
    private void Notify(string propertyName)
    {
        OnPropertyChanged(propertyName);
        onVmPropertyChanged?.Invoke(propertyName);
    }
}

/// <summary>
/// One node of the read-only tree; only master roots receive children.
/// </summary>
public sealed class JerarquiaNodoVm
{
    public string Kind { get; init; } = "master"; // master | slave | op | orphan

    public string Codigo { get; init; } = string.Empty;

    public string Descripcion { get; init; } = string.Empty;

    public string Regla { get; init; } = string.Empty;

    public bool TieneHijos { get; init; }

    public ObservableCollection<JerarquiaNodoVm> Hijos { get; } = new();
}

/// <summary>
/// Display row of the preview; every value is a preformatted string.
/// </summary>
public sealed class PreviewFilaVm
{
    public string Codigo { get; init; } = string.Empty;

    public string Descripcion { get; init; } = string.Empty;

    public string Unidad { get; init; } = string.Empty;

    public string Cantidad { get; init; } = string.Empty;
}
