// Stand-in replacement for QuestPDF (not served by the registry): lays content out onto PDF pages through PDFsharp.
namespace QuestPDF.Elements;

internal enum RowItemKind { Constant, Relative, Auto }

/// <summary>
/// Items side by side: constant ones take their width, auto ones their content's width, relative ones
/// share what is left by weight. Every item gets the row's full height. Across pages each item splits
/// on its own.
/// </summary>
internal sealed class Row : Element
{
    public readonly List<(RowItemKind Kind, float Size, Element Content)> Items = new();
    public float Spacing;

    private float[] Widths(float width)
    {
        var widths = new float[Items.Count];
        var free = width - Spacing * Math.Max(0, Items.Count - 1);
        for (var i = 0; i < Items.Count; i++)
            if (Items[i].Kind == RowItemKind.Constant) { widths[i] = Items[i].Size; free -= widths[i]; }
        for (var i = 0; i < Items.Count; i++)
            if (Items[i].Kind == RowItemKind.Auto)
            {
                widths[i] = Items[i].Content.PreferredWidth(Math.Max(0, free), float.PositiveInfinity);
                free -= widths[i];
            }
        var weights = Items.Where(i => i.Kind == RowItemKind.Relative).Sum(i => i.Size);
        for (var i = 0; i < Items.Count; i++)
            if (Items[i].Kind == RowItemKind.Relative)
                widths[i] = weights > 0 ? Math.Max(0, free) * Items[i].Size / weights : 0;
        return widths;
    }

    public override float Measure(float width)
    {
        var widths = Widths(width);
        float height = 0;
        for (var i = 0; i < Items.Count; i++)
            height = Math.Max(height, Items[i].Content.Measure(widths[i]));
        return height;
    }

    public override float PreferredWidth(float maxWidth, float maxHeight)
    {
        if (Items.Any(i => i.Kind == RowItemKind.Relative)) return maxWidth;
        return Math.Min(maxWidth, Widths(maxWidth).Sum() + Spacing * Math.Max(0, Items.Count - 1));
    }

    public override void Draw(float x, float y, float width, float height)
    {
        var widths = Widths(width);
        for (var i = 0; i < Items.Count; i++)
        {
            Items[i].Content.Draw(x, y, widths[i], height);
            x += widths[i] + Spacing;
        }
    }

    public override (Element? Head, Element? Tail) Split(float width, float height)
    {
        if (Measure(width) <= height + Epsilon) return (this, null);
        var widths = Widths(width);
        var head = new Row { Spacing = Spacing };
        var tail = new Row { Spacing = Spacing };
        var anyHead = false;
        for (var i = 0; i < Items.Count; i++)
        {
            var (h, t) = Items[i].Content.Split(widths[i], height);
            anyHead |= h is not null;
            head.Items.Add((RowItemKind.Constant, widths[i], h ?? new Container()));
            tail.Items.Add((RowItemKind.Constant, widths[i], t ?? new Container()));
        }
        return anyHead ? (head, tail) : (null, this);
    }
}
