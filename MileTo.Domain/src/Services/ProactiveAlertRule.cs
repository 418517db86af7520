using System.Collections.Generic;
using System.Text.Json;

namespace MileTo.Services;

/// <summary>Regla declarativa de alerta proactiva.</summary>
public sealed class ProactiveAlertRuleRow
{
    /// <summary>0 = Warning, 1 = Critical, 2 = Blocking.</summary>
    public int Tier { get; set; }

    /// <summary>Métrica canónica (del catálogo o compuesta).</summary>
    public string FactorKey { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to a new instance, so it is non-null unless the JSON explicitly sets it to null.
    /// </summary>
    public AlertRuleCondition Condition { get; set; } = new();

    public string MessageTemplate { get; set; } = string.Empty;

    public bool IsActive { get; set; }

    public string? Origin { get; set; }
}

/// <summary>Condición atómica o compuesta.</summary>
public sealed class AlertRuleCondition
{
    /// <summary>threshold | delta | compound</summary>
    public string ConditionType { get; set; } = "threshold";

    /// <summary>gt | gte | lt | lte | eq | abs_gt</summary>
    public string ComparisonOp { get; set; } = "gt";

    public decimal Threshold { get; set; }

    public string? WindowId { get; set; }

    /// <summary>and | or (solo para compound).</summary>
    public string? LogicalOp { get; set; }

    /// <summary>
    /// Recursive, so compound conditions can nest to any depth the JSON holds.
    /// </summary>
    public List<AlertRuleCondition>? Subconditions { get; set; }
}

/// <summary>Resultado de evaluar reglas contra métricas de una partida.</summary>
public sealed class ProactiveAlertFiring
{
    /// <summary>
    /// Must be assigned by whoever builds the firing; the null! default only silences the compiler.
    /// </summary>
    public ProactiveAlertRuleRow Rule { get; set; } = null!;

    public decimal EffectiveThreshold { get; set; }

    public decimal LastValue { get; set; }

    /// <summary>Texto listo para mostrar (plantilla interpolada o mensaje corto).</summary>
    public string DisplayMessage { get; set; } = string.Empty;
}
