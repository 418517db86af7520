/*
 * Keeps the data grid and the Gantt panel at the same vertical scroll offset and turns Gantt
 * clicks and grid cell moves into the view model's selected chapter. The grid's inner ScrollViewer
 * is found by searching its visual tree and cached. `_isSyncingScroll` is set while one side's
 * offset is being applied to the other. The other side's handler then returns, so the two scroll
 * events don't echo back and forth. Mouse-wheel scrolling over the Gantt panel is applied to both
 * sides directly.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MileTo.Wpf.Features.Schedule;

public partial class ScheduleView : UserControl
{
    /// <summary>
    /// Stays null until the grid's template has produced its visual children, so callers retry
    /// through EnsureDataGridScrollViewer.
    /// </summary>
    private ScrollViewer? _dataGridScrollViewer;
    private bool _isSyncingScroll;

    public ScheduleView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        EnsureDataGridScrollViewer();
    }

    private void OnDataGridScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_isSyncingScroll)
            return;

        // Horizontal-only scrolling is not mirrored.
        if (e.VerticalChange == 0)
            return;

        _isSyncingScroll = true;
        try
        {
            GanttScrollViewer?.ScrollToVerticalOffset(e.VerticalOffset);
        }
        finally
        {
            _isSyncingScroll = false;
        }
    }

    private void OnGanttScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_isSyncingScroll)
            return;

        if (e.VerticalChange == 0)
            return;

        _isSyncingScroll = true;
        try
        {
            // The Gantt panel can scroll before the grid's viewer was found at load, so the lookup
            // is retried here.
            EnsureDataGridScrollViewer();
            _dataGridScrollViewer?.ScrollToVerticalOffset(e.VerticalOffset);
        }
        finally
        {
            _isSyncingScroll = false;
        }
    }

    private void OnGanttPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        EnsureDataGridScrollViewer();

        // The wheel delta is divided by 3 and negated, so a positive delta of 120 moves up by 40
        // units. The result is floored at 0.
        var delta = -(e.Delta / 3.0);
        var target = Math.Max(0, GanttScrollViewer.VerticalOffset + delta);

        _isSyncingScroll = true;
        try
        {
            GanttScrollViewer.ScrollToVerticalOffset(target);
            _dataGridScrollViewer?.ScrollToVerticalOffset(target);
        }
        finally
        {
            _isSyncingScroll = false;
        }

        // Marking the event handled stops the Gantt ScrollViewer from also applying its own wheel
        // scroll.
        e.Handled = true;
    }

    private void OnGanttRowClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is System.Windows.FrameworkElement fe &&
            fe.DataContext is ScheduleChapterVm chapterVm &&
            DataContext is ScheduleViewModel vm)
        {
            vm.SelectedChapter = chapterVm;
            ScheduleDataGrid?.ScrollIntoView(chapterVm);

            // The current cell is set on the column at index 2, so the grid must have at least
            // three columns.
            if (ScheduleDataGrid != null && ScheduleDataGrid.Columns.Count > 2)
            {
                ScheduleDataGrid.CurrentCell = new DataGridCellInfo(chapterVm, ScheduleDataGrid.Columns[2]);
                ScheduleDataGrid.SelectedCells.Clear();
                ScheduleDataGrid.SelectedCells.Add(ScheduleDataGrid.CurrentCell);
            }
        }
    }

    private void OnDataGridCurrentCellChanged(object? sender, EventArgs e)
    {
        if (ScheduleDataGrid?.CurrentCell.Item is ScheduleChapterVm chapter &&
            DataContext is ScheduleViewModel vm)
        {
            vm.SelectedChapter = chapter;
        }
    }

    private void EnsureDataGridScrollViewer()
    {
        if (_dataGridScrollViewer != null)
            return;

        _dataGridScrollViewer = FindVisualChild<ScrollViewer>(ScheduleDataGrid);
    }

    /// <summary>
    /// Searches depth-first in child order and returns the first element of type T, possibly deep
    /// inside an earlier child.
    /// </summary>
    private static T? FindVisualChild<T>(System.Windows.DependencyObject? parent) where T : System.Windows.DependencyObject
    {
        if (parent == null)
            return null;

        var childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
                return match;

            var nested = FindVisualChild<T>(child);
            if (nested != null)
                return nested;
        }

        return null;
    }

    /// <summary>
    /// Walks up the visual parents, checking the starting element itself first.
    /// </summary>
    private static T? FindVisualParent<T>(System.Windows.DependencyObject? child) where T : System.Windows.DependencyObject
    {
        var current = child;
        while (current != null)
        {
            if (current is T match)
                return match;

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
