/*
 * A modal window that lists materials with per-zone quantities, lets the user edit those
 * quantities in the grid, and returns the chosen material row. The constructor builds the view
 * model and makes it the DataContext. The grid columns are built and the grid is focused only once
 * the window has loaded. The keyboard handlers pass Escape, Ctrl+B/F and Enter between the search
 * box, the grid and the cell editors. Confirming a material stores it in Result and closes the
 * window with DialogResult true. Escape or the view model's close callback closes it with false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

public partial class ResumenScTomarDialog : Window
{
    /// <summary>
    /// Created in the constructor and used as the DataContext; its SelectedRow and FlatRows decide
    /// what a confirmation takes or selects.
    /// </summary>
    private readonly ResumenScTomarViewModel vm;
    private readonly IReadOnlyList<ZonaProyecto> zonas;

    /// <summary>
    /// Set only by TakeMaterial, just before DialogResult becomes true, so it stays null when the
    /// dialog closes any other way.
    /// </summary>
    public MaterialConZonasVm? Result { get; private set; }

    public ResumenScTomarDialog(
        IReadOnlyList<CuadroCargaSCRow> cuadros,
        CubicacionScConfig config,
        IReadOnlyList<ZonaProyecto> zonas)
    {
        InitializeComponent();
        this.zonas = zonas;
        vm         = new ResumenScTomarViewModel(cuadros, config, zonas);

        // Setting DialogResult on a window shown with ShowDialog closes it, so the view model can
        // close the dialog without referencing the window.
        vm.OnCerrar = () => DialogResult = false;
        DataContext = vm;

        // Focus and ScrollIntoView act on the grid's generated rows, so column generation and
        // focusing wait for Loaded rather than running in the constructor.
        Loaded += (_, _) =>
        {
            GenerarColumnas(zonas);
            FocusMaterialGrid();
        };
    }

    /// <summary>
    /// Builds the columns in a fixed order: material, unit, one column per zone in list order,
    /// total, and an optional action column.
    /// </summary>
    private void GenerarColumnas(IReadOnlyList<ZonaProyecto> zonasProyecto)
    {
        // Clearing first means each call rebuilds the column set instead of appending to it.
        MaterialGrid.Columns.Clear();

        // ── Material ──
        var baseNameStyle = new Style(typeof(TextBlock));
        baseNameStyle.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        baseNameStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12.0));
        baseNameStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        baseNameStyle.Setters.Add(new Setter(MarginProperty, new Thickness(10, 0, 6, 0)));

        MaterialGrid.Columns.Add(
            new DataGridTextColumn
            {
                Header = "MATERIAL",
                Binding = new Binding("CodigoDisplay") { Mode = BindingMode.OneWay },
                Width = new DataGridLength(280),
                MinWidth = 200,
                IsReadOnly = true,
                ElementStyle = baseNameStyle,
            });

        var unidadStyle = new Style(typeof(TextBlock));
        unidadStyle.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Center));
        unidadStyle.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        unidadStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 11.0));
        unidadStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        // FindResource throws if the key is not found, so the brush resources must be reachable
        // from this window.
        unidadStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, FindResource("Brush.Muted")));

        MaterialGrid.Columns.Add(
            new DataGridTextColumn
            {
                Header = "UD",
                Binding = new Binding("Unidad") { Mode = BindingMode.OneWay },
                Width = new DataGridLength(50),
                IsReadOnly = true,
                ElementStyle = unidadStyle,
            });

        // ── Columnas dinámicas (zonas) ──
        for (int i = 0; i < zonasProyecto.Count; i++)
        {
            // The binding paths embed this position, so zone i reads ZonaQties[i]; the third zone,
            // for example, binds "ZonaQties[2].Value". This only works while each row's ZonaQties
            // follows the same order as the zone list.
            int index = i;
            var zone = zonasProyecto[i];

            var colTemplatedDisplay = new DataGridTemplateColumn
            {
                Header   = zone.Nombre.ToUpperInvariant(),
                Width    = new DataGridLength(80),
                MinWidth = 65,
            };

            var tbCellFactory = new FrameworkElementFactory(typeof(TextBlock));
            // The format drops trailing zeros and groups thousands, so 1234.5 shows as "1,234.5"
            // and 3 as "3". The empty fallback applies to rows where the path does not resolve,
            // such as rows without that ZonaQties entry.
            tbCellFactory.SetBinding(TextBlock.TextProperty, new Binding($"ZonaQties[{index}].Value") { Mode = BindingMode.OneWay, StringFormat = "{0:#,##0.##}", FallbackValue = "" });
            tbCellFactory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
            tbCellFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            tbCellFactory.SetValue(TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily("Consolas, Segoe UI Mono, monospace"));
            tbCellFactory.SetValue(TextBlock.FontSizeProperty, 11.5);
            tbCellFactory.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
            colTemplatedDisplay.CellTemplate = new DataTemplate { VisualTree = tbCellFactory };

            var tbEditFactory = new FrameworkElementFactory(typeof(TextBox));
            // The editor binds Text rather than Value, and its edits go back to the row on lost
            // focus.
            tbEditFactory.SetBinding(TextBox.TextProperty, new Binding($"ZonaQties[{index}].Text") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus, FallbackValue = "0" });
            tbEditFactory.SetValue(TextBox.TextAlignmentProperty, TextAlignment.Right);
            tbEditFactory.SetValue(Control.FontFamilyProperty, new System.Windows.Media.FontFamily("Consolas, Segoe UI Mono, monospace"));
            // Handlers added to the factory are attached to every TextBox the editing template
            // creates, in every row of this zone column.
            tbEditFactory.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(OnZoneTextChanged));
            tbEditFactory.AddHandler(TextBox.PreviewKeyDownEvent, new KeyEventHandler(OnZoneKeyDown));
            colTemplatedDisplay.CellEditingTemplate = new DataTemplate { VisualTree = tbEditFactory };

            MaterialGrid.Columns.Add(colTemplatedDisplay);
        }

        // ── Total ──
        var totalStyle = new Style(typeof(TextBlock));
        totalStyle.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Right));
        totalStyle.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        totalStyle.Setters.Add(new Setter(TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily("Consolas, Segoe UI Mono, monospace")));
        totalStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Bold));
        totalStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 11.5));
        totalStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, FindResource("Brush.Ink")));
        totalStyle.Setters.Add(new Setter(MarginProperty, new Thickness(0, 0, 10, 0)));

        MaterialGrid.Columns.Add(
            new DataGridTextColumn
            {
                Header = "TOTAL",
                Binding = new Binding("TotalDisplay") { Mode = BindingMode.OneWay },
                Width = new DataGridLength(85),
                IsReadOnly = true,
                ElementStyle = totalStyle,
            });

        // ── Acción ──
        if (Resources["TomarButtonTemplate"] is DataTemplate tmpl)
        {
            MaterialGrid.Columns.Add(
                new DataGridTemplateColumn
                {
                    Header = "",
                    Width = new DataGridLength(85),
                    MinWidth = 75,
                    CellTemplate = tmpl,
                });
        }

        // ── PreparingCellForEdit: auto-focus en TextBox de zona al abrir edición ──
        MaterialGrid.PreparingCellForEdit += (_, e) =>
        {
            if (e.EditingElement is TextBox tb)
            {
                tb.Focus();
                tb.SelectAll();
            }
        };
    }

    // ──────────────────────────────────────────────────────────────────
    // Navegación de teclado
    // ──────────────────────────────────────────────────────────────────

    private void FocusMaterialGrid()
    {
        // With no items there is nothing to select, so the grid is not even focused.
        if (MaterialGrid.Items.Count == 0) return;

        MaterialGrid.Focus();
        // Group header rows are skipped, so the selection lands on the first actual material; if
        // there is none, the grid keeps focus with nothing selected.
        var first = MaterialGrid.Items.Cast<object>().FirstOrDefault(i => i is MaterialConZonasVm);

        if (first is not null)
        {
            MaterialGrid.SelectedItem = first;
            MaterialGrid.ScrollIntoView(first);
        }
    }

    /// <summary>
    /// A selected material is taken at once. A selected group header only moves the selection to
    /// the first material after that header in FlatRows, without closing. With FlatRows [H1, M1,
    /// H2] and H2 selected, no material follows it, so nothing happens.
    /// </summary>
    private void ConfirmSelection()
    {
        if (vm.SelectedRow is MaterialConZonasVm mat)
        {
            TakeMaterial(mat);
            return;
        }

        if (vm.SelectedRow is GroupHeaderRowVm group)
        {
            var firstChild = vm.FlatRows
                .SkipWhile(r => r != group)
                .Skip(1)
                .OfType<MaterialConZonasVm>()
                .FirstOrDefault();

            if (firstChild is not null)
            {
                vm.SelectedRow = firstChild;
                MaterialGrid.SelectedItem = firstChild;
                MaterialGrid.ScrollIntoView(firstChild);
            }
        }
    }

    // ──────────────────────────────────────────────────────────────────
    //  Atajos de teclado y eventos del buscador
    // ──────────────────────────────────────────────────────────────────

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so both
        // cases are read as the same key.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Escape
        if (key == Key.Escape)
        {
            // Escape works in two stages: with text in a focused search box it first clears the
            // search, and only otherwise closes the dialog.
            if (SearchBox.IsKeyboardFocusWithin && !string.IsNullOrEmpty(SearchBox.Text))
            {
                SearchBox.Text = string.Empty;
                FocusMaterialGrid();
                e.Handled = true;
            }
            else
            {
                DialogResult = false;
                e.Handled = true;
            }
            return;
        }

        // Control + B o Control + F
        if (Keyboard.Modifiers == ModifierKeys.Control && (key == Key.B || key == Key.F))
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
            return;
        }

        // Enter
        if (key == Key.Enter)
        {
            // This tunnelling handler runs before the focused control's own handlers. A focused
            // zone editor gets Enter unhandled, so OnZoneKeyDown can commit the cell instead of
            // the dialog taking the row.
            if (SearchBox.IsKeyboardFocusWithin)
            {
                FocusMaterialGrid();
                e.Handled = true;
            }
            else if (Keyboard.FocusedElement is TextBox)
            {
                return;
            }
            else
            {
                ConfirmSelection();
                e.Handled = true;
            }
        }
    }

    private void OnSearchBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Down or Enter in the search box moves focus into the results grid.
        if (key == Key.Down || key == Key.Enter)
        {
            FocusMaterialGrid();
            e.Handled = true;
        }
    }

    private void OnSidebarCategoriaClick(object sender, MouseButtonEventArgs e)
    {
        // The clicked chip's name becomes the active category filter, and focus returns to the
        // grid so the keyboard can be used right away.
        if (sender is FrameworkElement fe && fe.DataContext is CategoriaChipVm cat)
        {
            vm.ActiveCategoria = cat.Nombre;
            FocusMaterialGrid();
        }
    }

    // ──────────────────────────────────────────────────────────────────
    //  Interacción con filas
    // ──────────────────────────────────────────────────────────────────

    private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ConfirmSelection();
    }

    private void OnZoneTextChanged(object sender, TextChangedEventArgs e)
    {
        // Each keystroke in a zone editor asks its row to recompute the total.
        if (sender is TextBox tb && tb.DataContext is MaterialConZonasVm mat)
        {
            // Dispara recálculo instantáneo del total
            mat.RecalcTotal();
        }
    }

    private void OnZoneKeyDown(object sender, KeyEventArgs e)
    {
        // Al presionar Enter dentro de la celda en edición, confirmamos el cambio
        if (e.Key == Key.Enter && sender is TextBox)
        {
            // Committing the cell and leaving edit mode keeps Enter from reaching the window
            // handler, which would otherwise confirm the row.
            MaterialGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            e.Handled = true;
        }
    }

    private void MaterialGrid_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Empezar a editar la celda seleccionada al escribir un carácter
        if (sender is DataGrid dg && DataGridExcelNavigation.TryBeginEditFromChar(dg, e.Text))
        {
            e.Handled = true;
        }
    }

    private void OnTomarClick(object sender, RoutedEventArgs e)
    {
        // The row comes from the clicked button's DataContext, so this takes that row even if a
        // different row is selected.
        if (sender is FrameworkElement fe && fe.DataContext is MaterialConZonasVm mat)
        {
            TakeMaterial(mat);
        }
    }

    private void OnFooterTomarClick(object sender, RoutedEventArgs e)
    {
        // The footer button uses the current selection instead, and does nothing when a group
        // header or nothing is selected.
        if (vm.SelectedRow is MaterialConZonasVm mat)
        {
            TakeMaterial(mat);
        }
    }

    private void TakeMaterial(MaterialConZonasVm row)
    {
        // Result is set before DialogResult because setting DialogResult closes the window and
        // returns control to the caller that reads Result.
        Result = row;
        DialogResult = true;
    }
}
