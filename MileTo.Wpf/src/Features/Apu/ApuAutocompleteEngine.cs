/*
 * Builds up to 50 ranked autocomplete suggestions for a typed query from the project's materials.
 * A normalized index of session.Materiales is built on the first search that finds materials and
 * is reused afterwards. The matching itself runs on a thread-pool task. A direct pass adds priced
 * rows whose description or code contains the raw query, tagged "PARTIDA". When that yields fewer
 * than 50, a token pass adds rows matching any normalized token, tagged "BÚSQUEDA", skipping codes
 * already present. The combined list is then ranked and trimmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MileTo.Wpf.Features.Apu;

public sealed class ApuAutocompleteEngine
{
    private readonly BudgetProjectSession session;
    private readonly IMaterialSearchService materialSearch;
    private readonly IPriceBankStore? priceBankStore;

    /// <summary>
    /// Each entry pairs a material row with its normalized description, code and provider. It is
    /// filled once, when a search finds it empty and the session has materials, and is reused as is
    /// afterwards.
    /// </summary>
    private List<(MaterialRow Row, string NormDesc, string NormCod, string NormProv)> materialIndex = new();

    public ApuAutocompleteEngine(BudgetProjectSession session, IMaterialSearchService materialSearch, IPriceBankStore? priceBankStore = null)
    {
        this.session = session ?? throw new ArgumentNullException(nameof(session));
        this.materialSearch = materialSearch ?? throw new ArgumentNullException(nameof(materialSearch));
        this.priceBankStore = priceBankStore;
    }

    public async Task<IReadOnlyList<ApuAutocompleteSuggestionVm>> SearchAsync(
        string rawQuery,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(rawQuery) || rawQuery.Trim().Length < 2)
            return Array.Empty<ApuAutocompleteSuggestionVm>();

        var query   = rawQuery.Trim();
        // A non-positive session UF rate falls back to the default; the rate converts MatUf to CLP
        // for rows without their own CLP price.
        var valorUf = session.ValorUfClp > 0 ? session.ValorUfClp : PriceConversion.DefaultValorUfClp;
        // The UF column is hidden only when the budget currency is "CLP", compared
        // case-insensitively.
        var muestraUf = !string.Equals(session.ProjectInfo.MonedaPresupuesto, "CLP", StringComparison.OrdinalIgnoreCase);

        if (materialIndex.Count == 0 && session.Materiales.Count > 0)
            materialIndex = materialSearch.BuildIndex(session.Materiales);

        // The token stops the task only if it is cancelled before the task starts; the lambda
        // never checks it, so a started scan runs to completion.
        return await Task.Run<IReadOnlyList<ApuAutocompleteSuggestionVm>>(() =>
        {
            var normQuery = materialSearch.Normalize(query);
            var tokens = normQuery.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                  .Where(t => t.Length > 0).ToArray();

            var sugerencias = new List<ApuAutocompleteSuggestionVm>();

            // Búsqueda directa en materiales del presupuesto
            foreach (var entry in materialIndex)
            {
                var t = entry.Row;
                // The direct pass skips rows with no UF price, but the token pass below does not
                // apply this filter.
                if (t.MatUf <= 0) continue;
                // Compares the trimmed raw query against the unnormalized description and code,
                // ignoring case.
                if (!t.Descripcion.Contains(query, StringComparison.OrdinalIgnoreCase) &&
                    !t.Codigo.Contains(query, StringComparison.OrdinalIgnoreCase))
                    continue;

                sugerencias.Add(new ApuAutocompleteSuggestionVm(
                    t.Codigo, t.Descripcion, t.Unidad,
                    matClp: t.MatClp > 0 ? t.MatClp : t.MatUf * valorUf,
                    matUf:  t.MatUf,
                    proveedor: t.Proveedor ?? "",
                    matchReason: t.Categoria ?? "Partida",
                    sourceBadge: "PARTIDA",
                    muestraUf: muestraUf));
            }

            // Fallback local: Palabra-suelta si hay pocos resultados
            if (sugerencias.Count < 50 && materialIndex.Count > 0)
            {
                // The token pass takes at most 50 rows, so up to 99 suggestions can exist before
                // the final Take trims them.
                if (tokens.Length > 0)
                {
                    var fallback = materialIndex
                        .Where(entry => tokens.Any(t => entry.NormCod.Contains(t, StringComparison.OrdinalIgnoreCase) || entry.NormDesc.Contains(t, StringComparison.OrdinalIgnoreCase)))
                        .Select(entry => entry.Row)
                        .Where(t => !sugerencias.Any(s => s.Codigo == t.Codigo))
                        .Take(50)
                        .Select(t =>
                        {
                            return new ApuAutocompleteSuggestionVm(
                                t.Codigo, t.Descripcion, t.Unidad,
                                matClp: t.MatClp > 0 ? t.MatClp : t.MatUf * valorUf,
                                matUf:   t.MatUf,
                                proveedor: t.Proveedor ?? "",
                                matchReason: t.Categoria ?? "Partida",
                                sourceBadge: "BÚSQUEDA",
                                muestraUf: muestraUf);
                        });
                    sugerencias.AddRange(fallback);
                }
            }

            // Ordenar priorizando: exacto código → inicio descripción → inicio código → todos tokens → contiene todo
            return sugerencias
                .OrderBy(s =>
                {
                    // OrderBy evaluates this key once per suggestion, so each description and code
                    // is normalized once during sorting.
                    var nd = materialSearch.Normalize(s.Descripcion);
                    var nc = materialSearch.Normalize(s.Codigo);
                    if (nc.Equals(normQuery, StringComparison.OrdinalIgnoreCase))            return 0;
                    if (nd.StartsWith(normQuery, StringComparison.OrdinalIgnoreCase))        return 1;
                    if (nc.StartsWith(normQuery, StringComparison.OrdinalIgnoreCase))        return 2;
                    if (tokens.Length > 0 && tokens.All(t => nd.Contains(t, StringComparison.OrdinalIgnoreCase))) return 3;
                    if (nd.Contains(normQuery, StringComparison.OrdinalIgnoreCase))          return 4;
                    return 5;
                })
                .ThenBy(s => s.Descripcion.Length)
                .Take(50)
                .ToArray();
        }, ct);
    }
}
