/*
 * Lets the user build a formula cell reference from the keyboard while editing a formula cell.
 * Arrow keys move a pick position over rows and sector columns. Each move writes a token such as
 * F3C2 into the text box, replacing the token from the previous move. The references found in the
 * text are then mapped back onto rows as highlighted target offsets. A pick starts in
 * HandleSectorPick and ends in FinalizeSectorPick, so the next move inserts a fresh token;
 * OnCellEditEnding also clears the highlights and the remembered last position.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;

namespace MileTo.Wpf.Features.Cubicacion;

internal sealed class CubicacionSectorFormulaController
{
    /// <summary>
    /// Zero-based row of the active pick; -1 means no pick is in progress, which
    /// IsPickingInProgress and HandleSectorPick both test.
    /// </summary>
    private int _sectorPickRow = -1;
    private int _sectorPickCol = -1;
    /// <summary>
    /// Start of the token span that the next move replaces; -1 tells ApplySectorPick to take the
    /// span from the selection or the caret.
    /// </summary>
    private int _sectorPickTokenStart = -1;
    /// <summary>
    /// The last picked cell outlives FinalizeSectorPick, so a new pick in the same edit resumes
    /// from it; only OnCellEditEnding resets it.
    /// </summary>
    private int _sectorLastPickedRow = -1;
    private int _sectorLastPickedCol = -1;
    /// <summary>
    /// Row indices that currently carry highlight offsets, kept so they can be cleared even after
    /// the text no longer references them.
    /// </summary>
    private readonly HashSet<int> _sectorHighlightedRows = [];
    private int _sectorPickTokenLength;

    /// <summary>
    /// Matches F&lt;row&gt;C&lt;col&gt; anywhere in the text, with either letter case; both numbers
    /// are 1-based, so F1C1 is row 0, offset 0.
    /// </summary>
    private static readonly Regex SectorCellReferenceRegex = new(@"[Ff](\d+)[Cc](\d+)", RegexOptions.Compiled);

    public bool IsPickingInProgress => _sectorPickRow >= 0;

    public void OnCellEditEnding(CubicacionViewModel vm)
    {
        if (_sectorPickRow >= 0)
            FinalizeSectorPick();

        ClearAllSectorReferenceHighlights(vm);
        _sectorLastPickedRow = -1;
        _sectorLastPickedCol = -1;
    }

    public void FinalizeSectorPick()
    {
        _sectorPickRow = -1;
        _sectorPickCol = -1;
        _sectorPickTokenStart = -1;
        _sectorPickTokenLength = 0;
    }

    public void ClearAllSectorReferenceHighlights(CubicacionViewModel vm)
    {
        if (vm is not null)
        {
            foreach (var idx in _sectorHighlightedRows)
            {
                // Indices are bounds-checked because rows may have been removed since they were
                // highlighted.
                if (idx >= 0 && idx < vm.Rows.Count)
                    vm.Rows[idx].ClearFormulaPickTargetOffsets();
            }
        }

        _sectorHighlightedRows.Clear();
    }

    public static bool EndsWithFormulaOperator(TextBox textBox)
    {
        int pos = textBox.CaretIndex;
        // A caret at 0 has no preceding character, and the upper check guards the indexer against
        // a stale caret.
        if (pos <= 0 || pos > textBox.Text.Length)
            return false;
        char c = textBox.Text[pos - 1];
        return c is '+' or '-' or '*' or '/' or '(' or '=';
    }

    /// <summary>
    /// Besides following an operator, a pick may start at the end of text that already holds a
    /// reference; HandleSectorPick then appends '+' before the new token.
    /// </summary>
    public static bool CanStartSectorPick(TextBox textBox)
        => EndsWithFormulaOperator(textBox)
           || (textBox.CaretIndex == textBox.Text.Length && SectorCellReferenceRegex.IsMatch(textBox.Text));

    public void HandleSectorPick(
        Key key,
        TextBox textBox,
        CubicacionViewModel vm,
        DataGrid resourceGrid,
        IList<DataGridColumn> sectorColumns)
    {
        if (vm.Rows.Count == 0)
            return;

        if (_sectorPickRow < 0)
        {
            // For example, "F1C1" with the caret at 4 becomes "F1C1+" with the caret at 5, so the
            // new token is added to the formula instead of being glued onto it.
            if (!EndsWithFormulaOperator(textBox) && textBox.CaretIndex == textBox.Text.Length)
            {
                int insPos = textBox.Text.Length;
                textBox.Text = textBox.Text.Insert(insPos, "+");
                textBox.CaretIndex = insPos + 1;
            }

            if (_sectorLastPickedRow >= 0)
            {
                _sectorPickRow = _sectorLastPickedRow;
                _sectorPickCol = _sectorLastPickedCol;
            }
            else
            {
                // With no earlier pick, the grid's current cell seeds the position; an item not
                // found in vm.Rows or a non-sector column falls back to 0.
                _sectorPickRow = resourceGrid.CurrentCell.Item is CubicacionRowVm vmRow
                    ? vm.Rows.IndexOf(vmRow)
                    : 0;
                if (_sectorPickRow < 0)
                    _sectorPickRow = 0;

                var col = resourceGrid.CurrentCell.Column;
                int colIdx = sectorColumns.IndexOf(col);
                _sectorPickCol = colIdx >= 0 ? colIdx : 0;
            }
        }

        // The first key press both seeds the position and moves it; for example, a current cell on
        // row 2 followed by Down picks row 3. Moves clamp at the grid edges, and other keys leave
        // the position unchanged.
        int maxOffset = sectorColumns.Count - 1;
        switch (key)
        {
            case Key.Up:
                _sectorPickRow = Math.Max(0, _sectorPickRow - 1);
                break;
            case Key.Down:
                _sectorPickRow = Math.Min(vm.Rows.Count - 1, _sectorPickRow + 1);
                break;
            case Key.Left:
                _sectorPickCol = Math.Max(0, _sectorPickCol - 1);
                break;
            case Key.Right:
                _sectorPickCol = Math.Min(maxOffset, _sectorPickCol + 1);
                break;
        }

        ApplySectorPick(textBox, _sectorPickRow, _sectorPickCol, vm);
    }

    public void ApplySectorPick(TextBox textBox, int rowIndex, int colOffset, CubicacionViewModel vm)
    {
        _sectorLastPickedRow = rowIndex;
        _sectorLastPickedCol = colOffset;

        string expression = $"F{rowIndex + 1}C{colOffset + 1}";
        // On the first apply of a pick, a selection is replaced; otherwise the token is inserted
        // at the caret with nothing removed.
        if (_sectorPickTokenStart < 0)
        {
            if (textBox.SelectionLength > 0)
            {
                _sectorPickTokenStart = textBox.SelectionStart;
                _sectorPickTokenLength = textBox.SelectionLength;
            }
            else
            {
                _sectorPickTokenStart = Math.Clamp(textBox.CaretIndex, 0, textBox.Text.Length);
                _sectorPickTokenLength = 0;
            }
        }

        string text = textBox.Text;
        // Clamping guards against text that shrank between moves; the removal length is cut to
        // what remains after the start.
        _sectorPickTokenStart = Math.Min(_sectorPickTokenStart, text.Length);
        int safeLength = Math.Min(_sectorPickTokenLength, Math.Max(0, text.Length - _sectorPickTokenStart));
        // Example: "=A+" with the start at 3 and length 0 becomes "=A+F2C1"; the next Right turns
        // it into "=A+F2C2".
        text = text.Remove(_sectorPickTokenStart, safeLength).Insert(_sectorPickTokenStart, expression);

        textBox.Text = text;
        // Remembering the inserted length makes the next move replace exactly this token.
        _sectorPickTokenLength = expression.Length;
        textBox.CaretIndex = _sectorPickTokenStart + _sectorPickTokenLength;

        RefreshSectorReferenceHighlights(textBox, vm);
        textBox.Focus();
    }

    public void RefreshSectorReferenceHighlights(TextBox textBox, CubicacionViewModel vm)
    {
        var rowToOffsets = new Dictionary<int, HashSet<int>>();
        foreach (Match m in SectorCellReferenceRegex.Matches(textBox.Text))
        {
            // TryParse rejects digit runs too long for int, so such references are skipped instead
            // of throwing.
            if (!int.TryParse(m.Groups[1].Value, out int r) || !int.TryParse(m.Groups[2].Value, out int cOffset))
                continue;
            int rowIndex = r - 1;
            if (rowIndex < 0 || rowIndex >= vm.Rows.Count)
                continue;
            if (!rowToOffsets.TryGetValue(rowIndex, out var offsets))
            {
                offsets = [];
                rowToOffsets[rowIndex] = offsets;
            }
            // Column offsets are not range-checked here; duplicates collapse in the set.
            offsets.Add(cOffset - 1);
        }

        // Rows that are no longer referenced are cleared; rows still referenced are cleared below
        // before their offsets are re-added.
        foreach (var idx in _sectorHighlightedRows)
        {
            if (!rowToOffsets.ContainsKey(idx) && idx >= 0 && idx < vm.Rows.Count)
                vm.Rows[idx].ClearFormulaPickTargetOffsets();
        }

        foreach (var (idx, offsets) in rowToOffsets)
        {
            var row = vm.Rows[idx];
            row.ClearFormulaPickTargetOffsets();
            foreach (int colOffset in offsets)
                row.AddFormulaPickTargetOffset(colOffset);
        }

        _sectorHighlightedRows.Clear();
        foreach (var idx in rowToOffsets.Keys)
            _sectorHighlightedRows.Add(idx);
    }
}
