using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace MileTo.Wpf.Converters;

/// <summary>
/// Indica si un slot concreto (<c>parameter</c>) está contenido en la colección de slots ocupados.
/// </summary>
public sealed class SectorPickOffsetEqualsConverter : IValueConverter
{
    public static readonly SectorPickOffsetEqualsConverter Instance = new();

    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything other than an int collection and an int parameter gives false, so a null
        // binding or a string parameter such as "3" from XAML shows the slot as free.
        if (value is IReadOnlyCollection<int> used && parameter is int n)
            return used.Contains(n);
        return false;
    }

    /// <summary>
    /// One-way only: the binding cannot write a slot back into the collection.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
