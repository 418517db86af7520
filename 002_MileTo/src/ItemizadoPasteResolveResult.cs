using System.Collections.Generic;

namespace MileTo
{
    /// <summary>
    /// Result of resolving pasted rows; the error fields describe a failed paste.
    /// </summary>
    public sealed record ItemizadoPasteResolveResult(
        ItemizadoImportResolveAction Action,
        IReadOnlyList<ItemizadoRow> Rows,
        string StatusMessage,
        string ErrorTitle,
        string ErrorMessage);
}
