/*
 * Stores one partida's commercial exception and checks it. When UseProjectModel is true, the
 * partida keeps the project's model and only the partida link is validated. Validate returns
 * Spanish messages instead of throwing, and Clone gives an independent copy.
 */
namespace MileTo;

/// <summary>
/// Excepción comercial de una partida. Por defecto la partida usa el modelo/perfil
/// configurado para el proyecto.
/// </summary>
public sealed class CommercialPartidaRule
{
    public Guid PartidaId { get; set; }
    /// <summary>
    /// Defaults to true, so a new rule checks nothing beyond PartidaId.
    /// </summary>
    public bool UseProjectModel { get; set; } = true;
    public CommercialCostingModel Model { get; set; }
    public decimal UnitPriceClp { get; set; }
    public decimal LumpSumClp { get; set; }
    public decimal LaborHours { get; set; }
    public decimal LaborHourlyRateClp { get; set; }
    public decimal MaterialsClp { get; set; }
    public decimal ReimbursableExpensesClp { get; set; }
    public string InternalNote { get; set; } = "";
    public DateTime UpdatedAt { get; set; } = AppClock.Now;

    /// <summary>
    /// Returns an empty list when the rule is valid. Example: a TimeAndMaterials rule with 10
    /// hours, rate 0 and materials -5 yields two messages, the rate message and the
    /// negative-amounts message.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        List<string> issues = [];
        if (PartidaId == Guid.Empty)
            issues.Add("La excepción comercial debe pertenecer a una partida.");
        if (UseProjectModel)
            return issues;

        // A model with no case here adds no price checks, so only the partida link is tested for
        // it.
        switch (Model)
        {
            case CommercialCostingModel.UnitPrice:
                if (UnitPriceClp <= 0)
                    issues.Add("Precio unitario: ingresa un valor mayor que cero.");
                break;
            case CommercialCostingModel.LumpSum:
                if (LumpSumClp <= 0)
                    issues.Add("Precio global: ingresa un monto mayor que cero.");
                break;
            case CommercialCostingModel.TimeAndMaterials:
                if (LaborHours <= 0)
                    issues.Add("Time & Materials: ingresa horas mayores que cero.");
                if (LaborHourlyRateClp <= 0)
                    issues.Add("Time & Materials: ingresa una tarifa hora mayor que cero.");
                // Zero materials and expenses pass; only negative values fail, and both fields
                // share one message.
                if (MaterialsClp < 0 || ReimbursableExpensesClp < 0)
                    issues.Add("Time & Materials: materiales y gastos no pueden ser negativos.");
                break;
        }

        return issues;
    }

    /// <summary>
    /// MemberwiseClone copies every field, and all of them are value types or immutable strings, so
    /// edits to the copy never reach the original.
    /// </summary>
    public CommercialPartidaRule Clone() => (CommercialPartidaRule)MemberwiseClone();
}
