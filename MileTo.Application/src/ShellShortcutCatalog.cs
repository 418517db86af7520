/*
 * Defines the main-window actions: saving, undo and redo, the command palette, the quick search,
 * help, and one navigation action per module, each with a fixed default gesture. The registry
 * places this list first, so for any Id repeated in another catalog the shell definition is the
 * one kept. Lookups compare identifiers ordinally and case-sensitively, as in the other catalogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

/// <summary>
/// Catálogo de acciones del shell (ventana principal) para atajos por perfil.
/// </summary>
public static class ShellShortcutCatalog
{
    /// <summary>
    /// Scope string that the registry labels "Global / Shell"; the navigation identifiers add a
    /// second "nav." segment under it.
    /// </summary>
    public const string Scope = "shell";

    public const string Save          = "shell.save";
    public const string Undo          = "shell.undo";
    public const string Redo          = "shell.redo";
    /// <summary>
    /// CommandPalette, QuickJump and Help cannot be reassigned; of all 19 shell definitions, only
    /// Save, Undo and Redo keep IsConfigurable true.
    /// </summary>
    public const string CommandPalette = "shell.commandPalette";
    /// <summary>
    /// "shell.quickJump" (Ctrl+J) and the Cubicación "cubicacion.quickJump" (Ctrl+G) are separate
    /// identifiers, so both remain in the merged registry.
    /// </summary>
    public const string QuickJump     = "shell.quickJump";
    public const string Help          = "shell.help";

    /// <summary>
    /// Thirteen navigation targets. The numeric gestures run from Alt+1 to Alt+9 and then Alt+0, in
    /// the order Inicio, Dashboard, Itemizado through Costo. Project, Oferta and Preferencias use
    /// Alt+P, Alt+O and Alt+M.
    /// </summary>
    public const string NavInicio        = "shell.nav.inicio";
    public const string NavDashboard     = "shell.nav.dashboard";
    public const string NavProject       = "shell.nav.project";
    public const string NavItemizado     = "shell.nav.itemizado";
    public const string NavCubicacion    = "shell.nav.cubicacion";
    public const string NavCubicacionSc  = "shell.nav.cubicacionSc";
    public const string NavApu           = "shell.nav.apu";
    public const string NavPrecios       = "shell.nav.precios";
    public const string NavCotizaciones  = "shell.nav.cotizaciones";
    public const string NavCompras       = "shell.nav.compras";
    public const string NavCosto         = "shell.nav.costo";
    public const string NavOferta        = "shell.nav.oferta";
    public const string NavPreferencias  = "shell.nav.preferencias";

    // Alias de la acción de Itemizado (acciones de módulo compartidas por nombre)
    public const string Cubicar = ItemizadoShortcutCatalog.Cubicar;

    /// <summary>
    /// The Cubicar alias above has no entry here, so ShellShortcutCatalog.IsKnown(Cubicar) is
    /// false, while the registry, which includes the Itemizado list, returns true for the same
    /// value. Alt+O for NavOferta also appears in the Cubicación scope as the observation shortcut,
    /// under a different identifier.
    /// </summary>
    public static IReadOnlyList<KeyboardShortcutDefinition> All { get; } = new[]
    {
        new KeyboardShortcutDefinition(Save, Scope, "Guardar proyecto", "Ctrl+S", "Guarda los cambios en el archivo .qce activo."),
        new KeyboardShortcutDefinition(Undo, Scope, "Deshacer", "Ctrl+Z", "Deshace la última acción o cambio en el proyecto."),
        new KeyboardShortcutDefinition(Redo, Scope, "Rehacer", "Ctrl+Y", "Rehace la última acción deshecha."),
        new KeyboardShortcutDefinition(CommandPalette, Scope, "Paleta de comandos", "Ctrl+K", "Abre la paleta de comandos inteligentes con búsqueda por lenguaje natural.", IsConfigurable: false),
        new KeyboardShortcutDefinition(QuickJump, Scope, "Spotlight buscador rápido", "Ctrl+J", "Buscador flotante para saltar directamente a cualquier módulo, partida o circuito.", IsConfigurable: false),
        new KeyboardShortcutDefinition(Help, Scope, "Atajos y Ayuda", "F1", "Abre la ventana informativa de atajos y ayuda del sistema.", IsConfigurable: false),

        new KeyboardShortcutDefinition(NavInicio, Scope, "Ir a Inicio / Proyectos", "Alt+1", "Navega a la pantalla de bienvenida y selector de proyectos.", IsConfigurable: false),
        new KeyboardShortcutDefinition(NavDashboard, Scope, "Ir a Cockpit / Dashboard", "Alt+2", "Navega al panel financiero y métricas de costos.", IsConfigurable: false),
        new KeyboardShortcutDefinition(NavProject, Scope, "Ir a Datos de Proyecto", "Alt+P", "Abre los datos generales, cliente y auditoría del proyecto.", IsConfigurable: false),
        new KeyboardShortcutDefinition(NavItemizado, Scope, "Ir a Itemizado", "Alt+3", "Navega a la estructura de partidas y presupuesto.", IsConfigurable: false),
        new KeyboardShortcutDefinition(NavCubicacion, Scope, "Ir a Cubicación", "Alt+4", "Navega a la cubicación detallada de partidas.", IsConfigurable: false),
        new KeyboardShortcutDefinition(NavCubicacionSc, Scope, "Ir a Cubicación SC", "Alt+5", "Navega a tableros y circuitos de servicios comunes.", IsConfigurable: false),
        new KeyboardShortcutDefinition(NavApu, Scope, "Ir a Análisis APU", "Alt+6", "Navega al análisis de precios unitarios e insumos.", IsConfigurable: false),
        new KeyboardShortcutDefinition(NavPrecios, Scope, "Ir a Banco de Precios", "Alt+7", "Navega al catálogo maestro de materiales y mano de obra.", IsConfigurable: false),
        new KeyboardShortcutDefinition(NavCotizaciones, Scope, "Ir a Cotizaciones", "Alt+8", "Navega a la comparativa de cotizaciones de proveedores.", IsConfigurable: false),
        new KeyboardShortcutDefinition(NavCompras, Scope, "Ir a Lista de Compra", "Alt+9", "Navega a la consolidación de compras por insumo.", IsConfigurable: false),
        new KeyboardShortcutDefinition(NavCosto, Scope, "Ir a Cierre y Costo", "Alt+0", "Navega al análisis de costo, márgenes y política comercial.", IsConfigurable: false),
        new KeyboardShortcutDefinition(NavOferta, Scope, "Ir a Oferta y Exportación", "Alt+O", "Abre el asistente de entrega de oferta comercial y PDF/Excel.", IsConfigurable: false),
        new KeyboardShortcutDefinition(NavPreferencias, Scope, "Ir a Preferencias", "Alt+M", "Abre las preferencias de usuario, atajos y sistema.", IsConfigurable: false)
    };

    /// <summary>
    /// Linear scan over the 19 definitions; returns false for null input because string.Equals with
    /// exactly one null argument is false.
    /// </summary>
    public static bool IsKnown(string actionId) =>
        All.Any(d => string.Equals(d.Id, actionId, StringComparison.Ordinal));

    /// <summary>
    /// Returns null for identifiers outside this catalog, including the Cubicar alias.
    /// </summary>
    public static KeyboardShortcutDefinition? Find(string actionId) =>
        All.FirstOrDefault(d => string.Equals(d.Id, actionId, StringComparison.Ordinal));
}
