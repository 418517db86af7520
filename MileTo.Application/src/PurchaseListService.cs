/*
 * Turns quantity-takeoff rows into a purchase list. Purchasable rows are grouped by normalized
 * code, or by the material master's equivalence key when it has one. Each group then gets a
 * tolerance percentage, a net quantity, quantity-weighted unit prices and totals. Groups with zero
 * net quantity are dropped, and the rest are sorted by UF total descending and then by code.
 * GetMaterialUsage splits one code's rows by item and area, giving each part its share of the
 * total quantity.
 */
namespace MileTo;

public sealed class PurchaseListService : IPurchaseListService
{
    /// <summary>
    /// Fixed-tolerance overload: no per-code tolerances and no category defaults.
    /// </summary>
    public IReadOnlyList<CompraMaterialViewModel> Build(
        IEnumerable<CubicacionRow> cubicacion,
        IEnumerable<MaterialRow> materiales,
        decimal toleranciaPct)
        => Build(cubicacion, materiales, null, false, toleranciaPct, null);

    public IReadOnlyList<CompraMaterialViewModel> Build(
        IEnumerable<CubicacionRow> cubicacion,
        IEnumerable<MaterialRow> materiales,
        IReadOnlyDictionary<string, decimal>? customTolerances,
        bool useCategoryDefaults,
        CategoryToleranceConfig? categoryConfig = null,
        decimal toleranciaPct = 5m)
        => Build(cubicacion, materiales, customTolerances, useCategoryDefaults, toleranciaPct, categoryConfig);

