/*
 * A resizable side drawer that forwards keyboard and mouse input to the
 * CubicacionScArtefactosDrawerCoordinator held in DataContext. The control subscribes to the
 * coordinator's focus requests and answers them by moving focus to SearchBox or QuantityBox
 * through the dispatcher. Keys are handled in two layers: the control-level PreviewKeyDown runs
 * first and takes Escape, Alt+A, Ctrl+arrows and F2, while the search box handler takes arrows,
 * Enter and the Escape it is passed. Picking a suggestion or an assigned item puts the coordinator
 * into quantity mode, which the quantity box then confirms or cancels. Handlers return early when
 * DataContext is not a coordinator.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MileTo.Wpf.Features.CubicacionSc;

namespace MileTo.Wpf.Features.CubicacionSc
{
    public partial class CubicacionScArtefactosDrawerControl : UserControl
    {
        public CubicacionScArtefactosDrawerControl()
        {
            InitializeComponent();

            // Cuando el drawer se hace visible, le ponemos el foco en la caja de búsqueda
            IsVisibleChanged += (s, e) =>
            {
                if (IsVisible)
                {
                    // The focus call is queued at Input priority rather than run inside the
                    // visibility change, so it runs once the current event processing has
                    // finished.
                    Dispatcher.BeginInvoke(new Action(FocusSearch), System.Windows.Threading.DispatcherPriority.Input);
                }
            };

            // Re-wiring on every DataContext change keeps the focus events bound to whichever
            // coordinator is current, including when it becomes null.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching from the old coordinator stops it from driving focus into this control and
            // drops its delegate reference to the control.
            if (e.OldValue is CubicacionScArtefactosDrawerCoordinator oldCoordinator)
            {
                oldCoordinator.RequestFocusSearch -= OnRequestFocusSearch;
                oldCoordinator.RequestFocusQuantity -= OnRequestFocusQuantity;
            }

            if (e.NewValue is CubicacionScArtefactosDrawerCoordinator newCoordinator)
            {
                newCoordinator.RequestFocusSearch += OnRequestFocusSearch;
                newCoordinator.RequestFocusQuantity += OnRequestFocusQuantity;
            }
        }

        private void OnRequestFocusSearch()
        {
            Dispatcher.BeginInvoke(new Action(FocusSearch), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void OnRequestFocusQuantity()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // SelectAll selects the existing quantity, so typing replaces it instead of
                // appending to it.
                QuantityBox?.Focus();
                QuantityBox?.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        public void FocusSearch()
        {
            SearchBox?.Focus();
            SearchBox?.SelectAll();
        }

        private void OnLeftThumbDragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // The thumb sits on the left edge, so dragging left gives a negative change and widens
            // the drawer; for example, an ActualWidth of 500 and a change of -40 gives 540.
            double newWidth = ActualWidth - e.HorizontalChange;
            // A width outside 360 to 950 is rejected rather than clamped; for example, at 380 a
            // change of +30 gives 350, and the width stays at 380.
            if (newWidth >= 360 && newWidth <= 950)
            {
                Width = newWidth;
            }
        }

        private void OnControlPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (DataContext is not CubicacionScArtefactosDrawerCoordinator coordinator)
            {
                return;
            }

            // These are mask tests, so an extra modifier such as Shift does not stop Ctrl or Alt
            // from counting.
            bool isCtrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            bool isAlt = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;

            // Cerrar el panel: ESC (sin cantidad, sin popup) o ALT+A
            if (e.Key == Key.Escape)
            {
                // Escape undoes one layer per press, in this order: quantity mode, then the open
                // popup, then text in the focused search box, and only then closing the panel.
                if (coordinator.IsQuantityMode)
                {
                    // Cancelar modo cantidad, devolviendo el foco a la búsqueda
                    coordinator.CancelQuantity();
                    FocusSearch();
                    e.Handled = true;
                    return;
                }
                if (coordinator.IsSearchPopupOpen)
                {
                    coordinator.IsSearchPopupOpen = false;
                    e.Handled = true;
                    return;
                }
                // This branch leaves Handled unset so the key tunnels on to the search box
                // handler, which clears the text; closing from a filled box therefore takes a
                // second press.
                if (SearchBox != null && SearchBox.IsKeyboardFocusWithin && !string.IsNullOrWhiteSpace(coordinator.SearchText))
                {
                    // Con texto en la caja de búsqueda, la caja se encarga de limpiarlo
                    return;
                }
                coordinator.IsOpen = false;
                e.Handled = true;
                return;
            }
            if (isAlt && !isCtrl)
            {
                // While Alt is held, WPF reports Key.System in Key and puts the real key in
                // SystemKey, so both properties are checked.
                if (e.SystemKey == Key.A || e.Key == Key.A)
                {
                    coordinator.IsOpen = false;
                    e.Handled = true;
                    return;
                }
            }

            // Navegación de zona con CTRL+Derecha / CTRL+Izquierda
            if (isCtrl && !isAlt)
            {
                if (e.Key == Key.Right)
                {
                    // The coordinator is given a step of +1 or -1 rather than a target zone.
                    coordinator.ShiftZona(+1);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Left)
                {
                    coordinator.ShiftZona(-1);
                    e.Handled = true;
                    return;
                }
            }

            // Editar TAG con F2: primero intenta el seleccionado del popup
            // de búsqueda, luego el seleccionado en la lista de sugerencias
            // y, si no hay, la primera sugerencia.
            if (e.Key == Key.F2)
            {
                // The `as` casts turn a missing list or a non-suggestion item into null, so each
                // `??` falls through to the next source. When all three are null, the key is left
                // unhandled.
                ArtefactoSugerencia? target = PopupSugerenciasListBox?.SelectedItem as ArtefactoSugerencia
                    ?? (SugerenciasListBox?.SelectedItem as ArtefactoSugerencia)
                    ?? coordinator.Sugerencias.FirstOrDefault();
                if (target != null)
                {
                    coordinator.EditTag(target);
                    e.Handled = true;
                    return;
                }
            }
        }

        private void OnSearchBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (DataContext is not CubicacionScArtefactosDrawerCoordinator coordinator)
            {
                return;
            }

            // Flechas: recorrer popup
            if (e.Key == Key.Down)
            {
                // Down opens a closed popup when there are suggestions, so the first press both
                // shows the list and selects its first item.
                if (!coordinator.IsSearchPopupOpen && coordinator.Sugerencias.Count > 0)
                {
                    coordinator.IsSearchPopupOpen = true;
                }

                if (coordinator.Sugerencias.Count > 0)
                {
                    int current = PopupSugerenciasListBox.SelectedIndex;
                    // With nothing selected, the index is -1 and the next one is 0. At the last
                    // item the selection stays put; for example, with 3 suggestions index 2 stays
                    // at 2. The key is still handled, so the caret does not move.
                    if (current < coordinator.Sugerencias.Count - 1)
                    {
                        PopupSugerenciasListBox.SelectedIndex = current + 1;
                        PopupSugerenciasListBox.ScrollIntoView(PopupSugerenciasListBox.SelectedItem);
                    }
                    else if (current < 0)
                    {
                        PopupSugerenciasListBox.SelectedIndex = 0;
                        PopupSugerenciasListBox.ScrollIntoView(PopupSugerenciasListBox.SelectedItem);
                    }
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Up)
            {
                if (coordinator.Sugerencias.Count > 0)
                {
                    int current = PopupSugerenciasListBox.SelectedIndex;
                    // At index 0 or with no selection, Up does nothing but is still handled, so
                    // the text caret stays where it is.
                    if (current > 0)
                    {
                        PopupSugerenciasListBox.SelectedIndex = current - 1;
                        PopupSugerenciasListBox.ScrollIntoView(PopupSugerenciasListBox.SelectedItem);
                    }
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Enter)
            {
                // Enter desde la caja de búsqueda → abrir cantidad del primer
                // resultado (o del seleccionado si hay uno).
                ArtefactoSugerencia? target = PopupSugerenciasListBox.SelectedItem as ArtefactoSugerencia
                    ?? coordinator.Sugerencias.FirstOrDefault();
                // Enter uses the popup selection first and otherwise the first suggestion, so a
                // match is taken even when nothing was highlighted.
                if (target != null)
                {
                    coordinator.OpenQuantityFromSugerencia(target);
                    e.Handled = true;
                }
                else if (!string.IsNullOrWhiteSpace(coordinator.SearchText))
                {
                    // Sin sugerencia pero con texto: ofrecer agregar como Nuevo
                    var newItem = new ArtefactoSugerencia
                    {
                        Nombre = coordinator.SearchText.Trim(),
                        Categoria = "Otro",
                        EsNuevo = true
                    };
                    // The typed text becomes an unsaved suggestion flagged EsNuevo with category
                    // "Otro". Its name is trimmed, so "  lavamanos " becomes "lavamanos".
                    coordinator.OpenQuantityFromSugerencia(newItem);
                    e.Handled = true;
                }
            }
            // Escape sobre la caja de búsqueda → cerrar el panel del lateral
            else if (e.Key == Key.Escape)
            {
                // The control-level PreviewKeyDown handler sees it first and lets it through to
                // the TextBox only while the box holds text. Clearing non-empty text comes
                // before closing the panel, so closing from a filled box takes two presses.
                if (coordinator.IsSearchPopupOpen)
                {
                    // Si el popup de sugerencias está abierto, cerrar solo el popup
                    coordinator.IsSearchPopupOpen = false;
                    e.Handled = true;
                }
                else if (!string.IsNullOrWhiteSpace(coordinator.SearchText))
                {
                    // Si la caja tiene texto y el popup está cerrado, limpiar la caja
                    coordinator.SearchText = "";
                    e.Handled = true;
                }
                else
                {
                    // Si la caja está vacía y el popup cerrado → cerrar el panel
                    coordinator.IsOpen = false;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// The click acts on the list's current SelectedItem, not on the clicked element. When
        /// nothing is selected, no quantity mode is opened.
        /// </summary>
        private void OnPopupSugerenciaClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not CubicacionScArtefactosDrawerCoordinator coordinator)
            {
                return;
            }

            if (PopupSugerenciasListBox.SelectedItem is ArtefactoSugerencia s)
            {
                coordinator.OpenQuantityFromSugerencia(s);
            }
        }

        private void OnQuantityBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (DataContext is not CubicacionScArtefactosDrawerCoordinator coordinator)
            {
                return;
            }

            if (e.Key == Key.Enter)
            {
                // Confirming is left entirely to the coordinator. This control does not move focus
                // afterwards; that happens only if the coordinator raises a focus request.
                coordinator.ConfirmQuantity();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape cancela el modo cantidad
                coordinator.CancelQuantity();
                e.Handled = true;
            }
        }

        private void OnClearSearchClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is CubicacionScArtefactosDrawerCoordinator coordinator)
            {
                coordinator.SearchText = "";
                coordinator.IsSearchPopupOpen = false;
            }
            // Focus goes back to the search box even when there is no coordinator to clear.
            FocusSearch();
        }

        private void OnSugerenciaClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not CubicacionScArtefactosDrawerCoordinator coordinator)
            {
                return;
            }

            if (SugerenciasListBox.SelectedItem is ArtefactoSugerencia s)
            {
                coordinator.OpenQuantityFromSugerencia(s);
            }
        }

        private void OnAssignedQuantityClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not CubicacionScArtefactosDrawerCoordinator coordinator)
            {
                return;
            }

            // The item comes from the DataContext of the clicked row, not of the control. Marking
            // the event handled keeps the click from bubbling to ancestors.
            if (sender is FrameworkElement element && element.DataContext is ArtefactoZonaItem item)
            {
                coordinator.OpenQuantityFromAssigned(item);
                e.Handled = true;
            }
        }

        private void OnEditarTagContextMenuClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is not CubicacionScArtefactosDrawerCoordinator coordinator)
            {
                return;
            }

            // Unlike F2, this path has no fallback to the first suggestion, so the menu does
            // nothing without a selection in one of the two lists.
            ArtefactoSugerencia? target = PopupSugerenciasListBox?.SelectedItem as ArtefactoSugerencia
                ?? SugerenciasListBox?.SelectedItem as ArtefactoSugerencia;
            if (target != null)
            {
                coordinator.EditTag(target);
            }
        }
    }
}
