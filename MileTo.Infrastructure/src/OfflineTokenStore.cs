/*
 * Keeps one offline license token per user profile, bound to an email and to this machine's
 * fingerprint and valid for a grace period. SaveToken serializes the token to JSON and
 * DPAPI-protects it with fixed extra entropy. ReadValidToken returns it only when the email, the
 * machine id and the time window all match. Off Windows nothing is saved and reading returns null.
 * Any failure on read yields null, and any failure on save or clear is ignored.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MileTo.Infrastructure;

public static class OfflineTokenStore
{
    /// <summary>
    /// Protect and Unprotect must use identical bytes. If this value changes, existing files fail
    /// to unprotect and reads return null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("QubiCost-Offline-Entropy-v1");

    private static string GetFilePath()
    {
        return Path.Combine(ProductPaths.GetLocalAppDataRoot(), "license.offline");
    }

    public static void SaveToken(string email, string displayName, int graceDays = 14)
    {
        if (string.IsNullOrWhiteSpace(email)) return;

        try
        {
            var now = DateTime.UtcNow;
            var token = new OfflineLicenseToken(
                Email: email.Trim().ToLowerInvariant(),
                DisplayName: displayName,
                MachineId: MachineFingerprint.GetId(),
                IssuedAtUtc: now,
                ValidUntilUtc: now.AddDays(Math.Max(1, graceDays)));

            var json = JsonSerializer.Serialize(token);
            var bytes = Encoding.UTF8.GetBytes(json);

            if (OperatingSystem.IsWindows())
            {
                var encrypted = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
                var path = GetFilePath();
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllBytes(path, encrypted);
            }
        }
        catch
        {
        }
    }

    public static OfflineLicenseToken? ReadValidToken(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;

        try
        {
            var path = GetFilePath();
            if (!File.Exists(path)) return null;

            byte[] bytes;
            if (OperatingSystem.IsWindows())
            {
                var encrypted = File.ReadAllBytes(path);
                bytes = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            }
            else
            {
                return null;
            }

            var json = Encoding.UTF8.GetString(bytes);
            var token = JsonSerializer.Deserialize<OfflineLicenseToken>(json);
            if (token is null) return null;

            var emailNormalized = email.Trim().ToLowerInvariant();
            // The stored email is already lowercased, and the argument is normalized the same way
            // before comparing.
            if (!string.Equals(token.Email, emailNormalized, StringComparison.OrdinalIgnoreCase))
                return null;

            var machineId = MachineFingerprint.GetId();
            // A file copied from another machine decrypts only under the same user, and even then
            // the fingerprint check rejects it.
            if (!string.Equals(token.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
                return null;

            var now = DateTime.UtcNow;
            // Allows five minutes of clock skew. A token issued at 10:00 is accepted at 09:57 but
            // rejected at 09:54.
            if (now < token.IssuedAtUtc.AddMinutes(-5)) return null;
            if (now > token.ValidUntilUtc) return null;

            return token;
        }
        catch
        {
            return null;
        }
    }

    public static void ClearToken()
    {
        try
        {
            var path = GetFilePath();
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }
}

/// <summary>
/// Serialized with default System.Text.Json options, so property names are written and read exactly
/// as declared.
/// </summary>
public sealed record OfflineLicenseToken(
    string Email,
    string DisplayName,
    string MachineId,
    DateTime IssuedAtUtc,
    DateTime ValidUntilUtc);
