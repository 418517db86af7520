/*
 * Keeps the dark-mode state and one cached dark dictionary. Initialize must run before
 * SetDarkMode; otherwise the flag changes and the event fires while the resources stay as they
 * were.
 */
using System.Windows;

namespace MileTo.Wpf.DesignSystem;

/// <summary>
/// Administra el modo oscuro. Carga Colors.Dark.xaml como MergedDictionary
/// (la última fuente gana en WPF) y notifica el cambio mediante ThemeChanged.
/// </summary>
public static class ThemeManager
{
    private static bool _isDark;
    private static ResourceDictionary? _darkDict;

    public static bool IsDarkMode => _isDark;

    public static event EventHandler<bool>? ThemeChanged;

    public static void Initialize()
    {
        _darkDict = new ResourceDictionary
        {
            Source = new Uri("DesignSystem/Colors.Dark.xaml", UriKind.Relative)
        };
        _isDark = false;
    }

    public static void SetDarkMode(bool isDark)
    {
        // Returning early on an unchanged state keeps repeated calls from raising ThemeChanged
        // again.
        if (isDark == _isDark) return;
        _isDark = isDark;

        if (isDark)
        {
            // The Contains check keeps the dictionary from being merged twice.
            if (_darkDict != null && !Application.Current.Resources.MergedDictionaries.Contains(_darkDict))
                Application.Current.Resources.MergedDictionaries.Add(_darkDict);
        }
        else if (_darkDict != null)
        {
            Application.Current.Resources.MergedDictionaries.Remove(_darkDict);
        }

        // The sender is null because the class is static; the argument is the new dark-mode state.
        ThemeChanged?.Invoke(null, isDark);
    }

    public static void Toggle() => SetDarkMode(!_isDark);
}
