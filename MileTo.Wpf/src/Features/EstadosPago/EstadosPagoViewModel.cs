/*
 * Drives the monthly payment-statement page: it reads the open project's budget line items, groups
 * them into chapters, and shows a calendar of period months with KPIs, a per-month detail table
 * and a side summary. Reload loads everything from the workspace and session, then RebuildAll
 * recalculates totals and rebuilds every bound collection and text in a fixed order. Edits to a
 * line's monthly advance go through OnAvanceMesChanged, which writes the value into the current
 * month row, caps later months and runs the lighter RecomputeValues. Workflow commands and config
 * setters push an undo point, change session data directly or through the workflow coordinator,
 * then rebuild. The fields partidas, seccionesTemplate, totalesPorMes, currentRow and
 * hayPendienteGenerable are shared by all of these passes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using MileTo.Wpf.Shell;
using MileTo.Wpf.Features.Dashboard;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.EstadosPago;

/// <summary>
/// Two paths lead to Reload: Refresh, which comes from IRefreshablePage, and the session
/// notifications handled in OnSessionChanged. Every other change updates the page in place through
/// RebuildAll or RecomputeValues.
/// </summary>
public sealed class EstadosPagoViewModel : SessionAwareViewModelBase, IRefreshablePage
{
    private bool hasProject;
    /// <summary>
    /// True only while Reload runs. OnAvanceMesChanged ignores callbacks while it is set, so
    /// bindings that fire during a load are not recorded as user edits.
    /// </summary>
    private bool isLoading;
    private bool canEdit;
    private bool canApprove;
    /// <summary>
    /// 0 is the statements tab and 1 is the configuration tab, as set by IrAConfiguracionCommand
    /// and VolverAEstadosCommand.
    /// </summary>
    private int selectedTabIndex;

    // KPIs
    private decimal kpiContratado;
    /// <summary>
    /// The KPI fields are written only by RebuildKpis from EstadoPagoCalculator.BuildKpis.
    /// ApplyAvanceTexts reads them back, so they must be current before the aside is built.
    /// </summary>
    private decimal kpiAcum;
    private decimal kpiSaldo;
    private decimal kpiRetencion;
    private decimal kpiAvancePct;

    // Detalle / aside
    private bool mesEmptyVisible;
    private bool detailVisible;
    private bool isMesEditable;
    /// <summary>
    /// The progress-bar fill. ApplyAvanceTexts clamps it to 0–100.
    /// </summary>
    private double avFillPct;

    // Config bindings (backing fields)
    private int configAnio;

    // -------------------- estado --------------------

    private readonly IShellNavigationHost shell;
    private readonly BudgetProjectSession session;
    private readonly IProjectWorkspaceService workspace;
    private readonly IPermissionService permissions;
    private readonly ItemizadoPresenter presenter;
    private readonly IItemizadoWorkspaceService itemizadoWorkspace;
    private readonly EstadosPagoExportCoordinator exportCoordinator;
    private readonly EstadosPagoWorkflowCoordinator workflowCoordinator;
    /// <summary>
    /// This is optional. When it is null, every PushUndoPoint call is skipped through ?., and the
    /// undo-replay guard in OnAvanceMesChanged counts as false.
    /// </summary>
    private readonly WpfUndoService? undo;

    /// <summary>
    /// Holds the generated row for (SelectedAnio, SelectedMes), or null when that month has none.
    /// It decides whether the detail table shows and which workflow commands are enabled.
    /// </summary>
    private EstadoPagoMesRow? currentRow;
    /// <summary>
    /// Cached result of FirstPendiente, set at the end of RebuildAll, so GenerarMesCommand's
    /// predicate does not query the coordinator on every check.
    /// </summary>
    private bool hayPendienteGenerable;

    public EstadosPagoViewModel(
        IShellNavigationHost shell,
        BudgetProjectSession session,
        IProjectWorkspaceService workspace,
        IPermissionService permissions,
        ItemizadoPresenter presenter,
        IItemizadoWorkspaceService itemizadoWorkspace,
        EstadosPagoExportCoordinator exportCoordinator,
        EstadosPagoWorkflowCoordinator workflowCoordinator,
        WpfUndoService? undo = null)
        : base(session)
    {
        this.shell = shell;
        this.session = session;
        this.workspace = workspace;
        this.permissions = permissions;
        this.presenter = presenter;
        this.itemizadoWorkspace = itemizadoWorkspace;
        this.exportCoordinator = exportCoordinator;
        this.workflowCoordinator = workflowCoordinator;
        this.undo = undo;

        // The commands must exist before Reload runs. Reload ends in RaiseCommandStates on both
        // the project and no-project paths.
        IrAConfiguracionCommand = new RelayCommand(() => SelectedTabIndex = 1);
        VolverAEstadosCommand = new RelayCommand(() => SelectedTabIndex = 0);

        SelectMesCommand = new RelayCommand<EstadoPagoMesCellVm?>(SelectMes);
        // Generates the first pending month of the whole period, wherever the selection is.
        GenerarMesCommand = new RelayCommand(GenerarMes, () => CanEdit && HasProject && hayPendienteGenerable);
        // Generates only the selected month, and only while that month has no row.
        GenerarEstadoMesCommand = new RelayCommand(GenerarEstadoMes, () => CanEdit && HasProject && currentRow == null);
        // Also requires an earlier generated row to copy from.
        DuplicarAnteriorCommand = new RelayCommand(
            DuplicarAnterior,
            () => CanEdit && HasProject && currentRow == null && PreviousGeneratedRow(SelectedAnio, SelectedMes) != null);

        // Approve needs a row in "borrador", register payment needs one in "revision", and reopen
        // accepts any row not in "borrador". All three also need CanApprove, which Reload grants
        // only to the Admin role.
        AprobarCommand = new RelayCommand(Aprobar, () => CanApprove && currentRow?.Estado == "borrador");
        RegistrarPagoCommand = new RelayCommand(RegistrarPago, () => CanApprove && currentRow?.Estado == "revision");
        ReabrirCommand = new RelayCommand(Reabrir, () => CanApprove && currentRow != null && currentRow.Estado != "borrador");

        OpenProjectCommand = new RelayCommand(() => shell.OpenProjectAsync());
        // The export receives only SelectedMes, not SelectedAnio.
        ExportarExcelCommand = new RelayCommand(() => exportCoordinator.ExportarExcel(SelectedMes), CanExportEstado);
        ExportarPdfCommand = new RelayCommand(() => exportCoordinator.ExportarPdf(SelectedMes), CanExportEstado);

        Reload();
    }

    public void Refresh() => Reload();

    protected override void OnSessionChanged(object? sender, ProjectSessionChangedEventArgs e)
    {
        // Ignore our own EstadosPago calculation-cache marks to avoid a
        // pointless Reload that resets UI state on every avance change.
        if (string.Equals(e.Scope, ProjectDirtyScope.EstadosPago.Key, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Plain save events fire after every Ctrl+S. Skip unless the event
        // explicitly describes an actual data swap (snapshot apply, etc.).
        if (string.Equals(e.Scope, "saved", StringComparison.OrdinalIgnoreCase)
            && !e.Reason.StartsWith("Snapshot aplicado", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Queues Reload on the UI dispatcher so it runs on the UI thread. If Application.Current
        // is null, nothing is scheduled. For example, scope "saved" with reason "Snapshot aplicado
        // …" reloads, and any other scope except EstadosPago reloads too.
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(Reload);
    }

    /// <summary>
    /// Recomputes the permission flags, then either clears every page collection and cached value
    /// when no project is open, or reloads line items, config and selection and rebuilds. The
    /// finally block resets IsLoading even if loading throws.
    /// </summary>
    private void Reload()
    {
        IsLoading = true;
        try
        {
            HasProject = workspace.HasOpenProject;
            ShowEmptyState = !HasProject;
            // Edit rights depend on the session's read-only flag. Approve rights depend only on
            // the role, so an Admin on a read-only session can still approve.
            CanEdit = HasProject && !session.IsReadOnly;
            CanApprove = HasProject && permissions.CurrentRole == UserRole.Admin;

            if (!HasProject)
            {
                partidas = new List<EstadoPagoPartidaInput>();
                seccionesTemplate.Clear();
                totalesPorMes.Clear();
                currentRow = null;
                hayPendienteGenerable = false;
                Meses.Clear();
                // Marks the existing row view models disposed before dropping them, so callbacks
                // from them are ignored.
                ClearSecciones();
                MesEmptyVisible = false;
                DetailVisible = false;
                RaiseCommandStates();
                return;
            }

            // partidas and the chapter templates must be loaded first, because every calculation
            // in RebuildAll reads them. EnsureSelection then fixes currentRow and the selected
            // month before anything is rendered.
            LoadPartidas();
            SyncConfigFromSession();
            EnsureSelection();
            RebuildAll();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Makes one pass over the itemizado rows. A title row closes the current chapter and opens a
    /// new one, and every other row becomes an input added both to that chapter and to the flat
    /// partidas list. Chapters with no items are dropped. Example: [title "1" Obras, a, b, title
    /// "2" Vacío, title "" Final, c] gives "1 · Obras"[a,b] and "Final"[c].
    /// </summary>
    private void LoadPartidas()
    {
        partidas = new List<EstadoPagoPartidaInput>();
        seccionesTemplate.Clear();

        // Uses sale-side values and passes no cached totals, so totals come fresh from the
        // presenter.
        var state = itemizadoWorkspace.BuildPageState(
            presenter,
            session,
            cachedTotalsByItem: null,
            perspective: ItemizadoPerspectiveMode.Venta);

        // Agrupar partidas por capítulo (título). Se separan para construir el
        // estado de pago; el itemizado se usa solo como fuente de datos.
        var secciones = new List<SeccionTemplate>();
        // Items that appear before the first title row collect in a chapter with an empty name.
        var actual = new SeccionTemplate(string.Empty, new List<EstadoPagoPartidaInput>());

        foreach (var row in state.Rows)
        {
            if (row.EsTitulo)
            {
                if (actual.Partidas.Count > 0)
                {
                    secciones.Add(actual);
                }

                var capitulo = string.IsNullOrWhiteSpace(row.Item)
                    ? row.Descripcion
                    : row.Item + " · " + row.Descripcion;
                actual = new SeccionTemplate(capitulo, new List<EstadoPagoPartidaInput>());
                continue;
            }

            var partida = new EstadoPagoPartidaInput(
                row.Id,
                row.Item,
                row.Descripcion,
                row.TotalUf,
                row.Unidad,
                row.Cantidad,
                row.UnitPriceUf);

            actual.Partidas.Add(partida);
            partidas.Add(partida);
        }

        // Flushes the last open chapter, since no later title row closes it.
        if (actual.Partidas.Count > 0)
        {
            secciones.Add(actual);
        }

        seccionesTemplate.AddRange(secciones);
    }

    /// <summary>
    /// Copies the session config into the backing fields with SetBacking instead of the public
    /// setters, which would push undo points, write back to the session, mark it dirty and call
    /// RebuildAll. The period text reads the session directly, so it is raised explicitly.
    /// </summary>
    private void SyncConfigFromSession()
    {
        var cfg = session.EstadoPagoConfig;
        SetBacking(ref configAnio, cfg.Anio, nameof(ConfigAnio));
        SetBacking(ref configMesInicio, cfg.MesInicio, nameof(ConfigMesInicio));
        SetBacking(ref configCantMeses, cfg.CantMeses, nameof(ConfigCantMeses));
        SetBacking(ref configAnticipoPct, cfg.AnticipoPct, nameof(ConfigAnticipoPct));
        SetBacking(ref configRetencionPct, cfg.RetencionPct, nameof(ConfigRetencionPct));
        SetBacking(ref configIvaPct, cfg.IvaPct, nameof(ConfigIvaPct));
        OnPropertyChanged(nameof(ConfigPeriodoObraTexto));
    }

    /// <summary>
    /// Assigns the field and raises change only when the value differs, using the type's default
    /// equality.
    /// </summary>
    private void SetBacking<T>(ref T field, T value, string propertyName)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        OnPropertyChanged(propertyName);
    }

    /// <summary>
    /// Chooses the month to show, in this order: the current selection if it has a row, then the
    /// first pending month, then the last generated row, then period index 0. In the pending case
    /// currentRow stays null, because a pending month has no row.
    /// </summary>
    private void EnsureSelection()
    {
        currentRow = FindRow(SelectedAnio, SelectedMes);
        if (currentRow != null)
        {
            return;
        }

        var pending = workflowCoordinator.FirstPendiente();
        if (pending != null)
        {
            SelectedAnio = pending.Value.Anio;
            SelectedMes = pending.Value.Mes;
            currentRow = FindRow(SelectedAnio, SelectedMes);
            return;
        }

        var lastGenerated = workflowCoordinator.LastGeneratedRow();
        if (lastGenerated != null)
        {
            SelectedAnio = lastGenerated.Anio;
            SelectedMes = lastGenerated.Mes;
            currentRow = FindRow(SelectedAnio, SelectedMes);
            return;
        }

        // Sin entregables: se queda en el primer mes del período de obra.
        var (anio0, mes0) = EstadoPagoCalculator.GetMonthForPeriod(session.EstadoPagoConfig, 0);
        SelectedAnio = anio0;
        SelectedMes = mes0;
        currentRow = FindRow(SelectedAnio, SelectedMes);
    }

    // -------------------- recálculo --------------------

    private void RebuildAll()
    {
        if (!HasProject)
        {
            return;
        }

        var cfg = session.EstadoPagoConfig;
        // The title shows the configured base year, not SelectedAnio.
        CalendarTitle = $"Calendario de estados · {cfg.Anio}";

        currentRow = FindRow(SelectedAnio, SelectedMes);

        RecomputeMonthTotals();
        RebuildCells();
        RebuildKpis();
        RebuildDetail();
        RebuildAside();

        hayPendienteGenerable = FirstPendiente() != null;
        RaiseCommandStates();
    }

    private void RecomputeMonthTotals()
    {
        totalesPorMes.Clear();
        if (!HasProject)
        {
            return;
        }

        // The coordinator fills the dictionary in place from the current line items, keyed by
        // (year, month).
        workflowCoordinator.RecomputeMonthTotals(partidas, totalesPorMes);
    }

    /// <summary>
    /// Builds one calendar cell per period month, mapping index i to a month through
    /// GetMonthForPeriod. At least one cell is built even when CantMeses is 0 or negative.
    /// </summary>
    private void RebuildCells()
    {
        Meses.Clear();

        var cfg = session.EstadoPagoConfig;
        int totalCells = Math.Max(1, cfg.CantMeses);

        // Null rows are skipped. If several rows share a (year, month), the last one in the
        // session list wins.
        var byPeriod = session.EstadoPagoMeses
            .Where(r => r != null)
            .GroupBy(r => (r.Anio, r.Mes))
            .ToDictionary(g => g.Key, g => g.Last());

        for (int i = 0; i < totalCells; i++)
        {
            var (anio, mes) = EstadoPagoCalculator.GetMonthForPeriod(cfg, i);
            byPeriod.TryGetValue((anio, mes), out var row);
            bool generated = row != null;
            // A month without a row is shown with state "pendiente" and is flagged pending.
            string estado = row?.Estado ?? "pendiente";
            string badge = EstadoPagoFormat.EstadoBadge(estado).Label;
            bool pendiente = !generated;

            var cell = new EstadoPagoMesCellVm(
                anio,
                mes,
                EstadoPagoFormat.MesesCortos[mes - 1],
                EstadoPagoFormat.MesesNombres[mes - 1],
                estado,
                badge,
                generated,
                pendiente,
                i + 1)
            {
                IsSelected = anio == SelectedAnio && mes == SelectedMes
            };

            // Only generated months that have computed totals get an amount label. The others keep
            // the cell's default.
            if (generated && totalesPorMes.TryGetValue((anio, mes), out var calc))
            {
                cell.MontoLabel = FormatMoney(calc.Total);
            }

            Meses.Add(cell);
        }
    }

    /// <summary>
    /// Takes the base month from the coordinator. When periodoMes is 0 or less there is no base,
    /// and an empty case-insensitive accumulated map is used. The *Text properties and PageSubtitle
    /// are computed, so they are raised here by name after the values change.
    /// </summary>
    private void RebuildKpis()
    {
        var cfg = session.EstadoPagoConfig;
        var (periodoAnio, periodoMes) = workflowCoordinator.PeriodoBase(currentRow, SelectedAnio, SelectedMes);
        var acumulado = periodoMes > 0
            ? EstadoPagoCalculator.BuildAcumulado(session.EstadoPagoMeses, periodoAnio, periodoMes, cfg.Anio)
            : new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        var kpis = EstadoPagoCalculator.BuildKpis(partidas, acumulado, session.EstadoPagoMeses, cfg);

        KpiContratado = kpis.TotalContratado;
        KpiPagadosLabel = $"{kpis.Pagados} / {kpis.CantMeses}";
        KpiAcum = kpis.Acumulado;
        KpiSaldo = kpis.Saldo;
        KpiRetencion = kpis.RetencionAcum;
        KpiAvancePct = kpis.AvanceFisicoPct;
        OnPropertyChanged(nameof(KpiContratadoText));
        OnPropertyChanged(nameof(KpiAcumText));
        OnPropertyChanged(nameof(KpiSaldoText));
        OnPropertyChanged(nameof(KpiRetencionText));
        OnPropertyChanged(nameof(PageSubtitle));
    }

    /// <summary>
    /// Sets IsDisposed on every row view model before removing it. OnAvanceMesChanged checks this
    /// flag, so late edits from rows no longer on screen change nothing.
    /// </summary>
    private void ClearSecciones()
    {
        foreach (var seccion in Secciones)
        {
            foreach (var p in seccion.Partidas)
            {
                p.IsDisposed = true;
            }
        }

        Secciones.Clear();
    }

    /// <summary>
    /// Recreates the detail table for the selected month. It computes the accumulated advance up to
    /// the previous month, runs CalcularMes with the current row's per-item advances, and wraps
    /// each calculated line in a view model grouped by chapter template.
    /// </summary>
    private void RebuildDetail()
    {
        ClearSecciones();

        var cfg = session.EstadoPagoConfig;
        bool hasRow = currentRow != null;

        // With a project, exactly one of the empty panel and the detail panel is visible. Without
        // one, both are hidden.
        MesEmptyVisible = HasProject && !hasRow;
        DetailVisible = HasProject && hasRow;

        if (!HasProject)
        {
            return;
        }

        // The empty-month title uses the config year, not SelectedAnio.
        MesEmptyTitle = $"Sin estado de pago para {EstadoPagoFormat.MesesLargos[SelectedMes - 1]} de {cfg.Anio}";
        MesEmptyDesc = "Genera el estado del mes con avance 0 % en cada partida. Escribe el % de avance real del mes y el acumulado, la retención y el IVA se recalculan en vivo.";
        MesEmptyGenerarLabel = "Generar estado de " + EstadoPagoFormat.MesesCortos[SelectedMes - 1].ToLowerInvariant();

        // No row for this month: the detail headings and badge fall back to placeholders and the
        // totals are reset to dashes.
        if (!hasRow || currentRow == null)
        {
            IsMesEditable = false;
            TableNoteText = string.Empty;
            DetalleTitulo = string.Empty;
            DetalleSub = string.Empty;
            BadgeLabel = "Pendiente";
            BadgeKind = "Muted";
            ResetTotalesTexts();
            return;
        }

        // Rows are editable only in "borrador" and only with edit rights. This flag is also passed
        // to each row view model.
        IsMesEditable = CanEdit && currentRow.Estado == "borrador";

        // The accumulation stops at the previous month, so each line's "anterior" column excludes
        // the month being shown.
        var previo = EstadoPagoCalculator.PreviousMonth(SelectedAnio, SelectedMes);
        var acumulado = EstadoPagoCalculator.BuildAcumulado(session.EstadoPagoMeses, previo.Anio, previo.Mes, cfg.Anio);
        var detalle = EstadoPagoCalculator.CalcularMes(partidas, acumulado, currentRow.AvancesPorItem, cfg);

        DetalleTitulo = $"Estado {currentRow.Folio} · {EstadoPagoFormat.MesesNombres[SelectedMes - 1]} {SelectedAnio}";
        DetalleSub = $"Emitido {currentRow.FechaEmision:dd/MM/yyyy} · {(MuestraUf ? "Valores en UF" : "Valores en CLP")} · {partidas.Count} partidas del Itemizado";

        var (badgeLabel, badgeKind) = EstadoPagoFormat.EstadoBadge(currentRow.Estado);
        BadgeLabel = badgeLabel;
        BadgeKind = badgeKind;

        TableNoteText = IsMesEditable
            ? "Modo edición: escribe el % de avance de cada partida del mes (Enter/Tab/↓ avanzan de fila, ↑ retrocede; el valor se confirma al salir de la celda). Acumulado, retención, anticipo e IVA se recalculan en vivo."
            : "Estado cerrado: los % de avance quedan registrados y alimentan el acumulado de los meses siguientes.";

        // Mapear filas calculadas por item → VM
        var bySeccion = detalle.Filas
            .GroupBy(f => f.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var seccion in seccionesTemplate)
        {
            var partidasVm = new List<EstadoPagoPartidaVm>(seccion.Partidas.Count);
            foreach (var input in seccion.Partidas)
            {
                if (!bySeccion.TryGetValue(input.Id, out var calc))
                {
                    continue;
                }

                partidasVm.Add(new EstadoPagoPartidaVm(
                    this,
                    input,
                    calc.AvanceAnterior,
                    calc.AvanceMes,
                    calc.MontoMes,
                    calc.AcumPct,
                    IsMesEditable));
            }

            if (partidasVm.Count > 0)
            {
                Secciones.Add(new EstadoPagoSeccionVm { Capitulo = seccion.Capitulo, Partidas = partidasVm });
            }
        }

        ApplyTotalesTexts(detalle.Totales, cfg);
    }

    /// <summary>
    /// Fills the side summary for the coordinator's base month, which can differ from the selected
    /// month. With no base month, every text becomes a placeholder. A base month without a row is
    /// calculated with an empty advance map.
    /// </summary>
    private void RebuildAside()
    {
        var cfg = session.EstadoPagoConfig;
        var (periodoAnio, periodoMes) = workflowCoordinator.PeriodoBase(currentRow, SelectedAnio, SelectedMes);
        if (periodoMes <= 0)
        {
            ResumenSub = "Aún no hay estados";
            ResumenBadgeLabel = "Pendiente";
            ResumenBadgeKind = "Muted";
            ResTotalText = "—";
            ResClpText = "Genera el mes para ver el cálculo";
            ResMesText = "—";
            ResAcumText = "—";
            ResPctText = "—";
            ResReteMesText = "—";
            ResReteAcumText = "—";
            ResAntSaldoText = "—";
            ApplyAvanceTexts();
            return;
        }

        var rowEnPeriodo = FindRow(periodoAnio, periodoMes);
        var previo = EstadoPagoCalculator.PreviousMonth(periodoAnio, periodoMes);
        var acumulado = EstadoPagoCalculator.BuildAcumulado(session.EstadoPagoMeses, previo.Anio, previo.Mes, cfg.Anio);
        var avancesPorItem = rowEnPeriodo?.AvancesPorItem ?? new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var detalleEnPeriodo = EstadoPagoCalculator.CalcularMes(partidas, acumulado, avancesPorItem, cfg);
        var t = detalleEnPeriodo.Totales;

        ResumenSub = rowEnPeriodo != null
            ? $"{rowEnPeriodo.Folio} · {EstadoPagoFormat.MesesNombres[periodoMes - 1]} {periodoAnio}"
            : $"{EstadoPagoFormat.MesesNombres[periodoMes - 1]} de {periodoAnio}";

        var badge = EstadoPagoFormat.EstadoBadge(rowEnPeriodo?.Estado ?? "pendiente");
        ResumenBadgeLabel = badge.Label;
        ResumenBadgeKind = badge.Kind;

        ResTotalText = FormatMoney(t.Total);
        // The CLP reference is the total times UfRate, rounded and formatted with N0 in the
        // current culture. Example: 100 UF at a rate of 38000 gives "≈ $ 3,800,000 CLP".
        ResClpText = MuestraUf
            ? $"≈ $ {Math.Round(t.Total * UfRate):N0} CLP"
            : "Valores en pesos chilenos (CLP)";
        ResMesText = FormatMoney(t.TrabajoMes);
        ResAcumText = FormatMoney(t.Acum);
        ResPctText = EstadoPagoFormat.Pct(t.PctAcum);
        ResReteMesText = FormatMoney(t.RetencionMes);
        ResReteAcumText = FormatMoney(t.RetencionAcum);
        ResAntSaldoText = FormatMoney(t.AnticipoSaldo);

        ApplyAvanceTexts();
    }

    /// <summary>
    /// Reads the KPI properties, so it must run after RebuildKpis. Example: an advance of 123.4
    /// fills the bar to 100, and -5 fills it to 0, while the text still shows the raw percentage.
    /// </summary>
    private void ApplyAvanceTexts()
    {
        AvPctText = EstadoPagoFormat.Pct(KpiAvancePct);
        double fill = (double)KpiAvancePct;
        if (fill < 0) fill = 0;
        if (fill > 100) fill = 100;
        AvFillPct = fill;
        AvLeftText = "Ejecutado " + FormatMoney(KpiAcum);
        AvRightText = "Total " + FormatMoney(KpiContratado);
        AvEjecText = FormatMoney(KpiAcum);
        AvSaldoText = FormatMoney(KpiSaldo);
        AvMesesLabel = KpiPagadosLabel;
    }

    /// <summary>
    /// The labels embed the configured percentages. TotMesLabel always names SelectedMes, so
    /// callers must pass the selected month's totals.
    /// </summary>
    private void ApplyTotalesTexts(EstadoPagoMesCalc t, EstadoPagoConfig cfg)
    {
        TotTrabajoMesText = FormatMoney(t.TrabajoMes);
        TotAcumText = FormatMoney(t.Acum);
        TotRecuperoLabel = "Recupero de anticipo (" + EstadoPagoFormat.PctConfig(cfg.AnticipoPct) + ")";
        TotRecuperoText = FormatMoney(t.RecuperoMes);
        TotRetencionLabel = "Retención garantía (" + EstadoPagoFormat.PctConfig(cfg.RetencionPct) + ")";
        TotRetencionText = FormatMoney(t.RetencionMes);
        TotNetoText = FormatMoney(t.Neto);
        TotIvaLabel = "IVA (" + EstadoPagoFormat.PctConfig(cfg.IvaPct) + ")";
        TotIvaText = FormatMoney(t.Iva);
        TotMesLabel = "Total a pagar · " + EstadoPagoFormat.MesesCortos[SelectedMes - 1].ToLowerInvariant();
        TotTotalText = FormatMoney(t.Total);
    }

    private void ResetTotalesTexts()
    {
        TotTrabajoMesText = "—";
        TotAcumText = "—";
        TotRecuperoLabel = "Recupero de anticipo";
        TotRecuperoText = "—";
        TotRetencionLabel = "Retención garantía";
        TotRetencionText = "—";
        TotNetoText = "—";
        TotIvaLabel = "IVA";
        TotIvaText = "—";
        TotMesLabel = "Total a pagar";
        TotTotalText = "—";
    }

    // -------------------- interacción con celdas --------------------

    internal void OnAvanceMesChanged(EstadoPagoPartidaVm partida)
    {
        if (!CanEdit || currentRow == null || isLoading || partida.IsDisposed || (undo?.IsUndoingOrRedoing ?? false))
        {
            return;
        }

        // The undo point is pushed before the row changes, so it holds the earlier value.
        undo?.PushUndoPoint(session, $"Modificar avance {partida.Item} ({partida.AvanceMes:N1}%)");

        // Writes the new advance into the session-owned row, so the calculator sees it on the next
        // recomputation.
        currentRow.AvancesPorItem[partida.ItemId] = partida.AvanceMes;

        // Runs after the write, because the cap for later months is computed from the new
        // accumulated value.
        ClampLaterMonths(partida.ItemId);

        // OnSessionChanged ignores this scope, so marking dirty here does not trigger a Reload
        // that would discard the rows being edited.
        session.MarkDirty(ProjectDirtyScope.EstadosPago);
        // Updates only this row's computed columns, locally. Example: Monto 200, anterior 30 %,
        // mes 25 % gives an accumulated 55 % and a monthly amount of 50.
        partida.UpdateComputed(
            partida.AvanceAnterior + partida.AvanceMes,
            partida.Monto * partida.AvanceMes / 100m);

        // The lighter recompute keeps Secciones and the edited row view model alive. RebuildAll
        // would dispose and recreate them.
        RecomputeValues();
    }

    /// <summary>
    /// Caps the item's advance in every later generated month so its accumulated total never passes
    /// 100 %. Example: accumulated through the selected month is 80. A later month holding 30 drops
    /// to 20, bringing the running total to 100, and the next month holding 10 drops to 0. Months
    /// without the item leave the running total unchanged. Months are visited in the order
    /// GeneratedRows returns them.
    /// </summary>
    private void ClampLaterMonths(string itemId)
    {
        var cfg = session.EstadoPagoConfig;
        // Called with the selected month itself, so the result includes the advance just written.
        var acumAnterior = EstadoPagoCalculator.BuildAcumulado(session.EstadoPagoMeses, SelectedAnio, SelectedMes, cfg.Anio);
        decimal previo = acumAnterior.GetValueOrDefault(itemId, 0m);

        // Months compare as year*12+month. Example: March 2025 is 24303, and only rows with a
        // larger value are capped.
        int currentPos = SelectedAnio * 12 + SelectedMes;
        foreach (var r in GeneratedRows())
        {
            if (r.Anio * 12 + r.Mes <= currentPos)
                continue;

            if (!r.AvancesPorItem.TryGetValue(itemId, out var avance))
                continue;

            var maxAvance = 100m - previo;
            // If the months before already reach 100 % or more, later months are forced to 0,
            // never below.
            if (maxAvance < 0m) maxAvance = 0m;
            if (avance > maxAvance)
            {
                avance = maxAvance;
                r.AvancesPorItem[itemId] = avance;
            }

            previo += avance;
        }
    }

    /// <summary>
    /// A lighter refresh than RebuildAll. It recomputes the month totals, updates only the amount
    /// labels of cells that have totals, the totals texts of the selected month, the KPIs and the
    /// aside. Cells, Secciones and the detail headings are left as they are.
    /// </summary>
    private void RecomputeValues()
    {
        if (!HasProject)
        {
            return;
        }

        var cfg = session.EstadoPagoConfig;

        RecomputeMonthTotals();

        foreach (var cell in Meses)
        {
            if (totalesPorMes.TryGetValue((cell.Anio, cell.Mes), out var calc))
            {
                cell.MontoLabel = FormatMoney(calc.Total);
            }
        }

        if (currentRow != null && totalesPorMes.TryGetValue((SelectedAnio, SelectedMes), out var calcDetalle))
        {
            ApplyTotalesTexts(calcDetalle, cfg);
        }

        RebuildKpis();
        RebuildAside();
    }

    /// <summary>
    /// Does nothing for a null cell, the month already selected, or no open project. It uses
    /// RebuildAll instead of Reload, so the line items are not read again.
    /// </summary>
    private void SelectMes(EstadoPagoMesCellVm? cell)
    {
        if (cell == null || (cell.Anio == SelectedAnio && cell.Mes == SelectedMes) || !HasProject)
        {
            return;
        }

        SelectedAnio = cell.Anio;
        SelectedMes = cell.Mes;
        RebuildAll();
    }

    private void GenerarMes()
    {
        var next = workflowCoordinator.FirstPendiente();
        if (next != null)
        {
            GenerateMonth(next.Value.Anio, next.Value.Mes, duplicadoDe: null);
        }
    }

    private void GenerarEstadoMes()
    {
        GenerateMonth(SelectedAnio, SelectedMes, duplicadoDe: null);
    }

    private void DuplicarAnterior()
    {
        var previo = workflowCoordinator.PreviousGeneratedRow(SelectedAnio, SelectedMes);
        if (previo != null)
        {
            GenerateMonth(SelectedAnio, SelectedMes, previo);
        }
    }

    /// <summary>
    /// Pushes the undo point before asking the coordinator, even if generation then fails. On
    /// success the selection moves to the returned row, when there is one, and the whole page is
    /// rebuilt.
    /// </summary>
    private void GenerateMonth(int anio, int mes, EstadoPagoMesRow? duplicadoDe)
    {
        // A copied month gets a different undo label, which names only the month.
        var undoLabel = duplicadoDe != null
            ? "Duplicar estado de pago a " + EstadoPagoFormat.MesesNombres[mes - 1]
            : $"Generar estado {EstadoPagoFormat.MesesNombres[mes - 1]} {anio}";
        undo?.PushUndoPoint(session, undoLabel);

        if (workflowCoordinator.GenerateMonth(anio, mes, duplicadoDe, partidas, CanEdit, out var generatedRow))
        {
            if (generatedRow != null)
            {
                SelectedAnio = generatedRow.Anio;
                SelectedMes = generatedRow.Mes;
            }

            RebuildAll();
        }
    }

    private void GenerateMonth(int mes, EstadoPagoMesRow? duplicadoDe)
    {
        GenerateMonth(SelectedAnio, mes, duplicadoDe);
    }

    /// <summary>
    /// Approve, register payment and reopen share one pattern: undo point, coordinator call with
    /// the current row and CanApprove, then a rebuild only if the coordinator reports a change.
    /// With no row, the label ends after the verb phrase.
    /// </summary>
    private void Aprobar()
    {
        undo?.PushUndoPoint(session, "Aprobar estado " + currentRow?.Folio);
        if (workflowCoordinator.Aprobar(currentRow, CanApprove))
        {
            RebuildAll();
        }
    }

    private void RegistrarPago()
    {
        undo?.PushUndoPoint(session, "Registrar pago " + currentRow?.Folio);
        if (workflowCoordinator.RegistrarPago(currentRow, CanApprove))
        {
            RebuildAll();
        }
    }

    private void Reabrir()
    {
        undo?.PushUndoPoint(session, "Reabrir estado " + currentRow?.Folio);
        if (workflowCoordinator.Reabrir(currentRow, CanApprove))
        {
            RebuildAll();
        }
    }

    /// <summary>
    /// The command predicates read fields such as currentRow and hayPendienteGenerable that raise
    /// no change of their own. Every path that changes them calls this.
    /// </summary>
    private void RaiseCommandStates()
    {
        GenerarMesCommand.RaiseCanExecuteChanged();
        GenerarEstadoMesCommand.RaiseCanExecuteChanged();
        DuplicarAnteriorCommand.RaiseCanExecuteChanged();
        AprobarCommand.RaiseCanExecuteChanged();
        RegistrarPagoCommand.RaiseCanExecuteChanged();
        ReabrirCommand.RaiseCanExecuteChanged();
        ExportarExcelCommand.RaiseCanExecuteChanged();
        ExportarPdfCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Export needs a generated row for the selected month plus the document-export permission.
    /// </summary>
    private bool CanExportEstado()
    {
        return HasProject && currentRow != null && permissions.CanExportDocuments;
    }

    // -------------------- helpers --------------------

    private EstadoPagoMesRow? FindRow(int anio, int mes)
    {
        // Every row lookup goes through the workflow coordinator.
        return workflowCoordinator.FindRow(anio, mes);
    }

    private EstadoPagoMesRow? FindRow(int mes)
    {
        return workflowCoordinator.FindRow(SelectedAnio, mes);
    }

    private EstadoPagoMesRow? PreviousGeneratedRow(int anio, int mes)
    {
        // Used by DuplicarAnteriorCommand's predicate to require an earlier generated row to copy.
        return workflowCoordinator.PreviousGeneratedRow(anio, mes);
    }

    private List<EstadoPagoMesRow> GeneratedRows()
    {
        // ClampLaterMonths walks the list this returns.
        return workflowCoordinator.GeneratedRows();
    }

    private int MesBase()
    {
        return workflowCoordinator.MesBase(currentRow, SelectedMes);
    }

    // Último mes generado (no incluye pendientes).
    private int LastGeneratedMes()
    {
        return workflowCoordinator.LastGeneratedMes();
    }

    // Próximo mes pendiente.
    private (int anio, int mes)? FirstPendiente()
    {
        // Also sets hayPendienteGenerable in RebuildAll.
        return workflowCoordinator.FirstPendiente();
    }

    private EstadoPagoMesRow? PreviousGeneratedRow(int mes)
    {
        return workflowCoordinator.PreviousGeneratedRow(mes);
    }

    /// <summary>
    /// A chapter name with its line inputs, built once per load. RebuildDetail reuses it to make
    /// fresh row view models on every rebuild.
    /// </summary>
    private sealed class SeccionTemplate
    {
        public SeccionTemplate(string capitulo, List<EstadoPagoPartidaInput> partidas)
        {
            Capitulo = capitulo;
            Partidas = partidas;
        }

        public string Capitulo { get; }
        public List<EstadoPagoPartidaInput> Partidas { get; }
    }

    // -------------------- aside / config --------------------

    /// <summary>Acceso al servicio de deshacer para la vista (WpfUndoService).</summary>
    internal WpfUndoService? UndoService => undo;

    /// <summary>Estado de pago seleccionado (para exportar / duplicar en la vista).</summary>
    public EstadoPagoMesRow? CurrentRow => currentRow;

// -------------------- fuentes para ComboBox --------------------

    public IReadOnlyList<MesOption> OpcionesMesesInicio { get; } = new[]
    {
        new MesOption(1, "1 · Enero"),
        new MesOption(2, "2 · Febrero"),
        new MesOption(3, "3 · Marzo"),
        new MesOption(4, "4 · Abril"),
        new MesOption(5, "5 · Mayo"),
        new MesOption(6, "6 · Junio"),
        new MesOption(7, "7 · Julio"),
        new MesOption(8, "8 · Agosto"),
        new MesOption(9, "9 · Septiembre"),
        new MesOption(10, "10 · Octubre"),
        new MesOption(11, "11 · Noviembre"),
        new MesOption(12, "12 · Diciembre"),
    };

    /// <summary>
    /// Items for OpcionesMesesInicio. Numero covers the same 1–12 range that ConfigMesInicio clamps
    /// to.
    /// </summary>
    public sealed record MesOption(int Numero, string Nombre);

    // -------------------- comandos --------------------

    public RelayCommand<EstadoPagoMesCellVm?> SelectMesCommand { get; }
    public RelayCommand GenerarMesCommand { get; }
    public RelayCommand GenerarEstadoMesCommand { get; }
    public RelayCommand DuplicarAnteriorCommand { get; }
    public RelayCommand AprobarCommand { get; }
    public RelayCommand RegistrarPagoCommand { get; }
    public RelayCommand ReabrirCommand { get; }
    public RelayCommand OpenProjectCommand { get; }
    public RelayCommand ExportarExcelCommand { get; }
    public RelayCommand ExportarPdfCommand { get; }
    public RelayCommand IrAConfiguracionCommand { get; }
    public RelayCommand VolverAEstadosCommand { get; }

    // -------------------- bindings --------------------

    private bool showEmptyState = true;

    /// <summary>
    /// A public view toggle that defaults to true. Nothing in this class reads it.
    /// </summary>
    private bool mostrarAvanceFisico = true;

    public bool HasProject
    {
        get => hasProject;
        private set => SetProperty(ref hasProject, value);
    }

    public bool ShowEmptyState
    {
        get => showEmptyState;
        private set => SetProperty(ref showEmptyState, value);
    }

    public bool IsLoading
    {
        get => isLoading;
        private set => SetProperty(ref isLoading, value);
    }

    public bool CanEdit
    {
        get => canEdit;
        private set => SetProperty(ref canEdit, value);
    }

    public bool CanApprove
    {
        get => canApprove;
        private set => SetProperty(ref canApprove, value);
    }

    /// <summary>
    /// The only selection property with a public setter, so the view can switch tabs directly.
    /// </summary>
    public int SelectedTabIndex
    {
        get => selectedTabIndex;
        set => SetProperty(ref selectedTabIndex, value);
    }

    public bool MostrarAvanceFisico
    {
        get => mostrarAvanceFisico;
        set => SetProperty(ref mostrarAvanceFisico, value);
    }

    /// <summary>
    /// Depends on MuestraUf, so RebuildKpis raises it on every KPI refresh.
    /// </summary>
    public string PageSubtitle
    {
        get
        {
            return MuestraUf
                ? "Cronograma mensual de cobros · valores tomados del Itemizado · moneda UF (referencia CLP al pie)"
                : "Cronograma mensual de cobros · valores tomados del Itemizado · moneda CLP";
        }
    }

    /// <summary>
    /// True cuando la moneda del presupuesto no es CLP (valores mostrados en UF). False cuando
    /// el proyecto está en CLP — los valores se muestran convertidos a CLP.
    /// </summary>
    public bool MuestraUf => !string.Equals(session.ProjectInfo.MonedaPresupuesto, "CLP", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Valor UF/CLP de la sesión, o 39000 si no está definido. Se usa para las referencias en CLP
    /// y para mostrar montos en CLP cuando el proyecto está en CLP.
    /// </summary>
    private decimal UfRate =>
        session.ValorUfClp > 0m ? session.ValorUfClp : PriceConversion.DefaultValorUfClp;

    // Formatea un monto en UF, o convertido a CLP cuando el proyecto está en CLP.
    internal string FormatMoney(decimal valor)
    {
        // In a CLP project the amount is multiplied by UfRate before formatting. Example: 2 at a
        // rate of 38000 is formatted as 76000 CLP.
        return MuestraUf
            ? EstadoPagoFormat.Uf(valor)
            : EstadoPagoFormat.Clp(valor * UfRate);
    }

    // KPIs
    public string KpiContratadoText => FormatMoney(KpiContratado);
    /// <summary>
    /// These texts have no setters. RebuildKpis raises them after the underlying decimals change.
    /// </summary>
    public string KpiAcumText => FormatMoney(KpiAcum);
    public string KpiSaldoText => FormatMoney(KpiSaldo);
    public string KpiRetencionText => FormatMoney(KpiRetencion);

    public decimal KpiContratado
    {
        get => kpiContratado;
        private set => SetProperty(ref kpiContratado, value);
    }

    public decimal KpiAcum
    {
        get => kpiAcum;
        private set => SetProperty(ref kpiAcum, value);
    }

    public decimal KpiSaldo
    {
        get => kpiSaldo;
        private set => SetProperty(ref kpiSaldo, value);
    }

    public decimal KpiRetencion
    {
        get => kpiRetencion;
        private set => SetProperty(ref kpiRetencion, value);
    }

    public decimal KpiAvancePct
    {
        get => kpiAvancePct;
        private set => SetProperty(ref kpiAvancePct, value);
    }

    /// <summary>
    /// The paid-count label "pagados / meses", copied into AvMesesLabel by ApplyAvanceTexts.
    /// </summary>
    private string kpiPagadosLabel = "0 / 0";
    public string KpiPagadosLabel
    {
        get => kpiPagadosLabel;
        private set => SetProperty(ref kpiPagadosLabel, value);
    }

    /// <summary>
    /// Starts at the current year. EnsureSelection replaces it on load whenever that month has no
    /// row.
    /// </summary>
    private int selectedAnio = AppClock.Now.Year;
    public int SelectedAnio
    {
        get => selectedAnio;
        set => SetProperty(ref selectedAnio, value);
    }

    private string calendarTitle = "Calendario de estados";
    public string CalendarTitle
    {
        get => calendarTitle;
        private set => SetProperty(ref calendarTitle, value);
    }

    public ObservableCollection<EstadoPagoMesCellVm> Meses { get; } = new();

    /// <summary>
    /// Must stay 1–12, because the month-name arrays are indexed by SelectedMes - 1. It changes
    /// only through EnsureSelection, SelectMes and GenerateMonth.
    /// </summary>
    private int selectedMes = 1;
    public int SelectedMes
    {
        get => selectedMes;
        private set => SetProperty(ref selectedMes, value);
    }

    public bool MesEmptyVisible
    {
        get => mesEmptyVisible;
        private set => SetProperty(ref mesEmptyVisible, value);
    }

    public bool DetailVisible
    {
        get => detailVisible;
        private set => SetProperty(ref detailVisible, value);
    }

    public bool IsMesEditable
    {
        get => isMesEditable;
        private set => SetProperty(ref isMesEditable, value);
    }

    private string mesEmptyTitle = string.Empty;
    public string MesEmptyTitle
    {
        get => mesEmptyTitle;
        private set => SetProperty(ref mesEmptyTitle, value);
    }

    private string mesEmptyDesc = string.Empty;
    public string MesEmptyDesc
    {
        get => mesEmptyDesc;
        private set => SetProperty(ref mesEmptyDesc, value);
    }

    private string mesEmptyGenerarLabel = string.Empty;
    public string MesEmptyGenerarLabel
    {
        get => mesEmptyGenerarLabel;
        private set => SetProperty(ref mesEmptyGenerarLabel, value);
    }

    private string detalleTitulo = string.Empty;
    public string DetalleTitulo
    {
        get => detalleTitulo;
        private set => SetProperty(ref detalleTitulo, value);
    }

    private string detalleSub = string.Empty;
    public string DetalleSub
    {
        get => detalleSub;
        private set => SetProperty(ref detalleSub, value);
    }

    private string badgeLabel = "Pendiente";
    public string BadgeLabel
    {
        get => badgeLabel;
        private set => SetProperty(ref badgeLabel, value);
    }

    private string badgeKind = "Muted";
    public string BadgeKind
    {
        get => badgeKind;
        private set => SetProperty(ref badgeKind, value);
    }

    private string tableNoteText = string.Empty;
    public string TableNoteText
    {
        get => tableNoteText;
        private set => SetProperty(ref tableNoteText, value);
    }

    /// <summary>
    /// Bound to the detail table, and rebuilt only by RebuildDetail.
    /// </summary>
    public ObservableCollection<EstadoPagoSeccionVm> Secciones { get; } = new();
    /// <summary>
    /// The flat list of all line inputs in itemizado order, used by every calculation.
    /// </summary>
    private List<EstadoPagoPartidaInput> partidas = new();
    private readonly List<SeccionTemplate> seccionesTemplate = new();
    /// <summary>
    /// Month totals keyed by (year, month), refilled by RecomputeMonthTotals before each use.
    /// </summary>
    private readonly Dictionary<(int Anio, int Mes), EstadoPagoMesCalc> totalesPorMes = new();

    private string totTrabajoMesText = "—";
    public string TotTrabajoMesText
    {
        get => totTrabajoMesText;
        private set => SetProperty(ref totTrabajoMesText, value);
    }

    private string totAcumText = "—";
    public string TotAcumText
    {
        get => totAcumText;
        private set => SetProperty(ref totAcumText, value);
    }

    private string totRecuperoLabel = "Recupero de anticipo";
    public string TotRecuperoLabel
    {
        get => totRecuperoLabel;
        private set => SetProperty(ref totRecuperoLabel, value);
    }

    private string totRecuperoText = "—";
    public string TotRecuperoText
    {
        get => totRecuperoText;
        private set => SetProperty(ref totRecuperoText, value);
    }

    private string totRetencionLabel = "Retención garantía";
    public string TotRetencionLabel
    {
        get => totRetencionLabel;
        private set => SetProperty(ref totRetencionLabel, value);
    }

    private string totRetencionText = "—";
    public string TotRetencionText
    {
        get => totRetencionText;
        private set => SetProperty(ref totRetencionText, value);
    }

    private string totNetoText = "—";
    public string TotNetoText
    {
        get => totNetoText;
        private set => SetProperty(ref totNetoText, value);
    }

    private string totIvaLabel = "IVA";
    public string TotIvaLabel
    {
        get => totIvaLabel;
        private set => SetProperty(ref totIvaLabel, value);
    }

    private string totIvaText = "—";
    public string TotIvaText
    {
        get => totIvaText;
        private set => SetProperty(ref totIvaText, value);
    }

    private string totMesLabel = "Total a pagar";
    public string TotMesLabel
    {
        get => totMesLabel;
        private set => SetProperty(ref totMesLabel, value);
    }

    private string totTotalText = "—";
    public string TotTotalText
    {
        get => totTotalText;
        private set => SetProperty(ref totTotalText, value);
    }

    private string resumenSub = "—";
    public string ResumenSub
    {
        get => resumenSub;
        private set => SetProperty(ref resumenSub, value);
    }

    private string resumenBadgeLabel = "Pendiente";
    public string ResumenBadgeLabel
    {
        get => resumenBadgeLabel;
        private set => SetProperty(ref resumenBadgeLabel, value);
    }

    private string resumenBadgeKind = "Muted";
    public string ResumenBadgeKind
    {
        get => resumenBadgeKind;
        private set => SetProperty(ref resumenBadgeKind, value);
    }

    private string resTotalText = "—";
    public string ResTotalText
    {
        get => resTotalText;
        private set => SetProperty(ref resTotalText, value);
    }

    private string resClpText = "Genera el mes para ver el cálculo";
    public string ResClpText
    {
        get => resClpText;
        private set => SetProperty(ref resClpText, value);
    }

    private string resMesText = "—";
    public string ResMesText
    {
        get => resMesText;
        private set => SetProperty(ref resMesText, value);
    }

    private string resAcumText = "—";
    public string ResAcumText
    {
        get => resAcumText;
        private set => SetProperty(ref resAcumText, value);
    }

    private string resPctText = "—";
    public string ResPctText
    {
        get => resPctText;
        private set => SetProperty(ref resPctText, value);
    }

    private string resReteMesText = "—";
    public string ResReteMesText
    {
        get => resReteMesText;
        private set => SetProperty(ref resReteMesText, value);
    }

    private string resReteAcumText = "—";
    public string ResReteAcumText
    {
        get => resReteAcumText;
        private set => SetProperty(ref resReteAcumText, value);
    }

    private string resAntSaldoText = "—";
    public string ResAntSaldoText
    {
        get => resAntSaldoText;
        private set => SetProperty(ref resAntSaldoText, value);
    }

    /// <summary>
    /// Fixed help text for the configuration tab.
    /// </summary>
    public string ConfigHint { get; } =
        "El recupero de anticipo es proporcional al avance acumulado. La retención garantía se aplica sobre el trabajo del mes. Cambia un valor y el estado se recalcula en vivo.";

    private string avPctText = "—";
    public string AvPctText
    {
        get => avPctText;
        private set => SetProperty(ref avPctText, value);
    }

    public double AvFillPct
    {
        get => avFillPct;
        private set => SetProperty(ref avFillPct, value);
    }

    private string avLeftText = string.Empty;
    public string AvLeftText
    {
        get => avLeftText;
        private set => SetProperty(ref avLeftText, value);
    }

    private string avRightText = string.Empty;
    public string AvRightText
    {
        get => avRightText;
        private set => SetProperty(ref avRightText, value);
    }

    private string avEjecText = "—";
    public string AvEjecText
    {
        get => avEjecText;
        private set => SetProperty(ref avEjecText, value);
    }

    private string avSaldoText = "—";
    public string AvSaldoText
    {
        get => avSaldoText;
        private set => SetProperty(ref avSaldoText, value);
    }

    private string avMesesLabel = "0 / 0";
    public string AvMesesLabel
    {
        get => avMesesLabel;
        private set => SetProperty(ref avMesesLabel, value);
    }

    /// <summary>Texto read-only que muestra el período de obra derivado (Mes 1 → último mes).
    /// Formato: "Marzo 2026  →  Diciembre 2026  (10 meses)".</summary>
    public string ConfigPeriodoObraTexto
    {
        // Clamps the start month only for display and maps period index CantMeses - 1, floored at
        // 0, to the end month. With CantMeses 0 or less, the end month is the one for index 0.
        get
        {
            var cfg = session?.EstadoPagoConfig;
            if (cfg is null) return "No configurado";
            var mesInicio = Math.Clamp(cfg.MesInicio, 1, 12);
            var (anioFin, mesFin) = EstadoPagoCalculator.GetMonthForPeriod(cfg, Math.Max(0, cfg.CantMeses - 1));
            return $"{EstadoPagoFormat.MesesNombres[mesInicio - 1]} {cfg.Anio}  →  {EstadoPagoFormat.MesesNombres[mesFin - 1]} {anioFin}  ({cfg.CantMeses} meses)";
        }
    }

    /// <summary>
    /// Default plazo before the session is read. SyncConfigFromSession overwrites it on load.
    /// </summary>
    private int configCantMeses = 12;
    /// <summary>
    /// Mes del calendario en el que inicia el plazo (1 = Enero … 12 = Diciembre).
    /// Controla la posición de la primera columna del calendario.
    /// </summary>
    private int configMesInicio = 1;
    /// <summary>
    /// Clamps the value, stops when it is unchanged, and refreshes the period text. Without edit
    /// rights only the local field changes and the session is left as it was. Otherwise it pushes
    /// an undo point, writes the session config, marks it dirty and rebuilds. Example: 15 is stored
    /// as 12.
    /// </summary>
    public int ConfigMesInicio
    {
        get => configMesInicio;
        set
        {
            var clamped = Math.Clamp(value, 1, 12);
            if (!SetProperty(ref configMesInicio, clamped)) return;
            OnPropertyChanged(nameof(ConfigPeriodoObraTexto));
            if (!CanEdit) return;
            undo?.PushUndoPoint(session, "Modificar mes de inicio de obra");
            session.EstadoPagoConfig.MesInicio = clamped;
            session.MarkDirty(ProjectDirtyScope.EstadosPago);
            RebuildAll();
        }
    }
    /// <summary>
    /// Same flow as ConfigMesInicio, with the year clamped to 2000–2100. Example: 1999 becomes
    /// 2000.
    /// </summary>
    public int ConfigAnio
    {
        get => configAnio;
        set
        {
            var clamped = value;
            if (clamped < 2000) clamped = 2000;
            if (clamped > 2100) clamped = 2100;
            if (!SetProperty(ref configAnio, clamped)) return;
            OnPropertyChanged(nameof(ConfigPeriodoObraTexto));
            if (!CanEdit) return;
            undo?.PushUndoPoint(session, "Modificar año base de obra");
            session.EstadoPagoConfig.Anio = clamped;
            session.MarkDirty(ProjectDirtyScope.EstadosPago);
            RebuildAll();
        }
    }
    /// <summary>
    /// Same flow, with the plazo clamped to 1–48 months, which bounds the number of calendar cells.
    /// </summary>
    public int ConfigCantMeses
    {
        get => configCantMeses;
        set
        {
            var clamped = value;
            if (clamped < 1) clamped = 1;
            if (clamped > 48) clamped = 48;
            if (!SetProperty(ref configCantMeses, clamped)) return;
            OnPropertyChanged(nameof(ConfigPeriodoObraTexto));
            if (!CanEdit) return;
            undo?.PushUndoPoint(session, "Modificar plazo en meses de obra");
            session.EstadoPagoConfig.CantMeses = clamped;
            session.MarkDirty(ProjectDirtyScope.EstadosPago);
            RebuildAll();
        }
    }

    private decimal configAnticipoPct = 10;
    /// <summary>
    /// Same flow, clamped to 0–100. It does not raise ConfigPeriodoObraTexto, because the period
    /// does not depend on this value.
    /// </summary>
    public decimal ConfigAnticipoPct
    {
        get => configAnticipoPct;
        set
        {
            var clamped = value;
            if (clamped < 0) clamped = 0;
            if (clamped > 100) clamped = 100;
            if (!SetProperty(ref configAnticipoPct, clamped)) return;
            if (!CanEdit) return;
            undo?.PushUndoPoint(session, "Modificar porcentaje de anticipo");
            session.EstadoPagoConfig.AnticipoPct = clamped;
            session.MarkDirty(ProjectDirtyScope.EstadosPago);
            RebuildAll();
        }
    }

    private decimal configRetencionPct = 5;
    /// <summary>
    /// Same flow and 0–100 clamp. The new percentage appears in TotRetencionLabel after the
    /// rebuild.
    /// </summary>
    public decimal ConfigRetencionPct
    {
        get => configRetencionPct;
        set
        {
            var clamped = value;
            if (clamped < 0) clamped = 0;
            if (clamped > 100) clamped = 100;
            if (!SetProperty(ref configRetencionPct, clamped)) return;
            if (!CanEdit) return;
            undo?.PushUndoPoint(session, "Modificar porcentaje de retención");
            session.EstadoPagoConfig.RetencionPct = clamped;
            session.MarkDirty(ProjectDirtyScope.EstadosPago);
            RebuildAll();
        }
    }

    private decimal configIvaPct = 19;
    /// <summary>
    /// Same flow and 0–100 clamp. The new percentage appears in TotIvaLabel after the rebuild.
    /// </summary>
    public decimal ConfigIvaPct
    {
        get => configIvaPct;
        set
        {
            var clamped = value;
            if (clamped < 0) clamped = 0;
            if (clamped > 100) clamped = 100;
            if (!SetProperty(ref configIvaPct, clamped)) return;
            if (!CanEdit) return;
            undo?.PushUndoPoint(session, "Modificar porcentaje de IVA");
            session.EstadoPagoConfig.IvaPct = clamped;
            session.MarkDirty(ProjectDirtyScope.EstadosPago);
            RebuildAll();
        }
    }
}
