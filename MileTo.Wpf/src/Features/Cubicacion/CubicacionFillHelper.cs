/*
 * Copies a sector expression or a quantity from one row or slot into others, as spreadsheet-style
 * fill-down, fill-right and repeat commands. Each method first returns if the view model is
 * read-only or the input is invalid, then records one undo point before changing anything. It
 * writes the raw values, asks the view model to recompute the affected rows, marks the document
 * dirty and sets a status message. All state lives in the view model; these methods only drive its
 * calls in that order.
 */
using System.Collections.Generic;

namespace MileTo.Wpf.Features.Cubicacion;

internal static class CubicacionFillHelper
{
    public static void FillDownSector(CubicacionViewModel vm, CubicacionRowVm sourceRow, IReadOnlyList<CubicacionRowVm> targetRows, int sectorSlot)
    {
        // Invalid input returns before the undo point, so a rejected call leaves no empty undo
        // entry.
        if (vm.IsReadOnly || sourceRow == null || targetRows.Count == 0 || sectorSlot < 0 || sectorSlot >= CubicacionViewModel.MaximumSectorCount)
            return;

        vm.PushUndoPoint("Rellenar abajo (Ctrl+D)");
        // The expression text is copied, not its result, so each target row evaluates it itself.
        string expr = sourceRow.SectorValues[sectorSlot];
        
        foreach (var row in targetRows)
        {
            row.SectorValues[sectorSlot] = expr;
            // Only the filled slot of each row is recomputed.
            vm.ApplyBatchSectorExpressions(row, new HashSet<int> { sectorSlot });
        }
        
        vm.MarkDirty();
        vm.SaveStatusText = "Rellenado hacia abajo (Ctrl+D).";
    }

    public static void FillDownCantidad(CubicacionViewModel vm, CubicacionRowVm sourceRow, IReadOnlyList<CubicacionRowVm> targetRows)
    {
        if (vm.IsReadOnly || sourceRow == null || targetRows.Count == 0)
            return;

        vm.PushUndoPoint("Rellenar abajo (Ctrl+D)");
        decimal val = sourceRow.Cantidad;
        
        foreach (var row in targetRows)
        {
            row.Cantidad = val;
            vm.OnRowEdited(row, null);
        }
        
        vm.MarkDirty();
        vm.SaveStatusText = "Rellenado de cantidad hacia abajo (Ctrl+D).";
    }

    public static void FillRight(CubicacionViewModel vm, CubicacionRowVm row, int sourceSlot, IReadOnlyList<int> targetSlots)
    {
        if (vm.IsReadOnly || row == null || sourceSlot < 0 || sourceSlot >= CubicacionViewModel.MaximumSectorCount || targetSlots.Count == 0)
            return;

        vm.PushUndoPoint("Rellenar a la derecha (Ctrl+R)");
        string expr = row.SectorValues[sourceSlot];
        var touched = new HashSet<int>();
        foreach (int slot in targetSlots)
        {
            // Out-of-range targets are skipped rather than aborting the fill. For targets {2, 99}
            // where 99 is out of range, only slot 2 is written and added to the touched set.
            if (slot >= 0 && slot < CubicacionViewModel.MaximumSectorCount)
            {
                row.SectorValues[slot] = expr;
                touched.Add(slot);
            }
        }
        // One recompute covers all written slots after the loop.
        vm.ApplyBatchSectorExpressions(row, touched);
        vm.MarkDirty();
        vm.SaveStatusText = "Rellenado hacia la derecha (Ctrl+R).";
    }

    public static void RepeatMeasurement(CubicacionViewModel vm, CubicacionRowVm row, int targetSlot, string expression)
    {
        // A blank or whitespace-only expression is rejected, so this command cannot clear a cell.
        if (vm.IsReadOnly || row == null || targetSlot < 0 || targetSlot >= CubicacionViewModel.MaximumSectorCount || string.IsNullOrWhiteSpace(expression))
            return;

        vm.PushUndoPoint("Repetir medición (F4)");
        row.SectorValues[targetSlot] = expression;
        vm.ApplyBatchSectorExpressions(row, new HashSet<int> { targetSlot });
        vm.MarkDirty();
        vm.SaveStatusText = $"Medición repetida (F4): '{expression}'";
    }
}
