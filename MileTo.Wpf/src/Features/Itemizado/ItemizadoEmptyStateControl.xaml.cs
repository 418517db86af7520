/*
 * Code-behind whose constructor only loads the control's XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace MileTo.Wpf.Features.Itemizado;

public partial class ItemizadoEmptyStateControl : UserControl
{
    public ItemizadoEmptyStateControl()
    {
        InitializeComponent();
    }
}
