/*
 * Groups cubicación rows by ItemId so an item's rows can be read without rescanning the whole
 * list. Build produces the map once, and GetRows reads it and returns a fresh list. FilterRows
 * gives a comparable answer by scanning the raw sequence when no map exists. Keys compare without
 * case, and a null ItemId is filed under the empty string.
 */
namespace MileTo;

/// <summary>Índice en memoria ItemId → filas de cubicación (UI: cambios sin acceso a disco).</summary>
public static class CubicacionItemIndex
{
    public static Dictionary<string, List<CubicacionRow>> Build(IEnumerable<CubicacionRow>? cubicacion)
    {
        // Case-insensitive keys, so "A1" and "a1" share one list.
        var map = new Dictionary<string, List<CubicacionRow>>(StringComparer.OrdinalIgnoreCase);
        if (cubicacion is null)
            return map;

        foreach (var r in cubicacion)
        {
            // Rows with a null ItemId are kept under "", and GetRows with a null or "" itemId
            // finds them.
            var itemId = r.ItemId ?? "";
            if (!map.TryGetValue(itemId, out var list))
            {
                list = new List<CubicacionRow>();
                map[itemId] = list;
            }

            list.Add(r);
        }

        return map;
    }

    public static List<CubicacionRow> GetRows(
        IReadOnlyDictionary<string, List<CubicacionRow>> index,
        string itemId,
        bool onlyWithCode = false)
    {
        if (!index.TryGetValue(itemId ?? "", out var rows) || rows.Count == 0)
            return new List<CubicacionRow>();

        // A copy is returned, so adding or removing entries in the result leaves the index's list
        // intact; the row objects themselves are shared.
        if (!onlyWithCode)
            return new List<CubicacionRow>(rows);

        var result = new List<CubicacionRow>(rows.Count);
        foreach (var r in rows)
        {
            if (!string.IsNullOrWhiteSpace(r.Codigo))
                result.Add(r);
        }

        return result;
    }

    /// <summary>Fallback si no hay índice disponible (escaneo lineal, sin alocaciones por lista).</summary>
    public static List<CubicacionRow> FilterRows(
        IEnumerable<CubicacionRow>? cubicacion,
        string itemId,
        bool onlyWithCode = false)
    {
        var result = new List<CubicacionRow>();
        if (cubicacion is null)
            return result;

        var itemIdCmp = itemId ?? "";
        foreach (var r in cubicacion)
        {
            // Here a row whose ItemId is null does not match an empty itemId, unlike lookups
            // through the index.
            if (!string.Equals(r.ItemId, itemIdCmp, StringComparison.OrdinalIgnoreCase))
                continue;
            if (onlyWithCode && string.IsNullOrWhiteSpace(r.Codigo))
                continue;

            result.Add(r);
        }

        return result;
    }
}
