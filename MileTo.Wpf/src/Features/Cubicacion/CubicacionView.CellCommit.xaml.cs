/*
 * Commits any text still pending in the partida header boxes and in the grid's cell editor, and
 * wires the view's other input handlers: grid search, drawers, unidad suggestions, material
 * autocomplete, cutting and clearing cells, and click-driven picks. CommitOpenCell runs a fixed
 * sequence of código, descripción, unidad, cantidad, observación and then the grid editor. It
 * stops with false when a quantity formula is rejected, leaving that editor focused and the error
 * reported to the view model. A box counts as pending when it has focus, or when its text differs
 * from the view model value. Header boxes and their template copies, recorded in
 * _templateUnidadBox and _templateCantBox as they load, are checked alike. A busy flag on the
 * instance stops nested calls from repeating the sequence.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using MileTo.Wpf.Controls;
using MileTo.Wpf.Controls.Tour;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

public partial class CubicacionView : IInGridSearchable
{
    // Cierra la casilla actualmente en edición, dejandola en un estado consistente.
    // Devuelve false si el dato no se pudo aceptar y la edición debe continuar.
    public bool CommitOpenCell()
    {
        // A call made while the sequence is still running returns true at once, so only the
        // outermost call decides the result and nothing is committed twice.
        if (_commitOpenCellBusy)
        {
            return true;
        }

        // With no view model, or a read-only one, nothing is committed; any old editor error is
        // still cleared, and true lets the caller go on.
        if (Vm == null || Vm.IsReadOnly)
        {
            Vm?.ClearOpenEditorError();
            return true;
        }

        _commitOpenCellBusy = true;
        try
        {
            // Earlier errors are cleared first, so a false result reflects only the failure found
            // in this pass.
            Vm.ClearOpenEditorError();
            Vm.ClearFormulaIssue();

            // Los cuadros de encabezado vinculan por LostFocus y algunos clics
            // no le avisan a WPF que acabas de tocarlos. Forzar aqui evita que un
            // cambio muy rapido desaparezca si el sistema cambia el foco al instante.
            PushPendingText(PartidaCodigoBox, Vm.PartidaCodigo);
            PushPendingText(PartidaDescripcionBox, Vm.PartidaDescripcion);
            // The order matters. Unidad is committed before cantidad is checked, and observación
            // and the grid editor are reached only when cantidad is accepted. A rejected cantidad
            // returns false with its box refocused.
            CommitOpenUnidad();
            if (!TryCommitOpenCant())
            {
                return false;
            }
            PushPendingText(ObservacionHeaderBox, Vm.PartidaObservacionesText);
            // The grid editor is the last step, so its result becomes the overall result once
            // every header box has passed.
            return TryCommitGridEditor();
        }
        finally
        {
            // The flag is reset even when a step throws; otherwise every later call would return
            // true without committing anything.
            _commitOpenCellBusy = false;
        }
    }

    /// <summary>
    /// Commits the typed text of whichever unidad box is pending, the header box or its template
    /// copy, and does nothing when neither is pending.
    /// </summary>
    private void CommitOpenUnidad()
    {
        var box = PendingBox(UnidadHeaderBox, _templateUnidadBox, Vm.PartidaUnidadText);
        if (box == null)
        {
            return;
        }

        // Aqui no se elige otra celda de la fila: solo se confirma el texto escrito.
        CubicacionFormulaPicker.CommitUnidadPick(box, Vm, ResourceGrid, force: true);
    }

    /// <summary>
    /// Checks pending cantidad text against the partida's variables before committing it. Returns
    /// true when no box is pending or the text is accepted. When the text is rejected, it reports
    /// the error, keeps the box focused with its text selected and returns false.
    /// </summary>
    private bool TryCommitOpenCant()
    {
        var box = PendingBox(CantHeaderBox, _templateCantBox, Vm.PartidaCantidadText);
        if (box == null)
        {
            return true;
        }

        if (!CubicacionOpenCellRules.TryAcceptQuantityText(
            box.Text, Vm.BuildPartidaCantidadVariables(), out var error))
        {
            RejectEditor(box, error);
            return false;
        }

        CommitCantHeaderBox(box, force: true);
        return true;
    }

    /// <summary>
    /// Returns true when no cell editor is open. A row that is not a CubicacionRowVm, or an editor
    /// with no current column, is committed without checks. Only quantity columns, meaning sector
    /// columns or CantidadColumn, go through the formula check.
    /// </summary>
    private bool TryCommitGridEditor()
    {
        var editor = MileTo.Wpf.Infrastructure.DataGridExcelNavigation.FindEditingTextBox(ResourceGrid);
        if (editor == null)
        {
            return true;
        }

        var column = ResourceGrid.CurrentCell.Column;
        if (ResourceGrid.CurrentCell.Item is not CubicacionRowVm row || column == null)
        {
            CommitGridEdit();
            return true;
        }

        // IndexOf gives -1 for columns outside _sectorColumns, so slot serves both as the 0-based
        // sector position and as the sector test. For example, the third sector column gives slot
        // 2, while CantidadColumn gives -1 and is still treated as a quantity through the
        // reference check.
        int slot = _sectorColumns.IndexOf(column);
        bool isSector = slot >= 0;
        bool isQuantity = isSector || ReferenceEquals(column, CantidadColumn);
        // On rejection the edit is not committed, and the editor gets focus and a full selection
        // back so the formula can be corrected in place.
        if (isQuantity && !TryAcceptGridFormula(row, slot, editor.Text, isSector))
        {
            KeepEditor(editor);
            return false;
        }

        CommitGridEdit();
        return true;
    }

    /// <summary>
    /// Only text that QuantityFormulaService considers formula-like is checked, so plain values,
    /// and any text when Vm is null, pass through. Sector cells are evaluated against their row and
    /// slot, and cantidad cells against the partida's variables. Any failure goes to
    /// ReportFormulaIssue and returns false.
    /// </summary>
    private bool TryAcceptGridFormula(CubicacionRowVm row, int slot, string? text, bool isSector)
    {
        if (Vm == null || !QuantityFormulaService.IsFormulaLike(text))
        {
            return true;
        }

        string? error;
        if (isSector)
        {
            var result = Vm.EvaluateOpenSectorExpression(row, slot, text);
            if (result.Success)
            {
                return true;
            }
            // A sector evaluation that fails with a blank message gets a fixed generic message, so
            // the reported issue is never empty.
            error = string.IsNullOrWhiteSpace(result.Error)
                ? "La fórmula no se puede calcular."
                : result.Error;
        }
        else if (CubicacionOpenCellRules.TryAcceptQuantityText(
            text, Vm.BuildPartidaCantidadVariables(), out error))
        {
            return true;
        }

        Vm.ReportFormulaIssue(error);
        return false;
    }

    /// <summary>
    /// Returns the first of primary and alternate that still holds unsent text, always checking
    /// primary first. Alternate may be null while no template box has loaded.
    /// </summary>
    private TextBox? PendingBox(TextBox primary, TextBox? alternate, string? current)
    {
        foreach (var box in new[] { primary, alternate })
        {
            if (box != null && IsEditorPending(box, current))
            {
                return box;
            }
        }

        return null;
    }

    private static bool IsEditorPending(TextBox box, string? current)
    {
        // A box that is not visible is never pending, so a hidden copy cannot push its text into
        // the model.
        if (!box.IsVisible)
        {
            return false;
        }

        // Si todavia tiene el cursor, el cuadro es la fuente y puede faltar un UpdateSource.
        if (box.IsKeyboardFocusWithin || ReferenceEquals(Keyboard.FocusedElement, box))
        {
            // A focused box is pending whatever its text, because its binding may not have sent
            // the latest keystrokes yet.
            return true;
        }

        // Si no tiene foco, el ViewModel conserva el ultimo valor aceptado. El
        // borrado vacio se ignora para no limpiar datos por un focus fantasma.
        var boxText = box.Text ?? "";
        var modelText = current ?? "";
        // Null and empty are treated the same through ?? "", and the comparison is ordinal, so a
        // case-only difference such as "m2" against "M2" still counts as pending.
        if (string.Equals(boxText, modelText, StringComparison.Ordinal))
        {
            return false;
        }

        // Differing text is pending unless the box is blank while the model still has a value. For
        // example, box "" with model "m3" is not pending, so the model keeps "m3". Box "kg" with
        // model "m3", or box "m3" with model "", is pending.
        return !string.IsNullOrWhiteSpace(boxText)
            || string.IsNullOrWhiteSpace(modelText);
    }

    private static void PushPendingText(TextBox? box, string? current)
    {
        if (box == null || !IsEditorPending(box, current))
        {
            return;
        }

        // UpdateSource writes the box text into the bound property now, instead of waiting for the
        // binding's own trigger. A box with no Text binding is skipped through the
        // null-conditional.
        BindingOperations.GetBindingExpression(box, TextBox.TextProperty)
            ?.UpdateSource();
    }

    /// <summary>
    /// Reports the message through the view model, then returns focus and a full selection to the
    /// box that holds the rejected text.
    /// </summary>
    private void RejectEditor(TextBox box, string? error)
    {
        Vm.ReportFormulaIssue(error);
        KeepEditor(box);
    }

    /// <summary>
    /// Both Focus calls run before SelectAll, so the box holds keyboard focus with all its text
    /// selected, and the next typed character replaces the rejected text.
    /// </summary>
    private static void KeepEditor(TextBox box)
    {
        box.Focus();
        Keyboard.Focus(box);
        box.SelectAll();
    }

    // IInGridSearchable: búsqueda dentro de la grilla expuesta al shell.
    public void OpenGridSearch() => ResourceSearchOverlay.Open();

    /// <summary>
    /// Backward steps to the previous match in the overlay; otherwise it steps to the next one.
    /// </summary>
    public void StepGridSearch(bool backward)
    {
        if (backward)
        {
            ResourceSearchOverlay.FindPrevious();
        }
        else
        {
            ResourceSearchOverlay.FindNext();
        }
    }

    public void CloseGridSearch() => ResourceSearchOverlay.Close();

    public bool IsGridSearchOpen => ResourceSearchOverlay.IsOpen;

    /// <summary>
    /// Casts DataContext: a null DataContext gives null, and any other type throws
    /// InvalidCastException. Handlers that use Vm without a null check rely on the view model being
    /// set.
    /// </summary>
    private CubicacionViewModel Vm => (CubicacionViewModel)DataContext;

    private void OnOpenSearchClick(object sender, RoutedEventArgs e)
    {
        ResourceSearchOverlay.Open();
    }

    private void OnFindExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        ResourceSearchOverlay.Open();
    }

    private void OnStartTourClicked(object sender, RoutedEventArgs e)
    {
        TourEngine.StartTour(this, TourCatalog.CubicacionTour);
    }

    private void OnZonasDrawerSaveRequested(object sender, EventArgs e)
    {
        Vm?.SaveZonasDrawerCommand?.Execute(null);
    }

    private void OnZonasDrawerCloseRequested(object sender, EventArgs e)
    {
        Vm?.CloseZonasDrawerCommand?.Execute(null);
    }

    private void OnFamilyReplaceDrawerCloseRequested(object sender, EventArgs e)
    {
        if (Vm != null)
        {
            Vm.IsFamilyReplaceDrawerOpen = false;
        }
    }

    /// <summary>
    /// Passes the selected partida back to SelectPartida to refresh it, marks the document dirty
    /// and writes a summary. A non-negative delta gets an explicit "+ " before the amount,
    /// formatted with N0 in the current culture. For example, 15000 shows as "+ $ 15,000" with
    /// comma group separators, while -15000 shows only the number's own minus sign.
    /// </summary>
    private void OnFamilyReplaceDrawerApplied(object sender, FamilyBatchReplaceResult result)
    {
        if (Vm == null)
        {
            return;
        }

        // Refrescar la partida abierta.
        if (Vm.SelectedPartida != null)
        {
            var current = Vm.SelectedPartida;
            Vm.SelectPartida(current);
        }

        Vm.MarkDirty();
        Vm.SaveStatusText =
            $"Cambio de familia completado: {result.ItemsReemplazados} materiales y {result.PartidasActualizadas} partidas actualizadas (Δ {(result.DeltaTotalClp >= 0 ? "+ " : "")}$ {result.DeltaTotalClp:N0} CLP).";
        Vm.IsFamilyReplaceDrawerOpen = false;
    }

    private void OnFamilyReplaceDrawerPartidaSelected(object sender, string partidaId)
    {
        if (Vm == null || string.IsNullOrWhiteSpace(partidaId))
        {
            return;
        }
        Vm.SelectPartidaById(partidaId);
    }

    /// <summary>
    /// Records the editing state of each box. The cantidad header box, and any box tagged
    /// "PartidaCant", also copy the state into _cantEditingStarted.
    /// </summary>
    private void SetFieldEditingState(TextBox tb, bool isEditing)
    {
        _fieldEditingState[tb] = isEditing;
        if (tb == CantHeaderBox || tb.Tag as string == "PartidaCant")
        {
            _cantEditingStarted = isEditing;
        }
    }

    private bool IsFieldEditing(TextBox tb)
    {
        // A box that was never recorded counts as not editing.
        return _fieldEditingState.TryGetValue(tb, out var v) && v;
    }

    private void ClearGridSelection()
    {
        // Selected cells, selected item and current cell are all cleared, so no grid cell stays
        // selected or current while a header field takes focus.
        ResourceGrid.SelectedCells.Clear();
        ResourceGrid.SelectedItem = null;
        ResourceGrid.CurrentCell = default;
    }

    private void OnPartidaFieldGotFocus(object sender, RoutedEventArgs e)
    {
        // Gaining focus resets the field to not-editing and selects its whole text.
        ClearGridSelection();
        if (sender is TextBox tb)
        {
            SetFieldEditingState(tb, false);
            SelectAllDeferred(tb);
        }
    }

    private void OnPartidaFieldPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is TextBox tb)
        {
            // Every partida field reads its keys as the observación header source, whatever box
            // raised the event.
            DispatchCell(ReadField(CubicacionInputSource.ObservacionHeader, e, tb), e, tb);
        }
    }

    private static void SelectAllDeferred(TextBox tb)
    {
        // SelectAll is queued at Input priority instead of running now, so it happens after the
        // current event handling has finished.
        tb.Dispatcher.BeginInvoke(new Action(() => tb.SelectAll()), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnUnidadHeaderBoxLoaded(object sender, RoutedEventArgs e)
    {
        // Template unidad boxes are recognised by their Tag; the most recently loaded one is kept.
        if (sender is TextBox tb && Equals(tb.Tag, "PartidaUnidad"))
        {
            _templateUnidadBox = tb;
        }
    }

    private void OnCantHeaderBoxLoaded(object sender, RoutedEventArgs e)
    {
        // Template cantidad boxes are recognised by their Tag; the most recently loaded one is
        // kept.
        if (sender is TextBox tb && Equals(tb.Tag, "PartidaCant"))
        {
            _templateCantBox = tb;
        }
    }

    private TextBox ActiveUnidadBox
    {
        get
        {
            // The focused box wins when it is the header box or carries the unidad tag. Outside
            // sector-matrix mode the header box is used; inside it, the loaded template copy is
            // used, or the header box when none has loaded.
            if (Keyboard.FocusedElement is TextBox focused
                && (ReferenceEquals(focused, UnidadHeaderBox) || Equals(focused.Tag, "PartidaUnidad")))
            {
                return focused;
            }

            if (!Vm.IsSectorMatrixMode)
            {
                return UnidadHeaderBox;
            }

            return _templateUnidadBox ?? UnidadHeaderBox;
        }
    }

    private TextBox ActiveCantBox
    {
        get
        {
            // Resolves like ActiveUnidadBox, but uses the cantidad header box and the
            // "PartidaCant" tag.
            if (Keyboard.FocusedElement is TextBox focused
                && (ReferenceEquals(focused, CantHeaderBox) || Equals(focused.Tag, "PartidaCant")))
            {
                return focused;
            }

            if (!Vm.IsSectorMatrixMode)
            {
                return CantHeaderBox;
            }

            return _templateCantBox ?? CantHeaderBox;
        }
    }

    private void OnHeaderTextBoxPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The first click on an unfocused header box clears the grid selection, focuses the box
        // and queues a select-all. Marking the click handled keeps the TextBox from processing
        // that press itself, so the selection is not replaced by a caret.
        if (sender is TextBox tb && !tb.IsKeyboardFocused)
        {
            ClearGridSelection();
            tb.Focus();
            SelectAllDeferred(tb);
            e.Handled = true;
        }
    }

    private void OnUnidadHeaderBoxGotFocus(object sender, RoutedEventArgs e)
    {
        // When the sender is not a TextBox, the box resolved by ActiveUnidadBox is used instead.
        var tb = sender as TextBox ?? ActiveUnidadBox;
        ClearGridSelection();
        CubicacionFormulaPicker.SetActiveUnidadBox(tb, Vm);
        SetFieldEditingState(tb, false);
        SelectAllDeferred(tb);
    }

    private void OnUnidadHeaderBoxLostFocus(object sender, RoutedEventArgs e)
    {
        // The popup closes before the pick is committed, with force off and no grid passed.
        UnidadSuggestionsPopup.IsOpen = false;
        CubicacionFormulaPicker.CommitUnidadPick(sender as TextBox ?? ActiveUnidadBox, Vm, null, force: false);
    }

    private void OnUnidadHeaderBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        // Suggestions refresh only while the box has keyboard focus; text changed in an unfocused
        // box does not open the popup.
        if (sender is TextBox tb && tb.IsKeyboardFocused)
        {
            CubicacionFormulaPicker.ShowUnidadSuggestions(tb, UnidadSuggestionsPopup, UnidadSuggestionsList);
        }
    }

    private void OnUnidadSuggestionClick(object sender, MouseButtonEventArgs e)
    {
        if (UnidadSuggestionsList.SelectedItem is CubicacionFormulaPicker.UnidadSuggestion sug)
        {
            ApplyUnidadSuggestion(sug);
        }
    }

    private void ApplyUnidadSuggestion(CubicacionFormulaPicker.UnidadSuggestion sug)
    {
        var box = ActiveUnidadBox;
        if (box != null)
        {
            // The chosen code is written to both the box and the view model, so the value stays
            // correct even if the box's binding has not updated yet.
            box.Text = sug.Code;
            if (Vm != null)
            {
                Vm.PartidaUnidadText = sug.Code;
            }
        }

        UnidadSuggestionsPopup.IsOpen = false;
        // After a suggestion is applied, input moves straight to the active cantidad box with its
        // text selected.
        ActiveCantBox.Focus();
        ActiveCantBox.SelectAll();
    }

    private void OnUnidadHeaderBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var tb = sender as TextBox ?? ActiveUnidadBox;
        DispatchCell(ReadField(CubicacionInputSource.UnidadHeader, e, tb), e, tb);
    }

    private void CutGridSelection()
    {
        // The selection is copied before anything is cleared, so the clipboard receives the cells'
        // values from before the cut.
        DataGridExcelNavigation.CopySelectionToClipboard(ResourceGrid);
        // Only valid cells in editable columns are candidates. When the current cell is in a
        // quantity column, the cut is narrowed to sector and cantidad cells, so código and
        // descripción are left alone.
        var cells = ResourceGrid.SelectedCells.Where(c => c.IsValid && c.Column != null && !c.Column.IsReadOnly).ToList();
        var activeColumn = ResourceGrid.CurrentCell.Column;
        if (activeColumn != null && (_sectorColumns.Contains(activeColumn) || ReferenceEquals(activeColumn, CantidadColumn)))
        {
            cells = cells.Where(c => _sectorColumns.Contains(c.Column) || ReferenceEquals(c.Column, CantidadColumn)).ToList();
        }
        if (cells.Count == 0) return;

        // Rows are deduplicated, so each affected row is passed to OnRowEdited once, however many
        // of its cells were cut.
        var rows = cells.Select(c => c.Item as CubicacionRowVm).Where(r => r != null).Distinct().ToList();

        Vm.RunBatchedEdit("Cortar celdas", () =>
        {
            // Grouping by row puts each row's cell writes between one Begin/EndBatchUpdate pair.
            // The finally block ends the batch even when a write throws.
            foreach (var grp in cells.GroupBy(c => c.Item))
            {
                var item = grp.Key;
                MileTo.Wpf.Infrastructure.DataGridCellAccessor.BeginBatchUpdate(item);
                try
                {
                    foreach (var cell in grp)
                    {
                        MileTo.Wpf.Infrastructure.DataGridCellAccessor.SetCellText(cell.Item, cell.Column, string.Empty);
                    }
                }
                finally { MileTo.Wpf.Infrastructure.DataGridCellAccessor.EndBatchUpdate(item); }
            }

            foreach (var vm in rows)
            {
                if (vm == null) continue;
                // A row left with no código and no descripción has its cantidad, categoría and
                // both CLP amounts zeroed, and its UF value recalculated from ValorUfClp.
                if (string.IsNullOrWhiteSpace(vm.Codigo) && string.IsNullOrWhiteSpace(vm.Descripcion))
                {
                    vm.Cantidad = 0;
                    vm.Categoria = string.Empty;
                    vm.MatClp = 0;
                    vm.MoClp = 0;
                    vm.Source.RecalcularUf(vm.ValorUfClp);
                }
                Vm.OnRowEdited(vm, null);
            }
        });
        // Asks WPF to re-query command availability now that cell contents have changed.
        CommandManager.InvalidateRequerySuggested();
    }

    private void ClearDeletableCells()
    {
        // Uses the same cell filter as CutGridSelection but copies nothing to the clipboard; an
        // empty filtered set returns before any batched edit is opened.
        var cells = ResourceGrid.SelectedCells.Where(c => c.IsValid && c.Column != null && !c.Column.IsReadOnly).ToList();
        var activeColumn = ResourceGrid.CurrentCell.Column;
        if (activeColumn != null && (_sectorColumns.Contains(activeColumn) || ReferenceEquals(activeColumn, CantidadColumn)))
        {
            cells = cells.Where(c => _sectorColumns.Contains(c.Column) || ReferenceEquals(c.Column, CantidadColumn)).ToList();
        }
        if (cells.Count == 0) return;

        var rows = cells.Select(c => c.Item as CubicacionRowVm).Where(r => r != null).Distinct().ToList();

        Vm.RunBatchedEdit("Borrar celdas", () =>
        {
            foreach (var grp in cells.GroupBy(c => c.Item))
            {
                var item = grp.Key;
                MileTo.Wpf.Infrastructure.DataGridCellAccessor.BeginBatchUpdate(item);
                try
                {
                    foreach (var cell in grp)
                    {
                        MileTo.Wpf.Infrastructure.DataGridCellAccessor.SetCellText(cell.Item, cell.Column, string.Empty);
                    }
                }
                finally { MileTo.Wpf.Infrastructure.DataGridCellAccessor.EndBatchUpdate(item); }
            }

            foreach (var vm in rows)
            {
                if (vm == null) continue;
                // As in the cut, emptied rows are reset before OnRowEdited so their totals restart
                // from zero.
                if (string.IsNullOrWhiteSpace(vm.Codigo) && string.IsNullOrWhiteSpace(vm.Descripcion))
                {
                    vm.Cantidad = 0;
                    vm.Categoria = string.Empty;
                    vm.MatClp = 0;
                    vm.MoClp = 0;
                    vm.Source.RecalcularUf(vm.ValorUfClp);
                }
                Vm.OnRowEdited(vm, null);
            }
        });
        CommandManager.InvalidateRequerySuggested();
    }

    private void MoveUnidadSuggestion(int delta)
    {
        var count = UnidadSuggestionsList.Items.Count;
        if (count == 0) return;
        // Clamping keeps the index in range. With 5 items and nothing selected (-1), a delta of +1
        // or -1 both give 0; from index 4, +1 stays at 4.
        var idx = Math.Clamp(UnidadSuggestionsList.SelectedIndex + delta, 0, count - 1);
        UnidadSuggestionsList.SelectedIndex = idx;
    }

    private void ApplyMaterialAndCloseAutocomplete(MaterialRow? material)
    {
        if (material == null)
        {
            return;
        }

        // When no row is selected, the current cell's row is used, or else the grid's selected
        // item, before the material is applied.
        if (Vm.SelectedRow == null)
        {
            if (ResourceGrid.CurrentCell.Item is CubicacionRowVm cellRow)
            {
                Vm.SelectedRow = cellRow;
            }
            else if (ResourceGrid.SelectedItem is CubicacionRowVm selectedRow)
            {
                Vm.SelectedRow = selectedRow;
            }
        }

        Vm.AutocompleteVisible = false;
        IsCreateMaterialSelected = false;

        if (_codigoEditor != null)
        {
            // The handler is detached while the chosen value is written, so
            // OnCodigoEditorTextChanged does not run for this write. The finally block reattaches
            // it even on error.
            _codigoEditor.TextChanged -= OnCodigoEditorTextChanged;
            try
            {
                // A descripción cell shows the material's description; every other column shows
                // its code, with null becoming empty.
                _codigoEditor.Text = ResourceGrid.CurrentCell.Column == DescripcionColumn
                    ? material.Descripcion ?? string.Empty
                    : material.Codigo ?? string.Empty;
            }
            finally
            {
                _codigoEditor.TextChanged += OnCodigoEditorTextChanged;
            }
        }

        Vm.ApplyMaterialCommand.Execute(material);
        CommitGridEdit();
    }

    private void ApplyAutocompleteSelection()
    {
        // The create-material entry takes priority over any listed suggestion.
        if (IsCreateMaterialSelected)
        {
            TriggerCreateMaterial();
            return;
        }

        // The highlighted suggestion is used when there is one; otherwise the view model's first
        // suggestion is used.
        var selected = AutocompleteList.SelectedItem as AutocompleteSuggestionVm
                       ?? Vm.AutocompleteFirstItem;
        if (selected == null)
        {
            return;
        }

        ApplyMaterialAndCloseAutocomplete(selected.Material);
        FocusCurrentCodigoCell();
    }

    private void ApplyAutocompleteTab()
    {
        if (IsCreateMaterialSelected)
        {
            TriggerCreateMaterial();
            return;
        }

        // Priority is the highlighted item, then an exact-match first item even while the list is
        // hidden, then the first item of a visible list.
        AutocompleteSuggestionVm? picked = null;
        var highlighted = AutocompleteList.SelectedItem as AutocompleteSuggestionVm;
        if (highlighted != null)
        {
            picked = highlighted;
        }
        else if (Vm.AutocompleteFirstItemIsExactMatch && Vm.AutocompleteFirstItem != null)
        {
            picked = Vm.AutocompleteFirstItem;
        }
        else if (Vm.AutocompleteVisible && Vm.AutocompleteFirstItem != null)
        {
            picked = Vm.AutocompleteFirstItem;
        }

        if (picked != null)
        {
            ApplyMaterialAndCloseAutocomplete(picked.Material);
        }
        else if (_codigoEditor != null && ResourceGrid.CurrentItem is CubicacionRowVm row)
        {
            row.Codigo = _codigoEditor.Text;
            Vm.AutocompleteVisible = false;
            CommitGridEdit();
        }

        // In every case except create-material, focus then moves on to the first sector or the
        // cantidad cell.
        FocusCurrentRowFirstSector();
    }

    private void CommitTypedCodigo(TextBox? box)
    {
        // Does nothing without a box or a current CubicacionRowVm; otherwise the typed text
        // becomes the código without any lookup.
        if (box == null || ResourceGrid.CurrentItem is not CubicacionRowVm row)
        {
            return;
        }
        row.Codigo = box.Text;
        Vm.AutocompleteVisible = false;
        CommitGridEdit();
        FocusCurrentCodigoCell();
    }

    private void FocusCurrentCodigoCell()
    {
        // Falls back to the selected item when the current cell has no row; with neither, focus is
        // left as it is.
        var currentItem = ResourceGrid.CurrentCell.Item ?? ResourceGrid.SelectedItem;
        if (currentItem != null)
        {
            FocusCodigoColumn(currentItem);
        }
    }

    private void FocusCurrentRowFirstSector()
    {
        var currentCell = ResourceGrid.CurrentCell;
        var currentItem = currentCell.Item ?? ResourceGrid.SelectedItem;
        if (currentItem == null)
        {
            return;
        }

        // In sector-matrix mode with at least one sector column, focus goes to sector 0. Otherwise
        // it goes to CantidadColumn, or to CodigoColumn when that is null, and a row not found in
        // Items (-1) is skipped.
        if (Vm.IsSectorMatrixMode && _sectorColumns.Count > 0)
        {
            FocusSectorColumn(currentItem, 0);
            return;
        }

        var row = ResourceGrid.Items.IndexOf(currentItem);
        if (row >= 0)
        {
            MileTo.Wpf.Infrastructure.DataGridExcelNavigation.FocusCell(ResourceGrid, row, CantidadColumn ?? CodigoColumn);
        }
    }

    private void PickUnidadFromClick(CubicacionCellDecision decision, bool commit)
    {
        var originBox = Keyboard.FocusedElement as TextBox;
        // The target box is the picker's active unidad box, then the focused TextBox, then the
        // header box.
        var box = CubicacionFormulaPicker.ActiveUnidadBox ?? originBox ?? UnidadHeaderBox;
        CubicacionFormulaPicker.SetActiveUnidadBox(box, Vm);
        CubicacionFormulaPicker.ApplyUnidadPick(
            box, decision.RowIndex, Vm.Rows, ResourceGrid, UnidadColumn);
        // With commit set, the pick is committed and input moves on to cantidad; otherwise focus
        // goes back to the unidad box for more editing.
        if (commit)
        {
            CubicacionFormulaPicker.CommitUnidadPick(
                box, Vm, ResourceGrid, force: true);
            ActiveCantBox.Focus();
            ActiveCantBox.SelectAll();
        }
        else
        {
            box.Focus();
        }
    }

    private void PickCantFromClick(int rowIndex)
    {
        var originBox = Keyboard.FocusedElement as TextBox;
        // The target box is the picker's active cantidad box, then the focused TextBox, then
        // ActiveCantBox. The pick marks cantidad editing as started before returning focus to the
        // box.
        var box = CubicacionFormulaPicker.ActiveCantBox ?? originBox ?? ActiveCantBox;
        CubicacionFormulaPicker.SetActiveCantBox(box, Vm);
        CubicacionFormulaPicker.PickCantCell(
            box, rowIndex, Vm.Rows, ResourceGrid, CantidadColumn);
        _cantEditingStarted = true;
        box.Focus();
    }

    // Agrega la referencia al sector en el cuadro en edición, sin guardar
    // y sin mover el foco.
    private void PickSectorFromClick(CubicacionCellDecision decision)
    {
        if (Keyboard.FocusedElement is not TextBox box)
        {
            return;
        }
        // Highlights are refreshed only when the picker actually inserted a reference.
        if (CubicacionFormulaPicker.TryPickSector(box, decision.RowIndex, decision.Delta))
        {
            _sectorFormulaController.RefreshSectorReferenceHighlights(box, Vm);
        }
    }

    // La grilla abre la caja con un clic y deja que el mismo clic aterrice en ella.
    private void BeginEditClickedCell(MouseButtonEventArgs click)
    {
        // A null click or a source that is not a DependencyObject leaves the grid unchanged.
        DependencyObject? origin = click?.OriginalSource as DependencyObject;
        if (origin == null)
        {
            return;
        }
        var cell = FindParent<DataGridCell>(origin);
        if (cell == null)
        {
            return;
        }
        if (!cell.IsFocused)
        {
            cell.Focus();
        }
        // The current cell is set before BeginEdit, so the clicked cell is the one that enters
        // edit mode.
        ResourceGrid.CurrentCell = new DataGridCellInfo(cell);
        ResourceGrid.BeginEdit();
    }

    private void JumpSectorEdge(int direction)
    {
        var item = ResourceGrid.CurrentCell.Item;
        // StartSlot is -1 when the current column is not a sector column.
        int startSlot = _sectorColumns.IndexOf(ResourceGrid.CurrentCell.Column);

        // Salta sobre los huecos internos hasta el primer o el ultimo dato.
        int target = FindSectorDataEdge(
            (item as CubicacionRowVm)?.Source.QtyExpressions, startSlot, direction, CubicacionViewModel.MaximumSectorCount);

        // The open edit is committed before focus leaves the cell, so its text is not lost in the
        // jump.
        CommitGridEdit();
        FocusSectorColumn(item, target);
    }

    private void ApplyClickDecision(MouseButtonEventArgs e)
    {
        var click = ReadClick(e);
        var decision = CubicacionCellSession.Decide(click);

        // A CommitAndMove decision aimed at the cantidad header is handled here and consumes the
        // click. Every other decision goes through ApplyCellDecision.
        if (decision.Action == CubicacionCellAction.CommitAndMove &&
            decision.Target == CubicacionMoveTarget.CantHeader)
        {
            // Clic sobre una sugerencia: primero se aplica la unidad y luego Cant.
            PickUnidadFromClick(decision, commit: true);
            e.Handled = true;
            return;
        }

        ApplyCellDecision(
            decision,
            null,
            click: e);
        // The click is marked handled only when the decision asks for it, so other clicks keep
        // their normal grid behaviour.
        if (decision.Handled)
        {
            e.Handled = true;
        }
    }

}
