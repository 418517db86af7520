/*
 * Backs one editable change-order line in the UI. Toolkit-generated observable fields raise
 * partial change hooks, and those hooks feed `Recalculate`. `Recalculate` raises notifications for
 * every derived text and subtotal and then calls the owner's callback. Extraordinary lines
 * (neither contractual nor title) that have materials derive their unit price and subtotals from
 * the material costs. Title lines show dashes and zero subtotals. `ToModel` and `FromModel`
 * convert to and from `ChangeOrderLineRow`, copying the materials list each way.
 */
#nullable enable
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MileTo.Wpf.Features.ChangeOrders;

public sealed partial class ChangeOrderLineVm : ObservableObject
{
    /// <summary>
    /// Owner callback run after each recalculation; the constructor swaps null for a no-op so it
    /// can be invoked unguarded.
    /// </summary>
    private readonly System.Action _onChanged;

    /// <summary>
    /// New instances get a 32-hex-digit GUID ("N" format); `FromModel` replaces it with the stored
    /// id when one exists.
    /// </summary>
    public string Id { get; private set; } = System.Guid.NewGuid().ToString("N");

    [ObservableProperty] private string _itemId = "";
    [ObservableProperty] private string _item = "";
    [ObservableProperty] private string _descripcionPartida = "";
    [ObservableProperty] private string _unidad = "UN";
    [ObservableProperty] private bool _esContractual = true;
    [ObservableProperty] private bool _esTitulo;
    [ObservableProperty] private decimal _cantidadBase;
    [ObservableProperty] private decimal _cantidadAdicional;
    [ObservableProperty] private decimal _precioUnitarioClp;
    [ObservableProperty] private decimal _precioUnitarioUf;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Observaciones))] private string _nota = "";

    public string Observaciones { get => Nota; set => Nota = value; }

    /// <summary>
    /// Neither property raises change notifications, so bound texts refresh only on the next
    /// `Recalculate`.
    /// </summary>
    public bool MuestraUf { get; set; } = true;
    public decimal UfRate { get; set; } = PriceConversion.DefaultValorUfClp;

    /// <summary>
    /// The `PrecioUnitarioText` setter checks this, so contractual and title prices cannot be typed
    /// over.
    /// </summary>
    public bool IsPriceReadOnly => EsContractual || EsTitulo;

    public string TipoEtiqueta =>
        EsTitulo ? "📑 Título" :
        EsContractual ? "🔒 Contractual" :
        "★ Extraordinaria";

    /// <summary>
    /// Assigning this directly raises nothing; `SetMateriales` also refreshes the counts, badge and
    /// derived price.
    /// </summary>
    public List<CubicacionRow> Materiales { get; set; } = new();

    public int MaterialesCount => Materiales?.Count ?? 0;

    public string MaterialesBadgeText =>
        EsTitulo ? "" :
        MaterialesCount > 0 ? $"📐 {MaterialesCount} mat" : "📐 Cubicar";

    public bool HasMateriales => MaterialesCount > 0 && !EsTitulo;

    public void SetMateriales(IEnumerable<CubicacionRow>? materiales)
    {
        // Copies into a new list so later changes to the caller's sequence do not reach this line;
        // null yields an empty list.
        Materiales = materiales != null ? new List<CubicacionRow>(materiales) : new List<CubicacionRow>();
        OnPropertyChanged(nameof(MaterialesCount));
        OnPropertyChanged(nameof(MaterialesBadgeText));
        OnPropertyChanged(nameof(HasMateriales));
        UpdateExtraordinariaPriceFromMateriales();
        Recalculate();
        _onChanged();
    }

    /// <summary>
    /// Para partidas Extraordinarias, sincroniza Precio unitario (CLP/UF) con el costo
    /// total de materiales. El precio unitario es el costo total de materiales dividido
    /// por la cantidad (recupera el precio new que se usó al cubicar).
    /// </summary>
    public void UpdateExtraordinariaPriceFromMateriales()
    {
        // Only extraordinary lines with at least one material derive their price; all others keep
        // their stored prices.
        if (EsContractual || EsTitulo || Materiales == null || Materiales.Count == 0)
            return;

        var totalClp = Materiales.Sum(m => m.SubtotalClp);
        var totalUf = Materiales.Sum(m => m.UfTotal);

        // When both totals are zero or negative, the existing prices are left untouched.
        if (totalClp <= 0m && totalUf <= 0m)
            return;

        // Example: materials totalling 150,000 CLP with CantidadAdicional 3 give PrecioUnitarioClp
        // 50,000, and the UF price is converted from that figure at UfRate.
        if (CantidadAdicional > 0m)
        {
            PrecioUnitarioClp = System.Math.Round(
                totalClp / CantidadAdicional,
                0,
                System.MidpointRounding.AwayFromZero);
            PrecioUnitarioUf = UfRate > 0m
                ? PriceConversion.ClpToUf(PrecioUnitarioClp, UfRate)
                : System.Math.Round(totalUf / CantidadAdicional, 4);
        }
        else
        {
            // With no positive added quantity there is nothing to divide by, so the whole material
            // totals become the unit price.
            PrecioUnitarioClp = totalClp;
            PrecioUnitarioUf = totalUf;
        }
    }

    public decimal CantidadNueva => CantidadBase + CantidadAdicional;

    public decimal SubtotalClp
    {
        get
        {
            // Only the added quantity is costed, so title lines and lines with no addition
            // contribute zero.
            if (EsTitulo || CantidadAdicional == 0m)
                return 0m;
            // Uses the material sum rather than quantity × derived price, so the rounded unit
            // price cannot drift the total (100,000 / 3 → 33,333 × 3 = 99,999).
            if (!EsContractual && Materiales != null && Materiales.Count > 0)
                return System.Math.Round(Materiales.Sum(m => m.SubtotalClp), 0, System.MidpointRounding.AwayFromZero);
            // Rounded to whole pesos with midpoint away from zero, e.g. 2.5 × 1,001 = 2,502.5 →
            // 2,503.
            return System.Math.Round(CantidadAdicional * PrecioUnitarioClp, 0, System.MidpointRounding.AwayFromZero);
        }
    }

    public decimal SubtotalUf
    {
        get
        {
            if (EsTitulo || CantidadAdicional == 0m)
                return 0m;
            if (!EsContractual && Materiales != null && Materiales.Count > 0)
            {
                // Converting from the CLP subtotal keeps both currency columns consistent; without
                // a rate, the UF material totals are summed instead.
                if (UfRate > 0m)
                    return PriceConversion.ClpToUf(SubtotalClp, UfRate);
                return System.Math.Round(Materiales.Sum(m => m.UfTotal), 4);
            }
            // `Math.Round` with only a digit count uses to-even midpoint rounding, unlike the CLP
            // path.
            return System.Math.Round(CantidadAdicional * PrecioUnitarioUf, 4);
        }
    }

    /// <summary>
    /// Whole quantities show no decimals and fractional ones up to two; the current culture is used
    /// here, while the edit texts use invariant culture.
    /// </summary>
    public string CantidadNuevaDisplay =>
        EsTitulo ? "—" :
        (CantidadNueva % 1m == 0
            ? System.Math.Round(CantidadNueva, System.MidpointRounding.AwayFromZero).ToString("N0", CultureInfo.CurrentCulture)
            : CantidadNueva.ToString("#,##0.##", CultureInfo.CurrentCulture)) + " " + Unidad;

    public string PrecioUnitarioText
    {
        get
        {
            if (EsTitulo)
                return "—";
            return MuestraUf
                ? PrecioUnitarioUf.ToString("N3", CultureInfo.InvariantCulture)
                : System.Math.Round(PrecioUnitarioClp, 0, System.MidpointRounding.AwayFromZero)
                    .ToString("N0", CultureInfo.InvariantCulture);
        }
        set
        {
            // Edits to locked lines and unparseable text are ignored silently, leaving the prices
            // unchanged.
            if (IsPriceReadOnly)
                return;
            if (!ChangeOrderEditorViewModel.ParseDecimal(value, out var d))
                return;
            // For UF input, CLP is d × UfRate rounded to pesos; for CLP input, UF goes through
            // `ClpToUf`, or becomes 0 when there is no rate.
            if (MuestraUf)
            {
                PrecioUnitarioUf = d;
                PrecioUnitarioClp = System.Math.Round(d * UfRate, 0, System.MidpointRounding.AwayFromZero);
            }
            else
            {
                PrecioUnitarioClp = d;
                PrecioUnitarioUf = UfRate > 0m ? PriceConversion.ClpToUf(d, UfRate) : 0m;
            }
            Recalculate();
        }
    }

    public string CantidadAdicionalText
    {
        get
        {
            if (EsTitulo)
                return "—";
            return CantidadAdicional % 1m == 0
                ? System.Math.Round(CantidadAdicional, System.MidpointRounding.AwayFromZero)
                    .ToString("N0", CultureInfo.InvariantCulture)
                : CantidadAdicional.ToString("#,##0.##", CultureInfo.InvariantCulture);
        }
        set
        {
            if (EsTitulo)
                return;
            var raw = value?.Trim() ?? "";
            // A leading spreadsheet-style "=" is stripped, so "=2*3" and "2*3" evaluate alike.
            if (raw.StartsWith("=", System.StringComparison.Ordinal))
                raw = raw.Substring(1).TrimStart();

            decimal parsed = 0m;
            bool ok = false;
            // The formula evaluator is tried first and its exceptions are swallowed, so bad input
            // falls back to plain decimal parsing; if both fail, the quantity is kept.
            try
            {
                var formula = QuantityFormulaService.Evaluate(raw, null);
                if (formula.Success)
                {
                    parsed = formula.Value;
                    ok = true;
                }
            }
            catch
            {
            }

            if (!ok && ChangeOrderEditorViewModel.ParseDecimal(raw, out var n))
            {
                parsed = n;
                ok = true;
            }

            if (ok)
            {
                // This assignment also fires `OnCantidadAdicionalChanged`, which syncs the price
                // and recalculates on its own.
                CantidadAdicional = parsed;
                UpdateExtraordinariaPriceFromMateriales();
                Recalculate();
            }
        }
    }

    /// <summary>
    /// The interpolated N3/N0 formats follow the current culture.
    /// </summary>
    public string SubtotalDisplay =>
        EsTitulo ? "—" :
        (MuestraUf
            ? $"{SubtotalUf:N3} UF"
            : $"$ {SubtotalClp:N0}");

    public ChangeOrderLineVm(System.Action onChanged)
    {
        _onChanged = onChanged ?? (() => { });
    }

    /// <summary>
    /// `CantidadNueva` and both subtotals are stored as computed snapshots, `DeltaCostoUf` mirrors
    /// `SubtotalUf`, and the materials list is copied.
    /// </summary>
    public ChangeOrderLineRow ToModel()
    {
        return new ChangeOrderLineRow
        {
            Id = Id,
            ItemId = ItemId,
            Item = Item,
            DescripcionPartida = DescripcionPartida,
            Unidad = Unidad,
            EsContractual = EsContractual,
            EsTitulo = EsTitulo,
            CantidadBase = CantidadBase,
            CantidadAdicional = CantidadAdicional,
            CantidadNueva = CantidadNueva,
            PrecioUnitarioContratoClp = PrecioUnitarioClp,
            PrecioUnitarioContratoUf = PrecioUnitarioUf,
            SubtotalClp = SubtotalClp,
            SubtotalUf = SubtotalUf,
            DeltaCostoUf = SubtotalUf,
            Nota = Nota,
            Materiales = new List<CubicacionRow>(Materiales)
        };
    }

    /// <summary>
    /// A non-positive rate falls back to the default. `MuestraUf` and `UfRate` are assigned first
    /// so that conversions in later hooks use them.
    /// </summary>
    public static ChangeOrderLineVm FromModel(ChangeOrderLineRow model, bool muestraUf, decimal ufRate, System.Action onChanged)
    {
        var vm = new ChangeOrderLineVm(onChanged)
        {
            MuestraUf = muestraUf,
            UfRate = ufRate > 0m ? ufRate : PriceConversion.DefaultValorUfClp,
            ItemId = model.ItemId,
            Item = model.Item,
            DescripcionPartida = model.DescripcionPartida,
            Unidad = model.Unidad,
            EsContractual = model.EsContractual,
            EsTitulo = model.EsTitulo,
            CantidadBase = model.CantidadBase,
            CantidadAdicional = model.CantidadAdicional,
            PrecioUnitarioClp = model.PrecioUnitarioContratoClp,
            PrecioUnitarioUf = model.PrecioUnitarioContratoUf,
            Nota = model.Nota,
            Materiales = model.Materiales != null ? new List<CubicacionRow>(model.Materiales) : new List<CubicacionRow>()
        };
        // The stored id replaces the generated one only when it is non-empty.
        if (!string.IsNullOrEmpty(model.Id))
            vm.Id = model.Id;
        // `Materiales` is assigned last in the initializer, so earlier hooks saw an empty list and
        // skipped the price sync; the sync is redone here.
        if (!vm.EsContractual && !vm.EsTitulo && vm.Materiales.Count > 0)
            vm.UpdateExtraordinariaPriceFromMateriales();
        return vm;
    }

    /// <summary>
    /// Refreshes every value derived from quantity, price or materials, then notifies the owner.
    /// </summary>
    public void Recalculate()
    {
        OnPropertyChanged(nameof(PrecioUnitarioText));
        OnPropertyChanged(nameof(CantidadNueva));
        OnPropertyChanged(nameof(CantidadNuevaDisplay));
        OnPropertyChanged(nameof(CantidadAdicionalText));
        OnPropertyChanged(nameof(SubtotalClp));
        OnPropertyChanged(nameof(SubtotalUf));
        OnPropertyChanged(nameof(SubtotalDisplay));
        OnPropertyChanged(nameof(MaterialesBadgeText));
        _onChanged();
    }

    /// <summary>
    /// A change of item only notifies the owner; no derived value depends on it.
    /// </summary>
    partial void OnItemChanged(string value) => _onChanged?.Invoke();

    /// <summary>
    /// Switching contractual status changes the lock and label and may re-derive the price from
    /// materials.
    /// </summary>
    partial void OnEsContractualChanged(bool value)
    {
        OnPropertyChanged(nameof(IsPriceReadOnly));
        OnPropertyChanged(nameof(TipoEtiqueta));
        UpdateExtraordinariaPriceFromMateriales();
        Recalculate();
    }

    partial void OnEsTituloChanged(bool value)
    {
        OnPropertyChanged(nameof(TipoEtiqueta));
        Recalculate();
    }

    /// <summary>
    /// A new added quantity changes the divisor for the material-based price, so the price is
    /// synced before recalculating.
    /// </summary>
    partial void OnCantidadAdicionalChanged(decimal value)
    {
        UpdateExtraordinariaPriceFromMateriales();
        Recalculate();
    }

    partial void OnPrecioUnitarioClpChanged(decimal value) => Recalculate();

    partial void OnPrecioUnitarioUfChanged(decimal value) => Recalculate();
}
