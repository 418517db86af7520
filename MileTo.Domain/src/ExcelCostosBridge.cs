/*
 * Turns the rows read from the requirements Excel into CLP totals and person-day counts, and
 * writes them into a BudgetSettings through EnrichFromProjectData, which calls the summing
 * helpers. The labour helpers share one monthly model: a month's headcount comes from the row's
 * DotacionMensual entry when it exists and is non-negative, and from the base Dotacion otherwise.
 * The number of months comes from the longest monthly list, or from fallbackMonths when no list
 * exists. The class also holds the standard cost policy, the per-family presentation factor
 * formula and two preset factor tables.
 */
namespace MileTo;

/// <summary>
/// Puente entre el Excel de requerimientos y los buckets internos de la cotizacion.
/// </summary>
public static class ExcelCostosBridge
{
    /// <summary>
    /// Name of the typical preset; the matching table is PresetFactoresTipicos below.
    /// </summary>
    public const string PresetTipicos = "Tipicos";

    /// <summary>
    /// Total CLP de gastos operacionales que pasan a Otros directos.
    /// Detalle (items) tiene prioridad sobre MontoClp cuando existe.
    /// </summary>
    public static decimal SumGastosOperacionalesClp(IEnumerable<GastoOperacionalRow>? rows)
    {
        // A null sequence counts as no expenses, so callers can pass absent Excel sections.
        if (rows == null) return 0m;
        decimal totalClp = 0m;
        foreach (var row in rows)
        {
            // A row with at least one item is priced only from its items, and its MontoClp is
            // ignored; an empty or null item list falls back to MontoClp.
            if (row.Items is { Count: > 0 })
            {
                foreach (var item in row.Items)
                {
                    // Negative quantities and prices count as zero, so an item never lowers the
                    // total. Example: 3 units at 10,000 CLP add 30,000 CLP.
                    totalClp += Math.Max(0m, item.Cantidad) * Math.Max(0m, item.PrecioUnitarioClp);
                }
                continue;
            }
            totalClp += Math.Max(0m, row.MontoClp);
        }
        return totalClp;
    }

    /// <summary>
    /// Adds each role's TotalClp as stored, with no clamping; null gives 0.
    /// </summary>
    public static decimal SumStaffingPlanClp(IEnumerable<StaffingRoleRow>? roles)
    {
        if (roles == null) return 0m;
        return roles.Sum(r => r.TotalClp);
    }

    /// <summary>
    /// Total CLP de mano de obra (dotacion) del cotizador: MO directa + MO indirecta
    /// (dotacion * sueldo * fraccion efectiva), con leyes sociales aplicadas sobre el subtotal.
    /// Sin calendario mensual se usan <paramref name="fallbackMonths"/> meses de la dotacion base.
    /// </summary>
    public static decimal SumMoDotacionClp(
        IEnumerable<MoDirectaRow>? directa,
        IEnumerable<MoIndirectaRow>? indirecta,
        int fallbackMonths = 0,
        decimal leyesSocialesPct = 0m)
    {
        var directaRows = directa ?? Enumerable.Empty<MoDirectaRow>();
        var indirectaRows = indirecta ?? Enumerable.Empty<MoIndirectaRow>();
        // The percentage is first held to [0, 100] by MarkupPolicy.ClampPct. Example: 25 gives a
        // factor of 0.25, so a 10,000,000 CLP subtotal becomes 12,500,000 CLP.
        decimal cargaSocialFactor = MarkupPolicy.ClampPct(leyesSocialesPct) / 100m;

        // Each of the two sums works out its own month count from its own rows.
        var subtotal = SumMoDirecta(directaRows, fallbackMonths) + SumMoIndirecta(indirectaRows, fallbackMonths);
        return subtotal * (1m + cargaSocialFactor);
    }

