using System.Windows.Threading;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Debounce + cancellation wrapper for async search handlers.
/// Prevents stale results when users type fast: only the last trigger executes,
/// and any in-flight run is cancelled.
/// </summary>
public sealed class AsyncDebounceRunner : IDisposable
{
    private readonly DispatcherTimer _timer;
    private readonly Func<CancellationToken, Task> _loadAsync;
    private CancellationTokenSource? _cts;
    private Task? _lastTask;
    private bool _disposed;

    /// <summary>
    /// Creates a debounce runner that will invoke <paramref name="loadAsync"/> after
    /// <paramref name="debounceInterval"/> of idle time.
    /// </summary>
    /// <param name="loadAsync">Async factory receiving a cancellation token.</param>
    /// <param name="debounceInterval">Delay after the last trigger before executing.</param>
    public AsyncDebounceRunner(
        Func<CancellationToken, Task> loadAsync,
        TimeSpan debounceInterval)
    {
        _loadAsync = loadAsync ?? throw new ArgumentNullException(nameof(loadAsync));
        // A DispatcherTimer ticks on the dispatcher of the thread that created it. Construct this
        // on the UI thread so the load starts there.
        _timer = new DispatcherTimer { Interval = debounceInterval };
        _timer.Tick += OnTick;
    }

    /// <summary>
    /// Resets the debounce timer. The actual load runs only after no new triggers
    /// arrive for the debounce interval.
    /// </summary>
    public void Schedule()
    {
        if (_disposed) return;
        // Stopping and restarting resets the interval, so each call delays the run by a full
        // interval again.
        _timer.Stop();
        _timer.Start();
    }

    /// <summary>
    /// This is async void because it is an event handler. RunCoreAsync catches load failures so
    /// they do not escape here.
    /// </summary>
    private async void OnTick(object? sender, EventArgs e)
    {
        if (_disposed) return;
        _timer.Stop();
        await RunAsync();
    }

    private async Task RunAsync()
    {
        // Cancel any in-flight run.
        _cts?.Cancel();
        // The old run is cancelled before it is awaited, so it can stop early instead of finishing
        // stale work.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // Wait for the previous run to finish.
        if (_lastTask != null && !_lastTask.IsCompleted)
            await _lastTask;

        // This is stored before awaiting so a later tick can wait for the run to finish.
        _lastTask = RunCoreAsync(ct);
        await _lastTask;
    }

    private async Task RunCoreAsync(CancellationToken ct)
    {
        try
        {
            await _loadAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Expected when user types while a search is in-flight.
        }
        catch (Exception ex)
        {
            // Unexpected: log but don't crash the UI thread.
            AppLog.Warning("AsyncDebounce", "Carga de búsqueda falló", ex);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first so any later Schedule or pending Tick returns early.
        _disposed = true;
        _timer.Stop();
        _timer.Tick -= OnTick;
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }
}
