/*
 * Holds one installation waste percentage per material category and picks one for a quoted line by
 * keyword matching. Resolve trims and upper-cases the category, description and unit, then tests
 * keyword groups in a fixed order and returns the property of the first group that matches. If no
 * keyword matches, a length unit selects the metal-conduit rate, and anything else gets General.
 * Clone copies the eight values into a new instance, and ResetToDefaults writes back the same
 * numbers the property initializers use.
 */
namespace MileTo;

/// <summary>Hoja "Tolerancias": % de mermas de instalación por categoría.</summary>
public sealed class CategoryToleranceConfig
{
    /// <summary>
    /// Copies each of the eight percentages by hand, so a property added later must also be listed
    /// here or clones will carry its initializer value instead.
    /// </summary>
    public CategoryToleranceConfig Clone()
        => new()
        {
            Conductores = Conductores,
            CanalizacionPvc = CanalizacionPvc,
            Bandejas = Bandejas,
            CanalizacionMetalica = CanalizacionMetalica,
            Accesorios = Accesorios,
            Artefactos = Artefactos,
            Tableros = Tableros,
            General = General,
        };

    /// <summary>
    /// These match the property initializers, so a reset instance resolves exactly like a newly
    /// constructed one.
    /// </summary>
    public void ResetToDefaults()
    {
        Conductores = 10.0m;
        CanalizacionPvc = 8.0m;
        Bandejas = 5.0m;
        CanalizacionMetalica = 5.0m;
        Accesorios = 5.0m;
        Artefactos = 3.0m;
        Tableros = 0.0m;
        General = 5.0m;
    }

    public decimal Resolve(string categoria, string? unidad = null, string? descripcion = null)
    {
        // Null inputs become empty strings, so every Contains test simply fails instead of
        // throwing. Upper-casing makes matching case-insensitive, but accents are not stripped, so
        // a keyword matches only its exact unaccented spelling.
        var c = (categoria ?? string.Empty).Trim().ToUpperInvariant();
        var d = (descripcion ?? string.Empty).Trim().ToUpperInvariant();
        var u = (unidad ?? string.Empty).Trim().ToUpperInvariant();

        // Conductores y cables: 10%
        if (c.Contains("CONDUCTOR") || c.Contains("CABLE") || c.Contains("ALAMBRE")
            || d.Contains("CONDUCTOR") || d.Contains("CABLE") || d.Contains("EVA ")
            || d.Contains("THHN") || d.Contains("XTU") || d.Contains("CORDON")
            || d.Contains("ALIMENTADOR") || d.Contains("SUPERFLEX"))
        {
            // This group is tested first, so a description such as "CABLE THHN EN PVC" resolves to
            // the conductor rate (10) rather than the PVC rate (8).
            return Conductores;
        }

        // Canalización PVC: 8%
        if (c.Contains("PVC") || d.Contains("PVC") || d.Contains("COPLOPLAS")
            || d.Contains("CONDUIT NARANJA"))
        {
            // PVC is tested before metal conduit, so "TUBERIA PVC" gets 8 rather than 5.
            return CanalizacionPvc;
        }

        // Bandejas portacables y escalerillas: 5%
        if (c.Contains("BANDEJA") || c.Contains("ESCALERILLA") || d.Contains("BANDEJA")
            || d.Contains("ESCALERILLA") || d.Contains("CANASTILLO"))
        {
            return Bandejas;
        }

        // Canalización metálica EMT/CAG/tubería: 5%
        if (c.Contains("CANALIZ") || c.Contains("TUBER") || c.Contains("EMT")
            || c.Contains("CAG") || d.Contains("EMT") || d.Contains("TUBERIA")
            || d.Contains("CANALIZACION"))
        {
            return CanalizacionMetalica;
        }

        // Tableros y protecciones: 0%
        if (c.Contains("TABLERO") || c.Contains("PROTECC") || c.Contains("EQUIPO")
            || c.Contains("TRANSFORMADOR") || c.Contains("CELDA") || c.Contains("UPS")
            || c.Contains("GENERADOR") || c.Contains("DISYUNTOR") || c.Contains("DIFERENCIAL")
            || d.Contains("TABLERO") || d.Contains("GABINETE") || d.Contains("DISYUNTOR")
            || d.Contains("AUTOMATICO") || d.Contains("DIFERENCIAL")
            || d.Contains("INTERRUPTOR CAJA"))
        {
            // This group comes before fixtures and accessories, so "INTERRUPTOR CAJA" gets 0 even
            // though a category containing "CAJA" would otherwise reach Accesorios.
            return Tableros;
        }

        // Artefactos e iluminación: 3%
        if (c.Contains("ILUMIN") || c.Contains("LUMINAR") || c.Contains("ENCHUFE")
            || c.Contains("ARTEFACTO") || d.Contains("LUMINARIA") || d.Contains("ENCHUFE")
            || d.Contains("INTERRUPTOR 9/") || d.Contains("PLACA 3"))
        {
            return Artefactos;
        }

        // Accesorios: 5%
        if (c.Contains("ACCESORIO") || c.Contains("CAJA") || c.Contains("FIJACION")
            || d.Contains("CAJA CHUQUI") || d.Contains("CAJA DERIV") || d.Contains("CONECTOR"))
        {
            // A category containing "CAJA" lands here only when no earlier group matched first.
            return Accesorios;
        }

        // Por unidad de medida si la categoría no es conocida
        if (u is "ML" or "M" or "MTS" or "METRO" or "METROS")
        {
            // This is reached only when no keyword matched. The unit must equal a listed value
            // after trimming, so " ml " becomes "ML" and returns 5.
            return CanalizacionMetalica;
        }

        return General;
    }

    /// <summary>
    /// Values are percentages (10.0 means 10%), not fractions.
    /// </summary>
    public decimal Conductores { get; set; } = 10.0m;

    public decimal CanalizacionPvc { get; set; } = 8.0m;

    public decimal Bandejas { get; set; } = 5.0m;

    public decimal CanalizacionMetalica { get; set; } = 5.0m;

    public decimal Accesorios { get; set; } = 5.0m;

    public decimal Artefactos { get; set; } = 3.0m;

    public decimal Tableros { get; set; } = 0.0m;

    public decimal General { get; set; } = 5.0m;
}
