/*
 * Lists the materials a budget session uses, previews what swapping one material for another would
 * cost, and performs that swap in place. GetUsedMaterials merges take-off (Cubicacion) rows and
 * APU resources into one de-duplicated list. PreviewReplacements finds every row whose code or
 * description equals the source text and prices it at old and new rates in CLP. ExecuteReplacement
 * builds that preview before changing anything, so its totals use pre-replacement prices, and then
 * rewrites the matching rows and the master material. All three rely on Matches, a trimmed,
 * case-insensitive equality test on code or description.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo
{
    public sealed class MaterialBatchReplaceService : IMaterialBatchReplaceService
    {
        /// <summary>
        /// Builds one entry per key, where the key is the trimmed code or, when the code is blank,
        /// the trimmed description, compared without regard to case. Take-off rows are read first,
        /// so when both sources hold the same key the take-off entry and its prices are kept. Rows
        /// with neither a code nor a description are skipped.
        /// </summary>
        public IReadOnlyList<MaterialRow> GetUsedMaterials(BudgetProjectSession session)
        {
            if (session == null) return Array.Empty<MaterialRow>();

            var usedMaterials = new Dictionary<string, MaterialRow>(StringComparer.OrdinalIgnoreCase);

            foreach (var cub in session.Cubicacion)
            {
                if (!string.IsNullOrWhiteSpace(cub.Codigo) || !string.IsNullOrWhiteSpace(cub.Descripcion))
                {
                    var key = !string.IsNullOrWhiteSpace(cub.Codigo) ? cub.Codigo.Trim() : cub.Descripcion.Trim();
                    if (!usedMaterials.ContainsKey(key))
                    {
                        usedMaterials[key] = new MaterialRow
                        {
                            Codigo = cub.Codigo,
                            Descripcion = cub.Descripcion,
                            Unidad = cub.Unidad,
                            Categoria = cub.Categoria,
                            MatClp = cub.MatClp,
                            MoClp = cub.MoClp,
                            MatUf = cub.MatUf,
                            MoUf = cub.MoUf
                        };
                    }
                }
            }

            foreach (var apu in session.Apus)
            {
                foreach (var res in apu.Recursos)
                {
                    if (!string.IsNullOrWhiteSpace(res.CodigoMaterial) || !string.IsNullOrWhiteSpace(res.Descripcion))
                    {
                        var key = !string.IsNullOrWhiteSpace(res.CodigoMaterial) ? res.CodigoMaterial.Trim() : res.Descripcion.Trim();
                        if (!usedMaterials.ContainsKey(key))
                        {
                            // Resource entries carry only a UF material price (PrecioUf into
                            // MatUf) and a supplier, so their CLP and labour price fields stay at
                            // the MaterialRow defaults.
                            usedMaterials[key] = new MaterialRow
                            {
                                Codigo = res.CodigoMaterial,
                                Descripcion = res.Descripcion,
                                Unidad = res.Unidad,
                                MatUf = res.PrecioUf,
                                Proveedor = res.Proveedor
                            };
                        }
                    }
                }
            }

            // Sorting uses the default string comparer, so entries with a null code come first and
            // description breaks ties between equal codes.
            return usedMaterials.Values.OrderBy(m => m.Codigo).ThenBy(m => m.Descripcion).ToList();
        }

        /// <summary>
        /// Returns one preview per matching row, with all take-off matches before all APU matches;
        /// ExecuteReplacement depends on that order to split the list. A missing session, a blank
        /// source or a null target gives an empty list.
        /// </summary>
        public IReadOnlyList<MaterialOccurrencePreview> PreviewReplacements(
            BudgetProjectSession session,
            string sourceCodeOrDescription,
            MaterialRow targetMaterial)
        {
            if (session == null || string.IsNullOrWhiteSpace(sourceCodeOrDescription) || targetMaterial == null)
                return Array.Empty<MaterialOccurrencePreview>();

            var source = sourceCodeOrDescription.Trim();
            // Maps item Id to its itemized entry without regard to case, and the first entry wins
            // when Ids repeat. A lookup that misses leaves parentItem null, so the partida falls
            // back to an empty code and a placeholder description.
            var itemIndex = session.Itemizado
                .GroupBy(i => i.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var occurrences = new List<MaterialOccurrencePreview>();

            foreach (var cub in session.Cubicacion)
            {
                if (Matches(cub.Codigo, cub.Descripcion, source))
                {
                    itemIndex.TryGetValue(cub.ItemId, out var parentItem);
                    var partidaCode = parentItem?.Item ?? "";
                    var partidaDescription = parentItem?.Descripcion ?? "Sin partida";

                    decimal cantidad = cub.Cantidad;
                    decimal precioUnitActual = cub.PrecioUnitClp;
                    decimal subtotalActual = cantidad * precioUnitActual;

                    // The new take-off unit price is the material CLP plus the labour CLP.
                    // Example: 10 units at a current 1,500 against a target of 1,200 + 400 give
                    // 15,000 now and 16,000 after, a difference of 1,000.
                    decimal precioUnitNuevo = targetMaterial.MatClp + targetMaterial.MoClp;
                    decimal subtotalNuevo = cantidad * precioUnitNuevo;
                    decimal diferencia = subtotalNuevo - subtotalActual;

                    // The unit shown for the new material is the target's unit, or the row's own
                    // unit when the target has none.
                    occurrences.Add(new MaterialOccurrencePreview(
                        cub.ItemId,
                        partidaCode,
                        partidaDescription,
                        "Cubicación",
                        cub.Codigo,
                        cub.Descripcion,
                        cub.Unidad,
                        cantidad,
                        precioUnitActual,
                        subtotalActual,
                        targetMaterial.Codigo,
                        targetMaterial.Descripcion,
                        !string.IsNullOrWhiteSpace(targetMaterial.Unidad) ? targetMaterial.Unidad : cub.Unidad,
                        precioUnitNuevo,
                        subtotalNuevo,
                        diferencia
                    ));
                }
            }

            foreach (var apu in session.Apus)
            {
                itemIndex.TryGetValue(apu.ItemId, out var parentItem);
                var partidaCode = parentItem?.Item ?? "";
                // APU partidas fall back to the APU's own description before the placeholder.
                var partidaDescription = parentItem?.Descripcion ?? apu.Descripcion ?? "Sin partida";

                foreach (var res in apu.Recursos)
                {
                    if (Matches(res.CodigoMaterial, res.Descripcion, source))
                    {
                        decimal rendimiento = res.Rendimiento;
                        decimal precioUnitUfActual = res.PrecioUf;
                        decimal subtotalUfActual = rendimiento * precioUnitUfActual;

                        // The APU side is priced in UF and uses only the target's material UF
                        // price, not its labour price.
                        decimal precioUnitUfNuevo = targetMaterial.MatUf;
                        decimal subtotalUfNuevo = rendimiento * precioUnitUfNuevo;
                        decimal diferenciaUf = subtotalUfNuevo - subtotalUfActual;

                        // The UF-to-CLP rate falls back to 38000 when project info is missing or
                        // its rate is zero or negative. Example: rendimiento 2, a current 0.5 UF
                        // and a target 0.6 UF give 38,000 CLP now and 45,600 after, a difference
                        // of 7,600.
                        decimal valorUf = session.ProjectInfo?.ValorUfClp ?? 38000m;
                        if (valorUf <= 0) valorUf = 38000m;

                        occurrences.Add(new MaterialOccurrencePreview(
                            apu.ItemId,
                            partidaCode,
                            partidaDescription,
                            "APU",
                            res.CodigoMaterial,
                            res.Descripcion,
                            res.Unidad,
                            rendimiento,
                            precioUnitUfActual * valorUf,
                            subtotalUfActual * valorUf,
                            targetMaterial.Codigo,
                            targetMaterial.Descripcion,
                            !string.IsNullOrWhiteSpace(targetMaterial.Unidad) ? targetMaterial.Unidad : res.Unidad,
                            precioUnitUfNuevo * valorUf,
                            subtotalUfNuevo * valorUf,
                            diferenciaUf * valorUf
                        ));
                    }
                }
            }

            return occurrences;
        }

        /// <summary>
        /// Overwrites every match in place, then marks the session dirty. The returned totals
        /// come from the preview rows of the places that the two flags select.
        /// </summary>
        public MaterialBatchReplaceResult ExecuteReplacement(
            BudgetProjectSession session,
            Action<BudgetProjectSession, string>? onPushUndo,
            string sourceCodeOrDescription,
            MaterialRow targetMaterial,
            bool replaceInCubicacion = true,
            bool replaceInApu = true)
        {
            // Both early exits return an all-zero result and leave the session and the undo
            // history untouched.
            if (session == null || string.IsNullOrWhiteSpace(sourceCodeOrDescription) || targetMaterial == null)
                return new MaterialBatchReplaceResult(0, 0, 0, 0, 0, 0, Array.Empty<MaterialOccurrencePreview>());

            var previews = PreviewReplacements(session, sourceCodeOrDescription, targetMaterial);
            if (previews.Count == 0)
                return new MaterialBatchReplaceResult(0, 0, 0, 0, 0, 0, Array.Empty<MaterialOccurrencePreview>());

            // The source is trimmed here because Matches trims only the row values, not the query.
            string cleanSource = sourceCodeOrDescription.Trim();

            // Push undo history before replacing
            onPushUndo?.Invoke(session, "Reemplazar material " + cleanSource + " por " + targetMaterial.Codigo);

            int cubicacionesReemplazadas = 0;
            int apusReemplazados = 0;
            // Collects the distinct parent item Ids touched by either pass, ignoring case, for the
            // affected-partida count.
            var affectedPartidaIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Take-off rows come first in the preview, so the first cubCount rows are take-off rows.
            int cubCount = session.Cubicacion.Count(c => Matches(c.Codigo, c.Descripcion, cleanSource));
            // Example: with three take-off matches, two APU matches and only replaceInApu set,
            // indexes 0 to 2 are dropped and 3 and 4 are kept. cubCount has to be taken before the
            // loops below rewrite the codes, because rewritten rows would no longer match.
            previews = previews.Where((p, i) => i < cubCount ? replaceInCubicacion : replaceInApu).ToList();

            // The preview priced the rows before any change, so totalActualClp is the old cost and
            // totalNuevoClp the new cost of the selected rows only.
            decimal totalActualClp = previews.Sum(p => p.SubtotalActualClp);
            decimal totalNuevoClp = previews.Sum(p => p.NuevoSubtotalClp);

            // Replace in Cubicación
            if (replaceInCubicacion)
            {
                foreach (var cub in session.Cubicacion)
                {
                    if (Matches(cub.Codigo, cub.Descripcion, cleanSource))
                    {
                        cub.Codigo = targetMaterial.Codigo;
                        cub.Descripcion = targetMaterial.Descripcion;
                        // Unit and category are overwritten only when the target supplies them,
                        // while all four prices are copied every time, including zeros.
                        if (!string.IsNullOrWhiteSpace(targetMaterial.Unidad))
                            cub.Unidad = targetMaterial.Unidad;
                        if (!string.IsNullOrWhiteSpace(targetMaterial.Categoria))
                            cub.Categoria = targetMaterial.Categoria;

                        cub.MatClp = targetMaterial.MatClp;
                        cub.MoClp = targetMaterial.MoClp;
                        cub.MatUf = targetMaterial.MatUf;
                        cub.MoUf = targetMaterial.MoUf;

                        cubicacionesReemplazadas++;
                        // Every matching row adds to the count, while a partida is counted once
                        // through the set.
                        affectedPartidaIds.Add(cub.ItemId);
                    }
                }
            }

            // Replace in APU Recursos
            if (replaceInApu)
            {
                foreach (var apu in session.Apus)
                {
                    foreach (var res in apu.Recursos)
                    {
                        if (Matches(res.CodigoMaterial, res.Descripcion, cleanSource))
                        {
                            res.CodigoMaterial = targetMaterial.Codigo;
                            res.Descripcion = targetMaterial.Descripcion;
                            if (!string.IsNullOrWhiteSpace(targetMaterial.Unidad))
                                res.Unidad = targetMaterial.Unidad;
                            // A resource holds a single UF price, which takes the target's
                            // material UF price, and the supplier is copied as it stands.
                            res.PrecioUf = targetMaterial.MatUf;
                            res.Proveedor = targetMaterial.Proveedor;

                            apusReemplazados++;
                            affectedPartidaIds.Add(apu.ItemId);
                        }
                    }
                }
            }

            // Update master Materiales
            var masterMaterial = session.Materiales.FirstOrDefault(m => Matches(m.Codigo, m.Descripcion, cleanSource));
            // Only the first matching master entry is rewritten, and this happens whatever the two
            // flags say; unlike the row updates, Unidad is copied here even when the target's unit
            // is blank.
            if (masterMaterial != null)
            {
                masterMaterial.Codigo = targetMaterial.Codigo;
                masterMaterial.Descripcion = targetMaterial.Descripcion;
                masterMaterial.Unidad = targetMaterial.Unidad;
                masterMaterial.MatClp = targetMaterial.MatClp;
                masterMaterial.MoClp = targetMaterial.MoClp;
                masterMaterial.MatUf = targetMaterial.MatUf;
                masterMaterial.MoUf = targetMaterial.MoUf;
                masterMaterial.Proveedor = targetMaterial.Proveedor;
                masterMaterial.Marca = targetMaterial.Marca;
            }

            session.MarkDirty("material_batch_replace");

            // The difference is new minus old, so a positive value means the replacement raises
            // the cost.
            return new MaterialBatchReplaceResult(
                affectedPartidaIds.Count,
                cubicacionesReemplazadas,
                apusReemplazados,
                totalActualClp,
                totalNuevoClp,
                totalNuevoClp - totalActualClp,
                previews
            );
        }

        /// <summary>
        /// The query is taken as already trimmed, while the row code and description are trimmed
        /// before a case-insensitive comparison, and a match on either field is enough. Example:
        /// the query "ABC" matches the code " abc ", or a description of "abc" when the code
        /// differs.
        /// </summary>
        private static bool Matches(string codigo, string descripcion, string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return false;
            if (!string.IsNullOrWhiteSpace(codigo) && string.Equals(codigo.Trim(), query, StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.IsNullOrWhiteSpace(descripcion) && string.Equals(descripcion.Trim(), query, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
