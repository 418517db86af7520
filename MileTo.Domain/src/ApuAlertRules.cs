namespace MileTo;

/// <summary>
/// Reglas de alerta para un <see cref="ApuRow"/>.
/// </summary>
public static class ApuAlertRules
{
    /// <summary>
    /// Días a partir de los cuales se avisa que los precios del APU están desactualizados.
    /// </summary>
    public const int PrecioAntiguoWarningDays = 90;

    /// <summary>
    /// Construye la lista de alertas vigentes para el estado dado del APU.
    /// Devuelve una colección vacía cuando no hay alerta activa.
    /// </summary>
    public static IReadOnlyList<string> Build(ApuRow apu, System.DateTime today)
    {
        var list = new List<string>();
        if (apu.Recursos.Count == 0)
            list.Add("APU sin recursos.");
        // A recurso priced at zero counts as missing a price, not just a negative one.
        if (apu.Recursos.Any(r => r.PrecioBaseUf <= 0))
            list.Add("Hay recursos sin precio.");
        if (apu.Recursos.Any(r => r.Rendimiento <= 0))
            list.Add("Hay recursos sin rendimiento.");
        // Compares dates only, so the time of day never adds a partial day. A price dated 90 days
        // back does not warn, while one dated 91 days back does.
        var dias = (today.Date - apu.FechaPrecio.Date).TotalDays;
        if (dias > PrecioAntiguoWarningDays)
            list.Add($"Precios con {(int)dias} días de antigüedad.");
        return list;
    }
}
