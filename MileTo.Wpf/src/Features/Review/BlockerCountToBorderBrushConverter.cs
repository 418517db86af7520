/*
 * Chooses a light red or light green border brush from a bound count, for one-way WPF bindings;
 * converting back throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace MileTo.Wpf.Features.Review;

public sealed class BlockerCountToBorderBrushConverter : IValueConverter
{
    private static readonly SolidColorBrush BorderRed = new(Color.FromRgb(254, 202, 202));
    private static readonly SolidColorBrush BorderGreen = new(Color.FromRgb(167, 243, 208));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A boxed int above zero gives red, while zero, a negative number, null or any non-int
        // value such as a string gives green.
        return (value is int n && n > 0) ? BorderRed : BorderGreen;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
