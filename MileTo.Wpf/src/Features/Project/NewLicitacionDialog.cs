/*
 * Collects the fields of a tender record in a WPF dialog, either blank for a new one or prefilled
 * for editing an existing LicitacionItem. The values are exposed as properties that read the
 * controls at the moment they are accessed, so each is trimmed or given a fallback then. The edit
 * constructor keeps the item's Id and QceFilePath and relabels the window. The caller shows the
 * dialog, checks DialogResult, and only then reads the properties. Saving is refused while Nombre
 * is blank.
 */
using System.Windows;
using System.Windows.Controls;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Project;

public partial class NewLicitacionDialog : Window
{
    /// <summary>
    /// A fresh id is generated for every dialog; the edit constructor overwrites it so an edited
    /// item keeps its identity.
    /// </summary>
    public string Id { get; private set; } = System.Guid.NewGuid().ToString("N");
    public string QceFilePath { get; private set; }
    public string Correlativo => CorrelativoBox.Text.Trim();
    public string Nombre => NombreBox.Text.Trim();
    public string Empresa => EmpresaBox.Text.Trim();
    public string Alcance => AlcanceBox.Text.Trim();
    /// <summary>
    /// With no date picked, the deadline falls back to today plus seven days, the same default the
    /// constructors preselect.
    /// </summary>
    public System.DateTime FechaTope => FechaTopePicker.SelectedDate ?? System.DateTime.Today.AddDays(7);
    /// <summary>
    /// Blank text maps to "Sin asignar", and the edit constructor maps that value back to an empty
    /// box, so the placeholder is never shown as typed text.
    /// </summary>
    public string Estimador => !string.IsNullOrWhiteSpace(EstimadorBox.Text) ? EstimadorBox.Text.Trim() : "Sin asignar";
    public LicitacionEstado Estado
    {
        get
        {
            // The selected item's Tag holds an enum name; no selection, no string tag or an
            // unknown name all fall back to Borrador.
            if (EstadoBox.SelectedItem is System.Windows.Controls.ComboBoxItem cbItem && cbItem.Tag is string tagStr &&
                System.Enum.TryParse<LicitacionEstado>(tagStr, out var parsed))
            {
                return parsed;
            }
            return LicitacionEstado.Borrador;
        }
    }

    public decimal MontoUf
    {
        get
        {
            var txt = MontoUfBox.Text.Trim();
            // The user's culture is tried first, matching how the edit constructor writes the value;
            // only if that fails is invariant culture tried, and unparseable text yields 0.
            if (decimal.TryParse(txt, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var cur))
            {
                return cur;
            }

            if (decimal.TryParse(txt, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var inv))
            {
                return inv;
            }

            return 0m;
        }
    }

    public NewLicitacionDialog(string suggestedCorrelativo)
    {
        InitializeComponent();
        CorrelativoBox.Text = suggestedCorrelativo;
        FechaTopePicker.SelectedDate = System.DateTime.Today.AddDays(7);
    }

    public NewLicitacionDialog(LicitacionItem item)
    {
        InitializeComponent();
        // A null item leaves the controls empty, with no correlative and no preselected deadline.
        if (item is null) return;

        Id = item.Id;
        QceFilePath = item.QceFilePath;
        Title = "Editar Licitación — " + item.Correlativo;
        DialogTitleText.Text = "Editar Licitación";
        DialogSubtitleText.Text = "Modifica los datos, mandante, fecha tope o estado de la oferta.";
        SaveButton.Content = "Guardar Cambios";

        CorrelativoBox.Text = item.Correlativo;
        NombreBox.Text = item.Nombre;
        EmpresaBox.Text = item.Empresa;
        AlcanceBox.Text = item.Alcance;
        // MinValue marks an unset deadline and is replaced with the one-week default.
        FechaTopePicker.SelectedDate = item.FechaTope != System.DateTime.MinValue ? item.FechaTope : System.DateTime.Today.AddDays(7);
        EstimadorBox.Text = item.Estimador == "Sin asignar" ? "" : item.Estimador;
        // Zero or negative amounts leave the box empty, which MontoUf reads back as 0.
        MontoUfBox.Text = item.MontoUf > 0 ? item.MontoUf.ToString("G29", System.Globalization.CultureInfo.CurrentCulture) : "";

        // Tags are compared case-insensitively with the enum name; with no match, the combo box
        // keeps its initial selection.
        foreach (System.Windows.Controls.ComboBoxItem cbItem in EstadoBox.Items)
        {
            if (cbItem.Tag is string tagStr && string.Equals(tagStr, item.Estado.ToString(), System.StringComparison.OrdinalIgnoreCase))
            {
                EstadoBox.SelectedItem = cbItem;
                break;
            }
        }
    }

    private void OnCancelClick(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnSaveOnlyClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only the name is required; the other fields rely on their property fallbacks.
        if (string.IsNullOrWhiteSpace(Nombre))
        {
            WpfDialogService.Info("Dato requerido", "Por favor ingresa el nombre del proyecto u obra.");
            NombreBox.Focus();
            return;
        }

        DialogResult = true;
        Close();
    }
}
