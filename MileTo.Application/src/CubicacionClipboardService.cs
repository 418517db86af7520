using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MileTo
{
    public sealed class CubicacionClipboardRow
    {
        public string Codigo { get; init; }
        public string Descripcion { get; init; }
        public string Unidad { get; init; }
        public string CantidadRaw { get; init; }
        /// <summary>Extra tab-separated cells after Cantidad (sector columns).</summary>
        public IReadOnlyList<string> SectorValues { get; init; } = Array.Empty<string>();
        /// <summary>True when the quantity or a sector cell contains an invalid formula.</summary>
        public bool IsRejected { get; init; }
        public string RejectionReason { get; init; }
    }

    public sealed class CubicacionClipboardParseResult
    {
        public List<CubicacionClipboardRow> Rows { get; init; } = new();
        public List<string> Warnings { get; init; } = new();
        public int RejectedCount { get; init; }
    }

    public static class CubicacionClipboardService
    {
        // Only TAB separates columns.
        private static readonly char[] ColumnSeparators = ['\t'];
        // One line of clipboard text. Excel wraps a cell that holds a line break in quotes (inner
        // quotes doubled, no TAB inside), so a line break within such a cell does not end the line.
        private static readonly Regex ExcelLine = new("((?:(?<![^\t\n])\"(?:[^\"\t]|\"\")*\"(?![^\t\n])|[^\n])*)(?:\n|$)");

        /// <summary>
        /// Parses Excel TAB-delimited clipboard text.
        /// Quantity and sector cells must validate against the formula dialect;
        /// rows with a bad cell are returned as rejected.
        /// </summary>
        public static CubicacionClipboardParseResult ParseExcelText(string text)
        {
            var result = new CubicacionClipboardParseResult();
            if (string.IsNullOrEmpty(text))
            {
                return result;
            }

            // Normalises CRLF and lone CR to LF so clipboard text from any platform splits the
            // same way.
            var lines = ExcelLine.Matches(text.Replace("\r\n", "\n").Replace('\r', '\n')).Select(m => m.Groups[1].Value).ToList();
            // Drops only trailing empty lines, such as the final newline Excel appends; blank
            // lines in the middle are skipped later.
            while (lines.Count > 0 && string.IsNullOrEmpty(lines[^1]))
            {
                lines.RemoveAt(lines.Count - 1);
            }

            var rejectedCount = 0;
            var maxSectorColumns = 0;
            for (var lineIndex = 0; lineIndex < lines.Count; lineIndex++)
            {
                var line = lines[lineIndex];
                // Split on TAB only, so commas or spaces inside a cell stay in that cell.
                var cols = line.Split(ColumnSeparators);
                // A cell holding a line break came quoted; its quotes are taken off here.
                cols = cols.Select(c => c.Contains('\n') ? c[1..^1].Replace("\"\"", "\"") : c).ToArray();

                // Short lines get empty strings for missing columns instead of failing.
                var codigo = cols.Length > 0 ? cols[0].Trim() : "";
                var descripcion = cols.Length > 1 ? cols[1].Trim() : "";
                var unidad = cols.Length > 2 ? cols[2].Trim() : "";
                var cantidadRaw = cols.Length > 3 ? cols[3].Trim() : "";
                // Every cell after the fourth is a sector value, kept in order; the count may
                // differ from row to row.
                var sectorValues = cols.Length > 4
                    ? cols.Skip(4).Select(c => c.Trim()).ToArray()
                    : Array.Empty<string>();

                // Tracked before the blank-line skip, so a line holding only empty tab cells still
                // counts toward the sector column count.
                if (sectorValues.Length > maxSectorColumns)
                {
                    maxSectorColumns = sectorValues.Length;
                }

                var emptyLine = string.IsNullOrWhiteSpace(codigo)
                    && string.IsNullOrWhiteSpace(descripcion)
                    && string.IsNullOrWhiteSpace(cantidadRaw);
                // A line is skipped only when code, description, quantity and all sectors are
                // blank; Unidad alone does not keep it.
                if (emptyLine && sectorValues.All(string.IsNullOrWhiteSpace))
                {
                    continue;
                }

                // The first invalid cell (quantity, then sectors) rejects the row.
                var rejected = false;
                var rejectionReason = "";
                if (!TryAcceptPastedExpression(cantidadRaw, out var qtyErr))
                {
                    rejected = true;
                    rejectionReason = qtyErr;
                }

                // Stops at the first bad sector; the reported cell number is 1-based.
                for (var si = 0; si < sectorValues.Length && !rejected; si++)
                {
                    if (!TryAcceptPastedExpression(sectorValues[si], out var secErr))
                    {
                        rejected = true;
                        rejectionReason = $"Casilla {si + 1}: {secErr}";
                    }
                }

                if (rejected)
                {
                    // Rejected rows are still returned, flagged with their reason, so the caller
                    // can show them alongside the accepted ones.
                    result.Rows.Add(new CubicacionClipboardRow
                    {
                        Codigo = codigo,
                        Descripcion = descripcion,
                        Unidad = unidad,
                        CantidadRaw = cantidadRaw,
                        SectorValues = sectorValues,
                        IsRejected = true,
                        RejectionReason = rejectionReason
                    });
                    rejectedCount++;
                    result.Warnings.Add($"Fila rechazada — {rejectionReason}");
                    continue;
                }

                // A row with no code is accepted but produces a warning.
                if (string.IsNullOrWhiteSpace(codigo))
                {
                    // Free text line: kept without a code.
                    result.Warnings.Add($"Fila sin código: '{descripcion}'");
                }

                result.Rows.Add(new CubicacionClipboardRow
                {
                    Codigo = codigo,
                    Descripcion = descripcion,
                    Unidad = unidad,
                    CantidadRaw = cantidadRaw,
                    SectorValues = sectorValues
                });
            }

            if (maxSectorColumns > 0)
            {
                result.Warnings.Add(
                    $"{maxSectorColumns} columna(s) de casilla/sector detectada(s) y se aplicarán al pegar.");
            }

            return new CubicacionClipboardParseResult
            {
                Rows = result.Rows,
                Warnings = result.Warnings,
                RejectedCount = rejectedCount
            };
        }

        /// <summary>
        /// Blank input and any value that fails to evaluate both give 0, so callers cannot tell an
        /// error from a real zero here.
        /// </summary>
        public static decimal ParseCantidad(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return 0m;
            }

            // Plain numeric literals take the fast path.
            if (TryAcceptPastedExpression(raw, out _)
                && !QuantityFormulaService.IsFormulaLike(raw)
                && QuantityFormulaService.TryParseNumberLiteral(raw, out var n))
            {
                return n;
            }

            // Formulas, and literals that the fast path refuses, go through the evaluator.
            var evaluated = QuantityFormulaService.Evaluate(raw);
            return evaluated.Success ? evaluated.Value : 0m;
        }

        /// <summary>
        /// Paste / Excel import gate: accepts numbers and valid dialect formulas;
        /// otherwise returns an operator-friendly error.
        /// </summary>
        public static bool TryAcceptPastedExpression(string? raw, out string error)
        {
            error = "";
            // Blank cells are accepted and later read as 0 by ParseCantidad.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return true;
            }

            var trimmed = raw.Trim();
            // A plain number needs no dialect check; text that looks like a formula is always
            // validated even if it would also parse as a number.
            if (!QuantityFormulaService.IsFormulaLike(trimmed)
                && QuantityFormulaService.TryParseNumberLiteral(trimmed, out _))
            {
                return true;
            }

            var dialect = QuantityFormulaService.ValidateDialect(trimmed);
            if (dialect.Success)
            {
                return true;
            }

            // Dialect errors are shown with an "fx" prefix.
            error = string.IsNullOrWhiteSpace(dialect.Error)
                ? "fx · La fórmula no se puede calcular."
                : dialect.Error.StartsWith("fx", StringComparison.OrdinalIgnoreCase)
                    ? dialect.Error
                    : "fx · " + dialect.Error;
            return false;
        }
    }
}
