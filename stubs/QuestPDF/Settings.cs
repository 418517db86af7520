// Stand-in replacement for QuestPDF (not served by the registry): lays content out onto PDF pages through PDFsharp.
using QuestPDF.Infrastructure;

namespace QuestPDF;

/// <summary>Library-wide settings. A document is generated only once a licence has been chosen.</summary>
public static class Settings
{
    /// <summary>The licence under which documents are generated; null until the caller sets it.</summary>
    public static LicenseType? License { get; set; }
}
