namespace MileTo;

/// <summary>Qué fuente manda en el costo directo de cada partida.</summary>
public enum BudgetApuMode
{
    CubicacionMasApuComplementarios,
    CubicacionManda,
    ApuManda,
    Manual
}

/// <summary>Modelo comercial con que se valoriza una partida.</summary>
public enum CommercialCostingModel
{
    /// <summary>APU / costo directo con factores comerciales.</summary>
    Apu,
    UnitPrice,
    LumpSum,
    TimeAndMaterials
}

/// <summary>Perfil comercial del proyecto (porcentajes de GG, utilidad y riesgo de referencia).</summary>
public enum CommercialProfile
{
    /// <summary>Constructora estándar.</summary>
    StandardBuilder,
    ElectricalSubcontract,
    PrivateClient,
    PreliminaryBudget,
    CompetitiveOffer,
    Minimal,
    Strategic,
    Risk,
    LowMargin,
    Custom
}

/// <summary>Cómo se aplica el markup: por componentes o como margen sobre la venta.</summary>
public enum MarkupMethod
{
    Components,
    SobreVenta,
    GrossMarginWhenPossible
}

/// <summary>Política de cierre comercial aplicada sobre el costo neto del motor.</summary>
public enum ClosingPolicyType
{
    CostPlusMarkup,
    UnitPricePure,
    CostPlusFee,
    TargetPrice,
    LumpSumEpc,
    GainsharePainshare
}
