/*
 * Compares how much of each material the budget take-off calls for, raised by a tolerance, with
 * how much has been requested, and reports per-material status and overall totals. Build keys
 * take-off rows and request lines by normalized code, redirected through a material's
 * EquivalenciaKey when the master list gives one, so equivalent codes share one row; request lines
 * without a code fall back to their description. Each key yields quantities, a status text, the
 * request history with the order that crossed the budget marked, and a per-area breakdown.
 * GetSummary then totals the rows that Build returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo
{
    public sealed class MaterialControlService : IMaterialControlService
    {
        public IReadOnlyList<MaterialControlRow> Build(
            IEnumerable<CubicacionRow> cubicacion,
            IEnumerable<MaterialRow> materiales,
            IEnumerable<SolicitudItemRow> solicitudes,
            decimal toleranciaPct = 5m)
        {
            // Tolerance is held between 0 and 50 percent, and the default of 5 gives a factor of
            // 1.05 applied to every budgeted quantity.
            decimal tolerancia = Math.Clamp(toleranciaPct, 0m, 50m);
            decimal factor = 1m + tolerancia / 100m;

            // Master materials are keyed by normalized code; entries with a blank code are
            // dropped, and when codes repeat the first entry is kept.
            var materialLookup = (materiales ?? Enumerable.Empty<MaterialRow>())
                .Where(x => !string.IsNullOrWhiteSpace(x.Codigo))
                .GroupBy(x => NormalizeCode(x.Codigo), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var cubicadosPorMaterial = (cubicacion ?? Enumerable.Empty<CubicacionRow>())
                .Where(IsPurchasableMaterial)
                .GroupBy(x => ResolvePurchaseGroupKey(x, materialLookup), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            // A request line counts as material when its Tipo is "Material" in any case or blank,
            // and it needs a code or a description to be grouped.
            var solicitudesFiltradas = (solicitudes ?? Enumerable.Empty<SolicitudItemRow>())
                .Where(s => string.Equals(s.Tipo, "Material", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(s.Tipo))
                .Where(s => !string.IsNullOrWhiteSpace(s.Codigo) || !string.IsNullOrWhiteSpace(s.Descripcion))
                .ToList();

            var solicitudesPorMaterial = solicitudesFiltradas
                .GroupBy(s => ResolveSolicitudKey(s, materialLookup), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            // Taking the union of keys means a material that was requested but never budgeted
            // still gets a row.
            var allCodes = new HashSet<string>(cubicadosPorMaterial.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (var key in solicitudesPorMaterial.Keys) allCodes.Add(key);

            var rows = new List<MaterialControlRow>();

            foreach (var code in allCodes)
            {
                cubicadosPorMaterial.TryGetValue(code, out var cubRows);
                solicitudesPorMaterial.TryGetValue(code, out var solRows);
                // The key may be an equivalence key rather than a real code, so on a miss the row
                // uses the master entry of the first take-off row whose own code is in the lookup.
                materialLookup.TryGetValue(code, out var mat);

                if (mat == null && cubRows != null)
                    mat = cubRows
                        .Select(r => materialLookup.TryGetValue(NormalizeCode(r.Codigo), out var m) ? m : null)
                        .FirstOrDefault(m => m != null);

                // Each fallback applies only when the value before it is null, so a master entry
                // with an empty description still wins.
                string descripcion = mat?.Descripcion
                    ?? cubRows?.Select(r => r.Descripcion).FirstOrDefault(d => !string.IsNullOrWhiteSpace(d))
                    ?? solRows?.Select(r => r.Descripcion).FirstOrDefault(d => !string.IsNullOrWhiteSpace(d))
                    ?? "Material sin descripción";

                string unidad = mat?.Unidad
                    ?? cubRows?.Select(r => r.Unidad).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u))
                    ?? solRows?.Select(r => r.Unidad).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u))
                    ?? "UN";

                string categoria = mat?.Categoria
                    ?? cubRows?.Select(r => r.Area).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a))
                    ?? "General";

                decimal rawQty = cubRows?.Sum(r => r.Cantidad) ?? 0m;
                // Example: take-off quantities of 60 and 40 with the default tolerance give 100 ×
                // 1.05 = 105.00 budgeted.
                decimal cantidadCubicada = Math.Round(rawQty * factor, 2);
                decimal cantidadSolicitada = solRows?.Sum(r => r.Cantidad) ?? 0m;

                // Continuing the example, 110 requested gives 0 pending, 5 excess, the overorder
                // flag and an advance of 110 / 105 = 104.8 percent.
                decimal cantidadPendiente = Math.Max(0m, cantidadCubicada - cantidadSolicitada);
                decimal cantidadExceso = Math.Max(0m, cantidadSolicitada - cantidadCubicada);
                bool tieneSobrepedido = cantidadSolicitada > cantidadCubicada;

                // With nothing budgeted, any request counts as 100 percent and no request counts
                // as 0.
                double porcentajeAvance = cantidadCubicada > 0
                    ? (double)Math.Round(cantidadSolicitada / cantidadCubicada * 100m, 1)
                    : cantidadSolicitada > 0 ? 100.0 : 0.0;

                string estadoControl;
                // The status checks run in order: nothing requested, then over budget (worded as
                // not budgeted when the budget is zero), then exactly equal, and otherwise in
                // progress. Example: 105 budgeted and 110 requested reads as an overorder of +5.
                if (cantidadSolicitada == 0m) estadoControl = "Sin pedir";
                else if (tieneSobrepedido) estadoControl = cantidadCubicada == 0m
                    ? $"⚠️ No presupuestado (+{cantidadExceso:N0})"
                    : $"⚠️ Sobrepedido (+{cantidadExceso:N0})";
                else if (cantidadSolicitada == cantidadCubicada) estadoControl = "✓ Completado";
                else estadoControl = "En proceso";

                var solList = new List<MaterialSolicitudUso>();
                if (solRows != null)
                {
                    decimal acc = 0m;
                    foreach (var s in solRows)
                    {
                        // Flags only the request that pushes the running total past the budget.
                        // Example: with 105 budgeted, requests of 60, 50 and 10 in that order are
                        // flagged false, true and false, because the third starts above the budget
                        // already. With a zero budget every positive request is flagged.
                        bool wasOver = acc < cantidadCubicada && (acc + s.Cantidad) > cantidadCubicada;
                        if (cantidadCubicada == 0m && s.Cantidad > 0m) wasOver = true;
                        acc += s.Cantidad;

                        solList.Add(new MaterialSolicitudUso(
                            string.IsNullOrWhiteSpace(s.SolicitudCodigo) ? "SM" : s.SolicitudCodigo,
                            string.IsNullOrWhiteSpace(s.Fecha) ? "—" : s.Fecha,
                            string.IsNullOrWhiteSpace(s.SolicitadoPor) ? "En terreno" : s.SolicitadoPor,
                            s.Cantidad,
                            unidad,
                            wasOver,
                            s.Observaciones ?? ""
                        ));
                    }
                }

                var desglose = cubRows?
                    .GroupBy(r => string.IsNullOrWhiteSpace(r.Area) ? "General" : r.Area.Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(g =>
                    {
                        // Each area is scaled and rounded on its own, so the area quantities may
                        // not add up exactly to the total, and each area's share is taken against
                        // the rounded total.
                        decimal rq = Math.Round(g.Sum(r => r.Cantidad) * factor, 2);
                        double clp = cantidadCubicada > 0
                            ? (double)Math.Round(rq / cantidadCubicada * 100m, 1)
                            : 0.0;
                        return new MaterialPisoDesglose(g.Key, rq, clp, unidad);
                    })
                    .OrderByDescending(d => d.Cantidad)
                    .ToList() ?? new List<MaterialPisoDesglose>();

                rows.Add(new MaterialControlRow(
                    code,
                    descripcion,
                    unidad,
                    categoria,
                    cantidadCubicada,
                    cantidadSolicitada,
                    cantidadPendiente,
                    cantidadExceso,
                    porcentajeAvance,
                    estadoControl,
                    tieneSobrepedido,
                    solList,
                    desglose
                ));
            }

            // Overordered materials come first, then those with the higher advance, then by code.
            return rows
                .OrderByDescending(r => r.TieneSobrepedido)
                .ThenByDescending(r => r.PorcentajeAvance)
                .ThenBy(r => r.Codigo, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Sums the quantities across all rows and counts overordered, complete and
        /// not-yet-complete rows, where rows that are in progress or not yet requested share one
        /// count. The overall percentage is requested over budgeted, and 0 when nothing is
        /// budgeted.
        /// </summary>
        public MaterialControlSummary GetSummary(IReadOnlyList<MaterialControlRow>? rows)
        {
            if (rows == null || rows.Count == 0)
                return new MaterialControlSummary(0, 0, 0, 0, 0, 0, 0, 0, 0);

            decimal tq = rows.Sum(r => r.CantidadCubicada);
            decimal ts = rows.Sum(r => r.CantidadSolicitada);
            decimal tp = rows.Sum(r => r.CantidadPendiente);
            decimal te = rows.Sum(r => r.CantidadExceso);
            int sobre = rows.Count(r => r.TieneSobrepedido);
            int enProc = rows.Count(r => r.EstaEnProceso || r.SinPedir);
            int comp = rows.Count(r => r.EstaCompleto);
            double pct = tq > 0 ? (double)Math.Round(ts / tq * 100m, 1) : 0.0;

            return new MaterialControlSummary(tq, ts, tp, te, rows.Count, sobre, enProc, comp, pct);
        }

        /// <summary>
        /// Groups a take-off row under its material's EquivalenciaKey when the master entry has
        /// one, and otherwise under the row's own normalized code.
        /// </summary>
        private static string ResolvePurchaseGroupKey(CubicacionRow row, IReadOnlyDictionary<string, MaterialRow> materialLookup)
        {
            string code = NormalizeCode(row.Codigo);
            if (materialLookup.TryGetValue(code, out var mat) && !string.IsNullOrWhiteSpace(mat.EquivalenciaKey))
                return NormalizeCode(mat.EquivalenciaKey);
            return code;
        }

        /// <summary>
        /// Applies the same redirection as for take-off rows, but a line with no code falls back to
        /// its normalized description, which then serves as the key.
        /// </summary>
        private static string ResolveSolicitudKey(SolicitudItemRow item, IReadOnlyDictionary<string, MaterialRow> materialLookup)
        {
            string code = NormalizeCode(item.Codigo);
            if (!string.IsNullOrWhiteSpace(code))
            {
                if (materialLookup.TryGetValue(code, out var mat) && !string.IsNullOrWhiteSpace(mat.EquivalenciaKey))
                    return NormalizeCode(mat.EquivalenciaKey);
                return code;
            }
            return NormalizeCode(item.Descripcion);
        }

        /// <summary>
        /// A row is purchasable when it has a code, a non-zero quantity and a type outside the
        /// labour, equipment and tool values. A missing type counts as material, and the type is
        /// trimmed and upper-cased before the check. Negative quantities pass.
        /// </summary>
        private static bool IsPurchasableMaterial(CubicacionRow row)
        {
            if (row == null) return false;
            if (string.IsNullOrWhiteSpace(row.Codigo)) return false;
            if (row.Cantidad == 0) return false;

            string type = (row.Tipo ?? "MAT").Trim().ToUpperInvariant();
            if (type is "MO" or "MANO_OBRA" or "MANO DE OBRA" or "EQUIPO" or "HERRAMIENTA")
                return false;

            return true;
        }

        /// <summary>
        /// Null becomes empty, and values are trimmed and upper-cased with the invariant culture,
        /// so " abc" and "ABC" fall into the same group.
        /// </summary>
        private static string NormalizeCode(string value) =>
            (value ?? "").Trim().ToUpperInvariant();
    }
}
