
/*
 * Builds the executive dashboard's view model from a cost breakdown, a final-review summary, the
 * itemized rows and the project settings. BuildViewModel replaces null inputs with empty
 * instances, counts non-title rows, derives the ready count and a risk label, then assembles four
 * KPI cards, ranked items and materials, and a sale sensitivity curve. The risk label and the
 * curve both rest on CalculateMaterialSensitivityTotal, which recomputes a sale total for a given
 * material change. ProjectSaleOnMaterialVariation adds only the difference between a varied and an
 * unvaried recomputation to TotalVentaUf, so the figures stay tied to the reported sale total.
 */
namespace MileTo;

/// <summary>
/// Capa de presentación ejecutiva del dashboard.
///
/// Regla de fuente:
/// - Los valores comerciales salen desde <see cref="CostBreakdown"/>, calculado por BudgetEngine,
///   que representa "Costo y Venta (Con IVA)".
/// - Los KPIs del checklist, como partidas listas y riesgo, se resuelven por separado.
/// - El costo por m² se toma de UfM2 y se rotula con la moneda indicada.
/// </summary>
public sealed class DashboardExecutiveService
{
    /// <summary>
    /// Seven material-change scenarios, from -10% to +20% in steps of 5 points, including 0% so the
    /// curve also contains the unchanged sale total.
    /// </summary>
    private static readonly decimal[] DefaultSensitivityPcts =
    {
        -10m,
        -5m,
        0m,
        5m,
        10m,
        15m,
        20m
    };

    public DashboardExecutiveViewModel BuildViewModel(
        CostBreakdown cost,
        FinalReviewSummary review,
        IEnumerable<ItemizadoRow> itemizado,
        ProjectInfoRow project,
        string currencyLabel)
    {
        // Null inputs become empty instances so the captions and rankings below can read fields
        // directly; the currency label is normalized separately.
        cost ??= new CostBreakdown();
        review ??= new FinalReviewSummary();
        project ??= new ProjectInfoRow();

        var itemList = itemizado?.ToList() ?? new List<ItemizadoRow>();
        // Title rows are headings rather than budget items, so they are left out of the total that
        // the ready count and the progress accent are measured against.
        int totalPartidas = itemList.Count(x => !x.EsTitulo);
        int partidasListas = CountPartidasListas(review, totalPartidas);

        // The +10% material case is evaluated once and reused for the risk label, the risk card
        // caption and MaterialImpact10Pct.
        decimal impacto10 = CalculateMaterialImpactOnSalePct(cost, project, 10m);
        string riesgoLabel = RiskLabel(review, impacto10);

        string moneda = NormalizeCurrencyLabel(currencyLabel);

        var kpis = new[]
        {
            new DashboardExecutiveKpiDefinition(
                Title: "TOTAL VENTA",
                Caption: "Valor comercial oficial",
                HelpTooltip: "Total venta calculado por BudgetEngine: costo directo + riesgo + gastos generales + utilidad - descuento + IVA si corresponde.",
                IsPrimary: true,
                Accent: DashboardExecutiveKpiAccent.Primary,
                ValueKind: DashboardExecutiveKpiValueKind.Money,
                MoneyValueUf: cost.TotalVentaUf,
                TextValue: null),

            new DashboardExecutiveKpiDefinition(
                Title: "PARTIDAS LISTAS",
                Caption: $"Confianza {review.ConfidencePct:N0}%",
                HelpTooltip: "Partidas listas según revisión final: sin vacíos críticos y con APU cuando corresponde. Corrige pendientes en Revisión final.",
                IsPrimary: false,
                Accent: ProgressAccent(partidasListas, totalPartidas),
                ValueKind: DashboardExecutiveKpiValueKind.Text,
                MoneyValueUf: null,
                TextValue: totalPartidas > 0 ? $"{partidasListas:N0}/{totalPartidas:N0}" : "0/0"),

            new DashboardExecutiveKpiDefinition(
                Title: $"{moneda} / m²",
                Caption: "Costo comercial por superficie",
                HelpTooltip: "Total venta / m². Configura m² en Datos del proyecto si falta.",
                IsPrimary: false,
                Accent: DashboardExecutiveKpiAccent.Orange,
                ValueKind: cost.UfM2 > 0 ? DashboardExecutiveKpiValueKind.Money : DashboardExecutiveKpiValueKind.Text,
                MoneyValueUf: cost.UfM2 > 0 ? cost.UfM2 : null,
                TextValue: null),

            new DashboardExecutiveKpiDefinition(
                Title: "RIESGO OFERTA",
                Caption: $"+10% materiales: {impacto10:N1}%",
                HelpTooltip: "Riesgo de oferta combina críticos del checklist, advertencias y sensibilidad ante alza de materiales.",
                IsPrimary: false,
                Accent: RiskAccent(riesgoLabel),
                ValueKind: DashboardExecutiveKpiValueKind.Text,
                MoneyValueUf: null,
                TextValue: riesgoLabel)
        };

        // Both ranked lists include only positive totals and come back sorted by TotalUf, largest
        // first; the curve uses the default scenarios.
        return new DashboardExecutiveViewModel(
            Kpis: kpis,
            TopPartidas: RankPartidas(cost, itemList),
            TopMateriales: RankMateriales(cost),
            SensitivityCurve: BuildSensitivityCurveOnSale(cost, project, DefaultSensitivityPcts),
            MaterialImpact10Pct: impacto10);
    }

