/*
 * Keyboard handling for a suggestion ListBox shown in a Popup, called with the key event of the
 * control that drives it. Escape closes the popup. Up and Down move the selection, clamped at both
 * ends, and reopen the popup. Enter while the popup is open confirms the current selection, or the
 * first item if nothing is selected.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MileTo.Wpf.Infrastructure;

internal static class SuggestionListKeyboard
{
    public static void Handle(KeyEventArgs e, ListBox list, Popup popup)
    {
        if (e.Key is Key.Escape)
        {
            popup.IsOpen = false;
            e.Handled = true;
            return;
        }

        if (list.Items.Count == 0)
        {
            return;
        }

        if (e.Key is Key.Down)
        {
            Move(list, 1);
            popup.IsOpen = true;
            e.Handled = true;
            return;
        }

        if (e.Key is Key.Up)
        {
            Move(list, -1);
            popup.IsOpen = true;
            e.Handled = true;
            return;
        }

        if (e.Key is not Key.Enter || !popup.IsOpen)
        {
            return;
        }

        // With nothing selected, Enter picks the first item.
        if (list.SelectedIndex < 0)
        {
            list.SelectedIndex = 0;
        }
        else
        {
            var i = list.SelectedIndex;
            // Going through −1 raises SelectionChanged twice, so selection handlers run again even
            // when the same item is confirmed.
            list.SelectedIndex = -1;
            list.SelectedIndex = i;
        }

        e.Handled = true;
    }

    private static void Move(ListBox list, int delta)
    {
        // With no selection, Down starts at the first item and Up at the last. Otherwise the index
        // moves by delta and is clamped, so Up at index 0 stays at 0.
        var n = list.SelectedIndex < 0
            ? delta > 0 ? 0 : list.Items.Count - 1
            : list.SelectedIndex + delta;
        if (n < 0)
        {
            n = 0;
        }

        if (n >= list.Items.Count)
        {
            n = list.Items.Count - 1;
        }

        list.SelectedIndex = n;
        list.ScrollIntoView(list.SelectedItem);
    }
}
