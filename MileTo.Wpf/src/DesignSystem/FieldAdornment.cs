/*
 * Defines attached string properties that carry prefix and suffix text for input fields. A value
 * set on a container flows down to the descendants unless they set their own, and any change
 * invalidates rendering.
 */
using System.Windows;

namespace MileTo.Wpf.DesignSystem;

/// <summary>
/// Adjuntos de WPF para añadir PREFIJO o SUFIJO a campos.
/// </summary>
public static class FieldAdornment
{
    /// <summary>
    /// The null default means no prefix; a template that reads this value has nothing to draw.
    /// </summary>
    public static readonly DependencyProperty PrefixProperty =
        DependencyProperty.RegisterAttached(
            "Prefix",
            typeof(string),
            typeof(FieldAdornment),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty SuffixProperty =
        DependencyProperty.RegisterAttached(
            "Suffix",
            typeof(string),
            typeof(FieldAdornment),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// XAML recognizes attached properties through these static Get/Set pairs.
    /// </summary>
    public static void SetPrefix(UIElement element, string? value) =>
        element.SetValue(PrefixProperty, value);

    public static string? GetPrefix(UIElement element) =>
        (string?)element.GetValue(PrefixProperty);

    public static void SetSuffix(UIElement element, string? value) =>
        element.SetValue(SuffixProperty, value);

    public static string? GetSuffix(UIElement element) =>
        (string?)element.GetValue(SuffixProperty);
}
