/*
 * Runs the code autocomplete popup for the Cubicacion grid and writes results, status text and a
 * quick-add draft onto the parent view model. A search matches the query against the project's
 * materials through an index built lazily from the session, adds price bank entries when project
 * matches are few, then ranks them. Each new search cancels the one before it through the shared
 * CancellationTokenSource, so only the latest one updates the parent. lastRequestedQuery lets
 * RefreshNow rerun the newest text synchronously when the popup still shows an older query.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MileTo.Wpf.Infrastructure;
using System.Collections.ObjectModel;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Autocompletado y validacion de codigos de materiales. Mantiene el indice
/// materialIndex y la busqueda del popup en un servicio dedicado.
/// </summary>
internal sealed partial class CubicacionAutocompleteService
{
    private readonly CubicacionViewModel parent;
    private readonly BudgetProjectSession session;
    private readonly IMaterialSearchService materialSearch;
    private readonly IPriceBankStore priceBankStore;

    /// <summary>
    /// Replaced on every search, so CancelPendingSearch and HideAutocomplete only cancel the latest
    /// search.
    /// </summary>
    private CancellationTokenSource? autocompleteCts;
    /// <summary>
    /// Set before the empty and short-query exits, so it holds the raw text of every request, not
    /// only the ones that actually searched.
    /// </summary>
    private string? lastRequestedQuery;
    /// <summary>
    /// An empty list means the index is not built; the next search of two or more characters
    /// rebuilds it if the session has materials.
    /// </summary>
    private List<(MaterialRow Material, string Normalized, string NormalizedCode, string NormalizedDesc)> materialIndex = new();

    public CubicacionAutocompleteService(CubicacionViewModel parent, BudgetProjectSession session, IMaterialSearchService materialSearch, IPriceBankStore priceBankStore)
    {
        this.parent = parent;
        this.session = session;
        this.materialSearch = materialSearch;
        this.priceBankStore = priceBankStore;
    }

    // Cancela una busqueda de autocompletado pendiente (antes de aplicar/salir).
    public void CancelPendingSearch()
        => autocompleteCts?.Cancel();

    // Descarta el indice de validacion de codigos (se reconstruye al siguiente uso).
    public void InvalidateMaterialIndex()
        => materialIndex.Clear();

    public async Task SearchMaterialsAsync(string query, bool inline = false)
    {
        lastRequestedQuery = query;
        // An earlier search still awaiting its Task.Run now sees its token cancelled and skips
        // writing to the parent.
        autocompleteCts?.Cancel();
        autocompleteCts?.Dispose();
        autocompleteCts = new CancellationTokenSource();
        var ct = autocompleteCts.Token;

        if (string.IsNullOrWhiteSpace(query))
        {
            parent.AutocompleteQueryText = "";
            parent.AutocompleteVisible = false;
            parent.AutocompleteStatusText = "";
            parent.AutocompleteResults = new ObservableCollection<AutocompleteSuggestionVm>();
            return;
        }

        var trimmedQuery = query.Trim();
        // For example, " a " trims to "a", which has length 1, so the popup hides and the
        // two-character hint is shown.
        if (trimmedQuery.Length < 2)
        {
            parent.AutocompleteQueryText = trimmedQuery;
            parent.AutocompleteVisible = false;
            parent.AutocompleteStatusText = "Escriba al menos 2 caracteres para buscar";
            parent.AutocompleteResults = new ObservableCollection<AutocompleteSuggestionVm>();
            return;
        }

        if (materialIndex.Count == 0 && session.Materiales.Count > 0)
            materialIndex = materialSearch.BuildIndex(session.Materiales);
        try
        {
            // Codes already used in Cubicacion rows, compared case-insensitively; they rank second
            // and get the "En proyecto" reason.
            var usedCodes = new HashSet<string>(
                session.Cubicacion
                    .Select(c => c.Codigo)
                    .Where(c => !string.IsNullOrWhiteSpace(c)),
                StringComparer.OrdinalIgnoreCase);

            // The untrimmed query is passed on; matching relies on the search service's
            // normalization, while exact-code checks below use the trimmed text.
            // Inline, the search runs on the calling thread and completes before returning.
            var materialResults = inline ? BuildMaterialMatchesAsync(query) : await Task.Run(() => BuildMaterialMatchesAsync(query), ct);
            // Copied into a mutable list so price bank entries can be appended.
            var results = new List<MaterialRow>(materialResults);
            var exact = results.Any(m => string.Equals(m.Codigo, trimmedQuery, StringComparison.OrdinalIgnoreCase));

            var bankFailed = false;
            // The bank is only queried when no project code equals the trimmed query and fewer
            // than 20 project matches were found. Entries are then added until the list holds 25,
            // skipping codes CodeHelper.Match finds already present; with 18 matches, at most 7
            // new bank entries are added.
            if (!ct.IsCancellationRequested && !exact && results.Count < 20)
            {
                try
                {
                    var bankMatches = inline ? priceBankStore.Search(query) : await Task.Run(() => priceBankStore.Search(query), ct);
                    foreach (var entry in bankMatches)
                    {
                        if (results.Count >= 25)
                            break;
                        if (results.Any(m => CodeHelper.Match(m.Codigo, entry.Codigo)))
                            continue;
                        results.Add(CubicacionViewModel.FromBankEntry(entry));
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch
                {
                    bankFailed = true;
                }
            }

            var projectCodes = new HashSet<string>(
                session.Materiales.Select(m => m.Codigo),
                StringComparer.OrdinalIgnoreCase);
            var normQ = materialSearch.Normalize(query);

            // Rank 0 is a code equal to the query after normalization, 1 a code used in Cubicacion
            // rows, 2 a code in the project catalog, 3 anything else such as bank entries. Ties
            // sort by code, and only the first 15 are kept.
            var ranked = results
                .OrderBy(m =>
                {
                    var mCodeNorm = materialSearch.Normalize(m.Codigo);
                    if (string.Equals(mCodeNorm, normQ, StringComparison.OrdinalIgnoreCase))
                        return 0;
                    if (usedCodes.Contains(m.Codigo))
                        return 1;
                    if (projectCodes.Contains(m.Codigo))
                        return 2;
                    return 3;
                })
                .ThenBy(m => m.Codigo, StringComparer.OrdinalIgnoreCase)
                .Take(15)
                .ToList();

            // A search that has been cancelled or superseded leaves the parent's popup state
            // untouched.
            if (!ct.IsCancellationRequested)
            {
                var trimmed = query.Trim();
                parent.AutocompleteQueryText = trimmed;
                var exactMatch = ranked.Any(m => string.Equals(m.Codigo, trimmed, StringComparison.OrdinalIgnoreCase));
                parent.AutocompleteResults = new ObservableCollection<AutocompleteSuggestionVm>(
                    ranked.Select(m => new AutocompleteSuggestionVm(m, GetMatchReason(trimmed, m, usedCodes))));
                // The create option is offered whenever no listed code equals the trimmed text, so
                // the popup stays visible even with zero results.
                var showCreate = !exactMatch && trimmed.Length >= 2;
                parent.AutocompleteVisible = ranked.Count > 0 || showCreate;
                var quickHit = ranked.Count == 1 &&
                               string.Equals(ranked[0].Codigo, trimmed, StringComparison.OrdinalIgnoreCase);
                // A bank failure takes priority over every other status. Otherwise a single exact
                // result, the suggestion count or the create hint is chosen.
                parent.AutocompleteStatusText = bankFailed
                    ? "No se pudo consultar el banco de precios."
                    : ranked.Count > 0
                        ? quickHit
                            ? "Coincidencia exacta · Enter aplica · Tab confirma y sigue"
                            : $"{ranked.Count:N0} sugerencia(s) · Enter aplica · Tab confirma y sigue"
                        : showCreate
                            ? "Sin coincidencias. Puedes crear un material nuevo con este código."
                            : "Sin coincidencias.";
                // Failures and empty results go to the shell activity line. When results exist,
                // that line is cleared only if it still holds one of these two messages, so other
                // activity text is kept.
                if (bankFailed || ranked.Count == 0)
                    ShellActivity.Report(parent.AutocompleteStatusText);
                else if (ShellActivity.Text.StartsWith("Sin coincidencias", StringComparison.Ordinal) ||
                         ShellActivity.Text.StartsWith("No se pudo consultar", StringComparison.Ordinal))
                    ShellActivity.Report("");
                parent.QuickAddCodigoDraft = showCreate ? trimmed : null;
                parent.NotifyAutocompleteFirstItemChanged();
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Materiales del catalogo del proyecto que coinciden con la consulta, buscados sobre el indice
    /// materialIndex (a lo mas 50).
    /// </summary>
    private List<MaterialRow> BuildMaterialMatchesAsync(string query)
        => materialSearch.FindMatches(query, session.Materiales, materialIndex);

    /// <summary>
    /// Si la lista muestra resultados de una consulta anterior a la ultima escrita, la busqueda se
    /// repite ahora, en linea, para que Enter o Tab acepten lo que esta escrito. Devuelve true
    /// cuando la lista se actualizo.
    /// </summary>
    public bool RefreshNow()
    {
        var query = lastRequestedQuery;
        // Nothing is done when the last query is too short to search, or when the popup already
        // shows results for its trimmed text.
        if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 2
            || string.Equals(query.Trim(), parent.AutocompleteQueryText, StringComparison.Ordinal))
            return false;
        // With inline set, neither Task.Run is used and the method has no await on a pending task,
        // so the parent is updated before this call returns and the task can be discarded.
        _ = SearchMaterialsAsync(query, inline: true);
        return true;
    }

    public void HideAutocomplete()
    {
        parent.AutocompleteVisible = false;
        // Cancelling stops a pending search from making the popup visible again once its results
        // arrive.
        autocompleteCts?.Cancel();
    }

    public async Task NotifyCodigoChangedAsync(CubicacionRowVm row, string query)
    {
        _ = query.Trim();
        // Validation checks the row's stored code against the parent's validation index, not the
        // query; an empty code is never flagged.
        row.HasError = !string.IsNullOrWhiteSpace(row.Codigo) && !parent.GetValidationMaterialesIndex().ContainsKey(row.Codigo);
        row.ErrorMessage = row.HasError ? $"Código '{row.Codigo}' no existe en el catálogo." : "";
        await SearchMaterialsAsync(query);
    }

    /// <summary>
    /// Checks run in a fixed order, so a material used in Cubicacion rows reports "En proyecto"
    /// even when its code starts with the query. For example, a query "ce" against an unused code
    /// "CEM-01" gives "Código", assuming normalization leaves both texts unchanged.
    /// </summary>
    private string GetMatchReason(string query, MaterialRow material, IReadOnlySet<string>? usedCodes = null)
    {
        var normalizedQuery = materialSearch.Normalize(query);
        if (string.IsNullOrWhiteSpace(normalizedQuery))
            return usedCodes?.Contains(material.Codigo) == true ? "En proyecto" : "Sugerido";

        var code = materialSearch.Normalize(material.Codigo);
        var desc = materialSearch.Normalize(material.Descripcion);
        if (code.Equals(normalizedQuery, StringComparison.OrdinalIgnoreCase))
            return "Código exacto";
        if (usedCodes?.Contains(material.Codigo) == true)
            return "En proyecto";
        if (code.StartsWith(normalizedQuery, StringComparison.OrdinalIgnoreCase))
            return "Código";
        if (desc.StartsWith(normalizedQuery, StringComparison.OrdinalIgnoreCase))
            return "Descripción";
        if (code.Contains(normalizedQuery, StringComparison.OrdinalIgnoreCase))
            return "Código parcial";
        if (desc.Contains(normalizedQuery, StringComparison.OrdinalIgnoreCase))
            return "Descripción parcial";
        return "Catálogo";
    }
}
