/*
 * Decides whether a key event in the cubicación window triggers a shortcut, using
 * user-reassignable gestures read from preferences. The preferences are loaded once and cached
 * until InvalidateCache is called. Matches tests an event against the given action ids. TryHandle
 * first tries fixed Ctrl/Alt fallbacks for two actions, then walks the shortcut catalog and stops
 * at the first action the view model accepts.
 */
using System.Linq;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>Enruta atajos de la ventana de cubicación usando gestos reasignables.</summary>
public static class CubicacionShortcutRouting
{
    /// <summary>
    /// Shared by all callers; null means the preferences are not loaded yet, so the next
    /// GetPreferences call reloads them.
    /// </summary>
    private static UserPreferences cachedPrefs;

    public static void InvalidateCache() => cachedPrefs = null;

    /// <summary>
    /// Loads at most once per invalidation. When there is no host or no store, a default
    /// UserPreferences is created and cached the same way.
    /// </summary>
    private static UserPreferences GetPreferences()
        => cachedPrefs ??= WpfAppHost.Current?.UserPreferencesStore?.Load() ?? new UserPreferences();

    public static bool Matches(KeyEventArgs e, params string[] actionIds)
    {
        if (actionIds.Length == 0)
        {
            return false;
        }

        UserPreferences prefs = GetPreferences();
        foreach (string actionId in actionIds)
        {
            string gesture = KeyboardShortcutPreferences.GetEffective(actionId, prefs);
            if (KeyboardShortcutGesture.TryParse(gesture, out KeyboardShortcutGesture? parsed)
                && parsed is not null
                && parsed.Matches(e))
            {
                return true;
            }
        }

        return false;
    }

    public static bool TryHandle(KeyEventArgs e, CubicacionViewModel vm)
    {
        // Alt combinations arrive as Key.System with the real key in SystemKey, so Alt+O is seen
        // here as O.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        bool hasCtrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Control);
        bool hasShift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) || e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Shift);
        bool hasAlt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) || e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Alt);

        // These fixed fallbacks run before the configured gestures. If the view model declines the
        // action, control falls through to the catalog loop instead of returning.
        if ((key == Key.O && (hasCtrl || hasAlt))
            || (key == Key.E && hasCtrl && hasShift))
        {
            if (vm.TryExecuteShortcut("cubicacion.observacion"))
            {
                return true;
            }
        }

        if (key == Key.Q && (hasCtrl || hasAlt)
            && vm.TryExecuteShortcut("cubicacion.aplicarCantidad"))
        {
            return true;
        }

        UserPreferences prefs = GetPreferences();
        foreach (KeyboardShortcutDefinition definition in CubicacionShortcutCatalog.All)
        {
            if (KeyboardShortcutGesture.TryParse(
                    KeyboardShortcutPreferences.GetEffective(definition.Id, prefs),
                    out KeyboardShortcutGesture? gesture)
                && gesture is not null
                && gesture.Matches(e)
                && vm.TryExecuteShortcut(definition.Id))
            {
                return true;
            }
        }

        return false;
    }
}
