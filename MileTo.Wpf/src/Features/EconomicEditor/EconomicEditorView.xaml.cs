/*
 * Code-behind for the economic editor control; its constructor only loads the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.EconomicEditor;

public partial class EconomicEditorView : UserControl
{
    public EconomicEditorView()
    {
        InitializeComponent();
    }
}
