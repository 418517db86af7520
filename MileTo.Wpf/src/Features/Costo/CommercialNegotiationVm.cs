/*
 * Takes a direct cost and a sale price from outside and lets the user pick a discount between 0
 * and 30 percent, either from a preset or by typing the negotiated price. From these it derives
 * the negotiated price, the discount, the profit, the margin and a three-level risk signal, each
 * as a computed getter. Recompute raises change notifications for all derived values after any
 * base or discount change and refreshes the apply command. UpdateBase sets the three bases under a
 * flag and recomputes once at the end. Applying passes the negotiated price to the callback given
 * at construction.
 */
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Costo;

/// <summary>
/// Asistente dinámico de negociación comercial.
/// Permite ajustar en tiempo real el costo final de venta (Precio Blanco) y descuentos,
/// evaluando el margen residual y alertando semáforos de riesgo.
/// </summary>
public sealed class CommercialNegotiationVm : ViewModelBase
{
    /// <summary>
    /// Receives the negotiated peso amount when the apply command runs; the constructor rejects
    /// null.
    /// </summary>
    private readonly Action<decimal> onApplyAsTargetPrice;
    /// <summary>
    /// Checked by both commands; when omitted, editing is always allowed.
    /// </summary>
    private readonly Func<bool> canEdit;

    private decimal baseDirectCostClp;
    private decimal baseSaleClp;
    /// <summary>
    /// Starts at the default conversion rate and is replaced only by a positive rate passed to
    /// UpdateBase.
    /// </summary>
    private decimal ufRate = PriceConversion.DefaultValorUfClp;
    private decimal discountPct;

    public CommercialNegotiationVm(Action<decimal> onApplyAsTargetPrice, Func<bool>? canEdit = null)
    {
        this.onApplyAsTargetPrice = onApplyAsTargetPrice ?? throw new ArgumentNullException(nameof(onApplyAsTargetPrice));
        this.canEdit = canEdit ?? (() => true);

        // Enabled only with a positive base sale; Recompute re-raises CanExecuteChanged, so the
        // button follows later base changes.
        ApplyTargetPriceCommand = new RelayCommand(ApplyTargetPrice, () => this.canEdit() && BaseSaleClp > 0);
        // The preset arrives as a string command parameter and is parsed in SetDiscountPreset.
        SetDiscountPresetCommand = new RelayCommand<string>(SetDiscountPreset, _ => this.canEdit());
    }

    public ICommand ApplyTargetPriceCommand { get; }
    public ICommand SetDiscountPresetCommand { get; }

    /// <summary>Costo directo vigente base (CLP).</summary>
    public decimal BaseDirectCostClp
    {
        get => baseDirectCostClp;
        private set
        {
            // The setter is private, so the bases change only through UpdateBase; each change
            // reported by SetProperty refreshes every derived value.
            if (SetProperty(ref baseDirectCostClp, value)) Recompute();
        }
    }

    /// <summary>Precio de venta base actual (CLP).</summary>
    public decimal BaseSaleClp
    {
        get => baseSaleClp;
        private set
        {
            if (SetProperty(ref baseSaleClp, value)) Recompute();
        }
    }

    /// <summary>Valor UF de conversión activo.</summary>
    public decimal UfRate
    {
        get => ufRate;
        private set
        {
            if (SetProperty(ref ufRate, value)) Recompute();
        }
    }

    /// <summary>Porcentaje de descuento aplicado a la venta (0 a 30%).</summary>
    public decimal DiscountPct
    {
        get => discountPct;
        set
        {
            // Rounds to one decimal with Math.Round's default ties-to-even before clamping, so
            // 12.25 stores 12.2 and 45 stores 30.
            var clamped = Math.Clamp(Math.Round(value, 1), 0m, 30m);
            // Skipped during UpdateBase, which recomputes once at the end instead.
            if (SetProperty(ref discountPct, clamped) && !isUpdatingInternal)
            {
                Recompute();
            }
        }
    }

    /// <summary>Precio negociado resultante tras aplicar el descuento (CLP).</summary>
    public decimal NegotiatedPriceClp => Math.Max(0m, Math.Round(BaseSaleClp * (1m - DiscountPct / 100m)));

    /// <summary>Precio negociado convertido a UF.</summary>
    public decimal NegotiatedPriceUf => PriceConversion.ClpToUf(NegotiatedPriceClp, UfRate);

    /// <summary>Monto del descuento retenido del precio de venta (CLP).</summary>
    public decimal DiscountAmountClp => Math.Max(0m, BaseSaleClp - NegotiatedPriceClp);

