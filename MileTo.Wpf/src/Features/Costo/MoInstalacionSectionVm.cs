/*
 * Three view models back a cost-editing screen. MoInstalacionSectionVm edits labor-installation
 * settings on the session's project info: mode, daily rate text, the social-laws flag and the FA
 * index. Each accepted edit is written through the suppressed-run callback, which marks the
 * session dirty, resyncs cubicación prices and refreshes cost; the hint, warning, FA text and
 * budget-versus-real labels are then rebuilt from the session. The FA can be typed by hand or
 * derived from the project's labor plan, and both paths end in AplicarFa. NegotiatedDiscountVm and
 * StaffingRoleVm wrap editable rows: they clamp numeric input, show the first issue from the row's
 * own Validate, and notify their owner through an optional callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MileTo.Infrastructure;
using MileTo.Wpf.Infrastructure;
using static MileTo.Wpf.Features.Costo.CostoNumberText;

namespace MileTo.Wpf.Features.Costo;

/// <summary>
/// Holds no project values until Load is called. Its text fields keep what the user typed, and only
/// parsed values reach _session.ProjectInfo.
/// </summary>
public sealed class MoInstalacionSectionVm : ViewModelBase
{
    private readonly BudgetProjectSession _session;
    private readonly Func<bool> _canEdit;
    private readonly Func<IReadOnlyList<MoDirectaRowVm>> _moDirectaRows;
    /// <summary>
    /// Receives a delegate to run; every session write and cost refresh in this class goes through
    /// it.
    /// </summary>
    private readonly Action<Action> _runSuppressed;
    private readonly Action _refreshCost;
    private readonly IPriceBankStore? _priceBank;
    private readonly WpfUndoService? _undo;

    private bool _modoMoRendimiento;
    private bool _tarifaDhConLeyes;
    private string _tarifaDhClpText = "";
    private string _indiceMoFaText = "";
    private string _hint = "";
    private string _faAviso = "";
    private string _faResultado = "";
    private string _faDerivadoTexto = "";
    /// <summary>
    /// "—" is a sentinel as well as display text: FactoresTieneCostoReal compares against it, so
    /// the real-cost label must be exactly "—" when there is no real cost.
    /// </summary>
    private string _moEnPptoLabel = "—";
    private string _moCostoRealLabel = "—";
    private string _moDiasHombreLabel = "—";
    private string _moDeltaLabel = "—";
    private string _moTarifaLabel = "";
    private bool _moDeltaEsAviso;

    public RelayCommand DerivarTarifaDhCommand { get; }

    public RelayCommand CalcularFaCommand { get; }

    public MoInstalacionSectionVm(
        BudgetProjectSession session,
        Func<bool> canEdit,
        Func<IReadOnlyList<MoDirectaRowVm>> moDirectaRows,
        Action<Action> runSuppressed,
        Action refreshCost,
        IPriceBankStore? priceBank = null,
        WpfUndoService? undo = null)
    {
        _session = session;
        _canEdit = canEdit;
        _moDirectaRows = moDirectaRows;
        _runSuppressed = runSuppressed;
        _refreshCost = refreshCost;
        _priceBank = priceBank;
        _undo = undo;
        // Both commands are enabled by the same canEdit delegate, and their handlers check it
        // again before acting.
        DerivarTarifaDhCommand = new RelayCommand(DerivarTarifaDh, () => canEdit());
        CalcularFaCommand = new RelayCommand(CalcularFa, () => canEdit());
    }

    public bool ModoMoRendimiento
    {
        get => _modoMoRendimiento;
        set
        {
            // SetProperty runs before the edit check, so the field changes even when editing is
            // off; only the persist step is skipped then. Setting the same value again does
            // nothing.
            if (!SetProperty(ref _modoMoRendimiento, value) || !_canEdit())
            {
                return;
            }

            // Stores "Rendimiento" or "Directo", which Load reads back case-insensitively.
            Persist(() => _session.ProjectInfo.ModoMoInstalacion = value ? "Rendimiento" : "Directo");
        }
    }

    public string TarifaDhClpText
    {
        get => _tarifaDhClpText;
        set
        {
            if (!SetProperty(ref _tarifaDhClpText, value ?? ""))
            {
                return;
            }

            // Text that does not parse stays on screen, but the project keeps its last valid rate.
            // For example, "$ 25.000" under a culture that groups with "." is stored as 25000.
            if (!_canEdit() || !TryParseClp(value, out var clp))
            {
                return;
            }

            Persist(() => _session.ProjectInfo.TarifaDhClp = clp);
        }
    }

    public bool TarifaDhConLeyes
    {
        get => _tarifaDhConLeyes;
        set
        {
            if (!SetProperty(ref _tarifaDhConLeyes, value) || !_canEdit())
            {
                return;
            }

            Persist(() => _session.ProjectInfo.TarifaDhConLeyes = value);
        }
    }

    public string IndiceMoFaText
    {
        get => _indiceMoFaText;
        set
        {
            if (!SetProperty(ref _indiceMoFaText, value ?? ""))
            {
                return;
            }

            // The FA is parsed with the same routine as money amounts, so "$" and spaces are
            // ignored here too.
            if (!_canEdit() || !TryParseClp(value, out var fa))
            {
                return;
            }
            // A negative FA is ignored, while zero is accepted and the message below treats it as
            // uncalibrated.
            if (fa < 0m)
            {
                return;
            }

            // The undo point is pushed only after the value has parsed and passed the sign check,
            // so rejected text creates no undo entry.
            _undo?.PushUndoPoint(_session, "Modificar FA mano de obra");
            // isLiveEdit keeps AplicarFa from rewriting the text box while the user is still
            // typing in it.
            var aplicado = AplicarFa(fa, isLiveEdit: true);
            // This replaces any message AplicarFa set, so the last text shown always describes the
            // manual entry.
            _faResultado = fa <= 0m
                ? "FA 0,00: sin calibrar, la M.O. por % se calcula como Material × % (factor 1). " + ResumenPropagacion(aplicado)
                : $"FA {aplicado.IndiceMoFa.ToString("N2", CultureInfo.CurrentCulture)} fijado a mano.{ResumenPropagacion(aplicado)}";
            OnPropertyChanged(nameof(FaResultado));
        }
    }

    public string MoInstalacionHint => _hint;

    /// <summary>
    /// Always false: the FA only changes when typed or when 'Calcular FA' is pressed.
    /// </summary>
    public bool FaAutomatico => false;

    public string FaModoHint => "Manual: el FA queda fijo como en el Excel; pulsa 'Calcular FA' si deseas calibrarlo con el costo real.";

    public string FaAviso => _faAviso;

    public bool FaAvisoVisible => !string.IsNullOrEmpty(_faAviso);

    public string FaResultado => _faResultado;

    public string FaDerivadoTexto => _faDerivadoTexto;

    public bool FaDerivadoVisible => !string.IsNullOrEmpty(_faDerivadoTexto);

    public string MoEnPptoLabel => _moEnPptoLabel;

    public string MoCostoRealLabel => _moCostoRealLabel;

    public string MoDiasHombreLabel => _moDiasHombreLabel;

    public string MoTarifaLabel => _moTarifaLabel;

    public string MoDeltaLabel => _moDeltaLabel;

    public bool MoDeltaEsAviso => _moDeltaEsAviso;

    public bool FactoresTieneCostoReal => _moCostoRealLabel != "—";

    /// <summary>
    /// Fills fields directly and raises notifications without going through the setters, so loading
    /// neither persists nor pushes undo. An empty mode is filled from user preferences and written
    /// into the passed project. The migrator sync marks materials dirty when it reports a change.
    /// The hint and FA text are then rebuilt from the session.
    /// </summary>
    public void Load(ProjectInfoRow project)
    {
        if (string.IsNullOrEmpty(project.ModoMoInstalacion))
        {
            var prefs = WpfAppHost.Current?.UserPreferencesStore?.Load() ?? new UserPreferences();
            project.ModoMoInstalacion = prefs.MoInstalacionPorRendimientoDefault ? "Rendimiento" : "Directo";
        }

        _modoMoRendimiento = string.Equals(
            project.ModoMoInstalacion,
            "Rendimiento",
            StringComparison.OrdinalIgnoreCase);
        OnPropertyChanged(nameof(ModoMoRendimiento));
        // A rate of zero or less shows as an empty box rather than "0".
        _tarifaDhClpText = project.TarifaDhClp > 0m
            ? project.TarifaDhClp.ToString("N0", CultureInfo.CurrentCulture)
            : "";
        OnPropertyChanged(nameof(TarifaDhClpText));
        _tarifaDhConLeyes = project.TarifaDhConLeyes;
        OnPropertyChanged(nameof(TarifaDhConLeyes));
        _indiceMoFaText = project.IndiceMoFa.ToString("N2", CultureInfo.CurrentCulture);
        OnPropertyChanged(nameof(IndiceMoFaText));
        _faResultado = "";
        OnPropertyChanged(nameof(FaResultado));
        if (ProjectLegacyFormulaMigrator.Sync(_session.Materiales, _priceBank, _session.ProjectInfo))
        {
            _session.MarkDirty(ProjectDirtyScope.Materiales);
        }

        UpdateHint();
        UpdateFaDerivado();
    }

    /// <summary>
    /// Syncs legacy formulas, then asks the service for an FA. When it cannot compute one, only the
    /// explanation changes; otherwise an undo point is pushed and the result is applied.
    /// </summary>
    private void CalcularFa()
    {
        if (!_canEdit())
        {
            return;
        }

        // Unlike Load, this sync is passed null in place of the project info.
        if (ProjectLegacyFormulaMigrator.Sync(_session.Materiales, _priceBank, null))
        {
            _session.MarkDirty(ProjectDirtyScope.Materiales);
        }

        var resultado = FactorAjusteMoService.CalcularParaProyecto(_session.Data, _session.ProjectInfo);
        if (!resultado.PuedeCalcular)
        {
            // TienePlanMo chooses between "no %-based materials" and "no labor plan" as the
            // reason.
            _faResultado = resultado.TienePlanMo
                ? "No hay materiales con M.O. por % en el itemizado: el FA no cambia la M.O. del proyecto."
                : "Este proyecto no tiene plan de mano de obra: carga dotación y sueldos en Mano de obra para derivar el FA.";
            OnPropertyChanged(nameof(FaResultado));
            return;
        }
        _undo?.PushUndoPoint(_session, "Calcular FA mano de obra");

        // Fa is dereferenced with ! because PuedeCalcular was checked just above.
        var aplicado = AplicarFa(resultado.Fa!.Value);

        // Shows the steps in the order the service reports them. For example, real 10.000.000 −
        // covered 4.000.000 = 6.000.000 ÷ base 3.000.000 reads as FA 2,00 in the text.
        _faResultado =
            $"M.O. real {CurrencyFormat.Clp(resultado.MoRealClp)} − ya cubierta {CurrencyFormat.Clp(resultado.MoCubiertaClp)} = " +
            $"{CurrencyFormat.Clp(resultado.RemanenteClp)} ÷ base % {CurrencyFormat.Clp(resultado.BasePorcentajeClp)} → " +
            $"FA {resultado.Fa!.Value.ToString("N2", CultureInfo.CurrentCulture)} " +
            $"({resultado.LineasPorcentaje} líneas con M.O. por %).{ResumenPropagacion(aplicado)}";
        OnPropertyChanged(nameof(FaResultado));
    }

    /// <summary>
    /// Empty when nothing was recalibrated. Otherwise the text starts with a space so callers can
    /// append it directly after a sentence.
    /// </summary>
    private static string ResumenPropagacion(IndiceMoFaAplicado aplicado)
    {
        return aplicado.MaterialesRecalibrados == 0 && aplicado.CubicacionSincronizada == 0
            ? ""
            : $" Recalibrado: {aplicado.MaterialesRecalibrados} materiales · {aplicado.CubicacionSincronizada} filas de cubicación.";
    }

    /// <summary>
    /// The session applies the FA and returns the effective index and propagation counts. Displays
    /// use aplicado.IndiceMoFa, not the argument. Outside live edits it rewrites the FA box and
    /// shows a success toast. Cost refresh and hint rebuild run in every case.
    /// </summary>
    private IndiceMoFaAplicado AplicarFa(decimal fa, bool isLiveEdit = false)
    {
        var aplicado = _session.AplicarIndiceMoFa(fa, _priceBank);

        if (!isLiveEdit)
        {
            _indiceMoFaText = aplicado.IndiceMoFa.ToString("N2", CultureInfo.CurrentCulture);
            OnPropertyChanged(nameof(IndiceMoFaText));
        }

        if (aplicado.MaterialesRecalibrados > 0 || aplicado.CubicacionSincronizada > 0)
        {
            _faResultado = $"FA {aplicado.IndiceMoFa.ToString("N2", CultureInfo.CurrentCulture)} aplicado." +
                           ResumenPropagacion(aplicado);
            OnPropertyChanged(nameof(FaResultado));

            if (!isLiveEdit)
            {
                ShellNotificationService.Instance.ShowSuccess(
                    "M.O. Recalibrada",
                    $"FA {aplicado.IndiceMoFa:N2} aplicado con éxito.{ResumenPropagacion(aplicado)}");
            }
        }

        // The cost refresh runs before UpdateHint, which also rebuilds the factor labels, so those
        // labels read post-refresh values.
        _runSuppressed(_refreshCost);
        UpdateHint();
        return aplicado;
    }

    /// <summary>
    /// Derives a daily rate from direct-labor rows with a positive salary. Rows whose cargo
    /// contains "MAESTR" are averaged, for example 900.000 and 1.100.000 give 1.000.000; with no
    /// such rows the highest salary is used. A rate of zero or less is discarded.
    /// </summary>
    private void DerivarTarifaDh()
    {
        if (!_canEdit())
        {
            return;
        }

        var rows = _moDirectaRows().Where(r => r.SueldoMensualClp > 0m).ToList();
        if (rows.Count == 0)
        {
            return;
        }

        var maestros = rows.Where(r => r.Cargo.Contains("MAESTR", StringComparison.OrdinalIgnoreCase)).ToList();
        var baseMensual = maestros.Count > 0
            ? maestros.Average(r => r.SueldoMensualClp)
            : rows.Max(r => r.SueldoMensualClp);

        var tarifa = MaterialMoResolver.DerivarTarifaDh(
            baseMensual,
            _session.ProjectInfo.LeyesSocialesMoPct,
            _session.ProjectInfo.TarifaDhConLeyes);
        if (tarifa <= 0m)
        {
            return;
        }

        // Assigning through the property makes the derived rate parse and persist exactly like
        // typed input, so the N0 text must parse back in TryParseClp.
        TarifaDhClpText = tarifa.ToString("N0", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Inside the suppressed run the order is: write the value, mark ProjectInfo dirty, resync
    /// cubicación prices from materials (marking Cubicacion dirty only when rows changed), then
    /// refresh cost. The hint is rebuilt after the run finishes.
    /// </summary>
    private void Persist(Action write)
    {
        _runSuppressed(() =>
        {
            write();
            _session.MarkDirty(ProjectDirtyScope.ProjectInfo);
            if (_session.SyncCubicacionPricesFromMateriales() > 0)
            {
                _session.MarkDirty(ProjectDirtyScope.Cubicacion);
            }

            _refreshCost();
        });
        UpdateHint();
    }

    /// <summary>
    /// Counts %-based and factor-based materials for the suffix. For example, 3 and 2 give " · 2
    /// materiales Base×FA · 3 materiales %×FA". The main text depends on the mode and, in
    /// rendimiento mode, on how many materials have a positive rendimiento and whether a rate is
    /// set. The FA warning and factor labels are rebuilt afterwards.
    /// </summary>
    private void UpdateHint()
    {
        var conMo = _session.Materiales.Count(m => MaterialMoResolver.DebeUsarPorcentaje(m));
        var conFa = _session.Materiales.Count(m => MaterialMoResolver.DebeUsarFactor(m));
        // This sum is passed to UpdateFaAviso as the count of materials the FA can affect.
        var conRend = conMo + conFa;
        var sufijo = conRend > 0 ? $" · {conFa} materiales Base×FA · {conMo} materiales %×FA" : "";
        if (!ModoMoRendimiento)
        {
            _hint = "M.O. directa del catálogo (comportamiento histórico)." + sufijo;
        }
        else
        {
            var conRendimiento = _session.Materiales.Count(m => m.RendimientoDh > 0m);
            _hint = (conRendimiento == 0
                ? "Sin rendimientos en el catálogo: se usa M.O. directa."
                : $"{conRendimiento} materiales con rendimiento · " +
                  (_session.ProjectInfo.TarifaDhClp > 0m
                      ? $"{_session.ProjectInfo.TarifaDhClp.ToString("N0", CultureInfo.CurrentCulture)} CLP/D-H"
                      : "tarifa sin definir (fallback a directo)")) + sufijo;
        }

        OnPropertyChanged(nameof(MoInstalacionHint));
        UpdateFaAviso(conRend);
        RefreshFactores();
    }

    public void RefreshFactores()
    {
        UpdateFactores();
        UpdateFaDerivado();
    }

    /// <summary>
    /// Prices the itemized labor at the current FA and compares it with real labor. The per-day
    /// rate is real ÷ man-days, rounded away from zero to whole CLP; for example, 4.500.000 ÷ 1.200
    /// gives "3.750 /D-H". The method returns early when no label would change, so no notifications
    /// are raised.
    /// </summary>
    private void UpdateFactores()
    {
        var resultado = FactorAjusteMoService.CalcularParaProyecto(_session.Data, _session.ProjectInfo);
        var fa = MaterialMoResolver.IndiceFa(_session.ProjectInfo);

        var moEnPpto = resultado.MoItemizadoClp(fa);
        var moCostoReal = resultado.MoRealClp;
        var diasHombre = FactorAjusteMoService.ResolverDiasHombre(_session.Data, _session.ProjectInfo);
        var moEnPptoLabel = CurrencyFormat.Clp(moEnPpto);
        var moCostoRealLabel = moCostoReal > 0m ? CurrencyFormat.Clp(moCostoReal) : "—";
        var moDiasHombreLabel = diasHombre > 0m
            ? diasHombre.ToString("N0", CultureInfo.CurrentCulture)
            : "—";
        var moTarifaLabel = moCostoReal > 0m && diasHombre > 0m
            ? CurrencyFormat.Clp(Math.Round(moCostoReal / diasHombre, 0, MidpointRounding.AwayFromZero)) + " /D-H"
            : "";
        var moDelta = FactorAjusteMoResultado.DesviacionPct(moEnPpto, moCostoReal);
        var moDeltaLabel = moCostoReal > 0m ? moDelta.ToString("N2", CultureInfo.CurrentCulture) + " %" : "—";
        // The warning flag needs real cost and a deviation of at least 0.5 in either direction, in
        // the same units as the displayed percent.
        var moDeltaEsAviso = moCostoReal > 0m && Math.Abs(moDelta) >= 0.5m;

        if (moEnPptoLabel == _moEnPptoLabel &&
            moCostoRealLabel == _moCostoRealLabel &&
            moDiasHombreLabel == _moDiasHombreLabel &&
            moTarifaLabel == _moTarifaLabel &&
            moDeltaLabel == _moDeltaLabel &&
            moDeltaEsAviso == _moDeltaEsAviso)
        {
            return;
        }

        _moEnPptoLabel = moEnPptoLabel;
        _moCostoRealLabel = moCostoRealLabel;
        _moDiasHombreLabel = moDiasHombreLabel;
        _moTarifaLabel = moTarifaLabel;
        _moDeltaLabel = moDeltaLabel;
        _moDeltaEsAviso = moDeltaEsAviso;
        OnPropertyChanged(nameof(MoEnPptoLabel));
        OnPropertyChanged(nameof(MoCostoRealLabel));
        OnPropertyChanged(nameof(MoDiasHombreLabel));
        OnPropertyChanged(nameof(MoTarifaLabel));
        OnPropertyChanged(nameof(MoDeltaLabel));
        OnPropertyChanged(nameof(MoDeltaEsAviso));
        OnPropertyChanged(nameof(FactoresTieneCostoReal));
    }

    /// <summary>
    /// Text appears only when the service can derive an FA. Values under 0.005 apart count as
    /// calibrated; for example, a current 1,234 against a derived 1,237 differ by 0.003.
    /// </summary>
    private void UpdateFaDerivado()
    {
        var resultado = FactorAjusteMoService.CalcularParaProyecto(_session.Data, _session.ProjectInfo);
        var texto = "";
        if (resultado.PuedeCalcular)
        {
            var fa = MaterialMoResolver.IndiceFa(_session.ProjectInfo);
            var derivado = resultado.Fa!.Value.ToString("N2", CultureInfo.CurrentCulture);
            texto = Math.Abs(fa - resultado.Fa.Value) < 0.005m
                ? $"FA calibrado: el índice vigente ({derivado}) cuadra la M.O. del itemizado (EN PPTO) con la M.O. directa real."
                : $"FA derivado del proyecto: {derivado} (vigente {fa.ToString("N2", CultureInfo.CurrentCulture)}). Pulsa 'Calcular FA' si deseas calibrar la M.O. del itemizado con la M.O. directa real.";
        }

        if (_faDerivadoTexto == texto)
        {
            return;
        }

        _faDerivadoTexto = texto;
        OnPropertyChanged(nameof(FaDerivadoTexto));
        OnPropertyChanged(nameof(FaDerivadoVisible));
    }

    /// <summary>
    /// A missing labor plan takes precedence over having no calibrable materials. The default
    /// result text is written only while FaResultado is empty, so it never replaces the outcome of
    /// a calculation or manual entry.
    /// </summary>
    private void UpdateFaAviso(int materialesCalibrables)
    {
        var moReal = FactorAjusteMoService.ResolverMoRealClp(_session.Data, _session.ProjectInfo);
        var aviso = "";
        if (moReal <= 0m)
        {
            aviso = "Sin plan de mano de obra en este proyecto: el FA queda en 0 (sin calibrar) y la M.O. por % se calcula con factor 1 (Material × %). Carga dotación y sueldos en Mano de obra y pulsa 'Calcular FA' para derivar el índice.";
        }
        else if (materialesCalibrables == 0)
        {
            aviso = "Ningún material usa fórmula dependiente del FA (Factor Base o %): el FA no cambia la M.O. del itemizado.";
        }

        if (_faAviso != aviso)
        {
            _faAviso = aviso;
            OnPropertyChanged(nameof(FaAviso));
            OnPropertyChanged(nameof(FaAvisoVisible));
        }

        if (string.IsNullOrEmpty(_faResultado) && moReal > 0m && materialesCalibrables > 0)
        {
            _faResultado = $"M.O. directa del proyecto {CurrencyFormat.Clp(moReal)}. Pulsa 'Calcular FA' si deseas calibrar el índice con el plan de obra.";
            OnPropertyChanged(nameof(FaResultado));
        }
    }

    /// <summary>
    /// Removes spaces and "$" after trimming, then tries the current culture before the invariant
    /// one, so the invariant parse only applies when the current culture fails. Blank input returns
    /// false with clp = 0.
    /// </summary>
    private static bool TryParseClp(string text, out decimal clp)
    {
        clp = 0m;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var normalized = text.Trim().Replace(" ", "", StringComparison.Ordinal).Replace("$", "", StringComparison.Ordinal);
        return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.CurrentCulture, out clp)
               || decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out clp);
    }
}

/// <summary>
/// Wraps a negotiated-discount row. Validation runs at construction and on Codigo changes only, so
/// edits to Descripcion or DescuentoPct do not refresh ValidationHint.
/// </summary>
public sealed class NegotiatedDiscountVm : ViewModelBase
{
    private readonly Action? _onChanged;
    private readonly Func<bool>? _canEdit;

    private string _codigo;
    private string _descripcion;
    private decimal _descuentoPct;
    private string _validationHint = "";
    /// <summary>
    /// With no edit delegate, every edit is allowed.
    /// </summary>
    private bool AllowEdit => _canEdit?.Invoke() ?? true;

    public NegotiatedDiscountVm(NegotiatedDiscountRow row, Action? onChanged, Func<bool>? canEdit = null)
    {
        // A blank id is replaced by a new 32-hex-digit GUID. The id then stays fixed for the life
        // of this instance, and ToRow carries it.
        Id = string.IsNullOrWhiteSpace(row.Id) ? Guid.NewGuid().ToString("N") : row.Id;
        _codigo = row.Codigo ?? "";
        _descripcion = row.Descripcion ?? "";
        _descuentoPct = row.DescuentoPct;
        _onChanged = onChanged;
        _canEdit = canEdit;
        RaiseValidation();
    }

    public string Id { get; }

    public string Codigo
    {
        get => _codigo;
        set
        {
            if (!AllowEdit)
            {
                return;
            }

            if (SetProperty(ref _codigo, value ?? ""))
            {
                RaiseValidation();
                _onChanged?.Invoke();
            }
        }
    }

    public string Descripcion
    {
        get => _descripcion;
        set
        {
            if (!AllowEdit)
            {
                return;
            }

            if (SetProperty(ref _descripcion, value ?? ""))
            {
                _onChanged?.Invoke();
            }
        }
    }

    public decimal DescuentoPct
    {
        get => _descuentoPct;
        set
        {
            if (!AllowEdit)
            {
                return;
            }

            // The value is clamped before comparison, so an input that clamps to the current value
            // raises no change and no callback.
            if (SetProperty(ref _descuentoPct, ClampPct(value)))
            {
                _onChanged?.Invoke();
            }
        }
    }

    public string ValidationHint
    {
        get => _validationHint;
        private set => SetProperty(ref _validationHint, value);
    }

    public bool HasValidationError => ValidationHint.Length > 0;

    private void RaiseValidation()
    {
        // Validates a fresh copy of the current values, and only the first issue is shown.
        var issues = ToRow().Validate();
        ValidationHint = issues.Count > 0 ? issues[0] : "";
        OnPropertyChanged(nameof(HasValidationError));
    }

    /// <summary>
    /// Builds a new row from the current values on every call.
    /// </summary>
    public NegotiatedDiscountRow ToRow() => new()
    {
        Id = Id,
        Codigo = Codigo,
        Descripcion = Descripcion,
        DescuentoPct = DescuentoPct
    };
}

/// <summary>
/// Wraps a staffing role row. Changes to tarifa, dedicación or meses raise the computed total,
/// while only Cargo changes re-run validation.
/// </summary>
public sealed class StaffingRoleVm : ViewModelBase
{
    private readonly Action? _onChanged;
    private readonly Func<bool>? _canEdit;

    private string _cargo;
    private decimal _tarifaMensualClp;
    private decimal _dedicacionPct;
    private int _meses;
    private string _validationHint = "";
    private bool AllowEdit => _canEdit?.Invoke() ?? true;

    public StaffingRoleVm(StaffingRoleRow row, Action? onChanged, Func<bool>? canEdit = null)
    {
        Id = string.IsNullOrWhiteSpace(row.Id) ? Guid.NewGuid().ToString("N") : row.Id;
        _cargo = row.Cargo ?? "";
        _tarifaMensualClp = row.TarifaMensualClp;
        _dedicacionPct = row.DedicacionPct;
        _meses = row.Meses;
        _onChanged = onChanged;
        _canEdit = canEdit;
        RaiseValidation();
    }

    public string Id { get; }

    public string Cargo
    {
        get => _cargo;
        set
        {
            if (!AllowEdit)
            {
                return;
            }

            if (SetProperty(ref _cargo, value ?? ""))
            {
                RaiseValidation();
                _onChanged?.Invoke();
            }
        }
    }

    public decimal TarifaMensualClp
    {
        get => _tarifaMensualClp;
        set
        {
            if (!AllowEdit)
            {
                return;
            }

            // Negative rates become 0, as do negative months below.
            if (SetProperty(ref _tarifaMensualClp, Math.Max(0m, value)))
            {
                RaiseTotal();
                _onChanged?.Invoke();
            }
        }
    }

    public decimal DedicacionPct
    {
        get => _dedicacionPct;
        set
        {
            if (!AllowEdit)
            {
                return;
            }

            if (SetProperty(ref _dedicacionPct, ClampPct(value)))
            {
                RaiseTotal();
                _onChanged?.Invoke();
            }
        }
    }

    public int Meses
    {
        get => _meses;
        set
        {
            if (!AllowEdit)
            {
                return;
            }

            if (SetProperty(ref _meses, Math.Max(0, value)))
            {
                RaiseTotal();
                _onChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// Treats dedicación as a percentage. For example, 1.200.000 × (50 / 100) × 6 = 3.600.000.
    /// </summary>
    public decimal TotalClp => TarifaMensualClp * (DedicacionPct / 100m) * Meses;

    public string TotalLabel => CurrencyFormat.Clp(TotalClp);

    public string ValidationHint
    {
        get => _validationHint;
        private set => SetProperty(ref _validationHint, value);
    }

    public bool HasValidationError => ValidationHint.Length > 0;

    private void RaiseValidation()
    {
        var issues = ToRow().Validate();
        ValidationHint = issues.Count > 0 ? issues[0] : "";
        OnPropertyChanged(nameof(HasValidationError));
    }

    /// <summary>
    /// TotalClp and TotalLabel are computed, so each setter that changes an input must raise them
    /// explicitly.
    /// </summary>
    private void RaiseTotal()
    {
        OnPropertyChanged(nameof(TotalClp));
        OnPropertyChanged(nameof(TotalLabel));
    }

    public StaffingRoleRow ToRow() => new()
    {
        Id = Id,
        Cargo = Cargo,
        TarifaMensualClp = TarifaMensualClp,
        DedicacionPct = DedicacionPct,
        Meses = Meses
    };
}
