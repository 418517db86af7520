/*
 * Holds the preview-panel state for whichever record is currently selected: a file-type badge, a
 * size text, an existence flag, and a rendered image with page navigation for PDFs.
 * UpdateFilePreview is the entry point on each selection change; it reads the selected row through
 * the injected delegate, settles the empty or missing-file cases at once, and otherwise starts an
 * asynchronous load through LoadCurrentPagePreview. The previous/next commands move
 * currentPreviewPageIndex and reload the same file, and a shared CancellationTokenSource makes
 * each new load supersede the one before, so only the latest request writes its results. After any
 * change to the page fields the paging commands are re-evaluated so bound buttons enable and
 * disable correctly.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Documents;

public sealed class DocumentsPreviewCoordinator : ObservableObject
{
    private ImageSource? previewImage;
    private bool hasPreviewImage;
    private bool isPreviewLoading;
    private string selectedFileExtensionBadge = "DOC";
    private string selectedFileSizeText = "";
    private bool selectedFileExists;
    private bool isPdfMultiPage;
    
    private int currentPreviewPageIndex;
    private int totalPreviewPages;
    private string previewPageIndicator = "1 / 1";

    private CancellationTokenSource? previewCts;
    /// <summary>
    /// The delegate is called afresh in each operation, so the coordinator always acts on the
    /// current selection instead of holding a copy of the row.
    /// </summary>
    private readonly Func<AntecedenteRowVm?> getSelectedRow;

    public DocumentsPreviewCoordinator(Func<AntecedenteRowVm?> getSelectedRow)
    {
        this.getSelectedRow = getSelectedRow ?? throw new ArgumentNullException(nameof(getSelectedRow));

        // These predicates read plain fields that raise no change notifications, which is why
        // RaisePagingCommands must be called after every change to the page index or page count.
        PreviousPreviewPageCommand = new RelayCommand(PreviousPreviewPage, () => currentPreviewPageIndex > 0);
        NextPreviewPageCommand = new RelayCommand(NextPreviewPage, () => currentPreviewPageIndex < totalPreviewPages - 1);
    }

    public ImageSource? PreviewImage
    {
        get => previewImage;
        private set => SetProperty(ref previewImage, value);
    }

    public bool HasPreviewImage
    {
        get => hasPreviewImage;
        private set => SetProperty(ref hasPreviewImage, value);
    }

    public bool IsPreviewLoading
    {
        get => isPreviewLoading;
        private set => SetProperty(ref isPreviewLoading, value);
    }

    public string SelectedFileExtensionBadge
    {
        get => selectedFileExtensionBadge;
        private set => SetProperty(ref selectedFileExtensionBadge, value);
    }

    public string SelectedFileSizeText
    {
        get => selectedFileSizeText;
        private set => SetProperty(ref selectedFileSizeText, value);
    }

    public bool SelectedFileExists
    {
        get => selectedFileExists;
        private set => SetProperty(ref selectedFileExists, value);
    }

    public bool IsPdfMultiPage
    {
        get => isPdfMultiPage;
        private set => SetProperty(ref isPdfMultiPage, value);
    }

    public string PreviewPageIndicator
    {
        get => previewPageIndicator;
        private set => SetProperty(ref previewPageIndicator, value);
    }

    public RelayCommand PreviousPreviewPageCommand { get; }
    public RelayCommand NextPreviewPageCommand { get; }

    public void UpdateFilePreview()
    {
        // Cancelling first means a load still running for the previous selection cannot overwrite
        // the empty or missing-file state set by the early returns below.
        previewCts?.Cancel();

        var selected = getSelectedRow();
        var path = selected?.RutaArchivo;

        if (string.IsNullOrWhiteSpace(path))
        {
            // Sin archivo adjunto: mostrar estado vacío
            PreviewImage = null;
            HasPreviewImage = false;
            IsPreviewLoading = false;
            // With no file, the badge comes from the record type, for example "pdf" becomes "PDF",
            // or "DOC" when the type is also null.
            SelectedFileExtensionBadge = selected?.Tipo?.ToUpperInvariant() ?? "DOC";
            SelectedFileSizeText = "Sin archivo adjunto";
            SelectedFileExists = false;
            IsPdfMultiPage = false;
            totalPreviewPages = 0;
            currentPreviewPageIndex = 0;
            PreviewPageIndicator = "";
            RaisePagingCommands();
            return;
        }

        // For "plano.pdf" this yields "PDF"; a path without an extension gives an empty string,
        // which the badge shows as "DOC".
        var ext = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
        SelectedFileExtensionBadge = string.IsNullOrWhiteSpace(ext) ? "DOC" : ext;

        // The badge stays set from the path even when the file is gone, so the panel can still
        // show the expected type.
        if (!File.Exists(path))
        {
            PreviewImage = null;
            HasPreviewImage = false;
            IsPreviewLoading = false;
            SelectedFileSizeText = "Archivo no encontrado";
            SelectedFileExists = false;
            IsPdfMultiPage = false;
            totalPreviewPages = 0;
            currentPreviewPageIndex = 0;
            PreviewPageIndicator = "";
            RaisePagingCommands();
            return;
        }

        SelectedFileExists = true;
        try
        {
            var info = new FileInfo(path);
            // Files of 1 MiB or more show megabytes with one decimal, for example 1,572,864 bytes
            // gives "1.5 MB"; smaller ones show whole kilobytes, so 5,000 bytes gives "5 KB".
            // Separators follow the current culture.
            SelectedFileSizeText = info.Length >= 1024 * 1024
                ? $"{info.Length / 1048576.0:N1} MB"
                : $"{info.Length / 1024.0:N0} KB";
        }
        catch
        {
            // If the size cannot be read, the file is still reported as available instead of
            // failing the whole preview.
            SelectedFileSizeText = "Disponible";
        }

        // A new selection always starts at the first page.
        currentPreviewPageIndex = 0;
        LoadCurrentPagePreview(path, ext);
    }

    /// <summary>
    /// As an async void method its callers do not wait for it, so every exception has to be handled
    /// inside; the token is copied to a local so later checks refer to this call's request even
    /// after a newer call replaces the field.
    /// </summary>
    private async void LoadCurrentPagePreview(string path, string ext)
    {
        previewCts?.Cancel();
        previewCts?.Dispose();
        previewCts = new CancellationTokenSource();
        var ct = previewCts.Token;

        try
        {
            if (string.Equals(ext, "PDF", StringComparison.OrdinalIgnoreCase))
            {
                IsPreviewLoading = true;
                PreviewImage = null;
                HasPreviewImage = false;
                
                var result = await PdfPageRenderer.RenderPageAsync(path, currentPreviewPageIndex, 110, ct);
                // When a newer load has started, this stale result is dropped so it cannot replace
                // the newer page.
                if (ct.IsCancellationRequested) return;

                totalPreviewPages = result.PageCount;
                IsPdfMultiPage = totalPreviewPages > 1;
                // With index 1 of 5 pages this shows "2 / 5"; a page count of zero falls back to
                // "1 / 1".
                PreviewPageIndicator = totalPreviewPages > 0 ? $"{currentPreviewPageIndex + 1} / {totalPreviewPages}" : "1 / 1";
                PreviewImage = result.Image;
                HasPreviewImage = PreviewImage is not null;
                IsPreviewLoading = false;
            }
            else if (ext is "PNG" or "JPG" or "JPEG" or "BMP")
            {
                IsPreviewLoading = true;
                // Decoding runs on the thread pool so large images do not block the UI thread. The
                // token only stops the work if cancellation happens before it starts, which
                // surfaces as OperationCanceledException.
                var image = await Task.Run(() =>
                {
                    try
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        // OnLoad reads the whole image while EndInit runs, so the file is not kept
                        // open after loading.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.UriSource = new Uri(path);
                        bmp.EndInit();
                        // Freezing is required so the bitmap created on the worker thread can be
                        // used by the UI thread that owns the bound properties.
                        bmp.Freeze();
                        return (ImageSource?)bmp;
                    }
                    catch
                    {
                        // An unreadable or corrupt image yields null, which the caller shows as
                        // having no preview instead of as an error.
                        return null;
                    }
                }, ct);

                if (ct.IsCancellationRequested) return;

                totalPreviewPages = 1;
                IsPdfMultiPage = false;
                PreviewPageIndicator = "1 / 1";
                PreviewImage = image;
                HasPreviewImage = image is not null;
                IsPreviewLoading = false;
            }
            else
            {
                // Other file types get no rendered preview; the badge and size set earlier remain
                // visible.
                IsPreviewLoading = false;
                totalPreviewPages = 0;
                IsPdfMultiPage = false;
                PreviewPageIndicator = "";
                PreviewImage = null;
                HasPreviewImage = false;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            PreviewImage = null;
            HasPreviewImage = false;
            IsPdfMultiPage = false;
            PreviewPageIndicator = "";
            IsPreviewLoading = false;
        }
        finally
        {
            // Only the load that was not superseded clears the spinner and refreshes the buttons,
            // so a cancelled load cannot hide the spinner of the newer one.
            if (!ct.IsCancellationRequested)
            {
                IsPreviewLoading = false;
                RaisePagingCommands();
            }
        }
    }

    private void PreviousPreviewPage()
    {
        // The selection is read again, and the index check repeats the command predicate so a
        // direct call cannot step out of range.
        var selected = getSelectedRow();
        if (currentPreviewPageIndex > 0 && selected?.RutaArchivo is not null)
        {
            currentPreviewPageIndex--;
            var path = selected.RutaArchivo;
            var ext = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
            LoadCurrentPagePreview(path, ext);
        }
    }

    private void NextPreviewPage()
    {
        var selected = getSelectedRow();
        // For images totalPreviewPages is 1, so this guard and the command predicate keep forward
        // paging disabled.
        if (currentPreviewPageIndex < totalPreviewPages - 1 && selected?.RutaArchivo is not null)
        {
            currentPreviewPageIndex++;
            var path = selected.RutaArchivo;
            var ext = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
            LoadCurrentPagePreview(path, ext);
        }
    }

    /// <summary>
    /// Raising CanExecuteChanged makes bound buttons query the predicates again against the updated
    /// index and page count.
    /// </summary>
    private void RaisePagingCommands()
    {
        PreviousPreviewPageCommand.RaiseCanExecuteChanged();
        NextPreviewPageCommand.RaiseCanExecuteChanged();
    }
}
