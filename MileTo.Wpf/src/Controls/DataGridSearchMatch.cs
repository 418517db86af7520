/*
 * One search hit in a grid: its item, column, indexes and text.
 */
using System.Windows.Controls;

namespace MileTo.Wpf.Controls;

public sealed record DataGridSearchMatch(
    object Item,
    DataGridColumn Column,
    int RowIndex,
    int ColumnIndex,
    string Value);
