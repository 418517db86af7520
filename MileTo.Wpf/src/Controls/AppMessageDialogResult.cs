/*
 * Four dialog outcomes: None, Primary, Secondary and Cancel.
 */
using System.Windows;
using System.Windows.Controls;

namespace MileTo.Wpf.Controls;

public enum AppMessageDialogResult
{
    None,
    Primary,
    Secondary,
    Cancel
}
