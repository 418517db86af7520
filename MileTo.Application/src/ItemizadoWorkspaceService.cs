
/*
 * Turns the presenter's grid rows and a budget session into display rows with completion state,
 * per-row totals and status labels, then rolls partida totals up into chapter rows and builds
 * summary metrics. Totals come either from a caller-supplied cache or from BuildTotalsByItem. In
 * the Venta perspective that method prices rows through client offer rows and frozen sale prices;
 * otherwise it sums cost origins per item. Filtering, search and grid visibility all rely on
 * IsDescendantOf, which decides chapter membership from parent ids, dotted id prefixes, normalized
 * item codes and finally row position. The delete helpers pass counting to the presenter and
 * describe a row by its index.
 */
namespace MileTo;

public sealed class ItemizadoWorkspaceService : IItemizadoWorkspaceService
{
    /// <summary>
    /// Supplies per-line completion percentages for partidas in BuildPageState.
    /// </summary>
    private readonly IPartidaCompletionService _partidaCompletion;

    /// <summary>
    /// Uses a default PartidaCompletionService when the caller injects none.
    /// </summary>
    public ItemizadoWorkspaceService()
        : this(new PartidaCompletionService())
    {
    }

    public ItemizadoWorkspaceService(IPartidaCompletionService partidaCompletion)
    {
        _partidaCompletion = partidaCompletion ?? throw new ArgumentNullException(nameof(partidaCompletion));
    }

    /// <summary>
    /// cachedTotalsByItem lets a caller skip recomputing totals. It is copied into a
    /// case-insensitive dictionary, so row-id lookups ignore case either way. Each row's
    /// SourceIndex is its position in the presenter's grid rows, and the positional fallback in
    /// IsDescendantOf depends on that.
    /// </summary>
    public ItemizadoPageState BuildPageState(ItemizadoPresenter presenter, BudgetProjectSession session, IReadOnlyDictionary<string, decimal>? cachedTotalsByItem = null, ItemizadoPerspectiveMode perspective = ItemizadoPerspectiveMode.Venta)
    {
        if (presenter == null) throw new ArgumentNullException(nameof(presenter));
        if (session == null) throw new ArgumentNullException(nameof(session));

        var gridState = presenter.BuildGridState();
        CostBreakdown? cost = null;
        var totalsByItem = cachedTotalsByItem != null
            ? new Dictionary<string, decimal>(cachedTotalsByItem, StringComparer.OrdinalIgnoreCase)
            : BuildTotalsByItem(cost = presenter.BuildCostBreakdown(), session, perspective);
        var rows = new List<ItemizadoRowPresentation>();

        for (var index = 0; index < gridState.Rows.Count; index++)
        {
            var row = gridState.Rows[index];
            // Title rows always get the Empty state; only partidas look up their own completion
            // state.
            var itemState = row.EsTitulo ? PartidaCompletionState.Empty : gridState.Completion.GetState(row.Id);
            var itemDetail = row.EsTitulo ? gridState.Completion.GetDetail(row.Id) : gridState.Completion.GetDetail(row.Id);
            // Ids missing from the totals map get 0, and a null id is looked up under the empty
            // key.
            var total = totalsByItem.TryGetValue(row.Id ?? "", out var totalUf) ? totalUf : 0m;
            var hasPrice = !row.EsTitulo && total > 0m;
            // The unit price is the total divided by the quantity, so a total of 120 with Cantidad
            // 4 gives 30. A zero quantity or a zero total yields 0 instead of a division.
            var unitPrice = !row.EsTitulo && row.Cantidad > 0m && total > 0m ? total / row.Cantidad : 0m;
            // Titles take the aggregated percentage from the grid detail, while partidas ask the
            // completion service against the session's cubicacion lines.
            var completionPct = row.EsTitulo ? itemDetail.CompletedPct : _partidaCompletion.GetLineCompletionPct(row.Id, session.Cubicacion);

            rows.Add(new ItemizadoRowPresentation
            {
                SourceIndex = index,
                Id = row.Id ?? "",
                ParentId = row.ParentId ?? "",
                Item = row.Item ?? "",
                Descripcion = row.Descripcion ?? "",
                Unidad = row.Unidad ?? "",
                Cantidad = row.Cantidad,
                EsTitulo = row.EsTitulo,
                ExcluidoCubicacion = row.ExcluidoCubicacion,
                CompletionState = itemState,
                CompletionPct = completionPct,
                UnitPriceUf = unitPrice,
                TotalUf = total,
                HasPrice = hasPrice,
                StatusLabel = BuildStatusLabel(row, itemState),
                StatusKind = BuildStatusKind(row, itemState, hasPrice)
            });
        }

        // Segunda pasada multi-padre: cada capítulo toma la suma TotalUf de sus hijos;
        // si no hay hijos inmediatos con total, suma sus descendientes por jerarquía
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (!row.EsTitulo) continue;

            // Filas posteriores hasta el próximo título
            var childrenTotal = 0m;
            // Sums only the run of partidas directly after the chapter. A nested title stops the
            // scan, so a chapter whose first row is a subchapter gets 0 here.
            for (var j = i + 1; j < rows.Count; j++)
            {
                var child = rows[j];
                if (child.EsTitulo) break; // siguiente capítulo
                childrenTotal += child.TotalUf;
            }

            // Falls back to a hierarchy check over all rows. For example, chapter id 1.0 followed
            // directly by title 1.1 sums partidas such as 1.1.1 through the stripped .0 prefix.
            if (childrenTotal == 0m)
            {
                childrenTotal = rows
                    .Where(child => !child.EsTitulo && IsDescendantOf(child, row, rows))
                    .Sum(child => child.TotalUf);
            }

            // Chapters are overwritten only after every partida row exists, and titles are
            // excluded from both sums, so one chapter's total never feeds another chapter.
            row.TotalUf = childrenTotal;
            row.HasPrice = childrenTotal > 0m;
        }