    /// <summary>
    /// Calcula el total de venta proyectado cuando los materiales varían de forma global.
    ///
    /// Usa datos reales del proyecto/BudgetEngine:
    /// - CostoDirectoUf
    /// - MaterialesUf
    /// - EquiposUf
    /// - porcentaje de riesgo
    /// - gastos generales
    /// - utilidad
    /// - descuento
    /// - IVA si el checkbox "Incluir IVA" está activo
    ///
    /// La variación se aplica a materiales y variables de riesgo, GG/Utilidad en la política Excel,
    /// porque son los componentes que cambian comercialmente cuando el material sube o baja.
    /// </summary>
    public decimal CalculateMaterialSensitivityTotal(CostBreakdown cost, ProjectInfoRow project, decimal materialVariationPct)
    {
        cost ??= new CostBreakdown();
        project ??= new ProjectInfoRow();

        // Only the material share of direct cost moves: with MaterialesUf 100, CostoDirectoUf 300
        // and +10%, materials become 110 and direct cost becomes 300 - 100 + 110 = 310, floored at
        // zero if a large negative change would push it below.
        decimal materialesAjustados = cost.MaterialesUf * (1m + materialVariationPct / 100m);
        decimal costoDirectoAjustado = Math.Max(
            0m,
            cost.CostoDirectoUf - cost.MaterialesUf + materialesAjustados);

        // Negative percentages from the project settings are clamped to zero, so they contribute
        // nothing. Risk is charged on the adjusted direct cost: 310 at 5% gives 15.5, for a base
        // of 325.5.
        decimal riesgo = costoDirectoAjustado * Math.Max(0m, project.RiesgoPct) / 100m;
        decimal baseBreakdown = costoDirectoAjustado + riesgo;
        // Equipment value-added is taken from EquiposUf alone, so it does not move with the
        // material change.
        decimal valorEquiposAg = cost.EquiposUf * Math.Max(0m, project.ValorAgregadoEquiposPct) / 100m;

        if (project.PoliticaCostosExcel)
        {
            // Under the Excel cost policy, overhead and profit are charged on BaseGgUtUf when it
            // is positive, otherwise on materials plus labour plus operating expenses, each
            // floored at zero; the material delta is then added to that base.
            var baseGgUtAjustada = cost.BaseGgUtUf > 0
                ? cost.BaseGgUtUf
                : Math.Max(0m, cost.MaterialesUf)
                  + Math.Max(0m, cost.ManoObraUf)
                  + Math.Max(0m, cost.GastosOperacionalesUf);

            var deltaMateriales = cost.MaterialesUf * (materialVariationPct / 100m);
            baseGgUtAjustada = Math.Max(0m, baseGgUtAjustada + deltaMateriales);

            // Overhead and profit each apply to the same adjusted base rather than compounding,
            // and this branch subtracts no discount before VAT.
            var gg = baseGgUtAjustada * Math.Max(0m, project.GastosGeneralesPct) / 100m;
            var utilidad = baseGgUtAjustada * Math.Max(0m, project.UtilidadPct) / 100m;
            var netoSinIva = baseBreakdown + gg + utilidad + valorEquiposAg;

            if (!project.IncluirIvaEnTotal)
                return netoSinIva;

            // A zero or negative VAT setting falls back to 19%.
            var ivaPct = project.IvaPct <= 0 ? 19m : project.IvaPct;
            return netoSinIva * (1m + ivaPct / 100m);
        }

        // Outside the Excel policy the steps compound: overhead on base plus risk, profit on that
        // plus equipment value-added, then the discount. Continuing the example with 10% overhead,
        // 10% profit and no discount gives 325.5 + 32.55 = 358.05, then + 35.805 = 393.855, and
        // with 19% VAT 468.68745.
        var gastosGenerales = baseBreakdown * Math.Max(0m, project.GastosGeneralesPct) / 100m;
        decimal baseComercial = baseBreakdown + gastosGenerales + valorEquiposAg;
        decimal utilidadLegacy = baseComercial * Math.Max(0m, project.UtilidadPct) / 100m;
        decimal netoAntesDescuento = baseComercial + utilidadLegacy;
        decimal descuento = netoAntesDescuento * Math.Max(0m, project.DescuentoPct) / 100m;
        decimal neto = Math.Max(0m, netoAntesDescuento - descuento);
        decimal ivaPctLegacy = project.IvaPct <= 0 ? 19m : project.IvaPct;
        decimal ivaLegacy = neto * ivaPctLegacy / 100m;

        if (!project.IncluirIvaEnTotal)
            return neto;

        return neto + ivaLegacy;
    }

