/*
 * Central decimal-place constants and rounding helpers. Every helper uses banker's rounding,
 * MidpointRounding.ToEven, so at two decimals 2.345 becomes 2.34 and 2.355 becomes 2.36.
 */
namespace MileTo;

public static class PrecisionPolicy
{
    public const int CantidadDecimals = 4;
    public const int PrecioUnitarioDecimals = 4;
    public const int ImporteDecimals = 2;
    public const int PorcentajeDecimals = 2;
    public const int FactorDecimals = 6;
    public const int TasaCambioDecimals = 6;

    public static decimal RoundPrecioUnitario(decimal value) => Math.Round(value, PrecioUnitarioDecimals, MidpointRounding.ToEven);
    public static decimal RoundImporte(decimal value) => Math.Round(value, ImporteDecimals, MidpointRounding.ToEven);
    public static decimal RoundPorcentaje(decimal value) => Math.Round(value, PorcentajeDecimals, MidpointRounding.ToEven);
    /// <summary>
    /// Math.Round throws ArgumentOutOfRangeException when decimals is outside 0 to 28.
    /// </summary>
    public static decimal Apply(decimal value, int decimals) => Math.Round(value, decimals, MidpointRounding.ToEven);
}