    public static decimal SumMoDirecta(IEnumerable<MoDirectaRow>? rows, int fallbackMonths = 0)
    {
        var list = rows?.ToList() ?? [];
        // The longest monthly list sets the number of months for every row, so shorter lists are
        // filled with the base headcount in the later months.
        var calendarMonths = list.Select(r => r.DotacionMensual?.Count ?? 0).DefaultIfEmpty(0).Max();
        if (calendarMonths <= 0)
        {
            calendarMonths = Math.Max(0, fallbackMonths);
        }

        if (calendarMonths <= 0)
        {
            // With no calendar and no fallback, the result is a single month of base headcount
            // times salary.
            return list.Sum(r => Math.Max(0, r.Dotacion) * Math.Max(0m, r.SueldoMensualClp));
        }

        decimal total = 0m;
        foreach (var row in list)
        {
            for (int month = 0; month < calendarMonths; month++)
            {
                int dotacion = Math.Max(0, row.Dotacion);
                // A negative monthly entry means "not set", and the month uses the clamped base
                // headcount instead. Example: Dotacion 3, salary 1,000,000, DotacionMensual [2,
                // -1] gives 2,000,000 + 3,000,000 = 5,000,000 CLP.
                if (row.DotacionMensual != null && month < row.DotacionMensual.Count && row.DotacionMensual[month] >= 0)
                {
                    dotacion = row.DotacionMensual[month];
                }
                total += dotacion * Math.Max(0m, row.SueldoMensualClp);
            }
        }
        return total;
    }

    /// <summary>
    /// Same month logic as SumMoDirecta, with each row's cost scaled by its FraccionEfectiva.
    /// </summary>
    public static decimal SumMoIndirecta(IEnumerable<MoIndirectaRow>? rows, int fallbackMonths = 0)
    {
        var list = rows?.ToList() ?? [];
        var calendarMonths = list.Select(r => r.DotacionMensual?.Count ?? 0).DefaultIfEmpty(0).Max();
        if (calendarMonths <= 0)
        {
            calendarMonths = Math.Max(0, fallbackMonths);
        }

        if (calendarMonths <= 0)
        {
            return list.Sum(r => Math.Max(0, r.Dotacion) * Math.Max(0m, r.SueldoMensualClp) * r.FraccionEfectiva);
        }

        decimal total = 0m;
        foreach (var row in list)
        {
            // FraccionEfectiva is used as given, with no clamping.
            decimal fraccion = row.FraccionEfectiva;
            for (int month = 0; month < calendarMonths; month++)
            {
                int dotacion = Math.Max(0, row.Dotacion);
                if (row.DotacionMensual != null && month < row.DotacionMensual.Count && row.DotacionMensual[month] >= 0)
                {
                    dotacion = row.DotacionMensual[month];
                }
                total += dotacion * Math.Max(0m, row.SueldoMensualClp) * fraccion;
            }
        }
        return total;
    }

