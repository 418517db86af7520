/*
 * Handles saving, dirty and clean status, row validation, undo for row edits, and applying or
 * creating material templates for the cubicación view. It writes status properties straight onto
 * the parent view model. Session changes are marked inside the parent's SuppressSessionReload
 * scope. A cell edit flows through OnRowEdited, which records undo and then refreshes,
 * recalculates and revalidates the row before ending in MarkDirty. The materials index used for
 * validation is cached on the parent and rebuilt lazily once it has been set to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>Guardado, marcado dirty, validación y plantillas de cubicación.</summary>
internal sealed class CubicacionPersistenceService
{
    private readonly CubicacionViewModel parent;
    private readonly BudgetProjectSession session;
    private readonly IProjectWorkspaceService projectWorkspace;
    private readonly WpfUndoService undo;
    private readonly IShellNavigationHost shell;
    private readonly CubicacionPresenter cubicacionPresenter;
    private readonly ConjuntoElectricoService conjuntoService;
    private readonly IPriceBankStore priceBank;

    public CubicacionPersistenceService(
        CubicacionViewModel parent,
        BudgetProjectSession session,
        IProjectWorkspaceService projectWorkspace,
        WpfUndoService undo,
        IShellNavigationHost shell,
        CubicacionPresenter cubicacionPresenter,
        ConjuntoElectricoService conjuntoService,
        IPriceBankStore priceBank)
    {
        this.parent = parent;
        this.session = session;
        this.projectWorkspace = projectWorkspace;
        this.undo = undo;
        this.shell = shell;
        this.cubicacionPresenter = cubicacionPresenter;
        this.conjuntoService = conjuntoService;
        this.priceBank = priceBank;
    }

    /// <summary>
    /// Returns quietly when no project is open. Read-only projects and open cells that fail to
    /// commit each get a warning and abort the save, so a formula that can't be calculated is never
    /// saved. If the save throws, the error is logged and shown, and HasPendingChanges stays true
    /// because MarkClean is skipped.
    /// </summary>
    public async Task SaveAsync()
    {
        if (!projectWorkspace.HasOpenProject)
            return;

        if (session.IsReadOnly)
        {
            WpfDialogService.Warning("Guardar", "El proyecto está en solo lectura. Abra una copia escribible para guardar cambios.");
            return;
        }

        if (!parent.TryCommitOpenCell())
        {
            // Shows the editor's own error when it has one, otherwise a generic formula message.
            WpfDialogService.Warning("Guardar",
                string.IsNullOrWhiteSpace(parent.OpenEditorError)
                    ? "Hay una fórmula que no se puede calcular. Corríjala antes de guardar."
                    : parent.OpenEditorError);
            return;
        }

        parent.SaveStatusText = "Guardando…";
        try
        {
            await projectWorkspace.SaveAsync();
            MarkClean();
            shell.RefreshChrome();
        }
        catch (Exception ex)
        {
            AppLog.Error("Cubicacion", "Falló el guardado desde Cubicación", ex);
            parent.SaveStatusText = "No se pudo guardar. Reintenta y, si persiste, revisa el log para identificar el problema.";
            WpfDialogService.Error("Guardar", MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
        }
    }

    /// <summary>
    /// Does nothing in read-only mode, so a read-only project never shows "Cambios sin guardar".
    /// </summary>
    public void MarkDirty()
    {
        if (session.IsReadOnly)
            return;

        parent.HasPendingChanges = true;
        parent.SaveStatusText = "Cambios sin guardar";
        parent.NotifyCubicacionSummaryChanged();
        // The session is marked dirty inside the parent's reload-suppression scope, so this view's
        // own edit does not come back to it as a session reload.
        using (parent.SuppressSessionReload())
            session.MarkDirty(ProjectDirtyScope.Cubicacion);
    }

    /// <summary>
    /// Not gated by read-only. The status shows the save time as hours and minutes, e.g. "Guardado
    /// a las 14:05". A new baseline capture is then scheduled.
    /// </summary>
    public void MarkClean()
    {
        parent.HasPendingChanges = false;
        parent.SaveStatusText = $"Guardado a las {AppClock.Now:HH:mm}";
        parent.NotifyCubicacionSummaryChanged();
        parent.ScheduleCaptureBaseline();
    }

    /// <summary>
    /// Counts parent.Rows, so only the selected partida is updated and any other partida is
    /// ignored. Rows without content are left out of RecursoCount.
    /// </summary>
    public void UpdatePartidaCount(PartidaListItemVm? partida)
    {
        if (partida is null || partida != parent.SelectedPartida)
            return;

        partida.RecursoCount = parent.Rows.Count(r => r.HasContent);
        parent.UpdateFilterCounts();
        parent.NotifyGlobalValorizacionChanged();
    }

    public void ValidateRows()
    {
        var materialesPorCodigo = GetValidationMaterialesIndex();
        foreach (var row in parent.Rows)
            ApplyValidation(row, materialesPorCodigo);
    }

    public void ValidateRow(CubicacionRowVm row)
    {
        ApplyValidation(row, GetValidationMaterialesIndex());
    }

    /// <summary>
    /// The ??= operator builds the index once and reuses it. MaterialesDePlantilla sets it to null
    /// when bank materials are added, which forces a rebuild on the next call.
    /// </summary>
    public IReadOnlyDictionary<string, MaterialRow> GetValidationMaterialesIndex() =>
        parent.ValidationMaterialesIndex ??= cubicacionPresenter.BuildMaterialesIndex();

    private void ApplyValidation(CubicacionRowVm row, IReadOnlyDictionary<string, MaterialRow> materialesPorCodigo)
    {
        // The cell errors come only from código and cantidad, while HasError, ErrorMessage and
        // PrecioVencido take the presenter's full result.
        var val = cubicacionPresenter.ValidateRow(row.Source, materialesPorCodigo);
        // Sólo código y cantidad generan error visible en celda.
        row.ApplyCellValidation(val.CodigoError, null, val.CantidadError, null, null);
        row.HasError = val.HasError;
        row.ErrorMessage = val.ErrorMessage;
        row.PrecioVencido = val.PrecioVencido;
    }

    /// <summary>
    /// With a pre-edit snapshot, that snapshot becomes the undo step and the pending flag is
    /// cleared. Without one, an undo point is pushed only if HasPendingUndoForEdit is false. The
    /// flag then stays true, so later edits made without a snapshot add no further undo steps until
    /// something clears it. All steps stop at once when the project is read-only.
    /// </summary>
    public void OnRowEdited(CubicacionRowVm row, ProjectFileData? preEditSnapshot = null)
    {
        if (session.IsReadOnly)
            return;

        // The row is placed in the session before the price bank lookup and the presenter hook,
        // which work on the session-backed row.
        parent.EnsureRowInSession(row);
        parent.TryAutoResolveFromPriceBank(row);

        // El snapshot pre-edición (si lo hay) ya capturó el estado al momento de empezar a editar la celda.
        if (preEditSnapshot is not null)
        {
            var undoDesc = !string.IsNullOrWhiteSpace(row.Codigo) ? $"Modificar recurso {row.Codigo}" : "Editar recurso";
            undo.PushSnapshot(preEditSnapshot, undoDesc);
            parent.HasPendingUndoForEdit = false;
        }
        else if (!parent.HasPendingUndoForEdit)
        {
            var undoDesc = !string.IsNullOrWhiteSpace(row.Codigo) ? $"Modificar recurso {row.Codigo}" : "Editar recurso";
            undo.PushUndoPoint(session, undoDesc);
            parent.HasPendingUndoForEdit = true;
        }

        row.RefreshDisplayProperties();

        cubicacionPresenter.AfterRowEdited(row.Source);

        // This runs after the presenter hook, so the partida's quantity formula sees the edited
        // row.
        parent.TryReevaluatePartidaCantidadFormula(markDirty: true);

        // Avisar al panel derecho solo si esta es la fila activa
        if (parent.SelectedRow == row)
            parent.RightPanel.LoadRow(row);

        parent.ScheduleRefreshTotals();
        ValidateRow(row);
        UpdatePartidaCount(parent.SelectedPartida);
        parent.NotifyCubicacionSummaryChanged();
        // The row is marked dirty last, after validation and counts, so the summary shows the
        // edited state.
        MarkDirty();
        parent.NotifyIsEmptyChanged();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Partidas tagged with the space bar take priority over the highlighted one. Items that are
    /// not partidas or are excluded from cubicación are never targets. When nothing qualifies, an
    /// excluded highlighted partida gets its own message and anything else gets a generic prompt.
    /// </summary>
    public void AplicarConjunto()
    {
        if (session.IsReadOnly)
        {
            WpfDialogService.Info("Solo lectura", "El proyecto está en solo lectura; no se pueden cargar plantillas.");
            return;
        }

        var selected = parent.SelectedPartida;
        // Si hay partidas marcadas con la barra espaciadora, aplicar a todas ellas; si no, a la partida resaltada.
        var taggedList = parent.Partidas.Where(p => p.IsTagged && p.EsPartida && !p.ExcluidoCubicacion).ToList();
        List<PartidaListItemVm> targets = taggedList.Count > 0
            ? taggedList
            : (selected is not null && selected.EsPartida && !selected.ExcluidoCubicacion
                ? new List<PartidaListItemVm> { selected }
                : new List<PartidaListItemVm>());

        if (targets.Count == 0)
        {
            if (selected is not null && selected.ExcluidoCubicacion)
            {
                WpfDialogService.Info("Partida excluida", "Esta partida está marcada como excluida de cubicación.");
                return;
            }
            WpfDialogService.Info("Seleccione una partida",
                "Elija una partida del listado izquierdo o marque varias partidas con la barra espaciadora para cargar una plantilla.");
            return;
        }

        // Plantillas: el banco global (app) + los conjuntos del proyecto abierto
        var conjuntos = MileTo.Infrastructure.ConjuntoTemplateStore.Combinar(
                MileTo.Infrastructure.ConjuntoTemplateStore.TryGetAll(WpfAppHost.Current?.Services.ConjuntoTemplateStore), session.ConjuntosElectricos)
            .Where(c => c is not null && !string.IsNullOrWhiteSpace(c.Nombre))
            .OrderBy(c => c.Codigo, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Nombre, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (conjuntos.Count == 0)
        {
            WpfDialogService.Info("Sin plantillas",
                "No hay plantillas de materiales en la app.\n\nCree una en la pestaña Plantillas (＋ Nueva plantilla), agréguele materiales y pulse Guardar.");
            return;
        }

        // The picker gets a partida quantity only for a single target; with several targets it
        // gets 0.
        decimal cantidadPartida = targets.Count == 1 ? targets[0].Cantidad : 0m;
        var dialog = new ConjuntoPickerDialog(conjuntos, cantidadPartida);
        if (System.Windows.Application.Current?.MainWindow is { IsLoaded: true } owner)
            dialog.Owner = owner;

        if (dialog.ShowDialog() != true || dialog.SelectedConjunto is null)
            return;

        // An empty template is rejected before any undo point or change, so nothing is recorded
        // for it.
        if ((dialog.SelectedConjunto.Recursos?.Count ?? 0) == 0)
        {
            WpfDialogService.Info("Plantilla vacía",
                $"La plantilla '{dialog.SelectedConjunto.Nombre}' no tiene materiales.\n\nÁbrala en Plantillas y agregue materiales antes de cargarla.");
            return;
        }

        var undoDesc = targets.Count > 1
            ? $"Aplicar plantilla '{dialog.SelectedConjunto.Nombre}' a {targets.Count} partidas"
            : $"Aplicar plantilla de materiales '{dialog.SelectedConjunto.Nombre}'";
        // One undo point covers every target, so a batch application undoes as a single step.
        undo.PushUndoPoint(session, undoDesc);

        // multiplicar is true when the dialog's option to use the partida quantity is off, and it
        // is passed as cantidadesEnCero.
        var multiplicar = !dialog.UsarCantidadPartida;
        int totalGenerado = 0;
        var warnings = new List<string>();
        bool trajoDelBanco = false; // ¿hay que invalidar los caches de materiales por líneas nuevas del banco?

        foreach (var targetVm in targets)
        {
            var targetItem = session.Itemizado.FirstOrDefault(i => string.Equals(i.Id, targetVm.Id, StringComparison.OrdinalIgnoreCase));
            // A tagged partida with no matching Itemizado entry is skipped without a message, and
            // it still counts in the batch total shown later.
            if (targetItem is null)
                continue;

            // Replace mode deletes the partida's existing cubicación lines before the template
            // lines are added.
            if (dialog.Reemplazar)
            {
                var idsABorrar = session.Cubicacion
                    .Where(c => string.Equals(c.ItemId, targetVm.Id, StringComparison.OrdinalIgnoreCase))
                    .Select(c => c.Id)
                    .ToList();
                cubicacionPresenter.DeleteRows(idsABorrar);
            }

            // Called once per target. After the first call adds bank materials to
            // session.Materiales, later calls match them and skip them. Because trajoDelBanco is
            // passed by ref, it stays true once any call sets it.
            var materiales = MaterialesDePlantilla(dialog.SelectedConjunto, ref trajoDelBanco);

            var result = conjuntoService.ExpandToCubicacion(
                dialog.SelectedConjunto,
                targetItem,
                materiales,
                cantidadesEnCero: multiplicar,
                proyecto: session.ProjectInfo);

            // La plantilla se inserta al final de las líneas de esa partida
            foreach (var newRow in result.Rows)
                CubicacionPartidaOrder.InsertAtSlot(session.Cubicacion, targetVm.Id, newRow, int.MaxValue);

            totalGenerado += result.Rows.Count;
            if (result.Warnings.Count > 0)
                warnings.AddRange(result.Warnings);
        }

        // Desmarcar los seleccionados una vez procesados
        foreach (var tVm in taggedList) tVm.IsTagged = false;

        using (parent.SuppressSessionReload())
        {
            // Las plantillas pueden traer precios del banco como materiales nuevos del proyecto.
            if (trajoDelBanco)
                session.MarkDirty(ProjectDirtyScope.Materiales);
            session.MarkDirty(ProjectDirtyScope.Cubicacion);
        }
        // The rows are reloaded after the session has been changed, since rows were deleted and
        // inserted straight into session.Cubicacion.
        parent.LoadCubicacionRows();

        // A batch always ends with a summary. A single target shows a message only when nothing
        // was generated or there are warnings.
        if (targets.Count > 1)
        {
            WpfDialogService.Info("Plantilla aplicada en lote",
                $"Se aplicó la plantilla '{dialog.SelectedConjunto.Nombre}' a {targets.Count} partidas con éxito ({totalGenerado} líneas generadas).");
            return;
        }

        if (totalGenerado == 0)
        {
            var extra = warnings.Count > 0 ? "\n\n" + string.Join("\n", warnings) : "";
            WpfDialogService.Info("Nada que cargar",
                $"No se generaron líneas de cubicación desde '{dialog.SelectedConjunto.Nombre}'.{extra}");
            return;
        }

        if (warnings.Count > 0)
        {
            WpfDialogService.Info("Plantilla aplicada con advertencias",
                $"{totalGenerado} material(es) cargados.\n\n" + string.Join("\n", warnings));
        }
    }

    /// <summary>
    /// Resuelve los materiales que usará la expansión. Los códigos que existen en el banco de precios
    /// pero aún no están en el proyecto se incorporan automáticamente (con su precio y su valor UF
    /// revalorizado). Si algún material llega así, lo indica en <paramref name="trajoDelBanco"/>
    /// e invalida los índices de materiales.
    /// </summary>
    private List<MaterialRow> MaterialesDePlantilla(ConjuntoElectricoRow conjunto, ref bool trajoDelBanco)
    {
        // This is a working copy. Added materials go both here and into session.Materiales, so a
        // code repeated later in the same template is matched instead of being fetched again.
        var materiales = session.Materiales.ToList();
        foreach (var recurso in conjunto.Recursos ?? new List<ConjuntoRecursoRow>())
        {
            if (string.IsNullOrWhiteSpace(recurso.Codigo))
                continue;
            // Matching uses CodeHelper.Match, not plain string equality. Blank codes and codes not
            // found in the bank are skipped, and the expansion handles them.
            if (materiales.Any(m => CodeHelper.Match(m.Codigo, recurso.Codigo)))
                continue;

            var entry = priceBank.GetByCodigo(recurso.Codigo);
            if (entry is null)
                continue;

            var material = CubicacionViewModel.FromBankEntry(entry);
            // The effective MO CLP is resolved for the project first, then UF values are
            // recalculated at the project's ValorUfClp.
            material.MoClp = MaterialMoResolver.MoClpEfectiva(material, session.ProjectInfo);
            material.RecalcularUf(session.ProjectInfo.ValorUfClp);
            session.Materiales.Add(material);
            materiales.Add(material);
            trajoDelBanco = true;
        }
        if (!trajoDelBanco)
            return materiales;

        // Both caches are cleared so validation and autocomplete see the new materials.
        parent.ValidationMaterialesIndex = null;
        parent.InvalidateAutocompleteMaterialIndex();
        return materiales;
    }

    /// <summary>
    /// Copies the grid's selection onto each row's IsSelected flag. An empty selection keeps the
    /// current SelectedRow flagged, so CrearConjuntoDesdePartida then uses that row rather than
    /// every row.
    /// </summary>
    public void SyncGridRowSelection(IEnumerable<CubicacionRowVm> selected)
    {
        var selectedSet = selected.ToHashSet();
        foreach (var r in parent.Rows)
            r.IsSelected = selectedSet.Contains(r);

        // Si no hay selección explícita, mantener la fila del panel como seleccionada
        if (selectedSet.Count == 0 && parent.SelectedRow is { } cur)
            cur.IsSelected = true;

        CommandManager.InvalidateRequerySuggested();
    }

    public void CrearConjuntoDesdePartida()
    {
        if (session.IsReadOnly)
        {
            WpfDialogService.Info("Solo lectura", "El proyecto está en solo lectura; no se pueden crear plantillas.");
            return;
        }

        var partida = parent.SelectedPartida;
        // Anything other than an actual partida, including a null selection, stops here with a
        // prompt.
        if (partida is null || !partida.EsPartida)
        {
            WpfDialogService.Info("Seleccione una partida", "Seleccione una partida con materiales cubicados para crear una plantilla.");
            return;
        }

        // Obtener el itemizado correspondiente
        var item = session.Itemizado.FirstOrDefault(i => string.Equals(i.Id, partida.Id, StringComparison.OrdinalIgnoreCase));

        // Obtener filas seleccionadas, o todas las filas de la partida si no hay selección
        var selectedRows = parent.Rows.Where(r => r.IsSelected).ToList();
        // With no selected rows, the whole partida's rows are used; the empty check that follows
        // catches a partida with no rows.
        if (selectedRows.Count == 0)
            selectedRows = parent.Rows.ToList();

        if (selectedRows.Count == 0)
        {
            WpfDialogService.Info("Sin materiales",
                "Esta partida no tiene materiales cubicados.\n\nAgregue materiales antes de crear una plantilla.");
            return;
        }

        // Banco de plantillas de la app (null si no se pudo abrir).
        IConjuntoTemplateStore? bank = null;
        // Uses the host's template store, or a new ConjuntoTemplateStore(null) when there is none.
        // Any exception leaves bank null, and the dialog still opens.
        try { bank = WpfAppHost.Current?.Services.ConjuntoTemplateStore ?? new MileTo.Infrastructure.ConjuntoTemplateStore(null); } catch { }

        var dialog = new CrearPlantillaDesdeCubicacionDialog(selectedRows, item, session, bank);
        if (System.Windows.Application.Current?.MainWindow is { IsLoaded: true } owner)
            dialog.Owner = owner;
        dialog.ShowDialog();
    }
}
