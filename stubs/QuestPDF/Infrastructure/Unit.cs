// Stand-in replacement for QuestPDF (not served by the registry): lays content out onto PDF pages through PDFsharp.
namespace QuestPDF.Infrastructure;

/// <summary>Length units accepted by page margins and borders.</summary>
public enum Unit
{
    Point,
    Millimetre,
    Centimetre
}

internal static class UnitExtensions
{
    /// <summary>Converts a length in the given unit to PDF points (1/72 inch).</summary>
    internal static float ToPoints(this float value, Unit unit) => unit switch
    {
        Unit.Millimetre => value * 72f / 25.4f,
        Unit.Centimetre => value * 72f / 2.54f,
        _ => value
    };
}
