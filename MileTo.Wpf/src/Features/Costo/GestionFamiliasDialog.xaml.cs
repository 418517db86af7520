/*
 * Code-behind for the family management window. It binds the supplied view model and focuses the
 * new-family input once the window has loaded. Enter in that input runs the create command when
 * the command allows it. Escape or the close button shuts the window.
 */
using System.Windows;
using System.Windows.Input;

namespace MileTo.Wpf.Features.Costo;

public partial class GestionFamiliasDialog : Window
{
    private readonly GestionFamiliasViewModel viewModel;

    public GestionFamiliasDialog(GestionFamiliasViewModel viewModel)
    {
        InitializeComponent();
        this.viewModel = viewModel;
        DataContext = viewModel;
        Loaded += OnDialogLoaded;
    }

    private void OnDialogLoaded(object sender, RoutedEventArgs e)
    {
        NuevaFamiliaInput.Focus();
    }

    private void OnNuevaFamiliaKeyDown(object sender, KeyEventArgs e)
    {
        // The key is marked handled only when the command runs, so a disabled Enter falls through
        // to normal handling.
        if (e.Key == Key.Enter && viewModel.CrearFamiliaCommand.CanExecute(null))
        {
            viewModel.CrearFamiliaCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    private void OnCerrarClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
