/*
 * Code-behind for the inspector panel, which reaches its coordinator through DataContext and
 * drives it from the keyboard. When DataContext changes, the SelectedMaterialChanged subscription
 * moves from the old coordinator to the new one, and each selection change then scrolls the
 * matching visual element into view once layout has run. Becoming visible focuses the control,
 * asks for a selection if there is none and scrolls to it. Keys are handled in the preview phase,
 * so arrows, Enter and Escape reach the coordinator before the search box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MileTo.Wpf.Features.Cubicacion;

public partial class CubicacionScInspectorControl : UserControl
{
    private CubicacionScInspectorCoordinator? Coordinator => DataContext as CubicacionScInspectorCoordinator;

    public CubicacionScInspectorControl()
    {
        InitializeComponent();
        IsVisibleChanged += OnIsVisibleChanged;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is CubicacionScInspectorCoordinator oldCoord)
            oldCoord.SelectedMaterialChanged -= OnSelectedMaterialChanged;
        if (e.NewValue is CubicacionScInspectorCoordinator newCoord)
            newCoord.SelectedMaterialChanged += OnSelectedMaterialChanged;
    }

    /// <summary>
    /// Deferred to Loaded priority so the containers for the selected item exist before the search
    /// runs; null selections are ignored.
    /// </summary>
    private void OnSelectedMaterialChanged(ScInspectorMaterialVm? mat)
    {
        if (mat is null) return;
        Dispatcher.BeginInvoke(() =>
        {
            FindContainerForMaterial(this, mat)?.BringIntoView();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Walks the visual tree depth-first, checking each child before its descendants, and returns
    /// the first element whose DataContext is the target itself.
    /// </summary>
    private static FrameworkElement? FindContainerForMaterial(DependencyObject parent, ScInspectorMaterialVm target)
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement fe && fe.DataContext == target) return fe;
            var result = FindContainerForMaterial(child, target);
            if (result is not null) return result;
        }
        return null;
    }

    /// <summary>
    /// Reads the current Visibility rather than the event value, and defers to Input priority so
    /// focus is set after the control is shown; when nothing is selected, SelectNextMaterial is
    /// called before scrolling.
    /// </summary>
    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (Visibility == Visibility.Visible)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Focus();

                if (Coordinator?.SelectedMaterial is null)
                    Coordinator?.SelectNextMaterial();

                OnSelectedMaterialChanged(Coordinator?.SelectedMaterial);
            }), DispatcherPriority.Input);
        }
    }

    private void OnClearSearchClick(object sender, RoutedEventArgs e)
    {
        if (Coordinator is not null)
            Coordinator.FilterSearchText = "";

        Focus();
    }

    private void OnInspectorPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Coordinator is null) return;

        switch (e.Key)
        {
            // Escape first clears a non-empty search; only a press with an empty search closes the
            // inspector.
            case Key.Escape:
                if (!string.IsNullOrEmpty(Coordinator.FilterSearchText))
                {
                    Coordinator.FilterSearchText = "";
                    e.Handled = true;
                    break;
                }
                Coordinator.CloseInspectorCommand.Execute(null);
                e.Handled = true;
                break;

            case Key.Down:
                Coordinator.SelectNextMaterial();
                e.Handled = true;
                break;

            case Key.Up:
                Coordinator.SelectPreviousMaterial();
                e.Handled = true;
                break;

            case Key.Enter:
                Coordinator.TransferSelectedMaterial();
                e.Handled = true;
                break;

            // Left and Right switch systems only when the search box is unfocused or the caret
            // sits at the matching edge. For example, with text abc and the caret at 3, Right
            // switches systems; at 1 it just moves the caret.
            case Key.Left:
                if (!SearchBox.IsKeyboardFocused || SearchBox.SelectionStart == 0)
                {
                    Coordinator.SelectPreviousSystem();
                    e.Handled = true;
                }
                break;

            case Key.Right:
                if (!SearchBox.IsKeyboardFocused || SearchBox.SelectionStart >= SearchBox.Text.Length)
                {
                    Coordinator.SelectNextSystem();
                    e.Handled = true;
                }
                break;
        }
    }
}
