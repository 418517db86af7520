/*
 * Outcome of resolving a grid paste: the action, the rows, and optional texts defaulting to null.
 */
using System.Collections.Generic;

namespace MileTo
{
    public sealed record ItemizadoPasteResolveResult(
        ItemizadoImportResolveAction Action,
        IReadOnlyList<ItemizadoRow> Rows,
        string? StatusMessage = null,
        string? ErrorTitle = null,
        string? ErrorMessage = null);
}
