using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Templates;

/// <summary>
/// Code-behind mínimo para la tabla de recursos de la partida paramétrica: selección
/// multi→VM, commit de combos inline al cambiar de fila, y navegación tipo Excel de la
/// cuadrícula (<see cref="ResourcesGrid"/>) vía el helper compartido
/// <see cref="DataGridExcelNavigation"/>.
/// </summary>
public partial class PlantillasView : UserControl
{
    public static ApuTipoRecurso[] ApuTiposRecurso { get; } = (ApuTipoRecurso[])Enum.GetValues(typeof(ApuTipoRecurso));

    public static TipoCalculoParametrico[] TiposCalculo { get; } = (TipoCalculoParametrico[])Enum.GetValues(typeof(TipoCalculoParametrico));

    /// <summary>Vocabulario visible del rol de un recurso.</summary>
    public static string[] RolesRecurso { get; } = ["Maestro", "Esclavo", "Operación"];

    public PlantillasView(PlantillasVm vm)
    {
        InitializeComponent();

        DataContext = vm;

        // Reaplica la política de moneda cuando cambia MuestraUf en runtime.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PlantillasVm.MuestraUf))
            {
                ApplyMonedaPolicy(vm);
            }
        };
        ApplyMonedaPolicy(vm);

        // Uses the current culture so bindings format numbers and dates the local way instead of
        // the WPF default en-US.
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag);

        ResourcesGrid.SelectionChanged += ResourcesGrid_SelectionChanged;

        // Fuera de edición, Retroceso y Supr se ignoran en la cuadrícula salvo dentro de un TextBox.
        ResourcesGrid.PreviewKeyDown += ResourcesGrid_PreviewKeyDownGuard;

        // Navegación tipo Excel para la cuadrícula de recursos.
        DataGridExcelNavigation.SetEnable(ResourcesGrid, true);
    }

    private void ResourcesGrid_PreviewKeyDownGuard(object sender, KeyEventArgs e)
    {
        if (DataGridExcelNavigation.IsEditing(ResourcesGrid))
        {
            return;
        }

        // Keeps Back and Delete from acting on the grid outside edit mode, while text boxes still
        // get them.
        if (e.Key is Key.Back or Key.Delete && e.OriginalSource is not TextBox)
        {
            e.Handled = true;
        }
    }

    private void ApplyMonedaPolicy(PlantillasVm vm)
    {
        PreviewPrecioUfColumn.Visibility = vm.MuestraUf ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ResourcesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Confirma de inmediato el valor de un combo que origina el cambio de selección,
        // sin esperar a que pierda el foco.

        if (e.OriginalSource is ComboBox combo)
        {
            // Combo SelectionChanged events bubble up to this grid handler; pushing the value to
            // the source now keeps a pending combo value from being lost when the row changes.
            combo.GetBindingExpression(Selector.SelectedItemProperty)?.UpdateSource();
            combo.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateSource();
        }

        if (DataContext is not PlantillasVm vm)
        {
            return;
        }

        // Sends every selected row, not just the current one, to the view model.
        vm.SetSelectedRecursos(ResourcesGrid.SelectedItems.OfType<ConjuntoRecursoVm>());
    }

    private void ClearSelection_Click(object sender, RoutedEventArgs e)
    {
        // Commits any pending row edit before clearing so it is not dropped with the selection.
        ResourcesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        ResourcesGrid.SelectedIndex = -1;
        ResourcesGrid.Focus();
    }

    private void AsignarMaestroCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Nothing added means the combo was just cleared, including the reset below, so no
        // assignment runs.
        if (e.AddedItems.Count == 0)
        {
            return;
        }

        if (DataContext is not PlantillasVm vm || e.AddedItems[0] is not MaestroOptionVm opcion)
        {
            return;
        }

        if (vm.AsignarMaestroSeleccionCommand.CanExecute(opcion.Id))
        {
            vm.AsignarMaestroSeleccionCommand.Execute(opcion.Id);
        }

        // Limpia el combo para poder elegir la misma opción otra vez.
        if (sender is ComboBox combo && combo.SelectedItem == opcion)
        {
            combo.SelectedItem = null;
        }
    }
}
