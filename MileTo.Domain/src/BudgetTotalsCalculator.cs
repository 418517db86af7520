/*
 * Computes a budget's cost breakdown from a direct-cost result and the budget settings, picking
 * between two markup schemes according to the markup policy flag. Both schemes derive risk,
 * general expenses, equipment added value and profit, then pass a sale figure through
 * FinalizeVentaYCierre, which runs the closing policy engine and then applies discount and VAT. A
 * list of extra inconsistencies is shared between each builder and FinalizeVentaYCierre, so
 * "UtilidadNegativa" is added at most once. The result also carries per-origin summaries, top
 * material totals, the hardware charge and the merged inconsistency list.
 */
namespace MileTo;

internal static class BudgetTotalsCalculator
{
    public static CostBreakdown Build(DirectCostResult direct, BudgetSettings settings)
    {
        // A null Markup falls back to a default policy. Validation errors do not stop the
        // calculation; they are reported later as "PorcentajeInvalido" inconsistencies.
        var markup = settings.Markup ?? new MarkupPolicy();
        var markupErrors = markup.Validate();
        if (markup.PoliticaCostosExcel) return BuildExcelCostos(direct, settings, markup, markupErrors);
        return BuildLegacy(direct, settings, markup, markupErrors);
    }

    private static CostBreakdown BuildLegacy(DirectCostResult direct, BudgetSettings settings, MarkupPolicy policy, IReadOnlyList<string> markupErrors)
    {
        // Risk is charged on the whole direct cost and general expenses on direct cost plus risk,
        // while equipment added value applies only to equipment. Example: TotalUf 1000 at 5% risk
        // gives 50 and a base of 1050; 10% GG gives 105; equipment 200 at 3% gives 6; the subtotal
        // is 1161.
        var riesgo = direct.TotalUf * policy.SafeRiesgoPct / 100m;
        var baseCosto = direct.TotalUf + riesgo;
        var gg = baseCosto * policy.SafeGastosGeneralesPct / 100m;
        var valorAgregado = direct.EquiposUf * policy.SafeValorAgregadoEquiposPct / 100m;
        var subtotal = baseCosto + gg + valorAgregado;

        decimal venta;
        decimal utilidad;
        // Diferencia entre la venta de cierre y el costo del proyecto; queda visible en DiferenciaFactoresUf.
        decimal diferenciaFactores = 0m;
        var inconsistenciasExtra = new List<BudgetInconsistencia>();
        decimal costoProyecto, ventaBaseNeta;
        CierreTotals cierre;

        // With row-level markups the sale is the already priced sum of rows. Profit is whatever
        // that sum exceeds the subtotal by, and it may be negative.
        if (direct.HasRowLevelMarkups)
        {
            // "Venta por factores" = suma de la venta ya materializada por partida.
            venta = direct.SumVentaClp;
            // SobreVenta grosses up so that profit is a share of the sale: subtotal 1161 at 20%
            // gives 1161 / 0.8 = 1451.25, a profit of 290.25. Otherwise profit is 20% of the
            // subtotal, 232.2. The under-100 guard keeps the divisor positive.
            var utilidadTarget = policy.MarkupMethod == MarkupMethod.SobreVenta && policy.SafeUtilidadPct < 100m
                ? subtotal / (1m - policy.SafeUtilidadPct / 100m) - subtotal
                : subtotal * policy.SafeUtilidadPct / 100m;
            var costoProyectoTarget = subtotal + utilidadTarget;
            utilidad = venta - subtotal;
            costoProyecto = costoProyectoTarget;
            ventaBaseNeta = costoProyectoTarget;
            var policyType = settings.ClosingPolicy?.Policy ?? ClosingPolicyType.CostPlusMarkup;
            // A missing closing policy counts as CostPlusMarkup. The check is skipped when the
            // direct-cost engine already reported negative profit.
            if (policyType == ClosingPolicyType.CostPlusMarkup && venta < costoProyectoTarget)
            {
                // La venta por factores queda bajo el costo del proyecto: se informa como inconsistencia.
                if (!direct.Inconsistencias.Any(x => x.Tipo == "UtilidadNegativa"))
                {
                    inconsistenciasExtra.Add(new BudgetInconsistencia
                    {
                        Tipo = "UtilidadNegativa",
                        Detalle = $"La venta por factores ({venta:N0}) no cubre el costo del proyecto con utilidad ({costoProyectoTarget:N0})."
                    });
                }
            }
        }
        else
        {
            if (policy.MarkupMethod == MarkupMethod.SobreVenta && policy.SafeUtilidadPct < 100m)
            {
                venta = subtotal / (1m - policy.SafeUtilidadPct / 100m);
                utilidad = venta - subtotal;
            }
            else
            {
                utilidad = subtotal * policy.SafeUtilidadPct / 100m;
                venta = subtotal + utilidad;
            }
            // A negative profit is clamped to zero, so the project cost, which is passed on as the
            // commercial floor, never drops below the subtotal.
            costoProyecto = subtotal + Math.Max(0m, utilidad);
            ventaBaseNeta = costoProyecto;
        }

        // The raw direct cost is the execution cost here, and the project cost is the floor the
        // closing policy compares against.
        cierre = FinalizeVentaYCierre(venta, direct.TotalUf, costoProyecto, riesgo, direct, policy, settings, inconsistenciasExtra);
        var descuento = cierre.Descuento;
        var neto = cierre.Neto;
        var iva = cierre.Iva;
        var conIva = cierre.ConIva;
        var ventaFinal = cierre.Venta;
        diferenciaFactores = cierre.DiferenciaFactores;

        // Uses the final total, which includes VAT when the policy says so. Yields 0 when the area
        // is zero or negative.
        var ufM2 = settings.MetrosCuadrados > 0 ? ventaFinal / settings.MetrosCuadrados : 0m;
        // The margin is measured on the net amount after discount and without VAT, against the
        // direct cost. Example: net 1500 and direct cost 1000 give 33.33%.
        var margenReal = neto > 0 ? (neto - direct.TotalUf) / neto * 100m : 0m;

        return new CostBreakdown
        {
            MaterialesUf = direct.MaterialesUf,
            ManoObraUf = direct.ManoObraUf,
            EquiposUf = direct.EquiposUf,
            SubcontratosUf = direct.SubcontratosUf,
            HerramientasUf = direct.HerramientasUf,
            TransporteUf = direct.TransporteUf,
            MermasUf = direct.MermasUf,
            OrdenesCambioUf = direct.OrdenesCambioUf,
            FerreteriaUf = FerreteriaOf(direct),
            CostoDirectoUf = direct.TotalUf,
            RiesgoUf = riesgo,
            BaseCostoUf = baseCosto,
            GastosGeneralesUf = gg,
            ValorAgregadoEquiposUf = valorAgregado,
            BaseGgUtUf = baseCosto,
            UtilidadAditivaUf = 0m,
            DiferenciaFactoresUf = diferenciaFactores,
            CostoProyectoUf = costoProyecto,
            SubtotalUf = subtotal,
            UtilidadUf = utilidad,
            DescuentoUf = descuento,
            TotalVentaNetoUf = neto,
            IvaUf = iva,
            TotalVentaConIvaUf = conIva,
            TotalVentaUf = ventaFinal,
            UfM2 = ufM2,
            MargenRealPct = margenReal,
            ClosingPolicyResult = cierre.Pol,
            ClosingPolicy = cierre.Pol.Policy,
            ApuMode = settings.ApuMode,
            Origenes = direct.Origenes,
            OrigenesResumen = SummarizeOrigins(direct.Origenes),
            MaterialesCriticos = SummarizeMaterialTotals(direct.Materiales),
            Inconsistencias = BuildInconsistencias(direct.Inconsistencias, markupErrors, inconsistenciasExtra)
        };
    }

