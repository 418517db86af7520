/*
 * Defines one record per workspace destination carrying the details needed to open it, all
 * deriving from an abstract base so a single parameter type can carry any of them.
 */
namespace MileTo;

public abstract record WorkspaceNavigationContext;

public sealed record TakeoffNavigationContext(
    string ItemId,
    string ItemCode,
    string Description,
    string? TargetRowId = null,
    string? TargetCode = null)
    : WorkspaceNavigationContext;

public sealed record PriceBankNavigationContext(string SearchTerm) : WorkspaceNavigationContext;

public sealed record ItemizadoNavigationContext(
    string? TargetRowId = null,
    string? TargetCode = null,
    ItemizadoFilterMode? FilterMode = null)
    : WorkspaceNavigationContext;

public sealed record CubicacionScNavigationContext(
    string? CuadroId = null,
    string? CuadroNombre = null,
    string? CircuitoId = null)
    : WorkspaceNavigationContext;

public sealed record SolicitudNavigationContext(string? FilePath = null) : WorkspaceNavigationContext;

/// <summary>
/// Section is "alcance" only when the argument is omitted; passing null explicitly still yields
/// null.
/// </summary>
public sealed record ProjectNavigationContext(string? Section = "alcance") : WorkspaceNavigationContext;
