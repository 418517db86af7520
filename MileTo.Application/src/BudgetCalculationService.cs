/*
 * Wraps one BudgetEngine behind IBudgetCalculationService. CalculateBudget runs the engine's
 * incremental calculation, passing the previous result it returned. Items marked dirty through
 * this class tell the engine what to recompute. ResetIncrementalCache drops both the stored result
 * and the dirty set. The other methods call non-incremental engine methods, turning a null
 * sequence into an empty one, and do not read or change the stored result.
 */
namespace MileTo;

/// <summary>Facade de cálculo de presupuesto usando <see cref="BudgetEngine"/>.</summary>
public sealed class BudgetCalculationService : IBudgetCalculationService
{
    private readonly BudgetEngine engine;
    /// <summary>
    /// This holds the result of the last CalculateBudget call, or null before the first call and
    /// after a reset.
    /// </summary>
    private CostBreakdown? lastBudget;

    public BudgetCalculationService()
        : this(engineFactory: null)
    {
    }

    /// <param name="engineFactory">Fábrica opcional del motor de cálculo; si es null se usa uno por defecto.</param>
    public BudgetCalculationService(
        Func<BudgetEngine>? engineFactory)
    {
        // The factory is invoked once, so the instance keeps a single engine for its lifetime.
        engine = (engineFactory ?? (() => new BudgetEngine()))();
    }

    public void MarkDirtyItem(string itemId) => engine.MarkDirtyItem(itemId);

    public void MarkDirtyItems(IEnumerable<string> itemIds) => engine.MarkDirtyItems(itemIds);

    public void ResetIncrementalCache()
    {
        // Both are cleared together so the next calculation starts from no previous budget and no
        // pending dirty items.
        lastBudget = null;
        engine.ClearDirtyItems();
    }

    public CostBreakdown CalculateBudget(
        IEnumerable<CubicacionRow> cubicacion,
        BudgetSettings settings,
        IEnumerable<ApuRow>? apus = null,
        IEnumerable<ItemizadoRow>? itemizado = null,
        IEnumerable<ChangeOrderRow>? changeOrders = null)
    {
        // The previous budget is passed to the engine, and the new one replaces it for the next
        // call.
        var budget = engine.CalculateIncremental(cubicacion, settings, apus, itemizado, changeOrders, lastBudget);
        lastBudget = budget;
        return budget;
    }

    public (decimal Materiales, decimal ManoObra, decimal Total) GetProjectTotals(
        IEnumerable<CubicacionRow> cubicacion)
    {
        // The calculation runs without budget settings, so only direct material and labour totals
        // are read.
        var areaBreakdown = engine.CalculateDirectCosts(
            cubicacion ?? [],
            settings: null);

        return (areaBreakdown.MaterialesUf, areaBreakdown.ManoObraUf, areaBreakdown.TotalUf);
    }

    public (decimal Materiales, decimal ManoObra, decimal Total) GetDirectCostTotals(
        IEnumerable<CubicacionRow> rows)
    {
        var areaBreakdown = engine.CalculateDirectCosts(
            rows ?? [],
            settings: null);

        return (areaBreakdown.MaterialesUf, areaBreakdown.ManoObraUf, areaBreakdown.TotalUf);
    }

    public List<(string Area, decimal Materiales, decimal ManoObra, decimal Total)> GetAreaCostBreakdown(
        IEnumerable<CubicacionRow> cubicacion)
    {
        return [.. engine.CalculateByArea(cubicacion ?? [])
            .Select(x => (x.Area, x.MaterialesUf, x.ManoObraUf, x.TotalUf))];
    }

    public (decimal Total, decimal GastosGenerales, decimal Subtotal, decimal Utilidad, decimal TotalVenta, decimal UfM2)
        GetCostBreakdown(
        IEnumerable<CubicacionRow> cubicacion,
        decimal gastosGeneralesPct,
        decimal utilidadPct,
        decimal metrosCuadrados)
    {
        // Settings are built from the three values alone, and no APUs, items or change orders are
        // considered.
        var budget = engine.Calculate(
            cubicacion ?? [],
            BudgetSettings.FromValues(gastosGeneralesPct, utilidadPct, metrosCuadrados),
            apus: null,
            itemizado: null,
            changeOrders: null);

        return (
            budget.CostoDirectoUf,
            budget.GastosGeneralesUf,
            budget.SubtotalUf,
            budget.UtilidadUf,
            budget.TotalVentaUf,
            budget.UfM2);
    }

    public List<(string Area, decimal Total)> GetAreaTotals(IEnumerable<CubicacionRow> cubicacion)
    {
        return [.. engine.CalculateByArea(cubicacion ?? [])
            .Select(x => (x.Area, x.TotalUf))];
    }

    public List<(string Codigo, string Descripcion, string Unidad, decimal Cantidad, decimal TotalUf)> GetMaterialTotals(
        IEnumerable<CubicacionRow> cubicacion)
    {
        return [.. engine.CalculateMaterialTotals(cubicacion ?? [])
            .Select(x => (x.Codigo, x.Descripcion, x.Unidad, x.Cantidad, x.TotalUf))];
    }
}
