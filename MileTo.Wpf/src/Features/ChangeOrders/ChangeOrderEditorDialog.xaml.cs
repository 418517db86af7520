/*
 * Edits a change-order draft in a modal window. The constructor loads the draft into a
 * ChangeOrderEditorViewModel, binds it as DataContext and adds sixteen sector columns to the
 * materials grid. Those sector columns and the price columns are swapped by a two-way view toggle.
 * Keyboard handlers move focus along a fixed path: number box, title box, lines grid (item,
 * description, quantity), quantity box, then materials grid. Sector cells pass through a shared
 * formula controller whose pick callback highlights referenced cells, while the code column offers
 * price-bank autocomplete. Every way of closing goes through HasChanges, TrySave and the
 * _allowClose flag, so the save prompt appears at most once per close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Controls;
using MileTo.Wpf.Features.Cubicacion;

namespace MileTo.Wpf.Features.ChangeOrders;

public partial class ChangeOrderEditorDialog : System.Windows.Window
{
    /// <summary>
    /// Stored in a sector editor TextBox's Tag so OnSectorBoxTextChanged knows which material and
    /// which sector slot the typed text belongs to; lines-grid TextBoxes use Tag for a string
    /// column name instead.
    /// </summary>
    private record SectorEditContext(ChangeOrderMaterialVm Material, int Slot);

    /// <summary>
    /// The row passed in by the caller; it goes to LoadFrom at construction and to TrySave on every
    /// save path.
    /// </summary>
    private readonly ChangeOrderRow _draft;
    private readonly ChangeOrderEditorViewModel _vm;
    private readonly List<CubicacionRow> _baseProjectCubicacion;
    private readonly IPriceBankStore? _priceBankStore;
    /// <summary>
    /// The generated sector columns in slot order; a column's index in this list is the slot number
    /// used for SetSector, the formula controller and the pick highlight.
    /// </summary>
    private readonly List<DataGridColumn> _sectorColumns = new();
    /// <summary>
    /// The code-column TextBox while it is being edited; set in OnGridPreparingCellForEdit, cleared
    /// in OnGridCellEditEnding, and used by autocomplete to find the row and write back the chosen
    /// code.
    /// </summary>
    private TextBox? _currentCodigoEditor;
    /// <summary>
    /// Current view mode as last set by SetViewMode; true shows sector columns, false shows the
    /// price and detail columns.
    /// </summary>
    private bool _isCasillasMode = true;
    /// <summary>
    /// One controller instance shared by the key, click, edit-preparing, text-changed and
    /// edit-ending handlers, so formula-pick state carries across those events.
    /// </summary>
    private readonly ChangeOrderSectorFormulaController _formulaController = new();
    /// <summary>
    /// Index in ActiveMateriales of the row whose FormulaPickSlot was last set; -1 means no row is
    /// highlighted.
    /// </summary>
    private int _lastHighlightedRow = -1;
    /// <summary>
    /// Set to true just before DialogResult is assigned or a close is accepted, so OnClosing lets
    /// the window go without asking again.
    /// </summary>
    private bool _allowClose;

    /// <summary>
    /// The view model is configured and loaded before InitializeComponent, and DataContext is set
    /// right after it, so bindings see a loaded model. BuildZoneColumns runs last because it needs
    /// the named grid, its columns and the window resources.
    /// </summary>
    public ChangeOrderEditorDialog(ChangeOrderRow draft, bool muestraUf, decimal ufRate, IEnumerable<ChangeOrderPartidaPickerItem>? availableContractPartidas = null, IEnumerable<CubicacionRow>? baseProjectCubicacion = null, IPriceBankStore? priceBankStore = null, BudgetProjectSession? session = null)
    {
        _draft = draft;
        // Copied into a list, with an empty list for null, so the preload and add-partida calls
        // always receive a non-null collection.
        _baseProjectCubicacion = baseProjectCubicacion?.ToList() ?? new List<CubicacionRow>();
        _priceBankStore = priceBankStore;
        _vm = new ChangeOrderEditorViewModel();
        _vm.ConfigureCurrency(muestraUf, ufRate);
        // Without a session the margins keep the view model's defaults and the sector headers stay
        // blank.
        if (session != null)
        {
            _vm.ConfigureMargins(session.GastosGeneralesPct, session.UtilidadPct);
        }
        if (availableContractPartidas is not null)
        {
            _vm.AvailableContractPartidas = availableContractPartidas.ToList();
        }
        _vm.LoadFrom(draft);
        InitializeComponent();
        DataContext = _vm;
        // Null when there is no current application or main window; the dialog then opens without
        // an owner.
        Owner = System.Windows.Application.Current?.MainWindow;
        _formulaController.OnPickHighlightChanged = UpdateFormulaPickHighlight;

        // Runs once the window handle exists. It shrinks the window to 30 px less than the work
        // area, but never below MinHeight or MinWidth, then centres it. Math.Max keeps the
        // top-left corner inside the work area if the window is still larger. Example: work area
        // height 800 at top 0 with Height 900 gives Height 770 and Top 15.
        SourceInitialized += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            if (Height > area.Height - 30)
            {
                Height = Math.Max(MinHeight, area.Height - 30);
            }
            if (Width > area.Width - 30)
            {
                Width = Math.Max(MinWidth, area.Width - 30);
            }
            Left = Math.Max(area.Left, area.Left + ((area.Width - Width) / 2.0));
            Top = Math.Max(area.Top, area.Top + ((area.Height - Height) / 2.0));
        };

        BuildZoneColumns(session);
    }

    /// <summary>
    /// Builds the sixteen sector columns of the materials grid. Header text comes from the
    /// session's active zones in their given order. The cell, header and editor styles are shared
    /// by every column, except that each column gets its own cell style carrying its slot trigger.
    /// The columns are inserted as a block where the material price column stands, and the grid
    /// then starts in sector view.
    /// </summary>
    private void BuildZoneColumns(BudgetProjectSession? session)
    {
        var zonas = session != null
            ? CubicacionSectorService.ZonasActivasOrdenadas(session)
            : null;
        // Blank or whitespace names are dropped before trimming, so slot i holds the i-th named
        // zone rather than the i-th zone; names past the sixteenth never reach a column.
        var headerNames = zonas != null
            ? zonas.Where(z => !string.IsNullOrWhiteSpace(z?.Nombre)).Select(z => z.Nombre.Trim()).ToList()
            : new List<string>();

        // Rellenar siempre las 16 columnas de sector (vacías si el proyecto tiene menos)
        var displayNames = new List<string>(16);
        // Example: three named zones fill slots 0 to 2 and leave slots 3 to 15 with empty headers;
        // the column count does not depend on the project.
        for (int i = 0; i < 16; i++)
        {
            var name = i < headerNames.Count ? headerNames[i] : "";
            displayNames.Add(name);
        }

        // FindResource throws if the key is not found in the window or application resources, so
        // these style keys must exist before the constructor runs.
        var excelCellStyle = (Style)FindResource("DataGridCell.Excel");

        // One header style based on the prototype header, shared by all sector columns, with
        // tighter padding and centred content.
        var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader), (Style)FindResource("DataGridColumnHeader.Prototype"));
        headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(2, 0, 2, 0)));
        headerStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, System.Windows.VerticalAlignment.Center));
        headerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Center));

        // Display style for sector values when not editing: right-aligned, monospaced, with a
        // small right padding.
        var elementStyle = new Style(typeof(System.Windows.Controls.TextBlock));
        elementStyle.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Right));
        elementStyle.Setters.Add(new Setter(System.Windows.Controls.TextBlock.FontFamilyProperty, FindResource("Font.Mono")));
        elementStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center));
        elementStyle.Setters.Add(new Setter(System.Windows.Controls.TextBlock.PaddingProperty, new Thickness(0, 0, 5, 0)));

        // Editor style used while a sector cell is being edited: white background and a 2 px blue
        // border so the active cell stands out.
        var editingElementStyle = new Style(typeof(System.Windows.Controls.TextBox));
        editingElementStyle.Setters.Add(new Setter(System.Windows.Controls.TextBox.TextAlignmentProperty, System.Windows.TextAlignment.Right));
        editingElementStyle.Setters.Add(new Setter(Control.FontFamilyProperty, FindResource("Font.Mono")));
        editingElementStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, System.Windows.VerticalAlignment.Center));
        editingElementStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(2, 0, 4, 0)));
        editingElementStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
        editingElementStyle.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#2563EB"))));
        editingElementStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));

        // IndexOf returns -1 if MatPriceColumn is not in the grid's column collection.
        int matColIndex = ActiveMaterialesGrid.Columns.IndexOf(MatPriceColumn);
        // Falls back to position 5 when the price column is not found.
        int insertIdx = matColIndex >= 0 ? matColIndex : 5;

        for (int i = 0; i < displayNames.Count; i++)
        {
            // Per-iteration copy so the trigger value and the SectorSlot of each column hold their
            // own slot number.
            int slotIdx = i;
            var name = displayNames[i];

            // The tooltip shows the full zone name, since the header text below is trimmed with an
            // ellipsis; empty slots get no tooltip and no text.
            var headerStack = new StackPanel
            {
                ToolTip = string.IsNullOrEmpty(name) ? null : name,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            if (!string.IsNullOrEmpty(name))
            {
                headerStack.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = name,
                    FontSize = 9.5,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextWrapping = TextWrapping.NoWrap,
                    TextAlignment = System.Windows.TextAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
            }

            // A separate cell style per column is needed because the pick trigger compares against
            // this column's own slot number.
            var columnCellStyle = new Style(typeof(DataGridCell), excelCellStyle);
            columnCellStyle.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#CBD5E1"))));
            columnCellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));

            // Fires for the one row whose material has FormulaPickSlot equal to this slot,
            // painting that cell with a green border and background; UpdateFormulaPickHighlight
            // sets and clears that property.
            var pickTrigger = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding("FormulaPickSlot"),
                Value = slotIdx
            };
            pickTrigger.Setters.Add(new Setter(Control.BorderBrushProperty,
                new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#16A34A"))));
            pickTrigger.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));
            pickTrigger.Setters.Add(new Setter(Control.BackgroundProperty,
                new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#DCFCE7"))));
            columnCellStyle.Triggers.Add(pickTrigger);

            // The edit binding writes SectorValues[slot] back when the editor loses focus. The
            // display binding reads SectorDisplayValues[slot], so what is shown and what is edited
            // come from separate indexed properties.
            var col = new DisplayBindingTextColumn
            {
                Header = headerStack,
                Width = new DataGridLength(60),
                MinWidth = 52,
                CanUserSort = false,
                SectorSlot = slotIdx,
                Binding = new System.Windows.Data.Binding($"SectorValues[{slotIdx}]")
                {
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus
                },
                DisplayBinding = new System.Windows.Data.Binding($"SectorDisplayValues[{slotIdx}]"),
                CellStyle = columnCellStyle,
                HeaderStyle = headerStyle,
                ElementStyle = elementStyle,
                EditingElementStyle = editingElementStyle
            };

            // Inserting at insertIdx + i keeps the slots in order as one block; example: with the
            // price column at index 7, the slots take 7 to 22 and the price column moves to 23.
            ActiveMaterialesGrid.Columns.Insert(insertIdx + i, col);
            _sectorColumns.Add(col);
        }

        // Start in sector view, which also hides the price and detail columns that the XAML shows.
        SetViewMode(true);
    }

    private void OnCasillasViewClick(object sender, RoutedEventArgs e) => SetViewMode(casillas: true);
    private void OnDetalleViewClick(object sender, RoutedEventArgs e) => SetViewMode(casillas: false);

    /// <summary>
    /// Toggles the two view buttons' colours and swaps column sets: sector view shows the generated
    /// sector columns and hides the price, subtotal, margin and observations columns, and detail
    /// view does the reverse. Named elements are null-checked before use.
    /// </summary>
    private void SetViewMode(bool casillas)
    {
        _isCasillasMode = casillas;
        if (CasillasBtn != null)
        {
            CasillasBtn.Background = casillas ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Transparent;
            CasillasBtn.Foreground = casillas ? (System.Windows.Media.Brush)FindResource("Brush.Ink") : (System.Windows.Media.Brush)FindResource("Brush.Muted");
        }
        if (DetalleBtn != null)
        {
            DetalleBtn.Background = !casillas ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Transparent;
            DetalleBtn.Foreground = !casillas ? (System.Windows.Media.Brush)FindResource("Brush.Ink") : (System.Windows.Media.Brush)FindResource("Brush.Muted");
        }

        foreach (var col in _sectorColumns)
        {
            col.Visibility = casillas ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MatPriceColumn != null) MatPriceColumn.Visibility = casillas ? Visibility.Collapsed : Visibility.Visible;
        if (LaborPriceColumn != null) LaborPriceColumn.Visibility = casillas ? Visibility.Collapsed : Visibility.Visible;
        if (TotalPriceColumn != null) TotalPriceColumn.Visibility = casillas ? Visibility.Collapsed : Visibility.Visible;
        if (SubtotalMatColumn != null) SubtotalMatColumn.Visibility = casillas ? Visibility.Collapsed : Visibility.Visible;
        if (GgUtColumn != null) GgUtColumn.Visibility = casillas ? Visibility.Collapsed : Visibility.Visible;
        if (ObservacionesColumn != null) ObservacionesColumn.Visibility = casillas ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Sets the title and label text for a new or existing change order. It also attaches a Loaded
    /// handler that selects the first non-title line when nothing is selected, falling back to the
    /// first line if all are titles, and then focuses the title box. Show calls this before
    /// ShowDialog so the handler is in place when the window loads.
    /// </summary>
    public void Configure(bool isNew)
    {
        Title = isNew ? "Nuevo Adicional de Obra & Cubicación" : "Espacio de Trabajo — Adicional de Obra & Cubicación";
        TitleBlock.Text = isNew ? "NOMBRE DEL ADICIONAL (NUEVO):" : "NOMBRE / TÍTULO DEL ADICIONAL:";
        Loaded += (_, _) =>
        {
            if (_vm.SelectedLine is null && _vm.Lineas.Count > 0)
            {
                _vm.SelectedLine = _vm.Lineas.FirstOrDefault(l => !l.EsTitulo) ?? _vm.Lineas[0];
            }
            TituloBox.Focus();
        };
    }

    /// <summary>
    /// Warns and stops when there are no contract partidas to offer. A null result from the picker
    /// adds nothing; otherwise the chosen partida is added together with the base project
    /// cubicacion.
    /// </summary>
    private void OnAddContractPartidaClick(object sender, RoutedEventArgs e)
    {
        if (_vm.AvailableContractPartidas.Count == 0)
        {
            WpfDialogService.Warning("Sin partidas de contrato", "No se encontraron partidas contractuales en el presupuesto actual o todas son títulos.");
            return;
        }

        var picked = ChangeOrderPartidaPickerDialog.SelectPartida(this, _vm.AvailableContractPartidas);
        if (picked is not null)
        {
            _vm.AddContractualPartida(picked, _baseProjectCubicacion);
        }
    }

    private void OnAddTituloClick(object sender, RoutedEventArgs e)
    {
        _vm.AddTitulo();
    }

    private void OnAddExtraPartidaClick(object sender, RoutedEventArgs e)
    {
        _vm.AddExtraordinariaPartida();
    }

    /// <summary>
    /// The clicked button's DataContext is the line of its row, so removal acts on that row and not
    /// necessarily on the selected line.
    /// </summary>
    private void OnRemoveLineClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is ChangeOrderLineVm line)
        {
            _vm.RemoveLine(line);
        }
    }

    /// <summary>
    /// A material can only be added to a selected line that is not a title; the new row has empty
    /// code and description and unit "UN".
    /// </summary>
    private void OnAddMaterialClick(object sender, RoutedEventArgs e)
    {
        if (!_vm.HasSelectedLine || (_vm.SelectedLine?.EsTitulo ?? false))
        {
            WpfDialogService.Warning("Seleccione una partida", "Primero seleccione una partida contractual o extraordinaria en la tabla superior para agregarle materiales a cubicar.");
            return;
        }

        _vm.AddMaterialToActiveLine("", "", "UN");
    }

    private void OnRemoveMaterialClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is ChangeOrderMaterialVm mat)
        {
            _vm.RemoveMaterialFromActiveLine(mat);
        }
    }

    /// <summary>
    /// Uses the same non-title selection guard as adding a material.
    /// PreloadBaseMaterialsForActiveLine reports through its boolean whether any base materials
    /// were found, and the message shown follows that result.
    /// </summary>
    private void OnPrecargarBaseClick(object sender, RoutedEventArgs e)
    {
        if (!_vm.HasSelectedLine || (_vm.SelectedLine?.EsTitulo ?? false))
        {
            WpfDialogService.Warning("Seleccione una partida", "Primero seleccione una partida contractual en la tabla superior.");
            return;
        }

        var ok = _vm.PreloadBaseMaterialsForActiveLine(_baseProjectCubicacion);
        if (!ok)
        {
            WpfDialogService.Warning("Sin materiales base", "No se encontraron materiales para esta partida en el presupuesto original del contrato.");
        }
        else
        {
            WpfDialogService.Info("Materiales precargados", "Se importaron y escalaron los materiales originales a la medición de esta partida.");
        }
    }

    /// <summary>
    /// Only checks that a price bank was supplied and explains how to use it; the search itself
    /// runs from the code column editor through OnCodigoEditorTextChanged.
    /// </summary>
    private void OnBuscarEnBancoClick(object sender, RoutedEventArgs e)
    {
        if (_priceBankStore is null)
        {
            WpfDialogService.Warning("Banco de precios", "El banco de precios no está disponible.");
            return;
        }
        WpfDialogService.Info("Banco de precios", "Escriba el código del material en la columna 'CÓDIGO'. Aparecerán sugerencias automáticas y al seleccionar se cargarán precios y descripción.");
    }

    /// <summary>
    /// Number box navigation: Tab or Enter moves to the title box, Right moves there only when the
    /// caret is at the end or all text is selected, and Down jumps to the item cell of the first
    /// line.
    /// </summary>
    private void OnNumeroBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Tab or Key.Enter)
        {
            TituloBox.Focus();
            TituloBox.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.Right)
        {
            // The caret test lets Right still move within the text; on an empty box both
            // conditions hold, so Right leaves immediately.
            if (sender is TextBox tb && (tb.SelectionStart == tb.Text.Length || tb.SelectionLength == tb.Text.Length))
            {
                TituloBox.Focus();
                TituloBox.SelectAll();
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Down)
        {
            FocusLineasGridCell(0, "Col_Item");
            e.Handled = true;
        }
    }

    /// <summary>
    /// Title box navigation: Down, Enter or Tab go to the first line's item cell, and Left returns
    /// to the number box only when the caret is at the start or all text is selected.
    /// </summary>
    private void OnTituloBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Down or Key.Enter or Key.Tab)
        {
            FocusLineasGridCell(0, "Col_Item");
            e.Handled = true;
        }
        else if (e.Key == Key.Left)
        {
            if (sender is TextBox tb && (tb.SelectionStart == 0 || tb.SelectionLength == tb.Text.Length))
            {
                NumeroBox.Focus();
                NumeroBox.SelectAll();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Keeps the view model's selected line in step with whichever lines-grid cell gets focus; the
    /// reference check skips reassigning the same line.
    /// </summary>
    private void OnLineasGridCellGotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is ChangeOrderLineVm line && !ReferenceEquals(_vm.SelectedLine, line))
        {
            _vm.SelectedLine = line;
        }
    }

    /// <summary>
    /// Commits the typed quantity when a quantity cell loses focus, whether by mouse or keyboard.
    /// </summary>
    private void OnLineasGridCantLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            ApplyPartidaCantEdit(tb);
        }
    }

    /// <summary>
    /// Spreadsheet-style navigation inside the lines grid. Each editor's Tag names its column as
    /// Col_Item, Col_Desc or Col_Cant, and an untagged box counts as Col_Item. Title rows have no
    /// quantity, so moves aimed at a quantity cell skip or fall back around them. Handled keys set
    /// e.Handled; keys that match no branch keep their default behaviour.
    /// </summary>
    private void OnLineasGridCellPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox tb)
        {
            return;
        }

        var colTag = tb.Tag as string ?? "Col_Item";
        var line = tb.DataContext as ChangeOrderLineVm ?? _vm.SelectedLine;
        if (line is null)
        {
            return;
        }

        var idx = _vm.Lineas.IndexOf(line);
        if (idx < 0)
        {
            return;
        }

        // Si es Col_Cant, confirmar la edición antes de saltar/navegar
        if (colTag == "Col_Cant" && e.Key is Key.Tab or Key.Enter or Key.Up or Key.Down)
        {
            ApplyPartidaCantEdit(tb, line);
        }

        // Plain arrows and Enter only navigate with no modifier held; Tab is split by Shift into
        // forward and backward moves.
        var noModifiers = Keyboard.Modifiers == ModifierKeys.None;
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

        if (e.Key is Key.Enter or Key.Down && noModifiers)
        {
            if (idx < _vm.Lineas.Count - 1)
            {
                var targetIdx = idx + 1;
                // Moving down in the quantity column onto a title searches further down for a line
                // that has a quantity. Example: lines [P0, T1, P2] with focus on P0's quantity,
                // Down targets T1 and the loop lands on P2's quantity.
                if (colTag == "Col_Cant" && _vm.Lineas[targetIdx].EsTitulo)
                {
                    // Buscar la siguiente partida que NO sea título para editar la cantidad
                    var nextRowWithCant = -1;
                    for (var j = targetIdx; j < _vm.Lineas.Count; j++)
                    {
                        if (!_vm.Lineas[j].EsTitulo)
                        {
                            nextRowWithCant = j;
                            break;
                        }
                    }
                    // If only titles remain below, focus goes to the description of the title
                    // right below instead.
                    if (nextRowWithCant >= 0)
                    {
                        FocusLineasGridCell(nextRowWithCant, "Col_Cant");
                    }
                    else
                    {
                        // No hay más partidas: saltar a Descripción de la fila título
                        FocusLineasGridCell(targetIdx, "Col_Desc");
                    }
                }
                else
                {
                    FocusLineasGridCell(targetIdx, colTag);
                }
            }
            else
            {
                // ÚLTIMA FILA: enfocar la cantidad de la partida seleccionada
                if (PartidaCantBox != null && PartidaCantBox.IsVisible && _vm.SelectedLine?.EsTitulo == false)
                {
                    PartidaCantBox.Focus();
                    PartidaCantBox.SelectAll();
                }
                else
                {
                    FocusActiveMaterialesGridFirstCell();
                }
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Up && noModifiers)
        {
            if (idx > 0)
            {
                var targetIdx = idx - 1;
                // Mirror of the downward search: scans upward from the title above for the nearest
                // line with a quantity, else focuses that title's description.
                if (colTag == "Col_Cant" && _vm.Lineas[targetIdx].EsTitulo)
                {
                    // Buscar la partida de arriba que NO sea título
                    var prevRowWithCant = -1;
                    for (var j = targetIdx; j >= 0; j--)
                    {
                        if (!_vm.Lineas[j].EsTitulo)
                        {
                            prevRowWithCant = j;
                            break;
                        }
                    }
                    if (prevRowWithCant >= 0)
                    {
                        FocusLineasGridCell(prevRowWithCant, "Col_Cant");
                    }
                    else
                    {
                        // No hay más partidas arriba: ir a Descripción de la fila título
                        FocusLineasGridCell(targetIdx, "Col_Desc");
                    }
                }
                else
                {
                    FocusLineasGridCell(targetIdx, colTag);
                }
            }
            else
            {
                // Primera fila de Partidas Contractuales
                if (colTag == "Col_Item")
                {
                    NumeroBox.Focus();
                    NumeroBox.SelectAll();
                }
                else
                {
                    TituloBox.Focus();
                    TituloBox.SelectAll();
                }
            }
            e.Handled = true;
        }
        else if ((e.Key == Key.Right && (tb.SelectionLength == tb.Text.Length || tb.SelectionStart == tb.Text.Length) && noModifiers) || (e.Key == Key.Tab && !shift))
        {
            if (colTag == "Col_Item")
            {
                FocusLineasGridCell(idx, "Col_Desc");
                e.Handled = true;
            }
            else if (colTag == "Col_Desc")
            {
                if (!line.EsTitulo)
                {
                    FocusLineasGridCell(idx, "Col_Cant");
                    e.Handled = true;
                }
                else if (idx < _vm.Lineas.Count - 1)
                {
                    FocusLineasGridCell(idx + 1, "Col_Item");
                    e.Handled = true;
                }
            }
            else if (colTag == "Col_Cant")
            {
                if (idx < _vm.Lineas.Count - 1)
                {
                    FocusLineasGridCell(idx + 1, "Col_Item");
                    e.Handled = true;
                }
                else
                {
                    // ÚLTIMA FILA
                    if (PartidaCantBox != null && PartidaCantBox.IsVisible && _vm.SelectedLine?.EsTitulo == false)
                    {
                        PartidaCantBox.Focus();
                        PartidaCantBox.SelectAll();
                    }
                    else
                    {
                        FocusActiveMaterialesGridFirstCell();
                    }
                    e.Handled = true;
                }
            }
        }
        else if ((e.Key == Key.Left && (tb.SelectionLength == tb.Text.Length || (tb.SelectionStart == 0 && tb.SelectionLength == 0)) && noModifiers) || (e.Key == Key.Tab && shift))
        {
            if (colTag == "Col_Cant")
            {
                FocusLineasGridCell(idx, "Col_Desc");
                e.Handled = true;
            }
            else if (colTag == "Col_Desc")
            {
                FocusLineasGridCell(idx, "Col_Item");
                e.Handled = true;
            }
            else if (colTag == "Col_Item")
            {
                if (idx > 0)
                {
                    var targetIdx = idx - 1;
                    if (!_vm.Lineas[targetIdx].EsTitulo)
                        FocusLineasGridCell(targetIdx, "Col_Cant");
                    else
                        FocusLineasGridCell(targetIdx, "Col_Desc");
                    e.Handled = true;
                }
                else
                {
                    NumeroBox.Focus();
                    NumeroBox.SelectAll();
                    e.Handled = true;
                }
            }
        }
    }

    /// <summary>
    /// Selects and scrolls to a row, then focuses the TextBox tagged with the column name inside
    /// it. The focus step is queued at Input priority because the row container may not exist until
    /// the grid has laid out the scrolled row. An out-of-range index is ignored. If the tagged box
    /// is missing or hidden, a quantity request falls back to description; any other miss leaves
    /// focus unchanged.
    /// </summary>
    private void FocusLineasGridCell(int rowIndex, string columnTag)
    {
        if (rowIndex < 0 || rowIndex >= _vm.Lineas.Count)
        {
            return;
        }

        var targetItem = _vm.Lineas[rowIndex];
        _vm.SelectedLine = targetItem;
        LineasGrid.SelectedItem = targetItem;
        LineasGrid.ScrollIntoView(targetItem);

        // Asegurar que el generador de contenedores haya materializado la fila y aplicar foco
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // ContainerFromIndex returns null while the row is still virtualized; the else branch
            // then forces layout and tries once more.
            if (LineasGrid.ItemContainerGenerator.ContainerFromIndex(rowIndex) is System.Windows.Controls.DataGridRow row)
            {
                // Buscar en el template visual de esa fila la celda TextBox con el Tag indicado
                var target = FindVisualChildByTag<System.Windows.Controls.TextBox>(row, columnTag);
                if (target != null && target.IsVisible)
                {
                    target.Focus();
                    target.SelectAll();
                    return;
                }

                // Fallback si el tag no se encuentra (ej: se pidió Cant pero es fila título)
                if (columnTag == "Col_Cant")
                {
                    var descTarget = FindVisualChildByTag<System.Windows.Controls.TextBox>(row, "Col_Desc");
                    if (descTarget != null && descTarget.IsVisible)
                    {
                        descTarget.Focus();
                        descTarget.SelectAll();
                        return;
                    }
                }
            }
            else
            {
                // Forzar renderizado virtualizado si aún no se ha pintado
                LineasGrid.UpdateLayout();
                if (LineasGrid.ItemContainerGenerator.ContainerFromIndex(rowIndex) is System.Windows.Controls.DataGridRow row2)
                {
                    var target = FindVisualChildByTag<System.Windows.Controls.TextBox>(row2, columnTag);
                    if (target != null && target.IsVisible)
                    {
                        target.Focus();
                        target.SelectAll();
                        return;
                    }

                    // Fallback si el tag no se encuentra (ej: se pidió Cant pero es fila título)
                    if (columnTag == "Col_Cant")
                    {
                        var descTarget = FindVisualChildByTag<System.Windows.Controls.TextBox>(row2, "Col_Desc");
                        if (descTarget != null && descTarget.IsVisible)
                        {
                            descTarget.Focus();
                            descTarget.SelectAll();
                            return;
                        }
                    }
                }
            }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Depth-first search of the visual tree in child order, returning the first element of type T
    /// whose string Tag equals the given tag ignoring case. Non-string tags never match, so editors
    /// tagged with SectorEditContext are skipped. Returns null when no element matches.
    /// </summary>
    private static T? FindVisualChildByTag<T>(System.Windows.DependencyObject parent, string tag) where T : System.Windows.FrameworkElement
    {
        var childrenCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < childrenCount; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T castedChild && string.Equals(castedChild.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
            {
                return castedChild;
            }

            var result = FindVisualChildByTag<T>(child, tag);
            if (result != null)
            {
                return result;
            }
        }
        return null;
    }

    /// <summary>
    /// Quantity box below the lines grid: Enter, Down or Tab commit and go to the materials grid;
    /// Up or Shift+Tab commit and return to the quantity cell of the selected line.
    /// </summary>
    private void OnPartidaCantBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox tb)
        {
            return;
        }

        if (e.Key is Key.Enter or Key.Down)
        {
            ApplyPartidaCantEdit(tb);
            FocusActiveMaterialesGridFirstCell();
            e.Handled = true;
        }
        else if (e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            ApplyPartidaCantEdit(tb);
            FocusActiveMaterialesGridFirstCell();
            e.Handled = true;
        }
        else if (e.Key == Key.Up || (e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Shift) != 0))
        {
            ApplyPartidaCantEdit(tb);
            // With no grid selection, the last line is used; for an empty list that gives -1,
            // which FocusLineasGridCell ignores.
            var targetIdx = LineasGrid.SelectedIndex >= 0 ? LineasGrid.SelectedIndex : _vm.Lineas.Count - 1;
            FocusLineasGridCell(targetIdx, "Col_Cant");
            e.Handled = true;
        }
    }

    /// <summary>
    /// Moves keyboard focus to the first materials row. When the grid is empty and a non-title line
    /// is selected, a blank material is added first so there is a cell to land on. The target is
    /// the code column, or the first visible editable column if CodigoColumn is null. Selection,
    /// current cell and scroll are set at once; the actual cell focus is queued at Input priority.
    /// </summary>
    private void FocusActiveMaterialesGridFirstCell()
    {
        if (ActiveMaterialesGrid.Items.Count == 0 && _vm.SelectedLine is not null && !_vm.SelectedLine.EsTitulo)
        {
            _vm.AddMaterialToActiveLine("", "", "UN");
        }

        if (ActiveMaterialesGrid.Items.Count > 0)
        {
            var firstRow = ActiveMaterialesGrid.Items[0];
            var targetCol = CodigoColumn ?? ActiveMaterialesGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible && !c.IsReadOnly);
            if (targetCol != null)
            {
                DataGridSelection.SeleccionarFila(ActiveMaterialesGrid, firstRow, targetCol);
                ActiveMaterialesGrid.CurrentCell = new DataGridCellInfo(firstRow, targetCol);
                ActiveMaterialesGrid.ScrollIntoView(firstRow, targetCol);

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    DataGridExcelNavigation.FocusCell(ActiveMaterialesGrid, 0, targetCol);
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }
    }

    /// <summary>
    /// Callback from the formula controller while a reference is being picked. Only one row carries
    /// a highlight at a time: the previously marked row is reset to -1, then the target row gets
    /// the slot so its column trigger paints it. An out-of-range row or a negative slot only
    /// clears. Example: last row 2, call (4, 1) resets row 2, sets row 4 to slot 1 and records 4.
    /// </summary>
    private void UpdateFormulaPickHighlight(int targetRow, int targetSlot)
    {
        // Clear previous highlight
        if (_lastHighlightedRow >= 0 && _lastHighlightedRow < _vm.ActiveMateriales.Count)
        {
            _vm.ActiveMateriales[_lastHighlightedRow].FormulaPickSlot = -1;
        }

        // Set new highlight
        if (targetRow >= 0 && targetRow < _vm.ActiveMateriales.Count && targetSlot >= 0)
        {
            _vm.ActiveMateriales[targetRow].FormulaPickSlot = targetSlot;
            _lastHighlightedRow = targetRow;
            
            // Scroll the grid to ensure the referenced row is visible
            ActiveMaterialesGrid.ScrollIntoView(_vm.ActiveMateriales[targetRow]);
        }
        else
        {
            _lastHighlightedRow = -1;
        }
    }

    /// <summary>
    /// Puente PreviewKeyDown del editor de sectores: delega en el controlador de fórmulas.
    /// </summary>
    private void OnSectorEditorPreviewKeyDown(object sender, KeyEventArgs e)
    {
        _formulaController.HandlePreviewKeyDown(e, _vm.ActiveMateriales.Count, _sectorColumns.Count);
    }

    private void OnActiveMaterialesGridPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Intercepción del click: captura la referencia con el clic (antes de entrar a edición) si estamos modo fórmula
        if (e.OriginalSource is DependencyObject dep &&
            _formulaController.HandleCellClick(dep, _sectorColumns, _vm))
        {
            // Marking the preview event handled keeps the grid from selecting the clicked cell or
            // entering edit, so the click only inserts a reference.
            e.Handled = true;
            return;
        }
    }

    /// <summary>
    /// The formula controller sees every key first and ends the handler when it consumes one. After
    /// that: Up from the top row leaves the grid, Delete or Backspace clears a sector cell, and
    /// Enter or Down on the last row may add a blank material. Every other key keeps the grid's
    /// default handling.
    /// </summary>
    private void OnActiveMaterialesGridPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_formulaController.HandlePreviewKeyDown(e, _vm.ActiveMateriales.Count, _sectorColumns.Count))
            return;

        // -1 when there is no current cell, which the Up branch treats like the first row.
        var rowIndex = ActiveMaterialesGrid.Items.IndexOf(ActiveMaterialesGrid.CurrentCell.Item);

        // Salto de Navegación de Grilla hacia la tabla Superior
        if (e.Key == Key.Up && Keyboard.Modifiers == ModifierKeys.None)
        {
            // Up from the first row goes to the quantity box for a non-title line when it is
            // visible, otherwise to the quantity cell of the last line. Up on other rows falls
            // through to the grid's own move.
            if (rowIndex <= 0)
            {
                if (PartidaCantBox != null && PartidaCantBox.IsVisible && _vm.SelectedLine is not null && !_vm.SelectedLine.EsTitulo)
                {
                    PartidaCantBox.Focus();
                    PartidaCantBox.SelectAll();
                    e.Handled = true;
                    return;
                }

                FocusLineasGridCell(_vm.Lineas.Count - 1, "Col_Cant");
                e.Handled = true;
                return;
            }
        }
        // Borrar rápidamente el contenido de la celda actual de sector seleccionada con Delete o Backspace
        else if ((e.Key == Key.Delete || e.Key == Key.Back) && Keyboard.Modifiers == ModifierKeys.None)
        {
            var cell = ActiveMaterialesGrid.CurrentCell;
            // Only sector columns are cleared this way; Delete on other columns keeps its default
            // behaviour. Formulas and totals are recalculated because other cells may reference
            // the cleared slot.
            if (cell.IsValid && cell.Item is ChangeOrderMaterialVm mat && _sectorColumns.Contains(cell.Column))
            {
                var sectorIndex = _sectorColumns.IndexOf(cell.Column);
                if (sectorIndex >= 0)
                {
                    mat.SetSector(sectorIndex, "");
                    _vm.RecalculateActiveMaterialFormulas();
                    _vm.RecalculateTotals();
                    e.Handled = true;
                    return;
                }
            }
        }
        // ENTER o FLECHA ABAJO en la última fila de material de columna activa => Auto-crea nueva fila de material
        else if ((e.Key == Key.Enter || e.Key == Key.Down) && Keyboard.Modifiers == ModifierKeys.None)
        {
            // Auto-grow applies only to extraordinary non-title lines. A new row is added only
            // when the last row has a code or a quantity above zero, so repeated presses do not
            // pile up blank rows. The key is not marked handled, so the grid still moves down.
            if (rowIndex == ActiveMaterialesGrid.Items.Count - 1 && _vm.SelectedLine is not null && !_vm.SelectedLine.EsContractual && !_vm.SelectedLine.EsTitulo)
            {
                var lastMat = _vm.ActiveMateriales.LastOrDefault();
                if (lastMat is not null && (!string.IsNullOrWhiteSpace(lastMat.Codigo) || lastMat.Cantidad > 0))
                {
                    _vm.AddMaterialToActiveLine("", "", "UN");
                }
            }
        }
    }

    /// <summary>
    /// Typing a character on a selected cell can start editing with that character; the event is
    /// marked handled only when the helper reports it began an edit.
    /// </summary>
    private void OnActiveMaterialesGridPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (DataGridExcelNavigation.TryBeginEditFromChar(ActiveMaterialesGrid, e.Text))
        {
            e.Handled = true;
        }
    }

    private void OnPartidaCantBoxLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            ApplyPartidaCantEdit(tb);
        }
    }

    /// <summary>
    /// Parses the quantity text and writes it to a line. The target is the explicit line first,
    /// then the box's DataContext, then the selected line; titles are ignored. A leading "=" is
    /// stripped, then the text is tried as a formula with no variables and, failing that, as a
    /// plain decimal. A value that neither path accepts restores the line's previous text in the
    /// box.
    /// </summary>
    private void ApplyPartidaCantEdit(TextBox tb, ChangeOrderLineVm? line = null)
    {
        var targetLine = line ?? tb.DataContext as ChangeOrderLineVm ?? _vm.SelectedLine;
        if (targetLine is null || targetLine.EsTitulo)
        {
            return;
        }

        var text = tb.Text?.Trim() ?? "";
        
        // Support fórmula with prefix "="
        if (text.StartsWith("=", StringComparison.Ordinal))
        {
            text = text.Substring(1).TrimStart();
        }

        decimal val = 0m;
        bool parsed = false;

        // Soportar fórmulas en la celda principal de Cantidad (resolución estricta de variables)
        try
        {
            var formulaResult = QuantityFormulaService.Evaluate(text, null);
            if (formulaResult.Success)
            {
                val = formulaResult.Value;
                parsed = true;
            }
        }
        catch { }

        if (!parsed)
        {
            if (ChangeOrderEditorViewModel.ParseDecimal(text, out var other))
            {
                val = other;
                parsed = true;
            }
        }

        if (parsed)
        {
            targetLine.CantidadAdicional = val;
            // Whole numbers are formatted with thousands separators and no decimals, for example
            // 1500 becomes "1,500". Fractions keep up to two decimals, for example 1234.567
            // becomes "1,234.57". Both use the invariant culture.
            targetLine.CantidadAdicionalText = val % 1 == 0 ? Math.Round(val, MidpointRounding.AwayFromZero).ToString("N0", CultureInfo.InvariantCulture) : val.ToString("#,##0.##", CultureInfo.InvariantCulture);
            
            // Actualizar el precio unitario contractual de forma automática si es partida extraordinaria
            if (!targetLine.EsContractual && !targetLine.EsTitulo && targetLine.Materiales.Count > 0)
            {
                targetLine.UpdateExtraordinariaPriceFromMateriales();
            }

            // Order matters: the line is recalculated first, then material formulas, totals and
            // the header, so each step reads values the previous one updated.
            targetLine.Recalculate();
            _vm.RecalculateActiveMaterialFormulas();
            _vm.RecalculateTotals();
            _vm.RefreshSelectedLineHeader(); // Sincronizar encabezado superior si corresponde
        }
        else
        {
            tb.Text = targetLine.CantidadAdicionalText;
        }
    }

    /// <summary>
    /// Sets up editors as cells enter edit. The code column gets autocomplete handlers and becomes
    /// the popup's anchor. Sector columns get formula-controller setup, a context tag, live text
    /// handling and key forwarding. Other text columns place the caret at the click point on a
    /// double click and select all otherwise.
    /// </summary>
    private void OnGridPreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
    {
        if (e.Column == CodigoColumn && e.EditingElement is TextBox tb)
        {
            _currentCodigoEditor = tb;
            // Unsubscribing before subscribing keeps a single handler if the grid reuses the same
            // editor TextBox for a later edit.
            tb.TextChanged -= OnCodigoEditorTextChanged;
            tb.TextChanged += OnCodigoEditorTextChanged;

            tb.PreviewKeyDown -= OnCodigoEditorPreviewKeyDown;
            tb.PreviewKeyDown += OnCodigoEditorPreviewKeyDown;

            AutocompletePopup.PlacementTarget = tb;
        }
        else if (_sectorColumns.Contains(e.Column) && e.EditingElement is TextBox sectorBox && e.Row.Item is ChangeOrderMaterialVm mat)
        {
            var slotIndex = _sectorColumns.IndexOf(e.Column);
            // -1 if the material is not in ActiveMateriales; that value is passed to the
            // controller unchanged.
            var rowIndex = _vm.ActiveMateriales.IndexOf(mat);
            if (slotIndex >= 0)
            {
                // Prepara el estado de fórmula (detecta si el click inicia fórmula).
                _formulaController.OnPreparingCellForEdit(sectorBox, slotIndex, rowIndex);

                // Configurar el SectorEditContext para rastrear este editor.
                sectorBox.Tag = new SectorEditContext(mat, slotIndex);
                sectorBox.TextChanged -= OnSectorBoxTextChanged;
                sectorBox.TextChanged += OnSectorBoxTextChanged;

                // Capturar teclas de navegación que WPF consume internamente antes del KeyDown del DataGrid
                sectorBox.PreviewKeyDown -= OnSectorEditorPreviewKeyDown;
                sectorBox.PreviewKeyDown += OnSectorEditorPreviewKeyDown;

                // Queued at Input priority so the caret and selection set here apply after the
                // grid has prepared the editor.
                sectorBox.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (e.EditingEventArgs is MouseButtonEventArgs me && me.ClickCount >= 2)
                    {
                        // Doble clic para edición profunda de fórmula
                        var pos = me.GetPosition(sectorBox);
                        // With snapToText the nearest character index is returned; anything out of
                        // range falls back to the end of the text.
                        var clickIndex = sectorBox.GetCharacterIndexFromPoint(pos, true);
                        if (clickIndex < 0 || clickIndex > sectorBox.Text.Length) clickIndex = sectorBox.Text.Length;
                        sectorBox.CaretIndex = clickIndex;
                        sectorBox.SelectionLength = 0;
                    }
                    else if (sectorBox.Text.StartsWith("=") || sectorBox.Text.StartsWith("+"))
                    {
                        // Inicia edición de fórmula: coloca cursor al final, sin seleccionar texto
                        sectorBox.CaretIndex = sectorBox.Text.Length;
                        sectorBox.SelectionLength = 0;
                    }
                    else
                    {
                        sectorBox.SelectAll();
                    }
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }
        else if (e.EditingElement is TextBox editBox)
        {
            if (e.EditingEventArgs is MouseButtonEventArgs me && me.ClickCount >= 2)
            {
                editBox.Dispatcher.BeginInvoke(new Action(() =>
                {
                    var pos = me.GetPosition(editBox);
                    var clickIndex = editBox.GetCharacterIndexFromPoint(pos, true);
                    if (clickIndex < 0 || clickIndex > editBox.Text.Length) clickIndex = editBox.Text.Length;
                    editBox.CaretIndex = clickIndex;
                    editBox.SelectionLength = 0;
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                editBox.SelectAll();
            }
        }
    }

    /// <summary>
    /// Runs on every keystroke of a sector editor. The controller is told first so it can enter or
    /// leave pick mode. The material's slot is then written at once and formulas recalculated, so
    /// dependent cells update while typing. Editors without a SectorEditContext tag are ignored.
    /// </summary>
    private void OnSectorBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        // Detección en tiempo real por cada tecla: si comienza con '=', abrimos modo selector de celda
        if (sender is TextBox tb && tb.Tag is SectorEditContext ctx)
        {
            _formulaController.OnTextChanged(tb);

            ctx.Material.SetSector(ctx.Slot, tb.Text);
            _vm.RecalculateActiveMaterialFormulas();
        }
    }

    /// <summary>
    /// Finishes an edit: detaches the handlers added during preparation and writes the editor text
    /// back. A code edit stores the trimmed code, resolves it against the price bank and
    /// recalculates. A sector edit notifies the controller and stores the slot text. Other text
    /// columns are matched by column reference or by header text.
    /// </summary>
    private void OnGridCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.Column == CodigoColumn && e.EditingElement is TextBox tb)
        {
            tb.TextChanged -= OnCodigoEditorTextChanged;
            tb.PreviewKeyDown -= OnCodigoEditorPreviewKeyDown;
            if (ReferenceEquals(_currentCodigoEditor, tb))
            {
                _currentCodigoEditor = null;
            }
            AutocompletePopup.IsOpen = false;

            if (e.Row.Item is ChangeOrderMaterialVm mat)
            {
                var code = tb.Text?.Trim() ?? "";
                mat.Codigo = code;
                // Resolution uses the code just stored, so ApplyAutocompleteSelection must put the
                // chosen code into the editor before it commits the edit.
                mat.ResolveFromPriceBank(_priceBankStore);
                _vm.RecalculateActiveMaterialFormulas();
            }
        }
        else if (e.Row.Item is ChangeOrderMaterialVm editMat)
        {
            int sectorIndex = _sectorColumns.IndexOf(e.Column);
            if (sectorIndex >= 0 && e.EditingElement is TextBox sectBox)
            {
                sectBox.TextChanged -= OnSectorBoxTextChanged;
                sectBox.PreviewKeyDown -= OnSectorEditorPreviewKeyDown;

                _formulaController.OnCellEditEnding(sectBox);
                editMat.SetSector(sectorIndex, sectBox.Text);
                _vm.RecalculateActiveMaterialFormulas();
            }
            else if (e.EditingElement is TextBox priceBox && e.Column != null)
            {
                // Headers that are not strings, such as the sector header panels, give null here,
                // so only the reference comparison can match them. The tests run in order, so a
                // header containing both "Mat" and "MO" is treated as the material price.
                var header = e.Column.Header as string;
                if (e.Column == MatPriceColumn || (header != null && (header.Contains("Mat") || header.Contains("MAT"))))
                {
                    editMat.MatClpText = priceBox.Text;
                    _vm.RecalculateActiveMaterialFormulas();
                }
                else if (e.Column == LaborPriceColumn || (header != null && (header.Contains("MO") || header.Contains("Mo"))))
                {
                    editMat.MoClpText = priceBox.Text;
                    _vm.RecalculateActiveMaterialFormulas();
                }
                else if (e.Column == GgUtColumn || (header != null && header.Contains("GG")))
                {
                    editMat.GgUtFactorText = priceBox.Text;
                    _vm.RecalculateActiveMaterialFormulas();
                }
                else if (e.Column == ObservacionesColumn || (header != null && header.Contains("OBSERV")))
                {
                    // Observations are a note only and do not trigger a recalculation.
                    editMat.NotaInterna = priceBox.Text;
                }
            }
        }
    }

    /// <summary>
    /// Searches the price bank once the trimmed code has at least two characters and a store is
    /// present. It shows up to 15 matches with the first one selected, and closes the popup when
    /// there are no matches or the text is too short.
    /// </summary>
    private void OnCodigoEditorTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox tb)
        {
            return;
        }

        var text = tb.Text?.Trim() ?? "";
        if (_priceBankStore is not null && text.Length >= 2)
        {
            var results = _priceBankStore.Search(text).Take(15).ToList();
            if (results.Count > 0)
            {
                AutocompleteList.ItemsSource = results;
                AutocompleteList.SelectedIndex = 0;
                AutocompletePopup.PlacementTarget = tb;
                AutocompletePopup.IsOpen = true;
            }
            else
            {
                AutocompletePopup.IsOpen = false;
            }
        }
        else
        {
            AutocompletePopup.IsOpen = false;
        }
    }

    /// <summary>
    /// Only acts while the popup is open; otherwise keys go to normal code editing. Up and Down
    /// move one item within bounds, and PageUp or PageDown move five, clamped. Example: 15 items at
    /// index 12, PageDown gives min(14, 17) = 14. Enter or Tab with no selected entry is left
    /// unhandled so the edit proceeds normally. Escape closes just the popup.
    /// </summary>
    private void OnCodigoEditorPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!AutocompletePopup.IsOpen)
        {
            return;
        }

        if (e.Key == Key.Down)
        {
            if (AutocompleteList.SelectedIndex < AutocompleteList.Items.Count - 1)
            {
                AutocompleteList.SelectedIndex++;
            }
            AutocompleteList.ScrollIntoView(AutocompleteList.SelectedItem);
            e.Handled = true;
        }
        else if (e.Key == Key.Up)
        {
            if (AutocompleteList.SelectedIndex > 0)
            {
                AutocompleteList.SelectedIndex--;
            }
            AutocompleteList.ScrollIntoView(AutocompleteList.SelectedItem);
            e.Handled = true;
        }
        else if (e.Key == Key.PageDown)
        {
            if (AutocompleteList.Items.Count > 0)
            {
                AutocompleteList.SelectedIndex = Math.Min(AutocompleteList.Items.Count - 1, (AutocompleteList.SelectedIndex < 0 ? 0 : AutocompleteList.SelectedIndex) + 5);
                AutocompleteList.ScrollIntoView(AutocompleteList.SelectedItem);
            }
            e.Handled = true;
        }
        else if (e.Key == Key.PageUp)
        {
            if (AutocompleteList.Items.Count > 0)
            {
                AutocompleteList.SelectedIndex = Math.Max(0, (AutocompleteList.SelectedIndex < 0 ? 0 : AutocompleteList.SelectedIndex) - 5);
                AutocompleteList.ScrollIntoView(AutocompleteList.SelectedItem);
            }
            e.Handled = true;
        }
        else if (e.Key is Key.Enter or Key.Tab)
        {
            if (AutocompleteList.SelectedItem is PriceBankEntry entry)
            {
                ApplyAutocompleteSelection(entry);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Escape)
        {
            AutocompletePopup.IsOpen = false;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Prefers the entry bound to the clicked element and falls back to the list's current
    /// selection.
    /// </summary>
    private void OnAutocompleteMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is PriceBankEntry entry)
        {
            ApplyAutocompleteSelection(entry);
        }
        else if (AutocompleteList.SelectedItem is PriceBankEntry entryFallback)
        {
            ApplyAutocompleteSelection(entryFallback);
        }
    }

    /// <summary>
    /// Keys pressed while focus is inside the list; Escape closes the popup and sends focus back to
    /// the code editor.
    /// </summary>
    private void OnAutocompleteKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Tab)
        {
            if (AutocompleteList.SelectedItem is PriceBankEntry entry)
            {
                ApplyAutocompleteSelection(entry);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Escape)
        {
            AutocompletePopup.IsOpen = false;
            _currentCodigoEditor?.Focus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Copies a price-bank entry into the material being edited: code, description, prices and the
    /// unit when the entry has one. It then commits the cell and the row. The target is the grid's
    /// current item, or the code editor's DataContext if the current cell has no material.
    /// </summary>
    private void ApplyAutocompleteSelection(PriceBankEntry entry)
    {
        AutocompletePopup.IsOpen = false;

        var matItem = ActiveMaterialesGrid.CurrentCell.Item as ChangeOrderMaterialVm ?? (_currentCodigoEditor?.DataContext as ChangeOrderMaterialVm);
        if (matItem is not null)
        {
            matItem.Codigo = entry.Codigo;
            matItem.Descripcion = entry.Descripcion;
            if (!string.IsNullOrWhiteSpace(entry.Unidad))
            {
                matItem.Unidad = entry.Unidad;
            }
            matItem.MatClp = entry.MatClpConFallback;
            matItem.MoClp = entry.MoClpConFallback;
            matItem.Recalculate();
            _vm.RecalculateActiveMaterialFormulas();
            _vm.RecalculateTotals();
        }

        if (_currentCodigoEditor is not null)
        {
            // The commit below runs OnGridCellEditEnding, which copies the editor text into
            // Codigo; setting it here stops the partially typed search text from replacing the
            // chosen code.
            _currentCodigoEditor.Text = entry.Codigo;
        }

        ActiveMaterialesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        ActiveMaterialesGrid.CommitEdit(DataGridEditingUnit.Row, true);
    }

    private void OnVerResumenMaterialesClick(object sender, RoutedEventArgs e)
    {
        // El resumen usa la configuración de moneda del ViewModel (`MuestraUf` + `UfRate`).
        ChangeOrderMaterialsSummaryDialog.Show(this, _vm.Lineas, _vm.MuestraUf, _vm.UfRate);
    }


    /// <summary>
    /// Escape first closes an open autocomplete popup; only a second Escape asks to close the
    /// window.
    /// </summary>
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
        {
            if (AutocompletePopup.IsOpen)
            {
                AutocompletePopup.IsOpen = false;
                e.Handled = true;
                return;
            }

            e.Handled = true;
            RequestClose();
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        RequestClose();
    }

    /// <summary>
    /// Shared close path for Escape and Cancel. With changes, a three-way prompt offers save,
    /// discard or keep editing. A failed save shows the validation message and keeps the window
    /// open, and "keep editing" does nothing. _allowClose is set before DialogResult because
    /// assigning DialogResult closes the window and runs OnClosing.
    /// </summary>
    private void RequestClose()
    {
        if (_vm.HasChanges())
        {
            var result = AppMessageDialog.Show("Guardar cambios", "Ha realizado modificaciones en el adicional. ¿Desea guardar los cambios antes de salir?", "Guardar", "Salir sin guardar", "Continuar editando", true, false);
            if (result == AppMessageDialogResult.Primary)
            {
                if (_vm.TrySave(_draft))
                {
                    _allowClose = true;
                    DialogResult = true;
                }
                else if (!string.IsNullOrWhiteSpace(_vm.ValidationErrorMessage))
                {
                    WpfDialogService.Warning("Validación", _vm.ValidationErrorMessage);
                }
            }
            else if (result == AppMessageDialogResult.Secondary)
            {
                _allowClose = true;
                DialogResult = false;
            }
        }
        else
        {
            _allowClose = true;
            DialogResult = false;
        }
    }

    /// <summary>
    /// Catches closes that bypass RequestClose, such as the title-bar button. Once _allowClose is
    /// set it does nothing. Otherwise it repeats the save prompt and sets e.Cancel when the save
    /// fails or the user keeps editing.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_allowClose)
        {
            return;
        }

        if (_vm.HasChanges())
        {
            var result = AppMessageDialog.Show("Guardar cambios", "Ha realizado modificaciones en el adicional. ¿Desea guardar los cambios antes de salir?", "Guardar", "Salir sin guardar", "Continuar editando", true, false);
            if (result == AppMessageDialogResult.Primary)
            {
                if (_vm.TrySave(_draft))
                {
                    _allowClose = true;
                    DialogResult = true;
                }
                else
                {
                    e.Cancel = true;
                    if (!string.IsNullOrWhiteSpace(_vm.ValidationErrorMessage))
                    {
                        WpfDialogService.Warning("Validación", _vm.ValidationErrorMessage);
                    }
                }
            }
            else if (result == AppMessageDialogResult.Secondary)
            {
                _allowClose = true;
                DialogResult = false;
            }
            else
            {
                e.Cancel = true;
            }
        }
        else
        {
            // With no changes the window closes and DialogResult stays unset, so Show reports
            // false.
            _allowClose = true;
        }
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // A failed save shows the view model's message and leaves the window open. On success the
        // flag is set first so OnClosing does not prompt.
        if (_vm.TrySave(_draft))
        {
            _allowClose = true;
            DialogResult = true;
        }
        else if (!string.IsNullOrWhiteSpace(_vm.ValidationErrorMessage))
        {
            WpfDialogService.Warning("Validación", _vm.ValidationErrorMessage);
        }
    }

    /// <summary>
    /// Static entry point: builds the dialog, runs Configure before showing it, and blocks on
    /// ShowDialog. It returns true only when DialogResult was set to true, which every path in this
    /// class does right after a successful TrySave.
    /// </summary>
    public static bool Show(ChangeOrderRow oc, bool isNew, bool muestraUf = true, decimal ufRate = 0m, IEnumerable<ChangeOrderPartidaPickerItem>? contractPartidas = null, IEnumerable<CubicacionRow>? baseProjectCubicacion = null, IPriceBankStore? priceBankStore = null, BudgetProjectSession? session = null)
    {
        var dialog = new ChangeOrderEditorDialog(oc, muestraUf, ufRate, contractPartidas, baseProjectCubicacion, priceBankStore, session);
        dialog.Configure(isNew);
        return dialog.ShowDialog() == true;
    }

}
