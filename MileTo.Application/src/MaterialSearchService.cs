/*
 * Provides in-memory catalog search over material rows. Text is folded to an accent-free,
 * upper-case form with separators removed, and each row becomes a tuple of its normalized code,
 * its normalized description and a space-joined string of all its normalized fields. Callers build
 * that tuple list once with BuildIndex and pass the same list to every FindMatches call, because a
 * lazily built inverted index stores positions in it. That inverted index and its fingerprint are
 * instance state guarded by one lock, and they are rebuilt whenever the fingerprint of the passed
 * list changes. FindMatches narrows rows through the inverted index, applies the catalog filter,
 * scores each row by where the query appears and returns the best-ranked rows, while
 * BuildQuickFilters and MatchesFilter derive and apply category-style filters.
 */
using System.Globalization;
using System.Text;

namespace MileTo;

/// <summary>
/// The instance holds the cached inverted index, so reusing one instance across searches avoids
/// rebuilding it.
/// </summary>
public sealed class MaterialSearchService : IMaterialSearchService
{
    /// <summary>
    /// Normaliza texto para búsqueda flexible.
    /// Reglas: ignora guiones, espacios, slash, punto, flecha y underscore.
    /// </summary>
    public string Normalize(string value)
    {
        // Null, empty and whitespace-only input all normalize to an empty string, which callers
        // treat as "no query" or "no filter value".
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string text = value.Trim();

        // Permite usar formatos como "Código | Nombre"
        if (text.Contains('|'))
        {
            // Only the text before the first '|' is kept, so "C-100 | Cable" normalizes as "C100".
            text = text.Split('|')[0].Trim();
        }

        // Quitar tildes y diéresis para comparar "cámara" con "camara".
        text = RemoveDiacritics(text);

        // Trace: " cámara 3/4 | Cable" becomes "cámara 3/4", then "camara 3/4", then "CAMARA34".
        // Because spaces are stripped here, a normalized value never contains a space; BuildIndex
        // and the inverted index rely on that and use spaces only to separate fields.
        return text
            .Replace("-", "")
            .Replace(" ", "")
            .Replace(".", "")
            .Replace("_", "")
            .Replace("/", "")
            .Replace("→", "")
            .ToUpperInvariant();
    }

