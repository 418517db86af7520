/*
 * Lets the user reorder a DataGrid's rows by dragging one row onto another. A left-button press on
 * a row records that row and the pointer position. A later mouse move past the system drag
 * threshold starts a WPF drag that carries the row object. DragOver accepts only ItemizadoRowVm
 * payloads, and Drop hit-tests the drop point to find the target row. It then runs the view
 * model's MoveUp or MoveDown command once per index of distance.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Itemizado
{
    /// <summary>
    /// Coordina el comportamiento de arrastrar y soltar filas en el ItemizadoControl.
    /// Separa la lógica de interacción visual (drag/drop) del ViewModel para cumplir con MVVM.
    /// </summary>
    public sealed class ItemizadoDragDropCoordinator
    {
        private readonly DataGrid grid;
        /// <summary>
        /// Invoked on each use rather than cached, so handlers act on whatever view model the
        /// accessor returns at that moment.
        /// </summary>
        private readonly Func<ItemizadoViewModel> vmAccessor;

        // Estado del drag
        private Point dragStartPoint;
        /// <summary>
        /// Keeps a second drag from starting while DoDragDrop is still running.
        /// </summary>
        private bool isDragging;
        /// <summary>
        /// Row captured on mouse down; while null, mouse moves cannot start a drag.
        /// </summary>
        private ItemizadoRowVm? draggedItem;

        /// <summary>
        /// The Preview events tunnel, so the grid sees a press before the controls inside a row
        /// handle it.
        /// </summary>
        public ItemizadoDragDropCoordinator(DataGrid grid, Func<ItemizadoViewModel> vmAccessor)
        {
            this.grid = grid ?? throw new ArgumentNullException(nameof(grid));
            this.vmAccessor = vmAccessor ?? throw new ArgumentNullException(nameof(vmAccessor));

            // Habilitar drag & drop en el grid
            this.grid.AllowDrop = true;

            // Suscribirse a eventos de UI (mouse y drag)
            this.grid.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            this.grid.PreviewMouseMove += OnPreviewMouseMove;
            this.grid.DragOver += OnDragOver;
            this.grid.Drop += OnDrop;
        }

        private ItemizadoViewModel? Vm => vmAccessor();

        private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var originalSource = e.OriginalSource as DependencyObject;

            // SAFETY: Skip if clicking on interactive controls (buttons, scrollbars, etc.)
            // These should NOT initiate drag-and-drop
            if (originalSource is not null)
            {
                var button = FindVisualParent<System.Windows.Controls.Primitives.ButtonBase>(originalSource);
                var scrollBar = FindVisualParent<System.Windows.Controls.Primitives.ScrollBar>(originalSource);
                var textBox = FindVisualParent<System.Windows.Controls.TextBox>(originalSource);

                if (button is not null || scrollBar is not null || textBox is not null)
                {
                    // Allow normal interaction with these controls
                    this.draggedItem = null;
                    return;
                }

                var row = FindVisualParent<DataGridRow>(originalSource);

                // This handler never sets e.Handled, so row selection and clicks proceed normally;
                // it only notes the drag candidate.
                if (row?.Item is ItemizadoRowVm rowVm)
                {
                    // Guardar punto inicial para calcular distancia de movimiento
                    this.dragStartPoint = e.GetPosition(this.grid);
                    this.draggedItem = rowVm;
                }
                else
                {
                    this.draggedItem = null;
                }
            }
        }

        private void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            // A drag can start only while the left button stays held after a press on a row, and
            // never during a running drag.
            if (e.LeftButton != MouseButtonState.Pressed || this.draggedItem is null || this.isDragging)
                return;

            var vm = Vm;
            // A read-only view model blocks the drag here; OnDrop checks the same flag again at
            // drop time.
            if (vm is null || vm.IsReadOnly)
                return;

            var currentPosition = e.GetPosition(this.grid);
            // Either axis alone can trigger the drag. For a horizontal minimum of 4, a pointer
            // moved 5 pixels right gives delta.X of -5, and its absolute value 5 exceeds 4.
            var delta = this.dragStartPoint - currentPosition;

            // Iniciar drag solo si el mouse se movió más de la distancia mínima
            if (Math.Abs(delta.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(delta.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                this.isDragging = true;

                // Iniciar DragDrop operation
                try
                {
                    // DoDragDrop returns only after the drop or cancel, so the finally block
                    // resets state once the whole operation ends, even if it throws.
                    DragDrop.DoDragDrop(this.grid, this.draggedItem, DragDropEffects.Move);
                }
                finally
                {
                    this.isDragging = false;
                    this.draggedItem = null;
                }
            }
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Only payloads holding a row object get the move cursor; anything else shows no-drop.
            if (e.Data.GetDataPresent(typeof(ItemizadoRowVm)))
            {
                e.Effects = DragDropEffects.Move;
                e.Handled = true;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(ItemizadoRowVm)))
                return;

            var sourceItem = e.Data.GetData(typeof(ItemizadoRowVm)) as ItemizadoRowVm;
            if (sourceItem is null)
                return;

            var vm = Vm;
            if (vm is null || vm.IsReadOnly)
                return;

            // Obtener el item de destino basado en la posición del drop
            var dropPosition = e.GetPosition(this.grid);
            var targetItem = FindRowItemUnderPosition(dropPosition);

            // Dropping on empty grid space, or back on the dragged row, changes nothing.
            if (targetItem is null || ReferenceEquals(sourceItem, targetItem))
                return;

            // Realizar el reordenamiento
            ReorderRows(vm, sourceItem, targetItem);
            e.Handled = true;
        }

        private ItemizadoRowVm? FindRowItemUnderPosition(Point position)
        {
            var hitTestResult = System.Windows.Media.VisualTreeHelper.HitTest(this.grid, position);
            if (hitTestResult?.VisualHit is null)
                return null;

            var row = FindVisualParent<DataGridRow>(hitTestResult.VisualHit);
            return row?.Item as ItemizadoRowVm;
        }

        private static void ReorderRows(ItemizadoViewModel vm, ItemizadoRowVm source, ItemizadoRowVm target)
        {
            // Indexes come from a snapshot of FilteredRows, so the step count reflects positions
            // in the filtered view.
            var rows = vm.FilteredRows?.Cast<ItemizadoRowVm>().ToList();
            if (rows is null)
                return;

            var sourceIndex = rows.FindIndex(r => r.Id == source.Id);
            var targetIndex = rows.FindIndex(r => r.Id == target.Id);

            if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex)
                return;

            // Seleccionar el item origen
            vm.SelectedRow = source;

            // Usar el comando MoveUpCommand o MoveDownCommand según la dirección
            if (sourceIndex < targetIndex)
            {
                // Mover hacia abajo
                var steps = targetIndex - sourceIndex;
                // The commands get a null parameter, which is why the dragged row was made
                // SelectedRow first. For example, a source at index 1 and a target at 4 give three
                // MoveDown calls. The loop stops early once CanExecute turns false.
                for (int i = 0; i < steps; i++)
                {
                    if (!vm.MoveDownCommand.CanExecute(null))
                        break;

                    vm.MoveDownCommand.Execute(null);
                }
            }
            else
            {
                // Mover hacia arriba
                var steps = sourceIndex - targetIndex;
                // Mirror case: a source at 5 and a target at 2 give three MoveUp calls.
                for (int i = 0; i < steps; i++)
                {
                    if (!vm.MoveUpCommand.CanExecute(null))
                        break;

                    vm.MoveUpCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// Returns the nearest ancestor of type T, counting child itself, reached through
        /// VisualTreeHelperSafe.GetParentSafe. Returns null on reaching a null parent or the
        /// application's main window.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
        {
            var parent = child;
            while (parent is not null && parent != System.Windows.Application.Current?.MainWindow)
            {
                if (parent is T found)
                    return found;

                parent = VisualTreeHelperSafe.GetParentSafe(parent);
            }
            return null;
        }
    }
}
