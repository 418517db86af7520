using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Navigation;

namespace MileTo.Wpf.Features.EstadosPago;

/// <summary>
/// Coordinador de operaciones sobre un estado de pago que SÍ cambian el proyecto
/// (generar el mes siguiente, aprobar, registrar pago y reabrir), fuera del
/// código-behind del workspace. Opera directamente sobre
/// <see cref="BudgetProjectSession"/> y el <see cref="IPermissionService"/>
/// inyectados —por eso no depende de la vista WPF— y muestra diálogos vía
/// <see cref="WpfDialogService"/>. Marca el proyecto dirty vía
/// <see cref="BudgetProjectSession.MarkDirty"/> (scope
/// <see cref="ProjectDirtyScope.EstadosPago"/>). El llamador refresca la vista.
/// El recálculo de totales por mes se hace sobre <see cref="GeneratedRows"/>.
/// </summary>
public sealed class EstadosPagoWorkflowCoordinator
{
    private readonly BudgetProjectSession session;
    private readonly IPermissionService permissions;

    public EstadosPagoWorkflowCoordinator(BudgetProjectSession session, IPermissionService permissions)
    {
        this.session = session ?? throw new ArgumentNullException(nameof(session));
        this.permissions = permissions ?? throw new ArgumentNullException(nameof(permissions));
    }

    /// <summary>Busca el estado de pago de (anio, mes) entre los del proyecto, o null.</summary>
    public EstadoPagoMesRow? FindRow(int anio, int mes)
        => session.EstadoPagoMeses.FirstOrDefault(r => r is not null && r.Anio == anio && r.Mes == mes);

    /// <summary>Compatibilidad: <see cref="FindRow(int, int)"/> en el año base del proyecto.</summary>
    public EstadoPagoMesRow? FindRow(int mes)
        => FindRow(session.EstadoPagoConfig.Anio, mes);

    /// <summary>Estados de pago ya generados de todos los años, ordenados cronológicamente.</summary>
    public List<EstadoPagoMesRow> GeneratedRows()
        => session.EstadoPagoMeses
            .Where(r => r is not null && r.Mes is >= 1 and <= 12)
            .OrderBy(r => r.Anio * 12 + r.Mes)
            .ToList();

    /// <summary>Último período (año+mes) generado, o null si aún no hay ninguno.</summary>
    public EstadoPagoMesRow? LastGeneratedRow()
    {
        var rows = GeneratedRows();
        return rows.Count > 0 ? rows[^1] : null;
    }

    /// <summary>
    /// Base del salto de período en el TopBar. Mientras se mira un período
    /// existente conserva el elegido; sin estado instalado o con el placeholder
    /// "+ Mes" arranca desde el último período generado (el siguiente del ciclo).
    /// </summary>
    public (int Anio, int Mes) PeriodoBase(EstadoPagoMesRow? currentRow, int selectedAnio, int selectedMes)
    {
        if (currentRow is not null) return (selectedAnio, selectedMes);
        var last = LastGeneratedRow();
        // With no generated period the month is 0, so the caller's next step from it lands on
        // January of the selected year.
        return last is null ? (selectedAnio, 0) : (last.Anio, last.Mes);
    }

    /// <summary>
    /// Mes base del control (<c>MonthSelector</c>): estando en placeholder ("+ Mes")
    /// se ofrece el mes siguiente al último generado; con un mes existente
    /// seleccionado se conserva para duplicar/previsualizar el mes visible.
    /// </summary>
    public int MesBase(EstadoPagoMesRow? currentRow, int selectedMes)
        => currentRow is null ? (LastGeneratedRow()?.Mes ?? 0) : selectedMes;

    /// <summary>Último mes generado (1–12); 0 si no hay ninguno.</summary>
    public int LastGeneratedMes() => LastGeneratedRow()?.Mes ?? 0;

    /// <summary>
    /// Primer período disponible según el cronograma (año de inicio + N meses)
    /// que todavía no tiene su estado generado; null si los N están listos.
    /// Con varios años, va saltando de año en año.
    /// </summary>
    public (int Anio, int Mes)? FirstPendiente()
    {
        var cfg = session.EstadoPagoConfig;
        // A configured count of zero or less still checks the first period, so a new project
        // always offers at least one month.
        var total = Math.Max(1, cfg.CantMeses);
        for (var p = 0; p < total; p++)
        {
            var (anio, month) = EstadoPagoCalculator.GetMonthForPeriod(cfg, p);
            if (FindRow(anio, month) is null) return (anio, month);
        }
        return null;
    }