    /// <summary>
    /// Proyecta el total de venta actual sumando la diferencia económica generada por una
    /// variación global de materiales.
    ///
    /// Ejemplo:
    /// total actual BudgetEngine + impacto en total de venta de subir 10% los materiales.
    /// </summary>
    public decimal ProjectSaleOnMaterialVariation(CostBreakdown cost, ProjectInfoRow project, decimal materialVariationPct)
    {
        cost ??= new CostBreakdown();
        project ??= new ProjectInfoRow();

        // Running the 0% case through the same formula cancels any gap between this recomputation
        // and BudgetEngine's own total, leaving only the effect of the material change. With a
        // base of 900, a varied total of 945 and TotalVentaUf 1000, the result is 1045.
        decimal totalBase = CalculateMaterialSensitivityTotal(cost, project, 0m);
        decimal totalVariado = CalculateMaterialSensitivityTotal(cost, project, materialVariationPct);
        decimal deltaVenta = totalVariado - totalBase;

        return cost.TotalVentaUf + deltaVenta;
    }

    /// <summary>
    /// Porcentaje que representa el impacto comercial de una variación de materiales sobre el total de venta.
    /// </summary>
    public decimal CalculateMaterialImpactOnSalePct(CostBreakdown cost, ProjectInfoRow project, decimal materialVariationPct)
    {
        cost ??= new CostBreakdown();

        // A zero or negative sale total returns 0 instead of dividing by zero. Otherwise, 1045
        // against 1000 gives 4.5%.
        if (cost.TotalVentaUf <= 0)
            return 0m;

        decimal ventaProyectada = ProjectSaleOnMaterialVariation(cost, project, materialVariationPct);
        return (ventaProyectada - cost.TotalVentaUf) / cost.TotalVentaUf * 100m;
    }

    /// <summary>
    /// Curva de sensibilidad del total de venta ante variación global de materiales.
    /// </summary>
    public IReadOnlyList<DashboardSensitivityPoint> BuildSensitivityCurveOnSale(
        CostBreakdown cost,
        ProjectInfoRow project,
        IEnumerable<decimal> scenarioPcts)
    {
        // A null scenario list uses the default seven; each point goes through
        // ProjectSaleOnMaterialVariation, so every point recomputes both the base total and the
        // varied total.
        return (scenarioPcts ?? DefaultSensitivityPcts)
            .Select(pct => new DashboardSensitivityPoint(
                MaterialVariationPct: pct,
                TotalVentaUf: ProjectSaleOnMaterialVariation(cost, project, pct)))
            .ToList();
    }

    public string RiskLabel(FinalReviewSummary review, decimal impactoMaterial10Pct)
    {
        // Checklist counts and the +10% impact are combined with OR, so one critical finding or an
        // impact of 5% or more is enough for ALTO. A 4.5% impact with no critical findings yields
        // MEDIO.
        if (review.CriticalCount > 0 || impactoMaterial10Pct >= 5m)
            return "ALTO";

        if (review.WarningCount > 0 || impactoMaterial10Pct >= 2.5m)
            return "MEDIO";

        return "BAJO";
    }