    /// <summary>
    /// Dias-hombre (HH) del plan de dotacion: sum(personas del mes) · 22 días/mes, redondeado.
    /// Sin calendario mensual usa la dotacion base como foto de 1 mes.
    /// </summary>
    public static decimal SumDiasHombre(
        IEnumerable<MoDirectaRow>? directa,
        IEnumerable<MoIndirectaRow>? indirecta,
        int fallbackMonths = 0)
    {
        var directaRows = directa ?? Enumerable.Empty<MoDirectaRow>();
        var indirectaRows = indirecta ?? Enumerable.Empty<MoIndirectaRow>();

        // Unlike SumMoDotacionClp, the month count here comes from the direct and indirect rows
        // together, so one long list sets the months for both groups.
        int calendarMonths = Enumerable.Concat(
                directaRows.Select(r => r.DotacionMensual?.Count ?? 0),
                indirectaRows.Select(r => r.DotacionMensual?.Count ?? 0))
            .DefaultIfEmpty(0)
            .Max();
        if (calendarMonths <= 0)
        {
            calendarMonths = Math.Max(0, fallbackMonths);
        }

        decimal personasMes = 0m;
        foreach (var row in directaRows)
        {
            // With no months at all, each row adds its base headcount once, as a single month.
            if (calendarMonths <= 0)
            {
                personasMes += Math.Max(0, row.Dotacion);
                continue;
            }
            for (int month = 0; month < calendarMonths; month++)
            {
                personasMes += DotacionDelMes(row.DotacionMensual, month, row.Dotacion);
            }
        }
        foreach (var row in indirectaRows)
        {
            decimal fraccion = row.FraccionEfectiva;
            if (calendarMonths <= 0)
            {
                personasMes += Math.Max(0, row.Dotacion) * fraccion;
                continue;
            }
            for (int month = 0; month < calendarMonths; month++)
            {
                personasMes += DotacionDelMes(row.DotacionMensual, month, row.Dotacion) * fraccion;
            }
        }
        // Person-months times 22 working days, rounded to whole days with halves rounded away from
        // zero. Example: 4.5 person-months gives 99 days.
        return Math.Round(personasMes * 22m, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// MO directa con leyes sociales aplicadas: dotación mensual × sueldo.
    /// Sin grilla mensual se usan <paramref name="fallbackMonths"/> meses de la dotación base.
    /// </summary>
    public static decimal SumMoDirectaConLeyes(
        IEnumerable<MoDirectaRow>? directa,
        int fallbackMonths = 0,
        decimal leyesSocialesPct = 0m)
    {
        var rows = directa ?? Enumerable.Empty<MoDirectaRow>();
        // Uses the same clamped leyes sociales factor as SumMoDotacionClp, applied to direct
        // labour only.
        var subtotal = SumMoDirecta(rows, fallbackMonths);
        decimal cargaSocialFactor = MarkupPolicy.ClampPct(leyesSocialesPct) / 100m;
        return subtotal * (1m + cargaSocialFactor);
    }

    /// <summary>
    /// Días-hombre implícitos solo mano de obra directa: personas·mes × 22 días/mes.
    /// </summary>
    public static decimal SumDiasHombreDirecta(IEnumerable<MoDirectaRow>? directa, int fallbackMonths = 0)
    {
        var directaRows = directa ?? Enumerable.Empty<MoDirectaRow>();
        // Only the direct rows set the month count here.
        int calendarMonths = directaRows.Select(r => r.DotacionMensual?.Count ?? 0).DefaultIfEmpty(0).Max();
        if (calendarMonths <= 0)
        {
            calendarMonths = Math.Max(0, fallbackMonths);
        }

        decimal personasMes = 0m;
        foreach (var row in directaRows)
        {
            if (calendarMonths <= 0)
            {
                personasMes += Math.Max(0, row.Dotacion);
                continue;
            }
            for (int month = 0; month < calendarMonths; month++)
            {
                personasMes += DotacionDelMes(row.DotacionMensual, month, row.Dotacion);
            }
        }
        return Math.Round(personasMes * 22m, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Gets one month's headcount with the shared rule: a monthly entry that exists and is not
    /// negative wins, and otherwise the base headcount is clamped to zero or more.
    /// </summary>
    private static int DotacionDelMes(List<int>? dotacionMensual, int mes, int dotacionBase)
    {
        if (dotacionMensual != null && mes < dotacionMensual.Count && dotacionMensual[mes] >= 0)
        {
            return dotacionMensual[mes];
        }
        return Math.Max(0, dotacionBase);
    }

    /// <summary>
    /// Enriquece un BudgetSettings con los totales calculados a partir del Excel.
    /// Usa MO directa + indirecta con dotacion mensual para el total de la dotacion.
    /// </summary>
    public static BudgetSettings EnrichFromProjectData(BudgetSettings? settings, ProjectFileData? data)
    {
        // Mutates and returns the given settings; when null, a fresh one from
        // BudgetSettings.FromProject(null) is filled instead.
        settings ??= BudgetSettings.FromProject(null);
        data ??= new ProjectFileData();
        var p = data.Proyecto ?? new ProjectInfoRow();

        // When the project gives no positive labour duration, 12 months are used as the fallback
        // calendar.
        int planMonths = p.MoDuracionMeses > 0 ? p.MoDuracionMeses : 12;

        // Otros = operacionales + staffing.
        settings.GastosOperacionalesClp = SumGastosOperacionalesClp(data.GastosOperacionales)
                                          + SumStaffingPlanClp(data.StaffingPlan);
        // Collections and the closing policy are copied across by reference, with a missing
        // discount list replaced by an empty one.
        settings.NegotiatedDiscounts = data.NegotiatedDiscounts ?? [];
        settings.ClosingPolicy = data.ClosingPolicy;
        // Only items with a non-blank Id and a positive frozen price are kept. Ids are matched
        // ignoring case, and the last duplicate in the list wins.
        settings.FrozenSalesByItemId = (data.Itemizado ?? [])
            .Where(x => !string.IsNullOrWhiteSpace(x.Id)
                        && x.PrecioVentaCongeladoClp is > 0m)
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                x => x.Key,
                x => x.Last().PrecioVentaCongeladoClp!.Value,
                StringComparer.OrdinalIgnoreCase);

        decimal excelMoTotalClp = SumMoDotacionClp(
            data.MoDirecta,
            data.MoIndirecta,
            planMonths,
            p.LeyesSocialesMoPct);

        // When indirect rows exist but the project's total is not above its direct figure, the
        // project total is not used in the first branch below.
        bool indirectaSoloPromediada = data.MoIndirecta != null
                                       && data.MoIndirecta.Count > 0
                                       && p.MoTotalClp <= p.MoDirectaClp;

        // Order of choice: the project total if it is positive, not flagged and at least the Excel
        // total; then the Excel total if positive; then the project total if positive; then the
        // project direct figure. Example: project 8,000,000 and Excel 10,000,000 gives 10,000,000.
        settings.ManoObraDotacionClp = p.MoTotalClp > 0m && !indirectaSoloPromediada && p.MoTotalClp >= excelMoTotalClp
            ? p.MoTotalClp
            : excelMoTotalClp > 0m
                ? excelMoTotalClp
                : p.MoTotalClp > 0m
                    ? p.MoTotalClp
                    : p.MoDirectaClp;

        decimal directaConLeyesClp = SumMoDirectaConLeyes(
            data.MoDirecta,
            planMonths,
            p.LeyesSocialesMoPct);
        // A positive project direct figure is preferred, then the computed direct total with leyes
        // sociales, and last the overall labour total.
        settings.ManoObraDirectaDotacionClp = p.MoDirectaClp > 0m
            ? p.MoDirectaClp
            : directaConLeyesClp > 0m
                ? directaConLeyesClp
                : settings.ManoObraDotacionClp;

        return settings;
    }

    // ─── Politica estandar ──────────────────────────

    /// <summary>
    /// Aplica la politica de costos estandar: GL=5%, Utilidad=8%, VA=3%, metodo sobre costo.
    /// </summary>
    public static void ApplyPoliticaEstandar(ProjectInfoRow project)
    {
        if (project == null) project = new ProjectInfoRow();
        project.GastosGeneralesPct = 5m;
        project.UtilidadPct = 8m;
        project.ValorAgregadoEquiposPct = 3m;
        project.PoliticaCostosExcel = true;
        project.MarkupMethod = "SobreCosto";
    }

    /// <summary>
    /// Factor de presentacion para una familia: markup (acotado a 1-5) con el descuento aplicado.
    /// </summary>
    public static decimal PresentationFactor(decimal markup, decimal discountPct)
    {
        // The markup is held between 1 and 5, and the discount between 0 and 100 percent. Example:
        // markup 1.72 with 10% gives 1.72 × 0.9 = 1.548; markup 0.5 becomes 1.
        markup = Math.Clamp(markup, 1m, 5m);
        discountPct = MarkupPolicy.ClampPct(discountPct);
        var descontado = 1m - discountPct / 100m;
        return markup * descontado;
    }

    /// <summary>
    /// Preset canónico de factores de presentacion por familia.
    /// </summary>
    public static IReadOnlyDictionary<string, decimal> PresetFactoresEstandar { get; } = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase)
    {
        ["Conductores"]               = 1.72m,
        ["Equipos"]                   = 1.43m,
        ["Tableros"]                  = 1.44m,
        ["Iluminación"]               = 1.45m,
        ["Canalización"]              = 1.72m,
        ["Accesorios"]                = 1.36m,
        ["Enchufes y tomacorrientes"] = 1.45m,
        ["Movimientos"]               = 1.45m,
        ["Comisionamiento"]           = 1.45m
    };

    /// <summary>
    /// Holds the same families and values as PresetFactoresEstandar.
    /// </summary>
    public static IReadOnlyDictionary<string, decimal> PresetFactoresTipicos { get; } = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase)
    {
        ["Conductores"]               = 1.72m,
        ["Equipos"]                   = 1.43m,
        ["Tableros"]                  = 1.44m,
        ["Iluminación"]               = 1.45m,
        ["Canalización"]              = 1.72m,
        ["Accesorios"]                = 1.36m,
        ["Enchufes y tomacorrientes"] = 1.45m,
        ["Movimientos"]               = 1.45m,
        ["Comisionamiento"]           = 1.45m
    };
}
