using System;
using System.Collections.Generic;

namespace MileTo;

/// <summary>
/// Active marks the rate set currently in use among the history entries; the class does not itself
/// stop several rows being active.
/// </summary>
public sealed class TasaCambioHistorialRow
{
    /// <summary>
    /// Defaults to the application clock rather than the system clock, so the timestamp follows
    /// whatever time AppClock supplies.
    /// </summary>
    public DateTime Fecha { get; set; } = AppClock.Now;
    public decimal UfClp { get; set; }
    public decimal UsdClp { get; set; }
    public decimal EurClp { get; set; }
    public string Nota { get; set; } = "";
    public bool Activa { get; set; }
}

public sealed class BudgetStatusHistoryRow
{
    /// <summary>
    /// Each row gets its own 32-character hex identifier with no dashes, the "N" Guid format.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string EstadoAnterior { get; set; } = "";
    public string EstadoNuevo { get; set; } = "Borrador";
    public DateTime Fecha { get; set; } = AppClock.Now;
    public string Usuario { get; set; } = "";
    public string Nota { get; set; } = "";
    public string ApprovedBy { get; set; } = "";
    public DateTime? ApprovalDate { get; set; }
    public string DigitalSignatureHash { get; set; } = "";
    public string TransitionHash { get; set; } = "";
}

