using System;
using System.Collections.Generic;

namespace MileTo;

/// <summary>
/// POLÍTICA DE CIERRE DE NEGOCIO: distribuye sobre el <b>costo total neto ya calculado por el
/// motor</b> la venta, los gastos generales y la utilidad según la modalidad contractual.
///
/// <para>Capa que envuelve el motor <b>sin tocarlo</b>. ENTRADA Y SALIDA: montos netos de
/// impuestos; el IVA no forma parte del cierre.</para>
/// </summary>
public static class ClosingPolicyEngine
{
    /// <summary>
    /// Apply the selected closing policy to net amounts and fill the margin figures and warnings
    /// shared by every policy.
    /// </summary>
    public static ClosingPolicyResult ApplyNeto(ClosingPolicyInput input, ClosingPolicySelection selection)
    {
        // A null input or selection is replaced by a default instance, so the policy methods never
        // receive null.
        input ??= new ClosingPolicyInput();
        selection ??= ClosingPolicySelection.Default();

        ClosingPolicyResult result = selection.Policy switch
        {
            ClosingPolicyType.TargetPrice => ApplyTargetPrice(input, selection),
            ClosingPolicyType.LumpSumEpc => ApplyLumpSumEpc(input, selection),
            ClosingPolicyType.CostPlusFee => ApplyCostPlusFee(input, selection),
            ClosingPolicyType.UnitPricePure => ApplyUnitPricePure(input),
            ClosingPolicyType.GainsharePainshare => ApplyGainshare(input, selection),
            _ => ApplyCostPlusMarkup(input)
        };

        // These fields are set after the switch and overwrite anything a policy method sets, so
        // each policy only has to supply the sale, its warnings and the explanation.
        result.Policy = selection.Policy;
        result.CostoEjecucionClp = input.CostoEjecucionClp;
        result.CostoProyectoClp = input.PisoComercialClp;
        // Margin is measured against execution cost, not against the commercial floor. Example:
        // sale 1,200 and cost 1,000 give a margin of 200, which is 16.7%.
        result.MargenClp = result.VentaFinalClp - input.CostoEjecucionClp;
        // A zero or negative sale reports 0% instead of dividing by it.
        result.MargenPct = result.VentaFinalClp > 0m
            ? result.MargenClp / result.VentaFinalClp * 100m
            : 0m;

        // Regla de oro: si la venta de la política cae bajo el costo+utilidad, se declara.
        if (selection.Policy is ClosingPolicyType.TargetPrice or ClosingPolicyType.LumpSumEpc or ClosingPolicyType.GainsharePainshare)
        {
            decimal venta = result.VentaFinalClp;
            // This warns only when the sale covers execution cost but falls below the floor. A
            // sale below cost is not flagged here, and a floor of zero or less disables the check.
            if (input.PisoComercialClp > 0m && venta >= input.CostoEjecucionClp && venta < input.PisoComercialClp)
            {
                result.Advertencias.Add($"La venta con esta política ({venta:N0}) está bajo el costo del proyecto con utilidad ({input.PisoComercialClp:N0}); margen reducido.");
            }
        }

        return result;
    }

    /// <summary>
    /// Conveniencia sobre <see cref="CostBreakdown"/> del motor: trabaja siempre con el costo neto
    /// (<see cref="ClosingPolicyInput.FromBreakdown"/>).
    /// </summary>
    public static ClosingPolicyResult Apply(CostBreakdown breakdown, ClosingPolicySelection selection)
    {
        return ApplyNeto(ClosingPolicyInput.FromBreakdown(breakdown), selection);
    }

    private static ClosingPolicyResult ApplyCostPlusMarkup(ClosingPolicyInput input)
    {
        // Comportamiento vigente: venta neta calculada por el motor (Costo + GG + Utilidad).
        return new ClosingPolicyResult
        {
            VentaFinalClp = input.VentaBaseNetaClp,
            Explicacion = "Costo + Gastos Generales + Utilidad (política vigente del motor)."
        };
    }

    private static ClosingPolicyResult ApplyTargetPrice(ClosingPolicyInput input, ClosingPolicySelection selection)
    {
        List<string> advertencias = [];
        // A target of zero or less falls back to the engine's net sale, which is reported as a
        // warning.
        decimal target = selection.TargetPriceClp > 0m ? selection.TargetPriceClp : input.VentaBaseNetaClp;
        if (selection.TargetPriceClp <= 0m)
        {
            advertencias.Add("No se definió un precio objetivo; se usa la venta calculada por el motor.");
        }

        if (target < input.CostoEjecucionClp)
        {
            advertencias.Add("El precio objetivo no cubre el costo de ejecución: margen negativo.");
        }

        return new ClosingPolicyResult
        {
            VentaFinalClp = target,
            Advertencias = advertencias,
            Explicacion = "Precio de venta fijado primero (benchmark o techo del mandante); GG y Utilidad quedan como el margen residual disponible."
        };
    }

