/*
 * Code-behind for the SC action bar. It opens a button's context menu below that button and starts
 * the guided tour.
 */
using System.Windows;
using System.Windows.Controls;

namespace MileTo.Wpf.Features.CubicacionSc.Controls;

/// <summary>
/// Barra de acciones SC.
/// </summary>
public partial class CubicacionScTopBarControl : UserControl
{
    public CubicacionScTopBarControl()
    {
        InitializeComponent();
    }

    private void OnMoreActionsClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.ContextMenu is { } menu)
        {
            menu.PlacementTarget = btn;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            // The context menu opens in its own popup, so the bar's DataContext is copied to it so
            // the menu's bindings resolve against the same view model.
            menu.DataContext = DataContext;
            menu.IsOpen = true;
        }
    }

    private void OnStartTourClick(object sender, RoutedEventArgs e)
    {
        // The tour only starts when this control is hosted in a window.
        if (Window.GetWindow(this) is not null)
        {
            MileTo.Wpf.Controls.Tour.TourEngine.StartTour(this, MileTo.Wpf.Controls.Tour.TourCatalog.CubicacionScTour);
        }
    }
}
