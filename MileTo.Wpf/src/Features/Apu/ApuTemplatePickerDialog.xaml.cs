/*
 * Modal window that lists the store's APU templates, filters them by name or category, and
 * previews the resources of the selected one. Templates are loaded when the window's Loaded event
 * fires, not in the constructor. SelectedTemplate is set only when Aplicar is clicked, and callers
 * read it together with Reemplazar after ShowDialog returns true.
 */
using System.Windows;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Features.Templates;

namespace MileTo.Wpf.Features.Apu;

public partial class ApuTemplatePickerDialog : System.Windows.Window
{
    /// <summary>
    /// Holds the full unfiltered list; every filter pass starts from it, so clearing the text
    /// restores all templates.
    /// </summary>
    private List<ApuTemplateItemVm> allTemplates = new();
    private readonly IApuTemplateStore store;

    public ApuTemplatePickerDialog(IApuTemplateStore store)
    {
        this.store = store;
        InitializeComponent();
        Loaded += (_, _) => LoadAll();
    }

    public ApuTemplateRow? SelectedTemplate { get; private set; }
    /// <summary>
    /// Read live from the radio button, so it reflects the choice at the moment the caller asks.
    /// </summary>
    public bool Reemplazar => RbReemplazar.IsChecked == true;

    private void LoadAll()
    {
        allTemplates = store.GetAll().Select(r => new ApuTemplateItemVm(r)).ToList();
        TemplateList.ItemsSource = allTemplates;
    }

    private void FilterBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var term = FilterBox.Text.Trim();
        // A blank term shows the full list; otherwise a new list holds the templates whose Nombre
        // or Categoria contains the term, ignoring case.
        TemplateList.ItemsSource = string.IsNullOrWhiteSpace(term)
            ? allTemplates
            : allTemplates.Where(t =>
                t.Nombre.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                t.Categoria.Contains(term, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private void TemplateList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var item = TemplateList.SelectedItem as ApuTemplateItemVm;
        // Aplicar is enabled only while a template is selected, and the preview empties when the
        // selection is lost, e.g. when a filter removes the selected item.
        BtnAplicar.IsEnabled = item != null;
        LoadPreview(item?.Source);
    }

    private void LoadPreview(ApuTemplateRow? template)
    {
        // The warning is reset first so a message from an earlier template does not stay on
        // screen.
        PreviewWarningTextBlock.Visibility = Visibility.Collapsed;
        PreviewWarningTextBlock.Text = "";
        if (template == null || string.IsNullOrWhiteSpace(template.JsonRecursos))
        {
            PreviewGrid.ItemsSource = null;
            return;
        }
        try
        {
            var recursos = System.Text.Json.JsonSerializer.Deserialize<List<ApuRecursoRow>>(
                template.JsonRecursos,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            PreviewGrid.ItemsSource = recursos;
        }
        catch (Exception ex)
        {
            // A preview that cannot be read only hides the grid; the template can still be
            // applied.
            PreviewGrid.ItemsSource = null;
            PreviewWarningTextBlock.Text = "No se pudo leer la vista previa de la plantilla. Se mantiene la plantilla, pero sin previsualización.";
            PreviewWarningTextBlock.Visibility = Visibility.Visible;
            MileTo.Wpf.Infrastructure.WpfAppHost.Logger?.Warning("ApuTemplatePicker", "No se pudo deserializar la vista previa de una plantilla APU.", ex);
        }
    }

    private void BtnAplicar_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var item = TemplateList.SelectedItem as ApuTemplateItemVm;
        SelectedTemplate = item?.Source;
        if (SelectedTemplate == null) return;
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

}
