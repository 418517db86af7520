// Stand-in replacement for QuestPDF (not served by the registry): lays content out onto PDF pages through PDFsharp.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>
/// One page section: its size, margins, colour and default text style, and the slots drawn on each of
/// its pages (background and foreground over the whole sheet; header, content and footer within the
/// margins). The content flows over as many pages
/// as it needs; header and footer repeat on each.
/// </summary>
public sealed class PageDescriptor
{
    internal float Width = PageSizes.A4.Width, Height = PageSizes.A4.Height;
    private float left, top, right, bottom;
    private Color? pageColor;
    internal TextStyle Style = TextStyle.Empty;
    internal readonly Container BackgroundSlot = new(), HeaderSlot = new(), ContentSlot = new(), FooterSlot = new(), ForegroundSlot = new();

    public void Size(PageSize size)
    {
        Width = size.Width;
        Height = size.Height;
    }

    public void Margin(float value, Unit unit = Unit.Point)
    {
        MarginHorizontal(value, unit);
        MarginVertical(value, unit);
    }

    public void MarginHorizontal(float value, Unit unit = Unit.Point) => left = right = value.ToPoints(unit);

    public void MarginVertical(float value, Unit unit = Unit.Point) => top = bottom = value.ToPoints(unit);

    public void MarginTop(float value, Unit unit = Unit.Point) => top = value.ToPoints(unit);

    public void MarginBottom(float value, Unit unit = Unit.Point) => bottom = value.ToPoints(unit);

    public void PageColor(Color color) => pageColor = color;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(TextStyle.Empty);

    public IContainer Background() => BackgroundSlot;

    public IContainer Header() => HeaderSlot;

    public IContainer Content() => ContentSlot;

    public IContainer Footer() => FooterSlot;

    public IContainer Foreground() => ForegroundSlot;

    internal float ContentWidth => Math.Max(0, Width - left - right);

    /// <summary>Room left for the content between header and footer.</summary>
    internal float ContentHeight(float width)
    {
        LayoutContext.PageStyle = Style;
        return Math.Max(0, Height - top - bottom - HeaderSlot.Measure(width) - FooterSlot.Measure(width));
    }

    internal void Draw(Element content)
    {
        LayoutContext.PageStyle = Style;
        if (pageColor is { } color) LayoutContext.Fill(color, 0, 0, Width, Height);
        float x = left, y = top, width = ContentWidth, height = Math.Max(0, Height - top - bottom);
        BackgroundSlot.Draw(0, 0, Width, Height);
        var header = HeaderSlot.Measure(width);
        var footer = FooterSlot.Measure(width);
        HeaderSlot.Draw(x, y, width, header);
        content.Draw(x, y + header, width, Math.Max(0, height - header - footer));
        FooterSlot.Draw(x, y + height - footer, width, footer);
        ForegroundSlot.Draw(0, 0, Width, Height);
    }
}
