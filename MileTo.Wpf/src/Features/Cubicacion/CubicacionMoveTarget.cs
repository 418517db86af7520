namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>Neighbour focus move for a cell (Tab / arrows).</summary>
public enum CubicacionMoveTarget
{
    /// <summary>
    /// None means the focus stays in place.
    /// </summary>
    None,
    UnidadHeader,
    CantHeader,
    PartidaDescripcion,
    GridCodigo,
    Grid,
    GridCant,
    GridUnidad,
    GridFirstSector,
    ObservacionHeader,
}