    /// <summary>
    /// Estado inmediatamente anterior al período dado, buscando hacia atrás de forma
    /// continua entre estados no contiguos y entre años. La comparación es por clave
    /// cronológica (Anio*12+Mes); los meses fuera de 1–12 se descartan.
    /// </summary>
    public EstadoPagoMesRow? PreviousGeneratedRow(int anio, int mes)
    {
        // Chronological key: 2024-12 gives 24300 and 2025-01 gives 24301, so the year boundary
        // compares correctly as a single integer.
        var targetKey = anio * 12 + mes;
        // GeneratedRows is already sorted by the same key, so the last match is the nearest
        // earlier period even when months in between are missing.
        return GeneratedRows().Where(r => r.Anio * 12 + r.Mes < targetKey).LastOrDefault();
    }

    /// <summary>Compatibilidad: búsqueda hacia atrás (continua) en el año base del proyecto.</summary>
    public EstadoPagoMesRow? PreviousGeneratedRow(int mes)
        => PreviousGeneratedRow(session.EstadoPagoConfig.Anio, mes);

    /// <summary>
    /// Genera (o duplica) el estado de pago del período indicado (año+mes).
    /// Sólo actúa si <paramref name="canEdit"/>, <paramref name="mes"/> en 1..12 y el
    /// mes todavía no existe; crea la fila nueva en borrador, la ordena
    /// cronológicamente y marca el proyecto dirty (scope
    /// <see cref="ProjectDirtyScope.EstadosPago"/>). Devuelve la fila creada vía
    /// <paramref name="createdRow"/>. El llamador queda responsable de refrescar la vista.
    /// </summary>
    public bool GenerateMonth(int anio, int mes, EstadoPagoMesRow? duplicadoDe,
        IReadOnlyList<EstadoPagoPartidaInput> partidas, bool canEdit,
        out EstadoPagoMesRow? createdRow)
    {
        createdRow = null;
        if (!canEdit || mes is < 1 or > 12) return false;
        var cfg = session.EstadoPagoConfig;
        // Duplicates are rejected per year and month, so the same month number can exist in
        // different years.
        if (FindRow(anio, mes) is not null) return false;

        // The accumulated total is built only up to the month before the new period, so the copied
        // progress never counts the new month twice.
        var (prevAnio, prevMes) = EstadoPagoCalculator.PreviousMonth(anio, mes);
        var acumuladoPrev = EstadoPagoCalculator.BuildAcumulado(
            session.EstadoPagoMeses, prevAnio, prevMes, anioInicio: cfg.Anio);

        // Se duplica el avance del período de referencia acotado al acumulado
        // previo; si no hay referencia, las partidas arrancan en cero.
        var avances = duplicadoDe is null
            ? partidas.ToDictionary(p => p.Id, _ => 0m, StringComparer.OrdinalIgnoreCase)
            : EstadoPagoCalculator.ClampedCopy(duplicadoDe, acumuladoPrev);

        var nuevo = new EstadoPagoMesRow
        {
            Id = EstadoPagoMesRow.BuildId(anio, mes),
            Anio = anio,
            Mes = mes,
            Estado = "borrador",
            Folio = EstadoPagoMesRow.BuildFolio(anio, mes),
            FechaEmision = AppClock.Now,
            AvancesPorItem = avances
        };

        session.EstadoPagoMeses.Add(nuevo);
        // The list is kept sorted by year then month after each insert, matching the order
        // GeneratedRows uses for its key.
        session.EstadoPagoMeses.Sort((a, b) => a.Anio == b.Anio
            ? a.Mes.CompareTo(b.Mes)
            : a.Anio.CompareTo(b.Anio));
        session.MarkDirty(ProjectDirtyScope.EstadosPago);
        createdRow = nuevo;
        return true;
    }

    /// <summary>
    /// Compatibilidad: <see cref="GenerateMonth(int, int, EstadoPagoMesRow?, IReadOnlyList{EstadoPagoPartidaInput}, bool, out EstadoPagoMesRow?)"/>
    /// asumiendo el año base del proyecto, devolviendo el mes generado.
    /// </summary>
    public bool GenerateMonth(int mes, EstadoPagoMesRow? duplicadoDe,
        IReadOnlyList<EstadoPagoPartidaInput> partidas, bool canEdit, out int generatedMes)
    {
        var anio = session.EstadoPagoConfig.Anio;
        var ok = GenerateMonth(anio, mes, duplicadoDe, partidas, canEdit, out var created);
        // When generation fails, the requested month is echoed back, so callers must check the
        // return value rather than this output.
        generatedMes = created?.Mes ?? mes;
        return ok;
    }

