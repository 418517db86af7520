using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.ChangeOrders;

/// <summary>
/// Maneja el estado y los efectos secundarios del "armado" de fórmulas cruzadas de sectores
/// durante la edición de un Change Order: mientras el usuario está tipeando una fórmula
/// (que empieza con "=" o "+"), un click sobre OTRA celda del grid captura la referencia
/// (F#C#) y la inserta en el TextBox activo en lugar de romper la formula.
/// Separado del code-behind para mantener aislada esta lógica compleja y auto-contenida.
/// </summary>
internal sealed class ChangeOrderSectorFormulaController
{
    private TextBox? _currentSectorEditor;
    private int _sectorEditSlot = -1;
    private int _sectorEditRow = -1;

    private int _sectorPickRow = -1;
    private int _sectorPickCol = -1;
    private int _sectorPickTokenStart = -1;
    private int _sectorPickTokenLength;
    private bool _isApplyingPick;

    /// <summary>
    /// TextBox de edición de sector actualmente activa (si la hay). Usado por el code-behind
    /// para chequeos de referencia (p.ej. si una celda clickeada pertenece al mismo editor).
    /// </summary>
    public TextBox? CurrentSectorEditor => _currentSectorEditor;

    /// <summary>
    /// Callback invocado cuando cambian las celdas de referencia resaltadas (fila/columna) en el grid.
    /// Argumentos: (filaResaltada, columnaResaltada). Usar -1 para indicar "sin referencia".
    /// </summary>
    public Action<int, int>? OnPickHighlightChanged { get; set; }

    public void OnPreparingCellForEdit(TextBox sectorBox, int slot, int rowIdx)
    {
        _currentSectorEditor = sectorBox;
        _sectorEditSlot = slot;
        // A negative row index is stored as 0 so arrow navigation has a valid starting row.
        _sectorEditRow = rowIdx >= 0 ? rowIdx : 0;
        // Any pick left over from a previous cell is dropped so its token offsets do not apply to
        // the new editor's text.
        FinalizeSectorPick();
    }

    public void OnCellEditEnding(TextBox sectorBox)
    {
        FinalizeSectorPick();
        // Only the matching editor clears the edit state; ending an older cell must not detach the
        // editor that has just been prepared.
        if (ReferenceEquals(_currentSectorEditor, sectorBox))
        {
            _currentSectorEditor = null;
            _sectorEditSlot = -1;
            _sectorEditRow = -1;
        }
    }

    /// <summary>
    /// Una fórmula está "armada" cuando el texto empieza con "=" o "+" y el
    /// último carácter indica que el usuario está listo para escribir una referencia
    /// (es decir, el contenido termina en un operador como =, +, -, *, /, (, ,).
    /// Con esto un pegado completo del estilo "=F1C1*F1C2" NO queda armado y se
    /// comporta como edición normal (mover el cursor reposiciona el caret en vez
    /// de reemplazar referencias).
    /// </summary>
    public static bool IsFormulaArmed(TextBox? tb)
    {
        if (tb == null) return false;
        var raw = (tb.Text ?? "").Trim();
        if (string.IsNullOrEmpty(raw)) return false;
        var isFormula = raw.StartsWith("=") || raw.StartsWith("+");
        if (!isFormula) return false;
        // "=" or "+" alone, or "=+", is armed even though the length check below would not catch
        // the "=+" case by the last character alone.
        if (raw.Length == 1 || raw == "=+") return true;
        var lastChar = raw[^1];
        // A text like "=F1C1*F1C2" ends with a reference and is not armed, so arrows and clicks
        // behave as normal editing.
        return lastChar is '=' or '+' or '-' or '*' or '/' or ',' or '(' or '^' or ';';
    }

    public void FinalizeSectorPick()
    {
        _sectorPickRow = -1;
        _sectorPickCol = -1;
        _sectorPickTokenStart = -1;
        _sectorPickTokenLength = 0;
        OnPickHighlightChanged?.Invoke(-1, -1);
    }

    /// <summary>
    /// Quita del texto el último token de referencia insertado (FnCn), o sea
    /// dejar la fórmula en el estado previo al último pick. Usado cuando el usuario
    /// presiona Escape mientras la fórmula está armada.
    /// </summary>
    public void CancelSectorPick(TextBox tb)
    {
        if (_sectorPickTokenStart >= 0 && _sectorPickTokenLength > 0)
        {
            var currentText = tb.Text ?? "";
            // Clamped so text shortened by the user since the pick cannot make Remove run past the
            // end. Example: token at 5 of length 4 but text length 7 removes only 2 characters.
            var removeLen = Math.Min(_sectorPickTokenLength, Math.Max(0, currentText.Length - _sectorPickTokenStart));
            if (removeLen > 0)
            {
                tb.Text = currentText.Remove(_sectorPickTokenStart, removeLen);
                tb.CaretIndex = _sectorPickTokenStart;
                tb.SelectionLength = 0;
            }
        }
        FinalizeSectorPick();
    }

