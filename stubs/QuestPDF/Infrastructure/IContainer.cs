// Stand-in replacement for QuestPDF (not served by the registry): lays content out onto PDF pages through PDFsharp.
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

/// <summary>A slot that holds one element; the fluent extension methods fill it.</summary>
public interface IContainer
{
}

/// <summary>What <c>Document.Create</c> hands its handler: it adds the page sections.</summary>
public interface IDocumentContainer
{
    /// <summary>Adds a page section; its content flows over as many pages as it needs.</summary>
    void Page(Action<PageDescriptor> handler);
}
