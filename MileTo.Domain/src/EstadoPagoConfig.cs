using System;
using System.Collections.Generic;

namespace MileTo;

/// <summary>
/// Configuración global de un estado de pago (totales aplicados a cada mes).
/// </summary>
public sealed class EstadoPagoConfig
{
    /// <summary>
    /// Year, month and issue date default from AppClock rather than DateTime directly.
    /// </summary>
    public int Anio { get; set; } = AppClock.Now.Year;
    /// <summary>Primer mes de pago (1-12), ej. abril.</summary>
    public int MesInicio { get; set; } = 1;
    /// <summary>Meses a pagar (techo 12, fijado en UI).</summary>
    public int CantMeses { get; set; } = 12;
    /// <summary>
    /// Percentages are in 0..100 units, not fractions; the calculator always divides by 100.
    /// </summary>
    public decimal AnticipoPct { get; set; } = 10M;
    public decimal RetencionPct { get; set; } = 5M;
    public decimal IvaPct { get; set; } = 19M;

    public static EstadoPagoConfig Default() => new();
}

/// <summary>
/// Fila mensual. Por partida guardamos el AVANCE INCREMENTAL (en %) presentado en ese mes
/// y un estado del flujo. El acumulado por partida se deriva sumando todos los incrementos hasta
/// ese mes inclusive.
/// </summary>
public sealed class EstadoPagoMesRow
{
    public string Id { get; set; } = "";          // "YYYY-MM"
    public int Anio { get; set; }
    public int Mes { get; set; }
    public string Estado { get; set; } = "borrador"; // borrador | aprobado | pago
    public string Folio { get; set; } = "";          // "EP-YYYY-MM"
    public DateTime FechaEmision { get; set; } = AppClock.Now;
    /// <summary>Fecha en que se aprobó (estado = aprobado o pago). Null mientras sigue en borrador.</summary>
    public DateTime? FechaAprobacion { get; set; }
    public string AprobadoPor { get; set; } = "";
    /// <summary>Avance incremental por item-id (0..100).</summary>
    public Dictionary<string, decimal> AvancesPorItem { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Ids and folios are zero-padded so they sort chronologically as strings; 2024, 3 gives
    /// "2024-03".
    /// </summary>
    public static string BuildId(int anio, int mes) => $"{anio:0000}-{mes:00}";
    public static string BuildFolio(int anio, int mes) => $"EP-{anio:0000}-{mes:00}";
}
