using System.Collections.Generic;

namespace MileTo;

/// <summary>
/// Costo por origen de APU, preservando trazabilidad de materiales, M.O., equipos,
/// subcontratos, herramientas, mermas y cargos globales sin mezclar
/// cartola contractual con auxiliares de insumos de productos/combos.
/// </summary>
public sealed class CostOriginBreakdown
{
    public decimal MaterialesUf { get; set; }
    public decimal ManoObraUf { get; set; }
    public decimal EquiposUf { get; set; }
    public decimal SubcontratosUf { get; set; }
    public decimal HerramientasUf { get; set; }
    public decimal TransporteUf { get; set; }
    public decimal MermasUf { get; set; }
    public decimal OrdenesCambioUf { get; set; }

    // Aliases CLP por compatibilidad con consumo previo del alcance.
    public decimal MaterialesClp
    {
        // The CLP properties hold no storage of their own. They read and write the UF fields, so
        // assigning either name overwrites the same value.
        get => MaterialesUf;
        set => MaterialesUf = value;
    }

    public decimal ManoObraClp
    {
        get => ManoObraUf;
        set => ManoObraUf = value;
    }

    public decimal EquiposClp
    {
        get => EquiposUf;
        set => EquiposUf = value;
    }

    public decimal SubcontratosClp
    {
        get => SubcontratosUf;
        set => SubcontratosUf = value;
    }

    public decimal HerramientasClp
    {
        get => HerramientasUf;
        set => HerramientasUf = value;
    }

    public decimal TransporteClp
    {
        get => TransporteUf;
        set => TransporteUf = value;
    }

    public decimal MermasClp
    {
        get => MermasUf;
        set => MermasUf = value;
    }

    public decimal OrdenesCambioClp
    {
        get => OrdenesCambioUf;
        set => OrdenesCambioUf = value;
    }

    /// <summary>
    /// The sale is kept apart from cost and is not part of the total below.
    /// </summary>
    public decimal VentaClp { get; set; }

    /// <summary>
    /// The total sums the eight cost components only. It is recomputed on every read, so it always
    /// matches them.
    /// </summary>
    public decimal TotalUf =>
        MaterialesUf
        + ManoObraUf
        + EquiposUf
        + SubcontratosUf
        + HerramientasUf
        + TransporteUf
        + MermasUf
        + OrdenesCambioUf;

    /// <summary>
    /// This returns the same number as the UF total.
    /// </summary>
    public decimal TotalClp => TotalUf;

    public string Origen { get; set; } = "Cubicación";
    public string ItemId { get; set; } = "";
    public string Codigo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Area { get; set; } = "General";
    public bool IsGlobalAutoCharge { get; set; }

    /// <summary>Línea con customMarkup propio. Si es true, el motor respeta su precio unitario en lugar de remarkear sobre el costo de ejecución.</summary>
    public bool HasRowLevelMarkup { get; set; }
    /// <summary>-1 usa el % global; >= 0 fuerza mermas/ajustes sólo para este origen.</summary>
    public decimal MermaPctOverride { get; set; } = -1m;
    /// <summary>-1 usa el % global; >= 0 fuerza herramientas sólo para este origen.</summary>
    public decimal HerramientasPctOverride { get; set; } = -1m;
}

/// <summary>
/// Totales de presupuesto por origen, manteniendo APU y partidas sueltas separadas.
/// </summary>
public sealed class CostOriginSummary
{
    public string Origen { get; set; } = "";
    public decimal MaterialesUf { get; set; }
    public decimal ManoObraUf { get; set; }
    public decimal EquiposUf { get; set; }
    public decimal SubcontratosUf { get; set; }
    public decimal HerramientasUf { get; set; }
    public decimal TransporteUf { get; set; }
    public decimal MermasUf { get; set; }
    public decimal OrdenesCambioUf { get; set; }
    /// <summary>
    /// This total is set independently, not derived, so it can differ from the sum of the
    /// components.
    /// </summary>
    public decimal TotalUf { get; set; }
}

/// <summary>
/// Resultado consolidado del cálculo de costos del presupuesto.
/// </summary>
public sealed class CostBreakdown
{
    public decimal MaterialesUf { get; set; }
    public decimal ManoObraUf { get; set; }
    public decimal EquiposUf { get; set; }
    public decimal SubcontratosUf { get; set; }
    public decimal HerramientasUf { get; set; }
    public decimal TransporteUf { get; set; }
    public decimal MermasUf { get; set; }
    public decimal OrdenesCambioUf { get; set; }
    /// <summary>
    /// This value is not included in the direct cost or in any total computed in this class.
    /// </summary>
    public decimal FerreteriaUf { get; set; } // Legacy summary key.
    public decimal CostoDirectoUf { get; set; }
    public decimal RiesgoUf { get; set; }
    public decimal BaseCostoUf { get; set; }

