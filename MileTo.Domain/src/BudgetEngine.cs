/*
 * Turns cubicación rows, APUs, itemizado partidas, commercial rules and change orders into a list
 * of cost origins plus aggregate totals, then passes the result to BudgetTotalsCalculator.Build.
 * The full path runs CalculateDirectCostsDetailed, which uses settings.ApuMode to choose per item
 * whether cubicación rows, APUs or both supply the cost. It then appends commercial rule origins,
 * global percentages, approved change orders and frozen sale prices in that order. Every cost line
 * goes through AddOrigin, which keeps the running totals of the shared DirectCostResult in step
 * with its Origenes list. CalculateIncremental reuses origins from a previous breakdown for items
 * not marked dirty and rebuilds only the dirty ones, and it clears the dirty set at the end of
 * either path.
 */
namespace MileTo;

/// <summary>
/// Calcula el presupuesto/costo directo desde una cubicación (partidas con costos UF o CLP).
/// Soporta dirty items: permite marcar items modificados para evitar reprocesar todo el proyecto.
/// </summary>
public sealed class BudgetEngine
{
    /// <summary>
    /// Conjunto de items marcados como sucios (modificados). Dirty items gestionados con HashSet.
    /// </summary>
    private readonly HashSet<string> dirtyItems = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a copied array, so callers cannot change the set, and items marked later do not
    /// appear in a snapshot already taken.
    /// </summary>
    public IReadOnlyCollection<string> DirtyItems => dirtyItems.ToArray();

    /// <summary>
    /// Null or blank ids are ignored and ids are trimmed; the set ignores case, so " a1 " and "A1"
    /// count as one dirty item.
    /// </summary>
    public void MarkDirtyItem(string? itemId)
    {
        if (!string.IsNullOrWhiteSpace(itemId)) dirtyItems.Add(itemId.Trim());
    }

    public void MarkDirtyItems(IEnumerable<string?>? itemIds)
    {
        // A null sequence marks nothing, and each id is trimmed and filtered by MarkDirtyItem.
        foreach (var itemId in itemIds ?? Enumerable.Empty<string?>()) MarkDirtyItem(itemId);
    }

    /// <summary>
    /// CalculateIncremental calls this on both of its paths, so a mark lasts for only one
    /// incremental calculation.
    /// </summary>
    public void ClearDirtyItems() => dirtyItems.Clear();

    public CostBreakdown Calculate(
        IEnumerable<CubicacionRow> cubicacion,
        BudgetSettings? settings = null,
        IEnumerable<ApuRow>? apus = null,
        IEnumerable<ItemizadoRow>? itemizado = null,
        IEnumerable<ChangeOrderRow>? changeOrders = null)
    {
        // A null settings falls back to a fresh BudgetSettings with its own defaults.
        settings ??= new BudgetSettings();
        // A null cubicación is treated as empty, so the result can still hold manual amounts, APUs
        // and change orders.
        var direct = CalculateDirectCostsDetailed(cubicacion ?? Enumerable.Empty<CubicacionRow>(), settings, apus, itemizado, changeOrders);
        return BuildCostBreakdown(direct, settings);
    }

