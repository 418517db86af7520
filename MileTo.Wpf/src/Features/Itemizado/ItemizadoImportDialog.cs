using System.Windows;

namespace MileTo.Wpf.Features.Itemizado;

/// <summary>
/// Resultado de la confirmación mostrada antes de importar un itemizado al proyecto.
/// </summary>
/// <param name="Confirmed">Indica si el usuario confirmó la importación del itemizado.</param>
/// <param name="Rows">Filas aceptadas que deben incorporarse al proyecto.</param>
/// <param name="ImportedCount">Cantidad de filas válidas confirmadas para importar.</param>
/// <param name="RejectedCount">Cantidad de filas descartadas por el usuario o por validación.</param>
/// <param name="WarningCount">Cantidad de filas válidas con observaciones no bloqueantes.</param>
public sealed record ItemizadoImportResult(
    bool Confirmed,
    IReadOnlyList<ItemizadoRow> Rows,
    int ImportedCount,
    int RejectedCount,
    int WarningCount);

/// <summary>
/// Diálogo reutilizable para mostrar el preview de importación del itemizado.
/// </summary>
public static class ItemizadoImportDialog
{
    /// <summary>
    /// Muestra el preview para un plan de importación y devuelve las filas aceptadas.
    /// </summary>
    /// <param name="plan">Plan de importación ya construido.</param>
    public static ItemizadoImportResult ShowPreview(ItemizadoImportPlan plan)
    {
        var rows = ItemizadoImportPreviewService.CreateValidatedPreviewRows(plan.Rows)
            .Select(row => new ItemizadoImportRowVm(row))
            .ToList();

        var summary = $"{plan.Partidas:N0} partidas · {plan.Titulos:N0} títulos · {rows.Count:N0} filas detectadas";
        // Duplicate codes only add a note to the summary and do not block the import.
        if (ItemizadoImportValidation.HasDuplicatePartidaCodes(plan.Rows))
            summary += " · códigos WBS duplicados detectados";
        string? warning = null;
        // The replace warning appears only when the plan asks for confirmation and there are
        // existing rows to lose.
        if (plan.RequiresReplaceConfirmation && plan.CurrentRowCount > 0)
            warning = $"ADVERTENCIA: Reemplazar el itemizado actual ({plan.CurrentRowCount:N0} filas) eliminará todas las mediciones de cubicación y los APU asociados.";
        return Show(
            "Importar itemizado",
            summary,
            "Revise el itemizado detectado y confirme la importación.",
            warning,
            rows);
    }

    /// <summary>
    /// Muestra el preview para un pegado ya parseado y devuelve las filas aceptadas.
    /// </summary>
    /// <param name="title">Título visible del diálogo.</param>
    /// <param name="summary">Resumen del pegado detectado.</param>
    /// <param name="note">Nota complementaria para mostrar al usuario.</param>
    /// <param name="warning">Advertencia opcional asociada al pegado.</param>
    /// <param name="rows">Filas de preview que deben revisarse antes de confirmar.</param>
    public static ItemizadoImportResult ShowPreview(
        string title,
        string summary,
        string note,
        string? warning,
        List<ItemizadoImportRowVm> rows)
    {
        return Show(title, summary, note, warning, rows);
    }

    /// <summary>
    /// Muestra el preview y devuelve las filas aceptadas.
    /// </summary>
    /// <param name="title">Título visible del diálogo.</param>
    /// <param name="summary">Resumen del pegado detectado.</param>
    /// <param name="note">Nota complementaria para mostrar al usuario.</param>
    /// <param name="warning">Advertencia opcional asociada al pegado.</param>
    /// <param name="rows">Filas de preview que deben revisarse antes de confirmar.</param>
    public static ItemizadoImportResult Show(
        string title,
        string summary,
        string note,
        string? warning,
        List<ItemizadoImportRowVm> rows)
    {
        var dialog = new ItemizadoImportPreviewDialog(title, summary, note, warning, rows);
        // Without a main window the dialog has no owner, so CenterOwner has nothing to centre on.
        if (Application.Current?.MainWindow is not null)
            dialog.Owner = Application.Current.MainWindow;
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var confirmed = dialog.ShowDialog() == true;
        // Counts are taken from the preview rows after the dialog closes, so they reflect the
        // user's edits; rows lacking a preview of that type are skipped.
        var (importedCount, rejectedCount, warningCount) = ItemizadoImportSummary.CountPreviewRows(rows
            .Select(r => r.Preview)
            .OfType<ItemizadoImportPreviewRow>()
            .ToList());

        // On cancel the import count is reported as zero and no rows are returned, but the
        // rejected and warning counts are still kept.
        return confirmed
            ? new ItemizadoImportResult(true, dialog.AcceptedRows, importedCount, rejectedCount, warningCount)
            : new ItemizadoImportResult(false, Array.Empty<ItemizadoRow>(), 0, rejectedCount, warningCount);
    }
}
