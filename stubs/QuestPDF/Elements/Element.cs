// Stand-in replacement for QuestPDF (not served by the registry): lays content out onto PDF pages through PDFsharp.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>
/// A node of the layout tree. Each node measures its height for a given width, names the width it
/// would take if free to shrink, draws itself into a box, and splits into the part that fits into a
/// given height and the rest that moves to the next page.
/// </summary>
internal abstract class Element
{
    internal const float Epsilon = 0.01f;

    /// <summary>Height the element needs when laid out at <paramref name="width"/>.</summary>
    public abstract float Measure(float width);

    /// <summary>Width the element would take, at most <paramref name="maxWidth"/>; <paramref name="maxHeight"/> is a height fixed by a parent, or infinity.</summary>
    public virtual float PreferredWidth(float maxWidth, float maxHeight) => maxWidth;

    public abstract void Draw(float x, float y, float width, float height);

    /// <summary>
    /// Head: what fits into <paramref name="height"/> (null when nothing does). Tail: what is left for
    /// the next page (null when everything fits).
    /// </summary>
    public virtual (Element? Head, Element? Tail) Split(float width, float height)
        => Measure(width) <= height + Epsilon || LayoutContext.Force ? (this, null) : (null, this);
}

/// <summary>State shared by the elements while one document is laid out and drawn.</summary>
internal static class LayoutContext
{
    [ThreadStatic] public static XGraphics? Graphics;
    [ThreadStatic] public static TextStyle? PageStyle;
    [ThreadStatic] public static int PageNumber;
    [ThreadStatic] public static int TotalPages;

    /// <summary>Set when nothing fits on an empty page: elements that normally move whole then split or overflow.</summary>
    [ThreadStatic] public static bool Force;

    public static XGraphics Gfx => Graphics ?? throw new InvalidOperationException("No page is being laid out.");

    private static readonly Dictionary<(string, float, bool, bool), XFont> Fonts = new();

    public static XFont Font(string? family, float size, bool bold, bool italic)
    {
        var key = (family ?? "DejaVu Sans", size, bold, italic);
        lock (Fonts)
        {
            if (!Fonts.TryGetValue(key, out var font))
            {
                var style = bold && italic ? XFontStyleEx.BoldItalic : bold ? XFontStyleEx.Bold : italic ? XFontStyleEx.Italic : XFontStyleEx.Regular;
                font = new XFont(key.Item1, size, style);
                Fonts[key] = font;
            }
            return font;
        }
    }

    public static void Fill(Color color, float x, float y, float width, float height)
    {
        if (width <= 0 || height <= 0) return;
        Gfx.DrawRectangle(new XSolidBrush(color.ToXColor()), x, y, width, height);
    }
}
