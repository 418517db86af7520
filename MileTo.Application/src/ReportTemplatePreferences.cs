/*
 * Holds report template settings: the template name, cover title and subtitle, flags for which
 * offer sections and marks to show, and an ordered list of seven field names. Every flag defaults
 * to on except ShowCubicacionDetail.
 */
namespace MileTo;

public sealed class ReportTemplatePreferences
{
    public string TemplateName { get; set; } = "Oferta profesional";

    public string CoverTitle { get; set; } = "Oferta comercial";

    public string CoverSubtitle { get; set; } = "Resumen ejecutivo";

    public bool ShowDraftWatermark { get; set; } = true;

    public bool ShowCover { get; set; } = true;

    public bool ShowExecutiveSummary { get; set; } = true;

    public bool ShowItemizedDetail { get; set; } = true;

    public bool ShowCubicacionDetail { get; set; }

    public bool ShowPriceValidity { get; set; } = true;

    public bool ShowTermsAndConditions { get; set; } = true;

    public bool ShowCoverTraceability { get; set; } = true;

    public List<string> OrderedFields { get; set; } = new()
    {
        "Logo",
        "Proyecto",
        "Cliente",
        "Resumen UF",
        "Itemizado",
        "Condiciones",
        "Firma"
    };
}
