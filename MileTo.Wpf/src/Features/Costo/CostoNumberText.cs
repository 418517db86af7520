namespace MileTo.Wpf.Features.Costo;

/// <summary>
/// Lectura de los números tecleados en los paneles de Costo y tope de los porcentajes.
/// </summary>
internal static class CostoNumberText
{
    /// <summary>
    /// Acepta coma o punto como separador decimal; con ambos, el último es el decimal
    /// ("1.234,5" y "1,234.5" valen 1234,5).
    /// </summary>
    public static bool TryParseDecimal(string? text, out decimal value) =>
        QuantityFormulaService.TryParseNumberLiteral(text, out value);

    /// <summary>Porcentaje acotado a 0–100, igual que la política de recargos.</summary>
    public static decimal ClampPct(decimal value) => MarkupPolicy.ClampPct(value);
}
