/*
 * A modal window for editing a project's list of zones. The given zones are loaded into a
 * ZonasProyectoViewModel when the window is built, edited in a DataGrid, and copied into the
 * public Zonas list only when the user accepts. The code-behind drives editing from the keyboard:
 * window-level shortcuts cover search, presets, insert, delete and reordering, and grid-level
 * Enter, F2 and arrow keys commit the current row and open the name cell of a neighbouring visible
 * row. Every edit starts through BeginEditNombre, which stores any typed character in
 * _pendingInitialText so the name TextBox's Loaded handler can seed it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

public partial class ZonasProyectoDialog : Window
{
    /// <summary>
    /// Set by BeginEditNombre and read once by OnZonaNombreInputLoaded, which clears it. Null means
    /// the editor selects the existing text instead of replacing it.
    /// </summary>
    private string? _pendingInitialText;

    public ZonasProyectoViewModel ViewModel { get; }

    /// <summary>
    /// Filled only by OnAcceptClick, so it stays empty when the dialog is cancelled or closed.
    /// </summary>
    public List<ZonaProyecto> Zonas { get; } = new();

    public ZonasProyectoDialog(IEnumerable<ZonaProyecto> zonas)
    {
        InitializeComponent();
        ViewModel = new ZonasProyectoViewModel();
        ViewModel.CargarZonas(zonas);
        DataContext = ViewModel;
        // Elements can only take focus once the window is loaded, so the initial selection and
        // focus are set in OnWindowLoaded.
        Loaded += OnWindowLoaded;
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // With rows, the first row is selected and the grid gets focus so typing and arrow keys
        // work at once; with no rows, the search box gets focus.
        if (ViewModel.Rows.Count > 0)
        {
            ZonasGrid.SelectedIndex = 0;
            ZonasGrid.Focus();
        }
        else
        {
            SearchBox.Focus();
        }
    }

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey. Alt
        // shortcuts therefore test key, while the Ctrl shortcuts read e.Key directly.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        if ((e.Key == Key.B || e.Key == Key.F) && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
            return;
        }

        if (key == Key.P && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
        {
            OnPresetsIndustriaClick(sender, e);
            e.Handled = true;
            return;
        }

        // Ctrl+S is ignored while a cell is being edited, so it never saves a half-typed name.
        if (e.Key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && !IsEditingCell())
        {
            OnGuardarComoPresetClick(sender, e);
            e.Handled = true;
            return;
        }

        // Ctrl+Plus works even from the search box, but Insert and Ctrl+N are skipped there.
        // Search, presets and save are tested earlier, so they take precedence.
        bool isInsertShortcut = ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && (e.Key == Key.OemPlus || e.Key == Key.Add)) ||
                                 (e.Key == Key.Insert && !SearchBox.IsFocused) ||
                                 (e.Key == Key.N && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && !SearchBox.IsFocused);
        
        if (isInsertShortcut)
        {
            if (IsEditingCell())
            {
                // The open edit is committed first so the value being typed is kept before the new
                // row is added.
                ZonasGrid.CommitEdit(DataGridEditingUnit.Row, true);
            }
            OnAgregarClick(sender, e);
            e.Handled = true;
            return;
        }

        // Plain Delete only acts outside a cell edit and outside the search box, where it must
        // keep deleting characters. Ctrl+Minus removes the selected zone even mid-edit.
        bool isDeleteShortcut = ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && (e.Key == Key.OemMinus || e.Key == Key.Subtract)) ||
                                 (e.Key == Key.Delete && !IsEditingCell() && !SearchBox.IsFocused);
        
        if (isDeleteShortcut)
        {
            if (IsEditingCell())
            {
                // The edit is cancelled rather than committed because its row is about to be
                // removed.
                ZonasGrid.CancelEdit(DataGridEditingUnit.Row);
            }
            EjecutarQuitarZona();
            e.Handled = true;
            return;
        }

        if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
        {
            if (key == Key.Up && ViewModel.CanMoveUp)
            {
                ViewModel.MoveSelected(-1);
                ZonasGrid.ScrollIntoView(ViewModel.SelectedRow);
                e.Handled = true;
                return;
            }
            if (key == Key.Down && ViewModel.CanMoveDown)
            {
                ViewModel.MoveSelected(1);
                ZonasGrid.ScrollIntoView(ViewModel.SelectedRow);
                e.Handled = true;
                return;
            }
        }

        // Escape first closes the floor-range popup. Only when the popup is closed does Escape
        // clear a non-empty search. Otherwise it is left unhandled.
        if (e.Key == Key.Escape && RangoPisosPopup.IsOpen)
        {
            RangoPisosPopup.IsOpen = false;
            ZonasGrid.Focus();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && !string.IsNullOrEmpty(ViewModel.SearchText))
        {
            ViewModel.SearchText = string.Empty;
            ZonasGrid.Focus();
            e.Handled = true;
            return;
        }
    }

    /// <summary>
    /// True only when the current cell's row has a generated container in edit mode. A row with no
    /// container counts as not editing.
    /// </summary>
    private bool IsEditingCell()
    {
        var cell = ZonasGrid.CurrentCell;
        if (!cell.IsValid)
            return false;
        
        var row = ZonasGrid.ItemContainerGenerator.ContainerFromItem(cell.Item) as DataGridRow;
        return row != null && row.IsEditing;
    }

    /// <summary>
    /// Reads the grid's Items view rather than ViewModel.Rows, so navigation and reselection follow
    /// the order the grid displays.
    /// </summary>
    private List<ZonaEditRowVm> GetVisibleRows()
    {
        return ZonasGrid.Items.OfType<ZonaEditRowVm>().ToList();
    }

    private void EjecutarQuitarZona()
    {
        var selectedRow = ViewModel.SelectedRow;
        if (selectedRow == null) return;
        
        // The position is captured before removal so the selection can land in the same slot. With
        // three visible rows and the last one (index 2) removed, Clamp(2, 0, 1) selects the new
        // last row. An index of -1 clamps to the first row.
        var visibleOrder = GetVisibleRows();
        var visibleIndex = visibleOrder.IndexOf(selectedRow);
        
        ViewModel.QuitarZona(null);
        
        var updatedOrder = GetVisibleRows();
        if (updatedOrder.Count > 0)
        {
            var newIndex = Math.Clamp(visibleIndex, 0, updatedOrder.Count - 1);
            var newRow = updatedOrder[newIndex];
            ViewModel.SelectedRow = newRow;
            ZonasGrid.SelectedItem = newRow;
            ZonasGrid.ScrollIntoView(newRow);
        }
        
        ZonasGrid.Focus();
    }

    private void OnAgregarClick(object sender, RoutedEventArgs e)
    {
        // The new row is selected in both the view model and the grid so that BeginEditNombre
        // edits it.
        var row = ViewModel.AgregarZona(string.Empty);
        ViewModel.SelectedRow = row;
        ZonasGrid.SelectedItem = row;
        ZonasGrid.ScrollIntoView(row);
        
        // The new row's container may not exist until layout has run, so starting the edit is
        // queued at Background priority.
        Dispatcher.InvokeAsync(() => {
            BeginEditNombre();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void OnZonasGridPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (IsEditingCell() || SearchBox.IsFocused) return;
        // Control characters such as Backspace or Tab are ignored; only printable input starts an
        // edit with that text.
        if (string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0])) return;

        var ordered = GetVisibleRows();
        // With nothing selected, the first visible row is edited. If the grid shows no rows, a
        // zone is created from the character, and the same character is passed as the editor's
        // initial text after layout.
        if (ViewModel.SelectedRow == null)
        {
            if (ordered.Count > 0)
            {
                ViewModel.SelectedRow = ordered[0];
            }
            else
            {
                var row = ViewModel.AgregarZona(e.Text);
                ViewModel.SelectedRow = row;
                ZonasGrid.SelectedItem = row;
                ZonasGrid.ScrollIntoView(row);
                var initialText = e.Text;
                Dispatcher.InvokeAsync(() => BeginEditNombre(initialText), System.Windows.Threading.DispatcherPriority.Background);
                e.Handled = true;
                return;
            }
        }

        BeginEditNombre(e.Text);
        e.Handled = true;
    }

    private void OnZonasGridPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter during an edit commits the row and opens the next visible row's name. On the last
        // visible row it adds a new zone instead. If the grid shows no rows, IndexOf gives -1,
        // which equals Count - 1 and also adds a zone. Enter outside an edit starts editing the
        // selected name.
        if (e.Key == Key.Enter)
        {
            if (IsEditingCell())
            {
                ZonasGrid.CommitEdit(DataGridEditingUnit.Row, true);
                e.Handled = true;
                var currentRow = ViewModel.SelectedRow;
                if (currentRow == null) return;

                var visibleOrder = GetVisibleRows();
                var nextIndex = visibleOrder.IndexOf(currentRow);
                if (nextIndex >= 0 && nextIndex < visibleOrder.Count - 1)
                {
                    var nextRow = visibleOrder[nextIndex + 1];
                    ViewModel.SelectedRow = nextRow;
                    ZonasGrid.SelectedItem = nextRow;
                    ZonasGrid.ScrollIntoView(nextRow);
                    // The editor is opened after layout, as in OnAgregarClick, because the
                    // scrolled-to row may not have a container yet.
                    Dispatcher.InvokeAsync(() => BeginEditNombre(), System.Windows.Threading.DispatcherPriority.Background);
                }
                else if (nextIndex == visibleOrder.Count - 1)
                {
                    OnAgregarClick(sender, e);
                }
            }
            else
            {
                BeginEditNombre();
                e.Handled = true;
            }
            return;
        }
        
        if (e.Key == Key.F2 && !IsEditingCell())
        {
            BeginEditNombre();
            e.Handled = true;
            return;
        }

        // Up and Down during an edit commit the row and keep editing vertically. At the first or
        // last row the edit ends on the same row. The key is consumed either way, so the grid
        // never moves the current cell itself.
        if (e.Key == Key.Up && IsEditingCell())
        {
            ZonasGrid.CommitEdit(DataGridEditingUnit.Row, true);
            var currentRow = ViewModel.SelectedRow;
            if (currentRow != null)
            {
                var visibleOrder = GetVisibleRows();
                var index = visibleOrder.IndexOf(currentRow);
                if (index > 0)
                {
                    var prevRow = visibleOrder[index - 1];
                    ViewModel.SelectedRow = prevRow;
                    ZonasGrid.SelectedItem = prevRow;
                    ZonasGrid.ScrollIntoView(prevRow);
                    Dispatcher.InvokeAsync(() => BeginEditNombre(), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Down && IsEditingCell())
        {
            ZonasGrid.CommitEdit(DataGridEditingUnit.Row, true);
            var currentRow = ViewModel.SelectedRow;
            if (currentRow != null)
            {
                var visibleOrder = GetVisibleRows();
                var index = visibleOrder.IndexOf(currentRow);
                if (index >= 0 && index < visibleOrder.Count - 1)
                {
                    var nextRow = visibleOrder[index + 1];
                    ViewModel.SelectedRow = nextRow;
                    ZonasGrid.SelectedItem = nextRow;
                    ZonasGrid.ScrollIntoView(nextRow);
                    Dispatcher.InvokeAsync(() => BeginEditNombre(), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            e.Handled = true;
            return;
        }
    }

    /// <summary>
    /// Falls back to the first visible row when nothing is selected, and does nothing when the grid
    /// shows no rows.
    /// </summary>
    private void BeginEditNombre(string? initialText = null)
    {
        var visibleOrder = GetVisibleRows();
        if (ViewModel.SelectedRow == null && visibleOrder.Count > 0)
        {
            ViewModel.SelectedRow = visibleOrder[0];
        }

        if (ViewModel.SelectedRow == null)
        {
            return;
        }

        _pendingInitialText = initialText;
        var row = ViewModel.SelectedRow;
        ZonasGrid.SelectedItem = row;
        ZonasGrid.ScrollIntoView(row);
        
        // Edits the second column (index 1), the one this method treats as the name. With fewer
        // than two columns no edit starts, and _pendingInitialText stays set for the next editor
        // that loads.
        if (ZonasGrid.Columns.Count > 1)
        {
            ZonasGrid.CurrentCell = new DataGridCellInfo(row, ZonasGrid.Columns[1]);
            ZonasGrid.BeginEdit();
        }
    }

    /// <summary>
    /// Runs each time a name editor TextBox loads. Because BeginEditNombre sets _pendingInitialText
    /// just before BeginEdit, the typed character reaches the right editor.
    /// </summary>
    private void OnZonaNombreInputLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            if (_pendingInitialText != null)
            {
                textBox.Text = _pendingInitialText;
                // The caret is placed at the end so further typing follows the first character
                // instead of replacing it.
                textBox.CaretIndex = textBox.Text.Length;
                _pendingInitialText = null; // Consumir
            }
            else
            {
                textBox.SelectAll();
            }
            textBox.Focus();
        }
    }

    private void OnRangoPisosClick(object sender, RoutedEventArgs e)
    {
        RangoPisosPopup.IsOpen = true;
        // The upper bound box gets focus with its text selected, so typing replaces it directly.
        TxtRangoHasta.Focus();
        TxtRangoHasta.SelectAll();
    }

    private void OnRangoPisosCancelarClick(object sender, RoutedEventArgs e)
    {
        RangoPisosPopup.IsOpen = false;
        ZonasGrid.Focus();
    }

    private void OnGenerarRangoConfirmClick(object sender, RoutedEventArgs e)
    {
        // A blank prefix becomes "Piso ", and bounds that do not parse become 1 and 10. So with
        // every field empty, GenerarRangoPisos receives ("Piso ", 1, 10, reemplazar).
        var prefijo = string.IsNullOrWhiteSpace(CmbRangoPrefijo.Text) ? "Piso " : CmbRangoPrefijo.Text;
        if (!int.TryParse(TxtRangoDesde.Text.Trim(), out int desde))
        {
            desde = 1;
        }
        if (!int.TryParse(TxtRangoHasta.Text.Trim(), out int hasta))
        {
            hasta = 10;
        }
        
        bool reemplazar = ChkRangoReemplazar.IsChecked == true;
        ViewModel.GenerarRangoPisos(prefijo, desde, hasta, reemplazar);
        RangoPisosPopup.IsOpen = false;
        if (ViewModel.Rows.Count > 0)
        {
            ZonasGrid.SelectedIndex = 0;
            ZonasGrid.Focus();
        }
    }

    private void OnPresetsIndustriaClick(object sender, RoutedEventArgs e)
    {
        // Both the cell and the row edit are cancelled, so no edit is open while rows may be
        // cleared or appended below.
        ZonasGrid.CancelEdit(DataGridEditingUnit.Cell);
        ZonasGrid.CancelEdit(DataGridEditingUnit.Row);

        var dialog = new PresetsZonasDialog(null)
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true && dialog.ZonasSeleccionadas.Count > 0)
        {
            // Replace mode clears every existing row first. Otherwise the chosen names are
            // appended after the current ones with no duplicate check here; OnAcceptClick catches
            // duplicates later.
            if (dialog.ModoReemplazar)
            {
                ViewModel.Rows.Clear();
            }

            foreach (var nombre in dialog.ZonasSeleccionadas)
            {
                ViewModel.AgregarZona(nombre);
            }

            if (ViewModel.Rows.Count > 0)
            {
                ZonasGrid.SelectedIndex = 0;
                ZonasGrid.Focus();
            }
        }
    }

    private void OnGuardarComoPresetClick(object sender, RoutedEventArgs e)
    {
        // Saving needs at least one row, a non-blank preset name and at least one named zone.
        // Cancelling or leaving the name prompt blank aborts silently.
        if (ViewModel.Rows.Count == 0)
        {
            WpfDialogService.Info("Sin zonas", "No hay zonas en la lista para guardar como preset.");
            return;
        }

        var name = WpfDialogService.PromptText("Guardar Estructura como Preset", 
            "Ingrese el nombre identificador para esta plantilla de zonas:\n(Ej: Estándar Faena Cordillera, Galpón Frío 5000m2)", "");
        
        if (string.IsNullOrWhiteSpace(name))
            return;

        var category = WpfDialogService.PromptText("Categoría de Industria", 
            "Ingrese la categoría de la plantilla:\n(Minería, Solar, Industrial, Edificación, Hospitalario, Personalizado)", "Personalizado");
        
        // A blank or cancelled category falls back to "Personalizado" instead of aborting.
        if (string.IsNullOrWhiteSpace(category))
            category = "Personalizado";

        // Blank names are skipped and the rest are trimmed. The order follows ViewModel.Rows, not
        // the grid's displayed order.
        var zonasNombres = ViewModel.Rows.Where(r => !string.IsNullOrWhiteSpace(r.Nombre))
                                         .Select(r => r.Nombre.Trim())
                                         .ToList();
        if (zonasNombres.Count == 0)
        {
            WpfDialogService.Info("Sin zonas válidas", "Complete el nombre de al menos una zona antes de guardar.");
            return;
        }

        var customStore = new ZonaStructurePresetStore(null);
        // The preset records the trimmed name and category, and IsFactory = false marks it as
        // saved from a project.
        var newPreset = new ZonaStructurePreset
        {
            Name = name.Trim(),
            Category = category.Trim(),
            Icon = "⭐",
            Description = $"Preset personalizado con {zonasNombres.Count} zonas guardado desde el proyecto.",
            Zonas = zonasNombres,
            IsFactory = false
        };
        customStore.SavePreset(newPreset);

        WpfDialogService.Info("Preset Guardado", $"La estructura \"{name}\" ({zonasNombres.Count} zonas) ha sido guardada en la memoria local de la aplicación y estará disponible en todos sus proyectos.");
    }

    private void OnQuitarClick(object sender, RoutedEventArgs e)
    {
        EjecutarQuitarZona();
    }

    private void OnSubirClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.CanMoveUp)
        {
            ViewModel.MoveSelected(-1);
            if (ViewModel.SelectedRow != null)
                ZonasGrid.ScrollIntoView(ViewModel.SelectedRow);
        }
    }

    private void OnBajarClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.CanMoveDown)
        {
            ViewModel.MoveSelected(1);
            if (ViewModel.SelectedRow != null)
                ZonasGrid.ScrollIntoView(ViewModel.SelectedRow);
        }
    }

    private void OnToggleActivaClick(object sender, RoutedEventArgs e)
    {
        // Per-row buttons take their row from the button's DataContext, so they act on the clicked
        // row whatever the selection is.
        if (sender is FrameworkElement element && element.DataContext is ZonaEditRowVm row)
        {
            row.ToggleActiva();
        }
    }

    private void OnRowSubirClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is ZonaEditRowVm row)
        {
            ViewModel.MoveZona(row, -1);
            ZonasGrid.ScrollIntoView(row);
        }
    }

    private void OnRowBajarClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is ZonaEditRowVm row)
        {
            ViewModel.MoveZona(row, 1);
            ZonasGrid.ScrollIntoView(row);
        }
    }

    private void OnRowQuitarClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is ZonaEditRowVm row)
        {
            // Unlike EjecutarQuitarZona, this removes the clicked row without moving the selection
            // or focus.
            ViewModel.QuitarZona(row);
        }
    }

    private void OnActivarTodasClick(object sender, RoutedEventArgs e)
    {
        ViewModel.SetActivasTodas(true);
    }

    private void OnDesactivarTodasClick(object sender, RoutedEventArgs e)
    {
        ViewModel.SetActivasTodas(false);
    }

    private void OnAcceptClick(object sender, RoutedEventArgs e)
    {
        // The open edit is committed first so the last typed name is included in validation.
        ZonasGrid.CommitEdit(DataGridEditingUnit.Row, true);

        if (ViewModel.Rows.Any(r => string.IsNullOrWhiteSpace(r.Nombre)))
        {
            WpfDialogService.Info("Zonas sin nombre", "Hay zonas sin nombre. Complete el nombre o quítelas antes de guardar.");
            return;
        }

        // Names are grouped after trimming and ignoring case, so "Piso 1" and " piso 1 " count as
        // a duplicate. Only the first duplicate group found is reported.
        var duplicado = ViewModel.Rows
            .GroupBy(r => r.Nombre.Trim(), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        if (duplicado != null)
        {
            WpfDialogService.Info("Zona duplicada", $"La zona \"{duplicado.Key}\" está repetida. Cada zona debe tener un nombre único.");
            return;
        }

        // Zonas is cleared before being filled, so it holds only this acceptance's result. Setting
        // DialogResult closes the modal window with a true result.
        Zonas.Clear();
        Zonas.AddRange(ViewModel.ObtenerZonasResultantes());
        DialogResult = true;
    }
}
