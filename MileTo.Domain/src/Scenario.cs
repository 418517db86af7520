/*
 * Init-only record describing a named scenario, its list of overrides, its status and an optional
 * stored economic result.
 */
namespace MileTo;

public sealed record Scenario
{
    /// <summary>
    /// Each new instance gets a fresh GUID as 32 hex digits without hyphens, but a with-expression
    /// copies the existing Id.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public ScenarioType Type { get; init; } = ScenarioType.Custom;
    public string BaseScenarioId { get; init; } = "";
    /// <summary>
    /// Set in UTC when the record is created.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public string Author { get; init; } = "";
    public IReadOnlyList<ScenarioOverride> Overrides { get; init; } = Array.Empty<ScenarioOverride>();
    public ScenarioStatus Status { get; init; } = ScenarioStatus.Draft;
    public string Currency { get; init; } = "CLP";
    public string Comment { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    public DateTime? CalculationDate { get; init; }
    public EconomicResult? Snapshot { get; init; }
}