    /// <summary>
    /// Neto0 is the closing policy's sale before discount. Venta is the net amount or the amount
    /// with VAT, depending on IncluirIvaEnTotal.
    /// </summary>
    private readonly record struct CierreTotals(
        ClosingPolicyResult Pol,
        decimal Neto0,
        decimal Descuento,
        decimal Neto,
        decimal Iva,
        decimal ConIva,
        decimal Venta,
        decimal DiferenciaFactores);

    /// Aplica la política de cierre comercial y luego descuento e IVA sobre un solo número neto.
    private static CierreTotals FinalizeVentaYCierre(decimal ventaBaseNeta, decimal costoEjecucion, decimal pisoComercial, decimal riesgo, DirectCostResult direct, MarkupPolicy policy, BudgetSettings settings, List<BudgetInconsistencia> extraInconsistencias)
    {
        // The implied risk is risk as a percentage of execution cost, for example 50 / 1000 gives
        // 5. It is 0 when the cost is not positive.
        var input = new ClosingPolicyInput
        {
            VentaBaseNetaClp = ventaBaseNeta,
            CostoEjecucionClp = costoEjecucion,
            PisoComercialClp = pisoComercial,
            RiesgoImplicitoPct = costoEjecucion > 0m ? riesgo / costoEjecucion * 100m : 0m,
            Origenes = direct.Origenes
        };
        var pol = ClosingPolicyEngine.ApplyNeto(input, settings.ClosingPolicy);
        var neto0 = pol.VentaFinalClp;
        // The discount is taken on the policy's final sale. The net is clamped at zero, so a
        // discount above 100% leaves net and VAT at zero instead of going negative.
        var descuento = neto0 * policy.SafeDescuentoPct / 100m;
        var neto = Math.Max(0m, neto0 - descuento);
        var iva = neto * policy.SafeIvaPct / 100m;
        var conIva = neto + iva;
        var ventaFinal = policy.IncluirIvaEnTotal ? conIva : neto;

        var policyType = settings.ClosingPolicy?.Policy ?? ClosingPolicyType.CostPlusMarkup;
        // Sólo Costo + Markup y Precio Unitario conservan la diferencia contra el piso comercial.
        var conservaDiferencia = policyType == ClosingPolicyType.CostPlusMarkup || policyType == ClosingPolicyType.UnitPricePure;
        // Example: neto0 1500 against a floor of 1451.25 gives a difference of 48.75. Other policy
        // types report 0.
        var diferencia = conservaDiferencia ? neto0 - pisoComercial : 0m;
        // Looks at both the engine's list and the caller's shared list, so a second
        // "UtilidadNegativa" is not added.
        var yaMarcada = direct.Inconsistencias.Any(x => x.Tipo == "UtilidadNegativa")
            || extraInconsistencias.Any(x => x.Tipo == "UtilidadNegativa");
        // CostPlusMarkup never flags here, because its callers do their own check. UnitPricePure
        // compares against the commercial floor. CostPlusFee also flags a sale equal to execution
        // cost. Any other type flags only a sale strictly below it.
        var noCubreEjecucion = policyType switch
        {
            ClosingPolicyType.CostPlusMarkup => false,
            ClosingPolicyType.UnitPricePure => neto0 < pisoComercial,
            ClosingPolicyType.CostPlusFee => neto0 <= costoEjecucion,
            _ => neto0 < costoEjecucion
        };
        if (noCubreEjecucion && !yaMarcada)
        {
            // Mutates the caller's list, which BuildInconsistencias later merges into the
            // breakdown.
            extraInconsistencias.Add(new BudgetInconsistencia
            {
                Tipo = "UtilidadNegativa",
                Detalle = policyType == ClosingPolicyType.UnitPricePure
                    ? $"La venta con la política de cierre ({neto0:N0}) no cubre el costo del proyecto con utilidad ({pisoComercial:N0})."
                    : $"La venta con la política de cierre ({neto0:N0}) no cubre el costo de ejecución ({costoEjecucion:N0}): margen negativo."
            });
        }

        return new CierreTotals(pol, neto0, descuento, neto, iva, conIva, ventaFinal, diferencia);
    }

