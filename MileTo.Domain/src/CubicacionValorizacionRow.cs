/*
 * Holds the pricing snapshot for one project item: material and labor amounts in CLP and UF, the
 * price source and date, override percentages, rounding settings, a total expression and an
 * optional frozen price row.
 */
using System;

namespace MileTo;

/// <summary>
/// Snapshot de valorización de una partida del proyecto.
/// </summary>
public class CubicacionValorizacionRow
{
    public string Id { get; set; } = "";
    public string RecursoId { get; set; } = "";
    public string ItemId { get; set; } = "";
    public decimal MatClp { get; set; }
    public decimal MoClp { get; set; }
    public decimal MatUf { get; set; }
    public decimal MoUf { get; set; }
    public string FuentePrecio { get; set; } = "";
    /// <summary>
    /// When it is not assigned, this holds DateTime.MinValue, the default for the type.
    /// </summary>
    public DateTime FechaPrecio { get; set; }
    /// <summary>
    /// These overrides are plain decimals, so an explicit zero cannot be told apart from one that
    /// was never set.
    /// </summary>
    public decimal MermaPctOverride { get; set; }
    public decimal HerramientasPctOverride { get; set; }
    public decimal RedondeoMultiplo { get; set; }
    public string RedondeoModo { get; set; } = "";
    public string TotalExpression { get; set; } = "";
    /// <summary>
    /// Snapshot tabular del precio congelado.
    /// </summary>
    public PrecioCongeladoRow? PrecioSnapshot { get; set; }
}
