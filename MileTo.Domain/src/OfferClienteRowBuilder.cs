namespace MileTo;

/// <summary>
/// Builds the client offer rows (title + item rows) from budget data and a
/// <see cref="CostBreakdown"/>. Each source item keeps its number, narrative, unit and
/// quantity, while the amount that reaches it from the cost origins is aggregated into
/// a single line per budget item.
/// </summary>
public static class OfferClienteRowBuilder
{
    /// <summary>
    /// Builds the client offer rows. Each budget item is emitted exactly once (title lines
    /// pass through): its UF is its share of the total target, weighted by the venta of the
    /// cost origins that carry its item id. When no item has positive weight, the target is
    /// spread evenly over the costeable items.
    /// </summary>
    /// <param name="itemizado">Real client budget lines (section titles + costeable items), presentation order.</param>
    /// <param name="cost">Cost breakdown for the SAME entrega (filtered to the presentation bucket by the caller).</param>
    /// <param name="ventaNetaUf">Total saleable UF this document distributes as net offer.</param>
    /// <param name="fallbackProjectTitle">Title used when there are no budget lines at all.</param>
    public static List<OfferClienteRow> Build(
        IEnumerable<ItemizadoRow> itemizado,
        CostBreakdown cost,
        decimal ventaNetaUf,
        string fallbackProjectTitle = "Proyecto")
    {
        // A null breakdown acts as an empty one, so every share comes from the even split and no
        // cost origin contributes weight.
        cost ??= new CostBreakdown();
        var items = itemizado?.ToList() ?? new List<ItemizadoRow>();

        // 1) Total target: the offer distributes ventaNetaUf across the client rows.
        var totalTarget = ventaNetaUf > 0m
            ? ventaNetaUf
            : (cost.TotalVentaNetoUf > 0m ? cost.TotalVentaNetoUf : cost.TotalVentaUf);
        // A negative target from either source is clamped to zero, which makes every item row
        // zero.
        totalTarget = Math.Max(0m, totalTarget);

        var origins = cost.Origenes ?? new List<CostOriginBreakdown>();

        // 2) Sum venta (and UF) per budget item, keyed by ItemId.
        var ventaByItem = origins
            .Where(o => !string.IsNullOrWhiteSpace(o.ItemId))
            .GroupBy(o => o.ItemId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.VentaClp), StringComparer.OrdinalIgnoreCase);
        // Grouping ignores case, so "A1" and "a1" add into one weight; items are later looked up
        // by their own Id with the same rule.
        var ufByItem = origins
            .Where(o => !string.IsNullOrWhiteSpace(o.ItemId))
            .GroupBy(o => o.ItemId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.TotalUf), StringComparer.OrdinalIgnoreCase);

        // Items without a positive venta fall back to their UF total.
        foreach (var (itemId, fallbackUf) in ufByItem)
        {
            // A positive venta always wins; the UF total only replaces a missing, zero or negative
            // venta, and a non-positive UF leaves the entry unchanged.
            if (ventaByItem.TryGetValue(itemId, out var v) && v > 0m) continue;
            if (fallbackUf <= 0m) continue;
            ventaByItem[itemId] = fallbackUf;
        }

        var costeables = items.Where(x => !x.EsTitulo).ToList();

        // Weight of a budget item. With no positive cost data at all, spread evenly so the
        // sum of rows still equals the total target.
        var baseTotal = costeables.Sum(x => x.Id != null && ventaByItem.TryGetValue(x.Id, out var v) ? v : 0m);

        // Shares sum to 1 over the costeable items whenever baseTotal is positive or there is at
        // least one costeable item. Example: weights 30 and 10 give 0.75 and 0.25 of the target.
        decimal ShareOf(ItemizadoRow it)
        {
            if (baseTotal > 0m)
                return it.Id != null && ventaByItem.TryGetValue(it.Id, out var v) ? v / baseTotal : 0m;
            return costeables.Count > 0 ? 1m / costeables.Count : 0m;
        }

        // 3) Build the client rows in presentation order. Exactly one row per budget item:
        //    narrative/unit/cantidad preserved from the source row.
        var rows = new List<OfferClienteRow>();
        OfferClienteRow? lastPositive = null;
        decimal allocated = 0m;
        foreach (var it in items)
        {
            if (it.EsTitulo)
            {
                rows.Add(new OfferClienteRow
                {
                    Id = it.Id ?? "",
                    Item = it.Item,
                    Descripcion = it.Descripcion,
                    Unidad = it.Unidad,
                    Cantidad = it.Cantidad,
                    EsTitulo = true
                });
                continue;
            }

            // Each row is rounded on its own, so the sum can drift from the rounded target; the
            // drift is settled after the loop.
            var itemUf = Money.Round(totalTarget * ShareOf(it));
            allocated += itemUf;

            var r = new OfferClienteRow
            {
                Id = it.Id ?? "",
                Item = it.Item,
                Descripcion = it.Descripcion,
                Unidad = it.Unidad,
                Cantidad = it.Cantidad,
                TotalUf = itemUf,
                // The item note, or the reason it was not quantified when there is no note.
                Observaciones = string.IsNullOrWhiteSpace(it.Observaciones)
                    ? (it.MotivoNoCubicar ?? "")
                    : it.Observaciones
            };
            rows.Add(r);
            // Only a row with a positive amount may take the residue, so zero-weight items stay at
            // zero.
            if (itemUf > 0m) lastPositive = r;
        }

        // Absorb rounding residue into the last positive item so the client rows sum exactly to
        // the total target.
        if (lastPositive != null)
        {
            // Example: target 100 split in thirds rounds to 33.33 each, allocated 99.99, residue
            // 0.01 goes to the last positive row. The clamp at zero could break the exact sum if a
            // negative residue exceeded that row's amount.
            var residue = Money.Round(totalTarget) - allocated;
            lastPositive.TotalUf = Math.Max(0m, lastPositive.TotalUf + residue);
        }

        // This is true with no budget lines or only titles; a single global line then carries the
        // whole target so the document is not left without an amount.
        var noCostables = rows.Count == 0
                          || rows.All(r => r.EsTitulo);
        if (noCostables && totalTarget > 0m)
        {
            rows.Add(new OfferClienteRow
            {
                Id = "",
                Item = "1",
                Descripcion = fallbackProjectTitle,
                Unidad = "GL",
                Cantidad = 1m,
                TotalUf = Money.Round(totalTarget)
            });
        }

        return rows;
    }
}
