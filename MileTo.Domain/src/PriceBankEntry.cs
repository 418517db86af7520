using System;

namespace MileTo;

/// <summary>
/// Precio unitario en CLP + equivalencia UF. El motor usa prioridad CLP y fallback a UF (legacy).
/// </summary>
public sealed class PriceBankEntry
{
    public string Codigo      { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad      { get; set; } = "";
    public string Categoria   { get; set; } = "";

    /// <summary>Moneda nativa del precio (CLP recomendada; UF legacy convierte al evaluar/guardar).</summary>
    public string MonedaPrecio { get; set; } = "CLP";

    /// <summary>Material en pesos chilenos (valor completo, ej. 5000 → UF se recalcula con valor UF actual).</summary>
    public decimal MatClp { get; set; }
    public decimal MoClp  { get; set; }

    /// <summary>
    /// A zero CLP value falls back to MatUf only above 1,000, treating large values as pesos stored
    /// in the UF field; otherwise 0.
    /// </summary>
    public decimal MatClpConFallback =>
        MatClp > 0m ? MatClp : (MatUf > 1_000m ? MatUf : 0m);
    /// <summary>
    /// Labor uses a threshold of 15: MoUf above it counts as pesos, at or below it gives 0.
    /// </summary>
    public decimal MoClpConFallback =>
        MoClp > 0m ? MoClp : (MoUf > 15m ? MoUf : 0m);

    /// <summary>Equivalencia UF (derivada o legado). No editar como fuente primaria si hay CLP.</summary>
    public decimal MatUf { get; set; }
    public decimal MoUf  { get; set; }

    public decimal RendimientoDh { get; set; }
    public decimal DiaXPareja    { get; set; }

    public string Proveedor { get; set; } = "";
    public string Marca     { get; set; } = "";
    public DateTime FechaPrecio { get; set; } = DateTime.Today;
    public string OrigenPrecio { get; set; } = "Banco de precios";
    public string ProyectoOrigen { get; set; } = "";
    public DateTime ActualizadoEn { get; set; } = AppClock.Now;

    public string MoFormulaTipo         { get; set; } = "";
    public decimal MoPorcentajeMaterial { get; set; } = 2.5m;
    public decimal MoFactorBase         { get; set; }

    /// <summary>
    /// Shallow copy; every member is a value type or string, so edits to the copy leave the
    /// original alone.
    /// </summary>
    public PriceBankEntry Clone() => (PriceBankEntry)MemberwiseClone();

    /// <summary>Recalcula MatUf/MoUf desde CLP y el valor UF vigente del proyecto.</summary>
    public void RecalcularUf(decimal valorUfClp)
    {
        // UF values are overwritten from CLP, so a zero CLP price turns any stored UF into the
        // conversion of zero.
        MatUf = PriceConversion.ClpToUf(MatClp, valorUfClp);
        MoUf = PriceConversion.ClpToUf(MoClp, valorUfClp);
    }

    /// <summary>
    /// A default date never needs review; otherwise prices 180 days old or more do.
    /// </summary>
    public bool RequiereRevisionPrecio =>
        FechaPrecio != default &&
        (DateTime.Today - FechaPrecio.Date).Days >= 180;
}
