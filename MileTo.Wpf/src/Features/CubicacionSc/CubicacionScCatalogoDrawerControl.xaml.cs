/*
 * Code-behind for a resizable WPF drawer that lists catalog categories as radio buttons and items
 * as cards. It turns keyboard and mouse input into calls on a
 * CubicacionScCatalogoDrawerCoordinator taken from DataContext, and each handler does nothing when
 * DataContext is not that type. After any call that can change the category or the selected item,
 * it queues scrolls that bring the checked category and the selected card into view once layout
 * has run. The control-wide preview handler routes keys according to which box has focus: the
 * new-item boxes, the search box, or neither.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MileTo.Wpf.Features.CubicacionSc;

public partial class CubicacionScCatalogoDrawerControl : UserControl
{
    public CubicacionScCatalogoDrawerControl()
    {
        InitializeComponent();

        // Runs both scrolls on load so the initial category and selection are visible when the
        // drawer first appears.
        Loaded += (_, _) =>
        {
            ScrollSelectedCategoryIntoView();
            ScrollSelectedItemIntoView();
        };
    }

    public void FocusNavigation()
    {
        // Gives the control itself logical and keyboard focus, so the search and new-item boxes
        // lose it and the navigation branch of OnControlPreviewKeyDown handles arrow keys.
        Focus();
        System.Windows.Input.Keyboard.Focus(this);
    }

    public void FocusSearchOrList()
    {
        // Only moves focus to the control, exactly as FocusNavigation does.
        FocusNavigation();
    }

    public void FocusNewItem()
    {
        // The tag box takes priority whenever it is shown. SelectAll makes the first keystroke
        // replace the existing text.
        if (NewItemTagBox.Visibility == Visibility.Visible)
        {
            NewItemTagBox.Focus();
            NewItemTagBox.SelectAll();
            return;
        }

        NewItemBox.Focus();
        NewItemBox.SelectAll();
    }

    public void ScrollSelectedCategoryIntoView()
    {
        // Deferred at Loaded priority so it runs after pending layout, when the radio checks
        // reflect the new category. Only the first checked RadioButton found is scrolled.
        Dispatcher.BeginInvoke(() =>
        {
            foreach (var child in CategoriesStackPanel.Children)
            {
                if (child is RadioButton radio && radio.IsChecked == true)
                {
                    radio.BringIntoView();
                    break;
                }
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    public void ScrollSelectedItemIntoView()
    {
        var viewModel = DataContext;
        // Queues nothing when there is no coordinator or no selected item.
        if (viewModel is not CubicacionScCatalogoDrawerCoordinator { SelectedItem: not null } coordinator)
        {
            return;
        }

        Dispatcher.BeginInvoke(() =>
        {
            // ContainerFromItem yields null when no container exists for the item, and then
            // nothing is scrolled.
            if (CardsItemsControl.ItemContainerGenerator.ContainerFromItem(coordinator.SelectedItem) is FrameworkElement container)
            {
                container.BringIntoView();
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnLeftThumbDragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // The thumb is on the left edge of the drawer. Dragging left (negative X) expands width.
        var newWidth = ActualWidth - e.HorizontalChange;
        // Example: with ActualWidth 500, a 40-pixel drag left gives HorizontalChange -40 and a new
        // width of 540, which is applied. A drag that would give 350 or 960 is ignored rather than
        // clamped, so the width stays at its last accepted value.
        if (newWidth >= 360 && newWidth <= 950)
        {
            Width = newWidth;
        }
    }

    private void OnSearchBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not CubicacionScCatalogoDrawerCoordinator coordinator)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            coordinator.IsOpen = false;
            e.Handled = true;
            return;
        }

        // Left switches category only when the caret is at the start or the text is empty.
        // Otherwise the arrow still moves the caret. For example, with text "abc" and the caret at
        // 1, Left just moves the caret.
        if (e.Key == Key.Left && (SearchBox.CaretIndex == 0 || string.IsNullOrEmpty(SearchBox.Text)))
        {
            coordinator.PreviousCategory();
            ScrollSelectedCategoryIntoView();
            ScrollSelectedItemIntoView();
            e.Handled = true;
            return;
        }

        // Mirrors Left: Right changes category only when the caret is at or past the end of the
        // text.
        if (e.Key == Key.Right && (SearchBox.CaretIndex >= SearchBox.Text.Length || string.IsNullOrEmpty(SearchBox.Text)))
        {
            coordinator.NextCategory();
            ScrollSelectedCategoryIntoView();
            ScrollSelectedItemIntoView();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Down)
        {
            coordinator.SelectNextItem();
            ScrollSelectedItemIntoView();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Up)
        {
            coordinator.SelectPreviousItem();
            ScrollSelectedItemIntoView();
            e.Handled = true;
            return;
        }

        // Enter edits the tag when the item allows it and the name otherwise. With no selection,
        // Enter is left unhandled.
        if (e.Key == Key.Enter)
        {
            if (coordinator.SelectedItem != null)
            {
                if (coordinator.SelectedItem.CanEditTag)
                {
                    coordinator.EditItemTag(coordinator.SelectedItem);
                }
                else
                {
                    coordinator.EditItemName(coordinator.SelectedItem);
                }
                e.Handled = true;
            }
        }
    }

    private void OnControlPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not CubicacionScCatalogoDrawerCoordinator coordinator)
        {
            return;
        }

        // Modifiers are read from the global keyboard state, not from the event.
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        // Shift together with Oem1, OemPlus or Oem2 also counts as the plus key.
        bool isPlusKey = e.Key is Key.Add or Key.OemPlus || (shift && e.Key is Key.Oem1 or Key.OemPlus or Key.Oem2);

        if (e.Key == Key.Escape)
        {
            coordinator.IsOpen = false;
            e.Handled = true;
            return;
        }

        if (alt && !ctrl)
        {
            // While Alt is held, WPF reports the pressed key in SystemKey and sets Key to System,
            // so both properties are checked.
            if (e.SystemKey == Key.C || e.Key == Key.C)
            {
                coordinator.IsOpen = false;
                e.Handled = true;
                return;
            }
        }

        // While a new-item box has focus, only Enter is acted on. It runs AddItemCommand when
        // allowed and then scrolls to the selection. Every other key returns unhandled so the box
        // receives it, and none of the shortcuts below apply.
        if (NewItemBox.IsFocused || NewItemTagBox.IsFocused)
        {
            if (e.Key == Key.Enter)
            {
                if (coordinator.AddItemCommand.CanExecute(null))
                {
                    coordinator.AddItemCommand.Execute(null);
                    ScrollSelectedItemIntoView();
                    e.Handled = true;
                }
                return;
            }

            return;
        }

        // Ctrl+plus, or numpad Add without Ctrl, jumps to new-item entry. This is checked before
        // the search-box test, so it also works while searching.
        if ((ctrl && isPlusKey) || (!ctrl && e.Key == Key.Add))
        {
            FocusNewItem();
            e.Handled = true;
            return;
        }

        // Past this point, keys in the search box go on to OnSearchBoxKeyDown instead.
        if (SearchBox.IsFocused)
        {
            return;
        }

        if (e.Key == Key.Left)
        {
            coordinator.PreviousCategory();
            ScrollSelectedCategoryIntoView();
            ScrollSelectedItemIntoView();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Right)
        {
            coordinator.NextCategory();
            ScrollSelectedCategoryIntoView();
            ScrollSelectedItemIntoView();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Up)
        {
            coordinator.SelectPreviousItem();
            ScrollSelectedItemIntoView();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Down)
        {
            coordinator.SelectNextItem();
            ScrollSelectedItemIntoView();
            e.Handled = true;
            return;
        }

        // A letter, digit, numpad digit or Oem2 with no Ctrl or Alt moves focus to the search box.
        // The event is left unhandled.
        if (!ctrl && !alt && e.Key is (>= Key.D0 and <= Key.Z) or (>= Key.NumPad0 and <= Key.NumPad9) or Key.Oem2)
        {
            SearchBox.Focus();
            return;
        }

        if (e.Key == Key.Delete)
        {
            // The selected item is the command parameter. The key counts as handled only when the
            // command actually runs.
            if (coordinator.SelectedItem != null && coordinator.DeleteItemCommand.CanExecute(coordinator.SelectedItem))
            {
                coordinator.DeleteItemCommand.Execute(coordinator.SelectedItem);
                e.Handled = true;
            }
            return;
        }

        if (e.Key == Key.Enter)
        {
            if (coordinator.SelectedItem != null)
            {
                if (coordinator.SelectedItem.CanEditTag)
                {
                    coordinator.EditItemTag(coordinator.SelectedItem);
                }
                else
                {
                    coordinator.EditItemName(coordinator.SelectedItem);
                }
                e.Handled = true;
            }
        }
    }

    private void OnNewItemKeyDown(object sender, KeyEventArgs e)
    {
    }

    /// <summary>
    /// A single click selects the card. A double click also opens the tag editor when allowed, or
    /// the name editor otherwise. Marking the event handled stops the click from reaching parent
    /// elements.
    /// </summary>
    private void OnCardMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.DataContext is CatalogoDrawerItem item &&
            DataContext is CubicacionScCatalogoDrawerCoordinator coordinator)
        {
            coordinator.SelectedItem = item;
            if (e.ClickCount >= 2)
            {
                if (item.CanEditTag)
                {
                    coordinator.EditItemTag(item);
                }
                else
                {
                    coordinator.EditItemName(item);
                }
            }
            e.Handled = true;
        }
    }

    private void OnNameMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.DataContext is CatalogoDrawerItem item &&
            DataContext is CubicacionScCatalogoDrawerCoordinator coordinator)
        {
            // Clicking the name selects the item and opens its name editor on a single click,
            // unlike the card body.
            coordinator.SelectedItem = item;
            coordinator.EditItemName(item);
            e.Handled = true;
        }
    }

    private void OnMermaBadgeMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.DataContext is CatalogoDrawerItem item &&
            DataContext is CubicacionScCatalogoDrawerCoordinator coordinator)
        {
            // Selecting first keeps SelectedItem equal to the item being edited. The altura and
            // tag badge handlers follow the same order.
            coordinator.SelectedItem = item;
            coordinator.EditItemMerma(item);
            e.Handled = true;
        }
    }

    private void OnAlturaBadgeMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.DataContext is CatalogoDrawerItem item &&
            DataContext is CubicacionScCatalogoDrawerCoordinator coordinator)
        {
            coordinator.SelectedItem = item;
            coordinator.EditItemAltura(item);
            e.Handled = true;
        }
    }

    private void OnTagBadgeMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.DataContext is CatalogoDrawerItem item &&
            DataContext is CubicacionScCatalogoDrawerCoordinator coordinator)
        {
            coordinator.SelectedItem = item;
            coordinator.EditItemTag(item);
            e.Handled = true;
        }
    }

    private void OnBulkAlturaInterruptorKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marked handled before the DataContext check, so Enter is consumed here even when no
            // coordinator is present.
            e.Handled = true;
            if (DataContext is CubicacionScCatalogoDrawerCoordinator coordinator)
            {
                coordinator.ApplyBulkAlturaInterruptores();
            }
        }
    }

    private void OnBulkAlturaEnchufeKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Same pattern as the interruptor field, but it applies the bulk height to enchufes.
            e.Handled = true;
            if (DataContext is CubicacionScCatalogoDrawerCoordinator coordinator)
            {
                coordinator.ApplyBulkAlturaEnchufes();
            }
        }
    }
}
