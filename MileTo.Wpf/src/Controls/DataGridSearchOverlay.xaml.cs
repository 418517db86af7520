/*
 * Adds find-in-grid to a DataGrid: it attaches key and scroll handlers to TargetGrid, gathers
 * every visible cell whose text contains the search term, and steps through those matches.
 * Stepping selects the matched cell, scrolls it into view and moves a highlight adorner onto it.
 * _matches and _currentIndex are rebuilt on each search and shared by the next/previous commands.
 * The adorner is created lazily on the grid's adorner layer, is repainted when the grid scrolls,
 * and is cleared on close or when there are no results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Controls;

public partial class DataGridSearchOverlay : UserControl
{
    /// <summary>
    /// The change callback moves the key and scroll handlers from the old grid to the new one, so
    /// only the current TargetGrid drives the overlay.
    /// </summary>
    public static readonly DependencyProperty TargetGridProperty =
        DependencyProperty.Register(nameof(TargetGrid), typeof(DataGrid), typeof(DataGridSearchOverlay), new PropertyMetadata(null, OnTargetGridChanged));

    public DataGrid? TargetGrid
    {
        get { return (DataGrid?)GetValue(TargetGridProperty); }
        set { SetValue(TargetGridProperty, value); }
    }

    /// <summary>
    /// Matches are stored in row order and, within a row, in on-screen column order, so next and
    /// previous follow reading order.
    /// </summary>
    private readonly List<DataGridSearchMatch> _matches = new();
    /// <summary>
    /// Stays -1 only while there are no matches; whenever RunSearch finds matches it sets a valid
    /// index.
    /// </summary>
    private int _currentIndex = -1;
    private SearchMatchAdorner? _adorner;

    public bool IsOpen => Visibility == Visibility.Visible;

    public DataGridSearchOverlay()
    {
        InitializeComponent();
    }

    private static void OnTargetGridChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGridSearchOverlay overlay) return;
        if (e.OldValue is DataGrid oldGrid)
        {
            oldGrid.PreviewKeyDown -= overlay.OnTargetGridPreviewKeyDown;
            // RemoveHandler with a new delegate still detaches, because delegates to the same
            // instance and method compare equal.
            oldGrid.RemoveHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(overlay.OnTargetGridScrollChanged));
        }
        if (e.NewValue is DataGrid newGrid)
        {
            newGrid.PreviewKeyDown += overlay.OnTargetGridPreviewKeyDown;
            // handledEventsToo is needed because the grid's inner ScrollViewer can mark
            // ScrollChanged as handled before it reaches the grid, which would leave the highlight
            // drawn at its old position.
            newGrid.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(overlay.OnTargetGridScrollChanged), handledEventsToo: true);
        }
    }

    /// <summary>
    /// The grid only handles F3 and Shift+F3 itself while the overlay is open; once the search box
    /// has focus, OnSearchBoxPreviewKeyDown handles those keys.
    /// </summary>
    private void OnTargetGridPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape -> Close overlay if open
        if (e.Key == Key.Escape && IsOpen)
        {
            Close();
            e.Handled = true;
            return;
        }

        // Ctrl+F / Ctrl+B -> Open overlay
        if ((e.Key == Key.F || e.Key == Key.B) && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Open();
            e.Handled = true;
            return;
        }

        // F3 -> Find next match
        if (e.Key == Key.F3)
        {
            // When the overlay is closed, F3 only opens it and does not move to a match.
            if (IsOpen)
            {
                if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                    FindPrevious();
                else
                    FindNext();
            }
            else
            {
                Open();
            }
            e.Handled = true;
        }
    }

    private void OnTargetGridScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // The adorner is not moved here; it is only repainted so it can redraw against the
        // scrolled cells.
        _adorner?.InvalidateVisual();
    }

    public void Open()
    {
        Visibility = Visibility.Visible;

        // Forces a layout pass so the newly visible search box can take focus; a collapsed element
        // cannot be focused.
        UpdateLayout();

        // Immediately focus the search box so the user can type without delay
        SearchBox.Focus();
        Keyboard.Focus(SearchBox);
        SearchBox.SelectAll();

        // Perform search if we already have text typed
        if (!string.IsNullOrWhiteSpace(SearchBox.Text))
        {
            RunSearch();
        }

        // Ensure focus is active after layout (deferred)
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
        {
            // Focus is applied a second time at Input priority, after the work already queued on
            // the dispatcher, in case that work moved focus elsewhere.
            SearchBox.Focus();
            Keyboard.Focus(SearchBox);
            SearchBox.SelectAll();
        }));
    }

    public void Close()
    {
        // Matches are kept, so reopening with the same text runs the search again.
        Visibility = Visibility.Collapsed;
        _adorner?.Clear();
        if (TargetGrid != null)
        {
            // Keyboard focus goes back to the grid so its own navigation keys work at once.
            TargetGrid.Focus();
            if (TargetGrid.SelectedItem != null && TargetGrid.CurrentCell.IsValid)
            {
                TargetGrid.ScrollIntoView(TargetGrid.SelectedItem, TargetGrid.CurrentCell.Column);
            }
        }
    }

    public void FindNext()
    {
        if (_matches.Count == 0) return;
        // Wraps around: with 3 matches, index 2 goes to (2+1)%3 = 0.
        _currentIndex = (_currentIndex + 1) % _matches.Count;
        NavigateToCurrentMatch();
    }

    public void FindPrevious()
    {
        if (_matches.Count == 0) return;
        // Adding Count keeps the operand non-negative: with 3 matches, index 0 goes to (0-1+3)%3 =
        // 2.
        _currentIndex = (_currentIndex - 1 + _matches.Count) % _matches.Count;
        NavigateToCurrentMatch();
    }

    // --- XAML Event Handlers ---

    private void OnSearchBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        // Only an empty string shows the placeholder; whitespace hides it, even though RunSearch
        // then finds nothing.
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        RunSearch();
    }

    private void OnSearchBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter -> Next match (Shift+Enter -> Previous)
        if (e.Key == Key.Enter)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                FindPrevious();
            else
                FindNext();
            e.Handled = true;
            return;
        }

        // F3 -> Next match (Shift+F3 -> Previous)
        if (e.Key == Key.F3)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                FindPrevious();
            else
                FindNext();
            e.Handled = true;
            return;
        }

        // Down -> Next match
        if (e.Key == Key.Down)
        {
            FindNext();
            e.Handled = true;
            return;
        }

        // Up -> Previous match
        if (e.Key == Key.Up)
        {
            FindPrevious();
            e.Handled = true;
            return;
        }

        // PageUp/PageDown -> Navigate one page of rows up/down in the grid
        if (e.Key == Key.PageUp || e.Key == Key.PageDown)
        {
            // PageUp and PageDown move the grid's current row while keyboard focus stays in the
            // search box.
            if (TargetGrid != null && TargetGrid.Items.Count > 0)
            {
                var rowsPerPage = GlobalPageNavigationHandler.GetPageRowCount(TargetGrid);
                // Falls back to the current column, then the first visible editable column, then
                // any visible column; with no visible columns nothing moves.
                var col = TargetGrid.CurrentCell.Column 
                          ?? TargetGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible && !c.IsReadOnly)
                          ?? TargetGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible);
                if (col != null)
                {
                    var offset = e.Key == Key.PageDown ? rowsPerPage : -rowsPerPage;
                    DataGridExcelNavigation.MoveToRowOffset(TargetGrid, col, offset);
                }
            }
            // The key is marked handled even when the grid is empty, so the TextBox never receives
            // it.
            e.Handled = true;
            return;
        }

        // Escape -> Close
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }
    }

    private void OnPrevClick(object sender, RoutedEventArgs e)
    {
        FindPrevious();
    }

    private void OnNextClick(object sender, RoutedEventArgs e)
    {
        FindNext();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    // --- Core Search Logic ---

    private void RunSearch()
    {
        // Every search starts from scratch, so stale matches from an earlier term or edited rows
        // are dropped.
        _matches.Clear();
        _currentIndex = -1;

        var term = SearchBox.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(term) || TargetGrid == null)
        {
            MatchCountText.Text = "0 / 0";
            _adorner?.Clear();
            return;
        }

        // Column index c below counts visible columns in DisplayIndex order, not the grid's
        // Columns collection order.
        var visibleColumns = TargetGrid.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).ToList();

        for (int r = 0; r < TargetGrid.Items.Count; r++)
        {
            var item = TargetGrid.Items[r];
            // The new-row placeholder has no data, so it is skipped.
            if (item == System.Windows.Data.CollectionView.NewItemPlaceholder) continue;

            for (int c = 0; c < visibleColumns.Count; c++)
            {
                var column = visibleColumns[c];
                var cellText = DataGridExcelNavigation.GetCellText(item, column);
                // The match is a case-insensitive substring test in the current culture on the
                // trimmed term; cells that are empty or whitespace never match.
                if (!string.IsNullOrWhiteSpace(cellText) && cellText.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    _matches.Add(new DataGridSearchMatch(item, column, r, c, cellText));
                }
            }
        }

        if (_matches.Count > 0)
        {
            // Find closest match to the currently selected cell/row to start navigation from there
            var currentItem = TargetGrid.SelectedItem ?? TargetGrid.CurrentCell.Item;
            // Navigation starts at the first match in the selected row when there is one, and
            // otherwise at the very first match; with matches in rows 2, 5, 5 and row 5 selected,
            // it starts at index 1.
            int nearestMatchIndex = 0;
            if (currentItem != null)
            {
                var sameRow = _matches.FindIndex(m => m.Item == currentItem);
                if (sameRow >= 0)
                    nearestMatchIndex = sameRow;
            }
            _currentIndex = nearestMatchIndex;
            NavigateToCurrentMatch();
        }
        else
        {
            // The shown string is kept as it stands; the counter otherwise reads "current /
            // total".
            MatchCountText.Text = "Sin resultados";
            _adorner?.Clear();
        }
    }

    private void NavigateToCurrentMatch()
    {
        // Guards against a search that found nothing and against calls made after TargetGrid was
        // cleared.
        if (_currentIndex < 0 || _currentIndex >= _matches.Count || TargetGrid == null) return;

        var match = _matches[_currentIndex];
        MatchCountText.Text = $"{_currentIndex + 1} / {_matches.Count}";

        try
        {
            // Select in grid
            if (TargetGrid.SelectionUnit == DataGridSelectionUnit.FullRow)
            {
                // In row-selection mode the whole row is selected, and SelectedIndex is also set
                // from the row index recorded at search time when it is still in range.
                TargetGrid.SelectedItem = match.Item;
                if (match.RowIndex >= 0 && match.RowIndex < TargetGrid.Items.Count)
                    TargetGrid.SelectedIndex = match.RowIndex;
            }
            else
            {
                // In cell-selection modes the earlier selection is cleared so only the matched
                // cell stays selected.
                TargetGrid.SelectedCells.Clear();
                var cellInfo = new DataGridCellInfo(match.Item, match.Column);
                TargetGrid.SelectedCells.Add(cellInfo);
            }
            TargetGrid.CurrentCell = new DataGridCellInfo(match.Item, match.Column);
            TargetGrid.ScrollIntoView(match.Item, match.Column);

            // Synchronous layout realizes the scrolled-to cell before the adorner is pointed at
            // it.
            TargetGrid.UpdateLayout();

            // Update adorner highlight
            EnsureAdorner()?.SetMatch(match.Item, match.Column);
            
            // Force visual update after scroll completes
            TargetGrid.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                // A second repaint at Loaded priority runs after the grid's pending layout and
                // scrolling have finished.
                _adorner?.InvalidateVisual();
            }));
        }
        catch (Exception ex)
        {
            // Navigation failures are logged and swallowed, so a bad match never stops the search
            // box from working.
            AppLog.Warning("DataGridSearch", $"Error al navegar a celda coincidente: {ex.Message}");
        }
    }

    /// <summary>
    /// Creates the adorner once and caches it. Returns null when the grid has no adorner layer, and
    /// then tries again on the next navigation.
    /// </summary>
    private SearchMatchAdorner? EnsureAdorner()
    {
        if (TargetGrid == null) return null;
        if (_adorner != null) return _adorner;

        var layer = AdornerLayer.GetAdornerLayer(TargetGrid);
        if (layer == null) return null;

        _adorner = new SearchMatchAdorner(TargetGrid);
        layer.Add(_adorner);
        return _adorner;
    }
}
