// Stand-in replacement for QuestPDF (not served by the registry): lays content out onto PDF pages through PDFsharp.
using System.Globalization;
using PdfSharp.Drawing;

namespace QuestPDF.Infrastructure;

/// <summary>An ARGB colour, written and read as "#RGB", "#RRGGBB" or "#AARRGGBB".</summary>
public readonly struct Color
{
    internal uint Argb { get; }

    private Color(uint argb) => Argb = argb;

    /// <summary>Parses a hex colour; the leading '#' may be left out.</summary>
    public static Color FromHex(string hex)
    {
        ArgumentNullException.ThrowIfNull(hex);
        var digits = hex.Trim().TrimStart('#');
        if (digits.Length == 3)
            digits = string.Concat(digits.Select(c => new string(c, 2)));
        if (digits.Length == 6)
            digits = "FF" + digits;
        if (digits.Length != 8 || !uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
            throw new ArgumentException($"'{hex}' is not a hex colour.", nameof(hex));
        return new Color(argb);
    }

    public static implicit operator Color(string hex) => FromHex(hex);

    public static implicit operator string(Color color) => color.ToString();

    public override string ToString() => (Argb >> 24) == 0xFF
        ? "#" + (Argb & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture)
        : "#" + Argb.ToString("X8", CultureInfo.InvariantCulture);

    internal XColor ToXColor() => XColor.FromArgb((int)(Argb >> 24), (int)((Argb >> 16) & 0xFF), (int)((Argb >> 8) & 0xFF), (int)(Argb & 0xFF));
}
