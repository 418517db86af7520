/*
 * Remote licence contract for verifying credentials, checking an account by email, sending a
 * session heartbeat and resuming a session. Every call is async with optional cancellation, and
 * verify and account check share one result type.
 */
using System.Text.Json.Serialization;

namespace MileTo;

/// <summary>
/// Servicio de verificación remota de licencias y de sesiones activas.
/// </summary>
public interface IRemoteLicenseService
{
    Task<RemoteLicenseVerificationResult> VerifyLicenseAsync(string email, string password, CancellationToken cancellationToken = default);
    Task<RemoteLicenseVerificationResult> CheckAccountStatusAsync(string email, CancellationToken cancellationToken = default);
    Task<RemoteHeartbeatResult> SendHeartbeatAsync(string email, string sessionId, CancellationToken cancellationToken = default);
    Task<RemoteResumeResult> ResumeSessionAsync(string email, CancellationToken cancellationToken = default);
}