        // The summary uses the raw grid rows and the totals map, not the rolled-up chapter totals.
        var summary = BuildSummary(gridState.Completion, totalsByItem, session, gridState.Rows);
        return new ItemizadoPageState(rows, summary, gridState.Completion);
    }

    public bool MatchesFilter(ItemizadoRowPresentation row, ItemizadoFilterMode filter)
    {
        if (row.EsTitulo) return filter == ItemizadoFilterMode.Todos;

        return filter switch
        {
            ItemizadoFilterMode.Todos => true,
            ItemizadoFilterMode.Incompletos => row.CompletionState != PartidaCompletionState.Completed && !row.ExcluidoCubicacion,
            ItemizadoFilterMode.Completos => row.CompletionState == PartidaCompletionState.Completed && !row.ExcluidoCubicacion,
            ItemizadoFilterMode.SinCubicar => row.CompletionState == PartidaCompletionState.Empty && !row.ExcluidoCubicacion,
            ItemizadoFilterMode.SinPrecio => !row.ExcluidoCubicacion && row.CompletionState != PartidaCompletionState.Empty && !row.HasPrice,
            _ => true
        };
    }

    public bool MatchesSearch(ItemizadoRowPresentation row, string searchText)
    {
        // Performs a case-insensitive substring match on Item, Descripcion or Unidad; null or
        // blank text matches every row.
        var needle = (searchText ?? "").Trim();
        if (string.IsNullOrWhiteSpace(needle)) return true;
        needle = needle.ToUpperInvariant();

        return (row.Item ?? "").ToUpperInvariant().Contains(needle)
               || (row.Descripcion ?? "").ToUpperInvariant().Contains(needle)
               || (row.Unidad ?? "").ToUpperInvariant().Contains(needle);
    }

    /// <summary>
    /// Chapters show when there is no filter or search, when they match the search, or when any
    /// descendant partida passes both the filter and the search. During a search, partidas that
    /// pass the filter also show when they match the search or sit under a chapter that does.
    /// </summary>
    public bool ShouldDisplayInGrid(ItemizadoRowPresentation row, IReadOnlyList<ItemizadoRowPresentation> allRows, ItemizadoFilterMode filter, string searchText)
    {
        // ── Caso capítulo (header de sección)
        if (row.EsTitulo)
        {
            var hasSearch = !string.IsNullOrWhiteSpace(searchText?.Trim());
            if (filter == ItemizadoFilterMode.Todos && !hasSearch)
                return true;

            if (hasSearch && MatchesSearch(row, searchText!))
                return true;

            // Mostrar el header si tiene al menos una partida descendiente que coincida
            return allRows.Any(child =>
                !child.EsTitulo
                && IsDescendantOf(child, row, allRows)
                && MatchesFilter(child, filter)
                && MatchesSearch(child, searchText));
        }

        // ── Caso partida: búsqueda global (visibilidad contextual)
        if (!string.IsNullOrWhiteSpace(searchText?.Trim()) && MatchesFilter(row, filter))
        {
            // Coincide con la búsqueda -> siempre visible
            if (MatchesSearch(row, searchText!))
                return true;

            // Visibilidad contextual: mostrar si su capítulo coincide con la búsqueda
            var isChildOfMatchedChapter = allRows.Any(parent =>
                parent.EsTitulo
                && IsDescendantOf(row, parent, allRows)
                && MatchesSearch(parent, searchText!));
            if (isChildOfMatchedChapter)
                return true;

            return false;
        }

        // Without search text MatchesSearch is true, so this reduces to the filter alone. With
        // search text, a row that fails the filter ends here as hidden.
        return MatchesFilter(row, filter) && MatchesSearch(row, searchText);
    }

    /// <summary>
    /// Tries the rules in order and returns at the first hit: ParentId equal to the chapter's Id or
    /// Item, then an Id prefix, then a normalized Item prefix, then position within allRows when
    /// that list is given. A null argument gives false.
    /// </summary>
    public static bool IsDescendantOf(ItemizadoRowPresentation partida, ItemizadoRowPresentation chapter, IReadOnlyList<ItemizadoRowPresentation>? allRows = null)
    {
        if (chapter == null || partida == null) return false;
        if (!string.IsNullOrWhiteSpace(partida.ParentId))
        {
            if (string.Equals(partida.ParentId, chapter.Id, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(partida.ParentId, chapter.Item, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        if (!string.IsNullOrWhiteSpace(chapter.Id) && !string.IsNullOrWhiteSpace(partida.Id))
        {
            // Chapter id 3 matches partida 3.2, and chapter id 3.0 also matches 3.2 through the
            // base with .0 stripped below.
            if (partida.Id.StartsWith(chapter.Id + ".", StringComparison.OrdinalIgnoreCase))
                return true;

            var cChapId = chapter.Id.Trim();
            if (cChapId.EndsWith(".0", StringComparison.Ordinal))
            {
                var base0 = cChapId[..^2];
                var pPartId = partida.Id.Trim();
                if (pPartId.StartsWith(base0 + ".", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        // Fallback por Item normalizado
        var cChapIdNorm = ItemizadoHierarchyRules.NormalizeIdFromItem(chapter.Item);
        var pPartIdNorm = ItemizadoHierarchyRules.NormalizeIdFromItem(partida.Item);
        if (!string.IsNullOrWhiteSpace(cChapIdNorm) && !string.IsNullOrWhiteSpace(pPartIdNorm))
        {
            // Normalizar padre removiendo sufijo de nivel .0 si existe
            if (cChapIdNorm.EndsWith(".0", StringComparison.Ordinal))
                cChapIdNorm = cChapIdNorm[..^2];

            // A comma separator is accepted as well as a dot between the chapter code and the
            // rest.
            if (pPartIdNorm.StartsWith(cChapIdNorm + ".", StringComparison.OrdinalIgnoreCase) ||
                pPartIdNorm.StartsWith(cChapIdNorm + ",", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // Coexistencia posicional (contextual) secuencial
        if (allRows != null && chapter.SourceIndex >= 0 && partida.SourceIndex > chapter.SourceIndex)
        {
            // The chapter's range runs from the row after it up to the next title whose normalized
            // item does not extend the chapter's code, or to the end of the list. Example: a
            // chapter at index 2 with code 4, titles 4.1 at 5 and 5 at 9, gives a range ending at
            // 9, so a partida at index 7 counts. SourceIndex must index allRows for this to hold.
            var nextChapterIdx = allRows.Count;
            // When the chapter has no normalized code, the first later title ends the range.
            var segmentoPadre = !string.IsNullOrWhiteSpace(cChapIdNorm) ? cChapIdNorm : "";
            for(int i = chapter.SourceIndex + 1; i < allRows.Count; i++)
            {
                var p2 = allRows[i];
                if (p2.EsTitulo)
                {
                    var pNormB = ItemizadoHierarchyRules.NormalizeIdFromItem(p2.Item);
                    if (pNormB.EndsWith(".0", StringComparison.Ordinal))
                        pNormB = pNormB[..^2];

                    var isDescendant = !string.IsNullOrWhiteSpace(segmentoPadre) && pNormB.StartsWith(segmentoPadre + ".", StringComparison.OrdinalIgnoreCase);
                    if (!isDescendant)
                    {
                        nextChapterIdx = i;
                        break;
                    }
                }
            }
            if (partida.SourceIndex < nextChapterIdx)
                return true;
        }

        return false;
    }

    public int CountDeleteAffectedRows(ItemizadoPresenter presenter, int sourceIndex)
    {
        if (presenter == null) throw new ArgumentNullException(nameof(presenter));
        return presenter.CountAffectedRows(sourceIndex);
    }

    public string BuildDeleteDescription(BudgetProjectSession session, int sourceIndex)
    {
        // An out-of-range index returns an empty description instead of throwing; the text falls
        // back from Descripcion to Item, then to Id.
        var row = session.Itemizado.ElementAtOrDefault(sourceIndex);
        if (row == null) return "";
        var descripcion = string.IsNullOrWhiteSpace(row.Descripcion) ? (row.Item ?? row.Id ?? "") : row.Descripcion;
        return row.EsTitulo
            ? $"Título: {descripcion}"
            : $"Partida {row.Item}: {descripcion}";
    }

    private static Dictionary<string, decimal> BuildTotalsByItem(CostBreakdown cost, BudgetProjectSession session, ItemizadoPerspectiveMode perspective)
    {
        // A rate of zero or below is replaced by the default rate before any conversion.
        var ufRate = session.ValorUfClp > 0m ? session.ValorUfClp : PriceConversion.DefaultValorUfClp;
        if (perspective == ItemizadoPerspectiveMode.Venta)
        {
            // Prefers the net sale total when it is positive, otherwise the gross total.
            var totalVenta = cost.TotalVentaNetoUf > 0m ? cost.TotalVentaNetoUf : cost.TotalVentaUf;
            // Maps each Item to the Id of the first partida that carries it, case-insensitively,
            // so offer rows without an Id can still be keyed by row id.
            var itemIdByItem = (session.Itemizado ?? new List<ItemizadoRow>())
                .Where(x => !x.EsTitulo)
                .GroupBy(x => x.Item ?? "", StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            var offerRows = OfferClienteRowBuilder.Build(
                session.Itemizado,
                cost,
                totalVenta,
                session.ProjectInfo?.Nombre ?? "Proyecto");

            var totalsFromOfferRows = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            foreach (var offerRow in offerRows)
            {
                if (offerRow.EsTitulo) continue;
                var totalClp = offerRow.TotalUf;
                var totalUf = PriceConversion.ClpToUf(totalClp, ufRate);
                var key = !string.IsNullOrWhiteSpace(offerRow.Id)
                    ? offerRow.Id
                    : itemIdByItem.TryGetValue(offerRow.Item, out var mappedId) ? mappedId : offerRow.Item;
                // Duplicate keys accumulate, so two offer rows for one id worth 10 and 5 give 15.
                if (!totalsFromOfferRows.TryAdd(key, totalUf))
                    totalsFromOfferRows[key] += totalUf;
            }

            // Filas itemizadas conservan venta comercial congelada (CLP).
            foreach (var row in (session.Itemizado ?? new List<ItemizadoRow>())
                         .Where(x => !x.EsTitulo && x.PrecioVentaCongeladoClp is > 0m))
            {
                // A frozen sale price replaces any offer-derived total for that id rather than
                // adding to it.
                totalsFromOfferRows[row.Id] = PriceConversion.ClpToUf(row.PrecioVentaCongeladoClp!.Value, ufRate);
            }

            return totalsFromOfferRows;
        }

        // Outside Venta, cost origins are grouped by ItemId, a null ItemId becomes the empty key,
        // and each group's sum is converted with the same rate.
        return (cost.Origenes ?? new List<CostOriginBreakdown>())
            .GroupBy(x => x.ItemId ?? "", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => PriceConversion.ClpToUf(g.Sum(x => x.TotalUf), ufRate), StringComparer.OrdinalIgnoreCase);
    }

    private static ItemizadoSummaryMetrics BuildSummary(PartidaCompletionSummary completion, IReadOnlyDictionary<string, decimal> totalsByItem, BudgetProjectSession session, IReadOnlyList<ItemizadoRow> rows)
    {
        // Counts partidas that are included in cubicacion, have some completion and lack a
        // positive total, matching the SinPrecio filter.
        var withoutPrice = rows.Count(x => !x.EsTitulo && !x.ExcluidoCubicacion && completion.GetState(x.Id) != PartidaCompletionState.Empty && (!totalsByItem.TryGetValue(x.Id ?? "", out var total) || total <= 0m));
        var cubicacionUf = session.Cubicacion.Sum(x => x.UfTotal);
        return new ItemizadoSummaryMetrics(
            completion.TotalPartidas,
            completion.CompletedPartidas,
            completion.IncompletePartidas,
            completion.EmptyPartidas,
            withoutPrice,
            completion.CompletedPct,
            cubicacionUf);
    }

    /// <summary>
    /// Exclusion takes priority over completion state, and a non-blank reason is appended,
    /// shortened to 28 characters.
    /// </summary>
    private static string BuildStatusLabel(ItemizadoRow row, PartidaCompletionState state)
    {
        if (row.EsTitulo) return "Capítulo";
        if (row.ExcluidoCubicacion)
        {
            var motivo = (row.MotivoNoCubicar ?? "").Trim();
            return string.IsNullOrEmpty(motivo)
                ? "Excluida"
                : $"Excluida · {TruncateMotivo(motivo, 28)}";
        }

        return state switch
        {
            PartidaCompletionState.Incomplete => "Incompleto",
            PartidaCompletionState.Completed => "Completo",
            _ => "Sin cubicar"
        };
    }

    private static string TruncateMotivo(string motivo, int maxChars)
    {
        if (motivo.Length <= maxChars) return motivo;
        // Keeps maxChars minus one characters, trims trailing spaces and appends an ellipsis, so a
        // 40-character reason with a limit of 28 becomes 27 characters plus the ellipsis.
        return motivo[..(maxChars - 1)].TrimEnd() + "…";
    }

    private static string BuildStatusKind(ItemizadoRow row, PartidaCompletionState state, bool hasPrice)
    {
        if (row.EsTitulo) return "neutral";
        if (row.ExcluidoCubicacion) return "neutral";
        // The missing-price check runs before the state mapping, so a complete partida without a
        // price is still bad.
        if (state != PartidaCompletionState.Empty && !hasPrice) return "bad";
        return state switch
        {
            PartidaCompletionState.Incomplete => "warn",
            PartidaCompletionState.Completed => "ok",
            _ => "info"
        };
    }
}
