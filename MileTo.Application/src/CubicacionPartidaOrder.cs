namespace MileTo;

/// <summary>
/// Positions are logical: 0-based among the rows of one ItemId, ignoring rows of other items.
/// </summary>
public static class CubicacionPartidaOrder
{
    /// <summary>
    /// Matches by reference or by a non-blank Id, ignoring case; returns -1 when the row is not
    /// under itemId.
    /// </summary>
    public static int Position(IList<CubicacionRow> rows, string itemId, CubicacionRow row)
    {
        if (rows is null || row is null)
            return -1;

        int position = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            if (!Belongs(rows[i], itemId))
                continue;

            if (ReferenceEquals(rows[i], row) || SameId(rows[i], row))
                return position;

            position++;
        }

        return -1;
    }

    public static bool CanMove(IList<CubicacionRow> rows, string itemId, CubicacionRow row, int direction)
    {
        if (direction == 0)
            return false;

        int position = Position(rows, itemId, row);
        if (position < 0)
            return false;

        // Any nonzero direction moves one step only; for example direction 5 behaves like 1.
        int target = position + (direction < 0 ? -1 : 1);
        return target >= 0 && target < Count(rows, itemId);
    }

    /// <summary>
    /// Swaps the row with its neighbour under the same item; rows of other items between them keep
    /// their places.
    /// </summary>
    public static bool TryMove(IList<CubicacionRow> rows, string itemId, CubicacionRow row, int direction)
    {
        if (rows is null || !CanMove(rows, itemId, row, direction))
            return false;

        int step = direction < 0 ? -1 : 1;
        var position = Position(rows, itemId, row);
        int source = -1;
        int partner = -1;
        int partnerPosition = 0;

        for (int i = 0; i < rows.Count; i++)
        {
            if (!Belongs(rows[i], itemId))
                continue;

            // Maps the logical positions of the two rows to their absolute indexes in one pass.
            if (partnerPosition == position)
                source = i;
            if (partnerPosition == position + step)
                partner = i;
            partnerPosition++;
        }

        if (source < 0 || partner < 0)
            return false;

        (rows[source], rows[partner]) = (rows[partner], rows[source]);
        return true;
    }

    /// <summary>
    /// Índice absoluto en la lista para insertar una partida <paramref name="itemId"/> en la
    /// posición lógica <paramref name="partidaIndex"/> (0-based dentro de las filas de ese ítem).
    /// Si la partida aún no tiene filas, se usa el final de la lista; si la posición supera
    /// sus filas, se inserta tras la última de ellas.
    /// </summary>
    public static int GlobalIndexForSlot(IList<CubicacionRow> rows, string itemId, int partidaIndex)
    {
        // With an empty list, index 0 is returned even for a positive partidaIndex.
        if (rows is null || rows.Count == 0)
            return 0;

        int partidaSlot = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            if (!Belongs(rows[i], itemId))
                continue;

            if (partidaSlot == partidaIndex)
                return i;

            partidaSlot++;
        }

        // The item has no rows, so the slot is the end of the list.
        if (partidaSlot == 0)
            return rows.Count;

        // partidaIndex is past the item's rows: insert right after its last row. For example, rows
        // at 2 and 5 and partidaIndex 7 give 6.
        for (int i = rows.Count - 1; i >= 0; i--)
        {
            if (Belongs(rows[i], itemId))
                return i + 1;
        }

        return rows.Count;
    }

    /// <summary>
    /// Inserta la fila en la posición de <paramref name="partidaIndex"/> si es válida; en caso contrario, al final.
    /// </summary>
    public static void InsertAtSlot(List<CubicacionRow> rows, string itemId, CubicacionRow row, int partidaIndex)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(row);

        int index = GlobalIndexForSlot(rows, itemId, partidaIndex);
        // Guard for an out-of-range index; falls back to appending.
        if (index < 0 || index > rows.Count)
            rows.Add(row);
        else
            rows.Insert(index, row);
    }

    private static int Count(IList<CubicacionRow> rows, string itemId)
    {
        int count = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            if (Belongs(rows[i], itemId))
                count++;
        }
        return count;
    }

    private static bool Belongs(CubicacionRow row, string itemId) =>
        string.Equals(row.ItemId, itemId ?? "", StringComparison.OrdinalIgnoreCase);

    private static bool SameId(CubicacionRow left, CubicacionRow right) =>
        !string.IsNullOrWhiteSpace(left.Id) && string.Equals(left.Id, right.Id, StringComparison.OrdinalIgnoreCase);
}
