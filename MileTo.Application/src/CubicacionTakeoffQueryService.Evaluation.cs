using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo
{
    public sealed partial class CubicacionTakeoffQueryService
    {
        /// <summary>
        /// Evaluates a row's zone expressions left to right, each zone seeing the ones before it as
        /// q/zona variables and its header name, then the total: the total expression when there is
        /// one (it can use zonas_total / q_total), otherwise the sum of the zones. The row's rounding
        /// is applied to the result. A zone or total that fails to evaluate counts as 0. Rows with
        /// no expression keep their stored Cantidad.
        /// </summary>
        /// <param name="variablesCache">Item variables shared by the rows of one item; copied, never written.</param>
        /// <param name="headersCache">Zone headers of the item; looked up when null.</param>
        /// <param name="computedCache">Zone values already computed in this pass, by row id and zone.</param>
        /// <param name="onZoneComputed">Receives each non-empty zone with its value.</param>
        /// <param name="itemRows">Rows of the item for fNcM references; filtered from the session when null.</param>
        private decimal EvaluateStoredExpressionsCore(
            BudgetProjectSession session,
            CubicacionRow row,
            int qtyColumnCount,
            Dictionary<string, decimal>? variablesCache,
            string[]? headersCache,
            Dictionary<string, decimal>? computedCache,
            Action<int, decimal>? onZoneComputed = null,
            IReadOnlyList<CubicacionRow>? itemRows = null)
        {
            if (!HasExpressions(row))
                return row?.Cantidad ?? 0m;

            string itemId = row.ItemId ?? string.Empty;
            // Zone values are per row, so they go into a copy of the item variables.
            var variables = new Dictionary<string, decimal>(
                variablesCache ?? BuildFormulaVariables(session, itemId),
                StringComparer.OrdinalIgnoreCase);
            string[] headers = headersCache ?? GetHeaders(session, itemId, qtyColumnCount);

            string[] expressions = row.QtyExpressions ?? [];
            int zoneCount = Math.Max(0, Math.Min(qtyColumnCount, expressions.Length));
            var zoneValues = new decimal[zoneCount];
            // A row without id cannot be told apart from another one, so it is never cached.
            bool useCache = computedCache is not null && !string.IsNullOrEmpty(row.Id);
            for (int i = 0; i < zoneCount; i++)
            {
                string expression = expressions[i];
                if (string.IsNullOrWhiteSpace(expression))
                    continue;

                string cacheKey = row.Id + "|" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (!useCache || !computedCache!.TryGetValue(cacheKey, out decimal value))
                {
                    QuantityFormulaResult result = EvaluateSafeWithRowReferences(
                        expression, variables, session, row, i, depth: 0, visiting: null, siblingRows: itemRows);
                    value = result.Success ? result.Value : 0m;
                    if (useCache)
                        computedCache![cacheKey] = value;
                }

                zoneValues[i] = value;
                PublishZoneVariable(variables, headers, i, value);
                onZoneComputed?.Invoke(i, value);
            }

            decimal zonesTotal = zoneValues.Sum();
            variables["zonas_total"] = zonesTotal;
            variables["q_total"] = zonesTotal;

            decimal total = zonesTotal;
            if (!string.IsNullOrWhiteSpace(row.TotalExpression))
            {
                // The total is visited as offset -1 so it never collides with a zone cell.
                QuantityFormulaResult totalResult = EvaluateSafeWithRowReferences(
                    row.TotalExpression, variables, session, row, -1, depth: 0, visiting: null, siblingRows: itemRows);
                total = totalResult.Success ? totalResult.Value : 0m;
            }

            return ApplyRounding(row, total);
        }
    }
}
