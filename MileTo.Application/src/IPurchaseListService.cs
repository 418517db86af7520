/*
 * Contract that builds purchase-list rows from takeoff and material rows with a tolerance
 * percentage. It also breaks down where a single material code is used across takeoff and itemized
 * rows.
 */
using MileTo;

namespace MileTo;

public interface IPurchaseListService
{
    /// <summary>
    /// The simplest overload takes only one tolerance percentage, with no per-material or category
    /// settings.
    /// </summary>
    IReadOnlyList<CompraMaterialViewModel> Build(IEnumerable<CubicacionRow> cubicacion,
                                                  IEnumerable<MaterialRow> materiales,
                                                  decimal toleranciaPct);

    /// <summary>
    /// Custom per-material tolerances can be given, or defaults per category used instead;
    /// without category defaults, materials with no custom tolerance take toleranciaPct.
    /// </summary>
    IReadOnlyList<CompraMaterialViewModel> Build(IEnumerable<CubicacionRow> cubicacion,
                                                  IEnumerable<MaterialRow> materiales,
                                                  IReadOnlyDictionary<string, decimal>? customTolerances,
                                                  bool useCategoryDefaults,
                                                  CategoryToleranceConfig? categoryConfig = null,
                                                  decimal toleranciaPct = 5m);

    /// <summary>
    /// Takes one material codigo together with the takeoff and itemized rows, and returns a
    /// read-only list of usage breakdowns for that code.
    /// </summary>
    IReadOnlyList<MaterialUsageBreakdown> GetMaterialUsage(string codigo,
                                                            IEnumerable<CubicacionRow> cubicacion,
                                                            IEnumerable<ItemizadoRow> itemizado);
}
