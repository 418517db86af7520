/*
 * Backs a PDF preview panel. LoadAsync counts the pages on a worker thread. RenderAllPagesAsync
 * then fills Pages with one item per page: page 0 is rendered first, and the remaining
 * placeholders are filled in order. The renderSequence counter is bumped by each render start, by
 * Clear and by loading a missing file, so an older render stops after its next await. Page
 * navigation, zoom, rotation and two-page mode are exposed as commands. RequestFitPage and
 * RequestScrollToPage hand fitting and scrolling to the view, which reports back through
 * SetZoomDirect and UpdateCurrentPageFromScroll.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace MileTo.Wpf.Infrastructure;

public sealed class PdfPreviewViewModel : ViewModelBase
{
    public ObservableCollection<PdfPreviewPageItem> Pages { get; } = new();

    private readonly RelayCommand previousPageCommand;
    private readonly RelayCommand nextPageCommand;
    private readonly RelayCommand zoomInCommand;
    private readonly RelayCommand zoomOutCommand;
    private readonly RelayCommand zoomResetCommand;
    private readonly RelayCommand zoom100Command;
    private readonly RelayCommand fitPageCommand;
    private readonly RelayCommand toggleTwoPageCommand;
    private readonly RelayCommand rotateLeftCommand;
    private readonly RelayCommand rotateRightCommand;

    /// <summary>
    /// Must stay in ascending order, since StepZoom scans it forwards to zoom in and backwards to
    /// zoom out; DefaultZoom is one of these steps.
    /// </summary>
    private static readonly double[] ZoomSteps = { 0.5, 0.75, 1.0, 1.25, 1.5, 2.0, 3.0 };
    public const double DefaultZoom = 0.75;

    private string? pdfPath;
    private int currentPage;
    private int pageCount;
    private ImageSource? currentPageImage;
    private ImageSource? secondPageImage;
    /// <summary>
    /// Changed only through SetZoom, which keeps it within 0.2 to 5 and raises Zoom and
    /// ZoomPercentText together.
    /// </summary>
    private double zoom = DefaultZoom;
    private bool isTwoPageMode;
    private double rotationAngle;
    private bool isCompactMode = true;
    private string statusText = "Genera una vista previa para revisar el PDF aquí.";

    private bool isLoading;
    public bool IsLoading
    {
        get => isLoading;
        // ShowEmptyState reads isLoading, so it must be raised here as well.
        set { if (SetProperty(ref isLoading, value)) OnPropertyChanged(nameof(ShowEmptyState)); }
    }

    /// <summary>
    /// Hides the empty placeholder while a load is running, even though no page exists yet.
    /// </summary>
    public bool ShowEmptyState => !HasPage && !isLoading;

    public event EventHandler? RequestFitPage;

    /// <summary>
    /// Se dispara cuando el ViewModel pide scrollear el viewer a una página
    /// específica (ej. al hacer clic en anterior/siguiente).
    /// </summary>
    public event EventHandler<int>? RequestScrollToPage;

    /// <summary>
    /// Each render captures this value and compares it after every await; any mismatch means a
    /// newer load or clear happened, and the render returns without touching Pages.
    /// </summary>
    private int renderSequence;

    public PdfPreviewViewModel()
    {
        // These predicates are only re-queried when RaisePageCommands runs, so every change to
        // CurrentPage or PageCount must be followed by that call. With PageCount 0 both are
        // disabled, because 0 < -1 is false.
        previousPageCommand = new RelayCommand(OnPreviousPage, () => CurrentPage > 0);
        nextPageCommand = new RelayCommand(OnNextPage, () => CurrentPage < PageCount - 1);
        zoomInCommand = new RelayCommand(() => StepZoom(1));
        zoomOutCommand = new RelayCommand(() => StepZoom(-1));
        zoomResetCommand = new RelayCommand(() => SetZoom(DefaultZoom));
        zoom100Command = new RelayCommand(() => SetZoom(1.0));
        // Computes no zoom itself; the subscriber measures the viewer and can apply the result
        // through SetZoomDirect.
        fitPageCommand = new RelayCommand(() => RequestFitPage?.Invoke(this, EventArgs.Empty));
        toggleTwoPageCommand = new RelayCommand(ToggleTwoPage);
        rotateLeftCommand = new RelayCommand(() => Rotate(-90));
        rotateRightCommand = new RelayCommand(() => Rotate(90));
    }

    public ICommand PreviousPageCommand => previousPageCommand;
    public ICommand NextPageCommand => nextPageCommand;
    public ICommand ZoomInCommand => zoomInCommand;
    public ICommand ZoomOutCommand => zoomOutCommand;
    public ICommand ZoomResetCommand => zoomResetCommand;
    public ICommand Zoom100Command => zoom100Command;
    public ICommand FitPageCommand => fitPageCommand;
    public ICommand ToggleTwoPageCommand => toggleTwoPageCommand;
    public ICommand RotateLeftCommand => rotateLeftCommand;
    public ICommand RotateRightCommand => rotateRightCommand;

    /// <summary>
    /// Angle every page image is turned by, in degrees within 0 to 359.
    /// </summary>
    public double RotationAngle
    {
        get => rotationAngle;
        private set => SetProperty(ref rotationAngle, value);
    }

    /// <summary>
    /// Compact mode shows the floating HUD bar (rotate, zoom and page controls) over the pages; it
    /// is on by default, since the panel has no other toolbar.
    /// </summary>
    public bool IsCompactMode
    {
        get => isCompactMode;
        set => SetProperty(ref isCompactMode, value);
    }

    public int CurrentPage
    {
        get => currentPage;
        set
        {
            // With 5 pages, a value of 7 becomes 4; with no pages, the range is 0 to 0, so every
            // value becomes 0.
            var clamped = Math.Clamp(value, 0, Math.Max(0, pageCount - 1));
            if (!SetProperty(ref currentPage, clamped))
            {
                return;
            }

            OnPropertyChanged(nameof(PageIndicator));
            RaisePageCommands();
        }
    }

    public int PageCount
    {
        get => pageCount;
        private set
        {
            // This setter does not call RaisePageCommands; callers such as LoadAsync and Clear do
            // that after setting both PageCount and CurrentPage.
            if (!SetProperty(ref pageCount, value))
            {
                return;
            }

            OnPropertyChanged(nameof(PageIndicator));
            OnPropertyChanged(nameof(HasPage));
            OnPropertyChanged(nameof(ShowEmptyState));
            OnPropertyChanged(nameof(HasSecondPage));
        }
    }

    public ImageSource? CurrentPageImage
    {
        get => currentPageImage;
        private set
        {
            if (SetProperty(ref currentPageImage, value))
            {
                OnPropertyChanged(nameof(HasPage));
                OnPropertyChanged(nameof(ShowEmptyState));
            }
        }
    }

    public ImageSource? SecondPageImage
    {
        get => secondPageImage;
        private set
        {
            if (SetProperty(ref secondPageImage, value))
            {
                OnPropertyChanged(nameof(HasSecondPage));
            }
        }
    }

    /// <summary>
    /// Pages holds placeholders before any image arrives, so this is already true while pages are
    /// still rendering.
    /// </summary>
    public bool HasPage => (currentPageImage is not null || Pages.Count > 0) && pageCount > 0;

    public bool HasSecondPage => isTwoPageMode && secondPageImage is not null && pageCount > 0;

    public bool IsTwoPageMode
    {
        get => isTwoPageMode;
        set
        {
            if (SetProperty(ref isTwoPageMode, value))
            {
                OnPropertyChanged(nameof(TwoPageButtonLabel));
                OnPropertyChanged(nameof(PageIndicator));
                OnPropertyChanged(nameof(HasSecondPage));
                RaisePageCommands();
                // En modo 2 páginas el ancho duplica respecto al viewer, así que al
                // activar/desactivar hay que re-ajustar zoom-to-fit.
                RequestFitPage?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public string TwoPageButtonLabel => isTwoPageMode ? "1 página" : "2 páginas";

    public string StatusText
    {
        get => statusText;
        private set => SetProperty(ref statusText, value);
    }

    public string PageIndicator
    {
        get
        {
            if (PageCount <= 0)
            {
                return "0 / 0";
            }

            if (isTwoPageMode)
            {
                // The second number is capped at the page count: with 5 pages, page 0 shows "1-2 /
                // 5" and page 4 shows "5-5 / 5".
                var secondPage = Math.Min(CurrentPage + 2, PageCount);
                return $"{CurrentPage + 1}-{secondPage} / {PageCount}";
            }

            return $"{CurrentPage + 1} / {PageCount}";
        }
    }

    public double Zoom => zoom;

    public string ZoomPercentText => $"{(int)Math.Round(zoom * 100d)}%";

    /// <summary>
    /// Permite al code-behind forzar el zoom sin pasar por los RelayCommands
    /// (ej. cuando el viewer ajusta la página al ancho disponible).
    /// </summary>
    public void SetZoomDirect(double next) => SetZoom(next);

    /// <summary>
    /// Actualiza el indicador de página desde el scroll del viewer sin reajustar
    /// el zoom ni hacer re-render.
    /// </summary>
    public void UpdateCurrentPageFromScroll(int visibleIndex)
    {
        // Clamps and notifies the same way as the CurrentPage setter but raises no
        // RequestScrollToPage, so an index reported by scrolling does not trigger another scroll.
        var clamped = Math.Clamp(visibleIndex, 0, Math.Max(0, pageCount - 1));
        if (currentPage == clamped)
        {
            return;
        }

        currentPage = clamped;
        OnPropertyChanged(nameof(CurrentPage));
        OnPropertyChanged(nameof(PageIndicator));
        RaisePageCommands();
    }

    private void ToggleTwoPage() => IsTwoPageMode = !IsTwoPageMode;

    /// <summary>
    /// Turns the pages by a quarter: left from 0 gives 270, right from 270 gives 0.
    /// </summary>
    private void Rotate(int degrees) => RotationAngle = (RotationAngle + degrees + 360) % 360;

    private void OnPreviousPage()
    {
        // Two-page mode moves by a spread: from page 3, the previous command goes to page 1, and
        // from page 1 it goes to page 0.
        var step = isTwoPageMode ? 2 : 1;
        var target = Math.Max(0, CurrentPage - step);
        CurrentPage = target;
        // The clamped target is sent, so the view scrolls to the same page that CurrentPage holds.
        RequestScrollToPage?.Invoke(this, target);
    }

    private void OnNextPage()
    {
        var step = isTwoPageMode ? 2 : 1;
        // With 5 pages in two-page mode, page 3 goes to min(4, 5) = 4, the last page.
        var target = Math.Min(Math.Max(0, PageCount - 1), CurrentPage + step);
        CurrentPage = target;
        RequestScrollToPage?.Invoke(this, target);
    }

    private void StepZoom(int direction)
    {
        if (direction > 0)
        {
            // Picks the first step above the current zoom, with a 0.0001 tolerance. A fitted zoom
            // of 0.9 goes to 1.0, and 0.75 also goes to 1.0 rather than staying put.
            var next = ZoomSteps[^1];
            foreach (var step in ZoomSteps)
            {
                if (step > zoom + 0.0001d) { next = step; break; }
            }
            SetZoom(next);
            return;
        }

        // Scans from the top for the first step below the current zoom: 0.9 goes to 0.75, while
        // 0.5 stays at 0.5, because the default is the lowest step and SetZoom ignores no-change
        // calls.
        var prev = ZoomSteps[0];
        for (var i = ZoomSteps.Length - 1; i >= 0; i--)
        {
            if (ZoomSteps[i] < zoom - 0.0001d) { prev = ZoomSteps[i]; break; }
        }
        SetZoom(prev);
    }

    private void SetZoom(double next)
    {
        next = Math.Clamp(next, 0.2d, 5d);
        // Changes smaller than 0.0001 raise nothing, so repeated fit requests with the same result
        // cause no rebinding.
        if (Math.Abs(next - zoom) < 0.0001d)
        {
            return;
        }

        zoom = next;
        OnPropertyChanged(nameof(Zoom));
        OnPropertyChanged(nameof(ZoomPercentText));
    }

    public async Task LoadAsync(string? path)
    {
        // Stored before validation, because RenderAllPagesAsync reads the field rather than taking
        // a parameter.
        pdfPath = path;
        // Reset zoom a la página completa cuando se genera un PDF nuevo.
        SetZoom(DefaultZoom);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            // Invalidates any render still in flight, so it cannot repopulate Pages after the
            // reset below.
            renderSequence++;
            IsLoading = false;
            PageCount = 0;
            CurrentPage = 0;
            Pages.Clear();
            CurrentPageImage = null;
            SecondPageImage = null;
            StatusText = "Sin vista previa generada.";
            RaisePageCommands();
            return;
        }

        try
        {
            IsLoading = true;
            StatusText = "Cargando vista previa...";
            // Only the page count runs on the thread pool; the code after the await updates bound
            // properties and Pages.
            var count = await Task.Run(() => PdfPageRenderer.GetPageCount(path));
            PageCount = count;
            CurrentPage = 0;
            // A count of 0 still flows into RenderAllPagesAsync, which then clears Pages and both
            // images.
            StatusText = count == 0 ? "No se pudo leer el PDF generado." : $"Mostrando {Path.GetFileName(path)}";
            // Awaited, so IsLoading stays true until every page is rendered or the render is
            // abandoned; the finally block resets IsLoading even when counting or rendering
            // throws, and the exception still reaches the caller.
            await RenderAllPagesAsync();
            RaisePageCommands();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Repeats the missing-file reset of LoadAsync, but also forgets the path and restores the
    /// initial prompt.
    /// </summary>
    public void Clear()
    {
        pdfPath = null;
        renderSequence++;
        IsLoading = false;
        PageCount = 0;
        CurrentPage = 0;
        Pages.Clear();
        CurrentPageImage = null;
        SecondPageImage = null;
        StatusText = "Genera una vista previa para revisar el PDF aquí.";
        RaisePageCommands();
    }

    /// <summary>
    /// Renderiza todas las páginas en orden: primero la página 0 (para que
    /// el preview esté listo enseguida), después el resto una por una. Si se
    /// inicia un nuevo render antes de que acabe, el anterior se descarta.
    /// </summary>
    private async Task RenderAllPagesAsync()
    {
        var sequence = ++renderSequence;
        if (string.IsNullOrWhiteSpace(pdfPath) || PageCount == 0)
        {
            Pages.Clear();
            CurrentPageImage = null;
            SecondPageImage = null;
            return;
        }

        // Copied so that every page of this pass renders from the same file and count.
        var currentPath = pdfPath;
        var totalPages = PageCount;

        // Render página 0 primero para mostrar el preview rápido.
        var firstResult = await PdfPageRenderer.RenderPageAsync(currentPath, 0, 200, default);
        if (sequence != renderSequence)
        {
            return;
        }
        // If the first page fails, the status text is updated and Pages is left as it was.
        if (firstResult.Image is null && totalPages > 0)
        {
            StatusText = "No se pudo renderizar la página del PDF.";
            return;
        }

        // Reutilizar el PdfPreviewPageItem si ya existe en la posición 0
        if (Pages.Count == totalPages)
        {
            // Page items are kept when the count matches; later items show their old images until
            // the loop below overwrites them.
            Pages[0].Image = firstResult.Image;
            CurrentPageImage = firstResult.Image;
        }
        else
        {
            // Pre-poblar Pages con placeholders para las páginas restantes para
            // que el ItemsControl ya tenga el layout completo antes de que el
            // render termine.
            var newPages = new List<PdfPreviewPageItem>(totalPages)
            {
                new PdfPreviewPageItem(0, firstResult.Image)
            };
            for (var i = 1; i < totalPages; i++)
            {
                // Placeholders start with a null image so the view can lay out every page before
                // it is rendered.
                newPages.Add(new PdfPreviewPageItem(i, null));
            }
            // SecondPageImage is cleared along with Pages, because page 1 is a placeholder again
            // until the loop renders it.
            Pages.Clear();
            SecondPageImage = null;
            foreach (var p in newPages)
            {
                Pages.Add(p);
            }
            CurrentPageImage = firstResult.Image;
        }

        // Render el resto uno por uno, actualizando la imagen placeholder
        // correspondiente cuando termina.
        for (var i = 1; i < totalPages; i++)
        {
            var result = await PdfPageRenderer.RenderPageAsync(currentPath, i, 200, default);
            if (sequence != renderSequence)
            {
                return;
            }
            // Guards against Pages having fewer items than totalPages, in which case the index is
            // skipped.
            if (i < Pages.Count)
            {
                Pages[i].Image = result.Image;
                // Page 1 also feeds SecondPageImage, which HasSecondPage shows only in two-page
                // mode.
                if (i == 1)
                {
                    SecondPageImage = result.Image;
                }
            }
        }
    }

    /// <summary>
    /// Both navigation commands are refreshed together, since each predicate reads CurrentPage and
    /// PageCount.
    /// </summary>
    private void RaisePageCommands()
    {
        previousPageCommand.RaiseCanExecuteChanged();
        nextPageCommand.RaiseCanExecuteChanged();
    }
}
