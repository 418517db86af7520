/*
 * Lists the four actions of the prices screen under the "prices" scope and looks them up by exact
 * identifier, like the other screen catalogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace MileTo;
public static class PricesShortcutCatalog
{
    public const string Scope = "prices";
    public const string Search = "prices.search";
    public const string RefreshUf = "prices.refreshUf";
    public const string ImportExcel = "prices.importExcel";
    public const string NewItem = "prices.item.new";
    /// <summary>
    /// All four entries keep the default IsConfigurable of true. Ctrl+F and Insert also appear in
    /// the Itemizado catalog, but under different scopes and identifiers, so both sets survive the
    /// registry merge.
    /// </summary>
    public static IReadOnlyList<KeyboardShortcutDefinition> All { get; } = new[]
    {
        new KeyboardShortcutDefinition(Search, Scope, "Búsqueda FTS5 en catálogo", "Ctrl+F", "Enfoca el buscador rápido con indexación de texto completo de materiales."),
        new KeyboardShortcutDefinition(RefreshUf, Scope, "Actualizar valor UF del día", "F5", "Consulta y recalcula los precios base con el valor oficial de la UF."),
        new KeyboardShortcutDefinition(ImportExcel, Scope, "Importar catálogo", "Ctrl+U", "Abre el asistente para importar listas de precios y homologar columnas."),
        new KeyboardShortcutDefinition(NewItem, Scope, "Nuevo insumo en banco", "Insert", "Abre el formulario para ingresar un nuevo material, mano de obra o equipo.")
    };
    /// <summary>
    /// Checks only this catalog's four identifiers.
    /// </summary>
    public static bool IsKnown(string actionId) =>
        All.Any(d => string.Equals(d.Id, actionId, StringComparison.Ordinal));
    public static KeyboardShortcutDefinition? Find(string actionId) =>
        All.FirstOrDefault(d => string.Equals(d.Id, actionId, StringComparison.Ordinal));
}
