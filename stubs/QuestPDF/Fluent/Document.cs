// Stand-in replacement for QuestPDF (not served by the registry): lays content out onto PDF pages through PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Drawing;
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>A document of one or more page sections, turned into a PDF by <see cref="GeneratePdf()"/>.</summary>
public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> sections = new();

    private Document() { }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    void IDocumentContainer.Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        sections.Add(page);
    }

    /// <summary>The PDF file as bytes.</summary>
    public byte[] GeneratePdf()
    {
        using var stream = new MemoryStream();
        GeneratePdf(stream);
        return stream.ToArray();
    }

    /// <summary>Writes the PDF to <paramref name="filePath"/>, replacing any file there.</summary>
    public void GeneratePdf(string filePath) => File.WriteAllBytes(filePath, GeneratePdf());

    private void GeneratePdf(Stream stream)
    {
        if (Settings.License is null)
            throw new InvalidOperationException("QuestPDF: set QuestPDF.Settings.License before generating a document.");
        DejaVuFontResolver.EnsureInstalled();

        using var pdf = new PdfDocument();
        try
        {
            var pages = Plan();
            for (var i = 0; i < pages.Count; i++)
            {
                var (section, content) = pages[i];
                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint(section.Width);
                page.Height = XUnit.FromPoint(section.Height);
                using var gfx = XGraphics.FromPdfPage(page);
                LayoutContext.Graphics = gfx;
                LayoutContext.PageNumber = i + 1;
                LayoutContext.TotalPages = pages.Count;
                section.Draw(content);
            }
            pdf.Save(stream, false);
        }
        finally
        {
            LayoutContext.Graphics = null;
            LayoutContext.PageStyle = null;
            LayoutContext.Force = false;
        }
    }

    /// <summary>Breaks every section's content into pages; the page count is then known for the page numbers.</summary>
    private List<(PageDescriptor Section, Element Content)> Plan()
    {
        var pages = new List<(PageDescriptor, Element)>();
        LayoutContext.Graphics = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
        LayoutContext.TotalPages = 999;
        foreach (var section in sections)
        {
            Element? rest = section.ContentSlot;
            while (rest is not null)
            {
                LayoutContext.PageNumber = pages.Count + 1;
                var width = section.ContentWidth;
                var height = section.ContentHeight(width);
                var (head, tail) = rest.Split(width, height);
                if (head is null)
                {
                    // Nothing fits on an empty page: let the first element split or overflow.
                    LayoutContext.Force = true;
                    (head, tail) = rest.Split(width, height);
                    LayoutContext.Force = false;
                    // Still nothing to show: the element is drawn whole, overflowing the page.
                    if (head is null || head.Measure(width) <= 0) (head, tail) = (rest, null);
                }
                pages.Add((section, head));
                rest = tail;
            }
        }
        LayoutContext.Graphics.Dispose();
        return pages;
    }
}
