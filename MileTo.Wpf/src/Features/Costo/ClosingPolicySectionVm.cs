/*
 * Holds the closing-policy panel's state: which policy is selected, the seven parameter texts,
 * which value sections are visible, and the result summary. User edits flow one way: the
 * SelectedOption setter and the text setters parse or resolve the value and report it through the
 * two constructor callbacks. Data loaded from outside flows the other way: SetSilent,
 * SetSafeguards and SetResult write display state and raise change notifications, and SetSilent
 * never calls the callbacks. The stored parameter texts are also read by SetResult to build the
 * gainshare simulation, so SetSilent should run before SetResult for the simulation to reflect the
 * loaded selection.
 */
using System.Collections.ObjectModel;
using MileTo.Wpf.Infrastructure;
using static MileTo.Wpf.Features.Costo.CostoNumberText;

namespace MileTo.Wpf.Features.Costo;

/// <summary>
/// Panel de política de cierre del coeficiente (Costos × Excel + Motor de costos).
/// Mantiene la selección, los 7 parámetros (incluido <c>LumpSumMinRiskPct</c>), la visibilidad
/// condicional de las secciones de valores y el resumen del resultado (Venta final,
/// política aplicada, advertencias y viabilidad).
/// </summary>
public sealed class ClosingPolicySectionVm : ViewModelBase
{
    /// <summary>
    /// Called only from the SelectedOption setter, when a non-null option that differs from the
    /// current one is assigned.
    /// </summary>
    private readonly Action<ClosingPolicyType> onPolicyCommit;
    /// <summary>
    /// Receives the parameter name without the "Text" suffix and the already clamped number.
    /// </summary>
    private readonly Action<string, decimal> onParamCommit;

    private ClosingPolicyOptionVm selectedOption;
    /// <summary>
    /// Initial texts shown before the first SetSilent; these defaults are never committed through
    /// the callback.
    /// </summary>
    private string targetPriceClpText = "0";
    private string lumpSumMinRiskPctText = "15";
    private string feeClpText = "0";
    private string feePctText = "8";
    private string targetCostClpText = "0";
    private string gainsharePctText = "50";
    private string gainshareCapClpText = "0";

    /// <summary>
    /// Set only by UpdateVisibility, so at most one of these flags is true at a time.
    /// </summary>
    private bool showTargetPrice;
    private bool showLumpSum;
    private bool showCostPlusFee;
    private bool showGainshare;

    private string ventaFinalLabel = "";
    private string ventaFinalSubLabel = "";
    private string margenLabel = "";
    private string explicacion = "";
    private bool hasAdvertencias;
    private string stampNote = "";
    private bool hasStampNote;
    private string policyWarning = "";
    private bool hasPolicyWarning;

    /// <summary>
    /// After SetResult, exactly one of the three viability flags is true.
    /// </summary>
    private string viabilidadText = "";
    private bool viabilidadIsSuccess;
    private bool viabilidadIsWarning;
    private bool viabilidadIsDanger;
    private string gainshareSimulacionText = "";
    private bool hasGainshareSimulacion;

    /// <summary>
    /// Parámetros que se guardan en porcentaje (0–100): la UI los maneja igual. El resto
    /// son montos en pesos: aceptan 0 como cota inferior y no tienen tope superior.
    /// </summary>
    private static readonly HashSet<string> PctParams = new(StringComparer.Ordinal)
    {
        "LumpSumMinRiskPct",
        "FeePct",
        "GainsharePct"
    };

    public ClosingPolicySectionVm(
        Action<ClosingPolicyType> onPolicyCommit,
        Action<string, decimal> onParamCommit)
    {
        this.onPolicyCommit = onPolicyCommit;
        this.onParamCommit = onParamCommit;
        // Assigns the field directly, so no commit happens and every Show flag stays false until
        // SetSilent runs or the selection changes.
        selectedOption = ClosingPolicyOptionVm.All[0];
    }

    public IReadOnlyList<ClosingPolicyOptionVm> Options => ClosingPolicyOptionVm.All;

