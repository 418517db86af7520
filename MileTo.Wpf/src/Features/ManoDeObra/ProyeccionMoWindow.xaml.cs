/*
 * Shows a labour projection as an editable grid, with one column per task from the view model and
 * one row per month. The grid also has a month-label column, an add-task column, a total column
 * and a closing sum row. Rebuild discards and recreates every cell from vm.ProjectionTasks and
 * vm.TotalMonths, then RefreshTotals fills the month totals, bars, column sums, summary texts and
 * spark bars. Typed quantities go through PushQuantity to vm.SetProjectionQuantity, and a 280 ms
 * debounce timer then calls vm.FlushProjectionEdits while the saved pill shows progress. The flags
 * rebuilding, syncingText and reverting mute the change handlers whenever the window itself
 * rewrites text, reverts an edit or rebuilds the grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace MileTo.Wpf.Features.ManoDeObra;

public partial class ProyeccionMoWindow : Window
{
    /// <summary>
    /// Layout sizes in device-independent units. BarMaxWidth and BarMinWidth bound the month-total
    /// bar width computed in RefreshTotals, and the three heights size the header row, each month
    /// row and the sum row.
    /// </summary>
    private const double TaskMinWidth = 92;
    private const double BarMaxWidth = 62;
    private const double BarMinWidth = 22;
    private const double RowHeight = 26;
    private const double HeaderRowHeight = 34;
    private const double SigmaRowHeight = 28;

    /// <summary>
    /// Spanish (Chile) culture, used for N0 grouping of sums and as the second culture tried when
    /// parsing typed quantities.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-CL");
    /// <summary>
    /// FocusLine draws a full border around the focused quantity cell, CellLine draws only a bottom
    /// rule, and SigmaLine draws only the top rule above the sum row.
    /// </summary>
    private static readonly Thickness FocusLine = new(1.5);
    private static readonly Thickness CellLine = new(0, 0, 0, 1);
    private static readonly Thickness SigmaLine = new(0, 1, 0, 0);

    private readonly ManoDeObraViewModel vm;
    private readonly DispatcherTimer flushTimer;
    private readonly DispatcherTimer toastTimer;
    private readonly DispatcherTimer flashTimer;

    /// <summary>
    /// Maps (grid row, grid column) to an editable box. Row 0 holds the task-name boxes and rows
    /// 1..months hold the quantity boxes. FocusCell uses this map for all keyboard and spark
    /// navigation.
    /// </summary>
    private readonly Dictionary<(int Row, int Col), TextBox> cells = new();
    /// <summary>
    /// Background chip behind each quantity box, kept visible only while the box holds a positive
    /// number.
    /// </summary>
    private readonly Dictionary<TextBox, Border> chips = new();
    /// <summary>
    /// Per-month and per-column references filled by BuildSheet and read by RefreshTotals and the
    /// highlight methods. They are sized to the dimensions of the last build.
    /// </summary>
    private TextBlock[] monthTotals = Array.Empty<TextBlock>();
    private Rectangle[] monthBars = Array.Empty<Rectangle>();
    private TextBlock[] colTotals = Array.Empty<TextBlock>();
    private Rectangle[] sparkBars = Array.Empty<Rectangle>();
    private Border[] mesCells = Array.Empty<Border>();
    /// <summary>
    /// The zebra background of each month label, so HighlightRow can restore it after a highlight.
    /// </summary>
    private Brush[] mesRest = Array.Empty<Brush>();
    /// <summary>
    /// Indexed by grid column, so slot 0 (the month column) stays null and HighlightCol ignores it.
    /// </summary>
    private Border[] headerCells = Array.Empty<Border>();
    private TextBlock? grandTotal;
    /// <summary>
    /// Month whose label is currently flashed by GotoMonth, or -1 when none is.
    /// </summary>
    private int flashMonth = -1;
    /// <summary>
    /// rebuilding is true for the whole of Rebuild. It blocks nested rebuilds from view-model
    /// events and keeps TextChanged from pushing values.
    /// </summary>
    private bool rebuilding;
    /// <summary>
    /// Set while the code writes a box's Text itself, so TextChanged does not send that text back
    /// to the view model.
    /// </summary>
    private bool syncingText;
    /// <summary>
    /// Set during Escape handling, so the LostFocus raised by clearing focus does not commit the
    /// abandoned edit.
    /// </summary>
    private bool reverting;

    public ProyeccionMoWindow(ManoDeObraViewModel viewModel)
    {
        vm = viewModel;
        InitializeComponent();

        // The action buttons run the view-model commands; the Click handlers below only decide
        // whether to show the toast.
        ApplyAverageButton.Command = vm.ApplyAverageProjectionCommand;
        ApplyButton.Command = vm.TakeProjectionCommand;
        // A resize of the scroll viewer refits the sheet to the new visible width.
        SheetScroll.SizeChanged += (_, _) => FitSheet();

        // ScheduleFlush restarts this timer on every changed value, so the flush runs only once
        // 280 ms pass without a new edit. The pill then returns to its saved state.
        flushTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(280) };
        flushTimer.Tick += (_, _) =>
        {
            flushTimer.Stop();
            vm.FlushProjectionEdits();
            SetSaved(false);
        };

        // The toast stays fully shown for 2100 ms after ShowToast, then fades out over 260 ms and
        // collapses when the fade completes.
        toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2100) };
        toastTimer.Tick += (_, _) =>
        {
            toastTimer.Stop();
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(260));
            fade.Completed += (_, _) => ToastBorder.Visibility = Visibility.Collapsed;
            ToastBorder.BeginAnimation(OpacityProperty, fade);
        };

        // Fires 700 ms after GotoMonth and returns the flashed month label to its resting
        // background.
        flashTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        flashTimer.Tick += (_, _) =>
        {
            flashTimer.Stop();
            if (flashMonth >= 0)
            {
                HighlightRow(flashMonth, false);
            }
            flashMonth = -1;
        };

        vm.PropertyChanged += OnVmChanged;
        // On close, the timers stop and the handler is detached. A final flush then writes any
        // edit whose debounce had not yet fired.
        Closed += (_, _) =>
        {
            flushTimer.Stop();
            toastTimer.Stop();
            flashTimer.Stop();
            vm.PropertyChanged -= OnVmChanged;
            vm.FlushProjectionEdits();
        };

        // Builds the initial grid before the window is shown.
        Rebuild();
    }

    /// <summary>
    /// Rebuilds the grid when the month count or task list changes. It ignores events raised during
    /// its own rebuild, and events raised while the view model is applying a projection.
    /// </summary>
    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (rebuilding)
        {
            return;
        }

        if (e.PropertyName is "Meses" or "TotalMeses" or "TotalMonths" or "ProjectionTasks" && !vm.IsApplyingProjection)
        {
            Rebuild();
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The toast appears only when at least one task has a positive quantity in some month. With an
    /// all-empty grid, nothing is shown.
    /// </summary>
    private void OnApply(object sender, RoutedEventArgs e)
    {
        if (!HasAnyQuantity())
        {
            return;
        }
        ShowToast();
    }

    /// <summary>
    /// Same rule as OnApply: nothing is shown for an empty projection.
    /// </summary>
    private void OnApplyAverage(object sender, RoutedEventArgs e)
    {
        if (!HasAnyQuantity())
        {
            return;
        }
        ShowToast();
    }

    /// <summary>
    /// True as soon as any task holds a value above zero for any month.
    /// </summary>
    private bool HasAnyQuantity() =>
        vm.ProjectionTasks.Any(t => t.Cantidades.Any(v => v > 0));

    /// <summary>
    /// Stopping the timer first means a repeated toast restarts its full 2100 ms display instead of
    /// hiding early.
    /// </summary>
    private void ShowToast()
    {
        toastTimer.Stop();
        ToastBorder.Visibility = Visibility.Visible;
        ToastBorder.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        toastTimer.Start();
    }

    /// <summary>
    /// The re-entrance guard drops any Rebuild requested while one is running, and the finally
    /// block clears the flag even if building throws. The order matters: BuildSheet creates the
    /// labels and bars that RefreshTotals writes into.
    /// </summary>
    public void Rebuild()
    {
        if (rebuilding)
        {
            return;
        }

        rebuilding = true;
        try
        {
            BuildSheet();
            RefreshTotals();
            FitSheet();
        }
        finally
        {
            rebuilding = false;
        }
    }

    /// <summary>
    /// The viewport width is 0 until layout has run, so the sheet is stretched only once it has
    /// been measured. The star task columns then share any extra width, while their TaskMinWidth
    /// forces horizontal scrolling when there are many tasks.
    /// </summary>
    private void FitSheet()
    {
        if (SheetScroll.ViewportWidth > 0)
        {
            Sheet.MinWidth = SheetScroll.ViewportWidth;
        }
    }

    /// <summary>
    /// Grid columns are: 0 for the month label (46), 1..n for the tasks (star, min 92), n+1 for the
    /// add button (34) and n+2 for the total (72). Rows are 0 for the header, 1..months for the
    /// months and months+1 for the sum. For example, 3 tasks and 12 months give 6 columns and 14
    /// rows, with the add button in column 4 and the total in column 5.
    /// </summary>
    private void BuildSheet()
    {
        var grid = Sheet;
        cells.Clear();
        chips.Clear();
        grid.Children.Clear();
        grid.RowDefinitions.Clear();
        grid.ColumnDefinitions.Clear();

        var tasks = vm.ProjectionTasks;
        int months = vm.TotalMonths;
        int taskCount = tasks.Length;
        int addCol = taskCount + 1;
        int totalCol = taskCount + 2;

        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
        for (int i = 0; i < taskCount; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = TaskMinWidth });
        }
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });

        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(HeaderRowHeight) });
        for (int m = 0; m < months; m++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(RowHeight) });
        }
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(SigmaRowHeight) });

        // The reference arrays are recreated at the new sizes. headerCells gets taskCount+1 slots
        // so it can be indexed directly by grid column.
        monthTotals = new TextBlock[months];
        monthBars = new Rectangle[months];
        colTotals = new TextBlock[taskCount];
        headerCells = new Border[taskCount + 1];
        mesCells = new Border[months];
        mesRest = new Brush[months];
        grandTotal = null;

        PutMesHeader(grid);
        for (int i = 0; i < taskCount; i++)
        {
            PutHeader(grid, i + 1, tasks[i]);
        }
        PutAddHeader(grid, addCol);
        PutTotalHeader(grid, totalCol);

        for (int m = 0; m < months; m++)
        {
            PutMonthRow(grid, m, tasks);
        }

        PutSigmaRow(grid, tasks, months, addCol, totalCol);
        BuildSpark(months);
    }

    private void PutMesHeader(Grid grid)
    {
        Cell(grid, 0, 0, HeaderBrush, CellLine).Child = MakeLabel("Mes", 9.5, FontWeights.SemiBold, MutedBrush);
    }

    /// <summary>
    /// Task-name header cell. The rename commits on LostFocus or Enter, and Escape restores the
    /// stored name. The extra right padding when editable leaves room for the remove button that
    /// overlays the box.
    /// </summary>
    private void PutHeader(Grid grid, int col, MoProjectionTaskVm task)
    {
        var name = new TextBox
        {
            Text = task.Nombre,
            FontWeight = FontWeights.SemiBold,
            FontSize = 11,
            Foreground = InkBrush,
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            CaretBrush = InkBrush,
            IsReadOnly = !vm.CanEdit,
            AcceptsReturn = false,
            Padding = new Thickness(6, 0, vm.CanEdit ? 16 : 6, 0),
            ToolTip = task.Nombre,
        };

        string id = task.Id;
        // The reverting check keeps the Escape path from renaming when ClearFocus takes focus
        // away.
        name.LostFocus += (_, _) =>
        {
            if (!reverting)
            {
                vm.RenameProjectionTask(id, name.Text);
            }
        };
        // Enter renames and moves to the first month of the same column. Down only moves there.
        name.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                vm.RenameProjectionTask(id, name.Text);
                FocusCell(1, col);
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                FocusCell(1, col);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Restores the name held by the task object, and clears focus with reverting set
                // so LostFocus skips the rename.
                reverting = true;
                name.Text = task.Nombre;
                Keyboard.ClearFocus();
                reverting = false;
                e.Handled = true;
            }
        };

        var host = new Grid();
        host.Children.Add(name);

        if (vm.CanEdit)
        {
            var remove = new Button
            {
                Content = "×",
                Style = (Style)FindResource("Proj.HeaderRemove"),
                ToolTip = "Quitar partida",
            };
            // After removal the grid is rebuilt at once, so the column and its totals disappear.
            remove.Click += (_, _) =>
            {
                vm.RemoveProjectionTask(id);
                Rebuild();
            };
            host.Children.Add(remove);
        }

        var cell = Cell(grid, 0, col, HeaderBrush, CellLine);
        cell.Child = host;
        // Registers the header for column highlighting, and registers the name box at row 0 so Up
        // from the first month row reaches it.
        headerCells[col] = cell;
        cells[(0, col)] = name;
    }

    /// <summary>
    /// The "+" button is disabled when editing is not allowed. Clicking it swaps the button for a
    /// name input inside the same cell.
    /// </summary>
    private void PutAddHeader(Grid grid, int col)
    {
        var cell = Cell(grid, 0, col, HeaderBrush, CellLine);
        var add = new Button
        {
            Content = "+",
            Style = (Style)FindResource("Proj.AddBtn"),
            IsEnabled = vm.CanEdit,
            ToolTip = "Agregar partida",
        };
        add.Click += (_, _) => StartAdd(cell);
        cell.Child = add;
    }

    /// <summary>
    /// Replaces the add cell's content with a name box. Every exit path ends in Rebuild, which puts
    /// the "+" button back.
    /// </summary>
    private void StartAdd(Border cell)
    {
        if (!vm.CanEdit)
        {
            return;
        }

        var input = new TextBox
        {
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1),
            BorderBrush = BlueBrush,
            Background = Brushes.White,
            Margin = new Thickness(4, 5, 4, 5),
            Padding = new Thickness(4, 0, 4, 0),
            ToolTip = "Nombre de la partida",
        };

        // Commit must run at most once. After Enter, Rebuild removes the input, and the LostFocus
        // that follows would otherwise call Commit again.
        bool done = false;

        void Commit()
        {
            if (done)
            {
                return;
            }
            done = true;

            string text = input.Text.Trim();
            if (text.Length == 0)
            {
                // A blank or whitespace-only name adds nothing and just restores the header.
                Rebuild();
                return;
            }

            vm.AddProjectionTask(text);
            Rebuild();
            // Tasks occupy grid columns 1..n, so column ProjectionTasks.Length is the last task
            // column after the rebuild. For example, going from 3 to 4 tasks focuses cell (1,4).
            FocusCell(1, vm.ProjectionTasks.Length);
        }

        input.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Commit();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // done is set before Rebuild so the LostFocus raised as the input leaves the tree
                // does not add the task.
                done = true;
                Rebuild();
                e.Handled = true;
            }
        };
        input.LostFocus += (_, _) => Commit();

        cell.Child = input;
        input.Focus();
        input.SelectAll();
    }

    private void PutTotalHeader(Grid grid, int col)
    {
        Cell(grid, 0, col, HeaderBrush, CellLine).Child = MakeLabel("Total", 11, FontWeights.SemiBold, BlueDarkBrush);
    }

    /// <summary>
    /// Grid row is month+1 because row 0 is the header. Even months use the surface brush and odd
    /// months the zebra brush. Months the view model marks as peaks get a green badge around a bold
    /// number.
    /// </summary>
    private void PutMonthRow(Grid grid, int month, MoProjectionTaskVm[] tasks)
    {
        int row = month + 1;
        var rest = month % 2 == 0 ? SurfaceBrush : ZebraBrush;
        bool peak = vm.ProjectionMonthIsPeak(month);

        var mesCell = Cell(grid, row, 0, rest, CellLine);
        var label = MakeLabel(
            (month + 1).ToString(CultureInfo.InvariantCulture),
            10.5,
            peak ? FontWeights.Bold : FontWeights.SemiBold,
            peak ? GreenBrush : Ink4Brush,
            true);

        if (peak)
        {
            mesCell.Child = new Border
            {
                CornerRadius = new CornerRadius(5),
                Background = PeakBrush,
                BorderBrush = OkLineBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(5, 0, 5, 0),
                MinWidth = 22,
                Height = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = label,
            };
        }
        else
        {
            mesCell.Child = label;
        }

        mesCells[month] = mesCell;
        mesRest[month] = rest;

        for (int i = 0; i < tasks.Length; i++)
        {
            PutQuantity(grid, row, i + 1, tasks[i], month, rest);
        }

        // The total cell sits in column n+2. The bar is drawn behind the number with width 0 until
        // RefreshTotals sizes it, and it ignores hit testing so it never takes clicks.
        var totalCell = Cell(grid, row, tasks.Length + 2, TotalBrush, CellLine);
        var totalHost = new Grid();
        var bar = new Rectangle
        {
            Fill = BarBrush,
            Height = 16,
            RadiusX = 3,
            RadiusY = 3,
            Width = 0,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        var total = MakeLabel("", 12, FontWeights.Bold, BlueDarkBrush, true);
        totalHost.Children.Add(bar);
        totalHost.Children.Add(total);
        totalCell.Child = totalHost;

        monthBars[month] = bar;
        monthTotals[month] = total;
    }

    /// <summary>
    /// One quantity cell. A task whose quantity array is shorter than the month count reads 0
    /// there, and 0 is shown as empty text.
    /// </summary>
    private void PutQuantity(Grid grid, int row, int col, MoProjectionTaskVm task, int month, Brush rest)
    {
        int qty = month < task.Cantidades.Length ? task.Cantidades[month] : 0;
        var cell = Cell(grid, row, col, rest, CellLine);
        // The chip is made visible only for a positive value; for zero it keeps whatever
        // visibility the style gives it.
        var chip = new Border { Style = (Style)FindResource("Proj.QtyChip") };
        var box = new TextBox
        {
            Text = qty == 0 ? "" : qty.ToString(CultureInfo.InvariantCulture),
            FontFamily = MonoFont,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = BlueDarkBrush,
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            CaretBrush = BlueBrush,
            IsReadOnly = !vm.CanEdit,
            Tag = (task.Id, month),
            Padding = new Thickness(0),
        };

        if (qty > 0)
        {
            chip.Visibility = Visibility.Visible;
        }

        var host = new Grid();
        host.Children.Add(chip);
        host.Children.Add(box);
        cell.Child = host;

        cells[(row, col)] = box;
        chips[box] = chip;

        // The first click on an unfocused box focuses it and selects all of its text instead of
        // placing a caret. Marking the click handled stops the default mouse handling from undoing
        // the selection. Later clicks behave normally.
        box.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (box.IsKeyboardFocusWithin)
            {
                return;
            }
            box.Focus();
            box.SelectAll();
            e.Handled = true;
        };

        // The focused cell gets a blue border and a plain background, and the chip turns to its
        // focus colour when visible. The month label and task header light up.
        box.GotFocus += (_, _) =>
        {
            cell.BorderBrush = BlueBrush;
            cell.BorderThickness = FocusLine;
            cell.Background = SurfaceBrush;
            if (chip.Visibility == Visibility.Visible)
            {
                chip.Background = ChipFocusBrush;
                box.Foreground = WhiteBrush;
            }
            box.SelectAll();
            HighlightRow(month, true);
            HighlightCol(col, true);
        };

        // LostFocus restores the resting look but keeps the row and column highlight if the mouse
        // is still over the cell. It then commits with rewrite, so the box shows the normalized
        // stored value; the Escape path skips this.
        box.LostFocus += (_, _) =>
        {
            cell.BorderBrush = LineBrush;
            cell.BorderThickness = CellLine;
            cell.Background = cell.IsMouseOver ? HoverBrush : rest;
            chip.ClearValue(Border.BackgroundProperty);
            box.Foreground = BlueDarkBrush;
            HighlightRow(month, cell.IsMouseOver);
            HighlightCol(col, cell.IsMouseOver);
            if (!reverting)
            {
                PushQuantity(box, true);
            }
        };

        cell.MouseEnter += (_, _) =>
        {
            cell.Background = HoverBrush;
            HighlightRow(month, true);
            HighlightCol(col, true);
        };

        cell.MouseLeave += (_, _) =>
        {
            bool focused = box.IsKeyboardFocusWithin;
            cell.Background = focused ? SurfaceBrush : rest;
            HighlightRow(month, focused);
            HighlightCol(col, focused);
        };

        // Only text starting with a digit is accepted. When the whole text is selected, the box is
        // cleared first; that raises TextChanged, which pushes 0 before the typed digit arrives.
        box.PreviewTextInput += (_, e) =>
        {
            if (e.Text.Length == 0 || !char.IsDigit(e.Text[0]))
            {
                e.Handled = true;
                return;
            }
            if (box.SelectionLength == box.Text.Length)
            {
                box.Clear();
            }
        };

        // A paste goes through only when the clipboard text parses as a non-negative integer in
        // the invariant culture. For example, "12" is accepted, while "-3" and "1.5" are
        // cancelled.
        DataObject.AddPastingHandler(box, (_, e) =>
        {
            if (e.DataObject.GetData(DataFormats.Text) is string pasted
                && int.TryParse(pasted, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                && value >= 0)
            {
                return;
            }
            e.CancelCommand();
        });

        // Each text change is pushed at once without rewriting the box, unless the window itself
        // is rebuilding, syncing or reverting.
        box.TextChanged += (_, _) =>
        {
            if (rebuilding || syncingText || reverting)
            {
                return;
            }
            PushQuantity(box, false);
        };

        box.PreviewKeyDown += OnQuantityKeyDown;
    }

    /// <summary>
    /// The last grid row holds a sum label per task column, an empty cell under the add button, and
    /// the grand total.
    /// </summary>
    private void PutSigmaRow(Grid grid, MoProjectionTaskVm[] tasks, int months, int addCol, int totalCol)
    {
        int row = months + 1;
        Cell(grid, row, 0, HeaderBrush, SigmaLine).Child = MakeLabel("Σ", 12, FontWeights.SemiBold, MutedBrush, true);

        for (int i = 0; i < tasks.Length; i++)
        {
            var cell = Cell(grid, row, i + 1, SigmaBgBrush, SigmaLine);
            var label = MakeLabel("0", 11, FontWeights.SemiBold, MutedBrush, true);
            cell.Child = label;
            colTotals[i] = label;
        }

        Cell(grid, row, addCol, SigmaBgBrush, SigmaLine);
        var totalCell = Cell(grid, row, totalCol, TotalBrush, SigmaLine);
        grandTotal = MakeLabel("0", 12, FontWeights.Bold, BlueDarkBrush, true);
        totalCell.Child = grandTotal;
    }

    /// <summary>
    /// One small bar per month in SparkPanel. RefreshTotals sets the heights and colours, and
    /// clicking a bar jumps to that month.
    /// </summary>
    private void BuildSpark(int months)
    {
        SparkPanel.Children.Clear();
        sparkBars = new Rectangle[months];

        for (int i = 0; i < months; i++)
        {
            var bar = new Rectangle
            {
                Width = 7,
                Height = 4,
                RadiusX = 2,
                RadiusY = 2,
                Fill = SparkBrush,
                Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
                Cursor = Cursors.Hand,
            };
            // Copying i gives each handler its own month. A lambda capturing the for variable
            // itself would see its final value.
            int month = i;
            bar.MouseLeftButtonUp += (_, _) => GotoMonth(month);
            SparkPanel.Children.Add(bar);
            sparkBars[i] = bar;
        }
    }

    /// <summary>
    /// Ignores month indexes outside the current grid. It focuses the first task cell of the row,
    /// which does nothing when there are no tasks, and tints the month label. Restarting the timer
    /// gives each jump its full 700 ms.
    /// </summary>
    private void GotoMonth(int month)
    {
        if (month < 0 || month >= mesCells.Length || mesCells[month] is null)
        {
            return;
        }

        FocusCell(month + 1, 1);
        flashMonth = month;
        mesCells[month].Background = FlashBrush;
        flashTimer.Stop();
        flashTimer.Start();
    }

    /// <summary>
    /// Arrow keys move one cell and Enter acts like Down. Tab and Shift+Tab move along the row,
    /// wrapping to the next or previous row.
    /// </summary>
    private void OnQuantityKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Up:
                Move(box, -1, 0);
                e.Handled = true;
                break;
            case Key.Enter:
            case Key.Down:
                Move(box, 1, 0);
                e.Handled = true;
                break;
            case Key.Left:
                Move(box, 0, -1);
                e.Handled = true;
                break;
            case Key.Right:
                Move(box, 0, 1);
                e.Handled = true;
                break;
            case Key.Tab:
                Move(box, 0, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1, true);
                e.Handled = true;
                break;
            // Backspace and Delete clear the whole cell rather than one character, and push 0.
            // syncingText keeps TextChanged from pushing the same change a second time.
            case Key.Back:
            case Key.Delete:
                if (!box.IsReadOnly)
                {
                    syncingText = true;
                    box.Clear();
                    syncingText = false;
                    PushQuantity(box, false);
                }
                e.Handled = true;
                break;
            // Escape shows the stored value again and drops focus, with reverting set so LostFocus
            // does not commit.
            case Key.Escape:
                reverting = true;
                ShowStored(box);
                Keyboard.ClearFocus();
                reverting = false;
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// The box's cell is found through its parents: a quantity or name box sits in a Grid host
    /// inside the Border, and the Border carries the grid coordinates.
    /// </summary>
    private void Move(TextBox current, int dRow, int dCol, bool wrap = false)
    {
        var cell = current.Parent switch
        {
            Grid host => host.Parent as Border,
            Border border => border,
            _ => null,
        };
        if (cell is null)
        {
            return;
        }

        int row = Grid.GetRow(cell);
        int col = Grid.GetColumn(cell);
        int taskCount = vm.ProjectionTasks.Length;
        int newRow = row + dRow;
        int newCol = col + dCol;

        // With wrap, stepping past the last task column goes to column 1 of the next row, and
        // stepping before column 1 goes to the last column of the previous row. For example, with
        // 3 tasks, Tab at (2,3) goes to (3,1), and Shift+Tab at (2,1) goes to (1,3).
        if (wrap && dCol != 0 && taskCount > 0)
        {
            if (newCol > taskCount)
            {
                newCol = 1;
                newRow++;
            }
            else if (newCol < 1)
            {
                newCol = taskCount;
                newRow--;
            }
        }

        // Without wrap, horizontal moves stop at the edges. Vertical moves off the grid find no
        // entry in FocusCell and are ignored.
        if (newCol < 1 || newCol > taskCount)
        {
            return;
        }

        FocusCell(newRow, newCol);
    }

    /// <summary>
    /// Does nothing when no box is registered at those coordinates, such as the sum row or a row
    /// past the end. BringIntoView scrolls the sheet so the focused cell is visible.
    /// </summary>
    private void FocusCell(int row, int col)
    {
        if (!cells.TryGetValue((row, col), out var box))
        {
            return;
        }
        box.Focus();
        box.SelectAll();
        box.BringIntoView();
    }

    /// <summary>
    /// Parses the text as an integer in the invariant culture, then in es-CL. Unparsable or
    /// overflowing text becomes 0, and negatives are clamped to 0. For example, "abc" and
    /// "99999999999" both store 0.
    /// </summary>
    private void PushQuantity(TextBox box, bool rewrite)
    {
        if (box.Tag is not (string taskId, int month))
        {
            return;
        }

        string text = (box.Text ?? "").Trim();
        int value = 0;
        if (text.Length > 0
            && !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
            && !int.TryParse(text, NumberStyles.Integer, Es, out value))
        {
            value = 0;
        }
        value = Math.Max(0, value);

        // The debounced flush is scheduled only when the view model reports true for the change.
        if (vm.SetProjectionQuantity(taskId, month, value))
        {
            ScheduleFlush();
        }

        // During a rebuild only the value is stored; the controls being replaced are not updated.
        if (rebuilding)
        {
            return;
        }

        // On focus loss the box is rewritten from the stored value, so "007" shows as "7" and "0"
        // shows as empty.
        if (rewrite)
        {
            ShowStored(box);
        }
        UpdateChip(box);
        RefreshTotals();
    }

    /// <summary>
    /// The chip is shown only when the text parses to a value above zero.
    /// </summary>
    private void UpdateChip(TextBox box)
    {
        if (!chips.TryGetValue(box, out var chip))
        {
            return;
        }

        bool hasValue = int.TryParse((box.Text ?? "").Trim(), NumberStyles.Integer, Es, out int value) && value > 0;
        chip.Visibility = hasValue ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Switches the pill to busy and restarts the debounce.
    /// </summary>
    private void ScheduleFlush()
    {
        SetSaved(true);
        flushTimer.Stop();
        flushTimer.Start();
    }

    /// <summary>
    /// Resource references are used instead of brush values, so the pill follows later changes to
    /// those resources.
    /// </summary>
    private void SetSaved(bool busy)
    {
        SavedPill.SetResourceReference(Border.BackgroundProperty, busy ? "Proj.BusyBg" : "Proj.OkBg");
        SavedPill.SetResourceReference(Border.BorderBrushProperty, busy ? "Proj.BusyEdge" : "Proj.OkEdge");
        SavedText.SetResourceReference(TextBlock.ForegroundProperty, busy ? "Proj.BusyInk" : "Proj.OkInk");
        SavedDot.SetResourceReference(Shape.FillProperty, busy ? "Proj.BusyDot" : "Proj.OkDot");
        SavedText.Text = busy ? "guardando…" : "guardado";
    }

    /// <summary>
    /// Writes the stored quantity back into the box. A missing task or an out-of-range month shows
    /// empty. Equal text is left alone so no TextChanged is raised, and syncingText stops the write
    /// from being pushed back.
    /// </summary>
    private void ShowStored(TextBox box)
    {
        if (box.Tag is not (string id, int month))
        {
            return;
        }

        var task = Array.Find(vm.ProjectionTasks, t => t.Id == id);
        int value = task != null && month < task.Cantidades.Length ? task.Cantidades[month] : 0;
        string text = value == 0 ? "" : value.ToString(CultureInfo.InvariantCulture);
        if (box.Text == text)
        {
            return;
        }

        syncingText = true;
        box.Text = text;
        syncingText = false;
    }

    /// <summary>
    /// The month count is capped at the built arrays, so a view model reporting more months than
    /// the grid has cannot index past them.
    /// </summary>
    private void RefreshTotals()
    {
        int months = Math.Min(vm.TotalMonths, monthTotals.Length);
        var tasks = vm.ProjectionTasks;
        var totals = new int[months];
        int sum = 0;
        int max = 0;

        for (int m = 0; m < months; m++)
        {
            int total = vm.ProjectionMonthTotal(m);
            totals[m] = total;
            sum += total;
            if (total > max)
            {
                max = total;
            }
        }

        for (int m = 0; m < months; m++)
        {
            if (monthTotals[m] is { } label)
            {
                label.Text = totals[m].ToString(CultureInfo.InvariantCulture);
            }

            // Bars scale to the largest month at 62 units, with a floor of 22 for any non-zero
            // month. For example, with a max of 40, a month of 40 gets 62, a month of 10 computes
            // 15.5 and is raised to 22, and a month of 0 gets 0.
            if (monthBars[m] is { } bar)
            {
                bar.Width = totals[m] <= 0
                    ? 0
                    : Math.Max(BarMinWidth, max <= 0 ? 0 : (double)totals[m] / max * BarMaxWidth);
            }
        }

        // Column sums are computed here over the first `months` entries of each task.
        for (int i = 0; i < colTotals.Length && i < tasks.Length; i++)
        {
            colTotals[i].Text = ColumnSum(tasks[i], months).ToString("N0", Es);
        }

        if (grandTotal != null)
        {
            grandTotal.Text = sum.ToString("N0", Es);
        }

        // The label shows the average rounded away from zero. The tooltip gives the exact value to
        // two decimals next to the view model's rounded value.
        double average = vm.ProjectionMonthlyAverage();
        int rounded = vm.ProjectionMonthlyAverageRounded();
        AverageText.Text = FormatAverage(average);
        AverageText.ToolTip = $"Promedio exacto: {average:N2} trabajadores/mes · Redondeado: {rounded} trabajadores/mes";
        if (ApplyAverageText != null)
        {
            ApplyAverageText.Text = $"Aplicar promedio ({rounded} pers.)";
        }

        TotalSumText.Text = sum.ToString("N0", Es);
        MaxValueText.Text = max.ToString(CultureInfo.InvariantCulture);

        // Every month equal to the maximum is listed. For example, totals [3,5,5] give "m2, m3",
        // and an all-zero grid gives "—".
        var peaks = new List<string>();
        for (int m = 0; m < months; m++)
        {
            if (max > 0 && totals[m] == max)
            {
                peaks.Add("m" + (m + 1).ToString(CultureInfo.InvariantCulture));
            }
        }
        MaxMonthsText.Text = peaks.Count > 0 ? string.Join(", ", peaks) : "—";
        ScopeText.Text = tasks.Length + " × " + vm.TotalMonths;

        for (int m = 0; m < sparkBars.Length && m < months; m++)
        {
            if (sparkBars[m] is not { } spark)
            {
                continue;
            }

            bool isPeak = max > 0 && totals[m] == max;
            // Spark heights scale to 32 units at the maximum, with a floor of 3. For example, with
            // a max of 40, a month of 5 gives 4, and a month of 1 rounds to 1 and is raised to 3.
            spark.Height = max <= 0 ? 3 : Math.Max(3, Math.Round((double)totals[m] / max * 32));
            spark.Fill = isPeak ? SparkPeakBrush : SparkBrush;
            spark.ToolTip = "Mes " + (m + 1).ToString(CultureInfo.InvariantCulture) + " · " + totals[m] + (isPeak ? " (pico)" : "");
        }
    }

    /// <summary>
    /// Stops at whichever is shorter, the month count or the task's quantity array.
    /// </summary>
    private static int ColumnSum(MoProjectionTaskVm task, int months)
    {
        int sum = 0;
        for (int m = 0; m < months && m < task.Cantidades.Length; m++)
        {
            sum += task.Cantidades[m];
        }
        return sum;
    }

    /// <summary>
    /// Ignores indexes outside the built rows. Switching off restores the zebra background saved in
    /// mesRest.
    /// </summary>
    private void HighlightRow(int month, bool on)
    {
        if (month < 0 || month >= mesCells.Length)
        {
            return;
        }

        var cell = mesCells[month];
        var rest = mesRest[month];
        if (cell is null || rest is null)
        {
            return;
        }
        cell.Background = on ? RowHiBrush : rest;
    }

    /// <summary>
    /// col is a grid column. Column 0, the add column (index n+1, equal to the array length) and
    /// the total column have no header entry, so they are ignored.
    /// </summary>
    private void HighlightCol(int col, bool on)
    {
        if (col < 1 || headerCells == null || col >= headerCells.Length || headerCells[col] is null)
        {
            return;
        }

        var cell = headerCells[col];
        cell.Background = on ? SurfaceBrush : HeaderBrush;
        cell.BorderBrush = on ? BlueBrush : LineBrush;
        cell.BorderThickness = on ? new Thickness(0, 0, 0, 2) : CellLine;
    }

    /// <summary>
    /// Centered text label, using the mono font when requested and the UI font otherwise.
    /// </summary>
    private TextBlock MakeLabel(string text, double size, FontWeight weight, Brush foreground, bool mono = false) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight,
        FontFamily = mono ? MonoFont : UiFont,
        Foreground = foreground,
        TextAlignment = TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    /// <summary>
    /// Creates a bordered cell at the given row and column and adds it to the grid. The caller sets
    /// its child.
    /// </summary>
    private Border Cell(Grid grid, int row, int col, Brush bg, Thickness thickness)
    {
        var cell = new Border
        {
            Background = bg,
            BorderBrush = LineBrush,
            BorderThickness = thickness,
            SnapsToDevicePixels = true,
        };
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, col);
        grid.Children.Add(cell);
        return cell;
    }

    /// <summary>
    /// Rounds half away from zero before formatting, so 2.5 shows as 3 and 2.49 as 2, with es-CL
    /// digit grouping.
    /// </summary>
    private static string FormatAverage(double value) =>
        ((int)Math.Round(value, MidpointRounding.AwayFromZero)).ToString("N0", Es);

    /// <summary>
    /// Each property looks the resource up again on every access, so the values follow the
    /// resources in scope at that moment. ZebraBrush and SigmaBgBrush read the same key.
    /// </summary>
    private Brush InkBrush => (Brush)FindResource("Brush.Ink");
    private Brush Ink4Brush => (Brush)FindResource("Brush.Ink4");
    private Brush MutedBrush => (Brush)FindResource("Brush.Muted");
    private Brush BlueBrush => (Brush)FindResource("Brush.Blue");
    private Brush BlueDarkBrush => (Brush)FindResource("Brush.BlueDark");
    private Brush GreenBrush => (Brush)FindResource("Brush.Green");
    private Brush WhiteBrush => (Brush)FindResource("Brush.White");
    private Brush LineBrush => (Brush)FindResource("Brush.Line");
    private Brush SurfaceBrush => (Brush)FindResource("Brush.Surface");
    private Brush ZebraBrush => (Brush)FindResource("Brush.Surface2");
    private Brush SigmaBgBrush => (Brush)FindResource("Brush.Surface2");
    private Brush HoverBrush => (Brush)FindResource("Brush.BlueHover");
    private Brush RowHiBrush => (Brush)FindResource("Brush.BlueFaint");
    private Brush HeaderBrush => (Brush)FindResource("Brush.CellFormulaBg");
    private Brush TotalBrush => (Brush)FindResource("Brush.BlueFaint");
    private Brush PeakBrush => (Brush)FindResource("Brush.GreenSoft");
    private Brush FlashBrush => (Brush)FindResource("Brush.BlueSoft");
    private Brush OkLineBrush => (Brush)FindResource("Proj.OkLine");
    private Brush ChipFocusBrush => (Brush)FindResource("Proj.ChipFocus");
    private Brush BarBrush => (Brush)FindResource("Proj.TotalBar");
    private Brush SparkBrush => (Brush)FindResource("Proj.SparkBar");
    private Brush SparkPeakBrush => (Brush)FindResource("Proj.SparkPeak");
    private FontFamily MonoFont => (FontFamily)FindResource("Font.Mono");
    private FontFamily UiFont => (FontFamily)FindResource("Font.Ui");
}
