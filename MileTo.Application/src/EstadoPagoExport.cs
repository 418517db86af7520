using System;
using System.Collections.Generic;

namespace MileTo;

/// <summary>Capítulo (categoría de partida) dentro de un mes del Estado de Pago.</summary>
public sealed record EstadoPagoExportSeccion(
    string Capitulo,
    IReadOnlyList<EstadoPagoExportFila> Filas);

/// <summary>Mes del Estado de Pago: métricas de una versión, ordenadas por categoría.</summary>
/// <param name="Totales">Totales del mes.</param>
public sealed record EstadoPagoExportMes(
    int Anio,
    int Mes,
    string MesNombre,
    string Folio,
    DateTime FechaEmision,
    string Estado,
    string EstadoLabel,
    string AprobadoPor,
    IReadOnlyList<EstadoPagoExportSeccion> Secciones,
    EstadoPagoMesCalc Totales);

/// <summary>Fila resumen por mes para el cronograma.</summary>
public sealed record EstadoPagoExportCronogramaMes(
    int Mes,
    string MesNombre,
    string Folio,
    string Estado,
    string EstadoLabel,
    decimal? Total,
    int Anio = 0);

/// <summary>
/// Cuerpo del exportador "Estado de Pago".
/// </summary>
/// <param name="ProjectTitle">Nombre del proyecto.</param>
/// <param name="Config">Configuración del estado de pago.</param>
/// <param name="Mes">Datos del mes a exportar.</param>
/// <param name="Cronograma">Cronograma resumen de los meses.</param>
/// <param name="ExportadoPor">Nombre del usuario que descarga el reporte.</param>
/// <param name="ExportadoAt">Instante de la descarga.</param>
/// <param name="MonedaPresupuesto">Moneda del presupuesto (CLP o UF).</param>
/// <param name="ValorUfClp">Valor de la UF en CLP.</param>
public sealed record EstadoPagoExportRequest(
    string ProjectTitle,
    EstadoPagoConfig Config,
    EstadoPagoExportMes Mes,
    IReadOnlyList<EstadoPagoExportCronogramaMes> Cronograma,
    string ExportadoPor,
    DateTime ExportadoAt,
    string MonedaPresupuesto = "CLP",
    decimal ValorUfClp = 0m)
{
    /// <summary>La moneda base del presupuesto se muestra también en UF cuando no es CLP.</summary>
    public bool MuestraUf => !string.Equals(string.IsNullOrWhiteSpace(MonedaPresupuesto) ? "CLP" : MonedaPresupuesto.Trim(), "CLP", StringComparison.OrdinalIgnoreCase);

    /// <summary>Tasa UF→CLP normalizada (fallback 39.000).</summary>
    public decimal UfRate => ValorUfClp > 0m ? ValorUfClp : PriceConversion.DefaultValorUfClp;
}

/// <summary>Capítulo con sus partidas de entrada.</summary>
public sealed record EstadoPagoExportSeccionInput(
    string Capitulo,
    IReadOnlyList<EstadoPagoPartidaInput> Partidas);
