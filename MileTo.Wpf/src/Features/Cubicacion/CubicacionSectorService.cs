/*
 * Carries sector (zone) edits on takeoff rows through to the session and on to dependent rows.
 * ApplySectorExpression and ApplyBatchSectorExpressions rewrite a row's stored per-sector
 * expressions and evaluate them through the query service, which updates the displayed cells and
 * the row's quantity. They then notify the presenter and parent, push values to linked slave rows,
 * and recompute rows of the same item that have saved operations. InitializeSectorRow wires the
 * row callbacks that route grid edits here. The remaining methods run the sheet-picking dialog,
 * the zone drawer and the typology dialog, and write their results into the session. Read-only
 * sessions block most mutations.
 */
using System.Globalization;
using System.Windows;
using MileTo.Wpf.Features.Cubicacion.Tipologias;

namespace MileTo.Wpf.Features.Cubicacion;

internal sealed class CubicacionSectorService
{
    /// <summary>
    /// Fixed number of sector columns that are evaluated and shown per row; ApplySectorExpression
    /// ignores offsets outside 0..399.
    /// </summary>
    private const int SectorColumnCount = 400;

    private readonly CubicacionViewModel _parent;
    private readonly BudgetProjectSession _session;
    private readonly Infrastructure.WpfUndoService _undo;
    private readonly ICubicacionTakeoffQueryService _querySvc;
    private readonly CubicacionPresenter _presenter;
    /// <summary>
    /// Re-entrancy guard for RecalcularOperaciones, because row updates it triggers can lead back
    /// into it.
    /// </summary>
    private bool _recalculandoOperaciones;

    public CubicacionSectorService(
        CubicacionViewModel parent,
        BudgetProjectSession session,
        Infrastructure.WpfUndoService undo,
        ICubicacionTakeoffQueryService querySvc,
        CubicacionPresenter presenter)
    {
        _parent = parent;
        _session = session;
        _undo = undo;
        _querySvc = querySvc;
        _presenter = presenter;
    }

    public void PickSectorValueFromHojaCubicacion(CubicacionRowVm row, int absoluteOffset)
    {
        if (_session.IsReadOnly)
            return;

        // The dialog works on converted copies, and the session sheet is replaced with the
        // dialog's items even when no value is picked. The key ties the pick to this row id and
        // sector offset.
        var source = _session.HojaCubicacion.Select(HojaCubicacionItemVm.FromSaved).ToList();
        string sourceKey = $"row:{row.Source.Id}:sec:{absoluteOffset}";
        var (value, updatedItems) = HojaCubicacionDialog.PickValue(System.Windows.Application.Current.MainWindow, source, sourceKey);
        _session.HojaCubicacion.Clear();
        _session.HojaCubicacion.AddRange(updatedItems.Select(vm => vm.ToSaved()));
        _session.MarkDirty("hoja_cubicacion");
        _parent.HasPendingChanges = true;
        _parent.SaveStatusText = "Cambios sin guardar";
        if (value is null)
            return;

        // Formats with at most four decimals and an invariant '.' separator; for example, 1.23456
        // becomes "1.2346" and 12.5 becomes "12.5".
        string expression = value.Value.ToString("0.####", CultureInfo.InvariantCulture);
        ApplySectorExpression(row, absoluteOffset, expression, pushUndo: true, syncSectorValuesSlot: true);
    }

    public void PickQuantityFromHojaCubicacion(CubicacionRowVm row)
    {
        if (_session.IsReadOnly)
            return;

        var source = _session.HojaCubicacion.Select(HojaCubicacionItemVm.FromSaved).ToList();
        string sourceKey = "row:" + row.Source.Id + ":qty";
        var (value, updatedItems) = HojaCubicacionDialog.PickValue(System.Windows.Application.Current.MainWindow, source, sourceKey);
        _session.HojaCubicacion.Clear();
        _session.HojaCubicacion.AddRange(updatedItems.Select(vm => vm.ToSaved()));
        _parent.HasPendingChanges = true;
        _parent.SaveStatusText = "Cambios sin guardar";
        _session.MarkDirty("hoja_cubicacion");
        if (value is null)
            return;
        // Only a picked value changes the row: the quantity is set directly and the total
        // expression holds the same formatted number.
        _undo.PushUndoPoint(_session, "Traer cantidad desde Hoja de Cubicación");
        _parent.EnsureRowInSession(row);
        row.Cantidad = value.Value;
        row.Source.TotalExpression = value.Value.ToString("0.####", CultureInfo.InvariantCulture);
        _parent.OnRowEdited(row, null);
        _parent.HasPendingChanges = true;
        _parent.SaveStatusText = "Cambios sin guardar";
        _parent.MarkDirty();
    }

