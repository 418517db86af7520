/*
 * Keeps deep copies of the session's four Cubicacion lists as a baseline, so pending edits can be
 * discarded or applied. CaptureBaseline copies the live lists through a JSON round trip.
 * TryDiscardChanges copies the baseline back into those same list instances, while TryApplyChanges
 * commits the open cell, marks the session dirty and captures a new baseline.
 * ScheduleCaptureBaseline defers the capture until the application is idle.
 */
using System.Text.Json;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Baseline / descartar-aplicar cambios de Cubicacion.
/// </summary>
internal sealed class CubicacionBaselineCoordinator
{
    private readonly CubicacionViewModel parent;
    private readonly BudgetProjectSession session;

    private List<CubicacionRow>? baselineCubicacion;
    private List<CubicacionRecursoRow>? baselineRecursos;
    private List<CubicacionZonaCantidadRow>? baselineZonas;
    private List<CubicacionValorizacionRow>? baselineValorizaciones;

    public CubicacionBaselineCoordinator(CubicacionViewModel parent, BudgetProjectSession session)
    {
        this.parent = parent;
        this.session = session;
    }

    /// <summary>
    /// Read-only sessions produce no snapshot.
    /// </summary>
    public ProjectFileData? CaptureSnapshot()
        => session.IsReadOnly ? null : session.CreateSnapshot();

    /// <summary>
    /// Restaura el baseline y marca el VM como limpio. Devuelve siempre <c>true</c>
    /// (descartar nunca falla).
    /// </summary>
    public bool TryDiscardChanges()
    {
        if (!parent.HasPendingChanges)
            return true;

        RestoreBaseline();
        parent.HasPendingChanges = false;
        parent.SaveStatusText = "Cambios descartados";
        parent.Refresh();
        return true;
    }

    public bool TryApplyChanges()
    {
        // If the open cell cannot be committed, nothing is applied. In a read-only session,
        // applying succeeds only when nothing is pending.
        if (!parent.TryCommitOpenCell())
            return false;

        if (session.IsReadOnly)
            return !parent.HasPendingChanges;

        if (!session.IsDirty)
        {
            // The dirty mark is set inside the scope returned by SuppressSessionReload, and that
            // scope is disposed right after the call.
            using (parent.SuppressSessionReload())
            {
                session.MarkDirty(ProjectDirtyScope.Cubicacion);
            }
        }

        // Recapturing here makes a later discard return to the applied state, not to the earlier
        // one.
        CaptureBaseline();
        parent.MarkClean();
        return true;
    }

    /// <summary>Captura el baseline cuando la aplicacion queda inactiva (o inmediato sin dispatcher en proyectos chicos).</summary>
    public void ScheduleCaptureBaseline()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            // Without a dispatcher, the capture runs only for up to 2000 rows; larger projects
            // keep their previous baseline.
            if (session.Cubicacion.Count <= 2000)
                CaptureBaseline();
            return;
        }

        dispatcher.InvokeAsync(() =>
        {
            // Edits made before the idle callback runs would otherwise be absorbed into the
            // baseline and could no longer be discarded.
            if (parent.HasPendingChanges)
                return;

            CaptureBaseline();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    public void CaptureBaseline()
    {
        baselineCubicacion = CloneJson(session.Cubicacion.ToList());
        baselineRecursos = CloneJson(session.CubicacionRecursos.ToList());
        baselineZonas = CloneJson(session.CubicacionZonaCantidades.ToList());
        baselineValorizaciones = CloneJson(session.CubicacionValorizaciones.ToList());
    }

    private void RestoreBaseline()
    {
        // If no baseline was ever captured, the lists stay as they are, although TryDiscardChanges
        // still clears the pending flag.
        if (baselineCubicacion == null)
            return;

        // The baseline is cloned again so later edits to the restored rows cannot change it, which
        // allows repeated discards.
        ReplaceList(session.Cubicacion, CloneJson(baselineCubicacion));
        if (baselineRecursos != null)
            ReplaceList(session.CubicacionRecursos, CloneJson(baselineRecursos));
        if (baselineZonas != null)
            ReplaceList(session.CubicacionZonaCantidades, CloneJson(baselineZonas));
        if (baselineValorizaciones != null)
            ReplaceList(session.CubicacionValorizaciones, CloneJson(baselineValorizaciones));
    }

    /// <summary>
    /// Refills the target in place, so the list instance held by the session is kept.
    /// </summary>
    private static void ReplaceList<T>(List<T> target, List<T> source)
    {
        target.Clear();
        foreach (var item in source)
            target.Add(item);
    }

    private static readonly JsonSerializerOptions BaselineJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>Clon profundo via JSON; mantiene el baseline independiente de las filas vivas.</summary>
    private static T CloneJson<T>(T source)
    {
        var json = JsonSerializer.Serialize(source, BaselineJsonOptions);
        return JsonSerializer.Deserialize<T>(json, BaselineJsonOptions)
               ?? throw new InvalidOperationException($"No se pudo clonar {typeof(T).Name} para baseline Cubicación.");
    }
}
