/*
 * Hero panel code-behind; its button starts the cost-breakdown tour anchored on the enclosing
 * CostoView, or on the control itself when there is none.
 */
using System.Windows;
using System.Windows.Controls;
using MileTo.Wpf.Controls.Tour;

namespace MileTo.Wpf.Features.Costo;

public partial class CostoHeroControl : UserControl
{
    public CostoHeroControl()
    {
        InitializeComponent();
    }

    private void OnStartTourClicked(object sender, RoutedEventArgs e)
    {
        var owner = TourEngine.FindVisualParent<CostoView>(this) ?? (FrameworkElement)this;
        MileTo.Wpf.Controls.Tour.TourEngine.StartTour(owner, TourCatalog.DesgloseCostosTour);
    }
}
