/*
 * Pairs each ClosingPolicyType value with a Spanish label. All is one shared, fixed list of six
 * options in display order, and its entries are init-only.
 */
namespace MileTo.Wpf.Features.Costo;

public sealed class ClosingPolicyOptionVm
{
    public static readonly IReadOnlyList<ClosingPolicyOptionVm> All =
    [
        new() { Value = ClosingPolicyType.CostPlusMarkup, DisplayName = "Costo + Markup (motor)" },
        new() { Value = ClosingPolicyType.TargetPrice, DisplayName = "Precio Objetivo" },
        new() { Value = ClosingPolicyType.LumpSumEpc, DisplayName = "Suma Alzada / EPC" },
        new() { Value = ClosingPolicyType.CostPlusFee, DisplayName = "Costo + Fee" },
        new() { Value = ClosingPolicyType.UnitPricePure, DisplayName = "Precio Unitario Puro" },
        new() { Value = ClosingPolicyType.GainsharePainshare, DisplayName = "Gainshare / Painshare" }
    ];

    public ClosingPolicyType Value { get; init; }

    public string DisplayName { get; init; } = "";
}
