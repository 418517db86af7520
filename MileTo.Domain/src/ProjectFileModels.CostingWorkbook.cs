/*
 * Defines the plain data classes that make up a project costing file. ProjectFileData holds export
 * metadata, project identity, technical descriptors, cost rates and percentages, plus nine lists
 * of row types covering consumables, materials, catalog items, mounting rules, plates and panel
 * parts. All members are auto-properties with public setters, so a serializer can fill them after
 * calling the parameterless constructor. Strings default to empty and lists to empty collections,
 * so neither a new instance nor a member absent from the input leaves them null.
 */
using System.Text.Json.Serialization;

namespace MileTo;

public sealed class ProjectFileData
{
    public int SchemaVersion { get; set; }
    public string AppName { get; set; } = string.Empty;
    public string BackendSolution { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to DateTime.MinValue on a new instance; DateTime carries its own Kind, and nothing
    /// here forces that Kind to be Utc.
    /// </summary>
    public DateTime ExportedAtUtc { get; set; }

    public string ProjectName { get; set; } = string.Empty;
    public string Building { get; set; } = string.Empty;
    public string ProjectCode { get; set; } = string.Empty;
    public string ProjectManager { get; set; } = string.Empty;

    public string WorkType { get; set; } = string.Empty;
    public string SystemType { get; set; } = string.Empty;
    public string Voltage { get; set; } = string.Empty;
    public string Quality { get; set; } = string.Empty;

    public string Currency { get; set; } = string.Empty;
    /// <summary>
    /// Money amounts and rates use decimal, which keeps base-10 values exact, while quantities in
    /// the row types use double.
    /// </summary>
    public decimal LaborPerHour { get; set; }
    public decimal Purchases { get; set; }
    public decimal SubcontractsSelfPerform { get; set; }
    public decimal SubcontractsNotSelfPerform { get; set; }
    public decimal UnexpectedSupportPerHour { get; set; }
    public decimal ProductivityPerMh { get; set; }
    public decimal DifficultyMh { get; set; }
    public decimal SpecialEquipmentSelfPerform { get; set; }
    public decimal SpecialEquipmentNotSelfPerform { get; set; }
    public decimal AdminLaborPerMh { get; set; }
    public decimal EngineeringMh { get; set; }
    public decimal EngineeringRatePerHour { get; set; }
    public decimal VehiclesHourlyCost { get; set; }
    public decimal CategoryMarkupPercent { get; set; }

    /// <summary>
    /// No range checks are applied to Iva or the percentage fields; any value, including negatives,
    /// is stored as given.
    /// </summary>
    public decimal Iva { get; set; }
    public decimal AdminPercent { get; set; }
    public decimal ConstructionUtilityPercent { get; set; }
    public decimal CostingUtilityPercent { get; set; }

    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// Collection expressions start each list empty rather than null, so callers can add rows
    /// without first allocating the list.
    /// </summary>
    public List<ConsumableRow> Consumables { get; set; } = [];
    public List<SpecialConsumableRow> SpecialConsumables { get; set; } = [];
    public List<MaterialRow> Materials { get; set; } = [];
    public List<CatalogItemRow> Catalog { get; set; } = [];
    public List<MountingRuleRow> MountingRules { get; set; } = [];
    public List<PlateTemplateRow> PlateTemplates { get; set; } = [];
    public List<PlateDefinitionRow> PlateDefinitions { get; set; } = [];
    public List<SeedPlateProjectRow> SeedPlates { get; set; } = [];
    public List<PanelPartRow> PanelParts { get; set; } = [];
}

/// <summary>
/// One consumable line, where Q is a quantity in unit U and each cost column is a decimal. Total
/// and UnitExtended are stored values; this class computes nothing, so keeping them consistent with
/// the component costs is up to the code that fills them.
/// </summary>
public sealed class ConsumableRow
{
    public double Q { get; set; }
    public string U { get; set; } = string.Empty;
    public string Concept { get; set; } = string.Empty;
    public decimal MaterialCost { get; set; }
    public decimal LaborCost { get; set; }
    public decimal EquipmentCost { get; set; }
    public decimal SubcontractCost { get; set; }
    public decimal OtherCost { get; set; }
    public decimal Total { get; set; }
    public decimal UnitExtended { get; set; }
}

public sealed class SpecialConsumableRow
{
    public string Label { get; set; } = string.Empty;
    public decimal MaterialCost { get; set; }
    public decimal LaborCost { get; set; }
    public decimal EquipmentCost { get; set; }
    public decimal SubcontractCost { get; set; }
    public decimal OtherCost { get; set; }
    public decimal Total { get; set; }
}

public sealed class MaterialRow
{
    public string PieceType { get; set; } = string.Empty;
    public double Q { get; set; }
    public string U { get; set; } = string.Empty;
    public string Concept { get; set; } = string.Empty;
    public string Brand { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so an unknown piece length stays distinguishable from a length of zero.
    /// </summary>
    public double? PieceLengthM { get; set; }
    public string PieceSizeSource { get; set; } = string.Empty;
    public string PieceSizeNotes { get; set; } = string.Empty;
    public decimal CostMxn { get; set; }
    public decimal SalesUsd { get; set; }
    public decimal PriceMxn { get; set; }
    public decimal VatMxn { get; set; }
    public decimal GrandTotalMxn { get; set; }
    public decimal UnitPriceMxn { get; set; }
}

public sealed class CatalogItemRow
{
    public string Id { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
    public string Brand { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public decimal BasePrice { get; set; }
    public string Notes { get; set; } = string.Empty;
}

public sealed class MountingRuleRow
{
    public string SectionClass { get; set; } = string.Empty;
    public string MaterialConceptKeyword { get; set; } = string.Empty;
    public double NOperations { get; set; }
    public string UnitRule { get; set; } = string.Empty;
    public string LaborConceptName { get; set; } = string.Empty;
    public decimal LaborLaborCost { get; set; }
    public string ConsumablesOutputConcept { get; set; } = string.Empty;
    public string ConsumablesOutputUnit { get; set; } = string.Empty;
}

public sealed class PlateTemplateRow
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string CatalogItemId { get; set; } = string.Empty;
}

/// <summary>
/// TemplateId is a plain string key; nothing here checks that it matches the Id of any
/// PlateTemplateRow.
/// </summary>
public sealed class PlateDefinitionRow
{
    public string TemplateId { get; set; } = string.Empty;
    public decimal Factor { get; set; }
    public decimal ManeloGuiasMurosFijo { get; set; }
}

public sealed class SeedPlateProjectRow
{
    /// <summary>
    /// AreaM2 is an int, unlike the double quantities in the other rows, so a fractional area
    /// cannot be stored here.
    /// </summary>
    public int AreaM2 { get; set; }
    public string Concept { get; set; } = string.Empty;
    public string Finish { get; set; } = string.Empty;
    public string Materiales { get; set; } = string.Empty;
    public decimal PriceMxn { get; set; }
}

/// <summary>
/// PanelId is a plain string that ties the row to a panel; no link to any other row is enforced by
/// this class.
/// </summary>
public sealed class PanelPartRow
{
    public string PanelId { get; set; } = string.Empty;
    public double LineM { get; set; }
    public double Q { get; set; }
    public string Concept { get; set; } = string.Empty;
    public string Material { get; set; } = string.Empty;
}