    private static ClosingPolicyResult ApplyLumpSumEpc(ClosingPolicyInput input, ClosingPolicySelection selection)
    {
        // Suma alzada: precio cerrado e inamovible — el contratista absorbe TODO sobrecosto.
        decimal contingenciaMotor = input.RiesgoImplicitoPct;
        decimal minimo = Math.Max(0m, selection.LumpSumMinRiskPct);
        // Only the shortfall against the required minimum is added. Example: engine 3% and minimum
        // 5% give extra 2%. On a cost of 1,000,000 that adds 20,000 over the floor. A negative
        // minimum is treated as 0.
        decimal extra = Math.Max(0m, minimo - contingenciaMotor);

        decimal venta = input.PisoComercialClp + (input.CostoEjecucionClp * extra / 100m);

        List<string> advertencias = [];
        if (extra > 0m)
        {
            advertencias.Add($"Contingencia del motor ({contingenciaMotor:0.#}%) es menor al mínimo de suma alzada ({minimo:0.#}%); se agregó el excedente.");
        }

        return new ClosingPolicyResult
        {
            VentaFinalClp = venta,
            Advertencias = advertencias,
            Explicacion = "Precio cerrado e inamovible: el contratista absorbe todo sobrecosto. Contingencia mínima forzada por sobre el riesgo configurado en el motor."
        };
    }

    private static ClosingPolicyResult ApplyCostPlusFee(ClosingPolicyInput input, ClosingPolicySelection selection)
    {
        // Costo + fee fijo, SIN Gastos Generales.
        decimal fee = selection.FeeClp > 0m
            ? selection.FeeClp
            : input.CostoEjecucionClp * Math.Max(0m, selection.FeePct) / 100m;

        return new ClosingPolicyResult
        {
            VentaFinalClp = input.CostoEjecucionClp + fee,
            Explicacion = selection.FeeClp > 0m
                ? "Costo real traspasado 1:1 + fee fijo pactado, sin Gastos Generales cargados sobre el costo."
                : $"Costo real traspasado 1:1 + fee del {selection.FeePct:0.#}% sobre el costo de ejecución."
        };
    }

    private static ClosingPolicyResult ApplyUnitPricePure(ClosingPolicyInput input)
    {
        // Venta = Σ (cantidad × precio unitario contractual por partida). El margen ya está embebido
        // en cada precio unitario, así que no se agrega GG ni utilidad encima.
        decimal ventaLineas = 0m;
        bool hayGlobales = false;
        // A null origin list is treated as empty.
        foreach (var origen in input.Origenes ?? [])
        {
            // A row's own sale wins over its cost. Rows with neither a positive sale nor a
            // positive cost add nothing.
            if (origen.VentaClp > 0m)
            {
                ventaLineas += origen.VentaClp;
            }
            else if (origen.TotalUf > 0m)
            {
                // Cargos globales sin precio unitario propio (herramientas/mermas globales):
                // se suman como costo, sin margen adicional.
                ventaLineas += origen.TotalUf;
                // The component total is added to the CLP sale as is, because the CLP properties
                // on each origin return those same values.
                hayGlobales = true;
            }
        }

        List<string> advertencias = [];
        if (hayGlobales)
        {
            advertencias.Add("Algunas líneas (cargos globales de herramientas/mermas, órdenes de cambio aprobadas) no tienen precio unitario propio; se sumaron a costo, sin margen adicional.");
        }

        return new ClosingPolicyResult
        {
            VentaFinalClp = ventaLineas > 0m ? ventaLineas : input.VentaBaseNetaClp,
            Advertencias = advertencias,
            Explicacion = "Venta = suma de precios unitarios contractuales por partida (el margen ya está embebido en cada precio unitario)."
        };
    }

    private static ClosingPolicyResult ApplyGainshare(ClosingPolicyInput input, ClosingPolicySelection selection)
    {
        // OJO: el margen al cierre se calcula con el COSTO REAL de obra, no con el presupuesto del día 1.
        List<string> advertencias = [];
        decimal ventaBase = input.VentaBaseNetaClp;

        // Without a positive target cost there is nothing to share, so the engine sale is returned
        // unchanged.
        if (selection.TargetCostClp <= 0m)
        {
            advertencias.Add("No se definió un costo objetivo pactado; se usa la venta calculada por el motor sin reparto.");
            return new ClosingPolicyResult
            {
                VentaFinalClp = ventaBase,
                Advertencias = advertencias,
                Explicacion = "Costo objetivo compartido: falta pactar el costo objetivo con el mandante."
            };
        }

        // Example: target 1,000, cost 900 and share 50% give +50 on the sale. A cost of 1,100
        // gives -50.
        decimal ahorro = selection.TargetCostClp - input.CostoEjecucionClp;      // positivo = ahorro, negativo = sobrecosto
        decimal participacion = ahorro * MarkupPolicy.ClampPct(selection.GainsharePct) / 100m;

        // The cap applies only when it is positive, and it bounds gains and losses symmetrically.
        if (selection.GainshareCapClp > 0m)
        {
            participacion = Math.Clamp(participacion, -selection.GainshareCapClp, selection.GainshareCapClp);
        }

        advertencias.Add("Estimado a la firma con el costo presupuestado; se recalcula con costo real al cierre de obra.");
        return new ClosingPolicyResult
        {
            VentaFinalClp = ventaBase + participacion,
            Advertencias = advertencias,
            Explicacion = ahorro >= 0m
                ? $"Costo estimado bajo el objetivo pactado: {selection.GainsharePct:0.#}% del ahorro se suma a la utilidad del contratista."
                : $"Costo estimado sobre el objetivo pactado: {selection.GainsharePct:0.#}% del sobrecosto se descuenta de la utilidad del contratista."
        };
    }
}

/// <summary>
/// Inconsistencia detectada en una partida del presupuesto.
/// </summary>
public sealed class BudgetInconsistencia
{
    public string? ItemId { get; set; }
    public string? Descripcion { get; set; }
    public string Tipo { get; set; } = "";
    public string Detalle { get; set; } = "";
}
