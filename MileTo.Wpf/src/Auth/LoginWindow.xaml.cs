using System.Windows;
using System.Windows.Controls;

namespace MileTo.Wpf.Auth;

/// <summary>
/// Ventana de ingreso sobre <see cref="LoginViewModel"/>: verifica la licencia con el servidor y
/// la cuenta local. <c>ShowDialog()</c> devuelve true solo tras un ingreso correcto; cerrarla sin
/// ingresar devuelve false.
/// </summary>
public partial class LoginWindow : Window
{
    private readonly LoginViewModel viewModel;

    public LoginWindow(IAuthService authService, IRemoteLicenseService? licenseService, IUserPreferencesStore? preferencesStore)
    {
        InitializeComponent();
        viewModel = new LoginViewModel(authService, licenseService, preferencesStore);
        viewModel.LoginSucceeded += (_, _) => DialogResult = true;
        DataContext = viewModel;
    }

    /// <summary>PasswordBox does not bind its password, so it is copied to the view model here.</summary>
    private void OnPinChanged(object sender, RoutedEventArgs e)
    {
        viewModel.Pin = ((PasswordBox)sender).Password;
    }
}
