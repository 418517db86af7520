/*
 * Translates a WPF key event into the neutral CubicacionKey and CubicacionModifiers values, so the
 * Cubicacion keyboard logic never sees WPF types. From maps the pressed key itself, and
 * ModifiersOf reads which modifier keys the keyboard device reports as held during that event.
 */
using System.Windows.Input;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Convierte un Key de WPF a la enumeración neutral de la lógica de teclado de
/// Cubicación, para mantener la lógica sin dependencias de WPF.
/// </summary>
internal static class CubicacionCellKeyMap
{
    /// <summary>
    /// Left and right variants of Shift and Ctrl collapse to one value each, and both the numpad
    /// and main-row plus and minus keys give Plus or Minus; any key not listed returns Other.
    /// </summary>
    public static CubicacionKey From(System.Windows.Input.KeyEventArgs e)
    {
        // F10/alt y similares suelen llegar como SystemKey; normalizamos.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Alt combinations arrive as Key.System with the real key in SystemKey, so Alt+C yields
        // CubicacionKey.C here instead of Other.
        return key switch
        {
            Key.Enter => CubicacionKey.Enter,
            Key.Escape => CubicacionKey.Escape,
            Key.Tab => CubicacionKey.Tab,
            Key.F2 => CubicacionKey.F2,
            Key.Up => CubicacionKey.Up,
            Key.Down => CubicacionKey.Down,
            Key.Left => CubicacionKey.Left,
            Key.Right => CubicacionKey.Right,
            Key.Delete => CubicacionKey.Delete,
            Key.Back => CubicacionKey.Backspace,
            Key.Insert => CubicacionKey.Insert,
            Key.Space => CubicacionKey.Space,
            Key.C => CubicacionKey.C,
            Key.X => CubicacionKey.X,
            Key.V => CubicacionKey.V,
            Key.S => CubicacionKey.S,
            Key.D => CubicacionKey.D,
            Key.N => CubicacionKey.N,
            Key.Add or Key.OemPlus => CubicacionKey.Plus,
            Key.Subtract or Key.OemMinus => CubicacionKey.Minus,
            Key.Oem1 => CubicacionKey.Oem1,
            Key.OemQuestion => CubicacionKey.OemQuestion,
            Key.LeftShift or Key.RightShift => CubicacionKey.Shift,
            Key.LeftCtrl or Key.RightCtrl => CubicacionKey.Control,
            Key.LWin or Key.RWin or Key.LeftAlt or Key.RightAlt => CubicacionKey.Alt,
            _ => CubicacionKey.Other,
        };
    }

    /// <summary>
    /// Reads the device's modifier state rather than the pressed key, so holding Ctrl and Shift
    /// while pressing V gives Control | Shift; ModifierKeys.Windows has no counterpart and is
    /// dropped.
    /// </summary>
    public static CubicacionModifiers ModifiersOf(System.Windows.Input.KeyEventArgs e)
    {
        var mods = e.KeyboardDevice.Modifiers;
        var result = CubicacionModifiers.None;
        if (mods.HasFlag(ModifierKeys.Control)) result |= CubicacionModifiers.Control;
        if (mods.HasFlag(ModifierKeys.Alt)) result |= CubicacionModifiers.Alt;
        if (mods.HasFlag(ModifierKeys.Shift)) result |= CubicacionModifiers.Shift;
        return result;
    }
}
