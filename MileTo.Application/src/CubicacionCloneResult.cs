namespace MileTo;

/// <summary>
/// Resumen de clonación desde Presupuesto (R-ELEC) hacia otro ítem fijo o nuevo.
/// </summary>
public sealed record CubicacionCloneResult(
    int RowsCopied,
    int RowsRemoved,
    bool ReplacedTarget,
    bool QtyHeadersCopied,
    int CellCommentsCopied,
    string SourceItemId,
    string TargetItemId);
