/*
 * Shows a modal message window with a primary button and optional secondary and cancel buttons,
 * then returns which button closed it. Show first checks the static test hook, then returns Cancel
 * without opening anything when the shell reports that no modal dialog may open. Otherwise it
 * builds the window, sets the texts, buttons and banners through Configure, and blocks in
 * ShowDialog. The click handlers store Result before setting DialogResult, which closes the
 * window. After the window closes, focus goes back to the element that had it before and to the
 * workspace grid.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Controls;

public sealed partial class AppMessageDialog : Window, INotifyPropertyChanged
{
    private string dialogTitle = "";
    private string dialogMessage = "";

    public AppMessageDialog()
    {
        InitializeComponent();
        // Binding the window to itself lets the XAML bind directly to DialogTitle and
        // DialogMessage.
        DataContext = this;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public AppMessageDialogResult Result { get; private set; }

    public string DialogTitle
    {
        get => dialogTitle;
        private set
        {
            // Returning early on an equal value raises PropertyChanged only for real changes.
            if (dialogTitle == value)
                return;

            dialogTitle = value;
            OnPropertyChanged();
        }
    }

    public string DialogMessage
    {
        get => dialogMessage;
        private set
        {
            if (dialogMessage == value)
                return;

            dialogMessage = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// When this is set, Show creates no window and returns the handler's result, and only title
    /// and message reach the handler.
    /// </summary>
    public static Func<string, string, AppMessageDialogResult>? DialogHandlerForTesting { get; set; }

    public static AppMessageDialogResult Show(
        string title,
        string message,
        string primaryText = "Aceptar",
        string? secondaryText = null,
        string? cancelText = null,
        bool isWarning = false,
        bool isError = false,
        bool focusSecondary = false)
    {
        if (DialogHandlerForTesting is not null)
            return DialogHandlerForTesting(title, message);

        if (!ShellWindow.CanShowModalDialog)
            return AppMessageDialogResult.Cancel;

        var previous = Keyboard.FocusedElement;
        var dialog = new AppMessageDialog();
        var owner = Application.Current?.MainWindow;
        if (owner?.IsLoaded == true)
            dialog.Owner = owner;
        dialog.Configure(title, message, primaryText, secondaryText, cancelText, isWarning, isError, focusSecondary);
        try
        {
            dialog.ShowDialog();
        }
        finally
        {
            // The finally block queues this restore even if ShowDialog throws, and Input priority
            // runs it after the dialog has fully closed.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                previous?.Focus();
                ShellWindow.RestoreWorkspaceGridFocus();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
        // Closing the window any other way than the three buttons leaves Result at its default
        // value.
        return dialog.Result;
    }

    private void Configure(
        string title,
        string message,
        string primaryText,
        string? secondaryText,
        string? cancelText,
        bool isWarning,
        bool isError,
        bool focusSecondary)
    {
        Title = title;
        DialogTitle = title;
        DialogMessage = message;
        PrimaryButton.Content = primaryText;

        // Null, empty or whitespace-only text hides the button; the same rule applies to the
        // cancel button.
        if (string.IsNullOrWhiteSpace(secondaryText))
            SecondaryButton.Visibility = Visibility.Collapsed;
        else
            SecondaryButton.Content = secondaryText;

        if (string.IsNullOrWhiteSpace(cancelText))
            CancelButton.Visibility = Visibility.Collapsed;
        else
            CancelButton.Content = cancelText;

        // When both flags are set, the error banner wins, and the message moves from the plain
        // text into the banner.
        if (isError)
        {
            MessageText.Visibility = Visibility.Collapsed;
            ErrorBanner.Visibility = Visibility.Visible;
            ErrorBannerText.Text = message;
        }
        else if (isWarning)
        {
            MessageText.Visibility = Visibility.Collapsed;
            WarningBanner.Visibility = Visibility.Visible;
            WarningBannerText.Text = message;
        }
        // Focus goes to the primary button (or to the secondary one when asked) only after load,
        // because Focus has no effect before the visual tree exists.
        Loaded += (_, _) => (focusSecondary && SecondaryButton.IsVisible ? SecondaryButton : PrimaryButton).Focus();
    }

    private void OnPrimaryClick(object sender, RoutedEventArgs e)
    {
        Result = AppMessageDialogResult.Primary;
        // Setting DialogResult closes the window and makes ShowDialog return.
        DialogResult = true;
    }

    private void OnSecondaryClick(object sender, RoutedEventArgs e)
    {
        Result = AppMessageDialogResult.Secondary;
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        Result = AppMessageDialogResult.Cancel;
        DialogResult = false;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
