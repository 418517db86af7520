/*
 * Compares two budget states item by item and produces a summary of added, removed, changed and
 * unchanged items, with quantity, unit price and UF/CLP totals per item. Each side is flattened by
 * BuildDetailedRows into a dictionary keyed by internal item id. The union of keys is walked, each
 * pair is classified and labelled, and then totals are summed and the rows are sorted by absolute
 * UF change. The BudgetVersionData overload converts the current side before delegating, while
 * CompareWithIncomingItemizado first matches incoming lines to current items by code or normalized
 * description. The class holds no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo
{
    /// <summary>
    /// Service to compute differences (diffs) between budget versions.
    /// Used for captured budget changes (addenda, clarifications) table display.
    /// </summary>
    public sealed class BudgetVersionComparisonService : IVersionComparisonService
    {
        /// <summary>
        /// Null inputs are replaced by empty objects so every later lookup runs; an empty baseline
        /// makes every current item that has a positive UF total come out as "Nuevo".
        /// </summary>
        public BudgetVersionComparisonSummary Compare(
            BudgetVersionData? baseline,
            ProjectFileData? current,
            string baselineLabel = "Versión base",
            string currentLabel = "Estado actual")
        {
            baseline ??= new BudgetVersionData();
            current ??= new ProjectFileData();

            // One exchange rate is chosen for both sides: the current project's rate if positive,
            // else the baseline's, else the default. It is used wherever a CLP amount must be
            // derived from UF, here and inside BuildDetailedRows.
            decimal value = current.Proyecto?.ValorUfClp > 0
                ? current.Proyecto.ValorUfClp
                : baseline.Proyecto?.ValorUfClp > 0
                    ? baseline.Proyecto.ValorUfClp
                    : PriceConversion.DefaultValorUfClp;

            // Header texts use the same fallback order: current, then baseline, then a fixed
            // placeholder; whitespace-only values count as missing.
            var title = !string.IsNullOrWhiteSpace(current.Proyecto?.Nombre)
                ? current.Proyecto.Nombre
                : !string.IsNullOrWhiteSpace(baseline.Proyecto?.Nombre)
                    ? baseline.Proyecto.Nombre
                    : "Proyecto Eléctrico";

            var client = !string.IsNullOrWhiteSpace(current.Proyecto?.Cliente)
                ? current.Proyecto.Cliente
                : !string.IsNullOrWhiteSpace(baseline.Proyecto?.Cliente)
                    ? baseline.Proyecto.Cliente
                    : "Constructora / Mandante";

            var contractor = !string.IsNullOrWhiteSpace(current.Proyecto?.UsuarioNombre)
                ? current.Proyecto.UsuarioNombre
                : !string.IsNullOrWhiteSpace(baseline.Proyecto?.UsuarioNombre)
                    ? baseline.Proyecto.UsuarioNombre
                    : "Contratista Eléctrico";

            // Construir diccionario de itemizado detallado + resources
            var baselineUnicos = BuildDetailedRows(baseline.Itemizado, baseline.Cubicacion, value);
            // Keys are itemizado Id and cubicacion ItemId values, compared case-insensitively, so
            // the same internal id lines up across both versions.
            var currentUnicos = BuildDetailedRows(current.Itemizado, current.Cubicacion, value);

            // The union uses the same case-insensitive comparer as the dictionaries, so "a1" and
            // "A1" produce one row, not two.
            var allKeys = new HashSet<string>(baselineUnicos.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (var key in currentUnicos.Keys)
                allKeys.Add(key);

            var rows = new List<BudgetVersionComparisonRow>();
            int addCount = 0, remCount = 0, chgCount = 0, unchCount = 0;

            // Iterating in sorted order keeps row building deterministic; the final order is set
            // again when the summary is returned.
            foreach (var itemId in allKeys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                // An id present on only one side leaves b or c null, and the coalescing below
                // treats the missing side as zero.
                baselineUnicos.TryGetValue(itemId, out var b);
                currentUnicos.TryGetValue(itemId, out var c);

                decimal bUf = b?.TotalUf ?? 0m;
                decimal cUf = c?.TotalUf ?? 0m;
                decimal deltaUf = cUf - bUf;
                // With a zero baseline the percentage is 100 for any nonzero current total and 0
                // when both are zero. Example: bUf 20, cUf 25 gives delta 5 and 25%.
                decimal percent = bUf == 0
                    ? (cUf == 0 ? 0m : 100m)
                    : deltaUf / bUf * 100m;

                // Current values win over baseline values for display. Only null falls through, so
                // an empty item code from a cubicacion-only row is kept instead of using the id.
                var itemCode = c?.Item ?? b?.Item ?? itemId;
                var desc     = c?.Descripcion ?? b?.Descripcion ?? "Sin descripción";
                var unidad   = c?.Unidad ?? b?.Unidad ?? "GL";

                decimal bQty = b?.Cantidad ?? 0m;
                decimal cQty = c?.Cantidad ?? 0m;
                decimal deltaQty = cQty - bQty;

                decimal bPuUf = b?.PuUf ?? 0m;
                decimal cPuUf = c?.PuUf ?? 0m;
                decimal deltaPuUf = cPuUf - bPuUf;

                // An existing side uses its precomputed TotalClp; a missing side has zero UF, so
                // its CLP rounds to 0.
                decimal bClp = b?.TotalClp ?? Math.Round(bUf * value, 0, MidpointRounding.AwayFromZero);
                decimal cClp = c?.TotalClp ?? Math.Round(cUf * value, 0, MidpointRounding.AwayFromZero);

                // Diff resources
                var resourceDiffs = BuildResourceDiffs(b?.Resources, c?.Resources);

                // Defaults describe an unchanged row and are overwritten by whichever branch below
                // applies.
                string status = "Sin cambio";
                var kind = RevisionDiffKind.SinCambio;
                string badge = "SIN CAMBIO";
                string detalle = "Sin variaciones cuantitativas ni económicas";

                // Classification is by UF totals, not presence: baseline zero and current positive
                // is new, baseline positive and current zero is removed. Any other change in
                // total, quantity or unit price (from 0.001 UF) counts as modified.
                if (bUf == 0 && cUf > 0)
                {
                    status = "Nuevo";
                    kind   = RevisionDiffKind.Adicional;
                    badge  = "+ ADICIONAL";
                    detalle = "Partida nueva incorporada en la revisión";
                    addCount++;
                }
                else if (bUf > 0 && cUf == 0)
                {
                    status = "Eliminado";
                    kind   = RevisionDiffKind.Deductivo;
                    badge  = "- DEDUCTIVO";
                    detalle = "Partida eliminada en la revisión";
                    remCount++;
                }
                else if (deltaUf != 0 || deltaQty != 0 || Math.Abs(deltaPuUf) >= 0.001m)
                {
                    // Status follows only the sign of the UF change, so a quantity change with an
                    // equal total reads "Sin cambio" while its kind is still Modificado.
                    status = deltaUf > 0 ? "Aumentó" : deltaUf < 0 ? "Disminuyó" : "Sin cambio";
                    kind   = RevisionDiffKind.Modificado;

                    // Detectar tipo de cambio
                    if (deltaQty > 0 && Math.Abs(deltaPuUf) < 0.001m)
                    {
                        badge   = "MAYOR METRAJE";
                        detalle = $"+{deltaQty:G} {unidad} adicionales";
                    }
                    else if (deltaQty < 0 && Math.Abs(deltaPuUf) < 0.001m)
                    {
                        badge   = "MENOR METRAJE";
                        detalle = $"{deltaQty:G} {unidad} reducidos";
                    }
                    else if (deltaQty == 0 && Math.Abs(deltaPuUf) >= 0.001m)
                    {
                        badge   = "CAMBIO P.U.";
                        // N3 shows both unit prices with three decimals, matching the 0.001 UF
                        // threshold used above.
                        detalle = $"P.U. varió de {bPuUf:N3} a {cPuUf:N3} UF";
                    }
                    else
                    {
                        badge   = deltaUf > 0 ? "AUMENTÓ" : "DISMINUYÓ";
                        // The custom formats force an explicit sign and trim trailing zeros, e.g.
                        // quantity delta 2.5 prints "+2.5" and unit price delta -0.125 prints
                        // "-0.125".
                        detalle = deltaQty != 0
                            ? $"{deltaQty:+0.##;-0.##} {unidad} · Δ P.U. {deltaPuUf:+0.###;-0.###} UF"
                            : $"Δ P.U. {deltaPuUf:+0.###;-0.###} UF";
                    }
                    chgCount++;
                }
                else
                {
                    // Reaching here means total, quantity and unit price all match within the
                    // thresholds.
                    unchCount++;
                }

                // Baseline and current UF values go to the constructor, and the remaining detail
                // goes through the initializer.
                rows.Add(new BudgetVersionComparisonRow(
                    itemId,
                    itemCode,
                    desc,
                    bUf,
                    cUf,
                    deltaUf,
                    percent,
                    status)
                {
                    Unidad          = unidad,
                    CantidadBase    = bQty,
                    CantidadActual  = cQty,
                    PuUfBase        = bPuUf,
                    PuUfActual      = cPuUf,
                    BaselineClp     = bClp,
                    CurrentClp      = cClp,
                    DiffKind        = kind,
                    DisplayBadge    = badge,
                    DetalleCambio   = detalle,
                    ResourceDiffs   = resourceDiffs
                });
            }

            // Additions sum every positive delta, including increases on modified rows, and
            // deductions sum every negative delta and stay negative. Example: deltas +5, -3 and +2
            // give 7 and -3.
            decimal totalAdicionales = rows
                .Where(r => r.DeltaUf > 0)
                .Sum(r => r.DeltaUf);
            decimal totalDeductivos = rows
                .Where(r => r.DeltaUf < 0)
                .Sum(r => r.DeltaUf);

            // Summary UF totals are sums over rows, which equal the dictionary totals because each
            // key yields exactly one row. Currency comes only from the current project. Rows are
            // ordered by largest absolute UF change, with ties ordered by item code.
            return new BudgetVersionComparisonSummary
            {
                BaselineLabel          = baselineLabel,
                CurrentLabel           = currentLabel,
                BaselineUf             = rows.Sum(x => x.BaselineUf),
                CurrentUf              = rows.Sum(x => x.CurrentUf),
                AddedCount             = addCount,
                RemovedCount           = remCount,
                ChangedCount           = chgCount,
                UnchangedCount         = unchCount,
                ValorUf                = value,
                MonedaPresupuesto      = NormalizarMoneda(current.Proyecto?.MonedaPresupuesto),
                TotalAdicionalesUf     = totalAdicionales,
                TotalDeductivosUf      = totalDeductivos,
                ProjectTitle           = title,
                ClientName             = client,
                ContractorName         = contractor,
                FechaComparacion       = AppClock.Now,
                Rows = rows.OrderByDescending(x => Math.Abs(x.DeltaUf))
                           .ThenBy(x => x.Item, StringComparer.OrdinalIgnoreCase)
                           .ToList()
            };
        }

        /// <summary>
        /// Sobrecarga pública que recibe BudgetVersionData en lugar de ProjectFileData.
        /// Convierte internamente y delega al método principal.
        /// </summary>
        public BudgetVersionComparisonSummary Compare(
            BudgetVersionData? baseline,
            BudgetVersionData? current,
            string baselineLabel,
            string currentLabel)
        {
            // Only the current side needs conversion, because the main overload already accepts
            // BudgetVersionData as its baseline; a null current becomes an empty project.
            return Compare(baseline, ToProjectFileData(current), baselineLabel, currentLabel);
        }

        /// <summary>
        /// Sobrecarga especializada: compara un itemizado entrante contra el estado actual del proyecto.
        /// Genera tabla de adicionales/deductivos con cálculo de UF.
        /// </summary>
        public BudgetVersionComparisonSummary CompareWithIncomingItemizado(
            IReadOnlyList<ItemizadoRow> incomingItems,
            ProjectFileData currentProject,
            string incomingLabel = "Aclaración / Addenda",
            string currentLabel = "Presupuesto Actual")
        {
            // Null arguments become empty inputs, so an empty incoming list marks every current
            // item as removed.
            currentProject ??= new ProjectFileData();
            incomingItems ??= Array.Empty<ItemizadoRow>();

            // The rate comes only from the current project because the incoming rows carry no
            // project header.
            decimal value = currentProject.Proyecto?.ValorUfClp > 0
                ? currentProject.Proyecto.ValorUfClp
                : PriceConversion.DefaultValorUfClp;

            var title = !string.IsNullOrWhiteSpace(currentProject.Proyecto?.Nombre)
                ? currentProject.Proyecto.Nombre
                : "Proyecto Eléctrico";

            var client = !string.IsNullOrWhiteSpace(currentProject.Proyecto?.Cliente)
                ? currentProject.Proyecto.Cliente
                : "Constructora / Mandante";

            var contractor = !string.IsNullOrWhiteSpace(currentProject.Proyecto?.UsuarioNombre)
                ? currentProject.Proyecto.UsuarioNombre
                : "Contratista Eléctrico";

            // Diccionario del estado actual
            var currentUnicos = BuildDetailedRows(currentProject.Itemizado, currentProject.Cubicacion, value);
            // Two lookups over the current items support matching incoming lines: one by trimmed
            // display item code, and one by normalized description.
            var currentById = new Dictionary<string, DetailedItemRow>(StringComparer.OrdinalIgnoreCase);
            var currentByNormalizedDesc = new Dictionary<string, DetailedItemRow>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in currentUnicos.Values)
            {
                if (!string.IsNullOrWhiteSpace(row.Item))
                {
                    // For duplicate item codes, the last current row wins.
                    currentById[row.Item.Trim()] = row;
                }

                var norm = NormalizeText(row.Descripcion);
                // For duplicate normalized descriptions, the first current row is kept and later
                // ones are ignored.
                if (!string.IsNullOrWhiteSpace(norm) && !currentByNormalizedDesc.ContainsKey(norm))
                {
                    currentByNormalizedDesc[norm] = row;
                }
            }

            // Diccionario del entrante (solo filas no-títulos)
            var incomingUnicos = new Dictionary<string, DetailedItemRow>(StringComparer.OrdinalIgnoreCase);
            // This counter numbers synthetic keys for unmatched incoming rows that have no item
            // code.
            int idCounter = 1;
            foreach (var inc in incomingItems)
            {
                // Title rows are skipped, and so are rows with neither a code nor a description.
                if (inc.EsTitulo) continue;

                var rawId = inc.Item?.Trim() ?? string.Empty;
                var rawDesc = inc.Descripcion?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(rawId) && string.IsNullOrWhiteSpace(rawDesc)) continue;

                // Quantity falls back from Cantidad to CantidadOriginal to 1. Example: Cantidad 0
                // with CantidadOriginal 4 gives 4, and both zero gives 1.
                decimal qty = inc.Cantidad > 0 ? inc.Cantidad : (inc.CantidadOriginal > 0 ? inc.CantidadOriginal : 1m);
                var unidad = !string.IsNullOrWhiteSpace(inc.Unidad) ? inc.Unidad : "GL";

                // Encontrar coincidencia en el estado actual
                DetailedItemRow? matchCurrent = null;
                // Code match comes first. Description matching is used only when the code is blank
                // or unknown. Example: "Tablero General-TG1" and "tablero general tg1" both
                // normalize to "tablerogeneraltg1".
                if (!string.IsNullOrWhiteSpace(rawId) && currentById.TryGetValue(rawId, out var byId))
                {
                    matchCurrent = byId;
                }
                else
                {
                    var normDesc = NormalizeText(rawDesc);
                    if (!string.IsNullOrWhiteSpace(normDesc) && currentByNormalizedDesc.TryGetValue(normDesc, out var byDesc))
                    {
                        matchCurrent = byDesc;
                    }
                }

                string itemId;
                decimal puUf;
                IReadOnlyList<CubicacionRow> resources = Array.Empty<CubicacionRow>();

                // A matched line takes the current item's internal key, so it pairs with that item
                // in the diff, and it takes the current unit price and resources.
                if (matchCurrent != null)
                {
                    itemId = matchCurrent.ItemId;
                    puUf = matchCurrent.PuUf;
                    resources = matchCurrent.Resources;
                    if (string.IsNullOrWhiteSpace(unidad))
                    {
                        unidad = matchCurrent.Unidad;
                    }
                }
                else
                {
                    // Unmatched lines get a synthetic key and zero price, so their UF total is 0.
                    // Example: unmatched code "5.3" becomes "ADD_5.3", and two code-less rows
                    // become ADD_ROW_1 and ADD_ROW_2.
                    itemId = string.IsNullOrWhiteSpace(rawId) ? $"ADD_ROW_{idCounter++}" : $"ADD_{rawId}";
                    puUf = 0m;
                }

                // Incoming totals are the incoming quantity times the current unit price. Example:
                // 12 units at 0.5 UF gives 6 UF, and at a rate of 36000 that gives 216000 CLP.
                decimal totalUf = qty * puUf;
                decimal totalClp = Math.Round(totalUf * value, 0, MidpointRounding.AwayFromZero);

                // Several incoming lines resolving to the same key overwrite each other, and only
                // the last is compared.
                incomingUnicos[itemId] = new DetailedItemRow(
                    ItemId: itemId,
                    Item: rawId,
                    Descripcion: rawDesc,
                    Unidad: unidad,
                    Cantidad: qty,
                    TotalUf: totalUf,
                    TotalClp: totalClp,
                    Resources: resources
                );
            }

            // Unión de todas las claves
            var allKeys = new HashSet<string>(currentUnicos.Keys, StringComparer.OrdinalIgnoreCase);
            // The union covers current items absent from the incoming list and incoming lines that
            // matched nothing.
            foreach (var key in incomingUnicos.Keys)
            {
                allKeys.Add(key);
            }

            var rows = new List<BudgetVersionComparisonRow>();
            int addCount = 0, remCount = 0, chgCount = 0, unchCount = 0;

            foreach (var itemId in allKeys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                // Roles are shifted here: the current project acts as the baseline and the
                // incoming list acts as the new state.
                currentUnicos.TryGetValue(itemId, out var currItem);
                incomingUnicos.TryGetValue(itemId, out var incomingItem);

                decimal currentUf = currItem?.TotalUf ?? 0m;
                decimal incomingUf = incomingItem?.TotalUf ?? 0m;
                decimal deltaUf = incomingUf - currentUf;
                // Percentage uses the same zero-baseline rule as the main comparison, with current
                // UF as the base.
                decimal percent = currentUf == 0
                    ? (incomingUf == 0 ? 0m : 100m)
                    : deltaUf / currentUf * 100m;

                var itemCode = incomingItem?.Item ?? currItem?.Item ?? itemId;
                var desc = incomingItem?.Descripcion ?? currItem?.Descripcion ?? "Sin descripción";
                var unidad = incomingItem?.Unidad ?? currItem?.Unidad ?? "GL";

                decimal currQty = currItem?.Cantidad ?? 0m;
                decimal incQty = incomingItem?.Cantidad ?? 0m;
                decimal deltaQty = incQty - currQty;

                decimal currPuUf = currItem?.PuUf ?? 0m;
                // A missing incoming item reuses the current unit price so a removal does not also
                // show a price change.
                decimal incPuUf = incomingItem?.PuUf ?? currPuUf;
                decimal deltaPuUf = incPuUf - currPuUf;

                // An existing side keeps its own CLP total; a missing side is zero UF and rounds
                // to 0.
                decimal currClp = currItem?.TotalClp ?? Math.Round(currentUf * value, 0, MidpointRounding.AwayFromZero);
                decimal incClp = incomingItem?.TotalClp ?? Math.Round(incomingUf * value, 0, MidpointRounding.AwayFromZero);

                string status = "Sin cambio";
                var kind = RevisionDiffKind.SinCambio;
                string badge = "SIN CAMBIO";
                string detalle = "Sin variaciones cuantitativas";

                // Unlike the main comparison, classification here is by presence. An unmatched
                // incoming line is always "Nuevo" even at zero UF, and any current item not named
                // in the incoming list is "Eliminado".
                if (currItem == null && incomingItem != null)
                {
                    status = "Nuevo";
                    kind = RevisionDiffKind.Adicional;
                    badge = "+ ADICIONAL";
                    detalle = $"Partida nueva incorporada en Addenda ({incQty:G} {unidad})";
                    addCount++;
                }
                else if (currItem != null && incomingItem == null)
                {
                    status = "Eliminado";
                    kind = RevisionDiffKind.Deductivo;
                    badge = "- DEDUCTIVO";
                    detalle = $"Partida eliminada en Addenda ({currQty:G} {unidad} omitidos)";
                    remCount++;
                }
                else if (deltaQty != 0 || deltaUf != 0 || Math.Abs(deltaPuUf) >= 0.001m)
                {
                    status = deltaQty > 0 ? "Mayor metraje" : deltaQty < 0 ? "Menor metraje" : "Modificado";
                    kind = RevisionDiffKind.Modificado;

                    if (deltaQty > 0)
                    {
                        badge = "MAYOR METRAJE";
                        detalle = $"+{deltaQty:G} {unidad} adicionales ({currQty:G} → {incQty:G})";
                    }
                    else if (deltaQty < 0)
                    {
                        badge = "MENOR METRAJE";
                        detalle = $"{deltaQty:G} {unidad} reducidos ({currQty:G} → {incQty:G})";
                    }
                    else
                    {
                        // This branch is reached when quantities are equal but the total or unit
                        // price differs.
                        badge = "MODIFICADO";
                        detalle = "Variación de precio / alcance";
                    }
                    chgCount++;
                }
                else
                {
                    unchCount++;
                }

                // No resource-level diff is produced for incoming itemizado comparisons.
                rows.Add(new BudgetVersionComparisonRow(
                    itemId,
                    itemCode,
                    desc,
                    currentUf,
                    incomingUf,
                    deltaUf,
                    percent,
                    status)
                {
                    Unidad = unidad,
                    CantidadBase = currQty,
                    CantidadActual = incQty,
                    PuUfBase = currPuUf,
                    PuUfActual = incPuUf,
                    BaselineClp = currClp,
                    CurrentClp = incClp,
                    DiffKind = kind,
                    DisplayBadge = badge,
                    DetalleCambio = detalle,
                    ResourceDiffs = Array.Empty<BudgetVersionResourceDiffRow>()
                });
            }

            decimal totalAdicionales = rows
                .Where(r => r.DeltaUf > 0)
                .Sum(r => r.DeltaUf);
            decimal totalDeductivos = rows
                .Where(r => r.DeltaUf < 0)
                .Sum(r => r.DeltaUf);

            // Labels are assigned so that the current project appears in the baseline column and
            // the incoming list in the current column.
            return new BudgetVersionComparisonSummary
            {
                BaselineLabel = currentLabel,
                CurrentLabel = incomingLabel,
                BaselineUf = rows.Sum(x => x.BaselineUf),
                CurrentUf = rows.Sum(x => x.CurrentUf),
                AddedCount = addCount,
                RemovedCount = remCount,
                ChangedCount = chgCount,
                UnchangedCount = unchCount,
                ValorUf = value,
                MonedaPresupuesto = NormalizarMoneda(currentProject.Proyecto?.MonedaPresupuesto),
                TotalAdicionalesUf = totalAdicionales,
                TotalDeductivosUf = totalDeductivos,
                ProjectTitle = title,
                ClientName = client,
                ContractorName = contractor,
                FechaComparacion = AppClock.Now,
                Rows = rows.OrderByDescending(x => Math.Abs(x.DeltaUf))
                           .ThenBy(x => x.Item, StringComparer.OrdinalIgnoreCase)
                           .ToList()
            };
        }

        // ─── Helpers privados ─────────────────────────────────────────────

        private static string NormalizeText(string? text)
        {
            // Normalization lowercases the text and keeps only letters and digits, dropping spaces
            // and punctuation. Accented letters stay, so "Ø 20 mm." becomes "ø20mm".
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            var chars = text.Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray();
            return new string(chars);
        }
        private static string NormalizarMoneda(string? moneda)
        {
            // Currency is trimmed and uppercased, and a blank value becomes CLP.
            return !string.IsNullOrWhiteSpace(moneda) ? moneda.Trim().ToUpperInvariant() : "CLP";
        }

        /// <summary>
        /// Each listed property is copied across by assignment; Compare itself reads only Proyecto,
        /// Itemizado and Cubicacion.
        /// </summary>
        private static ProjectFileData ToProjectFileData(BudgetVersionData? version)
        {
            version ??= new BudgetVersionData();
            return new ProjectFileData
            {
                Proyecto                          = version.Proyecto,
                Itemizado                         = version.Itemizado,
                Materiales                        = version.Materiales,
                Cubicacion                        = version.Cubicacion,
                Plantillas                        = version.Plantillas,
                ConjuntosElectricos               = version.ConjuntosElectricos,
                CubicacionRecursos                = version.CubicacionRecursos,
                CubicacionZonaCantidades          = version.CubicacionZonaCantidades,
                CubicacionValorizaciones          = version.CubicacionValorizaciones,
                PartidaApuVinculos                = version.PartidaApuVinculos,
                QtyHeadersByItem                  = version.QtyHeadersByItem,
                Zonas                             = version.Zonas,
                Mediciones                        = version.Mediciones,
                Apus                              = version.Apus,
                OrdenesCambio                     = version.OrdenesCambio,
                CubicacionSC                      = version.CubicacionSC,
                CubicacionScConfig                = version.CubicacionScConfig
            };
        }

        /// <summary>
        /// ItemId is the dictionary key used for matching, and Item is the display code, which may
        /// be empty.
        /// </summary>
        private sealed record DetailedItemRow(
            string ItemId,
            string Item,
            string Descripcion,
            string Unidad,
            decimal Cantidad,
            decimal TotalUf,
            decimal TotalClp,
            IReadOnlyList<CubicacionRow> Resources)
        {
            /// <summary>
            /// Unit price is derived as total over quantity, or the total itself when quantity is
            /// not positive. Example: 6 UF over 12 units gives 0.5 UF.
            /// </summary>
            public decimal PuUf => Cantidad > 0 ? TotalUf / Cantidad : TotalUf;
        }

        /// <summary>
        /// Builds one entry per item: itemizado rows set the identity and quantity, and grouped
        /// cubicacion rows then replace them with summed costs and their resource list.
        /// </summary>
        private static Dictionary<string, DetailedItemRow> BuildDetailedRows(
            IReadOnlyList<ItemizadoRow>? itemizado,
            IReadOnlyList<CubicacionRow>? cubicacion,
            decimal valorUf)
        {
            // Keys compare case-insensitively so itemizado Id and cubicacion ItemId match
            // regardless of letter case.
            var unicos = new Dictionary<string, DetailedItemRow>(StringComparer.OrdinalIgnoreCase);

            // Primero indexar itemizado (truth primaria para cantidad base)
            foreach (var it in (itemizado ?? Array.Empty<ItemizadoRow>()))
            {
                // Rows without an Id and title rows are skipped; duplicate Ids overwrite earlier
                // ones.
                if (string.IsNullOrWhiteSpace(it.Id) || it.EsTitulo) continue;
                decimal qty = it.Cantidad > 0
                    ? it.Cantidad
                    : (it.CantidadOriginal > 0 ? it.CantidadOriginal : 1m);
                // Itemizado-only entries carry zero totals, so they diff as zero UF unless
                // cubicacion supplies costs.
                unicos[it.Id] = new DetailedItemRow(
                    ItemId: it.Id,
                    Item: it.Item ?? "",
                    Descripcion: it.Descripcion ?? "",
                    Unidad: it.Unidad ?? "GL",
                    Cantidad: qty,
                    TotalUf: 0,
                    TotalClp: 0,
                    Resources: new List<CubicacionRow>()
                );
            }

            // Luego cruzar contra cubicacion para costos y resources reales
            foreach (var group in (cubicacion ?? Array.Empty<CubicacionRow>())
                         .Where(x => !string.IsNullOrWhiteSpace(x.ItemId))
                         .GroupBy(x => x.ItemId, StringComparer.OrdinalIgnoreCase))
            {
                // The first row of a group supplies description and unit only when there is no
                // itemizado entry for that id.
                var sample = group.First();
                decimal totalUf = group.Sum(x => x.UfTotal);
                // CLP per row uses its own subtotal when positive, else rounds UF times the rate.
                // Example: rows of 2 UF (no subtotal) and 1 UF (subtotal 40000) at a rate of 36000
                // give 72000 + 40000 = 112000.
                decimal totalClp = group.Sum(x => x.SubtotalClp > 0 ? x.SubtotalClp : Math.Round(x.UfTotal * valorUf, 0, MidpointRounding.AwayFromZero));

                unicos.TryGetValue(group.Key, out var existing);
                // The itemizado quantity wins; otherwise the first cubicacion row's positive
                // quantity is used, else 1, so the derived unit price never divides by zero.
                decimal baseQty = existing?.Cantidad ?? (sample.Cantidad > 0 ? sample.Cantidad : 1m);
                if (baseQty <= 0) baseQty = 1m;

                // Cubicacion-only items get an empty display code, and their description and unit
                // fall back to the sample row.
                unicos[group.Key] = new DetailedItemRow(
                    ItemId: group.Key,
                    Item: existing?.Item ?? string.Empty,
                    Descripcion: existing?.Descripcion ?? sample.Descripcion ?? "Sin descripción",
                    Unidad: existing?.Unidad ?? sample.Unidad ?? "GL",
                    Cantidad: baseQty,
                    TotalUf: totalUf,
                    TotalClp: totalClp,
                    Resources: group.ToList()
                );
            }

            // The result holds items from either source: cubicacion-only items with costs and
            // itemizado-only items with zero UF.
            return unicos;
        }

        /// <summary>
        /// Resources are grouped by Codigo, or by Descripcion when the code is blank, with null
        /// becoming an empty key. Quantities and UF are then summed per group on each side.
        /// </summary>
        private static List<BudgetVersionResourceDiffRow> BuildResourceDiffs(
            IReadOnlyList<CubicacionRow>? baseRes,
            IReadOnlyList<CubicacionRow>? curRes)
        {
            baseRes ??= Array.Empty<CubicacionRow>();
            curRes  ??= Array.Empty<CubicacionRow>();

            var baseDict = baseRes
                .GroupBy(r => (!string.IsNullOrWhiteSpace(r.Codigo) ? r.Codigo : r.Descripcion) ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            var curDict = curRes
                .GroupBy(r => (!string.IsNullOrWhiteSpace(r.Codigo) ? r.Codigo : r.Descripcion) ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            var allKeys = new HashSet<string>(baseDict.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (var key in curDict.Keys) allKeys.Add(key);

            var diffs = new List<BudgetVersionResourceDiffRow>();

            foreach (var code in allKeys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                baseDict.TryGetValue(code, out var bList);
                curDict.TryGetValue(code, out var cList);

                // The current side supplies the display fields when present; the null check guards
                // keys missing from both lists.
                var sample = cList?.FirstOrDefault() ?? bList?.FirstOrDefault();
                if (sample == null) continue;

                decimal bQty = bList?.Sum(x => x.Cantidad) ?? 0m;
                decimal cQty = cList?.Sum(x => x.Cantidad) ?? 0m;
                decimal deltaQty = cQty - bQty;

                decimal bUf = bList?.Sum(x => x.UfTotal) ?? 0m;
                decimal cUf = cList?.Sum(x => x.UfTotal) ?? 0m;
                decimal deltaUf = cUf - bUf;

                // Unit UF is taken from the first current row when positive, else from the first
                // baseline row, else 0.
                decimal? curUnit = cList?.FirstOrDefault()?.UfUnit;
                decimal uUnit = curUnit > 0 ? curUnit.Value : bList?.FirstOrDefault()?.UfUnit ?? 0m;

                var kind = RevisionDiffKind.SinCambio;
                // The resource kind mirrors item classification but uses quantities. A price-only
                // change with equal quantity is still Modificado through the UF delta.
                if (bQty == 0 && cQty > 0) kind = RevisionDiffKind.Adicional;
                else if (bQty > 0 && cQty == 0) kind = RevisionDiffKind.Deductivo;
                else if (deltaQty != 0 || deltaUf != 0) kind = RevisionDiffKind.Modificado;

                diffs.Add(new BudgetVersionResourceDiffRow(
                    Codigo: sample.Codigo,
                    Descripcion: sample.Descripcion,
                    Unidad: sample.Unidad,
                    CantidadBase: bQty,
                    CantidadActual: cQty,
                    DeltaCantidad: deltaQty,
                    UfUnitario: uUnit,
                    DeltaTotalUf: deltaUf,
                    DiffKind: kind
                ));
            }

            // Diffs are returned in case-insensitive key order, one per resource key.
            return diffs;
        }
    }
}
