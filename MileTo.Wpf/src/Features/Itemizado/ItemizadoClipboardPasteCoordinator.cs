namespace MileTo.Wpf.Features.Itemizado;

using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MileTo.Infrastructure;
using MileTo.Wpf.Infrastructure;

/// <summary>
/// Coordina el pegado anclado, la importación desde Excel y el pegado
/// desde portapapeles del itemizado de presupuesto.
/// El plan de pegado se genera en segundo plano para que la interfaz no se bloquee.
/// </summary>
public sealed class ItemizadoClipboardPasteCoordinator
{
    private readonly BudgetProjectSession _session;
    private readonly WpfUndoService _undo;
    private readonly ItemizadoPresenter _presenter;
    private readonly ItemizadoImportCoordinator _importCoordinator;

    public ItemizadoClipboardPasteCoordinator(
        BudgetProjectSession session,
        WpfUndoService undo,
        ItemizadoPresenter presenter,
        ItemizadoImportCoordinator importCoordinator)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _undo = undo ?? throw new ArgumentNullException(nameof(undo));
        _presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));
        _importCoordinator = importCoordinator ?? throw new ArgumentNullException(nameof(importCoordinator));
    }

    /// <summary>
    /// Maneja el atajo de teclado Ctrl+V en el itemizado.
    /// </summary>
    public async Task HandlePasteKeyAsync(
        DataGrid grid,
        bool showPreview,
        ItemizadoRowVm? selectedRow,
        Func<DataGrid, string, bool> tryPasteAnchored,
        Func<string, bool, Task> pasteFromClipboardAsync)
    {
        // Only text content is handled; a clipboard holding just images or files ends the shortcut
        // silently, leaving WPF's own paste to nothing.
        if (!Clipboard.ContainsText())
        {
            return;
        }

        var text = Clipboard.GetText();

        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Intento de pegado anclado en la celda actual de la grilla.
        if (grid is not null && tryPasteAnchored(grid, text))
        {
            return;
        }

        // Pegado simple de celda: single-cell text into an editable cell → let WPF handle it.
        if (selectedRow is not null && !text.Contains('\n') && !text.Contains('\t'))
        {
            return;
        }

        await pasteFromClipboardAsync(text, showPreview);
    }

    /// <summary>
    /// Intenta pegar un bloque de texto en la posición actual de la celda.
    /// Retorna true cuando el pegado anclado se aplica.
    /// </summary>
    public bool TryPasteAnchored(
        DataGrid grid,
        string text,
        ObservableCollection<ItemizadoRowVm> rows,
        ItemizadoFilterMode filterMode,
        string debouncedSearchText,
        Action syncRowModels,
        Action updateSaveState,
        Action refreshPresentationWithCosts,
        Action<string, ItemizadoRowVm> onCellEdited,
        Action<string> setStatusMessage)
    {
        return ItemizadoAnchoredPasteCoordinator.TryPaste(
            grid,
            text,
            _session,
            _undo,
            _presenter,
            rows,
            filterMode,
            debouncedSearchText,
            syncRowModels,
            updateSaveState,
            refreshPresentationWithCosts,
            onCellEdited: (header, row) => onCellEdited(header, row),
            setStatusMessage);
    }

    /// <summary>
    /// Abre un diálogo de archivo, inspecciona las hojas (si hay más de una),
    /// lee el worksheet seleccionado, prepara el plan de importación y ejecuta
    /// el reemplazo. Gestiona deshacer, respaldo de versiones y recarga.
    /// </summary>
    public async Task ImportExcelAsync(
        string? explicitPath,
        Func<string, string, bool> confirmReplace,
        Action<string?> setPendingSelectionId,
        Action reload,
        Action updateSaveState,
        Action<string> setStatusMessage)
    {
        // Read-only sessions stop before any file dialog opens, so no file is read just to be
        // thrown away.
        if (_session.IsReadOnly)
        {
            setStatusMessage("Solo lectura: " + _session.ReadOnlyReason);
            return;
        }

        var path = !string.IsNullOrWhiteSpace(explicitPath)
            ? explicitPath
            : WpfDialogService.PromptOpenExcel();

        if (path is null)
        {
            return;
        }

        // Inspección asíncrona de hojas ANTES del background load.
        string? sheetName = null;
        // A failed sheet inspection is only logged; sheetName stays null and the import below
        // still runs against its default sheet.
        try
        {
            var sheets = await Task.Run(() => _presenter.InspectWorksheets(path));
            // The sheet picker is shown only when there is a choice; a one-sheet workbook imports
            // with no extra dialog.
            if (sheets.Count > 1)
            {
                var sheet = SelectExcelSheetDialog.Prompt(sheets, path);
                if (sheet is null)
                {
                    setStatusMessage("Importación cancelada.");
                    return;
                }

                sheetName = sheet.Name;
            }
        }
        catch (Exception ex)
        {
            AppLog.Warning("Itemizado", "No se pudo inspeccionar hojas del Excel de forma anticipada", ex);
        }

        setStatusMessage("Leyendo archivo…");

        try
        {
            var outcome = await _importCoordinator.ImportExcelAsync(path, sheetName);

            // Error, cancel and success are checked in this order, so an outcome that carries an
            // error message always shows the error dialog even if other flags are set.
            if (!string.IsNullOrWhiteSpace(outcome.ErrorMessage))
            {
                WpfDialogService.Error(outcome.ErrorTitle ?? "Importar tabla", outcome.ErrorMessage!);
                setStatusMessage(outcome.StatusMessage ?? ("Error al leer: " + outcome.ErrorMessage));
                return;
            }

            if (outcome.Cancelled)
            {
                setStatusMessage(outcome.StatusMessage ?? "Importación cancelada.");
                return;
            }

            if (!outcome.Success || outcome.Plan is null)
            {
                return;
            }

            var plan = outcome.Plan;

            // When the plan needs confirmation, declining stops the flow before the backup, the
            // undo point or any change to the rows.
            if (plan.RequiresReplaceConfirmation &&
                !confirmReplace(plan.ActionLabel, _presenter.BuildReplaceConfirmationMessage(plan.CurrentRowCount, plan.ActionLabel)))
            {
                setStatusMessage("Importación cancelada.");
                return;
            }

            // Snapshot de la versión antes de la operación destructiva
            if (!string.IsNullOrWhiteSpace(_session.CurrentProjectPath) && File.Exists(_session.CurrentProjectPath))
            {
                // The backup task is not awaited, so the replace below runs at once and does not
                // wait for the copy to finish.
                _ = SafeSaveService.CreateBackupAsync(_session.CurrentProjectPath);
            }

            // The undo point must be pushed before CommitReplace so that undo restores the rows as
            // they were before the import.
            _undo.PushUndoPoint(_session, "Importar itemizado");
            _presenter.CommitReplace(outcome.Rows!);
            // Selection goes to the first non-title row; if every imported row is a title the id
            // is null.
            setPendingSelectionId(outcome.Rows!.FirstOrDefault(x => !x.EsTitulo)?.Id);
            reload();
            setStatusMessage(outcome.StatusMessage ?? "Importación completada.");
            updateSaveState();
        }
        catch (Exception ex)
        {
            AppLog.Error("Itemizado", "Falló la importación de Excel", ex);
            var userMessage = OperationFailureMessages.ToUserMessage(ex);
            setStatusMessage(userMessage);
            WpfDialogService.Error("Error al importar", userMessage);
        }
    }

    /// <summary>
    /// Analiza el texto del portapapeles en segundo plano, resuelve el plan de importación
    /// y reemplaza el itemizado tras la confirmación correspondiente.
    /// </summary>
    public async Task PasteFromClipboardAsync(
        string text,
        bool showPreview,
        Func<string, string, bool> confirmReplace,
        Action<string?> setPendingSelectionId,
        Action reload,
        Action updateSaveState,
        Action<string> setStatusMessage)
    {
        if (_session.IsReadOnly)
        {
            ModuleFeedback.NotifyReadOnly("Pegar itemizado", _session.ReadOnlyReason);
            return;
        }

        try
        {
            // Parsing runs on a worker thread, but ResolvePaste and everything after it run back
            // on the calling UI thread because it may show dialogs.
            var (parsePlan, importPlan) = await Task.Run(() => _presenter.TryBuildPastePlan(text));
            var pasteResult = parsePlan;
            var plan = importPlan;

            var outcome = _importCoordinator.ResolvePaste(pasteResult, plan, showPreview);

            if (!string.IsNullOrWhiteSpace(outcome.ErrorMessage))
            {
                WpfDialogService.Error(outcome.ErrorTitle ?? "Pegar itemizado", outcome.ErrorMessage!);
                if (!string.IsNullOrWhiteSpace(outcome.StatusMessage))
                {
                    setStatusMessage(outcome.StatusMessage);
                }
                return;
            }

            if (outcome.Cancelled)
            {
                setStatusMessage(outcome.StatusMessage ?? "Pegado cancelado.");
                return;
            }

            if (!outcome.Success || outcome.Plan is null)
            {
                return;
            }

            var finalPlan = outcome.Plan;

            if (finalPlan.RequiresReplaceConfirmation &&
                !confirmReplace(finalPlan.ActionLabel, _presenter.BuildReplaceConfirmationMessage(finalPlan.CurrentRowCount, finalPlan.ActionLabel)))
            {
                // Declining here, unlike the Excel path, leaves the status message unchanged.
                return;
            }

            // Snapshot de la versión antes de la operación destructiva
            if (!string.IsNullOrWhiteSpace(_session.CurrentProjectPath) && File.Exists(_session.CurrentProjectPath))
            {
                _ = SafeSaveService.CreateBackupAsync(_session.CurrentProjectPath);
            }

            // The order matches the Excel import: backup, then undo point, then replace, reload,
            // status and finally save state.
            _undo.PushUndoPoint(_session, "Pegar itemizado");
            _presenter.CommitReplace(outcome.Rows!);
            setPendingSelectionId(outcome.Rows!.FirstOrDefault(x => !x.EsTitulo)?.Id);
            reload();
            setStatusMessage(outcome.StatusMessage ?? "Pegado completado.");
            updateSaveState();
        }
        catch (Exception ex)
        {
            AppLog.Error("Itemizado", "Falló pegar itemizado desde el portapapeles", ex);
            WpfDialogService.Error("Pegar itemizado", OperationFailureMessages.ToUserMessage(ex));
        }
    }
}
