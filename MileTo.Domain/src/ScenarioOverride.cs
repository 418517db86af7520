/*
 * One change a scenario makes to the target named by TargetType and TargetId; ScenarioEngine uses
 * Field with NumericValue or BoolValue. Id defaults to a new 32-hex-digit Guid.
 */
namespace MileTo
{
    public sealed record ScenarioOverride
    {
        public string Id { get; init; } = Guid.NewGuid().ToString("N");

        public OverrideTargetType TargetType { get; init; }

        public string TargetId { get; init; } = string.Empty;

        public OverrideField Field { get; init; }

        public decimal? NumericValue { get; init; }

        public string? StringValue { get; init; }

        public bool? BoolValue { get; init; }

        public string Source { get; init; } = string.Empty;

        public string Description { get; init; } = string.Empty;
    }
}
