// Stand-in replacement for QuestPDF (not served by the registry): lays content out onto PDF pages through PDFsharp.
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>Style setters for a run of text; each returns the same descriptor so calls chain.</summary>
public static class TextSpanDescriptorExtensions
{
    private static T Styled<T>(T descriptor, Func<TextStyle, TextStyle> change) where T : TextSpanDescriptor
    {
        descriptor.Span.Style = change(descriptor.Span.Style);
        return descriptor;
    }

    public static T FontSize<T>(this T descriptor, float value) where T : TextSpanDescriptor => Styled(descriptor, s => s.FontSize(value));

    public static T FontColor<T>(this T descriptor, Color color) where T : TextSpanDescriptor => Styled(descriptor, s => s.FontColor(color));

    public static T FontFamily<T>(this T descriptor, string family) where T : TextSpanDescriptor => Styled(descriptor, s => s.FontFamily(family));

    public static T Bold<T>(this T descriptor) where T : TextSpanDescriptor => Styled(descriptor, s => s.Bold());

    /// <summary>Drawn bold: the DejaVu family used has no semibold face.</summary>
    public static T SemiBold<T>(this T descriptor) where T : TextSpanDescriptor => Styled(descriptor, s => s.Bold());

    public static T Italic<T>(this T descriptor, bool value = true) where T : TextSpanDescriptor => Styled(descriptor, s => s.Italic(value));

    /// <summary>Line height as a multiple of the font size.</summary>
    public static T LineHeight<T>(this T descriptor, float factor) where T : TextSpanDescriptor => Styled(descriptor, s => s.LineHeight(factor));

    /// <summary>Extra room after each letter, as a fraction of the font size.</summary>
    public static T LetterSpacing<T>(this T descriptor, float factor) where T : TextSpanDescriptor => Styled(descriptor, s => s.LetterSpacing(factor));
}

/// <summary>Builders of default text styles; each returns a changed copy.</summary>
public static class TextStyleExtensions
{
    private static TextStyle With(TextStyle style, Action<TextStyle> change)
    {
        var copy = style.Copy();
        change(copy);
        return copy;
    }

    public static TextStyle FontSize(this TextStyle style, float value) => With(style, s => s.Size = value);

    public static TextStyle FontColor(this TextStyle style, Color color) => With(style, s => s.Color = color);

    public static TextStyle FontFamily(this TextStyle style, string family) => With(style, s => s.Family = family);

    internal static TextStyle Bold(this TextStyle style) => With(style, s => s.Bold = true);

    internal static TextStyle Italic(this TextStyle style, bool value) => With(style, s => s.Italic = value);

    internal static TextStyle LineHeight(this TextStyle style, float factor) => With(style, s => s.LineHeight = factor);

    internal static TextStyle LetterSpacing(this TextStyle style, float factor) => With(style, s => s.LetterSpacing = factor);
}
