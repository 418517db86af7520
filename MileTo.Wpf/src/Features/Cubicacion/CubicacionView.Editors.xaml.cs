/*
 * Handles focus, keyboard and mouse events for the quantity (Cant) editors, the partidas panel,
 * the resource grid and its code/description autocomplete editor, and routes most keystrokes into
 * DispatchCell as CubicacionCellInput values tagged with their source. Quantity text is committed
 * by CommitCantHeaderBox, which validates it against the partida's variables, stores it in
 * Vm.PartidaCantidadText and copies it into the other quantity boxes. The flags _isCommittingCant
 * and _isCancellingCant keep a commit from re-entering or from running while a cancel is under
 * way. Reference picking is delegated to CubicacionFormulaPicker and _sectorFormulaController, and
 * grid edits capture a snapshot first so they can be undone. The autocomplete list and the
 * create-material button share one keyboard selection cycle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Controls;

namespace MileTo.Wpf.Features.Cubicacion;

public partial class CubicacionView : UserControl, IInGridSearchable
{
    /// <summary>Focus en el TextBox de cantidad del header alternativo: limpiar la selección del grid,
    /// inicializar el picker y seleccionar todo el texto tras el render.</summary>
    private void OnCantHeaderBoxGotFocus(object sender, RoutedEventArgs e)
    {
        // Falls back to ActiveCantBox when the event was not raised by a TextBox, and the same
        // fallback is used by the other Cant handlers.
        var box = sender as TextBox ?? ActiveCantBox;
        ClearGridSelection();
        CubicacionFormulaPicker.SetActiveCantBox(box, Vm);
        SetFieldEditingState(box, false);
        SelectAllDeferred(box);
    }

    private void OnCantHeaderBoxLostFocus(object sender, RoutedEventArgs e)
    {
        // The commit is skipped when the picker sets SuppressLostFocusCommit, because this call
        // does not pass force.
        CommitCantHeaderBox(sender as TextBox ?? ActiveCantBox);
    }

    private void OnCantHeaderBoxPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // This is a Preview event, so the picker receives the typed characters before the TextBox
        // inserts them.
        CubicacionFormulaPicker.NotifyCantTextInput(e.Text);
    }

    private void OnCantHeaderBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var box = sender as TextBox ?? ActiveCantBox;
        // The picker hears about the key first, and then the same key is read as a CantHeader
        // field input and dispatched.
        CubicacionFormulaPicker.NotifyCantKeyDown(e.Key);

        DispatchCell(ReadField(CubicacionInputSource.CantHeader, e, box), e, box);
    }

    /// <summary>
    /// A null target means ActiveCantBox. The method returns at once while a commit or a cancel is
    /// running, and also when the picker suppresses LostFocus commits, unless force is true.
    /// </summary>
    private void CommitCantHeaderBox(TextBox? target = null, bool force = false)
    {
        if (_isCommittingCant || _isCancellingCant ||
            (!force && CubicacionFormulaPicker.SuppressLostFocusCommit)) return;
        // Guarda reentrancia: previene re-entrada si algo invoca CommitCantHeaderBox
        // síncronamente durante el mismo evento que ya lo está llamando (ej.: cierre de un panel).
        // El guard no afecta secuencias de LostFocus separadas en el tiempo (cada una llega con
        // _isCommittingCant=false), porque la reentrada a la que apunta el guard es sincrónica.
        _isCommittingCant = true;
        try
        {
            var activeBox = target ?? ActiveCantBox;
            FinalizeCantPick();                       // el ensayo termina: re-evalúa y descarta pendientes
            _cantEditingStarted = false;

            // On invalid text, nothing is written to the view model and the other boxes are left
            // as they are. The finally block still clears _isCommittingCant after this early
            // return.
            if (activeBox is not null && Vm is not null &&
                !CubicacionOpenCellRules.TryAcceptQuantityText(activeBox.Text,
                    Vm.BuildPartidaCantidadVariables(), out var error))
            {
                // No se pierde la edición (estilo Excel): se avisa y se mantiene el foco.
                Vm.ReportFormulaIssue(error);
                var keep = activeBox;
                // Refocusing is posted to the dispatcher so it runs after the current focus change
                // has finished, which keeps the user in the box they were editing.
                Dispatcher.BeginInvoke(() =>
                {
                    keep.Focus();
                    Keyboard.Focus(keep);
                });
                return;
            }

            if (activeBox is not null && Vm is not null)
            {
                // A null Text is stored as "". The box is then given the property's value back, so
                // it shows exactly what the view model holds.
                Vm.PartidaCantidadText = activeBox.Text ?? "";
                activeBox.Text = Vm.PartidaCantidadText;
            }

            // The box may have no binding expression; refresh the target only when there is one.
            if (activeBox is not null)
            {
                BindingOperations.GetBindingExpression(activeBox, TextBox.TextProperty)?.UpdateTarget();
            }

            // Keep the header box in sync with the committed text.
            if (!ReferenceEquals(activeBox, CantHeaderBox) && CantHeaderBox is not null)
            {
                // If CantHeaderBox was not the committed box, it gets the stored text. The
                // template box below follows the same rule, so the active, header and template
                // boxes all end up with the same text.
                CantHeaderBox.Text = Vm?.PartidaCantidadText ?? "";
                BindingOperations.GetBindingExpression(CantHeaderBox, TextBox.TextProperty)?.UpdateTarget();
            }

            if (_templateCantBox is not null && !ReferenceEquals(_templateCantBox, activeBox))
            {
                _templateCantBox.Text = Vm?.PartidaCantidadText ?? "";
                BindingOperations.GetBindingExpression(_templateCantBox, TextBox.TextProperty)
                    ?.UpdateTarget();
            }
        }
        finally
        {
            // Runs on every path out of the try block, including the validation early return and
            // exceptions, so later LostFocus commits are not blocked.
            _isCommittingCant = false;
        }
    }

    /// <summary>Aplica el elemento seleccionado en el popup sobre el editor activo.</summary>
    private void ApplyCantPick(int newIndex)
        => CubicacionFormulaPicker.ApplyCantPick(ActiveCantBox, newIndex, Vm.Rows, ResourceGrid, CantidadColumn);

    /// <summary>El ensayo termina: re-evalúa todas las cantidades y descarta los pendientes de referencia.</summary>
    private void FinalizeCantPick()
        => CubicacionFormulaPicker.FinalizeCantPick(Vm.Rows, ResourceGrid);

    /// <summary>Esc/Escape durante el editor Cant: el estado del editor vuelve al snapshot original.</summary>
    private void CancelCantPick()
    {
        // Setting the flag before the cancel makes any CommitCantHeaderBox call triggered during
        // the cancel, such as a LostFocus, return without committing.
        _isCancellingCant = true;
        try
        {
            CubicacionFormulaPicker.CancelCantPick(ActiveCantBox, Vm.Rows, Vm, ResourceGrid);
        }
        finally
        {
            // The flag is cleared at Background priority, so work the dispatcher runs first at
            // higher priority, such as input and focus handling caused by the cancel, still sees a
            // cancel in progress.
            Dispatcher.BeginInvoke(() => _isCancellingCant = false,
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private void ClearCantPickHighlight()
        => CubicacionFormulaPicker.ClearCantPickHighlight(Vm.Rows, ResourceGrid);

    /// <summary>
    /// Whether a left click on the grid is handled, and how, is left to ApplyClickDecision.
    /// </summary>
    private void OnResourceGridPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => ApplyClickDecision(e);

    /// <summary>Busca el primer segmento de datos (no vacío) en <paramref name="direction"/>
    /// a partir de <paramref name="current"/>: recorrido contiguo; si <paramref name="current"/>
    /// está en blanco, primero se avanza por la sección blanca actual hasta su borde.</summary>
    internal static int FindSectorDataEdge(string[] expressions, int current, int direction, int max)
        => CubicacionSectorNavigation.FindDataEdge(expressions, current, direction, max);

    /// <summary>Quita el resaltado de referencia de todos los sectores.</summary>
    private void ClearAllSectorReferenceHighlights()
    {
        _sectorFormulaController.ClearAllSectorReferenceHighlights(Vm);
    }

    /// <summary>El ensayo de referencia del editor de sector termina: re-evalúa y descarta
    /// pendientes, sin tocar el texto editado por el usuario.</summary>
    private void FinalizeSectorPick()
    {
        // Unlike CommitCantHeaderBox, finishing a sector pick does not write any edited text back
        // to the view model.
        _sectorFormulaController.FinalizeSectorPick();
    }

    private void OnPartidasPanelPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The checks run in this order: the context-menu keys, then F2 and Delete, then everything
        // else goes to DispatchCell.
        if (Vm is null) return;

        // Apps key / ⇧F10: open the row's context menu.
        if (e.Key == Key.Apps || (e.Key == Key.System ? e.SystemKey : e.Key) == Key.F10 && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
        {
            // Reached for Apps with any modifiers, or for F10 with Shift, because && binds before
            // ||. F10 is read from SystemKey when WPF reports it as Key.System. If the list has no
            // context menu, the key falls through to the checks below.
            if (PartidasList.ContextMenu is not null)
            {
                // The menu targets the list's selected item when it is a PartidaListItemVm, and
                // Vm.SelectedPartida otherwise.
                Vm.TargetPartidaForMenu = PartidasList.SelectedItem as PartidaListItemVm ?? Vm.SelectedPartida;
                // ContainerFromItem returns null when no container exists for the item, for
                // example when it has been virtualized away, and the menu is then placed on the
                // list itself.
                PartidasList.ContextMenu.PlacementTarget =
                    PartidasList.ItemContainerGenerator.ContainerFromItem(Vm.TargetPartidaForMenu) as UIElement
                    ?? PartidasList;
                PartidasList.ContextMenu.IsOpen = true;
                e.Handled = true;
                return;
            }
        }

        // F2 and Delete act only with no modifiers and only when the command can execute.
        // Otherwise the key still reaches DispatchCell below.
        if (e.Key == Key.F2 && Keyboard.Modifiers == ModifierKeys.None)
        {
            if (Vm.RenamePartidaOrTitleCommand.CanExecute(null))
            {
                Vm.RenamePartidaOrTitleCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }
        else if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None)
        {
            if (Vm.DeletePartidaOrTitleCommand.CanExecute(null))
            {
                Vm.DeletePartidaOrTitleCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }

        // PartidaFilterActive is true for any non-empty filter text. FocusedIsTextBox lets the
        // dispatch tell typing in a box apart from navigating the list.
        var inputPartidas = new CubicacionCellInput
        {
            Source = CubicacionInputSource.PartidasPanel,
            Key = CubicacionCellKeyMap.From(e),
            Modifiers = CubicacionCellKeyMap.ModifiersOf(e),
            PartidaFilterActive = !string.IsNullOrEmpty(Vm.PartidaFilter),
            FocusedIsTextBox = Keyboard.FocusedElement is TextBox,
        };
        var selectedForInput = Vm.SelectedPartida;
        // The with-expression sets SelectedIsPartida on a copy. It is false both when nothing is
        // selected and when the selected entry is not a partida.
        inputPartidas = inputPartidas with { SelectedIsPartida = selectedForInput is not null && selectedForInput.EsPartida };
        DispatchCell(inputPartidas, e);
    }

    private void OnPartidaHeaderBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box) return;
        // Any header TextBox other than PartidaCodigoBox is treated as the description field.
        var source = ReferenceEquals(box, PartidaCodigoBox)
            ? CubicacionInputSource.PartidaCodigo
            : CubicacionInputSource.PartidaDescripcion;
        DispatchCell(ReadField(source, e, box), e, box);
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Keys reaching the view itself are read as shell keys and go through the same
        // DispatchCell path.
        DispatchCell(ReadShellKey(e), e);
    }

    private void OnResourceGridPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Type-to-edit is disabled in read-only mode. When the helper starts an edit from the
        // character, the event is marked handled so the grid does not process that text input
        // again.
        if (Vm.IsReadOnly) return;
        if (MileTo.Wpf.Infrastructure.DataGridExcelNavigation.TryBeginEditFromChar(ResourceGrid, e.Text))
        {
            e.Handled = true;
        }
    }

    private void OnResourceGridContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        if (source is null) return;
        // Right-clicks that do not land inside a cell bound to a CubicacionRowVm leave the cell's
        // menu unchanged.
        var cell = FindParent<DataGridCell>(source);
        if (cell?.DataContext is not CubicacionRowVm row) return;
        // The right-clicked row becomes the selected row before the menu opens.
        if (Vm is not null && Vm.SelectedRow != row) Vm.SelectedRow = row;
        // Outside sector matrix mode, or on a non-sector column, slot is -1. In sector mode, the
        // third entry of _sectorColumns gives slot 2.
        var slot = Vm is not null && Vm.IsSectorMatrixMode && cell.Column is not null &&
                   _sectorColumns.Contains(cell.Column)
            ? _sectorColumns.IndexOf(cell.Column)
            : -1;
        // The menu is rebuilt and assigned to the cell on every opening, so its first item always
        // matches this row and slot.
        cell.ContextMenu = BuildResourceGridContextMenu(row, slot);
    }

    /// <summary>
    /// A slot of 0 or more produces the sector-pick entry first, and -1 produces the quantity-pick
    /// entry. All other items bind to Vm commands, which are null when Vm is null.
    /// </summary>
    private ContextMenu BuildResourceGridContextMenu(CubicacionRowVm row, int slot)
    {
        var menu = new ContextMenu();

        // Sector source: "pick from Hoja de Cubicación" first (mirrors the Alt+Click affordance).
        if (slot >= 0)
        {
            var pickMenu = new MenuItem
            {
                Header = "Traer sector desde Hoja de Cubicación",
                InputGestureText = "Alt+Clic",
                Tag = (row, slot),
                Icon = new TextBlock { Text = "📐", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
            };
            pickMenu.Click += OnGoToHojaCubicacionClick;
            menu.Items.Add(pickMenu);
            menu.Items.Add(new Separator());
        }
        else
        {
            // InputGestureText only displays the shortcut next to the item; it does not register a
            // key binding.
            var pickMenu = new MenuItem
            {
                Header = "Traer cantidad desde Hoja de Cubicación",
                InputGestureText = "Alt+T",
                Tag = row,
                Icon = new TextBlock { Text = "📐", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
            };
            pickMenu.Click += OnPickQuantityFromHojaCubicacionClick;
            menu.Items.Add(pickMenu);
            menu.Items.Add(new Separator());
        }

        // Row-level actions.
        menu.Items.Add(new MenuItem
        {
            Header = "Duplicar fila",
            InputGestureText = "Ctrl+D",
            Command = Vm?.DuplicateRowCommand,
            Icon = new TextBlock { Text = "📋", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
        });
        menu.Items.Add(new MenuItem
        {
            Header = "Eliminar fila",
            InputGestureText = "Supr",
            Command = Vm?.DeleteRowCommand,
            Foreground = System.Windows.Application.Current?.TryFindResource("Brush.Danger") as System.Windows.Media.Brush,
            Icon = new TextBlock { Text = "🗑\uFE0F", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
        });
        menu.Items.Add(new MenuItem
        {
            Header = "Subir fila",
            InputGestureText = "Alt+↑",
            Command = Vm?.MoveRowUpCommand,
            Icon = new TextBlock { Text = "⬆\uFE0F", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
        });
        menu.Items.Add(new MenuItem
        {
            Header = "Bajar fila",
            InputGestureText = "Alt+↓",
            Command = Vm?.MoveRowDownCommand,
            Icon = new TextBlock { Text = "⬇\uFE0F", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
        });
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem
        {
            Header = "Buscar y Reemplazar Material...",
            InputGestureText = "Ctrl+H",
            Command = Vm?.OpenBatchReplaceCommand,
            Icon = new TextBlock { Text = "🔍", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
        });
        menu.Items.Add(new MenuItem
        {
            Header = "Cambio de Línea o Familia Masivo...",
            InputGestureText = "Ctrl+Shift+H",
            Command = Vm?.OpenFamilyBatchReplaceCommand,
            Icon = new TextBlock { Text = "🔄", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
        });
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem
        {
            Header = "Autocompletar unidad y cantidad",
            Command = Vm?.AutocompletarUnidadYCantidadCommand,
            Icon = new TextBlock { Text = "⚡", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
        });
        menu.Items.Add(new MenuItem
        {
            Header = "Aplicar cantidad a la partida",
            InputGestureText = "Ctrl+Q",
            Command = Vm?.AplicarCantidadALaPartidaCommand,
            Icon = new TextBlock { Text = "🎯", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
        });
        menu.Items.Add(new MenuItem
        {
            Header = "Autocompletar unidad y cantidad en todo el proyecto...",
            Command = Vm?.AutocompletarUnidadYCantidadTodasCommand,
            Icon = new TextBlock { Text = "🌐", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
        });
        menu.Items.Add(new Separator());

        menu.Items.Add(new MenuItem
        {
            Header = "Hoja de Cubicación",
            InputGestureText = "Alt+T",
            Command = Vm?.OpenHojaCubicacionCommand,
            Icon = new TextBlock { Text = "📐", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
        });
        menu.Items.Add(new MenuItem
        {
            Header = "Generar / Ver APU de esta partida",
            Command = Vm?.NavigateToApuCommand,
            Icon = new TextBlock { Text = "📦", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
        });
        menu.Items.Add(new MenuItem
        {
            Header = "Zonas del Proyecto...",
            InputGestureText = "Alt+Z",
            Command = Vm?.ManageZonasCommand,
            Icon = new TextBlock { Text = "🗺\uFE0F", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
        });
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem
        {
            Header = "Cargar Plantilla...",
            Command = Vm?.AplicarConjuntoCommand,
            Icon = new TextBlock { Text = "📥", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
        });
        menu.Items.Add(new MenuItem
        {
            Header = "Guardar como Plantilla...",
            Command = Vm?.CrearConjuntoDesdePartidaCommand,
            Icon = new TextBlock { Text = "💾", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
        });

        return menu;
    }

    /// <summary>Right-click → "Traer cantidad desde Hoja de Cubicación" para la fila del menú.</summary>
    private void OnPickQuantityFromHojaCubicacionClick(object sender, RoutedEventArgs e)
    {
        // Clicks from items whose Tag is not a CubicacionRowVm are ignored.
        if (sender is not MenuItem { Tag: CubicacionRowVm row }) return;
        Vm.PickQuantityFromHojaCubicacion(row);
    }

    /// <summary>Right-click → "Traer sector desde Hoja de Cubicación": mismo flujo que Alt+Click sobre
    /// la celda de sector.</summary>
    private void OnGoToHojaCubicacionClick(object sender, RoutedEventArgs e)
    {
        // The pattern matches only the (row, slot) tuple that BuildResourceGridContextMenu stores.
        if (sender is not MenuItem { Tag: (CubicacionRowVm row, int slot) }) return;
        Vm.PickSectorValueFromHojaCubicacion(row, slot);
    }

    private void OnGridBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        // In read-only mode the edit is cancelled before any snapshot is taken.
        if (Vm.IsReadOnly)
        {
            e.Cancel = true;
            return;
        }
        // Capture the project state BEFORE the edit so the user can press Ctrl+Z
        // to undo a cell change even after the underlying TextBox loses focus and commits.
        _cellPreEditSnapshot = Vm.CaptureSnapshot();
    }

    private void OnGridPreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
    {
        // Only the code and description columns get the autocomplete editor wiring. Other columns
        // edit without it.
        if (ReferenceEquals(e.Column, CodigoColumn) || ReferenceEquals(e.Column, DescripcionColumn))
        {
            if (e.EditingElement is TextBox tb)
            {
                // Each new edit starts with the create-material entry deselected, and the popup is
                // anchored to this editor.
                IsCreateMaterialSelected = false;
                _codigoEditor = tb;
                tb.TextChanged += OnCodigoEditorTextChanged;
                tb.PreviewKeyDown += OnCodigoEditorPreviewKeyDown;
                AutocompletePopup.PlacementTarget = tb;

                // On a double-click, the caret is placed at the clicked character. This is posted
                // to the dispatcher so it runs after the current edit-start processing.
                if (e.EditingEventArgs is MouseButtonEventArgs mouseArgs && mouseArgs.ClickCount >= 2)
                {
                    tb.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        var idx = tb.GetCharacterIndexFromPoint(mouseArgs.GetPosition(tb), true);
                        // snapToText returns the nearest character. An index outside
                        // 0..Text.Length puts the caret at the end.
                        if (idx < 0 || idx > tb.Text.Length) idx = tb.Text.Length;
                        tb.CaretIndex = idx;
                        tb.SelectionLength = 0;
                    }), System.Windows.Threading.DispatcherPriority.Input);
                }
                else if (e.EditingEventArgs is KeyEventArgs || e.EditingEventArgs is TextCompositionEventArgs)
                {
                    // An edit started by typing keeps the caret at the end, and any other start
                    // selects all the text.
                    tb.CaretIndex = tb.Text.Length;
                }
                else
                {
                    tb.SelectAll();
                }
            }
        }
    }



    /// <summary>
    /// Mirrors the flag into the button's Tag ("Selected" or null), so the button's appearance can
    /// follow keyboard and hover selection.
    /// </summary>
    private bool IsCreateMaterialSelected
    {
        get => _isCreateMaterialSelected;
        set
        {
            _isCreateMaterialSelected = value;
            if (CreateMaterialButton != null)
            {
                CreateMaterialButton.Tag = value ? "Selected" : null;
            }
        }
    }

    private void OnCreateMaterialMouseEnter(object sender, MouseEventArgs e)
    {
        IsCreateMaterialSelected = true;
        // Clearing the list selection while hovering the button keeps only one entry highlighted.
        AutocompleteList.SelectedIndex = -1;
    }

    private void OnCreateMaterialMouseLeave(object sender, MouseEventArgs e)
    {
        IsCreateMaterialSelected = false;
    }

    private void OnCodigoEditorTextChanged(object sender, TextChangedEventArgs e)
    {
        // Any text change drops the create-material selection and freezes hover, so the next
        // selection comes from the keyboard.
        IsCreateMaterialSelected = false;
        FreezeAutocompleteHover();
        if (sender is TextBox tb)
        {
            // The row comes from the editor's DataContext first, then from the grid's current
            // item, and then from its selected item.
            var row = tb.DataContext as CubicacionRowVm
                      ?? ResourceGrid.CurrentItem as CubicacionRowVm
                      ?? ResourceGrid.SelectedItem as CubicacionRowVm;
            if (row is not null)
            {
                // The grid's current column, not the editor, decides whether the text is looked up
                // as a code or searched as a description.
                if (ResourceGrid.CurrentCell.Column == CodigoColumn)
                {
                    Vm.NotifyCodigoChangedAsync(row, tb.Text);
                }
                else
                {
                    // Descripción: search the whole materials catalog by the typed text.
                    Vm.SearchMaterialsAsync(tb.Text);
                }
            }
        }
    }

    private void OnCodigoEditorPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox tb) return;

        // Intercept Enter/Tab if "+ Crear material nuevo..." is selected
        if (IsCreateMaterialSelected && (e.Key == Key.Enter || e.Key == Key.Tab))
        {
            e.Handled = true;
            TriggerCreateMaterial();
            return;
        }

        // AutocompleteHasItem is true when an item is selected or a first item exists, while
        // AutocompleteHasExplicitSelection counts only a selection made in the list.
        DispatchCell(new CubicacionCellInput
        {
            Source = CubicacionInputSource.CodigoEditor,
            Key = CubicacionCellKeyMap.From(e),
            Modifiers = CubicacionCellKeyMap.ModifiersOf(e),
            AutocompleteOpen = Vm.AutocompleteVisible,
            AutocompleteHasItem = (AutocompleteList.SelectedItem ?? Vm.AutocompleteFirstItem) is not null,
            AutocompleteHasExplicitSelection = AutocompleteList.SelectedItem is not null,
            FirstIsExactMatch = Vm.AutocompleteFirstItemIsExactMatch,
        }, e, tb);
    }

    /// <summary>
    /// The keyboard cycle runs through the text box, the items and the create button. With 3 items,
    /// Down goes 0, 1, 2, button, 0, and Up from the text box goes 2, 1, 0, button, 2. A delta of 0
    /// changes nothing.
    /// </summary>
    private void MoveAutocompleteSelection(int delta)
    {
        int count = AutocompleteList.Items.Count;
        FreezeAutocompleteHover();
        // With an empty list, Down selects the button and Up deselects it.
        if (count == 0)
        {
            if (delta > 0) IsCreateMaterialSelected = true;
            else if (delta < 0) IsCreateMaterialSelected = false;
            return;
        }

        int current = AutocompleteList.SelectedIndex;

        if (delta > 0) // Down
        {
            // Index -1 with the button off means focus is still in the text box.
            if (current == -1 && !IsCreateMaterialSelected)
            {
                // Transition from textbox to item 0
                AutocompleteList.SelectedIndex = 0;
                AutocompleteList.ScrollIntoView(AutocompleteList.SelectedItem);
            }
            else if (IsCreateMaterialSelected)
            {
                // Transition from button to item 0
                IsCreateMaterialSelected = false;
                AutocompleteList.SelectedIndex = 0;
                AutocompleteList.ScrollIntoView(AutocompleteList.SelectedItem);
            }
            else if (current < count - 1)
            {
                // Normal move down inside items
                AutocompleteList.SelectedIndex = current + 1;
                AutocompleteList.ScrollIntoView(AutocompleteList.SelectedItem);
            }
            else
            {
                // Last item → transition to create button
                AutocompleteList.SelectedIndex = -1;
                IsCreateMaterialSelected = true;
            }
        }
        else if (delta < 0) // Up
        {
            if (IsCreateMaterialSelected)
            {
                // Transition from button to bottom item
                IsCreateMaterialSelected = false;
                AutocompleteList.SelectedIndex = count - 1;
                AutocompleteList.ScrollIntoView(AutocompleteList.SelectedItem);
            }
            else if (current > 0)
            {
                AutocompleteList.SelectedIndex = current - 1;
                AutocompleteList.ScrollIntoView(AutocompleteList.SelectedItem);
            }
            else if (current == 0)
            {
                // Transition from item 0 to the create button
                AutocompleteList.SelectedIndex = -1;
                IsCreateMaterialSelected = true;
            }
            else if (current == -1)
            {
                // Coming from the TextBox → item at last index
                AutocompleteList.SelectedIndex = count - 1;
                AutocompleteList.ScrollIntoView(AutocompleteList.SelectedItem);
            }
        }
    }

    /// <summary>
    /// Disarms hover selection and records the mouse position relative to the list. It is called
    /// before keyboard moves and on text changes.
    /// </summary>
    private void FreezeAutocompleteHover()
    {
        _autocompleteHoverArmed = false;
        _autocompleteHoverFreezePos = Mouse.GetPosition(AutocompleteList);
    }
}
