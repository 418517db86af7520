/*
 * Wraps a MaterialControlRow for data binding and passes its codes, quantities, status flags,
 * requests and floor breakdown through unchanged. The only values computed here are the floor
 * count and a progress width kept within the 0–100 range a bar can draw.
 */
using System;
using System.Collections.Generic;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.MaterialControl;

public sealed class MaterialControlRowVm : ViewModelBase
{
    public MaterialControlRow Model { get; }

    public string Codigo => Model.Codigo;
    public string Descripcion => Model.Descripcion;
    public string Unidad => Model.Unidad;
    public string Categoria => Model.Categoria;

    public decimal CantidadCubicada => Model.CantidadCubicada;
    public decimal CantidadSolicitada => Model.CantidadSolicitada;
    public decimal CantidadPendiente => Model.CantidadPendiente;
    public decimal CantidadExceso => Model.CantidadExceso;

    public double PorcentajeAvance => Model.PorcentajeAvance;
    public string EstadoControl => Model.EstadoControl;

    public bool TieneSobrepedido => Model.TieneSobrepedido;
    public bool TieneSobreconsumo => Model.TieneSobreconsumo;
    public bool EstaCompleto => Model.EstaCompleto;
    public bool EstaEnProceso => Model.EstaEnProceso;
    public bool SinPedir => Model.SinPedir;

    public IReadOnlyList<MaterialSolicitudUso> Solicitudes => Model.Solicitudes;

    public IReadOnlyList<MaterialPisoDesglose> DesglosePisos => Model.DesglosePisosList;
    public string PisosResumen => Model.PisosResumen;
    public int CantidadPisos => Model.DesglosePisosList.Count;

    /// <summary>
    /// PorcentajeAvance keeps the raw value, while this is clamped for the bar: 130 gives 100 and
    /// -5 gives 0.
    /// </summary>
    public double ProgressWidthPct => Math.Clamp(PorcentajeAvance, 0, 100);

    public MaterialControlRowVm(MaterialControlRow model)
    {
        // A null model is rejected here, so every pass-through property can read Model without its
        // own check.
        Model = model ?? throw new ArgumentNullException(nameof(model));
    }
}