    /// <summary>
    /// Quita marcas diacríticas (NFD).
    /// </summary>
    private static string RemoveDiacritics(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // FormD splits a precomposed letter such as "á" or "ñ" into its base letter plus a
        // combining mark; that mark has category NonSpacingMark and is dropped in the loop below.
        string normalized = value.Normalize(NormalizationForm.FormD);
        StringBuilder builder = new StringBuilder(normalized.Length);
        foreach (char ch in normalized)
        {
            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (category != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(ch);
            }
        }

        // Recomposing to FormC rejoins any remaining sequences that still have a precomposed form.
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Construye índice normalizado en memoria.
    /// </summary>
    public List<(MaterialRow Source, string Codigo, string Nombre, string Full)> BuildIndex(
        IEnumerable<MaterialRow> materiales)
    {
        // Positions in this list are the ids stored by the inverted index, so the caller must pass
        // this exact list, in this order, to FindMatches.
        List<(MaterialRow Source, string Codigo, string Nombre, string Full)> index = new();

        foreach (MaterialRow material in materiales)
        {
            // Null rows are skipped, so positions here can differ from positions in the input
            // sequence.
            if (material is null)
            {
                continue;
            }

            string codigo = Normalize(material.Codigo);
            string descripcion = Normalize(material.Descripcion);
            string categoria = Normalize(material.Categoria);
            string subcategoria = Normalize(material.Subcategoria);
            string subcategoria2 = Normalize(material.Subcategoria2);
            string tipoInstalacion = Normalize(material.TipoInstalacion);
            string especificacion = Normalize(material.EspecificacionTecnica);
            string marca = Normalize(material.Marca);
            string equivalencia = Normalize(material.EquivalenciaKey);
            string proveedor = Normalize(material.Proveedor);
            string unidad = Normalize(material.Unidad);
            // A hierarchy such as "Eléctrico → Cables" normalizes to "ELECTRICOCABLES", because
            // Normalize strips the arrow and the spaces, so it ends up in Full as one token.
            string jerarquia = Normalize(GetHierarchy(material));

            // Codigo and Nombre hold the normalized code and description. Full joins the non-empty
            // normalized fields with single spaces; for example, code "E80L30", description
            // "CABLE" and unit "M" give "E80L30 CABLE M".
            index.Add(
                (material,
                    codigo,
                    descripcion,
                    string.Join(" ",
                        new[]
                        {
                            codigo,
                            descripcion,
                            categoria,
                            subcategoria,
                            subcategoria2,
                            tipoInstalacion,
                            especificacion,
                            marca,
                            equivalencia,
                            proveedor,
                            unidad,
                            jerarquia
                        }.Where(x => !string.IsNullOrWhiteSpace(x)))));
        }

        return index;
    }

    /// <summary>
    /// Obtiene índices de candidatos usando índice invertido por prefijo de token.
    /// Devuelve null si no hay tokens útiles para reducir el universo.
    /// </summary>
    private IReadOnlyList<int>? GetCandidateIndexes(
        string normalizedQuery,
        IReadOnlyList<(MaterialRow Source, string Codigo, string Nombre, string Full)> index)
    {
        // Returning null means "no narrowing", and FindMatches then scans every entry.
        if (string.IsNullOrWhiteSpace(normalizedQuery) || index.Count == 0)
        {
            return null;
        }

        // Builds the shared dictionary, or reuses it, before it is read under the lock below.
        EnsureInvertedIndex(index);

        // Only a query joined from several search tokens contains spaces, since normalized text
        // has none, so a single-token query stays one piece.
        string[] queryTokens = normalizedQuery
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);

        if (queryTokens.Length == 0)
        {
            queryTokens = new[] { normalizedQuery };
        }

        List<int>? intersection = null;

        lock (invertedIndexLock)
        {
            foreach (string token in queryTokens)
            {
                // Tokens shorter than two characters have no keys in the inverted index and are
                // ignored; if every token is ignored, the intersection stays null and the method
                // returns null.
                if (token.Length < 2)
                {
                    continue;
                }

                List<int>? bucket;
                // A token is looked up whole first and then by its first three characters. For
                // example, "CABLEX" is not a key, but "CAB" is, and its bucket holds every entry
                // with a field starting with "CAB".
                if (!invertedTokenIndex.TryGetValue(token, out bucket))
                {
                    string shortToken = token.Length >= 3 ? token.Substring(0, 3) : token;
                    if (!invertedTokenIndex.TryGetValue(shortToken, out bucket))
                    {
                        // A token with no bucket at all abandons narrowing instead of yielding an
                        // empty set, so the caller falls back to a full scan.
                        return null;
                    }
                }

                if (intersection is null)
                {
                    // The first bucket is copied so that later intersections do not modify the
                    // list stored in the shared dictionary.
                    intersection = bucket.ToList();
                }
                else
                {
                    // Intersect keeps the order of the left list, so the result stays in ascending
                    // entry order, and each remaining row has a key for every useful token.
                    intersection = intersection.Intersect(bucket).ToList();
                }

                if (intersection.Count == 0)
                {
                    // An empty intersection also returns null, so no query ever scans zero rows
                    // because of narrowing alone.
                    return null;
                }
            }
        }

        return intersection;
    }

    /// <summary>
    /// Índice invertido construido una vez por firma del catálogo (thread-safe).
    /// </summary>
    private readonly object invertedIndexLock = new();
    /// <summary>
    /// Keys are compared case-insensitively, and each value is an ascending list of entry
    /// positions. A rebuild replaces the whole field rather than mutating it in place.
    /// </summary>
    private Dictionary<string, List<int>> invertedTokenIndex =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This starts at 0, and an empty dictionary also forces a build, so the first call always
    /// builds even if a fingerprint happens to equal 0.
    /// </summary>
    private int invertedIndexFingerprint;

