/*
 * Describes a reusable template: a named set of TemplateItemRow entries, each with class, code,
 * sub-template, minimum, factor and type, plus a base unit, keywords and area. New items default
 * to MATERIAL and MAT with factor 1.
 */
using System.Collections.Generic;

namespace MileTo;

public sealed class TemplateItemRow
{
    public string Clase { get; set; } = "MATERIAL";
    public string Codigo { get; set; } = "";
    public string SubPlantilla { get; set; } = "";
    public decimal Minimo { get; set; }
    public decimal Factor { get; set; } = 1m;
    public string Tipo { get; set; } = "MAT";
}

public sealed class TemplateRow
{
    public string Nombre { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string UnidadBase { get; set; } = "ML";
    public string Keywords { get; set; } = "";
    public string Area { get; set; } = "General";
    public List<TemplateItemRow> Items { get; set; } = new();
}
