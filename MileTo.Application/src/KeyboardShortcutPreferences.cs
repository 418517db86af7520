/*
 * Resolves and maintains per-action keyboard shortcut overrides kept in the preferences'
 * KeyboardShortcuts dictionary. Sanitize rebuilds that dictionary with only known, parseable,
 * trimmed entries and then drops two legacy gestures. SetOverride writes or removes one entry, and
 * GetEffective reads it back with a fallback to catalog defaults.
 */
namespace MileTo;

/// <summary>
/// Resolves user overrides for keyboard shortcuts against the seed catalogs.
/// User-defined shortcuts take precedence if they parse; otherwise the catalog default wins.
/// </summary>
public static class KeyboardShortcutPreferences
{
    public static string GetEffective(string actionId, UserPreferences prefs)
    {
        // No IsKnown check here, so a parseable override for any id is returned, trimmed.
        if (prefs.KeyboardShortcuts.TryGetValue(actionId, out var custom)
            && !string.IsNullOrWhiteSpace(custom)
            && KeyboardShortcutGesture.TryParse(custom, out _))
            return custom.Trim();

        // Catalogs are tried in order: registry, then cubicación, then shell. The first non-null
        // default wins, and an id found in none yields an empty string.
        return KeyboardShortcutCatalogRegistry.Find(actionId)?.DefaultGesture
            ?? CubicacionShortcutCatalog.Find(actionId)?.DefaultGesture
            ?? ShellShortcutCatalog.Find(actionId)?.DefaultGesture
            ?? "";
    }

    public static void Sanitize(UserPreferences prefs)
    {
        prefs.KeyboardShortcuts ??= new Dictionary<string, string>(StringComparer.Ordinal);
        // Built fresh with ordinal keys, so ids differing only in case stay distinct and whatever
        // comparer the loaded dictionary had is replaced.
        var clean = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in prefs.KeyboardShortcuts)
        {
            if (!KeyboardShortcutCatalogRegistry.IsKnown(key)) continue;
            if (string.IsNullOrWhiteSpace(value)) continue;
            if (!KeyboardShortcutGesture.TryParse(value, out _)) continue;
            clean[key] = value.Trim();
        }

        prefs.KeyboardShortcuts = clean;
        // Runs on the cleaned dictionary. For example, a stored sectorMatrix of "ctrl+a" matches
        // case-insensitively and is removed, so GetEffective falls back to the catalog default.
        MigrateLegacyConflictingGestures(prefs);
    }

    private static void MigrateLegacyConflictingGestures(UserPreferences prefs)
    {
        if (prefs.KeyboardShortcuts.TryGetValue("cubicacion.sectorMatrix", out var sector)
            && string.Equals(sector, "Ctrl+A", StringComparison.OrdinalIgnoreCase))
        {
            prefs.KeyboardShortcuts.Remove("cubicacion.sectorMatrix");
        }

        if (prefs.KeyboardShortcuts.TryGetValue("cubicacion.resourceDetail", out var detail)
            && string.Equals(detail, "Ctrl+D", StringComparison.OrdinalIgnoreCase))
        {
            prefs.KeyboardShortcuts.Remove("cubicacion.resourceDetail");
        }
    }

    public static void SetOverride(UserPreferences prefs, string actionId, string? gestureText)
    {
        prefs.KeyboardShortcuts ??= new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(gestureText))
        {
            prefs.KeyboardShortcuts.Remove(actionId);
            return;
        }

        // Invalid text throws instead of being ignored. Null or whitespace input was already
        // treated as a request to clear the override.
        if (!KeyboardShortcutGesture.TryParse(gestureText, out _))
            throw new ArgumentException($"Atajo no válido: {gestureText}", nameof(gestureText));

        prefs.KeyboardShortcuts[actionId] = gestureText.Trim();
    }
}
