/*
 * Groups the imported rows with column-map and warning strings into one record.
 */
namespace MileTo;

public sealed record PegarItemizadoResult(
    IReadOnlyList<ItemizadoRow> Rows,
    string ColumnMap,
    string Warning);
