/*
 * Manages the list of change orders stored in the shared project session. Reload rebuilds Items
 * from the session's orders, newest first, filtered by state and search text. RefreshSummary then
 * raises the totals, amounts and command availability. Each command that changes data runs in the
 * same order: check read-only mode and the state machine, resolve the session row by Id, record an
 * undo entry, mutate, mark the session dirty, Reload, then reselect by Id. Amounts are held in UF
 * and converted to CLP through UfRate when the budget currency is CLP. Editor, confirmation and
 * save-path dialogs go through replaceable delegate fields.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Features.Dashboard;

namespace MileTo.Wpf.Features.ChangeOrders;

public sealed partial class ChangeOrdersViewModel : ObservableObject, IDisposable, IRefreshablePage
{
    /// <summary>
    /// Shared project state: source of the orders, the read-only flag, project info, cubicación and
    /// the UF value. Every mutation here writes into it and marks it dirty.
    /// </summary>
    private readonly BudgetProjectSession _session;
    private readonly WpfUndoService       _undo;
    /// <summary>
    /// The presenter and workspace are only used together by GetContractPartidas; if either is
    /// null, that method takes the direct calculation path.
    /// </summary>
    private readonly ItemizadoPresenter?  _itemizadoPresenter;
    private readonly IItemizadoWorkspaceService? _itemizadoWorkspace;
    /// <summary>
    /// Only forwarded to the editor dialog; it is never read elsewhere in this class.
    /// </summary>
    private readonly IPriceBankStore?     _priceBankStore;

    /// <summary>
    /// Rebuilt from scratch on every Reload. Each row gets its 1-based position in the filtered
    /// list and FormatDelta, so deltas follow the budget currency.
    /// </summary>
    public ObservableCollection<ChangeOrderRowVm> Items { get; } = new();

    /// <summary>
    /// Setting Selected raises every dependent Can* flag for bindings. The RelayCommand CanExecute
    /// events are only raised in RefreshSummary, which runs at the end of each Reload.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEdit))]
    [NotifyPropertyChangedFor(nameof(CanDelete))]
    [NotifyPropertyChangedFor(nameof(CanDuplicate))]
    [NotifyPropertyChangedFor(nameof(CanEnviarRevision))]
    [NotifyPropertyChangedFor(nameof(CanAprobar))]
    [NotifyPropertyChangedFor(nameof(CanRechazar))]
    [NotifyPropertyChangedFor(nameof(CanReabrir))]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    private ChangeOrderRowVm? _selected;

    public bool HasSelection    => Selected != null;
    /// <summary>
    /// Duplicating is allowed for any state, including locked ones, because the copy always starts
    /// as Borrador.
    /// </summary>
    public bool CanDuplicate    => Selected != null && !_session.IsReadOnly;
    public bool CanEdit         => Selected != null
                                   && !ChangeOrderStateMachine.IsLocked(Selected.Estado)
                                   && !_session.IsReadOnly;
    public bool CanDelete       => Selected != null
                                   && !ChangeOrderStateMachine.IsLocked(Selected.Estado)
                                   && !_session.IsReadOnly;
    public bool CanEnviarRevision => Selected != null
        && ChangeOrderStateMachine.IsTransitionAllowed(Selected.Estado, "En revisión")
        && !_session.IsReadOnly;
    public bool CanAprobar        => Selected != null
        && ChangeOrderStateMachine.IsTransitionAllowed(Selected.Estado, "Aprobado")
        && !_session.IsReadOnly;
    public bool CanRechazar       => Selected != null
        && ChangeOrderStateMachine.IsTransitionAllowed(Selected.Estado, "Rechazado")
        && !_session.IsReadOnly;
    /// <summary>
    /// Reopening needs both an allowed transition to Borrador and a current state of exactly
    /// "Rechazado", so other states that may move to Borrador do not enable it.
    /// </summary>
    public bool CanReabrir        => Selected != null
        && ChangeOrderStateMachine.IsTransitionAllowed(Selected.Estado, "Borrador")
        && Selected.Estado == "Rechazado"
        && !_session.IsReadOnly;

    public RelayCommand AddNewCommand              { get; }
    public RelayCommand EditSelectedCommand        { get; }
    public RelayCommand DeleteSelectedCommand      { get; }
    public RelayCommand DuplicateSelectedCommand   { get; }
    /// <summary>
    /// These two commands are built without a CanExecute predicate; their methods check read-only
    /// mode and the state machine themselves.
    /// </summary>
    public RelayCommand AvanzarASolicitadoCommand  { get; }
    public RelayCommand AvanzarAEnAprobacionCommand { get; }
    public RelayCommand EnviarRevisionCommand       { get; }
    public RelayCommand AprobarSelectedCommand      { get; }
    public RelayCommand RechazarSelectedCommand     { get; }
    public RelayCommand ReabrirSelectedCommand      { get; }
    public RelayCommand RefreshCommand              { get; }
    public RelayCommand ClearFiltersCommand         { get; }
    public RelayCommand ExportPdfCommand            { get; }
    public RelayCommand ExportExcelCommand          { get; }
    public RelayCommand ExportListPdfCommand        { get; }
    public RelayCommand ExportListExcelCommand      { get; }

    /// <summary>
    /// An empty string means no state filter. Any change runs OnFilterEstadoChanged, which reloads
    /// the list.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFilterAll))]
    [NotifyPropertyChangedFor(nameof(IsFilterBorrador))]
    [NotifyPropertyChangedFor(nameof(IsFilterEnRevision))]
    [NotifyPropertyChangedFor(nameof(IsFilterAprobado))]
    [NotifyPropertyChangedFor(nameof(IsFilterRechazado))]
    private string _filterEstado = ""; // empty = all

    [ObservableProperty]
    private string _searchText = "";

    /// <summary>
    /// Flags for the filter buttons; exactly one is true at a time, because the other values are
    /// exact strings.
    /// </summary>
    public bool IsFilterAll         => string.IsNullOrEmpty(FilterEstado);
    public bool IsFilterBorrador    => FilterEstado == "Borrador";
    public bool IsFilterEnRevision  => FilterEstado == "En revisión";
    public bool IsFilterAprobado    => FilterEstado == "Aprobado";
    public bool IsFilterRechazado   => FilterEstado == "Rechazado";

    /// <summary>
    /// These counts cover every order in the session, not just the filtered Items, so the filter
    /// buttons show full totals.
    /// </summary>
    public int CountAll        => TotalOrdenes;
    public int CountBorrador   => TotalBorrador;
    public int CountEnRevision => TotalEnRevision;
    public int CountAprobado   => TotalAprobado;
    public int CountRechazado  => TotalRechazado;

    public RelayCommand SetFilterAllCommand        { get; }
    public RelayCommand SetFilterBorradorCommand   { get; }
    public RelayCommand SetFilterEnRevisionCommand { get; }
    public RelayCommand SetFilterAprobadoCommand   { get; }
    public RelayCommand SetFilterRechazadoCommand  { get; }

    /// <summary>Y.59 — override de testing para el editor de OC.</summary>
    internal Func<ChangeOrderRow, bool, bool> ShowEditor =
        (oc, isNew) => ChangeOrderEditorDialog.Show(oc, isNew, muestraUf: true, ufRate: 0, contractPartidas: null, baseProjectCubicacion: null, priceBankStore: null, session: null);

    /// <summary>Ruta de destino de una exportación (nombre sugerido, filtro); null si se cancela.</summary>
    internal Func<string, string, string?> PromptExportPath = (defaultName, filter) =>
    {
        // AddExtension appends the filter's extension when the user types a name without one.
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = defaultName, Filter = filter, AddExtension = true };
        // ShowDialog returns a nullable bool, so both false and null (cancelled) give a null path.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    };

    /// <summary>Y.59 — override de testing para el confirmo de eliminación.</summary>
    internal Func<string, bool> ConfirmDelete = (msg) =>
        WpfDialogService.Confirm("Eliminar orden de cambio", msg, destructive: true);

    /// <summary>Y.59 — override de testing para transiciones de estado.</summary>
    internal Func<string, string, bool> ConfirmTransition = (title, msg) =>
        WpfDialogService.Confirm(title, msg, destructive: false);

    /// <summary>
    /// Takes all dependencies from the app host and hands them to the DI constructor below.
    /// </summary>
    public ChangeOrdersViewModel(WpfAppHost host)
        : this(host.Session, host.UndoService, host.Itemizado, host.ItemizadoWorkspace, host.PriceBankStore)
    { }

    /// <summary>
    /// ActivatorUtilitiesConstructor marks this overload as the one dependency injection uses when
    /// several constructors exist.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public ChangeOrdersViewModel(BudgetProjectSession session, WpfUndoService undo,
                                 ItemizadoPresenter? itemizadoPresenter = null,
                                 IItemizadoWorkspaceService? itemizadoWorkspace = null,
                                 IPriceBankStore? priceBankStore = null)
    {
        _session            = session;
        _undo               = undo;
        _itemizadoPresenter = itemizadoPresenter;
        _itemizadoWorkspace = itemizadoWorkspace;
        _priceBankStore     = priceBankStore;

        // Adding needs an open project (non-empty project path) and a writable session.
        AddNewCommand               = new RelayCommand(AddNew,               () => HasProject && !_session.IsReadOnly);
        EditSelectedCommand         = new RelayCommand(EditSelected,         () => CanEdit);
        DeleteSelectedCommand       = new RelayCommand(DeleteSelected,       () => CanDelete);
        DuplicateSelectedCommand    = new RelayCommand(DuplicateSelected,    () => CanDuplicate);
        AvanzarASolicitadoCommand   = new RelayCommand(AvanzarASolicitado);
        AvanzarAEnAprobacionCommand = new RelayCommand(AvanzarAEnAprobacion);
        EnviarRevisionCommand       = new RelayCommand(EnviarARevision,      () => CanEnviarRevision);
        AprobarSelectedCommand      = new RelayCommand(AprobarSelected,      () => CanAprobar);
        RechazarSelectedCommand     = new RelayCommand(RechazarSelected,     () => CanRechazar);
        ReabrirSelectedCommand      = new RelayCommand(ReabrirSelected,      () => CanReabrir);
        RefreshCommand              = new RelayCommand(Refresh);
        ClearFiltersCommand         = new RelayCommand(ClearFilters);
        // Exports only read data, so they depend on the selection alone and stay available in
        // read-only mode.
        ExportPdfCommand            = new RelayCommand(() => ExportSelected(pdf: true),  () => HasSelection);
        ExportExcelCommand          = new RelayCommand(() => ExportSelected(pdf: false), () => HasSelection);
        // Enabled by the total number of orders in the session, so an active filter that hides
        // every row still allows exporting the list.
        ExportListPdfCommand        = new RelayCommand(() => ExportList(pdf: true),      () => HasProject && TotalOrdenes > 0);
        ExportListExcelCommand      = new RelayCommand(() => ExportList(pdf: false),     () => HasProject && TotalOrdenes > 0);
        SetFilterAllCommand         = new RelayCommand(SetFilterAll);
        SetFilterBorradorCommand    = new RelayCommand(SetFilterBorrador);
        SetFilterEnRevisionCommand  = new RelayCommand(SetFilterEnRevision);
        SetFilterAprobadoCommand    = new RelayCommand(SetFilterAprobado);
        SetFilterRechazadoCommand   = new RelayCommand(SetFilterRechazado);

        // Y.59 — wire ShowEditor para producción (reemplaza la implementación por defecto)
        ShowEditor = (oc, isNew) => ChangeOrderEditorDialog.Show(
            oc, isNew,
            muestraUf:             MuestraUf,
            ufRate:                UfRate,
            contractPartidas:      GetContractPartidas(),
            baseProjectCubicacion: _session.Cubicacion,
            priceBankStore:        _priceBankStore,
            session:               _session);

        // Runs after all commands are assigned, so the RaiseCanExecuteChanged calls inside
        // RefreshSummary reach real instances.
        Reload();
    }

    /// <summary>
    /// Builds the contract line picker for the editor. It first tries the workspace page state with
    /// effective unit prices. If that path is unavailable, throws, or yields no rows, it derives
    /// unit prices from cubicación totals divided by the itemized quantity.
    /// </summary>
    public System.Collections.Generic.List<ChangeOrderPartidaPickerItem> GetContractPartidas()
    {
        var list = new System.Collections.Generic.List<ChangeOrderPartidaPickerItem>();

        // Ruta canónica: usa precios unitarios efectivos de ItemizadoWorkspace
        if (_itemizadoWorkspace != null && _itemizadoPresenter != null)
        {
            // Any exception in this block is swallowed, and execution continues to the direct path
            // below.
            try
            {
                var pageState = _itemizadoWorkspace.BuildPageState(_itemizadoPresenter, _session);
                // Title rows are excluded because they carry no quantity or price.
                foreach (var r in pageState.Rows.Where(r => !r.EsTitulo))
                {
                    decimal puUf       = r.UnitPriceUf;
                    // CLP is rounded to whole pesos, half away from zero. For example, 2.5 UF ×
                    // 39,000 = 97,500 CLP.
                    decimal puClp      = System.Math.Round(puUf * UfRate, 0, System.MidpointRounding.AwayFromZero);
                    list.Add(new ChangeOrderPartidaPickerItem
                    {
                        Id               = r.Id,
                        Item             = r.Item,
                        Descripcion      = r.Descripcion,
                        Unidad           = r.Unidad,
                        CantidadContrato = r.Cantidad,
                        PrecioUnitarioUf  = puUf,
                        PrecioUnitarioClp = puClp,
                        MuestraUf         = MuestraUf,
                    });
                }
                // An empty result is treated like a failure and falls through to the direct
                // calculation.
                if (list.Count > 0) return list;
            }
            catch { /* fallback a directo abajo */ }
        }

        // Fallback directo
        var cubicacionByItemId = _session.Cubicacion
            .Where(c => !string.IsNullOrWhiteSpace(c.ItemId))
            .GroupBy(c => c.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        // Before this loop, cubicación rows with a blank ItemId are dropped and grouped by ItemId
        // ignoring case, so item Ids match in any case.
        foreach (var item in _session.Itemizado.Where(i => !i.EsTitulo))
        {
            decimal cantidad   = item.Cantidad;
            decimal totalClp   = 0;
            decimal totalUf    = 0;
            // An item without related cubicación rows keeps totals of 0, so its unit prices end up
            // 0.
            if (cubicacionByItemId.TryGetValue(item.Id, out var relacionados))
            {
                // The CLP total adds quantity × (material + labor, with fallbacks) over every
                // related row. The UF total adds each row's UfTotal.
                totalClp = relacionados.Sum(c => c.Cantidad * (c.MatClpConFallback + c.MoClpConFallback));
                totalUf  = relacionados.Sum(c => c.UfTotal);
            }
            // Example: a related UF total of 30 over a contract quantity of 12 gives 2.5 UF per
            // unit.
            decimal puUf  = cantidad > 0 ? totalUf / cantidad : 0;
            // With a positive quantity, CLP comes from the CLP totals and is not converted from
            // UF. With a zero or negative quantity, puUf is already 0, so this also gives 0.
            decimal puClp = cantidad > 0 ? totalClp / cantidad : UfRate > 0 ? puUf * UfRate : 0;

            list.Add(new ChangeOrderPartidaPickerItem
            {
                Id               = item.Id,
                Item             = item.Item,
                Descripcion      = item.Descripcion,
                Unidad           = item.Unidad,
                CantidadContrato = cantidad,
                PrecioUnitarioUf  = puUf,
                PrecioUnitarioClp = puClp,
                MuestraUf         = MuestraUf,
            });
        }
        return list;
    }

    // ── IRefreshablePage ──────────────────────────────────────────
    public void Refresh() => Reload();

    // ── Commands ──────────────────────────────────────────────────

    public void AddNew()
    {
        // Repeats the command's guard because the method is public and can be called directly.
        if (!HasProject || _session.IsReadOnly) return;
        // The new row takes the next OC number and copies general-expense and profit percentages
        // from the project info. It is not yet in the session.
        var oc = new ChangeOrderRow
        {
            Numero           = NextNumero(),
            Titulo           = "Nueva orden de cambio",
            Estado           = "Borrador",
            CreadoPor        = _session.ProjectInfo.UsuarioNombre,
            GastosGeneralesPct = _session.ProjectInfo.GastosGeneralesPct,
            UtilidadPct      = _session.ProjectInfo.UtilidadPct,
        };

        // Y.55 cerrado 2026-05-31: snapshot antes del editor; el mismo snapshot
        // sirve si se confirma (agregar tras abrir dialog) o se cancela sin
        // tocar el session. Si el usuario acepta, recién pusheamos al stack.
        var preOpenSnapshot = _session.CreateSnapshot();
        // On cancel, nothing is pushed to the undo stack, and the unsaved row is simply dropped.
        if (!ShowEditor(oc, true)) return;

        // The snapshot from before the dialog is pushed only now, so undoing removes the added
        // order.
        _undo.PushSnapshot(preOpenSnapshot, "Nueva orden de cambio");
        _session.OrdenesCambio.Add(oc);
        _session.MarkDirty(ProjectDirtyScope.OrdenesCambio);
        // Reload recreates every row view model, so the new order is found again by Id to select
        // it.
        Reload();
        // Select the new item
        Selected = Items.FirstOrDefault(i => i.Id == oc.Id);
    }

    public void EditSelected()
    {
        // The property pattern captures a non-null Selected into sel for the checks below.
        if (_session.IsReadOnly || Selected is not { } sel) return;
        if (ChangeOrderStateMachine.IsLocked(sel.Estado)) return; // defensive — should not be possible from UI

        // The editor works on the session's own row, resolved from the view-model row by Id.
        var oc = FindRow(sel.Id);
        if (oc == null) return;

        // Y.55 cerrado: snapshot ANTES de editor (si se confirma, push; si se
        // cancela, snapshot se descarta sin tocar el stack).
        var preSnap = _session.CreateSnapshot();
        // A cancelled edit records no undo entry, does not update FechaModificacion and does not
        // mark the session dirty.
        if (!ShowEditor(oc, false)) return;

        _undo.PushSnapshot(preSnap, "Editar orden " + oc.Numero);
        // The modification date is set only for a confirmed edit, after the undo entry is
        // recorded.
        oc.FechaModificacion = AppClock.Now;
        _session.MarkDirty(ProjectDirtyScope.OrdenesCambio);
        Reload();
        // Row view models are recreated by Reload, so the selection is restored by Id.
        Selected = Items.FirstOrDefault(i => i.Id == oc.Id);
    }

    /// <summary>
    /// Unlike edit and delete, there is no lock check. Locked orders can be copied, and the copy
    /// starts as Borrador.
    /// </summary>
    public void DuplicateSelected()
    {
        if (_session.IsReadOnly || Selected is not { } sel) return;
        var existing = FindRow(sel.Id);
        if (existing == null) return;

        // Amounts, percentages, note and lines are copied; the number, author and state are set
        // fresh. Each line is a new object, and Materiales becomes a new list holding the same
        // CubicacionRow references.
        var newOc = new ChangeOrderRow
        {
            Numero             = NextNumero(),
            Titulo             = existing.Titulo + " (Copia)",
            Estado             = "Borrador",
            CreadoPor          = _session.ProjectInfo.UsuarioNombre,
            PresupuestoBaseEstado = existing.PresupuestoBaseEstado,
            GastosGeneralesPct = existing.GastosGeneralesPct,
            UtilidadPct        = existing.UtilidadPct,
            DeltaCostoUf       = existing.DeltaCostoUf,
            DeltaGastosGeneralesUf = existing.DeltaGastosGeneralesUf,
            DeltaUtilidadUf    = existing.DeltaUtilidadUf,
            DeltaVentaUf       = existing.DeltaVentaUf,
            Nota               = existing.Nota,
            Lineas             = existing.Lineas.Select(l => new ChangeOrderLineRow
            {
                ItemId           = l.ItemId,
                Item             = l.Item,
                DescripcionPartida = l.DescripcionPartida,
                TipoCambio       = l.TipoCambio,
                Unidad           = l.Unidad,
                EsContractual    = l.EsContractual,
                CantidadBase     = l.CantidadBase,
                CantidadAdicional = l.CantidadAdicional,
                CantidadNueva    = l.CantidadNueva,
                PrecioUnitarioContratoClp = l.PrecioUnitarioContratoClp,
                PrecioUnitarioContratoUf  = l.PrecioUnitarioContratoUf,
                SubtotalClp      = l.SubtotalClp,
                SubtotalUf       = l.SubtotalUf,
                CostoBaseUf      = l.CostoBaseUf,
                CostoNuevoUf     = l.CostoNuevoUf,
                DeltaCostoUf     = l.DeltaCostoUf,
                Nota             = l.Nota,
                Materiales       = l.Materiales != null ? new System.Collections.Generic.List<CubicacionRow>(l.Materiales) : new System.Collections.Generic.List<CubicacionRow>(),
            }).ToList(),
        };

        // No dialog is involved, so the snapshot is pushed right away, before the row is added.
        var preSnap = _session.CreateSnapshot();
        _undo.PushSnapshot(preSnap, "Duplicar orden " + existing.Numero);
        _session.OrdenesCambio.Add(newOc);
        _session.MarkDirty(ProjectDirtyScope.OrdenesCambio);
        Reload();
        Selected = Items.FirstOrDefault(i => i.Id == newOc.Id);
    }

    public void DeleteSelected()
    {
        if (_session.IsReadOnly || Selected is not { } sel) return;
        if (ChangeOrderStateMachine.IsLocked(sel.Estado)) return; // defensive
        var oc = FindRow(sel.Id);
        if (oc == null) return;
        // The user is asked before anything changes; declining leaves the session and the undo
        // stack untouched.
        if (!ConfirmDelete($"¿Eliminar «{oc.Numero} — {oc.Titulo}»? Esta acción no se puede deshacer."))
            return;

        // The undo point is recorded before removal, so it still contains the order.
        _undo.PushUndoPoint(_session, "Eliminar orden " + oc.Numero);
        _session.OrdenesCambio.Remove(oc);
        _session.MarkDirty(ProjectDirtyScope.OrdenesCambio);
        // The deleted row is no longer in the session, so Reload leaves Selected null.
        Reload();
    }

    // ── Transiciones de estado ─────────────────────────────────────

    /// <summary>Exporta la orden seleccionada a PDF o Excel, en la moneda del presupuesto.</summary>
    public void ExportSelected(bool pdf)
    {
        // Needs both a selection and its matching session row; a stale selection does nothing.
        if (Selected is not { } sel || FindRow(sel.Id) is not { } oc) return;
        // Suggested name example: number "OC-004" as PDF becomes "OC_OC-004.pdf". The filter
        // string follows the SaveFileDialog "label|pattern" format.
        var path = PromptExportPath($"OC_{oc.Numero}{(pdf ? ".pdf" : ".xlsx")}", pdf ? "PDF (*.pdf)|*.pdf" : "Excel (*.xlsx)|*.xlsx");
        // A null or blank path means the dialog was cancelled.
        if (string.IsNullOrWhiteSpace(path)) return;
        RunExport("Exportar orden de cambio", path, () =>
        {
            if (pdf) ChangeOrderPdfExporter.Export(oc, _session.ProjectInfo, MuestraUf, UfRate, path);
            else ChangeOrderExcelExporter.Export(oc, _session.ProjectInfo, MuestraUf, UfRate, path);
        });
    }

    /// <summary>Exporta la planilla de todas las órdenes del proyecto contra el contrato original.</summary>
    public void ExportList(bool pdf)
    {
        // Checks the session's full order count, matching the command's CanExecute.
        if (!HasProject || _session.OrdenesCambio.Count == 0) return;
        var path = PromptExportPath($"Ordenes_de_cambio{(pdf ? ".pdf" : ".xlsx")}", pdf ? "PDF (*.pdf)|*.pdf" : "Excel (*.xlsx)|*.xlsx");
        if (string.IsNullOrWhiteSpace(path)) return;
        // Copies the order list before exporting. The export covers every order in the session,
        // whatever filter is active.
        var orders = _session.OrdenesCambio.ToList();
        RunExport("Exportar órdenes de cambio", path, () =>
        {
            if (pdf) ChangeOrderPdfExporter.ExportList(orders, _session.ProjectInfo, MontoContratoOriginalUf, MuestraUf, UfRate, path);
            else ChangeOrderExcelExporter.ExportList(orders, _session.ProjectInfo, MontoContratoOriginalUf, MuestraUf, UfRate, path);
        });
    }

    /// <summary>
    /// Runs the export and reports the result in a dialog. Success shows only the file name. Any
    /// exception becomes an error dialog with a user-facing message instead of propagating.
    /// </summary>
    private static void RunExport(string title, string path, Action export)
    {
        try
        {
            export();
            WpfDialogService.Info(title, $"Archivo exportado: {System.IO.Path.GetFileName(path)}");
        }
        catch (Exception ex)
        {
            WpfDialogService.Error(title, MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
        }
    }

    public void AvanzarASolicitado()
    {
        // Read-only mode and the state machine are checked; an empty Id simply finds no row and returns.
        if (_session.IsReadOnly || Selected == null
            || !ChangeOrderStateMachine.IsTransitionAllowed(Selected.Estado, "Solicitado")) return;
        // Resolves the session row, since the transition must change the stored order and not the
        // view-model copy.
        var oc = FindRow(Selected?.Id ?? "");
        if (oc == null) return;
        // The undo point is taken before Transition changes the state, so undo restores the
        // previous state.
        _undo.PushUndoPoint(_session, "Presentar orden " + oc.Numero + " a Solicitado");
        Transition(oc, "Solicitado");
    }

    public void AvanzarAEnAprobacion()
    {
        // Same guards as AvanzarASolicitado, for the "En Aprobación" target state.
        if (_session.IsReadOnly || Selected == null
            || !ChangeOrderStateMachine.IsTransitionAllowed(Selected.Estado, "En Aprobación")) return;
        var oc = FindRow(Selected?.Id ?? "");
        if (oc == null) return;
        _undo.PushUndoPoint(_session, "Pasar orden " + oc.Numero + " a En Aprobación");
        Transition(oc, "En Aprobación");
    }

    public void EnviarARevision()
    {
        // Re-checks the flag because the method is public; the flag already covers read-only mode
        // and the state machine.
        if (!CanEnviarRevision || Selected == null) return;
        var oc = FindRow(Selected.Id);
        if (oc == null) return;
        _undo.PushUndoPoint(_session, "Enviar a revisión " + oc.Numero);
        Transition(oc, "En revisión");
    }

    public void AprobarSelected()
    {
        if (!CanAprobar || Selected == null) return;
        var oc = FindRow(Selected.Id);
        if (oc == null) return;
        // Confirmation comes before the undo point, so declining leaves no undo entry.
        if (!ConfirmTransition("Aprobar orden",
                "¿Aprobar «" + oc.Numero + "»? Una vez aprobada no podrá editarse."))
            return;
        _undo.PushUndoPoint(_session, "Aprobar orden " + oc.Numero);
        Transition(oc, "Aprobado");
    }

    public void RechazarSelected()
    {
        // Rejection also asks for confirmation before the undo point is recorded.
        if (!CanRechazar || Selected == null) return;
        var oc = FindRow(Selected.Id);
        if (oc == null) return;
        if (!ConfirmTransition("Rechazar orden",
                "¿Rechazar «" + oc.Numero + "»?"))
            return;
        _undo.PushUndoPoint(_session, "Rechazar orden " + oc.Numero);
        Transition(oc, "Rechazado");
    }

    public void ReabrirSelected()
    {
        // Only a rejected order passes this guard; reopening sends it back to Borrador.
        if (!CanReabrir || Selected == null) return;
        var oc = FindRow(Selected.Id);
        if (oc == null) return;
        if (!ConfirmTransition("Reabrir orden",
                "¿Reabrir «" + oc.Numero + "» y pasarla a Borrador?"))
            return;
        _undo.PushUndoPoint(_session, "Reabrir orden " + oc.Numero);
        Transition(oc, "Borrador");
    }

    // ── Properties for the editor panel ───────────────────────────

    public bool MuestraUf =>
        !string.Equals(_session.ProjectInfo.MonedaPresupuesto, "CLP", StringComparison.OrdinalIgnoreCase);

    /// <summary>Valor UF vigente del presupuesto; fallback 39.000 si no está cargado.</summary>
    private decimal UfRate =>
        _session.ValorUfClp > 0m ? _session.ValorUfClp : 39_000m;

    /// <summary>UF → string para display (cuando MuestraUf) o CLP (cuando moneda es CLP).</summary>
    public string MontoAprobadoDisplay =>
        FormatMonto(MontoAprobado);

    /// <summary>
    /// Pending amount, formatted like the other totals in UF or whole CLP.
    /// </summary>
    public string MontoPendienteDisplay =>
        FormatMonto(MontoPendiente);

    /// <summary>
    /// Signed format with three decimals, e.g. 1.5 → "+1.500 UF". In CLP, 1.5 × 39,000 = 58,500
    /// goes through ClpSigned and gets a leading "+$ ".
    /// </summary>
    public string ImpactoNetoDisplay =>
        MuestraUf
            ? $"{MontoAprobado:+0.000;-0.000;0.000} UF"
            : ClpSigned(Math.Round(MontoAprobado * UfRate, 0, MidpointRounding.AwayFromZero));

    /// <summary>Y.77 (2026-05-31): monto del contrato original = Σ Project.Cubicacion.UfTotal.</summary>
    public decimal MontoContratoOriginalUf =>
        _session.Cubicacion.Sum(c => c.UfTotal);

    /// <summary>
    /// Contract sum of all cubicación UF totals, shown in the budget currency.
    /// </summary>
    public string MontoContratoOriginalDisplay => FormatMonto(MontoContratoOriginalUf);

    /// <summary>Y.77: total proyectado a la obra = contrato original + OCs aprobadas (delta neto).</summary>
    public decimal TotalProyectadoObraUf => MontoContratoOriginalUf + MontoAprobado;
    /// <summary>
    /// Original contract plus the net delta of approved orders.
    /// </summary>
    public string TotalProyectadoObraDisplay => FormatMonto(TotalProyectadoObraUf);

    /// <summary>Y.77: % que las OCs aprobadas agregan al contrato original (0% si contrato vacío).</summary>
    public string PorcentajeAumentoAprobadoDisplay
    {
        get
        {
            // Guards the division; an empty or non-positive contract shows "+0.0%".
            if (MontoContratoOriginalUf <= 0m) return "+0.0%";
            // Example: 10 UF approved on a 200 UF contract gives 5, shown as "+5.0%".
            var pct = MontoAprobado / MontoContratoOriginalUf * 100m;
            return $"+{pct:N1}%";
        }
    }

    /// <summary>
    /// Muestra UF en la UI solo si la moneda del presupuesto es UF.
    /// Cuando es CLP (o cualquier otra), los montos se muestran en CLP sin redondeo decimal.
    /// </summary>
    private string FormatMonto(decimal uf) =>
        MuestraUf
            ? $"{uf:N3} UF"
            : $"$ {Math.Round(uf * UfRate, 0, MidpointRounding.AwayFromZero):N0}";

    /// <summary>
    /// Formatea un delta (UF o CLP) con signo, según moneda del presupuesto.
    /// </summary>
    private string FormatDelta(decimal uf) =>
        MuestraUf
            ? $"{uf:+0.000;-0.000;0.000} UF"
            : ClpSigned(Math.Round(uf * UfRate, 0, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Example: -1234 becomes "- $ 1,234" and 0 becomes "$ 0" (digit grouping follows the current
    /// culture's N0 format).
    /// </summary>
    private static string ClpSigned(decimal clp) => clp > 0
        ? $"+$ {clp:N0}"
        : clp < 0
            ? $"- $ {Math.Abs(clp):N0}"
            : "$ 0";

    // ── Filter helpers ────────────────────────────────────────────

    private void ApplyFilter() => Reload();

    /// <summary>
    /// Generated property hook; every filter change triggers a full Reload.
    /// </summary>
    partial void OnFilterEstadoChanged(string value) => ApplyFilter();

    /// <summary>
    /// Runs on every change of the search text, so each keystroke rebuilds the list.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();

    /// <summary>
    /// The summary properties are computed from the session on each read, so raising their names is
    /// what makes bindings pick up new values. The ?. calls only raise events on commands already
    /// assigned.
    /// </summary>
    private void RefreshSummary()
    {
        OnPropertyChanged(nameof(TotalOrdenes));
        OnPropertyChanged(nameof(TotalBorrador));
        OnPropertyChanged(nameof(TotalEnRevision));
        OnPropertyChanged(nameof(TotalAprobado));
        OnPropertyChanged(nameof(TotalRechazado));
        OnPropertyChanged(nameof(CountAll));
        OnPropertyChanged(nameof(CountBorrador));
        OnPropertyChanged(nameof(CountEnRevision));
        OnPropertyChanged(nameof(CountAprobado));
        OnPropertyChanged(nameof(CountRechazado));
        OnPropertyChanged(nameof(MontoAprobado));
        OnPropertyChanged(nameof(MontoPendiente));
        OnPropertyChanged(nameof(MuestraUf));
        OnPropertyChanged(nameof(MontoAprobadoDisplay));
        OnPropertyChanged(nameof(MontoPendienteDisplay));
        OnPropertyChanged(nameof(ImpactoNetoDisplay));
        OnPropertyChanged(nameof(MontoContratoOriginalDisplay));
        OnPropertyChanged(nameof(TotalProyectadoObraDisplay));
        OnPropertyChanged(nameof(PorcentajeAumentoAprobadoDisplay));
        OnPropertyChanged(nameof(HasNoProject));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(CanDuplicate));
        AddNewCommand?.RaiseCanExecuteChanged();
        EditSelectedCommand?.RaiseCanExecuteChanged();
        DeleteSelectedCommand?.RaiseCanExecuteChanged();
        DuplicateSelectedCommand?.RaiseCanExecuteChanged();
        EnviarRevisionCommand?.RaiseCanExecuteChanged();
        AprobarSelectedCommand?.RaiseCanExecuteChanged();
        RechazarSelectedCommand?.RaiseCanExecuteChanged();
        ReabrirSelectedCommand?.RaiseCanExecuteChanged();
    }

    // ── Internal ─────────────────────────────────────────────────

    private void Transition(ChangeOrderRow oc, string newEstado)
    {
        // No state-machine check here; every caller checks the transition before calling.
        oc.Estado             = newEstado;
        oc.FechaModificacion  = AppClock.Now;
        // Marks the session dirty so the state change is saved with the project.
        _session.MarkDirty(ProjectDirtyScope.OrdenesCambio);
        Reload();
        Selected = Items.FirstOrDefault(i => i.Id == oc.Id);
    }

    private void Reload()
    {
        // Keeps the selected Id so the same order can be reselected once the rows are rebuilt.
        var prevId = Selected?.Id;
        Items.Clear();
        // With no project the list stays empty, but the summary is still raised so empty and
        // no-project states update.
        if (!HasProject) { RefreshSummary(); return; }

        // Newest orders first by creation date.
        var rows = _session.OrdenesCambio.OrderByDescending(r => r.FechaCreacion).ToList();

        var filtered = FilterItems(rows);
        // Numbering starts at 1 and is applied after filtering, so positions refer to the visible
        // list.
        int i = 1;
        foreach (var oc in filtered)
            Items.Add(new ChangeOrderRowVm(oc, i++, FormatDelta));

        // If the previous selection is filtered out or deleted, Selected becomes null.
        Selected = Items.FirstOrDefault(x => x.Id == prevId);
        RefreshSummary();
    }

    private System.Collections.Generic.IEnumerable<ChangeOrderRow> FilterItems(System.Collections.Generic.IEnumerable<ChangeOrderRow> source)
    {
        // The state filter is an exact, case-sensitive match against the stored state string.
        if (!string.IsNullOrWhiteSpace(FilterEstado))
            source = source.Where(r => r.Estado == FilterEstado);
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The query is trimmed and uppercased. It matches as a substring of the uppercased
            // number, title, author or note.
            var q = SearchText.Trim().ToUpperInvariant();
            source = source.Where(r =>
                r.Numero.ToUpperInvariant().Contains(q) ||
                r.Titulo.ToUpperInvariant().Contains(q) ||
                r.CreadoPor.ToUpperInvariant().Contains(q) ||
                r.Nota.ToUpperInvariant().Contains(q));
        }
        return source;
    }

    /// <summary>Calcula el próximo numero secuencial (OC-NNN) leyendo el estado actual del session.</summary>
    private string NextNumero()
    {
        // Example: "OC-001", "OC-007" and "X-3" give max 7 and return "OC-008". Entries without
        // the prefix or with a non-numeric suffix are skipped.
        int max = 0;
        foreach (var r in _session.OrdenesCambio)
        {
            if (!r.Numero.StartsWith("OC-")) continue;
            if (int.TryParse(r.Numero.Substring(3), out var n) && n > max) max = n;
        }
        // D3 pads to three digits; from 1000 onward the number simply grows wider, e.g. "OC-1000".
        return $"OC-{max + 1:D3}";
    }

    /// <summary>
    /// Returns the first session order with exactly this Id, or null if none matches.
    /// </summary>
    private ChangeOrderRow? FindRow(string id) =>
        _session.OrdenesCambio.FirstOrDefault(r => r.Id == id);

    /// <summary>
    /// Counts orders in the session with exactly this state string.
    /// </summary>
    private int Count(string estado) =>
        _session.OrdenesCambio.Count(x => x.Estado == estado);

    public int TotalOrdenes   => _session.OrdenesCambio.Count;
    public int TotalBorrador  => Count("Borrador");
    public int TotalEnRevision => Count("En revisión");
    public int TotalAprobado  => Count("Aprobado");
    public int TotalRechazado => Count("Rechazado");

    /// <summary>
    /// Net sale delta of approved orders only, in UF.
    /// </summary>
    public decimal MontoAprobado =>
        _session.OrdenesCambio.Where(x => x.Estado == "Aprobado").Sum(x => x.DeltaVentaUf);
    /// <summary>
    /// Pending counts only Borrador and En revisión; orders in other states are not included.
    /// </summary>
    public decimal MontoPendiente =>
        _session.OrdenesCambio
            .Where(x => x.Estado == "Borrador" || x.Estado == "En revisión")
            .Sum(x => x.DeltaVentaUf);

    // ── Filter commands + helpers ───────────────────────────────

    public void SetFilterAll()         => FilterEstado = "";
    /// <summary>
    /// Each setter changes FilterEstado, which reloads the list through its change hook.
    /// </summary>
    public void SetFilterBorrador()    => FilterEstado = "Borrador";
    public void SetFilterEnRevision()  => FilterEstado = "En revisión";
    public void SetFilterAprobado()    => FilterEstado = "Aprobado";
    public void SetFilterRechazado()   => FilterEstado = "Rechazado";
    /// <summary>
    /// Each property change triggers its own Reload, so clearing both filters reloads twice.
    /// </summary>
    public void ClearFilters()         { SearchText = ""; FilterEstado = ""; }

    /// <summary>
    /// A project counts as open when the session has a non-empty project path.
    /// </summary>
    private bool HasProject => !string.IsNullOrEmpty(_session.CurrentProjectPath);
    public bool HasNoProject => !HasProject;
    /// <summary>
    /// True only when a project is open and holds no orders at all, regardless of filters.
    /// </summary>
    public bool ShowEmptyState => !HasNoProject && TotalOrdenes == 0;

    /// <summary>
    /// Holds nothing to release; the method is empty.
    /// </summary>
    public void Dispose() { }
}
