/*
 * Immutable records carry an executive dashboard's data: KPI cards, top partidas and materials,
 * and a sensitivity curve, gathered into one view model; they hold values only, with no logic.
 */
namespace MileTo;

/// <summary>
/// Both value fields default to null, so a KPI may be built with either, both or neither set.
/// </summary>
public sealed record DashboardExecutiveKpiDefinition(
    string Title,
    string Caption,
    string HelpTooltip,
    bool IsPrimary,
    DashboardExecutiveKpiAccent Accent,
    DashboardExecutiveKpiValueKind ValueKind,
    decimal? MoneyValueUf = null,
    string? TextValue = null);

public sealed record DashboardExecutivePartidaRow(string Item, string Partida, decimal TotalUf);
public sealed record DashboardExecutiveMaterialRow(string Codigo, string Descripcion, string Unidad, decimal Cantidad, decimal TotalUf);
public sealed record DashboardSensitivityPoint(decimal MaterialVariationPct, decimal TotalVentaUf);

/// <summary>
/// MaterialImpact10Pct is a separate figure, not computed from SensitivityCurve here.
/// </summary>
public sealed record DashboardExecutiveViewModel(
    IReadOnlyList<DashboardExecutiveKpiDefinition> Kpis,
    IReadOnlyList<DashboardExecutivePartidaRow> TopPartidas,
    IReadOnlyList<DashboardExecutiveMaterialRow> TopMateriales,
    IReadOnlyList<DashboardSensitivityPoint> SensitivityCurve,
    decimal MaterialImpact10Pct);
