/*
 * Holds the whole content of one project file as settable properties, with no logic of its own.
 * Every list and dictionary starts empty, and each single-object section starts from its type's
 * Default(). A freshly built instance can therefore be read without null checks. Only the nullable
 * lists at the end start as null.
 */
using System.Collections.Generic;

namespace MileTo;

public sealed class ProjectFileData
{
    public ProjectInfoRow Proyecto { get; set; } = new();
    /// <summary>
    /// Lists start empty rather than null, so reading a file that lacks a section gives zero rows
    /// instead of a null reference. A setter can still assign null.
    /// </summary>
    public List<ItemizadoRow> Itemizado { get; set; } = new();
    public List<MaterialRow> Materiales { get; set; } = new();
    public List<CubicacionRow> Cubicacion { get; set; } = new();
    public List<TemplateRow> Plantillas { get; set; } = new();
    public List<ConjuntoElectricoRow> ConjuntosElectricos { get; set; } = new();
    public List<CubicacionRecursoRow> CubicacionRecursos { get; set; } = new();
    public List<CubicacionZonaCantidadRow> CubicacionZonaCantidades { get; set; } = new();
    public List<CubicacionValorizacionRow> CubicacionValorizaciones { get; set; } = new();
    public List<PartidaApuVinculoRow> PartidaApuVinculos { get; set; } = new();
    /// <summary>
    /// This dictionary uses the default string comparer, so keys match ordinally and
    /// case-sensitively. Assigning through the indexer replaces the headers of an existing key.
    /// </summary>
    public Dictionary<string, string[]> QtyHeadersByItem { get; set; } = new();
    public List<ZonaProyecto> Zonas { get; set; } = new();
    public List<MeasurementLineRow> Mediciones { get; set; } = new();
    public List<BudgetVersionRow> Versiones { get; set; } = new();
    public List<ApuRow> Apus { get; set; } = new();
    public List<ChangeOrderRow> OrdenesCambio { get; set; } = new();
    public List<CuadroCargaSCRow> CubicacionSC { get; set; } = new();
    /// <summary>
    /// Assigning null through the setter replaces the Default() starting value.
    /// </summary>
    public CubicacionScConfig CubicacionScConfig { get; set; } = CubicacionScConfig.Default();
    public List<HojaCubicacionItem> HojaCubicacion { get; set; } = new();
    public List<SolicitudItemRow> Solicitudes { get; set; } = new();
    public List<MoDirectaRow> MoDirecta { get; set; } = new();
    public List<MoIndirectaRow> MoIndirecta { get; set; } = new();
    public List<GastoOperacionalRow> GastosOperacionales { get; set; } = new();
    public List<MoProjectionTaskRow> MoProjectionTasks { get; set; } = new();
    public List<NegotiatedDiscountRow> NegotiatedDiscounts { get; set; } = new();
    public List<StaffingRoleRow> StaffingPlan { get; set; } = new();
    public EppBudgetData Epp { get; set; } = EppBudgetData.Default();
    public ClosingPolicySelection ClosingPolicy { get; set; } = ClosingPolicySelection.Default();
    public TipologiasEdificioData Tipologias { get; set; } = TipologiasEdificioData.Default();
    public List<EstadoPagoMesRow> EstadoPagoMeses { get; set; } = new();
    public EstadoPagoConfig EstadoPagoConfig { get; set; } = EstadoPagoConfig.Default();
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string ActiveVersionId { get; set; } = "";

    /// <summary>
    /// Contenido del archivo de cotización que guarda <see cref="QCElectricalProjectFileService"/>:
    /// null cuando el archivo no trae la sección.
    /// </summary>
    public List<MaterialRow>? Materials { get; set; }
    /// <summary>
    /// Like Materials, these stay null until assigned, which keeps an absent section distinct from
    /// an empty list.
    /// </summary>
    public List<MOTableRow>? MORows { get; set; }
    public List<TotalesRow>? TotalesRows { get; set; }
    /// <summary>1 sin libro embebido; LoadProject lo sube a 2 al extraer uno.</summary>
    public int Version { get; set; } = 1;
    public List<PartidaWorkflowRow>? WorkflowStates { get; set; }
    public List<PrecioCongeladoRow>? FrozenPrices { get; set; }
    public List<ProactiveAlertRuleRow>? ProactiveAlertRules { get; set; }
}
