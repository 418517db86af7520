/*
 * Models one editable material row of a change order: code, description, unit, quantity and CLP
 * material and labor unit prices, with UF prices and display strings derived from them. Quantity
 * comes either from one formula text in CantidadFormula or from the zone slots in SectorValues,
 * whose evaluated values are summed. WasSetFromZones records that zone slots have been filled.
 * Edits flow through SetSector or the CantidadFormula change hook into RecalculateFromZones or
 * EvaluateFormula, which write Cantidad and end in Recalculate. Recalculate converts prices at
 * UfRate, raises notifications for the derived properties and calls the owner's callback unless
 * SuppressNotifications is set.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Globalization;

namespace MileTo.Wpf.Features.ChangeOrders;

public sealed partial class ChangeOrderMaterialVm : ObservableObject
{
    /// <summary>
    /// New rows get a 32-character hex GUID; FromModel keeps the stored id when one exists.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [ObservableProperty]
    private string _tipo = "MAT";

    [ObservableProperty]
    private string _codigo = "";

    [ObservableProperty]
    private string _descripcion = "";

    [ObservableProperty]
    private string _unidad = "UN";

    /// <summary>
    /// Raw zone formula texts, one per slot; the constructor creates 24 empty slots and the
    /// accessors grow the list for higher indexes.
    /// </summary>
    public ObservableCollection<string> SectorValues { get; } = new();

    // Display of evaluated formula per slot.
    // Does NOT touch SectorValues (formula strings).
    public ObservableCollection<string> SectorDisplayValues { get; } = new();

    [ObservableProperty]
    private string _cantidadFormula = "";

    [ObservableProperty]
    private int _formulaPickSlot = -1;

    // When true, quantity comes from the zones and overrides the main formula field.
    public bool WasSetFromZones { get; set; }

    /// <summary>
    /// Pads with empty strings up to the slot, so reading slot 30 of a 24-slot list appends seven
    /// entries, each raising CollectionChanged.
    /// </summary>
    public string GetSector(int slot)
    {
        while (SectorValues.Count <= slot) SectorValues.Add(string.Empty);
        return SectorValues[slot];
    }

    public string GetSectorDisplay(int slot)
    {
        while (SectorDisplayValues.Count <= slot) SectorDisplayValues.Add(string.Empty);
        return SectorDisplayValues[slot];
    }

    /// <summary>
    /// Treats null as empty and skips unchanged writes so no redundant collection notification is
    /// raised.
    /// </summary>
    public void SetSectorDisplay(int slot, string value)
    {
        while (SectorDisplayValues.Count <= slot) SectorDisplayValues.Add(string.Empty);
        var normalized = value ?? string.Empty;
        if (SectorDisplayValues[slot] == normalized) return;
        SectorDisplayValues[slot] = normalized;
    }

    /// <summary>
    /// Any non-blank value marks the row as zone-driven before the equality check, so re-entering
    /// the same text still switches it; a blank value never clears the flag here.
    /// </summary>
    public void SetSector(int slot, string value)
    {
        while (SectorValues.Count <= slot) SectorValues.Add(string.Empty);
        var normalized = value ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(normalized))
            WasSetFromZones = true;   // user is typing in zone grid: zones override formula
        if (SectorValues[slot] == normalized) return;

        // The guard keeps the CollectionChanged handler from evaluating this replace; evaluation
        // is requested once just below instead.
        _isUpdatingSectorValues = true;
        try { SectorValues[slot] = normalized; }
        finally { _isUpdatingSectorValues = false; }

        if (OnRecalculateFormulasRequested is not null)
            OnRecalculateFormulasRequested();
        else
            RecalculateFromZones();

        // Only the first four slots have named properties, so slots 4 and above raise no property
        // notification.
        switch (slot)
        {
            case 0: OnPropertyChanged(nameof(Zona1)); break;
            case 1: OnPropertyChanged(nameof(Zona2)); break;
            case 2: OnPropertyChanged(nameof(Zona3)); break;
            case 3: OnPropertyChanged(nameof(Zona4)); break;
        }
    }

    public string Zona1 { get => GetSector(0); set => SetSector(0, value); }
    public string Zona2 { get => GetSector(1); set => SetSector(1, value); }
    public string Zona3 { get => GetSector(2); set => SetSector(2, value); }
    public string Zona4 { get => GetSector(3); set => SetSector(3, value); }

    /// <summary>
    /// Always shown with a dot and two decimals, and factors of zero or less read as "1.00".
    /// Unparsable or negative input is ignored, so zero is stored but displays as 1.00.
    /// </summary>
    public string GgUtFactorText
    {
        get => GgUtFactor > 0m ? GgUtFactor.ToString("0.00", CultureInfo.InvariantCulture) : "1.00";
        // Invariant culture: decimal point must be universal
        set { if (ChangeOrderEditorViewModel.ParseDecimal(value, out var v) && v >= 0m) { GgUtFactor = v; Recalculate(); } }
    }

    /// <summary>
    /// Same 1.00 fallback as the text property, formatted with the current culture for read-only
    /// display.
    /// </summary>
    public string GgUtDisplay => (GgUtFactor > 0m ? GgUtFactor : 1.00m).ToString("0.00", CultureInfo.CurrentCulture);

    [ObservableProperty]
    private decimal _ggUtFactor = 1.00m;

    [ObservableProperty]
    private string _notaInterna = "";

    public decimal UnitarioClp => MatClp + MoClp;
    public decimal UnitarioUf => MatUf + MoUf;

    /// <summary>
    /// Rounded to whole pesos with midpoints away from zero: 2.5 × 1,001 = 2,502.5 becomes 2,503.
    /// </summary>
    public decimal SubtotalClp => decimal.Round(Cantidad * UnitarioClp, 0, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Four decimals with decimal.Round's default banker's rounding, so 0.12345 becomes 0.1234.
    /// </summary>
    public decimal SubtotalUf => decimal.Round(Cantidad * UnitarioUf, 4);

    public string UnitarioDisplayClp => $"$ {UnitarioClp:N0}";
    public string SubtotalDisplayClp => $"$ {SubtotalClp:N0}";
    public string MatClpDisplay => $"$ {MatClp:N0}";
    public string MoClpDisplay => $"$ {MoClp:N0}";

    /// <summary>
    /// MuestraUf raises no notification itself, so switching it updates these strings only after
    /// the next Recalculate.
    /// </summary>
    public string UnitarioDisplay => MuestraUf
        ? $"{UnitarioUf:N3} UF"
        : $"$ {UnitarioClp:N0}";

    public string SubtotalDisplay => MuestraUf
        ? $"{SubtotalUf:N3} UF"
        : $"$ {SubtotalClp:N0}";

    /// <summary>
    /// Whole quantities show without decimals and fractional ones with up to two, e.g. 1234.5 shows
    /// as "1,234.5" under an English culture.
    /// </summary>
    public string CantidadDisplay
        => Cantidad % 1m == 0
            ? decimal.Round(Cantidad, MidpointRounding.AwayFromZero).ToString("N0", CultureInfo.CurrentCulture)
            : Cantidad.ToString("#,##0.##", CultureInfo.CurrentCulture);

    /// <summary>
    /// Shown as whole pesos with invariant grouping, so 12345.6 reads "12,346"; unparsable input
    /// leaves the price unchanged.
    /// </summary>
    public string MatClpText
    {
        get => decimal.Round(MatClp, 0, MidpointRounding.AwayFromZero).ToString("N0", CultureInfo.InvariantCulture);
        set { if (ChangeOrderEditorViewModel.ParseDecimal(value, out var v)) { MatClp = v; Recalculate(); } }
    }

    public string MoClpText
    {
        get => decimal.Round(MoClp, 0, MidpointRounding.AwayFromZero).ToString("N0", CultureInfo.InvariantCulture);
        set { if (ChangeOrderEditorViewModel.ParseDecimal(value, out var v)) { MoClp = v; Recalculate(); } }
    }

    [ObservableProperty]
    private decimal _cantidad;

    [ObservableProperty]
    private decimal _matClp;

    [ObservableProperty]
    private decimal _moClp;

    [ObservableProperty]
    private decimal _matUf;

    [ObservableProperty]
    private decimal _moUf;

    // Guard: keeps the SectorValues.CollectionChanged handler from recalculating while SetSector writes a slot
    private bool _isUpdatingSectorValues;

    // Callback that takes over zone/formula evaluation.
    // When null, SectorValues.CollectionChanged fallback uses RecalculateFromZones() directly.
    public Action? OnRecalculateFormulasRequested { get; set; }

    /// <summary>
    /// Non-positive rates fall back to the default rate in Recalculate, FromModel and ToModel.
    /// </summary>
    public bool MuestraUf { get; set; } = true;
    public decimal UfRate { get; set; } = PriceConversion.DefaultValorUfClp;
    /// <summary>
    /// While true, Recalculate and the text-field hooks skip the owner callback.
    /// </summary>
    public bool SuppressNotifications { get; set; }
    private readonly Action _onChanged;

    public ChangeOrderMaterialVm(Action? onChanged)
    {
        // A null callback becomes a no-op so it can be invoked unconditionally.
        _onChanged = onChanged ?? (() => { });

        for (int i = 0; i < 24; i++)
        {
            SectorValues.Add(string.Empty);
            SectorDisplayValues.Add(string.Empty);
        }

        // Runs for collection changes made outside the guard, such as slots appended when the
        // accessors grow the list, and uses the same evaluation path as SetSector.
        SectorValues.CollectionChanged += (s, e) =>
        {
            if (_isUpdatingSectorValues) return;
            if (OnRecalculateFormulasRequested is not null)
            {
                OnRecalculateFormulasRequested();
                return;
            }
            RecalculateFromZones();
        };
    }

    // Recalculates quantity from zones when they are the only source of truth.
    public void RecalculateFromZones()
    {
        // When the callback is set, delegate the evaluation to it.
        if (OnRecalculateFormulasRequested is not null)
        {
            OnRecalculateFormulasRequested();
            return;
        }

        // Any non-blank slot makes zones the quantity source: each slot is evaluated, its display
        // updated and the values summed. Slots evaluating to 2 and 3 plus an empty slot give 5,
        // and the empty slot's display stays blank.
        var hasData = SectorValues.Any(s => !string.IsNullOrWhiteSpace(s));
        if (hasData)
        {
            WasSetFromZones = true;
            decimal total = 0m;
            for (int i = 0; i < SectorValues.Count; i++)
            {
                var raw = SectorValues[i];
                var evaluated = EvalZone(raw);
                // Display field: empty for empty slots
                SetSectorDisplay(i, string.IsNullOrWhiteSpace(raw) ? "" : FormatDisplayDecimal(evaluated));
                total += evaluated;
            }
            // A negative sum is clamped to zero, and the formula text is written in invariant G29,
            // so 12.50 becomes "12.5". Writing CantidadFormula fires EvaluateFormula, which
            // re-enters this method; that pass assigns equal values, which the generated setters
            // skip, so the recursion stops.
            Cantidad = Math.Max(0m, total);
            // G29 invariant keeps the formula text culture-independent.
            CantidadFormula = Cantidad > 0m ? Cantidad.ToString("G29", CultureInfo.InvariantCulture) : "";
        }
        else
        {
            // No zones at this point: always clear display fields (prevents rendering residue).
            for (int i = 0; i < SectorDisplayValues.Count; i++)
                SetSectorDisplay(i, "");

            // Zones that were in use but are now all blank reset the quantity to zero and give
            // control back to the formula field.
            if (WasSetFromZones)
            {
                // Zones were explicitly cleared — reset quantity and allow formula to take back.
                Cantidad = 0m;
                CantidadFormula = "";
                WasSetFromZones = false;
            }
            else if (!string.IsNullOrWhiteSpace(CantidadFormula))
            {
                // Zones were never used — restore/evaluate the formula field normally.
                EvaluateFormula();
            }
            else if (Cantidad == 0m)
            {
                // With no formula and a zero quantity, the formula text is normalized to empty.
                CantidadFormula = "";
            }
        }
        // Runs on every branch so prices and displays reflect the new quantity.
        Recalculate();
    }

    /// <summary>Formats a zone-evaluated decimal for display: integers → N0, fractions → #,##0.##</summary>
    public static string FormatDisplayDecimal(decimal value)
    {
        return value % 1m == 0m
            ? decimal.Round(value, MidpointRounding.AwayFromZero).ToString("N0", CultureInfo.CurrentCulture)
            : value.ToString("#,##0.##", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Blank gives 0 and a leading "=" is dropped, so "= 12" becomes "12". The formula service is
    /// tried first; a failure or exception falls back to a plain decimal parse, and unparsable text
    /// counts as 0.
    /// </summary>
    private static decimal EvalZone(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0m;
        var f = text.Trim();
        if (f.StartsWith("=", StringComparison.Ordinal)) f = f[1..].TrimStart();
        if (string.IsNullOrWhiteSpace(f)) return 0m;

        try
        {
            var result = QuantityFormulaService.Evaluate(f, null);
            if (result.Success) return result.Value;
        }
        catch { /* fall through to plain parse */ }

        // Plain number fallback
        return ChangeOrderEditorViewModel.ParseDecimal(f, out var plain) ? plain : 0m;
    }

    /// <summary>
    /// While zones are in use this hands off to RecalculateFromZones. Otherwise a blank formula
    /// means zero, a leading "=" is stripped as for zones, failed evaluation falls back to a plain
    /// parse or zero, and a negative result such as -4 becomes 0.
    /// </summary>
    public void EvaluateFormula()
    {
        // If zones are active, they override the formula field
        if (WasSetFromZones)
        {
            RecalculateFromZones();
            return;
        }

        if (string.IsNullOrWhiteSpace(CantidadFormula))
        {
            Cantidad = 0m;
        }
        else
        {
            var f = CantidadFormula.Trim();
            if (f.StartsWith("=", StringComparison.Ordinal))
                f = f[1..].TrimStart();
            try
            {
                var r = QuantityFormulaService.Evaluate(f, null);
                if (r.Success)
                    Cantidad = Math.Max(0m, r.Value);
                else if (ChangeOrderEditorViewModel.ParseDecimal(f, out var fResult))
                    Cantidad = Math.Max(0m, fResult);
                else
                    Cantidad = 0m;
            }
            catch
            {
                if (ChangeOrderEditorViewModel.ParseDecimal(f, out var fFallback))
                    Cantidad = Math.Max(0m, fFallback);
                else
                    Cantidad = 0m;
            }
        }
        // Needed even when Cantidad kept its value, since an unchanged Cantidad fires no
        // OnCantidadChanged.
        Recalculate();
    }

    /// <summary>Fills Descripcion, Unidad, MatClp and MoClp from the Price Bank by code. Does NOT change Tipo.</summary>
    public void ResolveFromPriceBank(IPriceBankStore store)
    {
        // Does nothing without a store, a code or a matching entry. Descripcion is always
        // overwritten and Unidad only when the entry has one.
        if (store is null || string.IsNullOrWhiteSpace(Codigo)) return;
        var code  = Codigo.Trim();
        var entry = store.GetByCodigo(code);
        if (entry is null) return;
        Descripcion = entry.Descripcion;
        if (!string.IsNullOrWhiteSpace(entry.Unidad)) Unidad = entry.Unidad;
        MatClp = entry.MatClpConFallback;
        MoClp  = entry.MoClpConFallback;
        Recalculate();
    }

    /// <summary>Recomputes UF prices and refreshes the derived display properties.</summary>
    public void Recalculate()
    {
        // A non-positive UfRate falls back to the default rather than being passed to the
        // conversion.
        var effectiveRate = UfRate > 0m ? UfRate : PriceConversion.DefaultValorUfClp;
        MatUf = PriceConversion.ClpToUf(MatClp, effectiveRate);
        MoUf  = PriceConversion.ClpToUf(MoClp,  effectiveRate);

        // Derived properties are computed on read, so each needs an explicit notification for
        // bindings to refresh.
        OnPropertyChanged(nameof(CantidadDisplay));
        OnPropertyChanged(nameof(UnitarioClp));
        OnPropertyChanged(nameof(UnitarioUf));
        OnPropertyChanged(nameof(UnitarioDisplay));
        OnPropertyChanged(nameof(UnitarioDisplayClp));
        OnPropertyChanged(nameof(SubtotalClp));
        OnPropertyChanged(nameof(SubtotalUf));
        OnPropertyChanged(nameof(SubtotalDisplay));
        OnPropertyChanged(nameof(SubtotalDisplayClp));
        OnPropertyChanged(nameof(MatClpText));
        OnPropertyChanged(nameof(MoClpText));
        OnPropertyChanged(nameof(GgUtFactorText));
        OnPropertyChanged(nameof(GgUtDisplay));
        OnPropertyChanged(nameof(NotaInterna));
        if (!SuppressNotifications) _onChanged();
    }

    /// <summary>
    /// SuppressNotifications is the first initializer assignment, so later setters, whose hooks run
    /// Recalculate and EvaluateFormula, don't call the owner while loading. Setting CantidadFormula
    /// evaluates the quantity immediately. Blank strings default to "MAT" and "UN", and a
    /// non-positive factor or rate becomes 1.00 or the default rate.
    /// </summary>
    public static ChangeOrderMaterialVm FromModel(CubicacionRow row, bool muestraUf, decimal ufRate, Action onChanged)
    {
        var vm = new ChangeOrderMaterialVm(onChanged)
        {
            SuppressNotifications = true,
            Id          = string.IsNullOrWhiteSpace(row.Id) ? Guid.NewGuid().ToString("N") : row.Id,
            Tipo        = string.IsNullOrWhiteSpace(row.Tipo) ? "MAT" : row.Tipo,
            Codigo      = row.Codigo      ?? "",
            Descripcion = row.Descripcion ?? "",
            Unidad      = string.IsNullOrWhiteSpace(row.Unidad) ? "UN" : row.Unidad,
            Cantidad    = row.Cantidad,
            CantidadFormula = !string.IsNullOrWhiteSpace(row.TotalExpression) ? row.TotalExpression : row.Cantidad.ToString("G29", CultureInfo.InvariantCulture),
            MatClp      = row.MatClpConFallback,
            MoClp       = row.MoClpConFallback,
            GgUtFactor  = row.GgUtFactor > 0m ? row.GgUtFactor : 1.00m,
            NotaInterna = row.NotaInterna ?? "",
            MuestraUf   = muestraUf,
            UfRate      = ufRate > 0m ? ufRate : PriceConversion.DefaultValorUfClp
        };

        // Stored zone expressions take priority, and each non-blank one puts the row in zone mode;
        // longer lists grow the slots. Otherwise a positive quantity without an expression is
        // seeded into slot 0, which also makes the row zone-driven.
        if (row.QtyExpressions is { Length: > 0 })
        {
            for (int i = 0; i < row.QtyExpressions.Length; i++)
                vm.SetSector(i, row.QtyExpressions[i] ?? "");
        }
        else if (row.Cantidad > 0m && string.IsNullOrWhiteSpace(row.TotalExpression))
        {
            vm.SetSector(0, row.Cantidad.ToString("G29", CultureInfo.InvariantCulture));
        }

        // A final recalculation still suppressed, after which the row reports changes normally.
        vm.Recalculate();
        vm.SuppressNotifications = false;
        return vm;
    }

    /// <summary>
    /// Text is trimmed, the total expression is kept only for a positive quantity, and every zone
    /// slot is saved, empty ones included. UF values are computed by the row using the effective
    /// rate.
    /// </summary>
    public CubicacionRow ToModel(string itemId)
    {
        var ufRate = UfRate > 0m ? UfRate : PriceConversion.DefaultValorUfClp;
        var row = new CubicacionRow
        {
            Id          = Id,
            ItemId      = itemId,
            Tipo        = Tipo,
            Codigo      = Codigo.Trim(),
            Descripcion = Descripcion.Trim(),
            Unidad      = Unidad.Trim(),
            Cantidad    = Cantidad,
            TotalExpression = (Cantidad > 0m) ? CantidadFormula.Trim() : "",
            QtyExpressions  = SectorValues.Select(s => s?.Trim() ?? "").ToArray(),
            MatClp      = MatClp,
            MoClp       = MoClp,
            GgUtFactor  = GgUtFactor > 0m ? GgUtFactor : 1.00m,
            NotaInterna = (NotaInterna ?? "").Trim()
        };
        row.RecalcularUf(ufRate);
        return row;
    }

    /// <summary>
    /// Text fields only notify the owner; they don't affect totals.
    /// </summary>
    partial void OnTipoChanged(string value)
    {
        if (!SuppressNotifications) _onChanged();
    }

    partial void OnCodigoChanged(string value)
    {
        if (!SuppressNotifications) _onChanged();
    }

    partial void OnDescripcionChanged(string value)
    {
        if (!SuppressNotifications) _onChanged();
    }

    partial void OnUnidadChanged(string value)
    {
        if (!SuppressNotifications) _onChanged();
    }

    /// <summary>
    /// Editing the formula re-evaluates the quantity at once, or the zones when they are active.
    /// </summary>
    partial void OnCantidadFormulaChanged(string value) => EvaluateFormula();

    /// <summary>
    /// Numeric changes recompute UF prices and displays, which also notifies the owner.
    /// </summary>
    partial void OnCantidadChanged(decimal value) => Recalculate();

    partial void OnMatClpChanged(decimal value) => Recalculate();

    partial void OnMoClpChanged(decimal value) => Recalculate();

    partial void OnGgUtFactorChanged(decimal value) => Recalculate();

    partial void OnNotaInternaChanged(string value)
    {
        if (!SuppressNotifications) _onChanged();
    }
}
