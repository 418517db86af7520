/*
 * Switches the resource grid between a sector-matrix layout and a detail layout that has price, UF
 * and notes columns, and manages the sector value columns. ApplyGridMode is the entry point: it
 * adds or removes the fixed columns, rebinds the quantity column, swaps header styles through
 * SetSharedColumnHeaders, sets the footer strips and the navigation scope, and on first use in
 * matrix mode builds every sector column through InstantiateSectorColumns. Later visibility
 * changes go through UpdateSectorColumnsVisibility, which reuses those instances and asks
 * CalculateSectorVisibleCount how many leading slots to show. The _sectorColumns list keeps the
 * columns in slot order, and _zonaLibreVisibleCount grows from loaded formulas and from
 * EnsureSectorColumnVisible during editing. Focus and scroll resets go through the Dispatcher, so
 * they run after the grid has handled the column changes.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using MileTo.Wpf.Controls;

namespace MileTo.Wpf.Features.Cubicacion;

public partial class CubicacionView : UserControl, IInGridSearchable
{
    /// <summary>
    /// Binds the element's Width to the column's ActualWidth, so the element follows the column
    /// whenever it is resized or laid out again.
    /// </summary>
    private static void BindCellWidth(FrameworkElement cell, DataGridColumn column)
    {
        cell.SetBinding(FrameworkElement.WidthProperty, new Binding(nameof(DataGridColumn.ActualWidth)) { Source = column });
    }

    /// <summary>Foco de teclado en un TextBox dentro de una celda → la grilla está editando.</summary>
    private bool IsGridEditing()
    {
        // True only when keyboard focus is on a TextBox that sits inside a DataGridCell; a focused
        // TextBox elsewhere in the view does not count as editing.
        return Keyboard.FocusedElement is TextBox tb && FindParent<DataGridCell>(tb) != null;
    }

    /// <summary>
    /// Hands the visual-tree ancestor search to VisualTreeHelperSafe.FindAncestor.
    /// </summary>
    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
        return MileTo.Wpf.Infrastructure.VisualTreeHelperSafe.FindAncestor<T>(child);
    }

    /// <summary>
    /// Alterna los encabezados de las columnas fijas entre los títulos de texto
    /// ("CÓDIGO", "DESCRIPCIÓN", ...) y el estilo delgado sin texto.
    /// </summary>
    private void SetSharedColumnHeaders(bool thin)
    {
        // In normal mode the style stays null, and SetColumnHeader assigns that null. This clears
        // any thin style left on the text columns, so they fall back to the grid's default header
        // style.
        var thinHeaderStyle = thin ? (Style)FindResource("DataGridColumnHeader.Thin") : null;

        SetColumnHeader(this.CodigoColumn, thin, "CÓDIGO", thinHeaderStyle);
        SetColumnHeader(this.DescripcionColumn, thin, "DESCRIPCIÓN", thinHeaderStyle);

        if (thin)
        {
            // The template is cleared before the empty header is set; otherwise the partida
            // template from normal mode would still render inside the thin header.
            UnidadColumn.HeaderTemplate = null;
            SetColumnHeader(this.UnidadColumn, true, "", thinHeaderStyle);

            CantidadColumn.HeaderTemplate = null;
            SetColumnHeader(this.CantidadColumn, true, "", thinHeaderStyle);
        }
        else
        {
            // In normal mode Unidad and Cantidad get templated headers instead of text. Header is
            // set to null so the header content comes only from the template, and both columns
            // share the partida header style.
            var partidaHeaderStyle = (Style)FindResource("DataGridColumnHeader.PartidaHeader");
            UnidadColumn.HeaderTemplate = (DataTemplate)FindResource("HeaderTemplate.PartidaUnidad");
            UnidadColumn.Header = null;
            UnidadColumn.HeaderStyle = partidaHeaderStyle;
            CantidadColumn.HeaderTemplate = (DataTemplate)FindResource("HeaderTemplate.PartidaCantidad");
            CantidadColumn.Header = null;
            CantidadColumn.HeaderStyle = partidaHeaderStyle;
        }

        SetColumnHeader(MaterialPriceColumn, thin, "MAT $", thinHeaderStyle);
        SetColumnHeader(LaborPriceColumn, thin, "MO $", thinHeaderStyle);
        SetColumnHeader(TotalPriceColumn, thin, "$ UNIT", thinHeaderStyle);
        SetColumnHeader(SubtotalColumn, thin, "SUBTOTAL", thinHeaderStyle);
        SetColumnHeader(GgUtColumn, thin, "GG+UT", thinHeaderStyle);
        SetColumnHeader(UfUnitColumn, thin, "UF UNIT", thinHeaderStyle);
        SetColumnHeader(SubtotalUfColumn, thin, "SUBTOTAL UF", thinHeaderStyle);
        SetColumnHeader(ObservacionesColumn, thin, "OBSERVACIONES", thinHeaderStyle);
    }

    /// <summary>
    /// Thin mode blanks the text rather than setting it to null. thinStyle is null in normal mode,
    /// and assigning it removes a thin style applied earlier.
    /// </summary>
    private static void SetColumnHeader(DataGridColumn column, bool thin, string normalText, Style? thinStyle)
    {
        column.Header = thin ? string.Empty : normalText;
        column.HeaderStyle = thinStyle;
    }

    /// <summary>
    /// Cambia entre el modo de matriz por sectores y el modo detalle
    /// (columnas de precios, UF y observaciones).
    /// </summary>
    private void ApplyGridMode()
    {
        // The detail branch keeps the sector columns in the grid but collapsed, removes Código,
        // and inserts the price, UF and notes columns at fixed positions. It returns early, so
        // none of the matrix-mode setup below runs.
        if (Vm.IsDetailMode)
        {
            // En modo detalle las columnas de sector se ocultan.
            foreach (var sectorColumn in _sectorColumns)
            {
                sectorColumn.Visibility = Visibility.Collapsed;
            }

            this.ResourceGrid.Columns.Remove(this.CodigoColumn);

            // Each insert is guarded by Contains, so repeated calls never add the same column
            // twice. Indexes 4 to 10 are applied in ascending order, so each column lands right
            // after the one inserted before it, counted after Código has been removed.
            if (!this.ResourceGrid.Columns.Contains(MaterialPriceColumn))
            {
                this.ResourceGrid.Columns.Insert(4, MaterialPriceColumn);
            }

            if (!this.ResourceGrid.Columns.Contains(LaborPriceColumn))
            {
                this.ResourceGrid.Columns.Insert(5, LaborPriceColumn);
            }

            if (!this.ResourceGrid.Columns.Contains(TotalPriceColumn))
            {
                this.ResourceGrid.Columns.Insert(6, TotalPriceColumn);
            }

            if (!this.ResourceGrid.Columns.Contains(SubtotalColumn))
            {
                this.ResourceGrid.Columns.Insert(7, SubtotalColumn);
            }

            if (!this.ResourceGrid.Columns.Contains(GgUtColumn))
            {
                this.ResourceGrid.Columns.Insert(8, GgUtColumn);
            }

            if (!this.ResourceGrid.Columns.Contains(UfUnitColumn))
            {
                this.ResourceGrid.Columns.Insert(9, UfUnitColumn);
            }

            if (!this.ResourceGrid.Columns.Contains(SubtotalUfColumn))
            {
                this.ResourceGrid.Columns.Insert(10, SubtotalUfColumn);
            }

            if (!this.ResourceGrid.Columns.Contains(ObservacionesColumn))
            {
                // Observaciones is appended rather than inserted, so it ends up after the
                // collapsed sector columns at the far right.
                this.ResourceGrid.Columns.Add(ObservacionesColumn);
            }

            MaterialPriceColumn.Visibility = Visibility.Visible;
            LaborPriceColumn.Visibility = Visibility.Visible;
            TotalPriceColumn.Visibility = Visibility.Visible;
            SubtotalColumn.Visibility = Visibility.Visible;
            GgUtColumn.Visibility = Visibility.Visible;
            // The two UF grid columns and the matching ItemRow cells share one visibility taken
            // from MuestraUf, so the item row shows or hides the same UF values as the grid.
            var ufVisibility = Vm.MuestraUf ? Visibility.Visible : Visibility.Collapsed;
            UfUnitColumn.Visibility = ufVisibility;
            SubtotalUfColumn.Visibility = ufVisibility;
            this.ItemRowUfUnitCell.Visibility = ufVisibility;
            this.ItemRowSubtotalUfCell.Visibility = ufVisibility;

            ObservacionesColumn.Visibility = Visibility.Visible;
            IndexColumn.Visibility = Visibility.Visible;
            this.UnidadColumn.Visibility = Visibility.Visible;

            this.CantidadColumn.Visibility = Visibility.Visible;
            this.CantidadColumn.IsReadOnly = false;
            // Detail mode makes Cantidad editable. The two-way binding writes back on LostFocus,
            // and the format follows the current culture: under en-US, 1234.567 shows as 1,234.57
            // and 1234 shows as 1,234 with no decimals.
            this.CantidadColumn.Binding = new Binding(nameof(CubicacionRowVm.Cantidad))
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                StringFormat = "#,##0.##",
                ConverterCulture = System.Globalization.CultureInfo.CurrentCulture
            };

            // Column headers are hidden in detail mode, but the thin styles and blank texts are
            // still applied to the fixed columns.
            this.ResourceGrid.HeadersVisibility = DataGridHeadersVisibility.None;
            SetSharedColumnHeaders(thin: true);

            // Both modes freeze the first five columns of the current order. That order differs
            // between the modes because Código is removed in detail mode.
            this.ResourceGrid.FrozenColumnCount = 5;

            SetBottomChromeVisible(showTotals: true, showStatus: false);

            // Detail mode passes a null scope. Matrix mode instead installs a predicate that
            // limits Excel-style navigation to visible, editable columns other than the index
            // column.
            MileTo.Wpf.Infrastructure.DataGridExcelNavigation.SetColumnScope(this.ResourceGrid, null);
            return;
        }

        // This must be read before the removals below: the presence of MaterialPriceColumn is how
        // the code tells that the previous mode was detail mode.
        var wasDetailMode = this.ResourceGrid.Columns.Contains(MaterialPriceColumn);

        // Remove does nothing for a column that is not in the collection, so this sequence also
        // works when detail mode was never shown.
        this.ResourceGrid.Columns.Remove(MaterialPriceColumn);
        this.ResourceGrid.Columns.Remove(LaborPriceColumn);
        this.ResourceGrid.Columns.Remove(TotalPriceColumn);
        this.ResourceGrid.Columns.Remove(SubtotalColumn);
        this.ResourceGrid.Columns.Remove(GgUtColumn);
        this.ResourceGrid.Columns.Remove(UfUnitColumn);
        this.ResourceGrid.Columns.Remove(SubtotalUfColumn);
        this.ResourceGrid.Columns.Remove(ObservacionesColumn);

        if (!this.ResourceGrid.Columns.Contains(this.CodigoColumn))
        {
            // Código goes back at position 1, right after the first column.
            this.ResourceGrid.Columns.Insert(1, this.CodigoColumn);
        }

        this.CodigoColumn.Visibility = Visibility.Visible;

        IndexColumn.Visibility = Visibility.Visible;
        IndexColumn.Header = "#";

        this.UnidadColumn.Visibility = Visibility.Visible;
        // Matrix mode shows Unidad and Cantidad read-only. Cantidad is rebound to CantidadDisplay,
        // which replaces the editable Cantidad binding used in detail mode.
        this.UnidadColumn.IsReadOnly = true;

        this.CantidadColumn.Visibility = Visibility.Visible;
        this.CantidadColumn.IsReadOnly = true;
        this.CantidadColumn.Binding = new Binding(nameof(CubicacionRowVm.CantidadDisplay));

        this.ResourceGrid.HeadersVisibility = DataGridHeadersVisibility.Column;
        SetSharedColumnHeaders(thin: false);

        // Se cancela cualquier selección de formula-pick pendiente al
        // cambiar de modo para no heredar un estado inconsistente.
        CancelCantPick();
        _cantEditingStarted = false;

        this.ResourceGrid.FrozenColumnCount = 5;

        // Matrix mode shows both footer strips, and each strip then follows HasPartida.
        SetBottomChromeVisible(showTotals: true, showStatus: true);

        // Sector columns are built only once. Later calls reuse them and only recompute which
        // slots are visible.
        if (this._sectorColumns.Count > 0)
        {
            UpdateSectorColumnsVisibility();
            // Al volver del modo detalle: scroll a la izquierda y foco en la
            // primera celda si la grilla no tiene foco.
            if (wasDetailMode)
            {
                // The scroll reset runs now and once more inside the deferred callback, after the
                // grid has processed the column changes.
                ResetGridHorizontalScroll();
                Dispatcher.BeginInvoke(() =>
                {
                    ResetGridHorizontalScroll();
                    // Focus moves to row 0 only when the view is still in sector-matrix mode, has
                    // rows, and has no focus inside the grid. The target is the first visible
                    // editable column; if there is none, it is the first visible column.
                    if (Vm.IsSectorMatrixMode && this.ResourceGrid.Items.Count > 0 && !this.ResourceGrid.IsKeyboardFocusWithin)
                    {
                        var first = this.ResourceGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible && !c.IsReadOnly)
                            ?? this.ResourceGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible);
                        if (first != null)
                        {
                            MileTo.Wpf.Infrastructure.DataGridExcelNavigation.FocusCell(this.ResourceGrid, 0, first);
                        }
                    }
                }, System.Windows.Threading.DispatcherPriority.Input);
            }
            return;
        }

        // On the first matrix-mode pass, the visible count is computed before the sector columns
        // are created so it can be applied while they are built.
        ResetGridHorizontalScroll();

        var visibleCount = CalculateSectorVisibleCount();

        var sectorHeaderStyle = (Style)FindResource("DataGridColumnHeader.CasillasGeneral");

        // Builds all MaximumSectorCount columns at once; the count only decides which of them
        // start visible.
        InstantiateSectorColumns(visibleCount, sectorHeaderStyle);

        // The navigation scope covers visible, editable columns other than IndexColumn, so
        // keyboard movement skips collapsed sector slots and read-only columns.
        MileTo.Wpf.Infrastructure.DataGridExcelNavigation.SetColumnScope(
            this.ResourceGrid,
            col => !col.IsReadOnly && !object.ReferenceEquals(col, this.IndexColumn) && col.Visibility == Visibility.Visible);

        Dispatcher.BeginInvoke(() =>
        {
            ResetGridHorizontalScroll();
            // This is the same deferred scroll reset and first-cell focus as in the
            // return-from-detail path above.
            if (Vm.IsSectorMatrixMode && this.ResourceGrid.Items.Count > 0 && !this.ResourceGrid.IsKeyboardFocusWithin)
            {
                var first = this.ResourceGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible && !c.IsReadOnly)
                    ?? this.ResourceGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible);
                if (first != null)
                {
                    MileTo.Wpf.Infrastructure.DataGridExcelNavigation.FocusCell(this.ResourceGrid, 0, first);
                }
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Cuántas columnas "0","1",... mostrar: hasta el último encabezado con texto o la
    /// columna más lejana con una fórmula cargada. En "zona libre" se aplica un
    /// mínimo de 25 y un máximo de 400.
    /// </summary>
    private int CalculateSectorVisibleCount()
    {
        // lastNonEmpty ends as one past the last non-blank header. For example, headers "A", "",
        // "C", "" give 3; blank headers after it do not count.
        var lastNonEmpty = 0;
        for (var i = 0; i < this.Vm.VisibleSectorHeaders.Count; i++)
        {
            if (!string.IsNullOrWhiteSpace(this.Vm.VisibleSectorHeaders[i]))
            {
                lastNonEmpty = i + 1;
            }
        }

        // A value of -1 means no row has a formula. Otherwise it is the highest slot that holds a
        // row's last non-blank expression. Each row is scanned from the end and stops at its first
        // non-blank entry.
        var highestByFormula = -1;
        if (this.Vm.Rows != null)
        {
            foreach (var row in this.Vm.Rows)
            {
                var src = row.Source;
                // Rows without a Source or without QtyExpressions are skipped.
                if (src?.QtyExpressions is not { } exprs)
                {
                    continue;
                }
                for (var i = exprs.Length - 1; i >= 0; i--)
                {
                    if (!string.IsNullOrWhiteSpace(exprs[i]))
                    {
                        if (i > highestByFormula)
                        {
                            highestByFormula = i;
                        }
                        break;
                    }
                }
            }
        }

        // Dejamos siempre un colchón de 10 columnas para el espacio en blanco al foco o edición
        if (highestByFormula >= 0 && highestByFormula + 1 > this._zonaLibreVisibleCount)
        {
            // Example: with a count of 25 and a formula in slot 30, 31 > 25, so the count becomes
            // min(MaximumSectorCount, 41). A formula inside the current count leaves it unchanged.
            // This update also runs outside free-zone mode.
            this._zonaLibreVisibleCount = Math.Min(CubicacionViewModel.MaximumSectorCount, highestByFormula + 11); // +10 extra de colchón
        }

        // Outside free-zone mode the result is the larger of the header extent and the formula
        // extent. For example, headers up to slot 5 and a formula in slot 8 give max(6, 9) = 9;
        // with neither, the result is 0.
        if (!this.Vm.IsZonaLibreMode)
        {
            return Math.Max(lastNonEmpty, highestByFormula + 1);
        }

        // Free-zone mode ignores lastNonEmpty and uses the stored count, clamped to at least 25
        // and at most MaximumSectorCount.
        return Math.Clamp(this._zonaLibreVisibleCount, 25, CubicacionViewModel.MaximumSectorCount);
    }

    /// <summary>
    /// Solo cambia la visibilidad de las columnas "0","1",... — la cantidad de
    /// instancias nunca cambia (la matriz de detalle se mantiene de 0 a 399).
    /// </summary>
    private void UpdateSectorColumnsVisibility()
    {
        // There is nothing to update until InstantiateSectorColumns has built the columns.
        if (this._sectorColumns.Count == 0)
        {
            return;
        }

        var visibleCount = CalculateSectorVisibleCount();

        var sectorHeaderStyle = (Style)FindResource("DataGridColumnHeader.CasillasGeneral");
        var zebraHeaderStyle = (Style)FindResource("DataGridColumnHeader.CasillasZebra");
        
        // The _sectorColumns index equals the slot number because the columns are added in slot
        // order. Each property is written only when its value differs, which avoids needless
        // change notifications across hundreds of columns.
        for (var i = 0; i < this._sectorColumns.Count; i++)
        {
            var column = this._sectorColumns[i];
            var isVisibleSlot = i < visibleCount;

            var newVisibility = isVisibleSlot ? Visibility.Visible : Visibility.Collapsed;
            if (column.Visibility != newVisibility)
            {
                column.Visibility = newVisibility;
            }

            // Even slots use the zebra header style, which matches the even-slot cell backgrounds
            // set in InstantiateSectorColumns.
            var zebraStyle = i % 2 == 0 ? zebraHeaderStyle : sectorHeaderStyle;
            if (!object.ReferenceEquals(column.HeaderStyle, zebraStyle))
            {
                column.HeaderStyle = zebraStyle;
            }

            if (isVisibleSlot)
            {
                var currentText = i < Vm.VisibleSectorHeaders.Count ? Vm.VisibleSectorHeaders[i] : string.Empty;
                // Header text is changed in place on the StackPanel and TextBlock built during
                // instantiation. Headers of any other shape are left alone, and hidden slots keep
                // their old text until they become visible.
                if (column.Header is StackPanel sp && sp.Children.Count > 0 && sp.Children[0] is TextBlock tb)
                {
                    if (tb.Text != currentText)
                    {
                        tb.Text = currentText;
                        sp.ToolTip = string.IsNullOrEmpty(currentText) ? null : currentText;
                    }
                }
            }
        }

        // Actualizar el alcance de navegación para que el Enter respete los nuevos límites ocultos
        MileTo.Wpf.Infrastructure.DataGridExcelNavigation.SetColumnScope(
            this.ResourceGrid,
            col => !col.IsReadOnly && !object.ReferenceEquals(col, this.IndexColumn) && col.Visibility == Visibility.Visible);
    }

    /// <summary>
    /// Instancia las 400 columnas de sector (ranuras 0..399); solo las primeras
    /// <paramref name="visibleCount"/> quedan visibles.
    /// </summary>
    private void InstantiateSectorColumns(int visibleCount, Style sectorHeaderStyle)
    {
        // These shared styles and brushes are created or looked up once and reused by every
        // column; only the cell style is built per slot.
        var readCellStyle = new Style(typeof(TextBlock));
        readCellStyle.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right));
        readCellStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(2, 0, 4, 0)));
        readCellStyle.Setters.Add(new Setter(TextBlock.FontFamilyProperty, FindResource("Font.Mono")));
        readCellStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 9.5));

        // The editing TextBox style derives from the grid's transparent edit style and
        // right-aligns text, like the read-only cell view.
        var editCellStyle = (Style)FindResource("DataGrid.CellEditTransparent");
        var editStyle = new Style(typeof(TextBox), editCellStyle);
        editStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
        editStyle.Setters.Add(new Setter(Control.FontSizeProperty, 9.5));
        editStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(2, 0, 4, 0)));
        editStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        editStyle.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));

        var excelCellStyle = (Style)FindResource("DataGridCell.Excel");
        var surfaceBrush = (System.Windows.Media.Brush)FindResource("Brush.Surface");
        var chapterBrush = (System.Windows.Media.Brush)FindResource("Brush.ChapterRowBg");
        var accentBorderBrush = (System.Windows.Media.Brush)FindResource("Brush.BlueSoft");
        var accentForeground = (System.Windows.Media.Brush)FindResource("Brush.Blue");
        var zebraHeaderStyle = (Style)FindResource("DataGridColumnHeader.CasillasZebra");

        // Creates one column per slot, from 0 to MaximumSectorCount - 1.
        for (var i = 0; i < CubicacionViewModel.MaximumSectorCount; i++)
        {
            var slotIndex = i;
            var headerText = i < Vm.VisibleSectorHeaders.Count ? Vm.VisibleSectorHeaders[i] : string.Empty;
            var isVisibleSlot = i < visibleCount;

            // The header is a StackPanel holding one TextBlock. UpdateSectorColumnsVisibility
            // relies on this shape to change the text later.
            var headerTextBlock = new StackPanel
            {
                ToolTip = string.IsNullOrEmpty(headerText) ? null : headerText,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        Text = headerText,
                        FontSize = 9.5,
                        FontWeight = FontWeights.SemiBold,
                        MaxWidth = 50,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        TextWrapping = TextWrapping.NoWrap,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };


            var isZebraSlot = i % 2 == 0;
            var cellStyle = new Style(typeof(DataGridCell), excelCellStyle);
            // Even slots get the chapter-row brush and odd slots the surface brush, which produces
            // the zebra pattern across the sector columns.
            System.Windows.Media.Brush cellBackground = isZebraSlot ? chapterBrush : surfaceBrush;
            cellStyle.Setters.Add(new Setter(Control.BackgroundProperty, cellBackground));

            var editableTrigger = new Trigger
            {
                Property = DataGridCell.IsReadOnlyProperty,
                Value = false
            };
            // The same brush is set for both IsReadOnly values, so the zebra background holds in
            // either state, ahead of any IsReadOnly background trigger in the base Excel cell
            // style.
            editableTrigger.Setters.Add(new Setter(Control.BackgroundProperty, cellBackground));
            cellStyle.Triggers.Add(editableTrigger);

            var readOnlyTrigger = new Trigger
            {
                Property = DataGridCell.IsReadOnlyProperty,
                Value = true
            };
            readOnlyTrigger.Setters.Add(new Setter(Control.BackgroundProperty, cellBackground));
            cellStyle.Triggers.Add(readOnlyTrigger);

            var conv = MileTo.Wpf.Converters.SectorPickOffsetEqualsConverter.Instance;
            // The cell is highlighted while the row's FormulaPickTargetOffsets contains this slot, as
            // decided by the converter with the slot as its parameter. This trigger is added last
            // so it takes precedence over the background triggers above.
            var pickTrigger = new DataTrigger
            {
                Binding = new Binding(nameof(CubicacionRowVm.FormulaPickTargetOffsets))
                {
                    Converter = conv,
                    ConverterParameter = slotIndex
                },
                Value = true
            };
            // While the slot is picked, the cell gets the soft blue background and a 2-pixel blue
            // border.
            pickTrigger.Setters.Add(new Setter(Control.BackgroundProperty, accentBorderBrush));
            pickTrigger.Setters.Add(new Setter(Control.BorderBrushProperty, accentForeground));
            pickTrigger.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));
            cellStyle.Triggers.Add(pickTrigger);

            // Values bind two-way to SectorValues[slot] and commit on LostFocus. The read-only
            // view shows SectorDisplayValues[slot] through DisplayBinding.
            var column = new MileTo.Wpf.Controls.DisplayBindingTextColumn
            {
                Header = headerTextBlock,
                HeaderStyle = isZebraSlot ? zebraHeaderStyle : sectorHeaderStyle,
                SectorSlot = slotIndex,
                Width = 54,
                MinWidth = 48,
                CanUserResize = true,
                CanUserSort = false,
                Visibility = isVisibleSlot ? Visibility.Visible : Visibility.Collapsed,
                Binding = new Binding($"{nameof(CubicacionRowVm.SectorValues)}[{slotIndex}]")
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
                },
                DisplayBinding = new Binding($"{nameof(CubicacionRowVm.SectorDisplayValues)}[{slotIndex}]"),
                ElementStyle = readCellStyle,
                EditingElementStyle = editStyle,
                CellStyle = cellStyle
            };


            // Each column is added to the grid and to _sectorColumns in the same order, so
            // position i in the list holds slot i.
            this.ResourceGrid.Columns.Add(column);
            this._sectorColumns.Add(column);
        }
    }

    /// <summary>
    /// En "zona libre", si el usuario edita una casilla cerca del borde derecho de
    /// las columnas visibles, se abren más columnas (hasta 400). Nunca encoge.
    /// </summary>
    internal void EnsureSectorColumnVisible(int slot)
    {
        // Only free-zone mode grows the columns; negative slots are ignored.
        if (!this.Vm.IsZonaLibreMode || slot < 0)
        {
            return;
        }

        // Growth starts when the slot is within 3 of the right edge. With a count of 25 and slot
        // 22, 22 >= 22, and the count becomes min(MaximumSectorCount, max(32, 40)) = 40. For slot
        // 60 the slot + 10 term wins and gives 70.
        if (slot >= this._zonaLibreVisibleCount - 3 && this._zonaLibreVisibleCount < CubicacionViewModel.MaximumSectorCount)
        {
            this._zonaLibreVisibleCount = Math.Min(CubicacionViewModel.MaximumSectorCount, Math.Max(slot + 10, this._zonaLibreVisibleCount + 15));
            // This recomputes the count through CalculateSectorVisibleCount, which applies the 25
            // minimum and the upper limit to the new count.
            UpdateSectorColumnsVisibility();
        }
    }

    private void ResetGridHorizontalScroll()
    {
        // Scrolls the DataGrid's inner ScrollViewer to the left edge. When ItemRowHost uses a
        // TranslateTransform, its horizontal offset is zeroed as well.
        MileTo.Wpf.Infrastructure.DataGridExcelNavigation.FindVisualChild<ScrollViewer>(ResourceGrid)?.ScrollToHorizontalOffset(0);

        if (ItemRowHost.RenderTransform is TranslateTransform translateTransform)
        {
            translateTransform.X = 0;
        }

        // The reset is repeated at Loaded priority, which runs after the dispatcher's layout and
        // render work, so it also holds once the grid has laid out its changed columns.
        Dispatcher.BeginInvoke(() =>
        {
            var viewer = MileTo.Wpf.Infrastructure.DataGridExcelNavigation.FindVisualChild<ScrollViewer>(ResourceGrid);

            viewer?.ScrollToHorizontalOffset(0);

            if (ItemRowHost.RenderTransform is TranslateTransform t)
            {
                t.X = 0;
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Muestra u oculta los dos strips al pie; cuando se muestran, su
    /// visibilidad sigue a HasPartida.
    /// </summary>
    private void SetBottomChromeVisible(bool showTotals, bool showStatus)
    {
        // A shown strip is bound to HasPartida through the BoolToVisibility converter. A hidden
        // strip has that binding cleared before it is collapsed, so later HasPartida changes do
        // not show it again.
        var boolToVisibility = (IValueConverter)FindResource("BoolToVisibility");
        if (showTotals)
        {
            TotalsBar.SetBinding(UIElement.VisibilityProperty, new Binding("HasPartida") { Converter = boolToVisibility });
        }
        else
        {
            BindingOperations.ClearBinding(TotalsBar, UIElement.VisibilityProperty);
            TotalsBar.Visibility = Visibility.Collapsed;
        }

        if (showStatus)
        {
            StatusBar.SetBinding(UIElement.VisibilityProperty, new Binding("HasPartida") { Converter = boolToVisibility });
        }
        else
        {
            BindingOperations.ClearBinding(StatusBar, UIElement.VisibilityProperty);
            StatusBar.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Lleva el foco a la columna "Código" de la fila indicada.</summary>
    private void FocusCodigoColumn(object row)
    {
        // The focus change is deferred to Input priority, so it runs after the current call
        // returns. A null row, or a row not found in Items (index -1), is ignored.
        Dispatcher.BeginInvoke(() =>
        {
            if (row == null)
            {
                return;
            }

            var index = this.ResourceGrid.Items.IndexOf(row);
            if (index >= 0)
            {
                MileTo.Wpf.Infrastructure.DataGridExcelNavigation.FocusCell(this.ResourceGrid, index, this.CodigoColumn);
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }
}
