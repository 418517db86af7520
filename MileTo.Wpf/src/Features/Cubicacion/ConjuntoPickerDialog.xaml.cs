/*
 * A modal picker for choosing a ConjuntoElectricoRow from a text-filterable list, with a preview
 * grid of the selected conjunto's Recursos. The caller passes the conjuntos and an optional
 * partida quantity. After DialogResult is true, the caller reads SelectedConjunto, Reemplazar and
 * UsarCantidadPartida. A positive quantity rewrites the checkbox label, and choosing an
 * "Alimentador" conjunto ticks that checkbox automatically.
 */
using System.Windows;
using System.Windows.Controls;

namespace MileTo.Wpf.Features.Cubicacion;

public partial class ConjuntoPickerDialog : Window
{
    private readonly List<ConjuntoElectricoRow> allConjuntos;
    private readonly decimal partidaCantidad;

    public ConjuntoPickerDialog(IEnumerable<ConjuntoElectricoRow> conjuntos, decimal partidaCantidad = 0)
    {
        // The input is materialized once, so each filter pass and each reset reuses the same rows
        // instead of enumerating the source again.
        allConjuntos = conjuntos.ToList();
        this.partidaCantidad = partidaCantidad;
        InitializeComponent();
        Loaded += (_, _) =>
        {
            ConjuntoList.ItemsSource = allConjuntos;
            if (this.partidaCantidad > 0)
            {
                // G29 prints the decimal without trailing zeros, so 12.50 shows as 12.5, with the
                // current culture's separator.
                ChkUsarCantidadPartida.Content =
                    $"Calcular desde la cantidad oficial de la partida ({this.partidaCantidad:G29}) (ideal para alimentadores)";
            }
        };
    }

    public ConjuntoElectricoRow? SelectedConjunto { get; private set; }
    public bool Reemplazar => RbReemplazar.IsChecked == true;
    public bool UsarCantidadPartida => ChkUsarCantidadPartida.IsChecked == true;

    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var q = FilterBox.Text.Trim();
        // A blank query restores the full list. Otherwise a row matches when the query is a
        // case-insensitive substring of its Nombre, Codigo or TipoConjunto.
        ConjuntoList.ItemsSource = string.IsNullOrWhiteSpace(q)
            ? allConjuntos
            : allConjuntos.Where(c =>
                c.Nombre.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                c.Codigo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                c.TipoConjunto.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private void ConjuntoList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var c = ConjuntoList.SelectedItem as ConjuntoElectricoRow;
        BtnAplicar.IsEnabled = c is not null;
        PreviewGrid.ItemsSource = c?.Recursos;
        // This only ever turns the checkbox on. Picking a different type afterwards leaves an
        // earlier tick in place.
        if (c is not null && partidaCantidad > 0
                          && string.Equals(c.TipoConjunto, "Alimentador", StringComparison.OrdinalIgnoreCase))
        {
            ChkUsarCantidadPartida.IsChecked = true;
        }
        // The warning appears only for a selected conjunto with zero resources. A null selection
        // hides it.
        if (c is not null && c.Recursos.Count == 0)
        {
            WarnText.Text = "Este conjunto no tiene recursos definidos.";
            WarnText.Visibility = Visibility.Visible;
        }
        else
        {
            WarnText.Visibility = Visibility.Collapsed;
        }
    }

    private void BtnAplicar_Click(object sender, RoutedEventArgs e)
    {
        SelectedConjunto = ConjuntoList.SelectedItem as ConjuntoElectricoRow;
        // With nothing selected, the dialog stays open and DialogResult is left unset.
        if (SelectedConjunto is null) return;
        DialogResult = true;
    }
}
