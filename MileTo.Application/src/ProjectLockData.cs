/*
 * The JSON payload of a project lock file, with UTC timestamps. The string defaults keep fields
 * that are missing from a deserialized file as empty strings instead of null.
 */
namespace MileTo;

public sealed record ProjectLockData {
	public int Version { get; init; } = 2;
	public string MachineName { get; init; } = "";
	public int ProcessId { get; init; }
	public string InstanceId { get; init; } = "";
	public string UserId { get; init; } = "";
	public string UserDisplayName { get; init; } = "";
	public string UserEmail { get; init; } = "";
	public string UserRole { get; init; } = "";
	public DateTime CreatedAtUtc { get; init; }
	public DateTime LastHeartbeatUtc { get; init; }
	public string NormalizedPath { get; init; } = "";
	public string LockMode { get; init; } = "ExclusiveEdit";
}
