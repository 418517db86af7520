/*
 * Defines the edit surface's own key set, including an Other member, plus modifier flags whose
 * powers-of-two values combine, such as Control|Shift equal to 5.
 */
using System;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Edit-surface virtual key.
/// </summary>
public enum CubicacionKey
{
    None,
    Enter,
    Escape,
    Tab,
    F2,
    Up,
    Down,
    Left,
    Right,
    Delete,
    Backspace,
    Insert,
    Space,
    C,
    X,
    V,
    S,
    D,
    N,
    Plus,
    Minus,
    Oem1,
    OemQuestion,
    Shift,
    Control,
    Alt,
    Other
}

[Flags]
public enum CubicacionModifiers
{
    None = 0,
    Control = 1,
    Alt = 2,
    Shift = 4,
}
