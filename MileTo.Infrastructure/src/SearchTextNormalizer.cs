using System.Globalization;
using System.Text;

namespace MileTo.Infrastructure;

/// <summary>
/// Normaliza texto para búsqueda: pasa a mayúsculas y elimina los diacríticos.
/// </summary>
internal static class SearchTextNormalizer
{
    /// <summary>
    /// Null and empty input both yield an empty string, so callers can compare results without null
    /// checks.
    /// </summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        // Upper-casing before FormD decomposition splits accented letters into base letter plus
        // combining mark; dropping the marks turns "Ñandú" into "NANDU".
        var normalized = value.ToUpperInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
        {
            if (char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        // Recompose so any remaining combined sequences compare equal to precomposed text.
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
