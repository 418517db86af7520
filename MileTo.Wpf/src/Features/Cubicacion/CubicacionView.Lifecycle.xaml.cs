/*
 * Connects a CubicacionViewModel to the partida list, the resource DataGrid, the item-row panel
 * above it and the observation box, mostly by moving focus and the current cell. The constructor
 * sets the DataContext, sizes the item-row cells and applies the grid mode. It then subscribes to
 * view-model requests and to PropertyChanged, whose handler applies the grid mode again, syncs the
 * quantity and unit boxes, or refocuses the grid, a drawer or the inspector. Most of this work is
 * queued on the Dispatcher so it runs after bindings and layout have caught up. Loaded and
 * Unloaded attach and detach window and application handlers that close the popups or restore the
 * grid's focused cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MileTo.Wpf.Controls;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

public partial class CubicacionView : UserControl, IInGridSearchable
{
    private readonly List<DataGridColumn> _sectorColumns = [];
    private int _zonaLibreVisibleCount = 25;
    private readonly Dictionary<TextBox, bool> _fieldEditingState = [];
    private readonly CubicacionSectorFormulaController _sectorFormulaController = new();
    private readonly CubicacionGridFillController _fillController = new();

    public CubicacionView(CubicacionViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // Runs after InitializeComponent, because it and ApplyGridMode read named elements that
        // exist only once the XAML has been loaded.
        BindItemRowCellWidths();
        ApplyGridMode();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;

        // Wire the Focus Callback
        vm.RequestFocusMotivoNoCubicar += FocusMotivoNoCubicarBox;

        // Wire Excel-like fill shortcuts
        vm.RequestFillDown += HandleFillDown;
        vm.RequestFillRight += HandleFillRight;
        vm.RequestRepeatMeasurement += HandleRepeatMeasurement;

        // Wire cross-partida navigation (Ctrl+Left/Right from grid)
        vm.RequestFocusCubicacionZone += HandleFocusCubicacionZone;

        // A new row is not edited at once; OnRowAdded defers the edit until the grid has generated
        // the row.
        vm.RowAdded += OnRowAdded;
        // Lets the view model have an open grid cell committed before it acts on the row data.
        vm.CommitOpenCellHandler = CommitOpenCell;

        // Each block reacts to one property name, so at most one block runs per notification; the
        // early returns inside a block skip only that block.
        vm.PropertyChanged += (_, e) =>
        {
            // Preselects the first suggestion as soon as the list opens with items, after freezing
            // hover tracking.
            if (e.PropertyName == nameof(vm.AutocompleteVisible) &&
                vm.AutocompleteVisible &&
                AutocompleteList.Items.Count > 0)
            {
                FreezeAutocompleteHover();
                AutocompleteList.SelectedIndex = 0;
            }

            // Any of these properties changes which columns or headers the grid shows, so the grid
            // mode is applied again.
            if (e.PropertyName is
                nameof(vm.IsSectorMatrixMode) or
                nameof(vm.IsZonaLibreMode) or
                nameof(vm.IsPorZonasMode) or
                nameof(vm.IsDetailMode) or
                nameof(vm.VisibleSectorHeaders) or
                nameof(vm.MuestraUf))
            {
                ApplyGridMode();
            }

            if (e.PropertyName == nameof(vm.PartidaCantidadText))
            {
                // Sync footer and header TextBoxes unless the user is typing in them.
                Dispatcher.InvokeAsync(() =>
                {
                    // Text is set directly and then re-read from the binding with UpdateTarget; a
                    // box with keyboard focus is left alone, so the caret and any half-typed value
                    // survive.
                    if (_templateCantBox is not null && !_templateCantBox.IsKeyboardFocused)
                    {
                        _templateCantBox.Text = vm.PartidaCantidadText;
                        _templateCantBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                    }
                    if (CantHeaderBox is not null && !CantHeaderBox.IsKeyboardFocused)
                    {
                        CantHeaderBox.Text = vm.PartidaCantidadText;
                        CantHeaderBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                    }
                }, DispatcherPriority.Input);
            }

            // Same deferred, focus-aware sync as the quantity text, for the unit boxes.
            if (e.PropertyName == nameof(vm.PartidaUnidadText))
            {
                Dispatcher.InvokeAsync(() =>
                {
                    if (_templateUnidadBox is not null && !_templateUnidadBox.IsKeyboardFocused)
                    {
                        _templateUnidadBox.Text = vm.PartidaUnidadText;
                        _templateUnidadBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                    }
                    if (UnidadHeaderBox is not null && !UnidadHeaderBox.IsKeyboardFocused)
                    {
                        UnidadHeaderBox.Text = vm.PartidaUnidadText;
                        UnidadHeaderBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                    }
                }, DispatcherPriority.Input);
            }

            if (e.PropertyName == nameof(vm.SelectedPartida))
            {
                // When the view model suppresses partida focus, nothing is scrolled or refocused,
                // and the last focused id is not updated either.
                if (Vm.SuppressPartidaFocus) return;
                var newId = Vm.SelectedPartida?.Id;
                // Ids are compared ignoring case, and two nulls count as equal. For example, going
                // from "A1" to "a1" is not a change, so the first grid cell is not refocused.
                bool changed = !string.Equals(_lastFocusedPartidaId, newId, StringComparison.OrdinalIgnoreCase);
                _lastFocusedPartidaId = newId;
                ApplyGridMode();
                if (Vm.SelectedPartida is not null)
                    PartidasList.ScrollIntoView(Vm.SelectedPartida);
                // Focus is pulled to the first grid cell only for a new partida, and only when the
                // grid does not already hold keyboard focus.
                if (changed && !ResourceGrid.IsKeyboardFocusWithin)
                    FocusFirstGridCell();
            }

            if (e.PropertyName == nameof(vm.IsZonasDrawerOpen) && vm.IsZonasDrawerOpen)
            {
                // Deferred to Input priority so the drawer's property change is processed before
                // the panel is asked for focus.
                Dispatcher.BeginInvoke(() => ZonasDrawerPanel?.Focus(), DispatcherPriority.Input);
            }

            if (e.PropertyName == nameof(vm.IsFamilyReplaceDrawerOpen) && vm.IsFamilyReplaceDrawerOpen)
            {
                // The family-replace panel is initialized again each time the drawer opens, with
                // the current session, price bank and undo service.
                FamilyReplaceDrawerPanel?.Initialize(vm.Session, vm.PriceBankStore, vm.UndoService, null, null);
                Dispatcher.BeginInvoke(() => FamilyReplaceDrawerPanel?.Focus(), DispatcherPriority.Input);
            }

            if (e.PropertyName == nameof(vm.IsScInspectorOpen))
            {
                if (vm.IsScInspectorOpen)
                {
                    Dispatcher.BeginInvoke(() => ScInspectorPanel?.Focus(), DispatcherPriority.Input);
                }
                else
                {
                    // On closing the inspector, focus goes back to the selected row. The column is
                    // CodigoColumn if it is visible, else the first visible editable column, else
                    // the first visible column. Nothing happens if the row is no longer among the
                    // grid items.
                    Dispatcher.BeginInvoke(() =>
                    {
                        var selected = vm.SelectedRow;
                        if (selected != null)
                        {
                            int rowIndex = ResourceGrid.Items.IndexOf(selected);
                            var targetColumn = (CodigoColumn != null && CodigoColumn.Visibility == Visibility.Visible)
                                ? CodigoColumn
                                : ResourceGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible && !c.IsReadOnly)
                                  ?? ResourceGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible);

                            if (rowIndex >= 0 && targetColumn != null)
                            {
                                DataGridExcelNavigation.FocusCell(ResourceGrid, rowIndex, targetColumn);
                            }
                        }
                    }, DispatcherPriority.Input);
                }
            }

            if (e.PropertyName == nameof(vm.SelectedRow))
            {
                // Selection changes that come from the grid itself, or that occur while a
                // selection is being extended, must not move the current cell.
                if (_isSyncingFromGrid) return;
                if (DataGridExcelNavigation.IsExtendingSelection(ResourceGrid)) return;

                var newRow = vm.SelectedRow;
                if (newRow is not null)
                {
                    // If the row is already current and some cells are selected, the current
                    // position is kept rather than jumping back to the default column.
                    if (ReferenceEquals(ResourceGrid.CurrentCell.Item, newRow) && ResourceGrid.SelectedCells.Count > 0) return;

                    var targetColumn = (CodigoColumn != null && CodigoColumn.Visibility == Visibility.Visible)
                        ? CodigoColumn
                        : ResourceGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible && !c.IsReadOnly)
                          ?? ResourceGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible);

                    int rowIndex = ResourceGrid.Items.IndexOf(newRow);

                    if (rowIndex >= 0 && targetColumn is not null)
                    {
                        // While the inspector is open, only the current cell and selection are set
                        // and keyboard focus stays in the inspector; otherwise the cell is
                        // focused.
                        if (vm.IsScInspectorOpen)
                        {
                            ResourceGrid.ScrollIntoView(newRow, targetColumn);
                            ResourceGrid.CurrentCell = new DataGridCellInfo(newRow, targetColumn);
                            ResourceGrid.SelectedCells.Clear();
                            ResourceGrid.SelectedCells.Add(ResourceGrid.CurrentCell);
                        }
                        else
                        {
                            DataGridExcelNavigation.FocusCell(ResourceGrid, rowIndex, targetColumn);
                        }
                    }
                    return;
                }

                // No row selected — clear the cell highlight.
                ResourceGrid.SelectedCells.Clear();
            }
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        if (window is not null)
        {
            // Each handler is removed before it is added, so a second Loaded on the same window
            // does not attach it twice.
            window.Deactivated -= OnParentWindowDeactivated;
            window.Activated -= OnParentWindowActivated;
            window.Deactivated += OnParentWindowDeactivated;
            window.Activated -= OnParentWindowActivated;
            window.Activated += OnParentWindowActivated;
            window.StateChanged -= OnParentWindowStateChanged;
            window.StateChanged += OnParentWindowStateChanged;
        }

        if (Application.Current is not null)
        {
            // Application deactivation closes the popups as well, which also covers switching to
            // another application.
            Application.Current.Deactivated -= OnParentWindowDeactivated;
            Application.Current.Deactivated += OnParentWindowDeactivated;
        }

        if (Vm.SelectedPartida is not null)
            PartidasList.ScrollIntoView(Vm.SelectedPartida);

        // The first grid cell gets focus only when nothing inside the view holds it yet.
        if (!IsKeyboardFocusWithin)
            FocusFirstGridCell();

        // Keeps the item-row panel aligned with the grid columns when scrolling sideways. For
        // example, a horizontal offset of 120 sets the translate X to -120. Vertical-only scrolls
        // are ignored, and nothing happens unless the panel's RenderTransform is a
        // TranslateTransform.
        ResourceGrid.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, args) =>
        {
            if (args.HorizontalChange != 0)
            {
                var tt = ItemRowHost.RenderTransform as TranslateTransform;
                if (tt is not null) tt.X = -args.HorizontalOffset;
            }
        }));
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        if (window is not null)
        {
            // Detaches the same handlers OnLoaded attached, then closes any open popup.
            window.Deactivated -= OnParentWindowDeactivated;
            window.Activated -= OnParentWindowActivated;
            window.StateChanged -= OnParentWindowStateChanged;
        }
        if (Application.Current is not null)
        {
            Application.Current.Deactivated -= OnParentWindowDeactivated;
        }
        ClosePopups();
    }

    private void OnParentWindowActivated(object? sender, EventArgs e)
    {
        RestoreGridCellFocus();
    }

    /// <summary>
    /// Requires a visible view with at least one grid row. The work is deferred to Input priority,
    /// and it keeps any TextBox that already holds focus.
    /// </summary>
    public void RestoreGridCellFocus()
    {
        if (ResourceGrid is null || ResourceGrid.Items.Count == 0 || !IsVisible) return;
        
        Dispatcher.BeginInvoke(() =>
        {
            if (Keyboard.FocusedElement is TextBox tb && tb.IsVisible && tb.IsKeyboardFocusWithin)
            {
                return; // Respect focus within an active cell TextBox
            }

            ResourceGrid.Focus();

            // Determine row
            object? targetRow = ResourceGrid.CurrentCell.IsValid && ResourceGrid.CurrentCell.Item is not null
                ? ResourceGrid.CurrentCell.Item
                : ResourceGrid.SelectedItem ?? Vm.SelectedRow ?? ResourceGrid.Items[0];

            // Determine column
            DataGridColumn? targetColumn = ResourceGrid.CurrentCell.IsValid && ResourceGrid.CurrentCell.Column is not null
                ? ResourceGrid.CurrentCell.Column
                : CodigoColumn ?? ResourceGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible);

            // A row that has since left the items collection falls back to the first row. A column
            // that was removed or hidden falls back in the same way as above.
            if (targetRow is not null && !ResourceGrid.Items.Contains(targetRow))
                targetRow = ResourceGrid.Items[0];

            if (targetColumn is not null)
            {
                if (!ResourceGrid.Columns.Contains(targetColumn) || targetColumn.Visibility != Visibility.Visible)
                    targetColumn = CodigoColumn ?? ResourceGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible);
            }

            // The cell container is looked up later by this index into Columns.
            int colIdx = targetColumn is null ? -1 : ResourceGrid.Columns.IndexOf(targetColumn);

            if (targetRow is not null && targetColumn is not null && colIdx >= 0)
            {
                // Restore current cell and focus
                ResourceGrid.CurrentCell = new DataGridCellInfo(targetRow, targetColumn);
                ResourceGrid.ScrollIntoView(targetRow, targetColumn);
                // ScrollIntoView followed by UpdateLayout makes sure a row that was scrolled out
                // of view has a container before ContainerFromItem is called.
                ResourceGrid.UpdateLayout();

                if (ResourceGrid.ItemContainerGenerator.ContainerFromItem(targetRow) is DataGridRow rowContainer)
                {
                    // The row is focused first, and then the cell inside it found through the
                    // row's cells presenter.
                    rowContainer.Focus();
                    var presenter = DataGridExcelNavigation.FindVisualChild<DataGridCellsPresenter>(rowContainer);
                    if (presenter is not null &&
                        presenter.ItemContainerGenerator.ContainerFromIndex(colIdx) is DataGridCell cell)
                    {
                        cell.Focus();
                    }
                }
            }
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Closes the popups when the window or the application loses activation.
    /// </summary>
    private void OnParentWindowDeactivated(object? sender, EventArgs e)
    {
        ClosePopups();
    }

    private void OnParentWindowStateChanged(object? sender, EventArgs e)
    {
        // Only minimizing closes the popups; maximizing or restoring leaves them as they are.
        if (sender is Window w && w.WindowState == WindowState.Minimized)
        {
            ClosePopups();
        }
    }

    /// <summary>
    /// Each target is null-checked. Autocomplete is closed both through the view-model flag and on
    /// the popup itself.
    /// </summary>
    private void ClosePopups()
    {
        if (Vm is not null)
        {
            Vm.AutocompleteVisible = false;
        }
        if (AutocompletePopup is not null)
        {
            AutocompletePopup.IsOpen = false;
        }
        if (UnidadSuggestionsPopup is not null)
        {
            UnidadSuggestionsPopup.IsOpen = false;
        }
    }

    /// <summary>
    /// Binds the width of each cell of the item-row panel to the matching
    /// <see cref="DataGridColumn"/>, so the panel follows the column layout of the data grid below.
    /// </summary>
    private void BindItemRowCellWidths()
    {
        BindCellWidth(ItemRowCodigoCell, IndexColumn);
        BindCellWidth(ItemRowDescCell, DescripcionColumn);
        BindCellWidth(ItemRowUiCell, UnidadColumn);
        BindCellWidth(ItemRowCantCell, CantidadColumn);
        BindCellWidth(ItemRowMatCell, MaterialPriceColumn);
        BindCellWidth(ItemRowMoCell, LaborPriceColumn);
        BindCellWidth(ItemRowTotalCell, TotalPriceColumn);
        BindCellWidth(ItemRowSubtotalCell, SubtotalColumn);
        BindCellWidth(ItemRowGgUtCell, GgUtColumn);
        BindCellWidth(ItemRowUfUnitCell, UfUnitColumn);
        BindCellWidth(ItemRowSubtotalUfCell, SubtotalUfColumn);
    }

    /// <summary>
    /// With Alt held WPF reports Key.System, so the real key is read from SystemKey. Modifiers are
    /// checked on both the static Keyboard and the event's device. A handled key is swallowed here
    /// in the preview phase, so the grid never receives it.
    /// </summary>
    private void OnViewPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        bool alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) || e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Alt);
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Control);

        // Alt+Z: manage zones
        if (key == Key.Z && alt && !ctrl)
        {
            // When the command cannot execute, the key is not marked handled and continues to the
            // later checks and to the controls.
            if (Vm?.ManageZonasCommand?.CanExecute(null) ?? false)
            {
                Vm.ManageZonasCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }

        // Alt+O / Ctrl+O: jump to the observation box
        if (key == Key.O && (alt || ctrl))
        {
            Vm?.FocusObservacion();
            e.Handled = true;
            return;
        }

        // Ctrl+Shift+E: jump to the observation box
        if (key == Key.E && ctrl && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            Vm?.FocusObservacion();
            e.Handled = true;
            return;
        }

        // Ctrl+Q / Alt+Q: apply the quantity to the partida
        if (key == Key.Q && (ctrl || alt))
        {
            // The open grid edit is committed first, so the value just typed reaches the row
            // before the quantity is applied to the partida.
            CommitGridEdit();
            Vm?.AplicarCantidadALaPartidaCommand.Execute(null);
            e.Handled = true;
            return;
        }
    }

    private void FocusMotivoNoCubicarBox()
    {
        Dispatcher.BeginInvoke(() =>
        {
            // The expander is opened before focus moves, since the box inside can receive focus
            // only once it is shown.
            if (ObservacionExpander is not null)
                ObservacionExpander.IsExpanded = true;

            // Commits the cell and then the row. Any exception is swallowed, so a failing edit
            // still lets focus move.
            try
            {
                ResourceGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                ResourceGrid.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch
            {
                // A pending edit that cannot be committed must not block moving focus.
            }

            // A second, nested BeginInvoke gives the expanded content time to be realized. The
            // text is then selected so typing replaces it.
            Dispatcher.BeginInvoke(() =>
            {
                if (MotivoNoCubicarBox is not null)
                {
                    MotivoNoCubicarBox.Focus();
                    Keyboard.Focus(MotivoNoCubicarBox);
                    MotivoNoCubicarBox.SelectAll();
                }
            }, DispatcherPriority.Loaded);
        }, DispatcherPriority.Input);
    }

    private void OnQuickObsMenuClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.ContextMenu is { } menu)
        {
            menu.PlacementTarget = button;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    private void OnMotivoNoCubicarBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter pushes the typed reason to the view model explicitly before closing and
            // returning to the grid. Escape only closes and refocuses, without calling
            // UpdateSource.
            MotivoNoCubicarBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            if (ObservacionExpander is not null)
                ObservacionExpander.IsExpanded = false;
            ResourceGrid?.Focus();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            if (ObservacionExpander is not null)
                ObservacionExpander.IsExpanded = false;
            ResourceGrid?.Focus();
            e.Handled = true;
        }
    }

    private void OnRowAdded(string rowId)
    {
        // ContextIdle runs after pending layout and rendering, by which point the grid has
        // produced the row.
        Dispatcher.BeginInvoke(() => BeginEditNewRow(rowId), DispatcherPriority.ContextIdle);
    }

    private void BeginEditNewRow(string rowId)
    {
        // The row is found by Id among the grid items; if it is not there, nothing happens.
        var row = ResourceGrid.Items.OfType<CubicacionRowVm>().FirstOrDefault(r => r.Id == rowId);
        if (row is null) return;

        // CodigoColumn is used whenever it exists, even if hidden; only without it does the choice
        // fall to the first visible editable column, then the first visible column.
        var targetColumn = CodigoColumn
            ?? ResourceGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible && !c.IsReadOnly)
            ?? ResourceGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible);
        if (targetColumn is null) return;

        ResourceGrid.ScrollIntoView(row, targetColumn);
        ResourceGrid.UpdateLayout();

        // In full-row selection mode the row is selected; in any mode the new cell becomes the
        // current cell and the only selected cell.
        if (ResourceGrid.SelectionUnit == DataGridSelectionUnit.FullRow)
            ResourceGrid.SelectedItem = row;

        var cellInfo = new DataGridCellInfo(row, targetColumn);
        ResourceGrid.CurrentCell = cellInfo;
        ResourceGrid.SelectedCells.Clear();
        ResourceGrid.SelectedCells.Add(cellInfo);

        // Leave focus in an open side panel.
        if (Vm.IsScInspectorOpen || Vm.IsZonasDrawerOpen || Vm.IsFamilyReplaceDrawerOpen) return;

        ResourceGrid.Focus();
        if (!ResourceGrid.BeginEdit()) return;

        // The editing TextBox exists only after BeginEdit succeeds, so it is looked up in a later
        // dispatcher pass, then focused and fully selected.
        Dispatcher.BeginInvoke(() =>
        {
            var editor = DataGridExcelNavigation.FindEditingTextBox(ResourceGrid);
            if (editor is not null)
            {
                editor.Focus();
                editor.SelectAll();
            }
        }, DispatcherPriority.Input);
    }

    private void OnMoreActionsClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.ContextMenu is { } menu)
        {
            menu.PlacementTarget = button;
            menu.Placement = PlacementMode.Bottom;
            // A ContextMenu does not inherit the DataContext from the button's visual tree, so it
            // is given the view's DataContext before opening.
            menu.DataContext = DataContext;
            menu.IsOpen = true;
        }
    }

    private void OnChipClick(object sender, RoutedEventArgs e)
    {
        // The chip's Tag holds the observation text. An empty or missing Tag does nothing.
        var text = (sender as FrameworkElement)?.Tag as string;
        if (!string.IsNullOrEmpty(text) && Vm is not null)
        {
            Vm.ApplyObservationChip(text);
            if (ObservacionExpander is not null)
                ObservacionExpander.IsExpanded = false;
            ResourceGrid?.Focus();
        }
    }

    private void OnClearObservationClick(object sender, RoutedEventArgs e)
    {
        Vm?.ClearObservation();
    }

    private void OnRecentObservationsClick(object sender, RoutedEventArgs e)
    {
        // The menu anchors on the clicked element, or on the quick-observation button when the
        // sender is not a FrameworkElement.
        var target = sender as FrameworkElement ?? QuickObsMenuBtn;
        if (target is null || Vm is null) return;

        var menu = new ContextMenu();
        // Stored preferences are loaded on each click; when no store or host is available, default
        // UserPreferences are used.
        var preferences = WpfAppHost.Current?.UserPreferencesStore?.Load() ?? new UserPreferences();
        var suggestions = ObservationMemoryStore.GetSuggestions(preferences, null);

        // With no suggestions the menu still opens, showing a single disabled placeholder item.
        if (suggestions.Count == 0)
        {
            menu.Items.Add(new MenuItem
            {
                Header = "Sin observaciones recientes",
                IsEnabled = false
            });
        }
        else
        {
            foreach (var suggestion in suggestions)
            {
                var item = new MenuItem { Header = suggestion };
                var captured = suggestion;
                // Each item applies its own text as an observation chip, closes the expander and
                // returns focus to the grid, the same way OnChipClick does.
                item.Click += (_, _) =>
                {
                    Vm.ApplyObservationChip(captured);
                    if (ObservacionExpander is not null)
                        ObservacionExpander.IsExpanded = false;
                    ResourceGrid?.Focus();
                };
                menu.Items.Add(item);
            }
        }

        menu.PlacementTarget = target;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }
}
