/*
 * Lists recent projects, preselects the first, and reports the chosen path back to the caller.
 * Accepted and DialogResult are always set together.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Costo;

/// <summary>
/// Diálogo para elegir un presupuesto origen cuyas asignaciones material→sinónimo
/// se cargan en el presupuesto actual (cascada automática por familia).
/// </summary>
public partial class CargarConfiguracionDialog : Window
{
    public bool Accepted { get; private set; }

    /// <summary>
    /// This is null when nothing is selected or when the selected item is not a RecentProjectInfo.
    /// </summary>
    public string? SelectedPath =>
        (ProyectosList.SelectedItem as RecentProjectInfo)?.Path;

    public CargarConfiguracionDialog(IReadOnlyList<RecentProjectInfo> proyectos)
    {
        InitializeComponent();
        ProyectosList.ItemsSource = proyectos;
        // The first project is preselected so Cargar works at once. With an empty list there is no
        // selection, and Cargar shows the hint instead.
        if (proyectos.Count > 0)
            ProyectosList.SelectedIndex = 0;
    }

    private void OnCargar(object sender, RoutedEventArgs e)
    {
        if (SelectedPath is null)
        {
            HintText.Text = "Selecciona un presupuesto de origen.";
            return;
        }

        Accepted = true;
        DialogResult = true;
    }

    private void OnCancelar(object sender, RoutedEventArgs e)
    {
        Accepted = false;
        DialogResult = false;
    }

    private void OnProyectoDobleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click with nothing selected does nothing and shows no hint.
        if (SelectedPath is null)
            return;

        Accepted = true;
        DialogResult = true;
    }
}
