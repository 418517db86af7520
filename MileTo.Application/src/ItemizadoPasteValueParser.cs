/*
 * Interprets a pasted cell as the ExcluidoCubicacion flag. The text is trimmed, upper-cased with
 * the invariant culture, and matched against fixed affirmative and negative token sets. The method
 * returns false for blank or unrecognised text, leaving excluded false.
 */
using System;

namespace MileTo;

public static class ItemizadoPasteValueParser
{
    public static bool TryParseExcluidoCubicacion(string? value, out bool excluded)
    {
        excluded = false;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var normalized = value.Trim().ToUpperInvariant();
        var isExcluded = normalized is
            "SI" or "SÍ" or "TRUE" or "VERDADERO" or "YES" or "1" or "S" or "X";
        var isIncluded = normalized is
            "NO" or "FALSE" or "FALSO" or "0" or "N";

        if (isExcluded)
        {
            excluded = true;
            return true;
        }

        if (isIncluded)
        {
            excluded = false;
            return true;
        }

        return false;
    }
}
