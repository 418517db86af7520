/*
 * Opens help topics. On F1 it walks up the visual tree from the element under the mouse to the
 * nearest screen-tip tooltip that carries a TopicId, and falls back to "search". The topic opens
 * inside ShellWindow when that is the host, and otherwise in HelpCenterWindow.
 */
#nullable enable
using System.Windows;
using System.Windows.Controls;
using MileTo.Wpf.Controls;

namespace MileTo.Wpf.Shell;

public static class ShellHelpCoordinator
{
    public static void HandleF1Help(Window window)
    {
        var topicId = DetectHoveredTopic() ?? "search";
        OpenTopic(topicId, window);
    }

    public static void OpenTopic(string topicId, System.Windows.Window? window = null)
    {
        // Without a window argument it uses the application's main window, which may be null and
        // is then passed as-is to ShowTopic.
        var host = window ?? System.Windows.Application.Current?.MainWindow;
        if (host is ShellWindow shellWindow)
        {
            shellWindow.OpenHelpTopic(topicId);
        }
        else
        {
            HelpCenterWindow.ShowTopic(topicId, host);
        }
    }

    private static string? DetectHoveredTopic()
    {
        if (System.Windows.Input.Mouse.DirectlyOver is not DependencyObject dependencyObject)
        {
            return null;
        }

        var current = dependencyObject;
        while (current is not null)
        {
            if (current is FrameworkElement element)
            {
                // Two tooltip forms are recognised: a screen tip wrapped in a ToolTip, or one
                // assigned directly. The nearest element carrying either form wins.
                if (element.ToolTip is ToolTip toolTip
                    && toolTip.Content is CadScreenTipControl screenTip
                    && !string.IsNullOrWhiteSpace(screenTip.TopicId))
                {
                    return screenTip.TopicId;
                }

                if (element.ToolTip is CadScreenTipControl directScreenTip
                    && !string.IsNullOrWhiteSpace(directScreenTip.TopicId))
                {
                    return directScreenTip.TopicId;
                }
            }

            // The walk ends at the visual root, whose parent is null, and then no topic is
            // returned.
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
