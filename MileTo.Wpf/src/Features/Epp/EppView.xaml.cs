using System.Windows;
using System.Windows.Controls;
using MileTo.Wpf.Controls.Tour;

namespace MileTo.Wpf.Features.Epp;

/// <summary>Code-behind de la vista: tour guiado y menú del catálogo; el resto lo resuelve el ViewModel.</summary>
public partial class EppView : UserControl
{
    public EppView()
    {
        InitializeComponent();
    }

    private void OnStartTourClicked(object sender, RoutedEventArgs e)
    {
        TourEngine.StartTour(this, TourCatalog.EppTour);
    }

    /// <summary>
    /// Menú del catálogo: prepara "agregar en Opcionales" y despliega una lista
    /// plana con cada entrada del catálogo.
    /// </summary>
    private void OnCatalogClick(object sender, RoutedEventArgs e)
    {
        // Without an editable EppViewModel as the DataContext, the menu is not built.
        if (DataContext is not EppViewModel vm || !vm.CanEdit) return;

        // Sección destino: la primera de Opcionales, si existe.
        var destAcc = vm.AccOpcionalesSecciones.Count > 0 ? vm.AccOpcionalesSecciones[0] : null;
        vm.PrepareAddFromCatalog(destAcc, "opc");

        var menu = new ContextMenu();
        // Each item carries its own catalog entry as the command parameter, so one shared command
        // knows which entry was picked.
        foreach (var entry in vm.Catalog)
        {
            var item = new MenuItem { Header = $"{entry.Concepto}  ·  {entry.PrecioLabel}" };
            item.Command = vm.AddCatalogItemCommand;
            item.CommandParameter = entry;
            menu.Items.Add(item);
        }
        // Anchoring to the button opens the menu under it instead of at the mouse position.
        menu.PlacementTarget = CatalogButton;
        menu.IsOpen = true;
    }
}
