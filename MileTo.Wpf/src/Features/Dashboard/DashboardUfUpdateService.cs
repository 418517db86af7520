using System.Linq;
using System.Threading.Tasks;
using MileTo.Infrastructure;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Dashboard;

/// <summary>
/// Resultado de la acción "Actualizar UF al día".
/// El MenuItem del ribbon solo refleja el mensaje al usuario; el efecto de mutación real
/// (recalcular cubicación + estampar historial) queda contenido aquí.
/// </summary>
public enum UfUpdateStatus
{
    /// <summary>Proyecto en modo solo-lectura.</summary>
    SoloLectura,
    /// <summary>La UF del día ya coincide con la del proyecto (tolerancia 0,5 CLP).</summary>
    SinCambios,
    /// <summary>UF nueva aplicada y guardada.</summary>
    Actualizado,
}

public sealed record UfUpdateOutcome(UfUpdateStatus Status, decimal ValorClp, DateTime Fecha);

/// <summary>
/// Servicio dedicado para "Actualizar UF al día" en el Resumen: obtener la UF de hoy y, si difiere
/// de la del proyecto, recalcular la cubicación, agregar al historial y persistir.
/// </summary>
public sealed class DashboardUfUpdateService
{
    private readonly BudgetProjectSession _session;
    private readonly WpfUndoService _undo;
    private readonly UfRateService _ufService;

    public DashboardUfUpdateService(BudgetProjectSession session, WpfUndoService undo)
        : this(session, undo, new UfRateService()) { }

    public DashboardUfUpdateService(BudgetProjectSession session, WpfUndoService undo, UfRateService ufService)
    {
        _session = session;
        _undo = undo;
        _ufService = ufService;
    }

    /// <summary>
    /// Ejecuta el flujo de actualización y devuelve un outcome descriptivo. La operación es idempotente
    /// cuando la UF no ha cambiado, no toca el snapshot si el flujo no muta nada, y registra undo cuando sí.
    /// </summary>
    public async Task<UfUpdateOutcome> ActualizarAsync()
    {
        if (_session.IsReadOnly)
        {
            // Read-only returns zero and a default date because nothing was fetched.
            return new UfUpdateOutcome(UfUpdateStatus.SoloLectura, 0m, default);
        }

        // Si difiere de la del día en 0,5 o más, aplica; si no, ya está al día.
        var uf = await _ufService.GetUfHoyAsync();
        var info = _session.ProjectInfo;
        // Skips only when the project already has a positive UF within 0.5 CLP of today's. A zero
        // or negative stored UF always applies.
        if (info.ValorUfClp > 0 && Math.Abs(info.ValorUfClp - uf.ValorClp) < 0.5m)
        {
            return new UfUpdateOutcome(UfUpdateStatus.SinCambios, uf.ValorClp, uf.Fecha);
        }

        // The snapshot is taken before any mutation, so undo restores the history, the stored UF
        // and the item prices together.
        var before = _session.CreateSnapshot();

        // Historial de tasas: inactiva entradas previas y agrega la nueva como activa;
        // si ya existe una entrada activa con las mismas tasas, no agrega.
        info.HistorialTasas ??= new List<TasaCambioHistorialRow>();
        // Exact equality on UF, USD and EUR, checked against active entries only. A differing rate
        // adds a new row.
        bool yaExiste = info.HistorialTasas.Any(h =>
            h.Activa && h.UfClp == uf.ValorClp && h.UsdClp == info.TipoCambioUsdClp
            && h.EurClp == info.TipoCambioEurClp);
        if (!yaExiste)
        {
            // Leaves exactly one active entry, the one added next.
            foreach (var t in info.HistorialTasas) { t.Activa = false; }
            info.HistorialTasas.Add(new TasaCambioHistorialRow
            {
                Fecha = AppClock.Now,
                UfClp = uf.ValorClp,
                UsdClp = info.TipoCambioUsdClp,
                EurClp = info.TipoCambioEurClp,
                Activa = true,
            });
            info.FechaTipoCambio = AppClock.Now;
        }
        // Assigned even when the history row already existed, so the project value always matches
        // today's UF.
        info.ValorUfClp = uf.ValorClp;

        foreach (var row in _session.Cubicacion)
        {
            row.RecalcularUf(uf.ValorClp);
        }

        _undo?.PushSnapshot(before, "Actualizar UF al día");
        _session.MarkDirty(ProjectDirtyScope.ProjectInfo);

        // Keeps a positive cached USD rate. If none is cached, the project's own USD rate is
        // written.
        var ind = EconomicIndicatorCache.TryRead();
        EconomicIndicatorCache.Write(uf.ValorClp, ind is not null && ind.UsdClp > 0 ? ind.UsdClp : info.TipoCambioUsdClp, AppClock.Now);

        return new UfUpdateOutcome(UfUpdateStatus.Actualizado, uf.ValorClp, uf.Fecha);
    }
}
