/*
 * Code-behind for the window that lists project material prices in MainGrid, bound to a
 * PrecioListaResumenVm built from the session, the price bank store and an optional code to filter
 * on. Keyboard handling adds a quick-add shortcut, layered Escape behaviour, search-box shortcuts
 * and movement between the search box and the grid. When a CÓDIGO or DESCRIPCIÓN cell is edited,
 * the editor's text feeds the bank autocomplete popup. Finished cell edits are written to the row
 * and pushed to the session through the view model. When either add dialog reports a created code,
 * the window stores it in MaterialCreado and closes, so callers read MaterialCreado after it
 * closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;
using DataGridSelection = MileTo.Wpf.Infrastructure.DataGridSelection;
using Key = System.Windows.Input.Key;
using MileTo.Wpf.Features.CubicacionSc;

namespace MileTo.Wpf.Features.Cubicacion;

public partial class PrecioListaResumenDialog : Window
{
    /// <summary>
    /// The same view model instance is passed to the add and quick-add dialogs, so they work on
    /// this window's state.
    /// </summary>
    private readonly PrecioListaResumenVm vm;
    /// <summary>
    /// This is the TextBox of the CÓDIGO or DESCRIPCIÓN cell being edited; its handlers are
    /// detached when the next cell edit is prepared.
    /// </summary>
    private TextBox? _activeEditor;
    private bool _isEditingCodigo;
    /// <summary>
    /// This stays null unless a child dialog returns a non-blank created code.
    /// </summary>
    public string? MaterialCreado { get; private set; }

    public PrecioListaResumenDialog(BudgetProjectSession session, IPriceBankStore priceBankStore, string autoFilterCodigo = "")
    {
        InitializeComponent();
        vm = new PrecioListaResumenVm(session, priceBankStore, autoFilterCodigo);
        DataContext = vm;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        FocusMainGrid();
    }

    /// <summary>
    /// Nothing happens on an empty grid, which keeps Items[0] from being read. The current cell's
    /// item is kept when it is valid; otherwise the first row is used, in the first visible column
    /// or Columns[0].
    /// </summary>
    private void FocusMainGrid()
    {
        if (MainGrid.Items.Count == 0) return;
        MainGrid.Focus();

        var firstVisibleColumn = MainGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible) ?? MainGrid.Columns[0];
        var targetItem = MainGrid.CurrentCell.IsValid && MainGrid.CurrentCell.Item != null
            ? MainGrid.CurrentCell.Item
            : MainGrid.Items[0];

        if (targetItem == null) return;

        DataGridSelection.SeleccionarFila(MainGrid, targetItem, firstVisibleColumn);
        MainGrid.CurrentCell = new DataGridCellInfo(targetItem, firstVisibleColumn);
        MainGrid.ScrollIntoView(targetItem);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System, so the real key is taken from SystemKey before
        // any comparison.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;

        // Ctrl++: alta rápida de precio (shortcut global del diálogo)
        if (EsAltaRapida(key, Keyboard.Modifiers))
        {
            AbrirAltaRapida();
            e.Handled = true;
            return;
        }

        // Escape: cierra autocompletado, limpia la búsqueda o cierra el diálogo
        if (key == System.Windows.Input.Key.Escape)
        {
            // Escape works in layers: first it hides the popup, then it clears a non-empty search
            // box that has focus, and only then does it close the window. For example, Escape in a
            // search box holding "cem" clears it, and a second Escape closes.
            if (vm.AutocompleteVisible)
            {
                vm.AutocompleteVisible = false;
                e.Handled = true;
                return;
            }

            if (SearchBox.IsKeyboardFocusWithin && !string.IsNullOrEmpty(SearchBox.Text))
            {
                SearchBox.Text = string.Empty;
                FocusMainGrid();
                e.Handled = true;
                return;
            }

            this.Close();
            e.Handled = true;
            return;
        }

        // Shortcuts Ctrl+B / Ctrl+F
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (key == System.Windows.Input.Key.B || key == System.Windows.Input.Key.F)
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
                return;
            }
        }

        // Enter only hides a visible popup; otherwise it is left unhandled and the grid processes
        // it normally.
        if (key == System.Windows.Input.Key.Enter && vm.AutocompleteVisible)
        {
            vm.AutocompleteVisible = false;
            e.Handled = true;
        }
    }

    private void OnSearchBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        // Down or Enter in the search box moves keyboard focus to the grid's current or first row.
        if (key == System.Windows.Input.Key.Down || key == System.Windows.Input.Key.Enter)
        {
            FocusMainGrid();
            e.Handled = true;
        }
    }

    private void OnFilterChipClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is FilterChipVm chip)
        {
            // The clicked chip's Nombre becomes the active filter, and focus returns to the grid.
            vm.ActiveFilter = chip.Nombre;
            FocusMainGrid();
        }
    }

    private void OnGridPreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
    {
        // Unsubscribe from previous editor if any
        if (_activeEditor != null)
        {
            _activeEditor.TextChanged -= OnEditorTextChanged;
            _activeEditor.PreviewKeyDown -= OnEditorPreviewKeyDown;
            _activeEditor.LostFocus -= OnEditorLostFocus;
        }

        if (e.EditingElement is not TextBox editor) return;
        var header = e.Column.Header as string;
        // Only these two exact header strings, accents included, get autocomplete; any other
        // column keeps no handlers.
        if (header != "CÓDIGO" && header != "DESCRIPCIÓN") return;

        _activeEditor = editor;
        _isEditingCodigo = header == "CÓDIGO";

        editor.TextChanged += OnEditorTextChanged;
        editor.PreviewKeyDown += OnEditorPreviewKeyDown;

        // The popup is anchored to this editor, so suggestions appear under the cell being edited.
        AutocompletePopup.PlacementTarget = editor;
        editor.LostFocus += OnEditorLostFocus;
    }

    private void OnEditorTextChanged(object sender, TextChangedEventArgs e)
    {
        // Every text change runs a bank search on the editor's full current text.
        if (_activeEditor != null)
            vm.SearchBank(_activeEditor.Text);
    }

    private void OnEditorPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // These keys are intercepted only while the popup is shown; otherwise the editor handles
        // them as usual.
        if (!vm.AutocompleteVisible) return;

        switch (e.Key)
        {
            case Key.Enter:
                vm.AutocompleteVisible = false;
                e.Handled = true;
                break;
            // Tab is handled even with nothing selected, so it does not move to another cell while
            // the popup is open.
            case Key.Tab:
                if (AutocompleteList.SelectedItem is PriceBankSuggestionVm sug)
                    ApplySuggestion(sug);
                e.Handled = true;
                break;
            case Key.Up:
                // Up stops at index 0, e.g. going from 0 stays at 0.
                AutocompleteList.SelectedIndex = Math.Max(AutocompleteList.SelectedIndex - 1, 0);
                e.Handled = true;
                break;
            case Key.Down:
                // Down stops at the last item. With nothing selected (-1) and 5 items, Min(0, 4)
                // selects index 0.
                AutocompleteList.SelectedIndex = Math.Min(AutocompleteList.SelectedIndex + 1, AutocompleteList.Items.Count - 1);
                if (AutocompleteList.SelectedIndex < 0) AutocompleteList.SelectedIndex = 0;
                e.Handled = true;
                break;
        }
    }

    private void OnEditorLostFocus(object sender, RoutedEventArgs e)
    {
        // Close autocomplete if we lose focus and aren't clicking the popup
        if (!AutocompletePopup.IsMouseOver)
            vm.AutocompleteVisible = false;
    }

    private void OnAutocompleteMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (AutocompleteList.SelectedItem is PriceBankSuggestionVm sug)
            ApplySuggestion(sug);
    }

    private void ApplySuggestion(PriceBankSuggestionVm suggestion)
    {
        // The suggestion goes to the grid's current row; nothing happens when no row is current.
        var current = MainGrid.CurrentItem as PrecioListaMaterialVm;
        if (current == null) return;

        vm.ApplySuggestion(current, suggestion);
        vm.AutocompleteVisible = false;
        // Committing the cell moves the value out of the editor and ends editing.
        MainGrid.CommitEdit(DataGridEditingUnit.Cell, true);
    }

    private void OnAgregarClick(object sender, RoutedEventArgs e)
    {
        var dlg = new PrecioListaEditarDialog(vm) { Owner = this };
        dlg.ShowDialog();
        // Only a non-blank CodigoCreado matters here; the dialog's return value is not checked.
        if (!string.IsNullOrWhiteSpace(dlg.CodigoCreado))
        {
            MaterialCreado = dlg.CodigoCreado;
            this.Close();
        }
    }

    private void OnAltaRapidaClick(object sender, RoutedEventArgs e)
    {
        AbrirAltaRapida();
    }

    /// <summary>
    /// Control is required and Alt excludes a match. The numpad Add or OemPlus key matches with or
    /// without Shift; Oem1 or Oem2 matches only with Shift. For example, Ctrl+OemPlus is true,
    /// Ctrl+Alt+OemPlus is false, and Ctrl+Oem2 without Shift is false.
    /// </summary>
    internal static bool EsAltaRapida(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers)
    {
        if ((modifiers & ModifierKeys.Control) != ModifierKeys.Control) return false;
        if ((modifiers & ModifierKeys.Alt) == ModifierKeys.Alt) return false;
        if (key == System.Windows.Input.Key.Add || key == System.Windows.Input.Key.OemPlus)
        {
            return true;
        }

        var useShift = (modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        return useShift && (key == System.Windows.Input.Key.Oem1 || key == System.Windows.Input.Key.Oem2);
    }

    private void AbrirAltaRapida()
    {
        // confirmar cualquier celda en edición
        MainGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        // Committing the cell and then the row makes pending edits reach CellEditEnding and the
        // row item before the quick-add dialog reads the view model.
        MainGrid.CommitEdit(DataGridEditingUnit.Row, true);
        vm.AutocompleteVisible = false;

        var dlg = new PrecioListaAltaRapidaDialog(vm) { Owner = this };
        var ok = dlg.ShowDialog() == true;

        // The window closes only when the dialog returns true and also reports a non-blank code.
        if (ok && !string.IsNullOrWhiteSpace(dlg.CodigoCreado))
        {
            MaterialCreado = dlg.CodigoCreado;
            this.Close();
        }
        else
        {
            // restaurar foco al grid tras cerrar el mini-diálogo
            FocusMainGrid();
        }
    }

    /// <summary>Posiciona el foco en el material cuyo código coincide (insensible a mayúsculas).</summary>
    private void SelectRowByCodigo(string codigo)
    {
        // Matching is case-insensitive, and the first matching item in vm.Items wins. The
        // selection steps are the same as in FocusMainGrid.
        if (string.IsNullOrWhiteSpace(codigo)) return;
        var view = vm.Items;
        var target = view?.OfType<PrecioListaMaterialVm>()
            .FirstOrDefault(i => string.Equals(i.Codigo, codigo, StringComparison.OrdinalIgnoreCase));
        if (target == null) return;

        var firstVisibleColumn = MainGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible) ?? MainGrid.Columns[0];
        DataGridSelection.SeleccionarFila(MainGrid, target, firstVisibleColumn);
        MainGrid.CurrentCell = new DataGridCellInfo(target, firstVisibleColumn);
        MainGrid.ScrollIntoView(target);
    }

    private void OnEliminarClick(object sender, RoutedEventArgs e)
    {
        // The delete button's Tag carries the row to delete; any other sender is ignored.
        if (sender is not Button btn || btn.Tag is not PrecioListaMaterialVm row) return;

        var usosEnCubicacion = vm.ContarUsosEnCubicacion(row.Codigo);
        var warningExtra = usosEnCubicacion > 0
            ? $"\n\n⚠️ ATENCIÓN: Este material está utilizado en {usosEnCubicacion} fila(s) de la cubicación actual. Si lo eliminas, los recursos mantendrán sus importes actuales pero quedarán desvinculados del catálogo."
            : "";

        // The extra text appears, and the dialog uses its warning style, only when the code is in
        // use. Nothing is removed unless the user confirms.
        if (!WpfDialogService.Confirm("Eliminar material",
                $"¿Eliminar '{row.Codigo}' · {row.Descripcion} del catálogo de este proyecto?{warningExtra}",
                isWarning: usosEnCubicacion > 0))
            return;

        vm.EliminarMaterial(row);
    }

    private void OnCerrarClick(object sender, RoutedEventArgs e) => Close();

    private void OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Cancelled edits and edits outside text columns are ignored.
        if (e.EditAction == DataGridEditAction.Cancel) return;
        if (e.Row.Item is not PrecioListaMaterialVm item) return;
        if (e.Column is not DataGridTextColumn col) return;
        if (e.EditingElement is not TextBox box) return;

        var header = col.Header as string;
        var raw = box.Text.Trim();
        // Blank input is ignored, so clearing a cell keeps its previous value.
        if (string.IsNullOrWhiteSpace(raw)) return;

        switch (header)
        {
            case "CÓDIGO":
                item.Codigo = raw;
                // When the lookup finds a match, its description, unit and prices replace the
                // row's. Without a match only the code changes, though the date is still stamped
                // and the session updated.
                var matByCode = vm.LookupByCodigo(raw);
                if (matByCode != null)
                {
                    item.Descripcion = matByCode.Descripcion ?? "";
                    item.Unidad = matByCode.Unidad ?? "";
                    item.MatClp = matByCode.MatClp;
                    item.MoClp = matByCode.MoClp;
                }
                item.FechaPrecio = System.DateTime.Today;
                vm.ActualizarPrecioEnSesion(item);
                break;
            case "DESCRIPCIÓN":
                item.Descripcion = raw;
                // A description match brings only the prices; the code and unit stay as they are.
                var prices = vm.LookupPricesByDescripcion(raw);
                if (prices.HasValue)
                {
                    item.MatClp = prices.Value.MatClp;
                    item.MoClp = prices.Value.MoClp;
                }
                item.FechaPrecio = System.DateTime.Today;
                vm.ActualizarPrecioEnSesion(item);
                break;
            case "MAT $ CLP":
            case "MO $ CLP":
                // Dots and commas are both removed, so "1.250.000" becomes 1250000, and "12,5"
                // becomes 125. Unparsable or negative input leaves the row, its date and the
                // session unchanged.
                var clean = raw.Replace(".", "").Replace(",", "").Trim();
                if (decimal.TryParse(clean, out var val) && val >= 0)
                {
                    if (header == "MAT $ CLP") item.MatClp = val;
                    else                       item.MoClp  = val;
                    item.FechaPrecio = System.DateTime.Today;
                    vm.ActualizarPrecioEnSesion(item);
                }
                break;
        }
    }
}
