/*
 * Holds one immutable per-diem row and derives the display strings the grid binds to; each label
 * is recomputed from the init-only values on every read.
 */
using System;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Costo;

/// <summary>
/// Fila de tabla de viaticos (consumida por el DataGrid <see cref="ViaticosProfesionalDialog"/>).
/// </summary>
public sealed class ViaticosLineaVm
{
    public string Grupo { get; init; } = "dir";

    /// <summary>
    /// Any value other than "dir" displays as Indirecta.
    /// </summary>
    public string GrupoLabel => Grupo == "dir" ? "Directa" : "Indirecta";

    public string Concepto { get; init; } = "";

    public string Unidad { get; init; } = "";

    public decimal Cantidad { get; init; }

    public decimal PrecioUnitarioClp { get; init; }

    public decimal TotalClp { get; init; }

    public bool Activo { get; init; }

    /// <summary>
    /// Non-positive shows a dash; decimal rounding is half-to-even, so 2.5 shows 2.
    /// </summary>
    public string CantidadLabel => Cantidad > 0 ? $"{Math.Round(Cantidad):N0}" : "—";
    public string PrecioLabel => CurrencyFormat.Clp(Math.Round(PrecioUnitarioClp));
    public string TotalLabel => TotalClp > 0 ? CurrencyFormat.Clp(Math.Round(TotalClp)) : "$ 0";
    public string EstadoLabel => Activo ? "Activo" : "Local ($0)";
}
