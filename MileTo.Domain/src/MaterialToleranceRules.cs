/*
 * Maps a material's category, unit and description to a default margin, given as a percentage
 * increase. The three texts are normalised and then tested against keyword groups in a fixed
 * order, and the first group that matches wins, so reordering the groups changes results. For
 * example, category "CABLE PVC" returns 10, not 8. The unit is checked only when no keyword
 * matches.
 */
namespace MileTo;

/// <summary>
/// Reglas de margen de material para mediciones.
/// Los valores son PORCENTAJE DE INCREMENTO, no factor final.
/// </summary>
public static class MaterialToleranceRules
{
    public const decimal DefaultConductores = 10.0m;
    public const decimal DefaultCanalizacionPvc = 8.0m;
    public const decimal DefaultBandejas = 5.0m;
    public const decimal DefaultCanalizacionMetalica = 5.0m;
    public const decimal DefaultAccesorios = 5.0m;
    public const decimal DefaultArtefactos = 3.0m;
    public const decimal DefaultTableros = 0.0m;
    public const decimal DefaultGeneral = 5.0m;

    /// <summary>
    /// Resuelve el margen por defecto según categoría, unidad y descripción del material.
    /// </summary>
    public static decimal ResolveTolerancePct(string? categoria, string? unidad = null, string? descripcion = null)
    {
        // A null input becomes an empty string, and upper-casing makes every keyword test
        // case-insensitive.
        var c = (categoria ?? "").Trim().ToUpperInvariant();
        var d = (descripcion ?? "").Trim().ToUpperInvariant();
        var u = (unidad ?? "").Trim().ToUpperInvariant();

        // The description keyword "EVA " keeps its trailing space, so it matches only when a space
        // follows.
        if (c.Contains("CONDUCTOR") || c.Contains("CABLE") || c.Contains("ALAMBRE")
            || d.Contains("CONDUCTOR") || d.Contains("CABLE") || d.Contains("EVA ")
            || d.Contains("THHN") || d.Contains("XTU") || d.Contains("CORDON")
            || d.Contains("ALIMENTADOR") || d.Contains("SUPERFLEX"))
            return DefaultConductores;

        if (c.Contains("PVC") || d.Contains("PVC") || d.Contains("COPLOPLAS") || d.Contains("CONDUIT NARANJA"))
            return DefaultCanalizacionPvc;

        if (c.Contains("BANDEJA") || c.Contains("ESCALERILLA")
            || d.Contains("BANDEJA") || d.Contains("ESCALERILLA") || d.Contains("CANASTILLO"))
            return DefaultBandejas;

        if (c.Contains("CANALIZ") || c.Contains("TUBER") || c.Contains("EMT") || c.Contains("CAG")
            || d.Contains("EMT") || d.Contains("TUBERIA") || d.Contains("CANALIZACION"))
            return DefaultCanalizacionMetalica;

        // Because this group runs before the accessories group, a description containing
        // "INTERRUPTOR CAJA" gets 0, not the value for "CAJA".
        if (c.Contains("TABLERO") || c.Contains("PROTECC") || c.Contains("EQUIPO") || c.Contains("TRANSFORMADOR")
            || c.Contains("CELDA") || c.Contains("UPS") || c.Contains("GENERADOR")
            || c.Contains("DISYUNTOR") || c.Contains("DIFERENCIAL")
            || d.Contains("TABLERO") || d.Contains("GABINETE") || d.Contains("DISYUNTOR") || d.Contains("AUTOMATICO")
            || d.Contains("DIFERENCIAL") || d.Contains("INTERRUPTOR CAJA"))
            return DefaultTableros;

        if (c.Contains("ILUMIN") || c.Contains("LUMINAR") || c.Contains("ENCHUFE") || c.Contains("ARTEFACTO")
            || d.Contains("LUMINARIA") || d.Contains("ENCHUFE") || d.Contains("INTERRUPTOR 9/") || d.Contains("PLACA 3"))
            return DefaultArtefactos;

        if (c.Contains("ACCESORIO") || c.Contains("CAJA") || c.Contains("FIJACION")
            || d.Contains("CAJA CHUQUI") || d.Contains("CAJA DERIV") || d.Contains("CONECTOR"))
            return DefaultAccesorios;

        // This is reached only after all keyword groups fail. Unit "ML" then gives 7, while an
        // empty or other unit falls through to the general 5.
        if (u is "ML" or "M" or "MTS" or "METRO" or "METROS")
            return 7.0m;

        return DefaultGeneral;
    }
}
