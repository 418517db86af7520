// Stand-in replacement for QuestPDF (not served by the registry): lays content out onto PDF pages through PDFsharp.
using System.Globalization;
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>Styles one run of text.</summary>
public class TextSpanDescriptor
{
    internal readonly TextSpan Span;

    internal TextSpanDescriptor(TextSpan span) => Span = span;
}

/// <summary>A run showing the page number or the page count.</summary>
public sealed class TextPageNumberDescriptor : TextSpanDescriptor
{
    internal TextPageNumberDescriptor(TextSpan span) : base(span) { }
}

/// <summary>A text made of one run: styles the run and aligns the paragraph.</summary>
public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    private readonly TextBlock block;

    internal TextBlockDescriptor(TextBlock block, TextSpan span) : base(span) => this.block = block;

    private TextBlockDescriptor Aligned(TextAlign align)
    {
        block.Align = align;
        return this;
    }

    public TextBlockDescriptor AlignCenter() => Aligned(TextAlign.Center);

    public TextBlockDescriptor AlignRight() => Aligned(TextAlign.Right);

    /// <summary>Stretches every line but the last of each paragraph to the full width.</summary>
    public TextBlockDescriptor Justify() => Aligned(TextAlign.Justify);
}

/// <summary>Builds a paragraph from runs of differently styled text.</summary>
public sealed class TextDescriptor
{
    internal readonly TextBlock Block = new();

    private TSpan Add<TSpan>(TextSpan span, Func<TextSpan, TSpan> describe)
    {
        Block.Spans.Add(span);
        return describe(span);
    }

    public TextSpanDescriptor Span(string? text) => Add(new TextSpan { Text = text ?? "" }, s => new TextSpanDescriptor(s));

    public TextPageNumberDescriptor CurrentPageNumber()
        => Add(new TextSpan { Dynamic = () => LayoutContext.PageNumber.ToString(CultureInfo.InvariantCulture) }, s => new TextPageNumberDescriptor(s));

    public TextPageNumberDescriptor TotalPages()
        => Add(new TextSpan { Dynamic = () => LayoutContext.TotalPages.ToString(CultureInfo.InvariantCulture) }, s => new TextPageNumberDescriptor(s));

    /// <summary>The style every run of this paragraph starts from.</summary>
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Block.DefaultStyle = handler(TextStyle.Empty);

}
