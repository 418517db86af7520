/*
 * Collects a family name and a presentation factor in a modal dialog, and exposes them through
 * FamiliaNombre and FactorInicial only after Accept passes its checks. Accept checks three things
 * in order: the name is not blank, the name does not clash with an existing one, and the factor is
 * within range. Each failure shows a message, focuses the offending box and leaves the dialog
 * open. Escape closes it with a false result.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace MileTo.Wpf.Features.Costo;

/// <summary>
/// Diálogo para agregar una nueva familia a Presentaciones: NOMBRE y FACTOR.
/// </summary>
public partial class AgregarFamiliaPresentacionDialog : Window
{
    private readonly IEnumerable<string>? _familiasExistentes;

    public string FamiliaNombre { get; private set; } = "";
    /// <summary>
    /// The default of 1.45 stays in place when the dialog is cancelled or rejected.
    /// </summary>
    public decimal FactorInicial { get; private set; } = 1.45m;

    public AgregarFamiliaPresentacionDialog(IEnumerable<string>? familiasExistentes = null)
    {
        InitializeComponent();
        _familiasExistentes = familiasExistentes;
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        NombreBox.Focus();
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
        }
    }

    private void OnAcceptClick(object sender, RoutedEventArgs e)
    {
        var nombre = (NombreBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(nombre))
        {
            MostrarError("Por favor ingrese el nombre de la familia.");
            NombreBox.Focus();
            return;
        }

        // Both the new name and every existing one go through Normalize and are compared ignoring
        // case. When no list was passed, this check is skipped.
        var clave = FamilyPresentationDefaults.Normalize(nombre);
        if (_familiasExistentes is not null &&
            _familiasExistentes.Any(f => string.Equals(
                FamilyPresentationDefaults.Normalize(f), clave, StringComparison.OrdinalIgnoreCase)))
        {
            MostrarError($"Ya existe una familia con el nombre o sinónimo «{nombre}».");
            NombreBox.Focus();
            return;
        }

        // Commas become dots before an invariant-culture parse, so "1,45" and "1.45" both give
        // 1.45. The range is inclusive, so 1 and 10 are accepted.
        var factorText = (FactorBox.Text ?? "").Trim().Replace(',', '.');
        if (!decimal.TryParse(factorText, NumberStyles.Any, CultureInfo.InvariantCulture, out var factor) ||
            factor < 1.0m || factor > 10.0m)
        {
            MostrarError("El factor de presentación debe ser un número válido entre 1,00 y 10,00.");
            FactorBox.Focus();
            return;
        }

        FamiliaNombre = nombre;
        FactorInicial = factor;
        DialogResult = true;
        Close();
    }

    private void MostrarError(string mensaje)
    {
        MensajeErrorText.Text = mensaje;
        MensajeErrorText.Foreground = (System.Windows.Media.Brush)FindResource("Brush.Danger");
    }
}
