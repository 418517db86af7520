/*
 * Finds budget materials by code or description across quantity rows, APU resource matrices and
 * circuit data, proposes replacement codes and prices for them, previews the cost impact and then
 * rewrites the session in place. ScanMatchingMaterials builds one FamilyItemMapping per distinct
 * key and sums its quantities. AutoMapWithPriceBank fills each mapping's target fields from
 * overrides, a prefix swap, the session's own rows or the price bank. CalculatePreview and
 * ExecuteReplacement resolve every session row back to a selected mapping, first by RowId and then
 * by normalized key, and total old and new costs with the same formulas. The mappings are shared
 * mutable objects that the caller edits between calls, and ExecuteReplacement ignores any mapping
 * that still has neither a target code nor a target description, so targets must be filled before
 * it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MileTo
{
    /// <summary>
    /// Holds no fields, so every call works only on the session and mappings passed in, and one
    /// instance can serve several sessions.
    /// </summary>
    public sealed class FamilyBatchReplaceService : IFamilyBatchReplaceService
    {
        /// <summary>
        /// Returns one mapping per case-insensitive key, where the key is the trimmed code or, when
        /// the code is blank, the trimmed description. Quantities and occurrence counts are summed
        /// across every matching row, while identity, price and origin fields come from the first
        /// row that created the mapping. A null session yields an empty list.
        /// </summary>
        public IReadOnlyList<FamilyItemMapping> ScanMatchingMaterials(
            BudgetProjectSession session,
            string? patternOrPrefix = null,
            string? category = null,
            bool scanCubicacionOnly = false,
            bool groupByPartida = false)
        {
            if (session == null)
                return Array.Empty<FamilyItemMapping>();

            // Trimming here means a pattern or category made only of spaces behaves like no
            // filter, since both are later tested as blank.
            string pattern = patternOrPrefix?.Trim() ?? string.Empty;
            string cat = category?.Trim() ?? string.Empty;

            // Case-insensitive keys merge rows such as "pvc-20" and "PVC-20". Without
            // groupByPartida, a Cubicacion row and an APU resource with the same code also land in
            // one mapping, which keeps the Origen and price of whichever was seen first;
            // Cubicacion rows are scanned first.
            var results = new Dictionary<string, FamilyItemMapping>(StringComparer.OrdinalIgnoreCase);

            // 1. Itemizado lookup dictionary to resolve PartidaCodigo and PartidaDescripcion
            var itemizadoLookup = session.Itemizado
                .GroupBy(i => i.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // 2. Scan quantity lines (CubicacionRow)
            foreach (var cub in session.Cubicacion)
            {
                // Rows with neither code nor description have no key to group on and are dropped.
                if (string.IsNullOrWhiteSpace(cub.Codigo) && string.IsNullOrWhiteSpace(cub.Descripcion))
                    continue;

                // The category filter applies only to these rows; APU resources and circuit
                // entries carry no category and are never filtered by it.
                if (!string.IsNullOrWhiteSpace(cat))
                {
                    if (!string.Equals(cub.Categoria?.Trim(), cat, StringComparison.OrdinalIgnoreCase))
                        continue;
                }

                string normalizedKey = string.IsNullOrWhiteSpace(cub.Codigo) ? (cub.Descripcion?.Trim() ?? string.Empty) : cub.Codigo.Trim();
                // With groupByPartida the row Id is part of the key, so each row with a distinct
                // Id gets its own mapping (CantidadTotal equals that row's Cantidad,
                // OccurrencesCount is 1), and RowId points at exactly that row, which the preview
                // and execution resolve first.
                string compositeKey = groupByPartida ? $"{cub.Id}_{cub.ItemId}_{normalizedKey}" : normalizedKey;

                if (!MatchesFilter(cub.Codigo, cub.Descripcion, pattern))
                    continue;

                // A missing or unknown ItemId leaves partida null, and the Partida fields fall
                // back to empty strings.
                itemizadoLookup.TryGetValue(cub.ItemId ?? "", out var partida);

                if (!results.TryGetValue(compositeKey, out var mapping))
                {
                    mapping = new FamilyItemMapping
                    {
                        RowId = cub.Id,
                        PartidaId = cub.ItemId ?? "",
                        PartidaCodigo = partida?.Item ?? "",
                        PartidaDescripcion = partida?.Descripcion ?? "",
                        Origen = "Cubicación",
                        SourceCodigo = cub.Codigo ?? "",
                        SourceDescripcion = cub.Descripcion ?? "",
                        SourceUnidad = cub.Unidad ?? "",
                        SourceCategoria = cub.Categoria ?? "",
                        PrecioActualClp = cub.PrecioUnitClp,
                        CantidadTotal = 0m,
                        OccurrencesCount = 0
                    };
                    results[compositeKey] = mapping;
                }

                // Accumulation runs for every row, including the one that just created the
                // mapping, which is why the initializer starts both totals at zero. Example: two
                // rows with Cantidad 10 and 5 under code "A1" give CantidadTotal 15 and
                // OccurrencesCount 2.
                mapping.CantidadTotal += cub.Cantidad;
                mapping.OccurrencesCount++;
            }

            // 3. Scan APU resource matrix (only if not scanning Cubicacion-only)
            if (!scanCubicacionOnly)
            {
                // A missing project or a UF rate of zero or less falls back to the default rate,
                // so the conversions below never multiply by a non-positive factor.
                decimal valorUf = session.ProjectInfo?.ValorUfClp ?? PriceConversion.DefaultValorUfClp;
                if (valorUf <= 0m)
                    valorUf = PriceConversion.DefaultValorUfClp;

                var itemizadoLookupApu = session.Itemizado
                    .GroupBy(i => i.Id, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                foreach (var apu in session.Apus)
                {
                    itemizadoLookupApu.TryGetValue(apu.ItemId ?? "", out var partida);
                    // The partida quantity scales each resource's yield into a total. A missing
                    // partida or a quantity of zero or less counts as 1, so the resource still
                    // contributes its raw Rendimiento.
                    decimal itemQty = partida?.Cantidad ?? 1m;
                    if (itemQty <= 0m)
                        itemQty = 1m;

                    foreach (var res in apu.Recursos)
                    {
                        if (string.IsNullOrWhiteSpace(res.CodigoMaterial) && string.IsNullOrWhiteSpace(res.Descripcion))
                            continue;

                        string normalizedKey = string.IsNullOrWhiteSpace(res.CodigoMaterial) ? (res.Descripcion?.Trim() ?? string.Empty) : res.CodigoMaterial.Trim();
                        // This key puts ItemId before the resource Id, the reverse of the
                        // Cubicacion key. Because the resource Id is included, each resource with
                        // a distinct Id becomes its own mapping.
                        string compositeKey = groupByPartida ? $"{apu.ItemId}_{res.Id}_{normalizedKey}" : normalizedKey;

                        if (!MatchesFilter(res.CodigoMaterial, res.Descripcion, pattern))
                            continue;

                        // APU resources store their price in UF, so the CLP price is the UF price
                        // times the project rate. A UF price of zero or less is treated as
                        // unpriced (0). Example: 0.5 UF at 40,000 CLP per UF gives 20,000 CLP.
                        decimal priceClp = (res.PrecioUf > 0m) ? res.PrecioUf * valorUf : 0m;
                        // Example: Rendimiento 0.25 in a partida with Cantidad 40 adds 10 to
                        // CantidadTotal.
                        decimal resQty = res.Rendimiento * itemQty;

                        if (!results.TryGetValue(compositeKey, out var mapping))
                        {
                            mapping = new FamilyItemMapping
                            {
                                RowId = res.Id,
                                PartidaId = apu.ItemId ?? "",
                                PartidaCodigo = partida?.Item ?? "",
                                PartidaDescripcion = partida?.Descripcion ?? "",
                                Origen = "APU",
                                SourceCodigo = res.CodigoMaterial ?? "",
                                SourceDescripcion = res.Descripcion ?? "",
                                SourceUnidad = res.Unidad ?? "",
                                SourceCategoria = "",
                                PrecioActualClp = priceClp,
                                CantidadTotal = 0m,
                                OccurrencesCount = 0
                            };
                            results[compositeKey] = mapping;
                        }

                        mapping.CantidadTotal += resQty;
                        mapping.OccurrencesCount++;
                    }
                }

                // 3.5 Scan Cubicacion SC (CircuitoSCRow nodes, ArtefactoSCRow fixtures)
                if (session.CubicacionSC != null)
                {
                    // Circuit data is scanned only when APU scanning is also on, so
                    // scanCubicacionOnly excludes it as well. Its entries are keyed by text alone
                    // and ignore groupByPartida.
                    foreach (var cuadro in session.CubicacionSC)
                    {
                        foreach (var circuito in cuadro.Circuitos)
                        {
                            // Inactive circuits are skipped entirely, including their fixtures.
                            if (!circuito.EsActivo)
                                continue;

                            // Tuberia 1
                            if (circuito.LargoTuberia > 0m && !string.IsNullOrWhiteSpace(circuito.TipoTuberia))
                            {
                                // The pipe key joins a fixed prefix, the pipe type and its
                                // section; type "PVC" and section "20" give "TUBERIA PVC 20". A
                                // blank section leaves a trailing space that Trim removes.
                                // ExecuteReplacement rebuilds this same string to find the mapping
                                // again, so the two constructions must stay identical.
                                string normalizedKey = ("TUBERIA " + circuito.TipoTuberia + " " + circuito.SeccionTuberia).Trim();
                                if (MatchesFilter(circuito.TipoTuberia, normalizedKey, pattern))
                                {
                                    // Pipe lengths are added in linear metres ("ML"). The same
                                    // pipe spec in different circuits, or in the second pipe slot,
                                    // accumulates into one mapping.
                                    AddOrUpdateScMapping(results, session, normalizedKey, normalizedKey, "ML", circuito.LargoTuberia);
                                }
                            }

                            // Tuberia 2
                            if (circuito.LargoTuberia2 > 0m && !string.IsNullOrWhiteSpace(circuito.TipoTuberia2))
                            {
                                string normalizedKey = ("TUBERIA " + circuito.TipoTuberia2 + " " + circuito.SeccionTuberia2).Trim();
                                if (MatchesFilter(circuito.TipoTuberia2, normalizedKey, pattern))
                                {
                                    AddOrUpdateScMapping(results, session, normalizedKey, normalizedKey, "ML", circuito.LargoTuberia2);
                                }
                            }

                            // Artefactos
                            foreach (var art in circuito.Artefactos)
                            {
                                // Fixtures have no code, so the filter is tested against the name
                                // only. Entries with zero or negative quantity are skipped, names
                                // are trimmed to form the key, and the unit is "UN".
                                if (art.Cantidad > 0m && !string.IsNullOrWhiteSpace(art.Nombre) && MatchesFilter(null, art.Nombre, pattern))
                                {
                                    AddOrUpdateScMapping(results, session, art.Nombre.Trim(), art.Nombre.Trim(), "UN", art.Cantidad);
                                }
                            }
                        }
                    }
                }
            }

            // Sorted by code and then description with the default string comparer; mappings that
            // tie on both keep their relative enumeration order.
            return results.Values.OrderBy(m => m.SourceCodigo).ThenBy(m => m.SourceDescripcion).ToList();
        }

        /// <summary>
        /// Creates or extends a circuit-data mapping under the given key. The price is looked up
        /// only when the mapping is first created, so later calls only add quantity and count. The
        /// mapping gets no RowId or Partida fields, so the preview and execution can reach it only
        /// through its key.
        /// </summary>
        private static void AddOrUpdateScMapping(
            Dictionary<string, FamilyItemMapping> map,
            BudgetProjectSession session,
            string key,
            string descripcion,
            string unidad,
            decimal cantidad)
        {
            if (!map.TryGetValue(key, out var mapping))
            {
                // The price is searched in this order: the first material whose trimmed code
                // equals the key or whose trimmed description equals the description, then the
                // first Cubicacion row matched the same way, else 0. Callers pass the same text
                // for key and description, so both fields are compared against one string.
                decimal priceClp = 0m;

                // Try to find price match in materials or cubicacion
                var matMatch = session.Materiales.FirstOrDefault(m => 
                    string.Equals(m.Codigo?.Trim(), key, StringComparison.OrdinalIgnoreCase) || 
                    string.Equals(m.Descripcion?.Trim(), descripcion, StringComparison.OrdinalIgnoreCase));
                
                if (matMatch != null)
                {
                    // MatClp is used when it is positive; otherwise MatClpConFallback supplies the
                    // price.
                    priceClp = matMatch.MatClp > 0m ? matMatch.MatClp : matMatch.MatClpConFallback;
                }
                else
                {
                    var cubMatch = session.Cubicacion.FirstOrDefault(c => 
                        string.Equals(c.Codigo?.Trim(), key, StringComparison.OrdinalIgnoreCase) || 
                        string.Equals(c.Descripcion?.Trim(), descripcion, StringComparison.OrdinalIgnoreCase));
                    
                    if (cubMatch != null)
                    {
                        priceClp = cubMatch.PrecioUnitClp;
                    }
                }

                // SourceCodigo is the composed text itself (for pipes, the "TUBERIA ..." key), and
                // Origen is not assigned here, unlike in the other two sources.
                mapping = new FamilyItemMapping
                {
                    SourceCodigo = key,
                    SourceDescripcion = descripcion,
                    SourceUnidad = unidad,
                    SourceCategoria = "Cubicación SC",
                    PrecioActualClp = priceClp,
                    CantidadTotal = 0m,
                    OccurrencesCount = 0
                };
                map[key] = mapping;
            }

            // Runs on both the create path and the existing path, so the first call already counts
            // one occurrence.
            mapping.CantidadTotal += cantidad;
            mapping.OccurrencesCount++;
        }

        /// <summary>
        /// Fills the target fields of each mapping in place; a mapping for which no target code can
        /// be produced is left unchanged. The target code is chosen in priority order: explicit
        /// override, then prefix swap, then any TargetCodigo already on the mapping. Details then
        /// come from the first source that knows that code: session Cubicacion rows, session
        /// materials, the price bank, or, failing all, values derived from the source itself.
        /// </summary>
        public void AutoMapWithPriceBank(
            IEnumerable<FamilyItemMapping> mappings,
            string? sourcePrefix,
            string? targetPrefix,
            IPriceBankStore priceBankStore,
            decimal valorUfClp = PriceConversion.DefaultValorUfClp,
            IReadOnlyDictionary<string, string>? explicitOverrides = null,
            BudgetProjectSession? session = null)
        {
            // A null sequence is a no-op. SourceCodigo and SourceDescripcion of each mapping are
            // dereferenced without null checks, so they must be non-null, as the scan sets them.
            if (mappings == null)
                return;

            // This rate is used only for bank entries that have a UF price but no positive CLP
            // price.
            if (valorUfClp <= 0m)
                valorUfClp = PriceConversion.DefaultValorUfClp;

            // An empty or whitespace source prefix turns off the prefix step and the description
            // rewrite in the manual branch. An empty target prefix is allowed and simply removes
            // the source prefix: src "PVC-" with tgt "" turns "PVC-110" into "110".
            string src = sourcePrefix?.Trim() ?? string.Empty;
            string tgt = targetPrefix?.Trim() ?? string.Empty;

            // Pre-cache basis line lookups for fast enrichment
            Dictionary<string, CubicacionRow>? cubicacionBasisMap = null;
            Dictionary<string, MaterialRow>? materialesBasisMap = null;

            if (session != null)
            {
                // Both maps are keyed by trimmed code, ignore case, and keep the first row for a
                // repeated code; rows with a blank code are left out. Without a session both maps
                // stay null and the basis lookups are skipped.
                cubicacionBasisMap = session.Cubicacion
                    .Where(c => !string.IsNullOrWhiteSpace(c.Codigo))
                    .GroupBy(c => c.Codigo!.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                materialesBasisMap = session.Materiales
                    .Where(m => !string.IsNullOrWhiteSpace(m.Codigo))
                    .GroupBy(m => m.Codigo!.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            }

            // Mappings are processed independently, and each one ends at the first source that
            // supplies its target details.
            foreach (var m in mappings)
            {
                string targetCode = "";

                // 1. Check for explicit item overrides
                if (explicitOverrides != null)
                {
                    // Exact override lookups use the override dictionary's own comparer and try
                    // the source code before the description.
                    if (explicitOverrides.TryGetValue(m.SourceCodigo, out var overrideCode) ||
                        explicitOverrides.TryGetValue(m.SourceDescripcion, out overrideCode))
                    {
                        targetCode = overrideCode;
                    }
                    else
                    {
                        // With no exact hit, the first override key, in dictionary enumeration
                        // order, that occurs case-insensitively inside the code or description
                        // wins, so the result for overlapping keys depends on that order.
                        foreach (var kvp in explicitOverrides)
                        {
                            if (!string.IsNullOrWhiteSpace(kvp.Key) &&
                                (m.SourceCodigo.Contains(kvp.Key, StringComparison.OrdinalIgnoreCase) ||
                                 m.SourceDescripcion.Contains(kvp.Key, StringComparison.OrdinalIgnoreCase)))
                            {
                                // When the source has a code, every occurrence of the key in the
                                // code is replaced with the override value; a source without a
                                // code takes the value as its whole target code. Example: key "CU"
                                // and value "AL" turn code "CU-12" into "AL-12".
                                targetCode = !string.IsNullOrWhiteSpace(m.SourceCodigo)
                                    ? Regex.Replace(m.SourceCodigo, Regex.Escape(kvp.Key), kvp.Value, RegexOptions.IgnoreCase)
                                    : kvp.Value;
                                break;
                            }
                        }
                    }
                }

                // 2. Generic prefix transformation
                if (string.IsNullOrWhiteSpace(targetCode) && !string.IsNullOrEmpty(src))
                {
                    // Tried only when no override produced a code. Three cases are checked in
                    // order: the code starts with the prefix, the code contains it, or only the
                    // description contains it.
                    if (m.SourceCodigo.StartsWith(src, StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the leading prefix is swapped, and a later repeat of it in the code
                        // is kept. Example: src "PVC-", tgt "HDPE-" and code "PVC-110" give
                        // "HDPE-110".
                        targetCode = tgt + m.SourceCodigo.Substring(src.Length);
                    }
                    else if (m.SourceCodigo.Contains(src, StringComparison.OrdinalIgnoreCase))
                    {
                        // Replaces every occurrence regardless of case; Regex.Escape makes
                        // characters such as "." or "+" in the prefix match literally.
                        targetCode = Regex.Replace(m.SourceCodigo, Regex.Escape(src), tgt, RegexOptions.IgnoreCase);
                    }
                    else if (m.SourceDescripcion.Contains(src, StringComparison.OrdinalIgnoreCase))
                    {
                        // For a mapping without a code the description itself becomes the base, so
                        // the target code is the rewritten description text.
                        string baseCode = !string.IsNullOrWhiteSpace(m.SourceCodigo) ? m.SourceCodigo : m.SourceDescripcion;
                        targetCode = Regex.Replace(baseCode, Regex.Escape(src), tgt, RegexOptions.IgnoreCase);
                    }
                }

                // Fallback to existing TargetCodigo if generated code is empty
                if (string.IsNullOrWhiteSpace(targetCode) && !string.IsNullOrWhiteSpace(m.TargetCodigo))
                {
                    // Keeps a target entered earlier, or set by a previous run, when neither an
                    // override nor the prefix produced one.
                    targetCode = m.TargetCodigo;
                }

                // Mappings that still have no target code leave every target field and the status
                // untouched.
                if (!string.IsNullOrWhiteSpace(targetCode))
                {
                    // Session data is checked before the bank, so a target code already used in
                    // this project takes its description, unit, category and prices from there
                    // even when the bank holds a different entry.
                    m.TargetCodigo = targetCode;

                    // Lookup basis lines first
                    if (cubicacionBasisMap != null && cubicacionBasisMap.TryGetValue(targetCode, out var basisCub))
                    {
                        m.TargetDescripcion = basisCub.Descripcion ?? "";
                        m.TargetUnidad = !string.IsNullOrWhiteSpace(basisCub.Unidad) ? basisCub.Unidad : m.SourceUnidad;
                        m.TargetCategoria = basisCub.Categoria ?? "";
                        // The row's PrecioUnitClp becomes the new material price. TargetProveedor
                        // is set empty, so execution will not overwrite any supplier from this
                        // match.
                        m.NuevoPrecioClp = basisCub.PrecioUnitClp;
                        m.TargetMatUf = basisCub.MatUf;
                        m.TargetMoClp = basisCub.MoClp;
                        m.TargetMoUf = basisCub.MoUf;
                        m.TargetProveedor = "";
                        m.Status = FamilyMappingStatus.InCubicacion;
                        continue;
                    }

                    if (materialesBasisMap != null && materialesBasisMap.TryGetValue(targetCode, out var basisMat))
                    {
                        m.TargetDescripcion = basisMat.Descripcion ?? "";
                        m.TargetUnidad = !string.IsNullOrWhiteSpace(basisMat.Unidad) ? basisMat.Unidad : m.SourceUnidad;
                        m.TargetCategoria = basisMat.Categoria ?? "";
                        // Both basis matches report InCubicacion, so the status does not
                        // distinguish a Cubicacion match from a materials match.
                        m.NuevoPrecioClp = basisMat.MatClp > 0m ? basisMat.MatClp : basisMat.MatClpConFallback;
                        m.TargetMatUf = basisMat.MatUf;
                        m.TargetMoClp = basisMat.MoClp;
                        m.TargetMoUf = basisMat.MoUf;
                        m.TargetProveedor = basisMat.Proveedor ?? "";
                        m.Status = FamilyMappingStatus.InCubicacion;
                        continue;
                    }

                    // Try to find target code in catalog bank
                    PriceBankEntry? entry = null;
                    // The exact code lookup runs first. If it returns nothing, only a search
                    // result whose trimmed code equals the target, ignoring case, is accepted;
                    // partial search hits are ignored.
                    try
                    {
                        entry = priceBankStore.GetByCodigo(targetCode);
                        if (entry == null)
                        {
                            var search = priceBankStore.Search(targetCode);
                            entry = search.FirstOrDefault(e => string.Equals(e.Codigo?.Trim(), targetCode.Trim(), StringComparison.OrdinalIgnoreCase));
                        }
                    }
                    catch
                    {
                        // Keep entry null on search exceptions
                    }

                    if (entry != null)
                    {
                        m.TargetDescripcion = entry.Descripcion;
                        m.TargetUnidad = !string.IsNullOrWhiteSpace(entry.Unidad) ? entry.Unidad : m.SourceUnidad;
                        m.TargetCategoria = entry.Categoria;
                        // Bank prices prefer the CLP material price and convert the UF price only
                        // when that is zero or less. Example: MatUf 2 at 38,000 CLP per UF gives
                        // 76,000 CLP.
                        m.NuevoPrecioClp = (entry.MatClp > 0m) ? entry.MatClp : (entry.MatUf * valorUfClp);
                        m.TargetMatUf = entry.MatUf;
                        m.TargetMoClp = entry.MoClp;
                        m.TargetMoUf = entry.MoUf;
                        m.TargetProveedor = entry.Proveedor ?? "";
                        m.Status = FamilyMappingStatus.InBank;
                    }
                    else
                    {
                        // Generate default description if not in bank
                        if (!string.IsNullOrEmpty(src) && m.SourceDescripcion.Contains(src, StringComparison.OrdinalIgnoreCase))
                        {
                            // Without a bank entry, the description is derived from the source
                            // description by swapping the prefix there, and otherwise falls back
                            // to the target code itself.
                            m.TargetDescripcion = Regex.Replace(m.SourceDescripcion, Regex.Escape(src), tgt, RegexOptions.IgnoreCase);
                        }
                        else
                        {
                            m.TargetDescripcion = targetCode;
                        }

                        m.TargetUnidad = m.SourceUnidad;
                        // Manual mappings carry the current price forward as the new price.
                        // Category, UF and labour prices and the supplier are not set here and
                        // keep whatever values the mapping already held.
                        m.NuevoPrecioClp = m.PrecioActualClp;
                        m.Status = FamilyMappingStatus.Manual;
                    }
                }
            }
        }

        /// <summary>
        /// Computes the cost effect of the current selection without modifying the session. Rows
        /// are matched the way ExecuteReplacement matches them, but circuit data and the materials
        /// list do not enter the totals or counts.
        /// </summary>
        public FamilyBatchReplacePreview CalculatePreview(
            BudgetProjectSession session,
            IEnumerable<FamilyItemMapping> mappings,
            bool replaceCubicacion = true,
            bool replaceApu = true)
        {
            // A null session or a null mapping list yields an all-zero preview with no mappings.
            if (session == null || mappings == null)
            {
                return new FamilyBatchReplacePreview(Array.Empty<FamilyItemMapping>(), 0, 0, 0m, 0m, 0m, 0m);
            }

            // The preview returns every selected mapping, including those with no target yet,
            // while only mappings with a target code or description take part in the matching
            // below.
            var selected = mappings.Where(m => m.IsSelected).ToList();
            var affectedItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int linesCount = 0;
            decimal oldTotal = 0m;
            decimal newTotal = 0m;

            // Build targeted lookup dictionaries with RowId priority
            var rowIdMap = selected
                .Where(m => !string.IsNullOrEmpty(m.RowId) && (!string.IsNullOrWhiteSpace(m.TargetCodigo) || !string.IsNullOrWhiteSpace(m.TargetDescripcion)))
                .GroupBy(m => m.RowId!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Ids of deselected mappings block the fallback key match for their rows. When several
            // mappings share a code, as with groupByPartida, unticking one row is therefore not
            // undone by a selected sibling with the same key.
            var deselectedRowIds = new HashSet<string>(mappings
                .Where(m => !m.IsSelected && !string.IsNullOrEmpty(m.RowId))
                .Select(m => m.RowId!), StringComparer.OrdinalIgnoreCase);

            // The fallback map uses the scan's non-grouped key: the trimmed code, else the trimmed
            // description. When several selected mappings share a key, the first in list order
            // wins.
            var mappingDict = selected
                .Where(m => !string.IsNullOrWhiteSpace(m.TargetCodigo) || !string.IsNullOrWhiteSpace(m.TargetDescripcion))
                .GroupBy(m => !string.IsNullOrWhiteSpace(m.SourceCodigo) ? m.SourceCodigo.Trim() : m.SourceDescripcion.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // 1. Preview Itemizado prices changes (CubicacionRow)
            if (replaceCubicacion)
            {
                foreach (var cub in session.Cubicacion)
                {
                    string normalizedKey = string.IsNullOrWhiteSpace(cub.Codigo) ? (cub.Descripcion?.Trim() ?? "") : cub.Codigo.Trim();

                    FamilyItemMapping? mapping = null;
                    // A row's own RowId mapping takes precedence over the key mapping, and rows
                    // with an empty Id can only match by key.
                    if (!string.IsNullOrEmpty(cub.Id))
                    {
                        rowIdMap.TryGetValue(cub.Id, out mapping);
                    }

                    // A null Id is checked as "", which never matches, because the set holds only
                    // non-empty Ids.
                    if (mapping == null && !deselectedRowIds.Contains(cub.Id ?? ""))
                    {
                        mappingDict.TryGetValue(normalizedKey, out mapping);
                    }

                    if (mapping != null)
                    {
                        // affectedItems counts distinct partidas, not rows, so rows of the same
                        // ItemId count once.
                        affectedItems.Add(cub.ItemId);
                        linesCount++;

                        // The old cost uses the row's current unit price and the new cost uses the
                        // mapping's NuevoPrecioClp, both times the row quantity. Example: Cantidad
                        // 10 at 1,500 CLP replaced by 1,800 CLP adds 15,000 to the old total and
                        // 18,000 to the new.
                        decimal oldLineTotal = cub.Cantidad * cub.PrecioUnitClp;
                        decimal newLineTotal = cub.Cantidad * mapping.NuevoPrecioClp;

                        oldTotal += oldLineTotal;
                        newTotal += newLineTotal;
                    }
                }
            }

            // 2. Preview APU resource prices changes
            if (replaceApu)
            {
                decimal valorUf = session.ProjectInfo?.ValorUfClp ?? PriceConversion.DefaultValorUfClp;
                if (valorUf <= 0m)
                    valorUf = PriceConversion.DefaultValorUfClp;

                var itemizadoLookup = session.Itemizado
                    .GroupBy(i => i.Id, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                foreach (var apu in session.Apus)
                {
                    itemizadoLookup.TryGetValue(apu.ItemId ?? "", out var partida);
                    decimal itemQty = partida?.Cantidad ?? 1m;
                    if (itemQty <= 0m)
                        itemQty = 1m;

                    foreach (var res in apu.Recursos)
                    {
                        string normalizedKey = string.IsNullOrWhiteSpace(res.CodigoMaterial) ? (res.Descripcion?.Trim() ?? "") : res.CodigoMaterial.Trim();
                        
                        FamilyItemMapping? mapping = null;
                        if (!string.IsNullOrEmpty(res.Id))
                        {
                            rowIdMap.TryGetValue(res.Id, out mapping);
                        }

                        if (mapping == null && !deselectedRowIds.Contains(res.Id ?? ""))
                        {
                            mappingDict.TryGetValue(normalizedKey, out mapping);
                        }

                        if (mapping != null)
                        {
                            affectedItems.Add(apu.ItemId ?? "");
                            linesCount++;

                            // The old APU price is rebuilt from UF as in the scan, while the new
                            // one is taken directly in CLP, so both totals are in CLP. Example:
                            // Rendimiento 0.5, partida quantity 20, old price 1 UF at 40,000 and
                            // new price 45,000 CLP give 400,000 old and 450,000 new.
                            decimal oldPrice = (res.PrecioUf > 0m) ? res.PrecioUf * valorUf : 0m;
                            decimal newPrice = mapping.NuevoPrecioClp;
                            decimal resQty = res.Rendimiento * itemQty;

                            decimal oldLineTotal = resQty * oldPrice;
                            decimal newLineTotal = resQty * newPrice;

                            oldTotal += oldLineTotal;
                            newTotal += newLineTotal;
                        }
                    }
                }
            }

            decimal netChange = newTotal - oldTotal;
            // Impact is the net change as a percentage of the old total and is reported as 0 when
            // the old total is zero or less, which keeps it from dividing by zero. Example: old
            // 1,000,000 and new 1,150,000 give a net change of 150,000 and 15.
            decimal impactPct = (oldTotal > 0m) ? (netChange / oldTotal) * 100m : 0m;

            return new FamilyBatchReplacePreview(selected, affectedItems.Count, linesCount, oldTotal, newTotal, netChange, impactPct);
        }

        /// <summary>
        /// Applies the selected mappings to the session in place. Cubicacion rows and APU resources
        /// are rewritten when their flags are set, while circuit pipe types, fixture names and one
        /// material per mapping are rewritten regardless of the flags. Totals are computed from
        /// each row's values before it is overwritten, and counts and totals cover only Cubicacion
        /// and APU rows.
        /// </summary>
        public FamilyBatchReplaceResult ExecuteReplacement(
            BudgetProjectSession session,
            Action<BudgetProjectSession, string> onPushUndo,
            IEnumerable<FamilyItemMapping> mappings,
            bool replaceCubicacion = true,
            bool replaceApu = true)
        {
            if (session == null || mappings == null)
            {
                return new FamilyBatchReplaceResult(0, 0, 0, 0m, 0m, 0m, 0);
            }

            // Unlike the preview, mappings without any target are filtered out up front, so every
            // later lookup and the reported material count see only mappings that can be applied.
            var selected = mappings.Where(m => m.IsSelected && (!string.IsNullOrWhiteSpace(m.TargetCodigo) || !string.IsNullOrWhiteSpace(m.TargetDescripcion))).ToList();

            // When nothing can be applied, the method returns before the undo callback is invoked.
            // Otherwise the callback runs before any field is changed, so it receives the session
            // in its state before the replacement.
            if (selected.Count == 0)
            {
                return new FamilyBatchReplaceResult(0, 0, 0, 0m, 0m, 0m, 0);
            }

            // Snapshot session state to undo stack
            onPushUndo?.Invoke(session, $"Reemplazo masivo de familia ({selected.Count} materiales)");

            // Build targeted lookup dictionaries with RowId priority
            var rowIdMap = selected
                .Where(m => !string.IsNullOrEmpty(m.RowId))
                .GroupBy(m => m.RowId!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var deselectedRowIds = new HashSet<string>(mappings
                .Where(m => !m.IsSelected && !string.IsNullOrEmpty(m.RowId))
                .Select(m => m.RowId!), StringComparer.OrdinalIgnoreCase);

            // The key and the first-wins rule match the preview. This map also serves the circuit
            // pass, where pipe keys and fixture names are looked up in it.
            var mappingDict = selected
                .GroupBy(m => !string.IsNullOrWhiteSpace(m.SourceCodigo) ? m.SourceCodigo.Trim() : m.SourceDescripcion.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Collects partida Ids from Cubicacion and APU rows and Ids of the cuadro entries from
            // the circuit pass, so its count mixes the two kinds.
            var affectedItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int itemizadoLinesReplaced = 0;
            int apuLinesReplaced = 0;
            decimal oldTotal = 0m;
            decimal newTotal = 0m;

            // The UF rate is resolved once and used to derive UF prices from CLP for Cubicacion
            // rows, APU resources and materials, and to value old APU prices.
            decimal valorUf = session.ProjectInfo?.ValorUfClp ?? PriceConversion.DefaultValorUfClp;
            if (valorUf <= 0m)
                valorUf = PriceConversion.DefaultValorUfClp;

            // 1. Replace in Itemizado quantity lines (CubicacionRow)
            if (replaceCubicacion)
            {
                foreach (var cub in session.Cubicacion)
                {
                    string normalizedKey = string.IsNullOrWhiteSpace(cub.Codigo) ? (cub.Descripcion?.Trim() ?? "") : cub.Codigo.Trim();

                    FamilyItemMapping? mapping = null;
                    if (!string.IsNullOrEmpty(cub.Id))
                    {
                        rowIdMap.TryGetValue(cub.Id, out mapping);
                    }

                    if (mapping == null && !deselectedRowIds.Contains(cub.Id ?? ""))
                    {
                        mappingDict.TryGetValue(normalizedKey, out mapping);
                    }

                    if (mapping != null)
                    {
                        // Totals are taken before the row's fields are rewritten below, so they
                        // reflect the values in place before replacement.
                        decimal oldLineTotal = cub.Cantidad * cub.PrecioUnitClp;
                        decimal newLineTotal = cub.Cantidad * mapping.NuevoPrecioClp;

                        oldTotal += oldLineTotal;
                        newTotal += newLineTotal;

                        // Apply replacements
                        cub.Codigo = !string.IsNullOrWhiteSpace(mapping.TargetCodigo) ? mapping.TargetCodigo : cub.Codigo;
                        // Code and description are overwritten only by non-blank targets;
                        // otherwise the existing value stays, and a null description becomes an
                        // empty string.
                        cub.Descripcion = !string.IsNullOrWhiteSpace(mapping.TargetDescripcion) ? mapping.TargetDescripcion : (cub.Descripcion ?? "");
                        
                        if (!string.IsNullOrWhiteSpace(mapping.TargetUnidad))
                        {
                            cub.Unidad = mapping.TargetUnidad;
                        }
                        
                        if (!string.IsNullOrWhiteSpace(mapping.TargetCategoria))
                        {
                            cub.Categoria = mapping.TargetCategoria;
                        }

                        // MatClp is always set, even to 0, while labour prices are replaced only
                        // by positive target values.
                        cub.MatClp = mapping.NuevoPrecioClp;
                        cub.MoClp = mapping.TargetMoClp > 0m ? mapping.TargetMoClp : cub.MoClp;
                        // Without a positive target UF price, the UF price is derived from CLP.
                        // Example: NuevoPrecioClp 20,000 at 40,000 CLP per UF stores 0.5.
                        cub.MatUf = mapping.TargetMatUf > 0m ? mapping.TargetMatUf : (valorUf > 0m ? mapping.NuevoPrecioClp / valorUf : 0m);
                        cub.MoUf = mapping.TargetMoUf > 0m ? mapping.TargetMoUf : cub.MoUf;

                        // Counted once per row replaced, so it can exceed the number of mappings
                        // when one key matches many rows.
                        itemizadoLinesReplaced++;
                        affectedItems.Add(cub.ItemId);
                    }
                }
            }

            // 2. Replace in APU resource matrices
            if (replaceApu)
            {
                var itemizadoLookup = session.Itemizado
                    .GroupBy(i => i.Id, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                foreach (var apu in session.Apus)
                {
                    itemizadoLookup.TryGetValue(apu.ItemId ?? "", out var partida);
                    decimal itemQty = partida?.Cantidad ?? 1m;
                    if (itemQty <= 0m)
                        itemQty = 1m;

                    foreach (var res in apu.Recursos)
                    {
                        string normalizedKey = string.IsNullOrWhiteSpace(res.CodigoMaterial) ? (res.Descripcion?.Trim() ?? "") : res.CodigoMaterial.Trim();

                        FamilyItemMapping? mapping = null;
                        if (!string.IsNullOrEmpty(res.Id))
                        {
                            rowIdMap.TryGetValue(res.Id, out mapping);
                        }

                        if (mapping == null && !deselectedRowIds.Contains(res.Id ?? ""))
                        {
                            mappingDict.TryGetValue(normalizedKey, out mapping);
                        }

                        if (mapping != null)
                        {
                            // Old and new resource costs follow the preview's formulas, so for the
                            // same selection and session the reported totals agree with the
                            // preview.
                            decimal oldPrice = (res.PrecioUf > 0m) ? res.PrecioUf * valorUf : 0m;
                            decimal newPrice = mapping.NuevoPrecioClp;
                            decimal resQty = res.Rendimiento * itemQty;

                            oldTotal += resQty * oldPrice;
                            newTotal += resQty * newPrice;

                            // Apply replacements
                            res.CodigoMaterial = !string.IsNullOrWhiteSpace(mapping.TargetCodigo) ? mapping.TargetCodigo : res.CodigoMaterial;
                            res.Descripcion = !string.IsNullOrWhiteSpace(mapping.TargetDescripcion) ? mapping.TargetDescripcion : (res.Descripcion ?? "");
                            
                            if (!string.IsNullOrWhiteSpace(mapping.TargetUnidad))
                            {
                                res.Unidad = mapping.TargetUnidad;
                            }

                            // APU resources keep only a UF price, so unless the target provides
                            // one, the new CLP price is stored converted to UF. No category is
                            // written to resources.
                            res.PrecioUf = mapping.TargetMatUf > 0m ? mapping.TargetMatUf : (valorUf > 0m ? mapping.NuevoPrecioClp / valorUf : 0m);
                            
                            // A supplier is written only when the target provides one. Mappings
                            // matched to session Cubicacion rows carry an empty supplier and leave
                            // it unchanged.
                            if (!string.IsNullOrWhiteSpace(mapping.TargetProveedor))
                            {
                                res.Proveedor = mapping.TargetProveedor;
                            }

                            apuLinesReplaced++;
                            affectedItems.Add(apu.ItemId ?? "");
                        }
                    }
                }
            }

            // 2.5 Replace in Cubicacion SC (CircuitoSCRow nodes)
            if (session.CubicacionSC != null && session.CubicacionSC.Count > 0)
            {
                // Circuit data is rewritten whenever it exists, whatever replaceCubicacion and
                // replaceApu say. Mappings here are found by text only, never by RowId, and
                // deselected Ids are not consulted.
                foreach (var cuadro in session.CubicacionSC)
                {
                    foreach (var circuito in cuadro.Circuitos)
                    {
                        // Tuberia 1
                        if (!string.IsNullOrWhiteSpace(circuito.TipoTuberia))
                        {
                            // The scan key "TUBERIA <type> <section>" is looked up first. A direct
                            // key lookup then hits when the pipe type equals a selected mapping's
                            // trimmed source code or description; the code is written only when
                            // the mapping has a target code, otherwise the substring pass below
                            // runs.
                            string scKey = ("TUBERIA " + circuito.TipoTuberia + " " + circuito.SeccionTuberia).Trim();
                            if (mappingDict.TryGetValue(scKey, out var scMapping) && !string.IsNullOrWhiteSpace(scMapping.TargetCodigo))
                            {
                                // ToTipoTuberia reduces the matched target code to a bare pipe
                                // type, because the type field holds only the middle part of the
                                // scan key.
                                circuito.TipoTuberia = ToTipoTuberia(scMapping.TargetCodigo, scKey, circuito.TipoTuberia);
                                affectedItems.Add(cuadro.Id);
                            }
                            else if (mappingDict.TryGetValue(circuito.TipoTuberia, out var mapping) && !string.IsNullOrWhiteSpace(mapping.TargetCodigo))
                            {
                                // Here the whole target code becomes the type, with nothing
                                // stripped.
                                circuito.TipoTuberia = mapping.TargetCodigo;
                                affectedItems.Add(cuadro.Id);
                            }
                            else
                            {
                                // Check if TipoTuberia contains any source code from mappings
                                foreach (var m in selected)
                                {
                                    // This fallback takes the first selected mapping, in list
                                    // order, whose source code occurs in the type. Every
                                    // occurrence of that code is replaced by the target code, or
                                    // by the target description when the code is blank, and the
                                    // loop stops after that one mapping.
                                    if (!string.IsNullOrWhiteSpace(m.SourceCodigo))
                                    {
                                        if (string.Equals(circuito.TipoTuberia, m.SourceCodigo, StringComparison.OrdinalIgnoreCase) ||
                                            circuito.TipoTuberia.Contains(m.SourceCodigo, StringComparison.OrdinalIgnoreCase))
                                        {
                                            string replacementCode = !string.IsNullOrWhiteSpace(m.TargetCodigo) ? m.TargetCodigo : m.TargetDescripcion;
                                            circuito.TipoTuberia = Regex.Replace(circuito.TipoTuberia, Regex.Escape(m.SourceCodigo), replacementCode, RegexOptions.IgnoreCase);
                                            affectedItems.Add(cuadro.Id);
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // Tuberia 2
                        if (!string.IsNullOrWhiteSpace(circuito.TipoTuberia2))
                        {
                            // The second pipe slot goes through the same three-step lookup as the
                            // first.
                            string scKey2 = ("TUBERIA " + circuito.TipoTuberia2 + " " + circuito.SeccionTuberia2).Trim();
                            if (mappingDict.TryGetValue(scKey2, out var scMapping2) && !string.IsNullOrWhiteSpace(scMapping2.TargetCodigo))
                            {
                                circuito.TipoTuberia2 = ToTipoTuberia(scMapping2.TargetCodigo, scKey2, circuito.TipoTuberia2);
                                affectedItems.Add(cuadro.Id);
                            }
                            else if (mappingDict.TryGetValue(circuito.TipoTuberia2, out var mapping2) && !string.IsNullOrWhiteSpace(mapping2.TargetCodigo))
                            {
                                circuito.TipoTuberia2 = mapping2.TargetCodigo;
                                affectedItems.Add(cuadro.Id);
                            }
                            else
                            {
                                foreach (var m in selected)
                                {
                                    if (!string.IsNullOrWhiteSpace(m.SourceCodigo))
                                    {
                                        if (string.Equals(circuito.TipoTuberia2, m.SourceCodigo, StringComparison.OrdinalIgnoreCase) ||
                                            circuito.TipoTuberia2.Contains(m.SourceCodigo, StringComparison.OrdinalIgnoreCase))
                                        {
                                            string replacementCode = !string.IsNullOrWhiteSpace(m.TargetCodigo) ? m.TargetCodigo : m.TargetDescripcion;
                                            circuito.TipoTuberia2 = Regex.Replace(circuito.TipoTuberia2, Regex.Escape(m.SourceCodigo), replacementCode, RegexOptions.IgnoreCase);
                                            affectedItems.Add(cuadro.Id);
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // Artefactos
                        foreach (var art in circuito.Artefactos)
                        {
                            if (!string.IsNullOrWhiteSpace(art.Nombre))
                            {
                                // Fixture names are looked up as stored, without trimming,
                                // although the scan trimmed them for its key. A name with
                                // surrounding spaces misses here and can still be caught by the
                                // substring pass below.
                                if (mappingDict.TryGetValue(art.Nombre, out var mapping))
                                {
                                    // Fixtures take the target description in preference to the
                                    // code, the reverse of the pipe fields.
                                    art.Nombre = !string.IsNullOrWhiteSpace(mapping.TargetDescripcion) ? mapping.TargetDescripcion : mapping.TargetCodigo;
                                    affectedItems.Add(cuadro.Id);
                                }
                                else
                                {
                                    foreach (var m in selected)
                                    {
                                        // Only mappings with a source code are considered, so a
                                        // mapping without a code is never applied by substring.
                                        if (!string.IsNullOrWhiteSpace(m.SourceCodigo) && art.Nombre.Contains(m.SourceCodigo, StringComparison.OrdinalIgnoreCase))
                                        {
                                            string replacementText = !string.IsNullOrWhiteSpace(m.TargetDescripcion) ? m.TargetDescripcion : m.TargetCodigo;
                                            art.Nombre = Regex.Replace(art.Nombre, Regex.Escape(m.SourceCodigo), replacementText, RegexOptions.IgnoreCase);
                                            affectedItems.Add(cuadro.Id);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // 3. Replace in Materiales (MaterialRow)
            foreach (var m in selected)
            {
                // Each mapping updates at most one material: the first whose trimmed code or
                // trimmed description equals the mapping's key, with both compared against the
                // same string.
                string key = !string.IsNullOrWhiteSpace(m.SourceCodigo) ? m.SourceCodigo.Trim() : m.SourceDescripcion.Trim();
                var mat = session.Materiales.FirstOrDefault(x =>
                    string.Equals(x.Codigo?.Trim(), key, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(x.Descripcion?.Trim(), key, StringComparison.OrdinalIgnoreCase));

                if (mat != null)
                {
                    mat.Codigo = !string.IsNullOrWhiteSpace(m.TargetCodigo) ? m.TargetCodigo : mat.Codigo;
                    mat.Descripcion = !string.IsNullOrWhiteSpace(m.TargetDescripcion) ? m.TargetDescripcion : (mat.Descripcion ?? "");
                    
                    if (!string.IsNullOrWhiteSpace(m.TargetUnidad))
                    {
                        mat.Unidad = m.TargetUnidad;
                    }
                    
                    if (!string.IsNullOrWhiteSpace(m.TargetCategoria))
                    {
                        mat.Categoria = m.TargetCategoria;
                    }

                    // The price rules are the same as for Cubicacion rows, and materials also take
                    // the supplier when the target has one.
                    mat.MatClp = m.NuevoPrecioClp;
                    mat.MoClp = m.TargetMoClp > 0m ? m.TargetMoClp : mat.MoClp;
                    mat.MatUf = m.TargetMatUf > 0m ? m.TargetMatUf : (valorUf > 0m ? m.NuevoPrecioClp / valorUf : 0m);
                    mat.MoUf = m.TargetMoUf > 0m ? m.TargetMoUf : mat.MoUf;
                    
                    if (!string.IsNullOrWhiteSpace(m.TargetProveedor))
                    {
                        mat.Proveedor = m.TargetProveedor;
                    }
                }
            }

            // Synchronize Cubicación prices and GG/UT factors
            session.SyncCubicacionPricesFromMateriales();
            session.SyncCubicacionGgUtFactorsFromVariables();

            // All five scopes are marked dirty whatever the flags were and whether or not any row
            // actually changed.
            session.MarkDirty(new[]
            {
                ProjectDirtyScope.Cubicacion,
                ProjectDirtyScope.Apu,
                ProjectDirtyScope.Itemizado,
                ProjectDirtyScope.CubicacionSc,
                ProjectDirtyScope.Materiales
            });

            // Net change and the reported totals cover only Cubicacion and APU rows, because
            // circuit and material edits add nothing to them. The last value is the number of
            // mappings that could be applied, not the number of rows changed.
            decimal netChange = newTotal - oldTotal;
            return new FamilyBatchReplaceResult(
                affectedItems.Count,
                itemizadoLinesReplaced,
                apuLinesReplaced,
                oldTotal,
                newTotal,
                netChange,
                selected.Count);
        }

        /// <summary>
        /// Strips the "TUBERIA " prefix and the section suffix of a scan key from a target code.
        /// </summary>
        private static string ToTipoTuberia(string targetCodigo, string scanKey, string tipo)
        {
            // The suffix is whatever the scan key holds after "TUBERIA " plus the current type,
            // that is, the section with its leading space. Example: key "TUBERIA PVC 20" with type
            // "PVC" gives suffix " 20", and target "TUBERIA HDPE 20" becomes "HDPE". A target
            // without that prefix and suffix, such as "HDPE-25", comes back trimmed but otherwise
            // unchanged.
            const string prefix = "TUBERIA ";
            // Math.Min guards against a key shorter than the prefix plus the type. That happens
            // when the type ends in spaces that Trim removed from the key, as with type "PVC " and
            // no section; the suffix is then empty and nothing is stripped from the end.
            string suffix = scanKey.Substring(Math.Min(scanKey.Length, (prefix + tipo).Length));
            string result = targetCodigo.Trim();
            if (result.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                result = result.Substring(prefix.Length);
            if (suffix.Length > 0 && result.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                result = result.Substring(0, result.Length - suffix.Length);
            return result.Trim();
        }

        /// <summary>
        /// Case-insensitive substring test on the code or the description. A blank pattern accepts
        /// everything, and blank fields never match a non-blank pattern.
        /// </summary>
        private static bool MatchesFilter(string? codigo, string? descripcion, string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern))
                return true;

            if (!string.IsNullOrWhiteSpace(codigo) && codigo.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.IsNullOrWhiteSpace(descripcion) && descripcion.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }
    }
}
