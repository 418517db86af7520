/*
 * Forwards the view's apply, discard and cached-rate button clicks to the CurrencyViewModel set as
 * DataContext, and each handler does nothing when the DataContext is some other type.
 */
using System.Windows;
using System.Windows.Controls;

namespace MileTo.Wpf.Features.Currency;

public partial class CurrencyView : UserControl
{
    public CurrencyView()
    {
        InitializeComponent();
    }

    private void OnApplyClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is CurrencyViewModel vm) vm.TryApplyChanges();
    }

    private void OnDiscardClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is CurrencyViewModel vm) vm.TryDiscardChanges();
    }

    private void OnApplyCacheClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is CurrencyViewModel vm) vm.ApplyCachedRates();
    }
}
