namespace MileTo;

/// <summary>
/// OfflineGraceDays defaults to 14 when the result does not set it.
/// </summary>
public sealed record RemoteLicenseVerificationResult(
    bool IsValid,
    string DisplayName,
    string ExpiresAt,
    string ErrorMessage,
    string Reason,
    string? UpdateToken = null,
    string? SessionId = null,
    int OfflineGraceDays = 14,
    string? Role        = null,
    string? OrgId       = null,
    string? OrgName     = null,
    int?    TotalSeats  = null,
    // Org plantilla fields
    string? OrgRut      = null,
    string? OrgAddress  = null,
    string? OrgPhone    = null,
    string? OrgEmail    = null,
    string? OrgWebsite  = null,
    string? OrgLogoUrl  = null,
    string? OrgConditions = null,
    string? OrgFooter   = null);

/// <summary>Resultado del heartbeat de la sesión remota.</summary>
public sealed record RemoteHeartbeatResult(bool IsActive, string? DisplacedBy = null, string? ErrorMessage = null);

/// <summary>
/// Resultado de la operación de reanudar una sesión remota.
/// </summary>
public sealed record RemoteResumeResult(bool Success, string? NewSessionId = null, string? ErrorMessage = null);

/// <summary>
/// Calcula el hash SHA-256 (hexadecimal en minúsculas) de "email normalizado:password".
/// </summary>
public static class LicenseCredentialDigest
{
    public static string Compute(string normalizedEmail, string password)
    {
        var payload = (normalizedEmail ?? string.Empty).Trim().ToLowerInvariant() + ":" + (password ?? string.Empty);
        var bytes = System.Text.Encoding.UTF8.GetBytes(payload);
        // Convert.ToHexString returns uppercase, so this lowers it to yield 64 lowercase hex
        // characters; any digest compared against this must use the same case.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
    }
}

/// <summary>Identidad y contexto de un usuario que participa en una sesión colaborativa.</summary>
public sealed record CollaborationUserContext(
    string UserId,
    string DisplayName,
    string Email,
    string RoleDisplayName,
    string MachineName)
{
    /// <summary>Crea un contexto usando variables de entorno como fallback.</summary>
    public static CollaborationUserContext FromEnvironment(string userId, string displayName, string email, string roleDisplayName)
    {
        // A blank userId gets a fresh random Guid on every call, so two calls never share an
        // identity; a blank display name falls back to the machine account name.
        return new CollaborationUserContext(
            UserId: string.IsNullOrWhiteSpace(userId) ? Guid.NewGuid().ToString("N") : userId.Trim(),
            DisplayName: string.IsNullOrWhiteSpace(displayName) ? Environment.UserName : displayName.Trim(),
            Email: string.IsNullOrWhiteSpace(email) ? "" : email.Trim(),
            RoleDisplayName: string.IsNullOrWhiteSpace(roleDisplayName) ? "Usuario" : roleDisplayName.Trim(),
            MachineName: Environment.MachineName);
    }

    /// <summary>Contexto de respaldo cuando no hay licencia activa.</summary>
    public static CollaborationUserContext LocalFallback() =>
        FromEnvironment("", Environment.UserName, "", "Usuario");
}
