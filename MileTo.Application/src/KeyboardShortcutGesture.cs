/*
 * Parses a gesture string into a key plus Ctrl, Alt and Shift flags, and writes it back either in
 * a canonical storage form or in a spaced display form. TryParse accepts modifiers in any order
 * and case, while ToStorageString always emits Ctrl, Alt, Shift and then the key, so
 * "shift+ctrl+a" is stored as "Ctrl+Shift+A". Equality ignores the case of the key, and the hash
 * upper-cases the key so that keys differing only in case hash alike.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MileTo;

/// <summary>
/// Gesto de atajo (tecla + modificadores Ctrl/Alt/Shift) para persistencia y coincidencia.
/// </summary>
public sealed class KeyboardShortcutGesture : IEquatable<KeyboardShortcutGesture>
{
    public string Key { get; init; } = "";
    public bool Ctrl { get; init; }
    public bool Alt { get; init; }
    public bool Shift { get; init; }

    /// <summary>
    /// Returns false for empty text, for text with no key ("Ctrl+Alt") and for text with two keys
    /// ("Ctrl+A+B"); repeated modifiers are accepted. Because '+' splits the text, the plus key can
    /// only be written as a word such as "Plus".
    /// </summary>
    public static bool TryParse(string? text, out KeyboardShortcutGesture? gesture)
    {
        gesture = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var ctrl = false;
        var alt = false;
        var shift = false;
        string? key = null;

        foreach (var raw in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var part = raw.Trim();
            if (part.Length == 0) continue;

            switch (part.ToUpperInvariant())
            {
                case "ALT":
                    alt = true;
                    continue;
                case "CTRL" or "CONTROL":
                    ctrl = true;
                    continue;
                case "SHIFT":
                    shift = true;
                    continue;
            }

            // A second non-modifier token makes the whole gesture invalid rather than replacing
            // the first key.
            if (key != null)
                return false;

            key = NormalizeKeyToken(part);
            if (key == null)
                return false;
        }

        if (key == null)
            return false;

        gesture = new KeyboardShortcutGesture { Ctrl = ctrl, Alt = alt, Shift = shift, Key = key };
        return true;
    }

    /// <summary>Formato storage sin espacios: Ctrl+S, Alt+Shift+Up.</summary>
    public string ToStorageString()
    {
        var parts = new List<string>(4);
        if (Ctrl) parts.Add("Ctrl");
        if (Alt) parts.Add("Alt");
        if (Shift) parts.Add("Shift");
        parts.Add(Key);
        return string.Join('+', parts);
    }

    /// <summary>Formato de superficie UI: Ctrl + S.</summary>
    public string ToDisplayString()
    {
        var parts = new List<string>(4);
        if (Ctrl) parts.Add("Ctrl");
        if (Alt) parts.Add("Alt");
        if (Shift) parts.Add("Shift");
        parts.Add(DisplayKey(Key));
        return string.Join(" + ", parts);
    }

    public bool Equals(KeyboardShortcutGesture? other) =>
        other != null &&
        Alt == other.Alt &&
        Ctrl == other.Ctrl &&
        Shift == other.Shift &&
        string.Equals(Key, other.Key, StringComparison.OrdinalIgnoreCase);

    public override bool Equals(object? obj) => obj is KeyboardShortcutGesture g && Equals(g);

    public override int GetHashCode() => HashCode.Combine(Alt, Ctrl, Shift, Key.ToUpperInvariant());

    /// <summary>
    /// A single letter or digit is upper-cased, and the Spanish arrow names and arrow symbols map
    /// to Up, Down, Left or Right. Anything else keeps its text with only the first character
    /// upper-cased, so "f4" becomes "F4" and "pageDown" becomes "PageDown".
    /// </summary>
    private static string? NormalizeKeyToken(string token)
    {
        if (token.Length == 1 && char.IsLetterOrDigit(token[0]))
            return token.ToUpperInvariant();

        var normalized = token switch
        {
            "Arriba" or "↑" => "Up",
            "Abajo" or "↓" => "Down",
            "Izquierda" or "←" => "Left",
            "Derecha" or "→" => "Right",
            _ => token
        };

        if (normalized.Length == 0)
            return null;

        if (normalized.Length == 1)
            return normalized.ToUpperInvariant();

        return char.ToUpper(normalized[0], CultureInfo.InvariantCulture) + normalized.Substring(1);
    }

    /// <summary>
    /// Arrow keys display as symbols; NormalizeKeyToken maps those symbols back, so the display
    /// string "Ctrl + ↑" parses again to Ctrl with key "Up".
    /// </summary>
    private static string DisplayKey(string key) => key switch
    {
        "Up" => "↑",
        "Down" => "↓",
        "Left" => "←",
        "Right" => "→",
        _ => key
    };
}
