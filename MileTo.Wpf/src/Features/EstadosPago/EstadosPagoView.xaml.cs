namespace MileTo.Wpf.Features.EstadosPago;

/// <summary>
/// Vista de Estados de pago por avance física. Codebehind mínimo: sólo los
/// handlers de comportamiento del panel lateral (fijación al layout), el
/// autoseleccionado del contenido al enfocar una celda y la navegación tipo
/// grilla por el teclado. La ÚNICA vía de actualización del avance es
/// <c>OnAvanceCellLostFocus</c>, que empuja el texto de la celda a la fuente
/// al perder el foco. Ningún cálculo va aquí: corresponde a los servicios de
/// Application y Domain.
/// </summary>
public partial class EstadosPagoView : System.Windows.Controls.UserControl
{
    public EstadosPagoView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Fija el panel lateral verticalmente dentro del viewport del
    /// ScrollViewer que envuelve el render. El offset del scroll se proyecta a
    /// coordenadas propias del panel y se acota al rango en el que el panel
    /// sigue dentro de la columna: al llegar al borde inferior de esa columna
    /// deja de moverse y el final de las partidas no queda tapado.
    /// </summary>
    private void OnPagoScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
    {
        if (PagoAside == null || PagoColumns == null || PagoScroll == null)
        {
            return;
        }

        // Estado neutro: se libera la transform anterior hasta medir.
        PagoAside.RenderTransform = null;

        // The sticky panel is cleared before any early exit, so a stale offset never survives a
        // layout change, a hidden panel or a viewport that has become too short.
        if (!(PagoScroll.Content is System.Windows.FrameworkElement content)
            || !PagoAside.IsVisible
            || PagoAside.ActualHeight <= 0
            || PagoColumns.ActualHeight <= 0)
        {
            return;
        }

        double viewport = PagoScroll.ViewportHeight;
        // A panel about as tall as the viewport is not pinned. The 4-unit margin keeps a panel
        // that would barely fit from oscillating while scrolling.
        if (viewport <= 0 || PagoAside.ActualHeight >= viewport - 4)
        {
            return;
        }

        // Coordenadas del panel y de las columnas dentro del contenido scrolleable.
        System.Windows.Point asideRel = PagoAside.TranslatePoint(
            new System.Windows.Point(0, 0), content);
        System.Windows.Point columnsRel = PagoColumns.TranslatePoint(
            new System.Windows.Point(0, 0), content);

        double topLimit = asideRel.Y;                                 // inicio del panel
        double bottomLimit = columnsRel.Y + PagoColumns.ActualHeight; // fin de columna
        // Worked example: panel top at 100, columns ending at 900, panel height 300 gives maxShift
        // 500. An offset of 400 shifts the panel by 300, and an offset of 800 is clamped to 500,
        // so the panel bottom stops at 900.
        double maxShift = System.Math.Max(0, bottomLimit - topLimit - PagoAside.ActualHeight);

        // The offset is measured from the panel's own top, so pinning starts only once the panel's
        // top edge has scrolled out of view.
        double shift = PagoScroll.VerticalOffset - topLimit;
        if (shift <= 0)
        {
            return; // columna entera arriba: el panel arranca alineado arriba
        }

        if (shift > maxShift)
        {
            shift = maxShift; // bloqueado al borde inferior de la columna
        }

        PagoAside.RenderTransform = new System.Windows.Media.TranslateTransform(0, shift);
    }

