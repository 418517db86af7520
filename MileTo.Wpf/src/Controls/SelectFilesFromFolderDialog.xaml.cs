/*
 * Lists the files in a folder, optionally including subfolders, lets the user tick which ones to
 * import and previews the highlighted file. RescanFiles rebuilds allItems from disk. ApplyFilter
 * shows a subset of those same item objects in the list, so ticks live on the items and survive
 * filter changes but not a rescan. Highlighting a row calls LoadFilePreview, which renders a PDF
 * page or an image under a cancellation token that is replaced on each load so stale results are
 * dropped. OnAccept reads the ticks from allItems and closes the dialog only when at least one
 * file is ticked.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MileTo.Wpf;
using MileTo.Wpf.Infrastructure;

using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace MileTo.Wpf.Controls;

/// <summary>
/// Diálogo para escanear una carpeta y marcar con checkboxes los archivos a
/// importar como antecedentes. Muestra vista previa dinámica del archivo seleccionado.
/// </summary>
public partial class SelectFilesFromFolderDialog : Window
{
    private readonly string folderPath;
    /// <summary>
    /// Every file found by the last scan, in display order; the filtered list and the selection
    /// count both draw on these same objects.
    /// </summary>
    private SelectableFileItem[] allItems = [];
    private string? currentPreviewPath;
    /// <summary>
    /// Zero-based page of the PDF in the preview; totalPreviewPages stays 0 for anything that is
    /// not a rendered PDF.
    /// </summary>
    private int currentPreviewPage;
    private int totalPreviewPages;
    /// <summary>
    /// Belongs to the most recent preview load; cancelling it makes any render still in flight,
    /// including ones started by the page buttons, discard its result.
    /// </summary>
    private CancellationTokenSource? previewCts;

    /// <summary>
    /// Full paths of the ticked files, empty unless OnAccept found ticked files.
    /// </summary>
    public string[] SelectedFiles { get; private set; } = [];

    public SelectFilesFromFolderDialog(string folderPath, string title)
    {
        InitializeComponent();
        TitleBlock.Text = title;
        FolderPathBlock.Text = $"Carpeta: {folderPath}";
        // RescanFiles below reads folderPath, so it has to be assigned before that call.
        this.folderPath = folderPath;

        RescanFiles();
    }

    // ────────────────────────────────────────────────────────────────
    //  FILE LIST
    // ────────────────────────────────────────────────────────────────
    private void RescanFiles()
    {
        // The checkbox is read on every scan, so toggling it changes what the next scan covers.
        var searchOption = IncludeSubfoldersBox.IsChecked == true
            ? SearchOption.AllDirectories
            : SearchOption.TopDirectoryOnly;

        // A missing folder yields an empty list rather than an exception, which ends in the
        // cleared preview below. Sorting by relative path ignoring case puts "a.pdf" before
        // "Planos\b.pdf", since 'A' sorts before 'P'.
        var paths = Directory.Exists(folderPath)
            ? Directory.GetFiles(folderPath, "*", searchOption)
                .OrderBy(f => Path.GetRelativePath(folderPath, f), StringComparer.OrdinalIgnoreCase)
                .ToArray()
            : [];

        // New item objects are created on each scan, so ticks from a previous scan are lost.
        allItems = paths
            .Select(f => new SelectableFileItem(f, Path.GetRelativePath(folderPath, f)))
            .ToArray();

        // Populate extension filter
        var exts = allItems
            .Select(x => x.Extension)
            .Where(e => !string.IsNullOrEmpty(e))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(e => e, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Extensions are deduplicated ignoring case, so two spellings that differ only in case
        // give one entry. The first entry is a sentinel that ApplyFilter treats as no filter, so
        // the two strings must stay identical.
        ExtensionFilterBox.ItemsSource = new[] { "Todas las extensiones" }.Concat(exts).ToArray();
        ExtensionFilterBox.SelectedIndex = 0;

        // Resets the list to every file explicitly, independent of the combo box selection just
        // made.
        ApplyFilter(null);
        UpdateSelectionCount();

        // Auto-select first item to show preview
        if (allItems.Length > 0)
        {
            FilesList.SelectedIndex = 0;
        }
        else
        {
            // With no files there is nothing to highlight, so the preview is reset directly and
            // any pending load is cancelled.
            ClearPreview();
        }
    }

    private void OnIncludeSubfoldersChanged(object sender, RoutedEventArgs e)
        => RescanFiles();

    private void OnExtensionFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        var selectedExt = ExtensionFilterBox.SelectedItem as string;
        ApplyFilter(selectedExt);
    }

    private void ApplyFilter(string? extension)
    {
        // Null, empty and the sentinel all mean every item; otherwise only items whose extension
        // equals the chosen one, ignoring case, are kept.
        var source = string.IsNullOrEmpty(extension) || extension == "Todas las extensiones"
            ? allItems
            : allItems.Where(x => string.Equals(x.Extension, extension, StringComparison.OrdinalIgnoreCase)).ToArray();

        // The collection wraps the same item objects as allItems, so ticks made in a filtered view
        // stay on the items when the filter changes.
        FilesList.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<SelectableFileItem>(source);
        UpdateSelectionCount();
    }

    private void UpdateSelectionCount()
    {
        // Counts over allItems, not the filtered list, so ticked files hidden by the filter still
        // count, e.g. "3 de 10" while only 4 rows are visible.
        var selected = allItems.Count(x => x.IsSelected);
        var total = allItems.Length;
        SelectionCountBlock.Text = $"{selected} de {total} archivos seleccionados";
    }

    /// <summary>Manejador para cuando un checkbox cambia (desde XAML helper).</summary>
    public void OnItemCheckboxClicked(object sender, RoutedEventArgs e)
    {
        UpdateSelectionCount();
    }

    private void OnSelectedFileChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, as when the list is emptied, resets the preview.
        if (FilesList.SelectedItem is SelectableFileItem item)
        {
            LoadFilePreview(item.FullPath, item.Name, item.SizeText, item.ExtensionBadge);
        }
        else
        {
            ClearPreview();
        }
    }

    // ────────────────────────────────────────────────────────────────
    //  PREVIEW LOGIC
    // ────────────────────────────────────────────────────────────────
    private async void LoadFilePreview(string path, string displayName, string sizeText, string badge)
    {
        // The previous load is cancelled first, so its pending checks see a cancelled token and
        // leave the new preview alone.
        previewCts?.Cancel();
        previewCts?.Dispose();
        previewCts = new CancellationTokenSource();
        var ct = previewCts.Token;

        // Paging state is reset here and set again only if the PDF render succeeds.
        currentPreviewPath = path;
        currentPreviewPage = 0;
        totalPreviewPages = 0;

        // Update Preview UI meta
        PreviewNameBlock.Text = displayName;
        PreviewMetaBlock.Text = $"{badge} · {sizeText}";

        // The extension is taken without its dot and uppercased, so "plano.Pdf" gives "PDF" for
        // the checks below.
        var ext = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
        PreviewImageCtrl.Source = null;
        PreviewImageCtrl.Visibility = Visibility.Collapsed;
        // The loading placeholder stays until a render replaces it or the fallback text below
        // overwrites it.
        PreviewPlaceholder.Visibility = Visibility.Visible;
        PageControlsPanel.Visibility = Visibility.Collapsed;
        PlaceholderTitle.Text = "Cargando vista previa...";
        PlaceholderSubtitle.Text = "Procesando plano técnico";

        try
        {
            if (string.Equals(ext, "PDF", StringComparison.OrdinalIgnoreCase))
            {
                // Always renders the first page; the result also carries the page count that
                // drives the paging buttons.
                var result = await PdfPageRenderer.RenderPageAsync(path, 0, 110, ct);
                // Checked after each await because a newer selection may have replaced this load
                // while rendering.
                if (ct.IsCancellationRequested) return;

                totalPreviewPages = result.PageCount;
                // A null image falls through to the placeholder below.
                if (result.Image != null)
                {
                    PreviewImageCtrl.Source = result.Image;
                    PreviewImageCtrl.Visibility = Visibility.Visible;
                    PreviewPlaceholder.Visibility = Visibility.Collapsed;

                    // Single-page PDFs keep the page controls hidden.
                    if (totalPreviewPages > 1)
                    {
                        PageControlsPanel.Visibility = Visibility.Visible;
                        UpdatePageIndicator();
                    }
                    return;
                }
            }
            else if (ext is "PNG" or "JPG" or "JPEG" or "BMP")
            {
                // The image is decoded on a worker thread. OnLoad reads the whole file during
                // EndInit, and Freeze makes the bitmap usable from the UI thread.
                var bitmap = await Task.Run(() =>
                {
                    try
                    {
                        var bmp = new System.Windows.Media.Imaging.BitmapImage();
                        bmp.BeginInit();
                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bmp.UriSource = new Uri(path);
                        bmp.EndInit();
                        bmp.Freeze();
                        return bmp;
                    }
                    catch { return null!; }
                }, ct);

                if (ct.IsCancellationRequested) return;

                if (bitmap != null)
                {
                    PreviewImageCtrl.Source = bitmap;
                    PreviewImageCtrl.Visibility = Visibility.Visible;
                    PreviewPlaceholder.Visibility = Visibility.Collapsed;
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            return; // Cancelled dynamically
        }
        catch
        {
            // Fallback to placeholder
        }

        // A cancelled load leaves the UI to the load that replaced it, even on the fallback path.
        if (ct.IsCancellationRequested) return;

        // Fallback placeholder state for DWG/DXF or errors
        PreviewImageCtrl.Source = null;
        PreviewImageCtrl.Visibility = Visibility.Collapsed;
        PreviewPlaceholder.Visibility = Visibility.Visible;
        PageControlsPanel.Visibility = Visibility.Collapsed;

        // DWG and DXF get CAD wording; any other extension, or a PDF or image that failed to load,
        // gets the generic text.
        if (ext is "DWG" or "DXF")
        {
            PlaceholderTitle.Text = "Plano CAD (AutoCAD)";
            PlaceholderSubtitle.Text = "Se vinculará y abrirá en su visor CAD";
        }
        else
        {
            PlaceholderTitle.Text = "Documento técnico";
            PlaceholderSubtitle.Text = "Formato de antecedente";
        }
    }

    private void ClearPreview()
    {
        // Cancels without disposing, and the next LoadFilePreview disposes and replaces the
        // source. Clearing the path makes both page handlers do nothing.
        previewCts?.Cancel();
        currentPreviewPath = null;
        PreviewNameBlock.Text = "Seleccione un archivo";
        PreviewMetaBlock.Text = "Para ver su contenido";
        PreviewImageCtrl.Source = null;
        PreviewImageCtrl.Visibility = Visibility.Collapsed;
        PreviewPlaceholder.Visibility = Visibility.Visible;
        PlaceholderTitle.Text = "Sin selección";
        PlaceholderSubtitle.Text = "Elija un plano de la lista";
        PageControlsPanel.Visibility = Visibility.Collapsed;
    }

    // ────────────────────────────────────────────────────────────────
    //  PAGINATION CONTROLS
    // ────────────────────────────────────────────────────────────────
    private void UpdatePageIndicator()
    {
        // The page is stored zero-based and shown one-based: page 0 of 3 shows "1 / 3" with Prev
        // disabled, and page 2 shows "3 / 3" with Next disabled.
        PageIndicatorBlock.Text = $"{currentPreviewPage + 1} / {totalPreviewPages}";
        PrevPageBtn.IsEnabled = currentPreviewPage > 0;
        NextPageBtn.IsEnabled = currentPreviewPage < totalPreviewPages - 1;
    }

    private async void OnPrevPage(object sender, RoutedEventArgs e)
    {
        if (currentPreviewPage > 0 && currentPreviewPath != null)
        {
            // The indicator updates before rendering, so the number changes at once and the image
            // follows when the render ends.
            currentPreviewPage--;
            UpdatePageIndicator();
            // The current load's token is checked after rendering, so a result that arrives after
            // another file is selected is discarded.
            var ct = previewCts?.Token ?? CancellationToken.None;
            var result = await PdfPageRenderer.RenderPageAsync(currentPreviewPath, currentPreviewPage, 110);
            if (ct.IsCancellationRequested) return;
            if (result.Image != null)
            {
                PreviewImageCtrl.Source = result.Image;
            }
        }
    }

    private async void OnNextPage(object sender, RoutedEventArgs e)
    {
        // The guard mirrors the Next button's enabled rule, and a null path after ClearPreview
        // blocks paging a preview that is gone.
        if (currentPreviewPage < totalPreviewPages - 1 && currentPreviewPath != null)
        {
            currentPreviewPage++;
            UpdatePageIndicator();
            var ct = previewCts?.Token ?? CancellationToken.None;
            var result = await PdfPageRenderer.RenderPageAsync(currentPreviewPath, currentPreviewPage, 110);
            if (ct.IsCancellationRequested) return;
            if (result.Image != null)
            {
                PreviewImageCtrl.Source = result.Image;
            }
        }
    }

    // ────────────────────────────────────────────────────────────────
    //  TOOLBAR ACTIONS
    // ────────────────────────────────────────────────────────────────
    private void OnSelectAll(object sender, RoutedEventArgs e)
    {
        // Only rows in the current filter are ticked; items hidden by the extension filter keep
        // their state.
        if (FilesList.ItemsSource is System.Collections.ObjectModel.ObservableCollection<SelectableFileItem> items)
        {
            foreach (var item in items)
                item.IsSelected = true;
        }
        UpdateSelectionCount();
    }

    private void OnDeselectAll(object sender, RoutedEventArgs e)
    {
        // Likewise, only visible rows are unticked.
        if (FilesList.ItemsSource is System.Collections.ObjectModel.ObservableCollection<SelectableFileItem> items)
        {
            foreach (var item in items)
                item.IsSelected = false;
        }
        UpdateSelectionCount();
    }

    private void OnAccept(object sender, RoutedEventArgs e)
    {
        // Reads from allItems, so ticked files hidden by the current filter are still included.
        SelectedFiles = allItems
            .Where(x => x.IsSelected)
            .Select(x => x.FullPath)
            .ToArray();

        if (SelectedFiles.Length == 0)
        {
            // The dialog stays open so the user can tick files or cancel.
            WpfDialogService.InfoModal(
                "Agregar antecedente",
                "Seleccione al menos un archivo con la casilla de verificación, o pulse Cancelar.");
            return;
        }

        // Setting DialogResult closes the modal window and returns true to the caller of
        // ShowDialog.
        DialogResult = true;
    }
}