    public ClosingPolicyOptionVm SelectedOption
    {
        get => selectedOption;
        set
        {
            // A null assignment falls back to the first option instead of leaving the selection
            // empty.
            var option = value ?? Options[0];
            // When SetProperty reports no change, the visibility update and the commit are both
            // skipped, so re-selecting the same option does nothing.
            if (!SetProperty(ref selectedOption, option))
            {
                return;
            }

            UpdateVisibility(option.Value);
            // A null assignment still resets the selection and the visibility, but it is not
            // committed to the service.
            if (value is not null)
            {
                onPolicyCommit(option.Value);
            }
        }
    }

    public bool ShowTargetPrice
    {
        get => showTargetPrice;
        private set => SetProperty(ref showTargetPrice, value);
    }

    public bool ShowLumpSum
    {
        get => showLumpSum;
        private set => SetProperty(ref showLumpSum, value);
    }

    public bool ShowCostPlusFee
    {
        get => showCostPlusFee;
        private set => SetProperty(ref showCostPlusFee, value);
    }

    public bool ShowGainshare
    {
        get => showGainshare;
        private set => SetProperty(ref showGainshare, value);
    }

    public string TargetPriceClpText
    {
        get => targetPriceClpText;
        // Each name passed here must equal the property name minus "Text", because CommitParamText
        // raises the notification as paramName + "Text". It must also match the PctParams entries
        // for clamping to apply.
        set => CommitParamText(ref targetPriceClpText, value, "TargetPriceClp");
    }

    public string LumpSumMinRiskPctText
    {
        get => lumpSumMinRiskPctText;
        set => CommitParamText(ref lumpSumMinRiskPctText, value, "LumpSumMinRiskPct");
    }

    public string FeeClpText
    {
        get => feeClpText;
        set => CommitParamText(ref feeClpText, value, "FeeClp");
    }

    public string FeePctText
    {
        get => feePctText;
        set => CommitParamText(ref feePctText, value, "FeePct");
    }

    public string TargetCostClpText
    {
        get => targetCostClpText;
        set => CommitParamText(ref targetCostClpText, value, "TargetCostClp");
    }

    public string GainsharePctText
    {
        get => gainsharePctText;
        set => CommitParamText(ref gainsharePctText, value, "GainsharePct");
    }

    public string GainshareCapClpText
    {
        get => gainshareCapClpText;
        set => CommitParamText(ref gainshareCapClpText, value, "GainshareCapClp");
    }

    public string VentaFinalLabel
    {
        get => ventaFinalLabel;
        set => SetProperty(ref ventaFinalLabel, value);
    }

    public string VentaFinalSubLabel
    {
        get => ventaFinalSubLabel;
        set => SetProperty(ref ventaFinalSubLabel, value);
    }

    public string MargenLabel
    {
        get => margenLabel;
        set => SetProperty(ref margenLabel, value);
    }

    public string Explicacion
    {
        get => explicacion;
        set => SetProperty(ref explicacion, value);
    }

    public ObservableCollection<string> Advertencias { get; } = [];

    public bool HasAdvertencias
    {
        get => hasAdvertencias;
        set => SetProperty(ref hasAdvertencias, value);
    }

    public string StampNote
    {
        get => stampNote;
        set => SetProperty(ref stampNote, value);
    }

    public bool HasStampNote
    {
        get => hasStampNote;
        set => SetProperty(ref hasStampNote, value);
    }

    public string PolicyWarning
    {
        get => policyWarning;
        set => SetProperty(ref policyWarning, value);
    }

    public bool HasPolicyWarning
    {
        get => hasPolicyWarning;
        set => SetProperty(ref hasPolicyWarning, value);
    }

    public string ViabilidadText
    {
        get => viabilidadText;
        set => SetProperty(ref viabilidadText, value);
    }

    public bool ViabilidadIsSuccess
    {
        get => viabilidadIsSuccess;
        set => SetProperty(ref viabilidadIsSuccess, value);
    }

    public bool ViabilidadIsWarning
    {
        get => viabilidadIsWarning;
        set => SetProperty(ref viabilidadIsWarning, value);
    }

    public bool ViabilidadIsDanger
    {
        get => viabilidadIsDanger;
        set => SetProperty(ref viabilidadIsDanger, value);
    }

