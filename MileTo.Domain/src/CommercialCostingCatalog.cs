/*
 * Turns the commercial costing model and commercial profile enums into Spanish display labels
 * through extension methods.
 */
namespace MileTo;

public static class CommercialCostingCatalog
{
    /// <summary>
    /// Any model not matched here, including an out-of-range cast value, gets the APU / direct-cost
    /// label.
    /// </summary>
    public static string DisplayName(this CommercialCostingModel model) => model switch
    {
        CommercialCostingModel.UnitPrice => "Precio unitario",
        CommercialCostingModel.LumpSum => "Precio global",
        CommercialCostingModel.TimeAndMaterials => "Time & Materials",
        _ => "APU / Costo directo con factores comerciales"
    };

    /// <summary>
    /// Likewise, any unmatched profile is shown as the standard contractor label.
    /// </summary>
    public static string DisplayName(this CommercialProfile profile) => profile switch
    {
        CommercialProfile.ElectricalSubcontract => "Subcontrato eléctrico",
        CommercialProfile.PrivateClient => "Cliente privado",
        CommercialProfile.PreliminaryBudget => "Presupuesto preliminar",
        CommercialProfile.CompetitiveOffer => "Oferta competitiva",
        _ => "Constructora estándar"
    };
}
