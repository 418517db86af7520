using System.Windows.Input;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Resolves whether a preview key down matches user shortcuts without instantiating a new
/// <see cref="UserPreferencesStore"/> on every key press.
/// </summary>
public static class ShellShortcutRouting
{
    private static UserPreferences? cachedPrefs;

    /// <summary>
    /// Call this method when the user preferences change (e.g. after
    /// an application update or settings save) so that the shortcut cache
    /// is refreshed on the next key press.
    /// </summary>
    public static void InvalidateCache()
    {
        cachedPrefs = null;
    }

    private static UserPreferences GetPreferences()
    {
        // Loaded once and reused until InvalidateCache; if no host or store is available, defaults
        // are cached and kept until invalidated.
        return cachedPrefs ??= WpfAppHost.Current?.UserPreferencesStore?.Load()
            ?? new UserPreferences();
    }

    /// <summary>
    /// Returns true on the first action whose effective gesture matches; unparsable gestures are
    /// skipped, and no ids means no match.
    /// </summary>
    public static bool Matches(KeyEventArgs e, params string[] actionIds)
    {
        if (actionIds.Length == 0)
        {
            return false;
        }

        var prefs = GetPreferences();
        foreach (var actionId in actionIds)
        {
            var gesture = KeyboardShortcutPreferences.GetEffective(actionId, prefs);
            if (!KeyboardShortcutGesture.TryParse(gesture, out var parsed) || parsed is null)
            {
                continue;
            }

            if (parsed.Matches(e))
            {
                return true;
            }
        }

        return false;
    }
}
