using System.Windows.Input;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Recognizes Undo / Redo chords, also when the letter arrives as a system key or through the IME.
/// </summary>
public static class UndoShortcutKeys
{
    /// <summary>Classifies a key event as undo, redo or neither.</summary>
    public static Kind Match(KeyEventArgs e)
    {
        // With Alt involved WPF reports Key.System and puts the real key in SystemKey; IME input
        // is unwrapped the same way.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.ImeProcessed)
        {
            key = e.ImeProcessedKey;
        }

        return Match(key, e.KeyboardDevice.Modifiers);
    }

    public static Kind Match(Key key, ModifierKeys modifiers)
    {
        var ctrl = (modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        var shift = (modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        var alt = (modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
        // Alt excludes the chord so AltGr, which arrives as Ctrl+Alt on some layouts, is not taken
        // as undo or redo.
        if (!ctrl || alt)
        {
            return Kind.None;
        }

        if (key == Key.Z && !shift)
        {
            return Kind.Undo;
        }

        // Both Ctrl+Y and Ctrl+Shift+Z count as redo; Ctrl+Shift+Y matches nothing.
        if ((key == Key.Y && !shift) || (key == Key.Z && shift))
        {
            return Kind.Redo;
        }

        return Kind.None;
    }

    public enum Kind
    {
        None,
        Undo,
        Redo,
    }
}
