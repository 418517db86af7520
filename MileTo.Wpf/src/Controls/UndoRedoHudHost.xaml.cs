/*
 * Shows the undo/redo HUD bound to the shared coordinator singleton, pausing it while the pointer
 * is over the HUD and resuming it when the pointer leaves.
 */
using System.Windows;
using System.Windows.Controls;
using MileTo.Wpf;
using MileTo.Wpf.Infrastructure;

using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace MileTo.Wpf.Controls;

public partial class UndoRedoHudHost : UserControl
{
    public UndoRedoHudHost()
    {
        InitializeComponent();
        // The bindings in the HUD's XAML resolve against the coordinator itself.
        DataContext = UndoRedoHudCoordinator.Instance;
    }

    private void OnHudMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        UndoRedoHudCoordinator.Instance.SetPaused(true);
    }

    private void OnHudMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        UndoRedoHudCoordinator.Instance.SetPaused(false);
    }
}
