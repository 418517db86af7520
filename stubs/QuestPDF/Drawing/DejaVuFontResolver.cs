// Stand-in replacement for QuestPDF (not served by the registry): lays content out onto PDF pages through PDFsharp.
using PdfSharp.Fonts;

namespace QuestPDF.Drawing;

/// <summary>
/// Serves every font family the documents name (Segoe UI, Arial, …) from the machine's DejaVu Sans
/// files, so text is measured and embedded the same way on any system.
/// </summary>
public sealed class DejaVuFontResolver : IFontResolver
{
    private const string Folder = "/usr/share/fonts/truetype/dejavu/";
    private static readonly object Gate = new();
    private static readonly Dictionary<string, byte[]> Loaded = new();

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        if (bold && italic)
        {
            return File.Exists(Folder + "DejaVuSans-BoldOblique.ttf")
                ? new FontResolverInfo("DejaVuSans-BoldOblique.ttf")
                : new FontResolverInfo("DejaVuSans-Bold.ttf", false, true);
        }
        if (bold) return new FontResolverInfo("DejaVuSans-Bold.ttf");
        if (italic) return new FontResolverInfo("DejaVuSans-Oblique.ttf");
        return new FontResolverInfo("DejaVuSans.ttf");
    }

    public byte[]? GetFont(string faceName)
    {
        lock (Gate)
        {
            if (!Loaded.TryGetValue(faceName, out var bytes))
            {
                bytes = File.ReadAllBytes(Folder + faceName);
                Loaded[faceName] = bytes;
            }
            return bytes;
        }
    }

    /// <summary>Installs this resolver once, unless the program already set one of its own.</summary>
    internal static void EnsureInstalled()
    {
        lock (Gate)
        {
            if (GlobalFontSettings.FontResolver is null)
                GlobalFontSettings.FontResolver = new DejaVuFontResolver();
        }
    }
}
