// Stand-in replacement for QuestPDF (not served by the registry): lays content out onto PDF pages through PDFsharp.
namespace QuestPDF.Helpers;

/// <summary>A page size in points (1/72 inch).</summary>
public sealed class PageSize
{
    internal float Width { get; }
    internal float Height { get; }

    internal PageSize(float width, float height)
    {
        Width = width;
        Height = height;
    }

    /// <summary>The same sheet turned sideways: the longer side becomes the width.</summary>
    public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
}

/// <summary>Standard sheet sizes, portrait.</summary>
public static class PageSizes
{
    /// <summary>210 × 297 mm.</summary>
    public static readonly PageSize A4 = new(595.28f, 841.89f);

    /// <summary>8.5 × 11 in.</summary>
    public static readonly PageSize Letter = new(612f, 792f);
}