    public string GainshareSimulacionText
    {
        get => gainshareSimulacionText;
        set => SetProperty(ref gainshareSimulacionText, value);
    }

    public bool HasGainshareSimulacion
    {
        get => hasGainshareSimulacion;
        set => SetProperty(ref hasGainshareSimulacion, value);
    }

    /// <summary>
    /// Calcula el aviso de salvaguardas: divergencia del costo desde que se fijaron los
    /// parámetros (>5% vs valor actual) y el aviso propio de la política en curso.
    /// </summary>
    public void SetSafeguards(ClosingPolicySelection selection, decimal currentCostoEjecucionUf)
    {
        // A null selection is treated as the default selection, so the checks below always have a
        // value to work with.
        selection ??= ClosingPolicySelection.Default();
        StampNote = "";
        HasStampNote = false;

        // Notes a relative drift above 5% from the stamped cost. Example: stamped 1,000,000,
        // current 1,060,000 gives 60,000 / 1,000,000 = 0.06, which is above 0.05, so the note is
        // shown. The > 0 guard prevents dividing by zero.
        if (selection.ParamsStampedAt is { } stampedAt
            && selection.ParamsStampedCostoEjecucionClp > 0m
            && Math.Abs(currentCostoEjecucionUf - selection.ParamsStampedCostoEjecucionClp) / selection.ParamsStampedCostoEjecucionClp
                > 0.05m)
        {
            StampNote =
                $"Parámetro fijado el {stampedAt:d}, cuando el costo de ejecución era " +
                $"$ {selection.ParamsStampedCostoEjecucionClp:N0} (hoy $ {currentCostoEjecucionUf:N0}). Revíselo.";
            HasStampNote = true;
        }

        // Only these three policies carry a warning. Any other policy gets an empty string, which
        // turns HasPolicyWarning off.
        PolicyWarning = selection.Policy switch
        {
            ClosingPolicyType.CostPlusFee => "Esta política ignora los factores por familia y el GG/utilidad configurados.",
            ClosingPolicyType.TargetPrice => "El precio objetivo reemplaza la venta por factores; GG y utilidad quedan como margen residual.",
            ClosingPolicyType.LumpSumEpc => "La venta se cierra sobre el piso comercial más la contingencia mínima; los factores por familia no aplican.",
            _ => ""
        };
        HasPolicyWarning = PolicyWarning.Length > 0;
    }

    /// <summary>
    /// Actualización silenciosa al cambiar de cubicación o de política, para no disparar
    /// commits hacia el servicio.
    /// </summary>
    public void SetSilent(ClosingPolicySelection selection)
    {
        // Writes the field and raises the notification directly, bypassing the setter so
        // onPolicyCommit is not called. A policy not found among the options falls back to the
        // first one.
        selectedOption = Options.FirstOrDefault(o => o.Value == selection.Policy) ?? Options[0];
        OnPropertyChanged(nameof(SelectedOption));
        UpdateVisibility(selectedOption.Value);

        // Backing fields are written directly so CommitParamText and onParamCommit are skipped.
        // Amounts use F0 and percentages use F1 with the invariant culture; for example, 15
        // becomes "15.0".
        targetPriceClpText = selection.TargetPriceClp.ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
        OnPropertyChanged(nameof(TargetPriceClpText));
        lumpSumMinRiskPctText = selection.LumpSumMinRiskPct.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
        OnPropertyChanged(nameof(LumpSumMinRiskPctText));
        feeClpText = selection.FeeClp.ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
        OnPropertyChanged(nameof(FeeClpText));
        feePctText = selection.FeePct.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
        OnPropertyChanged(nameof(FeePctText));
        targetCostClpText = selection.TargetCostClp.ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
        OnPropertyChanged(nameof(TargetCostClpText));
        gainsharePctText = selection.GainsharePct.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
        OnPropertyChanged(nameof(GainsharePctText));
        gainshareCapClpText = selection.GainshareCapClp.ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
        OnPropertyChanged(nameof(GainshareCapClpText));
    }

