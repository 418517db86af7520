/*
 * Keyboard-driven dialog for browsing and editing budget line items, with
 * ResumenItemizadoViewModel as its data context. Each move keeps the view model's SelectedRow and
 * the grid's SelectedIndex in step. A window-level key handler covers search, add and delete, the
 * quick-edit field cascade and grid navigation. The dialog closes by setting Result and
 * DialogResult. Section rows are never returned: confirming on one jumps to the next non-section
 * row. Callers read Result, ShouldAddResource, ShouldDeleteRows and HasMutations once the dialog
 * has closed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

public partial class ResumenItemizadoDialog : Window
{
    /// <summary>
    /// Created in the constructor and kept for the window's lifetime; the row list, selection and
    /// commands all come from it.
    /// </summary>
    private readonly ResumenItemizadoViewModel vm;

    /// <summary>
    /// Set only by NavigateTo, together with DialogResult = true, so it stays null when the dialog
    /// is cancelled.
    /// </summary>
    public ItemizadoPartidaVm? Result { get; private set; }
    /// <summary>
    /// These flags are set just before NavigateTo by Ctrl+Shift+N and Ctrl+Shift+Delete, telling
    /// the caller what to do with Result after closing.
    /// </summary>
    public bool ShouldAddResource { get; private set; }
    public bool ShouldDeleteRows { get; private set; }
    public bool HasMutations => vm.HasMutations;

    public ItemizadoPartidaVm? SelectedRow => vm.SelectedRow;

    public ResumenItemizadoDialog(IReadOnlyList<ItemizadoPartidaVm> items, string? initialId = null, BudgetProjectSession? session = null, ItemizadoPresenter? presenter = null, WpfUndoService? undo = null)
    {
        InitializeComponent();
        vm = new ResumenItemizadoViewModel(items, initialId, session, presenter, undo);

        // Closing through the view model's close action counts as a cancel.
        vm.OnCerrar = () => { DialogResult = false; };
        // The view model asks for the code box to be focused through this event rather than
        // touching controls itself.
        vm.RequestFocusQuickEdit += FocusQuickEdit;

        DataContext = vm;
        // Selection and scrolling wait until Loaded, when the grid is part of the visual tree.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        FocusAndScrollToSelected();
    }

    private void FocusAndScrollToSelected()
    {
        // Preference order is the current selection, then the first non-section row, then the
        // first row of any kind. An empty list selects nothing but still moves focus to the grid.
        var target = vm.SelectedRow
                     ?? vm.FlatRows.FirstOrDefault(r => !r.EsSeccion)   
                     ?? vm.FlatRows.FirstOrDefault();                  
        if (target != null)
        {
            vm.SelectedRow = target;

            // If the target is not in FlatRows (index -1), the grid's selection and scroll
            // position are left as they are.
            var idx = vm.FlatRows.IndexOf(target);
            if (idx >= 0)
            {
                PartidaGrid.SelectedIndex = idx;
                PartidaGrid.ScrollIntoView(target);
            }
        }

        // Queued at Loaded priority, so it runs after pending data binding and render work; this
        // lets the grid take keyboard focus once it is ready.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            PartidaGrid.Focus();
            Keyboard.Focus(PartidaGrid);
        });
    }

    private void FocusQuickEdit()
    {
        // Input priority runs after any queued binding and render work. The edit boxes therefore
        // show the newly selected row before their text is selected, and the row is read when the
        // callback runs, not when it is queued.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            var target = vm.SelectedRow;
            if (target is not null && !target.EsSeccion)
            {
                EditCodeBox.Focus();
                EditCodeBox.SelectAll();
            }
        });
    }

    /// <summary>
    /// Moves by delta rows, clamped to the list. With 25 rows at index 20, PageDown (+10) lands on
    /// 24; with no known selection, idx stays -1, so both +1 and -1 select row 0.
    /// </summary>
    private void MoveSelection(int delta)
    {
        var count = vm.FlatRows.Count;
        if (count == 0) return;
        var idx = PartidaGrid.SelectedIndex;
        if (idx < 0 && vm.SelectedRow is not null)
            idx = vm.FlatRows.IndexOf(vm.SelectedRow);

        var target = System.Math.Clamp(idx + delta, 0, count - 1);
        // Already at an edge with a grid selection present, so there is nothing to do. When the
        // grid has no selected item, the same index is still applied so that both selections get
        // set.
        if (target == idx && PartidaGrid.SelectedItem is not null) return;

        var row = vm.FlatRows[target];
        vm.SelectedRow = row;
        PartidaGrid.SelectedIndex = target;
        PartidaGrid.ScrollIntoView(row);
    }

    /// <summary>
    /// Home and End jump to the first or last row, section rows included.
    /// </summary>
    private void MoveToEdge(bool toTop)
    {
        var count = vm.FlatRows.Count;
        if (count == 0) return;
        var target = toTop ? 0 : count - 1;
        var row = vm.FlatRows[target];
        vm.SelectedRow = row;
        PartidaGrid.SelectedIndex = target;
        PartidaGrid.ScrollIntoView(row);
    }

    /// <summary>
    /// Resolves the row with the same fallbacks as initial focus plus the grid's selected item,
    /// then closes through NavigateTo.
    /// </summary>
    private void ConfirmSelection()
    {
        var target = vm.SelectedRow
                     ?? PartidaGrid.SelectedItem as ItemizadoPartidaVm
                     ?? vm.FlatRows.FirstOrDefault(r => !r.EsSeccion)
                     ?? vm.FlatRows.FirstOrDefault();

        if (target is null) return;

        // Section row: find next non-section row
        if (target.EsSeccion)
        {
            // If no non-section row follows, target stays a section row and nothing is confirmed,
            // so the dialog stays open.
            var nextMaterial = vm.FlatRows.SkipWhile(r => r != target).Skip(1).FirstOrDefault(r => !r.EsSeccion);
            if (nextMaterial != null) target = nextMaterial;
        }

        if (!target.EsSeccion)
            NavigateTo(target);
    }

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System, so the real key is read from SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        if (key == Key.Escape)
        {
            // Escape in a quick-edit box is left to the quick-edit handler.
            if (Keyboard.FocusedElement == EditCodeBox || Keyboard.FocusedElement == EditDescBox
                || Keyboard.FocusedElement == EditUnidadBox || Keyboard.FocusedElement == EditCantBox)
                return;
            // The first Escape in a non-empty search box clears it and reselects. A second Escape
            // closes the dialog as cancelled.
            if (SearchBox.IsKeyboardFocusWithin && !string.IsNullOrEmpty(SearchBox.Text))
            {
                SearchBox.Text = string.Empty;
                FocusAndScrollToSelected();
                e.Handled = true;
                return;
            }
            DialogResult = false;
            e.Handled = true;
            return;
        }

        
        // Ctrl+Plus accepts both the main-keyboard and keypad keys. Grid focus is queued at Loaded
        // priority and code-box focus at the lower Input priority, so the new row's code box ends
        // up focused.
        if (Keyboard.Modifiers == ModifierKeys.Control && (key == Key.OemPlus || key == Key.Add))
        {
            if (vm.AddPartidaCommand.CanExecute(null))
            {
                vm.AddPartidaCommand.Execute(null);
                FocusAndScrollToSelected();
                FocusQuickEdit(); 
            }
            // The key is consumed even when the command cannot run, so it never reaches the grid.
            e.Handled = true;
            return;
        }
        
        // After deleting, selection and focus are resolved again from the view model's
        // SelectedRow, using the usual fallbacks.
        if (Keyboard.Modifiers == ModifierKeys.Control && (key == Key.OemMinus || key == Key.Subtract))
        {
            if (vm.DeletePartidaCommand.CanExecute(null))
            {
                vm.DeletePartidaCommand.Execute(null);
                FocusAndScrollToSelected();
            }
            e.Handled = true;
            return;
        }

        // F2 to edit row
        if (key == Key.F2)
        {
            FocusQuickEdit();
            e.Handled = true;
            return;
        }

        // Ctrl+B and Ctrl+F both jump to the search box and select its text.
        if (Keyboard.Modifiers == ModifierKeys.Control && (key == Key.B || key == Key.F))
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
            return;
        }

        // Up and Down are handled here only outside text boxes, so caret movement in text fields
        // is left alone; Shift is accepted but behaves like a plain move.
        if (key == Key.Down && (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Shift))
        {
            if (Keyboard.FocusedElement is not TextBox)
            {
                MoveSelection(1);
                e.Handled = true;
                return;
            }
        }
        if (key == Key.Up && (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Shift))
        {
            if (Keyboard.FocusedElement is not TextBox)
            {
                MoveSelection(-1);
                e.Handled = true;
                return;
            }
        }
        // PageUp, PageDown, Home and End also skip text boxes, with page moves stepping 10 rows.
        if (key == Key.PageDown && Keyboard.FocusedElement is not TextBox)
        {
            MoveSelection(10);
            e.Handled = true;
            return;
        }
        if (key == Key.PageUp && Keyboard.FocusedElement is not TextBox)
        {
            MoveSelection(-10);
            e.Handled = true;
            return;
        }
        if (key == Key.Home && Keyboard.FocusedElement is not TextBox)
        {
            MoveToEdge(toTop: true);
            e.Handled = true;
            return;
        }
        if (key == Key.End && Keyboard.FocusedElement is not TextBox)
        {
            MoveToEdge(toTop: false);
            e.Handled = true;
            return;
        }

        // Ctrl+Enter confirms directly
        if (key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
        {
            ConfirmSelection();
            e.Handled = true;
            return;
        }

        // Enter: cascade through quick-edit fields, then confirm
        if (key == Key.Enter)
        {
            // Enter moves code, description, unit, quantity, then confirms; EditCantBox commits
            // only on focus loss, so its quantity is pushed to the row before confirming.
            if (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Shift)
            {
                if (Keyboard.FocusedElement is TextBox tb)
                {
                    if (tb == EditCodeBox)
                    {
                        EditDescBox.Focus(); EditDescBox.SelectAll();
                        e.Handled = true; return;
                    }
                    if (tb == EditDescBox)
                    {
                        EditUnidadBox.Focus(); EditUnidadBox.SelectAll();
                        e.Handled = true; return;
                    }
                    if (tb == EditUnidadBox)
                    {
                        EditCantBox.Focus(); EditCantBox.SelectAll();
                        e.Handled = true; return;
                    }
                    if (tb == EditCantBox)
                    {
                        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                        ConfirmSelection();
                        e.Handled = true; return;
                    }
                }
                // Enter anywhere else, including the search box or the grid, confirms the current
                // row.
                ConfirmSelection();
                e.Handled = true;
                return;
            }
        }

        // Auto-repeat is ignored for the Ctrl+Shift shortcuts below, so holding the keys does not
        // fire them again.
        if (e.IsRepeat) return;

        // Both shortcuts act only on a selected non-section row. They close the dialog on that row
        // and raise the matching flag.
        if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            var target = vm.SelectedRow;
            if (target is not null && !target.EsSeccion)
            {
                if (key == Key.N) 
                {
                    ShouldAddResource = true;
                    NavigateTo(vm.SelectedRow);
                    e.Handled = true;
                    return;
                }
                if (key == Key.Delete) 
                {
                    ShouldDeleteRows = true;
                    NavigateTo(vm.SelectedRow);
                    e.Handled = true;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Arrow and page keys move the grid selection while focus stays in the search box; Enter
    /// confirms the current row.
    /// </summary>
    private void OnSearchBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Down)   { MoveSelection(1);   e.Handled = true; return; }
        if (key == Key.Up)     { MoveSelection(-1);  e.Handled = true; return; }
        if (key == Key.PageDown) { MoveSelection(10);  e.Handled = true; return; }
        if (key == Key.PageUp)   { MoveSelection(-10); e.Handled = true; return; }
        if (key == Key.Enter)
        {
            ConfirmSelection();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Escape hands focus back to the grid without cancelling the dialog. Unmodified arrow and page
    /// keys move rows while editing; Shift combinations pass through to the text box.
    /// </summary>
    private void OnQuickEditPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape)
        {
            PartidaGrid.Focus();
            Keyboard.Focus(PartidaGrid);
            e.Handled = true;
            return;
        }
        
        if (key == Key.Down && Keyboard.Modifiers == ModifierKeys.None)  { MoveSelection(1);   e.Handled = true; return; }
        if (key == Key.Up && Keyboard.Modifiers == ModifierKeys.None)    { MoveSelection(-1);  e.Handled = true; return; }
        if (key == Key.PageDown && Keyboard.Modifiers == ModifierKeys.None) { MoveSelection(10);  e.Handled = true; return; }
        if (key == Key.PageUp && Keyboard.Modifiers == ModifierKeys.None)   { MoveSelection(-10); e.Handled = true; return; }
    }

    /// <summary>
    /// Chip clicks set the view model's filter by chip name, then run the selection and focus logic
    /// again on the resulting rows.
    /// </summary>
    private void OnFilterChipClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is FilterChipVm chip)
        {
            vm.ActiveFilter = chip.Nombre;
            FocusAndScrollToSelected();
        }
    }

    private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
        => ConfirmSelection();

    private void OnIrAPartidaClick(object sender, RoutedEventArgs e)
        => ConfirmSelection();

    /// <summary>
    /// Setting DialogResult closes a window shown with ShowDialog; the caller then reads Result.
    /// </summary>
    private void NavigateTo(ItemizadoPartidaVm row)
    {
        Result = row;
        DialogResult = true;
    }
}