    private IReadOnlyList<CompraMaterialViewModel> Build(
        IEnumerable<CubicacionRow> cubicacion,
        IEnumerable<MaterialRow> materiales,
        IReadOnlyDictionary<string, decimal>? customTolerances,
        bool useCategoryDefaults,
        decimal fallbackToleranciaPct,
        CategoryToleranceConfig? categoryConfig)
    {
        // The master lookup is keyed by normalized code. The first material wins when codes
        // repeat, and blank codes are left out.
        var materialLookup = (materiales ?? Enumerable.Empty<MaterialRow>())
            .Where(x => !string.IsNullOrWhiteSpace(x.Codigo))
            .GroupBy(x => NormalizeCode(x.Codigo), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        return (cubicacion ?? Enumerable.Empty<CubicacionRow>())
            .Where(IsPurchasableMaterial)
            .GroupBy(x => ResolvePurchaseGroupKey(x, materialLookup), StringComparer.OrdinalIgnoreCase)
            .Select(g => BuildRow(
                g.Key,
                g.ToList(),
                materialLookup,
                customTolerances,
                useCategoryDefaults,
                fallbackToleranciaPct,
                categoryConfig))
            .Where(x => x.CantidadNeta != 0)
            .OrderByDescending(x => x.TotalCompraUf)
            .ThenBy(x => x.Codigo, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static CompraMaterialViewModel BuildRow(
        string codigoKey,
        IReadOnlyList<CubicacionRow> rows,
        IReadOnlyDictionary<string, MaterialRow> materialLookup,
        IReadOnlyDictionary<string, decimal>? customTolerances,
        bool useCategoryDefaults,
        decimal fallbackToleranciaPct,
        CategoryToleranceConfig? categoryConfig)
    {
        // The group key may be an equivalence key rather than a real code. When it is not in the
        // lookup, the first row whose own code is found supplies the master.
        materialLookup.TryGetValue(codigoKey, out var master);
        if (master == null)
            master = rows
                .Select(x => materialLookup.TryGetValue(NormalizeCode(x.Codigo), out var found) ? found : null)
                .FirstOrDefault(x => x != null);
        var descripcion = master?.Descripcion ?? rows.Select(x => x.Descripcion).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "Sin descripción";
        var unidad = master?.Unidad ?? rows.Select(x => x.Unidad).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
        var categoria = master?.Categoria ?? rows.Select(x => x.Area).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "General";
        var proveedor = master?.Proveedor?.Trim() ?? "";
        decimal tolerancePct;
        // Precedence is a per-key custom value, then category defaults (from the config if given,
        // otherwise the built-in rules), then the fallback. The result is clamped to 0–100. For
        // example, 5 gives a factor of 1.05, so a base of 20 becomes 21.
        if (customTolerances != null && customTolerances.TryGetValue(codigoKey, out var customTolerance))
            tolerancePct = customTolerance;
        else if (useCategoryDefaults)
            tolerancePct = categoryConfig != null
                ? categoryConfig.Resolve(categoria, unidad, descripcion)
                : MaterialToleranceRules.ResolveTolerancePct(categoria, unidad, descripcion);
        else
            tolerancePct = fallbackToleranciaPct;
        tolerancePct = Math.Clamp(tolerancePct, 0m, 100m);
        var factor = 1 + tolerancePct / 100m;

        var cantidadBase = rows.Sum(x => x.Cantidad);
        var subtotalUfBase = rows.Sum(x => x.Cantidad * x.MatUf);
        var subtotalClpBase = rows.Sum(x => x.Cantidad * x.MatClpConFallback);
        var cantidadNeta = cantidadBase * factor;
        // The unit price is a quantity-weighted average. For example, 10 at 2 UF and 30 at 1 UF
        // give 50/40 = 1.25 UF. When the quantities sum to zero, the master's price is used
        // instead.
        var matUfBase = cantidadBase != 0 ? subtotalUfBase / cantidadBase : master?.MatUf ?? 0m;
        var matClpBase = cantidadBase != 0
            ? subtotalClpBase / cantidadBase
            : master != null && master.MatClp > 0 ? master.MatClp : 0m;
        // A missing CLP price with a known UF price is converted at the default UF value, and the
        // CLP subtotal is recomputed to match.
        if (matClpBase <= 0 && matUfBase > 0)
        {
            matClpBase = PriceConversion.UfToClp(matUfBase, PriceConversion.DefaultValorUfClp);
            subtotalClpBase = cantidadBase * matClpBase;
        }
        // Totals use the net (tolerance-inflated) quantity, while subtotals use the base quantity.
        var totalCompraUf = cantidadNeta * matUfBase;
        var totalCompraClp = cantidadNeta * matClpBase;

        return new CompraMaterialViewModel(
            codigoKey,
            descripcion,
            unidad,
            categoria,
            proveedor,
            cantidadBase,
            tolerancePct,
            cantidadNeta,
            matUfBase,
            subtotalUfBase,
            totalCompraUf,
            rows.Count,
            matClpBase,
            subtotalClpBase,
            totalCompraClp);
    }

    private static string ResolvePurchaseGroupKey(CubicacionRow row, IReadOnlyDictionary<string, MaterialRow> materialLookup)
    {
        // Codes without a master, or masters without an equivalence key, group by their own
        // normalized code.
        var codeKey = NormalizeCode(row.Codigo);
        if (materialLookup.TryGetValue(codeKey, out var master)
            && !string.IsNullOrWhiteSpace(master.EquivalenciaKey))
            return NormalizeCode(master.EquivalenciaKey);

        return codeKey;
    }

    public IReadOnlyList<MaterialUsageBreakdown> GetMaterialUsage(
        string codigo,
        IEnumerable<CubicacionRow> cubicacion,
        IEnumerable<ItemizadoRow> itemizado)
    {
        if (string.IsNullOrWhiteSpace(codigo))
            return Array.Empty<MaterialUsageBreakdown>();

        // Matching uses only the normalized code, so rows merged in the purchase list through an
        // equivalence key are not included here.
        var target = NormalizeCode(codigo);
        var rows = (cubicacion ?? Enumerable.Empty<CubicacionRow>())
            .Where(IsPurchasableMaterial)
            .Where(x => string.Equals(NormalizeCode(x.Codigo), target, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (rows.Count == 0)
            return Array.Empty<MaterialUsageBreakdown>();

        var totalCantidad = rows.Sum(x => x.Cantidad);
        var itemById = (itemizado ?? Enumerable.Empty<ItemizadoRow>())
            .Where(x => !string.IsNullOrWhiteSpace(x.Id))
            .GroupBy(x => x.Id.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Groups by trimmed item id and trimmed area, with a blank area counted as "General".
        return rows
            .GroupBy(x => ((x.ItemId ?? "").Trim(), string.IsNullOrWhiteSpace(x.Area) ? "General" : x.Area.Trim()))
            .Select(g =>
            {
                itemById.TryGetValue(g.Key.Item1, out var item);
                var qty = g.Sum(x => x.Cantidad);
                // The share is rounded to one decimal. For example, 15 of 40 gives 37.5. It is 0
                // when the total is zero or negative.
                var pct = totalCantidad > 0 ? Math.Round(qty / totalCantidad * 100m, 1) : 0m;
                // The first row supplies the code and description shown for the group.
                var row = g.First();
                return new MaterialUsageBreakdown(
                    g.Key.Item1,
                    item?.Item ?? "—",
                    item?.Descripcion ?? "Partida sin descripción",
                    g.Key.Item2,
                    qty,
                    pct,
                    row.Codigo,
                    row.Descripcion);
            })
            .OrderByDescending(x => x.Cantidad)
            .ThenBy(x => x.ItemNumber, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Trimming and upper-casing make " ab1" and "AB1" the same key.
    /// </summary>
    private static string NormalizeCode(string? value) => (value ?? "").Trim().ToUpperInvariant();

    private static bool IsPurchasableMaterial(CubicacionRow row)
    {
        if (row == null)
            return false;

        if (string.IsNullOrWhiteSpace(row.Codigo))
            return false;

        if (row.Cantidad == 0)
            return false;

        // A null type counts as material. Labor, equipment and tool types are excluded in any
        // letter case.
        var tipo = (row.Tipo ?? "MAT").Trim().ToUpperInvariant();
        if (tipo is "MO" or "MANO_OBRA" or "MANO DE OBRA" or "EQUIPO" or "HERRAMIENTA")
            return false;

        return true;
    }
}
