// Stand-in replacement for QuestPDF (not served by the registry): lays content out onto PDF pages through PDFsharp.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

/// <summary>Named colours used by the documents.</summary>
public static class Colors
{
    public static readonly Color White = "#FFFFFF";
    public static readonly Color Black = "#000000";

    /// <summary>Shades of grey, from light to dark.</summary>
    public static class Grey
    {
        public static readonly Color Lighten2 = "#E0E0E0";
        public static readonly Color Medium = "#9E9E9E";
        public static readonly Color Darken2 = "#616161";
        public static readonly Color Darken4 = "#212121";
    }
}
