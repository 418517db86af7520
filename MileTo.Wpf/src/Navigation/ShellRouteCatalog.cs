/*
 * Maps each ShellRoute to a ShellRouteInfo holding its group label, title and breadcrumb project,
 * kept in one static read-only dictionary that callers read through Get. Several routes share a
 * group, and Project and Currency share the title "Datos del proyecto".
 */
namespace MileTo.Wpf.Navigation;

/// <summary>
/// API centralizada del catálogo de routes — Administración 2.0 / Fase A.
///
/// Resuelve la metadata de un route (Group, Title, BreadcrumbProject) en un único punto.
/// </summary>
public static class ShellRouteCatalog
{
    /// <summary>
    /// Resuelve el catálogo completo de metadata para un route.
    /// </summary>
    public static ShellRouteInfo Get(ShellRoute route) => Routes[route];

    /// <summary>
    /// Each entry repeats its own key as the record's Route, so Get(x).Route equals x, and every
    /// entry passes string.Empty as BreadcrumbProject. Get reads this with the dictionary indexer,
    /// so any route without an entry here, such as ShellRoute.None, throws KeyNotFoundException
    /// rather than returning a default. Declaring the field after Get is harmless: Get is a method,
    /// and the static field is initialised before the class's members are first used. A new route
    /// needs an entry here with the same key and Route value.
    /// </summary>
    private static readonly IReadOnlyDictionary<ShellRoute, ShellRouteInfo> Routes =
        new Dictionary<ShellRoute, ShellRouteInfo>
        {
            [ShellRoute.Dashboard] = new(ShellRoute.Dashboard, "Proyecto", "Resumen", string.Empty),
            [ShellRoute.Project] = new(ShellRoute.Project, "Proyecto", "Datos del proyecto", string.Empty),
            [ShellRoute.Documents] = new(ShellRoute.Documents, "Proyecto", "Antecedentes y planos", string.Empty),
            [ShellRoute.Itemized] = new(ShellRoute.Itemized, "Presupuesto", "Itemizado", string.Empty),
            [ShellRoute.Takeoff] = new(ShellRoute.Takeoff, "Cubicación", "Cubicación", string.Empty),
            [ShellRoute.CubicacionSc] = new(ShellRoute.CubicacionSc, "Cubicación", "Cubicación de Circuitos", string.Empty),
            [ShellRoute.Apu] = new(ShellRoute.Apu, "Presupuesto", "Herramienta APU", string.Empty),
            [ShellRoute.Templates] = new(ShellRoute.Templates, "Más", "Plantillas", string.Empty),
            [ShellRoute.Prices] = new(ShellRoute.Prices, "Precios", "Banco de precios", string.Empty),
            [ShellRoute.Quotes] = new(ShellRoute.Quotes, "Precios", "Cotizaciones", string.Empty),
            [ShellRoute.Purchases] = new(ShellRoute.Purchases, "Precios", "Lista de compra", string.Empty),
            [ShellRoute.Review] = new(ShellRoute.Review, "Cierre", "Revisión final", string.Empty),
            [ShellRoute.Versions] = new(ShellRoute.Versions, "Cierre", "Cambio de versión", string.Empty),
            [ShellRoute.OfferDocuments] = new(ShellRoute.OfferDocuments, "Cierre", "Oferta y exportación", string.Empty),
            [ShellRoute.Currency] = new(ShellRoute.Currency, "Proyecto", "Datos del proyecto", string.Empty),
            [ShellRoute.Preferences] = new(ShellRoute.Preferences, "Configuración", "Preferencias globales", string.Empty),
            [ShellRoute.ChangeOrders] = new(ShellRoute.ChangeOrders, "Cierre", "Órdenes de cambio", string.Empty),
            [ShellRoute.FloorSummary] = new(ShellRoute.FloorSummary, "Más", "Resumen por piso", string.Empty),
            [ShellRoute.Solicitudes] = new(ShellRoute.Solicitudes, "Precios", "Solicitudes", string.Empty),
            [ShellRoute.Costo] = new(ShellRoute.Costo, "Costos", "Desglose de costos", string.Empty),
            // Floating-op routes — promovidas de acceso deep-link a ítem del catálogo + sección
            // en el editor económico.
            [ShellRoute.Epp] = new(ShellRoute.Epp, "Costos", "EPP", string.Empty),
            [ShellRoute.ManoDeObra] = new(ShellRoute.ManoDeObra, "Costos", "Mano de obra", string.Empty),
            [ShellRoute.EconomicEditor] = new(ShellRoute.EconomicEditor, "Costos", "Editor económico", string.Empty),
            // Administración 2.0 — contratos.
            [ShellRoute.ContractWorkspace] = new(ShellRoute.ContractWorkspace, "Cierre", "Contratos", string.Empty),
            [ShellRoute.ContractEditor] = new(ShellRoute.ContractEditor, "Cierre", "Editor de contrato", string.Empty),
            [ShellRoute.ContractVersions] = new(ShellRoute.ContractVersions, "Cierre", "Versiones de contrato", string.Empty),
            // Administración 2.0 — estados de pago, control de materiales y cronograma.
            [ShellRoute.EstadosPagos] = new(ShellRoute.EstadosPagos, "Ejecución", "Estados de pago", string.Empty),
            [ShellRoute.MaterialControl] = new(ShellRoute.MaterialControl, "Ejecución", "Control de materiales", string.Empty),
            [ShellRoute.Schedule] = new(ShellRoute.Schedule, "Planificación", "Cronograma de obra", string.Empty),
        };
}