    /// <summary>
    /// Al enfocar una celda de avance se resalta todo el número: así
    /// [Ctrl]+[V] reemplaza el valor sin rearmar la selección. Aplica sólo a
    /// las celdas del render (las únicas con estilo propio), no a otros TextBox.
    /// </summary>
    private void OnAvanceCellGotKeyboardFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.TextBox box)
        {
            box.SelectAll();
        }
    }

    /// <summary>
    /// Única vía de actualización del avance de la partida (perder foco =
    /// actualizar). Cuando el campo quedó sin ningún dígito toma el valor por
    /// defecto y muestra 0: vacío/"0" es la representación del valor por
    /// defecto, no un valor distinto. Luego se fuerza una sola vez el
    /// UpdateSource del binding.
    /// </summary>
    private void OnAvanceCellLostFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        // Focus can be lost while the cell is being unloaded or torn out of the visual tree.
        // Pushing to the source at that point would write into a partida that is being rebuilt.
        if (!(sender is System.Windows.Controls.TextBox box) || !box.IsLoaded || !box.IsVisible
            || System.Windows.PresentationSource.FromVisual(box) == null)
        {
            return;
        }

        if (!(box.DataContext is EstadoPagoPartidaVm partida) || partida.IsDisposed)
        {
            return;
        }

        // Durante la carga, sin proyecto, sin permiso de edición o mientras se
        // deshace/rehace no se re-escribe el valor.
        if (DataContext is EstadosPagoViewModel pagos
            && (pagos.IsLoading || !pagos.HasProject || !pagos.CanEdit || (pagos.UndoService?.IsUndoingOrRedoing ?? false)))
        {
            return;
        }

        // Sólo texto sin ningún dígito toma formato por defecto (0); el resto
        // queda EXACTAMENTE como quedó.
        bool tieneDigito = false;
        // Any text with at least one digit is pushed unchanged, including partial input such as
        // "1,". Converting or rejecting it is left to the binding.
        string texto = box.Text ?? "";
        for (int i = 0; i < texto.Length; i++)
        {
            if (char.IsDigit(texto[i]))
            {
                tieneDigito = true;
                break;
            }
        }

        if (!tieneDigito)
        {
            box.Text = "0";
        }

        // This explicit UpdateSource runs after the zero default, so an emptied cell stores the
        // default value rather than an empty string.
        box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
    }

    /// <summary>
    /// Clic simple sobre una celda de avance: la da foco y la selecciona por
    /// completo ⇒ se sobrescribe de entrada, sin tener que seleccionar a mano.
    /// El clic doble no selecciona todo: deja el cursor al final del texto.
    /// </summary>
    private void OnAvanceCellPreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!(sender is System.Windows.Controls.TextBox box) || !box.IsEnabled)
        {
            return;
        }

        if (e.ClickCount >= 2)
        {
            // Doble clic: foco sin selección, cursor al final del texto.
            box.Focus();
            box.SelectionLength = 0;
            box.CaretIndex = box.Text?.Length ?? 0;
            e.Handled = true;
        }
        else
        {
            // Clic simple: foco + todo seleccionado. Si ya estaba enfocada no
            // llega un GotKeyboardFocus nuevo: se selecciona acá.
            if (!box.IsKeyboardFocused)
            {
                box.Focus();
            }
            box.SelectAll();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Navegación tipo grilla sobre las celdas de avance: [Enter] confirma y
    /// baja una fila ([Shift]+[Enter] sube); [↑]/[↓] van de a una fila y
    /// [RePág]/[AvPág] de a diez dentro de la misma columna;
    /// [Ctrl]+[Inicio]/[Fin] saltan a la primera/última celda de la columna;
    /// [Tab] sigue el orden de las celdas. [Esc] descarta la edición en curso;
    /// [Ctrl]+[Z] descarta la edición en curso o, si no la hay, deshace;
    /// [Ctrl]+[Y] y [Ctrl]+[Shift]+[Z] rehacen.
    /// </summary>
    private void OnAvanceCellPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (!(sender is System.Windows.Controls.TextBox box) || !box.IsEnabled)
        {
            return;
        }

        // Las combinaciones con Alt siguen su curso.
        if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) != 0)
        {
            return;
        }

        // The cell list is rebuilt on every key press, so rows added, removed or disabled since
        // the last key are always reflected. The cost grows with the size of the visual tree.
        var celdas = CollectAvanceBoxes();
        int i = celdas.FindIndex(b => ReferenceEquals(b, box));
        if (i < 0)
        {
            return;
        }

        bool ctrl = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0;
        bool shift = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0;

        if (e.Key == System.Windows.Input.Key.Escape)
        {
            // Esc: la celda vuelve al valor de la fuente.
            e.Handled = true;
            box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateTarget();
            box.SelectAll();
            return;
        }

        if (ctrl && !shift && e.Key == System.Windows.Input.Key.Z)
        {
            // Ctrl+Z = DESHACER.
            e.Handled = true;

            // Si la celda tiene una edición en curso, primero se descarta esa
            // edición; sólo con la celda en su valor original se deshace.
            var binding = box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
            // Cells in grid column 6 are bound to CantidadMes and all other cells to AvanceMes.
            // The comparison text must be formatted with the same current culture the binding
            // displays.
            string original = box.DataContext is EstadoPagoPartidaVm vm
                ? (System.Windows.Controls.Grid.GetColumn(box) == 6
                    ? vm.CantidadMes.ToString(System.Globalization.CultureInfo.CurrentCulture)
                    : vm.AvanceMes.ToString(System.Globalization.CultureInfo.CurrentCulture))
                : "";
            // Only a cell that matches its source is undone at the shell level. A first Ctrl+Z on
            // a dirty cell just reverts the text, and a second Ctrl+Z undoes.
            if (!string.Equals(box.Text?.Trim(), original.Trim(), System.StringComparison.OrdinalIgnoreCase))
            {
                // Edición en curso: cae al valor confirmado de la fuente.
                binding?.UpdateTarget();
                box.SelectAll();
                return;
            }

            // Original alcanzado: se deja de editar la celda y se deshace.
            System.Windows.Input.Keyboard.ClearFocus();
            MileTo.Wpf.Infrastructure.ShellNotificationService.RequestUndo?.Invoke();
            return;
        }

        if ((ctrl && !shift && e.Key == System.Windows.Input.Key.Y)
            || (ctrl && shift && e.Key == System.Windows.Input.Key.Z))
        {
            // Ctrl+Y / Ctrl+Shift+Z = REHACER.
            e.Handled = true;
            // Redo clears focus first for the same reason as undo.
            System.Windows.Input.Keyboard.ClearFocus();
            MileTo.Wpf.Infrastructure.ShellNotificationService.RequestRedo?.Invoke();
            return;
        }

        if (e.Key == System.Windows.Input.Key.Tab)
        {
            // At the first or last cell, Tab is left unhandled, so focus can leave the table
            // through normal tab order.
            int destino = shift ? i - 1 : i + 1;
            if (destino >= 0 && destino < celdas.Count)
            {
                e.Handled = true;
                MoveAvanceCell(celdas[destino]);
            }
            return;
        }

        // Only Ctrl+Home and Ctrl+End are handled here. Other Ctrl combinations, such as copy and
        // paste, reach the TextBox.
        if (ctrl && e.Key != System.Windows.Input.Key.Home && e.Key != System.Windows.Input.Key.End)
        {
            return; // combinaciones ajenas siguen su curso
        }

        int col = System.Windows.Controls.Grid.GetColumn(box);

        // Las celdas de una misma columna del render.
        var cabeza = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(celdas, b => System.Windows.Controls.Grid.GetColumn(b) == col));
        int j = cabeza.FindIndex(b => ReferenceEquals(b, box));
        if (j < 0)
        {
            return;
        }

        int k;
        if (ctrl && e.Key == System.Windows.Input.Key.Home)
        {
            // Primera celda de la columna.
            k = 0;
        }
        else if (ctrl && e.Key == System.Windows.Input.Key.End)
        {
            // Última celda de la columna.
            k = cabeza.Count - 1;
        }
        else if (e.Key == System.Windows.Input.Key.Up)
        {
            k = j - 1;
        }
        else if (e.Key == System.Windows.Input.Key.Down)
        {
            k = j + 1;
        }
        else if (e.Key == System.Windows.Input.Key.Enter)
        {
            k = shift ? j - 1 : j + 1;
        }
        else if (e.Key == System.Windows.Input.Key.PageUp)
        {
            // Diez partidas hacia arriba, clampeado al límite.
            k = System.Math.Max(0, j - 10);
        }
        else if (e.Key == System.Windows.Input.Key.PageDown)
        {
            // Diez partidas hacia abajo, clampeado al límite.
            k = System.Math.Min(cabeza.Count - 1, j + 10);
        }
        else
        {
            return;
        }

        // Arrow keys and Enter are swallowed even at the first or last row. The caret stays put,
        // and Enter never inserts text.
        e.Handled = true;
        if (k >= 0 && k < cabeza.Count)
        {
            MoveAvanceCell(cabeza[k]);
        }
    }

    private void OnAvanceCellPreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        if (!(sender is System.Windows.Controls.TextBox box) || !box.IsEnabled || string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        // Sólo se admiten dígitos y separadores decimales.
        foreach (char c in e.Text)
        {
            // If any character is rejected, the whole composition is discarded, including
            // pasted-as-typed text that mixes digits and letters.
            if (!char.IsDigit(c) && c != ',' && c != '.')
            {
                e.Handled = true;
                return;
            }
        }

        // Coma o punto se traducen al separador decimal de la cultura actual,
        // insertado en la posición del cursor o reemplazando la selección.
        if (e.Text != "," && e.Text != ".")
        {
            return;
        }

        string sep = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        // If the culture reports an empty separator, a point is used instead. Only the first
        // character of a multi-character separator is inserted.
        char casa = sep.Length > 0 ? sep[0] : '.';

        e.Handled = true;
        int pos = box.SelectionStart;
        // The selection is removed before checking for an existing separator. Replacing a
        // selection that contains the only separator therefore still works, while a second
        // separator is refused.
        string nuevo = box.Text.Remove(pos, box.SelectionLength);
        // When a separator is already present, the key is consumed and the text is left unchanged.
        if (nuevo.IndexOf(casa) >= 0)
        {
            return; // ya tiene separador decimal
        }

        box.Text = nuevo.Insert(pos, casa.ToString());
        box.CaretIndex = pos + 1;
        box.SelectionLength = 0;
    }

    private static void MoveAvanceCell(System.Windows.Controls.TextBox box)
    {
        box.Focus();
        box.SelectAll();
        box.BringIntoView();
    }

    /// <summary>
    /// Celdas de edición habilitadas: TextBox cuyo contexto es una partida.
    /// Orden de árbol = orden visual (fila por fila).
    /// </summary>
    private System.Collections.Generic.List<System.Windows.Controls.TextBox> CollectAvanceBoxes()
    {
        var boxes = new System.Collections.Generic.List<System.Windows.Controls.TextBox>();
        CollectAvanceBoxes(this, boxes);
        return boxes;
    }

    private static void CollectAvanceBoxes(System.Windows.DependencyObject node, System.Collections.Generic.List<System.Windows.Controls.TextBox> boxes)
    {
        int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < n; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(node, i);
            // Disabled cells are excluded, so Tab and arrow navigation skip them. The recursion
            // still descends into every child, including non-matching TextBox elements.
            if (child is System.Windows.Controls.TextBox box && box.DataContext is EstadoPagoPartidaVm && box.IsEnabled)
            {
                boxes.Add(box);
            }

            CollectAvanceBoxes(child, boxes);
        }
    }
}