    public void OnTextChanged(TextBox tb)
    {
        // Si este cambio lo disparó nuestro propio ApplySectorPick, no tocar
        // el estado de pick (ya está seteado correctamente).
        if (_isApplyingPick) return;

        var raw = tb.Text ?? "";
        // The "is" pattern binds before &&, so raw.Length > 0 && raw[^1] is (...) parses as
        // intended. Unlike IsFormulaArmed, '=', ',' and ';' are not treated as operators here, so
        // typing them does not release the current pick.
        var endsWithOperator = raw.Length > 0 && raw[^1] is '+' or '-' or '*' or '/' or '(' or '^';
        if (endsWithOperator)
        {
            // El usuario está escribiendo manualmente una nueva rama: aceptar la referencia
            // previa como parte fija y preparar para la próxima.
            _sectorPickRow = -1;
            _sectorPickCol = -1;
            _sectorPickTokenStart = -1;
            _sectorPickTokenLength = 0;
            OnPickHighlightChanged?.Invoke(-1, -1);
        }
        else if (_sectorPickTokenStart >= 0)
        {
            // El usuario movió el caret fuera del token de la referencia previa sin
            // escribir un nuevo operador: tratar el cambio como edición normal y soltar
            // el pick en curso (la referencia queda en el texto pero se acepta como parte fija).
            if (tb.CaretIndex < _sectorPickTokenStart || tb.CaretIndex > _sectorPickTokenStart + _sectorPickTokenLength)
            {
                FinalizeSectorPick();
            }
        }
    }

    /// <summary>
    /// Inserta o reemplaza la referencia (FnCn) en el TextBox indicado, en posición
    /// del cursor mientras se está editando. Dispara el callback de resaltado.
    /// </summary>
    public void ApplySectorPick(
        TextBox tb,
        int targetRow,
        int targetCol,
        int matCount,
        int colCount)
    {
        if (tb == null || matCount == 0) return;

        // matCount is checked against zero above, so this range is never empty; colCount has no
        // such guard and falls back to column 0.
        targetRow = Math.Clamp(targetRow, 0, matCount - 1);
        targetCol = Math.Clamp(targetCol, 0, Math.Max(0, colCount - 1));

        _sectorPickRow = targetRow;
        _sectorPickCol = targetCol;

        // References are 1-based for the user: row 0, column 2 becomes "F1C3".
        var cellRef = $"F{targetRow + 1}C{targetCol + 1}";
        var currentText = tb.Text ?? "";
        // When a token is already tracked, the next pick replaces it in place instead of
        // appending, so repeated clicks or arrows cycle through one reference.
        var hadExistingToken = _sectorPickTokenStart >= 0;

        if (!hadExistingToken)
        {
            // Si el usuario tiene texto seleccionado, tratar la selección como el token a reemplazar.
            if (tb.SelectionLength > 0)
            {
                _sectorPickTokenStart = tb.SelectionStart;
                _sectorPickTokenLength = tb.SelectionLength;
            }
            else
            {
                var insertIndex = Math.Clamp(tb.CaretIndex, 0, currentText.Length);
                var atInsertableBoundary =
                    insertIndex > 0 &&
                    currentText[insertIndex - 1] is
                        '+' or '-' or '*' or '/' or '=' or '(' or ',' or ';';

                if (atInsertableBoundary)
                {
                    _sectorPickTokenStart = insertIndex;
                    _sectorPickTokenLength = 0;
                }
                else if (string.IsNullOrWhiteSpace(currentText) || currentText == "0" || currentText == "0,00")
                {
                    // An empty or zero-valued cell is replaced entirely, so a pick on "0" yields
                    // "+F1C1" rather than "0+F1C1".
                    currentText = "+";
                    _sectorPickTokenStart = 1;
                    _sectorPickTokenLength = 0;
                }
                else
                {
                    // Appending after a value adds "+" unless an operator already ends the text.
                    // Example: "=F1C1" becomes "=F1C1+F2C3".
                    var prefix = currentText.EndsWith("+") || currentText.EndsWith("-") ||
                                 currentText.EndsWith("*") || currentText.EndsWith("/")
                        ? ""
                        : "+";
                    currentText += prefix;
                    _sectorPickTokenStart = currentText.Length;
                    _sectorPickTokenLength = 0;
                }
            }
        }

        var insertPos = _sectorPickTokenStart;
        // Setting tb.Text raises TextChanged synchronously; the flag makes OnTextChanged skip it,
        // otherwise a reference inserted right after an operator would be seen as a caret move and
        // the pick state reset.
        _isApplyingPick = true;
        try
        {
            // Same clamp as in CancelSectorPick: the recorded token may extend past text the user
            // has since edited.
            var removeLen = Math.Min(_sectorPickTokenLength, Math.Max(0, currentText.Length - insertPos));
            var newText = currentText.Remove(insertPos, removeLen).Insert(insertPos, cellRef);
            tb.Text = newText;
            _sectorPickTokenStart = insertPos;
            _sectorPickTokenLength = cellRef.Length;
            tb.CaretIndex = insertPos + cellRef.Length;
            tb.SelectionLength = 0;
            tb.Focus();
        }
        finally
        {
            _isApplyingPick = false;
        }

        OnPickHighlightChanged?.Invoke(targetRow, targetCol);
    }

