/*
 * Stateless helpers for the partida header. They resolve unit references to resource rows, build
 * the variable table that quantity formulas evaluate against, parse a typed quantity, copy a
 * partida quantity into a master row and pick the missing-valuation message. BuildVariables fills
 * its table in layers: row quantities, per-cell values under three names, a zero fill, zone sums,
 * project variables, then fixed project figures. Later assignments replace same-named keys, while
 * the zero fill only adds missing names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace MileTo.Wpf.Features.Cubicacion;

internal static class CubicacionPartidaHelper
{
    /// <summary>
    /// Matches an optional "+" or "=" followed by one letter U, C, R or F in either case and
    /// digits, such as "=c3" or "U12". Only the index is used, not the letter.
    /// </summary>
    private static readonly Regex UnidadRefRegex = new(
        @"^[\+=]?[UuCcRrFf](?<idx>\d+)$",
        RegexOptions.Compiled);

    /// <summary>
    /// A valid reference whose 1-based index lies within the rows returns that row's trimmed unit.
    /// Any other input is returned trimmed. With three rows, "C2" gives row 2's unit, while "C5"
    /// and a digit string too long for int come back unchanged.
    /// </summary>
    public static string ResolveUnidadReference(string input, IReadOnlyList<CubicacionRowVm> rows)
    {
        if (string.IsNullOrWhiteSpace(input) || rows == null || rows.Count == 0)
        {
            return (input ?? "").Trim();
        }

        var raw = input.Trim();
        var match = UnidadRefRegex.Match(raw);
        if (!match.Success)
        {
            return raw;
        }

        if (!int.TryParse(match.Groups["idx"].Value, out var rawIdx) || rawIdx < 1 || rawIdx > rows.Count)
        {
            return raw;
        }

        return (rows[rawIdx - 1].Unidad ?? "").Trim();
    }

    public static Dictionary<string, decimal> BuildVariables(
        IReadOnlyList<CubicacionRowVm> rows,
        BudgetProjectSession session)
    {
        // Null rows are treated as an empty list, so only the zero fill, zones and project values
        // remain.
        var snapshotRows = rows ?? Array.Empty<CubicacionRowVm>();
        var variables = PartidaCantidadVariablesBuilder.Build(snapshotRows.Select(r => r.Cantidad).ToList());

        // Cells are processed row by row, then column by column. A formula cell can use values
        // placed earlier in this walk; later cells do not exist yet, so referring to them fails
        // and the cell is skipped.
        for (int r = 0; r < snapshotRows.Count; r++)
        {
            var row = snapshotRows[r];
            var exprs = row.Source.QtyExpressions;
            if (exprs == null)
            {
                continue;
            }

            for (int c = 0; c < exprs.Length; c++)
            {
                var rawExpr = (exprs[c] ?? "").Trim();
                if (string.IsNullOrEmpty(rawExpr))
                {
                    continue;
                }

                // Invariant parsing without grouping is tried first, so "1.5" reads as 1.5
                // everywhere. "1,5" fails that and falls to the current culture.
                if (decimal.TryParse(rawExpr, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var valInv)
                    || decimal.TryParse(rawExpr, NumberStyles.Number, CultureInfo.CurrentCulture, out valInv))
                {
                    // The same value goes under three 1-based names; row 2, column 3 gives F2C3,
                    // R2C3 and C2Z3.
                    variables[$"F{r + 1}C{c + 1}"] = valInv;
                    variables[$"R{r + 1}C{c + 1}"] = valInv;
                    variables[$"C{r + 1}Z{c + 1}"] = valInv;
                }
                else
                {
                    var calcRow = QuantityFormulaService.Evaluate(rawExpr, variables);
                    if (calcRow.Success)
                    {
                        variables[$"F{r + 1}C{c + 1}"] = calcRow.Value;
                        variables[$"R{r + 1}C{c + 1}"] = calcRow.Value;
                        variables[$"C{r + 1}Z{c + 1}"] = calcRow.Value;
                    }
                }
            }
        }

        // Every name up to at least 30 rows by 20 columns exists with value 0, so formulas that
        // refer to blank cells still evaluate. TryAdd keeps values already set.
        var rowsCount = Math.Max(snapshotRows.Count, 30);
        for (int r = 1; r <= rowsCount; r++)
        {
            for (int c = 1; c <= 20; c++)
            {
                variables.TryAdd($"F{r}C{c}", 0m);
                variables.TryAdd($"R{r}C{c}", 0m);
                variables.TryAdd($"C{r}Z{c}", 0m);
            }
        }

        // Zone n is the sum of column n's F cells over the real rows, published under three names
        // for n from 1 to 30. For columns past 20, only cells that actually evaluated are added.
        const int zonesCount = 30;
        for (int z1 = 0; z1 < zonesCount; z1++)
        {
            decimal sum = 0;
            for (int r1 = 0; r1 < snapshotRows.Count; r1++)
            {
                if (variables.TryGetValue($"F{r1 + 1}C{z1 + 1}", out var cellVal))
                {
                    sum += cellVal;
                }
            }

            variables[$"Z{z1 + 1}"] = sum;
            variables[$"ZONA{z1 + 1}"] = sum;
            variables[$"ZONA_{z1 + 1}"] = sum;
        }

        // Project variables with valid names go in under their normalized name and can replace
        // cell or zone entries.
        foreach (var kvp in session.ProjectVariables)
        {
            if (QuantityFormulaService.IsValidVariableName(kvp.Key))
            {
                variables[QuantityFormulaService.NormalizeVariableName(kvp.Key)] = kvp.Value;
            }
        }

        // These fixed names are assigned last, so they win over a project variable with the same
        // name.
        variables["m2"] = session.MetrosCuadrados;
        variables["metros_cuadrados"] = session.MetrosCuadrados;
        variables["valor_uf"] = session.ValorUfClp;
        variables["uf_clp"] = session.ValorUfClp;
        variables["dolar_clp"] = session.TipoCambioUsdClp;

        return variables;
    }

    /// <summary>
    /// Acts only when some row is a slave. The master is the first non-slave row whose code a slave
    /// names as its MaestroCodigo, or else the first non-slave row. A formula-driven master, or one
    /// already holding the value, is left alone. Otherwise the quantity is set, the display
    /// refreshed, validateRow invoked and the session composition synced, and true is returned.
    /// </summary>
    public static bool SincronizarMaestroDesdePartida(
        IReadOnlyList<CubicacionRowVm> rows,
        decimal parsed,
        BudgetProjectSession session,
        Action<CubicacionRowVm> validateRow)
    {
        if (rows == null || rows.Count == 0)
        {
            return false;
        }

        var hasSlaves = rows.Any(r => r.Source.Esclavo is not null);
        if (!hasSlaves)
        {
            return false;
        }

        var masterRow = rows.FirstOrDefault(r =>
            r.Source.Esclavo is null && rows.Any(other =>
                other.Source.Esclavo is not null &&
                CodeHelper.Match(other.Source.Esclavo.MaestroCodigo, r.Codigo)))
            ?? rows.FirstOrDefault(r => r.Source.Esclavo is null);

        if (masterRow is null || masterRow.HasFormula || masterRow.Cantidad == parsed)
        {
            return false;
        }

        masterRow.Cantidad = parsed;
        masterRow.RefreshDisplayProperties();
        validateRow(masterRow);
        session.SyncCubicacionRowComposition(masterRow.Source);
        return true;
    }

    /// <summary>
    /// Empty input is valid and yields 0 with no formula.
    /// </summary>
    public static bool TryParsePartidaCantidad(
        string clean,
        Dictionary<string, decimal> variables,
        out decimal parsed,
        out string formula)
    {
        formula = "";
        if (string.IsNullOrEmpty(clean))
        {
            parsed = 0;
            return true;
        }

        if (QuantityFormulaService.IsFormulaLike(clean))
        {
            // Trailing operators, "(" and "," are stripped before evaluation, so a half-typed
            // "C1+" evaluates as C1. The returned formula keeps the text as typed and is set only
            // on success.
            var result = QuantityFormulaService.Evaluate(clean.TrimEnd('+', '-', '*', '/', '^', '(', ','), variables);
            parsed = result.Value;
            if (result.Success)
            {
                formula = clean;
            }
            return result.Success;
        }

        // Current culture is tried first here, unlike the cell parsing in BuildVariables. Its group
        // separator counts only before exactly three digits, so where it is a dot "2.5" falls to the
        // invariant parse as 2.5 instead of 25, while "1.500" still reads as 1500.
        var styles = Regex.IsMatch(clean, Regex.Escape(CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator) + @"(?!\d{3}(?!\d))")
            ? NumberStyles.Number & ~NumberStyles.AllowThousands
            : NumberStyles.Number;
        // If the current culture rejects the text, it is parsed again with the invariant culture
        // and grouping allowed.
        return decimal.TryParse(clean, styles, CultureInfo.CurrentCulture, out parsed)
               || decimal.TryParse(clean, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed);
    }

    /// <summary>
    /// Empty when no partida is selected or no alert applies. The both-missing case is checked
    /// before the single cases.
    /// </summary>
    public static string GetAlertaMensaje(PartidaListItemVm? partida)
    {
        if (partida == null || !partida.SinValorizacionGlobal)
        {
            return "";
        }

        if (partida.HasMissingGlobalUnidad && partida.HasMissingGlobalCantidad)
        {
            return "Partida cubicada sin valorización global: " +
                   "Esta partida cuenta con materiales cubicados, pero no tiene definida su unidad " +
                   "ni cantidad global en el encabezado. Ingrese la Unidad y Cantidad arriba para que se valorice en el presupuesto y la oferta.";
        }

        if (partida.HasMissingGlobalCantidad)
        {
            return "Partida cubicada sin cantidad global: " +
                   "Esta partida cuenta con materiales cubicados, pero su cantidad global arriba es 0. " +
                   "Ingrese la Cantidad de la partida para que se valorice en el presupuesto y la oferta.";
        }

        return "Partida cubicada sin unidad global: " +
               "Esta partida cuenta con materiales cubicados, pero no tiene definida su unidad de medida " +
               "arriba (ej. GL, UN, M, ML). Defina la Unidad de la partida para valorizarla en el presupuesto y la oferta.";
    }
}