    /// <summary>
    /// Borrador → En revisión. Sólo actúa si <paramref name="canApprove"/>, hay
    /// <paramref name="currentRow"/> y su estado es "borrador". Registra quién
    /// (usuario de la sesión) y cuándo (fecha/hora actual), avisa y marca el
    /// proyecto dirty. El llamador queda responsable de refrescar los botones.
    /// </summary>
    public bool Aprobar(EstadoPagoMesRow? currentRow, bool canApprove)
    {
        if (!canApprove || currentRow is null) return false;
        // The state strings "borrador", "revision" and "pago" are compared exactly, so a different
        // spelling or casing blocks every transition.
        if (currentRow.Estado != "borrador") return false;
        currentRow.Estado = "revision";
        currentRow.AprobadoPor = session.ProjectInfo.UsuarioNombre;
        currentRow.FechaAprobacion = AppClock.Now;
        session.MarkDirty(ProjectDirtyScope.EstadosPago);
        WpfDialogService.Info("Estado aprobado",
            $"El estado {currentRow.Folio} pasó a Revisión. Un administrador puede registrarlo como pagado.");
        return true;
    }

    /// <summary>
    /// En revisión → Pagado. El llamador pasa ya decidido si el usuario puede
    /// hacerlo. Revisión sin responsable asignado rellena los datos de aprobación;
    /// revisión ya aprobada se respeta.
    /// </summary>
    public bool RegistrarPago(EstadoPagoMesRow? currentRow, bool canApprove)
    {
        if (!canApprove || currentRow is null) return false;
        if (currentRow.Estado != "revision") return false;
        currentRow.Estado = "pago";
        // Only an empty approver is stamped here, so the user and date recorded when the statement
        // went to review are kept.
        if (string.IsNullOrWhiteSpace(currentRow.AprobadoPor))
        {
            currentRow.AprobadoPor = session.ProjectInfo.UsuarioNombre;
            currentRow.FechaAprobacion = AppClock.Now;
        }
        session.MarkDirty(ProjectDirtyScope.EstadosPago);
        WpfDialogService.Info("Pago registrado",
            $"El estado {currentRow.Folio} quedó registrado como Pagado.");
        return true;
    }

    /// <summary>
    /// Reabre el estado de pago: cualquier estado → Borrador. Sólo actúa si
    /// <paramref name="canApprove"/>, hay <paramref name="currentRow"/> y su estado
    /// NO es ya "borrador". Limpia el sello de aprobación (aprobado por + fecha),
    /// avisa y marca el proyecto dirty. El llamador queda responsable de refrescar
    /// los botones.
    /// </summary>
    public bool Reabrir(EstadoPagoMesRow? currentRow, bool canApprove)
    {
        if (!canApprove || currentRow is null) return false;
        // Any state other than draft is reopened, including paid, and the approval stamp is
        // cleared so the next approval records a new one.
        if (currentRow.Estado == "borrador") return false;
        currentRow.Estado = "borrador";
        currentRow.AprobadoPor = "";
        currentRow.FechaAprobacion = null;
        session.MarkDirty(ProjectDirtyScope.EstadosPago);
        WpfDialogService.Info("Estado reabierto",
            $"El estado {currentRow.Folio} volvió a Borrador y puede editarse.");
        return true;
    }

    /// <summary>
    /// Recalcula los totales de TODOS los estados generados, en orden cronológico
    /// —cada mes usa el acumulado de los anteriores—, y los deja por año y mes en
    /// <paramref name="totalesPorMes"/>.
    /// </summary>
    public void RecomputeMonthTotals(
        IReadOnlyList<EstadoPagoPartidaInput> partidas,
        IDictionary<(int Anio, int Mes), EstadoPagoMesCalc> totalesPorMes)
    {
        // The output is cleared first so that months that no longer exist leave no stale totals.
        totalesPorMes.Clear();
        var cfg = session.EstadoPagoConfig;
        foreach (var row in GeneratedRows())
        {
            var (prevAnio, prevMes) = EstadoPagoCalculator.PreviousMonth(row.Anio, row.Mes);
            var acumuladoPrev = EstadoPagoCalculator.BuildAcumulado(
                session.EstadoPagoMeses, prevAnio, prevMes, anioInicio: cfg.Anio);
            var calc = EstadoPagoCalculator.CalcularMes(partidas, acumuladoPrev, row.AvancesPorItem, cfg);
            // Keyed by year and month, so the same month of two years keeps its own totals.
            totalesPorMes[(row.Anio, row.Mes)] = calc.Totales;
        }
    }
}
