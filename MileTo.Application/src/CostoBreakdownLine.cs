namespace MileTo;

/// <summary>
/// Una línea del desglose de costos por rubro, expresada en UF.
/// </summary>
/// <param name="Label">Descripción visible de la línea ("Material directo", "Subtotal directo", etc.).</param>
/// <param name="AmountUf">Monto en UF.</param>
/// <param name="Explanation">Texto explicativo: de dónde sale el número y cómo se forma.</param>
/// <param name="Kind">Tipo semántico de línea.</param>
public sealed record CostoBreakdownLine(
    string Label,
    decimal AmountUf,
    string Explanation,
    string Kind);