    /// <summary>Monto del descuento retenido del precio de venta (UF).</summary>
    public decimal DiscountAmountUf => PriceConversion.ClpToUf(DiscountAmountClp, UfRate);

    /// <summary>Utilidad neta residual resultante del negocio (CLP).</summary>
    public decimal ResultingProfitClp => NegotiatedPriceClp - BaseDirectCostClp;

    /// <summary>Utilidad neta residual resultante (UF).</summary>
    public decimal ResultingProfitUf => PriceConversion.ClpToUf(ResultingProfitClp, UfRate);

    /// <summary>Margen porcentual efectivo resultante tras la negociación.</summary>
    public decimal ResultingMarginPct
    {
        get
        {
            // The negotiated price is zero only when the base sale is zero or negative, because
            // the discount stops at 30%; the margin is then 0, which RiskLevel rates as critical.
            if (NegotiatedPriceClp <= 0m) return 0m;
            // Margin is profit over the negotiated price, not over cost, rounded to one decimal: a
            // sale of 10,000,000 at 5% gives 9,500,000, and with a cost of 8,000,000 that is
            // 1,500,000 / 9,500,000 = 15.8%.
            return Math.Round((NegotiatedPriceClp - BaseDirectCostClp) / NegotiatedPriceClp * 100m, 1);
        }
    }

    /// <summary>Nivel de riesgo comercial semáforo asignado.</summary>
    public NegotiationRiskLevel RiskLevel
    {
        get
        {
            // The thresholds are inclusive: 15.0 is healthy, 10.0 to 14.9 is a warning, and
            // anything lower, including negative margins, is critical; the example above at a 10%
            // discount gives 9,000,000 and 11.1%, a warning.
            if (ResultingMarginPct >= 15m) return NegotiationRiskLevel.Healthy;
            if (ResultingMarginPct >= 10m) return NegotiationRiskLevel.Warning;
            return NegotiationRiskLevel.Critical;
        }
    }

    /// <summary>Texto descriptivo del nivel de riesgo.</summary>
    public string RiskBadgeText
    {
        get
        {
            return RiskLevel switch
            {
                NegotiationRiskLevel.Healthy => "Margen Saludable",
                NegotiationRiskLevel.Warning => "Margen Acotado",
                _ => "Margen Crítico"
            };
        }
    }

    /// <summary>Recomendación descriptiva técnica de riesgo comercial.</summary>
    public string RiskExplanationText
    {
        get
        {
            return RiskLevel switch
            {
                NegotiationRiskLevel.Healthy => "Zona de negociación segura. Rentabilidad holgada para absorber imprevistos de faena.",
                NegotiationRiskLevel.Warning => "Precaución: margen estrecho (10% - 15%). Requiere control riguroso de rendimientos y compras.",
                _ => "Alerta: margen inferior al 10%. Alto riesgo de pérdida operativa si surgen atrasos o mermas imprevistas."
            };
        }
    }

    /// <summary>Pincel de color del semáforo de riesgo asignado, respetando el tema técnico claro/oscuro.</summary>
    public System.Windows.Media.Brush RiskBrush
    {
        get
        {
            // Each level asks the theme first, so a light or dark resource dictionary can override
            // it; the hex colour is used only when the key is absent.
            return RiskLevel switch
            {
                NegotiationRiskLevel.Healthy => ThemeOrFallback("Brush.SuccessBright", "#22C55E"),
                NegotiationRiskLevel.Warning => ThemeOrFallback("Brush.AmberRisk", "#F59E0B"),
                _ => ThemeOrFallback("Brush.Danger2", "#EF4444")
            };
        }
    }

