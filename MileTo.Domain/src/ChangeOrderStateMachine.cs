/*
 * Decides which status changes a change order may make and which statuses freeze it, using the
 * Spanish status strings that ChangeOrderRow stores.
 */
namespace MileTo;

public static class ChangeOrderStateMachine
{
    /// <summary>
    /// Matches the exact pair case-sensitively, so "borrador" or a same-status pair returns false.
    /// Example: ("Solicitado", "Ejecutado") is true and ("Aprobado", "Borrador") is false.
    /// "Rechazado" leads only back to "Borrador", and "Ejecutado" has no exit.
    /// </summary>
    public static bool IsTransitionAllowed(string from, string to) =>
        (from, to) switch
        {
            ("Borrador", "Solicitado") => true,
            ("Borrador", "En revisión") => true,
            ("Borrador", "En Aprobación") => true,
            ("Solicitado", "En Aprobación") => true,
            ("Solicitado", "En revisión") => true,
            ("Solicitado", "Aprobado") => true,
            ("Solicitado", "Ejecutado") => true,
            ("Solicitado", "Rechazado") => true,
            ("En revisión", "Aprobado") => true,
            ("En revisión", "Ejecutado") => true,
            ("En revisión", "Rechazado") => true,
            ("En Aprobación", "Aprobado") => true,
            ("En Aprobación", "Ejecutado") => true,
            ("En Aprobación", "Rechazado") => true,
            ("Aprobado", "Ejecutado") => true,
            ("Rechazado", "Borrador") => true,
            _ => false
        };

    /// <summary>
    /// Unlike IsTransitionAllowed, this ignores case, so "aprobado" counts as locked; null or any
    /// other status does not.
    /// </summary>
    public static bool IsLocked(string estado) =>
        string.Equals(estado, "Aprobado", StringComparison.OrdinalIgnoreCase)
        || string.Equals(estado, "Ejecutado", StringComparison.OrdinalIgnoreCase);
}
