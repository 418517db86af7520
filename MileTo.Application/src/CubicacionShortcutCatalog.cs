/*
 * Defines the action identifiers for the Cubicación screen and pairs each with its label, default
 * gesture and description in one fixed list. The string constants are the keys that callers pass
 * to IsKnown and Find, which scan that list with case-sensitive ordinal comparison, and the same
 * list is merged into the global registry. Every identifier carries the "cubicacion." prefix and
 * every definition uses the "cubicacion" scope. That keeps identifiers distinct from other screens
 * even where a gesture such as Ctrl+Plus or Alt+O repeats elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

/// <summary>
/// Catálogo de acciones de la pantalla Cubicación (expandible).
/// </summary>
public static class CubicacionShortcutCatalog
{
    /// <summary>
    /// Scope value stamped on every definition below; the registry maps this exact string to the
    /// "Cubicación" label and its icon, so renaming it changes how the group is shown.
    /// </summary>
    public const string Scope = "cubicacion";

    /// <summary>
    /// Identifiers are compared ordinally and case-sensitively by IsKnown and Find, so
    /// "cubicacion.partida.Next" would not match; changing a value here changes the key every
    /// caller must pass.
    /// </summary>
    public const string PartidaPrevious = "cubicacion.partida.previous";
    public const string PartidaNext     = "cubicacion.partida.next";
    public const string RowMoveUp       = "cubicacion.row.moveUp";
    public const string RowMoveDown     = "cubicacion.row.moveDown";

    /// <summary>
    /// These sixteen constants, together with the four above and the four below, each appear
    /// exactly once in All, giving 22 definitions.
    /// </summary>
    public const string PrecioLista   = "cubicacion.precioLista";
    public const string ScTomar       = "cubicacion.scTomar";
    public const string HojaCubicacion = "cubicacion.hojaCubicacion";
    public const string Itemizado     = "cubicacion.itemizado";
    public const string Plantilla     = "cubicacion.plantilla";
    public const string SectorMatrix  = "cubicacion.sectorMatrix";
    public const string ResourceDetail = "cubicacion.resourceDetail";
    public const string NoCubicar              = "cubicacion.noCubicar";
    public const string Observacion            = "cubicacion.observacion";
    public const string AplicarCantidad        = "cubicacion.aplicarCantidad";
    public const string QuickJump              = "cubicacion.quickJump";
    public const string FillDown               = "cubicacion.fillDown";
    public const string FillRight              = "cubicacion.fillRight";
    public const string RepeatMeasurement      = "cubicacion.repeatMeasurement";
    public const string AddPartida             = "cubicacion.partida.add";
    public const string DeletePartida          = "cubicacion.partida.delete";

    /// <summary>
    /// The two replacement actions default to Ctrl+H and Ctrl+Shift+H; these differ only by Shift,
    /// which KeyboardShortcutGesture keeps as a separate flag, so they parse to distinct gestures.
    /// </summary>
    public const string BatchReplace           = "cubicacion.batchReplace";
    public const string FamilyBatchReplace     = "cubicacion.familyBatchReplace";

    /// <summary>
    /// Built once when the class is first used; the order here differs from the constant order,
    /// with the add and delete entries placed right after navigation. No entry sets IsConfigurable,
    /// so every Cubicación action keeps the default of true and can be reassigned. Gesture strings
    /// follow the form KeyboardShortcutGesture.TryParse reads: "Ctrl+Plus" yields Ctrl with key
    /// "Plus", because '+' itself is the separator, and "F4" yields key "F4" with no modifiers.
    /// </summary>
    public static IReadOnlyList<KeyboardShortcutDefinition> All { get; } = new[]
    {
        new KeyboardShortcutDefinition(PartidaPrevious, Scope, "Partida anterior", "Alt+Up",
            "Selecciona la partida previa en el panel izquierdo."),
        new KeyboardShortcutDefinition(PartidaNext, Scope, "Partida siguiente", "Alt+Down",
            "Selecciona la partida siguiente en el panel izquierdo."),
        new KeyboardShortcutDefinition(AddPartida, Scope, "Agregar partida", "Ctrl+Plus",
            "Agrega una nueva partida debajo de la seleccionada."),
        new KeyboardShortcutDefinition(DeletePartida, Scope, "Eliminar partida", "Ctrl+Minus",
            "Elimina la partida seleccionada del presupuesto."),
        new KeyboardShortcutDefinition(RowMoveUp, Scope, "Subir recurso", "Alt+Shift+Up",
            "Mueve la fila seleccionada hacia arriba."),
        new KeyboardShortcutDefinition(RowMoveDown, Scope, "Bajar recurso", "Alt+Shift+Down",
            "Mueve la fila seleccionada hacia abajo."),
        new KeyboardShortcutDefinition(PrecioLista, Scope, "Precio lista", "Alt+V",
            "Abre el resumen de precios de lista del proyecto."),
        new KeyboardShortcutDefinition(ScTomar, Scope, "Tomar de SC", "Alt+L",
            "Toma cantidades desde servicios comunes."),
        new KeyboardShortcutDefinition(HojaCubicacion, Scope, "Hoja de Cubicación", "Alt+T",
            "Abre la Hoja de Cubicación acoplada para transferir mediciones o sectores."),
        new KeyboardShortcutDefinition(Itemizado, Scope, "Ir a partida (itemizado)", "Alt+S",
            "Abre el navegador de partidas del itemizado."),
        new KeyboardShortcutDefinition(Plantilla, Scope, "Cargar plantilla", "Alt+Z",
            "Aplica conjunto eléctrico a la partida activa."),
        new KeyboardShortcutDefinition(SectorMatrix, Scope, "Alternar vista casillas/detalle", "Alt+A",
            "Conmuta entre la matriz de sectores y la vista detalle."),
        new KeyboardShortcutDefinition(ResourceDetail, Scope, "Vista detalle", "Alt+D",
            "Muestra la grilla en modo detalle."),
        new KeyboardShortcutDefinition(NoCubicar, Scope, "Excluir / incluir partida", "Ctrl+E",
            "Excluye o vuelve a incluir la partida en cubicación (tachado, grilla bloqueada)."),
        new KeyboardShortcutDefinition(Observacion, Scope, "Escribir observación", "Alt+O",
            "Salta al campo de observación de la partida activa para escribir sin usar el mouse."),
        new KeyboardShortcutDefinition(AplicarCantidad, Scope, "Aplicar cantidad a la partida", "Ctrl+Q",
            "Aplica la unidad y cantidad del material cubicado a la partida actual."),
        new KeyboardShortcutDefinition(QuickJump, Scope, "Lanzador rápido de partidas", "Ctrl+G",
            "Abre el buscador Spotlight para saltar instantáneamente a cualquier partida."),
        new KeyboardShortcutDefinition(FillDown, Scope, "Rellenar hacia abajo (Fill Down)", "Ctrl+D",
            "Copia la medición de la fila superior a las filas seleccionadas."),
        new KeyboardShortcutDefinition(FillRight, Scope, "Rellenar a la derecha (Fill Right)", "Ctrl+R",
            "Copia la medición del sector izquierdo a los sectores seleccionados a la derecha."),
        new KeyboardShortcutDefinition(RepeatMeasurement, Scope, "Repetir última medición", "F4",
            "Inserta y aplica la última medición/fórmula ingresada en la celda activa."),
        new KeyboardShortcutDefinition(BatchReplace, Scope, "Buscar y reemplazar material", "Ctrl+H",
            "Busca y reemplaza un material en todas las partidas del proyecto preservando metrajes y fórmulas."),
        new KeyboardShortcutDefinition(FamilyBatchReplace, Scope, "Cambio de línea o familia masivo", "Ctrl+Shift+H",
            "Reemplaza masivamente familias o líneas completas de materiales (Ingeniería de Valor) con auto-mapeo del banco de precios.")
    };

    /// <summary>
    /// Returns false for an unknown or null identifier, since string.Equals with exactly one null
    /// argument is false.
    /// </summary>
    public static bool IsKnown(string actionId) =>
        All.Any(d => string.Equals(d.Id, actionId, StringComparison.Ordinal));

    /// <summary>
    /// Returns the first definition whose Id matches, or null when none does, so callers must
    /// handle the null result.
    /// </summary>
    public static KeyboardShortcutDefinition? Find(string actionId) =>
        All.FirstOrDefault(d => string.Equals(d.Id, actionId, StringComparison.Ordinal));
}
