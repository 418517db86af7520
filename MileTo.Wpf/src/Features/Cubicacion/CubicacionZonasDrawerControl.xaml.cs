/*
 * Code-behind for a drawer that edits the zone list of a ZonasProyectoViewModel taken from
 * DataContext, with a spreadsheet-style keyboard flow. A drawer-wide PreviewKeyDown maps shortcuts
 * to search, close, presets, add, remove and reorder. The grid's own key and text handlers commit
 * the current name, move to the neighbouring visible row and reopen its name editor, adding a zone
 * when Enter is pressed on the last row. Every edit starts in BeginEditNombre, which leaves any
 * typed text in _pendingInitialText for the name TextBox's Loaded handler. Saving and closing are
 * only raised as events for the host, and saving is refused while any name is blank or repeated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>Zonas con Enter desde edición → siguiente zona / nueva zona.</summary>
public partial class CubicacionZonasDrawerControl : UserControl
{
    /// <summary>
    /// Text typed before the name editor existed; OnZonaNombreInputLoaded copies it in and clears
    /// it, so only the next editor that loads receives it.
    /// </summary>
    private string? _pendingInitialText;

    /// <summary>
    /// Null whenever DataContext is not a ZonasProyectoViewModel; most handlers then return without
    /// doing anything.
    /// </summary>
    public ZonasProyectoViewModel? ViewModel => DataContext as ZonasProyectoViewModel;

    public event EventHandler? SaveRequested;
    /// <summary>
    /// Raised by the close and cancel buttons, Alt+Z, and Escape with an empty search; the control
    /// never hides itself.
    /// </summary>
    public event EventHandler? CloseRequested;

    public CubicacionZonasDrawerControl()
    {
        InitializeComponent();
        Loaded += OnDrawerLoaded;
    }

    private void OnDrawerLoaded(object sender, RoutedEventArgs e)
    {
        // With zones present the first row is selected and the grid focused so arrows and Enter
        // work at once; an empty list focuses the search box instead.
        if (ViewModel != null && ViewModel.Rows.Count > 0)
        {
            ZonasGrid.SelectedIndex = 0;
            ZonasGrid.Focus();
        }
        else
        {
            SearchBox.Focus();
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) =>
        CloseRequested?.Invoke(this, EventArgs.Empty);

    private void OnCancelarClick(object sender, RoutedEventArgs e) =>
        CloseRequested?.Invoke(this, EventArgs.Empty);

    private void OnGuardarClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;

        // Commits a name still being typed so the checks below see its value.
        ZonasGrid.CommitEdit(DataGridEditingUnit.Row, true);

        // Runs before the duplicate check so the GroupBy below never trims a null name.
        if (ViewModel.Rows.Any(r => string.IsNullOrWhiteSpace(r.Nombre)))
        {
            WpfDialogService.Info("Zonas sin nombre", "Hay zonas sin nombre. Complete el nombre o quítelas antes de guardar.");
            return;
        }

        // Bloquear zonas duplicadas (mismo nombre, sin distinguir mayúsculas)
        var groups = ViewModel.Rows
            .GroupBy(r => r.Nombre.Trim(), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);

        // Names are compared trimmed and case-insensitively, so "Bodega" and " bodega " collide;
        // only the first repeated group is reported, keyed by its first row's trimmed name.
        if (groups != null)
        {
            WpfDialogService.Info("Zona duplicada", $"La zona \"{groups.Key}\" está repetida. Cada zona debe tener un nombre único.");
            return;
        }

        SaveRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnDrawerPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (ViewModel == null) return;

        var mods = Keyboard.Modifiers;
        // With Alt held WPF reports Key.System and puts the real key in SystemKey, so the Alt
        // shortcuts below compare key rather than e.Key.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Ctrl+F or Ctrl+B -> Buscar
        if ((e.Key == Key.B || e.Key == Key.F) && mods.HasFlag(ModifierKeys.Control))
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
            return;
        }

        // Alt+Z -> Cerrar panel de zonas
        if (key == Key.Z && mods.HasFlag(ModifierKeys.Alt) && !mods.HasFlag(ModifierKeys.Control))
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return;
        }

        // Alt+P -> Presets de industria
        if (key == Key.P && mods.HasFlag(ModifierKeys.Alt))
        {
            OnPresetsIndustriaClick(sender, e);
            e.Handled = true;
            return;
        }

        // Ctrl+S -> Guardar como preset
        if (e.Key == Key.S && mods.HasFlag(ModifierKeys.Control))
        {
            // During a cell edit Ctrl+S is not consumed here and goes on to the grid.
            if (!IsEditingCell())
            {
                OnGuardarComoPresetClick(sender, e);
                e.Handled = true;
                return;
            }
        }

        // Ctrl+'+', Insert or Ctrl+N -> Agregar nueva zona
        var agregarConCtrl = mods.HasFlag(ModifierKeys.Control) && (e.Key == Key.OemPlus || e.Key == Key.Add);
        // && binds tighter than ||, so this is Insert alone or Ctrl+N, and either is ignored while
        // the search box has focus.
        var agregarSinBusqueda = (e.Key == Key.Insert || e.Key == Key.N && mods.HasFlag(ModifierKeys.Control)) && !SearchBox.IsFocused;
        if (agregarConCtrl || agregarSinBusqueda)
        {
            if (IsEditingCell()) ZonasGrid.CommitEdit(DataGridEditingUnit.Row, true);
            OnAgregarClick(sender, e);
            e.Handled = true;
            return;
        }

        // Ctrl+'-' or Delete -> Quitar zona
        var quitarConCtrl = mods.HasFlag(ModifierKeys.Control) && (e.Key == Key.OemMinus || e.Key == Key.Subtract);
        // Plain Delete removes a zone only when no cell or search text is being edited.
        var quitarConSupr = e.Key == Key.Delete && !IsEditingCell() && !SearchBox.IsFocused;
        if (quitarConCtrl || quitarConSupr)
        {
            // Only the Ctrl variant reaches here during an edit; the edit is cancelled, not
            // committed, before the selected zone is removed.
            if (IsEditingCell()) ZonasGrid.CancelEdit(DataGridEditingUnit.Row);
            EjecutarQuitarZona();
            e.Handled = true;
            return;
        }

        // When CanMoveUp or CanMoveDown is false the arrow key is not handled here.
        if (mods.HasFlag(ModifierKeys.Alt))
        {
            // Alt + Up Arrow -> Move Zone Up
            if (key == Key.Up && ViewModel.CanMoveUp)
            {
                ViewModel.MoveSelected(-1);
                ZonasGrid.ScrollIntoView(ViewModel.SelectedRow!);
                e.Handled = true;
                return;
            }

            // Alt + Down Arrow -> Move Zone Down
            if (key == Key.Down && ViewModel.CanMoveDown)
            {
                ViewModel.MoveSelected(1);
                ZonasGrid.ScrollIntoView(ViewModel.SelectedRow!);
                e.Handled = true;
                return;
            }
        }

        // Enter with the range popup open only closes it; the range is generated only by its
        // confirm button.
        if (e.Key == Key.Enter && RangoPisosPopup.IsOpen)
        {
            RangoPisosPopup.IsOpen = false;
            ZonasGrid.Focus();
            e.Handled = true;
            return;
        }

        // Escape steps back one level: the first press clears a non-empty search, the next raises
        // CloseRequested; during a cell edit it is left to the grid.
        if (e.Key == Key.Escape && !IsEditingCell())
        {
            if (!string.IsNullOrEmpty(ViewModel.SearchText))
            {
                ViewModel.SearchText = string.Empty;
                ZonasGrid.Focus();
                e.Handled = true;
            }
            else
            {
                CloseRequested?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// A row virtualized away has no container, so it counts as not editing.
    /// </summary>
    private bool IsEditingCell()
    {
        var cell = ZonasGrid.CurrentCell;
        if (!cell.IsValid) return false;
        var row = ZonasGrid.ItemContainerGenerator.ContainerFromItem(cell.Item) as DataGridRow;
        return row?.IsEditing == true;
    }

    /// <summary>
    /// Rows in the grid's current view order, so any filter or sort on the view is reflected; index
    /// navigation uses this list, not ViewModel.Rows.
    /// </summary>
    private List<ZonaEditRowVm> GetVisibleRows() =>
        ZonasGrid.Items.OfType<ZonaEditRowVm>().ToList();

    private void EjecutarQuitarZona()
    {
        if (ViewModel == null) return;
        var sel = ViewModel.SelectedRow;
        if (sel == null) return;

        // Taken before removal; a selected row not in the view gives -1.
        var idx = GetVisibleRows().IndexOf(sel);
        ViewModel.QuitarZona(null);

        var visible = GetVisibleRows();
        if (visible.Count > 0)
        {
            // The old index is clamped to the shorter list: removing index 4 of 5 rows leaves 4,
            // and Clamp(4, 0, 3) picks the new last row, while -1 becomes 0.
            var pick = visible[Math.Clamp(idx, 0, visible.Count - 1)];
            ViewModel.SelectedRow = pick;
            ZonasGrid.SelectedItem = pick;
            ZonasGrid.ScrollIntoView(pick);
        }
        ZonasGrid.Focus();
    }

    private void OnAgregarClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        var nueva = ViewModel.AgregarZona(string.Empty);
        ViewModel.SelectedRow = nueva;
        ZonasGrid.SelectedItem = nueva;
        ZonasGrid.ScrollIntoView(nueva);
        // Posted at Background priority so it runs after pending layout work, once the new row's
        // container can exist.
        Dispatcher.InvokeAsync(() => BeginEditNombre(), DispatcherPriority.Background);
    }

    private void OnZonasGridPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (ViewModel == null) return;
        // Typing starts an edit only when the grid is idle; an open editor or the focused search
        // box receives the text normally.
        if (IsEditingCell() || SearchBox.IsFocused) return;
        if (string.IsNullOrEmpty(e.Text)) return;
        
        char c = e.Text[0];
        if (char.IsControl(c)) return;

        var visible = GetVisibleRows();
        // With nothing selected the first visible row becomes the target; with an empty view a
        // zone is created already named with the typed text.
        if (ViewModel.SelectedRow == null)
        {
            if (visible.Count > 0)
            {
                ViewModel.SelectedRow = visible[0];
            }
            else
            {
                var nueva = ViewModel.AgregarZona(e.Text);
                ViewModel.SelectedRow = nueva;
                ZonasGrid.SelectedItem = nueva;
                Dispatcher.InvokeAsync(() => BeginEditNombre(e.Text), DispatcherPriority.Background);
                e.Handled = true;
                return;
            }
        }

        // The typed text replaces the row's name, since the editor's Loaded handler overwrites the
        // TextBox content with it.
        BeginEditNombre(e.Text);
        e.Handled = true;
    }

    private void OnZonasGridPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (ViewModel == null) return;
        if (e.Key == Key.Enter)
        {
            if (IsEditingCell())
            {
                // The key is consumed so the grid's own Enter navigation does not also run.
                ZonasGrid.CommitEdit(DataGridEditingUnit.Row, true);
                e.Handled = true;
                var sel = ViewModel.SelectedRow;
                if (sel != null)
                {
                    var visible = GetVisibleRows();
                    var idx = visible.IndexOf(sel);
                    // The next visible row is selected and edited; on the last row a zone is added
                    // instead. An empty view gives idx -1, equal to Count - 1, so a zone is added
                    // then too.
                    if (idx >= 0 && idx < visible.Count - 1)
                    {
                        var next = visible[idx + 1];
                        ViewModel.SelectedRow = next;
                        ZonasGrid.SelectedItem = next;
                        ZonasGrid.ScrollIntoView(next);
                        Dispatcher.InvokeAsync(() => BeginEditNombre(), DispatcherPriority.Background);
                    }
                    else if (idx == visible.Count - 1)
                    {
                        OnAgregarClick(sender, e);
                    }
                }
            }
            else
            {
                BeginEditNombre();
                e.Handled = true;
            }
            return;
        }

        // F2 always opens the name column, not the grid's current column.
        if (e.Key == Key.F2 && !IsEditingCell())
        {
            BeginEditNombre();
            e.Handled = true;
            return;
        }

        // Up and Down during an edit commit and move to the adjacent visible row; at either end
        // the key is still consumed, so the row only commits.
        if (e.Key == Key.Up && IsEditingCell())
        {
            ZonasGrid.CommitEdit(DataGridEditingUnit.Row, true);
            var sel = ViewModel.SelectedRow;
            if (sel != null)
            {
                var visible = GetVisibleRows();
                var idx = visible.IndexOf(sel);
                if (idx > 0)
                {
                    var prev = visible[idx - 1];
                    ViewModel.SelectedRow = prev;
                    ZonasGrid.SelectedItem = prev;
                    ZonasGrid.ScrollIntoView(prev);
                    Dispatcher.InvokeAsync(() => BeginEditNombre(), DispatcherPriority.Background);
                }
            }
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Down && IsEditingCell())
        {
            ZonasGrid.CommitEdit(DataGridEditingUnit.Row, true);
            var sel = ViewModel.SelectedRow;
            if (sel != null)
            {
                var visible = GetVisibleRows();
                var idx = visible.IndexOf(sel);
                if (idx >= 0 && idx < visible.Count - 1)
                {
                    var next = visible[idx + 1];
                    ViewModel.SelectedRow = next;
                    ZonasGrid.SelectedItem = next;
                    ZonasGrid.ScrollIntoView(next);
                    Dispatcher.InvokeAsync(() => BeginEditNombre(), DispatcherPriority.Background);
                }
            }
            e.Handled = true;
            return;
        }
    }

    private void BeginEditNombre(string? initialText = null)
    {
        if (ViewModel == null) return;
        
        var visible = GetVisibleRows();
        if (ViewModel.SelectedRow == null && visible.Count > 0)
            ViewModel.SelectedRow = visible[0];

        if (ViewModel.SelectedRow == null) return;

        // Stored before BeginEdit because the editing TextBox's Loaded handler reads it; null
        // makes the editor select the existing name.
        _pendingInitialText = initialText;

        var item = ViewModel.SelectedRow;
        ZonasGrid.SelectedItem = item;
        ZonasGrid.ScrollIntoView(item);

        // Editing targets the column at index 1; with fewer than two columns the row is only
        // selected and scrolled to.
        if (ZonasGrid.Columns.Count > 1)
        {
            ZonasGrid.CurrentCell = new DataGridCellInfo(item, ZonasGrid.Columns[1]);
            ZonasGrid.BeginEdit();
        }
    }

    private void OnZonaNombreInputLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            // The pending text replaces the TextBox content with the caret at its end, then is
            // cleared so later edits select the whole name.
            if (_pendingInitialText != null)
            {
                tb.Text = _pendingInitialText;
                tb.CaretIndex = tb.Text.Length;
                _pendingInitialText = null;
            }
            else
            {
                tb.SelectAll();
            }
            tb.Focus();
        }
    }

    private void OnRangoPisosClick(object sender, RoutedEventArgs e)
    {
        RangoPisosPopup.IsOpen = true;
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
        if (ViewModel == null) return;

        // Blank prefix falls back to "Piso " and unparsable bounds to 1 and 10, so Desde empty and
        // Hasta "5" passes 1 and 5.
        var prefijo = string.IsNullOrWhiteSpace(CmbRangoPrefijo.Text) ? "Piso " : CmbRangoPrefijo.Text;
        
        if (!int.TryParse(TxtRangoDesde.Text.Trim(), out var desde)) desde = 1;
        if (!int.TryParse(TxtRangoHasta.Text.Trim(), out var hasta)) hasta = 10;
        
        var reemplazar = ChkRangoReemplazar.IsChecked == true;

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
        if (ViewModel == null) return;
        // Both edits are cancelled before the modal dialog opens, so an unfinished name is
        // discarded rather than committed.
        ZonasGrid.CancelEdit(DataGridEditingUnit.Cell);
        ZonasGrid.CancelEdit(DataGridEditingUnit.Row);

        var dialog = new PresetsZonasDialog();
        var owner = Window.GetWindow(this);
        if (owner != null) dialog.Owner = owner;

        if (dialog.ShowDialog() == true && dialog.ZonasSeleccionadas.Count > 0)
        {
            // Nothing changes on cancel or an empty selection; in replace mode existing rows are
            // cleared before the chosen zones are added.
            if (dialog.ModoReemplazar)
            {
                ViewModel.Rows.Clear();
            }

            foreach (var zona in dialog.ZonasSeleccionadas)
            {
                ViewModel.AgregarZona(zona);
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
        if (ViewModel == null) return;

        if (ViewModel.Rows.Count == 0)
        {
            WpfDialogService.Info("Sin zonas", "No hay zonas en la lista para guardar como preset.");
            return;
        }

        var nombre = WpfDialogService.PromptText(
            "Guardar Estructura como Preset",
            "Ingrese el nombre identificador para esta plantilla de zonas:\n(Ej: Estándar Faena Cordillera, Galpón Frío 5000m2)",
            "");

        // Cancelling or a blank name aborts; a blank category falls back to "Personalizado".
        if (string.IsNullOrWhiteSpace(nombre)) return;

        var categoria = WpfDialogService.PromptText(
            "Categoría de Industria",
            "Ingrese la categoría de la plantilla:\n(Minería, Solar, Industrial, Edificación, Hospitalario, Personalizado)",
            "Personalizado");

        if (string.IsNullOrWhiteSpace(categoria)) categoria = "Personalizado";

        // Only non-blank names go into the preset, trimmed; if none remain nothing is saved.
        var zonasNombres = ViewModel.Rows
            .Where(r => !string.IsNullOrWhiteSpace(r.Nombre))
            .Select(r => r.Nombre!.Trim())
            .ToList();

        if (zonasNombres.Count == 0)
        {
            WpfDialogService.Info("Sin zonas válidas", "Complete el nombre de al menos una zona antes de guardar.");
            return;
        }

        var store = new ZonaStructurePresetStore();
        var nuevoPreset = new ZonaStructurePreset
        {
            Name = nombre.Trim(),
            Category = categoria.Trim(),
            Icon = "⭐",
            Description = $"Preset personalizado con {zonasNombres.Count} zonas guardado desde el proyecto.",
            Zonas = zonasNombres,
            IsFactory = false
        };

        store.SavePreset(nuevoPreset);

        WpfDialogService.Info(
            "Preset Guardado",
            $"La estructura \"{nombre}\" ({zonasNombres.Count} zonas) ha sido guardada en la memoria local de la aplicación y estará disponible en todos sus proyectos.");
    }

    private void OnToggleActivaClick(object sender, RoutedEventArgs e)
    {
        // The row comes from the clicked button's DataContext, so row buttons act on that row
        // whatever is selected.
        if (sender is FrameworkElement fe && fe.DataContext is ZonaEditRowVm row)
            row.ToggleActiva();
    }

    private void OnRowSubirClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        if (sender is FrameworkElement fe && fe.DataContext is ZonaEditRowVm row)
        {
            ViewModel.MoveZona(row, -1);
            ZonasGrid.ScrollIntoView(row);
        }
    }

    private void OnRowBajarClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        if (sender is FrameworkElement fe && fe.DataContext is ZonaEditRowVm row)
        {
            ViewModel.MoveZona(row, 1);
            ZonasGrid.ScrollIntoView(row);
        }
    }

    private void OnRowQuitarClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        // Unlike Delete, this removes the clicked row and sets no new selection.
        if (sender is FrameworkElement fe && fe.DataContext is ZonaEditRowVm row)
            ViewModel.QuitarZona(row);
    }


    private void OnActivarTodasClick(object sender, RoutedEventArgs e) =>
        ViewModel?.SetActivasTodas(true);

    private void OnDesactivarTodasClick(object sender, RoutedEventArgs e) =>
        ViewModel?.SetActivasTodas(false);
}
