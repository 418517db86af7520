/*
 * Describes one autocomplete suggestion by its quoted and requested quantities, and derives
 * availability flags and display strings from them.
 */
namespace MileTo.Wpf.Features.Solicitudes;

public sealed class SolicitudAutocompleteSuggestionVm
{
    public string Codigo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "UN";
    public string Categoria { get; set; } = "";

    public decimal CantidadCubicada { get; set; }
    public decimal CantidadSolicitada { get; set; }
    /// <summary>
    /// This value is not clamped, so 10 quoted and 12 requested gives -2, with IsDisponible false
    /// and IsAgotado true.
    /// </summary>
    public decimal CantidadDisponible => CantidadCubicada - CantidadSolicitada;

    public bool IsDisponible => CantidadDisponible > 0;
    public bool IsAgotado => CantidadCubicada > 0 && CantidadDisponible <= 0;

    /// <summary>
    /// A zero quoted amount shows as a dash and as "Banco", and such an item is never flagged as
    /// exhausted.
    /// </summary>
    public string CantidadCubicadaDisplay => CantidadCubicada > 0 ? $"{CantidadCubicada:N0} {Unidad}" : "—";
    public string CantidadDisponibleDisplay => CantidadCubicada > 0 ? $"{CantidadDisponible:N0} {Unidad}" : "Banco";
}
