/*
 * When master rows are removed from an item, clears quantities and formulas of that item's slave
 * rows whose MaestroCodigo matches a removed master's code. A code is skipped while another master
 * with that code that was not removed is still in the item. Removed rows can still be in rows;
 * they are left out by Id. The cleared rows are returned.
 */
using System;
using System.Collections.Generic;

namespace MileTo;

public static class CubicacionSlaveQuantityRules
{
    public static List<CubicacionRow> ClearWithoutMaster(
        IList<CubicacionRow> rows,
        string? itemId,
        IReadOnlyCollection<CubicacionRow> removedMasters)
    {
        var cleared = new List<CubicacionRow>();
        if (rows == null || removedMasters == null || removedMasters.Count == 0)
            return cleared;

        var removedRowIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var removedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var master in removedMasters)
        {
            // Only non-slave rows with a code count as masters. Codes are trimmed before being
            // collected.
            if (master is null || master.Esclavo != null || string.IsNullOrWhiteSpace(master.Codigo))
                continue;
            if (!string.IsNullOrWhiteSpace(master.Id))
                removedRowIds.Add(master.Id);
            removedCodes.Add(master.Codigo.Trim());
        }
        if (removedCodes.Count == 0)
            return cleared;

        foreach (string code in removedCodes)
        {
            // A code whose master is still present in the item leaves its slaves untouched.
            if (MasterRemains(rows, itemId, code, removedRowIds))
                continue;

            foreach (var row in rows)
            {
                if (!SameItem(row, itemId) || row.Esclavo is null)
                    continue;
                // Rows that are being removed are not cleared.
                if (!string.IsNullOrWhiteSpace(row.Id) && removedRowIds.Contains(row.Id))
                    continue;
                if (!CodeHelper.Match(row.Esclavo.MaestroCodigo, code))
                    continue;

                // Quantity and both kinds of formula are reset together, so no formula can
                // recompute a value for a slave with no master.
                row.Cantidad = 0m;
                row.QtyExpressions = Array.Empty<string>();
                row.TotalExpression = string.Empty;
                cleared.Add(row);
            }
        }

        return cleared;
    }

    private static bool MasterRemains(
        IList<CubicacionRow> rows,
        string? itemId,
        string code,
        HashSet<string> removedIds)
    {
        foreach (var row in rows)
        {
            if (!SameItem(row, itemId) || row.Esclavo != null || string.IsNullOrWhiteSpace(row.Codigo))
                continue;
            if (!string.IsNullOrWhiteSpace(row.Id) && removedIds.Contains(row.Id))
                continue;
            if (CodeHelper.Match(row.Codigo, code))
                return true;
        }
        return false;
    }

    private static bool SameItem(CubicacionRow row, string? itemId)
        => string.Equals(row.ItemId ?? "", itemId ?? "", StringComparison.OrdinalIgnoreCase);
}
