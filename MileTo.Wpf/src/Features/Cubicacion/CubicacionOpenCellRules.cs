/*
 * Decides whether text typed into a quantity cell is accepted and supplies a user-facing error
 * when it is not. Anything the partida quantity parser accepts passes. Formula-like text that
 * fails is evaluated after trailing operators are stripped, and it reports the evaluator's error.
 * Anything else gets a generic message.
 */
using System;
using System.Collections.Generic;

namespace MileTo.Wpf.Features.Cubicacion;

internal static class CubicacionOpenCellRules
{
    public static bool TryAcceptQuantityText(
        string? text,
        IReadOnlyDictionary<string, decimal> variables,
        out string error)
    {
        var input = (text ?? "").Trim();
        // A passed Dictionary is reused as is, keeping its own comparer. Any other map, or null,
        // is copied into a case-insensitive dictionary.
        var vars = variables is Dictionary<string, decimal> existing
            ? existing
            : new Dictionary<string, decimal>(variables ?? new Dictionary<string, decimal>(), StringComparer.OrdinalIgnoreCase);

        if (CubicacionPartidaHelper.TryParsePartidaCantidad(input, vars, out _, out _))
        {
            error = "";
            return true;
        }

        if (QuantityFormulaService.IsFormulaLike(input))
        {
            // Trailing operators, open parentheses and commas are trimmed, so the error for an
            // unfinished entry like "2*3+" comes from evaluating "2*3".
            var result = QuantityFormulaService.Evaluate(
                input.TrimEnd('+', '-', '*', '/', '^', '(', ','),
                vars);
            error = string.IsNullOrWhiteSpace(result.Error)
                ? "La fórmula no se puede calcular."
                : result.Error;
            return false;
        }

        error = "Cantidad no válida.";
        return false;
    }
}
