namespace MileTo.Wpf.Features.Costo;

public sealed class ClosingPolicyOptionVm
{
    /// <summary>
    /// This is the fixed list and order of the policy choices shown in the UI; a new
    /// ClosingPolicyType value does not appear until it is added here.
    /// </summary>
    public static readonly IReadOnlyList<ClosingPolicyOptionVm> All =
    [
        new() { Value = ClosingPolicyType.CostoMasMarkup, DisplayName = "Costo + Markup (motor)" },
        new() { Value = ClosingPolicyType.PrecioObjetivo, DisplayName = "Precio Objetivo" },
        new() { Value = ClosingPolicyType.SumaAlzada, DisplayName = "Suma Alzada / EPC" },
        new() { Value = ClosingPolicyType.CostoMasFee, DisplayName = "Costo + Fee" },
        new() { Value = ClosingPolicyType.PrecioUnitarioPuro, DisplayName = "Precio Unitario Puro" },
        new() { Value = ClosingPolicyType.GainshareEngineering, DisplayName = "Gainshare / Painshare" }
    ];

    public ClosingPolicyType Value { get; init; }

    public string DisplayName { get; init; } = "";
}
