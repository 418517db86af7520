/*
 * Produces the values for cells filled by dragging the fill handle from a block of source cells.
 * If every source starts with "=" or "+", GenerateNextValues copies the formulas with their cell
 * references moved through ShiftFormula and the column-letter helpers. If every source parses
 * through ParseTrailingNumber with one shared prefix and suffix, it extends the series. Otherwise
 * it repeats the sources. No state is kept between calls.
 */
using System.Linq;

namespace MileTo.Wpf.Infrastructure;

/// <summary>Genera secuencias para rellenar celdas arrastrando el handle (p. ej. M3→M4, M5...).</summary>
public static class AutoFillSeriesGenerator
{
    /// <summary>
    /// The lazy prefix and the non-digit tail make this capture the last run of digits, so "Item
    /// 07b" splits into "Item ", "07" and "b".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TrailingNumberRegex =
        new(@"^(.*?)(\d+)(\D*)$", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline);

    /// <summary>
    /// Any letters-then-digits word, such as "B12", is treated as a cell reference when shifting.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex CellRefRegex =
        new(@"\b([A-Za-z]+)(\d+)\b", System.Text.RegularExpressions.RegexOptions.Compiled);

    public record ParsedNumber(bool HasNumber, string Prefix, decimal Number, string RawNumberStr, string Suffix);

