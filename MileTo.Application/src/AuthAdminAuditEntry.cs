using System;

namespace MileTo;

/// <summary>
/// Entree d'audit d'administration des utilisateurs. Ne porte aucun
/// secret : l'audit trace l'email cible et l'action, jamais le mot de passe en clair, son hash ni son sel.
/// <see cref="Details"/> reste un texte libre.
/// </summary>
public sealed record AuthAdminAuditEntry(
    Guid Id,
    DateTime OccurredAt,
    string ActorEmail,
    string Action,
    string TargetEmail,
    string Details);
