/*
 * Edits the commercial-model exception for a single selected partida. Configure rejects title
 * rows, read-only sessions and projects that disable per-partida exceptions. It then opens a
 * dialog on a draft rule. Only when the dialog is accepted does it push an undo point and store
 * the result in the project's rule list. After that it records an audit entry, marks the session
 * dirty and refreshes the view, so a cancelled dialog changes nothing.
 */
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Itemizado;

/// <summary>
/// Coordinador para la configuración de reglas de modelo comercial individualizadas para las partidas seleccionadas.
/// </summary>
public static class ItemizadoCommercialRuleCoordinator
{
    /// <summary>
    /// Abre el diálogo de configuración de regla de modelo comercial de partida para una fila seleccionada e
    /// integra el cambio al historial de auditoría y deshacer, guardando en ProjectInfoRow.
    /// </summary>
    public static void Configure(
        BudgetProjectSession session,
        WpfUndoService undo,
        ProjectAuditRecorder audit,
        ItemizadoRowVm? selectedRow,
        Action refreshPresentation,
        Action<string> setStatusMessage)
    {
        var item = selectedRow?.Model;
        // No selection, a title row or a read-only session ends the call silently, with no
        // message.
        if (item is null || item.EsTitulo || session.IsReadOnly)
        {
            return;
        }

        var projectInfo = session.ProjectInfo;
        if (!projectInfo.AllowPartidaCommercialOverrides)
        {
            WpfDialogService.Info(
                "Modelo comercial",
                "Las excepciones por partida están desactivadas en Proyecto → Comercial.");
            return;
        }

        projectInfo.CommercialPartidaRules ??= [];
        // If several rules share the same PartidaId, the last one is the one edited and later
        // replaced.
        var existing = projectInfo.CommercialPartidaRules.LastOrDefault(x => x.PartidaId == item.PartidaId);
        // The dialog works on a clone, so cancelling leaves the stored rule untouched. A new draft
        // starts out inheriting the project's current model.
        var draft = existing?.Clone() ?? new CommercialPartidaRule
        {
            PartidaId = item.PartidaId,
            UseProjectModel = true,
            Model = projectInfo.CommercialModel
        };

        var dialog = new CommercialPartidaRuleDialog(item, draft)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The undo point is taken before the list is changed, so undo restores the rule list as it
        // was before the dialog.
        undo.PushUndoPoint(session, "Modelo comercial de partida");
        var result = dialog.Result;
        if (existing is null)
        {
            projectInfo.CommercialPartidaRules.Add(result);
        }
        else
        {
            var idx = projectInfo.CommercialPartidaRules.IndexOf(existing);
            projectInfo.CommercialPartidaRules[idx] = result;
        }

        // The "before" value is "Heredado" only when no rule existed; otherwise it is the earlier
        // rule's model name.
        audit.RecordPartidaChange(
            item.Id,
            "Modelo comercial",
            existing is null ? "Heredado" : CommercialCostingCatalog.DisplayName(existing.Model),
            result.UseProjectModel ? "Heredado" : CommercialCostingCatalog.DisplayName(result.Model));

        session.MarkDirty("commercial_partida_rule");
        refreshPresentation();
        setStatusMessage(
            result.UseProjectModel
                ? "La partida vuelve a heredar el modelo del proyecto."
                : $"Modelo comercial aplicado: {CommercialCostingCatalog.DisplayName(result.Model)}.");
    }
}