    private void EnsureInvertedIndex(
        IReadOnlyList<(MaterialRow Source, string Codigo, string Nombre, string Full)> index)
    {
        // Computed outside the lock by walking the whole list, so every search costs time linear
        // in the catalog size.
        int fingerprint = BuildIndexFingerprint(index);

        lock (invertedIndexLock)
        {
            // The index is reused only when the fingerprint matches and the dictionary is
            // non-empty; entries that yield no tokens at all cause a rebuild on each call.
            if (fingerprint == invertedIndexFingerprint && invertedTokenIndex.Count > 0)
            {
                return;
            }

            // The index is filled into a new dictionary and swapped in at the end, so readers
            // under the lock never see a half-filled index.
            Dictionary<string, List<int>> rebuilt = new(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < index.Count; i++)
            {
                foreach (string token in TokenizeForInvertedIndex(index[i]))
                {
                    if (!rebuilt.TryGetValue(token, out List<int>? ids))
                    {
                        ids = new List<int>();
                        rebuilt[token] = ids;
                    }

                    // Because i only grows, checking the last element is enough to keep each list
                    // ascending and free of duplicates.
                    if (ids.Count == 0 || ids[^1] != i)
                    {
                        ids.Add(i);
                    }
                }
            }

            invertedTokenIndex = rebuilt;
            invertedIndexFingerprint = fingerprint;
        }
    }

    /// <summary>
    /// Combines the entry count with, for each entry, the case-insensitive hash of its normalized
    /// code and the length of Full, using multiply-by-31 accumulation. The arithmetic is unchecked,
    /// so overflow wraps. A change that keeps every code and every Full length the same yields the
    /// same fingerprint, and the old index is reused.
    /// </summary>
    private static int BuildIndexFingerprint(
        IReadOnlyList<(MaterialRow Source, string Codigo, string Nombre, string Full)> index)
    {
        unchecked
        {
            int hash = 17;
            hash = hash * 31 + index.Count;

            for (int i = 0; i < index.Count; i++)
            {
                hash = hash * 31 + (index[i].Codigo?.GetHashCode(StringComparison.OrdinalIgnoreCase) ?? 0);
                hash = hash * 31 + (index[i].Full?.Length ?? 0);
            }

            return hash;
        }
    }

    private static IEnumerable<string> TokenizeForInvertedIndex(
        (MaterialRow Source, string Codigo, string Nombre, string Full) entry)
    {
        // The set is case-insensitive, so each token is produced once per entry.
        HashSet<string> tokens = new(StringComparer.OrdinalIgnoreCase);

        void AddFromRaw(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            // Since normalized fields contain no spaces, each part is a whole field value;
            // "E80L30" yields the keys "E80L30", "E80" and "E80L". A two-character part adds only
            // itself.
            foreach (string part in raw.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.Length >= 2)
                {
                    tokens.Add(part);
                }

                // Prefijos cortos ayudan a "IP" y "IP3" sin escanear todo el catálogo.
                if (part.Length >= 3)
                {
                    tokens.Add(part.Substring(0, 3));
                }

                if (part.Length >= 4)
                {
                    tokens.Add(part.Substring(0, 4));
                }
            }
        }

        // Codigo and Nombre are also contained in Full, so these calls mostly add tokens that the
        // set absorbs.
        AddFromRaw(entry.Codigo);
        AddFromRaw(entry.Nombre);
        AddFromRaw(entry.Full);

