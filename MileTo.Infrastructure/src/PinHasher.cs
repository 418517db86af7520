using System.Security.Cryptography;
using System.Text;

namespace MileTo.Infrastructure;

using System;

/// <summary>PBKDF2-HMAC-SHA256 hashing for the access PIN. Never store a raw PIN.</summary>
public static class PinHasher
{
    private const int SaltSize = 16;
    private const int HashSize = 32;
    private const int Iterations = 100_000;

    /// <summary>Produces a fresh random-salt hash for a newly-set PIN (fixed 100,000 iterations, SHA-256, 32-byte output). Each call salts differently.</summary>
    public static string Hash(string pin)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        // Salt, iteration count, hash algorithm and output size must match Verify exactly, or
        // every stored hash stops verifying.
        var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        var combined = new byte[SaltSize + HashSize];
        Buffer.BlockCopy(salt, 0, combined, 0, SaltSize);
        Buffer.BlockCopy(hash, 0, combined, SaltSize, HashSize);
        // Stored layout is 16 salt bytes followed by 32 hash bytes, 48 bytes giving a 64-character
        // Base64 string.
        return Convert.ToBase64String(combined);
    }

    /// <summary>Constant-time PIN check against a stored hash (<see cref="CryptographicOperations.FixedTimeEquals"/>, so it doesn't leak timing). Returns <c>false</c> when the decoded hash has the wrong length.</summary>
    public static bool Verify(string pin, string hash)
    {
        // A stored value that is not Base64 throws FormatException instead of returning false.
        var combined = Convert.FromBase64String(hash);
        if (combined.Length != SaltSize + HashSize) return false;
        // The salt is taken back from the first 16 bytes, mirroring the layout Hash writes.
        var salt = combined[..SaltSize];
        var stored = combined[SaltSize..];
        var computed = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        return CryptographicOperations.FixedTimeEquals(stored, computed);
    }
}
