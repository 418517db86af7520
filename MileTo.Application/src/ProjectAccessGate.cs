/*
 * Tracks two independent read-only sources for a project, a lock and the user's role, each with
 * its own message. The project is read-only when either one is set. EnsureWritable throws
 * InvalidOperationException before a write while that holds.
 */
using System;

namespace MileTo;

internal sealed class ProjectAccessGate
{
    private bool lockReadOnly;
    private bool roleReadOnly;
    private string lockReadOnlyReason = "";
    private string roleReadOnlyReason = "";

    public bool IsReadOnly => lockReadOnly || roleReadOnly;

    public string ReadOnlyReason
    {
        get
        {
            // With both sources active, the role message comes first, followed by the lock message
            // and a space between them.
            if (lockReadOnly && roleReadOnly) return $"{roleReadOnlyReason} {lockReadOnlyReason}".Trim();
            if (roleReadOnly) return roleReadOnlyReason;
            if (lockReadOnly) return lockReadOnlyReason;
            return "";
        }
    }

    public void SetLockReadOnly(bool isReadOnly, string? reason = null)
    {
        lockReadOnly = isReadOnly;
        // Turning the flag off also clears the message. A blank or null reason falls back to a
        // default text, so the message is never empty while the flag is set.
        lockReadOnlyReason = isReadOnly
            ? string.IsNullOrWhiteSpace(reason) ? "Proyecto abierto en modo solo lectura." : reason.Trim()
            : "";
    }

    public void SetRoleReadOnly(bool isReadOnly, string? reason = null)
    {
        roleReadOnly = isReadOnly;
        roleReadOnlyReason = isReadOnly
            ? string.IsNullOrWhiteSpace(reason) ? "Tu rol no permite editar." : reason.Trim()
            : "";
    }

    public void EnsureWritable(string? operation)
    {
        if (!IsReadOnly) return;
        // The operation text goes into the message after "No se puede"; if it is blank, only the
        // generic read-only sentence is used.
        throw new InvalidOperationException(
            string.IsNullOrWhiteSpace(operation)
                ? "El proyecto está en modo solo lectura."
                : $"El proyecto está en modo solo lectura. No se puede {operation}.");
    }
}
