/*
 * Makes two tables of TextBoxes, the Go table and the Coef table, behave like a spreadsheet, and
 * lets PrecioFamiliaChipVm items be dragged onto Coef rows. Each table keeps its own flags. A cell
 * that gains focus is selected whole, and the first typed character replaces it. A double-click or
 * F2 enters in-place editing with the caret at the end, and Escape restores the text saved when
 * the cell was selected. Arrow, Tab, Enter and Page keys move focus between cells, which are found
 * by walking the visual tree. The Coef table also validates numbers and nudges values with
 * Ctrl+Up/Down, and it keeps SuspendPush set on the focused row's CoefFactorVm until focus leaves
 * or the value is committed. A dropped chip is passed, with the target row's FamilyKey, to
 * CostoViewModel.MovePrecioFamilia.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MileTo.Wpf.Features.Costo;

public partial class CostoView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// True once the focused Coef cell is in in-place editing. In that state Left/Right move the
    /// caret, and typing is spliced in at the selection instead of replacing the whole text.
    /// </summary>
    private bool coefEditing;
    /// <summary>
    /// True right after a Coef cell has been selected whole by focus, click, Escape, nudge or move,
    /// so the next typed character or Back/Delete replaces everything.
    /// </summary>
    private bool coefReplaceNext;
    /// <summary>
    /// Set only around the Focus() call in the double-click branch, so OnCoefCellGotFocus, if
    /// raised by that call, keeps the edit mode just chosen instead of resetting to replace mode.
    /// </summary>
    private bool coefEnteringEdit;
    /// <summary>
    /// Cached (Precio, Costo) pairs built by CoefRows; reused while every cached Precio box is
    /// still loaded inside CoefFactorsList.
    /// </summary>
    private List<(System.Windows.Controls.TextBox Precio, System.Windows.Controls.TextBox Costo)>? coefRows;
    /// <summary>
    /// Go table counterparts of the three Coef flags above, with the same meaning.
    /// </summary>
    private bool goEditing;
    private bool goReplaceNext;
    private bool goEnteringEdit;
    /// <summary>
    /// Mouse-down position, taken with GetPosition(null), from which later moves are measured for
    /// the drag threshold.
    /// </summary>
    private System.Windows.Point precioDragStart;
    /// <summary>
    /// Armed by a press on a chip and cleared as soon as a drag starts, so one press starts at most
    /// one drag.
    /// </summary>
    private bool precioDragArmed;
    /// <summary>
    /// Text saved when a Coef cell is selected on focus, or by a click on the already focused cell;
    /// Escape restores it.
    /// </summary>
    private string coefOriginal = "";
    /// <summary>
    /// Same role as coefOriginal, for the Go table.
    /// </summary>
    private string goOriginal = "";

    public CostoView()
    {
        InitializeComponent();
        // Unloading releases any SuspendPush flag that a focused Coef cell left set.
        Unloaded += OnCostoViewUnloaded;
    }

    private void OnCostoViewUnloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CostoViewModel vm)
            return;

        // Every factor is cleared, not only one, since any row whose cell held focus would
        // otherwise keep the flag its LostFocus had not yet cleared.
        foreach (var coefVm in vm.CoefFactors)
            coefVm.SuspendPush = false;
    }

    /// <summary>
    /// Handles keys while the Coef table itself, rather than one of its cells, has focus. Down,
    /// Enter, F2 or Right without modifiers jump into the first Precio cell, which then selects
    /// itself through OnCoefCellGotFocus.
    /// </summary>
    private void OnCoefTablePreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys raised inside a cell are left to the cell handlers below.
        if (e.OriginalSource is System.Windows.Controls.TextBox)
            return;

        if (e.Key is Key.Down or Key.Enter or Key.F2 or Key.Right)
        {
            if (Keyboard.Modifiers != ModifierKeys.None)
                return;

            var rows = CoefRows();
            // Nothing happens when the list has no rows yet or the first Precio cell is disabled.
            if (rows.Count == 0 || !rows[0].Precio.IsEnabled)
                return;

            rows[0].Precio.Focus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Tabla Go (categorías + resumen): una celda enfocada ≠ edición activa.
    /// Una letra nueva sustituye y entra directo en modo edición.
    /// </summary>
    private void OnGoCellGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus alone does not start editing: the whole text is selected and saved for Escape, and
        // the next character replaces it.
        if (sender is not System.Windows.Controls.TextBox box)
            return;
        // During a double-click the mouse handler has already chosen edit mode, and resetting the
        // flags here would undo it.
        if (goEnteringEdit)
            return;

        goEditing = false;
        goReplaceNext = true;
        goOriginal = box.Text ?? "";
        box.SelectAll();
    }

    private void OnGoCellLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox box)
            return;

        goEditing = false;
        goReplaceNext = false;
        // Pushes the cell's text to its bound source explicitly when focus leaves.
        box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
    }

    /// <summary>
    /// A single click selects the whole cell in replace mode. A double-click (ClickCount 2 or more)
    /// enters edit mode with the caret after the last character. Marking the event handled stops
    /// the TextBox's own mouse handling from repositioning the caret over this selection.
    /// </summary>
    private void OnGoCellPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox box || !box.IsEnabled)
            return;

        if (e.ClickCount >= 2)
        {
            goEnteringEdit = true;
            goEditing = true;
            goReplaceNext = false;
            box.Focus();
            box.SelectionLength = 0;
            box.CaretIndex = box.Text?.Length ?? 0;
            goEnteringEdit = false;
            e.Handled = true;
            return;
        }

        goEditing = false;
        goReplaceNext = true;

        // If Focus() runs here, OnGoCellGotFocus saves the original text. A box that already had
        // focus raises no GotFocus, so the text is saved in this branch instead.
        if (!box.IsKeyboardFocused)
            box.Focus();
        else
            goOriginal = box.Text ?? "";

        box.SelectAll();
        e.Handled = true;
    }

    private void OnGoCellPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox box || !box.IsEnabled)
            return;
        if (string.IsNullOrEmpty(e.Text))
            return;
        // Only the first character is checked by AllowGoChar; rejected input is swallowed.
        if (!AllowGoChar(box, e.Text[0]))
        {
            e.Handled = true;
            return;
        }

        var current = box.Text ?? "";

        // The whole text is replaced when flagged, when not editing, or when the selection spans
        // all of it. For example, "12" fully selected plus typing 5 gives "5" with the caret at 1.
        if (goReplaceNext || !goEditing || box.SelectionLength == current.Length)
        {
            goReplaceNext = false;
            goEditing = true;
            box.Text = e.Text;
            box.CaretIndex = box.Text.Length;
            box.SelectionLength = 0;
            e.Handled = true;
            return;
        }

        // Selection values are clamped to the current text before splicing. For example, with
        // "12,5", the caret at 2 and nothing selected, typing 3 gives "123,5" with the caret at 3.
        var start = box.SelectionStart;
        var len = box.SelectionLength;
        if (start < 0 || start > current.Length)
            start = current.Length;
        if (start + len > current.Length)
            len = current.Length - start;

        box.Text = current.Remove(start, len).Insert(start, e.Text);
        box.CaretIndex = start + e.Text.Length;
        box.SelectionLength = 0;
        e.Handled = true;
    }

    /// <summary>
    /// Checks run in order: Ctrl/Alt combinations pass through to the TextBox, F2 enters edit mode,
    /// Escape restores goOriginal, Back/Delete in replace mode clears the cell, Left/Right in edit
    /// mode move the caret, and navigation keys move focus.
    /// </summary>
    private void OnGoCellPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox box || !box.IsEnabled)
            return;

        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ||
            Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            return;
        }

        if (e.Key == Key.F2)
        {
            goEditing = true;
            goReplaceNext = false;
            box.SelectionLength = 0;
            box.CaretIndex = box.Text?.Length ?? 0;
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            goEditing = false;
            goReplaceNext = true;
            box.Text = goOriginal;
            box.SelectAll();
            e.Handled = true;
            return;
        }

        // The pattern binds before &&, so this means replace mode together with either Back or
        // Delete; the emptied cell then continues in edit mode.
        if (goReplaceNext && e.Key is Key.Back or Key.Delete)
        {
            goReplaceNext = false;
            goEditing = true;
            box.Text = "";
            e.Handled = true;
            return;
        }

        if (goEditing && e.Key is Key.Left or Key.Right)
            return;

        // delta moves across columns and wraps into the next or previous row; direction changes
        // the row within the same column, and PageUp/PageDown jump five rows. Keys not listed
        // return without setting Handled, so they reach the TextBox.
        int delta = 0;
        int direction = 0;
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        switch (e.Key)
        {
            case Key.Up:
                direction = -1;
                break;
            case Key.Down:
                direction = 1;
                break;
            case Key.PageUp:
                direction = -5;
                break;
            case Key.PageDown:
                direction = 5;
                break;
            case Key.Enter:
                direction = shift ? -1 : 1;
                break;
            case Key.Tab:
                delta = shift ? -1 : 1;
                break;
            case Key.Left:
                delta = -1;
                break;
            case Key.Right:
                delta = 1;
                break;
            default:
                return;
        }

        MoveGoCell(box, delta, direction);
        e.Handled = true;
    }

    /// <summary>
    /// Cells tagged gc or gu accept any character; every other Go cell accepts only digits, comma
    /// and dot.
    /// </summary>
    private static bool AllowGoChar(System.Windows.Controls.TextBox box, char ch)
    {
        if (box.Tag as string is "gc" or "gu")
            return true;
        return char.IsDigit(ch) || ch == ',' || ch == '.';
    }

    /// <summary>
    /// Finds from in the grid returned by GoSheetRows and moves one step. Column moves wrap: Tab on
    /// a row's last cell goes to column 0 of the next row, and Shift+Tab on column 0 goes to the
    /// previous row's last cell. Row moves keep the column, clamped to the target row's width; for
    /// example, Down from column 3 into a two-cell row lands on column 1.
    /// </summary>
    private void MoveGoCell(System.Windows.Controls.TextBox from, int colDelta, int rowDelta)
    {
        var rows = GoSheetRows(from);
        int row = -1, col = -1;
        for (int r = 0; r < rows.Count; r++)
        {
            for (int c = 0; c < rows[r].Length; c++)
            {
                if (ReferenceEquals(rows[r][c], from))
                {
                    row = r;
                    col = c;
                    break;
                }
            }
            if (row >= 0)
                break;
        }
        // from is not a tagged cell in a Grid under an ItemsControl, so focus stays where it is.
        if (row < 0 || col < 0)
            return;

        int nextCol = col;
        int nextRow = row;
        if (colDelta != 0)
        {
            nextCol = col + colDelta;
            if (nextCol >= rows[row].Length)
            {
                nextCol = 0;
                nextRow = row + 1;
            }
            else if (nextCol < 0)
            {
                nextCol = rows[row].Length - 1;
                nextRow = row - 1;
            }
        }
        else
        {
            nextRow = row + rowDelta;
        }

        // Moving above the first row or past the last one, including a PageDown that lands beyond
        // the end, leaves focus unchanged instead of clamping.
        if (nextRow < 0 || nextRow >= rows.Count)
            return;

        nextCol = Math.Clamp(nextCol, 0, rows[nextRow].Length - 1);
        var target = rows[nextRow][nextCol];
        // A disabled target is not skipped over; the move simply does not happen.
        if (!target.IsEnabled || ReferenceEquals(target, from))
            return;

        target.Focus();
        target.BringIntoView();
    }

    /// <summary>
    /// Starts from the nearest ItemsControl above from. Each TextBox tagged gc, gu, gn or gp that
    /// is not yet in a row pulls in all such boxes in its parent Grid, ordered by Grid.Column, as
    /// one row. Rows follow visual-tree order and are rebuilt on every move. Tagged boxes whose
    /// parent is not a Grid are ignored.
    /// </summary>
    private static List<System.Windows.Controls.TextBox[]> GoSheetRows(System.Windows.Controls.TextBox from)
    {
        var scope = FindVisualParent<System.Windows.Controls.ItemsControl>(from);
        var rows = new List<System.Windows.Controls.TextBox[]>();
        if (scope is null)
            return rows;

        foreach (var box in FindVisualChildren<System.Windows.Controls.TextBox>(scope))
        {
            var tag = box.Tag as string;
            if (tag is not ("gc" or "gu" or "gn" or "gp"))
                continue;
            // This box's Grid was already collected through an earlier sibling.
            if (rows.Any(r => r.Contains(box)))
                continue;

            if (box.Parent is not System.Windows.Controls.Grid grid)
                continue;
            var cells = grid.Children
                .OfType<System.Windows.Controls.TextBox>()
                .Where(b => b.Tag as string is "gc" or "gu" or "gn" or "gp")
                .OrderBy(b => System.Windows.Controls.Grid.GetColumn(b))
                .ToArray();
            if (cells.Length > 0)
                rows.Add(cells);
        }

        return rows;
    }

    /// <summary>
    /// Starts at child's parent, so child itself is never returned; returns null when no ancestor
    /// is a T.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child is not null)
        {
            child = VisualTreeHelper.GetParent(child);
            if (child is T match)
                return match;
        }
        return null;
    }

    /// <summary>
    /// Same select-on-focus scheme as the Go table, plus SuspendPush set on the row's CoefFactorVm
    /// for as long as the cell holds focus.
    /// </summary>
    private void OnCoefCellGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox box)
            return;

        // Set before the edit-mode check, so it also holds for a cell focused by a double-click.
        SetCoefSuspend(box, true);

        // Clic en la celda: PreviewMouseDown ya dirige el modo de edición.
        if (coefEnteringEdit)
            return;

        // Nueva celda solo enfocada: seleccionar todo pero reemplazar al primer carácter sin click.
        coefEditing = false;
        coefReplaceNext = true;
        coefOriginal = box.Text ?? "";
        box.SelectAll();
    }

    /// <summary>
    /// SuspendPush is cleared before the binding is pushed, so the commit runs with the flag off.
    /// </summary>
    private void OnCoefCellLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox box)
            return;

        coefEditing = false;
        coefReplaceNext = false;
        SetCoefSuspend(box, false);
        CommitCoefBox(box);

        // MO/fa: se vuelve a mostrar con dos decimales.
        if (ReferenceEquals(box, MoFaTextBox) &&
            DataContext is CostoViewModel vm &&
            vm.MoInstalacion is not null &&
            decimal.TryParse(box.Text?.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var moFa))
        {
            // For example, "1,5" becomes "1.5", parses as 1.5 and shows as "1,50" in a culture
            // with a comma decimal separator. The text stays as typed when parsing fails or
            // MoInstalacion is null.
            box.Text = moFa.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        }
    }

    /// <summary>Factores fa: clic (1) selecciona; clic (2) edita desde el final.</summary>
    private void OnCoefCellPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox box || !box.IsEnabled)
            return;

        if (e.ClickCount >= 2)
        {
            coefEnteringEdit = true;
            coefEditing = true;
            coefReplaceNext = false;
            box.Focus();
            box.SelectionLength = 0;
            box.CaretIndex = box.Text.Length;
            coefEnteringEdit = false;
            e.Handled = true;
            return;
        }

        coefEditing = false;
        coefReplaceNext = true;

        if (!box.IsKeyboardFocused)
            box.Focus();
        else
        {
            // The box already had focus, so no GotFocus runs. The original is saved here, and
            // SuspendPush is set again, because MoveCoefCell clears it even when focus stays on
            // this cell.
            coefOriginal = box.Text ?? "";
            SetCoefSuspend(box, true);
        }

        box.SelectAll();
        e.Handled = true;
    }

    private void OnCoefCellPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox box || !box.IsEnabled)
            return;
        if (string.IsNullOrEmpty(e.Text))
            return;

        char ch = e.Text[0];
        // A dot becomes a comma, so either key types the decimal separator; spaces are always
        // rejected.
        if (ch == '.')
            ch = ',';

        // AllowCoefChar judges the whole text this keystroke would produce, not the character
        // alone.
        if (ch == ' ' || !AllowCoefChar(box, ch))
        {
            e.Handled = true;
            return;
        }

        var typed = ch.ToString();
        var current = box.Text ?? "";

        // Texto pre-seleccionado al enfocar (primer clic / tras reemplazo): la 1.ª tecla lo reemplaza.
        if (coefReplaceNext || !coefEditing || box.SelectionLength == current.Length)
        {
            coefReplaceNext = false;
            coefEditing = true;
            box.Text = typed;
            box.CaretIndex = box.Text.Length;
            box.SelectionLength = 0;
            e.Handled = true;
            return;
        }

        // Splices the character the same way as the Go table. For example, "3," with the caret at
        // the end plus typing 5 gives "3,5".
        var start = box.SelectionStart;
        var len = box.SelectionLength;
        if (start < 0 || start > current.Length)
            start = current.Length;
        if (start + len > current.Length)
            len = current.Length - start;

        box.Text = current.Remove(start, len).Insert(start, typed);
        box.CaretIndex = start + typed.Length;
        box.SelectionLength = 0;
        e.Handled = true;
    }

    /// <summary>Ctrl+↑/↓ ajusta la celda; F2 edita; Escape restaura; el resto navega por la tabla.</summary>
    private void OnCoefCellPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+Up/Down is tested before the general Ctrl/Alt pass-through. Up nudges with
        // direction 1 and Down with -1, and the cell then returns to select-all replace mode.
        if (sender is not System.Windows.Controls.TextBox box || !box.IsEnabled)
            return;

        var mod = Keyboard.Modifiers;
        if (mod.HasFlag(ModifierKeys.Control) && e.Key is Key.Up or Key.Down)
        {
            NudgeCoefCell(box, e.Key == Key.Up ? 1 : -1);
            coefEditing = false;
            coefReplaceNext = true;
            box.SelectAll();
            e.Handled = true;
            return;
        }

        if (mod.HasFlag(ModifierKeys.Control) || mod.HasFlag(ModifierKeys.Alt))
            return;

        if (e.Key == Key.F2)
        {
            coefEditing = true;
            coefReplaceNext = false;
            box.SelectionLength = 0;
            box.CaretIndex = box.Text.Length;
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            coefEditing = false;
            coefReplaceNext = true;
            box.Text = coefOriginal;
            box.SelectAll();
            e.Handled = true;
            return;
        }

        // Binds as coefReplaceNext together with Back or Delete; the emptied cell continues in
        // edit mode.
        if (coefReplaceNext && e.Key is Key.Back or Key.Delete)
        {
            coefReplaceNext = false;
            coefEditing = true;
            box.Text = "";
            e.Handled = true;
            return;
        }

        if (coefEditing && e.Key is Key.Left or Key.Right)
            return;

        int delta = 0;
        // Tab / Shift+Tab: entre columnas (tabindex).
        // ↑/↓: misma columna, fila anterior/siguiente.
        // Enter / Shift+Enter: fila siguiente/anterior.
        int rowDelta = 0;
        bool shift = mod.HasFlag(ModifierKeys.Shift);

        // Keys not listed return unhandled and reach the TextBox.
        switch (e.Key)
        {
            case Key.Up:
                rowDelta = -1;
                break;
            case Key.Down:
                rowDelta = 1;
                break;
            case Key.PageUp:
                rowDelta = -5;
                break;
            case Key.PageDown:
                rowDelta = 5;
                break;
            case Key.Enter:
                rowDelta = shift ? -1 : 1;
                break;
            case Key.Tab:
                delta = shift ? -1 : 1;
                break;
            case Key.Left:
                delta = -1;
                break;
            case Key.Right:
                delta = 1;
                break;
            default:
                return;
        }

        MoveCoefCell(box, delta, rowDelta);
        e.Handled = true;
    }

    /// <summary>
    /// Cells tagged d accept digits only, so any separator is rejected there. Other cells accept a
    /// number with at most one comma and at most two digits after it, and a leading comma is
    /// allowed. For example, editing "12,34" with the caret at the end and typing 5 gives "12,345",
    /// which fails on its three decimals.
    /// </summary>
    private bool AllowCoefChar(System.Windows.Controls.TextBox box, char ch)
    {
        if (box.Tag as string == "d")
            return char.IsDigit(ch);

        if (ch == '.')
            ch = ',';
        if (!char.IsDigit(ch) && ch != ',')
            return false;

        var current = box.Text ?? "";
        // Mirrors the replace rule in OnCoefCellPreviewTextInput, which has not changed any flag
        // yet when this runs, so the text checked here equals the text that method then writes.
        bool replaceAll = coefReplaceNext || !coefEditing || box.SelectionLength == current.Length;
        int start = replaceAll ? 0 : box.SelectionStart;
        int len = replaceAll ? current.Length : box.SelectionLength;
        if (start < 0 || start > current.Length)
            start = current.Length;
        if (start + len > current.Length)
            len = current.Length - start;

        var baseText = replaceAll ? "" : current.Remove(start, len);
        var prospective = baseText.Insert(replaceAll ? 0 : start, ch.ToString());
        prospective = prospective.Replace('.', ',');

        if (prospective.Count(c => c == ',') > 1)
            return false;

        var commaIdx = prospective.IndexOf(',');
        if (commaIdx < 0)
            return prospective.All(char.IsDigit);

        var intPart = prospective[..commaIdx];
        var decPart = prospective[(commaIdx + 1)..];
        if (decPart.Length > 2)
            return false;
        if (intPart.Length > 0 && !intPart.All(char.IsDigit))
            return false;
        if (!decPart.All(char.IsDigit))
            return false;

        return true;
    }

    /// <summary>Ctrl+↑/↓: ajusta el valor de la fila o su descuento.</summary>
    private static void NudgeCoefCell(System.Windows.Controls.TextBox box, int direction)
    {
        // SuspendPush is cleared and the typed text committed first, so it reaches the bound
        // source before the nudge. A d cell then calls NudgeDiscount and any other cell calls
        // NudgeValue. SuspendPush is set again because the cell keeps focus. Boxes whose
        // DataContext is not a CoefFactorVm are left untouched.
        if (box.DataContext is not CoefFactorVm vm)
            return;

        SetCoefSuspend(box, false);
        CommitCoefBox(box);

        if (box.Tag as string == "d")
            vm.NudgeDiscount(direction);
        else
            vm.NudgeValue(direction);

        SetCoefSuspend(box, true);
    }

    /// <summary>
    /// No effect when the box's DataContext is not a CoefFactorVm.
    /// </summary>
    private static void SetCoefSuspend(System.Windows.Controls.TextBox box, bool suspend)
    {
        if (box.DataContext is CoefFactorVm vm)
            vm.SuspendPush = suspend;
    }

    private static void CommitCoefBox(System.Windows.Controls.TextBox box)
    {
        box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
    }

    /// <summary>Mueve el foco entre Precio y Costo de la tabla; desde MO/fa baja a la primera fila.</summary>
    private void MoveCoefCell(System.Windows.Controls.TextBox from, int colDelta, int rowDelta)
    {
        // The commit, flag reset and SuspendPush release happen before any focus change. When
        // focus ends up staying on from, it is reselected instead.
        CommitCoefBox(from);
        coefEditing = false;
        coefReplaceNext = true;
        SetCoefSuspend(from, false);
        var rows = CoefRows();

        // From MoFaTextBox only a downward row move leaves, landing on the first Precio cell when
        // it is enabled; a column move keeps focus there and reselects.
        if (ReferenceEquals(from, MoFaTextBox))
        {
            if (rowDelta > 0 && rows.Count > 0)
            {
                var firstPrecio = rows[0].Precio;
                if (firstPrecio.IsEnabled)
                {
                    firstPrecio.Focus();
                    firstPrecio.BringIntoView();
                    firstPrecio.SelectAll();
                    return;
                }
            }
            else
            {
                from.SelectAll();
            }
            return;
        }

        // Column 0 is the Precio box and column 1 the Costo box of a row.
        int row = -1;
        int col = 0;
        for (int r = 0; r < rows.Count; r++)
        {
            if (ReferenceEquals(rows[r].Precio, from))
            {
                row = r;
                col = 0;
                break;
            }
            if (ReferenceEquals(rows[r].Costo, from))
            {
                row = r;
                col = 1;
                break;
            }
        }
        if (row < 0)
        {
            from.SelectAll();
            return;
        }

        int nextCol = col;
        int nextRow = row;

        // Tab from Costo wraps to the next row's Precio, and Shift+Tab from Precio wraps to the
        // previous row's Costo.
        if (colDelta != 0)
        {
            nextCol = col + colDelta;
            if (nextCol > 1)
            {
                nextCol = 0;
                nextRow = row + 1;
            }
            else if (nextCol < 0)
            {
                nextCol = 1;
                nextRow = row - 1;
            }
        }
        else
        {
            nextRow = row + rowDelta;
        }

        // col is the starting column, so Up and Shift+Tab from the first Precio both reach
        // MoFaTextBox, while Up from the first Costo does not.
        if (nextRow < 0 && col == 0 && MoFaTextBox is not null && MoFaTextBox.IsEnabled)
        {
            MoFaTextBox.Focus();
            MoFaTextBox.BringIntoView();
            MoFaTextBox.SelectAll();
            return;
        }

        // Beyond the table focus stays and is reselected; for example, PageDown from row 3 of 6
        // gives row 8.
        if (nextRow < 0 || nextRow >= rows.Count)
        {
            from.SelectAll();
            return;
        }

        var target = nextCol == 0 ? rows[nextRow].Precio : rows[nextRow].Costo;
        if (!target.IsEnabled || ReferenceEquals(target, from))
        {
            from.SelectAll();
            return;
        }

        target.Focus();
        target.BringIntoView();
        target.SelectAll();
    }

    /// <summary>
    /// Pairs each Precio box (tag m) with the next Costo box (tag d) in visual order under
    /// CoefFactorsList; an m box not followed by a d before the next m is dropped. The cache is
    /// rebuilt only when it is empty or a cached Precio is unloaded or no longer found among the
    /// list's descendants.
    /// </summary>
    private List<(System.Windows.Controls.TextBox Precio, System.Windows.Controls.TextBox Costo)> CoefRows()
    {
        var loaded = FindVisualChildren<System.Windows.Controls.TextBox>(CoefFactorsList).ToList();
        if (coefRows is { Count: > 0 } && coefRows.All(r => r.Precio.IsLoaded && loaded.Contains(r.Precio)))
            return coefRows;

        coefRows = new List<(System.Windows.Controls.TextBox Precio, System.Windows.Controls.TextBox Costo)>();
        System.Windows.Controls.TextBox? pendingPrecio = null;
        foreach (var box in FindVisualChildren<System.Windows.Controls.TextBox>(CoefFactorsList))
        {
            if (box.Tag as string == "m")
            {
                pendingPrecio = box;
                continue;
            }
            if (box.Tag as string != "d" || pendingPrecio is null)
                continue;
            coefRows.Add((pendingPrecio, box));
            pendingPrecio = null;
        }
        return coefRows;
    }

    private void OnPrecioFamiliaMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a press on an element whose DataContext is a PrecioFamiliaChipVm arms a drag.
        if (sender is not FrameworkElement { DataContext: PrecioFamiliaChipVm })
            return;
        precioDragArmed = true;
        precioDragStart = e.GetPosition(null);
    }

    private void OnPrecioFamiliaMouseMove(object sender, MouseEventArgs e)
    {
        if (!precioDragArmed || e.LeftButton != MouseButtonState.Pressed)
            return;
        var pos = e.GetPosition(null);
        // The drag starts once the pointer moves 4 pixels or more on either axis. For example, a
        // move of 3 and 3 does nothing, while 4 and 0 starts it.
        if (Math.Abs(pos.X - precioDragStart.X) < 4 && Math.Abs(pos.Y - precioDragStart.Y) < 4)
            return;

        // Disarmed before DoDragDrop, so further moves during the same press start no second drag.
        precioDragArmed = false;
        if (sender is not FrameworkElement { DataContext: PrecioFamiliaChipVm chip })
            return;

        // The chip is stored under its own type, the key that OnCoefRowDragOver and OnCoefRowDrop
        // look up.
        var data = new System.Windows.DataObject(typeof(PrecioFamiliaChipVm), chip);
        System.Windows.DragDrop.DoDragDrop(sender as System.Windows.DependencyObject ?? this, data, System.Windows.DragDropEffects.Move);
    }

    private void OnCoefRowDragOver(object sender, DragEventArgs e)
    {
        // Only a chip payload gets the Move effect; anything else shows None.
        e.Effects = e.Data.GetDataPresent(typeof(PrecioFamiliaChipVm))
            ? System.Windows.DragDropEffects.Move
            : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    private void OnCoefRowDrop(object sender, DragEventArgs e)
    {
        if (DataContext is not CostoViewModel vm)
            return;
        if (e.Data.GetData(typeof(PrecioFamiliaChipVm)) is not PrecioFamiliaChipVm chip)
            return;

        // A drop on an element whose DataContext is not a CoefFactorVm passes a null target key.
        string? targetKey = sender is FrameworkElement { DataContext: CoefFactorVm coef }
            ? coef.FamilyKey
            : null;
        vm.MovePrecioFamilia(chip, targetKey);
        e.Handled = true;
    }

    /// <summary>
    /// Lazy depth-first walk that yields each match before its descendants and also descends into
    /// matches; CoefRows pairing and GoSheetRows row order depend on this order.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
                yield return match;
            foreach (var desc in FindVisualChildren<T>(child))
                yield return desc;
        }
    }
}
