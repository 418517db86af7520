/*
 * Shows a titled dropdown of navigation entries. The entry list is pushed straight into ItemsHost
 * whenever Items changes. Clicking an entry whose button Tag holds a ShellRoute asks the hosting
 * window's ShellViewModel to navigate, then unchecks Trigger and closes Popup. OnTriggerClick and
 * ClosePopup keep Trigger's checked state and Popup's open state in step. SetActiveState marks the
 * trigger through the NavigationVisuals attached flag, and NavDropdownItem describes one entry or
 * a separator.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MileTo.Wpf.Navigation;

namespace MileTo.Wpf.Shell;

public partial class NavDropdownGroup : UserControl
{
    public static readonly DependencyProperty GroupTitleProperty =
        DependencyProperty.Register(nameof(GroupTitle), typeof(string), typeof(NavDropdownGroup));

    public static readonly DependencyProperty SectionLabelProperty =
        DependencyProperty.Register(nameof(SectionLabel), typeof(string), typeof(NavDropdownGroup));

    public static readonly DependencyProperty ItemsProperty =
        DependencyProperty.Register(nameof(Items), typeof(IEnumerable<NavDropdownItem>), typeof(NavDropdownGroup),
            new PropertyMetadata(null, OnItemsChanged));

    public string GroupTitle
    {
        get => (string)GetValue(GroupTitleProperty);
        set => SetValue(GroupTitleProperty, value);
    }

    public string SectionLabel
    {
        get => (string)GetValue(SectionLabelProperty);
        set => SetValue(SectionLabelProperty, value);
    }

    public IEnumerable<NavDropdownItem> Items
    {
        get => (IEnumerable<NavDropdownItem>)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public NavDropdownGroup()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Items is forwarded by hand rather than bound, so a null value clears the list shown in
    /// ItemsHost.
    /// </summary>
    private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is NavDropdownGroup group)
        {
            group.ItemsHost.ItemsSource = e.NewValue as IEnumerable<NavDropdownItem>;
        }
    }

    private void OnItemClick(object sender, RoutedEventArgs e)
    {
        // A click from anything other than a Button, or from a button whose Tag is not a
        // ShellRoute, is ignored and leaves the popup open.
        if (sender is not Button btn || btn.Tag is not ShellRoute route) return;

        // Navigate through the hosting window's shell view model
        var window = Window.GetWindow(this);
        // When no window is found, or its DataContext is not a ShellViewModel, navigation is
        // skipped but the dropdown still closes.
        if (window?.DataContext is ShellViewModel shellVm)
        {
            shellVm.Navigate(route);
        }

        // Close the dropdown
        Trigger.IsChecked = false;
        Popup.IsOpen = false;
    }

    private void OnSeparatorClick(object sender, RoutedEventArgs e)
    {
        // Prevent the separator from closing the popup
        e.Handled = true;
    }

    private void OnTriggerClick(object sender, RoutedEventArgs e)
    {
        // The popup follows the toggle, so an unchecked or indeterminate (null) state closes it.
        Popup.IsOpen = Trigger.IsChecked == true;
    }

    /// <summary>
    /// Resets both the toggle and the popup so the trigger never stays checked while the popup is
    /// closed.
    /// </summary>
    public void ClosePopup()
    {
        Trigger.IsChecked = false;
        Popup.IsOpen = false;
    }

    public void SetActiveState(bool isActive)
    {
        NavigationVisuals.SetIsActive(Trigger, isActive);
    }
}

/// <summary>
/// Entries are set once through init. Label defaults to an empty string, while Badge and Route have
/// no default and may be null.
/// </summary>
public sealed class NavDropdownItem
{
    public ShellRoute? Route { get; init; }
    public string Badge { get; init; }
    public string Label { get; init; } = "";
    public bool IsSeparator { get; init; }

    public static NavDropdownItem Separator() => new() { IsSeparator = true };
}
