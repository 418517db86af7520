/*
 * Holds the fixed list of keyboard shortcut definitions for the "apu" scope and answers lookups
 * against it by action id. IsKnown and Find both scan All linearly with an ordinal, case-sensitive
 * comparison, so "APU.search" does not match Search. Each definition carries the id, the shared
 * scope, a display title, the default key text, a description and whether users may rebind it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

public static class ApuShortcutCatalog
{
    /// <summary>
    /// Every definition in All is stamped with this value.
    /// </summary>
    public const string Scope = "apu";

    /// <summary>
    /// These action ids are the lookup keys for IsKnown and Find. Matching is ordinal, so their
    /// exact casing is part of the key.
    /// </summary>
    public const string AddMaterial = "apu.material.add";
    public const string AddRow = "apu.row.add";
    public const string SuggestionNavigate = "apu.suggestions.navigate";
    public const string SuggestionConfirm = "apu.suggestions.confirm";
    public const string FlowCascade = "apu.flow.cascade";
    public const string SuggestionDismiss = "apu.suggestions.dismiss";
    public const string Search = "apu.search";
    public const string DeleteResource = "apu.resource.delete";

    public static bool IsKnown(string actionId)
    {
        return All.Any(d => string.Equals(d.Id, actionId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns the first definition whose Id equals actionId, or null when none does. Every id in
    /// All is distinct, so at most one can match.
    /// </summary>
    public static KeyboardShortcutDefinition? Find(string actionId)
    {
        return All.FirstOrDefault(d => string.Equals(d.Id, actionId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Built once when the type is first used. The const ids are compile-time values, so they are
    /// ready even though All is declared after the methods. Four entries are marked configurable
    /// (Ctrl+M, Insert, Ctrl+F, Delete); the suggestion navigation, confirm, cascade and dismiss
    /// keys are fixed.
    /// </summary>
    public static IReadOnlyList<KeyboardShortcutDefinition> All { get; } = new[]
    {
        new KeyboardShortcutDefinition(
            AddMaterial,
            Scope,
            "Agregar material con IntelliSense",
            "Ctrl+M",
            "Inserta una fila de material desplegando el autocompletado predictivo.",
            IsConfigurable: true),
        new KeyboardShortcutDefinition(
            AddRow,
            Scope,
            "Nueva fila de insumo",
            "Insert",
            "Agrega una nueva línea de insumo (material, mano de obra o equipo) en el APU.",
            IsConfigurable: true),
        new KeyboardShortcutDefinition(
            SuggestionNavigate,
            Scope,
            "Navegar sugerencias IntelliSense",
            "Down / Up",
            "Desplaza la selección arriba y abajo dentro de las sugerencias del Banco de Precios.",
            IsConfigurable: false),
        new KeyboardShortcutDefinition(
            SuggestionConfirm,
            Scope,
            "Confirmar insumo y saltar a Rendimiento",
            "Enter / Tab",
            "Inserta el insumo seleccionado y traslada el cursor a la celda de rendimiento.",
            IsConfigurable: false),
        new KeyboardShortcutDefinition(
            FlowCascade,
            Scope,
            "Flujo continuo de insumos (Zero Friction)",
            "Enter",
            "Al presionar Enter en Rendimiento, crea automáticamente la siguiente fila de insumo.",
            IsConfigurable: false),
        new KeyboardShortcutDefinition(
            SuggestionDismiss,
            Scope,
            "Cerrar sugerencias",
            "Escape",
            "Cierra la ventana emergente de sugerencias predictivas sin alterar el texto.",
            IsConfigurable: false),
        new KeyboardShortcutDefinition(
            Search,
            Scope,
            "Buscar en APU",
            "Ctrl+F",
            "Enfoca la barra de búsqueda para filtrar insumos dentro del APU.",
            IsConfigurable: true),
        new KeyboardShortcutDefinition(
            DeleteResource,
            Scope,
            "Eliminar insumo",
            "Delete",
            "Elimina el insumo seleccionado del análisis de precio unitario.",
            IsConfigurable: true)
    };
}
