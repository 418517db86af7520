namespace MileTo.Wpf.Features.CubicacionSc;

/// <summary>
/// Selecciona la "perspectiva" del módulo de cubicación SC.
/// </summary>
public enum CubScPerspective
{
    /// <summary>Vista con todos los sectores.</summary>
    Generales,

    /// <summary>Vista por departamentos.</summary>
    Deptos,
}
