using System;

namespace MileTo.Wpf.Features.ManoDeObra;

/// <summary>
/// Shared display-name normalization for ManoDeObra cargo names. All UI layers
/// (editor cards, summary table, distribution chart, create wizard) must resolve
/// raw stored identifiers (GUIDs) into human-readable Spanish labels.
/// Regular explicable names (for example "Peón") pass through unchanged.
/// </summary>
public static class MoCargoNameNormalizer
{
    /// <summary>True only for identifier-shaped strings: 32 hex chars, or 36 with '-' separators.</summary>
    public static bool IsGuidLike(string? value)
    {
        var v = value?.Trim();
        if (v == null) return false;
        // Hyphens are removed only when they sit at the standard GUID positions; other
        // 36-character strings fail the length check.
        if (v.Length == 36 && v[8] == '-' && v[13] == '-' && v[18] == '-' && v[23] == '-')
            v = v.Replace("-", "");
        if (v.Length != 32) return false;
        foreach (var c in v)
            if (!Uri.IsHexDigit(c)) return false;
        return true;
    }

    /// <summary>
    /// Resolves the display name of a directo by its position among directos: index 0 →
    /// "Maestro", index 1 → "Ayudante", index 2 → "Ayudante 2", and so on. Non-identifier names
    /// pass through unchanged (null becomes empty).
    /// </summary>
    public static string ResolveDirectaNombre(string? cargo, int index) =>
        IsGuidLike(cargo) ? (index <= 0 ? "Maestro" : (index == 1 ? "Ayudante" : $"Ayudante {index}")) : (cargo ?? string.Empty);
}
