/*
 * Maps a boolean binding value to Visible or Collapsed, where a case-insensitive "Inverse"
 * parameter flips the result, and maps Visible back to true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Convierte un <see cref="bool"/> a <see cref="Visibility"/>. Con parámetro "Inverse" invierte
/// (true -> Collapsed).
/// </summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
    {
        // Any value that is not a bool, including null, counts as false, so it gives Collapsed, or
        // Visible under "Inverse".
        var flag = value is bool b && b;
        if (parameter is string s && s.Equals("Inverse", StringComparison.OrdinalIgnoreCase))
        {
            flag = !flag;
        }

        return flag ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        => value is Visibility v && v == Visibility.Visible;
}
