/*
 * A WPF dialog that asks for a project zone and a positive quantity for one material, showing the
 * material and item description as labels. The constructor fills the zone list, or hides it and
 * shows a banner when there are no zones. After DialogResult is true, the caller reads Offset and
 * CantidadTexto. The Cubicar button closes the dialog only when TryLeerCantidad accepts the typed
 * text and the value is above zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace MileTo.Wpf.Features.Cubicacion;

public partial class ZonaCantidadDialog : Window
{
    private readonly IReadOnlyList<ZonaProyecto> zonas;

    public int Offset
    {
        get
        {
            if (this.zonas.Count == 0)
            {
                return 0;
            }

            // Clamping turns a SelectedIndex of -1 (nothing selected) into 0, so Offset always
            // indexes a real zone.
            return Math.Clamp(this.ZonaCombo.SelectedIndex, 0, this.zonas.Count - 1);
        }
    }

    public string CantidadTexto
    {
        get
        {
            // Examples: "1,5" gives "1.5", "2.345" rounds to "2.35", and "0", "-3" or unparsable
            // text give an empty string.
            if (!TryLeerCantidad(this.CantidadBox.Text, out decimal cantidad) || cantidad <= 0m)
            {
                return "";
            }

            return cantidad.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public ZonaCantidadDialog(
        IReadOnlyList<ZonaProyecto> zonasActivasOrdenadas,
        string codigoMaterial,
        string descripcionMaterial,
        string partidaDescripcion)
    {
        this.InitializeComponent();
        // A null list counts as empty, so the Count checks below cannot throw.
        this.zonas = zonasActivasOrdenadas ?? [];
        this.MaterialText.Text = !string.IsNullOrWhiteSpace(codigoMaterial)
            ? $"{codigoMaterial} · {descripcionMaterial}"
            : descripcionMaterial ?? "";
        this.PartidaText.Text = string.IsNullOrWhiteSpace(partidaDescripcion)
            ? "Sin partida seleccionada"
            : $"Partida: {partidaDescripcion}";

        if (this.zonas.Count == 0)
        {
            this.ZonaCombo.Visibility = Visibility.Collapsed;
            this.SinZonasBanner.Visibility = Visibility.Visible;
            this.Loaded += (_, _) => { this.CantidadBox.Focus(); this.CantidadBox.SelectAll(); };
            return;
        }

        // Blank names become "Zona n" by 1-based position; combo index stays equal to the zonas
        // index, which Offset relies on.
        this.ZonaCombo.ItemsSource = this.zonas
            .Select((z, i) => string.IsNullOrWhiteSpace(z.Nombre) ? $"Zona {i + 1}" : z.Nombre.Trim())
            .ToList();
        this.ZonaCombo.SelectedIndex = 0;
        this.Loaded += (_, _) =>
        {
            // With a single zone there is nothing to choose, so focus goes straight to the
            // quantity.
            if (this.zonas.Count > 1)
            {
                this.ZonaCombo.Focus();
            }
            else
            {
                this.CantidadBox.Focus();
                this.CantidadBox.SelectAll();
            }
        };
    }

    private void OnZonaComboKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            this.CantidadBox.Focus();
            this.CantidadBox.SelectAll();
        }
    }

    private void OnCubicarClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(this.CantidadTexto))
        {
            MileTo.Wpf.Infrastructure.WpfDialogService.Info(
                "Cantidad inválida",
                "Escriba una cantidad mayor que 0 (por ejemplo 1).");
            this.CantidadBox.Focus();
            this.CantidadBox.SelectAll();
            return;
        }

        this.DialogResult = true;
    }

    internal static bool TryLeerCantidad(string? texto, out decimal cantidad)
    {
        cantidad = 0m;
        if (string.IsNullOrWhiteSpace(texto))
        {
            return false;
        }

        // Spaces are removed and commas become points, so " 1 234,5" parses as 1234.5.
        string normalizado = texto.Trim().Replace(" ", "").Replace(',', '.');
        return decimal.TryParse(
            normalizado,
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture,
            out cantidad);
    }
}
