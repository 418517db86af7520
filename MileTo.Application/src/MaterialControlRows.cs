/*
 * Records holding one material's control figures (quoted, requested, pending and excess amounts),
 * the requests that used it and an optional per-floor split, with derived flags that classify its
 * request status.
 */
using System.Collections.Generic;

namespace MileTo;

public sealed record MaterialSolicitudUso(
    string SolicitudCodigo,
    string Fecha,
    string SolicitadoPor,
    decimal Cantidad,
    string Unidad,
    bool ProvocoExceso = false,
    string Observaciones = "");

public sealed record MaterialPisoDesglose(
    string PisoNombre,
    decimal Cantidad,
    double Porcentaje,
    string Unidad);

public sealed record MaterialControlRow(
    string Codigo,
    string Descripcion,
    string Unidad,
    string Categoria,
    decimal CantidadCubicada,
    decimal CantidadSolicitada,
    decimal CantidadPendiente,
    decimal CantidadExceso,
    double PorcentajeAvance,
    string EstadoControl,
    bool TieneSobrepedido,
    IReadOnlyList<MaterialSolicitudUso> Solicitudes,
    IReadOnlyList<MaterialPisoDesglose>? DesglosePisos = null)
{
    /// <summary>
    /// A null breakdown becomes an empty array, so the summary below never needs a null check.
    /// </summary>
    public IReadOnlyList<MaterialPisoDesglose> DesglosePisosList
        => DesglosePisos ?? System.Array.Empty<MaterialPisoDesglose>();

    /// <summary>
    /// For example, no floors gives "General" and three floors give "3 pisos / áreas".
    /// </summary>
    public string PisosResumen
        => DesglosePisosList.Count == 0
            ? "General"
            : DesglosePisosList.Count == 1
                ? DesglosePisosList[0].PisoNombre
                : DesglosePisosList.Count == 2
                    ? $"{DesglosePisosList[0].PisoNombre}, {DesglosePisosList[1].PisoNombre}"
                    : $"{DesglosePisosList.Count} pisos / áreas";

    /// <summary>
    /// Needs a nonzero quoted quantity, so zero quoted with zero requested counts as SinPedir, not
    /// complete.
    /// </summary>
    public bool EstaCompleto => CantidadSolicitada >= CantidadCubicada && !TieneSobrepedido && CantidadCubicada > 0m;
    public bool EstaEnProceso => CantidadSolicitada > 0m && CantidadSolicitada < CantidadCubicada;
    public bool SinPedir => CantidadSolicitada == 0m;
    /// <summary>
    /// Either the stored flag or an actual excess triggers it, as in 12 requested against 10
    /// quoted.
    /// </summary>
    public bool TieneSobreconsumo => TieneSobrepedido || CantidadSolicitada > CantidadCubicada;
}
