// Stand-in replacement for QuestPDF (not served by the registry): lays content out onto PDF pages through PDFsharp.
namespace QuestPDF.Infrastructure;

/// <summary>The licence a caller declares in <see cref="Settings.License"/>.</summary>
public enum LicenseType
{
    Community
}
