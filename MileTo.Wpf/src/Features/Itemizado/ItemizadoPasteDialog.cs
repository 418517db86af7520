/*
 * Builds the summary, note and warning texts for pasted itemizado rows, wraps the rows in
 * validated preview view-models, and opens the unified import dialog, returning that dialog's
 * result.
 */
using System.Collections.Generic;
using System.Linq;

namespace MileTo.Wpf.Features.Itemizado;

/// <summary>
/// Wrapper de compatibilidad — delega al <see cref="ItemizadoImportDialog"/> unificado.
/// </summary>
public static class ItemizadoPasteDialog
{
    public static ItemizadoImportResult ShowPreview(
        PegarItemizadoResult result,
        ItemizadoImportPlan? plan)
    {
        // Without a plan no dialog opens, and the result reports not accepted with an empty row
        // list and zero counts.
        if (plan == null)
            return new ItemizadoImportResult(false, new List<ItemizadoRow>(), 0, 0, 0);

        var totalPartidas = result.Rows.Count(r => !r.EsTitulo);
        var totalTitulos = result.Rows.Count(r => r.EsTitulo);
        // For example, 10 partidas and 2 títulos give "10 partidas y 2 títulos detectados".
        var summary = totalTitulos > 0
            ? $"{totalPartidas:N0} partidas y {totalTitulos:N0} títulos detectados"
            : $"{totalPartidas:N0} partidas detectadas";
        if (ItemizadoImportValidation.HasDuplicatePartidaCodes(result.Rows))
            summary += " · códigos WBS duplicados detectados";
        var note = string.IsNullOrWhiteSpace(result.ColumnMap)
            ? "Revise las filas antes de pegar en el itemizado."
            : result.ColumnMap!;
        // Stays null when the paste produced no warning text.
        var warning = string.IsNullOrWhiteSpace(result.Warning) ? null : "Advertencia: " + result.Warning;

        // The rows go through the preview service, so each view-model here uses the delegating
        // mode.
        var rows = ItemizadoImportPreviewService.CreateValidatedPreviewRows(result.Rows)
            .Select(p => new ItemizadoImportRowVm(p))
            .ToList();

        return ItemizadoImportDialog.Show("Vista previa de pegado", summary, note, warning, rows);
    }
}
