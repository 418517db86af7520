/*
 * Previews parsed clipboard rows and returns the accepted ones only if the user confirms. The
 * constructor fills the header, the grid of per-row view models, the warnings list, the rejection
 * summary and the import button from the same parse result. The import handler copies the
 * non-rejected rows into RowsToImport and sets DialogResult. RowsToImport stays empty on cancel,
 * so callers should read it only after a true dialog result.
 */
using System.Windows;
using System.Windows.Media;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Dialog that shows a preview of pasted Excel data before importing it.
/// Displays parsed rows as a grid with status indicators
/// (✓ imported, ⚠ empty code, ✗ rejected) and lets the user confirm
/// or cancel the import.
/// </summary>
public partial class ExcelPastePreviewDialog : Window
{
    private readonly CubicacionClipboardParseResult parseResult;

    public IReadOnlyList<CubicacionClipboardRow> RowsToImport { get; private set; }
        = Array.Empty<CubicacionClipboardRow>();

    public bool HasWarnings => parseResult.Warnings.Count > 0;
    public bool HasRejected => parseResult.RejectedCount > 0;

    public ExcelPastePreviewDialog(CubicacionClipboardParseResult result)
    {
        parseResult = result;
        InitializeComponent();

        int total = result.Rows.Count;
        int rejected = result.RejectedCount;
        // Only rejected rows are subtracted, so rows with a blank code still count as accepted;
        // for example, 5 rows with 2 rejected gives 3.
        int accepted = total - rejected;

        // A plural suffix is added for any count other than 1, so zero also reads as plural.
        HeaderText.Text = $"{total} fila{(total != 1 ? "s" : "")} detectada{(total != 1 ? "s" : "")}" +
                          $" · {accepted} a importar" +
                          (rejected > 0 ? $" · {rejected} rechazada{(rejected != 1 ? "s" : "")}" : "");

        // Rejection is checked first, so a rejected row with a blank code shows ✗ in red rather
        // than ⚠.
        var previewRows = result.Rows.Select(r => new PastePreviewRowVm
        {
            StatusIcon = r.IsRejected ? "✗" : (string.IsNullOrWhiteSpace(r.Codigo) ? "⚠" : "✓"),
            StatusColor = r.IsRejected ? FindBrush("Brush.Red")
                        : string.IsNullOrWhiteSpace(r.Codigo) ? FindBrush("Brush.Amber")
                        : FindBrush("Brush.Green"),
            Codigo = r.Codigo,
            Descripcion = r.Descripcion,
            Unidad = r.Unidad,
            CantidadRaw = r.CantidadRaw,
            RejectionReason = r.RejectionReason,
            IsRejected = r.IsRejected,
            Source = r,
        }).ToList();

        PreviewGrid.ItemsSource = previewRows;
        WarningsList.ItemsSource = result.Warnings;

        if (rejected > 0)
        {
            // Only the first rejected row's reason is shown; a blank reason falls back to the
            // generic invalid-quantity text.
            var firstRejReason = result.Rows.FirstOrDefault(r => r.IsRejected)?.RejectionReason;
            RejectedText.Text = string.IsNullOrWhiteSpace(firstRejReason)
                ? $"{rejected} fila{(rejected != 1 ? "s" : "")} rechazada{(rejected != 1 ? "s" : "")} — cantidad no válida."
                : $"{rejected} fila{(rejected != 1 ? "s" : "")} en rojo — {firstRejReason}";
        }

        ImportButton.Content = $"Importar {accepted} fila{(accepted != 1 ? "s" : "")}";
        // Import is disabled when every row is rejected or no rows were parsed.
        ImportButton.IsEnabled = accepted > 0;
    }

    private void OnImportClick(object sender, RoutedEventArgs e)
    {
        RowsToImport = parseResult.Rows.Where(r => !r.IsRejected).ToList();
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// A missing resource, or one that is not a Brush, falls back to Transparent instead of
    /// throwing.
    /// </summary>
    private static Brush FindBrush(string key) =>
        System.Windows.Application.Current.TryFindResource(key) as Brush ?? Brushes.Transparent;
}