        return tokens;
    }

    /// <summary>
    /// Búsqueda por código, descripción, jerarquía y atributos técnicos.
    /// </summary>
    public List<MaterialRow> FindMatches(
        string search,
        IReadOnlyList<MaterialRow> materiales,
        IReadOnlyList<(MaterialRow Source, string Codigo, string Nombre, string Full)> index,
        int limit = 50)
    {
        // Passes an empty filter, so only the text query limits the results.
        return FindMatches(search, materiales, index, new MaterialCatalogFilter(), limit);
    }

    public List<MaterialRow> FindMatches(
        string search,
        IReadOnlyList<MaterialRow> materiales,
        IReadOnlyList<(MaterialRow Source, string Codigo, string Nombre, string Full)> index,
        MaterialCatalogFilter filter,
        int limit = 50)
    {
        string raw = search ?? string.Empty;
        // The whole query without separators, for example "E-80 L30" becomes "E80L30".
        string normalizedFull = Normalize(raw);

        // The query is split on separators first, each piece is normalized, and pieces shorter
        // than two characters are dropped; "E-80 cable" gives "80" and "CABLE", and the lone "E"
        // is discarded.
        List<string> tokens = raw
            .Split(
                new[] { ' ', '\t', '\r', '\n', '-', '_', '/', '\\', '.', ',', ';', ':' },
                StringSplitOptions.RemoveEmptyEntries)
            .Select(Normalize)
            .Where(x => x.Length >= 2)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Pista usada para acotar candidatos con el índice invertido.
        string compactTokenForMatch = tokens.Count > 1 ? string.Join(" ", tokens) : normalizedFull;

        // A null filter behaves like an empty one.
        filter ??= new MaterialCatalogFilter();

        bool hasFilter = !filter.IsEmpty;

        // With neither a query nor a filter, the first limit rows of materiales are returned in
        // input order, unscored and without touching index.
        if (string.IsNullOrWhiteSpace(normalizedFull) && !hasFilter)
        {
            return materiales
                .Take(limit)
                .ToList();
        }

        List<(MaterialRow Source, int Score, string CodeKey, string DescKey)> ranked = new();
        // With several tokens, narrowing uses their space-joined form, so a candidate must match
        // every token; with one token or none, it uses the whole normalized query.
        IReadOnlyList<int>? candidateIndexes = GetCandidateIndexes(compactTokenForMatch, index);

        // Scans the candidate positions when narrowing produced any, and every index position
        // otherwise.
        IEnumerable<int> scanIndexes = candidateIndexes is { Count: > 0 } ||
                                       !string.IsNullOrWhiteSpace(normalizedFull)
            ? (candidateIndexes ?? Enumerable.Range(0, index.Count))
            : Enumerable.Range(0, index.Count);

        foreach (int i in scanIndexes)
        {
            if (i < 0 || i >= index.Count)
            {
                continue;
            }

            var entry = index[i];

            // The filter is applied before scoring, so rejected rows never reach the ranking.
            if (!MatchesFilter(entry.Source, filter))
            {
                continue;
            }

            int best;

            // With only a filter, every row that passes gets the same score of 100, and the order
            // comes from code and then description.
            if (string.IsNullOrWhiteSpace(normalizedFull))
            {
                best = 100;
            }
            else
            {
                // Lower scores rank higher, and -1 means no match, so the row is dropped. The
                // chain tests the whole normalized query against code, description and Full as
                // exact, prefix or substring matches and stops at the first hit.
                best = -1;

                if (entry.Codigo.Equals(normalizedFull, StringComparison.OrdinalIgnoreCase))
                {
                    best = 0;
                }
                else if (entry.Codigo.StartsWith(normalizedFull, StringComparison.OrdinalIgnoreCase))
                {
                    best = 5;
                }
                else if (entry.Nombre.StartsWith(normalizedFull, StringComparison.OrdinalIgnoreCase))
                {
                    best = 15;
                }
                else if (entry.Codigo.Contains(normalizedFull, StringComparison.OrdinalIgnoreCase))
                {
                    best = 25;
                }
                else if (entry.Nombre.Contains(normalizedFull, StringComparison.OrdinalIgnoreCase))
                {
                    best = 35;
                }
                else if (entry.Full.Contains(normalizedFull, StringComparison.OrdinalIgnoreCase))
                {
                    best = 45;
                }
                else if (tokens.Count > 1)
                {
                    // When the whole query appears nowhere and there are several tokens, a row
                    // still matches if every token lies within one field. For example, "cable 10"
                    // (normalizedFull "CABLE10") matches description "CABLE2X10" with a score of
                    // 22 when the code lacks the tokens.
                    bool allInCode = tokens.All(t =>
                        entry.Codigo.Contains(t, StringComparison.OrdinalIgnoreCase));
                    bool allInName = tokens.All(t =>
                        entry.Nombre.Contains(t, StringComparison.OrdinalIgnoreCase));
                    bool allInFull = tokens.All(t =>
                        entry.Full.Contains(t, StringComparison.OrdinalIgnoreCase));

                    if (allInCode)
                    {
                        best = 12;
                    }
                    else if (allInName)
                    {
                        best = 22;
                    }
                    else if (allInFull)
                    {
                        best = 32;
                    }
                }

                // Sobreescribir con pista compactada cuando el usuario escribe síntesis única
                // (ej. "E80" sobre código "E-80-L30"); evita quedarse en solo "contains" en Full.
                if (best >= 0 && tokens.Count == 1)
                {
                    // Only rows that already matched are adjusted, and Math.Min can only lower the
                    // score; the query "E80" on code "E80L30" first scores 5 as a prefix and then
                    // 4. The single token can differ from normalizedFull: "X-80L" normalizes to
                    // "X80L", but its only token is "80L".
                    string singleQ = tokens[0];
                    if (entry.Codigo.StartsWith(singleQ, StringComparison.OrdinalIgnoreCase))
                    {
                        best = Math.Min(best, 4);
                    }
                    else if (entry.Nombre.StartsWith(singleQ, StringComparison.OrdinalIgnoreCase))
                    {
                        best = Math.Min(best, 14);
                    }
                    else if (entry.Full.Contains(singleQ, StringComparison.OrdinalIgnoreCase))
                    {
                        best = Math.Min(best, 40);
                    }
                }
            }

            if (best >= 0)
            {
                // The sort keys are the raw source code and description, not the normalized ones.
                ranked.Add((entry.Source, best, entry.Source.Codigo, entry.Source.Descripcion));
            }
        }

        // Score ties are broken by code and then description, case-insensitively. The limit is
        // applied after the full sort, so every matching row is scored before truncation.
        return ranked
            .OrderBy(x => x.Score)
            .ThenBy(x => x.CodeKey, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.DescKey, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.Source)
            .Take(limit)
            .ToList();
    }

    /// <summary>
    /// Sugerencias de género de catálogo a partir de los resultados (categoría, subcategorías, tipo de instalación).
    /// </summary>
    public IReadOnlyList<MaterialCatalogQuickFilter> BuildQuickFilters(
        IEnumerable<MaterialRow> matches,
        int max = 8)
    {
        // Null input or input with only null rows yields an empty list.
        if (matches is null)
        {
            return Array.Empty<MaterialCatalogQuickFilter>();
        }

        List<MaterialRow> items = matches.Where(m => m is not null).ToList();

        if (items.Count == 0)
        {
            return Array.Empty<MaterialCatalogQuickFilter>();
        }

        List<MaterialCatalogQuickFilter> suggestions = new();

        // Categories are ordered by frequency, with ties broken alphabetically, and capped at max
        // / 3 with a minimum of 1; a max of 8 gives 2.
        suggestions.AddRange(items
            .Where(m => !string.IsNullOrWhiteSpace(m.Categoria))
            .GroupBy(m => m.Categoria.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, max / 3))
            .Select(g => new MaterialCatalogQuickFilter
            {
                Label = g.Key,
                Hint = $"Categoría · {g.Count():N0}",
                Count = g.Count(),
                Filter = new MaterialCatalogFilter { Categoria = g.Key }
            }));

        // Groups use the category and subcategory pair, so the same subcategory under two
        // categories yields two suggestions. The tuple key uses default equality, so values that
        // differ only in case form separate groups.
        suggestions.AddRange(items
            .Where(m => !string.IsNullOrWhiteSpace(m.Subcategoria))
            .GroupBy(m => (Categoria: (m.Categoria ?? "").Trim(), Subcategoria: m.Subcategoria.Trim()))
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key.Subcategoria, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, max / 3))
            .Select(g => new MaterialCatalogQuickFilter
            {
                Label = g.Key.Subcategoria,
                Hint = string.IsNullOrWhiteSpace(g.Key.Categoria)
                    ? $"Subcategoría · {g.Count():N0}"
                    : $"{g.Key.Categoria} · {g.Count():N0}",
                Count = g.Count(),
                Filter = new MaterialCatalogFilter
                {
                    Categoria = g.Key.Categoria,
                    Subcategoria = g.Key.Subcategoria
                }
            }));

        // This third level is capped only by max, and its hint lists the parent levels, for
        // example "Eléctrico › Cables · 12".
        suggestions.AddRange(items
            .Where(m => !string.IsNullOrWhiteSpace(m.Subcategoria2))
            .GroupBy(
                m => (Categoria: (m.Categoria ?? "").Trim(), Subcategoria: (m.Subcategoria ?? "").Trim(),
                    Subcategoria2: m.Subcategoria2.Trim()))
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key.Subcategoria2, StringComparer.OrdinalIgnoreCase)
            .Take(max)
            .Select(g => new MaterialCatalogQuickFilter
            {
                Label = g.Key.Subcategoria2,
                Hint = string.Join(" › ", new[] { g.Key.Categoria, g.Key.Subcategoria }
                    .Where(x => !string.IsNullOrWhiteSpace(x))) + $" · {g.Count():N0}",
                Count = g.Count(),
                Filter = new MaterialCatalogFilter
                {
                    Categoria = g.Key.Categoria,
                    Subcategoria = g.Key.Subcategoria,
                    Subcategoria2 = g.Key.Subcategoria2
                }
            }));

        // Installation type adds at most two suggestions. The final list keeps the order in which
        // suggestions were added, so with a max of 8, two categories and two subcategories leave
        // four slots, and installation types appear only if fewer than four third-level
        // suggestions remain after deduplication.
        suggestions.AddRange(items
            .Where(m => !string.IsNullOrWhiteSpace(m.TipoInstalacion))
            .GroupBy(m => m.TipoInstalacion.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .Select(g => new MaterialCatalogQuickFilter
            {
                Label = g.Key,
                Hint = $"Tipo instalación · {g.Count():N0}",
                Count = g.Count(),
                Filter = new MaterialCatalogFilter { TipoInstalacion = g.Key }
            }));

        // Evita duplicar sugerencias con la misma pista y etiqueta.
        return suggestions
            .Where(x => !string.IsNullOrWhiteSpace(x.Label))
            .GroupBy(x => Normalize(x.Hint) + "|" + Normalize(x.Label), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Take(max)
            .ToList();
    }

    /// <summary>
    /// Evalúa si un material cumple con los filtros opcionales de género de catálogo.
    /// </summary>
    public bool MatchesFilter(MaterialRow material, MaterialCatalogFilter? filter)
    {
        // A null material never matches, even when no filter is set.
        if (material is null)
        {
            return false;
        }

        if (filter is null || filter.IsEmpty)
        {
            return true;
        }

        // Every field set on the filter must match, and the first failure returns false; unset
        // filter fields pass inside MatchesExactOrContains.
        if (!MatchesExactOrContains(material.Categoria, filter.Categoria))
        {
            return false;
        }

        if (!MatchesExactOrContains(material.Subcategoria, filter.Subcategoria))
        {
            return false;
        }

        if (!MatchesExactOrContains(material.Subcategoria2, filter.Subcategoria2))
        {
            return false;
        }

        if (!MatchesExactOrContains(material.TipoInstalacion, filter.TipoInstalacion))
        {
            return false;
        }

        if (!MatchesExactOrContains(material.EspecificacionTecnica, filter.EspecificacionTecnica))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Obtiene la jerarquía legible del catálogo.
    /// </summary>
    public string GetHierarchy(MaterialRow material)
    {
        if (material is null)
        {
            return "";
        }

        // Empty levels are skipped, so a row with only a Categoria yields just that value with no
        // arrow.
        return string.Join(
            " → ",
            new[]
                {
                    material.Categoria,
                    material.Subcategoria,
                    material.Subcategoria2
                }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    private bool MatchesExactOrContains(string source, string filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return true;
        }

        // Both sides are normalized, so the filter "cable" matches "Cables eléctricos"
        // (CABLESELECTRICOS contains CABLE), making this an accent-, case- and
        // separator-insensitive substring test.
        string normalizedSource = Normalize(source);
        string normalizedFilter = Normalize(filter);

        // A filter such as "-" or "/" normalizes to empty and is treated as unset.
        if (string.IsNullOrWhiteSpace(normalizedFilter))
        {
            return true;
        }

        return normalizedSource.Equals(normalizedFilter, StringComparison.OrdinalIgnoreCase) ||
               normalizedSource.Contains(normalizedFilter, StringComparison.OrdinalIgnoreCase);
    }
}
