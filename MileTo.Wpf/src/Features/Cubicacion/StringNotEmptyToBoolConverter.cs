/*
 * Converts bound text to true when it has a non-blank character; non-string values give false, and
 * converting back leaves the source unchanged.
 */
using System.Globalization;
using System.Windows.Data;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>True when the bound text has any non-blank character.</summary>
public sealed class StringNotEmptyToBoolConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => !string.IsNullOrWhiteSpace(value as string);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
