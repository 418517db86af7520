/*
 * Plain mutable data holders with no behaviour: a project with its currency, rates and date
 * strings, a wrapper pairing a sequence of line items with a count, and a single line item placed
 * by Order and ParentId. Non-nullable strings default to empty, so new objects never hold null
 * there.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MileTo;
public class ProjectSummary
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public double IVA { get; set; }
    public string Country { get; set; } = string.Empty;
    public double ExchangeRate { get; set; }
    public double ExchangeRatePrimary { get; set; }
    public double ExchangeRateSecondary { get; set; }
    /// <summary>
    /// Dates are nullable strings, so no format is checked here.
    /// </summary>
    public string? FechaPresupuesto { get; set; }
    public string? FechaInicio { get; set; }
    public string? FechaFin { get; set; }
    /// <summary>
    /// Defaults to "indices" rather than empty when never assigned.
    /// </summary>
    public string FuenteValores { get; set; } = "indices";
    public string? LastModified { get; set; }
}

public class PartidasListResponse
{
    /// <summary>
    /// Defaults to an empty sequence so enumeration needs no null check. Total is set separately
    /// and is not derived from it.
    /// </summary>
    public IEnumerable<PartidaSummary> Partidas { get; set; } = System.Linq.Enumerable.Empty<PartidaSummary>();
    public int Total { get; set; }
}

public class PartidaSummary
{
    public Guid Id { get; set; }
    public int Order { get; set; }
    /// <summary>
    /// ParentId is a string while Id is a Guid, so matching a parent needs a conversion.
    /// </summary>
    public string? ParentId { get; set; }
    public int Level { get; set; }
    public bool IsChapter { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string? UnitId { get; set; }
    public double Quantity { get; set; }
    /// <summary>
    /// This is decimal while the other numbers are double, so arithmetic mixing them needs an
    /// explicit cast.
    /// </summary>
    public decimal ProductionRate { get; set; }
    public double? UnitPrice { get; set; }
    public double? TarifaBase { get; set; }
    public string? Reference { get; set; }
    public string? TipoTarifa { get; set; }
    public string? PrecioMercado { get; set; }
    public string? ExtraData { get; set; }
}

