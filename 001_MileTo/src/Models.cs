using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MileTo;

/// <summary>
/// Catalogue row with prices in both local currency and indexed units; the two sets are separate
/// fields and are not kept in step by this class.
/// </summary>
public sealed class MaterialRow
{
    public string Codigo { get; set; } = "";
    /// <summary>
    /// Internal setter: only code inside this assembly can write the normalized code, while the
    /// JSON serializer still fills it from the file.
    /// </summary>
    public string CodigoNormalizado { get; internal set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "";
    public string Categoria { get; set; } = "";
    public string Subcategoria { get; set; } = "";
    public string Subcategoria2 { get; set; } = "";
    public string TipoInstalacion { get; set; } = "";
    public string EspecificacionTecnica { get; set; } = "";
    public decimal MatClp { get; set; }
    public decimal MoClp { get; set; }
    /// <summary>
    /// The fallback prices and the review flag share this internal setter rule, so values in a
    /// loaded file are taken as saved and not worked out again by the serializer.
    /// </summary>
    public decimal MatClpConFallback { get; internal set; }
    public decimal MoClpConFallback { get; internal set; }
    public decimal MatUf { get; set; }
    public decimal MoUf { get; set; }
    public string MonedaPrecio { get; set; } = "";
    public decimal UfUsadaClp { get; set; }
    public bool RequiereRevisionPrecio { get; internal set; }
    public string Proveedor { get; set; } = "";
    public string Marca { get; set; } = "";
    public string EquivalenciaKey { get; set; } = "";
    public string OrigenPrecio { get; set; } = "";
    public DateTime FechaPrecio { get; set; }
    /// <summary>
    /// Skipped on both save and load, so after a project file is read this age is always zero until
    /// code sets it again; it is never carried in the file.
    /// </summary>
    [JsonIgnore]
    public int PrecioAntiguedadDias { get; set; }
    public string UsuarioPrecio { get; set; } = "";
    public DateTime UltimaActualizacionPrecio { get; set; }
    public string EstadoPrecio { get; set; } = "";
    /// <summary>
    /// Null when no frozen price exists; the frozen row keeps its own copy of each price, so
    /// editing the current prices leaves it unchanged.
    /// </summary>
    public PrecioCongeladoRow? PrecioCongelado { get; set; }
    public decimal RendimientoDh { get; set; }
    public decimal DiaXPareja { get; set; }
    public string MoFormulaTipo { get; set; } = "";
    public decimal MoPorcentajeMaterial { get; set; }
    public decimal MoFactorBase { get; set; }
}

public sealed class RendimientoRow
{
    public string Codigo { get; set; } = "";
    public string CodigoNormalizado { get; set; } = "";
    public string Categoria { get; set; } = "";
    public decimal RendimientoDh { get; set; }
    public decimal MoFactorProvisorio { get; set; }
    public decimal DiaXPareja { get; set; }
    public string FormulaTipo { get; set; } = "";
    public decimal PorcentajeMaterial { get; set; }
    public string FuenteReferencia { get; set; } = "";
    public string Notas { get; set; } = "";
}

/// <summary>
/// Every price here is nullable, so a frozen row can hold only some of its four prices; null means
/// "not frozen", not zero.
/// </summary>
public sealed class PrecioCongeladoRow
{
    public string? CodigoHistorico { get; set; }
    public string? CodigoNormalizado { get; set; }
    public decimal? MatClp { get; set; }
    public decimal? MoClp { get; set; }
    public decimal? MatUf { get; set; }
    public decimal? MoUf { get; set; }
    public decimal? UfAlCongelar { get; set; }
    public DateOnly FechaCongelado { get; set; }
    public string? UsuarioCongelado { get; set; }
}

public sealed class CargaRow
{
    public string ItemId { get; set; } = "";
    public int ParentId { get; set; }
    public string Codigo { get; set; } = "";
    public string CodigoNormalizado { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string Categoria { get; set; } = "";
    public decimal Cantidad { get; set; }
}

public sealed class ReconciledQuantityRow
{
    public string ItemId { get; set; } = "";
    public string? MatchedAssemblyCode { get; set; }
    public bool CodeReconciled { get; set; }
    public bool CodeAmbiguous { get; set; }
    public string? DescriptionUsed { get; set; }
    public string? UnitUsed { get; set; }
    public decimal? QuantityUsed { get; set; }
    public string ReconciliationState { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so a new row never has null flags, though a file holding an
    /// explicit null could still set it to null.
    /// </summary>
    public List<ReconciliationFlag> Flags { get; set; } = [];
}

public sealed class ReconciliationFlag
{
    public string Kind { get; set; } = "";
    public string Message { get; set; } = "";
    public string Severity { get; set; } = "";
}

public sealed class ParentRow
{
    public string ItemId { get; set; } = "";
    public int ParentId { get; set; }
    public string Codigo { get; set; } = "";
    public string CodigoNormalizado { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "";
    public decimal Cantidad { get; set; }
    public int HierarchyLevel { get; set; }
    public string CodeSourceField { get; set; } = "";
}

/// <summary>
/// Cost and input or output prices are nullable, so a budget line can be saved before it is priced.
/// </summary>
public sealed class PartidaRow
{
    public string PartidaKey { get; set; } = "";
    public string? SheetName { get; set; }
    public int SourceRow { get; set; }
    public int ParentId { get; set; }
    public string Codigo { get; set; } = "";
    public string CodigoNormalizado { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "";
    public decimal Cantidad { get; set; }
    public string? MatchQuality { get; set; }
    public decimal? CostMat { get; set; }
    public decimal? CostMO { get; set; }
    public decimal? InputMatClp { get; set; }
    public decimal? InputMoClp { get; set; }
    public decimal? InputMatUf { get; set; }
    public decimal? InputMoUf { get; set; }
    public decimal? OutputMatClp { get; set; }
    public decimal? OutputMoClp { get; set; }
    public decimal? OutputMatUf { get; set; }
    public decimal? OutputMoUf { get; set; }
    public string SourceDatasetId { get; set; } = "";
}
