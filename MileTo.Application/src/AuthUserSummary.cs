using System;

namespace MileTo;

/// <summary>
/// Resume en lecture seule d'un utilisateur, destine a l'interface d'administration. Ne
/// porte aucun secret : ni le mot de passe en clair, ni le hash ni le sel ne sont jamais exposes, par
/// choix de securite. <see cref="LastLoginAt"/>, <see cref="LockedUntil"/> et <see cref="FailedAttempts"/> aident
/// l'admin a diagnostiquer ou deverrouiller un compte bloque.
/// </summary>
public sealed record AuthUserSummary(
    Guid Id,
    string Email,
    string DisplayName,
    UserRole Role,
    bool IsActive,
    DateTime CreatedAt,
    DateTime? LastLoginAt,
    int FailedAttempts,
    DateTime? LockedUntil);
