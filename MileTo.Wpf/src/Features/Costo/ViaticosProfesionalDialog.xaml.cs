/*
 * Hosts a per-diem view model supplied by the caller, exposing it both as ViewModel and as the
 * data context set before the XAML loads. Only Apply returns true to a ShowDialog caller; Cancel
 * and the Enter key both return false.
 */
using System.Windows;
using System.Windows.Input;
using MileTo.Wpf.Controls.Tour;

namespace MileTo.Wpf.Features.Costo;

public partial class ViaticosProfesionalDialog : Window
{
    public ViaticosProfesionalViewModel ViewModel { get; }

    public ViaticosProfesionalDialog(ViaticosProfesionalViewModel vm)
    {
        ViewModel = vm;
        DataContext = vm;
        InitializeComponent();
    }

    private void OnStartTourClicked(object sender, RoutedEventArgs e)
    {
        // Runs the per-diem tour against this window.
        TourEngine.StartTour(this, TourCatalog.ViaticosTour);
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnApply(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    /// <summary>Enter cierra la ventana sin guardar (regla del proyecto).</summary>
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            DialogResult = false;
            Close();
        }
    }
}
