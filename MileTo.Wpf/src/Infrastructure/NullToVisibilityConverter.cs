using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Convierte un valor a <see cref="Visibility"/>. Sin parámetro, null es <see cref="Visibility.Visible"/>
/// y cualquier otro valor <see cref="Visibility.Collapsed"/> ("Inverse" invierte). Con "NonEmpty" un valor
/// con contenido es visible; con "Empty" lo es uno vacío/null.
/// </summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // A parameter that is not a string, or an unknown mode, falls through to the default null
        // check.
        var mode = parameter as string;
        if (string.Equals(mode, "NonEmpty", StringComparison.OrdinalIgnoreCase))
        {
            return IsContentEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }

        if (string.Equals(mode, "Empty", StringComparison.OrdinalIgnoreCase))
        {
            return IsContentEmpty(value) ? Visibility.Visible : Visibility.Collapsed;
        }

        // In the default mode an empty string or 0 is still not null, so it counts as present.
        // Only the "NonEmpty" and "Empty" modes treat blank text and zero as empty.
        var flag = value is null;
        if (string.Equals(mode, "Inverse", StringComparison.OrdinalIgnoreCase))
        {
            flag = !flag;
        }

        return flag ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A whitespace-only string and the numeric zero of int or long count as empty. Any other type,
    /// such as decimal or double, is never empty even when its value is 0.
    /// </summary>
    private static bool IsContentEmpty(object? value) => value switch
    {
        null => true,
        string s => string.IsNullOrWhiteSpace(s),
        int i => i == 0,
        long l => l == 0,
        _ => false,
    };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Conversión de ida únicamente.
        return DependencyProperty.UnsetValue;
    }
}
