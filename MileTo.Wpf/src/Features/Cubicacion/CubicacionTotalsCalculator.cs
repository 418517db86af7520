using System.Windows.Threading;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Totals of the selected partida for the header and the totals bar. They are computed by
/// <see cref="CubicacionPresenter.CalculatePartidaTotals"/> from the partida's rows in the session;
/// bursts of edits are coalesced into one calculation.
/// </summary>
internal sealed class CubicacionTotalsCalculator : IDisposable
{
    private static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(150);

    private readonly CubicacionViewModel _parent;
    private readonly CubicacionPresenter _presenter;
    private DispatcherTimer? _timer;

    public CubicacionTotalsCalculator(CubicacionViewModel parent, CubicacionPresenter presenter)
    {
        _parent = parent;
        _presenter = presenter;
    }

    /// <summary>Totals of the selected partida; zero when no partida is selected.</summary>
    public CubicacionPartidaTotals Calculate()
    {
        var partida = _parent.SelectedPartida;
        if (partida is null || !partida.EsPartida || string.IsNullOrWhiteSpace(partida.Id))
            return new CubicacionPartidaTotals(0m, 0m, 0m, 0m, 0m);

        var rows = _parent.Session.Cubicacion
            .Where(r => string.Equals(r.ItemId, partida.Id, StringComparison.OrdinalIgnoreCase))
            .ToList();
        return _presenter.CalculatePartidaTotals(partida.Id, rows);
    }

    /// <summary>
    /// Recalculates shortly after the last call. Without a dispatcher (no UI running) the totals
    /// are applied at once.
    /// </summary>
    public void ScheduleRefresh()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            _parent.RefreshTotals();
            return;
        }

        if (_timer is null)
        {
            _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = Delay };
            _timer.Tick += OnTick;
        }
        _timer.Stop();
        _timer.Start();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        _timer?.Stop();
        _parent.RefreshTotals();
    }

    public void Dispose()
    {
        if (_timer is null) return;
        _timer.Stop();
        _timer.Tick -= OnTick;
        _timer = null;
    }
}
