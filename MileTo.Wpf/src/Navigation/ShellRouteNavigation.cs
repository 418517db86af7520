/*
 * Sorts routes into lifecycle phases and sidebar sections, each by a pattern match over fixed
 * lists of routes. Only GetLifecyclePhase, the Is…Route checks built on it and its one-argument
 * overload share logic; the other Is…Route checks keep their own lists. A route may fall in
 * several sections at once, for example ChangeOrders in budget and close.
 */
namespace MileTo.Wpf.Navigation;

/// <summary>Clasificación de routes para el flujo CCH.</summary>
public static class ShellRouteNavigation
{
    /// <summary>
    /// Fase de vida inferida para un route de navegación. Sin route (None) se conserva la fase
    /// actual; Versions y Costo conservan Ejecución si es la fase actual y si no devuelven
    /// Presupuesto; el resto de rutas devuelve una fase constante.
    /// </summary>
    public static ShellLifecyclePhase GetLifecyclePhase(ShellRoute route, ShellLifecyclePhase currentPhase = ShellLifecyclePhase.Presupuesto) =>
        route switch
        {
            ShellRoute.None => currentPhase,
            ShellRoute.Versions or ShellRoute.Costo => currentPhase is ShellLifecyclePhase.Ejecucion
                ? currentPhase
                : ShellLifecyclePhase.Presupuesto,
            ShellRoute.Purchases or ShellRoute.FloorSummary or ShellRoute.ContractWorkspace or
            ShellRoute.ContractEditor or ShellRoute.ContractVersions or ShellRoute.Schedule => ShellLifecyclePhase.Planificacion,
            ShellRoute.Quotes or ShellRoute.ChangeOrders or ShellRoute.Solicitudes or
            ShellRoute.EstadosPagos or ShellRoute.MaterialControl => ShellLifecyclePhase.Ejecucion,
            _ => ShellLifecyclePhase.Presupuesto
        };

    /// <summary>
    /// A call with only a route binds to this overload, not the one with the optional parameter,
    /// and it forwards Presupuesto, so both give the same answer.
    /// </summary>
    public static ShellLifecyclePhase GetLifecyclePhase(ShellRoute route) =>
        GetLifecyclePhase(route, ShellLifecyclePhase.Presupuesto);

    /// <summary>
    /// Versions, Costo, None and any route absent from the phase switch count as Presupuesto here,
    /// because the current phase is taken as Presupuesto.
    /// </summary>
    public static bool IsPresupuestoRoute(ShellRoute route) =>
        GetLifecyclePhase(route) is ShellLifecyclePhase.Presupuesto;

    /// <summary>
    /// Matches exactly the six routes mapped to Planificacion: Purchases, FloorSummary, the three
    /// contract routes and Schedule.
    /// </summary>
    public static bool IsPlanificacionRoute(ShellRoute route) =>
        GetLifecyclePhase(route) is ShellLifecyclePhase.Planificacion;

    /// <summary>
    /// This list does not go through GetLifecyclePhase, so Versions is true here while
    /// GetLifecyclePhase(Versions) returns Presupuesto unless the current phase is Ejecucion.
    /// </summary>
    public static bool IsEjecucionRoute(ShellRoute route) =>
        route is ShellRoute.Quotes or ShellRoute.Versions or ShellRoute.ChangeOrders or
        ShellRoute.Solicitudes or ShellRoute.EstadosPagos or ShellRoute.MaterialControl;

    public static bool IsProjectRoute(ShellRoute route) =>
        route is ShellRoute.Dashboard or ShellRoute.Project or
        ShellRoute.Currency;

    public static bool IsCubicacionRoute(ShellRoute route) =>
        route is ShellRoute.Itemized or ShellRoute.Takeoff or ShellRoute.CubicacionSc;

    public static bool IsMoreRoute(ShellRoute route) =>
        route is ShellRoute.Templates or ShellRoute.Preferences or ShellRoute.FloorSummary;

    /// <summary>
    /// Overlaps other sections: Solicitudes is also a prices route, and ChangeOrders, Costo and Epp
    /// are also close routes.
    /// </summary>
    public static bool IsBudgetRoute(ShellRoute route) =>
        route is ShellRoute.Documents or ShellRoute.Itemized or ShellRoute.Takeoff or
        ShellRoute.CubicacionSc or ShellRoute.Apu or ShellRoute.ChangeOrders or
        ShellRoute.FloorSummary or ShellRoute.Solicitudes or ShellRoute.Costo or ShellRoute.Epp;

    public static bool IsPricesRoute(ShellRoute route) =>
        route is ShellRoute.Prices or ShellRoute.Solicitudes;

    public static bool IsCloseRoute(ShellRoute route) =>
        route is ShellRoute.Review or ShellRoute.Versions or ShellRoute.OfferDocuments or
        ShellRoute.ChangeOrders or ShellRoute.Costo or ShellRoute.Epp or
        ShellRoute.ManoDeObra or ShellRoute.ContractWorkspace or ShellRoute.ContractEditor or ShellRoute.ContractVersions;
}
