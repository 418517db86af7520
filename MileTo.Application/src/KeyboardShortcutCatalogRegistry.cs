/*
 * Merges the screen catalogs into one list, builds it lazily on first access and reuses it
 * afterwards, and maps scope strings to display labels and icons.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

/// <summary>
/// Registro global de todos los atajos y gestos de teclado disponibles en cada módulo.
/// </summary>
public static class KeyboardShortcutCatalogRegistry
{
    private static readonly Lazy<IReadOnlyList<KeyboardShortcutDefinition>> _allLazy =
        new Lazy<IReadOnlyList<KeyboardShortcutDefinition>>(() =>
        {
            // Concatenation order decides precedence: DistinctBy keeps the first definition for
            // each Id, so a shell entry wins over a later one with the same Id. Gestures are not
            // deduplicated.
            var combined = ShellShortcutCatalog.All
                .Concat(ItemizadoShortcutCatalog.All)
                .Concat(CubicacionShortcutCatalog.All)
                .Concat(CubicacionScShortcutCatalog.All)
                .Concat(ApuShortcutCatalog.All)
                .Concat(PricesShortcutCatalog.All)
                .DistinctBy(d => d.Id)
                .ToList();
            return combined;
        });

    public static IReadOnlyList<KeyboardShortcutDefinition> All => _allLazy.Value;

    public static bool IsKnown(string actionId) =>
        All.Any(d => string.Equals(d.Id, actionId, StringComparison.Ordinal));

    public static KeyboardShortcutDefinition? Find(string actionId) =>
        All.FirstOrDefault(d => string.Equals(d.Id, actionId, StringComparison.Ordinal));

    /// <summary>
    /// An unknown scope is shown as its raw scope string.
    /// </summary>
    public static string GetScopeLabel(string scope) => scope switch
    {
        "shell" => "Global / Shell",
        "itemizado" => "Itemizado",
        "cubicacion" => "Cubicación",
        "cubicacion_sc" => "Cubicación SC",
        "apu" => "APU",
        "prices" => "Precios y Cotizaciones",
        _ => scope
    };

    /// <summary>
    /// An unknown scope gets a keyboard symbol followed by U+FE0F, the variation selector that
    /// requests emoji presentation.
    /// </summary>
    public static string GetScopeIcon(string scope) => scope switch
    {
        "shell" => "🌐",
        "itemizado" => "📋",
        "cubicacion" => "📐",
        "cubicacion_sc" => "⚡",
        "apu" => "📊",
        "prices" => "💰",
        _ => "⌨\uFE0F"
    };
}
