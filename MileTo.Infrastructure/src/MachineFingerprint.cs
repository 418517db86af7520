/*
 * Produces an identifier for this machine: the lowercase hex SHA-256 of the Windows MachineGuid,
 * the host name and the user domain, joined with colons and lowercased. The result is cached for
 * the life of the process.
 */
using System.Security.Cryptography;
using System.Text;

namespace MileTo.Infrastructure;

public static class MachineFingerprint
{
    /// <summary>
    /// Not guarded by a lock. Concurrent first calls may each compute the hash, but the inputs are
    /// the same, so they store the same value.
    /// </summary>
    private static string? _cachedId;

    public static string GetId()
    {
        if (_cachedId is not null) return _cachedId;

        // Stays empty off Windows or when the registry read fails. The id then depends only on the
        // host name and the domain.
        var raw = string.Empty;

        try
        {
            if (OperatingSystem.IsWindows())
            {
                var machineGuid = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid",
                    null);
                if (machineGuid is string s && !string.IsNullOrWhiteSpace(s))
                    raw = s.Trim();
            }
        }
        catch
        {
        }

        var hostName = Environment.MachineName ?? "UnknownHost";
        var domain = Environment.UserDomainName ?? "UnknownDomain";
        var combined = $"{raw}:{hostName}:{domain}".ToLowerInvariant();
        using var sha = SHA256.Create();
        var hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(combined));
        _cachedId = Convert.ToHexString(hashBytes).ToLowerInvariant();
        return _cachedId;
    }

    public static string GetDeviceName()
    {
        return Environment.MachineName ?? "PC";
    }
}
