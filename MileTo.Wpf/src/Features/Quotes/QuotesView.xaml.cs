/*
 * Code-behind for the quotes screen. It keeps the UF price columns in step with the view model's
 * MuestraUf flag, adds keyboard shortcuts, and sends dropped or clicked quote files to the view
 * model's import. The vm field tracks the current view model. Each DataContext change unhooks the
 * old one and hooks the new one, Unloaded unhooks it, and Loaded hooks it again if needed. Drag
 * events check for at least one spreadsheet, CSV or PDF path before allowing a copy and
 * highlighting the drop zones.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MileTo.Wpf.Features.Quotes;

public partial class QuotesView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// This is non-null only while its PropertyChanged is subscribed. DetachVm and
    /// OnDataContextChanged keep that pairing.
    /// </summary>
    private QuotesViewModel? vm;

    public QuotesView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // Unhooking on unload removes this view's handler from the view model's event.
        Unloaded += (_, _) => this.DetachVm();
        // Loading again rehooks the current view model when it was unhooked while unloaded.
        Loaded += (_, _) =>
        {
            // The default event args go unused, because the handler reads DataContext directly.
            if (vm is null)
                OnDataContextChanged(this, default);
        };
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching first avoids a second subscription when the same view model is assigned again.
        DetachVm();
        vm = DataContext as QuotesViewModel;
        if (vm is null)
            return;

        vm.PropertyChanged += OnVmPropertyChanged;
        // Applied once here because PropertyChanged reports only later changes.
        ApplyMonedaPolicy();
    }

    private void DetachVm()
    {
        if (vm is null)
            return;

        vm.PropertyChanged -= OnVmPropertyChanged;
        vm = null;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(QuotesViewModel.MuestraUf))
            this.ApplyMonedaPolicy();
    }

    private void ApplyMonedaPolicy()
    {
        // With no view model, the UF columns collapse.
        var visible = vm?.MuestraUf == true ? Visibility.Visible : Visibility.Collapsed;
        PrecioUfColumn.Visibility = visible;
        SelectedUfColumn.Visibility = visible;
        BestUfColumn.Visibility = visible;
        DeltaUfColumn.Visibility = visible;
    }

    private void OnUserControlKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape is handled only when filters are active. Otherwise the key stays unhandled for
        // other handlers.
        if (e.Key == Key.Escape && vm?.HasActiveFilters == true)
        {
            vm.ClearFiltersCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // The modifiers are compared exactly, so Ctrl+Shift+F does not move focus to the search
        // box.
        if (e.KeyboardDevice.Modifiers == ModifierKeys.Control && e.Key == Key.F)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
    }

    private void OnDropZoneDragEnter(object sender, DragEventArgs e)
    {
        // The zones are highlighted only for an acceptable payload. DragLeave and Drop reset the
        // highlight.
        e.Effects = HasValidDroppedFiles(e) ? DragDropEffects.Copy : DragDropEffects.None;
        if (e.Effects == DragDropEffects.Copy)
            SetDropZoneHighlight(true);
        e.Handled = true;
    }

    private void OnDropZoneDragOver(object sender, DragEventArgs e)
    {
        // Evaluated again on each move so the cursor keeps showing copy or no-drop.
        e.Effects = HasValidDroppedFiles(e) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDropZoneDragLeave(object sender, DragEventArgs e)
    {
        SetDropZoneHighlight(false);
        e.Handled = true;
    }

    private void OnDropZoneDrop(object sender, DragEventArgs e)
    {
        SetDropZoneHighlight(false);

        // A mixed drop passes this check if any one file is supported, and the filter below
        // discards the rest. For example, dropping a .pdf and a .docx imports only the .pdf.
        if (!HasValidDroppedFiles(e))
            return;

        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
        {
            var supported = paths.Where(IsValidQuoteFile).ToArray();
            if (supported.Length > 0)
                vm?.ImportQuoteFiles(supported);
        }

        e.Handled = true;
    }

    private void OnDropZoneClick(object sender, MouseButtonEventArgs e)
        => vm?.ImportQuoteCommand?.Execute(null);

    private static bool HasValidDroppedFiles(DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            return false;

        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
            return false;

        return paths.Any(IsValidQuoteFile);
    }

    private static bool IsValidQuoteFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // Lowercasing accepts ".XLSX" as well. A path with no extension gives an empty string and
        // fails the check.
        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        return ext is ".xlsx" or ".xls" or ".csv" or ".pdf";
    }

    private void SetDropZoneHighlight(bool active)
    {
        // Each brush falls back to a fixed colour when its resource is not found.
        var borderBrush = TryFindResource("Brush.Blue") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.RoyalBlue;
        var normalBrush = TryFindResource("Brush.Line") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.LightGray;
        var normalBg = TryFindResource("Brush.Canvas") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White;
        var highlightBg = TryFindResource("Brush.BlueSoft") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.LightCyan;

        // Both drop-zone shapes get the same styling, each one only if it exists.
        if (DropZoneBorder != null)
        {
            DropZoneBorder.Stroke = active ? borderBrush : normalBrush;
            DropZoneBorder.Fill = active ? highlightBg : normalBg;
        }

        if (EmptyDropZoneBorder != null)
        {
            EmptyDropZoneBorder.Stroke = active ? borderBrush : normalBrush;
            EmptyDropZoneBorder.Fill = active ? highlightBg : normalBg;
        }
    }
}
