// Pipeline: (DirectCost + Markup + Ferretería) → ClosingPolicyEngine → (Venta Final + Descuento + IVA).
namespace MileTo;

/// <summary>Política de cierre seleccionada en la UI/JSON. Campos opcionales según el tipo.</summary>
public sealed class ClosingPolicySelection
{
    public ClosingPolicyType Policy { get; set; }
    public decimal TargetPriceClp { get; set; }
    public decimal FeeClp { get; set; }
    /// <summary>
    /// 8% is the default fee when only a percentage applies.
    /// </summary>
    public decimal FeePct { get; set; } = 8m;
    public decimal TargetCostClp { get; set; }
    public decimal GainshareCapClp { get; set; }
    /// <summary>
    /// The gainshare default splits savings 50/50.
    /// </summary>
    public decimal GainsharePct { get; set; } = 50m;
    public decimal LumpSumMinRiskPct { get; set; } = 15m;
    public static ClosingPolicySelection Default() => new();

    /// <summary>Instante de captura de los parámetros de la política. Null = sin snapshot.</summary>
    public DateTime? ParamsStampedAt { get; set; }

    /// <summary>Costo de ejecución capturado al estampar los parámetros. 0 = no estampado.</summary>
    public decimal ParamsStampedCostoEjecucionClp { get; set; }
}

public sealed class ClosingPolicyResult
{
    public ClosingPolicyType Policy { get; set; }

    /// <summary>Costo de ejecución, sin fee/gainshare.</summary>
    public decimal CostoEjecucionClp { get; set; }

    /// <summary>Costo del proyecto: ejecución + fee (+ gainshare).</summary>
    public decimal CostoProyectoClp { get; set; }

    /// <summary>Venta comercial final (el único Total). IVA/descuento aplican aguas abajo.</summary>
    public decimal VentaFinalClp { get; set; }

    /// <summary>Utilidad comercial de la venta final respecto del costo de proyecto.</summary>
    public decimal MargenClp { get; set; }

    public decimal MargenPct { get; set; }
    public string Explicacion { get; set; } = "";
    public List<string> Advertencias { get; set; } = new();
}

/// <summary>Insumos del cierre comercial.</summary>
public sealed class ClosingPolicyInput
{
    /// <summary>Venta base neta antes de la política de cierre.</summary>
    public decimal VentaBaseNetaClp { get; set; }

    /// <summary>Costo de ejecución (costo directo): lo que de verdad cuesta producir el trabajo.</summary>
    public decimal CostoEjecucionClp { get; set; }

    /// <summary>Piso comercial: costo del proyecto con utilidad.</summary>
    public decimal PisoComercialClp { get; set; }
    public decimal RiesgoImplicitoPct { get; set; }

    /// <summary>Orígenes del costo directo.</summary>
    public IReadOnlyList<CostOriginBreakdown> Origenes { get; set; } = new List<CostOriginBreakdown>();

    public static ClosingPolicyInput FromBreakdown(CostBreakdown breakdown)
    {
        // A null breakdown produces an all-zero input instead of throwing.
        breakdown ??= new CostBreakdown();
        var directo = breakdown.CostoDirectoUf;
        // Venta base: el total neto cuando existe; si no, el total de venta.
        var baseVenta = breakdown.TotalVentaNetoUf > 0m ? breakdown.TotalVentaNetoUf : breakdown.TotalVentaUf;
        return new ClosingPolicyInput
        {
            VentaBaseNetaClp = baseVenta,
            CostoEjecucionClp = directo,
            PisoComercialClp = breakdown.CostoProyectoUf > 0m ? breakdown.CostoProyectoUf : breakdown.SubtotalUf,
            RiesgoImplicitoPct = directo > 0m ? breakdown.RiesgoUf / directo * 100m : 0m,
            Origenes = breakdown.Origenes ?? new List<CostOriginBreakdown>()
        };
    }
}