    public void OpenHojaCubicacion()
    {
        // The dialog is shown even for read-only sessions, but its results are discarded below in
        // that case.
        var dialog = new HojaCubicacionDialog(_session.HojaCubicacion.Select(HojaCubicacionItemVm.FromSaved).ToList())
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        dialog.ShowDialog();

        if (_session.IsReadOnly)
            return;

        _session.HojaCubicacion.Clear();
        _session.HojaCubicacion.AddRange(dialog.Items.Select(vm => vm.ToSaved()));
        _parent.HasPendingChanges = true;
        _parent.SaveStatusText = "Cambios sin guardar";
        _session.MarkDirty("hoja_cubicacion");
        _parent.HasPendingChanges = true;
        _parent.SaveStatusText = "Cambios sin guardar";
    }

    public void ManageZonas()
    {
        if (_session.IsReadOnly) return;

        // Calling this again while the drawer is open acts as a toggle and closes it.
        if (_parent.IsZonasDrawerOpen)
        {
            _parent.IsZonasDrawerOpen = false;
            return;
        }

        // The inspector is closed before the drawer opens, and the drawer is loaded from the
        // session's current zones.
        _parent.IsScInspectorOpen = false;
        _parent.ZonasDrawer.CargarZonas(_session.ZonasProyecto);
        _parent.IsZonasDrawerOpen = true;
    }

    public void CloseZonasDrawer()
    {
        _parent.IsZonasDrawerOpen = false;
    }

    public void SaveZonasDrawer()
    {
        if (_session.IsReadOnly) return;

        // The undo point is taken before the session zones are replaced, then headers and values
        // are rebuilt because sector headers come from active zones.
        _undo.PushUndoPoint(_session, "Editar zonas del proyecto");

        _session.ZonasProyecto.Clear();
        _session.ZonasProyecto.AddRange(_parent.ZonasDrawer.ObtenerZonasResultantes());

        RefreshSectorWindow();

        // Refresh right panel in case new zones or volume measurements were added
        if (_parent.SelectedRow != null)
        {
            _parent.RightPanel.LoadRow(_parent.SelectedRow);
        }

        _parent.MarkDirty();
        _parent.IsZonasDrawerOpen = false;
    }

    // ── Tipologías ────────────────────────────────────────────────────────

    public void ManageTipologias()
    {
        if (_session.IsReadOnly) return;

        // When the session has no positive UF value, a fixed default is passed to the dialog and
        // the generator.
        decimal valorUf = _session.ValorUfClp > 0m ? _session.ValorUfClp : 38_500m;
        var dlg = new TipologiasEdificioDialog(_session.Tipologias, valorUf);

        // Cancelling leaves the session untouched and pushes no undo point.
        if (dlg.ShowDialog() != true)
            return;

        _undo.PushUndoPoint(_session, "Configurar tipologías de departamentos");
        _session.Data.Tipologias = dlg.ResultData;
        _session.MarkDirty("tipologias_edificio");

        if (dlg.ApplyToCubicacion)
        {
            var generated = TipologiasEngine.GenerarFilasCubicacion(dlg.ResultData, _session.Itemizado, valorUf);
            // Existing rows in the "Departamentos" area are replaced only when generation yields
            // rows; an empty result keeps them.
            if (generated.Count > 0)
            {
                _session.Cubicacion.RemoveAll(r => r.Area == "Departamentos");
                _session.Cubicacion.AddRange(generated);
                _session.MarkDirty("cubicacion");
                _parent.LoadCubicacionRows();
            }
        }

        _parent.MarkDirty();
    }