    /// <summary>
    /// Mientras la celda está siendo editada y la fórmula está armada, interceptar las
    /// teclas de flecha para mover la referencia en el grid (en lugar de mover el
    /// cursor del caret en el texto, que atormentaría a quien escribe la fórmula).
    /// Devuelve true si el evento fue consumido.
    /// </summary>
    public bool HandlePreviewKeyDown(KeyEventArgs e, int matCount, int colCount)
    {
        if (_currentSectorEditor == null || (!IsFormulaArmed(_currentSectorEditor) && _sectorPickTokenStart < 0))
            return false;

        var sectorBox = _currentSectorEditor;
        if (e.Key is Key.Up or Key.Down or Key.Left or Key.Right)
        {
            // With no pick active, arrows start from the cell being edited, so the first Up
            // selects the row directly above it.
            var currentRow = _sectorPickRow >= 0 ? _sectorPickRow : _sectorEditRow;
            var currentCol = _sectorPickCol >= 0 ? _sectorPickCol : _sectorEditSlot;
            switch (e.Key)
            {
                case Key.Up: currentRow = _sectorPickRow >= 0 ? currentRow - 1 : _sectorEditRow - 1; break;
                case Key.Down: currentRow = _sectorPickRow >= 0 ? currentRow + 1 : _sectorEditRow + 1; break;
                case Key.Left: currentCol = _sectorPickCol >= 0 ? currentCol - 1 : _sectorEditSlot - 1; break;
                case Key.Right: currentCol = _sectorPickCol >= 0 ? currentCol + 1 : _sectorEditSlot + 1; break;
            }
            currentRow = Math.Clamp(currentRow, 0, Math.Max(0, matCount - 1));
            currentCol = Math.Clamp(currentCol, 0, Math.Max(0, colCount - 1));

            ApplySectorPick(sectorBox, currentRow, currentCol, matCount, colCount);
            e.Handled = true;
            return true;
        }

        // Confirmar la fórmula armada con Enter o Tab: finaliza el pick y deja que el
        // evento siga su curso normal (usado antes de presionar Tab para mover la celda).
        if (e.Key is Key.Enter or Key.Tab)
        {
            FinalizeSectorPick();
            // Returning false lets Enter/Tab keep their normal commit and navigation behaviour
            // after the pick is accepted.
            return false;
        }

        // Escape: el usuario quiere desarmar SOLO la referencia recien agregada al pick,
        // conservando la fórmula manual previa. Devolvemos el texto al estado anterior al
        // último click/flecha, sin salir del modo de edición.
        if (e.Key == Key.Escape)
        {
            CancelSectorPick(sectorBox);
            e.Handled = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Interceptar click en el grid para capturar la celda como referencia a insertar
    /// en la fórmula de sector activa. Devuelve true si el click fue consumido.
    /// </summary>
    public bool HandleCellClick(
        DependencyObject dep,
        IList<DataGridColumn> sectorColumns,
        ChangeOrderEditorViewModel vm)
    {
        if (_currentSectorEditor is null || (!IsFormulaArmed(_currentSectorEditor) && _sectorPickTokenStart < 0))
            return false;

        var cell = DataGridExcelNavigation.FindParent<DataGridCell>(dep);
        if (cell?.DataContext is not ChangeOrderMaterialVm clickedMat)
            return false;

        var rowIdx = vm.ActiveMateriales.IndexOf(clickedMat);
        var colIdx = sectorColumns.IndexOf(cell.Column);

        if (rowIdx >= 0 && colIdx >= 0)
        {
            // Clicking the cell being edited is not consumed, so the click reaches the TextBox and
            // positions the caret.
            if (rowIdx != _sectorEditRow || colIdx != _sectorEditSlot)
            {
                ApplySectorPick(_currentSectorEditor, rowIdx, colIdx, vm.ActiveMateriales.Count, sectorColumns.Count);
                _currentSectorEditor.Focus();
                return true;
            }
        }

        return false;
    }
}