    /// <summary>Muestra el resultado del motor: Venta final, explicación, advertencias y viabilidad.</summary>
    public void SetResult(ClosingPolicyResult result, string ventaFinalLabel, string ventaFinalSubLabel, string margenLabel)
    {
        VentaFinalLabel = ventaFinalLabel;
        VentaFinalSubLabel = ventaFinalSubLabel;
        MargenLabel = margenLabel;
        Explicacion = result.Explicacion;

        // The collection is cleared and refilled in place rather than replaced, because the
        // property has no setter.
        Advertencias.Clear();
        foreach (var advertencia in result.Advertencias)
        {
            Advertencias.Add(advertencia);
        }

        HasAdvertencias = Advertencias.Count > 0;

        // Checks are ordered. A negative margin wins first; otherwise, a sale below a positive
        // project cost is a warning. Example: margin 0, cost 100, sale 90 gives "Margen reducido".
        // Zero project cost always ends as healthy unless the margin is negative.
        if (result.MargenClp < 0m)
        {
            ViabilidadText = "Pérdida operativa";
            ViabilidadIsDanger = true;
            ViabilidadIsWarning = false;
            ViabilidadIsSuccess = false;
        }
        else if (result.CostoProyectoClp > 0m && result.VentaFinalClp < result.CostoProyectoClp)
        {
            ViabilidadText = "Margen reducido";
            ViabilidadIsDanger = false;
            ViabilidadIsWarning = true;
            ViabilidadIsSuccess = false;
        }
        else
        {
            ViabilidadText = "Margen saludable";
            ViabilidadIsDanger = false;
            ViabilidadIsWarning = false;
            ViabilidadIsSuccess = true;
        }

        // Gainshare simulation feedback
        if (result.Policy == ClosingPolicyType.GainsharePainshare && TryParseDecimal(targetCostClpText, out var tCost) && tCost > 0m)
        {
            // The parse result is ignored. A failed parse leaves 0, which the next line replaces
            // with the 50% default, as it does any non-positive share.
            TryParseDecimal(gainsharePctText, out var sharePctVal);
            if (sharePctVal <= 0m) sharePctVal = 50m;

            // Models a 10% deviation from the target cost shared at the given percentage. Example:
            // target 10,000,000 and share 50 give 10,000,000 × 0.10 × 0.5 = 500,000, shown as both
            // the bonus and the penalty.
            var potentialBonusPenalty = tCost * 0.10m * (sharePctVal / 100m);
            GainshareSimulacionText = $"Simulación: Ahorro 10% aportaría +$ {potentialBonusPenalty:N0} bono · Sobrecosto 10% penalizaría -$ {potentialBonusPenalty:N0}";
            HasGainshareSimulacion = true;
        }
        else
        {
            GainshareSimulacionText = "";
            HasGainshareSimulacion = false;
        }
    }

    /// <summary>
    /// Stores and announces the raw text even when it does not parse, so partial input stays in the
    /// field. Only parseable input reaches onParamCommit.
    /// </summary>
    private void CommitParamText(ref string field, string value, string paramName)
    {
        var text = value ?? "";
        // Identical text returns early, so rebinding the same value never produces a duplicate
        // commit.
        if (field == text)
        {
            return;
        }

        field = text;
        OnPropertyChanged(paramName + "Text");

        if (!TryParseDecimal(value, out var number))
        {
            return;
        }

        // Percentage parameters go through ClampPct. Amounts only get a floor of zero, so typing
        // "-500" commits 0 while the field keeps showing "-500".
        number = PctParams.Contains(paramName)
            ? ClampPct(number)
            : Math.Max(0m, number);
        onParamCommit(paramName, number);
    }

    /// <summary>
    /// Any policy other than these four hides every value section.
    /// </summary>
    private void UpdateVisibility(ClosingPolicyType policy)
    {
        ShowTargetPrice = policy == ClosingPolicyType.TargetPrice;
        ShowLumpSum = policy == ClosingPolicyType.LumpSumEpc;
        ShowCostPlusFee = policy == ClosingPolicyType.CostPlusFee;
        ShowGainshare = policy == ClosingPolicyType.GainsharePainshare;
    }
}
