/*
 * Hosts the sheet preview and keeps its zoom fitted to the visible width. It follows whichever
 * ExcelPreviewViewModel is set as DataContext and refits on load, when it becomes visible, and
 * when the view model raises RequestFitWidth. Ctrl+mouse wheel changes the zoom in steps of 0.1.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace MileTo.Wpf.Controls.ExcelPreview;

/// <summary>
/// Panel de vista previa que renderiza la hoja clásica de Excel.
/// </summary>
public partial class ExcelSheetPreviewPanel : UserControl
{
    private ExcelPreviewViewModel? currentVm;

    public ExcelSheetPreviewPanel()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue)
            {
                // Waiting for Loaded priority lets layout run first, so the scroll viewer's
                // ActualWidth reflects its current size.
                Dispatcher.InvokeAsync(FitWidth, DispatcherPriority.Loaded);
            }
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        FitWidth();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (currentVm != null)
        {
            // The old view model is unhooked so it can no longer change this panel's zoom.
            currentVm.RequestFitWidth -= OnRequestFitWidth;
        }

        currentVm = DataContext as ExcelPreviewViewModel;

        if (currentVm != null)
        {
            currentVm.RequestFitWidth += OnRequestFitWidth;
        }
    }

    private void OnRequestFitWidth(object? sender, EventArgs e)
    {
        Dispatcher.InvokeAsync(FitWidth, DispatcherPriority.Loaded);
    }

    private void FitWidth()
    {
        if (currentVm?.CurrentDocument == null || SheetScrollViewer == null) return;

        // The 48 matches the canvas padding. For example, an 800-wide sheet in a 1000-wide viewer
        // gives 960 / 848 = 1.13. Both widths must exceed 100, so a viewer not yet laid out is
        // skipped.
        double docWidth = currentVm.CurrentDocument.Width + 48.0;
        double available = SheetScrollViewer.ActualWidth - 40.0;

        if (docWidth > 100.0 && available > 100.0)
        {
            double fitZoom = available / docWidth;
            fitZoom = Math.Clamp(Math.Round(fitZoom, 2), 0.35, 2.5);
            currentVm.SetZoom(fitZoom);
        }
    }

    private void OnScrollViewerPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            e.Handled = true;
            if (currentVm != null)
            {
                double step = e.Delta > 0 ? 0.1 : -0.1;
                currentVm.SetZoom(currentVm.Zoom + step);
            }
        }
    }
}
