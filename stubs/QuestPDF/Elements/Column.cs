// Stand-in replacement for QuestPDF (not served by the registry): lays content out onto PDF pages through PDFsharp.
namespace QuestPDF.Elements;

/// <summary>Items stacked top to bottom, with a fixed gap between them; splits between items.</summary>
internal sealed class Column : Element
{
    public readonly List<Element> Items = new();
    public float Spacing;

    public override float Measure(float width)
    {
        float total = 0;
        for (var i = 0; i < Items.Count; i++)
            total += (i > 0 ? Spacing : 0) + Items[i].Measure(width);
        return total;
    }

    public override float PreferredWidth(float maxWidth, float maxHeight)
        => Items.Count == 0 ? 0 : Items.Max(i => i.PreferredWidth(maxWidth, float.PositiveInfinity));

    public override void Draw(float x, float y, float width, float height)
    {
        for (var i = 0; i < Items.Count; i++)
        {
            if (i > 0) y += Spacing;
            var h = Items[i].Measure(width);
            Items[i].Draw(x, y, width, h);
            y += h;
        }
    }

    public override (Element? Head, Element? Tail) Split(float width, float height)
    {
        var head = new Column { Spacing = Spacing };
        float used = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            var gap = head.Items.Count > 0 ? Spacing : 0;
            var room = height - used - gap;
            var (itemHead, itemTail) = room >= -Epsilon ? Items[i].Split(width, Math.Max(0, room)) : (null, Items[i]);
            if (itemHead is not null)
            {
                head.Items.Add(itemHead);
                used += gap + itemHead.Measure(width);
            }
            if (itemTail is null) continue;

            if (head.Items.Count == 0) return (null, this);
            var tail = new Column { Spacing = Spacing };
            tail.Items.Add(itemTail);
            tail.Items.AddRange(Items.Skip(i + 1));
            return (head, tail);
        }
        return (this, null);
    }
}
