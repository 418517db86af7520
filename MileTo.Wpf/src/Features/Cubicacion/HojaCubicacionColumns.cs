namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Letters of the data columns of the takeoff sheet: A..Z, then AA, AB... as in a spreadsheet.
/// Cell references in formulas are the letter plus the one-based row number (C3).
/// </summary>
public static class HojaCubicacionColumns
{
    /// <summary>Letter of the zero-based data column: 0 gives "A", 25 "Z", 26 "AA".</summary>
    public static string DataColumnLetter(int index)
    {
        if (index < 0) return "";
        var letters = "";
        var n = index + 1;
        while (n > 0)
        {
            n--;
            letters = (char)('A' + n % 26) + letters;
            n /= 26;
        }
        return letters;
    }

    /// <summary>Zero-based data column of a letter ("A" gives 0, "AA" 26); -1 when it is not letters.</summary>
    public static int DataColumnIndex(string? letters)
    {
        if (string.IsNullOrEmpty(letters)) return -1;
        var n = 0;
        foreach (var ch in letters.ToUpperInvariant())
        {
            if (ch < 'A' || ch > 'Z') return -1;
            n = n * 26 + (ch - 'A' + 1);
        }
        return n - 1;
    }
}
