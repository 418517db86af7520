// Stand-in replacement for QuestPDF (not served by the registry): lays content out onto PDF pages through PDFsharp.
namespace QuestPDF.Elements;

/// <summary>A cell slot of a table; it spans one or more columns.</summary>
internal sealed class TableCell : Container
{
    /// <summary>
    /// Only a column span is kept, and cells are placed left to right in the order given; QuestPDF
    /// cells can also take a row span and an explicit row and column, which this stub has no field
    /// for.
    /// </summary>
    public int ColumnSpan = 1;
}

/// <summary>Column widths of a table: constant columns take their width, relative ones share the rest.</summary>
internal sealed class TableColumns
{
    public readonly List<(bool Constant, float Size)> Definitions = new();

    public float[] Widths(float width)
    {
        var free = width - Definitions.Where(d => d.Constant).Sum(d => d.Size);
        var weights = Definitions.Where(d => !d.Constant).Sum(d => d.Size);
        return Definitions.Select(d => d.Constant ? d.Size : weights > 0 ? Math.Max(0, free) * d.Size / weights : 0).ToArray();
    }
}

/// <summary>One grid line of a table: its cells get the height of the tallest one.</summary>
internal sealed class TableRow : Element
{
    private readonly TableColumns columns;
    public readonly List<(int Column, int Span, Element Content)> Cells = new();

    public TableRow(TableColumns columns) => this.columns = columns;

    private IEnumerable<(float X, float Width, Element Content)> Place(float width)
    {
        var widths = columns.Widths(width);
        foreach (var (column, span, content) in Cells)
        {
            var x = widths.Take(column).Sum();
            yield return (x, widths.Skip(column).Take(span).Sum(), content);
        }
    }

    public override float Measure(float width) => Place(width).Select(c => c.Content.Measure(c.Width)).DefaultIfEmpty(0).Max();

    public override void Draw(float x, float y, float width, float height)
    {
        foreach (var cell in Place(width))
            cell.Content.Draw(x + cell.X, y, cell.Width, height);
    }

    /// <summary>A row moves whole to the next page; only one taller than a whole page splits, cell by cell.</summary>
    public override (Element? Head, Element? Tail) Split(float width, float height)
    {
        if (Measure(width) <= height + Epsilon) return (this, null);
        if (!LayoutContext.Force) return (null, this);
        var head = new TableRow(columns);
        var tail = new TableRow(columns);
        foreach (var (cell, placed) in Cells.Zip(Place(width)))
        {
            var (h, t) = cell.Content.Split(placed.Width, height);
            head.Cells.Add((cell.Column, cell.Span, h ?? new Container()));
            tail.Cells.Add((cell.Column, cell.Span, t ?? new Container()));
        }
        return (head, tail);
    }
}

/// <summary>A grid of cells placed left to right, row after row; the header repeats on every page.</summary>
internal sealed class Table : Element
{
    public readonly TableColumns Columns;
    /// <summary>
    /// Only the header is held apart from the body and repeated on each page; QuestPDF tables can
    /// also take a footer, which this stub has no slot for.
    /// </summary>
    public readonly List<TableCell> HeaderCells = new();
    public readonly List<TableCell> Cells = new();
    private List<Element>? headerRows;
    private List<Element>? bodyRows;

    public Table() : this(new TableColumns()) { }

    private Table(TableColumns columns) => Columns = columns;

    private List<Element> HeaderRows => headerRows ??= Arrange(HeaderCells);
    private List<Element> BodyRows => bodyRows ??= Arrange(Cells);

    private List<Element> Arrange(List<TableCell> cells)
    {
        var rows = new List<Element>();
        var count = Math.Max(1, Columns.Definitions.Count);
        TableRow? current = null;
        var column = 0;
        foreach (var cell in cells)
        {
            var span = Math.Clamp(cell.ColumnSpan, 1, count);
            if (current is null || column + span > count)
            {
                current = new TableRow(Columns);
                rows.Add(current);
                column = 0;
            }
            current.Cells.Add((column, span, cell));
            column += span;
        }
        return rows;
    }

    private Table Part(List<Element> body) => new(Columns) { headerRows = HeaderRows, bodyRows = body };

    public override float Measure(float width) => HeaderRows.Concat(BodyRows).Sum(r => r.Measure(width));

    public override float PreferredWidth(float maxWidth, float maxHeight)
        => Columns.Definitions.All(d => d.Constant) ? Math.Min(maxWidth, Columns.Definitions.Sum(d => d.Size)) : maxWidth;

    public override void Draw(float x, float y, float width, float height)
    {
        foreach (var row in HeaderRows.Concat(BodyRows))
        {
            var h = row.Measure(width);
            row.Draw(x, y, width, h);
            y += h;
        }
    }

    public override (Element? Head, Element? Tail) Split(float width, float height)
    {
        var used = HeaderRows.Sum(r => r.Measure(width));
        if (used > height + Epsilon && !LayoutContext.Force) return (null, this);
        var rows = BodyRows;
        var fitted = 0;
        while (fitted < rows.Count)
        {
            var h = rows[fitted].Measure(width);
            if (used + h > height + Epsilon) break;
            used += h;
            fitted++;
        }
        if (fitted == rows.Count) return (this, null);
        if (fitted > 0) return (Part(rows.Take(fitted).ToList()), Part(rows.Skip(fitted).ToList()));

        var (head, tail) = rows[0].Split(width, Math.Max(0, height - used));
        if (head is null) return (null, this);
        var rest = new List<Element>();
        if (tail is not null) rest.Add(tail);
        rest.AddRange(rows.Skip(1));
        return rest.Count == 0 ? (this, null) : (Part(new List<Element> { head }), Part(rest));
    }
}
