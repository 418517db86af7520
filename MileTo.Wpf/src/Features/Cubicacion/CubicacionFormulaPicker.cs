/*
 * Lets the user build a quantity formula or a unit reference by clicking grid rows while a text
 * box has focus, and keeps all of that editing state in static fields shared by every caller. On
 * the quantity side, SetActiveCantBox captures the box and its starting text, and each pick writes
 * a token such as C3 into it. The recorded token start and length let the next click overwrite
 * that token instead of appending, until an operator key or a delete resets them. On the unit
 * side, ApplyUnidadPick writes a +U{n} reference, and CommitUnidadPick resolves it through
 * CubicacionPartidaHelper into uppercase text on the view model, while CancelUnidadPick reverts
 * it. Row highlighting is driven by the IsCantPickTarget and IsFormulaPickTarget flags, and
 * Finalize, Cancel and Commit clear the state so the next box starts fresh.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Al hacer clic en una celda de Cantidades o Unidad, se inserta la referencia C#/R#/F# en el cuadro activo.
/// </summary>
internal static class CubicacionFormulaPicker
{
    /// <summary>
    /// Zero-based row index of the last quantity pick, or -1 when none is in progress; while it is
    /// 0 or more, IsFormulaMode reports true and the next click replaces the token instead of
    /// adding a term.
    /// </summary>
    private static int _cantPickIndex = -1;
    /// <summary>
    /// Length of the token last written into the quantity box; with the start position it marks the
    /// text that a follow-up click or RemoveCantPickToken removes.
    /// </summary>
    private static int _cantPickTokenLength;
    /// <summary>
    /// Position of that token in the box text, or -1 when there is none to replace.
    /// </summary>
    private static int _cantPickTokenStart = -1;
    private static TextBox? _activeCantBox;
    /// <summary>
    /// Text restored by CancelCantPick when no view model is passed; it is captured by
    /// SetActiveCantBox.
    /// </summary>
    private static string _cantOriginalText = "";
    /// <summary>
    /// Raised while the grid scrolls to a picked row and lowered from a queued dispatcher callback,
    /// so focus changes in between do not commit; CommitUnidadPick returns early while it is set
    /// unless forced.
    /// </summary>
    private static bool _suppressLostFocusCommit;
    private static int _unidadPickIndex = -1;
    private static TextBox? _activeUnidadBox;
    private static string _unidadOriginalText = "";
    private static readonly Regex UnidadRefRegex = new(@"^[\+=]?[UuCcRrFf](?<idx>\d+)$", RegexOptions.Compiled);
    /// <summary>
    /// Suggestion source for FilterUnidadSuggestions; its order is also the order of equally ranked
    /// results.
    /// </summary>
    public static readonly UnidadSuggestion[] StandardUnidades =
    [
        new("ML", "Metro lineal"),
        new("UN", "Unidad"),
        new("GL", "Global"),
        new("PTO", "Punto"),
        new("M2", "Metro cuadrado"),
        new("M3", "Metro cúbico"),
        new("KG", "Kilogramo"),
        new("ROLLO", "Rollo"),
        new("TRAMO", "Tramo"),
        new("KIT", "Kit"),
        new("JGO", "Juego"),
        new("PZA", "Pieza")
    ];

    public record UnidadSuggestion(string Code, string Description);

    public static bool SuppressLostFocusCommit => _suppressLostFocusCommit;
    public static int CantPickIndex => _cantPickIndex;

    public static int UnidadPickIndex => _unidadPickIndex;
    public static TextBox? ActiveUnidadBox => _activeUnidadBox;
    public static bool IsUnidadActive => _activeUnidadBox is not null;

    public static TextBox? ActiveCantBox => _activeCantBox;

    public static bool IsCantActive => _activeCantBox is not null;

    /// <summary>
    /// The selected partida's stored formula takes precedence over the box text, so the box shows
    /// something like +C1+C3 rather than a computed value; the pick state is reset so the first
    /// click inserts instead of replacing.
    /// </summary>
    public static void SetActiveCantBox(TextBox? box, CubicacionViewModel? vm = null)
    {
        _activeCantBox = box;
        if (box is null)
            return;

        if (vm?.SelectedPartida is not null && !string.IsNullOrWhiteSpace(vm.SelectedPartida.CantidadFormula))
        {
            box.Text = vm.SelectedPartida.CantidadFormula;
            _cantOriginalText = vm.SelectedPartida.CantidadFormula;
        }
        else
        {
            _cantOriginalText = box.Text ?? "";
        }

        _cantPickIndex = -1;
        _cantPickTokenStart = -1;
        _cantPickTokenLength = 0;
    }

    /// <summary>
    /// Comma and semicolon count as operators because they separate arguments; '(' counts but ')'
    /// does not, so a pick after a closing parenthesis is joined with a '+'.
    /// </summary>
    public static bool IsOperatorChar(char ch) => ch switch
    {
        '(' or '*' or '+' or ',' or '-' or '/' or ';' or '=' or '^' => true,
        _ => false
    };

    /// <summary>
    /// Deleting or pressing an arithmetic key ends the replace cycle, so the next click starts a
    /// new term instead of overwriting the previous token.
    /// </summary>
    public static void NotifyCantKeyDown(Key key)
    {
        if (key is Key.Back or Key.Delete
            or Key.Multiply or Key.Add or Key.Subtract or Key.Divide
            or Key.OemPlus or Key.OemMinus)
        {
            _cantPickIndex = -1;
            _cantPickTokenStart = -1;
            _cantPickTokenLength = 0;
        }
    }

    /// <summary>
    /// Covers typed characters that have no dedicated key check, such as '^' or '('; the first
    /// operator found is enough to end the replace cycle.
    /// </summary>
    public static void NotifyCantTextInput(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return;
        for (var i = 0; i < text.Length; i++)
        {
            if (IsOperatorChar(text[i]))
            {
                _cantPickIndex = -1;
                _cantPickTokenStart = -1;
                _cantPickTokenLength = 0;
                return;
            }
        }
    }

    /// <summary>
    /// Trailing whitespace is ignored, so "2+ " counts as ending with an operator.
    /// </summary>
    public static bool EndsWithOperator(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var t = text.TrimEnd();
        return t.Length > 0 && IsOperatorChar(t[^1]);
    }

    /// <summary>
    /// A box counts as a formula while a pick is active, when its text starts with + or =, or when
    /// it contains an arithmetic sign anywhere.
    /// </summary>
    public static bool IsFormulaMode(TextBox? box)
    {
        if (box is null)
            return false;
        if (_cantPickIndex >= 0)
            return true;
        var t = (box.Text ?? "").Trim();
        if (t.StartsWith('+') || t.StartsWith('='))
            return true;
        // Because '-' is included, a plain negative value such as -3 is also treated as a formula.
        return t.IndexOfAny(['+', '-', '*', '/', '^', '(']) >= 0;
    }

    // === UNIDAD PICK ===

    public static void SetActiveUnidadBox(TextBox? box, CubicacionViewModel? vm = null)
    {
        _activeUnidadBox = box;
        var t = (box?.Text ?? "").Trim();
        // A plain unit in the box becomes the revert value, falling back to the view model's unit
        // when the box is empty.
        if (!t.StartsWith('+') && !t.StartsWith('='))
        {
            if (!string.IsNullOrEmpty(t))
                _unidadOriginalText = t;
            else if (!string.IsNullOrEmpty(vm?.PartidaUnidad))
                _unidadOriginalText = vm!.PartidaUnidad;
            else
                _unidadOriginalText = t; // empty
        }
        else if (string.IsNullOrEmpty(_unidadOriginalText) || _unidadOriginalText.StartsWith('+') || _unidadOriginalText.StartsWith('='))
        {
            _unidadOriginalText = vm?.PartidaUnidad ?? "";
        }
        _unidadPickIndex = -1;
    }

    /// <summary>
    /// Clears both highlight flags on every row and both pick indexes, but leaves the token
    /// position and the active boxes untouched.
    /// </summary>
    public static void ClearCantPickHighlight(IReadOnlyList<CubicacionRowVm>? rows, DataGrid? grid = null)
    {
        if (rows is not null)
        {
            for (var i = 0; i < rows.Count; i++)
            {
                if (rows[i].IsCantPickTarget)
                    rows[i].IsCantPickTarget = false;
                if (rows[i].IsFormulaPickTarget)
                    rows[i].IsFormulaPickTarget = false;
            }
        }
        _cantPickIndex = -1;
        _unidadPickIndex = -1;
    }

    /// <summary>
    /// Ends a quantity pick and keeps whatever formula is now in the box.
    /// </summary>
    public static void FinalizeCantPick(IReadOnlyList<CubicacionRowVm>? rows, DataGrid? grid = null)
    {
        ClearCantPickHighlight(rows, grid);
        _cantPickIndex = -1;
        _cantPickTokenStart = -1;
        _cantPickTokenLength = 0;
        _activeCantBox = null;
    }

    /// <summary>
    /// The revert source is chosen in order: the view model's quantity text, then the saved
    /// original text with everything selected, and otherwise only the inserted token is removed.
    /// </summary>
    public static void CancelCantPick(TextBox? box, IReadOnlyList<CubicacionRowVm>? rows, CubicacionViewModel? vm = null, DataGrid? grid = null)
    {
        var tb = box ?? _activeCantBox;
        if (tb is not null && vm is not null)
            tb.Text = vm.PartidaCantidadText;
        else if (tb is not null && !string.IsNullOrEmpty(_cantOriginalText))
        {
            tb.Text = _cantOriginalText;
            tb.SelectAll();
        }
        else if (tb is not null)
            RemoveCantPickToken(tb);

        ClearCantPickHighlight(rows, grid);
        _cantPickIndex = -1;
        _cantPickTokenStart = -1;
        _cantPickTokenLength = 0;
        _activeCantBox = null;
    }

    /// <summary>
    /// The removed length is clamped to the text that remains: "+C12" with start 1 and length 3
    /// becomes "+", with the caret at 1.
    /// </summary>
    public static void RemoveCantPickToken(TextBox box)
    {
        if (box is null || _cantPickTokenLength <= 0 || _cantPickTokenStart < 0)
            return;
        var t = box.Text ?? "";
        var len = Math.Min(_cantPickTokenLength, t.Length - _cantPickTokenStart);
        if (len <= 0)
            return;
        box.Text = t.Remove(_cantPickTokenStart, len);
        box.CaretIndex = _cantPickTokenStart;
        _cantPickTokenLength = 0;
    }

    /// <summary>
    /// The row index is clamped, so requests past either end stay on the first or last row; the
    /// branches below either replace the current token, replace the whole text, or choose an
    /// insertion point.
    /// </summary>
    public static void ApplyCantPick(TextBox? box, int newIndex, IReadOnlyList<CubicacionRowVm>? rows, DataGrid grid, DataGridColumn? col = null)
    {
        if (box is null || rows is null || rows.Count == 0)
            return;
        newIndex = Math.Clamp(newIndex, 0, rows.Count - 1);
        var token = $"C{newIndex + 1}";
        var text = box.Text ?? "";
        var caret = Math.Clamp(box.CaretIndex, 0, text.Length);
        // && binds tighter than ||, so this is true when the character before the caret is an
        // operator or when the whole text ends with one.
        var fromOperator = caret > 0 && IsOperatorChar(text[caret - 1]) || EndsWithOperator(text);

        // This is the replace step for consecutive picks: "+C3" with start 1, length 2 and
        // newIndex 4 becomes "+C5".
        if (!fromOperator && _cantPickIndex >= 0 && _cantPickTokenStart >= 0 && _cantPickTokenStart <= text.Length)
        {
            var len = Math.Min(_cantPickTokenLength, text.Length - _cantPickTokenStart);
            var cur = text.Remove(_cantPickTokenStart, Math.Max(len, 0)).Insert(_cantPickTokenStart, token);
            box.Text = cur;
            _cantPickTokenLength = token.Length;
            _cantPickIndex = newIndex;
            box.CaretIndex = _cantPickTokenStart + _cantPickTokenLength;
            UpdateCantGridHighlight(newIndex, rows, grid, col);
            return;
        }

        // When the whole text is selected, it is replaced by a fresh formula such as +C2.
        if (box.SelectionLength > 0 && box.SelectionLength == text.Length)
        {
            box.Text = "+" + token;
            _cantPickTokenStart = 1;
            _cantPickTokenLength = token.Length;
            _cantPickIndex = newIndex;
            box.CaretIndex = box.Text.Length;
            UpdateCantGridHighlight(newIndex, rows, grid, col);
            return;
        }

        if (fromOperator)
        {
            // With the caret at 0 but a trailing operator, the token goes at the end of the text.
            _cantPickTokenStart = caret > 0 ? caret : text.Length;
            _cantPickTokenLength = 0;
        }
        else if (box.SelectionLength > 0)
        {
            _cantPickTokenStart = box.SelectionStart;
            _cantPickTokenLength = box.SelectionLength;
        }
        else if (string.IsNullOrEmpty(text) || text == "0" || text == "0,00")
        {
            box.Text = "+";
            text = "+";
            _cantPickTokenStart = 1;
            _cantPickTokenLength = 0;
        }
        else
        {
            // Otherwise the existing value stays as the first term and a '+' join is appended.
            var join = "+";
            text += join;
            box.Text = text;
            _cantPickTokenStart = text.Length;
            _cantPickTokenLength = 0;
        }

        // This shared insertion removes the selected span, if any, and writes the token: "5+" with
        // start 2 and length 0 becomes "5+C1".
        var cur2 = box.Text ?? "";
        var ins = Math.Clamp(_cantPickTokenStart, 0, cur2.Length);
        var len2 = Math.Min(_cantPickTokenLength, cur2.Length - ins);
        var final = cur2.Remove(ins, Math.Max(len2, 0)).Insert(ins, token);
        box.Text = final;
        _cantPickTokenStart = ins;
        _cantPickTokenLength = token.Length;
        _cantPickIndex = newIndex;
        box.CaretIndex = _cantPickTokenStart + _cantPickTokenLength;

        UpdateCantGridHighlight(newIndex, rows, grid, col);
    }

    /// <summary>
    /// Sets the row flags so only the target row is highlighted, then scrolls to it with focus
    /// commits suppressed.
    /// </summary>
    private static void UpdateCantGridHighlight(int index, IReadOnlyList<CubicacionRowVm>? rows, DataGrid? grid, DataGridColumn? col = null)
    {
        _cantPickIndex = index;
        if (rows is not null)
            for (var i = 0; i < rows.Count; i++)
            {
                rows[i].IsCantPickTarget = i == _cantPickIndex;
                if (rows[i].IsFormulaPickTarget)
                    rows[i].IsFormulaPickTarget = false;
            }
        _suppressLostFocusCommit = true;
        try
        {
            // SIEMPRE scroll a la fila seleccionada (visual feedback en tiempo real)
            if (grid is not null && _cantPickIndex >= 0 && rows is not null && _cantPickIndex < rows.Count)
            {
                // Any exception from scrolling is swallowed so the focus restoration below still
                // runs.
                try { grid.ScrollIntoView(rows[_cantPickIndex]); } catch { }
            }
        }
        finally
        {
            // Restaurar LostFocus SIEMPRE, incluso si ScrollIntoView lanza excepción
            if (_activeCantBox is not null)
            {
                _activeCantBox.Focus();
                System.Windows.Input.Keyboard.Focus(_activeCantBox);
                // Focus is set immediately and again at Input priority, after the scroll's own
                // focus changes; the suppress flag stays raised until this queued callback runs.
                _activeCantBox.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _activeCantBox?.Focus();
                    if (_activeCantBox is not null) System.Windows.Input.Keyboard.Focus(_activeCantBox);
                    _suppressLostFocusCommit = false;
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                _suppressLostFocusCommit = false;
            }
        }
    }

    /// <summary>
    /// An active pick wins; otherwise the first U, C, R or F reference is parsed, so "+U3" gives 2
    /// and "U0" gives -1.
    /// </summary>
    public static int GetCurrentUnidadIndex(TextBox? tb)
    {
        if (_unidadPickIndex >= 0)
            return _unidadPickIndex;
        if (tb is null)
            return -1;
        var txt = (tb.Text ?? "").Trim();
        var m = Regex.Match(txt, @"[UuCcRrFf](?<idx>\d+)");
        if (m.Success && int.TryParse(m.Groups["idx"].Value, out var n))
            return n - 1;
        return -1;
    }

    /// <summary>
    /// The last reference is used, so "+C2*F4" gives 3; \b requires a non-word character after the
    /// digits, which means F4 inside "F4C2" does not match while C2 does.
    /// </summary>
    public static int GetCurrentCantIndex(TextBox? tb)
    {
        if (_cantPickIndex >= 0)
            return _cantPickIndex;
        if (tb is null)
            return -1;
        var txt = (tb.Text ?? "").Trim();
        var matches = Regex.Matches(txt, @"[CcRrFf](?<idx>\d+)\b");
        if (matches.Count > 0 && int.TryParse(matches[^1].Groups["idx"].Value, out var n))
            return n - 1;
        return -1;
    }

    /// <summary>
    /// The whole text is replaced by the reference, for example index 0 writes +U1, and the row is
    /// highlighted with IsFormulaPickTarget instead of the quantity flag.
    /// </summary>
    public static void ApplyUnidadPick(TextBox? box, int newIndex, IReadOnlyList<CubicacionRowVm>? rows, DataGrid grid, DataGridColumn? col = null)
    {
        if (box is null || rows is null || rows.Count == 0)
            return;
        newIndex = Math.Clamp(newIndex, 0, rows.Count - 1);
        _unidadPickIndex = newIndex;
        var token = $"+U{newIndex + 1}";
        box.Text = token;
        box.CaretIndex = box.Text.Length;

        if (rows is not null)
            for (var i = 0; i < rows.Count; i++)
            {
                rows[i].IsFormulaPickTarget = i == _unidadPickIndex;
                if (rows[i].IsCantPickTarget) rows[i].IsCantPickTarget = false;
            }
        _suppressLostFocusCommit = true;
        try
        {
            if (grid is not null && rows is not null && _unidadPickIndex >= 0 && _unidadPickIndex < rows.Count)
            {
                try { grid.ScrollIntoView(rows[_unidadPickIndex]); } catch { }
            }
        }
        finally
        {
            box.Focus();
            System.Windows.Input.Keyboard.Focus(box);
            // This deferred refocus mirrors UpdateCantGridHighlight and lowers the suppress flag
            // only after queued input work has run.
            box.Dispatcher.BeginInvoke(new Action(() => { box.Focus(); System.Windows.Input.Keyboard.Focus(box); _suppressLostFocusCommit = false; }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// A resolved reference is written in uppercase to both the box and the view model, blank text
    /// clears both, and plain text is uppercased.
    /// </summary>
    public static void CommitUnidadPick(TextBox? box, CubicacionViewModel? vm, DataGrid? grid = null, bool force = false)
    {
        if (!force && _suppressLostFocusCommit)
            return;
        if (vm is null)
            return;
        var tb = box ?? _activeUnidadBox;
        var text = (tb?.Text ?? "").Trim();

        var resolved = CubicacionPartidaHelper.ResolveUnidadReference(text, vm.Rows);
        if (!string.IsNullOrWhiteSpace(resolved))
        {
            resolved = resolved.ToUpperInvariant();
            if (tb is not null) tb.Text = resolved;
            vm.PartidaUnidadText = resolved;
        }
        else if (string.IsNullOrWhiteSpace(text))
        {
            if (tb is not null) tb.Text = "";
            vm.PartidaUnidadText = "";
        }
        else if (!text.StartsWith('+') && !text.StartsWith('='))
        {
            text = text.ToUpperInvariant();
            if (tb is not null) tb.Text = text;
            vm.PartidaUnidadText = text;
        }

        ClearCantPickHighlight(vm.Rows, grid);
        _unidadPickIndex = -1;
        _activeUnidadBox = null;
    }

    /// <summary>
    /// Unlike IsFormulaMode, only a leading + or = counts here, not operators elsewhere in the
    /// text.
    /// </summary>
    public static bool IsUnidadFormulaMode(TextBox? box)
    {
        if (box is null)
            return false;
        if (_unidadPickIndex >= 0)
            return true;
        var t = (box.Text ?? "").TrimStart();
        return t.StartsWith('+') || t.StartsWith('=');
    }

    /// <summary>
    /// Matches the query against the start of a code, anywhere in a code, or anywhere in a
    /// description, and puts code-prefix matches first while keeping array order otherwise: "m"
    /// yields ML, M2, M3, KG, TRAMO.
    /// </summary>
    public static IReadOnlyList<UnidadSuggestion> FilterUnidadSuggestions(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return StandardUnidades;
        var q = query.Trim();
        return StandardUnidades
            .Where(u => u.Code.StartsWith(q, StringComparison.OrdinalIgnoreCase)
                     || u.Code.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                     || u.Description.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderByDescending(u => u.Code.StartsWith(q, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// The popup closes for empty text or a reference, and otherwise opens at the box with the
    /// first suggestion preselected.
    /// </summary>
    public static void ShowUnidadSuggestions(TextBox tb, System.Windows.Controls.Primitives.Popup popup, System.Windows.Controls.ListBox list)
    {
        var text = (tb.Text ?? "").Trim();
        if (string.IsNullOrEmpty(text) || text.StartsWith('+') || text.StartsWith('='))
        {
            popup.IsOpen = false;
            return;
        }
        var filtered = FilterUnidadSuggestions(text);
        if (filtered.Count > 0)
        {
            popup.PlacementTarget = tb;
            list.ItemsSource = filtered;
            list.SelectedIndex = 0;
            popup.IsOpen = true;
        }
        else
            popup.IsOpen = false;
    }

    public static void CancelUnidadPick(TextBox? box, IReadOnlyList<CubicacionRowVm>? rows, CubicacionViewModel? vm = null, DataGrid? grid = null)
    {
        var tb = box ?? _activeUnidadBox;
        // A reference or empty original is not a usable revert value, so the view model's unit is
        // used in that case.
        var revert = (string.IsNullOrEmpty(_unidadOriginalText) || _unidadOriginalText.StartsWith('+') || _unidadOriginalText.StartsWith('=')) ? (vm?.PartidaUnidad ?? "") : _unidadOriginalText;
        if (tb is not null)
        {
            tb.Text = revert;
            tb.SelectAll();
            tb.Focus();
        }
        if (vm is not null)
            vm.PartidaUnidadText = revert;

        ClearCantPickHighlight(rows ?? vm?.Rows, grid);
        _unidadPickIndex = -1;
        _activeUnidadBox = null;
        // The revert value becomes the new original, so a second cancel restores the same text.
        _unidadOriginalText = revert;
    }

    /// <summary>
    /// Copies the row's literal unit rather than a reference and returns false when the row has
    /// none; the view model is updated only when the box is the unit header box or is tagged
    /// PartidaUnidad.
    /// </summary>
    public static bool TryPickUnidad(TextBox? focusedTb, CubicacionRowVm? targetRow, TextBox? unidadHeaderBox, CubicacionViewModel? vm)
    {
        if (focusedTb is null || targetRow is null || string.IsNullOrWhiteSpace(targetRow.Unidad))
            return false;

        // Inserta la unidad puntual de la fila.
        focusedTb.Text = targetRow.Unidad;
        if (vm is not null && (focusedTb == unidadHeaderBox || (focusedTb.Tag as string) == "PartidaUnidad"))
            vm.PartidaUnidadText = targetRow.Unidad;

        // Selecting all is queued at Input priority so it happens after the focus change below has
        // been processed.
        focusedTb.Dispatcher.BeginInvoke(new Action(() => focusedTb.SelectAll()), System.Windows.Threading.DispatcherPriority.Input);
        focusedTb.Focus();
        return true;
    }

    /// <summary>
    /// Out-of-range rows are ignored rather than clamped; blank text, "0" and "0,00" are compared
    /// after trimming.
    /// </summary>
    public static void PickCantCell(TextBox? box, int rowIndex, IReadOnlyList<CubicacionRowVm>? rows, DataGrid grid, DataGridColumn colCant)
    {
        if (box is null || rows is null || rowIndex < 0 || rowIndex >= rows.Count)
            return;

        var token = $"C{rowIndex + 1}";
        var text = box.Text ?? "";

        // 1) Fully selected / blank -> fresh formula: +C{n}
        if ((box.SelectionLength > 0 && box.SelectionLength == text.Length)
            || string.IsNullOrEmpty(text.Trim())
            || text.Trim() == "0"
            || text.Trim() == "0,00")
        {
            box.Text = "+" + token;
            _cantPickTokenStart = 1;
            _cantPickTokenLength = token.Length;
            _cantPickIndex = rowIndex;
            box.CaretIndex = box.Text.Length;
        }
        else
        {
            // 1.5) Caret right after an operator: insert at the caret (do NOT replace).
            var caret = Math.Clamp(box.CaretIndex, 0, text.Length);
            // In this branch the token is inserted at the caret without replacing any selection.
            var afterOperator = caret > 0 && IsOperatorChar(text[caret - 1]) || EndsWithOperator(text);
            if (afterOperator)
            {
                var at = caret > 0 ? caret : text.Length;
                box.Text = text.Insert(at, token);
                _cantPickTokenStart = at;
                _cantPickTokenLength = token.Length;
                _cantPickIndex = rowIndex;
                box.CaretIndex = at + token.Length;
            }
            else if (_cantPickIndex >= 0 && _cantPickTokenStart >= 0 && _cantPickTokenStart <= text.Length)
            {
                // 2) Consecutive click on a different row (no operator typed in between): REPLACE.
                var len = Math.Min(_cantPickTokenLength, text.Length - _cantPickTokenStart);
                box.Text = text.Remove(_cantPickTokenStart, Math.Max(len, 0)).Insert(_cantPickTokenStart, token);
                _cantPickTokenLength = token.Length;
                _cantPickIndex = rowIndex;
                box.CaretIndex = _cantPickTokenStart + token.Length;
            }
            else
            {
                // 3) First pick after a value: ALWAYS APPEND a new term after a single '+' join.
                var join = (text.EndsWith('+') || text.EndsWith('-') || text.EndsWith('*') || text.EndsWith('/')) ? "" : "+";
                var tokenStart = text.Length + join.Length;
                box.Text = text + join + token;
                _cantPickTokenStart = tokenStart;
                _cantPickTokenLength = token.Length;
                _cantPickIndex = rowIndex;
                box.CaretIndex = box.Text.Length;
            }
        }

        UpdateCantGridHighlight(rowIndex, rows, grid, colCant);
        box.Focus();
    }

    /// <summary>
    /// Builds F{row}C{slot} for a sector cell, or C{row} when the slot is negative, without
    /// touching any pick state, so repeated clicks always add terms.
    /// </summary>
    public static bool TryPickSector(TextBox? focusedTb, int rowIndex, int sectorSlot)
    {
        if (focusedTb is null)
            return false;
        var token = sectorSlot >= 0 ? $"F{rowIndex + 1}C{sectorSlot + 1}" : $"C{rowIndex + 1}";
        var text = focusedTb.Text ?? "";
        var caret = Math.Clamp(focusedTb.CaretIndex, 0, text.Length);
        // This check uses its own operator set, which omits '^', unlike IsOperatorChar.
        var after = caret > 0 && text[caret - 1] is '*' or '+' or '-' or '/' or '(' or '=' or ',' or ';';
        if (after)
        {
            focusedTb.Text = text.Insert(caret, token);
            focusedTb.CaretIndex = caret + token.Length;
        }
        else
        {
            var join = (text.EndsWith('+') || text.EndsWith('-') || text.EndsWith('*') || text.EndsWith('/')) ? "" : "+";
            focusedTb.Text = text + join + token;
            focusedTb.CaretIndex = focusedTb.Text.Length;
        }
        focusedTb.Focus();
        return true;
    }

    /// <summary>
    /// Row bounds are checked against the grid's items before DataGridExcelNavigation.FocusCell is
    /// called, and the grid itself then gets focus.
    /// </summary>
    public static void FocusGridCell(DataGrid? grid, int rowIndex, DataGridColumn? col)
    {
        if (grid is null || grid.Items.Count == 0 || rowIndex < 0 || rowIndex >= grid.Items.Count || col is null)
            return;

        DataGridExcelNavigation.FocusCell(grid, rowIndex, col);
        grid.Focus();
    }

    /// <summary>
    /// Header text is compared case-insensitively after ToString, and the first matching column is
    /// returned.
    /// </summary>
    public static DataGridColumn? FindColumn(DataGrid? grid, string headerText)
    {
        if (grid is null)
            return null;
        for (var i = 0; i < grid.Columns.Count; i++)
        {
            if (string.Equals(grid.Columns[i].Header?.ToString(), headerText, StringComparison.OrdinalIgnoreCase))
                return grid.Columns[i];
        }
        return null;
    }

    public static void FocusFirstCubicacionCell(DataGrid grid, IReadOnlyList<DataGridColumn>? sectorCols, DataGridColumn? cantCol)
    {
        if (grid is null || grid.Items.Count == 0)
            return;
        // The column is chosen in order: the first sector column, then the quantity column, then
        // the column headed CÓDIGO; the focus always goes to row 0.
        var col = sectorCols is { Count: > 0 } ? sectorCols[0] : cantCol ?? FindColumn(grid, "CÓDIGO");
        if (col is not null)
            FocusGridCell(grid, 0, col);
    }
}
