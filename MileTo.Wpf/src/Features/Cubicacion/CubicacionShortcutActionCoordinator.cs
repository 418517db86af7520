/*
 * Turns stable shortcut action IDs and toolbar commands into concrete actions on the Cubicación
 * view model, the project session and modal dialogs. TryExecuteShortcut is the single dispatch
 * point: most IDs go through an ICommand whose CanExecute gate mirrors the view model's edit
 * state, while grid-bound actions are raised through callbacks the view assigns. Dialog-opening
 * methods read the session or view model, show a window owned by the main window, then push the
 * results back into the session and reselect partidas. The two quantity-autocomplete paths write
 * unit and quantity first into the session Itemizado rows, then into the visible partida items,
 * inside SuppressSessionReload, after pushing an undo point, and then mark both scopes dirty.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MileTo.Wpf.Controls;
using MileTo.Wpf.Features;
using MileTo.Wpf.Features.Cubicacion;
using MileTo.Wpf.Features.CubicacionSc;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Coordinador: ejecución pura de acciones keyboard-first del módulo Cubicación.
/// </summary>
internal sealed class CubicacionShortcutActionCoordinator
{
    /// <summary>
    /// Collaborators are injected once and shared by every action; the view model carries selection
    /// and UI state, the session holds the Cubicacion and Itemizado rows that mutations write to.
    /// </summary>
    private readonly CubicacionViewModel _vm;
    private readonly BudgetProjectSession _session;
    private readonly IPriceBankStore _priceBankStore;
    private readonly CubicacionRowMutationService _rowMutationService;
    private readonly CubicacionLoadingService _loadingService;
    private readonly CubicacionPresenter _cubicacionPresenter;
    private readonly ItemizadoPresenter _itemizadoPresenter;
    private readonly WpfUndoService _undo;

    /// <summary>
    /// Each command below wraps a private or public action method; those built with a predicate
    /// turn unavailable when the view model reports it cannot edit.
    /// </summary>
    public ICommand OpenPrecioListaCommand { get; }
    public ICommand OpenScTomarCommand { get; }
    public ICommand OpenItemizadoCommand { get; }
    public ICommand OpenQuickJumpCommand { get; }
    public ICommand OpenBatchReplaceCommand { get; }
    public ICommand OpenFamilyBatchReplaceCommand { get; }
    public ICommand AutocompletarUnidadYCantidadCommand { get; }
    public ICommand AutocompletarUnidadYCantidadTodasCommand { get; }
    public ICommand AplicarCantidadALaPartidaCommand { get; }

    /// <summary>
    /// The view raises focus changes for this event; the three Request* callbacks are set by the
    /// grid host, and when unset their shortcuts still report success but do nothing.
    /// </summary>
    public event Action? RequestFocusMotivoNoCubicar;
    public Action? RequestFillDown { get; set; }
    public Action? RequestFillRight { get; set; }
    public Action? RequestRepeatMeasurement { get; set; }

    public CubicacionShortcutActionCoordinator(
        CubicacionViewModel vm,
        BudgetProjectSession session,
        IPriceBankStore priceBankStore,
        CubicacionRowMutationService rowMutationService,
        CubicacionLoadingService loadingService,
        CubicacionPresenter cubicacionPresenter,
        ItemizadoPresenter itemizadoPresenter,
        WpfUndoService undo)
    {
        _vm = vm;
        _session = session;
        _priceBankStore = priceBankStore;
        _rowMutationService = rowMutationService;
        _loadingService = loadingService;
        _cubicacionPresenter = cubicacionPresenter;
        _itemizadoPresenter = itemizadoPresenter;
        _undo = undo;

        // Price list, itemizado and quick jump have no CanExecute predicate, so they run even when
        // editing is disabled.
        OpenPrecioListaCommand = new RelayCommand(OpenPrecioLista);
        OpenScTomarCommand = new RelayCommand(OpenCubicacionScTomar, () => _vm.CanEdit);
        OpenItemizadoCommand = new RelayCommand(OpenCubicacionItemizado);
        OpenQuickJumpCommand = new RelayCommand(OpenQuickJumpPartida);
        OpenBatchReplaceCommand = new RelayCommand(OpenBatchReplace, () => _vm.CanEdit);
        OpenFamilyBatchReplaceCommand = new RelayCommand(OpenFamilyBatchReplace, () => _vm.CanEdit);
        // Both per-partida quantity commands also require the selected item to be a real partida,
        // not a section title.
        AutocompletarUnidadYCantidadCommand = new RelayCommand(AutocompletarUnidadYCantidadActual, () => _vm.CanEdit && _vm.SelectedPartida?.EsPartida == true);
        AutocompletarUnidadYCantidadTodasCommand = new RelayCommand(AutocompletarUnidadYCantidadTodas, () => _vm.CanEdit);
        AplicarCantidadALaPartidaCommand = new RelayCommand(AplicarCantidadALaPartida, () => _vm.CanEdit && _vm.SelectedPartida?.EsPartida == true);
    }

    /// <summary>
    /// Intenta ejecutar una acción de shortcut por su ID estable.
    /// </summary>
    public bool TryExecuteShortcut(string actionId)
    {
        // Returns true only when the ID is known and its action ran; gated IDs return false when
        // CanExecute rejects, so the caller can let the key fall through to other handlers.
        switch (actionId)
        {
            case "cubicacion.familyBatchReplace":
                if (OpenFamilyBatchReplaceCommand.CanExecute(null))
                {
                    OpenFamilyBatchReplaceCommand.Execute(null);
                    return true;
                }
                return false;

            case "cubicacion.batchReplace":
                if (OpenBatchReplaceCommand.CanExecute(null))
                {
                    OpenBatchReplaceCommand.Execute(null);
                    return true;
                }
                return false;

            case "cubicacion.aplicarCantidad":
                if (AplicarCantidadALaPartidaCommand.CanExecute(null))
                {
                    AplicarCantidadALaPartidaCommand.Execute(null);
                    return true;
                }
                return false;

            case "cubicacion.quickJump":
                if (OpenQuickJumpCommand.CanExecute(null))
                {
                    OpenQuickJumpCommand.Execute(null);
                    return true;
                }
                return false;

            // Navigation always reports handled, even when the list is empty and nothing moves.
            case "cubicacion.partida.previous":
                NavigatePartidaRelative(-1);
                return true;

            case "cubicacion.partida.next":
                NavigatePartidaRelative(1);
                return true;

            case "cubicacion.partida.add":
                if (_vm.AddPartidaCommand.CanExecute(null))
                {
                    _vm.AddPartidaCommand.Execute(null);
                    return true;
                }
                return false;

            case "cubicacion.partida.delete":
                if (_vm.DeletePartidaCommand.CanExecute(null))
                {
                    _vm.DeletePartidaCommand.Execute(null);
                    return true;
                }
                return false;

            case "cubicacion.row.moveUp":
                if (_vm.MoveRowUpCommand.CanExecute(null))
                {
                    _vm.MoveRowUpCommand.Execute(null);
                    return true;
                }
                return false;

            case "cubicacion.row.moveDown":
                if (_vm.MoveRowDownCommand.CanExecute(null))
                {
                    _vm.MoveRowDownCommand.Execute(null);
                    return true;
                }
                return false;

            case "cubicacion.precioLista":
                if (OpenPrecioListaCommand.CanExecute(null))
                {
                    OpenPrecioListaCommand.Execute(null);
                    return true;
                }
                return false;

            // The hoja command is executed without a CanExecute check, unlike most other IDs.
            case "cubicacion.hojaCubicacion":
                _vm.OpenHojaCubicacionCommand.Execute(null);
                return true;

            case "cubicacion.scTomar":
                if (OpenScTomarCommand.CanExecute(null))
                {
                    OpenScTomarCommand.Execute(null);
                    return true;
                }
                return false;

            case "cubicacion.itemizado":
                if (OpenItemizadoCommand.CanExecute(null))
                {
                    OpenItemizadoCommand.Execute(null);
                    return true;
                }
                return false;

            case "cubicacion.plantilla":
                if (_vm.AplicarConjuntoCommand.CanExecute(null))
                {
                    _vm.AplicarConjuntoCommand.Execute(null);
                    return true;
                }
                return false;

            // Toggles between sector matrix mode and the resource detail view; resourceDetail
            // below only forces the latter.
            case "cubicacion.sectorMatrix":
                _vm.IsSectorMatrixMode = !_vm.IsSectorMatrixMode;
                return true;

            case "cubicacion.resourceDetail":
                _vm.IsSectorMatrixMode = false;
                return true;

            // These three return true whether or not the view has assigned a callback.
            case "cubicacion.fillDown":
                RequestFillDown?.Invoke();
                return true;

            case "cubicacion.fillRight":
                RequestFillRight?.Invoke();
                return true;

            case "cubicacion.repeatMeasurement":
                RequestRepeatMeasurement?.Invoke();
                return true;

            // Both helpers return false in read-only sessions or when no real partida is selected,
            // so the shortcut is then left unhandled.
            case "cubicacion.noCubicar":
                return TryToggleExclusionFromShortcut();

            case "cubicacion.observacion":
                return TryFocusObservacionFromShortcut();

            default:
                return false;
        }
    }

    /// <summary>
    /// Flips the exclusion flag directly through the view model property rather than a command.
    /// </summary>
    private bool TryToggleExclusionFromShortcut()
    {
        if (_session.IsReadOnly || _vm.SelectedPartida?.EsPartida != true)
        {
            return false;
        }

        _vm.ExcluidoCubicacion = !_vm.ExcluidoCubicacion;
        return true;
    }

    /// <summary>
    /// Asks the view to focus the exclusion reason field, under the same guard as the exclusion
    /// toggle.
    /// </summary>
    private bool TryFocusObservacionFromShortcut()
    {
        if (_session.IsReadOnly || _vm.SelectedPartida?.EsPartida != true)
        {
            return false;
        }

        RequestFocusMotivoNoCubicar?.Invoke();
        return true;
    }

    /// <summary>
    /// Navega a la partida siguiente o anterior en el árbol de presupuesto mediante teclado.
    /// </summary>
    public void NavigatePartidaRelative(int delta)
    {
        // Prefers the filtered list when it has items, so navigation follows the visible filter;
        // with an empty filter result it falls back to every partida.
        var list = _vm.FilteredPartidas.Count > 0 ? _vm.FilteredPartidas : _vm.Partidas;
        if (list.Count == 0)
        {
            return;
        }

        var current = _vm.SelectedPartida;
        // Reference lookup can fail when the selected item instance is not in the list, so a
        // case-insensitive Id match is tried next.
        var idx = current != null ? list.IndexOf(current) : -1;
        if (idx < 0 && current != null)
        {
            idx = list.ToList().FindIndex(p => string.Equals(p.Id, current.Id, StringComparison.OrdinalIgnoreCase));
        }

        // With no selection or no match, navigation starts at the first entry and ignores delta.
        if (idx < 0)
        {
            idx = 0;
        }
        else
        {
            // Clamping keeps the index inside the list; for example, with 5 items, index 4 and
            // delta +1 it stays at 4 instead of wrapping.
            idx = Math.Clamp(idx + delta, 0, list.Count - 1);
        }

        // Section titles cannot be selected, so when the target is a title the loop below walks on
        // in the direction of delta.
        var target = list[idx];
        if (target.EsPartida)
        {
            _vm.SelectPartida(target);
            return;
        }

        var direction = delta >= 0 ? 1 : -1;
        // Scans from the title itself; with 5 items where index 4 is a title and the direction is
        // +1, idx becomes 5 and the loop ends without changing the selection.
        while (idx >= 0 && idx < list.Count)
        {
            if (list[idx].EsPartida)
            {
                _vm.SelectPartida(list[idx]);
                break;
            }

            idx += direction;
        }
    }

    private void OpenPrecioLista()
    {
        // The code passed to the dialog comes from the selected row first and falls back to the
        // selected partida's code.
        var insertionCodigo = string.Empty;

        if (_vm.SelectedRow is not null && !string.IsNullOrWhiteSpace(_vm.SelectedRow.Codigo))
        {
            insertionCodigo = _vm.SelectedRow.Codigo;
        }
        else if (_vm.SelectedPartida is not null && !string.IsNullOrWhiteSpace(_vm.SelectedPartida.Codigo))
        {
            insertionCodigo = _vm.SelectedPartida.Codigo;
        }

        // A code that is not found in the price bank is cleared, so the dialog opens with an empty
        // insertion code.
        if (!string.IsNullOrWhiteSpace(insertionCodigo) &&
            _priceBankStore.GetByCodigo(insertionCodigo) == null)
        {
            insertionCodigo = string.Empty;
        }

        var window = new PrecioListaResumenDialog(_session, _priceBankStore, insertionCodigo)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        // Blocks until the dialog closes; whatever MaterialCreado holds is then handed to the
        // mutation service, which receives it even when the dialog created nothing.
        window.ShowDialog();
        _rowMutationService.AplicarMaterialCreado(window.MaterialCreado);
    }

    private void OpenCubicacionScTomar()
    {
        // The inspector only toggles when the session has both SC rows and an SC configuration;
        // otherwise an info message is shown instead.
        var rows = _session.CubicacionSC;
        var config = _session.CubicacionScConfig;
        if (rows == null || rows.Count == 0 || config == null)
        {
            WpfDialogService.Info(
                "Sin datos SC",
                "No hay datos de servicios comunes en el proyecto actual.");
            return;
        }

        _vm.ScInspector.ToggleInspector();
    }

    private void OpenCubicacionItemizado()
    {
        // An empty partida list shows a message and opens nothing.
        if (_vm.Partidas.Count == 0)
        {
            WpfDialogService.Info(
                "Sin partidas",
                "No hay partidas en el proyecto actual.");
            return;
        }

        // El desglose Mat/MO se agrupa directamente desde los rows de cubicación.
        var costs = new System.Collections.Generic.Dictionary<string, PartidaCost>(StringComparer.OrdinalIgnoreCase);
        // Rows without an ItemId are skipped; the rest are summed per ItemId, case-insensitively,
        // into Mat, MO and total costs.
        foreach (var r in _session.Cubicacion)
        {
            var itemId = r.ItemId ?? "";
            if (itemId.Length == 0) continue;
            // For example, rows for one item with Mat 100 × 2 and Mat 10 × 3 and MO 50 × 2 add up
            // to Mat 230, MO 100 and Total 330.
            var matTotal = r.MatClp * r.Cantidad;
            var moTotal = r.MoClp * r.Cantidad;
            if (costs.TryGetValue(itemId, out var existing))
            {
                costs[itemId] = new PartidaCost(existing.Mat + matTotal, existing.Mo + moTotal, existing.Total + matTotal + moTotal);
            }
            else
            {
                costs[itemId] = new PartidaCost(matTotal, moTotal, matTotal + moTotal);
            }
        }

        var partidas = _vm.Partidas.Select(p =>
        {
            // Titles and partidas without cubicación rows get zero costs, so every partida still
            // appears in the dialog.
            var cost = p.Id != null && costs.TryGetValue(p.Id, out var c) ? c : new PartidaCost(0m, 0m, 0m);
            return new ItemizadoPartidaVm
            {
                EsSeccion = !p.EsPartida,
                Id = p.Id ?? "",
                ItemCode = p.Codigo ?? "",
                Descripcion = p.Descripcion,
                Unidad = p.Unidad,
                Cantidad = p.Cantidad,
                MaterialTotal = cost.Mat,
                ManoObraTotal = cost.Mo,
                CostoDirecto = cost.Total
            };
        }).ToList();

        // Session change handling is switched off while the dialog runs and is restored in
        // finally, even if the dialog or the follow-up actions throw.
        _vm.SetSessionChangeActive(false);
        try
        {
            var window = new ResumenItemizadoDialog(
                partidas,
                _vm.SelectedPartida?.Id,
                _session,
                _itemizadoPresenter,
                _undo)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            window.ShowDialog();

            // After mutations the Itemizado scope is marked dirty and the partida list is rebuilt
            // from the session, so the lookups below run against the reloaded items.
            if (window.HasMutations)
            {
                // Las mutaciones se presentaron sobre BudgetProjectSession.Itemizado (fuente primaria).
                // Recargar la vista desde la sesión para reflejar los nuevos valores.
                _session.MarkDirty(ProjectDirtyScope.Itemizado);
                _loadingService.LoadPartidas();
                _vm.NotifyCubicacionSummaryChanged();
            }

            // An explicit dialog result wins; otherwise the dialog's selected row is used only
            // when something changed, and with neither the method ends.
            var selected = window.Result ?? (window.HasMutations ? window.SelectedRow : null);
            if (selected is null)
            {
                return;
            }

            var targetId = selected.Id;
            var target = _vm.Partidas.FirstOrDefault(p => string.Equals(p.Id, targetId, StringComparison.OrdinalIgnoreCase));
            if (target is not null)
            {
                // When the filter hides the target, the filter is reset to show every partida so
                // the selection stays visible.
                if (!_vm.FilteredPartidas.Contains(target))
                {
                    _vm.IsPartidaFilterTodos = true;
                }

                _vm.SelectPartida(target);
            }

            // Adding a resource runs after reselecting, so the new row goes to the chosen partida.
            if (window.ShouldAddResource && _vm.AddRowCommand.CanExecute(null))
            {
                _vm.AddRowCommand.Execute(null);
            }

            // Deletes every cubicación row whose ItemId matches the chosen Id, even when that Id
            // found no partida in the reloaded list.
            if (window.ShouldDeleteRows)
            {
                var idsToDelete = _session.Cubicacion
                    .Where(r => string.Equals(r.ItemId, targetId, StringComparison.OrdinalIgnoreCase))
                    .Select(r => r.Id)
                    .ToList();
                if (idsToDelete.Count > 0)
                {
                    _cubicacionPresenter.DeleteRows(idsToDelete);
                }
            }
        }
        finally
        {
            _vm.SetSessionChangeActive(true);
        }
    }

    public void OpenQuickJumpPartida()
    {
        if (_vm.Partidas.Count == 0)
        {
            return;
        }

        // Each title's description becomes the chapter label of the partidas after it, until the
        // next title; partidas before any title get an empty chapter.
        string lastChapter = "";
        var items = new System.Collections.Generic.List<QuickJumpPartidaItem>(_vm.Partidas.Count);
        foreach (var p in _vm.Partidas)
        {
            if (!p.EsPartida)
            {
                lastChapter = p.Descripcion;
                items.Add(new QuickJumpPartidaItem
                {
                    Id = p.Id ?? "",
                    Codigo = p.Codigo,
                    Descripcion = p.Descripcion,
                    EsTitulo = true
                });
            }
            else
            {
                // Exclusion wins over the cubicación state; otherwise the badge shows the resource
                // count or "Sin cubicar".
                var badge = p.ExcluidoCubicacion
                    ? "Excluida"
                    : (p.TieneCubicacion ? $"{p.RecursoCount} recurso(s)" : "Sin cubicar");

                items.Add(new QuickJumpPartidaItem
                {
                    Id = p.Id ?? "",
                    Codigo = p.Codigo,
                    Descripcion = p.Descripcion,
                    Unidad = p.Unidad,
                    Cantidad = p.Cantidad,
                    EsTitulo = false,
                    BadgeText = badge,
                    Capitulo = lastChapter
                });
            }
        }

        // The current partida Id is passed so the dialog can preselect it; Application.Current is
        // read null-safely here, unlike the other dialogs.
        var dialog = new QuickJumpPartidaDialog(items, _vm.SelectedPartida?.Id)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };

        // Only an accepted dialog with a non-blank Id changes the selection, matched
        // case-insensitively against all partidas.
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedPartidaId))
        {
            var target = _vm.Partidas.FirstOrDefault(p => string.Equals(p.Id, dialog.SelectedPartidaId, StringComparison.OrdinalIgnoreCase));
            if (target is not null)
            {
                _vm.SelectPartida(target);
            }
        }
    }

    private void OpenBatchReplace()
    {
        // Read-only sessions get a notice instead of the dialog.
        if (_session.IsReadOnly)
        {
            ModuleFeedback.NotifyReadOnly("Reemplazar materiales", _session.ReadOnlyReason);
            return;
        }

        var result = MaterialBatchReplaceDialog.Execute(System.Windows.Application.Current?.MainWindow, _session, _priceBankStore, _undo);
        // A null result means the dialog was cancelled or replaced nothing, so no refresh or dirty
        // flag follows.
        if (result is not null)
        {
            // Refrescar la vista actual si la partida seleccionada fue modificada o afectada por cascada
            if (_vm.SelectedPartida is not null)
            {
                // Selecting the same partida again reloads its rows so replaced materials show up.
                var currentPartidaVm = _vm.SelectedPartida;
                _vm.SelectPartida(currentPartidaVm);
            }

            _vm.MarkDirty();
            // The sign prefix is added only for non-negative deltas, because N0 formatting already
            // writes the minus sign; a delta of 1500 shows as "+ $ 1,500" under an English
            // culture.
            _vm.SaveStatusText = $"Reemplazo completado: {result.PartidasActualizadas} partidas actualizadas (Δ {(result.DeltaTotalClp >= 0 ? "+ " : "")}$ {result.DeltaTotalClp:N0} CLP).";
        }
    }

    private void OpenFamilyBatchReplace()
    {
        if (_session.IsReadOnly)
        {
            ModuleFeedback.NotifyReadOnly("Cambio de familia", _session.ReadOnlyReason);
            return;
        }

        // Toggle: si ya está abierto, lo cierra
        if (_vm.IsFamilyReplaceDrawerOpen)
        {
            // Running the command again while the drawer is open closes it, so one shortcut both
            // opens and closes it.
            _vm.IsFamilyReplaceDrawerOpen = false;
            return;
        }

        // Solo un drawer warm activo a la vez
        _vm.IsScInspectorOpen = false;
        _vm.IsZonasDrawerOpen = false;

        // The SC inspector and zones drawer are closed above first, so only one drawer stays open.
        _vm.IsFamilyReplaceDrawerOpen = true;
    }

    /// <summary>
    /// Ejecuta fill down de sector (forma directa para autocomplete).
    /// </summary>
    public void ExecuteFillDownSector(CubicacionRowVm sourceRow, System.Collections.Generic.IReadOnlyList<CubicacionRowVm> targetRows, int sectorSlot)
    {
        // These Execute* methods pass their arguments unchanged to CubicacionFillHelper together
        // with the view model; they are the direct entry points, unlike the Request* callbacks.
        CubicacionFillHelper.FillDownSector(_vm, sourceRow, targetRows, sectorSlot);
    }

    /// <summary>
    /// Ejecuta fill down de cantidad (forma directa para autocomplete).
    /// </summary>
    public void ExecuteFillDownCantidad(CubicacionRowVm sourceRow, System.Collections.Generic.IReadOnlyList<CubicacionRowVm> targetRows)
    {
        CubicacionFillHelper.FillDownCantidad(_vm, sourceRow, targetRows);
    }

    /// <summary>
    /// Ejecuta Fill Right en la fila especificada.
    /// </summary>
    public void ExecuteFillRight(CubicacionRowVm row, int sourceSlot, System.Collections.Generic.IReadOnlyList<int> targetSlots)
    {
        CubicacionFillHelper.FillRight(_vm, row, sourceSlot, targetSlots);
    }

    /// <summary>
    /// Repite la expresión de medida en la fila seleccionada y el slot destino.
    /// </summary>
    public void ExecuteRepeatMeasurement(CubicacionRowVm row, int targetSlot, string expression)
    {
        CubicacionFillHelper.RepeatMeasurement(_vm, row, targetSlot, expression);
    }

    /// <summary>
    /// Aplica el resumen actual de la cubicación (unidad y cantidad) a la partida/título seleccionado.
    /// Paso de cubicar lo hecho: captura automática de cantidad global en valorización.
    /// </summary>
    public void AplicarCantidadALaPartida()
    {
        // Read-only sessions get a notice and nothing is written.
        if (_session.IsReadOnly)
        {
            ModuleFeedback.NotifyReadOnly("Aplicar cantidad a la partida", _session.ReadOnlyReason);
            return;
        }

        // Titles are rejected here too, since the command's CanExecute can be bypassed by the
        // direct public call.
        if (_vm.SelectedPartida is null || !_vm.SelectedPartida.EsPartida)
        {
            WpfDialogService.Info("Aplicar cantidad a la partida", "Seleccione una partida.");
            return;
        }

        // The selected row is used when it has a quantity above zero or a unit; otherwise the
        // first row is taken in decreasing strictness: content, code and quantity or unit, then
        // content and quantity or unit, then any quantity or unit, then just content.
        var targetRow = _vm.SelectedRow != null && (_vm.SelectedRow.Cantidad > 0 || !string.IsNullOrWhiteSpace(_vm.SelectedRow.Unidad))
            ? _vm.SelectedRow
            : (_vm.Rows.FirstOrDefault(r => r.HasContent && !string.IsNullOrWhiteSpace(r.Codigo) && (r.Cantidad > 0 || !string.IsNullOrWhiteSpace(r.Unidad)))
               ?? _vm.Rows.FirstOrDefault(r => r.HasContent && (r.Cantidad > 0 || !string.IsNullOrWhiteSpace(r.Unidad)))
               ?? _vm.Rows.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.Unidad) || r.Cantidad > 0)
               ?? _vm.Rows.FirstOrDefault(r => r.HasContent));

        if (targetRow is null)
        {
            WpfDialogService.Info("Aplicar cantidad a la partida", $"La partida '{_vm.SelectedPartida.DisplayLabel}' no tiene materiales cubicados en su tabla.");
            return;
        }

        // A blank unit on the chosen row falls back to the first row with any unit, trimmed; a
        // zero quantity falls back to the first positive quantity, or 0.
        var unidadAplicar = string.IsNullOrWhiteSpace(targetRow.Unidad)
            ? (_vm.Rows.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.Unidad))?.Unidad?.Trim() ?? "")
            : targetRow.Unidad.Trim();

        // A negative quantity on the chosen row is kept here, since the fallback only applies to
        // exactly zero.
        var cantidadAplicar = targetRow.Cantidad != 0
            ? targetRow.Cantidad
            : (_vm.Rows.FirstOrDefault(r => r.Cantidad > 0)?.Cantidad ?? 0m);

        // Only when both unit and quantity are missing does the method stop; one of the two is
        // enough to continue.
        if (string.IsNullOrWhiteSpace(unidadAplicar) && cantidadAplicar <= 0)
        {
            WpfDialogService.Info("Aplicar cantidad a la partida", "El material de la partida no tiene definida unidad ni cantidad para aplicar.");
            return;
        }

        // Session reload is suppressed while the session and view items are edited by hand; the
        // undo point is pushed before the first change so undo restores the earlier values.
        using (_vm.SuppressSessionReload())
        {
            _undo.PushUndoPoint(_session, $"Aplicar cantidad a partida {_vm.SelectedPartida.Codigo} ({cantidadAplicar:G29} {unidadAplicar})");

            // 1. Actualizar en BudgetProjectSession.Itemizado (fuente primaria)
            var itemRow = _session.Itemizado.FirstOrDefault(x => string.Equals(x.Id, _vm.SelectedPartida.Id, StringComparison.OrdinalIgnoreCase));
            // In the session row, unit and quantity are only written when usable, so a blank unit
            // or a quantity of zero or less leaves the stored value.
            if (itemRow is not null)
            {
                if (!string.IsNullOrWhiteSpace(unidadAplicar))
                    itemRow.Unidad = unidadAplicar;
                if (cantidadAplicar > 0)
                    itemRow.Cantidad = cantidadAplicar;
            }

            // 2. Actualizar en PartidaListItemVm visible
            if (!string.IsNullOrWhiteSpace(unidadAplicar))
                _vm.SelectedPartida.Unidad = unidadAplicar;

            // targetRow is non-null by this point, so this block always runs and writes the
            // quantity and formula to the visible partida.
            if (cantidadAplicar > 0 || targetRow != null)
            {
                // The formula label is the row's 1-based position in Rows; for example, a row at
                // index 2 yields "+C3", and a row not found in Rows yields "+C1".
                var idxFila = targetRow != null ? _vm.Rows.IndexOf(targetRow) : 0;
                if (idxFila < 0) idxFila = 0;
                var slotLabel = $"+C{idxFila + 1}";

                _vm.SelectedPartida.Cantidad = cantidadAplicar;
                _vm.SelectedPartida.CantidadFormula = slotLabel;
                // The formula is written to the view item, its Source and the session row so all
                // three agree.
                _vm.SelectedPartida.Source.CantidadFormula = slotLabel;

                if (itemRow != null)
                {
                    itemRow.CantidadFormula = slotLabel;
                }
            }

            // 3. Refrescar estado visual y de totales globales
            _vm.NotifyProperty(nameof(_vm.PartidaUnidadText));
            _vm.NotifyProperty(nameof(_vm.PartidaUnidad));
            _vm.NotifyProperty(nameof(_vm.PartidaCantidadText));
            _vm.NotifyProperty(nameof(_vm.PartidaCantidadToolTip));
            // Global valuation, filter counts, both dirty flags and a deferred totals refresh
            // follow, because the partida's quantity feeds all of them.
            _vm.NotifyGlobalValorizacionChanged();
            _vm.UpdateFilterCounts();
            _vm.MarkDirty();
            _session.MarkDirty(ProjectDirtyScope.Itemizado);
            _vm.ScheduleRefreshTotals();
            // G29 prints the decimal without trailing zeros, so 12.50 shows as 12.5.
            _vm.SaveStatusText = $"Cantidad {cantidadAplicar:G29}{(string.IsNullOrWhiteSpace(unidadAplicar) ? "" : " " + unidadAplicar)} aplicada a la partida {_vm.SelectedPartida.Codigo}.";
        }
    }

    /// <summary>
    /// Autocompleta la unidad y cantidad de la partida seleccionada basándose en los materiales cubicados.
    /// Sincronizado con la acción nativa del resumen “✨ Aplicar cantidad a la partida”.
    /// </summary>
    public void AutocompletarUnidadYCantidadActual()
    {
        // Runs the same path as the summary action, including its read-only and selection checks.
        AplicarCantidadALaPartida();
    }

    /// <summary>
    /// Autocompleta en lote la unidad y cantidad de todas las partidas pendientes en el valorización.
    /// </summary>
    public void AutocompletarUnidadYCantidadTodas()
    {
        // Read-only sessions get a notice and nothing is written.
        if (_session.IsReadOnly)
        {
            ModuleFeedback.NotifyReadOnly("Autocompletar unidad y cantidad", _session.ReadOnlyReason);
            return;
        }

        // Only real partidas that are not excluded, have cubicación, and lack a unit or a positive
        // quantity are pending.
        var pending = _vm.Partidas.Where(p => p.EsPartida && !p.ExcluidoCubicacion && p.TieneCubicacion && (string.IsNullOrWhiteSpace(p.Unidad) || p.Cantidad <= 0)).ToList();
        if (pending.Count == 0)
        {
            WpfDialogService.Info("Autocompletar unidad y cantidad", "No hay partidas pendientes de valorización global con materiales cubicados en el proyecto.");
            return;
        }

        // The confirmation defaults to No; declining leaves everything unchanged and pushes no
        // undo point.
        if (!WpfDialogService.Confirm(
            "Autocompletar todo el proyecto",
            $"Se encontraron {pending.Count} partida(s) con cubicación que no tienen unidad o cantidad global definida.\n\n¿Desea autocompletar la unidad y cantidad del primer material en todas estas partidas?",
            defaultNo: true))
        {
            return;
        }

        // One undo point covers the whole batch, so a single undo reverts every partida changed
        // here.
        using (_vm.SuppressSessionReload())
        {
            _undo.PushUndoPoint(_session, $"Autocompletar unidad y cantidad en {pending.Count} partidas");

            int updatedCount = 0;
            foreach (var partidaVm in pending)
            {
                // Rows are read from the session, not from the view model's current rows, so
                // partidas that are not selected can be processed too.
                var itemRow = _session.Itemizado.FirstOrDefault(x => string.Equals(x.Id, partidaVm.Id, StringComparison.OrdinalIgnoreCase));
                var rowsInSession = _session.Cubicacion.Where(r => string.Equals(r.ItemId, partidaVm.Id, StringComparison.OrdinalIgnoreCase)).ToList();
                // Picks the first row with a code, then the first with a code or a nonzero
                // quantity, then the first with a unit or a positive quantity; a partida with none
                // of these is skipped.
                var targetRow = rowsInSession.FirstOrDefault(r => (!string.IsNullOrWhiteSpace(r.Codigo) || r.Cantidad != 0) && !string.IsNullOrWhiteSpace(r.Codigo))
                                ?? rowsInSession.FirstOrDefault(r => (!string.IsNullOrWhiteSpace(r.Codigo) || r.Cantidad != 0))
                                ?? rowsInSession.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.Unidad) || r.Cantidad > 0);

                if (targetRow is null) continue;

                // Unit and quantity fall back to other rows of the same partida, with the same
                // rules as the single-partida action.
                var unidadAplicar = string.IsNullOrWhiteSpace(targetRow.Unidad)
                    ? (rowsInSession.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.Unidad))?.Unidad?.Trim() ?? "")
                    : targetRow.Unidad.Trim();

                var cantidadAplicar = targetRow.Cantidad != 0
                    ? targetRow.Cantidad
                    : (rowsInSession.FirstOrDefault(r => r.Cantidad > 0)?.Cantidad ?? 0m);

                bool updated = false;

                // A unit of "GL", compared case-insensitively, is treated like a missing unit and
                // may be overwritten; any other existing unit is kept.
                if (string.IsNullOrWhiteSpace(partidaVm.Unidad) || string.Equals(partidaVm.Unidad, "GL", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(unidadAplicar))
                    {
                        if (itemRow != null)
                        {
                            itemRow.Unidad = unidadAplicar;
                        }
                        partidaVm.Unidad = unidadAplicar;
                        updated = true;
                    }
                }

                // Quantity is only filled when the partida has none and the derived value is
                // positive, so existing quantities stay.
                if (partidaVm.Cantidad <= 0 && cantidadAplicar > 0)
                {
                    // The label is the 1-based position within this partida's session rows; for
                    // example, the third row gives "+C3", and Math.Max keeps the minimum at "+C1".
                    var slotLabel = $"+C{Math.Max(1, rowsInSession.IndexOf(targetRow) + 1)}";
                    if (itemRow != null)
                    {
                        itemRow.Cantidad = cantidadAplicar;
                        itemRow.CantidadFormula = slotLabel;
                    }
                    partidaVm.Cantidad = cantidadAplicar;
                    partidaVm.CantidadFormula = slotLabel;
                    partidaVm.Source.CantidadFormula = slotLabel;
                    updated = true;
                }

                // Only partidas where the unit or quantity really changed are counted, so the
                // final count can be smaller than the pending count.
                if (updated)
                {
                    updatedCount++;

                    // Sincronizar propiedades de UI general si es la partida seleccionada actualmente
                    if (_vm.SelectedPartida != null && string.Equals(_vm.SelectedPartida.Id, partidaVm.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        // Summary bindings only need refreshing when the changed partida is the
                        // one on screen.
                        _vm.NotifyProperty(nameof(_vm.PartidaUnidadText));
                        _vm.NotifyProperty(nameof(_vm.PartidaUnidad));
                        _vm.NotifyProperty(nameof(_vm.PartidaCantidadText));
                        _vm.NotifyProperty(nameof(_vm.PartidaCantidadToolTip));
                        _vm.NotifyGlobalValorizacionChanged();
                    }
                }
            }

            // Counts, dirty flags and totals are refreshed once after the loop rather than per
            // partida.
            _vm.UpdateFilterCounts();
            _vm.MarkDirty();
            _session.MarkDirty(ProjectDirtyScope.Itemizado);
            _vm.ScheduleRefreshTotals();
            _vm.SaveStatusText = $"Se autocompletaron {updatedCount} partidas.";
            // The info dialog is shown even when the count is zero.
            WpfDialogService.Info("Autocompletar unidad y cantidad", $"Se autocompletaron exitosamente {updatedCount} partida(s) en el proyecto.");
        }
    }
}
