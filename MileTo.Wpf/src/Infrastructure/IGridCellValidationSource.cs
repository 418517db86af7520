/*
 * Supplies an optional error message for a grid cell, by column key.
 */
namespace MileTo.Wpf.Infrastructure;

public interface IGridCellValidationSource
{
    string? GetCellError(string columnKey);
}
