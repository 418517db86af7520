/*
 * Enumerations for the itemized view: filter modes, a pending action, the sale or direct-cost
 * perspective, and import resolution outcomes.
 */
using MileTo;

namespace MileTo;

public enum ItemizadoFilterMode { Todos, Incompletos, Completos, SinCubicar, SinPrecio }

public enum ItemizadoPendingAction
{
    None,
    AddPartida
}

public enum ItemizadoPerspectiveMode
{
    Venta,
    CostoDirecto
}

public enum ItemizadoImportResolveAction
{
    Failed,
    Cancelled,
    NeedsUiPreview,
    AcceptDirectly
}
