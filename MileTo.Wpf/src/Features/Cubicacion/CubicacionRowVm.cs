/*
 * Wraps one CubicacionRow as a grid row view model. Each editable setter checks the canEdit
 * callback, updates its cached field through SetProperty, writes the value back to Source and
 * raises notifications for the derived totals and display strings. CLP price edits go the other
 * way: they write Source first, recompute UF through Source.RecalcularUf with the current
 * ValorUfClp, refresh the cached UF fields and, for session-backed rows with a code, push the
 * price into the active session's material catalog. A window of SectorWindowSize quantity
 * expressions is exposed through SectorValues, and LoadSectorWindow fills it from
 * Source.QtyExpressions. User replacements in that window are reported through
 * SectorExpressionChanged, or collected between BeginBatchUpdate and EndBatchUpdate and reported
 * once through SectorBatchExpressionChanged.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

public sealed class CubicacionRowVm : ViewModelBase, IGridCellValidationSource
{
    /// <summary>
    /// Queried on every setter call through AllowEdit; when no callback is given, the row is always
    /// editable.
    /// </summary>
    private readonly Func<bool>? canEdit;
    private string tipo;
    private string codigo;
    private string descripcion;
    private string unidad;
    private decimal cantidad;
    private decimal matUf;
    private decimal moUf;
    private string area;
    private string categoria = "";
    private string notaInterna;
    private bool hasError;
    private string errorMessage = "";
    private bool isSelected;
    /// <summary>
    /// Defaults to true; while false, PropagatePriceToProjectCatalog returns at once, which is what
    /// SetPricesSilently relies on.
    /// </summary>
    private bool isSessionBacked = true;
    /// <summary>
    /// Raised while the window is being refilled so OnSectorValuesChanged does not report
    /// programmatic replacements as user edits.
    /// </summary>
    private bool isLoadingSectorWindow;
    private int rowNumber;
    /// <summary>
    /// Holds distinct offsets; because the HashSet ignores duplicates, AddFormulaPickTargetOffset
    /// notifies only when an offset is new.
    /// </summary>
    private readonly HashSet<int> formulaPickTargetOffsets = [];

    public CubicacionRowVm(CubicacionRow source, bool isSessionBacked = true, Func<bool>? canEdit = null)
    {
        Source = source;
        this.isSessionBacked = isSessionBacked;
        this.canEdit = canEdit;
        // A null Tipo defaults to MAT and a blank Area to General, which matches the normalization
        // the Area setter applies later; other null strings become empty.
        tipo = source.Tipo ?? "MAT";
        codigo = source.Codigo ?? "";
        descripcion = source.Descripcion ?? "";
        unidad = source.Unidad ?? "";
        categoria = source.Categoria ?? "";
        cantidad = source.Cantidad;
        matUf = source.MatUf;
        moUf = source.MoUf;
        area = string.IsNullOrWhiteSpace(source.Area) ? "General" : source.Area;
        notaInterna = source.NotaInterna ?? "";
        // Both collections start with exactly SectorWindowSize empty strings and are not resized
        // here, so LoadSectorWindow and SetSectorDisplayValue can index slots 0 to
        // SectorWindowSize minus one.
        SectorValues =
        [
            .. Enumerable.Repeat(string.Empty, CubicacionViewModel.SectorWindowSize)
        ];
        // Only SectorValues is observed; writes to SectorDisplayValues raise nothing back into
        // this row.
        SectorValues.CollectionChanged += OnSectorValuesChanged;
        SectorDisplayValues =
        [
            .. Enumerable.Repeat(string.Empty, CubicacionViewModel.SectorWindowSize)
        ];
    }
    /// <summary>
    /// Evaluated on each edit, so a change in the callback's answer takes effect without rebuilding
    /// the row.
    /// </summary>
    private bool AllowEdit => canEdit?.Invoke() ?? true;
    /// <summary>
    /// Receives the row, the window slot index and the new expression text for a single user edit.
    /// </summary>
    internal Action<CubicacionRowVm, int, string>? SectorExpressionChanged { get; set; }
    internal Action<CubicacionRowVm, HashSet<int>>? SectorBatchExpressionChanged { get; set; }
    internal Action<CubicacionRowVm>? CantidadChanged { get; set; }

    private bool _isBatchUpdating;
    private HashSet<int>? _batchUpdatedSlots;

    /// <summary>
    /// From here until EndBatchUpdate, every replaced slot index is recorded instead of raising
    /// SectorExpressionChanged, and isLoadingSectorWindow is raised as well. Calling it again
    /// discards any slots already collected.
    /// </summary>
    public void BeginBatchUpdate()
    {
        _isBatchUpdating = true;
        _batchUpdatedSlots = new HashSet<int>();
        isLoadingSectorWindow = true;
    }

    /// <summary>
    /// Fires SectorBatchExpressionChanged once with the collected slots, for example slots {3, 4,
    /// 7} after three cells were replaced; nothing fires if no slot changed. It also clears
    /// isLoadingSectorWindow, even if that flag was set before the batch began.
    /// </summary>
    public void EndBatchUpdate()
    {
        _isBatchUpdating = false;
        isLoadingSectorWindow = false;
        if (_batchUpdatedSlots is { Count: > 0 } && SectorBatchExpressionChanged is not null)
        {
            SectorBatchExpressionChanged(this, _batchUpdatedSlots);
        }
        // The set goes to the handler and is then dropped, so the next batch starts from an empty
        // set.
        _batchUpdatedSlots = null;
    }

    internal CubicacionRow Source { get; }

    // ── Ventana reutilizable de 400 campos de fórmula ──
    // Al cambiar de ventana solo se reescriben los 400 elementos.
    public ObservableCollection<string> SectorValues { get; }
    public ObservableCollection<string> SectorDisplayValues { get; }

    /// <summary>
    /// Slots outside the window are ignored rather than throwing.
    /// </summary>
    internal void SetSectorDisplayValue(int slot, string display)
    {
        if (slot >= 0 && slot < SectorDisplayValues.Count)
        {
            SectorDisplayValues[slot] = display;
        }
    }

    public string Id => Source.Id;

    public string ItemId => Source.ItemId;

    public bool IsSessionBacked
    {
        get => isSessionBacked;
        internal set => SetProperty(ref isSessionBacked, value);
    }

    public int RowNumber
    {
        get => rowNumber;
        internal set
        {
            // Returning early on an unchanged value avoids a redundant RowNumberDisplay
            // notification.
            if (!SetProperty(ref rowNumber, value))
            {
                return;
            }
            OnPropertyChanged(nameof(RowNumberDisplay));
        }
    }

    /// <summary>
    /// Zero or negative numbers display as blank.
    /// </summary>
    public string RowNumberDisplay => rowNumber > 0 ? rowNumber.ToString() : "";

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }

    private bool isFormulaPickTarget;
    private bool isCantPickTarget;

    public bool IsFormulaPickTarget
    {
        get => isFormulaPickTarget;
        set => SetProperty(ref isFormulaPickTarget, value);
    }

    public bool IsCantPickTarget
    {
        get => isCantPickTarget;
        set => SetProperty(ref isCantPickTarget, value);
    }

    public IReadOnlyCollection<int> FormulaPickTargetOffsets => formulaPickTargetOffsets;

    public void AddFormulaPickTargetOffset(int offset)
    {
        if (formulaPickTargetOffsets.Add(offset))
        {
            OnPropertyChanged(nameof(FormulaPickTargetOffsets));
        }
    }

    /// <summary>
    /// Skips the notification when the set is already empty, so repeated clears are silent.
    /// </summary>
    public void ClearFormulaPickTargetOffsets()
    {
        if (formulaPickTargetOffsets.Count == 0)
        {
            return;
        }

        formulaPickTargetOffsets.Clear();
        OnPropertyChanged(nameof(FormulaPickTargetOffsets));
    }

    public string Tipo
    {
        get => tipo;
        set
        {
            if (!AllowEdit)
                return;
            // TipoManual is set only when the value actually changes.
            if (SetProperty(ref tipo, value))
            {
                Source.Tipo = value;
                Source.TipoManual = true;
            }
        }
    }

    public string Codigo
    {
        get => codigo;
        set
        {
            if (!AllowEdit)
                return;
            // The normalized code is what gets stored and compared, so input that normalizes to
            // the current code changes nothing.
            var normalized = CodeHelper.Normalize(value);
            // Captured before SetProperty overwrites the field, so a real deletion can be told
            // apart from a row that was already blank.
            var previous = codigo;
            if (!SetProperty(ref codigo, normalized))
                return;

            Source.Codigo = normalized;
            OnPropertyChanged(nameof(HasContent));

            // Clearing runs only when the code goes from non-blank to blank. Each reset goes
            // through its public setter so notifications fire. The MatClp and MoClp setters reach
            // PropagatePriceToProjectCatalog but return there, because Codigo is now blank.
            if (string.IsNullOrWhiteSpace(normalized) && !string.IsNullOrWhiteSpace(previous))
            {
                // Código borrado: limpiar el resto de la fila.
                Descripcion = "";
                Unidad = "";
                Categoria = "";
                Cantidad = 0;
                MatClp = 0m;
                MoClp = 0m;
                Source.QtyExpressions = Array.Empty<string>();
                // Recalcular UF tras limpiar los precios.
                Source.RecalcularUf(valorUfClp);
            }
        }
    }

    public string Descripcion
    {
        get => descripcion;
        set
        {
            if (!AllowEdit)
                return;
            if (SetProperty(ref descripcion, value))
                Source.Descripcion = value;
        }
    }

    public string Unidad
    {
        get => unidad;
        set
        {
            if (!AllowEdit)
                return;
            if (SetProperty(ref unidad, value))
                Source.Unidad = value;
        }
    }

    public decimal Cantidad
    {
        get => cantidad;
        set
        {
            if (!AllowEdit)
                return;
            if (!SetProperty(ref cantidad, value))
                return;

            // Source is written before CantidadChanged fires, so a handler that reads Source
            // already sees the new quantity.
            Source.Cantidad = value;
            // While set, the quantity is stored without raising CantidadChanged; the dependent
            // notifications below still fire.
            if (!SuppressCantidadPropagation)
                CantidadChanged?.Invoke(this);
            OnPropertyChanged(nameof(UfTotal));
            OnPropertyChanged(nameof(UfTotalDisplay));
            OnPropertyChanged(nameof(HasContent));
            OnPropertyChanged(nameof(CantidadDisplay));
            OnPropertyChanged(nameof(SubtotalClp));
            OnPropertyChanged(nameof(SubtotalClpDisplay));
            OnPropertyChanged(nameof(MoSubtotalClp));
            OnPropertyChanged(nameof(MoSubtotalClpDisplay));
            OnPropertyChanged(nameof(UfSubtotalCalculado));
            OnPropertyChanged(nameof(UfSubtotalCalculadoDisplay));
        }
    }

    /// <summary>
    /// Plain field; callers set and reset it around their own assignments to Cantidad.
    /// </summary>
    internal bool SuppressCantidadPropagation;

    public decimal MatUf
    {
        get => matUf;
        set
        {
            if (!AllowEdit)
                return;
            // Writes the UF value straight to Source without touching MatClp; only UfUnit and
            // UfTotal are renotified.
            if (SetProperty(ref matUf, value))
            {
                Source.MatUf = value;
                OnPropertyChanged(nameof(UfUnit));
                OnPropertyChanged(nameof(UfTotal));
            }
        }
    }

    public decimal MoUf
    {
        get => moUf;
        set
        {
            if (!AllowEdit)
                return;
            if (SetProperty(ref moUf, value))
            {
                Source.MoUf = value;
                OnPropertyChanged(nameof(UfUnit));
                OnPropertyChanged(nameof(UfTotal));
            }
        }
    }

    // ── CLP editable (prioritario): al escribir MAT/MO en CLP se recalculan
    //    los valores UF derivados y se propaga al catálogo del proyecto.
    public decimal MatClp
    {
        get => Source.MatClp;
        set
        {
            if (!AllowEdit)
                return;
            // Compares against Source rather than a cached field, because the CLP prices are held
            // only on Source.
            if (Source.MatClp == value)
                return;
            Source.MatClp = value;
            Source.RecalcularUf(valorUfClp);
            matUf = Source.MatUf; // refrescar cache interno
            OnPropertyChanged(nameof(MatClp));
            NotifyPreciosDerivados();
            // Propagation runs after the local notifications; it returns early for rows that are
            // not session-backed or that have no code.
            PropagatePriceToProjectCatalog();
        }
    }

    public decimal MoClp
    {
        get => Source.MoClp;
        set
        {
            if (!AllowEdit)
                return;
            if (Source.MoClp == value)
                return;
            Source.MoClp = value;
            // Follows the same order as MatClp; NotifyPreciosDerivados renotifies both MatUf and
            // MoUf, whichever price was edited.
            Source.RecalcularUf(valorUfClp);
            moUf = Source.MoUf; // refrescar cache interno
            OnPropertyChanged(nameof(MoClp));
            NotifyPreciosDerivados();
            PropagatePriceToProjectCatalog();
        }
    }

    public decimal PrecioUnitClp => Source.PrecioUnitClp;
    public decimal SubtotalClp => Source.SubtotalClp;
    public decimal MoSubtotalClp => Source.MoSubtotalClp;
    public decimal GgUtFactor => Source.GgUtFactor;

    private decimal valorUfClp;
    /// <summary>
    /// Not guarded by AllowEdit and not written to Source; it only changes the UF rate used by the
    /// calculated UF properties and by later CLP recalculations.
    /// </summary>
    public decimal ValorUfClp
    {
        get => valorUfClp;
        set
        {
            if (valorUfClp == value) return;
            valorUfClp = value;
            OnPropertyChanged(nameof(ValorUfClp));
            OnPropertyChanged(nameof(UfUnitCalculado));
            OnPropertyChanged(nameof(UfUnitCalculadoDisplay));
            OnPropertyChanged(nameof(UfSubtotalCalculado));
            OnPropertyChanged(nameof(UfSubtotalCalculadoDisplay));
        }
    }

    public decimal UfUnitCalculado => Source.CalcularUfUnit(valorUfClp);
    public string UfUnitCalculadoDisplay => FormatUf(UfUnitCalculado);
    /// <summary>
    /// Example: a UF unit price of 1.5 and a quantity of 40 give 60.
    /// </summary>
    public decimal UfSubtotalCalculado => UfUnitCalculado * Cantidad;
    public string UfSubtotalCalculadoDisplay => FormatUf(UfSubtotalCalculado);

    public string MatClpDisplay => FormatClp(MatClp);
    public string MoClpDisplay => FormatClp(MoClp);
    public string PrecioUnitClpDisplay => FormatClp(PrecioUnitClp);
    public string SubtotalClpDisplay => FormatClp(SubtotalClp);
    public string MoSubtotalClpDisplay => FormatClp(MoSubtotalClp);

    /// <summary>
    /// Called after any CLP edit; raises every price, subtotal and display property that reads
    /// MatClp, MoClp or the UF values derived from them.
    /// </summary>
    private void NotifyPreciosDerivados()
    {
        OnPropertyChanged(nameof(MatUf));
        OnPropertyChanged(nameof(MoUf));
        OnPropertyChanged(nameof(UfUnit));
        OnPropertyChanged(nameof(UfTotal));
        OnPropertyChanged(nameof(PrecioUnitClp));
        OnPropertyChanged(nameof(SubtotalClp));
        OnPropertyChanged(nameof(MoSubtotalClp));
        OnPropertyChanged(nameof(UfUnitCalculado));
        OnPropertyChanged(nameof(MatClpDisplay));
        OnPropertyChanged(nameof(MoClpDisplay));
        OnPropertyChanged(nameof(PrecioUnitClpDisplay));
        OnPropertyChanged(nameof(SubtotalClpDisplay));
        OnPropertyChanged(nameof(MoSubtotalClpDisplay));
        OnPropertyChanged(nameof(UfUnitCalculadoDisplay));
        OnPropertyChanged(nameof(UfSubtotalCalculado));
        OnPropertyChanged(nameof(UfSubtotalCalculadoDisplay));
        OnPropertyChanged(nameof(UfUnitDisplay));
        OnPropertyChanged(nameof(UfTotalDisplay));
        OnPropertyChanged(nameof(MatUfDisplay));
        OnPropertyChanged(nameof(MoUfDisplay));
    }

    public string Area
    {
        get => area;
        set
        {
            if (!AllowEdit)
                return;
            // Blank or whitespace input becomes General and other text is trimmed, so "  Obra " is
            // stored as "Obra".
            var normalized = string.IsNullOrWhiteSpace(value) ? "General" : value.Trim();
            if (SetProperty(ref area, normalized))
                Source.Area = normalized;
        }
    }

    public string NotaInterna
    {
        get => notaInterna;
        set
        {
            if (!AllowEdit)
                return;
            // Null is stored as an empty string in both the field and Source.
            if (SetProperty(ref notaInterna, value ?? ""))
                Source.NotaInterna = value ?? "";
        }
    }

    public string Categoria
    {
        get => categoria;
        set
        {
            if (!AllowEdit)
                return;
            if (SetProperty(ref categoria, value ?? ""))
                Source.Categoria = value ?? "";
        }
    }

    public decimal UfUnit => Source.UfUnit;
    public decimal UfTotal => Source.UfTotal;

    public bool HasFormula
    {
        get
        {
            // True when any quantity expression is non-blank, or when a total expression or
            // Operacion is set; an array holding only blank strings counts as no formula.
            return Source.QtyExpressions is { Length: > 0 } exprs && exprs.Any(x => !string.IsNullOrWhiteSpace(x))
                || !string.IsNullOrWhiteSpace(Source.TotalExpression)
                || !string.IsNullOrWhiteSpace(Source.Operacion);
        }
    }

    // Sin código ni cantidad, la fila se considera vacía
    public bool HasContent => !string.IsNullOrWhiteSpace(codigo) || cantidad != 0m;
    /// <summary>
    /// Renotifies ShowPrecioVencidoBadge, because the badge is hidden while an error is shown.
    /// </summary>
    public bool HasError
    {
        get => hasError;
        set
        {
            if (!SetProperty(ref hasError, value))
                return;
            OnPropertyChanged(nameof(ShowPrecioVencidoBadge));
        }
    }

    public string ErrorMessage
    {
        get => errorMessage;
        set => SetProperty(ref errorMessage, value);
    }

    private bool precioVencido;

    public bool PrecioVencido
    {
        get => precioVencido;
        set
        {
            if (!SetProperty(ref precioVencido, value))
                return;
            OnPropertyChanged(nameof(ShowPrecioVencidoBadge));
        }
    }

    /// <summary>
    /// Example: with PrecioVencido true and HasError false the badge shows; once HasError turns
    /// true, it hides.
    /// </summary>
    public bool ShowPrecioVencidoBadge => precioVencido && !hasError;

    // Per-cell validation errors
    public string? CodigoCellError { get; private set; }
    public string? DescripcionCellError { get; private set; }
    public string? CantidadCellError { get; private set; }
    public string? UnidadCellError { get; private set; }
    public string? AreaCellError { get; private set; }

    /// <summary>
    /// Accepts both the uppercase accented column header and the property-style name; any other key
    /// yields null, which means no error.
    /// </summary>
    public string? GetCellError(string columnKey) => columnKey switch
    {
        "CÓDIGO" or "Codigo" => CodigoCellError,
        "DESCRIPCIÓN" or "Descripcion" => DescripcionCellError,
        "CANTIDAD" or "Cantidad" => CantidadCellError,
        "UNIDAD" or "Unidad" => UnidadCellError,
        "ÁREA" or "Area" => AreaCellError,
        _ => null
    };

    /// <summary>
    /// Replaces all five errors at once, and null clears that cell's error. Notifications fire for
    /// all five even when a value did not change.
    /// </summary>
    public void ApplyCellValidation(string? codigoError, string? descripcionError, string? cantidadError, string? unidadError, string? areaError)
    {
        CodigoCellError = codigoError;
        DescripcionCellError = descripcionError;
        CantidadCellError = cantidadError;
        UnidadCellError = unidadError;
        AreaCellError = areaError;
        OnPropertyChanged(nameof(CodigoCellError));
        OnPropertyChanged(nameof(DescripcionCellError));
        OnPropertyChanged(nameof(CantidadCellError));
        OnPropertyChanged(nameof(UnidadCellError));
        OnPropertyChanged(nameof(AreaCellError));
    }

    // Ejemplo: 40.80 => 41
    public string CantidadDisplay => FormatDecimal(cantidad);
    public string UfUnitDisplay => FormatUf(UfUnit);
    public string UfTotalDisplay => FormatUf(UfTotal);
    public string MatUfDisplay => FormatUf(matUf);
    public string MoUfDisplay => FormatUf(moUf);

    /// <summary>
    /// Re-reads matUf, moUf and categoria from Source straight into their fields, bypassing the
    /// setters so nothing is written back or blocked by AllowEdit. It then renotifies the price,
    /// formula and display properties after Source was changed elsewhere.
    /// </summary>
    public void RefreshDisplayProperties()
    {
        matUf = Source.MatUf;
        moUf = Source.MoUf;
        categoria = Source.Categoria ?? "";
        OnPropertyChanged(nameof(Categoria));
        OnPropertyChanged(nameof(HasFormula));
        OnPropertyChanged(nameof(CantidadDisplay));
        OnPropertyChanged(nameof(MatClp));
        OnPropertyChanged(nameof(MoClp));
        OnPropertyChanged(nameof(MatUf));
        OnPropertyChanged(nameof(MoUf));
        OnPropertyChanged(nameof(UfUnit));
        OnPropertyChanged(nameof(UfTotal));
        OnPropertyChanged(nameof(UfUnitDisplay));
        OnPropertyChanged(nameof(UfTotalDisplay));
        OnPropertyChanged(nameof(PrecioUnitClp));
        OnPropertyChanged(nameof(SubtotalClp));
        OnPropertyChanged(nameof(MoSubtotalClp));
        OnPropertyChanged(nameof(MatClpDisplay));
        OnPropertyChanged(nameof(MoClpDisplay));
        OnPropertyChanged(nameof(PrecioUnitClpDisplay));
        OnPropertyChanged(nameof(SubtotalClpDisplay));
        OnPropertyChanged(nameof(MoSubtotalClpDisplay));
        OnPropertyChanged(nameof(UfUnitCalculado));
        OnPropertyChanged(nameof(UfUnitCalculadoDisplay));
        OnPropertyChanged(nameof(MatUfDisplay));
        OnPropertyChanged(nameof(MoUfDisplay));
        OnPropertyChanged(nameof(GgUtFactor));
    }
    /// <summary>
    /// Copies expressions start through start plus SectorWindowSize minus one into the window; an
    /// index past the array end, or a null array, gives an empty string. Example with a window size
    /// of 400: start 400 and 450 expressions fill slots 0 to 49 with expressions 400 to 449 and
    /// leave slots 50 to 399 blank.
    /// </summary>
    internal void LoadSectorWindow(int start)
    {
        isLoadingSectorWindow = true;
        try
        {
            string[] expressions = Source.QtyExpressions;
            for (int i = 0; i < CubicacionViewModel.SectorWindowSize; i++)
            {
                int absoluteIndex = start + i;
                string value = expressions is not null && absoluteIndex < expressions.Length
                    ? expressions[absoluteIndex] ?? string.Empty
                    : string.Empty;
                SectorValues[i] = value;
                // Display values start as the raw expressions; SetSectorDisplayValue can later
                // replace them with other text.
                SectorDisplayValues[i] = value;
            }
        }
        finally
        {
            // Reset in finally so an exception while filling cannot leave later user edits
            // suppressed.
            isLoadingSectorWindow = false;
        }
    }
    /// <summary>
    /// Only Replace events with a valid index are handled; assigning through the indexer raises
    /// Replace with that slot as NewStartingIndex.
    /// </summary>
    private void OnSectorValuesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action != NotifyCollectionChangedAction.Replace || e.NewStartingIndex < 0)
        {
            return;
        }
        // The batch check runs before the loading and edit checks, so slots replaced during a
        // batch are recorded even though BeginBatchUpdate also raised isLoadingSectorWindow.
        if (_isBatchUpdating)
        {
            _batchUpdatedSlots?.Add(e.NewStartingIndex);
            return;
        }
        if (isLoadingSectorWindow)
        {
            return;
        }
        if (!AllowEdit)
        {
            return;
        }

        // NewItems holds the replaced value, and null becomes an empty string.
        SectorExpressionChanged?.Invoke(this, e.NewStartingIndex, e.NewItems?[0]?.ToString() ?? string.Empty);
    }
    /// <summary>
    /// Rounds half away from zero before formatting with no decimals, so 2.5 shows as 3 rather than
    /// the 2 that banker's rounding would give; separators follow the current culture.
    /// </summary>
    internal static string FormatDecimal(decimal v) =>
        Math.Round(v, MidpointRounding.AwayFromZero).ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// UF uses three decimals, so 1.23456 becomes 1.235 in a culture with a dot separator; CLP uses
    /// no decimals.
    /// </summary>
    private static string FormatUf(decimal v) => v.ToString("N3", CultureInfo.CurrentCulture);
    private static string FormatClp(decimal v) => v.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Cuando el usuario edita MAT/MO en la grilla de cubicación, propaga
    /// el precio al MaterialRow correspondiente del proyecto activo. Si el
    /// código aún no existe en el catálogo, se agrega como material nuevo.
    /// Si el MO del material se calcula por rendimiento, porcentaje o factor,
    /// MO se excluye de la propagación.
    /// </summary>
    private void PropagatePriceToProjectCatalog()
    {
        // Rows that are not session-backed, including rows inside SetPricesSilently, and rows
        // without a code are not propagated.
        if (!isSessionBacked || string.IsNullOrWhiteSpace(Codigo))
            return;

        var session = WpfAppHost.Current?.Session;
        if (session is null || session.IsReadOnly)
            return;

        // Matching goes through CodeHelper.Match rather than plain equality, and the first match
        // wins.
        var existing = session.Materiales.FirstOrDefault(m => CodeHelper.Match(m.Codigo, Codigo));
        if (existing is not null)
        {
            // MO is copied only when the material's MO is not derived by performance, percentage
            // or factor, so a derived MO is not overwritten by the grid value.
            var keepMoOverride = !MaterialMoResolver.DebeUsarRendimiento(existing, session.ProjectInfo)
                && !MaterialMoResolver.DebeUsarPorcentaje(existing)
                && !MaterialMoResolver.DebeUsarFactor(existing);
            var dirtyMat = existing.MatClp != MatClp;
            var dirtyMo = keepMoOverride && existing.MoClp != MoClp;
            // If neither price differs, the catalog is left untouched and the project is not
            // marked dirty.
            if (!dirtyMat && !dirtyMo)
                return;
            existing.MatClp = MatClp;
            if (keepMoOverride)
                existing.MoClp = MoClp;
            existing.RecalcularUf(valorUfClp);
            session.MarkDirty(ProjectDirtyScope.Materiales);
            return;
        }

        var nuevo = new MaterialRow
        {
            Codigo = Codigo,
            Descripcion = Descripcion,
            Unidad = Unidad,
            MatClp = MatClp,
            MoClp = MoClp,
        };
        // The new row is normalized and given UF values before it is added to the catalog and the
        // project is marked dirty.
        MaterialMoResolver.NormalizarFormulaMaterial(nuevo);
        nuevo.RecalcularUf(valorUfClp);
        session.Materiales.Add(nuevo);
        session.MarkDirty(ProjectDirtyScope.Materiales);
    }

    /// <summary>
    /// Fija los precios MAT/MO sin propagar al catálogo del proyecto.
    /// </summary>
    public void SetPricesSilently(decimal newMatClp, decimal newMoClp)
    {
        // Sets the field directly rather than the IsSessionBacked property, so no change
        // notification fires; finally restores the previous value even if a setter throws.
        // AllowEdit still applies to both prices.
        var backed = isSessionBacked;
        isSessionBacked = false;
        try
        {
            MatClp = newMatClp;
            MoClp = newMoClp;
        }
        finally
        {
            isSessionBacked = backed;
        }
    }
}
