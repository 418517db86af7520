/*
 * Carries one supplier's totals for a quote summary: counts of materials and categories, the
 * average, lowest and highest UF price, and the latest price date. All are set once through init.
 */
using System;

namespace MileTo.Wpf.Features.Quotes;

public sealed class QuoteProviderSummaryVm
{
    public string Proveedor { get; init; } = "";
    public int Materiales { get; init; }
    public int Categorias { get; init; }
    public decimal PrecioPromedioUf { get; init; }
    public decimal PrecioMinUf { get; init; }
    public decimal PrecioMaxUf { get; init; }
    public DateTime UltimaFechaPrecio { get; init; }
}