    public void InitializeSectorRow(CubicacionRowVm row)
    {
        // The callbacks send a row's single-cell, batch and quantity edits to this service; the
        // window is loaded from offset 0 before the evaluated values are shown.
        row.SectorExpressionChanged = OnSectorExpressionChanged;
        row.SectorBatchExpressionChanged = OnSectorBatchExpressionChanged;
        row.CantidadChanged = OnCantidadChanged;
        row.LoadSectorWindow(0);
        RefreshSectorDisplayValues(row);
    }

    private void RefreshSectorDisplayValues(CubicacionRowVm row)
    {
        // Only the per-offset callback is used here, to fill the display cells; the returned
        // quantity is ignored.
        _querySvc.EvaluateStoredExpressions(
            _session,
            row.Source,
            SectorColumnCount,
            (offset, value) => row.SetSectorDisplayValue(offset, CubicacionRowVm.FormatDecimal(value)));
    }

    /// <summary>
    /// Reconstruye los encabezados visibles de los sectores y recarga los valores mostrados de
    /// todas las filas desde el modelo de la sesión.
    /// </summary>
    public void RefreshSectorWindow()
    {
        // Rebuilds all 400 headers each time, then reloads every row so the displayed values match
        // the session.
        _parent.VisibleSectorHeaders.Clear();

        for (int i = 0; i < SectorColumnCount; i++)
            _parent.VisibleSectorHeaders.Add(ResolveSectorHeader(i));

        foreach (var row in _parent.Rows)
        {
            row.LoadSectorWindow(0);
            RefreshSectorDisplayValues(row);
        }

        _parent.NotifyVisibleSectorHeadersChanged();
    }

    /// <summary>
    /// Zonas del proyecto activas, ordenadas por su orden.
    /// </summary>
    public static IReadOnlyList<ZonaProyecto> ZonasActivasOrdenadas(BudgetProjectSession session) =>
        (session?.ZonasProyecto ?? [])
        .Where(z => z is not null && z.Activa)
        .OrderBy(z => z.Orden)
        .ToList();

    /// <summary>
    /// Header precedence: free-zone mode gives "C1".."C400"; otherwise the active zone name at that
    /// index, then the selected item's stored headers, then "". For example, offset 2 with two
    /// active zones and item headers ["A","B","X"] gives "X".
    /// </summary>
    private string ResolveSectorHeader(int offset)
    {
        if (_parent.IsZonaLibreMode)
            return $"C{offset + 1}";

        var zones = ZonasActivasOrdenadas(_session);
        if (offset < zones.Count && !string.IsNullOrWhiteSpace(zones[offset].Nombre))
            return zones[offset].Nombre.Trim();

        var item = _parent.SelectedPartida;
        if (item is not null &&
            _session.QtyHeadersByItem.TryGetValue(item.Id, out var headers) &&
            headers is not null &&
            offset < headers.Length &&
            !string.IsNullOrWhiteSpace(headers[offset]))
        {
            return headers[offset].Trim();
        }
        return "";
    }

    /// <summary>
    /// Grid edits push an undo point but leave the row's SectorValues slot as it is.
    /// </summary>
    private void OnSectorExpressionChanged(CubicacionRowVm row, int offset, string expression) =>
        ApplySectorExpression(row, offset, expression, pushUndo: true, syncSectorValuesSlot: false);

    private void OnSectorBatchExpressionChanged(CubicacionRowVm row, HashSet<int> slots) =>
        ApplyBatchSectorExpressions(row, slots);

    private void OnCantidadChanged(CubicacionRowVm row)
    {
        // Slave rows never propagate, and formula rows without a saved operation are skipped.
        if (_session.IsReadOnly) return;

        bool tieneOperacion = !string.IsNullOrWhiteSpace(row.Source.Operacion);
        if (row.Source.Esclavo is not null) return;
        if (row.HasFormula && !tieneOperacion) return;

        // A zone offset of -1 marks a change of the main quantity.
        PropagarEsclavos(row, zoneOffset: -1, zoneValue: null);
        RecalcularOperaciones(row.Source.ItemId);
        _parent.TryReevaluatePartidaCantidadFormula(true);
    }

    // ── Operaciones guardadas ──────────────────────────────────────────────

