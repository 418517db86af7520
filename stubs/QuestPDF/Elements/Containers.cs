// Stand-in replacement for QuestPDF (not served by the registry): lays content out onto PDF pages through PDFsharp.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>A slot holding at most one child; the base of every wrapper (padding, background, …).</summary>
internal class Container : Element, IContainer
{
    public Element? Child;

    public override float Measure(float width) => Child?.Measure(width) ?? 0;

    public override float PreferredWidth(float maxWidth, float maxHeight) => Child?.PreferredWidth(maxWidth, maxHeight) ?? 0;

    public override void Draw(float x, float y, float width, float height) => Child?.Draw(x, y, width, height);

    public override (Element? Head, Element? Tail) Split(float width, float height)
    {
        if (Child is null) return base.Split(width, height);
        var (head, tail) = SplitChild(width, height);
        if (tail is null) return head is null ? (null, this) : (ReferenceEquals(head, Child) ? this : With(head), null);
        return (head is null ? null : With(head), With(tail));
    }

    protected virtual (Element? Head, Element? Tail) SplitChild(float width, float height) => Child!.Split(width, height);

    protected Container With(Element child)
    {
        var copy = (Container)MemberwiseClone();
        copy.Child = child;
        return copy;
    }
}

internal sealed class Padding : Container
{
    public float Left, Top, Right, Bottom;

    public override float Measure(float width) => Top + Bottom + (Child?.Measure(Inner(width)) ?? 0);

    public override float PreferredWidth(float maxWidth, float maxHeight)
        => Math.Min(maxWidth, Left + Right + (Child?.PreferredWidth(Inner(maxWidth), maxHeight - Top - Bottom) ?? 0));

    public override void Draw(float x, float y, float width, float height)
        => Child?.Draw(x + Left, y + Top, Inner(width), Math.Max(0, height - Top - Bottom));

    protected override (Element? Head, Element? Tail) SplitChild(float width, float height)
        => height - Top - Bottom < -Epsilon && !LayoutContext.Force ? (null, Child) : Child!.Split(Inner(width), height - Top - Bottom);

    private float Inner(float width) => Math.Max(0, width - Left - Right);
}

internal sealed class Background : Container
{
    public Color Color;

    public override void Draw(float x, float y, float width, float height)
    {
        LayoutContext.Fill(Color, x, y, width, height);
        base.Draw(x, y, width, height);
    }
}

/// <summary>Lines along the edges of the box, drawn over the content; they take no room.</summary>
internal sealed class Border : Container
{
    public float Left, Top, Right, Bottom;
    public Color Color = "#000000";

    public override void Draw(float x, float y, float width, float height)
    {
        base.Draw(x, y, width, height);
        if (Top > 0) LayoutContext.Fill(Color, x, y, width, Top);
        if (Bottom > 0) LayoutContext.Fill(Color, x, y + height - Bottom, width, Bottom);
        if (Left > 0) LayoutContext.Fill(Color, x, y, Left, height);
        if (Right > 0) LayoutContext.Fill(Color, x + width - Right, y, Right, height);
    }
}

internal enum Horizontal { None, Left, Center, Right }

internal enum Vertical { None, Top, Middle, Bottom }

/// <summary>Shrinks the child to its own size and places it within the box.</summary>
internal sealed class Alignment : Container
{
    public Horizontal Horizontal;
    public Vertical Vertical;

    private float ChildWidth(float width, float height)
        => Child is null || Horizontal == Horizontal.None ? width : Math.Min(width, Child.PreferredWidth(width, height));

    public override float Measure(float width) => Child?.Measure(ChildWidth(width, float.PositiveInfinity)) ?? 0;

    public override void Draw(float x, float y, float width, float height)
    {
        if (Child is null) return;
        var w = ChildWidth(width, height);
        var h = Math.Min(height, Child.Measure(w));
        var dx = Horizontal switch { Horizontal.Center => (width - w) / 2, Horizontal.Right => width - w, _ => 0 };
        var dy = Vertical switch { Vertical.Middle => (height - h) / 2, Vertical.Bottom => height - h, _ => 0 };
        Child.Draw(x + dx, y + dy, w, Vertical == Vertical.None && Horizontal == Horizontal.None ? height : h);
    }

