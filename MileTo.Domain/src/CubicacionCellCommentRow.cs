/*
 * Holds one comment pinned to a cubicación grid cell, located by item, row id, column key and
 * visual row, with its author, timestamps and resolution fields.
 */
using System;

namespace MileTo;

public sealed class CubicacionCellCommentRow
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ItemId { get; set; } = "";
    public string CubicacionRowId { get; set; } = "";
    public string ColumnKey { get; set; } = "";
    public int VisualRow { get; set; }
    public string Comment { get; set; } = "";
    public string Author { get; set; } = "";
    public DateTime CreatedAt { get; set; } = AppClock.Now;
    public DateTime UpdatedAt { get; set; } = AppClock.Now;
    public bool IsResolved { get; set; }
    public DateTime? ResolvedAt { get; set; }
    public string ResolvedBy { get; set; } = "";
}
