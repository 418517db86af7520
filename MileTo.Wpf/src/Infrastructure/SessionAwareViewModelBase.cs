using System.Windows;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Base de ViewModels que reaccionan a los cambios del <see cref="BudgetProjectSession"/>
/// con coalescing en background.
/// Los cambios recibidos mientras la sesion esta inactiva se acumulan y se
/// reportan al reactivarla (un refresh por tipo de cambio).
/// </summary>
public abstract class SessionAwareViewModelBase : ViewModelBase, IDisposable, ISessionChangeAware
{
    private static readonly TimeSpan CoalesceDelay = TimeSpan.FromMilliseconds(75d);
    private readonly BudgetProjectSession session;
    private readonly EventHandler<ProjectSessionChangedEventArgs> sessionChangedHandler;
    private readonly SessionChangeCoalescer? coalescer;
    /// <summary>
    /// Keyed by kind, so only the last event of each kind in a batch is delivered.
    /// </summary>
    private readonly Dictionary<ProjectSessionChangeKind, ProjectSessionChangedEventArgs> pendingByKind = new();
    private bool disposed;
    private bool sessionChangeActive = true;

    protected SessionAwareViewModelBase(WpfAppHost host)
        : this(host.Session)
    {
    }

    protected SessionAwareViewModelBase(BudgetProjectSession session)
    {
        this.session = session;
        sessionChangedHandler = OnSessionChangedRaw;
        session.Changed += sessionChangedHandler;

        // With no WPF application, for example in tests, no coalescer is created and changes are
        // flushed synchronously.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null)
        {
            coalescer = new SessionChangeCoalescer(dispatcher, CoalesceDelay, FlushPendingSessionChange);
        }
    }

    /// <summary>
    /// Desactiva temporalmente el refresh en respuesta a cambios del modelo.
    /// Mientras esta en false, los cambios recibidos se acumulan y al volver a true
    /// se procesan.
    /// </summary>
    public void SetSessionChangeActive(bool active)
    {
        sessionChangeActive = active;
        if (active && pendingByKind.Count > 0)
        {
            FlushPendingSessionChange();
        }
    }

    public bool HasPendingSessionChanges => pendingByKind.Count > 0;

    protected abstract void OnSessionChanged(object sender, ProjectSessionChangedEventArgs e);

    private void OnSessionChangedRaw(object? sender, ProjectSessionChangedEventArgs e)
    {
        if (disposed)
        {
            return;
        }

        // The change is recorded before the active check, so changes that arrive while inactive
        // are kept for later.
        pendingByKind[e.Kind] = e;

        if (!sessionChangeActive)
        {
            return;
        }

        if (coalescer is null)
        {
            // Coalescing deshabilitado: procesamos sincrónico (ej. tests sin Dispatcher).
            FlushPendingSessionChange();
            return;
        }

        coalescer.Signal();
    }

    private void FlushPendingSessionChange()
    {
        // Agrupar por kind y procesar UN evento por kind: cada OnSessionChanged ya
        // repuebla todo el informe, iterar por mutación recargaba el ViewModel
        // N veces y ensuciaba la pestaña N veces en un lote masivo.
        if (disposed || !sessionChangeActive)
        {
            return;
        }

        if (pendingByKind.Count == 0)
        {
            return;
        }

        // A copy is taken and the dictionary cleared before the handlers run, so events raised
        // from inside OnSessionChanged start a new batch instead of being lost.
        var events = pendingByKind.Values.ToArray();
        pendingByKind.Clear();

        foreach (var args in events)
        {
            OnSessionChanged(session, args);
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        // Unsubscribing keeps the session from holding this view model alive after disposal.
        session.Changed -= sessionChangedHandler;
        coalescer?.Dispose();
        DisposeCore();
    }

    protected virtual void DisposeCore()
    {
    }
}
