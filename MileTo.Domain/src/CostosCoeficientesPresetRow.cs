namespace MileTo;

/// <summary>
/// Preset nombrado del panel "Coeficientes de Costos": factores por tipo de recurso
/// y descuento por familia del catálogo. Se guarda en el store del proyecto y se
/// mantiene después de cerrar la aplicación y recargar el proyecto.
/// </summary>
public sealed class CostosCoeficientesPresetRow
{
    public string Etiqueta { get; set; } = "Preset del proyecto";
    public DateTime GuardadoEn { get; set; } = AppClock.Now;
    public decimal GastosGeneralesPct { get; set; }
    public decimal UtilidadPct { get; set; }
    public decimal ValorAgregadoEquiposPct { get; set; }
    /// <summary>Si está activo, aplica la política del bloque observado (G&amp;G compensado).</summary>
    public bool PoliticaCostosExcel { get; set; }
    /// <summary>
    /// Case-insensitive keys, so resource type and family names match regardless of casing.
    /// </summary>
    public Dictionary<string, decimal> Factores { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, decimal> DescuentosFamiliaPct { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
