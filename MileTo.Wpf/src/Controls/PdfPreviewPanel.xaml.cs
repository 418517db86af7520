/*
 * Lays out PDF page images in the PART_Scroll viewer. It works out each page's display size from
 * the viewport width and the view model's Zoom, and publishes that size through PageDisplayWidth
 * and PageDisplayHeight. It listens to the current view model for image, page-count and zoom
 * changes, fit-page requests and scroll-to-page requests. It keeps the last extent and offset so
 * that zooming or resizing keeps the same content centered. In the other direction, it maps the
 * scroll position back to a current page index.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Controls;

public partial class PdfPreviewPanel : UserControl
{
    /// <summary>
    /// A value of -1 means there is no previous layout, which makes Relayout center afresh instead
    /// of keeping the old center.
    /// </summary>
    private double lastExtentWidth = -1;
    private double lastExtentHeight = -1;
    private PdfPreviewViewModel? trackedViewModel;
    private double lastOffsetX;
    private double lastOffsetY;
    /// <summary>
    /// OnScrollChanged ignores scroll events that arrive while this is set, so a requested jump is
    /// not reported back as a user scroll.
    /// </summary>
    private bool isScrollingProgrammatically;

    public static readonly DependencyProperty ShowHeaderProperty =
        DependencyProperty.Register(nameof(ShowHeader), typeof(bool), typeof(PdfPreviewPanel), new PropertyMetadata(true));

    public static readonly DependencyProperty PageDisplayWidthProperty =
        DependencyProperty.Register(nameof(PageDisplayWidth), typeof(double), typeof(PdfPreviewPanel), new PropertyMetadata(double.NaN));

    public static readonly DependencyProperty PageDisplayHeightProperty =
        DependencyProperty.Register(nameof(PageDisplayHeight), typeof(double), typeof(PdfPreviewPanel), new PropertyMetadata(double.NaN));

    public bool ShowHeader
    {
        get => (bool)GetValue(ShowHeaderProperty);
        set => SetValue(ShowHeaderProperty, value);
    }

    public double PageDisplayWidth
    {
        get => (double)GetValue(PageDisplayWidthProperty);
        set => SetValue(PageDisplayWidthProperty, value);
    }

    public double PageDisplayHeight
    {
        get => (double)GetValue(PageDisplayHeightProperty);
        set => SetValue(PageDisplayHeightProperty, value);
    }
    private const double PageMargin = 4;

    public PdfPreviewPanel()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // A viewport resize keeps the visible center, scaled to the new extent.
        PART_Scroll.SizeChanged += (_, _) => Relayout(keepCenter: true);
        PART_Scroll.ScrollChanged += OnScrollChanged;
    }

    public PdfPreviewPanel(PdfPreviewViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Skips a DataContext change that keeps the same view model, so its handlers are never
        // attached twice.
        if (ReferenceEquals(trackedViewModel, e.NewValue as PdfPreviewViewModel)) return;

        if (trackedViewModel != null)
        {
            trackedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            trackedViewModel.RequestFitPage -= OnRequestFitPage;
            trackedViewModel.RequestScrollToPage -= OnRequestScrollToPage;
        }

        trackedViewModel = e.NewValue as PdfPreviewViewModel;

        if (trackedViewModel != null)
        {
            trackedViewModel.PropertyChanged += OnViewModelPropertyChanged;
            trackedViewModel.RequestFitPage += OnRequestFitPage;
            trackedViewModel.RequestScrollToPage += OnRequestScrollToPage;
        }

        // The layout for a new view model starts fresh and does not inherit the old offsets.
        ResetView();
    }

    private void OnRequestFitPage(object? sender, EventArgs e)
    {
        Relayout(keepCenter: false, fitPage: true);
    }

    private void OnRequestScrollToPage(object? sender, int targetPage)
    {
        if (PART_Scroll == null || PageDisplayHeight <= 0) return;

        try
        {
            isScrollingProgrammatically = true;
            // Each page takes its display height plus 16 pixels, which matches Relayout's
            // pageHeight + 2 * PageMargin + 8.
            var pageSpacing = PageDisplayHeight + 16.0;
            PART_Scroll.ScrollToVerticalOffset(targetPage * pageSpacing);
        }
        finally
        {
            isScrollingProgrammatically = false;
        }
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // With a single page, or no layout yet (NaN height fails the > 0 test), there is no page
        // to work out.
        if (isScrollingProgrammatically || trackedViewModel == null || PageDisplayHeight <= 0 || trackedViewModel.PageCount <= 1)
            return;

        // Compute page index by scroll offset + 1/3 of viewport height
        var pageSpacing = PageDisplayHeight + 16.0;
        // The page is sampled a third of the way down the viewport, capped at 200 pixels. For
        // example, height 1000 gives spacing 1016; offset 2000 with a viewport of 900 gives 2200,
        // and floor(2200/1016) = page 2.
        var midOffset = PART_Scroll.VerticalOffset + Math.Min(PART_Scroll.ViewportHeight / 3.0, 200.0);
        var pageIndex = (int)Math.Floor(midOffset / Math.Max(1.0, pageSpacing));
        pageIndex = Math.Clamp(pageIndex, 0, trackedViewModel.PageCount - 1);

        trackedViewModel.UpdateCurrentPageFromScroll(pageIndex);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(PdfPreviewViewModel.CurrentPageImage) or
            nameof(PdfPreviewViewModel.SecondPageImage) or
            nameof(PdfPreviewViewModel.PageCount))
        {
            ResetView();
            return;
        }

        if (e.PropertyName == nameof(PdfPreviewViewModel.Zoom))
        {
            Relayout(keepCenter: true);
        }
    }

    private void ResetView()
    {
        // Clearing the stored extents and offsets makes the next Relayout take the non-centering
        // path.
        lastExtentWidth = -1;
        lastExtentHeight = -1;
        lastOffsetX = 0;
        lastOffsetY = 0;
        Relayout(keepCenter: false);
    }

    private void Relayout(bool keepCenter, bool fitPage = false)
    {
        if (PART_Scroll == null) return;

        var vpW = PART_Scroll.ActualWidth;
        var vpH = PART_Scroll.ActualHeight;
        // Before the viewer is measured its size is 0; the SizeChanged handler calls Relayout
        // again once a real size exists.
        if (vpW <= 0 || vpH <= 0) return;

        BitmapSource? bitmap = trackedViewModel?.CurrentPageImage as BitmapSource;
        if (bitmap == null && trackedViewModel?.Pages.Count > 0)
        {
            bitmap = trackedViewModel.Pages[0].Image as BitmapSource;
        }

        // With no usable image the sizes become NaN and the extents are cleared, so a later layout
        // starts centering from scratch.
        if (bitmap == null || bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0)
        {
            PageDisplayWidth = double.NaN;
            PageDisplayHeight = double.NaN;
            lastExtentWidth = -1;
            lastExtentHeight = -1;
            return;
        }

        var sbW = SystemParameters.VerticalScrollBarWidth;
        var pageCount = Math.Max(1, trackedViewModel?.PageCount ?? 1);

        if (fitPage && trackedViewModel != null)
        {
            // Compute zoom to fit the current page completely without scrolling
            var availW = Math.Max(1.0, vpW - 2 * PageMargin - 16.0); // 16 for inner padding buffer
            var availH = Math.Max(1.0, vpH - 2 * PageMargin - 20.0); // 20 for bottom scrollbar thumb padding
            var fitWidthZoom = availW / bitmap.PixelWidth;
            var fitHeightZoom = availH / bitmap.PixelHeight;
            // The smaller ratio is used so the whole page fits; 800×1100px into 600×800 gives
            // min(0.75, 0.727) = 0.727, then stored relative to the fit-width scale used by the layout.
            var fitZoom = Math.Min(fitWidthZoom, fitHeightZoom);
            // Updating Zoom will trigger OnViewModelPropertyChanged(Zoom) -> Relayout(keepCenter: true)
            trackedViewModel.SetZoomDirect(Math.Round(fitZoom * bitmap.PixelWidth / Math.Max(1.0, vpW - 2 * PageMargin), 2));
            return;
        }

        // Zoom scales the fit-to-width size: a zoom of 1 fills the available width, and 0.75 is
        // used when there is no view model.
        var zoom = trackedViewModel?.Zoom ?? 0.75;

        var vBar = true;
        var hBar = false;

        double pageWidth = 0;
        double pageHeight = 0;

        // Scroll bar visibility and page size depend on each other, so they are recomputed until
        // they stop changing, for at most 4 rounds. For example, vpW 800, scroll bar width 17 and
        // a 1000-pixel-wide bitmap at zoom 1 give a scale of 775/1000 and a width of 775, which
        // needs no horizontal bar.
        for (var i = 0; i < 4; i++)
        {
            var availW = Math.Max(1, vpW - 2 * PageMargin - (vBar ? sbW : 0));
            var scale = availW / bitmap.PixelWidth * zoom;
            pageWidth = bitmap.PixelWidth * scale;
            pageHeight = bitmap.PixelHeight * scale;

            var extW = pageWidth + 2 * PageMargin;
            // Each page is rendered with PageMargin top + bottom (8px total) in the list item plus 8px spacing between them
            var totalHeight = (pageHeight + 2 * PageMargin + 8.0) * pageCount;

            // The 0.5 tolerance stops rounding noise from switching a scroll bar on.
            var newVBar = totalHeight > vpH + 0.5;
            var newHBar = extW > vpW + 0.5;
            if (newVBar == vBar && newHBar == hBar) break;
            vBar = newVBar; hBar = newHBar;
        }

        PageDisplayWidth = pageWidth;
        PageDisplayHeight = pageHeight;

        var newExtentW = pageWidth + 2 * PageMargin;
        var newExtentH = (pageHeight + 2 * PageMargin + 8.0) * pageCount;

        double offsetX;
        double offsetY;
        // Centering is kept only when a previous layout recorded real extents.
        if (keepCenter && lastExtentWidth > 0 && lastExtentHeight > 0)
        {
            offsetX = KeepCentered(lastOffsetX, lastExtentWidth, newExtentW, vpW);
            offsetY = KeepCentered(lastOffsetY, lastExtentHeight, newExtentH, vpH);
        }
        else
        {
            // Without a stored center, a page wider than the viewport is centered horizontally and
            // the vertical position stays where it is.
            offsetX = newExtentW > vpW ? (newExtentW - vpW) / 2 : 0;
            offsetY = PART_Scroll.VerticalOffset;
        }

        PART_Scroll.ScrollToHorizontalOffset(offsetX);
        PART_Scroll.ScrollToVerticalOffset(offsetY);

        lastExtentWidth = newExtentW;
        lastExtentHeight = newExtentH;
        lastOffsetX = offsetX;
        lastOffsetY = offsetY;
    }

    /// <summary>
    /// Scales the old viewport center by the change in extent. For example, offset 100, old extent
    /// 1000, new extent 2000 and viewport 500 give a center of 350, then 700 - 250 = 450, which is
    /// clamped to 0..1500.
    /// </summary>
    private static double KeepCentered(double offset, double oldExtent, double newExtent, double viewport)
    {
        // Content that fits inside the viewport needs no offset.
        if (newExtent <= viewport + 0.5) return 0;

        if (oldExtent <= 0.5) return Math.Max(0, (newExtent - viewport) / 2);

        var centerOld = offset + viewport / 2;
        var ratio = newExtent / oldExtent;
        var result = centerOld * ratio - viewport / 2;
        var maxOffset = Math.Max(0, newExtent - viewport);
        return Math.Clamp(result, 0, maxOffset);
    }
}
