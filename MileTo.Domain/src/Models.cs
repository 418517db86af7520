/*
 * Mutable data rows passed between stages, with no logic of their own, so any rule about their
 * values lives in the code that fills and reads them. String properties start as empty strings
 * rather than null, so a newly built row can be read without null checks. Members typed as
 * nullable can also hold null, which a reader can tell apart from zero or an empty string.
 * ReconciledQuantityRow carries its own list of ReconciliationFlag entries.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MileTo;

/// <summary>
/// Decimal properties that are never assigned read as 0, so a zero value here cannot be told apart
/// from one that was never set.
/// </summary>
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
    /// Each instance gets its own new empty list from the initializer, so rows never share a flag
    /// list and callers can add to it at once.
    /// </summary>
    public List<ReconciliationFlag> Flags { get; set; } = [];
}

public sealed class ReconciliationFlag
{
    /// <summary>
    /// Kind and Severity are free-form strings, so nothing here limits which values they take.
    /// </summary>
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

public sealed class PartidaRow
{
    public string PartidaKey { get; set; } = "";
    /// <summary>
    /// SheetName is the only nullable string in this class, so null and an empty name stay
    /// distinct.
    /// </summary>
    public string? SheetName { get; set; }
    public int SourceRow { get; set; }
    public int ParentId { get; set; }
    public string Codigo { get; set; } = "";
    public string CodigoNormalizado { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "";
    public decimal Cantidad { get; set; }
    public string? MatchQuality { get; set; }
    /// <summary>
    /// The cost and input/output amounts are nullable, so null marks an amount that was never set,
    /// apart from an actual 0.
    /// </summary>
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
