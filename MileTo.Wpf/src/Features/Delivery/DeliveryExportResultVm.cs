/*
 * Holds export outcomes for display. The plain DeliveryExportResult records returned by the
 * service are copied into display items. Counts, flags and the summary text are not stored; they
 * are recomputed from Results on every read, so SetResults and Clear raise their change
 * notifications by hand. The preview path and its open outcome are stored separately and reported
 * through SetPreview and Clear.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Delivery;

/// <summary>
/// Represents the outcome of a single export operation for display in the panel.
/// </summary>
public sealed class DeliveryExportResultItemVm
{
    /// <summary>
    /// openResult defaults to Success, which is also the value used when no external open was
    /// attempted.
    /// </summary>
    public DeliveryExportResultItemVm(string documentType, bool isSuccess, string? filePath = null, string? errorMessage = null, FileOpenResult openResult = FileOpenResult.Success)
    {
        DocumentType = documentType;
        IsSuccess = isSuccess;
        FilePath = filePath;
        ErrorMessage = errorMessage;
        OpenResult = openResult;
    }

    public string DocumentType { get; }
    public bool IsSuccess { get; }
    public string? FilePath { get; }
    public string? ErrorMessage { get; }
    /// <summary>
    /// Resultado de la apertura del archivo en la aplicación externa, si corresponde.
    /// Distinto al resultado de generación del documento (IsSuccess).
    /// </summary>
    public FileOpenResult OpenResult { get; }
}

/// <summary>
/// Observable collection of export results for data-binding in WPF panels.
/// </summary>
public sealed class DeliveryExportResultVm : INotifyPropertyChanged
{
    public ObservableCollection<DeliveryExportResultItemVm> Results { get; } = new();

    /// <summary>
    /// Scans Results on each read; FailCount is the remainder, so the two always add up to
    /// Results.Count.
    /// </summary>
    public int SuccessCount => Results.Count(r => r.IsSuccess);
    public int FailCount => Results.Count(r => !r.IsSuccess);
    public bool HasResults => Results.Count > 0;
    public bool HasErrors => FailCount > 0;
    /// <summary>
    /// Example: three results with one failure gives "2 documento(s) generado(s), 1 con error."; an
    /// empty list gives an empty string.
    /// </summary>
    public string SummaryText =>
        HasResults
            ? HasErrors
                ? $"{SuccessCount} documento(s) generado(s), {FailCount} con error."
                : $"{SuccessCount} documento(s) generado(s) correctamente."
            : string.Empty;

    // Preview availability is tracked separately and is not derived from Results:
    // setting new results leaves the current preview untouched.
    public string? PreviewFilePath { get; private set; }
    /// <summary>
    /// Success until SetPreview records an actual open outcome.
    /// </summary>
    public FileOpenResult PreviewOpenResult { get; private set; } = FileOpenResult.Success;

    /// <summary>
    /// Passing null clears the preview path; both notifications are raised even if the values did
    /// not change.
    /// </summary>
    public void SetPreview(string? filePath, FileOpenResult openResult = FileOpenResult.Success)
    {
        PreviewFilePath = filePath;
        PreviewOpenResult = openResult;
        OnPropertyChanged(nameof(PreviewFilePath));
        OnPropertyChanged(nameof(PreviewOpenResult));
    }

    /// <summary>
    /// Clear plus one Add per item updates bound lists. The summary notifications are raised only
    /// after the loop, so bound text is computed from the full new list.
    /// </summary>
    public void SetResults(IReadOnlyList<DeliveryExportResult> results)
    {
        Results.Clear();
        foreach (var r in results)
            Results.Add(new DeliveryExportResultItemVm(r.DocumentType, r.IsSuccess, r.FilePath, r.ErrorMessage, r.OpenResult));
        RaiseSummaryChanged();
    }

    /// <summary>
    /// Unlike SetResults, this also resets the preview to no path and Success.
    /// </summary>
    public void Clear()
    {
        Results.Clear();
        PreviewFilePath = null;
        PreviewOpenResult = FileOpenResult.Success;
        OnPropertyChanged(nameof(PreviewFilePath));
        OnPropertyChanged(nameof(PreviewOpenResult));
        RaiseSummaryChanged();
    }

    /// <summary>
    /// Must follow any change to Results, because the derived properties raise no notifications of
    /// their own; adding to Results directly leaves bound counts and text stale.
    /// </summary>
    private void RaiseSummaryChanged()
    {
        OnPropertyChanged(nameof(SuccessCount));
        OnPropertyChanged(nameof(FailCount));
        OnPropertyChanged(nameof(HasResults));
        OnPropertyChanged(nameof(HasErrors));
        OnPropertyChanged(nameof(SummaryText));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Every caller passes nameof explicitly, so CallerMemberName is not relied on here.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// Aggregates per-document export outcomes.
/// </summary>
public sealed class DeliveryExportResult
{
    /// <summary>
    /// DocumentType holds the document id for previews, unknown ids and caught exceptions. It holds
    /// the generated file name for exports that reach ExportFileAsync.
    /// </summary>
    public DeliveryExportResult(string documentType, bool isSuccess, string? filePath = null, string? errorMessage = null, FileOpenResult openResult = FileOpenResult.Success)
    {
        DocumentType = documentType;
        IsSuccess = isSuccess;
        FilePath = filePath;
        ErrorMessage = errorMessage;
        OpenResult = openResult;
    }

    public string DocumentType { get; }
    public bool IsSuccess { get; }
    public string? FilePath { get; }
    public string? ErrorMessage { get; }
    public FileOpenResult OpenResult { get; }
}
