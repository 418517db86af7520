/*
 * Defines the shell's navigation destinations, with None as the last member for no route.
 */
namespace MileTo.Wpf.Navigation;

public enum ShellRoute
{
    /// <summary>
    /// Members have implicit values counting from zero in declaration order, so Dashboard is 0 and
    /// the default value, and None is 29; inserting a member shifts every later value.
    /// </summary>
    Dashboard,
    Project,
    Documents,
    Itemized,
    Takeoff,
    CubicacionSc,
    Apu,
    Templates,
    Prices,
    Quotes,
    Purchases,
    Review,
    Versions,
    OfferDocuments,
    Currency,
    Preferences,
    ChangeOrders,
    FloorSummary,
    Solicitudes,
    Costo,
    Epp,
    ManoDeObra,
    EconomicEditor,
    ContractWorkspace,
    ContractEditor,
    ContractVersions,
    EstadosPagos,
    MaterialControl,
    Schedule,
    /// <summary>No route: lifecycle classification keeps the current phase for it.</summary>
    None
}
