/*
 * Shows imported itemizado rows in an editable grid, lets the user correct them, and returns the
 * rows that are not rejected. The constructor binds the shared row list to the grid and computes
 * the first counts. Each committed cell edit revalidates the edited row, recomputes duplicate
 * flags across all rows and calls UpdateState, which sets the Accept button, the banner and the
 * Fix button. OnFixClick applies confirmed batch corrections through the same row methods. Accept
 * is reached from the button or the Enter key; it maps the rows to ItemizadoRow and sets
 * DialogResult, so callers read AcceptedRows, RejectedCount and WarningCount after the dialog
 * closes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MileTo.Wpf.Features.Itemizado;

public partial class ItemizadoImportPreviewDialog : Window
{
    /// <summary>
    /// The same list instance is the grid's ItemsSource, so grid edits and fixes change these
    /// view-models in place.
    /// </summary>
    private readonly List<ItemizadoImportRowVm> _rows;

    /// <summary>
    /// Stays empty unless Accept runs, so a cancelled dialog leaves it empty.
    /// </summary>
    public IReadOnlyList<ItemizadoRow> AcceptedRows { get; private set; } = System.Array.Empty<ItemizadoRow>();
    public int RejectedCount { get; private set; }
    public int WarningCount { get; private set; }

    public ItemizadoImportPreviewDialog(string title, string summary, string note, string warning, List<ItemizadoImportRowVm> rows)
    {
        _rows = rows;
        InitializeComponent();
        Title = title;
        SummaryText.Text = summary;
        NoteText.Text = note;
        if (!string.IsNullOrWhiteSpace(warning))
        {
            WarningText.Text = warning;
            WarningText.Visibility = Visibility.Visible;
        }

        PreviewGrid.ItemsSource = _rows;
        PreviewGrid.CellEditEnding += OnCellEditEnding;

        UpdateState();

        // Enter accepts only with no modifiers, only when Accept is enabled, and not while a
        // TextBox has focus, so Enter inside an edited cell stays with the editor.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None)
                return;
            if (!AcceptButton.IsEnabled)
                return;
            if (Keyboard.FocusedElement is TextBox)
                return;

            e.Handled = true;
            Accept();
        };
    }

    private void OnAcceptClick(object sender, RoutedEventArgs e) => Accept();

    private void Accept()
    {
        // Checked again here because both the Enter handler and the button reach this method.
        if (!AcceptButton.IsEnabled)
            return;

        AcceptedRows = _rows
            .Where(r => !r.IsRejected)
            .Select(r => r.ToRow())
            .ToList();
        // Setting DialogResult closes the modally shown dialog.
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnFixClick(object sender, RoutedEventArgs e)
    {
        var changes = new List<(ItemizadoImportRowVm Row, string Label)>();
        foreach (var row in _rows)
        {
            // The else branch keeps one change per row: a row with a negative quantity and no code
            // gets only the quantity correction in this pass.
            if (row.Cantidad < 0)
                changes.Add((row, $"{row.Item}: cantidad {row.Cantidad} -> 0"));
            else if (string.IsNullOrWhiteSpace(row.Item))
                changes.Add((row, "Sin código: se aplicará '(sin código)'"));
        }

        if (changes.Count == 0)
            return;

        var preview = string.Join(
            System.Environment.NewLine,
            changes.Select(c => c.Label).Take(6));
        // The preview lists at most six labels; for example, 9 changes show 6 lines plus "... y 3
        // cambio(s) adicional(es).".
        if (changes.Count > 6)
            preview += $"{System.Environment.NewLine}... y {changes.Count - 6} cambio(s) adicional(es).";

        if (!Infrastructure.WpfDialogService.Confirm(
                "Aplicar corrección sugerida",
                $"Se aplicarán {changes.Count} corrección(es) trazables:{System.Environment.NewLine}{System.Environment.NewLine}{preview}{System.Environment.NewLine}{System.Environment.NewLine}¿Confirmas aplicar estos cambios?",
                true))
            return;

        // Each condition is tested again so that each row receives the fix its label announced.
        foreach (var (row, _) in changes)
        {
            if (row.Cantidad < 0)
                row.FixQuantity();
            else if (string.IsNullOrWhiteSpace(row.Item))
                row.FixEmptyCode();
        }

        UpdateState();
        // Redraws cells whose values changed outside the grid's own edit path.
        PreviewGrid.Items.Refresh();
    }

    private void OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit)
            return;

        if (e.Row.Item is ItemizadoImportRowVm row)
            row.Revalidate();

        // Duplicate codes depend on every row, so one edit can change the flags and status of
        // other rows; for that reason all rows are notified again.
        RefreshDuplicateFlags();
        UpdateState();
    }

    private void RefreshDuplicateFlags()
    {
        var previewRows = _rows
            .Select(r => r.Preview)
            .Where(p => p != null)
            .Cast<ItemizadoImportPreviewRow>()
            .ToList();
        // Rows built without a preview row are left out, and with none there is nothing to
        // recompute.
        if (previewRows.Count == 0)
            return;

        ItemizadoImportPreviewService.RefreshDuplicateFlags(previewRows);

        foreach (var row in _rows)
            row.NotifyValidationChanged();
    }

    private void UpdateState()
    {
        // The first count already leaves out rejected rows, so it is the importable count itself.
        var (importable, rejected, warnings) = ItemizadoImportSummary.CountPreviewRows(_rows
            .Select(r => r.Preview)
            .Where(p => p != null)
            .Cast<ItemizadoImportPreviewRow>()
            .ToList());
        RejectedCount = rejected;
        WarningCount = warnings;
        // The row count appears on the button only when some rows will be dropped; for example, 12
        // importable and 3 rejected give "Aceptar (12 filas)".
        AcceptButton.Content = rejected > 0 ? $"Aceptar ({importable:N0} filas)" : "Aceptar";
        // Accept needs at least one importable row, and rows without a preview row add nothing to
        // these counts.
        AcceptButton.IsEnabled = importable > 0;

        // Rejections take precedence over warnings in the single banner.
        if (rejected > 0)
        {
            RejectedBanner.Style = (Style)FindResource("Dialog.Banner.Error");
            RejectedText.Foreground = (System.Windows.Media.Brush)FindResource("Brush.Red");
            RejectedText.Text = $"✗ {rejected} fila(s) rechazada(s) — descripción requerida. Edítelas manualmente para continuar.";
            RejectedBanner.Visibility = Visibility.Visible;
        }
        else if (warnings > 0)
        {
            RejectedBanner.Style = (Style)FindResource("Dialog.Banner.Warning");
            RejectedText.Foreground = (System.Windows.Media.Brush)FindResource("Brush.Amber");
            RejectedText.Text = $"⚠ {warnings} fila(s) con advertencia(s) (importables). Revísalas antes de confirmar.";
            RejectedBanner.Visibility = Visibility.Visible;
        }
        else
        {
            RejectedBanner.Visibility = Visibility.Collapsed;
        }

        // Matches the conditions OnFixClick acts on, except that title rows with an empty code do
        // not make the button visible on their own.
        var hasCorrectable = _rows.Any(r => r.Cantidad < 0 || (string.IsNullOrWhiteSpace(r.Item) && !r.EsTitulo));
        FixButton.Visibility = hasCorrectable ? Visibility.Visible : Visibility.Collapsed;
    }
}
