namespace MileTo;

/// <summary>
/// Resultado de evaluar una celda de la hoja de cubicación.
/// </summary>
public sealed record HojaCubicacionCellResult(decimal Value, bool Success, string Error, string DisplayText);
