using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using MileTo.Infrastructure.Excel;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Controls.ExcelPreview;

/// <summary>
/// ViewModel for the Excel sheet classic cell-grid preview renderer.
/// </summary>
public sealed class ExcelPreviewViewModel : ObservableObject
{
    public ExcelPreviewViewModel()
    {
        // Button steps are 0.15; the Zoom setter clamps the result to the range 0.25–3.0.
        ZoomInCommand = new RelayCommand(() => SetZoom(Zoom + 0.15));
        ZoomOutCommand = new RelayCommand(() => SetZoom(Zoom - 0.15));
        ResetZoomCommand = new RelayCommand(() => SetZoom(1.0));
        FitWidthCommand = new RelayCommand(() => RequestFitWidth?.Invoke(this, EventArgs.Empty));
        // CanExecute checks the disk only when it is re-queried, which happens when FilePath
        // changes.
        OpenInExcelCommand = new RelayCommand(OpenInExcel, () => !string.IsNullOrWhiteSpace(FilePath) && File.Exists(FilePath));
    }

    /// <summary>
    /// Event triggered when the view requests fitting the sheet width to the scroll viewer width.
    /// </summary>
    public event EventHandler? RequestFitWidth;

    /// <summary>
    /// Gets or sets the current active Excel document to render.
    /// </summary>
    public ExcelSheetDocument? CurrentDocument
    {
        get => currentDocument;
        set
        {
            // The overlay depends on both the document and the loading state, so it is re-raised
            // from both setters.
            if (SetProperty(ref currentDocument, value))
            {
                OnPropertyChanged(nameof(ShowLoadingOverlay));
            }
        }
    }
    private ExcelSheetDocument? currentDocument;

    /// <summary>
    /// Gets or sets the zoom scale factor.
    /// </summary>
    public double Zoom
    {
        get => zoom;
        set
        {
            // The value is rounded to two decimals before clamping, e.g. 0.756 becomes 0.76 and
            // 5.0 becomes 3.0. Equal values raise no change.
            double val = Math.Clamp(Math.Round(value, 2), 0.25, 3.0);
            if (SetProperty(ref zoom, val))
            {
                OnPropertyChanged(nameof(ZoomPercentText));
            }
        }
    }
    private double zoom = 0.75;

    /// <summary>
    /// Gets the zoom percent display text.
    /// </summary>
    public string ZoomPercentText => $"{(int)Math.Round(Zoom * 100)}%";

    /// <summary>
    /// Gets or sets whether the preview panel is currently loading.
    /// </summary>
    public bool IsLoading
    {
        get => isLoading;
        set
        {
            if (SetProperty(ref isLoading, value))
            {
                OnPropertyChanged(nameof(ShowLoadingOverlay));
            }
        }
    }
    private bool isLoading;

    /// <summary>
    /// Gets whether to show the loading overlay (loading and no document loaded).
    /// </summary>
    public bool ShowLoadingOverlay => IsLoading && CurrentDocument == null;

    /// <summary>
    /// Gets or sets the .xlsx file path.
    /// </summary>
    public string? FilePath
    {
        get => filePath;
        set
        {
            if (SetProperty(ref filePath, value))
            {
                (OpenInExcelCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }
    private string? filePath;

    /// <summary>
    /// Gets or sets the sheet status bar text.
    /// </summary>
    public string StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value);
    }
    private string statusText = "Vista preliminar de la hoja Excel lista.";

    public ICommand ZoomInCommand { get; }
    public ICommand ZoomOutCommand { get; }
    public ICommand ResetZoomCommand { get; }
    public ICommand FitWidthCommand { get; }
    public ICommand OpenInExcelCommand { get; }

    /// <summary>
    /// Assigns the converted .xlsx classic grid model.
    /// </summary>
    public void SetDocument(ExcelSheetDocument? doc, string path)
    {
        // FilePath is set before the document so the command state updates first; a null document
        // still clears the loading flag but leaves the status text unchanged.
        FilePath = path;
        CurrentDocument = doc;
        IsLoading = false;
        if (doc is not null)
        {
            StatusText = $"Hoja activa: {doc.Title} · {doc.Cells.Count} celdas";
            // Width fitting is requested only here, not in LoadAsync.
            RequestFitWidth?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Applies a new zoom scale factor.
    /// </summary>
    public void SetZoom(double newZoom)
    {
        Zoom = newZoom;
    }

    /// <summary>
    /// Reads the excel file from disk and projects it to a fidelity grid model.
    /// </summary>
    public async Task LoadAsync(string xlsxPath)
    {
        // A missing file returns without touching the loading state or the status text.
        if (string.IsNullOrWhiteSpace(xlsxPath) || !File.Exists(xlsxPath)) return;

        try
        {
            IsLoading = true;
            FilePath = xlsxPath;
            
            // The file is read on a worker thread, and the result is assigned after await on the
            // caller's context.
            var doc = await Task.Run(() => ExcelSheetReader.Read(xlsxPath));
            CurrentDocument = doc;
            StatusText = $"Hoja activa: {doc.Title} · {doc.Cells.Count} celdas";
        }
        catch (Exception ex)
        {
            StatusText = "Error al leer Excel: " + ex.Message;
        }
        finally
        {
            // On failure the previous document stays displayed while the status shows the error
            // message.
            IsLoading = false;
        }
    }

    private void OpenInExcel()
    {
        if (string.IsNullOrWhiteSpace(FilePath) || !File.Exists(FilePath)) return;
        try
        {
            // UseShellExecute opens the file with its associated program instead of executing it.
            Process.Start(new ProcessStartInfo { FileName = FilePath, UseShellExecute = true });
        }
        catch
        {
            // silent catch
        }
    }
}
