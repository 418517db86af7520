/*
 * Turns one audit row into read-only display strings for a list entry, then derives initials and
 * an action category from them on every read. The category comes from case-insensitive keyword
 * matches on Action: opening keywords are checked first, then saving keywords, and anything else
 * counts as an adjustment.
 */
namespace MileTo.Wpf.Features.Project;

public sealed class ProjectAuditEntryVm
{
    public ProjectAuditEntryVm(ProjectAuditEntryRow row)
    {
        // An unset timestamp (the default value) shows as an empty label instead of a formatted
        // placeholder date.
        OccurredAtLabel = row.OccurredAt == default
            ? ""
            : row.OccurredAt.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        UserDisplayName = string.IsNullOrWhiteSpace(row.UserDisplayName) ? row.UserEmail : row.UserDisplayName;
        MachineName = row.MachineName;
        Action = row.Action;
        // When Detail is blank, the blank parts are dropped before joining: Entity "Partida",
        // Field "Precio" and an empty NewValue give "Partida · Precio".
        Detail = string.IsNullOrWhiteSpace(row.Detail)
            ? string.Join(" · ", new[] { row.Entity, row.Field, row.NewValue }.Where(s => !string.IsNullOrWhiteSpace(s)))
            : row.Detail;
    }

    public string OccurredAtLabel { get; }
    public string UserDisplayName { get; }
    public string MachineName { get; }
    public string Action { get; }
    public string Detail { get; }

    public string UserInitials
    {
        get
        {
            var name = UserDisplayName?.Trim();
            if (string.IsNullOrWhiteSpace(name)) return "?";
            var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // One word yields its first two letters ("ana" gives "AN"); more words use the first
            // letters of the first two.
            if (parts.Length == 1) return parts[0].Length >= 2 ? parts[0][..2].ToUpperInvariant() : parts[0].ToUpperInvariant();
            return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}";
        }
    }

    public bool IsApertura =>
        Action.Contains("Abrir", StringComparison.OrdinalIgnoreCase) ||
        Action.Contains("Apertura", StringComparison.OrdinalIgnoreCase) ||
        Action.Contains("Open", StringComparison.OrdinalIgnoreCase);

    public bool IsGuardado =>
        Action.Contains("Guardar", StringComparison.OrdinalIgnoreCase) ||
        Action.Contains("Guardado", StringComparison.OrdinalIgnoreCase) ||
        Action.Contains("Save", StringComparison.OrdinalIgnoreCase);

    public bool IsAjuste => !IsApertura && !IsGuardado;

    public string ActionCategory => IsApertura ? "Apertura" : IsGuardado ? "Guardado" : "Ajuste";
}
