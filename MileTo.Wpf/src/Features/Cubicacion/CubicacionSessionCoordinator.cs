/*
 * Listens to a BudgetProjectSession's Changed and Saved events, moves them onto the WPF dispatcher
 * thread and applies them to the parent view model. Changes are merged by kind, keeping only the
 * latest of each, and a save is kept as a flag. While the coordinator is inactive they build up;
 * reactivating it or any later event while active flushes them. Initialize must run first to
 * subscribe, and Dispose removes the handlers.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

internal sealed class CubicacionSessionCoordinator : IDisposable, ISessionChangeAware
{
    private readonly CubicacionViewModel parent;
    private readonly BudgetProjectSession session;
    private EventHandler<ProjectSessionChangedEventArgs>? sessionChangedHandler;
    private EventHandler<ProjectSessionChangedEventArgs>? sessionSavedHandler;
    /// <summary>
    /// Only the newest event of each kind is kept: two Itemizado changes followed by one Materiales
    /// change give a batch of two.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<ProjectSessionChangeKind, ProjectSessionChangedEventArgs> pendingByKind = new();
    private bool pendingSaved;
    /// <summary>
    /// Starts true, so events apply at once until SetSessionChangeActive(false) is called.
    /// </summary>
    private bool sessionChangeActive = true;

    public CubicacionSessionCoordinator(CubicacionViewModel parent, BudgetProjectSession session)
    {
        this.parent = parent;
        this.session = session;
    }

    public bool HasPendingSessionChanges => pendingByKind.Count > 0 || pendingSaved;

    public void Initialize()
    {
        // The lambdas are kept in fields so Dispose can remove the same delegate instances.
        sessionChangedHandler = (s, e) => RunOnUiThread(() => OnSessionChangedRaw(s, e));
        sessionSavedHandler = (_, _) => RunOnUiThread(OnSessionSavedRaw);
        session.Changed += sessionChangedHandler;
        session.Saved += sessionSavedHandler;
    }

    /// <inheritdoc />
    public void SetSessionChangeActive(bool active)
    {
        sessionChangeActive = active;
        if (active)
            FlushPending();
    }

    private void OnSessionChangedRaw(object? sender, ProjectSessionChangedEventArgs e)
    {
        // Changes that arrive while the parent suppresses reloads are dropped, not queued.
        if (parent.SuppressSessionReloadCount > 0)
            return;

        // The event is recorded before the active check, so an inactive coordinator still replays
        // it on reactivation.
        pendingByKind[e.Kind] = e;
        if (!sessionChangeActive)
            return;

        FlushPending();
    }

    private void OnSessionSavedRaw()
    {
        pendingSaved = true;
        if (!sessionChangeActive)
            return;

        FlushPending();
    }

    private void FlushPending()
    {
        if (pendingByKind.Count > 0)
        {
            // The values are copied and the dictionary cleared before the replay, so entries added
            // during the loop go to a later flush instead of changing the collection being
            // enumerated.
            var batch = pendingByKind.Values.ToArray();
            pendingByKind.Clear();
            foreach (var evt in batch)
                OnSessionChanged(session, evt);
        }

        if (pendingSaved)
        {
            pendingSaved = false;
            parent.HasPendingUndoForEdit = false;
            // The saved status text is set only when the parent has no unsaved edits of its own.
            if (!parent.HasPendingChanges)
                parent.SaveStatusText = "Guardado";
        }
    }

    private static void RunOnUiThread(Action action)
    {
        Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no application, or when already on the UI thread, the action runs inline; otherwise
        // it is queued, and the event handler returns before the action runs.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.InvokeAsync(action);
    }

    public void Dispose()
    {
        if (sessionChangedHandler is not null)
            session.Changed -= sessionChangedHandler;
        if (sessionSavedHandler is not null)
            session.Saved -= sessionSavedHandler;
    }

    private void OnSessionChanged(object? sender, ProjectSessionChangedEventArgs e)
    {
        parent.NotifyIsReadOnlyChanged();
        // Access-related scopes make WPF query each command's CanExecute again.
        if (e.Scope is "role_access" or "lock_access")
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();

        switch (e.Kind)
        {
            case ProjectSessionChangeKind.Itemizado:
            case ProjectSessionChangeKind.ProjectInfo:
                ReloadPartidasFromSession();
                parent.RefreshValorUfEnFilasCargadas();
                parent.NotifyMonedaChanged();
                break;
            case ProjectSessionChangeKind.Materiales:
                parent.RefreshPricesFromMaterialesCatalog();
                break;
            case ProjectSessionChangeKind.Apu:
            case ProjectSessionChangeKind.Cubicacion:
            case ProjectSessionChangeKind.QtyHeaders:
                RefreshCubicacionFromSession();
                break;
        }
    }

    private void ReloadPartidasFromSession()
    {
        if (parent.SuppressSessionReloadCount > 0)
            return;

        // The id and formula are taken before LoadPartidas rebuilds the list.
        var prevId = parent.SelectedPartida?.Id;
        var prevCantidad = parent.SelectedPartida?.CantidadFormula;
        parent.LoadPartidas();
        if (string.IsNullOrWhiteSpace(prevId))
        {
            parent.SelectFirstPartida();
            return;
        }

        var match = parent.Partidas.FirstOrDefault(p =>
            string.Equals(p.Id, prevId, StringComparison.OrdinalIgnoreCase));

        if (match is { EsPartida: true })
        {
            // The earlier formula is copied back only if the reloaded row has none; a row that is
            // not a partida is never reselected.
            if (!string.IsNullOrWhiteSpace(prevCantidad) && string.IsNullOrWhiteSpace(match.CantidadFormula))
                match.CantidadFormula = prevCantidad;
            parent.SelectPartida(match);
        }
        else
        {
            parent.SelectFirstPartida();
        }
    }

    private void RefreshCubicacionFromSession()
    {
        if (parent.SuppressSessionReloadCount > 0)
            return;

        // With nothing selected, the list is only reloaded and no row is picked.
        if (parent.SelectedPartida is null)
        {
            parent.LoadPartidas();
            return;
        }

        var prevId = parent.SelectedPartida.Id;
        parent.LoadPartidas();
        var match = parent.Partidas.FirstOrDefault(p =>
            string.Equals(p.Id, prevId, StringComparison.OrdinalIgnoreCase));

        if (match is { EsPartida: true })
            parent.SelectPartida(match);
        else
            parent.SelectFirstPartida();
    }
}
