namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Modos del filtro de estado del panel izquierdo de la cubicacion.
/// </summary>
public enum CubicacionStatusFilterMode
{
    /// <summary>Todas las partidas. Es el valor por defecto.</summary>
    Todos,

    /// <summary>Solo partidas listas.</summary>
    Listas,

    /// <summary>Solo partidas pendientes.</summary>
    Pendientes,
}
