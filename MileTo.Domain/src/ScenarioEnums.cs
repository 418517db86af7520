namespace MileTo;

public enum ScenarioType
{
    Custom
}

public enum ScenarioStatus
{
    Draft
}

/// <summary>Qué apunta un override de escenario.</summary>
public enum OverrideTargetType
{
    EconomicConcept,
    ConceptRate,
    ConceptAmount,
    ConceptToggle
}

/// <summary>Campo del concepto que reemplaza el override.</summary>
public enum OverrideField
{
    Value,
    Rate,
    IsActive
}