    /// <summary>
    /// Whole-text numbers are tried first, with commas turned into dots, so "1,5" gives 1.5 with no
    /// prefix. Otherwise the last digit run is split out, so "M3" gives prefix "M" and number 3.
    /// Blank text and text without digits return HasNumber false.
    /// </summary>
    public static ParsedNumber ParseTrailingNumber(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new ParsedNumber(false, text ?? "", 0, "", "");
        }
        var trimmed = text.Trim();
        if (decimal.TryParse(trimmed.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var pureNum))
        {
            return new ParsedNumber(true, "", pureNum, trimmed, "");
        }
        var m = TrailingNumberRegex.Match(trimmed);
        if (m.Success && decimal.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var num))
        {
            return new ParsedNumber(true, m.Groups[1].Value, num, m.Groups[2].Value, m.Groups[3].Value);
        }
        return new ParsedNumber(false, text, 0, "", "");
    }

    public static System.Collections.Generic.List<string> GenerateNextValues(System.Collections.Generic.IReadOnlyList<string> source, int count, bool isHorizontal, bool isBackward = false)
    {
        var result = new System.Collections.Generic.List<string>(count);
        if (source.Count == 0 || count <= 0)
        {
            return result;
        }

        // A single plain value in the block sends the whole block to the number or copy path. A
        // vertical fill of ["=A1"] with count 2 uses steps 1 and 2, giving "=A2" and "=A3".
        if (source.All(s => s.StartsWith("=", System.StringComparison.Ordinal) || s.StartsWith("+", System.StringComparison.Ordinal)))
        {
            for (var i = 0; i < count; i++)
            {
                // Offsets are whole multiples of the block size, so the first filled cell is one
                // block away from its template and not a copy of it.
                var step = (i / source.Count + 1) * source.Count * (isBackward ? -1 : 1);
                // With several source formulas the templates cycle, in reverse for a backward fill,
                // so each filled cell takes the template one or more blocks away from it.
                var template = source[isBackward ? source.Count - 1 - (i % source.Count) : i % source.Count];
                int colOffset = isHorizontal ? step : 0;
                int rowOffset = isHorizontal ? 0 : step;
                result.Add(ShiftFormula(template, colOffset, rowOffset));
            }
            return result;
        }

        var parsedList = source.Select(ParseTrailingNumber).ToList();
        bool allHaveNumbers = parsedList.All(p => p.HasNumber);

        if (allHaveNumbers)
        {
            var commonPrefix = parsedList[0].Prefix;
            var commonSuffix = parsedList[0].Suffix;
            // Prefixes and suffixes are compared ignoring case, but the output always uses the
            // first source's spelling.
            bool allMatchTemplate = parsedList.All(p =>
                string.Equals(p.Prefix, commonPrefix, System.StringComparison.OrdinalIgnoreCase) &&
                string.Equals(p.Suffix, commonSuffix, System.StringComparison.OrdinalIgnoreCase));

            if (allMatchTemplate)
            {
                decimal step = 1;
                if (parsedList.Count >= 2)
                {
                    // The step is the mean gap between the first and last source, so ["M3","M5"]
                    // continues M7, M9. Equal ends or a single source use step 1, so "M3"
                    // continues M4, M5.
                    step = (parsedList[^1].Number - parsedList[0].Number) / (parsedList.Count - 1);
                    if (step == 0) step = 1;
                }
                else
                {
                    step = 1;
                }

                if (isBackward)
                {
                    step = -step;
                }

                var baseNumber = isBackward ? parsedList[0].Number : parsedList[^1].Number;
                var numFormatLength = parsedList[^1].RawNumberStr.Length;
                // Padding is kept only when the last source has several digits starting with 0, so
                // "007" continues "008". Negative results are not padded.
                bool hasLeadingZeros = numFormatLength > 1 && parsedList[^1].RawNumberStr.StartsWith("0") && parsedList[^1].RawNumberStr.All(char.IsDigit);

                for (var i = 0; i < count; i++)
                {
                    decimal nextNum = baseNumber + (step * (i + 1));
                    string nextNumStr;
                    if (nextNum % 1 == 0)
                    {
                        var intNum = (long)nextNum;
                        if (hasLeadingZeros && intNum >= 0)
                            nextNumStr = intNum.ToString($"D{numFormatLength}");
                        else
                            nextNumStr = intNum.ToString();
                    }
                    else
                    {
                        // Fractions keep at most two decimals. For example, "1.5","2" has a step
                        // of 0.5 and continues "2.5", then "3".
                        nextNumStr = nextNum.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    }
                    result.Add(commonPrefix + nextNumStr + commonSuffix);
                }
                return result;
            }
        }

        for (var i = 0; i < count; i++)
        {
            // Sources are repeated in a cycle, reversed for a backward fill, so ["a","b","c"]
            // backward with count 4 gives c, b, a, c.
            var idx = isBackward ? (source.Count - 1 - (i % source.Count)) : (i % source.Count);
            result.Add(source[idx]);
        }
        return result;
    }

    /// <summary>
    /// References come out uppercase and clamped to column A and row 1. Shifting "B2" by one column
    /// gives "C2", and "A1" shifted by -3 rows stays "A1".
    /// </summary>
    private static string ShiftFormula(string formula, int colOffset, int rowOffset)
    {
        if (colOffset == 0 && rowOffset == 0) return formula;

        return CellRefRegex.Replace(formula, m =>
        {
            var colStr = m.Groups[1].Value.ToUpperInvariant();
            if (!int.TryParse(m.Groups[2].Value, out var rowNum)) return m.Value;

            var colIndex = ColumnLetterToIndex(colStr);
            if (colIndex < 0) return m.Value;

            var newColIndex = Math.Max(0, colIndex + colOffset);
            var newRowNum = Math.Max(1, rowNum + rowOffset);

            return IndexToColumnLetter(newColIndex) + newRowNum.ToString();
        });
    }

    /// <summary>
    /// Uses base 26 with no zero digit and returns a zero-based index. "AB" gives 1*26+2=28, minus
    /// 1 is 27. A character outside A–Z gives -1.
    /// </summary>
    private static int ColumnLetterToIndex(string name)
    {
        var sum = 0;
        foreach (var ch in name)
        {
            if (ch is < 'A' or > 'Z') return -1;
            sum = (sum * 26) + (ch - 'A' + 1);
        }
        return sum - 1;
    }

    /// <summary>
    /// Reverses ColumnLetterToIndex. 27 becomes n=28; remainder 1 gives "B", then n=1 gives "A",
    /// producing "AB".
    /// </summary>
    private static string IndexToColumnLetter(int zeroBasedIndex)
    {
        var n = zeroBasedIndex + 1;
        var chars = "";
        while (n > 0)
        {
            var rem = (n - 1) % 26;
            chars = (char)('A' + rem) + chars;
            n = (n - rem - 1) / 26;
        }
        return chars;
    }
}
