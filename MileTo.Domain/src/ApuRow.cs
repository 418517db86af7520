namespace MileTo;

/// <summary>
/// Análisis de Precio Unitario (formato hoja "APU").
/// </summary>
public sealed class ApuRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Hierarchical item code of the partida, as in the example.
    /// </summary>
    public string ItemId { get; set; } = ""; // ej. "1.01"
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "";
    public decimal CantidadPartida { get; set; } = 1m;
    public decimal Rendimiento { get; set; } = 1m;
    public string CuadrillaBase { get; set; } = "";
    public decimal HerramientasPct { get; set; } = 3m;
    public decimal MermaPct { get; set; } = 0m;
    public decimal TransportePct { get; set; } = 0m;
    public decimal ImprevistosAlzaPct { get; set; } = 2m;

    public decimal HHUnitarias { get; set; }
    public decimal ValorHHUf { get; set; }

    /// <summary>Condiciones laborales para el costo real de mano de obra (factores patronales).</summary>
    public ApuCondicionesLaboralesRow CondicionesLaborales { get; set; } = new();

    public List<ApuRecursoRow> Recursos { get; set; } = [];

    // Metadatos de origen / calidad del precio
    public string FuentePrecio { get; set; } = "APU del proyecto";
    public DateTime FechaPrecio { get; set; } = DateTime.Today;
    public string Proveedor { get; set; } = "";
    public string Estado { get; set; } = "OK"; // OK|Revisar|No cotizado|Duda|Supuesto interno
    public string NotaRevision { get; set; } = "";

    // ---------------- Cálculos derivados ----------------
    public decimal CostoMaterialUf => Recursos.Where(r => r.Tipo == ApuTipoRecurso.Material).Sum(r => r.CostoUnitUf);
    /// <summary>
    /// Material sobre el cual corresponde calcular la merma: sólo materiales SIN merma propia.
    /// La merma del APU no se aplica a los materiales que ya llevan su merma propia (serían dobles).
    /// </summary>
    public decimal MermaBaseUf => Recursos.Where(r => r.Tipo == ApuTipoRecurso.Material && r.MermaPct <= 0m).Sum(r => r.CostoBaseUf);

    /// <summary>
    /// Indica si la merma se aplica en 2 niveles: merma del APU y además materiales con merma propia.
    /// </summary>
    public bool TieneMermaEnDosNiveles =>
        MermaPct > 0m && Recursos.Any(r => r.Tipo == ApuTipoRecurso.Material && r.MermaPct > 0m);

    /// <summary>
    /// Labor, subcontract and man-hour lines are costed through the labor engine with employer
    /// factors, not their plain unit cost.
    /// </summary>
    public decimal CostoMoUf => Recursos.Where(r => r.Tipo == ApuTipoRecurso.ManoObra).Sum(r => ApuLaborEngine.CostoUnitLabor(r, CondicionesLaborales));
    public decimal CostoEquipoUf => Recursos.Where(r => r.Tipo == ApuTipoRecurso.Equipo).Sum(r => r.CostoUnitUf);
    public decimal CostoScUf => Recursos.Where(r => r.Tipo == ApuTipoRecurso.Subcontrato).Sum(r => ApuLaborEngine.CostoUnitLabor(r, CondicionesLaborales));
    public decimal CostoHhUf => Recursos.Where(r => r.Tipo == ApuTipoRecurso.HH).Sum(r => ApuLaborEngine.CostoUnitLabor(r, CondicionesLaborales));
    public decimal CostoHerramientasRecursoUf => Recursos.Where(r => r.Tipo == ApuTipoRecurso.EquipoMenor).Sum(r => r.CostoUnitUf);
    public decimal CostoTransporteRecursoUf => Recursos.Where(r => r.Tipo == ApuTipoRecurso.Transporte).Sum(r => r.CostoUnitUf);

    public decimal CostoDirectoBaseUf => CostoMaterialUf + CostoMoUf + CostoEquipoUf + CostoScUf + CostoHhUf + CostoHerramientasRecursoUf + CostoTransporteRecursoUf;
    /// <summary>
    /// An explicit tools resource replaces the percentage; otherwise the percentage applies to
    /// labor plus man-hours. Example: 10 UF labor at 3 % gives 0.3 UF.
    /// </summary>
    public decimal HerramientasCalculadoUf => CostoHerramientasRecursoUf > 0m
        ? CostoHerramientasRecursoUf
        : (CostoMoUf + CostoHhUf) * HerramientasPct / 100m;
    public decimal MermaUf => MermaBaseUf * MermaPct / 100m;
    /// <summary>
    /// An explicit transport resource replaces the percentage, which otherwise applies to materials
    /// plus equipment.
    /// </summary>
    public decimal TransporteUf => CostoTransporteRecursoUf > 0m
        ? CostoTransporteRecursoUf
        : (CostoMaterialUf + CostoEquipoUf) * TransportePct / 100m;

    /// <summary>
    /// Explicit tools and transport resources are already in CostoDirectoBaseUf, so the calculated
    /// amounts are added only when those resources are absent, to avoid counting them twice.
    /// </summary>
    public decimal CostoDirectoUf =>
        CostoDirectoBaseUf + (CostoHerramientasRecursoUf > 0m ? 0m : HerramientasCalculadoUf) + MermaUf + (CostoTransporteRecursoUf > 0m ? 0m : TransporteUf);
    /// <summary>
    /// Contingency applies to the full direct cost, including merma, tools and transport.
    /// </summary>
    public decimal ImprevistosUf => CostoDirectoUf * ImprevistosAlzaPct / 100m;
    public decimal PrecioUnitUf => CostoDirectoUf + ImprevistosUf;
    public decimal TotalPartidaUf => PrecioUnitUf * CantidadPartida;
}
