/*
 * Handles pasting into the cubicación grid and adding materials to the project catalog, working on
 * a parent view model and the shared project session. Each editing path pushes an undo point
 * before it changes anything, then updates session rows and view-model rows, then asks the parent
 * to refresh totals, validation and counts. Anchored paste (TryPasteAnchored, ApplyPastedCells,
 * ApplyPastedValue) writes tab-separated text cell by cell, starting at the grid's current cell.
 * Parsed Excel paste (PasteClipboardDirect, then ApplyClipboardRows) always appends new rows at
 * the end of the selected partida. While edits run, the parent's HasPendingUndoForEdit flag is set
 * to true.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Clipboard / paste coordinator for <see cref="CubicacionViewModel"/>. Query math delegates to
/// <see cref="ICubicacionTakeoffQueryService"/>.
/// </summary>
internal sealed class CubicacionClipboardCoordinator
{
    /// <summary>
    /// The grid column layout used by the paste code is: 0 código, 1 descripción, 2 unidad, 3
    /// cantidad, then 4 to 403 for the 400 sector values.
    /// </summary>
    private const int SectorColumnCount = 400;

    private readonly CubicacionViewModel parent;
    private readonly BudgetProjectSession session;
    private readonly WpfUndoService undo;
    private readonly CubicacionPresenter cubicacionPresenter;
    private readonly ICubicacionTakeoffQueryService querySvc;
    private readonly IPriceBankStore priceBankStore;

    public CubicacionClipboardCoordinator(
        CubicacionViewModel parent,
        BudgetProjectSession session,
        WpfUndoService undo,
        CubicacionPresenter cubicacionPresenter,
        ICubicacionTakeoffQueryService querySvc,
        IPriceBankStore priceBankStore)
    {
        this.parent = parent;
        this.session = session;
        this.undo = undo;
        this.cubicacionPresenter = cubicacionPresenter;
        this.querySvc = querySvc;
        this.priceBankStore = priceBankStore;
    }

    /// <summary>Abre el diálogo de precio de lista desde Cubicación.</summary>
    public void BeginQuickAddMaterial(string? codigo, string? descripcion, string? unidad)
    {
        // Returns silently, without a notification, when the parent does not allow material
        // creation.
        if (!parent.CanCreateMaterial)
        {
            return;
        }

        // The dialog is owned by the active window, or by the main window when no window is
        // active.
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? Application.Current?.MainWindow;
        // The description comes from the argument first. When that is blank, it falls back to the
        // autocomplete query text, and then to the selected row's description.
        var desc = descripcion;
        if (string.IsNullOrWhiteSpace(desc) && !string.IsNullOrWhiteSpace(parent.AutocompleteQueryText))
        {
            desc = parent.AutocompleteQueryText;
        }

        if (string.IsNullOrWhiteSpace(desc))
        {
            desc = parent.SelectedRow?.Descripcion;
        }

        var cod = codigo;
        // The code draft is used only when both the code and the description are still blank. So
        // if a description was found in the autocomplete text, neither the draft nor the selected
        // row's code is used.
        if (string.IsNullOrWhiteSpace(cod)
            && string.IsNullOrWhiteSpace(desc)
            && !string.IsNullOrWhiteSpace(parent.QuickAddCodigoDraft))
        {
            cod = parent.QuickAddCodigoDraft;
        }

        if (string.IsNullOrWhiteSpace(cod) && string.IsNullOrWhiteSpace(desc))
        {
            cod = parent.SelectedRow?.Codigo;
        }

        // Only a null unidad falls back to the selected row's unit. An empty string is passed to
        // the dialog as it is.
        var uni = unidad ?? parent.SelectedRow?.Unidad;
        var vm = new PrecioListaResumenVm(session, priceBankStore);
        var dialog = new PrecioListaEditarDialog(vm, null, cod, desc, uni)
        {
            Owner = owner
        };
        // The created material is applied only when the dialog is confirmed and reports a
        // non-blank code.
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.CodigoCreado))
        {
            parent.AplicarMaterialCreado(dialog.CodigoCreado!);
        }
    }

    public bool AddMaterialToCatalog(MaterialRow material, bool applyToSelectedRow)
    {
        if (!parent.CanCreateMaterial || material is null)
        {
            return false;
        }

        // Codes are compared ignoring case, so "abc" is rejected when "ABC" already exists.
        if (session.Materiales.Any(m => string.Equals(m.Codigo, material.Codigo, StringComparison.OrdinalIgnoreCase)))
        {
            ShellNotificationService.Instance.ShowWarning(
                "Material duplicado",
                $"El código '{material.Codigo}' ya existe en el catálogo del proyecto.");
            return false;
        }

        // The undo point is pushed before the add, so undoing restores the catalog without this
        // material.
        undo.PushUndoPoint(session, $"Agregar material {material.Codigo}");
        session.Materiales.Add(material);
        session.MarkDirty(ProjectDirtyScope.Materiales);
        // Both material indexes are reset so that autocomplete and validation pick up the new
        // code.
        parent.InvalidateAutocompleteMaterialIndex();
        parent.ValidationMaterialesIndex = null;

        // When the material is applied to the selected row, no success toast is shown. The toast
        // appears only when the material is just added to the catalog.
        if (applyToSelectedRow && parent.SelectedRow is not null)
        {
            parent.ApplyMaterial(material);
        }
        else
        {
            ShellNotificationService.Instance.ShowSuccess(
                "Material agregado",
                $"{material.Codigo} quedó disponible en el catálogo del proyecto.");
        }

        return true;
    }

    /// <summary>
    /// Wraps any number of edits under a single undo point. When the view or session is read-only,
    /// the action is not run at all. The flag is cleared in the finally block even if the action
    /// throws.
    /// </summary>
    public void RunBatchedEdit(string undoLabel, Action action)
    {
        if (!parent.CanEdit || session.IsReadOnly)
        {
            return;
        }

        undo.PushUndoPoint(session, undoLabel);
        parent.HasPendingUndoForEdit = true;
        try
        {
            action();
        }
        finally
        {
            parent.HasPendingUndoForEdit = false;
        }
    }

    /// <summary>
    /// Pega texto tabulado como datos anclados en la fila/columna activas. Retorna false si el portapapeles
    /// de celda no aplica o la fila activa no es una partida editable.
    /// </summary>
    public bool TryPasteAnchored(DataGrid grid, string text)
    {
        var active = parent.SelectedPartida;
        // Anchored paste needs an editable view, a selected row that is a partida, and a valid
        // current cell bound to a row view model. Otherwise it returns false so the caller can
        // fall back to another paste path.
        if (!parent.CanEdit || active is null || !active.EsPartida || !grid.CurrentCell.IsValid || grid.CurrentCell.Item is not CubicacionRowVm targetRow)
        {
            return false;
        }

        // Line endings are normalized to "\n". RemoveEmptyEntries drops blank lines, including the
        // trailing newline Excel adds, and blank lines in the middle as well, so later lines move
        // up by one.
        var rows = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (rows.Length == 0)
        {
            return false;
        }

        // A negative index means the current column does not accept anchored paste.
        var startColumnIndex = CubicacionViewModel.ResolveAnchoredPasteColumn(grid.CurrentCell.Column);
        if (startColumnIndex < 0)
        {
            return false;
        }

        var itemView = grid.Items;
        // Pasted line i is written to parent.Rows[targetRowIndex + i], where targetRowIndex is the
        // target row's position in the grid's items.
        var targetRowIndex = itemView.IndexOf(targetRow);
        var initialCol = grid.CurrentCell.Column;
        if (targetRowIndex < 0)
        {
            return false;
        }

        // 3 + 400 = 403 is the last sector column. Cells beyond it are dropped.
        var maxColumn = 3 + SectorColumnCount;
        // The undo point is pushed before the branch below, so both the single-value path and the
        // multi-line path can be undone.
        undo.PushUndoPoint(session, "Pegar cubicación");
        parent.HasPendingUndoForEdit = true;

        // Caso simple: un valor pegado en celda actual, solo aplica a la cantidad/celda anclada.
        if (rows.Length == 1 && !rows[0].Contains('\t'))
        {
            // A single value with no tab is written only to the anchored cell. OnRowEdited runs
            // only for columns 0 to 3, not for sector columns. This path shows no toast and
            // triggers no totals refresh.
            ApplyPastedCells(targetRow, startColumnIndex, new[] { rows[0].Trim() }, maxColumn);
            if (startColumnIndex < 4)
            {
                parent.OnRowEdited(targetRow);
            }

            parent.HasPendingUndoForEdit = false;
            return true;
        }

        var affected = 0;
        for (var lineIndex = 0; lineIndex < rows.Length; lineIndex++)
        {
            // Empty cells are kept, so "a\t\tc" clears the middle column instead of shifting "c"
            // left.
            var rowParts = rows[lineIndex].Split('\t');
            var rowIndex = targetRowIndex + lineIndex;

            CubicacionRowVm row;
            // Lines past the end of Rows create new MAT rows appended to the end of the partida.
            // Example: pasting 5 lines at row 8 of 10 overwrites rows 8 and 9 and creates 3 new
            // rows.
            if (rowIndex < parent.Rows.Count)
            {
                row = parent.Rows[rowIndex];
            }
            else
            {
                var source = new CubicacionRow { Id = Guid.NewGuid().ToString("N"), ItemId = active.Id, Tipo = "MAT", Area = "General" };
                CubicacionPartidaOrder.InsertAtSlot(session.Cubicacion, active.Id, source, int.MaxValue);
                row = parent.CreateRowVm(source, isSessionBacked: true);
                parent.InitializeSectorRow(row);
                parent.Rows.Add(row);
            }

            ApplyPastedCells(row, startColumnIndex, rowParts, maxColumn);
            // After the cells are written, each row is made sure to exist in the session,
            // auto-resolved from the price bank, refreshed for display, and passed to the
            // presenter.
            parent.EnsureRowInSession(row);
            parent.TryAutoResolveFromPriceBank(row);
            row.RefreshDisplayProperties();
            cubicacionPresenter.AfterRowEdited(row.Source);
            affected++;
        }

        parent.HasPendingUndoForEdit = false;
        // Each loop pass counts one row, so here affected equals rows.Length.
        if (affected > 0)
        {
            if (parent.SelectedRow is not null)
            {
                parent.RightPanel.LoadRow(parent.SelectedRow);
            }

            parent.ScheduleRefreshTotals();
            parent.ValidateRows();
            parent.UpdatePartidaCount(active);
            parent.NotifyCubicacionSummaryChanged();
            parent.MarkDirty();
            parent.NotifyIsEmptyChanged();
            parent.AlignVisibleRowsToPartidaOrder();
            CommandManager.InvalidateRequerySuggested();

            // The row at the original index is refocused. If that index is now out of range, the
            // selected row is used instead.
            var activeTargetRow = targetRowIndex >= 0 && targetRowIndex < parent.Rows.Count
                ? parent.Rows[targetRowIndex]
                : parent.SelectedRow;
            // Focusing is deferred to Input priority. The row's index is looked up again inside
            // the callback because AlignVisibleRowsToPartidaOrder may have reordered the grid's
            // items.
            grid.Dispatcher.BeginInvoke(() =>
            {
                var navTarget = activeTargetRow ?? (grid.Items.Count > 0 ? grid.Items[0] : null);
                var navCol = initialCol ?? (grid.Columns.Count > 0 ? grid.Columns[0] : null);
                if (navTarget is null || navCol is null)
                {
                    return;
                }

                var newIndex = grid.Items.IndexOf(navTarget);
                if (newIndex >= 0)
                {
                    DataGridExcelNavigation.FocusCell(grid, newIndex, navCol);
                }
            }, DispatcherPriority.Input);
        }

        // The toast's "Deshacer" button calls UndoToastAction.
        ShellNotificationService.Instance.ShowSuccess(
            "Pegado",
            $"{affected} fila(s) actualizada(s) desde el portapapeles.",
            "Deshacer",
            UndoToastAction);
        return true;
    }

    /// <summary>
    /// All writes for one row happen inside a batch update, which is ended in the finally block.
    /// Example: starting at column 401 with 5 cells applies columns 401, 402 and 403, then stops.
    /// </summary>
    private void ApplyPastedCells(CubicacionRowVm row, int startColumn, string[] cells, int maxColumn)
    {
        row.BeginBatchUpdate();
        try
        {
            for (var cellIndex = 0; cellIndex < cells.Length; cellIndex++)
            {
                var columnIndex = startColumn + cellIndex;
                if (columnIndex > maxColumn)
                {
                    break;
                }

                ApplyPastedValue(row, columnIndex, cells[cellIndex].Trim());
            }
        }
        finally
        {
            row.EndBatchUpdate();
        }
    }

    private static void ApplyPastedValue(CubicacionRowVm row, int columnIndex, string value)
    {
        // Sector columns map to index column - 4. For example, column 4 is sector 0 and column 403
        // is sector 399.
        if (columnIndex >= 4)
        {
            var sectorIndex = columnIndex - 4;
            if (sectorIndex >= 0 && sectorIndex < SectorColumnCount)
            {
                row.SectorValues[sectorIndex] = value;
            }

            return;
        }

        switch (columnIndex)
        {
            case 0:
                row.Codigo = value;
                break;
            case 1:
                row.Descripcion = value;
                break;
            case 2:
                row.Unidad = value;
                break;
            case 3:
                // A formula-like value is stored as TotalExpression, and the per-sector
                // expressions are cleared. Cantidad is not set here.
                if (QuantityFormulaService.IsFormulaLike(value))
                {
                    row.Source.TotalExpression = value;
                    row.Source.QtyExpressions = [];
                }
                else if (decimal.TryParse(
                             value.Replace(',', '.'),
                             NumberStyles.Any,
                             CultureInfo.InvariantCulture,
                             out var total))
                {
                    row.Cantidad = total;
                }
                else if (string.IsNullOrWhiteSpace(value))
                {
                    row.Cantidad = 0;
                }

                break;
        }
    }

    /// <summary>
    /// Pastes Excel clipboard text.
    /// When <paramref name="showPreviewDialog"/> is false, rows are applied immediately (Excel-style
    /// direct paste); otherwise the preview dialog decides which rows are imported.
    /// </summary>
    public void PasteClipboardDirect(string text, bool showPreviewDialog)
    {
        // Blank clipboard text is ignored without any notification.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var result = CubicacionClipboardService.ParseExcelText(text);
        if (result.Rows.Count == 0)
        {
            ShellNotificationService.Instance.ShowWarning("Pegado", "No se detectaron filas en el portapapeles.");
            return;
        }

        if (showPreviewDialog)
        {
            // The preview dialog's owner is only the active window, and it may be null.
            var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            var dialog = new ExcelPastePreviewDialog(result) { Owner = owner };
            // Keyboard focus is saved before the dialog opens. It is restored, together with the
            // workspace grid's focus, after the dialog closes, whether or not the dialog was
            // confirmed.
            IInputElement? previous = Keyboard.FocusedElement;
            try
            {
                if (dialog.ShowDialog() == true)
                {
                    // The dialog chooses the rows. ApplyClipboardRows still skips any that are
                    // marked rejected.
                    ApplyClipboardRows(dialog.RowsToImport);
                }
            }
            finally
            {
                Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    previous?.Focus();
                    ShellWindow.RestoreWorkspaceGridFocus();
                }, System.Windows.Threading.DispatcherPriority.Input);
            }
            return;
        }

        // Direct paste imports only rows that are not rejected. When every row is rejected, it
        // shows a warning with the rejected count and applies nothing.
        var eligible = result.Rows.Where(r => !r.IsRejected).ToList();
        if (eligible.Count == 0)
        {
            ShellNotificationService.Instance.ShowWarning(
                "Pegado",
                $"{result.RejectedCount} fila(s) rechazada(s). Revise cantidades y códigos.");
            return;
        }

        ApplyClipboardRows(eligible);
        var rejected = result.RejectedCount;
        var msg = rejected > 0
            ? $"{eligible.Count} fila(s) importada(s). {rejected} rechazada(s)."
            : $"{eligible.Count} fila(s) importada(s).";
        ShellNotificationService.Instance.ShowSuccess(
            "Pegado",
            msg,
            "Deshacer",
            UndoToastAction);
        parent.ValidateRows();
    }

    public void ApplyClipboardRows(IEnumerable<CubicacionClipboardRow> rows)
    {
        // Nothing is changed and no undo point is pushed when the session is read-only or the
        // selected row is not a partida. rows is enumerated twice, once for the undo label and
        // once in the loop, so it must be re-enumerable.
        var active = parent.SelectedPartida;
        if (session.IsReadOnly || active is null || !active.EsPartida)
        {
            return;
        }

        undo.PushUndoPoint(session, $"Pegar {rows.Count(r => !r.IsRejected)} recurso(s)");

        foreach (var clip in rows.Where(r => !r.IsRejected))
        {
            // Cantidad starts from the parsed raw quantity. The branches below may replace it.
            var source = new CubicacionRow
            {
                Id = Guid.NewGuid().ToString("N"),
                ItemId = active.Id,
                Tipo = "MAT",
                Area = "General",
                Codigo = clip.Codigo ?? "",
                Descripcion = clip.Descripcion ?? "",
                Unidad = clip.Unidad ?? "",
                Cantidad = CubicacionClipboardService.ParseCantidad(clip.CantidadRaw),
            };

            // A formula takes priority: it becomes TotalExpression, and Cantidad is recomputed
            // from it. Otherwise, sector values with at least one non-blank entry become
            // QtyExpressions and are evaluated. If every sector value is blank, the parsed
            // quantity is kept.
            if (!string.IsNullOrWhiteSpace(clip.CantidadRaw) && QuantityFormulaService.IsFormulaLike(clip.CantidadRaw))
            {
                source.TotalExpression = clip.CantidadRaw;
                source.Cantidad = querySvc.EvaluateStoredExpressions(session, source, SectorColumnCount);
            }
            else if (clip.SectorValues.Count > 0)
            {
                var hasSectorData = clip.SectorValues.Any(v => !string.IsNullOrWhiteSpace(v));
                if (hasSectorData)
                {
                    var qty = new string[clip.SectorValues.Count];
                    for (var i = 0; i < clip.SectorValues.Count; i++)
                    {
                        // Null sector values are stored as empty strings.
                        qty[i] = clip.SectorValues[i] ?? "";
                    }

                    source.QtyExpressions = qty;
                    source.TotalExpression = string.Empty;
                    source.Cantidad = querySvc.EvaluateStoredExpressions(session, source, SectorColumnCount);
                }
            }

            // Slot int.MaxValue places each new row after every existing row of the partida, so
            // pasted rows keep their clipboard order.
            CubicacionPartidaOrder.InsertAtSlot(session.Cubicacion, active.Id, source, int.MaxValue);
            var vm = parent.CreateRowVm(source, isSessionBacked: true);
            parent.InitializeSectorRow(vm);
            if (clip.SectorValues.Count > 0)
            {
                vm.BeginBatchUpdate();
                try
                {
                    // The view model's sector copy is capped at 400 values. Any extra clipboard
                    // values are not shown in the sector cells.
                    var count = Math.Min(clip.SectorValues.Count, SectorColumnCount);
                    for (var i = 0; i < count; i++)
                    {
                        vm.SectorValues[i] = clip.SectorValues[i] ?? "";
                    }
                }
                finally
                {
                    vm.EndBatchUpdate();
                }
            }

            parent.Rows.Add(vm);
            parent.TryAutoResolveFromPriceBank(vm);
            // After auto-resolving from the price bank, the row view model's category is copied
            // back to the source row when the source has none.
            if (string.IsNullOrWhiteSpace(source.Categoria) && !string.IsNullOrWhiteSpace(vm.Categoria))
            {
                source.Categoria = vm.Categoria;
            }

            // The row's composition is synced with the session for each pasted row.
            session.SyncCubicacionRowComposition(source);
        }

        // The parent is refreshed once after the loop, not once per row.
        parent.MarkDirty();
        parent.ScheduleRefreshTotals();
        parent.NotifyIsEmptyChanged();
        parent.NotifyCubicacionSummaryChanged();
        parent.UpdatePartidaCount(active);
        parent.AlignVisibleRowsToPartidaOrder();
        parent.ValidateRows();
    }

    /// <summary>Undo action offered by the toast button.</summary>
    private static readonly Action UndoToastAction = () =>
        ShellNotificationService.RequestUndo?.Invoke();
}
