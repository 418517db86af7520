/*
 * Code-behind for the About window. It builds an AboutViewModel from an optional license service
 * and binds it as DataContext. Each tab button sets a fixed index: 0 general, 1 changelog, 2
 * legal.
 */
using System.Windows;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Shell;

public partial class AboutDialog : Window
{
    public AboutViewModel ViewModel { get; }

    public AboutDialog(ILicenseService? licenseService = null)
    {
        InitializeComponent();
        ViewModel = new AboutViewModel(licenseService);
        DataContext = ViewModel;
    }

    public static void Show(Window owner, ILicenseService? licenseService = null)
    {
        // Returns without opening anything when the shell reports that a modal dialog cannot be
        // shown now.
        if (!ShellWindow.CanShowModalDialog)
            return;
        var dlg = new AboutDialog(licenseService) { Owner = owner };
        dlg.ShowDialog();
    }

    private void OnTabGeneralClick(object sender, RoutedEventArgs e) =>
        ViewModel.SelectedTabIndex = 0;

    private void OnTabChangelogClick(object sender, RoutedEventArgs e) =>
        ViewModel.SelectedTabIndex = 1;

    private void OnTabLegalClick(object sender, RoutedEventArgs e) =>
        ViewModel.SelectedTabIndex = 2;

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