    /// <summary>Política de Costos estilo Excel:
    /// Riesgo = Costo Directo × %Riesgo; GG y Utilidad = (Materiales + ManoObra + Gastos Operacionales) × %GG y × %Utilidad.
    /// Equipos no entran en la base de GG/utilidad: su VA% se suma como recargo aditivo.</summary>
    private static CostBreakdown BuildExcelCostos(DirectCostResult direct, BudgetSettings settings, MarkupPolicy policy, IReadOnlyList<string> markupErrors)
    {
        // Negative operating expenses count as zero.
        var gastosOperacionales = Math.Max(0m, settings.GastosOperacionalesClp);
        // Si hay dotación de mano de obra informada, reemplaza a la mano de obra directa.
        var manoObraDirecta = direct.ManoObraUf;
        // A positive staffing amount replaces the direct labor cost inside the direct total.
        // Example: TotalUf 1000 with labor 300, staffing 400 and expenses 50 gives directo = 1000
        // - 300 + 400 + 50 = 1150.
        var manoObra = settings.ManoObraDotacionClp > 0m ? settings.ManoObraDotacionClp : manoObraDirecta;
        var directo = direct.TotalUf - manoObraDirecta + manoObra + gastosOperacionales;
        var riesgo = directo * policy.SafeRiesgoPct / 100m;
        var baseCosto = directo + riesgo;
        // The GG and profit base leaves out equipment, subcontracts and the other direct
        // categories, and negative materials are clamped. Example: 500 + 400 + 50 = 950, so 10% GG
        // gives 95 and 15% profit gives 142.5.
        var baseGgUt = Math.Max(0m, direct.MaterialesUf) + manoObra + gastosOperacionales;
        var gg = baseGgUt * policy.SafeGastosGeneralesPct / 100m;
        var utilidad = baseGgUt * policy.SafeUtilidadPct / 100m;
        var valorAgregado = direct.EquiposUf * policy.SafeValorAgregadoEquiposPct / 100m;
        // Profit is added straight into the project cost. There is no SobreVenta gross-up on this
        // path.
        var costoProyecto = baseCosto + gg + utilidad + valorAgregado;

        decimal venta;
        if (direct.HasRowLevelMarkups)
        {
            venta = direct.SumVentaClp;
        }
        else
        {
            // Without row markups the closing policy starts from the project cost itself.
            venta = costoProyecto;
        }

        // Diferencia entre la venta de cierre y el costo del proyecto; queda visible en DiferenciaFactoresUf.
        decimal diferenciaFactores = 0m;
        var inconsistenciasExtra = new List<BudgetInconsistencia>();

        // The adjusted direct total, with staffing and operating expenses, is the execution cost
        // here.
        var cierre = FinalizeVentaYCierre(venta, directo, costoProyecto, riesgo, direct, policy, settings, inconsistenciasExtra);
        var descuento = cierre.Descuento;
        var neto = cierre.Neto;
        var iva = cierre.Iva;
        var conIva = cierre.ConIva;
        var ventaFinal = cierre.Venta;
        diferenciaFactores = cierre.DiferenciaFactores;

        var policyType = settings.ClosingPolicy?.Policy ?? ClosingPolicyType.CostPlusMarkup;
        // Con venta por factores bajo el costo del proyecto, se informa como inconsistencia.
        if (policyType == ClosingPolicyType.CostPlusMarkup && direct.HasRowLevelMarkups && venta < costoProyecto)
        {
            var yaMarcada = direct.Inconsistencias.Any(x => x.Tipo == "UtilidadNegativa");
            if (!yaMarcada && !inconsistenciasExtra.Any(x => x.Tipo == "UtilidadNegativa"))
            {
                inconsistenciasExtra.Add(new BudgetInconsistencia { Tipo = "UtilidadNegativa", Detalle = $"La venta por factores ({venta:N0}) no cubre el costo del proyecto con utilidad ({costoProyecto:N0})." });
            }
        }

        var ufM2 = settings.MetrosCuadrados > 0 ? ventaFinal / settings.MetrosCuadrados : 0m;
        // The margin is taken against the adjusted direct cost, not the raw TotalUf.
        var margenReal = neto > 0 ? (neto - directo) / neto * 100m : 0m;

        return new CostBreakdown
        {
            MaterialesUf = direct.MaterialesUf,
            ManoObraUf = manoObra,
            EquiposUf = direct.EquiposUf,
            SubcontratosUf = direct.SubcontratosUf,
            HerramientasUf = direct.HerramientasUf,
            TransporteUf = direct.TransporteUf,
            MermasUf = direct.MermasUf,
            OrdenesCambioUf = direct.OrdenesCambioUf,
            FerreteriaUf = FerreteriaOf(direct),
            GastosOperacionalesUf = gastosOperacionales,
            CostoDirectoUf = directo,
            RiesgoUf = riesgo,
            BaseCostoUf = baseCosto,
            BaseGgUtUf = baseGgUt,
            GastosGeneralesUf = gg,
            ValorAgregadoEquiposUf = valorAgregado,
            UtilidadAditivaUf = utilidad,
            UtilidadUf = utilidad,
            CostoProyectoUf = costoProyecto,
            DiferenciaFactoresUf = diferenciaFactores,
            SubtotalUf = costoProyecto,
            DescuentoUf = descuento,
            TotalVentaNetoUf = neto,
            IvaUf = iva,
            TotalVentaConIvaUf = conIva,
            TotalVentaUf = ventaFinal,
            UfM2 = ufM2,
            MargenRealPct = margenReal,
            ClosingPolicyResult = cierre.Pol,
            ClosingPolicy = cierre.Pol.Policy,
            ApuMode = settings.ApuMode,
            Origenes = direct.Origenes,
            OrigenesResumen = SummarizeOrigins(direct.Origenes),
            MaterialesCriticos = SummarizeMaterialTotals(direct.Materiales),
            Inconsistencias = BuildInconsistencias(direct.Inconsistencias, markupErrors, inconsistenciasExtra)
        };
    }

