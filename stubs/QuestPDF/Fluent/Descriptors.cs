// Stand-in replacement for QuestPDF (not served by the registry): lays content out onto PDF pages through PDFsharp.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>Fills a column: items stacked top to bottom.</summary>
public sealed class ColumnDescriptor
{
    internal readonly Column Column = new();

    public void Spacing(float value) => Column.Spacing = value;

    public IContainer Item()
    {
        var slot = new Container();
        Column.Items.Add(slot);
        return slot;
    }

    /// <summary>Adds an item holding a row.</summary>
    public void Row(Action<RowDescriptor> handler) => Item().Row(handler);
}

/// <summary>Fills a row: items side by side.</summary>
public sealed class RowDescriptor
{
    internal readonly Row Row = new();

    private IContainer Add(RowItemKind kind, float size)
    {
        var slot = new Container();
        Row.Items.Add((kind, size, slot));
        return slot;
    }

    /// <summary>An item sharing the width left by the others, in proportion to <paramref name="size"/>.</summary>
    public IContainer RelativeItem(float size = 1) => Add(RowItemKind.Relative, size);

    /// <summary>An item exactly <paramref name="size"/> points wide.</summary>
    public IContainer ConstantItem(float size) => Add(RowItemKind.Constant, size);

    /// <summary>An item as wide as its content.</summary>
    public IContainer AutoItem() => Add(RowItemKind.Auto, 0);
}

/// <summary>Declares the columns of a table.</summary>
public sealed class TableColumnsDefinitionDescriptor
{
    internal readonly TableColumns Columns;

    internal TableColumnsDefinitionDescriptor(TableColumns columns) => Columns = columns;

    public void ConstantColumn(float width) => Columns.Definitions.Add((true, width));

    public void RelativeColumn(float size = 1) => Columns.Definitions.Add((false, size));
}

/// <summary>Adds cells to a part of a table (its header).</summary>
public sealed class TableCellDescriptor
{
    private readonly List<TableCell> cells;

    internal TableCellDescriptor(List<TableCell> cells) => this.cells = cells;

    public IContainer Cell()
    {
        var cell = new TableCell();
        cells.Add(cell);
        return cell;
    }
}

/// <summary>Fills a table: its columns, its header (repeated on every page) and its cells, placed left to right, row after row.</summary>
public sealed class TableDescriptor
{
    internal readonly Table Table = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Table.Columns));

    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.HeaderCells));

    public IContainer Cell()
    {
        var cell = new TableCell();
        Table.Cells.Add(cell);
        return cell;
    }
}

/// <summary>Scales an image into the room it is given.</summary>
public sealed class ImageDescriptor
{
    private readonly Image image;

    internal ImageDescriptor(Image image) => this.image = image;

    /// <summary>As large as fits inside the box, keeping the proportions.</summary>
    public ImageDescriptor FitArea()
    {
        image.Scaling = ImageScaling.FitArea;
        return this;
    }

    /// <summary>As tall as the box, keeping the proportions.</summary>
    public ImageDescriptor FitHeight()
    {
        image.Scaling = ImageScaling.FitHeight;
        return this;
    }
}

public sealed class LineDescriptor
{
    private readonly Line line;

    internal LineDescriptor(Line line) => this.line = line;

    public LineDescriptor LineColor(Color color)
    {
        line.Color = color;
        return this;
    }
}
