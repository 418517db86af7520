/*
 * Turns the DataGrid's selected cells into fill-down, fill-right and repeat-measurement requests
 * on a CubicacionViewModel. When nothing is selected, the current cell is used instead. Each
 * handler first returns when there is no view model, it is read-only or no partida is selected. It
 * then commits any pending cell and row edit so the bound row values are current before copying.
 * Fill-down groups cells by column and fill-right groups them by row; each picks a source and a
 * list of targets and passes them to the view model. RecordMeasurement keeps the last non-blank
 * value, which HandleRepeatMeasurement later reapplies to the current cell.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Encapsula la recolección de celdas seleccionadas y el direccionamiento de los llenados
/// Ctrl+D (FillDown) y Ctrl+R (FillRight) utilizados en la grilla de cubicación.
/// </summary>
internal sealed class CubicacionGridFillController
{
    /// <summary>
    /// Holds the last trimmed non-blank value given to RecordMeasurement; it stays null until one
    /// is recorded.
    /// </summary>
    private string? _lastEnteredMeasurement;

    public void RecordMeasurement(string? value)
    {
        // Null and whitespace-only input both become empty here, so they leave the previously
        // recorded measurement unchanged.
        var v = (value ?? "").Trim();
        if (!string.IsNullOrEmpty(v))
        {
            _lastEnteredMeasurement = v;
        }
    }

    public void HandleFillDown(
        CubicacionViewModel? vm,
        DataGrid resourceGrid,
        DataGridColumn cantidadColumn,
        System.Func<DataGridColumn, int> getSectorSlot)
    {
        if (vm is null || vm.IsReadOnly || vm.SelectedPartida is null) return;

        try
        {
            // The cell edit is committed before the row edit so a value still being typed reaches
            // the row view model before it is read as a source; a failure while committing is
            // swallowed and the fill still runs.
            resourceGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            resourceGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }
        catch (System.Exception)
        {
        }

        var selectedInfos = resourceGrid.SelectedCells.ToList();
        // With an empty selection, the focused cell alone acts as the selection, so a single
        // focused cell can still be filled from the row above.
        if (selectedInfos.Count == 0)
        {
            var currentInfo = resourceGrid.CurrentCell;
            if (currentInfo.IsValid)
                selectedInfos.Add(currentInfo);
        }

        if (selectedInfos.Count == 0) return;

        var cellsByColumn = selectedInfos
            .GroupBy(c => c.Column)
            .ToList();

        foreach (var group in cellsByColumn)
        {
            var col = group.Key;
            // Rows are deduplicated and sorted by their index in Items rather than by selection
            // order, so the topmost selected row comes first; items that are not CubicacionRowVm
            // are dropped.
            var rowsInCol = group
                .Select(c => c.Item as CubicacionRowVm)
                .Where(r => r != null)
                .Distinct()
                .OrderBy(r => resourceGrid.Items.IndexOf(r!))
                .ToList();

            if (rowsInCol.Count == 0) continue;

            CubicacionRowVm source;
            List<CubicacionRowVm> targets;

            var sourceIndex = resourceGrid.Items.IndexOf(rowsInCol[0]!);
            // A single selected row copies from the row directly above it, so selecting only the
            // row at index 4 copies row 3 into row 4; index 0, or -1 when not found, has no row
            // above and the column is skipped.
            if (rowsInCol.Count == 1)
            {
                if (sourceIndex <= 0) continue;
                source = (CubicacionRowVm)resourceGrid.Items[sourceIndex - 1];
                targets = rowsInCol!;
            }
            else
            {
                // With several rows, the topmost one is the source and only the other selected
                // rows are targets; unselected rows between them are left untouched.
                source = rowsInCol[0]!;
                targets = rowsInCol.Skip(1).ToList()!;
            }

            // A column that maps to a slot in [0, MaximumSectorCount) is a sector fill; otherwise
            // only the cantidad column is filled and any other column is ignored.
            var slot = getSectorSlot(col);
            if (slot >= 0 && slot < CubicacionViewModel.MaximumSectorCount)
            {
                vm.ExecuteFillDownSector(source, targets, slot);
            }
            else if (col == cantidadColumn)
            {
                vm.ExecuteFillDownCantidad(source, targets);
            }
        }
    }

    public void HandleFillRight(CubicacionViewModel? vm, DataGrid resourceGrid, System.Func<DataGridColumn, int> getSectorSlot)
    {
        if (vm is null || vm.IsReadOnly || vm.SelectedPartida is null) return;

        try
        {
            resourceGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            resourceGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }
        catch (System.Exception) 
        {
        }

        var selectedInfos = resourceGrid.SelectedCells.ToList();
        if (selectedInfos.Count == 0)
        {
            var currentInfo = resourceGrid.CurrentCell;
            if (currentInfo.IsValid)
                selectedInfos.Add(currentInfo);
        }

        if (selectedInfos.Count == 0) return;

        // Cells are grouped per row, and cells whose item is not a CubicacionRowVm are discarded.
        var rowsMap = selectedInfos
            .GroupBy(c => c.Item as CubicacionRowVm)
            .Where(g => g.Key is not null)
            .ToList();

        foreach (var rowGroup in rowsMap)
        {
            var row = rowGroup.Key!;
            // Only sector columns are kept, sorted by slot number rather than by on-screen order,
            // so the lowest selected slot becomes the source.
            var sectorCols = rowGroup
                .Select(c => (Column: c.Column, Slot: getSectorSlot(c.Column)))
                .Where(x => x.Slot >= 0 && x.Slot < CubicacionViewModel.MaximumSectorCount)
                .OrderBy(x => x.Slot)
                .ToList();

            if (sectorCols.Count == 0) continue;

            int sourceSlot;
            List<int> targetSlots;

            // A single sector cell copies into the next slot to its right, so slot 2 fills slot 3;
            // the last slot has no neighbour and that row is skipped.
            if (sectorCols.Count == 1)
            {
                sourceSlot = sectorCols[0].Slot;
                if (sourceSlot + 1 >= CubicacionViewModel.MaximumSectorCount) continue;
                targetSlots = new List<int> { sourceSlot + 1 };
            }
            else
            {
                sourceSlot = sectorCols[0].Slot;
                targetSlots = sectorCols.Skip(1).Select(x => x.Slot).ToList();
            }

            vm.ExecuteFillRight(row, sourceSlot, targetSlots);
        }
    }

    public void HandleRepeatMeasurement(
        CubicacionViewModel? vm,
        DataGrid resourceGrid,
        DataGridColumn cantidadColumn,
        System.Func<DataGridColumn, int> getSectorSlot)
    {
        // Nothing happens until RecordMeasurement has stored a value.
        if (vm is null || vm.IsReadOnly || vm.SelectedPartida is null || string.IsNullOrWhiteSpace(_lastEnteredMeasurement)) return;

        try
        {
            resourceGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            resourceGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }
        catch (System.Exception) { }

        // Repeat acts only on the focused cell, not on the whole selection.
        var cell = resourceGrid.CurrentCell;
        if (!cell.IsValid || cell.Item is not CubicacionRowVm row)
            return;

        var slot = getSectorSlot(cell.Column);
        if (slot >= 0 && slot < CubicacionViewModel.MaximumSectorCount)
        {
            vm.ExecuteRepeatMeasurement(row, slot, _lastEnteredMeasurement);
        }
        else if (cell.Column == cantidadColumn)
        {
            // For the cantidad column, the stored text must parse as a decimal under the current
            // culture or F4 does nothing; an undo point is pushed before the value changes.
            if (decimal.TryParse(_lastEnteredMeasurement, out var cant))
            {
                vm.PushUndoPoint("Repetir medición (F4)");
                row.Cantidad = cant;
                vm.OnRowEdited(row);
                vm.MarkDirty();
                vm.SaveStatusText = $"Cantidad repetida: '{cant}' (F4).";
            }
        }
    }
}
