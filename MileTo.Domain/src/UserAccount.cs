/*
 * Defines a user account and an active session. UserAccount holds identity, a PIN hash, a role and
 * lockout counters. UserSession wraps one account with a token and login time and forwards its
 * name, email and role.
 */
using System;

namespace MileTo;

// ── Usuario del sistema ────────────────────────────────────────────────────────

public sealed class UserAccount
{
    public Guid     Id            { get; init; } = Guid.NewGuid();
    public string   Email         { get; init; } = "";
    public string   PinHash       { get; init; } = "";
    public string   DisplayName   { get; init; } = "";
    public UserRole Role          { get; init; } = UserRole.Estimator;
    public bool     IsActive      { get; init; } = true;
    public DateTime CreatedAt     { get; init; } = AppClock.Now;
    public DateTime? LastLoginAt  { get; set; }
    public int      FailedAttempts { get; set; }
    public DateTime? LockedUntil  { get; set; }
}

// ── Sesión activa ──────────────────────────────────────────────────────────────

public sealed class UserSession
{
    public Guid        Token     { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Must be set at creation, because the forwarded properties and Initials dereference it.
    /// </summary>
    public UserAccount Account   { get; init; } = null!;
    public DateTime    LoginTime { get; init; } = AppClock.Now;
    public bool        IsValid   { get; set; }  = true;

    public string DisplayName => Account.DisplayName;
    public string Email       => Account.Email;
    public UserRole Role      => Account.Role;
    public string Initials    => BuildInitials(Account.DisplayName);

    /// <summary>
    /// Blank names give US. Two or more words give the first letters of the first and last words,
    /// so alpha beta gamma gives AG. A single word gives up to its first two letters upper-cased,
    /// so x gives X.
    /// </summary>
    private static string BuildInitials(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "US";
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2
            ? $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[^1][0])}"
            : parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant();
    }
}
