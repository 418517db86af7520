/*
 * Runs a window that either edits an existing price-list material in place or adds a new one
 * through the view model. The constructor fills the fields from the given item or from the initial
 * code, description and unit, and wires keyboard and mouse handlers on the inputs. On load, focus
 * goes to the first blank field among code and description, otherwise to the material price.
 * Guardar validates, parses both prices and then branches: with an item it updates that item and
 * calls ActualizarPrecioEnSesion, and without one it calls AgregarMaterial.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MileTo.Wpf.Features.Cubicacion;

public partial class PrecioListaEditarDialog : Window
{
    private readonly PrecioListaResumenVm vm;
    private readonly PrecioListaMaterialVm? initialItem;
    public string? CodigoCreado { get; private set; }
    public PrecioListaEditarDialog(PrecioListaResumenVm vm, PrecioListaMaterialVm? initialItem = null, string? initialCodigo = null, string? initialDescripcion = null, string? initialUnidad = null)
    {
        InitializeComponent();
        this.vm = vm;
        this.initialItem = initialItem;
        FechaPicker.SelectedDate = DateTime.Today;
        // A given item fills the fields, and Guardar then edits it instead of adding a material.
        if (initialItem != null)
        {
            // The item's values replace any initial code, description or unit that was passed in.
            initialCodigo = initialItem.Codigo;
            initialDescripcion = initialItem.Descripcion;
            initialUnidad = initialItem.Unidad;
            CategoriaBox.Text = initialItem.Categoria;
            // Written with the current culture, which ParseDecimal tries first, so an untouched
            // value reads back unchanged.
            MatClpBox.Text = initialItem.MatClp.ToString(System.Globalization.CultureInfo.CurrentCulture);
            MoClpBox.Text = initialItem.MoClp.ToString(System.Globalization.CultureInfo.CurrentCulture);
            ProveedorBox.Text = initialItem.Proveedor;
        }
        if (!string.IsNullOrWhiteSpace(initialCodigo))
            CodigoBox.Text = initialCodigo;
        if (!string.IsNullOrWhiteSpace(initialDescripcion))
            DescripcionBox.Text = initialDescripcion;
        if (!string.IsNullOrWhiteSpace(initialUnidad))
        {
            var selected = false;
            foreach (ComboBoxItem item in UnidadCombo.Items)
            {
                // The unit is matched case-insensitively. A unit that is not in the list is added
                // as an extra item and selected, so it is kept on save.
                if (string.Equals(item.Content as string, initialUnidad, StringComparison.OrdinalIgnoreCase))
                {
                    UnidadCombo.SelectedItem = item;
                    selected = true;
                    break;
                }
            }
            if (!selected)
            {
                var extra = new ComboBoxItem { Content = initialUnidad };
                UnidadCombo.Items.Add(extra);
                UnidadCombo.SelectedItem = extra;
            }
        }
        foreach (var box in new[] { CodigoBox, DescripcionBox, CategoriaBox, MatClpBox, MoClpBox, ProveedorBox })
        {
            box.PreviewKeyDown += OnFieldKeyDown;
            box.GotKeyboardFocus += OnTextBoxGotKeyboardFocus;
            box.PreviewMouseLeftButtonDown += OnTextBoxPreviewMouseLeftButtonDown;
        }
        UnidadCombo.PreviewKeyDown += OnFieldKeyDown;
        FechaPicker.PreviewKeyDown += OnFieldKeyDown;
        Loaded += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(CodigoBox.Text))
            {
                CodigoBox.Focus();
                CodigoBox.SelectAll();
            }
            else if (string.IsNullOrWhiteSpace(DescripcionBox.Text))
            {
                DescripcionBox.Focus();
                DescripcionBox.SelectAll();
            }
            else
            {
                MatClpBox.Focus();
                MatClpBox.SelectAll();
            }
        };
    }

    private void OnTextBoxGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox box)
            box.SelectAll();
    }

    /// <summary>
    /// The first click on an unfocused box focuses it and selects everything, and it is marked
    /// handled so the click doesn't collapse the selection into a caret. Clicks inside a box that
    /// already has focus behave normally.
    /// </summary>
    private void OnTextBoxPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is TextBox box && !box.IsKeyboardFocusWithin)
        {
            box.Focus();
            box.SelectAll();
            e.Handled = true;
        }
    }

    private void OnFieldKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            e.Handled = true;
            OnGuardarClick(sender, e);
            return;
        }
        if (e.Key == Key.Enter)
        {
            // Enter saves from the two price-detail boxes and advances from every other field.
            // Enter on FechaPicker does nothing, because it is the last field in the order.
            if (ReferenceEquals(sender, MoClpBox) || ReferenceEquals(sender, ProveedorBox))
            {
                e.Handled = true;
                OnGuardarClick(sender, e);
            }
            else
            {
                MoveFocusField(sender as UIElement, true);
                e.Handled = true;
            }
            return;
        }
        if (e.Key == Key.Down)
        {
            // While a combo's list is open, the arrow keys are left to the list for choosing an
            // item.
            if (sender is ComboBox cb && cb.IsDropDownOpen)
                return;
            MoveFocusField(sender as UIElement, true);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Up)
        {
            if (sender is ComboBox cb && cb.IsDropDownOpen)
                return;
            MoveFocusField(sender as UIElement, false);
            e.Handled = true;
            return;
        }
    }

    private void MoveFocusField(UIElement? current, bool forward)
    {
        // Unlike the quick-entry dialog this order doesn't wrap: Down on the last field or Up on
        // the first leaves focus where it is, and a sender that isn't in the list is ignored.
        var order = new UIElement[] { CodigoBox, DescripcionBox, UnidadCombo, CategoriaBox, MatClpBox, MoClpBox, ProveedorBox, FechaPicker };
        var idx = Array.IndexOf(order, current);
        if (idx < 0)
            return;
        var next = forward ? idx + 1 : idx - 1;
        if (next >= 0 && next < order.Length)
        {
            var el = order[next];
            el.Focus();
            if (el is TextBox tb)
                tb.SelectAll();
        }
    }

    private static decimal ParseDecimal(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0m;
        // Example: "$12.500" in a culture that uses '.' for grouping reads as 12500. The invariant
        // retry turns "2,5" into 2.5, and text that still can't be read is saved as 0.
        var normalized = text.Trim().Replace("$", "").Trim();
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        if (decimal.TryParse(normalized, System.Globalization.NumberStyles.Any, culture, out var value))
            return value;
        if (decimal.TryParse(normalized.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value))
            return value;
        return 0m;
    }

    private void OnGuardarClick(object sender, RoutedEventArgs e)
    {
        var codigo = CodigoBox.Text.Trim();
        var descripcion = DescripcionBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(codigo))
        {
            MileTo.Wpf.Infrastructure.WpfDialogService.Info("Campo requerido", "El código del material es obligatorio.");
            CodigoBox.Focus();
            return;
        }
        if (string.IsNullOrWhiteSpace(descripcion))
        {
            MileTo.Wpf.Infrastructure.WpfDialogService.Info("Campo requerido", "La descripción del material es obligatoria.");
            DescripcionBox.Focus();
            return;
        }
        var matClp = ParseDecimal(MatClpBox.Text);
        var moClp = ParseDecimal(MoClpBox.Text);
        var unidad = UnidadCombo.SelectedItem is ComboBoxItem item ? item.Content as string ?? "un" : "un";
        // In edit mode the category box and the picked date are not copied to the item.
        // CodigoCreado stays null, because no material was created.
        if (initialItem != null)
        {
            initialItem.Codigo = codigo;
            initialItem.Descripcion = descripcion;
            initialItem.Unidad = unidad;
            initialItem.MatClp = matClp;
            initialItem.MoClp = moClp;
            initialItem.Proveedor = ProveedorBox.Text.Trim();
            // Guardar stamps today's date on the saved price, so the row shows it too.
            initialItem.FechaPrecio = DateTime.Today;
            vm.ActualizarPrecioEnSesion(initialItem);
            DialogResult = true;
            return;
        }
        // A labour amount typed by hand marks the price origin as "Factor". The percentage passed
        // is always 2.5, whatever was typed.
        var precioOrigen = moClp > 0m ? "Factor" : "";
        if (!vm.AgregarMaterial(codigo, descripcion, unidad, CategoriaBox.Text.Trim(), matClp, moClp, ProveedorBox.Text.Trim(), FechaPicker.SelectedDate ?? DateTime.Today, precioOrigen, 2.5m))
        {
            // A rejected add keeps the window open with the code selected for correction.
            CodigoBox.Focus();
            CodigoBox.SelectAll();
            return;
        }
        CodigoCreado = codigo;
        DialogResult = true;
    }
}
