/*
 * Holds the four keyboard shortcut definitions for the "cubicacion_sc" scope, every one marked
 * configurable. Action ids are resolved by a linear, ordinal, case-sensitive scan of All.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

public static class CubicacionScShortcutCatalog
{
    /// <summary>
    /// Stamped on every definition in All. The ids themselves use the "cubicacionSc." prefix, not
    /// this value.
    /// </summary>
    public const string Scope = "cubicacion_sc";

    public const string AddTablero = "cubicacionSc.tablero.add";
    public const string AddCircuito = "cubicacionSc.circuito.add";
    public const string Recalculate = "cubicacionSc.recalculate";
    public const string DeleteElement = "cubicacionSc.delete";

    public static bool IsKnown(string actionId)
    {
        return All.Any(d => string.Equals(d.Id, actionId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns the first definition with an exactly matching Id, or null. The four ids are
    /// distinct, so at most one matches.
    /// </summary>
    public static KeyboardShortcutDefinition? Find(string actionId)
    {
        return All.FirstOrDefault(d => string.Equals(d.Id, actionId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Initialized once on first use of the type. AddTablero and AddCircuito differ only by the
    /// Shift modifier on T.
    /// </summary>
    public static IReadOnlyList<KeyboardShortcutDefinition> All { get; } = new[]
    {
        new KeyboardShortcutDefinition(
            AddTablero,
            Scope,
            "Agregar tablero",
            "Ctrl+T",
            "Agrega un nuevo tablero general o de distribución al proyecto.",
            IsConfigurable: true),
        new KeyboardShortcutDefinition(
            AddCircuito,
            Scope,
            "Agregar circuito",
            "Ctrl+Shift+T",
            "Agrega un nuevo circuito alimentador o de carga al tablero activo.",
            IsConfigurable: true),
        new KeyboardShortcutDefinition(
            Recalculate,
            Scope,
            "Recalcular alimentadores y cargas",
            "F5",
            "Ejecuta el recálculo de corrientes, caídas de tensión y protecciones.",
            IsConfigurable: true),
        new KeyboardShortcutDefinition(
            DeleteElement,
            Scope,
            "Eliminar tablero/circuito",
            "Delete",
            "Elimina el circuito o tablero seleccionado en la jerarquía SC.",
            IsConfigurable: true)
    };
}
