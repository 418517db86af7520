/*
 * Immutable summary of one sheet: its size, a header-match flag, an estimated item-row count and
 * sample rows as string lists.
 */
using System.Collections.Generic;

namespace MileTo;

public sealed record ExcelSheetSummary(
    string Name,
    int RowCount,
    int ColumnCount,
    bool HasHeaderMatch,
    int EstimatedItemRows,
    IReadOnlyList<IReadOnlyList<string>> SampleRows);
