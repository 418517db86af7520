/*
 * Value record pairing a line item's material and labour costs with its total.
 */
namespace MileTo.Wpf.Features.CubicacionSc;

public readonly record struct PartidaCost(decimal Mat, decimal Mo, decimal Total);
