/*
 * Provides WPF value converters and an empty code-behind for the material control view. The view's
 * constructor only loads its markup. Every converter is one-way, because ConvertBack throws. One
 * converter maps a numeric percentage to a progress brush. Three converters match the same status
 * keywords in the same order, so background, border and text colors for a badge always agree. The
 * category converter returns an emoji string. Each brush is a static field, so every call returns
 * the same shared instance rather than allocating a new brush.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using MileTo.Wpf.Features.MaterialControl;

namespace MileTo.Wpf.Features.MaterialControl;

public partial class MaterialControlView : System.Windows.Controls.UserControl
{
    public MaterialControlView()
    {
        InitializeComponent();
    }
}

public sealed class PercentToProgressBrushConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Progress colors by range: above 100 is amber, exactly 100 is green, between 0 and 100 is
    /// blue, and 0 or below is gray.
    /// </summary>
    private static readonly System.Windows.Media.SolidColorBrush AmberBrush
        = new(System.Windows.Media.Color.FromRgb(0xD9, 0x77, 0x06));
    private static readonly System.Windows.Media.SolidColorBrush GreenBrush
        = new(System.Windows.Media.Color.FromRgb(0x10, 0xB9, 0x81));
    private static readonly System.Windows.Media.SolidColorBrush BlueBrush
        = new(System.Windows.Media.Color.FromRgb(0x25, 0x63, 0xEB));
    private static readonly System.Windows.Media.SolidColorBrush GrayBrush
        = new(System.Windows.Media.Color.FromRgb(0xCB, 0xD5, 0xE1));

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any value that is not double, decimal or int, including null, stays at 0 and therefore
        // gets the gray brush.
        var pct = 0d;
        if (value is double d) pct = d;
        else if (value is decimal dec) pct = (double)dec;
        else if (value is int i) pct = i;

        // The order of the checks matters: testing "> 100" first means the ">= 100" check below
        // matches only exactly 100. For example, 150 gives amber, 100 gives green, 42.5 gives
        // blue, and 0 or -5 gives gray.
        if (pct > 100d) return AmberBrush;
        if (pct >= 100d) return GreenBrush;
        if (pct > 0d) return BlueBrush;
        return GrayBrush;
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

public sealed class StatusToBadgeBgConverter : System.Windows.Data.IValueConverter
{
    private static readonly System.Windows.Media.SolidColorBrush SoftAmber = new(System.Windows.Media.Color.FromRgb(0xFE, 0xF3, 0xC7));
    private static readonly System.Windows.Media.SolidColorBrush SoftGreen = new(System.Windows.Media.Color.FromRgb(0xEC, 0xFD, 0xF5));
    private static readonly System.Windows.Media.SolidColorBrush SoftBlue = new(System.Windows.Media.Color.FromRgb(0xEF, 0xF6, 0xFF));
    private static readonly System.Windows.Media.SolidColorBrush SoftGray = new(System.Windows.Media.Color.FromRgb(0xF1, 0xF5, 0xF9));

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null status becomes an empty string, which matches no keyword and falls through to
        // gray.
        var status = value?.ToString() ?? "";
        // Matching is a case-insensitive substring test, and the first match wins. "Completado con
        // sobreconsumo" gets amber, not green, because the amber keywords are tested first.
        if (status.Contains("Sobreconsumo", StringComparison.OrdinalIgnoreCase) || status.Contains("Sobrepedido", StringComparison.OrdinalIgnoreCase) || status.Contains("No presupuestado", StringComparison.OrdinalIgnoreCase)) return SoftAmber;
        if (status.Contains("Completado", StringComparison.OrdinalIgnoreCase)) return SoftGreen;
        if (status.Contains("En proceso", StringComparison.OrdinalIgnoreCase)) return SoftBlue;
        return SoftGray;
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

public sealed class StatusToBadgeBorderConverter : System.Windows.Data.IValueConverter
{
    private static readonly System.Windows.Media.SolidColorBrush BorderAmber = new(System.Windows.Media.Color.FromRgb(0xFC, 0xD3, 0x4D));
    private static readonly System.Windows.Media.SolidColorBrush BorderGreen = new(System.Windows.Media.Color.FromRgb(0xA7, 0xF3, 0xD0));
    private static readonly System.Windows.Media.SolidColorBrush BorderBlue = new(System.Windows.Media.Color.FromRgb(0xBF, 0xDB, 0xFE));
    private static readonly System.Windows.Media.SolidColorBrush BorderGray = new(System.Windows.Media.Color.FromRgb(0xE2, 0xE8, 0xF0));

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Uses the same keyword order as the background converter, so a badge's border always
        // pairs with its fill.
        var status = value?.ToString() ?? "";
        if (status.Contains("Sobreconsumo", StringComparison.OrdinalIgnoreCase) || status.Contains("Sobrepedido", StringComparison.OrdinalIgnoreCase) || status.Contains("No presupuestado", StringComparison.OrdinalIgnoreCase)) return BorderAmber;
        if (status.Contains("Completado", StringComparison.OrdinalIgnoreCase)) return BorderGreen;
        if (status.Contains("En proceso", StringComparison.OrdinalIgnoreCase)) return BorderBlue;
        return BorderGray;
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

public sealed class StatusToBadgeFgConverter : System.Windows.Data.IValueConverter
{
    private static readonly System.Windows.Media.SolidColorBrush TextAmber = new(System.Windows.Media.Color.FromRgb(0x78, 0x35, 0x0F));
    private static readonly System.Windows.Media.SolidColorBrush TextGreen = new(System.Windows.Media.Color.FromRgb(0x06, 0x5F, 0x46));
    private static readonly System.Windows.Media.SolidColorBrush TextBlue = new(System.Windows.Media.Color.FromRgb(0x1D, 0x4E, 0xD8));
    private static readonly System.Windows.Media.SolidColorBrush TextGray = new(System.Windows.Media.Color.FromRgb(0x47, 0x55, 0x69));

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Uses the same keyword order again, so the text brush matches the background and border
        // chosen for the same status.
        var status = value?.ToString() ?? "";
        if (status.Contains("Sobreconsumo", StringComparison.OrdinalIgnoreCase) || status.Contains("Sobrepedido", StringComparison.OrdinalIgnoreCase) || status.Contains("No presupuestado", StringComparison.OrdinalIgnoreCase)) return TextAmber;
        if (status.Contains("Completado", StringComparison.OrdinalIgnoreCase)) return TextGreen;
        if (status.Contains("En proceso", StringComparison.OrdinalIgnoreCase)) return TextBlue;
        return TextGray;
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Mapea la categoría de un material a un emoji icónico para el encabezado del grupo.
/// </summary>
public sealed class CategoryToIconConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Lowercasing with the invariant culture makes every Contains check below
        // case-insensitive. A null category becomes an empty string and gets the fallback tag
        // icon.
        var cat = (value?.ToString() ?? "").ToLowerInvariant();
        // Checks run top to bottom, and the first match wins. A category containing both "caja"
        // and "cable" gets the box icon. The substrings are partial stems, so "tub" matches any
        // word that contains it.
        if (cat.Contains("caja")) return "📦"; // 📦
        if (cat.Contains("conduc") || cat.Contains("cable") || cat.Contains("alam")) return "⚡"; // ⚡
        if (cat.Contains("canal") || cat.Contains("tub") || cat.Contains("ban")) return "🛠\uFE0F"; // 🛠️
        if (cat.Contains("artefact") || cat.Contains("enchufe") || cat.Contains("interrup")) return "🔌"; // 🔌
        if (cat.Contains("soport") || cat.Contains("abraz") || cat.Contains("caddy")) return "🧰"; // 🧰
        if (cat.Contains("malla") || cat.Contains("tierra")) return "⚡"; // ⚡
        if (cat.Contains("tabler") || cat.Contains("equip")) return "📟"; // 📟
        // The fallback icon for any category that matches none of the stems above.
        return "🏷\uFE0F"; // 🏷️
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
