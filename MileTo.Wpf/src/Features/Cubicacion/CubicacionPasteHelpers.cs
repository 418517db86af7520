/*
 * Maps a DataGrid column to the index its pasted data goes to. The four fixed columns (código,
 * descripción, unidad and cantidad) get 0–3, and sector price columns get 4 plus their slot. A
 * column's sector slot is checked first; otherwise its header text is taken from a string, a
 * TextBlock or a Panel's first TextBlock, then normalized and matched. Headers that don't match
 * return -1.
 */
using System.Globalization;
using System.Text;
using System.Windows.Controls;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>Mapeo encabezado → columna de pegado y columnas fijas del grid (sin MVVM).</summary>
internal static class CubicacionPasteHelpers
{
    public const int FixedPasteColumnCount = 4;

    /// <summary>
    /// A slot below 0 or at 400 or more is not treated as a sector column, so the column falls back
    /// to header matching.
    /// </summary>
    private const int MaxSectorSlots = 400;

    public static int ResolveAnchoredPasteColumn(DataGridColumn column)
    {
        // Columna de precio por sector: sectorSlot define el destino independientemente del header
        if (column is MileTo.Wpf.Controls.DisplayBindingTextColumn dbtc && dbtc.SectorSlot >= 0
            && dbtc.SectorSlot < MaxSectorSlots)
            return FixedPasteColumnCount + dbtc.SectorSlot;

        return ResolveAnchoredPasteColumn(ExtractColumnHeaderText(column));
    }

    public static int ResolveAnchoredPasteColumn(string header)
    {
        var name = NormalizePasteHeader(header);
        return name switch
        {
            "CODIGO" => 0,
            "DESCRIPCION" => 1,
            "UD" => 2,
            "CANT" or "CANTIDAD" => 3,
            _ => -1,
        };
    }

    public static bool IsFixedPasteColumn(DataGridColumn column)
    {
        var ci = ResolveAnchoredPasteColumn(column);
        // Sector columns (4 and up) and unrecognized headers (-1) both return false.
        return ci >= 0 && ci < FixedPasteColumnCount;
    }

    private static string ExtractColumnHeaderText(DataGridColumn? column)
    {
        if (column?.Header is string str)
            return str;
        if (column?.Header is TextBlock tb)
            return tb.Text ?? "";
        // Only the first TextBlock child counts; a Panel without one yields "", which resolves to
        // -1.
        if (column?.Header is Panel panel)
        {
            foreach (var child in panel.Children)
                if (child is TextBlock textBlock)
                    return textBlock.Text ?? "";
        }
        return "";
    }

    private static string NormalizePasteHeader(string header)
    {
        // FormD splits accented letters into a base letter plus a combining mark, and the loop
        // drops the mark; "  Descripción " becomes "DESCRIPCION".
        var normalized = header.Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