    /// <summary>
    /// Calcula solo los cambios incrementales basados en dirty items.
    /// Los orígenes de items no modificados se conservan desde el cálculo anterior.
    /// Si no hay dirty items (o no hay cálculo anterior), recalcula todo.
    /// </summary>
    public CostBreakdown CalculateIncremental(
        IEnumerable<CubicacionRow> cubicacion,
        BudgetSettings settings,
        IEnumerable<ApuRow> apus,
        IEnumerable<ItemizadoRow> itemizado,
        IEnumerable<ChangeOrderRow> changeOrders,
        CostBreakdown previous,
        IEnumerable<string>? dirtyItemIds = null)
    {
        settings ??= new BudgetSettings();

        // An explicit id list replaces the engine's own marks for this call instead of adding to
        // them; ids are trimmed, blanks are dropped and matching ignores case.
        var dirty = (dirtyItemIds ?? dirtyItems)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Si no hay dirty items o es modo recálculo completo, usar full.
        if (previous is null || dirty.Count == 0 || settings.ApuMode == BudgetApuMode.Manual ||
            settings.CommercialPartidaRules?.Any(x => x != null && !x.UseProjectModel) == true)
        {
            // The full path runs when there is nothing to reuse (previous is null), nothing
            // changed, the mode is Manual (one origin built from settings), or any commercial rule
            // opts out of the project model, because the incremental path never calls
            // AddCommercialRule.
            var fullResult = Calculate(cubicacion, settings, apus, itemizado, changeOrders);
            ClearDirtyItems();
            return fullResult;
        }

        // ⚡ Incremental mode - recalcular solo items dirty
        var cubList = (cubicacion ?? Enumerable.Empty<CubicacionRow>()).ToList();
        // Null APUs are removed up front so the later loops can read their members directly.
        var apuList = (apus ?? Enumerable.Empty<ApuRow>()).Where(x => x != null).ToList();
        var itemList = (itemizado ?? Enumerable.Empty<ItemizadoRow>()).ToList();
        var itemizadoByPartidaId = itemList
            .Where(x => x.PartidaId != Guid.Empty)
            .GroupBy(x => x.PartidaId)
            .ToDictionary(x => x.Key, x => x.First());
        var commercialRulesByItemId = (settings.AllowPartidaCommercialOverrides ? settings.CommercialPartidaRules ?? [] : [])
            .Where(x => x != null && !x.UseProjectModel && x.PartidaId != Guid.Empty && itemizadoByPartidaId.ContainsKey(x.PartidaId))
            .GroupBy(x => itemizadoByPartidaId[x.PartidaId].Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.Last(), StringComparer.OrdinalIgnoreCase);

        // Agrupar datos por item
        var cubByItem = cubList
            .Where(x => !string.IsNullOrWhiteSpace(x.ItemId))
            .GroupBy(x => x.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Drives the per-item choices below. In ApuManda mode a non-dirty row is skipped when its
        // item has any APU, and a dirty item switches between APU and cubicación depending on
        // whether its list is empty.
        var apuByItem = apuList
            .Where(x => !string.IsNullOrWhiteSpace(x.ItemId))
            .GroupBy(x => x.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Same indexes the full path builds, so item quantities and areas resolve identically on
        // both paths.
        var itemById = BuildItemizadoIndex(itemList);
        var areaByItem = BuildAreaIndex(cubList);

        // Preservar orígenes de items NO dirty desde previous
        var result = new DirectCostResult();
        // Preserved origins are cloned instead of shared. ApplyFrozenSales later overwrites
        // VentaClp on result.Origenes, and a shared object would also change the previous
        // breakdown.
        foreach (var origin in previous.Origenes ?? new())
        {
            // Global charges are dropped because AddGlobalPercentages re-adds them from the new
            // totals at the end; keeping them would count them twice.
            if (origin.IsGlobalAutoCharge) continue; // Recalcular siempre
            // Origins with a blank ItemId, such as approved change orders, carry over unchanged. A
            // dirty item that no longer has rows or APUs loses its old origins here and gets no
            // new ones.
            if (string.IsNullOrWhiteSpace(origin.ItemId) || !dirty.Contains(origin.ItemId))
            {
                // Item no dirty: preservar su costo anterior
                var preserved = CloneOrigin(origin);
                AddOrigin(result, preserved);
            }
        }

        // Non-dirty rows feed only the Materiales panel. Their cost origins were carried over
        // above, but Materiales starts empty in the new result, so it must be rebuilt from every
        // row.
        foreach (var row in cubList.Where(x => string.IsNullOrWhiteSpace(x.ItemId) || !dirty.Contains(x.ItemId)))
        {
            if (string.IsNullOrWhiteSpace(row.Codigo) && string.IsNullOrWhiteSpace(row.Descripcion)) continue;
            // Matches the full path: in ApuManda mode an item with an APU lists its materials from
            // the APU, not from its rows.
            if (settings.ApuMode == BudgetApuMode.ApuManda &&
                !string.IsNullOrWhiteSpace(row.ItemId) && apuByItem.ContainsKey(row.ItemId)) continue;
            AddMaterialTotalFromCubicacionRow(result, row, settings);
        }

        // Lists materials for non-dirty APU-costed items using the full path's winner rule. In
        // ApuManda the APU always wins; in the cubicación modes it wins only when the item has no
        // valued row, which is also when AddApuRow would run with fullApu true and list materials.
        foreach (var apu in apuList.Where(a => !string.IsNullOrWhiteSpace(a.ItemId) && !dirty.Contains(a.ItemId)))
        {
            var hasValuedCub = cubByItem.TryGetValue(apu.ItemId, out var cubRows) &&
                               cubRows.Any(HasValuedCubicacionRow);
            var apuWins = settings.ApuMode == BudgetApuMode.ApuManda ||
                          ((settings.ApuMode == BudgetApuMode.CubicacionManda ||
                            settings.ApuMode == BudgetApuMode.CubicacionMasApuComplementarios) && !hasValuedCub);
            if (!apuWins) continue;
            if (apu.CostoMaterialUf <= 0m) continue;
            // Receives result, so a partida with quantity 0 records its CantidadCero inconsistency
            // here as well.
            var itemQty = GetItemQuantity(itemById, apu.ItemId, result);
            if (itemQty <= 0m) continue;
            foreach (var rec in apu.Recursos.Where(x => x.Tipo == ApuTipoRecurso.Material))
            {
                // Resource values scale by the partida quantity: item quantity 5 with Rendimiento
                // 3 and CostoUnitUf 0.2 lists quantity 15 and 1.0 UF.
                var recRendimiento = rec.Rendimiento * itemQty;
                var recCosto = rec.CostoUnitUf * itemQty;
                if (recCosto <= 0m) continue;
                AddMaterialTotal(result, rec.CodigoMaterial, rec.Descripcion, rec.Unidad,
                    recRendimiento, recCosto);
            }
        }

        // Procesar items dirty: recalcular según reglas de modo
        var dirtyList = (cubList
            .Where(x => !string.IsNullOrWhiteSpace(x.ItemId) && dirty.Contains(x.ItemId))
            .Select(x => x.ItemId))
            .Concat(dirty)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Every dirty id is processed once, even ids with no rows or APUs left; those add nothing.
        foreach (var itemId in dirtyList)
        {
            cubByItem.TryGetValue(itemId, out var itemCubs);
            itemCubs ??= [];
            apuByItem.TryGetValue(itemId, out var itemApus);
            itemApus ??= [];
            // Uses the same test as the full path's itemsWithValuedCubicacion set, restricted to
            // this item's rows.
            var hasValued = itemCubs.Any(HasValuedCubicacionRow);

            // Mirrors the full path's mode rules for one item. There is no Manual case because
            // that mode always takes the full path above.
            switch (settings.ApuMode)
            {
                case BudgetApuMode.CubicacionManda:
                    foreach (var cub in itemCubs)
                    {
                        if (string.IsNullOrWhiteSpace(cub.Codigo) && string.IsNullOrWhiteSpace(cub.Descripcion)) continue;
                        AddCubicacionRow(result, cub, settings);
                    }
                    // In CubicacionManda the APU fills in only when none of the item's rows has a
                    // quantity and a price.
                    if (!hasValued)
                    {
                        foreach (var apu in itemApus)
                        {
                            // A partida quantity of 0 makes AddApuRow log an inconsistency and add
                            // nothing; an item missing from itemizado uses quantity 1.
                            var qty = GetItemQuantity(itemById, itemId, result);
                            AddApuRow(result, apu, qty, fullApu: true, InferArea(areaByItem, itemId), settings);
                        }
                    }
                    break;

                case BudgetApuMode.ApuManda:
                    // In ApuManda any APU for the item overrides all of its cubicación rows; the
                    // rows are used only when the item has no APU.
                    if (itemApus.Count > 0)
                    {
                        foreach (var apu in itemApus)
                        {
                            var qty = GetItemQuantity(itemById, itemId, result);
                            AddApuRow(result, apu, qty, fullApu: true, InferArea(areaByItem, itemId), settings);
                        }
                    }
                    else
                    {
                        foreach (var cub in itemCubs)
                        {
                            if (string.IsNullOrWhiteSpace(cub.Codigo) && string.IsNullOrWhiteSpace(cub.Descripcion)) continue;
                            AddCubicacionRow(result, cub, settings);
                        }
                    }
                    break;

                case BudgetApuMode.CubicacionMasApuComplementarios:
                    foreach (var cub in itemCubs)
                    {
                        if (string.IsNullOrWhiteSpace(cub.Codigo) && string.IsNullOrWhiteSpace(cub.Descripcion)) continue;
                        AddCubicacionRow(result, cub, settings);
                    }
                    foreach (var apu in itemApus)
                    {
                        var qty = GetItemQuantity(itemById, itemId, result);
                        // With a valued row the APU adds only its complementary resources
                        // (equipment, subcontracts, tools, transport), because the rows already
                        // cover materials and labor.
                        AddApuRow(result, apu, qty, fullApu: !hasValued, InferArea(areaByItem, itemId), settings);
                    }
                    break;
            }
        }

        // Global percentages are recomputed over preserved and rebuilt origins together, and
        // frozen sales run last so they redistribute the final VentaClp values.
        AddGlobalPercentages(result, settings);
        ApplyFrozenSales(result, settings);
        ClearDirtyItems();

        return BuildCostBreakdown(result, settings);
    }

    /// <summary>
    /// All totals beyond the direct-cost sums, such as sales and markups, come from
    /// BudgetTotalsCalculator.Build; this engine only prepares the DirectCostResult.
    /// </summary>
    private static CostBreakdown BuildCostBreakdown(DirectCostResult direct, BudgetSettings settings)
    {
        return BudgetTotalsCalculator.Build(direct, settings);
    }

    /// <summary>
    /// Field-by-field copy used by the incremental path, so the new breakdown can change VentaClp
    /// without touching the previous one.
    /// </summary>
    private static CostOriginBreakdown CloneOrigin(CostOriginBreakdown source)
    {
        return new CostOriginBreakdown
        {
            Origen = source.Origen,
            ItemId = source.ItemId,
            Codigo = source.Codigo,
            Descripcion = source.Descripcion,
            Area = source.Area,
            MaterialesUf = source.MaterialesUf,
            ManoObraUf = source.ManoObraUf,
            EquiposUf = source.EquiposUf,
            SubcontratosUf = source.SubcontratosUf,
            HerramientasUf = source.HerramientasUf,
            TransporteUf = source.TransporteUf,
            MermasUf = source.MermasUf,
            OrdenesCambioUf = source.OrdenesCambioUf,
            VentaClp = source.VentaClp,
            HasRowLevelMarkup = source.HasRowLevelMarkup,
            MermaPctOverride = source.MermaPctOverride,
            HerramientasPctOverride = source.HerramientasPctOverride,
            IsGlobalAutoCharge = source.IsGlobalAutoCharge,
        };
    }

    /// <summary>Calcula el costo directo agregado (consolidado) desde las filas de cubicación.</summary>
    public AreaCostBreakdown CalculateDirectCosts(IEnumerable<CubicacionRow> rows, BudgetSettings? settings = null)
    {
        // With no settings this uses CubicacionManda and passes no APUs, itemizado or change
        // orders, so only rows, global percentages and frozen sales contribute before everything
        // collapses into one area named "General".
        settings ??= new BudgetSettings { ApuMode = BudgetApuMode.CubicacionManda };
        var direct = CalculateDirectCostsDetailed(rows ?? Enumerable.Empty<CubicacionRow>(), settings, null, null, null);
        return direct.ToArea("General");
    }

    /// <summary>Calcula el costo directo agrupado por área/familia de la cubicación.</summary>
    public List<AreaCostBreakdown> CalculateByArea(
        IEnumerable<CubicacionRow> cubicacion,
        BudgetSettings? settings = null,
        IEnumerable<ApuRow>? apus = null,
        IEnumerable<ItemizadoRow>? itemizado = null)
    {
        settings ??= new BudgetSettings();
        // Change orders are left out here, so per-area totals cover only rows, APUs, commercial
        // rules and global charges.
        var costBreakdown = Calculate(cubicacion, settings, apus, itemizado, changeOrders: null);
        // Areas are trimmed and grouped without regard to case, blank areas fall into "General",
        // and the area with the highest TotalUf comes first.
        return costBreakdown.Origenes
            .GroupBy(x => string.IsNullOrWhiteSpace(x.Area) ? "General" : x.Area.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => new AreaCostBreakdown
            {
                Area = g.Key,
                MaterialesUf = g.Sum(x => x.MaterialesUf),
                ManoObraUf = g.Sum(x => x.ManoObraUf),
                EquiposUf = g.Sum(x => x.EquiposUf),
                SubcontratosUf = g.Sum(x => x.SubcontratosUf),
                HerramientasUf = g.Sum(x => x.HerramientasUf),
                TransporteUf = g.Sum(x => x.TransporteUf),
                MermasUf = g.Sum(x => x.MermasUf),
                OrdenesCambioUf = g.Sum(x => x.OrdenesCambioUf),
                TotalUf = g.Sum(x => x.TotalUf),
            })
            .OrderByDescending(x => x.TotalUf)
            .ToList();
    }

    /// <summary>Calcula totales de materiales agrupados por (código, descripción, unidad) desde la cubicación.</summary>
    public List<MaterialCostTotal> CalculateMaterialTotals(IEnumerable<CubicacionRow> cubicacion)
    {
        // Rows without a code are skipped. Codes are trimmed, but description and unit are
        // compared as given and the tuple key is case-sensitive, so "cem-1" and "CEM-1" become
        // separate lines.
        return (cubicacion ?? Enumerable.Empty<CubicacionRow>())
            .Where(x => !string.IsNullOrWhiteSpace(x.Codigo))
            .GroupBy(x => ((x.Codigo ?? "").Trim(), x.Descripcion ?? "", x.Unidad ?? ""))
            .Select(g => new MaterialCostTotal
            {
                Codigo = g.Key.Item1,
                Descripcion = g.Key.Item2,
                Unidad = g.Key.Item3,
                Cantidad = g.Sum(x => x.Cantidad),
                TotalUf = g.Sum(RowTotalUf),
            })
            .OrderByDescending(x => x.TotalUf)
            .ToList();
    }

    /// <summary>
    /// Builds the full direct-cost result: it chooses row or APU costing per item by mode, replaces
    /// items that have commercial rules, then adds global percentages, change orders and frozen
    /// sales.
    /// </summary>
    private static DirectCostResult CalculateDirectCostsDetailed(
        IEnumerable<CubicacionRow> cubicacion,
        BudgetSettings settings,
        IEnumerable<ApuRow>? apus,
        IEnumerable<ItemizadoRow>? itemizado,
        IEnumerable<ChangeOrderRow>? changeOrders)
    {
        var result = new DirectCostResult();
        var cub = (cubicacion ?? Enumerable.Empty<CubicacionRow>()).ToList();
        var apuList = (apus ?? Enumerable.Empty<ApuRow>()).Where(x => x != null).ToList();
        var itemList = (itemizado ?? Enumerable.Empty<ItemizadoRow>()).ToList();
        // Maps each partida Guid to its first itemizado row; rows with an empty Guid cannot carry
        // a commercial rule.
        var itemizadoByPartidaId = itemList.Where(x => x.PartidaId != Guid.Empty)
            .GroupBy(x => x.PartidaId).ToDictionary(x => x.Key, x => x.First());
        // Rules apply only when AllowPartidaCommercialOverrides is on and the rule opts out of the
        // project model. They are keyed by itemizado Id ignoring case, and the last rule for an
        // item wins.
        var commercialRulesByItemId = (settings.AllowPartidaCommercialOverrides ? settings.CommercialPartidaRules : [])
            .Where(x => x != null && !x.UseProjectModel && x.PartidaId != Guid.Empty && itemizadoByPartidaId.ContainsKey(x.PartidaId))
            .GroupBy(x => itemizadoByPartidaId[x.PartidaId].Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.Last(), StringComparer.OrdinalIgnoreCase);

        // Manual mode ignores cubicación, APUs, commercial rules and global percentages; the cost
        // is the settings amounts plus approved change orders, and then frozen sales are applied.
        if (settings.ApuMode == BudgetApuMode.Manual)
        {
            AddOrigin(result, new CostOriginBreakdown
            {
                Origen = "Manual",
                Descripcion = "Costo directo manual",
                MaterialesUf = settings.ManualMaterialesUf,
                ManoObraUf = settings.ManualManoObraUf,
                EquiposUf = settings.ManualEquiposUf,
                SubcontratosUf = settings.ManualSubcontratosUf,
                HerramientasUf = settings.ManualHerramientasUf,
                MermasUf = settings.ManualMermasUf,
            });
            AddApprovedChangeOrders(result, changeOrders, settings);
            ApplyFrozenSales(result, settings);
            return result;
        }

        var itemsWithApu = apuList
            .Where(a => !string.IsNullOrWhiteSpace(a.ItemId))
            .Select(a => a.ItemId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Items with at least one row that has a quantity and a price; this decides whether an APU
        // is skipped, complementary or full.
        var itemsWithValuedCubicacion = cub
            .Where(HasValuedCubicacionRow)
            .Select(x => x.ItemId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var itemById = BuildItemizadoIndex(itemList);
        var areaByItem = BuildAreaIndex(cub);

        // In ApuManda the first loop adds nothing. The ApuManda case below adds APUs first and
        // then rows only for items without an APU.
        bool includeCubRows = settings.ApuMode != BudgetApuMode.ApuManda;

        // Rows with neither code nor description are ignored, and rows of items under a commercial
        // rule are skipped because AddCommercialRule costs those items instead.
        foreach (var row in cub)
        {
            if (string.IsNullOrWhiteSpace(row.Codigo) && string.IsNullOrWhiteSpace(row.Descripcion)) continue;
            if (!string.IsNullOrWhiteSpace(row.ItemId) && commercialRulesByItemId.ContainsKey(row.ItemId)) continue;
            if (settings.ApuMode == BudgetApuMode.ApuManda &&
                !string.IsNullOrWhiteSpace(row.ItemId) && itemsWithApu.Contains(row.ItemId)) continue;
            if (!includeCubRows) continue;
            AddCubicacionRow(result, row, settings);
        }

        switch (settings.ApuMode)
        {
            case BudgetApuMode.CubicacionManda:
                // APUs without an ItemId are always added, because HasValuedCubicacionRow rejects
                // blank ids and the set never holds them.
                foreach (var apu in apuList.Where(a => (string.IsNullOrWhiteSpace(a.ItemId) || !commercialRulesByItemId.ContainsKey(a.ItemId)) && !itemsWithValuedCubicacion.Contains(a.ItemId)))
                    AddApuRow(result, apu, GetItemQuantity(itemById, apu.ItemId, result), fullApu: true,
                        InferArea(areaByItem, apu.ItemId), settings);
                break;

            case BudgetApuMode.ApuManda:
                foreach (var apu in apuList.Where(a => string.IsNullOrWhiteSpace(a.ItemId) || !commercialRulesByItemId.ContainsKey(a.ItemId)))
                    AddApuRow(result, apu, GetItemQuantity(itemById, apu.ItemId, result), fullApu: true,
                        InferArea(areaByItem, apu.ItemId), settings);
                // Adds the rows of items with no APU, again excluding items covered by a
                // commercial rule.
                foreach (var row in cub.Where(x => (string.IsNullOrWhiteSpace(x.ItemId) || !itemsWithApu.Contains(x.ItemId)) &&
                                                   (string.IsNullOrWhiteSpace(x.ItemId) || !commercialRulesByItemId.ContainsKey(x.ItemId))))
                {
                    if (string.IsNullOrWhiteSpace(row.Codigo) && string.IsNullOrWhiteSpace(row.Descripcion)) continue;
                    AddCubicacionRow(result, row, settings);
                }
                break;

            case BudgetApuMode.CubicacionMasApuComplementarios:
                foreach (var apu in apuList.Where(a => string.IsNullOrWhiteSpace(a.ItemId) || !commercialRulesByItemId.ContainsKey(a.ItemId)))
                {
                    // An APU whose item has a valued row adds only its complementary part;
                    // otherwise it is costed in full as the item's only source.
                    var hasValuedCub = !string.IsNullOrWhiteSpace(apu.ItemId) && itemsWithValuedCubicacion.Contains(apu.ItemId);
                    AddApuRow(result, apu, GetItemQuantity(itemById, apu.ItemId, result), fullApu: !hasValuedCub,
                        InferArea(areaByItem, apu.ItemId), settings);
                }
                break;
        }

        // Rule origins are added after rows and APUs, and their items were kept out of both loops,
        // so each such item is costed once.
        foreach (var pair in commercialRulesByItemId)
            AddCommercialRule(result, pair.Key, itemById[pair.Key], pair.Value);

        // Global percentages run after every direct origin so their bases are complete, and frozen
        // sales run last so they see every origin's VentaClp.
        AddGlobalPercentages(result, settings);
        AddApprovedChangeOrders(result, changeOrders, settings);
        ApplyFrozenSales(result, settings);
        return result;
    }

    private static void ApplyFrozenSales(DirectCostResult result, BudgetSettings settings)
    {
        // Frozen sale prices override the computed VentaClp per item and are split across that
        // item's origins in proportion to their current sales.
        if (settings.FrozenSalesByItemId.Count == 0) return;

        foreach (var frozen in settings.FrozenSalesByItemId)
        {
            // Item ids match ignoring case; a frozen id with no origins is skipped.
            var rowsForItem = result.Origenes.Where(x => string.Equals(x.ItemId, frozen.Key, StringComparison.OrdinalIgnoreCase)).ToList();
            if (rowsForItem.Count == 0) continue;

            // Negative sales count as 0 in the weights. If no origin has a positive sale, the
            // first origin takes the whole frozen value and the others get 0.
            var originalTotal = rowsForItem.Sum(x => Math.Max(0m, x.VentaClp));
            if (originalTotal <= 0m)
            {
                rowsForItem[0].VentaClp = frozen.Value;
                for (var i = 1; i < rowsForItem.Count; i++) rowsForItem[i].VentaClp = 0m;
                continue;
            }

            var assigned = 0m;
            for (var i = 0; i < rowsForItem.Count; i++)
            {
                // The last origin takes the remainder so the rounded parts add up exactly. For a
                // frozen value of 1000 over sales 1, 1, 1 the split is 333, 333, 334; for sales
                // 300 and 700 it is 300 and 700.
                var allocated = i == rowsForItem.Count - 1
                    ? frozen.Value - assigned
                    : Math.Round(frozen.Value * Math.Max(0m, rowsForItem[i].VentaClp) / originalTotal, MidpointRounding.AwayFromZero);
                // SumVentaClp was accumulated by AddOrigin from the old values, so it is
                // recomputed after the loop.
                rowsForItem[i].VentaClp = Math.Max(0m, allocated);
                assigned += rowsForItem[i].VentaClp;
            }
        }

        // Recompute aggregate totals after allocation
        result.SumVentaClp = result.Origenes.Sum(x => x.VentaClp);
    }
    private static void AddCommercialRule(DirectCostResult result, string itemId, ItemizadoRow item, CommercialPartidaRule rule)
    {
        // An incomplete rule adds an inconsistency and no origin. Because the item's rows and APUs
        // were already excluded, the item then contributes no cost.
        var problems = rule.Validate();
        if (problems.Count > 0)
        {
            result.Inconsistencias.Add(new BudgetInconsistencia
            {
                ItemId = itemId,
                Descripcion = item.Descripcion,
                Tipo = "ModeloComercialIncompleto",
                Detalle = string.Join(" ", problems),
            });
            return;
        }
        // Falls back to CantidadOriginal when Cantidad is 0, and to 1 when both are 0.
        var quantity = item.Cantidad != 0m ? item.Cantidad : item.CantidadOriginal;
        if (quantity == 0m) quantity = 1m;
        var commercial = new CostOriginBreakdown
        {
            Origen = "Manual",
            ItemId = itemId,
            Descripcion = $"{CommercialCostingCatalog.DisplayName(rule.Model)}: {item.Descripcion}",
            Area = "Modelo comercial",
        };
        // UnitPrice: quantity 4 at 2500 CLP gives 10000 as both cost and sale. LumpSum: the fixed
        // amount. TimeAndMaterials: 10 hours at 20000 gives 200000 labor, plus materials and
        // reimbursable expenses booked as equipment, and the sale is their sum.
        switch (rule.Model)
        {
            case CommercialCostingModel.UnitPrice:
                commercial.MaterialesClp = quantity * rule.UnitPriceClp;
                commercial.VentaClp = commercial.MaterialesClp;
                break;
            case CommercialCostingModel.LumpSum:
                commercial.MaterialesClp = rule.LumpSumClp;
                commercial.VentaClp = rule.LumpSumClp;
                break;
            case CommercialCostingModel.TimeAndMaterials:
                commercial.ManoObraClp = rule.LaborHours * rule.LaborHourlyRateClp;
                commercial.MaterialesClp = rule.MaterialsClp;
                commercial.EquiposClp = rule.ReimbursableExpensesClp;
                commercial.VentaClp = commercial.ManoObraClp + commercial.MaterialesClp + commercial.EquiposClp;
                break;
            default:
                // An unrecognized model adds neither an origin nor an inconsistency.
                return;
        }
        AddOrigin(result, commercial);
    }

    private static void AddCubicacionRow(DirectCostResult result, CubicacionRow row, BudgetSettings settings)
    {
        // Example: quantity 10, material 1000 and labor 200 with a 10% negotiated discount gives
        // 9000 material (the discount applies to material only) and 2000 labor.
        var totalMaterialClp = row.Cantidad * row.MatClpConFallback;
        var totalLaborClp = row.Cantidad * row.MoClpConFallback;
        var discount = LookupNegotiatedDiscountPct(settings.NegotiatedDiscounts, row.Codigo);
        if (discount > 0m)
            totalMaterialClp *= (1m - discount / 100m);
        var totalClp = totalMaterialClp + totalLaborClp;
        // A null Tipo counts as material; the value is trimmed and upper-cased before matching.
        var tipo = (row.Tipo ?? "MAT").Trim().ToUpperInvariant();

        var factoresPresentacion = settings.Markup?.FactoresPresentacionPorFamilia == true;
        var presentationFactor = 1m;
        if (factoresPresentacion)
        {
            // The factor comes from the row's category if settings resolve one, otherwise from the
            // row's own GgUtFactor when it is not 1, otherwise from the default; with family
            // factors off it stays 1.
            presentationFactor = settings.TryResolvePresentationFactor(row.Categoria, out var resolved) ? resolved
                : row.GgUtFactor != 1m ? row.GgUtFactor
                : settings.DefaultPresentationFactor;
        }

        var origin = new CostOriginBreakdown
        {
            Origen = IsLikelyTemplate(row) ? "Plantilla" : "Cubicación",
            ItemId = row.ItemId,
            Codigo = row.Codigo,
            Descripcion = row.Descripcion,
            Area = string.IsNullOrWhiteSpace(row.Area) ? "General" : row.Area.Trim(),
            MermaPctOverride = row.MermaPctOverride,
            HerramientasPctOverride = row.HerramientasPctOverride,
            VentaClp = row.PrecioUnitClpConFallback * presentationFactor * row.Cantidad,
            HasRowLevelMarkup = factoresPresentacion,
        };

        // For equipment, subcontract, tool, transport and waste types the material column is moved
        // into that category while labor stays labor. MO and HH put the combined total into labor,
        // and any other type is material.
        switch (tipo)
        {
            case "EQ":
            case "EQUIPO":
            case "EQUIPOS":
                origin.EquiposClp = totalMaterialClp;
                origin.ManoObraClp = totalLaborClp;
                break;
            case "SC":
            case "SUBCONTRATO":
            case "SUBCONTRATOS":
                origin.SubcontratosClp = totalMaterialClp;
                origin.ManoObraClp = totalLaborClp;
                break;
            case "HERRAMIENTA":
            case "HERRAMIENTAS":
            case "HERR":
                origin.HerramientasClp = totalMaterialClp;
                origin.ManoObraClp = totalLaborClp;
                break;
            case "TR":
            case "TRANSPORTES":
            case "TRANSPORTE":
                origin.TransporteClp = totalMaterialClp;
                origin.ManoObraClp = totalLaborClp;
                break;
            case "MERMAS":
            case "MERMA":
                origin.MermasClp = totalMaterialClp;
                origin.ManoObraClp = totalLaborClp;
                break;
            case "MO":
            case "HH":
                origin.ManoObraClp = totalClp;
                break;
            default:
                origin.MaterialesClp = totalMaterialClp;
                origin.ManoObraClp = totalLaborClp;
                break;
        }

        // A non-negative override adds a per-row charge: with 2000 labor and a 5% override, tools
        // grow by 100. A negative override leaves the row to the global percentage in
        // AddGlobalPercentages, which only sums origins with a negative override.
        if (row.HerramientasPctOverride >= 0m && origin.ManoObraClp != 0m)
            origin.HerramientasClp += origin.ManoObraClp * MarkupPolicy.ClampPct(row.HerramientasPctOverride) / 100m;
        if (row.MermaPctOverride >= 0m && origin.MaterialesClp != 0m)
            origin.MermasClp += origin.MaterialesClp * MarkupPolicy.ClampPct(row.MermaPctOverride) / 100m;

        // The Materiales panel is fed separately from the cost origin, using its own material-only
        // total.
        AddMaterialTotalFromCubicacionRow(result, row, settings);
        AddOrigin(result, origin);
    }

    /// <summary>True si la fila de cubicación tiene cantidad y al menos un precio > 0.</summary>
    private static bool HasValuedCubicacionRow(CubicacionRow? row)
    {
        // Rows without an ItemId never count as valued, because the result is used to match APUs
        // by item.
        if (row is null) return false;
        if (string.IsNullOrWhiteSpace(row.ItemId)) return false;
        if (row.Cantidad == 0m) return false;
        // Any nonzero material or labor price counts, including a negative one.
        return row.MatClpConFallback != 0m || row.MoClpConFallback != 0m;
    }

    /// <summary>Agrega al panel Materiales las compras (CLP) para ítems con tipo material, aplicando descuentos negociados.</summary>
    private static void AddMaterialTotalFromCubicacionRow(DirectCostResult result, CubicacionRow row, BudgetSettings settings)
    {
        if (row == null || string.IsNullOrWhiteSpace(row.Codigo)) return;
        // Non-material types give 0 here, so equipment or labor rows never reach the panel.
        var totalCompraClp = MaterialTotalForMaterialSummary(row);
        var discount = LookupNegotiatedDiscountPct(settings.NegotiatedDiscounts, row.Codigo);
        if (discount > 0m)
            totalCompraClp *= (1m - discount / 100m);
        if (totalCompraClp != 0m)
            AddMaterialTotal(result, row.Codigo, row.Descripcion, row.Unidad, row.Cantidad, totalCompraClp);
    }

    /// <summary>
    /// Total CLP para el panel Materiales: solo ítems cuyo <see cref="CubicacionRow.Tipo"/> es material
    /// (no es equipo/SC/herramienta/transporte/merma/MO/HH).
    /// </summary>
    private static decimal MaterialTotalForMaterialSummary(CubicacionRow row)
    {
        var tipo = (row.Tipo ?? "MAT").Trim().ToUpperInvariant();
        if (tipo == "EQ" || tipo == "EQUIPO" || tipo == "EQUIPOS") return 0m;
        if (tipo == "SC" || tipo == "SUBCONTRATO" || tipo == "SUBCONTRATOS") return 0m;
        if (tipo == "HERRAMIENTA" || tipo == "HERRAMIENTAS" || tipo == "HERR") return 0m;
        if (tipo == "TR" || tipo == "TRANSPORTES" || tipo == "TRANSPORTE") return 0m;
        if (tipo == "MERMAS" || tipo == "MERMA") return 0m;
        if (tipo == "MO" || tipo == "HH") return 0m;
        return row.Cantidad * row.MatClpConFallback;
    }

    /// <summary>Descuento % por código de material. Devuelve 0 si no hay regla.</summary>
    private static decimal LookupNegotiatedDiscountPct(List<NegotiatedDiscountRow>? discounts, string? codigo)
    {
        // The first discount whose trimmed code matches ignoring case wins; the percentage is
        // clamped through MarkupPolicy.ClampPct.
        if (discounts == null || discounts.Count == 0 || string.IsNullOrWhiteSpace(codigo)) return 0m;
        var match = discounts.FirstOrDefault(d => string.Equals((d.Codigo ?? "").Trim(), codigo.Trim(), StringComparison.OrdinalIgnoreCase));
        if (match == null) return 0m;
        return MarkupPolicy.ClampPct(match.DescuentoPct);
    }

    private static bool IsLikelyTemplate(CubicacionRow row)
    {
        // Heurística: filas pegadas desde una plantilla usan códigos que empiezan con TPL- o PLANTILLA.
        var code = (row.Codigo ?? string.Empty).Trim().ToUpperInvariant();
        // The code is already upper-cased, so matching depends only on its prefix.
        return code.StartsWith("TPL-", StringComparison.OrdinalIgnoreCase)
               || code.StartsWith("PLANTILLA", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Costs an APU scaled by the partida quantity. With fullApu it books the whole APU; without
    /// it, only the complementary resources added on top of valued cubicación rows.
    /// </summary>
    private static void AddApuRow(
        DirectCostResult result,
        ApuRow apu,
        decimal cantidadPartida,
        bool fullApu,
        string? area,
        BudgetSettings settings)
    {
        if (apu == null) return;

        // A zero quantity gives an inconsistency and no origin, and the panel materials of this
        // APU are skipped too.
        if (cantidadPartida == 0m)
        {
            result.Inconsistencias.Add(new BudgetInconsistencia
            {
                ItemId = apu.ItemId,
                Descripcion = apu.Descripcion,
                Tipo = "CantidadCero",
                Detalle = $"APU '{apu.Descripcion}' tiene cantidad 0; el costo de esta partida es 0.",
            });
            return;
        }

        // Detectar y advertir sobre merma en doble nivel (recursos MAT + APU).
        if (fullApu && apu.TieneMermaEnDosNiveles)
        {
            // This is only a warning; the APU is still costed as usual.
            result.Inconsistencias.Add(new BudgetInconsistencia
            {
                ItemId = apu.ItemId,
                Descripcion = apu.Descripcion,
                Tipo = "MermaDobleNivel",
                Detalle = $"APU '{apu.Descripcion}': hay recursos con merma propia y además merma de APU " +
                           $"({apu.MermaPct:0.##}%). La merma de APU solo aplica a los materiales sin merma propia.",
            });
        }

        // Evitar doble-suma de costos del APU
        // Cuando fullApu=true, usar SOLO PrecioUnitUf del APU (costo completo pre-calculado)
        // Cuando fullApu=false (modo solo complementario), sumar costos individuales pero NO materiales base
        var matUf = fullApu ? apu.CostoMaterialUf * cantidadPartida : 0m;
        // Material and labor come only from full APUs: quantity 3 with CostoMaterialUf 2,
        // CostoMoUf 1 and CostoHhUf 0.5 gives 6 material and 4.5 labor; complementary mode leaves
        // both at 0.
        var moUf = fullApu ? (apu.CostoMoUf + apu.CostoHhUf) * cantidadPartida : 0m;
        var eqUf = apu.CostoEquipoUf * cantidadPartida;
        var scUf = apu.CostoScUf * cantidadPartida;

        decimal hUf, trUf, mermasUf;
        // A full APU uses its APU-level tools, transport, waste and contingency amounts, while
        // complementary mode uses the resource-level tool and transport costs.
        if (fullApu)
        {
            hUf = apu.HerramientasCalculadoUf * cantidadPartida;
            trUf = apu.TransporteUf * cantidadPartida;
            mermasUf = (apu.MermaUf + apu.ImprevistosUf) * cantidadPartida;
        }
        else
        {
            hUf = apu.CostoHerramientasRecursoUf * cantidadPartida;
            trUf = apu.CostoTransporteRecursoUf * cantidadPartida;

            var costoDirectoSinImp = eqUf + scUf + hUf + trUf;
            // Contingency on the complementary part: equipment 3, tools 1 and transport 2 at 10%
            // gives 0.6.
            mermasUf = costoDirectoSinImp * MarkupPolicy.ClampPct(apu.ImprevistosAlzaPct) / 100m;
        }

        // A complementary APU with nothing to add creates no empty origin.
        if (!fullApu && eqUf == 0m && scUf == 0m && hUf == 0m && trUf == 0m && mermasUf == 0m)
            return;

        var factoresPresentacion = settings.Markup?.FactoresPresentacionPorFamilia == true;
        // The sale factor is resolved from the area inferred for the item when family factors are
        // on, otherwise it is 1.
        var suggestedFactor = factoresPresentacion ? settings.ResolvePresentationFactor(area) : 1m;

        // fullApu=true → PrecioUnitUf ya incluye todos los recursos y costos del APU.
        // fullApu=false → solo la parte complementaria.
        var ventaUf = fullApu ? apu.PrecioUnitUf * cantidadPartida : eqUf + scUf + hUf + trUf + mermasUf;

        // Materiales individuales: se emiten para el detalle solo con APU completo.
        if (fullApu && matUf > 0m)
        {
            // Only material resources with a positive scaled cost are listed, so the panel shows
            // the APU's materials without the labor or equipment lines.
            foreach (var rec in apu.Recursos.Where(x => x.Tipo == ApuTipoRecurso.Material))
            {
                var matRendimiento = rec.Rendimiento * cantidadPartida;
                var matCosto = rec.CostoUnitUf * cantidadPartida;
                if (matCosto <= 0m) continue;
                AddMaterialTotal(result, rec.CodigoMaterial, rec.Descripcion, rec.Unidad,
                    matRendimiento, matCosto);
            }
        }

        AddOrigin(result, new CostOriginBreakdown
        {
            Origen = "APU",
            ItemId = apu.ItemId,
            Descripcion = fullApu ? apu.Descripcion : $"Recursos complementarios APU: {apu.Descripcion}",
            Area = area,
            MaterialesUf = matUf,
            ManoObraUf = moUf,
            EquiposUf = eqUf,
            SubcontratosUf = scUf,
            HerramientasUf = hUf,
            TransporteUf = trUf,
            MermasUf = mermasUf,
            VentaClp = ventaUf * suggestedFactor,
            HasRowLevelMarkup = factoresPresentacion,
        });
    }

    /// <summary>
    /// Adds automatic charges as separate origins marked IsGlobalAutoCharge, which lets the
    /// incremental path drop and recompute them.
    /// </summary>
    private static void AddGlobalPercentages(DirectCostResult result, BudgetSettings settings)
    {
        // Only origins with a negative tools override feed the base: labor of 100 UF at 5% gives a
        // 5 UF tools charge.
        var manoObra = result.Origenes.Where(x => x.HerramientasPctOverride < 0m).Sum(x => x.ManoObraUf);
        var herramientasAuto = manoObra * MarkupPolicy.ClampPct(settings.HerramientasPct) / 100m;
        var factoresPresentacion = settings.Markup?.FactoresPresentacionPorFamilia == true;
        var ventaHerramientas = 0m;
        if (herramientasAuto != 0m)
        {
            AddOrigin(result, new CostOriginBreakdown
            {
                Origen = "Manual",
                Descripcion = $"Herramientas globales {settings.HerramientasPct:0.##}% sobre mano de obra",
                HerramientasUf = herramientasAuto,
                VentaClp = herramientasAuto * ventaHerramientas,
                HasRowLevelMarkup = factoresPresentacion,
                IsGlobalAutoCharge = true,
            });
        }

        // Waste is computed after the tools charge is added; that charge has no materials, so the
        // base is unchanged.
        var materiales = result.Origenes
            .Where(x => x.MermaPctOverride < 0m)
            .Sum(x => x.MaterialesUf);
        var mermasAuto = materiales * MarkupPolicy.ClampPct(settings.MermasPct) / 100m;
        if (mermasAuto != 0m)
        {
            AddOrigin(result, new CostOriginBreakdown
            {
                Origen = "Manual",
                Descripcion = $"Mermas globales {settings.MermasPct:0.##}% sobre materiales",
                MermasUf = mermasAuto,
                VentaClp = mermasAuto * ventaHerramientas,
                HasRowLevelMarkup = factoresPresentacion,
                IsGlobalAutoCharge = true,
            });
        }

        if (settings.FerreteriaActiva && settings.FerreteriaPct > 0m)
        {
            // Hardware uses every non-automatic origin's materials, ignoring waste overrides, and
            // it is added last, so it never feeds the waste base.
            var materialesDirectos = result.Origenes.Where(x => !x.IsGlobalAutoCharge).Sum(x => x.MaterialesUf);
            var ferreteriaAuto = materialesDirectos * MarkupPolicy.ClampPct(settings.FerreteriaPct) / 100m;
            if (ferreteriaAuto != 0m)
            {
                AddOrigin(result, new CostOriginBreakdown
                {
                    Origen = "Manual",
                    Descripcion = $"Ferretería {settings.FerreteriaPct:0.##}% sobre materiales",
                    MaterialesUf = ferreteriaAuto,
                    VentaClp = ferreteriaAuto * ventaHerramientas,
                    HasRowLevelMarkup = factoresPresentacion,
                    IsGlobalAutoCharge = true,
                });
            }
        }
    }

    /// <summary>
    /// Only approved orders with a nonzero cost change are added, and negative deltas reduce the
    /// total.
    /// </summary>
    private static void AddApprovedChangeOrders(DirectCostResult result, IEnumerable<ChangeOrderRow>? changeOrders, BudgetSettings settings)
    {
        var factoresPresentacion = settings.Markup?.FactoresPresentacionPorFamilia == true;
        var ventaOrden = factoresPresentacion ? settings.DefaultPresentationFactor : 1m;
        foreach (var order in changeOrders ?? Enumerable.Empty<ChangeOrderRow>())
        {
            // Normalization lets " aprobada " or "Aprobado" match as well.
            var status = NormalizeStatus(order.Estado);
            if (!string.Equals(status, "APROBADA", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(status, "APROBADO", StringComparison.OrdinalIgnoreCase)) continue;
            if (order.DeltaCostoUf == 0m) continue;

            // These origins have no ItemId, so the incremental path carries them over from the
            // previous breakdown.
            AddOrigin(result, new CostOriginBreakdown
            {
                Origen = "Orden de cambio",
                Codigo = order.Numero,
                Descripcion = order.Titulo,
                Area = "OC aprobadas",
                OrdenesCambioUf = order.DeltaCostoUf,
                VentaClp = order.DeltaCostoUf * ventaOrden,
                HasRowLevelMarkup = factoresPresentacion,
            });
        }
    }

    /// <summary>
    /// Upper-cases first and then strips accents from the upper-case vowels: " aprobáda " becomes
    /// "APROBADA".
    /// </summary>
    private static string NormalizeStatus(string? status) => (status ?? string.Empty)
        .Trim()
        .ToUpperInvariant()
        .Replace("Á", "A").Replace("É", "E").Replace("Í", "I").Replace("Ó", "O").Replace("Ú", "U");
    private static void AddMaterialTotal(DirectCostResult result, string? codigo, string? descripcion, string? unidad, decimal cantidad, decimal totalUf)
    {
        // Zero-cost lines are not listed, so a row with a 100% discount disappears from the panel.
        if (totalUf == 0m) return;
        result.Materiales.Add(new MaterialCostTotal
        {
            Codigo = (codigo ?? string.Empty).Trim(),
            Descripcion = (descripcion ?? string.Empty).Trim(),
            Unidad = (unidad ?? string.Empty).Trim(),
            Cantidad = cantidad,
            TotalUf = totalUf,
        });
    }

    /// <summary>
    /// The only place origins join the result. It adds the Uf cost fields and VentaClp to the
    /// totals, and once any origin has row-level markup the flag stays set.
    /// </summary>
    private static void AddOrigin(DirectCostResult result, CostOriginBreakdown origin)
    {
        result.MaterialesUf += origin.MaterialesUf;
        result.ManoObraUf += origin.ManoObraUf;
        result.EquiposUf += origin.EquiposUf;
        result.SubcontratosUf += origin.SubcontratosUf;
        result.HerramientasUf += origin.HerramientasUf;
        result.TransporteUf += origin.TransporteUf;
        result.MermasUf += origin.MermasUf;
        result.OrdenesCambioUf += origin.OrdenesCambioUf;
        result.SumVentaClp += origin.VentaClp;
        if (origin.HasRowLevelMarkup) result.HasRowLevelMarkups = true;
        result.Origenes.Add(origin);
    }

    /// <summary>
    /// Quantity times the sum of material and labor prices, with no discount and no type split.
    /// </summary>
    private static decimal RowTotalClp(CubicacionRow row) => row.Cantidad * (row.MatClpConFallback + row.MoClpConFallback);

    // Compatibilidad durante la transición: el costo se conserva y queda clasificado CLP salvo presentación.
    private static decimal RowTotalUf(CubicacionRow row) => RowTotalClp(row);

    /// <summary>
    /// Returns 1 when the APU has no item or the item is not in itemizado, and 0 with a
    /// CantidadCero inconsistency when the partida quantity is 0.
    /// </summary>
    private static decimal GetItemQuantity(
        IReadOnlyDictionary<string, ItemizadoRow> itemizadoById,
        string? itemId,
        DirectCostResult result)
    {
        if (string.IsNullOrWhiteSpace(itemId)) return 1m;
        if (!itemizadoById.TryGetValue(itemId, out var item)) return 1m;

        if (item.Cantidad == 0m)
        {
            result.Inconsistencias.Add(new BudgetInconsistencia
            {
                ItemId = itemId,
                Descripcion = item.Descripcion,
                Tipo = "CantidadCero",
                Detalle = $"Partida '{item.Item}' tiene cantidad 0; se retorna 0.",
            });
            return 0m;
        }
        return item.Cantidad;
    }

    /// <summary>
    /// The index only holds non-blank areas, so the result is the item's first listed area or
    /// "General".
    /// </summary>
    private static string? InferArea(IReadOnlyDictionary<string, string?> areaByItemId, string? itemId) =>
        string.IsNullOrWhiteSpace(itemId) ? "General"
        : areaByItemId.TryGetValue(itemId, out var area) ? area
        : "General";

    /// <summary>
    /// Ids match ignoring case and the first row wins for duplicates; rows with a blank Id are left
    /// out.
    /// </summary>
    private static IReadOnlyDictionary<string, ItemizadoRow> BuildItemizadoIndex(List<ItemizadoRow> itemList) =>
        itemList.Where(x => !string.IsNullOrWhiteSpace(x.Id))
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the first row with a non-blank area for each item, so later rows with different areas
    /// are ignored.
    /// </summary>
    private static IReadOnlyDictionary<string, string?> BuildAreaIndex(List<CubicacionRow> rows) =>
        rows.Where(x => !string.IsNullOrWhiteSpace(x.ItemId) && !string.IsNullOrWhiteSpace(x.Area))
            .GroupBy(x => x.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (string?)g.First().Area, StringComparer.OrdinalIgnoreCase);
}