public sealed class ProjectInfoRow
{
    public string Nombre { get; set; } = "Proyecto sin nombre";
    public string Cliente { get; set; } = "Cliente sin nombre";
    public string Ubicacion { get; set; } = "Sin ubicación";
    public string TipoProyecto { get; set; } = "Edificio habitacional";
    public string UsuarioNombre { get; set; } = "";
    public string UsuarioRol { get; set; } = "Usuario";
    public DateTime FechaCreacion { get; set; } = AppClock.Now;
    public DateTime FechaModificacion { get; set; } = AppClock.Now;
    public string MonedaPresupuesto { get; set; } = "CLP";
    public decimal ValorUfClp { get; set; }
    public decimal TipoCambioUsdClp { get; set; }
    public decimal TipoCambioEurClp { get; set; }
    /// <summary>
    /// DateTime.MinValue marks that no exchange-rate date has been recorded yet.
    /// </summary>
    public DateTime FechaTipoCambio { get; set; } = DateTime.MinValue;
    public List<TasaCambioHistorialRow> HistorialTasas { get; set; } = [];
    public bool UsarFactoresPresentacionFamilia { get; set; }
    public decimal MarkupFactorPorDefecto { get; set; }
    public decimal MoTotalClp { get; set; }
    public decimal MoDirectaClp { get; set; }
    public decimal TarifaDhClp { get; set; }
    public bool TarifaDhConLeyes { get; set; }
    public decimal IndiceMoFa { get; set; }
    public decimal HerramientasPct { get; set; }
    public decimal MermasPct { get; set; }
    public decimal RiesgoPct { get; set; }
    public decimal DescuentoPct { get; set; }
    public CommercialCostingModel CommercialModel { get; set; }
    public CommercialProfile CommercialProfile { get; set; }
    public bool AutoActualizarIndicadores { get; set; } = true;
    /// <summary>
    /// New budgets start as "Borrador", matching the default EstadoNuevo of a status history row.
    /// </summary>
    public string EstadoPresupuesto { get; set; } = "Borrador";
    public List<BudgetStatusHistoryRow> HistorialEstados { get; set; } = [];
    public string MarkupMethod { get; set; } = "SobreCosto";   // "SobreCosto" | "Convencional"
    // GG y Utilidad (método Convencional, configurables por proyecto; valores por defecto Chile).
    public decimal GastosGeneralesPct { get; set; } = 14m;
    public decimal UtilidadPct { get; set; } = 18m;
    // Valor Agregado de Equipos (%): porcentaje comercial agregado sobre la venta base de equipos/materiales.
    public decimal ValorAgregadoEquiposPct { get; set; } = 3m;
    // Política unitaria de costos: con esta opción activa, GG, Utilidad y VA quedan por unidad;
    // no se amarrarán a la suma del proyecto en nuevos presupuestos.
    public bool PoliticaCostosExcel { get; set; } = true;
    /// <summary>
    /// Labour duration defaults to 12 months.
    /// </summary>
    public int MoDuracionMeses { get; set; } = 12;
    public decimal MetrosCuadrados { get; set; }
    /// <summary>
    /// Stored inside OfertaPdf rather than here; reading with a null OfertaPdf yields true, and
    /// setting creates OfertaPdf first so the value is never lost.
    /// </summary>
    public bool OcultarGgYUtilidadEnResumen { get => OfertaPdf?.OcultarGgYUtilidadEnResumen ?? true; set { OfertaPdf ??= new(); OfertaPdf.OcultarGgYUtilidadEnResumen = value; } }
    /// <summary>
    /// Social charges added on top of labour, 35% by default.
    /// </summary>
    public decimal LeyesSocialesMoPct { get; set; } = 35m;
    // "", "Hora", "Mes", "Jornada", "Dia" — "" = auto por TipoProyecto.
    public string ModoMoInstalacion { get; set; } = "";
    public bool FerreteriaActiva { get; set; } = true;
    /// <summary>
    /// Applied only while FerreteriaActiva is true; at 5%, 200,000 CLP adds 10,000.
    /// </summary>
    public decimal FerreteriaPct { get; set; } = 5m;
    public string ApuCostingMode { get; set; } = "CubicacionMasApuComplementarios";
    /// <summary>
    /// VAT percentage, 19 by default; with IncluirIvaEnTotal the total includes it, e.g. 1,000,000
    /// CLP net becomes 1,190,000.
    /// </summary>
    public decimal IvaPct { get; set; } = 19m;
    public bool IncluirIvaEnTotal { get; set; } = true;
    public bool AllowPartidaCommercialOverrides { get; set; } = true;
    public List<CommercialPartidaRule> CommercialPartidaRules { get; set; } = [];
    /// <summary>
    /// Keys are matched ignoring case, so "IVA" and "iva" name the same variable; adding both
    /// throws on the second insert.
    /// </summary>
    public Dictionary<string, decimal> Variables { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Family names compare ignoring case, so differently cased entries cannot coexist.
    /// </summary>
    public Dictionary<string, string> FamiliasPrecioAsignadas { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> FamiliasPersonalizadas { get; set; } = [];
    public List<string> FamiliasOcultas { get; set; } = [];
    public OfferPdfSettings OfertaPdf { get; set; } = new();
    public List<CubicacionCellCommentRow> CubicacionCellComments { get; set; } = [];
    /// <summary>
    /// DateTime.MinValue means the project has not yet been saved to SQLite.
    /// </summary>
    public DateTime LastSQLiteSavedAt { get; set; } = DateTime.MinValue;
    // Validaciones técnicas proyecto-específicas: el cálculo técnico que corresponde depende del
    // proyecto (p.ej. Conductores aplica a luminarias pero no a caminos solares). Si el proyecto
    // define alguna regla aquí, sólo esas aplican; si está vacía, rigen las reglas globales.
    // Soft warnings (no bloquean).
    public List<TechnicalValidationRuleRow> TechnicalValidationRules { get; set; } = [];
    public List<RealCostRow> RealCosts { get; set; } = [];
    public List<PartidaWorkflowRow> PartidaWorkflow { get; set; } = [];
    public List<PartidaChangeTimelineRow> PartidaTimeline { get; set; } = [];
    public List<ProjectAuditEntryRow> AuditLog { get; set; } = [];
    // Alertas proactivas: el admin define para qué Tipo (p.ej. "luminaria") y Subtipo (p.ej.
    // "0,6 mts", "80W") emitir un aviso destacado cuando se repite en una cubicación. Es una
    // alerta de atención no bloqueante. Aplica a: Técnicas, Suministros y Suministros Extra.
    public List<ProactiveAlertRuleRow> ProactiveAlertRules { get; set; } = [];
    public LaborDaySettingsRow LaborDaySettings { get; set; } = new();
    /// <summary>
    /// Warning threshold in days, meant to sit below the critical threshold so a price warns before
    /// it expires.
    /// </summary>
    public int PriceExpiryWarningDays { get; set; } = 150;
    public int PriceExpiryCriticalDays { get; set; } = 180;
    /// <summary>
    /// Zero or negative PriceExpiryCriticalDays falls back to 180, so an unset or cleared value
    /// never makes every price expire at once.
    /// </summary>
    public int EffectivePriceExpiryCriticalDays
    {
        get
        {
            if (PriceExpiryCriticalDays > 0)
            {
                return PriceExpiryCriticalDays;
            }
            return 180;
        }
    }

    /// <summary>
    /// A price counts as expired only when its date falls strictly before today minus the critical
    /// window; with 180 days, a price dated exactly 180 days ago is still valid, one day older is
    /// expired.
    /// </summary>
    public bool IsPrecioVencido(DateTime fechaPrecio) => fechaPrecio < AppClock.Now.Date.AddDays(-EffectivePriceExpiryCriticalDays);

    // ─── Control de vigencia global (precios "congelados") ──────────────────
    // Cuando PreciosCongelados está activo, el cálculo se hace con las tasas CONGELADAS
    // (ValorUfClpCongelado / TipoCambioUsdClpCongelado) en lugar de las tasas actuales.
    // Se usa para preparar (o evitar) ajustes de precio de un proyecto asociado a un contrato.
    public bool PreciosCongelados { get; set; }
    /// <summary>
    /// Starts at 1, so the first request number issued is 1, not 0.
    /// </summary>
    public int SolicitudCorrelativo { get; set; } = 1;
    public DateTime? FechaCongelamientoPrecios { get; set; }
    public decimal ValorUfClpCongelado { get; set; }
    public decimal TipoCambioUsdClpCongelado { get; set; }
    /// <summary>
    /// Percentage increase at which a price rise is flagged.
    /// </summary>
    public decimal PriceIncreaseAlertThresholdPct { get; set; } = 8m;
    public string UsuarioCongelamientoPrecios { get; set; } = "";
    /// <summary>
    /// DateTime.MinValue means no frozen exchange-rate date has been captured.
    /// </summary>
    public DateTime FechaTipoCambioCongelado { get; set; } = DateTime.MinValue;
    public DateTime? FechaCorteAntecedentes { get; set; }
    public List<AntecedenteTecnicoRow> AntecedentesTecnicos { get; set; } = [];
    // Cronograma de obra (Gantt semanal). Cada capítulo declara su semana de inicio, su
    // duración en semanas y su programación entera: "custom", "progressive", "reverse",
    // "uniform" y un distribución porcentual real de avance mensual/semanal
    // por capítulo. Año/mes/semana se calculan desde la fecha de inicio.
    public DateTime? CronogramaFechaInicio { get; set; }
    public List<ScheduleChapterRow> CronogramaCapitulos { get; set; } = [];
    /// <summary>
    /// Default plan length is 24 weeks; chapters are expected to fit inside it.
    /// </summary>
    public int CronogramaTotalSemanas { get; set; } = 24;
    /// <summary>Tabla paramétrica de CostosUnitarios (apu_coeficientes) usada al crear
    /// personas/cargos. Si null, se usa la tabla base <c>DefaultCostosCoeficientesPreset</c>.
    /// Se persiste/copia dentro del proyecto, igual que el resto de sus parámetros.</summary>
    public CostosCoeficientesPresetRow? CostosPreset { get; set; }
}