    /// <summary>Pincel de fondo suave semáforo de riesgo asignado.</summary>
    public System.Windows.Media.Brush RiskBackgroundBrush
    {
        get
        {
            // The fallbacks use alpha 30 of 255, a faint tint of the same hues as RiskBrush.
            return RiskLevel switch
            {
                NegotiationRiskLevel.Healthy => ThemeOrFallback("Brush.SuccessSoft", () => new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(30, 34, 197, 94))),
                NegotiationRiskLevel.Warning => ThemeOrFallback("Brush.WarningSoft", () => new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(30, 245, 158, 11))),
                _ => ThemeOrFallback("Brush.RedSoft", () => new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(30, 239, 68, 68)))
            };
        }
    }

    /// <summary>
    /// Looks the key up in the application resources; if there is no running Application or no
    /// brush under the key, it builds one from the hex text.
    /// </summary>
    private static System.Windows.Media.Brush ThemeOrFallback(string resourceKey, string fallbackHex)
    {
        if (System.Windows.Application.Current?.TryFindResource(resourceKey) is System.Windows.Media.Brush found)
        {
            return found;
        }
        var brush = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fallbackHex));
        // A frozen brush cannot be modified and can be used from any thread; this path builds a
        // new brush on every read.
        brush.Freeze();
        return brush;
    }

    private static System.Windows.Media.Brush ThemeOrFallback(string resourceKey, Func<System.Windows.Media.SolidColorBrush> fallbackFactory)
    {
        if (System.Windows.Application.Current?.TryFindResource(resourceKey) is System.Windows.Media.Brush found)
        {
            return found;
        }
        var brush = fallbackFactory();
        // Only freezable brushes are frozen; otherwise the factory result is returned as is.
        if (brush.CanFreeze) brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Two-way text for the negotiated price: reading shows pesos with digit grouping, and writing
    /// turns the typed price back into a discount.
    /// </summary>
    public string NegotiatedPriceClpText
    {
        get => $"$ {NegotiatedPriceClp:N0}";
        set
        {
            // Writes arriving while UpdateBase runs are ignored.
            if (isUpdatingInternal) return;
            // Removes the currency sign and the dots used as thousands separators, then parses
            // with the current culture: "$ 9.000.000" becomes 9000000.
            var clean = (value ?? "").Replace("$", "").Replace(".", "").Trim();
            if (decimal.TryParse(clean, out var val))
            {
                if (BaseSaleClp > 0)
                {
                    // The discount is the gap to the base sale: with a base of 10,000,000 and
                    // 9,000,000 typed, dPct is 10. A price above the base gives a negative value
                    // and clamps to 0, and a price below 70% of the base clamps to 30; the
                    // DiscountPct setter then rounds to one decimal.
                    var dPct = (BaseSaleClp - val) / BaseSaleClp * 100m;
                    DiscountPct = Math.Clamp(dPct, 0m, 30m);
                }
            }
        }
    }

    /// <summary>
    /// True only inside UpdateBase; it stops the DiscountPct setter and the price text setter from
    /// reacting.
    /// </summary>
    private bool isUpdatingInternal;

    /// <summary>Actualiza las bases comerciales operativas sincronizadas con la página del proyecto.</summary>
    public void UpdateBase(decimal directCostClp, decimal saleClp, decimal currentUf)
    {
        // The finally block clears the flag and recomputes once, even when no setter reported a
        // change or an assignment threw.
        isUpdatingInternal = true;
        try
        {
            BaseDirectCostClp = directCostClp;
            BaseSaleClp = saleClp;
            // A zero or negative rate keeps the rate already in place.
            if (currentUf > 0)
            {
                UfRate = currentUf;
            }
        }
        finally
        {
            isUpdatingInternal = false;
            Recompute();
        }
    }

    private void SetDiscountPreset(string? pctStr)
    {
        // Invariant culture makes a parameter such as "2.5" parse the same under any regional
        // setting; text that does not parse leaves the discount unchanged.
        if (decimal.TryParse(pctStr, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var val))
        {
            DiscountPct = val;
        }
    }

    private void ApplyTargetPrice()
    {
        // With a zero price, nothing is sent to the callback.
        if (NegotiatedPriceClp <= 0) return;
        onApplyAsTargetPrice(NegotiatedPriceClp);
    }

    /// <summary>
    /// Notifies every computed property, since none has its own backing field, then refreshes the
    /// apply command, whose enabled state depends on BaseSaleClp.
    /// </summary>
    private void Recompute()
    {
        OnPropertyChanged(nameof(NegotiatedPriceClp));
        OnPropertyChanged(nameof(NegotiatedPriceClpText));
        OnPropertyChanged(nameof(NegotiatedPriceUf));
        OnPropertyChanged(nameof(DiscountAmountClp));
        OnPropertyChanged(nameof(DiscountAmountUf));
        OnPropertyChanged(nameof(ResultingProfitClp));
        OnPropertyChanged(nameof(ResultingProfitUf));
        OnPropertyChanged(nameof(ResultingMarginPct));
        OnPropertyChanged(nameof(RiskLevel));
        OnPropertyChanged(nameof(RiskBadgeText));
        OnPropertyChanged(nameof(RiskExplanationText));
        OnPropertyChanged(nameof(RiskBrush));
        OnPropertyChanged(nameof(RiskBackgroundBrush));

        (ApplyTargetPriceCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }
}
