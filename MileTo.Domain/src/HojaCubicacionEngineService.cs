/*
 * Immutable result records: each row holds its cells, a decimal sum and its display text; each
 * grid holds rows and a subtotal.
 */
using System.Collections.Generic;

namespace MileTo
{
    public sealed record HojaCubicacionRowResult(
    IReadOnlyList<HojaCubicacionCellResult> Cells,
    decimal Suma,
    string SumaDisplay);

    public sealed record HojaCubicacionGridResult(
        IReadOnlyList<HojaCubicacionRowResult> Rows,
        decimal Subtotal);
}
