/*
 * Builds and drives an inspector grid that shows the rows of a selected takeoff item. The grid has
 * a description column, a sum column and one column per value slot, and clicked or Enter-confirmed
 * values are sent to the coordinator. The coordinator comes from DataContext, and the control
 * rebuilds all columns whenever the coordinator raises SelectedItemChanged. The mouse and keyboard
 * handlers turn a grid column position back into a value index by subtracting the two leading
 * columns, so they depend on the order in which RebuildColumns adds columns. Escape asks the
 * coordinator to close the inspector.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MileTo.Wpf.Controls;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

public partial class CubicacionTakeoffInspectorControl
{
    /// <summary>
    /// Null when DataContext is anything other than a coordinator; the handlers check for that or
    /// null-propagate it.
    /// </summary>
    private CubicacionTakeoffInspectorCoordinator Coordinator => DataContext as CubicacionTakeoffInspectorCoordinator;

    public CubicacionTakeoffInspectorControl()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing the old coordinator stops a replaced DataContext from still rebuilding
        // this grid when its selection changes.
        if (e.OldValue is CubicacionTakeoffInspectorCoordinator oldCoordinator)
        {
            oldCoordinator.SelectedItemChanged -= OnSelectedItemChanged;
        }

        if (e.NewValue is CubicacionTakeoffInspectorCoordinator newCoordinator)
        {
            newCoordinator.SelectedItemChanged += OnSelectedItemChanged;
            // Builds columns for the new coordinator's current selection right away, without
            // waiting for a change event.
            RebuildColumns(newCoordinator.SelectedItem);
        }
    }

    private void OnSelectedItemChanged(HojaCubicacionItemVm item)
    {
        // The rebuild is queued on the dispatcher at Loaded priority rather than run inline. It
        // therefore runs on the UI thread after higher-priority work such as layout and rendering.
        Dispatcher.BeginInvoke(new Action(() => RebuildColumns(item)), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Clears the grid first. For a non-null item it then adds columns in a fixed order:
    /// Descripción at index 0, Suma at index 1, and one value column per slot from index 2 on. The
    /// item's rows are bound last. ItemsSource is detached first so the grid is not bound while its
    /// columns change; a null item leaves the grid empty.
    /// </summary>
    public void RebuildColumns(HojaCubicacionItemVm item)
    {
        TakeoffGrid.ItemsSource = null;
        TakeoffGrid.Columns.Clear();
        if (item is null)
        {
            return;
        }

        // Base styles come from application resources. If a key is missing, TryFindResource yields
        // null and the derived styles simply have no base.
        Style cellStyleBase = System.Windows.Application.Current.TryFindResource("DataGridCell.Excel") as Style;
        Style excelHeaderBase = System.Windows.Application.Current.TryFindResource("DataGridColumnHeader.Prototype") as Style;

        Style rightCellStyle = new(typeof(DataGridCell), cellStyleBase);
        rightCellStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        rightCellStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Right));

        Style leftCellStyle = new(typeof(DataGridCell), cellStyleBase);
        leftCellStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        leftCellStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Left));

        // Column 0: Description
        TakeoffGrid.Columns.Add(new DisplayBindingTextColumn
        {
            Header = "Descripción",
            Binding = new System.Windows.Data.Binding(nameof(HojaCubicacionFilaVm.Descripcion)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            DisplayBinding = new System.Windows.Data.Binding(nameof(HojaCubicacionFilaVm.DescripcionDisplay)),
            Width = 175,
            CellStyle = leftCellStyle,
        });

        Style sumHeaderStyle = new(typeof(DataGridColumnHeader), excelHeaderBase);
        sumHeaderStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(240, 253, 244))));
        sumHeaderStyle.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(22, 101, 52))));
        sumHeaderStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
        sumHeaderStyle.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        sumHeaderStyle.Setters.Add(new Setter(ToolTipProperty, "Suma de valores de la fila (clic para inyectar a CANT)"));

        Style sumCellStyle = new(typeof(DataGridCell), cellStyleBase);
        sumCellStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromArgb(24, 16, 185, 129))));
        sumCellStyle.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(22, 101, 52))));
        sumCellStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
        sumCellStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Center));
        sumCellStyle.Setters.Add(new Setter(CursorProperty, Cursors.Hand));
        sumCellStyle.Setters.Add(new Setter(ToolTipProperty, "Clic para inyectar esta suma directo a CANT en el presupuesto"));

        Trigger hoverTrigger = new() { Property = Control.IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(209, 250, 229))));
        hoverTrigger.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(6, 95, 70))));
        sumCellStyle.Triggers.Add(hoverTrigger);

        // Binds to each row's IsPicked, so a picked row's sum cell turns solid green. Because this
        // trigger is added after the hover trigger, its colours win when both apply.
        DataTrigger pickedTrigger = new() { Binding = new System.Windows.Data.Binding(nameof(HojaCubicacionFilaVm.IsPicked)), Value = true };
        pickedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(16, 185, 129))));
        pickedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        pickedTrigger.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
        sumCellStyle.Triggers.Add(pickedTrigger);

        DataGridTextColumn sumColumn = new DataGridTextColumn
        {
            Header = "Suma",
            Binding = new System.Windows.Data.Binding(nameof(HojaCubicacionFilaVm.SumaDisplay)),
            Width = 65,
            IsReadOnly = true,
            HeaderStyle = sumHeaderStyle,
            CellStyle = sumCellStyle,
        };
        TakeoffGrid.Columns.Add(sumColumn);

        // The slot count follows the first row's Valores count, and with no rows 20 empty columns
        // are still built. Later rows with more values get no extra columns.
        int valuesCount = item.Filas.FirstOrDefault()?.Valores.Count ?? 20;
        // Only the first row flagged as a label row supplies the sector names shown in headers;
        // any other label rows are ignored.
        HojaCubicacionFilaVm labelRow = item.Filas.FirstOrDefault(f => f.IsLabelRow);

        // -1 means no target sector, either because the coordinator reports none or because there
        // is no coordinator.
        int targetSlot = Coordinator?.TargetSectorSlot ?? -1;

        for (int i = 0; i < valuesCount; i++)
        {
            string colName = HojaCubicacionColumns.DataColumnLetter(i);
            // A blank or out-of-range label gives an empty string, so the header falls back to the
            // bare column name. For example, a label of "  Losa " at slot i gives a header of
            // colName followed by "(Losa)".
            string sectorLabel = labelRow != null && i < labelRow.Valores.Count && !string.IsNullOrWhiteSpace(labelRow.Valores[i])
                ? labelRow.Valores[i].Trim()
                : "";

            string headerText = string.IsNullOrEmpty(sectorLabel) ? colName : $"{colName} ({sectorLabel})";

            // Only the slot equal to TargetSectorSlot gets the target marker and the blue styles;
            // every other value column shares rightCellStyle and the default header style.
            bool isTarget = targetSlot >= 0 && i == targetSlot;
            if (isTarget)
            {
                headerText = $"🎯 {headerText}";
            }

            Style thisColHeaderStyle = null;
            Style thisColCellStyle = rightCellStyle;

            if (isTarget)
            {
                thisColHeaderStyle = new Style(typeof(DataGridColumnHeader), excelHeaderBase);
                thisColHeaderStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(239, 246, 255))));
                thisColHeaderStyle.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(29, 78, 216))));
                thisColHeaderStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
                thisColHeaderStyle.Setters.Add(new Setter(ToolTipProperty, "Columna vinculada al sector destino seleccionado"));

                Style transferCellStyle = new(typeof(DataGridCell), cellStyleBase);
                transferCellStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromArgb(20, 37, 99, 235))));
                transferCellStyle.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(30, 58, 138))));
                transferCellStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
                transferCellStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Right));
                transferCellStyle.Setters.Add(new Setter(CursorProperty, Cursors.Hand));
                transferCellStyle.Setters.Add(new Setter(ToolTipProperty, "Clic para inyectar este valor directo al sector de la fila"));

                Trigger thisHover = new() { Property = Control.IsMouseOverProperty, Value = true };
                thisHover.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(219, 234, 254))));
                transferCellStyle.Triggers.Add(thisHover);

                thisColCellStyle = transferCellStyle;
            }

            // Edits write to Valores[i] on every keystroke, while the cell shows ValoresDisplay[i]
            // through the separate display binding.
            DisplayBindingTextColumn col = new DisplayBindingTextColumn
            {
                Header = headerText,
                Binding = new System.Windows.Data.Binding($"Valores[{i}]") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
                DisplayBinding = new System.Windows.Data.Binding($"ValoresDisplay[{i}]"),
                Width = 72,
                CellStyle = thisColCellStyle,
            };

            if (thisColHeaderStyle is not null)
            {
                col.HeaderStyle = thisColHeaderStyle;
            }

            TakeoffGrid.Columns.Add(col);
        }

        // Rows are bound only after every column exists.
        TakeoffGrid.ItemsSource = item.Filas;
    }

    private void OnPartidaTabButtonClick(object sender, RoutedEventArgs e)
    {
        // The item comes from the button's Tag; assigning it to the coordinator's SelectedItem
        // selects that tab.
        if (sender is System.Windows.Controls.Button btn && btn.Tag is HojaCubicacionItemVm tabItem && Coordinator is not null)
        {
            Coordinator.SelectedItem = tabItem;
        }
    }

    private void OnTakeoffGridPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        // Walks up from the clicked element to its cell; clicks outside a cell and clicks on label
        // rows do nothing.
        DataGridCell cell = VisualTreeHelperSafe.FindAncestor<DataGridCell>(source);
        if (cell?.DataContext is not HojaCubicacionFilaVm row || row.IsLabelRow)
        {
            return;
        }

        DataGridColumn column = cell.Column;
        if (column is null)
        {
            return;
        }

        // Uses the position in Columns as built by RebuildColumns, so, for example, columnIndex 5
        // is value slot 3.
        int columnIndex = TakeoffGrid.Columns.IndexOf(column);

        // Columns layout:
        // 0: Descripción (no action)
        // 1: Suma -> click injects horizontal sum into CANT
        // 2..: value columns -> click on the target sector column, or Alt/Ctrl+click, transfers that cell
        if (columnIndex == 1)
        {
            // A null slot transfers the row's horizontal sum. Marking the event handled keeps the
            // grid from also acting on this mouse-down.
            Coordinator?.TransferFilaValue(row, null);
            e.Handled = true;
            return;
        }

        if (columnIndex >= 2)
        {
            int colIdx = columnIndex - 2;
            // A click on the target sector column transfers the value without setting Handled, so
            // the grid still receives the click as well.
            if (Coordinator is { TargetSectorSlot: >= 0 } && colIdx == Coordinator.TargetSectorSlot)
            {
                Coordinator.TransferFilaValue(row, colIdx);
                return;
            }
            // Other value columns transfer only while Alt or Ctrl is held; a plain click falls
            // through to normal grid selection and editing.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) || Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                Coordinator?.TransferFilaValue(row, colIdx);
                e.Handled = true;
            }
        }
    }

    private void OnTakeoffGridPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter without Ctrl transfers the current cell: the Suma column sends the sum, and any
        // value column sends its slot, target or not. The Descripción column and label rows leave
        // Enter to the grid's default handling.
        if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            DataGridCellInfo cellInfo = TakeoffGrid.CurrentCell;
            if (cellInfo.IsValid && cellInfo.Item is HojaCubicacionFilaVm row && !row.IsLabelRow)
            {
                int colIdx = TakeoffGrid.Columns.IndexOf(cellInfo.Column);
                if (colIdx == 1)
                {
                    Coordinator?.TransferFilaValue(row, null);
                    e.Handled = true;
                }
                else if (colIdx >= 2)
                {
                    int dataIndex = colIdx - 2;
                    Coordinator?.TransferFilaValue(row, dataIndex);
                    e.Handled = true;
                }
            }
        }
    }

    private void OnTakeoffInspectorPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Marked handled so Escape is not processed again by the grid or any other handler
            // after the inspector closes.
            Coordinator?.CloseInspector();
            e.Handled = true;
        }
    }
}
