/*
 * Holds the predefined SC catalog lists that feed the cascading resource selectors and the per-row
 * diameters. Each list property starts from a matching default in ProyectoJsonContext, so an
 * instance built without data already has every list filled. Any setter, such as one used while
 * reading the catalog from JSON, swaps in a replacement list.
 */
using System.Collections.Generic;

namespace MileTo;

/// <summary>
/// Config del catálogo SC embebida en Cubicacion.json — listas predefinidas
/// para los selectores en cascada del dialog de recursos y diámetros por fila.
/// </summary>
public sealed class CubicacionScConfig
{
    public List<SistemaCircuitoSC> SistemasCircuito { get; set; } = ProyectoJsonContext.DefaultSCSistemasCircuito;
    public List<string> Tipos { get; set; } = ProyectoJsonContext.DefaultSCTipos;
    public List<string> TiposRecorrido { get; set; } = ProyectoJsonContext.DefaultSCTiposRecorrido;
    public List<string> TiposBandeja { get; set; } = ProyectoJsonContext.DefaultSCTiposBandeja;
    public List<string> TiposTuberia { get; set; } = ProyectoJsonContext.DefaultSCTiposTuberia;
    public List<string> DiametrosTuberia { get; set; } = ProyectoJsonContext.DefaultSCDiametrosTuberia;
    public List<string> TiposConductor { get; set; } = ProyectoJsonContext.DefaultSCTiposConductor;
    /// <summary>
    /// Unlike its siblings, this default is read from the DefaultSCConfig instance rather than from
    /// a dedicated default member.
    /// </summary>
    public List<SeccionesConductorSC> SeccionesConductorDetalle { get; set; } = ProyectoJsonContext.DefaultSCConfig.SeccionesConductorDetalle;
    /// <summary>
    /// This plain list and the detailed list above are set independently, and nothing here keeps
    /// the two in agreement.
    /// </summary>
    public List<string> SeccionesConductor { get; set; } = ProyectoJsonContext.DefaultSCSeccionesConductor;
    public List<string> TiposCaja { get; set; } = ProyectoJsonContext.DefaultSCTiposCaja;
    public List<SistemaSC> Sistemas { get; set; } = ProyectoJsonContext.DefaultSCSistemas;
    public List<FlexibleMapSC> Flexibles { get; set; } = ProyectoJsonContext.DefaultSCFlexibles;
    public List<ArtefactoCatalogoItem> Artefactos { get; set; } = ProyectoJsonContext.DefaultSCArtefactos;
}
