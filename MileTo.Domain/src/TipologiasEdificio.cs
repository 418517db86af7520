/*
 * Models building typologies. Each TipologiaDefinicion lists the TipologiaRecursoItem resources
 * needed for one apartment of that type. TipologiasEdificioData pairs these definitions with
 * TipologiaDistribucionPiso rows, each placing a count of apartments of one typology in a zone.
 * Distribution rows point to typologies through the TipologiaId text.
 * MaterialConsolidadoTipologiaDto holds consolidated resource totals, and TipologiaResumenDto
 * holds per-typology summaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

public sealed class TipologiaRecursoItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Codigo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "un";
    public decimal CantidadPorDepto { get; set; }
    public string Categoria { get; set; } = "Materiales";
    public string PartidaCodigo { get; set; } = "";
    public decimal MatClp { get; set; }
    public decimal MoClp { get; set; }
}

public sealed class TipologiaDefinicion
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Codigo { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public decimal SuperficieM2 { get; set; }
    public List<TipologiaRecursoItem> Items { get; set; } = new();

    public int TotalItems => Items.Count;
}

public sealed class TipologiaDistribucionPiso
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ZonaId { get; set; } = "";
    public string ZonaNombre { get; set; } = "";
    public string TipologiaId { get; set; } = "";
    public int CantidadDeptos { get; set; }
}

public sealed class TipologiasEdificioData
{
    public List<TipologiaDefinicion> Tipologias { get; set; } = new();
    public List<TipologiaDistribucionPiso> Distribucion { get; set; } = new();

    /// <summary>
    /// True when either list has an entry, even if every apartment count is zero.
    /// </summary>
    public bool HasContent => Tipologias.Count > 0 || Distribucion.Count > 0;

    /// <summary>
    /// Negative counts add as zero, so counts of 10, -3 and 5 total 15; an empty list gives 0.
    /// </summary>
    public int TotalDepartamentos => Distribucion.Sum(d => Math.Max(0, d.CantidadDeptos));

    /// <summary>
    /// Returns a new, empty instance on every call.
    /// </summary>
    public static TipologiasEdificioData Default() => new();
}

public sealed class MaterialConsolidadoTipologiaDto
{
    public string Codigo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "";
    public decimal CantidadTotal { get; set; }
    public string Categoria { get; set; } = "";
    public string PartidaCodigo { get; set; } = "";
    public decimal MatClp { get; set; }
    public decimal MoClp { get; set; }

    /// <summary>
    /// Unit CLP prices are multiplied by the total quantity; 12 units at 5,000 material and 2,000
    /// labor give 60,000, 24,000 and 84,000.
    /// </summary>
    public decimal TotalMatClp => CantidadTotal * MatClp;
    public decimal TotalMoClp => CantidadTotal * MoClp;
    public decimal TotalClp => TotalMatClp + TotalMoClp;
}

public sealed class TipologiaResumenDto
{
    public string TipologiaId { get; set; } = "";
    public string Codigo { get; set; } = "";
    public string Nombre { get; set; } = "";
    public decimal SuperficieM2 { get; set; }
    public int CantidadDeptosTotal { get; set; }
    public int TotalRecursosDistintos { get; set; }
}