    public IReadOnlyList<DashboardExecutivePartidaRow> RankPartidas(
        CostBreakdown cost,
        IEnumerable<ItemizadoRow> itemizado)
    {
        // Non-title rows that have an Id are indexed by Id, ignoring case. The first row is kept
        // when Ids repeat, so duplicates cannot make ToDictionary throw.
        var items = (itemizado ?? Enumerable.Empty<ItemizadoRow>())
            .Where(i => !i.EsTitulo && !string.IsNullOrWhiteSpace(i.Id))
            .GroupBy(i => i.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var origens = cost.Origenes ?? Enumerable.Empty<CostOriginBreakdown>();

        // Origins with positive totals are grouped by ItemId, or by Codigo|Descripcion when ItemId
        // is blank, ignoring case, so several origins of one item add up into a single row.
        return origens
            .Where(x => x.TotalUf > 0)
            .GroupBy(x => string.IsNullOrWhiteSpace(x.ItemId) ? x.Codigo + "|" + x.Descripcion : x.ItemId, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                string item = "-";
                // The label defaults to the first origin's description cut to 80 characters. When
                // that origin's ItemId is found among the itemized rows, their item code and
                // description replace it.
                string desc = ShortLabel(g.First().Descripcion, 80);

                if (!string.IsNullOrWhiteSpace(g.First().ItemId) &&
                    items.TryGetValue(g.First().ItemId, out var row))
                {
                    item = string.IsNullOrWhiteSpace(row.Item) ? "-" : row.Item;
                    desc = string.IsNullOrWhiteSpace(row.Descripcion) ? desc : row.Descripcion;
                }

                return new DashboardExecutivePartidaRow(item, desc, g.Sum(x => x.TotalUf));
            })
            .OrderByDescending(x => x.TotalUf)
            .ToList();
    }

    public IReadOnlyList<DashboardExecutiveMaterialRow> RankMateriales(CostBreakdown cost)
    {
        var origens = cost.MaterialesCriticos ?? new List<MaterialCostTotal>();

        // Blank codes are shown as APU, blank descriptions get a fixed placeholder, and a null
        // unit becomes empty.
        return origens
            .Where(x => x.TotalUf > 0)
            .Select(x => new DashboardExecutiveMaterialRow(
                Codigo: string.IsNullOrWhiteSpace(x.Codigo) ? "APU" : x.Codigo,
                Descripcion: string.IsNullOrWhiteSpace(x.Descripcion) ? "Material sin descripción" : x.Descripcion,
                Unidad: x.Unidad ?? "",
                Cantidad: x.Cantidad,
                TotalUf: x.TotalUf))
            .OrderByDescending(x => x.TotalUf)
            .ToList();
    }

    /// <summary>
    /// Unlike BuildSensitivityCurveOnSale, each point here is the raw recomputed total, not tied to
    /// TotalVentaUf, so even the 0% point can differ from the reported sale.
    /// </summary>
    public IReadOnlyList<DashboardSensitivityPoint> BuildSensitivityCurve(
        CostBreakdown cost,
        ProjectInfoRow project,
        IEnumerable<decimal> scenarioPcts)
    {
        return (scenarioPcts ?? DefaultSensitivityPcts)
            .Select(pct => new DashboardSensitivityPoint(
                MaterialVariationPct: pct,
                TotalVentaUf: CalculateMaterialSensitivityTotal(cost, project, pct)))
            .ToList();
    }

    private static int CountPartidasListas(FinalReviewSummary review, int totalPartidas)
    {
        if (totalPartidas <= 0)
            return 0;

        // Empty items and materials without price are both subtracted from the item total, floored
        // at zero: 20 items with 3 empty and 2 unpriced gives 15 ready.
        int invalidas = review.EmptyPartidas + review.MaterialsWithoutPrice;
        return Math.Max(0, totalPartidas - invalidas);
    }

    private static DashboardExecutiveKpiAccent RiskAccent(string risk) => risk switch
    {
        "ALTO" => DashboardExecutiveKpiAccent.RiskHigh,
        "MEDIO" => DashboardExecutiveKpiAccent.RiskMedium,
        _ => DashboardExecutiveKpiAccent.RiskLow
    };

    private static DashboardExecutiveKpiAccent ProgressAccent(int listas, int totalPartidas)
    {
        if (totalPartidas <= 0)
            return DashboardExecutiveKpiAccent.Orange;

        // Fully ready is low risk, 80% or more is medium and less is high: 16 of 20 is 0.8 and
        // medium, while 15 of 20 is 0.75 and high.
        decimal ratio = (decimal)listas / totalPartidas;
        if (ratio >= 1m)
            return DashboardExecutiveKpiAccent.RiskLow;

        if (ratio >= 0.8m)
            return DashboardExecutiveKpiAccent.RiskMedium;

        return DashboardExecutiveKpiAccent.RiskHigh;
    }

    private static string NormalizeCurrencyLabel(string? currencyLabel)
    {
        // " uf " becomes "UF"; null or blank input falls back to CLP.
        string value = (currencyLabel ?? "").Trim().ToUpperInvariant();
        return string.IsNullOrWhiteSpace(value) ? "CLP" : value;
    }

    private static string ShortLabel(string? text, int max)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "General";

        text = text.Trim();
        // Blank text becomes General. Longer text keeps max - 1 characters plus an ellipsis, so a
        // 100-character description with max 80 ends at exactly 80 characters.
        return text.Length <= max ? text : text.Substring(0, Math.Max(0, max - 1)) + "…";
    }
}