    protected override (Element? Head, Element? Tail) SplitChild(float width, float height)
        => Child!.Split(ChildWidth(width, float.PositiveInfinity), height);
}

/// <summary>Fixed width and/or height, or a minimum height.</summary>
internal sealed class Constrained : Container
{
    public float? Width, Height, MinHeight;

    private float ChildWidth(float width) => Width is { } w ? Math.Min(w, width) : width;

    public override float Measure(float width)
    {
        if (Height is { } h) return h;
        return Math.Max(MinHeight ?? 0, Child?.Measure(ChildWidth(width)) ?? 0);
    }

    public override float PreferredWidth(float maxWidth, float maxHeight)
        => Width is { } w ? Math.Min(w, maxWidth) : Child?.PreferredWidth(maxWidth, Height ?? maxHeight) ?? 0;

    public override void Draw(float x, float y, float width, float height)
        => Child?.Draw(x, y, ChildWidth(width), Height ?? height);

    public override (Element? Head, Element? Tail) Split(float width, float height)
    {
        if (Measure(width) <= height + Epsilon) return (this, null);
        if (Height is not null || Child is null || (MinHeight ?? 0) > height + Epsilon)
            return LayoutContext.Force ? (this, null) : (null, this);
        return base.Split(width, height);
    }

    protected override (Element? Head, Element? Tail) SplitChild(float width, float height) => Child!.Split(ChildWidth(width), height);
}

/// <summary>Keeps its content on one page: it moves whole to the next page rather than split.</summary>
internal sealed class ShowEntire : Container
{
    public override (Element? Head, Element? Tail) Split(float width, float height)
        => Measure(width) <= height + Epsilon ? (this, null) : LayoutContext.Force ? base.Split(width, height) : (null, this);
}

/// <summary>Turns its content by an angle in degrees (clockwise) about the centre of the box.</summary>
internal sealed class Rotation : Container
{
    public float Angle;

    public override void Draw(float x, float y, float width, float height)
    {
        if (Child is null) return;
        var gfx = LayoutContext.Gfx;
        var state = gfx.Save();
        gfx.RotateAtTransform(Angle, new XPoint(x + width / 2, y + height / 2));
        Child.Draw(x, y, width, height);
        gfx.Restore(state);
    }
}

/// <summary>Ends the page: what follows it starts on the next page.</summary>
internal sealed class PageBreak : Element
{
    public override float Measure(float width) => 0;

    public override float PreferredWidth(float maxWidth, float maxHeight) => 0;

    public override void Draw(float x, float y, float width, float height) { }

    public override (Element? Head, Element? Tail) Split(float width, float height) => (new Container(), new Container());
}

/// <summary>
/// Only a horizontal bar is drawn here, Thickness high across the full width of the box; QuestPDF
/// also offers vertical lines, which this stub does not.
/// </summary>
internal sealed class Line : Element
{
    public float Thickness;
    public Color Color = "#000000";

    public override float Measure(float width) => Thickness;

    public override void Draw(float x, float y, float width, float height) => LayoutContext.Fill(Color, x, y, width, Thickness);
}

internal enum ImageScaling { FitWidth, FitHeight, FitArea }

internal sealed class Image : Element
{
    private readonly XImage image;
    private readonly float aspect;
    public ImageScaling Scaling = ImageScaling.FitWidth;

    public Image(byte[] bytes)
    {
        image = XImage.FromStream(new MemoryStream(bytes, false));
        aspect = image.PixelHeight == 0 ? 1 : (float)image.PixelWidth / image.PixelHeight;
    }

    public override float Measure(float width) => width / aspect;

    public override float PreferredWidth(float maxWidth, float maxHeight)
        => Scaling == ImageScaling.FitWidth || float.IsInfinity(maxHeight) ? maxWidth : Math.Min(maxWidth, maxHeight * aspect);

    public override void Draw(float x, float y, float width, float height)
    {
        float w = width, h = width / aspect;
        if (Scaling != ImageScaling.FitWidth && h > height)
        {
            h = height;
            w = height * aspect;
        }
        if (w > 0 && h > 0) LayoutContext.Gfx.DrawImage(image, x, y, w, h);
    }
}
