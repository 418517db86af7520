using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Visual-tree, hit-test and formula-bar helpers shared by the takeoff sheet grids.
/// </summary>
internal static class HojaCubicacionGridHelpers
{
    private static readonly Regex CellRefRegex = new(@"(?<![A-Za-z0-9_.])[A-Za-z]{1,3}\d+(?![A-Za-z0-9_.(])", RegexOptions.Compiled);

    /// <summary>Functions the fx menu offers, with the Spanish names of the dialect.</summary>
    private static readonly string[] FxFunctions =
        ["SUMA", "PROMEDIO", "MAX", "MIN", "REDONDEAR", "REDONDEAR.MAS", "REDONDEAR.MENOS", "ENTERO", "ABS", "RAIZ", "POTENCIA", "SI"];

    /// <summary>
    /// Shows under the formula bar whether the text is a valid formula, and its value when it
    /// references no cell. Plain numbers and text show nothing.
    /// </summary>
    public static void UpdateFormulaPreview(TextBlock? previewBlock, string? raw)
    {
        if (previewBlock is null) return;
        var text = (raw ?? "").Trim();
        if (!text.StartsWith('=') && !QuantityFormulaService.IsFormulaLike(text))
        {
            previewBlock.Text = "";
            return;
        }

        // Cell references are checked for syntax only: they count as zero here.
        var expanded = text.Replace(':', ';');
        var references = CellRefRegex.Matches(expanded).Select(m => m.Value).ToList();
        var variables = references.Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(r => r, _ => 0m, StringComparer.OrdinalIgnoreCase);
        var result = QuantityFormulaService.Evaluate(expanded, variables);
        if (!result.Success)
            previewBlock.Text = "⚠ " + result.Error;
        else if (references.Count == 0)
            previewBlock.Text = "= " + result.Value.ToString("0.####", CultureInfo.CurrentCulture);
        else
            previewBlock.Text = "✓ Fórmula válida";
    }

    /// <summary>Opens the fx menu under the button; a choice inserts the function at the caret.</summary>
    public static void ShowFxMenu(Button button, TextBox box)
    {
        var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var name in FxFunctions)
        {
            var item = new MenuItem { Header = name + "( )" };
            item.Click += (_, _) =>
            {
                var text = box.Text ?? "";
                var caret = Math.Clamp(box.CaretIndex, 0, text.Length);
                var insert = name + "(";
                if (!text.TrimStart().StartsWith('='))
                {
                    text = "=" + text;
                    caret++;
                }
                box.Text = text.Insert(caret, insert);
                box.CaretIndex = caret + insert.Length;
                box.Focus();
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>The cell under the point, or null when the point is not over a cell.</summary>
    public static DataGridCellInfo? HitTestCell(DataGrid grid, Point point)
    {
        if (grid.InputHitTest(point) is not DependencyObject hit) return null;
        var cell = FindAncestor<DataGridCell>(hit);
        if (cell?.Column is null || cell.DataContext is null || cell.DataContext == CollectionView.NewItemPlaceholder)
            return null;
        return new DataGridCellInfo(cell.DataContext, cell.Column);
    }

    /// <summary>Selects the rectangle of cells between the anchor and the current cell.</summary>
    public static void SelectCellRange(DataGrid grid, DataGridCellInfo anchor, DataGridCellInfo current)
    {
        if (anchor.Column is null || current.Column is null) return;
        int r1 = grid.Items.IndexOf(anchor.Item), r2 = grid.Items.IndexOf(current.Item);
        int c1 = anchor.Column.DisplayIndex, c2 = current.Column.DisplayIndex;
        if (r1 < 0 || r2 < 0 || c1 < 0 || c2 < 0) return;

        var columns = grid.Columns
            .Where(c => c.DisplayIndex >= Math.Min(c1, c2) && c.DisplayIndex <= Math.Max(c1, c2))
            .ToList();
        grid.SelectedCells.Clear();
        for (var r = Math.Min(r1, r2); r <= Math.Max(r1, r2); r++)
        {
            var item = grid.Items[r];
            foreach (var column in columns)
                grid.SelectedCells.Add(new DataGridCellInfo(item, column));
        }
    }

    public static T? FindAncestor<T>(DependencyObject child) where T : DependencyObject
    {
        var current = child;
        while (current is not null)
        {
            if (current is T match) return match;
            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return null;
    }

    /// <summary>First descendant of type T, with the given name when one is given.</summary>
    public static T? FindDescendantByName<T>(DependencyObject root, string? name = null) where T : FrameworkElement
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T element && (name is null || element.Name == name)) return element;
            var found = FindDescendantByName<T>(child, name);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// True when the text is a formula whose end is a place where a cell reference may follow:
    /// "=", "=A1+" or "=SUMA(" but not "=A1" or "12".
    /// </summary>
    public static bool IsFormulaOpenForCellReference(string? text)
    {
        var t = (text ?? "").TrimEnd();
        if (!t.StartsWith('=')) return false;
        return "=+-*/^(;:<>".Contains(t[^1]);
    }
}
