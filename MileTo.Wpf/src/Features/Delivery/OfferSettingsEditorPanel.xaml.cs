/*
 * Code-behind that only loads the offer settings editor panel's XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace MileTo.Wpf.Features.Delivery;

public partial class OfferSettingsEditorPanel : UserControl
{
    public OfferSettingsEditorPanel()
    {
        InitializeComponent();
    }
}