    /// <summary>
    /// Origins are grouped by trimmed name, ignoring case, and blank names fall under "Cubicación".
    /// Each group sums every category, and the groups are ordered by total, largest first.
    /// </summary>
    private static List<CostOriginSummary> SummarizeOrigins(IEnumerable<CostOriginBreakdown> origins)
    {
        return origins
            .GroupBy(x => string.IsNullOrWhiteSpace(x.Origen) ? "Cubicación" : x.Origen.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => new CostOriginSummary
            {
                Origen = g.Key,
                MaterialesUf = g.Sum(x => x.MaterialesUf),
                ManoObraUf = g.Sum(x => x.ManoObraUf),
                EquiposUf = g.Sum(x => x.EquiposUf),
                SubcontratosUf = g.Sum(x => x.SubcontratosUf),
                HerramientasUf = g.Sum(x => x.HerramientasUf),
                TransporteUf = g.Sum(x => x.TransporteUf),
                MermasUf = g.Sum(x => x.MermasUf),
                OrdenesCambioUf = g.Sum(x => x.OrdenesCambioUf),
                TotalUf = g.Sum(x => x.TotalUf)
            })
            .OrderByDescending(x => x.TotalUf)
            .ToList();
    }

    /// <summary>
    /// Rows without a code are dropped. The grouping uses the trimmed upper-case code together with
    /// the exact description and unit, so one code with two descriptions stays as two rows. Only
    /// the 20 largest totals are kept.
    /// </summary>
    private static List<MaterialCostTotal> SummarizeMaterialTotals(IEnumerable<MaterialCostTotal> materials)
    {
        return materials
            .Where(x => !string.IsNullOrWhiteSpace(x.Codigo))
            .GroupBy(x => new
            {
                Codigo = x.Codigo.Trim().ToUpperInvariant(),
                Descripcion = x.Descripcion ?? string.Empty,
                Unidad = x.Unidad ?? string.Empty
            })
            .Select(g => new MaterialCostTotal
            {
                Codigo = g.Key.Codigo,
                Descripcion = g.Key.Descripcion,
                Unidad = g.Key.Unidad,
                Cantidad = g.Sum(x => x.Cantidad),
                TotalUf = g.Sum(x => x.TotalUf)
            })
            .OrderByDescending(x => x.TotalUf)
            .Take(20)
            .ToList();
    }

    /// <summary>
    /// Adds up the materials of global auto-charge origins whose description starts with
    /// "Ferretería", using a case-sensitive ordinal match. A null description counts as empty.
    /// </summary>
    private static decimal FerreteriaOf(DirectCostResult direct)
        => direct.Origenes
            .Where(x => x.IsGlobalAutoCharge && (x.Descripcion ?? "").StartsWith("Ferretería", StringComparison.Ordinal))
            .Sum(x => x.MaterialesUf);

    /// <summary>
    /// The list holds engine inconsistencies first, then markup validation errors as
    /// "PorcentajeInvalido", then the extra entries from the budget pass.
    /// </summary>
    private static List<BudgetInconsistencia> BuildInconsistencias(IEnumerable<BudgetInconsistencia> engineErrors, IReadOnlyList<string> markupErrors, IEnumerable<BudgetInconsistencia>? extra = null)
    {
        var all = new List<BudgetInconsistencia>(engineErrors);
        foreach (var e in markupErrors)
        {
            all.Add(new BudgetInconsistencia { Tipo = "PorcentajeInvalido", Detalle = e });
        }
        if (extra != null)
        {
            all.AddRange(extra);
        }
        return all;
    }
}
