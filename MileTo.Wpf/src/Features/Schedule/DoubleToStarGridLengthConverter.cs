/*
 * Maps a numeric view-model value to a star size for a WPF grid row or column, so that bound
 * numbers split the available space by ratio.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MileTo.Wpf.Features.Schedule;

public sealed class DoubleToStarGridLengthConverter : IValueConverter
{
    /// <summary>
    /// A shared instance, so callers do not need to create their own converter.
    /// </summary>
    public static readonly DoubleToStarGridLengthConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is double d)
        {
            // Zero, negative values and NaN (where the comparison is false) all get a tiny 0.001
            // star share instead of zero. For example, values 3 and 1 give 3* and 1*, a 75/25
            // split.
            return d > 0 ? new GridLength(d, GridUnitType.Star) : new GridLength(0.001, GridUnitType.Star);
        }

        if (value is int i)
        {
            return i > 0 ? new GridLength(i, GridUnitType.Star) : new GridLength(0.001, GridUnitType.Star);
        }

        return new GridLength(0.001, GridUnitType.Star);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Conversion runs one way only, so a binding must not push grid sizes back to its source.
        throw new NotSupportedException();
    }
}
