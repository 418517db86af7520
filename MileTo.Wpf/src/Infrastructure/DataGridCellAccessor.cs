/*
 * Reads and writes DataGrid cells by applying each column's binding path to the row object through
 * reflection, and does not use the grid's own editing. A path is either a plain property name or
 * "Name[index]", which points into an ObservableCollection<string>. Written text is converted to
 * the property's type, and numbers go through a lenient decimal parser. FillSelection passes
 * ordered cell runs to FillAlongSequence, and ClearSelection blanks cells; both wrap their writes
 * in BeginBatchUpdate/EndBatchUpdate. CopySelectionToClipboard builds tab-separated text from the
 * same cell reads.
 */
namespace MileTo.Wpf.Infrastructure;

using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Reflection;
using System.Text;
using System.Collections.ObjectModel;

public static class DataGridCellAccessor
{
    /// <summary>
    /// Reflection lookups are cached per type, and a null result is stored too, so a missing method
    /// or property is looked up only once.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, MethodInfo?> _beginBatchCache = new();
    private static readonly ConcurrentDictionary<Type, MethodInfo?> _endBatchCache = new();
    private static readonly ConcurrentDictionary<(Type, string), PropertyInfo?> _propertyCache = new();

    /// <summary>
    /// Strips currency markers and "%" (so "50%" gives 50, not 0.5), then decides whether '.' or
    /// ',' is the decimal separator. Examples: "1.234,56" and "1,234.56" both give 1234.56, and
    /// "12,5" gives 12.5.
    /// </summary>
    public static bool TryParseFlexibleDecimal(string? raw, out decimal result)
    {
        result = 0m;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        var s = raw.Trim();
        s = s
            .Replace("$", "")
            .Replace("€", "")
            .Replace("UF", "", StringComparison.OrdinalIgnoreCase)
            .Replace("CLP", "", StringComparison.OrdinalIgnoreCase)
            .Replace("USD", "", StringComparison.OrdinalIgnoreCase)
            .Replace("EUR", "", StringComparison.OrdinalIgnoreCase)
            .Replace("%", "")
            .Trim();

        if (string.IsNullOrWhiteSpace(s))
            return false;

        var lastDot = s.LastIndexOf('.');
        var lastComma = s.LastIndexOf(',');

        // When both separators appear, the one that comes last is the decimal point and the other
        // is removed as grouping.
        if (lastDot >= 0 && lastComma >= 0)
        {
            s = lastComma > lastDot
                ? s.Replace(".", "").Replace(',', '.')
                : s.Replace(",", "");
        }
        else if (lastDot >= 0)
        {
            var trailing = s.Length - lastDot - 1;
            // A lone separator followed by exactly three digits counts as grouping ("1.234" gives
            // 1234), unless the number starts with "0" ("-0.250" stays -0.250). Repeated
            // separators ("1.234.567") are always removed.
            if (s.Count(c => c == '.') > 1 || (trailing == 3 && !s.TrimStart('-').StartsWith("0.")))
                s = s.Replace(".", "");
        }
        else if (lastComma >= 0)
        {
            var trailing = s.Length - lastComma - 1;
            if (s.Count(c => c == ',') > 1 || (trailing == 3 && !s.TrimStart('-').StartsWith("0,")))
                s = s.Replace(",", "");
            else
                s = s.Replace(',', '.');
        }

        // After normalization only '.' can mark decimals, which is why the invariant culture is
        // used here.
        return decimal.TryParse(s, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// Returns "" for null arguments, a column without a usable Binding path, an unknown property,
    /// or an index outside the list.
    /// </summary>
    public static string GetCellText(object? dataContext, DataGridColumn? column)
    {
        if (dataContext is null || column is null) return string.Empty;
        if (!TryGetBoundPropertyName(column, out var prop)) return string.Empty;

        if (TryGetIndexedList(dataContext, prop, out var list, out var index))
        {
            if (list is null || index < 0 || index >= list.Count) return "";
            return list[index] ?? "";
        }

        // The whole path is looked up as a single property name, so a dotted path such as "A.B"
        // resolves to nothing and reads as "".
        var property = GetCachedProperty(dataContext.GetType(), prop);
        return property?.GetValue(dataContext)?.ToString() ?? "";
    }

    /// <summary>
    /// Converts the text to the property's type. For numbers, blank text writes null to a nullable
    /// property and zero otherwise. Any other text that fails to parse leaves the value unchanged,
    /// and so does any type not handled here.
    /// </summary>
    public static void SetCellText(object? dataContext, DataGridColumn? column, string? value)
    {
        if (dataContext is null || column is null) return;
        if (!TryGetBoundPropertyName(column, out var prop)) return;

        if (TryGetIndexedList(dataContext, prop, out var list, out var index))
        {
            if (list is not null && index >= 0 && index < list.Count)
                list[index] = value!;
            return;
        }

        var property = GetCachedProperty(dataContext.GetType(), prop);
        if (property is null || !property.CanWrite) return;

        // Nullable properties are unwrapped, so int? takes the same path as int.
        var targetType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

        if (targetType == typeof(string))
        {
            property.SetValue(dataContext, value);
            return;
        }

        if (targetType == typeof(decimal))
        {
            if (TryParseFlexibleDecimal(value, out var dec))
                property.SetValue(dataContext, dec);
            else if (string.IsNullOrWhiteSpace(value))
                property.SetValue(dataContext, property.PropertyType == typeof(decimal?) ? null : 0m);
            return;
        }

        if (targetType == typeof(double))
        {
            if (TryParseFlexibleDecimal(value, out var dec))
                property.SetValue(dataContext, (double)dec);
            else if (string.IsNullOrWhiteSpace(value))
                property.SetValue(dataContext, property.PropertyType == typeof(double?) ? null : 0d);
            return;
        }

        if (targetType == typeof(int))
        {
            if (TryParseFlexibleDecimal(value, out var dec))
                property.SetValue(dataContext, (int)Math.Round(dec));
            else if (string.IsNullOrWhiteSpace(value))
                property.SetValue(dataContext, property.PropertyType == typeof(int?) ? null : 0);
            return;
        }

        if (targetType == typeof(bool))
        {
            // bool.TryParse accepts "true" and "false" in any casing. The lists below match
            // exactly, so "Yes" or "Si" leave the value unchanged.
            if (bool.TryParse(value, out var b))
            {
                property.SetValue(dataContext, b);
                return;
            }
            if (value is "1" or "si" or "sí" or "SI" or "true" or "TRUE" or "yes")
            {
                property.SetValue(dataContext, true);
                return;
            }
            if (value is "0" or "no" or "false" or "FALSE" or "NO")
            {
                property.SetValue(dataContext, false);
            }
        }
    }

    /// <summary>
    /// Prefers the Binding of a bound column and falls back to ClipboardContentBinding, which
    /// covers template columns. Only a plain Binding qualifies; any other binding type returns
    /// false.
    /// </summary>
    public static bool TryGetBoundPropertyName(DataGridColumn column, out string propertyName)
    {
        propertyName = "";
        Binding? binding = null;

        if (column is DataGridBoundColumn boundColumn && boundColumn.Binding is Binding b1)
            binding = b1;
        else if (column.ClipboardContentBinding is Binding b2)
            binding = b2;

        var path = binding?.Path?.Path;
        if (string.IsNullOrEmpty(path))
            return false;

        propertyName = path;
        return true;
    }

    public static PropertyInfo? GetCachedProperty(Type type, string name)
    {
        return _propertyCache.GetOrAdd((type, name), key => key.Item1.GetProperty(key.Item2));
    }

    /// <summary>
    /// Returns true for any path with '[' after its first character, even if the list property is
    /// missing or the index is -1. Callers must check both values. For "Values[2]" it gives
    /// property "Values" and index 2.
    /// </summary>
    public static bool TryGetIndexedList(object dataContext, string propertyPath, out ObservableCollection<string>? list, out int index)
    {
        list = null;
        index = -1;

        var bracketIndex = propertyPath.IndexOf('[');
        if (bracketIndex <= 0)
            return false;

        var listProp = propertyPath.Substring(0, bracketIndex);
        list = GetCachedProperty(dataContext.GetType(), listProp)?.GetValue(dataContext) as ObservableCollection<string>;
        index = ParseIndexerIndex(propertyPath);
        return true;
    }

    public static int ParseIndexerIndex(string propertyPath)
    {
        // "Values[2]" splits into "Values", "2" and "", so only the first bracketed part is read.
        // A non-numeric index gives -1.
        var parts = propertyPath.Split(new[] { '[', ']' });
        return parts.Length > 1 && int.TryParse(parts[1], out var parsed) ? parsed : -1;
    }

    public static void BeginBatchUpdate(object? item)
    {
        if (item is null) return;
        // The method is found by name on the item's runtime type (a public, parameterless
        // BeginBatchUpdate). Types without it are silently skipped.
        _beginBatchCache.GetOrAdd(item.GetType(), t => t.GetMethod("BeginBatchUpdate", Type.EmptyTypes))?.Invoke(item, null);
    }

    public static void EndBatchUpdate(object? item)
    {
        if (item is null) return;
        _endBatchCache.GetOrAdd(item.GetType(), t => t.GetMethod("EndBatchUpdate", Type.EmptyTypes))?.Invoke(item, null);
    }

    /// <summary>
    /// Only acts on 2 to 50 editable cells in at most two columns, and only when the selection
    /// leaves at least one row of the grid unselected. Returns true if any run was filled.
    /// </summary>
    public static bool FillSelection(DataGrid grid, bool vertical)
    {
        var selectedCount = grid.SelectedCells.Count;
        if (selectedCount < 2 || selectedCount > 50)
            return false;

        var totalRows = grid.Items.Count;
        if (totalRows <= 1)
            return false;

        var cells = grid.SelectedCells
            .Where(c => c.IsValid && c.Column is not null && !c.Column.IsReadOnly)
            .ToList();
        if (cells.Count < 2) return false;

        var selectedItems = cells.Select(c => c.Item!).Distinct().ToList();
        var selectedColumns = cells.Select(c => c.Column!).Distinct().ToList();

        if (selectedItems.Count >= totalRows || selectedColumns.Count > 2 || cells.Count > 50) return false;

        var applied = false;

        // The first occurrence of an item sets its row index, and null items are skipped.
        var indexByItem = new Dictionary<object, int>(totalRows);
        for (int i = 0; i < totalRows; i++)
        {
            var item = grid.Items[i];
            if (item != null && !indexByItem.ContainsKey(item))
                indexByItem[item] = i;
        }

        // Every affected row opens its batch before any write. The finally block closes them even
        // if a write throws.
        foreach (var item in selectedItems)
            BeginBatchUpdate(item);

        try
        {
            if (vertical)
            {
                foreach (var group in cells.GroupBy(c => c.Column!))
                {
                    // Cells whose item is no longer in grid.Items get index -1 and are dropped
                    // before ordering by row.
                    var ordered = group
                        .Select(c => (Item: c.Item!, Index: c.Item is not null && indexByItem.TryGetValue(c.Item, out var ri) ? ri : -1))
                        .Where(t => t.Index >= 0)
                        .OrderBy(t => t.Index)
                        .Select(t => (t.Item, group.Key))
                        .ToList();

                    applied |= FillAlongSequence(ordered);
                }
            }
            else
            {
                foreach (var group in cells.GroupBy(c => c.Item!))
                {
                    var ordered = group
                        .OrderBy(c => c.Column!.DisplayIndex)
                        .Select(c => (group.Key, c.Column!))
                        .ToList();

                    applied |= FillAlongSequence(ordered);
                }
            }
        }
        finally
        {
            foreach (var item in selectedItems)
                EndBatchUpdate(item);
        }

        return applied;
    }

    /// <summary>
    /// The first two cells seed the run. When both are numeric, cell i receives start +
    /// increment*i, so 10 and 12 produce 14, 16, 18 and the two seed cells are not rewritten.
    /// Returns true for any run of two or more cells, even if a target ignores the write.
    /// </summary>
    public static bool FillAlongSequence(IReadOnlyList<(object Item, DataGridColumn Column)> ordered)
    {
        if (ordered.Count < 2) return false;

        var firstText = GetCellText(ordered[0].Item, ordered[0].Column);
        var secondText = GetCellText(ordered[1].Item, ordered[1].Column);

        // Both parses must run so both out values are assigned, which is why the non-short-circuit
        // & is used; both cells are read with TryParseFlexibleDecimal, the same parser used when
        // writing.
        var isNumericPair = TryParseFlexibleDecimal(firstText, out var start)
            & TryParseFlexibleDecimal(secondText, out var second);

        if (isNumericPair)
        {
            var increment = second - start;
            for (int i = 2; i < ordered.Count; i++)
            {
                var value = start + (increment * i);
                var text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var dot = text.IndexOf('.');
                // With exactly three decimals, TryParseFlexibleDecimal would read "1.125" as 1125.
                // Appending a zero ("1.1250") keeps it as 1.125 when SetCellText parses it.
                if (dot >= 0 && text.Length - dot - 1 == 3)
                    text += "0";
                SetCellText(ordered[i].Item, ordered[i].Column, text);
            }
        }
        else
        {
            // Text mode copies the first non-blank of the two seed texts into every cell from
            // index 1 onward. If only the second is filled, cell 1 is rewritten with its own
            // value.
            var fillValue = !string.IsNullOrWhiteSpace(firstText) ? firstText : secondText;
            for (int i = 1; i < ordered.Count; i++)
                SetCellText(ordered[i].Item, ordered[i].Column, fillValue);
        }

        return true;
    }

    /// <summary>
    /// Clearing goes through SetCellText with "", so string properties become empty, numeric ones
    /// become null or zero, and bool properties stay as they are.
    /// </summary>
    public static void ClearSelection(DataGrid grid)
    {
        var cells = grid.SelectedCells
            .Where(c => c.IsValid && c.Column is not null && !c.Column.IsReadOnly)
            .ToList();
        if (cells.Count == 0) return;

        foreach (var grouped in cells.GroupBy(c => c.Item!))
        {
            var item = grouped.Key;
            BeginBatchUpdate(item);
            try
            {
                foreach (var cell in grouped)
                    SetCellText(cell.Item, cell.Column, string.Empty);
            }
            finally
            {
                EndBatchUpdate(item);
            }
        }
    }

    /// <summary>
    /// Copies a rectangle: every row holding a selected cell crossed with every column holding one.
    /// Unselected and read-only cells inside that rectangle are included. Rows follow grid order
    /// and columns follow DisplayIndex.
    /// </summary>
    public static void CopySelectionToClipboard(DataGrid grid)
    {
        var cells = grid.SelectedCells.Where(c => c.IsValid && c.Column is not null).ToList();
        if (cells.Count == 0) return;

        var indexByItem = new Dictionary<object, int>(grid.Items.Count);
        // Unlike FillSelection, a repeated item here maps to its last index, because each
        // assignment overwrites the previous one.
        for (int i = 0; i < grid.Items.Count; i++)
            indexByItem[grid.Items[i]!] = i;

        var rows = cells
            .Select(c => indexByItem.TryGetValue(c.Item!, out var idx) ? idx : -1)
            .Where(i => i >= 0)
            .Distinct()
            .OrderBy(i => i)
            .ToList();

        var columns = cells.Select(c => c.Column!).Distinct().OrderBy(c => c.DisplayIndex).ToList();
        if (rows.Count == 0 || columns.Count == 0) return;

        var sb = new StringBuilder();
        for (int r = 0; r < rows.Count; r++)
        {
            var item = grid.Items[rows[r]];
            if (r > 0) sb.Append('\n');
            // Cells are tab-separated and rows are joined with '\n' only, with no trailing
            // newline.
            sb.Append(string.Join('\t', columns.Select(col => GetCellText(item, col))));
        }

        Clipboard.SetText(sb.ToString());
        // After the text is on the clipboard, the selected cells are passed to
        // DataGridClipboardSupport.ShowCopyMarker, and an info notification reports the count
        // formatted with N0 grouping.
        DataGridClipboardSupport.ShowCopyMarker(grid, cells);
        ShellNotificationService.Instance.ShowInfo(
            "Portapapeles",
            cells.Count == 1
                ? "1 celda copiada al portapapeles."
                : $"{cells.Count:N0} celdas copiadas al portapapeles.");
    }
}
