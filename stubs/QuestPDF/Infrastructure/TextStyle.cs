// Stand-in replacement for QuestPDF (not served by the registry): lays content out onto PDF pages through PDFsharp.
namespace QuestPDF.Infrastructure;

/// <summary>
/// A partial text style: each value left unset is taken from the enclosing style (span, then the text
/// block's default, then the page's default). Instances are immutable; the fluent methods return copies.
/// </summary>
public sealed class TextStyle
{
    internal float? Size { get; set; }
    internal Color? Color { get; set; }
    internal string? Family { get; set; }
    internal bool? Bold { get; set; }
    internal bool? Italic { get; set; }
    internal float? LineHeight { get; set; }
    internal float? LetterSpacing { get; set; }

    internal static readonly TextStyle Empty = new();

    internal TextStyle Copy() => (TextStyle)MemberwiseClone();

    /// <summary>Values of <paramref name="over"/> win; the rest come from this style.</summary>
    internal TextStyle Merge(TextStyle? over) => over is null ? this : new TextStyle
    {
        Size = over.Size ?? Size,
        Color = over.Color ?? Color,
        Family = over.Family ?? Family,
        Bold = over.Bold ?? Bold,
        Italic = over.Italic ?? Italic,
        LineHeight = over.LineHeight ?? LineHeight,
        LetterSpacing = over.LetterSpacing ?? LetterSpacing
    };
}