    /// <summary>
    /// Recalcula las filas del mismo ítem que tienen una operación guardada
    /// (<see cref="CubicacionRow.Operacion"/>).
    /// </summary>
    private void RecalcularOperaciones(string? itemId)
    {
        // The guard flag stops nested calls while a recalculation is already running.
        if (_session.IsReadOnly || _recalculandoOperaciones) return;
        if (string.IsNullOrWhiteSpace(itemId)) return;

        // Rows are grouped by item id, ignoring case; a null id compares as "".
        var filasDelItem = _parent.Rows.Where(r => string.Equals(r.Source.ItemId ?? "", itemId, StringComparison.OrdinalIgnoreCase)).ToList();
        var conOperacion = filasDelItem.Where(r => !string.IsNullOrWhiteSpace(r.Source.Operacion)).ToList();
        if (conOperacion.Count == 0) return;

        _recalculandoOperaciones = true;
        try
        {
            var modelos = filasDelItem.Select(r => r.Source).ToList();
            // Resolver works on the row models, and only rows it reports as affected are copied
            // back into their view models.
            var afectados = OperacionFilaService.Resolver(modelos, null);
            if (afectados.Count == 0) return;

            foreach (var fila in conOperacion)
            {
                if (!afectados.Contains(fila.Source)) continue;
                fila.Cantidad = fila.Source.Cantidad;
                fila.RefreshDisplayProperties();
                _parent.ValidateRow(fila);
                _session.SyncCubicacionRowComposition(fila.Source);
            }

            _parent.ScheduleRefreshTotals();
            _parent.NotifyCubicacionSummaryChanged();
            _parent.MarkDirty();
        }
        finally
        {
            // Reset in finally so an exception cannot leave recalculation permanently blocked.
            _recalculandoOperaciones = false;
        }
    }

    // ── Esclavos ───────────────────────────────────────────────────────────

    private void PropagarEsclavos(CubicacionRowVm maestro, int zoneOffset, decimal? zoneValue)
    {
        if (maestro.Source.Esclavo is not null) return;   // esta fila es esclava, no propaga

        var codigo = maestro.Source.Codigo ?? "";
        if (string.IsNullOrWhiteSpace(codigo)) return;

        bool huboActualizacion = false;

        foreach (var esclavo in _parent.Rows)
        {
            // A slave must be another row with the same item id whose link's master code matches
            // this row's code.
            if (ReferenceEquals(esclavo, maestro)) continue;
            var vinculo = esclavo.Source.Esclavo;
            if (vinculo is null) continue;
            if (!string.Equals(esclavo.Source.ItemId ?? "", maestro.Source.ItemId ?? "", StringComparison.OrdinalIgnoreCase)) continue;
            if (!CodeHelper.Match(vinculo.MaestroCodigo, codigo)) continue;

            // A zone edit, or a slave that has a formula, receives a zone expression; otherwise
            // only the slave's quantity is set.
            if (zoneOffset >= 0 || esclavo.HasFormula)
            {
                string expr;
                int targetOffset;
                // A main-quantity change is written into the slave's zone 0.
                if (zoneOffset < 0)
                {
                    // Cantidad principal cambió: propagar a zona 0
                    expr = FormatExpression(ConjuntoElectricoService.ComputeEsclavoValue(maestro.Cantidad, vinculo));
                    targetOffset = 0;
                }
                else if (!zoneValue.HasValue)
                {
                    // A zone without an evaluated value clears the slave's slot.
                    expr = string.Empty;
                    targetOffset = zoneOffset;
                }
                else
                {
                    expr = FormatExpression(ConjuntoElectricoService.ComputeEsclavoValue(zoneValue.Value, vinculo));
                    targetOffset = zoneOffset;
                }

                // Unchanged slots are skipped. SetSectorExpressionDirect pushes no undo, so it
                // does not propagate again and the chain stays one level deep.
                if (SameZoneExpression(esclavo, targetOffset, expr)) continue;
                SetSectorExpressionDirect(esclavo, targetOffset, expr);
            }
            else
            {
                decimal nueva = ConjuntoElectricoService.ComputeEsclavoValue(maestro.Cantidad, vinculo);
                if (esclavo.Cantidad == nueva) continue;
                esclavo.Cantidad = nueva;
                esclavo.RefreshDisplayProperties();
                _parent.ValidateRow(esclavo);
                _session.SyncCubicacionRowComposition(esclavo.Source);
            }
            huboActualizacion = true;
        }

        if (!huboActualizacion) return;

        _parent.ScheduleRefreshTotals();
        _parent.NotifyCubicacionSummaryChanged();
        _parent.MarkDirty();
    }

