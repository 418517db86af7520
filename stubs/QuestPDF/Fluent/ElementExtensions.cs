// Stand-in replacement for QuestPDF (not served by the registry): lays content out onto PDF pages through PDFsharp.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>
/// The fluent calls on a slot. Each wrapper (padding, background, alignment, …) fills the slot and
/// returns itself as the slot for the next call; content calls (text, image, column, …) end the chain.
/// </summary>
public static class ElementExtensions
{
    private static T Put<T>(IContainer container, T element) where T : Element
    {
        ((Container)container).Child = element;
        return element;
    }

    private static IContainer Pad(IContainer container, float left, float top, float right, float bottom)
        => Put(container, new Padding { Left = left, Top = top, Right = right, Bottom = bottom });

    public static IContainer Padding(this IContainer container, float value) => Pad(container, value, value, value, value);

    public static IContainer PaddingHorizontal(this IContainer container, float value) => Pad(container, value, 0, value, 0);

    public static IContainer PaddingVertical(this IContainer container, float value) => Pad(container, 0, value, 0, value);

    public static IContainer PaddingTop(this IContainer container, float value) => Pad(container, 0, value, 0, 0);

    public static IContainer PaddingBottom(this IContainer container, float value) => Pad(container, 0, 0, 0, value);

    public static IContainer PaddingLeft(this IContainer container, float value) => Pad(container, value, 0, 0, 0);

    public static IContainer PaddingRight(this IContainer container, float value) => Pad(container, 0, 0, value, 0);

    public static IContainer Background(this IContainer container, Color color) => Put(container, new Background { Color = color });

    private static IContainer Edges(IContainer container, float left, float top, float right, float bottom)
        => Put(container, new Border { Left = left, Top = top, Right = right, Bottom = bottom });

    public static IContainer Border(this IContainer container, float value, Unit unit = Unit.Point)
    {
        var width = value.ToPoints(unit);
        return Edges(container, width, width, width, width);
    }

    public static IContainer BorderTop(this IContainer container, float value) => Edges(container, 0, value, 0, 0);

    public static IContainer BorderBottom(this IContainer container, float value) => Edges(container, 0, 0, 0, value);

    public static IContainer BorderLeft(this IContainer container, float value) => Edges(container, value, 0, 0, 0);

    public static IContainer BorderRight(this IContainer container, float value) => Edges(container, 0, 0, value, 0);

    /// <summary>Colours the border set just before it in the chain.</summary>
    public static IContainer BorderColor(this IContainer container, Color color)
    {
        if (container is Border border)
        {
            border.Color = color;
            return border;
        }
        return Put(container, new Border { Color = color });
    }

    /// <summary>Chained alignments (AlignCenter().AlignMiddle()) merge into one.</summary>
    private static IContainer Align(IContainer container, Horizontal horizontal, Vertical vertical)
    {
        var alignment = container as Alignment ?? Put(container, new Alignment());
        if (horizontal != Horizontal.None) alignment.Horizontal = horizontal;
        if (vertical != Vertical.None) alignment.Vertical = vertical;
        return alignment;
    }

    public static IContainer AlignLeft(this IContainer container) => Align(container, Horizontal.Left, Vertical.None);

    public static IContainer AlignCenter(this IContainer container) => Align(container, Horizontal.Center, Vertical.None);

    public static IContainer AlignRight(this IContainer container) => Align(container, Horizontal.Right, Vertical.None);

    public static IContainer AlignMiddle(this IContainer container) => Align(container, Horizontal.None, Vertical.Middle);

    public static IContainer AlignBottom(this IContainer container) => Align(container, Horizontal.None, Vertical.Bottom);

    public static IContainer Width(this IContainer container, float value) => Put(container, new Constrained { Width = value });

    public static IContainer Height(this IContainer container, float value) => Put(container, new Constrained { Height = value });

    public static IContainer MinHeight(this IContainer container, float value) => Put(container, new Constrained { MinHeight = value });

    /// <summary>Keeps the content on one page, moving it whole to the next page when it does not fit.</summary>
    public static IContainer ShowEntire(this IContainer container) => Put(container, new ShowEntire());

    /// <summary>Turns the content by <paramref name="angle"/> degrees, clockwise, about its centre.</summary>
    public static IContainer Rotate(this IContainer container, float angle) => Put(container, new Rotation { Angle = angle });

    /// <summary>How many table columns the cell covers.</summary>
    public static IContainer ColumnSpan(this IContainer container, uint value)
    {
        // QuestPDF allows ColumnSpan only on a table cell, and checks this at compile time. This
        // stub accepts any slot and throws at run time when the slot is not a cell.
        if (container is not TableCell cell)
            throw new InvalidOperationException("ColumnSpan applies to a table cell only.");
        cell.ColumnSpan = (int)value;
        return cell;
    }

    /// <summary>Hands the slot to <paramref name="handler"/>, which fills it.</summary>
    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        Put(container, descriptor.Column);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        Put(container, descriptor.Row);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        handler(descriptor);
        Put(container, descriptor.Table);
    }

    public static TextBlockDescriptor Text(this IContainer container, string? text)
    {
        var block = Put(container, new TextBlock());
        var span = new TextSpan { Text = text ?? "" };
        block.Spans.Add(span);
        return new TextBlockDescriptor(block, span);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> content)
    {
        var descriptor = new TextDescriptor();
        content(descriptor);
        Put(container, descriptor.Block);
    }

    public static ImageDescriptor Image(this IContainer container, byte[] imageData) => new(Put(container, new Image(imageData)));

    public static LineDescriptor LineHorizontal(this IContainer container, float thickness) => new(Put(container, new Line { Thickness = thickness }));

    /// <summary>Ends the page here; what follows starts on the next page.</summary>
    public static void PageBreak(this IContainer container) => Put(container, new PageBreak());
}
