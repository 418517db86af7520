/*
 * Appends the rows of a catalog template to the session's itemizado, with guards before and
 * notifications after. It stops if the session is read-only, if no template matches, or if the
 * user declines when rows already exist. Before changing anything it pushes an undo point, which
 * the success toast's "Deshacer" action uses. It then adds the rows, records an audit entry, marks
 * the session dirty and invokes the callers' callbacks. Any exception is logged and shown as an
 * error dialog.
 */
using System.Linq;
using MileTo.Infrastructure;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Itemizado;

public static class ItemizadoTemplateCoordinator {
    public static void LoadTemplate(
        BudgetProjectSession session,
        string templateId,
        WpfUndoService undo,
        ProjectAuditRecorder audit,
        Action onLoaded,
        Action<string> setStatusMessage) {

        if (session.IsReadOnly) {
            ModuleFeedback.NotifyReadOnly("Cargar plantilla", session.ReadOnlyReason);
            return;
        }

        // Matches an exact Id ignoring case, or any template whose Nombre contains templateId;
        // FirstOrDefault keeps the first match in catalog order.
        ProjectTemplate? template = ProjectTemplateCatalog.All.FirstOrDefault(t =>
            string.Equals(t.Id, templateId, StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrEmpty(templateId) && t.Nombre.Contains(templateId, StringComparison.OrdinalIgnoreCase)));

        // Blank templates are rejected with the same message as a missing one.
        if (template == null || template.EsEnBlanco) {
            WpfDialogService.Warning("Plantilla", "No se encontró la plantilla seleccionada.");
            return;
        }

        // Confirmation is asked only when rows already exist, with false passed as the default
        // answer.
        if (session.Itemizado.Count > 0) {
            if (!WpfDialogService.Confirm(
                "Cargar plantilla RIC",
                $"El itemizado actual contiene {session.Itemizado.Count} filas.\n\n¿Desea agregar las partidas de la plantilla «{template.Nombre}» al final del presupuesto?",
                false)) {
                return;
            }
        }

        try {
            // The undo point is pushed before any row is added, so undoing restores the list as it
            // was before the template.
            undo.PushUndoPoint(session, "Cargar plantilla " + template.Nombre);
            var rows = template.CreateInstanceRows();
            foreach (var row in rows) {
                session.Itemizado.Add(row);
            }

            audit.RecordLifecycle("itemizado_template", $"Plantilla {template.Nombre} cargada ({rows.Count} filas)");
            session.MarkDirty("itemizado_template");
            onLoaded();
            setStatusMessage($"Plantilla «{template.Nombre}» cargada ({rows.Count} partidas/títulos).");
            
            ShellNotificationService.Instance.ShowSuccess(
                "Plantilla RIC cargada",
                $"Plantilla «{template.Nombre}» cargada con éxito ({rows.Count} partidas/títulos).",
                "Deshacer",
                () => undo.Undo(session));
        }
        catch (Exception ex) {
            AppLog.Error("Itemizado", "Falló al cargar plantilla", ex, null);
            WpfDialogService.Error("Cargar plantilla", OperationFailureMessages.ToUserMessage(ex));
        }
    }
}
