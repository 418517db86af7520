/*
 * Shows a grid of Excel sheet summaries, preselects the most promising one, and displays its
 * sample rows as a preview table. The constructor wraps each summary in a SheetItemVm and orders
 * them to pick the default: sheets with a header match first, then the most estimated item rows.
 * Selection changes keep SelectedSheet and the preview in step. Accept or double-click closes with
 * a true result, and Prompt returns the chosen summary only in that case.
 */
using System.Data;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;


namespace MileTo.Wpf.Features.Itemizado;

public sealed partial class SelectExcelSheetDialog : Window
{
    /// <summary>
    /// Assigned only in the selection, double-click and accept handlers, so callers should read it
    /// through Prompt rather than directly after construction.
    /// </summary>
    public ExcelSheetSummary SelectedSheet { get; private set; } = null!;

    public SelectExcelSheetDialog(IReadOnlyList<ExcelSheetSummary> sheets, string filePath)
    {
        InitializeComponent();
        var fileName = System.IO.Path.GetFileName(filePath);
        FileSubtitleText.Text = $"Archivo: {fileName} · Seleccione la pestaña que desea cargar:";
        
        var items = sheets.Select(s => new SheetItemVm(s)).ToList();
        SheetsGrid.ItemsSource = items;

        // Auto-seleccionar la pestaña más prometedora (con header match y más filas)
        var bestMatch = items
            .OrderByDescending(i => i.Summary.HasHeaderMatch)
            .ThenByDescending(i => i.Summary.EstimatedItemRows)
            .FirstOrDefault();

        // bestMatch is null only when sheets is empty; then nothing is preselected and the preview
        // stays unset.
        if (bestMatch != null)
        {
            SheetsGrid.SelectedItem = bestMatch;
            UpdatePreview(bestMatch.Summary);
        }
    }

    /// <summary>
    /// Returns null when the dialog is cancelled, closed from the title bar, or accepted with no
    /// row selected.
    /// </summary>
    public static ExcelSheetSummary? Prompt(IReadOnlyList<ExcelSheetSummary> sheets, string filePath)
    {
        var dlg = new SelectExcelSheetDialog(sheets, filePath);
        if (System.Windows.Application.Current?.MainWindow != null)
        {
            dlg.Owner = System.Windows.Application.Current.MainWindow;
        }

        // ShowDialog blocks until the window closes; a false or null result both map to a null
        // return.
        var result = dlg.ShowDialog();
        if (result == true)
        {
            return dlg.SelectedSheet;
        }

        return null;
    }

    private void SheetsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (SheetsGrid.SelectedItem is SheetItemVm vm)
        {
            SelectedSheet = vm.Summary;
            UpdatePreview(vm.Summary);
        }
    }

    private void SheetsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SheetsGrid.SelectedItem is SheetItemVm vm)
        {
            SelectedSheet = vm.Summary;
            DialogResult = true;
            Close();
        }
    }

    /// <summary>
    /// Sizes the table to the widest sample row: rows of lengths 3 and 5 give columns Col1 to Col5.
    /// </summary>
    private void UpdatePreview(ExcelSheetSummary sheet)
    {
        var dataTable = new DataTable();
        int maxCols = 0;
        foreach (var row in sheet.SampleRows)
        {
            if (row.Count > maxCols) maxCols = row.Count;
        }

        // Zero when SampleRows is empty or every row is empty, so the preview is cleared instead
        // of showing a column-less table.
        if (maxCols == 0)
        {
            PreviewSampleGrid.ItemsSource = null;
            return;
        }

        for (int i = 0; i < maxCols; i++)
        {
            dataTable.Columns.Add($"Col{i + 1}");
        }

        foreach (var row in sheet.SampleRows)
        {
            var dr = dataTable.NewRow();
            // Cells past the end of a shorter row stay DBNull and render blank.
            for (int i = 0; i < row.Count; i++)
            {
                dr[i] = row[i];
            }
            dataTable.Rows.Add(dr);
        }

        PreviewSampleGrid.ItemsSource = dataTable.DefaultView;
    }

    private void AcceptButton_Click(object sender, RoutedEventArgs e)
    {
        if (SheetsGrid.SelectedItem is SheetItemVm vm)
        {
            SelectedSheet = vm.Summary;
            DialogResult = true;
            Close();
        }
        else
        {
            // Accepting with no selected row behaves like cancel.
            DialogResult = false;
            Close();
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    public sealed class SheetItemVm
    {
        public ExcelSheetSummary Summary { get; }
        public string Name => Summary.Name;
        public string RowCountDisplay => $"{Summary.RowCount:N0}";
        /// <summary>
        /// Without a header match the estimate is shown as a dash instead of its number.
        /// </summary>
        public string EstimatedDisplay => Summary.HasHeaderMatch ? $"{Summary.EstimatedItemRows:N0}" : "—";
        public string BadgeText => Summary.HasHeaderMatch ? "⭐ Itemizado" : "Hoja de datos";
        /// <summary>
        /// A new brush is built on every read of this property.
        /// </summary>
        public Brush BadgeBackground => Summary.HasHeaderMatch 
            ? new SolidColorBrush(Color.FromArgb(40, 37, 99, 235)) // Azul translúcido
            : new SolidColorBrush(Color.FromArgb(20, 150, 150, 150)); // Gris neutro
        public Brush BadgeForeground => Summary.HasHeaderMatch 
            ? new SolidColorBrush(Color.FromRgb(59, 130, 246)) 
            : new SolidColorBrush(Color.FromRgb(156, 163, 175));

        public SheetItemVm(ExcelSheetSummary summary)
        {
            Summary = summary;
        }
    }
}
