/*
 * Plain property rows that mirror project JSON files, plus a source-generated System.Text.Json
 * context for ProjectFileData that writes compact output since WriteIndented is false.
 */
using System.Text.Json.Serialization;
using MileTo.Models;
using MileTo.Models.EstadoPagos;
using MileTo.Models.ProyEjec;

namespace MileTo;

/// <summary>Row type for GastosOperacionales.json top-level array.</summary>
public sealed class GastoOperacionalItemRow
{
	public string? Id { get; set; }
	public string? Descripcion { get; set; }
	public decimal Monto { get; set; }
}

/// <summary>Row shape for EstadosPagoMensuales.json (decimal avances keyed by item).</summary>
public sealed class EstadoPagoMesRow
{
	/// <summary>
	/// These non-nullable strings have no initializer, so they stay null when the JSON omits them.
	/// </summary>
	public string Id { get; set; }
	public int Anio { get; set; }
	public int Mes { get; set; }
	public string Estado { get; set; }
	public string Folio { get; set; }
	public DateTime FechaEmision { get; set; }
	public string AprobadoPor { get; set; }
	/// <summary>
	/// Nullable, so an absent or null date stays null rather than becoming DateTime.MinValue.
	/// </summary>
	public DateTime? FechaAprobacion { get; set; }
	/// <summary>
	/// The empty initializer survives deserialization when the key is absent, so lookups need no
	/// null check.
	/// </summary>
	public Dictionary<string, decimal> AvancesPorItem { get; set; } = [];
}

[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(ProjectFileData))]
public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext;

/// <summary>Flexible metadata.</summary>
public sealed class FlexibleMapSC
{
	public string Diametro { get; set; } = "";
	public string TipoFlexible { get; set; } = "";
	public decimal MetrosPorCaja { get; set; }
}
