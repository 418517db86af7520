/*
 * Code-behind for a view that edits APU resources across four DataGrids and forwards almost all
 * data work to ApuWorkspaceVm. Editing is refused when the view model says CanEdit is false.
 * Otherwise a snapshot is taken when a row edit starts and handed to Vm.OnRowEdited once the row
 * is committed. Code and description cells get an autocomplete popup: typing triggers a search,
 * keys move through the list, and Enter, Tab or a click applies a suggestion and moves focus to
 * Rendimiento. Focus and selection changes are deferred with Dispatcher.BeginInvoke so they run
 * after the grid finishes committing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MileTo.Wpf.Controls;
using MileTo.Wpf.Controls.Tour;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Apu;

public partial class ApuView : UserControl, IInGridSearchable
{
    /// <summary>
    /// The TextBox of the Codigo or Descripcion cell being edited, kept so its handlers can be
    /// detached when the edit ends; null when no such editor is active.
    /// </summary>
    private TextBox? _activeEditor;
    /// <summary>
    /// State captured at the first BeginningEdit of a row edit and consumed in OnRowEditEnding;
    /// null between row edits.
    /// </summary>
    private ProjectFileData? _cellPreEditSnapshot;

    public ApuView(ApuWorkspaceVm vm)
    {
        InitializeComponent();
        // Search is wired to ApuGrid only, not to the material, labour or other grids.
        ApuSearchOverlay.TargetGrid = ApuGrid;
        // One handler serves all four grids, so the CanEdit gate and snapshot capture apply to
        // whichever grid is being edited.
        ApuGrid.BeginningEdit += OnApuGridBeginningEdit;
        ApuMatGrid.BeginningEdit += OnApuGridBeginningEdit;
        ApuMoGrid.BeginningEdit += OnApuGridBeginningEdit;
        ApuOtrosGrid.BeginningEdit += OnApuGridBeginningEdit;
        // Assigned last, but before any handler can run; every handler reaches the view model
        // through the Vm cast of DataContext.
        DataContext = vm;
    }

    private void OnApuGridBeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        if (!Vm.CanEdit)
        {
            e.Cancel = true;
            return;
        }

        // The ??= keeps the earliest snapshot when several cells of one row are edited before the
        // row commits, so undo covers the whole row edit.
        _cellPreEditSnapshot ??= Vm.CaptureSnapshot();
    }

    /// <summary>
    /// The IInGridSearchable members forward directly to the search overlay.
    /// </summary>
    public void OpenGridSearch()
    {
        ApuSearchOverlay.Open();
    }

    public void StepGridSearch(bool backward)
    {
        if (backward) ApuSearchOverlay.FindPrevious();
        else ApuSearchOverlay.FindNext();
    }

    public void CloseGridSearch()
    {
        ApuSearchOverlay.Close();
    }

    public bool IsGridSearchOpen => ApuSearchOverlay.IsOpen;

    /// <summary>
    /// The cast throws if DataContext is ever replaced by an object of another type.
    /// </summary>
    internal ApuWorkspaceVm Vm => (ApuWorkspaceVm)DataContext;

    public void ApplyNavContext(ApuNavContext ctx) => Vm.NavigateToItem(ctx.ItemId);

    private void OnMoreActionsClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.ContextMenu is { } menu)
        {
            // A ContextMenu is not part of the button's visual tree, so it is positioned below the
            // button and given the view model explicitly for its bindings to resolve.
            menu.PlacementTarget = btn;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.DataContext = DataContext;
            menu.IsOpen = true;
        }
    }

    private void OnCuadrillasMenuClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.ContextMenu is { } menu)
        {
            menu.PlacementTarget = btn;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.DataContext = DataContext;
            menu.IsOpen = true;
        }
    }

    private void OnAddResourceMenuClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.ContextMenu is { } menu)
        {
            menu.PlacementTarget = btn;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.DataContext = DataContext;
            menu.IsOpen = true;
        }
    }

    private void OnStartTourClicked(object sender, RoutedEventArgs e) =>
        TourEngine.StartTour(this, TourCatalog.ApuTour);

    private void OnRowEditEnding(object? sender, DataGridRowEditEndingEventArgs e)
    {
        // The field is read and cleared before the cancel check, so a cancelled edit cannot leak
        // its snapshot into the next one.
        var preEditSnapshot = _cellPreEditSnapshot;
        _cellPreEditSnapshot = null;

        if (e.EditAction == DataGridEditAction.Cancel)
        {
            Vm.ClearPendingUndoForEdit();
            return;
        }

        // VM recalc after the DataGrid commits the cell (row may not be committed yet at RowEditEnding).
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, () =>
        {
            // The snapshot is held in a local, so an edit that begins before this callback runs
            // cannot overwrite it.
            Vm.OnRowEdited(preEditSnapshot);
            Vm.ClearPendingUndoForEdit();
        });
    }

    private void OnUserControlKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape clears an active partida filter first; when no filter is set, Escape is left
        // unhandled for other handlers.
        if (e.Key == Key.Escape && Vm.HasPartidaFilter)
        {
            Vm.ClearPartidaFilterCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Ctrl+G returns even when the command cannot run, so it is never treated as another
        // shortcut.
        if (e.KeyboardDevice.Modifiers == ModifierKeys.Control && e.Key == Key.G)
        {
            if (Vm.OpenQuickJumpCommand.CanExecute(null))
            {
                Vm.OpenQuickJumpCommand.Execute(null);
                e.Handled = true;
            }
            return;
        }

        // Ctrl+M or Insert inserts a new material row.
        var isCtrlM = e.KeyboardDevice.Modifiers == ModifierKeys.Control && e.Key == Key.M;
        var isInsert = e.KeyboardDevice.Modifiers == ModifierKeys.None && e.Key == Key.Insert;
        // Inserting needs both edit permission and an APU being present (TieneApu); otherwise the
        // key passes through unhandled.
        if ((isCtrlM || isInsert) && Vm.CanEdit && Vm.TieneApu)
        {
            AddMaterialInlineAndFocus();
            e.Handled = true;
        }
    }

    private void OnOpenSearchClick(object sender, RoutedEventArgs e)
    {
        ApuSearchOverlay.Open();
    }

    private void OnFindExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        ApuSearchOverlay.Open();
    }

    private void OnApuGridPreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
    {
        // Only the Codigo and Descripcion columns get the autocomplete editor.
        if (e.Column != CodigoColumn && e.Column != DescripcionColumn)
        {
            return;
        }

        if (e.EditingElement is not TextBox tb)
        {
            return;
        }

        _activeEditor = tb;
        tb.TextChanged += OnEditorTextChanged;
        tb.PreviewKeyDown += OnEditorPreviewKeyDown;
        ApuAutocompletePopup.PlacementTarget = tb;

        // When typing starts the edit, the caret goes to the end so the typed character is kept; a
        // mouse or F2 start selects all text for replacement.
        if (e.EditingEventArgs is KeyEventArgs or TextCompositionEventArgs)
        {
            tb.CaretIndex = tb.Text.Length;
        }
        else
        {
            tb.SelectAll();
        }
    }

    private void OnEditorTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox tb)
        {
            return;
        }

        // No search runs unless a resource row is selected, either in the view model or in
        // ApuGrid.
        if (Vm.SelectedRecurso is null && ApuGrid.SelectedItem is not ApuRecursoVm)
        {
            return;
        }

        Vm.SearchAutocompleteAsync(tb.Text);
    }

    private void OnEditorPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys are intercepted only while the popup is shown; otherwise the editor and grid handle
        // them normally.
        if (!Vm.AutocompleteVisible)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Down:
                MoveAutocompleteSelection(1);
                e.Handled = true;
                break;
            case Key.Up:
                MoveAutocompleteSelection(-1);
                e.Handled = true;
                break;
            case Key.PageDown:
                MoveAutocompleteSelection(5);
                e.Handled = true;
                break;
            case Key.PageUp:
                MoveAutocompleteSelection(-5);
                e.Handled = true;
                break;
            case Key.Escape:
                Vm.AutocompleteVisible = false;
                e.Handled = true;
                break;
            case Key.Enter:
            case Key.Tab:
                {
                    var selected = ApuAutocompleteList.SelectedItem as ApuAutocompleteSuggestionVm;
                    if (selected is null && e.Key == Key.Tab)
                    {
                        // Tab with nothing highlighted takes the first suggestion, while Enter
                        // requires an explicit selection.
                        selected = Vm.AutocompleteFirstItem;
                    }

                    var row = Vm.SelectedRecurso ?? ApuGrid.SelectedItem as ApuRecursoVm;
                    if (selected is not null && row is not null)
                    {
                        ApplySuggestionAndAdvance(row, selected);
                        e.Handled = true;
                    }
                    else if (e.Key == Key.Enter)
                    {
                        // Enter with no usable suggestion or row only closes the popup and stays
                        // unhandled, so the grid still commits as usual.
                        Vm.AutocompleteVisible = false;
                    }

                    break;
                }
        }
    }

    private void OnApuGridCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Handlers are detached at the end of every cell edit so the next edit of the same editor
        // does not subscribe them twice.
        if (_activeEditor is not null)
        {
            _activeEditor.TextChanged -= OnEditorTextChanged;
            _activeEditor.PreviewKeyDown -= OnEditorPreviewKeyDown;
            _activeEditor = null;
            ApuAutocompletePopup.PlacementTarget = null;
            Vm.AutocompleteVisible = false;
        }
    }



    private void OnApuGridPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Smart Enter: Enter on Rendimiento of the last row adds a new material row.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None && ApuGrid.CurrentColumn == RendimientoColumn)
        {
            if (ApuGrid.SelectedItem is not ApuRecursoVm row)
            {
                return;
            }

            var rowIndex = ApuGrid.Items.IndexOf(row);
            var lastIndex = ApuGrid.Items.Count - 1;
            // For example, with three rows the last has index 2; Enter on row 2 adds a row, while
            // Enter on row 0 moves to row 1.
            var isLastRow = rowIndex == lastIndex;

            // On the last row without edit rights neither branch runs, and Enter keeps the grid's
            // default behaviour.
            if (isLastRow && Vm.CanEdit)
            {
                // Commit the current row first then add
                ApuGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
                AddMaterialInlineAndFocus();
                e.Handled = true;
            }
            else if (rowIndex < lastIndex && DescripcionColumn is not null)
            {
                // Normal Enter: move to Descripcion in next row and enter edit
                ApuGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
                var nextIndex = rowIndex + 1;
                // Input priority lets the row commit and layout finish before the next row's
                // Descripcion cell is focused and opened for editing.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
                {
                    DataGridExcelNavigation.FocusCell(ApuGrid, nextIndex, DescripcionColumn);
                    ApuGrid.BeginEdit();
                    FocusEditorTextBox(DescripcionColumn, ApuGrid.Items[nextIndex]!);
                });
                e.Handled = true;
            }
        }
    }

    private void OnAutocompleteMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var row = Vm.SelectedRecurso ?? ApuGrid.SelectedItem as ApuRecursoVm;
        // The sender may be the ListBoxItem itself; otherwise the item containing the clicked
        // element is looked up from the event's original source.
        var li = sender as ListBoxItem
            ?? (e.OriginalSource is DependencyObject source
                ? ItemsControl.ContainerFromElement(ApuAutocompleteList, source) as ListBoxItem
                : null);
        if (li is not null &&
            li.DataContext is ApuAutocompleteSuggestionVm item &&
            row is not null)
        {
            ApplySuggestionAndAdvance(row, item);
            e.Handled = true;
        }
    }

    private void MoveAutocompleteSelection(int delta)
    {
        var count = ApuAutocompleteList.Items.Count;
        if (count == 0) return;

        var idx = ApuAutocompleteList.SelectedIndex;
        // With 8 items, index 6 and delta 5 give 11, clamped to 7; with nothing selected (-1),
        // Down gives 0 and Up also clamps to 0.
        var next = System.Math.Clamp(idx + delta, 0, count - 1);
        ApuAutocompleteList.SelectedIndex = next;
        ApuAutocompleteList.ScrollIntoView(ApuAutocompleteList.SelectedItem);
    }

    private void ApplySuggestionAndAdvance(ApuRecursoVm row, ApuAutocompleteSuggestionVm item)
    {
        if (_activeEditor is not null)
        {
            // TextChanged is detached while the editor text is set, so writing the description
            // does not start a new search; finally re-attaches it even if the setter throws.
            _activeEditor.TextChanged -= OnEditorTextChanged;
            try
            {
                _activeEditor.Text = item.Descripcion ?? string.Empty;
            }
            finally
            {
                _activeEditor.TextChanged += OnEditorTextChanged;
            }
        }

        Vm.ApplyAutocompleteSuggestion(row, item);
        Vm.AutocompleteVisible = false;
        // The cell is committed before the deferred focus move, so the Rendimiento edit starts on
        // a committed value.
        ApuGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);

        // Mover el foco: Descripción -> Rendimiento
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            var index = ApuGrid.Items.IndexOf(row);
            // The row is checked again because it may have left ApuGrid's items before the
            // callback runs.
            if (index >= 0 && RendimientoColumn is not null)
            {
                DataGridExcelNavigation.FocusCell(ApuGrid, index, RendimientoColumn);
                ApuGrid.BeginEdit();
                FocusEditorTextBox(RendimientoColumn, row);
            }
        });
    }

    /// <summary>Adds a material row and selects it.</summary>
    public void AddMaterialInlineAndFocus()
    {
        // A null result means no row was added, and nothing is selected.
        var newVm = Vm.AddMaterialInline();
        if (newVm is not null)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
            {
                // In ficha view mode the new row is shown in the material grid instead of the main
                // grid.
                var targetGrid = Vm.IsFichaViewMode ? ApuMatGrid : ApuGrid;
                var index = targetGrid.Items.IndexOf(newVm);
                if (index >= 0)
                {
                    targetGrid.ScrollIntoView(newVm);
                    targetGrid.SelectedItem = newVm;
                }
            });
        }
    }

    private void FocusEditorTextBox(DataGridColumn? column, object item)
    {
        if (column is null || item is null) return;
        
        var content = column.GetCellContent(item);
        // A cell's content is either the TextBox itself or an element whose visual tree holds one.
        if (content is TextBox tb)
        {
            tb.Focus();
            tb.SelectAll();
            return;
        }

        if (content is not null)
        {
            var visualTb = FindVisualChild<TextBox>(content);
            visualTb?.Focus();
            visualTb?.SelectAll();
        }
    }

    /// <summary>
    /// Depth-first search that returns the first matching descendant in pre-order, or null when
    /// there is none.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        if (parent == null) return null;

        int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childrenCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T result)
            {
                return result;
            }

            var nested = FindVisualChild<T>(child);
            if (nested != null)
            {
                return nested;
            }
        }
        return null;
    }
}
