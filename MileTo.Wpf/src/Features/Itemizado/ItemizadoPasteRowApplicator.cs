using System.Collections.Generic;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Itemizado;

/// <summary>
/// Aplica valores pegados desde portapapeles a una <see cref="ItemizadoRowVm"/>.
/// Compatibilidad: Item · Descripción · Und · Qtd · Ex.Q (orden original sin columnas W).
/// </summary>
internal static class ItemizadoPasteRowApplicator
{
    /// <summary>
    /// Column indices follow Item, Descripción, Und, Qtd, Ex.Q; any other index is ignored.
    /// </summary>
    public static void Apply(
        ItemizadoRowVm row,
        int columnIndex,
        string value,
        IReadOnlyList<ItemizadoRow> peers)
    {
        switch (columnIndex)
        {
            case 0:
                row.Item = value;
                // The code edit is committed against peers so it is checked against the other
                // rows.
                row.CommitItemEdit(peers);
                break;
            case 1:
                row.Descripcion = value;
                break;
            case 2:
                row.Unidad = value;
                break;
            case 3:
                // A quantity or exclusion value that fails to parse leaves the field unchanged
                // rather than clearing it.
                if (DataGridExcelNavigation.TryParseFlexibleDecimal(value, out var qty))
                    row.Cantidad = qty;
                break;
            case 4:
                if (ItemizadoPasteValueParser.TryParseExcluidoCubicacion(value, out var ex))
                    row.ExcluidoCubicacion = ex;
                break;
        }
    }
}