    /// <summary>Reaplica a los esclavos los valores de zona de cada maestro con fórmula.</summary>
    public void RepairSlaveZones()
    {
        if (_session.IsReadOnly) return;

        // Only session-backed, non-slave rows with a formula act as masters.
        var maestros = _parent.Rows
            .Where(r => r.IsSessionBacked && r.Source.Esclavo is null && r.HasFormula)
            .ToList();

        foreach (var maestro in maestros)
        {
            var valores = new Dictionary<int, decimal>();
            // Each evaluated zone value is collected and then propagated; zones that produce no
            // value are not cleared here.
            _querySvc.EvaluateStoredExpressions(
                _session,
                maestro.Source,
                SectorColumnCount,
                (offset, value) => valores[offset] = value);
            foreach (var (offset, zoneValue) in valores)
                PropagarEsclavos(maestro, offset, zoneValue);
        }
    }

    private static bool SameZoneExpression(CubicacionRowVm row, int slot, string text)
    {
        var ex = row.Source.QtyExpressions;
        // A missing array or an out-of-range slot counts as an empty expression; both sides are
        // trimmed before comparing.
        var current = ex is null || slot < 0 || slot >= ex.Length ? "" : ex[slot] ?? "";
        return string.Equals(current.Trim(), text.Trim(), StringComparison.Ordinal);
    }

    private static string FormatExpression(decimal value) =>
        value.ToString("0.####", CultureInfo.InvariantCulture);

    // ── Sectores ───────────────────────────────────────────────────────────

    public void ApplyBatchSectorExpressions(CubicacionRowVm row, HashSet<int> slots)
    {
        if (_session.IsReadOnly || slots is null || slots.Count == 0) return;

        _parent.EnsureRowInSession(row);

        // The array grows to cover the highest slot; for example, slots {3,7} with 5 stored
        // expressions give length 8.
        int requiredWidth = slots.Max() + 1;
        int targetLength = Math.Max(row.Source.QtyExpressions?.Length ?? 0, requiredWidth);
        var expressions = _querySvc.NormalizeExpressions(
            row.Source.QtyExpressions,
            targetLength);
        foreach (int offset in slots)
        {
            if (offset >= 0 && offset < SectorColumnCount)
            {
                // The new text is read from the row's SectorValues, and out-of-range offsets are
                // ignored.
                string newText = row.SectorValues[offset];
                expressions[offset] = newText?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(expressions[offset]))
                    row.SetSectorDisplayValue(offset, string.Empty);
            }
        }

        // Trailing empty slots are trimmed, and the total expression is cleared so the sectors
        // define the quantity.
        var normalized = CubicacionSectorExpressionCompactor.TrimTrailingEmpty(expressions);
        row.Source.QtyExpressions = normalized;
        row.Source.TotalExpression = string.Empty;

        var zoneValues = new Dictionary<int, decimal>();
        // The flag is held for the whole evaluation and reset in finally; propagation to slaves
        // happens explicitly afterwards for each slot.
        row.SuppressCantidadPropagation = true;
        try
        {
            row.Cantidad = _querySvc.EvaluateStoredExpressions(
                _session,
                row.Source,
                SectorColumnCount,
                (zoneOffset, zoneValue) =>
                {
                    row.SetSectorDisplayValue(zoneOffset, CubicacionRowVm.FormatDecimal(zoneValue));
                    zoneValues[zoneOffset] = zoneValue;
                });

            // The presenter and formula re-evaluation run on the row, so the evaluated expressions
            // and quantity are written back before the composition is synced.
            decimal masterCantidad = row.Cantidad;
            row.RefreshDisplayProperties();
            _presenter.AfterRowEdited(row.Source);

            _parent.TryReevaluatePartidaCantidadFormula(true);
            row.Source.QtyExpressions = normalized;
            row.Cantidad = masterCantidad;
            _session.SyncCubicacionRowComposition(row.Source);
        }
        finally
        {
            row.SuppressCantidadPropagation = false;
        }

