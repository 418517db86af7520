/*
 * Shows the shared notification service's active toasts and relays clicks and hover back to that
 * service. Buttons identify their toast through Tag, and hover handlers through the element's
 * DataContext; pointing at a toast pauses it and leaving resumes it.
 */
using System.Windows;
using System.Windows.Controls;
using MileTo.Wpf;
using MileTo.Wpf.Infrastructure;

using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace MileTo.Wpf.Controls;

public partial class ToastHost : UserControl
{
    public ToastHost()
    {
        InitializeComponent();
        // Binds to the singleton's collection, so every host shows the same toasts.
        ToastItems.ItemsSource = ShellNotificationService.Instance.Active;
    }

    private void OnDismissToastClick(object sender, RoutedEventArgs e)
    {
        // Clicks from buttons without a toast in Tag are ignored.
        if (sender is Button { Tag: ToastMessage toast })
        {
            ShellNotificationService.Instance.Dismiss(toast);
        }
    }

    private void OnToastActionClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ToastMessage toast })
        {
            // The finally dismisses the toast even when its action throws; the exception still
            // propagates.
            try
            {
                toast.Action?.Invoke();
            }
            finally
            {
                ShellNotificationService.Instance.Dismiss(toast);
            }
        }
    }

    private void OnToastMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ToastMessage toast })
        {
            ShellNotificationService.Instance.SetPaused(toast, true);
        }
    }

    private void OnToastMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ToastMessage toast })
        {
            ShellNotificationService.Instance.SetPaused(toast, false);
        }
    }
}
