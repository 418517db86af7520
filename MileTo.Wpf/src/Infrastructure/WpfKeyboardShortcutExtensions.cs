/*
 * Connects KeyboardShortcutGesture to WPF key events. Matches tests a live key press against a
 * stored gesture, requiring the exact modifier set. TryCapture turns a key press into gesture text
 * in the order Ctrl, Alt, Shift, Key, and accepts it only if KeyboardShortcutGesture.TryParse
 * does. Both read the modifiers from Keyboard.Modifiers instead of from the event.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace MileTo.Wpf.Infrastructure;

public static class WpfKeyboardShortcutExtensions
{
    public static bool Matches(this KeyboardShortcutGesture gesture, KeyEventArgs e)
    {
        // Keys pressed with Alt arrive as Key.System with the real key in SystemKey, so without
        // this no Alt gesture could match.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        ModifierKeys modifiers = Keyboard.Modifiers;
        bool alt = modifiers.HasFlag(ModifierKeys.Alt);
        bool ctrl = modifiers.HasFlag(ModifierKeys.Control);
        bool shift = modifiers.HasFlag(ModifierKeys.Shift);

        // All three flags must match exactly, so a Ctrl+S gesture does not fire on Ctrl+Shift+S.
        if (gesture.Alt != alt || gesture.Ctrl != ctrl || gesture.Shift != shift)
            return false;

        // Compares against the WPF Key enum name, such as "F5" or "S", ignoring case. Digit keys
        // (D0-D9 and NumPad0-NumPad9) compare as their digit, the form gestures store ("Alt+1").
        string keyName = key switch
        {
            >= Key.D0 and <= Key.D9 => (key - Key.D0).ToString(),
            >= Key.NumPad0 and <= Key.NumPad9 => (key - Key.NumPad0).ToString(),
            _ => key.ToString()
        };
        return string.Equals(gesture.Key, keyName, StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryCapture(KeyEventArgs e, out string? gestureText)
    {
        gestureText = null;

        // Unwraps Key.System the same way as Matches, so Alt combinations report the real key.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A bare modifier press is ignored, so capture waits for the real key while the modifiers
        // are held.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift)
            return false;
        if (key == Key.Escape)
            return false;

        ModifierKeys modifiers = Keyboard.Modifiers;
        bool hasModifier = modifiers != ModifierKeys.None;
        // F1 to F12 may be captured without any modifier; every other key needs at least one.
        bool allowBareFunctionKey = key is >= Key.F1 and <= Key.F12;

        if (!hasModifier && !allowBareFunctionKey)
            return false;

        // The modifiers are added in a fixed order, so pressing Shift before Ctrl still gives
        // "Ctrl+Shift+S". The key uses its enum name, so the top-row 1 comes out as "D1".
        var parts = new List<string>(4);
        if (modifiers.HasFlag(ModifierKeys.Control))
            parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt))
            parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift))
            parts.Add("Shift");
        parts.Add(key.ToString());

        gestureText = string.Join('+', parts);
        // gestureText stays set even when TryParse rejects it; callers should go by the returned
        // bool.
        return KeyboardShortcutGesture.TryParse(gestureText, out _);
    }
}
