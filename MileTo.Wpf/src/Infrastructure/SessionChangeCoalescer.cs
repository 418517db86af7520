using System.Windows.Threading;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Difiere invocaciones de un delegado en background.
/// Cada llamada a <see cref="Signal"/> reinicia un temporizador;
/// el delegado se llama una sola vez cuando el temporizador vence
/// sin nuevas senales. Esto evita refrescar la UI en cada mutacion
/// del modelo durante cambios en cascada o aplicaciones masivas.
/// </summary>
public sealed class SessionChangeCoalescer : IDisposable
{
    /// <summary>
    /// Must be used on the dispatcher's thread, because DispatcherTimer ticks there.
    /// </summary>
    private readonly Dispatcher dispatcher;
    private readonly TimeSpan delay;
    private readonly Action flush;
    private DispatcherTimer? timer;
    private bool disposed;
    private bool pending;

    public SessionChangeCoalescer(Dispatcher dispatcher, TimeSpan delay, Action flush)
    {
        this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        this.delay = delay;
        this.flush = flush ?? throw new ArgumentNullException(nameof(flush));
    }

    public void Signal()
    {
        if (disposed)
        {
            return;
        }

        pending = true;

        if (timer is null)
        {
            timer = new DispatcherTimer(delay, DispatcherPriority.Background, OnTick, dispatcher);
            timer.Start();
        }
        else
        {
            // Stop followed by Start restarts the delay. For example, signals at 0, 50 and 100 ms
            // with a 75 ms delay flush once, at about 175 ms.
            timer.Stop();
            timer.Start();
        }
    }

    private void OnTick(object? sender, EventArgs e)
    {
        // Single-shot: the timer stays stopped until the next Signal.
        timer?.Stop();
        if (!pending || disposed)
        {
            return;
        }

        pending = false;
        flush();
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        if (timer is not null)
        {
            timer.Stop();
            timer.Tick -= OnTick;
            timer = null;
        }
    }
}
