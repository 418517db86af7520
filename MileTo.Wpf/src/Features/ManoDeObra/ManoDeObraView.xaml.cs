/*
 * Builds two tables in code from a ManoDeObraViewModel: a staffing grid with one column per month,
 * whose month cells form an editable heat map, and a cost grid with the same month layout. Both
 * grids are cleared and rebuilt on load and whenever the view model reports one of a fixed set of
 * properties. Cell edits are staged on the view model as they are typed, and FlushStaffingEdits
 * runs either 240 ms after the last change or when the view unloads. Keyboard navigation and focus
 * restoration share state that every rebuild resets: the heatCells map, heatRowOrder, heatMonths
 * and the heatSyncing guard.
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
using System.Windows.Threading;
using MileTo.Wpf.Controls.Tour;

namespace MileTo.Wpf.Features.ManoDeObra;

public partial class ManoDeObraView : UserControl
{
    // ── Table geometry (points) ──
    private const int ColCargo      = 168;
    /// <summary>
    /// Every column width is fixed. The staffing grid uses six leading columns, then one ColMonth
    /// column per month, then ColFinal, for 7 + n columns in total.
    /// </summary>
    private const int ColDotPico    = 45;
    private const int ColBase       = 88;
    private const int ColFraccion   = 52;
    private const int ColLeyes      = 78;
    private const int ColTotalMes   = 96;
    private const int ColMonth      = 40;
    private const int ColFinal      = 92;
    /// <summary>
    /// Row height shared by header cells, data cells, the editable boxes' borders and group header
    /// bands, so that every row lines up.
    /// </summary>
    private const int RowH          = 30;
    private const int CellSz        = 10;

    /// <summary>
    /// Holds the single open projection window. The handler that opens it reuses this instance, and
    /// the window's Closed event sets the field back to null.
    /// </summary>
    private ProyeccionMoWindow? projectionWindow;

    public ManoDeObraView()
    {
        InitializeComponent();
        // Debounce timer for heat map edits. Each staged edit restarts it, so the flush runs only
        // after 240 ms with no further change.
        heatFlushTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(240) };
        heatFlushTimer.Tick += (_, _) =>
        {
            // The timer is stopped before flushing so that it fires once per burst of edits rather
            // than every 240 ms.
            heatFlushTimer.Stop();
            if (DataContext is ManoDeObraViewModel vm0) vm0.FlushStaffingEdits();
        };
        // Flushing on Unloaded sends out edits still waiting on the timer, so they are not lost
        // when the view goes away.
        Unloaded += (_, _) =>
        {
            heatFlushTimer.Stop();
            if (DataContext is ManoDeObraViewModel vm0) vm0.FlushStaffingEdits();
        };
        Loaded += OnLoaded;
        // The view only handles PropertyChanged while a view model is attached as DataContext.
        // That subscription is managed in OnDataContextChanged.
        DataContextChanged += OnDataContextChanged;

        // Tablas con rueda: el ratón desplaza la página en vez de devorar la rueda.
        CargoWheelZone.AddHandler(MouseWheelEvent, new MouseWheelEventHandler(ForwardPageWheel));
        // Handlers are added with AddHandler so that the wheel reaches the forwarding handler even
        // if an inner control inside these zones raises it.
        CostWheelZone.AddHandler(MouseWheelEvent, new MouseWheelEventHandler(ForwardPageWheel));
        ChartWheelZone.AddHandler(MouseWheelEvent, new MouseWheelEventHandler(ForwardPageWheel));
    }

    /// <summary>
    /// Stops a wheel event inside a table zone at that zone and sends a fresh copy of it to the
    /// page's scroll viewer, so the page scrolls instead of the table.
    /// </summary>
    private void ForwardPageWheel(object sender, MouseWheelEventArgs e)
    {
        if (PageScroll is null)
            return;
        // Marking the original event handled keeps inner scrollers from consuming it. A new
        // MouseWheelEventArgs is needed because a routed event's args cannot be raised a second
        // time on another element.
        e.Handled = true;
        var ev = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = MouseWheelEvent };
        PageScroll.RaiseEvent(ev);
    }

    /// <summary>
    /// Load runs before BuildTables so that the tables are built from loaded data. Without a
    /// matching view model nothing is drawn.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ManoDeObraViewModel vm)
        {
            vm.Load();
            BuildTables(vm);
        }
    }

    /// <summary>
    /// Moves the PropertyChanged subscription from the old view model to the new one, so a replaced
    /// view model no longer triggers rebuilds.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ManoDeObraViewModel oldVm)
            oldVm.PropertyChanged -= OnVmPropertyChanged;
        if (e.NewValue is ManoDeObraViewModel vm)
        {
            // Removing the handler before adding it keeps one subscription, even if the same view
            // model is assigned again.
            vm.PropertyChanged -= OnVmPropertyChanged;
            vm.PropertyChanged += OnVmPropertyChanged;
        }
    }

    /// <summary>
    /// Rebuilds both tables for any property that changes their shape or contents. Other property
    /// names are ignored.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not ManoDeObraViewModel vm) return;
        if (e.PropertyName is nameof(ManoDeObraViewModel.TotalMeses)
            or nameof(ManoDeObraViewModel.CargosDef)
            or nameof(ManoDeObraViewModel.ViewInUf)
            or nameof(ManoDeObraViewModel.CostRows)
            or nameof(ManoDeObraViewModel.LeyesSocialesPct)
            or nameof(ManoDeObraViewModel.CurvePreset)
            or nameof(ManoDeObraViewModel.PeakHeadcount)
            or nameof(ManoDeObraViewModel.DotacionRows))
        {
            // A rebuild throws away every TextBox. The focused heat cell's key is saved first and
            // focused again in the new grid, so typing can continue across a rebuild.
            RememberHeatFocus();
            BuildTables(vm);
            RestoreHeatFocus();
        }
    }

    /// <summary>
    /// Opens the projection window, or if one is already open, rebuilds it and brings it to the
    /// front instead of opening a second one.
    /// </summary>
    private void OnOpenProjection(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ManoDeObraViewModel vm) return;

        if (projectionWindow is not null)
        {
            projectionWindow.Rebuild();
            projectionWindow.Activate();
            return;
        }

        projectionWindow = new ProyeccionMoWindow(vm)
        {
            Owner = Window.GetWindow(this)
        };
        // Clearing the field on close lets the next click open a new window.
        projectionWindow.Closed += (_, _) => projectionWindow = null;
        projectionWindow.Show();
    }

    private void OnStartTourClicked(object sender, RoutedEventArgs e)
    {
        TourEngine.StartTour(this, TourCatalog.ManoDeObraTour);
    }

    /// <summary>
    /// A salary box commits its editor view model when it loses focus. Boxes whose DataContext is
    /// not a MoCargoEditorVm are ignored.
    /// </summary>
    private void OnSalaryLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb && tb.DataContext is MoCargoEditorVm vm)
            vm.CommitEdit();
    }

    /// <summary>
    /// Enter in a parameter box pushes the binding to its source at once, then clears keyboard
    /// focus. Other keys pass through untouched.
    /// </summary>
    private void OnParamKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox tb) return;
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        Keyboard.ClearFocus();
        e.Handled = true;
    }

    // ──────────────────────────────────────────
    // Table builder
    // ──────────────────────────────────────────
    private void BuildTables(ManoDeObraViewModel vm)
    {
        // Children, rows and columns are all cleared. Without this, each rebuild would add its
        // column and row definitions on top of the previous ones.
        CargoTableGrid.Children.Clear();
        CargoTableGrid.RowDefinitions.Clear();
        CargoTableGrid.ColumnDefinitions.Clear();
        CostTableGrid.Children.Clear();
        CostTableGrid.RowDefinitions.Clear();
        CostTableGrid.ColumnDefinitions.Clear();

        // The staffing table is built first because it fills heatCells, heatRowOrder and
        // heatMonths, which navigation and focus restoration rely on.
        BuildCargoTable(vm);
        BuildCostTable(vm);
    }

    /// <summary>
    /// Fills the staffing grid: a header row, then one row per DotacionRows entry, in order.
    /// </summary>
    private void BuildCargoTable(ManoDeObraViewModel vm)
    {
        // The maps point at TextBoxes from the previous build, so they are emptied before new
        // cells register themselves.
        heatCells.Clear();
        heatRowOrder.Clear();
        var dot = vm.DotacionRows;
        // n sets the month columns, and heatMonths stores the same value for MoveHeat's
        // wrap-around. Each row's Dotaciones is indexed from 0 to n - 1.
        int n = vm.TotalMonths;
        heatMonths = n;
        var grid = CargoTableGrid;
        // Peak months are stored by their 1-based Numero. Column i is therefore checked as i + 1.
        var peakSet = vm.Meses.Where(m => m.EsPeak).Select(m => m.Numero).ToHashSet();

        AddCol(grid, ColCargo);
        AddCol(grid, ColDotPico);
        AddCol(grid, ColBase);
        AddCol(grid, ColFraccion);
        AddCol(grid, ColLeyes);
        AddCol(grid, ColTotalMes);
        for (int i = 0; i < n; i++) AddCol(grid, ColMonth);
        AddCol(grid, ColFinal);

        int r = 0;
        // Row 0 is the header. Data rows follow from 1 in the same order as DotacionRows.
        AddHeaderRow(grid, r++, n, peakSet);
        foreach (var row in dot)
            AddCargoDataRow(grid, r++, row, n, vm, peakSet);
    }

    /// <summary>
    /// Adds one header row whose labels match the column order built in BuildCargoTable. Peak
    /// months get a green label on a light green background.
    /// </summary>
    private void AddHeaderRow(Grid grid, int r, int n, HashSet<int> peakSet)
    {
        AddRowDef(grid, RowH);
        var muted = Muted;
        var surf2 = Surface2;

        AddCell(grid, r, 0, "Cargo", bold: true, color: muted, bg: surf2);
        AddCell(grid, r, 1, "Dot.", bold: true, align: TextAlignment.Right, color: muted, bg: surf2);
        AddCell(grid, r, 2, "Sueldo base", bold: true, align: TextAlignment.Right, color: Blue, bg: BlueFaint);
        AddCell(grid, r, 3, "Fracc.", bold: true, align: TextAlignment.Center, color: Amber, bg: surf2);
        AddCell(grid, r, 4, "Leyes", bold: true, align: TextAlignment.Right, color: Purple, bg: PurpleSoft);
        AddCell(grid, r, 5, "Total mens.", bold: true, align: TextAlignment.Right, color: Blue, bg: BlueFaint);
        for (int i = 0; i < n; i++)
        {
            bool isPk = peakSet.Contains(i + 1);
            AddCell(grid, r, 6 + i, $"M{i + 1}", bold: true, align: TextAlignment.Center,
                color: isPk ? Green : muted, bg: isPk ? Color.FromRgb(240, 250, 244) : surf2);
        }
        // The last column index is 6 + n, matching the final AddCol. For n = 12, month labels fill
        // columns 6 to 17 and Total sits in column 18.
        AddCell(grid, r, 6 + n, "Total", bold: true, align: TextAlignment.Right, color: muted, bg: surf2);
    }

    /// <summary>
    /// Draws one staffing row. Group headers become a single band across the full width. Other rows
    /// get the role badge and name, the dotación and fraction cells, the salary columns, one cell
    /// per month and a total.
    /// </summary>
    private void AddCargoDataRow(Grid grid, int r, MoTableRow row, int n, ManoDeObraViewModel vm, HashSet<int> peakSet)
    {
        AddRowDef(grid, RowH);

        if (row.IsGroupHeader)
        {
            // The group style depends only on GroupBadgeType: "dir" gets green tones and any other
            // value gets amber. Only "ind" adds the fixed staffing note.
            var bg = row.GroupBadgeType == "dir"
                ? Color.FromRgb(244, 251, 247)
                : Color.FromRgb(253, 248, 238);
            var lbl = new TextBlock
            {
                Text = row.GroupLabel.ToUpperInvariant(),
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Ink),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            var badgeColor = row.GroupBadgeType == "dir" ? Green : Amber;
            var badge = new TextBlock
            {
                Text = row.GroupBadge,
                FontSize = 8,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                Background = new SolidColorBrush(badgeColor),
                Padding = new Thickness(6, 2, 6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(lbl);
            sp.Children.Add(badge);
            if (row.GroupBadgeType == "ind")
            {
                sp.Children.Add(new TextBlock
                {
                    Text = $"  Misma dotación todos los meses ({n}/{n})",
                    FontSize = 9,
                    Foreground = new SolidColorBrush(Muted),
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }
            var groupBadgeBorder = new Border
            {
                Child = sp,
                Background = new SolidColorBrush(bg),
                Height = RowH,
                BorderBrush = new SolidColorBrush(Line),
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            Grid.SetRow(groupBadgeBorder, r);
            Grid.SetColumn(groupBadgeBorder, 0);
            // The band spans all 7 + n columns. The method then returns, so group headers never
            // register heat cells or join heatRowOrder.
            Grid.SetColumnSpan(groupBadgeBorder, 7 + n);
            grid.Children.Add(groupBadgeBorder);
            return;
        }

        bool isDir = row.EsDirecta;
        // Subtotal and grand total rows count as special. They show read-only figures everywhere,
        // including the month columns.
        bool isSpecial = row.IsSubtotal || row.IsGrandTotal;

        var cargoBadge = new Border
        {
            Background = new SolidColorBrush(isSpecial ? Muted : (isDir ? Green : Amber)),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 1, 4, 1),
            Child = new TextBlock
            {
                Text = string.IsNullOrEmpty(row.Tag) ? (isSpecial ? "Σ" : "") : row.Tag,
                FontSize = 8, FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            },
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Visibility = string.IsNullOrEmpty(row.Tag) && !isSpecial ? Visibility.Collapsed : Visibility.Visible,
        };

        var cargoSp = new StackPanel { Orientation = Orientation.Horizontal };
        if (!string.IsNullOrEmpty(row.Tag) || isSpecial)
            cargoSp.Children.Add(cargoBadge);
        cargoSp.Children.Add(new TextBlock
        {
            Text = string.IsNullOrEmpty(row.Nombre) ? (isSpecial ? (isDir ? "Subtotal" : "Subtotal") : "") : row.Nombre,
            FontSize = 10,
            FontWeight = isSpecial ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = new SolidColorBrush(isDir && !isSpecial ? Green : Ink),
            VerticalAlignment = VerticalAlignment.Center
        });

        var cargoBorder = new Border
        {
            Child = cargoSp,
            Height = RowH,
            VerticalAlignment = VerticalAlignment.Center,
            BorderBrush = new SolidColorBrush(Line2),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Background = isSpecial
                ? (row.IsGrandTotal ? new SolidColorBrush(Navy2) : new SolidColorBrush(Surface2))
                : null,
            Padding = new Thickness(6, 0, 0, 0)
        };

        if (row.IsGrandTotal)
        {
            // The name TextBlock is the panel's last child because it is always added after the
            // optional badge, so index ^1 finds it whether or not the badge exists.
            var nameBlock = (TextBlock)cargoSp.Children[^1];
            nameBlock.Foreground = System.Windows.Media.Brushes.White;
        }

        Grid.SetRow(cargoBorder, r); Grid.SetColumn(cargoBorder, 0);
        grid.Children.Add(cargoBorder);

        // rowFg stays null, so the cells that receive it fall back to AddCell's default Ink color.
        Color? rowFg = null;

        // Only normal indirect rows get editable dotación and fraction boxes. Direct and special
        // rows show their stored text read-only.
        if (!isDir && !isSpecial)
            AddDotPicoCell(grid, r, row, vm);
        else
            AddCell(grid, r, 1, row.DotPico.ToString(), align: TextAlignment.Right, bold: isDir || isSpecial, mono: true,
                color: row.IsGrandTotal ? System.Windows.Media.Colors.White : isDir ? rowFg : Muted,
                bg: row.IsGrandTotal ? Navy2 : isSpecial ? Surface2 : null);

        AddCell(grid, r, 2, row.SueldoBaseStr, bold: isDir || isSpecial, align: TextAlignment.Right, mono: true,
            color: row.IsGrandTotal ? System.Windows.Media.Colors.White : rowFg,
            bg: row.IsGrandTotal ? Navy2 : BlueFaint);

        if (!isDir && !isSpecial)
            AddFraccionCell(grid, r, row, vm);
        else
            AddCell(grid, r, 3, row.FraccionStr, bold: false, align: TextAlignment.Center, mono: true,
                color: row.IsGrandTotal ? System.Windows.Media.Colors.White : (isDir ? rowFg : Amber),
                bg: row.IsGrandTotal ? Navy2 : isSpecial ? Surface2 : null);

        AddCell(grid, r, 4, row.LeyesStr, bold: isDir || isSpecial, align: TextAlignment.Right, mono: true,
            color: row.IsGrandTotal ? Color.FromRgb(147, 197, 253) : Purple,
            bg: row.IsGrandTotal ? Navy2 : null);

        AddCell(grid, r, 5, row.TotalMensualStr, bold: true, align: TextAlignment.Right, mono: true,
            color: row.IsGrandTotal ? System.Windows.Media.Colors.White : (isDir ? Blue : Ink),
            bg: row.IsGrandTotal ? Navy2 : BlueFaint);

        // maxVal is the row's own largest monthly value, with 1 as the lowest allowed value so
        // HeatColors never divides by zero. For [0, 2, 8, 4], maxVal is 8, so 2 gives a ratio of
        // 0.25.
        int maxVal = row.Dotaciones.Length > 0 ? Math.Max(1, row.Dotaciones.Max()) : 1;

        if (isSpecial)
        {
            // Special rows print Dotaciones as plain text, with a peak tint in peak months except
            // on the grand total.
            for (int i = 0; i < n; i++)
                AddCell(grid, r, 6 + i, row.Dotaciones[i].ToString(), bold: true, align: TextAlignment.Center, mono: true,
                    color: row.IsGrandTotal ? System.Windows.Media.Colors.White : rowFg,
                    bg: row.IsGrandTotal ? Navy2 : peakSet.Contains(i + 1) ? PeakBg : Surface2);
        }
        else
        {
            // Rows without a CargoId are keyed by Tag. This key identifies the row for overrides,
            // heatCells and heatRowOrder.
            string cargoId = !string.IsNullOrEmpty(row.CargoId) ? row.CargoId : row.Tag;
            for (int i = 0; i < n; i++)
                AddHeatCell(grid, r, 6 + i, row.Dotaciones[i], maxVal, cargoId, i, vm,
                            isPeakCol: peakSet.Contains(i + 1), isFixed: !row.EsDirecta);
        }

        // The total column is green for direct rows and amber for others, or white on navy for the
        // grand total.
        var tFg = row.IsGrandTotal ? System.Windows.Media.Colors.White
            : isDir ? Green2
            : Amber;
        AddCell(grid, r, 6 + n, row.TotalStr, bold: true, align: TextAlignment.Right, mono: true,
            color: tFg,
            bg: row.IsGrandTotal ? Navy2 : (isSpecial ? Surface2 : null));
    }

    // ── Dot/pico — inline TextBox editable (acepta decimales como 0,3 o 0.3)
    //    Zona fuera del heatmap con estilo distintivo ──
    private void AddDotPicoCell(Grid grid, int rowIdx, MoTableRow row, ManoDeObraViewModel vm)
    {
        // The dotación box registers under month -1, which gives it a heatCells key separate from
        // every month cell in the same row.
        string cargoId = !string.IsNullOrEmpty(row.CargoId) ? row.CargoId : row.Tag;
        var tag = new HeatCellTag
        {
            CargoId = cargoId,
            Month = -1,
            ValueOnFocus = row.DotPico,
        };
        // The box starts with DotacionStr when that text is present, else with DotPico formatted
        // as invariant text. Empty input and Escape restore this same text.
        var currentText = !string.IsNullOrEmpty(row.DotacionStr)
            ? row.DotacionStr
            : row.DotPico.ToString(CultureInfo.InvariantCulture);

        var box = new TextBox
        {
            Text = currentText,
            FontFamily = MonoFont,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Amber),
            CaretBrush = new SolidColorBrush(Amber),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
            IsReadOnly = !vm.CanEdit,
            Tag = tag,
            ToolTip = "Dotación o dedicación del rol indirecto (ej: 0,3 o 0.3 para 30%, 1 para 100%).",
        };

        var border = new Border
        {
            Child = box,
            Height = RowH,
            Background = new SolidColorBrush(Color.FromRgb(251, 241, 221)),
            BorderBrush = new SolidColorBrush(Line2),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Cursor = System.Windows.Input.Cursors.IBeam,
            Margin = new Thickness(1, 2, 1, 2),
            CornerRadius = new CornerRadius(4),
        };

        box.GotFocus += (_, _) =>
        {
            // When the text is an integer it is kept as the value to restore on revert. Decimal
            // text such as "0,3" does not parse as an integer, so DotPico is used instead.
            tag.ValueOnFocus = int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
                ? v : row.DotPico;
            border.BorderBrush = new SolidColorBrush(Blue2);
            border.BorderThickness = new Thickness(1.5);
            box.SelectAll();
        };

        box.LostFocus += (_, _) =>
        {
            border.BorderBrush = new SolidColorBrush(Line2);
            border.BorderThickness = new Thickness(0, 0, 0, 1);
            CommitDotPico();
        };

        // Turns the typed text into either a fraction (0 to 1) or a whole headcount, and sends it
        // to the matching view model setter. Empty or unparseable text restores the original text
        // instead.
        void CommitDotPico()
        {
            if (!vm.CanEdit) return;
            var raw = (box.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(raw)) { box.Text = currentText; return; }

            // "%" is removed and a comma becomes a dot, so "0,3", "0.3" and "30%" all parse under
            // the invariant culture.
            if (!decimal.TryParse(raw.Replace("%", "").Trim().Replace(',', '.'),
                                  NumberStyles.Number, CultureInfo.InvariantCulture, out decimal val))
            {
                box.Text = currentText;
                return;
            }

            // Reads values as percentages: above 1 and at most 100, and either written with "%"
            // or, without a separator, at least 5. So "30" becomes 0.30, "30%" becomes 0.30, "3"
            // stays 3, "1,5" stays 1.5 and "150" stays 150.
            if (val > 1m && val <= 100m && (raw.Contains('%') || val >= 5 && !raw.Contains('.') && !raw.Contains(',')))
                val /= 100m;

            // A result of 1 or less is a dedication fraction, clamped to the range 0 to 1. A
            // larger result is rounded to a whole headcount, and Math.Round rounds halves to even,
            // so 1.5 and 2.5 both become 2.
            if (val <= 1m)
            {
                vm.SetCargoFraccion(tag.CargoId, Math.Clamp(val, 0m, 1m));
            }
            else
            {
                vm.SetIndirectDotPico(tag.CargoId, (int)Math.Round(val));
            }
        }

        // A click on a box without focus focuses it and selects all, so the next keystroke
        // replaces the value. A click on a box that already has focus places the caret as usual.
        box.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (!vm.CanEdit || box.IsKeyboardFocusWithin) return;
            box.Focus();
            box.SelectAll();
            e.Handled = true;
        };

        box.PreviewKeyDown += (_, e) =>
        {
            // Enter and Escape are handled here before the shared heat handler sees them. Enter
            // commits and moves focus to the next element. Escape restores the original text
            // without committing.
            if (e.Key == Key.Enter)
            {
                CommitDotPico();
                box.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                box.Text = currentText;
                box.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
            }
            else
                OnHeatKeyDown(box, e);
        };

        box.PreviewTextInput += (_, e) =>
        {
            if (e.Text.Length == 0) { e.Handled = true; return; }
            char c = e.Text[0];
            // Only digits, comma, dot and "%" may be typed. Other characters are dropped before
            // they reach the text.
            if (!char.IsDigit(c) && c != ',' && c != '.' && c != '%')
            {
                e.Handled = true;
                return;
            }
            // When the whole text is selected it is cleared first, with heatSyncing raised so the
            // clear is not handled as a user edit, and the typed character becomes the new value.
            if (box.SelectionLength == box.Text.Length)
            {
                heatSyncing = true;
                box.Clear();
                heatSyncing = false;
            }
        };

        DataObject.AddPastingHandler(box, (_, e) =>
        {
            var txt = e.DataObject.GetData(DataFormats.Text) as string;
            // A paste is kept only if it parses as a non-negative decimal after a comma becomes a
            // dot. Text containing "%" fails to parse here and is rejected.
            if (txt is not null && decimal.TryParse(txt.Trim().Replace(',', '.'),
                                                    NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v) && v >= 0)
                return;
            e.CancelCommand();
        });

        heatCells[(cargoId, -1)] = box;

        Grid.SetRow(border, rowIdx);
        Grid.SetColumn(border, 1);
        grid.Children.Add(border);
    }

    private void AddFraccionCell(Grid grid, int rowIdx, MoTableRow row, ManoDeObraViewModel vm)
    {
        // The fraction box gets no HeatCellTag and is not added to heatCells, so arrow navigation
        // and focus restoration skip it.
        string cargoId = !string.IsNullOrEmpty(row.CargoId) ? row.CargoId : row.Tag;

        var box = new TextBox
        {
            Text = row.FraccionStr,
            FontFamily = MonoFont,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Amber),
            CaretBrush = new SolidColorBrush(Amber),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
            IsReadOnly = !vm.CanEdit,
            ToolTip = "Fracción de dedicación a la obra (ej: 0,3 o 0.3). Permite decimales con coma o punto.",
        };

        var border = new Border
        {
            Child = box,
            Height = RowH,
            Background = new SolidColorBrush(Color.FromRgb(254, 249, 238)),
            BorderBrush = new SolidColorBrush(Line2),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Cursor = System.Windows.Input.Cursors.IBeam,
            Margin = new Thickness(1, 2, 1, 2),
            CornerRadius = new CornerRadius(4),
        };

        box.GotFocus += (_, _) =>
        {
            border.BorderBrush = new SolidColorBrush(Blue2);
            border.BorderThickness = new Thickness(1.5);
            box.SelectAll();
        };

        box.LostFocus += (_, _) =>
        {
            border.BorderBrush = new SolidColorBrush(Line2);
            border.BorderThickness = new Thickness(0, 0, 0, 1);
            CommitFraccion();
        };

        void CommitFraccion()
        {
            if (!vm.CanEdit) return;
            // ParseFraccion reads the text and is given the row's current FraccionObra as the
            // fallback value.
            decimal val = MoCargoEditorVm.ParseFraccion(box.Text, row.FraccionObra);
            vm.SetCargoFraccion(cargoId, val);
        }

        box.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (!vm.CanEdit || box.IsKeyboardFocusWithin) return;
            box.Focus();
            box.SelectAll();
            e.Handled = true;
        };

        // Enter commits and moves on. Escape puts back the row's formatted fraction without
        // committing. Other keys behave as in a normal TextBox.
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                CommitFraccion();
                box.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                box.Text = row.FraccionStr;
                box.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
            }
        };

        box.PreviewTextInput += (_, e) =>
        {
            // An empty input is let through here, unlike the dotación box, which blocks it.
            if (e.Text.Length == 0) return;
            char c = e.Text[0];
            if (!char.IsDigit(c) && c != ',' && c != '.' && c != '%')
                e.Handled = true;
        };

        DataObject.AddPastingHandler(box, (_, e) =>
        {
            var txt = e.DataObject.GetData(DataFormats.Text) as string;
            // Blank pastes are rejected. Otherwise the text must parse as a decimal once a comma
            // becomes a dot, and unlike the dotación paste check, negative numbers are not
            // rejected here.
            if (string.IsNullOrWhiteSpace(txt)) { e.CancelCommand(); return; }
            if (decimal.TryParse(txt.Trim().Replace(',', '.'),
                NumberStyles.Number, CultureInfo.InvariantCulture, out decimal _))
                return;
            e.CancelCommand();
        });

        Grid.SetRow(border, rowIdx);
        Grid.SetColumn(border, 3);
        grid.Children.Add(border);
    }

    /// <summary>
    /// Fills the cost grid. A 180-wide label column and three monthly summary columns come first,
    /// then n month columns and a total, for 5 + n columns.
    /// </summary>
    private void BuildCostTable(ManoDeObraViewModel vm)
    {
        var costs = vm.CostRows;
        int n = vm.TotalMonths;
        var grid = CostTableGrid;
        // Peak months are computed again from the view model in the same way as in the staffing
        // table, so both grids mark the same months.
        var peakSet = vm.Meses.Where(m => m.EsPeak).Select(m => m.Numero).ToHashSet();

        AddCol(grid, 180);
        AddCol(grid, ColBase);
        AddCol(grid, ColLeyes);
        AddCol(grid, ColTotalMes);
        // Month columns use the wider of ColMonth and ColFraccion, so each is 52 wide to fit cost
        // figures.
        for (int i = 0; i < n; i++) AddCol(grid, Math.Max(ColMonth, ColFraccion));
        AddCol(grid, ColFinal);

        int r = 0;
        AddRowDef(grid, RowH);
        var muted = Muted;
        var surf2 = Surface2;
        AddCell(grid, r, 0, "Concepto", bold: true, color: muted, bg: surf2);
        AddCell(grid, r, 1, "Base / mes", bold: true, align: TextAlignment.Right, color: Blue, bg: BlueFaint);
        AddCell(grid, r, 2, "Leyes / mes", bold: true, align: TextAlignment.Right, color: Purple, bg: PurpleSoft);
        AddCell(grid, r, 3, "Total / mes", bold: true, align: TextAlignment.Right, color: Blue, bg: BlueFaint);
        for (int i = 0; i < n; i++)
        {
            bool isPk = peakSet.Contains(i + 1);
            AddCell(grid, r, 4 + i, $"M{i + 1}", bold: true, align: TextAlignment.Center,
                color: isPk ? Green : muted, bg: isPk ? Color.FromRgb(240, 250, 244) : surf2);
        }
        AddCell(grid, r, 4 + n, "Total", bold: true, align: TextAlignment.Right, color: muted, bg: surf2);
        r++;

        foreach (var row in costs)
            AddCostDataRow(grid, r++, row, n, peakSet);
    }

    /// <summary>
    /// Draws one cost row. The grand total is white on navy, subtotals use the surface tint, and
    /// rows tagged "dir" or "ind" get green or amber text.
    /// </summary>
    private void AddCostDataRow(Grid grid, int r, MoCostRow row, int n, HashSet<int> peakSet)
    {
        AddRowDef(grid, RowH);
        bool isGt = row.IsGrandTotal;
        bool isSubt = row.IsSubtotal;
        bool isDir = row.Tag == "dir";
        Color badgeColor = isDir ? Green2 : Amber;
        Color? bg = isGt ? Navy2 : isSubt ? Surface2 : null;
        Color? fg = isGt ? System.Windows.Media.Colors.White
              : isDir || row.Tag == "ind" ? badgeColor : null;

        AddCell(grid, r, 0, row.Label, bold: isDir || isGt || isSubt, align: TextAlignment.Left,
            bg: bg, color: fg);
        AddCell(grid, r, 1, row.BaseStr, bold: isDir || isGt || isSubt, align: TextAlignment.Right, mono: true,
            bg: isGt ? Navy2 : BlueFaint, color: isGt ? System.Windows.Media.Colors.White : null);
        AddCell(grid, r, 2, row.LeyesStr, bold: isDir || isGt || isSubt, align: TextAlignment.Right, mono: true,
            color: isGt ? Color.FromRgb(147, 197, 253) : Purple, bg: bg);
        AddCell(grid, r, 3, row.TotalStr, bold: true, align: TextAlignment.Right, mono: true,
            color: isGt ? System.Windows.Media.Colors.White : Blue,
            bg: isGt ? Navy2 : BlueFaint);
        // CostosStr is indexed from 0 to n - 1 and must hold at least n entries. Peak months are
        // shown in green on the peak tint, except on the grand total.
        for (int i = 0; i < n; i++)
            AddCell(grid, r, 4 + i, row.CostosStr[i], bold: isDir || isGt, align: TextAlignment.Center, mono: true,
                color: isGt ? System.Windows.Media.Colors.White : peakSet.Contains(i + 1) ? Green : null,
                bg: isGt ? Navy2 : peakSet.Contains(i + 1) ? PeakBg : bg,
                fontSize: 9);
        AddCell(grid, r, 4 + n, row.TotalFinalStr, bold: true, align: TextAlignment.Right, mono: true,
            color: isGt ? System.Windows.Media.Colors.White : badgeColor,
            bg: bg);
    }

    // ──────────────────────────────────────────
    // Heat cell (inline editable cell)
    // ──────────────────────────────────────────
    private void AddHeatCell(Grid grid, int rowIdx, int colIdx, int value, int max, string cargoId,
                             int monthIdx, ManoDeObraViewModel vm, bool isPeakCol, bool isFixed)
    {
        // 1er heat cell de la fila: registrar orden para la navegación por flechas.
        if (monthIdx == 0) heatRowOrder.Add(cargoId);

        // The colors are chosen once from the value at build time. Later edits change the border
        // but not this background, until the next rebuild.
        var (bg, fg) = HeatColors(value, max, isFixed);
        // Cells that already hold a manual override get a 1.5-thick amber border, so they stand
        // out from values that come from the formula.
        bool over = vm.HasOverride(cargoId, monthIdx);

        var tag = new HeatCellTag
        {
            CargoId = cargoId,
            Month = monthIdx,
            ValueOnFocus = value,
            HadOverride = over,
        };

        var box = new TextBox
        {
            Text = value.ToString(CultureInfo.InvariantCulture),
            FontFamily = MonoFont,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(fg),
            CaretBrush = new SolidColorBrush(fg),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
            IsReadOnly = !vm.CanEdit,
            Tag = tag,
        };

        var border = new Border
        {
            Child = box,
            Height = RowH,
            Background = new SolidColorBrush(isPeakCol && value == 0 ? PeakBg : bg),
            BorderBrush = new SolidColorBrush(over ? Amber : Line2),
            BorderThickness = over ? new Thickness(1.5) : new Thickness(0, 0, 0, 1),
            Cursor = System.Windows.Input.Cursors.IBeam,
            Margin = new Thickness(1, 2, 1, 2),
            CornerRadius = new CornerRadius(4),
        };

        // Al enfocar: recordar el valor (para Esc y para revertir en blanco)
        // y resaltar. El texto se selecciona para reemplazarlo tecleando al toque.
        box.GotFocus += (_, _) =>
        {
            // The value and override state are captured again on every focus, because edits made
            // since the last build may have changed both. Escape reverts to this snapshot.
            tag.ValueOnFocus = int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
                ? v : value;
            tag.HadOverride = vm.HasOverride(cargoId, monthIdx);
            border.BorderBrush = new SolidColorBrush(Blue2);
            border.BorderThickness = new Thickness(1.5);
            box.SelectAll();
        };

        box.LostFocus += (_, _) =>
        {
            // On leaving the cell, the border goes back to amber or the normal line, depending on
            // whether an override exists now.
            bool over = vm.HasOverride(cargoId, monthIdx);
            border.BorderBrush = new SolidColorBrush(over ? Amber : Line2);
            border.BorderThickness = over ? new Thickness(1.5) : new Thickness(0, 0, 0, 1);
            // El commit lo hace el TextChanged (debounced); al perder el foco
            // se garantiza que lo que está escrito ya quedó staged.
        };

        // Clic en celda desenfocada: enfocar y seleccionar todo (sobrescritura directa).
        // El clic sobre la celda ya enfocada conserva el caret normal.
        box.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (!vm.CanEdit || box.IsKeyboardFocusWithin) return;
            box.Focus();
            box.SelectAll();
            e.Handled = true;
        };

        // Solo dígitos; escribir sobre una selección (p.ej. todo) la reemplaza.
        box.PreviewTextInput += (_, e) =>
        {
            // Only digits are accepted. Because "-" is blocked, a cell can never receive a
            // negative override by typing.
            if (e.Text.Length == 0 || !char.IsDigit(e.Text[0]))
            {
                e.Handled = true;
                return;
            }
            if (box.SelectionLength == box.Text.Length)
            {
                heatSyncing = true;
                box.Clear();
                heatSyncing = false;
            }
        };

        // Pegar: sólo enteros no negativos.
        DataObject.AddPastingHandler(box, (_, e) =>
        {
            var txt = e.DataObject.GetData(DataFormats.Text) as string;
            if (txt is not null && int.TryParse(txt, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v >= 0)
                return;
            e.CancelCommand();
        });

        // Every text change, typed or pasted, goes through OnHeatTextChanged. Changes made by code
        // are suppressed with heatSyncing.
        box.TextChanged += (_, _) => OnHeatTextChanged(box, border, vm);

        box.PreviewKeyDown += (_, e) => OnHeatKeyDown(box, e);

        // Registering the box under (cargoId, monthIdx) lets MoveHeat and RestoreHeatFocus find
        // it. If two rows share an id, the later row's box replaces the earlier one.
        heatCells[(cargoId, monthIdx)] = box;

        Grid.SetRow(border, rowIdx);
        Grid.SetColumn(border, colIdx);
        grid.Children.Add(border);
    }

    // ── Edición inline del heatmap ───────────

    /// Cada tecleo válido se aplica como override (o lo quita si queda en
    /// blanco) y programa el guardado diferido.
    private void OnHeatTextChanged(TextBox box, Border border, ManoDeObraViewModel vm)
    {
        // Text set by code while heatSyncing is raised, read-only mode, and boxes without a tag
        // are ignored, so restoring text here does not trigger itself again.
        if (heatSyncing || box.Tag is not HeatCellTag tag || !vm.CanEdit)
            return;

        var raw = (box.Text ?? "").Trim();
        // An empty cell asks to clear the override. If the view model refuses, the value from
        // focus time is written back and nothing is scheduled.
        if (raw.Length == 0)
        {
            // Celda editada y dejada en blanco ⇒ la fórmula vuelve a mandar.
            if (!vm.StageClearOverride(tag.CargoId, tag.Month))
            {
                heatSyncing = true;
                box.Text = tag.ValueOnFocus.ToString(CultureInfo.InvariantCulture);
                heatSyncing = false;
                return;
            }
        }
        else if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
           || int.TryParse(raw, NumberStyles.Integer, CultureInfo.GetCultureInfo("es-CL"), out v))
        {
            // A parsed integer is staged at once. Saving is left to the debounced flush.
            vm.StageOverride(tag.CargoId, tag.Month, v);
        }
        else
        {
            return; // texto aún no parseable (p.ej. "-"): esperar más teclas
        }

        // Amber means the cell now holds an override. Blue means it is still focused and follows
        // the formula.
        bool over = vm.HasOverride(tag.CargoId, tag.Month);
        border.BorderBrush = new SolidColorBrush(over ? Amber : Blue2);
        border.BorderThickness = new Thickness(over ? 1.5 : 1);
        ScheduleHeatFlush();
    }

    /// Navegación tipo hoja de cálculo sobre la grilla de overrides.
    private void OnHeatKeyDown(TextBox box, KeyEventArgs e)
    {
        // Only boxes tagged as heat cells are handled. That covers month cells and, through its
        // own key handler, the dotación box.
        if (box.Tag is not HeatCellTag tag) return;

        switch (e.Key)
        {
            case Key.Up:
                MoveHeat(tag, dRow: -1, dCol: 0);
                e.Handled = true;
                break;
            // Enter moves down like Down does. The dotación box handles Enter itself before this
            // point, so there Enter commits and moves focus instead.
            case Key.Enter:
            case Key.Down:
                MoveHeat(tag, dRow: 1, dCol: 0);
                e.Handled = true;
                break;
            case Key.Left:
                MoveHeat(tag, dRow: 0, dCol: -1, wrap: true);
                e.Handled = true;
                break;
            case Key.Right:
                MoveHeat(tag, dRow: 0, dCol: 1, wrap: true);
                e.Handled = true;
                break;
            case Key.Tab:
                // Tab moves to the next cell and Shift+Tab to the previous one, wrapping across
                // rows, which replaces WPF's default focus order.
                MoveHeat(tag, dRow: 0, dCol: Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1, wrap: true);
                e.Handled = true;
                break;
            case Key.Delete:
            case Key.Back:
                if (!box.IsReadOnly && base.DataContext is ManoDeObraViewModel vmHeat)
                {
                    // Delete or Backspace clears the override. Only if the view model accepts is
                    // the box emptied, without raising TextChanged, and a flush scheduled.
                    // Otherwise the text is selected again.
                    if (vmHeat.StageClearOverride(tag.CargoId, tag.Month))
                    {
                        heatSyncing = true;
                        box.Clear(); // pasa a tomarla de la fórmula (⁂)
                        heatSyncing = false;
                        ScheduleHeatFlush();
                    }
                    else
                        box.SelectAll();
                }

                e.Handled = true;
                break;
            case Key.Escape:
                RevertHeat(box, tag);
                e.Handled = true;
                break;
        }
    }

    /// Mueve el foco a la celda heat a (rowDelta, colDelta) respecto de la actual.
    /// Con wrap=true el desplazamiento horizontal salta al final de la fila
    /// anterior / inicio de la fila siguiente, y desde el primer mes pasa a la
    /// celda de dotación de la misma fila si existe.
    private void MoveHeat(HeatCellTag tag, int dRow, int dCol, bool wrap = false)
    {
        // Rows are found by their position in heatRowOrder, which lists heat rows in display
        // order. A cell from an unregistered row, or a table with no months, cannot move.
        int rowIdx = heatRowOrder.IndexOf(tag.CargoId);
        if (rowIdx < 0 || heatMonths <= 0) return;

        int col = tag.Month + dCol;
        int row = rowIdx + dRow;

        if (wrap && dCol != 0)
        {
            // Since col < 0 and col >= -1, this matches only col == -1: stepping left from month 0
            // goes to the same row's dotación cell if that row has one.
            if (col < 0 && col >= -1 && dRow == 0 && heatCells.ContainsKey((tag.CargoId, -1)))
            {
                col = -1; row = rowIdx;
            }
            else if (col >= heatMonths) { col = 0; row++; }
            else if (col < 0) { col = heatMonths - 1; row--; }
        }

        // Moves that would leave the first or last row stop here, with no wrap from top to bottom.
        if (row < 0 || row >= heatRowOrder.Count) return;
        // A vertical move from a dotación cell stays in column -1, and is allowed only if the
        // target row also has a dotación cell.
        if (col < 0 && (col != -1 || !heatCells.ContainsKey((heatRowOrder[row], -1))))
            return;

        if (!heatCells.TryGetValue((heatRowOrder[row], col), out var next)) return;

        next.Focus();   // GotFocus selecciona el contenido
        next.SelectAll();
        next.BringIntoView();
    }

    /// Esc: revierte al valor de antes de editar y guarda la celda.
    private void RevertHeat(TextBox box, HeatCellTag tag)
    {
        // Undoes the edit on the view model. The dotación cell clears its staged value, a cell
        // that had an override gets its old value back, and any other cell clears the override so
        // the formula applies again.
        if (base.DataContext is ManoDeObraViewModel vmRev)
        {
            if (tag.Month < 0) vmRev.StageClearDotPico(tag.CargoId);
            else if (tag.HadOverride)
                vmRev.StageOverride(tag.CargoId, tag.Month, tag.ValueOnFocus);
            else
                vmRev.StageClearOverride(tag.CargoId, tag.Month);
            ScheduleHeatFlush();
        }

        // The text is restored with heatSyncing raised, so the revert is not staged a second time
        // as a new edit.
        heatSyncing = true;
        box.Text = tag.ValueOnFocus.ToString(CultureInfo.InvariantCulture);
        heatSyncing = false;
        box.SelectAll();
    }

    // ── Commit diferido de ediciones del heatmap ──
    private readonly DispatcherTimer heatFlushTimer;
    /// <summary>
    /// Set by RememberHeatFocus and read by RestoreHeatFocus, together with heatFocusMonth, to find
    /// the same cell after a rebuild.
    /// </summary>
    private string? heatFocusCargo;
    private bool heatHadFocus;
    private bool heatSyncing;   // evita reaccionar a cambios de texto hechos por código
    /// <summary>
    /// Number of month columns in the last staffing build. MoveHeat uses it to wrap between rows.
    /// </summary>
    private int heatMonths;

    /// <summary>
    /// Stopping and then starting restarts the countdown. Edits at 0, 100 and 200 ms lead to one
    /// flush at about 440 ms.
    /// </summary>
    private void ScheduleHeatFlush()
    {
        heatFlushTimer.Stop();
        heatFlushTimer.Start();
    }

    // ── Restaurar el foco del heatmap tras un rebuild ──
    private void RememberHeatFocus()
    {
        // Reset first, so that if focus is outside the heat map, a focus recorded by an earlier
        // rebuild is not restored.
        heatHadFocus = false;
        if (Keyboard.FocusedElement is TextBox tb && tb.Tag is HeatCellTag tag)
        {
            heatHadFocus = true;
            heatFocusCargo = tag.CargoId;
            heatFocusMonth = tag.Month;
        }
    }

    private void RestoreHeatFocus()
    {
        // Looks up the cell by (cargo, month) in the freshly built map. If that row or month no
        // longer exists, focus is simply not restored.
        if (!heatHadFocus || heatFocusCargo is null) return;
        if (!heatCells.TryGetValue((heatFocusCargo, heatFocusMonth), out var tb)) return;
        heatSyncing = true; // el rebuild no debe re-disparar el debounce
        tb.Focus();   // GotFocus selecciona el contenido
        tb.SelectAll();
        heatSyncing = false;
    }

    // Mapa celda → TextBox para navegación por flechas / restauración de foco
    private readonly Dictionary<(string Id, int Month), TextBox> heatCells = new();
    /// <summary>
    /// Filled by AddHeatCell when monthIdx is 0. Position in this list is the row index MoveHeat
    /// uses, so rows with no heat cells are skipped.
    /// </summary>
    private readonly List<string> heatRowOrder = new();   // filas heat, en orden de aparición
    /// <summary>
    /// Month -1 stands for the dotación cell, so the default matches that cell if no month was
    /// recorded.
    /// </summary>
    private int heatFocusMonth = -1;

    /// <summary>
    /// Picks background and text colors for a month cell. Fixed roles are always amber, values of 0
    /// or less are transparent, and other values use a blue for their ratio to max. For value 3 and
    /// max 10 the ratio is 0.3, giving the second shade. A value equal to max gives the darkest
    /// shade.
    /// </summary>
    private static (Color bg, Color fg) HeatColors(int value, int max, bool fixedRole)
    {
        if (fixedRole)
            return (Color.FromRgb(251, 241, 221), Amber);

        if (value <= 0)
            return (Colors.Transparent, Muted);

        double ratio = (double)value / Math.Max(1, max);
        if (ratio < 0.25) return (Color.FromRgb(219, 234, 254), Color.FromRgb(30, 64, 175));
        if (ratio < 0.50) return (Color.FromRgb(191, 219, 254), Color.FromRgb(30, 58, 138));
        if (ratio < 0.75) return (Color.FromRgb(147, 197, 253), Color.FromRgb(30, 58, 138));
        if (ratio < 0.95) return (Blue2, System.Windows.Media.Colors.White);
        return (Color.FromRgb(29, 78, 216), System.Windows.Media.Colors.White);
    }

    // ─── Grid helpers ───
    private static void AddCol(Grid grid, int width)
    {
        // Every column gets an absolute width, so the table width is fixed and grows with the
        // month count.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
    }

    private static void AddRowDef(Grid grid, int height)
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(height) });
    }

    private static readonly FontFamily MonoFont = new("Consolas");
    private static readonly FontFamily UiFont = new("Segoe UI");

    private static readonly Color Green    = Color.FromRgb(21, 128, 61);
    private static readonly Color Green2   = Color.FromRgb(22, 163, 74);
    private static readonly Color Amber    = Color.FromRgb(154, 106, 16);
    private static readonly Color Blue     = Color.FromRgb(37, 99, 176);
    private static readonly Color Blue2    = Color.FromRgb(59, 130, 246);
    private static readonly Color Purple   = Color.FromRgb(107, 79, 168);
    private static readonly Color Ink      = Color.FromRgb(16, 26, 38);
    private static readonly Color Muted    = Color.FromRgb(123, 135, 152);
    private static readonly Color BlueFaint  = Color.FromRgb(237, 243, 250);
    private static readonly Color PurpleSoft = Color.FromRgb(239, 234, 250);
    private static readonly Color Surface2 = Color.FromRgb(247, 249, 251);
    private static readonly Color Line     = Color.FromRgb(226, 232, 240);
    private static readonly Color Line2    = Color.FromRgb(237, 240, 245);
    private static readonly Color Navy2    = Color.FromRgb(20, 38, 60);
    /// <summary>
    /// A Green with alpha 18, which tints peak cells lightly without covering their text.
    /// </summary>
    private static readonly Color PeakBg   = Color.FromArgb(18, 21, 128, 61);

    /// <summary>
    /// Attached to editable cells as Tag. It carries the cell key for lookups and the snapshot used
    /// to revert on Escape. Month is -1 for the dotación cell.
    /// </summary>
    private sealed class HeatCellTag
    {
        public string CargoId { get; init; } = "";
        public int Month { get; init; }
        public int ValueOnFocus { get; set; }
        public bool HadOverride { get; set; }
    }

    /// <summary>
    /// Adds a read-only text cell at (row, col) wrapped in a Border with a bottom line. Text color
    /// defaults to Ink, and a null background is left unset.
    /// </summary>
    private static void AddCell(Grid grid, int row, int col, string text, bool bold = false,
        TextAlignment align = TextAlignment.Left, bool mono = false,
        Color? color = null, Color? bg = null, int h = RowH, int fontSize = CellSz)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontFamily = mono ? MonoFont : UiFont,
            FontSize = fontSize,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = new SolidColorBrush(color ?? Ink),
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = align,
            TextTrimming = TextTrimming.None,
            Margin = new Thickness(align == TextAlignment.Right ? 6 : 4, 0, align == TextAlignment.Right ? 4 : 0, 0),
        };

        var border = new Border
        {
            Child = tb,
            Height = h,
            BorderBrush = new SolidColorBrush(Line2),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };

        if (bg is not null)
            border.Background = new SolidColorBrush(bg.Value);

        Grid.SetRow(border, row);
        Grid.SetColumn(border, col);
        grid.Children.Add(border);
    }
}