    public decimal GastosGeneralesUf { get; set; }
    public decimal ValorAgregadoEquiposUf { get; set; }
    public decimal GastosOperacionalesUf { get; set; }
    public decimal BaseGgUtUf { get; set; }
    public decimal UtilidadAditivaUf { get; set; }
    public decimal DiferenciaFactoresUf { get; set; }
    public decimal CostoProyectoUf { get; set; }
    public decimal SubtotalUf { get; set; }
    public decimal UtilidadUf { get; set; }
    public decimal DescuentoUf { get; set; }
    /// <summary>
    /// The net total, the total with IVA, and the value behind TotalVentaClp and Venta are separate
    /// settable fields. Nothing here keeps them consistent with each other.
    /// </summary>
    public decimal TotalVentaNetoUf { get; set; }
    /// <summary>Monto del IVA sobre el total neto, expuesto aparte.</summary>
    public decimal IvaUf { get; set; }
    /// <summary>Total con IVA (<see cref="TotalVentaNetoUf"/> + <see cref="IvaUf"/>).</summary>
    public decimal TotalVentaConIvaUf { get; set; }
    public decimal TotalVentaUf { get; set; }
    public decimal UfM2 { get; set; }
    public decimal MargenRealPct { get; set; }

    public decimal MaterialesClp
    {
        // This is an alias over the UF field, so writing the CLP name changes the UF value.
        get => MaterialesUf;
        set => MaterialesUf = value;
    }

    public decimal ManoObraClp
    {
        get => ManoObraUf;
        set => ManoObraUf = value;
    }

    public decimal CostoDirectoClp
    {
        get => CostoDirectoUf;
        set => CostoDirectoUf = value;
    }

    public decimal TotalVentaClp
    {
        get => TotalVentaUf;
        set => TotalVentaUf = value;
    }

    /// <summary>
    /// These are read-only shortcuts that return the UF fields unchanged.
    /// </summary>
    public decimal Directo => CostoDirectoUf;
    public decimal GastosGenerales => GastosGeneralesUf;
    public decimal Subtotal => SubtotalUf;
    public decimal Utilidad => UtilidadUf;
    public decimal Venta => TotalVentaUf;

    public BudgetApuMode ApuMode { get; set; } = BudgetApuMode.CubicacionMasApuComplementarios;
    /// <summary>
    /// The lists start empty, so consumers can iterate without null checks unless someone assigns
    /// null.
    /// </summary>
    public List<CostOriginBreakdown> Origenes { get; set; } = [];
    public List<CostOriginSummary> OrigenesResumen { get; set; } = [];
    public List<MaterialCostTotal> MaterialesCriticos { get; set; } = [];
    public List<BudgetInconsistencia> Inconsistencias { get; set; } = [];

    /// <summary>Resultado de la política de cierre aplicada.</summary>
    public ClosingPolicyResult? ClosingPolicyResult { get; set; }
    public ClosingPolicyType ClosingPolicy { get; set; }
}

/// <summary>
/// Costo acumulado por área de presupuesto, para agrupar materiales y mano de obra por
/// instalación (ventilador, extractor, presostato, etc.) en la ficha.
/// </summary>
public sealed class AreaCostBreakdown
{
    public string Area { get; set; } = "General";
    public decimal MaterialesUf { get; set; }
    public decimal ManoObraUf { get; set; }
    public decimal EquiposUf { get; set; }
    public decimal SubcontratosUf { get; set; }
    public decimal HerramientasUf { get; set; }
    public decimal TransporteUf { get; set; }
    public decimal MermasUf { get; set; }
    public decimal OrdenesCambioUf { get; set; }
    /// <summary>
    /// This total is set independently, not derived, so it can differ from the sum of the
    /// components.
    /// </summary>
    public decimal TotalUf { get; set; }
}

/// <summary>
/// Acumula la cantidad y el costo UF total de un material específico.
/// </summary>
public sealed class MaterialCostTotal
{
    public string Codigo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "";
    public decimal Cantidad { get; set; }
    public decimal TotalUf { get; set; }

    public decimal TotalClp
    {
        get => TotalUf;
        set => TotalUf = value;
    }
}

/// <summary>
/// Resultado parcial de materiales+M.O. calculado por CostEngine antes de aplicar margenes.
/// </summary>
internal sealed class DirectCostResult
{
    public decimal MaterialesUf { get; set; }
    public decimal ManoObraUf { get; set; }
    public decimal EquiposUf { get; set; }
    public decimal SubcontratosUf { get; set; }
    public decimal HerramientasUf { get; set; }
    public decimal TransporteUf { get; set; }
    public decimal MermasUf { get; set; }
    public decimal OrdenesCambioUf { get; set; }
    /// <summary>
    /// The sale is summed apart from the cost components and is excluded from the total below.
    /// </summary>
    public decimal SumVentaClp { get; set; }
    public bool HasRowLevelMarkups { get; set; }

    public decimal TotalUf =>
        MaterialesUf
        + ManoObraUf
        + EquiposUf
        + SubcontratosUf
        + HerramientasUf
        + TransporteUf
        + MermasUf
        + OrdenesCambioUf;

    /// <summary>
    /// These lists are get-only. Callers can add items but cannot replace the instances.
    /// </summary>
    public List<CostOriginBreakdown> Origenes { get; } = [];
    public List<MaterialCostTotal> Materiales { get; } = [];
    public List<BudgetInconsistencia> Inconsistencias { get; } = [];

    /// <summary>
    /// This copies the current values into a new area object. Later changes to this result are not
    /// reflected in it.
    /// </summary>
    public AreaCostBreakdown ToArea(string area = "General") => new()
    {
        Area = area,
        MaterialesUf = MaterialesUf,
        ManoObraUf = ManoObraUf,
        EquiposUf = EquiposUf,
        SubcontratosUf = SubcontratosUf,
        HerramientasUf = HerramientasUf,
        TransporteUf = TransporteUf,
        MermasUf = MermasUf,
        OrdenesCambioUf = OrdenesCambioUf,
        TotalUf = TotalUf
    };
}
