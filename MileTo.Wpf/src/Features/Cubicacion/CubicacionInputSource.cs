namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Describes where a keystroke is coming from before the edit model decides what command it maps to.
/// </summary>
public enum CubicacionInputSource
{
    /// <summary>
    /// None is the default when the origin of a keystroke is not known.
    /// </summary>
    None,
    UnidadHeader,
    CantHeader,
    ObservacionHeader,
    PartidaCodigo,
    PartidaDescripcion,
    PartidasPanel,
    Grid,
    CodigoEditor,
    Shell,
    ResourceClick,
}