        foreach (int offset in slots)
        {
            if (offset >= 0 && offset < SectorColumnCount)
                PropagarEsclavos(row, offset, zoneValues.TryGetValue(offset, out decimal zv) ? zv : null);
        }

        // Operation rows are recomputed last so they see the updated quantities.
        RecalcularOperaciones(row.Source.ItemId);
    }

    /// <summary>
    /// Aplica una expresión de sector (zona) sin abrir un undo point.
    /// </summary>
    public void SetSectorExpressionDirect(CubicacionRowVm row, int offset, string expression) =>
        ApplySectorExpression(row, offset, expression, pushUndo: false, syncSectorValuesSlot: true);

    private void ApplySectorExpression(
        CubicacionRowVm row, int offset, string expression,
        bool pushUndo, bool syncSectorValuesSlot)
    {
        if (_session.IsReadOnly || offset < 0 || offset >= SectorColumnCount) return;

        // Only one undo point is opened per pending edit; the flag is reset at the end of the undo
        // path below.
        if (pushUndo && !_parent.HasPendingUndoForEdit)
        {
            _undo.PushUndoPoint(_session, $"Editar sector {offset + 1}");
            _parent.HasPendingUndoForEdit = true;
        }

        _parent.EnsureRowInSession(row);

        int requiredWidth = offset + 1;
        int targetLength = Math.Max(row.Source.QtyExpressions?.Length ?? 0, requiredWidth);
        var expressions = _querySvc.NormalizeExpressions(
            row.Source.QtyExpressions,
            targetLength);
        expressions[offset] = expression?.Trim() ?? string.Empty;

        var normalized = CubicacionSectorExpressionCompactor.TrimTrailingEmpty(expressions);
        row.Source.QtyExpressions = normalized;
        row.Source.TotalExpression = string.Empty;

        // Se deja "vacía" la celda visual si el campo está vacío
        if (string.IsNullOrWhiteSpace(expressions[offset]))
            row.SetSectorDisplayValue(offset, string.Empty);

        decimal? zoneEditValue = null;
        row.SuppressCantidadPropagation = true;
        try
        {
            row.Cantidad = _querySvc.EvaluateStoredExpressions(
                _session,
                row.Source,
                SectorColumnCount,
                (zoneOffset, zoneValue) =>
                {
                    row.SetSectorDisplayValue(zoneOffset, CubicacionRowVm.FormatDecimal(zoneValue));
                    // Keeps the edited zone's value so it can be passed to slave rows.
                    if (zoneOffset == offset)
                        zoneEditValue = zoneValue;
                });

            decimal masterCantidad = row.Cantidad;
            row.RefreshDisplayProperties();
            // Picks and direct sets mirror the raw expression into the cell text; grid edits
            // already hold it.
            if (syncSectorValuesSlot)
                row.SectorValues[offset] = expression ?? string.Empty;

            _presenter.AfterRowEdited(row.Source);

            _parent.ScheduleRefreshTotals();
            _parent.ValidateRow(row);
            _parent.UpdatePartidaCount(_parent.SelectedPartida);
            _parent.NotifyCubicacionSummaryChanged();
            _parent.MarkDirty();

            row.Source.QtyExpressions = normalized;
            row.Cantidad = masterCantidad;
            _session.SyncCubicacionRowComposition(row.Source);
        }
        finally
        {
            row.SuppressCantidadPropagation = false;
        }

        // Only undo-pushing edits propagate and reload the right panel; direct sets made during
        // propagation skip this.
        if (pushUndo)
        {
            PropagarEsclavos(row, offset, zoneEditValue);
            if (ReferenceEquals(_parent.SelectedRow, row))
                _parent.RightPanel.LoadRow(row);
            _parent.HasPendingUndoForEdit = false;
        }

        RecalcularOperaciones(row.Source.ItemId);
    }
}
