/*
 * Declares a System.Text.Json source-generated serializer context for ProjectFileData that writes
 * compact, unindented JSON, plus two change-order row types with identical property sets. Both row
 * types only hold data, and each row carries its own list of CubicacionRow materials.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using QubiCostFormulation;

namespace MileTo;

[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(ProjectFileData))]
public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext;
/// <summary>
/// String properties start empty and the material list starts non-null, so a new row never yields
/// null for them; TipoCambio defaults to "Precios" and EsContractual to true.
/// </summary>
public class ChangeOrderRow
{
public string Id { get; set; } = "";
public string Item { get; set; } = "";
public string ItemId { get; set; } = "";
public string DescripcionPartida { get; set; } = "";
public string TipoCambio { get; set; } = "Precios";
public string Unidad { get; set; } = "";
public bool EsContractual { get; set; } = true;
public bool EsTitulo { get; set; }
public double CantidadBase { get; set; }
public double CantidadAdicional { get; set; }
/// <summary>
/// CantidadNueva is stored, not derived from CantidadBase and CantidadAdicional, so changing either
/// leaves it untouched.
/// </summary>
public double CantidadNueva { get; set; }
public double PrecioUnitarioContratoClp { get; set; }
public double PrecioUnitarioContratoUf { get; set; }
public double SubtotalClp { get; set; }
public double SubtotalUf { get; set; }
public double CostoBaseUf { get; set; }
public double CostoNuevoUf { get; set; }
public double DeltaCostoUf { get; set; }
public string Nota { get; set; } = "";
public List<CubicacionRow> Materiales { get; set; } = new();
}

/// <summary>
/// Same properties and defaults as ChangeOrderRow, but with no shared base type, so code written
/// for one type does not accept the other.
/// </summary>
public class ChangeOrderLineRow
{
public string Id { get; set; } = "";
public string ItemId { get; set; } = "";
public string Item { get; set; } = "";
public string DescripcionPartida { get; set; } = "";
public string TipoCambio { get; set; } = "Precios";
public string Unidad { get; set; } = "";
public bool EsContractual { get; set; } = true;
public bool EsTitulo { get; set; }
public double CantidadBase { get; set; }
public double CantidadAdicional { get; set; }
public double CantidadNueva { get; set; }
public double PrecioUnitarioContratoClp { get; set; }
public double PrecioUnitarioContratoUf { get; set; }
public double SubtotalClp { get; set; }
public double SubtotalUf { get; set; }
public double CostoBaseUf { get; set; }
public double CostoNuevoUf { get; set; }
/// <summary>
/// DeltaCostoUf is not computed from CostoBaseUf and CostoNuevoUf, so whoever sets either cost must
/// set the delta as well.
/// </summary>
public double DeltaCostoUf { get; set; }
public string Nota { get; set; } = "";
public List<CubicacionRow> Materiales { get; set; } = new();
}
