/*
 * Defines an attached boolean IsActive flag, false by default, that any element can carry.
 * NavDropdownGroup sets it on its trigger.
 */
using System.Windows;
using MileTo.Wpf.Navigation;

namespace MileTo.Wpf.Shell;

public static class NavigationVisuals
{
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.RegisterAttached("IsActive", typeof(bool), typeof(NavigationVisuals), new PropertyMetadata(false));

    public static void SetIsActive(DependencyObject element, bool value) => element.SetValue(IsActiveProperty, value);
    public static bool GetIsActive(DependencyObject element) => (bool)element.GetValue(IsActiveProperty);
}
