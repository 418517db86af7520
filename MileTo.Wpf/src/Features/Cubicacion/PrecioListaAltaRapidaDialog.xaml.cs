/*
 * Runs a quick-entry window for adding a material, where Enter walks through the fields and every
 * edit refreshes a preview of the suggested code, the computed labour amount and its explanation.
 * Field changes and the view model's FA-index changes all funnel into RefrescarVistaPrevia. Saving
 * reads the same fields again, validates the description and the percentage, and hands them to the
 * view model's AgregarMaterial. The window closes with DialogResult true only when that call
 * succeeds, and CodigoCreado then holds the code that was used.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Alta rápida de material: teclado continuo y vista previa en vivo del código,
/// la mano de obra calculada (mat × % × FA) y una explicación legible.
/// </summary>
public partial class PrecioListaAltaRapidaDialog : Window
{
    private readonly PrecioListaResumenVm vm;
    /// <summary>
    /// Set when Enter is pressed while the family drop-down is open. The Enter is left unhandled so
    /// the combo can commit the choice, and the jump to the next field waits for DropDownClosed.
    /// </summary>
    private bool avanzarTrasElegirFamilia;
    /// <summary>
    /// Blocks a second save while one is running, for example from a repeated Ctrl+Enter. It is
    /// reset only when the add fails, so a successful save keeps it set while the window closes.
    /// </summary>
    private bool guardando;
    private const decimal PorcentajeMoPorDefecto = 2.5m;
    public string? CodigoCreado { get; private set; }

    public PrecioListaAltaRapidaDialog(PrecioListaResumenVm vm)
    {
        InitializeComponent();
        this.vm = vm;
        DataContext = vm;
        vm.PropertyChanged += OnVmPropertyChanged;
        RefrescarVistaPrevia();
        Loaded += OnDialogLoaded;
    }

    private void OnDialogLoaded(object sender, RoutedEventArgs e) => FamiliaCombo.Focus();

    private void OnFamiliaDropDownClosed(object? sender, EventArgs e)
    {
        if (!avanzarTrasElegirFamilia)
            return;
        avanzarTrasElegirFamilia = false;
        MoverAlSiguienteCampo();
    }

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        // Only Ctrl alone counts here. Ctrl+Shift+Enter falls through and behaves like a plain
        // Enter.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            OnGuardarClick(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        if (FamiliaCombo.IsDropDownOpen)
        {
            avanzarTrasElegirFamilia = true;
            return;
        }

        // Enter on a focused button is left unhandled, so the button keeps its normal Enter
        // behaviour instead of moving focus.
        if (Keyboard.FocusedElement is Button)
            return;

        MoverAlSiguienteCampo();
        e.Handled = true;
    }

    /// <summary>
    /// Gives the Enter order. Elements that are disabled or hidden are skipped, and after FaBox
    /// focus wraps back to FamiliaCombo.
    /// </summary>
    private Control[] OrdenDeCampos => new Control[]
    {
        FamiliaCombo, DescripcionBox, MatClpBox, UnidadCombo, UsarFormulaCheck, PorcentajeBox, FaBox
    };

    private void MoverAlSiguienteCampo()
    {
        var orden = OrdenDeCampos;
        // When the focus is outside these fields the index is -1, so the search starts at index 0
        // (FamiliaCombo).
        var siguiente = SiguienteCampoHabilitado(IndiceDelFoco(orden), orden.Length,
            i => orden[i].IsEnabled && orden[i].IsVisible);
        if (siguiente < 0)
            return;
        orden[siguiente].Focus();
        if (orden[siguiente] is TextBox caja && caja != DescripcionBox)
            caja.SelectAll();
    }

    private static int IndiceDelFoco(Control[] orden)
    {
        // Focus often sits on an inner part of a control, such as the text part of an editable
        // combo. The walk climbs the visual tree, or the logical tree for non-visual elements,
        // until it reaches one of the listed controls.
        var actual = Keyboard.FocusedElement as DependencyObject;
        while (actual != null)
        {
            if (actual is Control c)
            {
                var indice = System.Array.IndexOf(orden, c);
                if (indice >= 0) return indice;
            }
            actual = actual is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(actual)
                : LogicalTreeHelper.GetParent(actual);
        }
        return -1;
    }

    /// <summary>Siguiente campo habilitado en rueda.</summary>
    internal static int SiguienteCampoHabilitado(int actual, int total, Func<int, bool> estaHabilitado)
    {
        if (total <= 0)
            return -1;
        for (var desplazamiento = 1; desplazamiento <= total; desplazamiento++)
        {
            // The second modulo keeps a negative start in range. Example: actual -1 with total 7
            // gives candidate 0 first, and actual 6 with total 7 gives 0. The last candidate tried
            // is actual itself, so a single enabled field returns its own index, and -1 means none
            // is enabled.
            var candidato = ((actual + desplazamiento) % total + total) % total;
            if (estaHabilitado(candidato))
                return candidato;
        }
        return -1;
    }

    /// <summary>Texto de respaldo para la ayudita bajo el campo de mano de obra.</summary>
    internal static string ExplicarMo(bool usarFormula, decimal matClp, decimal porcentaje, decimal fa)
    {
        if (!usarFormula)
            return "Sin fórmula: el material entra al presupuesto solo con su precio de material.";
        if (fa <= 0m)
            return $"Material {matClp:N0} × {porcentaje:N2} % = {MaterialMoResolver.MoClpPorPorcentaje(matClp, porcentaje, fa):N0} de mano de obra " +
                   "(FA sin calibrar: se calcula con factor 1 y se recalcula al mover el FA desde Costos).";
        return $"({matClp:N0} × {porcentaje:N2} %) × FA {fa:N2} = {MaterialMoResolver.MoClpPorPorcentaje(matClp, porcentaje, fa):N0} de mano de obra.";
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // An empty FA box falls back to vm.IndiceMoFa, so the preview has to follow changes to
        // that index.
        if (e.PropertyName is "IndiceMoFa" or "IndiceMoFaTexto")
            RefrescarVistaPrevia();
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    private void OnFamiliaChanged(object sender, SelectionChangedEventArgs e) => RefrescarVistaPrevia();
    private void OnDescripcionChanged(object sender, TextChangedEventArgs e) => RefrescarVistaPrevia();
    private void OnPrecioChanged(object sender, TextChangedEventArgs e) => RefrescarVistaPrevia();
    private void OnPorcentajeChanged(object sender, TextChangedEventArgs e) => RefrescarVistaPrevia();
    private void OnFaChanged(object sender, TextChangedEventArgs e) => RefrescarVistaPrevia();
    private void OnUsarFormulaChanged(object sender, RoutedEventArgs e) => RefrescarVistaPrevia();

    private void RefrescarVistaPrevia()
    {
        // Change handlers can fire while InitializeComponent is still creating the named elements.
        // The preview is skipped until these fields exist.
        if (CodigoText is null || MoCalculadaText is null || PorcentajeBox is null || FaBox is null)
            return;

        var usarFormula = UsarFormulaCheck?.IsChecked == true;
        // La fórmula M.O. = mat × % × FA solo aplica a materiales: sin "usar fórmula" se bloquea %/FA.
        PorcentajeBox.IsEnabled = usarFormula;
        FaBox.IsEnabled = usarFormula;
        if (CalcularFaButton is not null)
            CalcularFaButton.IsEnabled = usarFormula;

        var familia = FamiliaTexto();
        var descripcion = DescripcionBox.Text.Trim();
        CodigoText.Text = vm.SugerirCodigo(familia, descripcion);

        // The price accepts group separators while the percentage and FA do not. Example: an empty
        // percentage box gives 2.5, an empty FA box gives vm.IndiceMoFa, and with the formula
        // unchecked the labour amount is 0 whatever the inputs are.
        var mat = LeerDecimal(MatClpBox.Text, 0m, NumberStyles.Any);
        var porcentaje = LeerDecimal(PorcentajeBox.Text, PorcentajeMoPorDefecto);
        var fa = LeerDecimal(FaBox.Text, vm.IndiceMoFa);
        var mo = usarFormula ? MaterialMoResolver.MoClpPorPorcentaje(mat, porcentaje, fa) : 0m;
        MoCalculadaText.Text = mo.ToString("N2", CultureInfo.CurrentCulture);
        if (MoExplicacionText is not null)
            MoExplicacionText.Text = ExplicarMo(usarFormula, mat, porcentaje, fa);
    }

    private void OnGuardarClick(object sender, RoutedEventArgs e)
    {
        if (guardando)
            return;

        FamiliaCombo.IsDropDownOpen = false;
        var descripcion = DescripcionBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(descripcion))
        {
            WpfDialogService.Info("Campo requerido", "La descripción del material es obligatoria.");
            DescripcionBox.Focus();
            return;
        }
        // An empty percentage box reads as the default 2.5 and passes the check. Only text that
        // parses to 0 or less, such as "0" or "-1", is rejected.
        var porcentaje = LeerDecimal(PorcentajeBox.Text, PorcentajeMoPorDefecto);
        var usarFormula = UsarFormulaCheck?.IsChecked == true;
        if (usarFormula && porcentaje <= 0m)
        {
            WpfDialogService.Info("Porcentaje inválido", "El % de M.O. debe ser mayor que 0 (por defecto 2,5).");
            PorcentajeBox.Focus();
            return;
        }

        var familia = FamiliaTexto();
        var matClp = LeerDecimal(MatClpBox.Text, 0m, NumberStyles.Any);
        var unidad = UnidadCombo.SelectedItem is ComboBoxItem item ? item.Content as string ?? "un" : "un";
        // Recomputed from the same family and description as the preview, so the saved code
        // matches what the user saw.
        CodigoCreado = vm.SugerirCodigo(familia, descripcion);

        guardando = true;
        // The labour amount is passed as 0 and the supplier as empty. With the formula on, the
        // origin is "Porcentaje" together with the percentage; with it off, the origin is empty
        // and the percentage is 0.
        if (!vm.AgregarMaterial(CodigoCreado, descripcion, unidad, familia, matClp, 0m, "", DateTime.Today,
            usarFormula ? "Porcentaje" : "", usarFormula ? porcentaje : 0m))
        {
            // After a rejected add the flag is cleared, so the user can correct the entry and save
            // again.
            guardando = false;
            DescripcionBox.Focus();
            return;
        }

        DialogResult = true;
    }

    private string FamiliaTexto()
    {
        // A list choice wins over typed text; the text typed into the combo is used only when
        // nothing non-blank is selected.
        var desdeLista = FamiliaCombo.SelectedItem as string;
        if (desdeLista is not null && !string.IsNullOrWhiteSpace(desdeLista))
            return desdeLista.Trim();
        return (FamiliaCombo.Text ?? "").Trim();
    }

    private static decimal LeerDecimal(string? texto, decimal respaldo, NumberStyles estilo = NumberStyles.Any & ~NumberStyles.AllowThousands)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return respaldo;
        var normalizado = texto.Trim();
        // Tries the current culture, then the current culture with '.' swapped for ',' (both without
        // group separators unless the caller allows them, as the CLP price does: in es-CL "12.500"
        // gives 12500 there), then invariant with ',' swapped for '.', and last the current culture
        // with group separators; "2.5" and "2,5" both give 2.5. Unreadable text gives the fallback.
        if (decimal.TryParse(normalizado, estilo, CultureInfo.CurrentCulture, out var valor))
            return valor;
        if (decimal.TryParse(normalizado.Replace('.', ','), estilo, CultureInfo.CurrentCulture, out valor))
            return valor;
        if (decimal.TryParse(normalizado.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out valor))
            return valor;
        if (decimal.TryParse(normalizado, NumberStyles.Any, CultureInfo.CurrentCulture, out valor))
            return valor;
        return respaldo;
    }
}
