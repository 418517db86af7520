/*
 * Lists the nine actions of the Itemizado screen with their default gestures and offers ordinal,
 * case-sensitive lookup by identifier through IsKnown and Find, the same way the other screen
 * catalogs do. The registry merges this list right after the shell list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

/// <summary>
/// Catálogo de acciones de la pantalla Itemizado (expandible).
/// </summary>
public static class ItemizadoShortcutCatalog
{
    /// <summary>
    /// Scope string that the registry labels "Itemizado"; every identifier below starts with it
    /// followed by a dot.
    /// </summary>
    public const string Scope = "itemizado";

    public const string AddPartida      = "itemizado.partida.add";
    public const string AddPartidaAlt   = "itemizado.partida.addAlt";
    public const string DeletePartida   = "itemizado.partida.delete";
    public const string Indent          = "itemizado.indent";
    public const string Outdent         = "itemizado.outdent";
    public const string PasteExcel      = "itemizado.pasteExcel";
    /// <summary>
    /// ShellShortcutCatalog.Cubicar aliases this value, so changing it also changes the shell
    /// constant.
    /// </summary>
    public const string Cubicar         = "itemizado.cubicar";
    public const string Search          = "itemizado.search";
    public const string EditCell        = "itemizado.editCell";

    /// <summary>
    /// Four entries (Tab, Shift+Tab, Ctrl+V and F2) set IsConfigurable to false, so the user cannot
    /// reassign indenting, outdenting, pasting or cell editing; the other five keep the default of
    /// true. Adding a partida has two definitions, Insert and Ctrl+Plus, under separate
    /// identifiers.
    /// </summary>
    public static IReadOnlyList<KeyboardShortcutDefinition> All { get; } = new[]
    {
        new KeyboardShortcutDefinition(AddPartida, Scope, "Agregar partida", "Insert",
            "Inserta una nueva partida o capítulo en la estructura del presupuesto."),
        new KeyboardShortcutDefinition(AddPartidaAlt, Scope, "Agregar partida (alternativo)", "Ctrl+Plus",
            "Atajo alternativo para agregar partida debajo de la actual."),
        new KeyboardShortcutDefinition(DeletePartida, Scope, "Eliminar partida", "Delete",
            "Elimina la partida o capítulo seleccionado del presupuesto."),
        new KeyboardShortcutDefinition(Indent, Scope, "Convertir en subpartida (indentar)", "Tab",
            "Aumenta la jerarquía convirtiendo el ítem en subpartida.", IsConfigurable: false),
        new KeyboardShortcutDefinition(Outdent, Scope, "Disminuir nivel (outdent)", "Shift+Tab",
            "Disminuye la jerarquía hacia el capítulo padre superior.", IsConfigurable: false),
        new KeyboardShortcutDefinition(PasteExcel, Scope, "Pegar filas", "Ctrl+V",
            "Importa y estructura automáticamente partidas copiadas del portapapeles.", IsConfigurable: false),
        new KeyboardShortcutDefinition(Cubicar, Scope, "Cubicar selección", "Ctrl+Shift+C",
            "Abre directamente la pantalla de cubicación con las partidas seleccionadas."),
        new KeyboardShortcutDefinition(Search, Scope, "Buscar en itemizado", "Ctrl+F",
            "Enfoca la caja de búsqueda para filtrar partidas por código o nombre."),
        new KeyboardShortcutDefinition(EditCell, Scope, "Editar celda", "F2",
            "Activa el modo de edición de la celda activa en el itemizado.", IsConfigurable: false)
    };

    /// <summary>
    /// Checks only this catalog, so an identifier from another screen returns false here even when
    /// the registry knows it.
    /// </summary>
    public static bool IsKnown(string actionId) =>
        All.Any(d => string.Equals(d.Id, actionId, StringComparison.Ordinal));

    public static KeyboardShortcutDefinition? Find(string actionId) =>
        All.FirstOrDefault(d => string.Equals(d.Id, actionId, StringComparison.Ordinal));
}
