namespace MileTo;

/// <summary>
/// Estado de pago por partida.
/// </summary>
/// <param name="ItemId">Identificador de la partida.</param>
/// <param name="Item">Código jerárquico.</param>
/// <param name="Descripcion">Descripción del ítem.</param>
/// <param name="Monto">Monto presupuestado.</param>
/// <param name="AvanceAnterior">Avance acumulado al mes anterior.</param>
/// <param name="AvanceMes">Avance del mes.</param>
/// <param name="MontoMes">Monto valorizado del mes.</param>
/// <param name="AcumPct">Porcentaje acumulado.</param>
/// <param name="Unidad">Unidad de trabajo.</param>
/// <param name="Cantidad">Cantidad contratada.</param>
/// <param name="PrecioUnitario">Precio unitario contractual.</param>
/// <param name="CantidadMes">Cantidad ejecutada del mes.</param>
/// <param name="CantidadAcum">Cantidad acumulada.</param>
/// <param name="SaldoCantidad">Cantidad por ejecutar.</param>
/// <param name="SaldoMonto">Monto por certificar.</param>
public sealed record EstadoPagoPartidaCalc(string ItemId, string Item, string Descripcion, decimal Monto, decimal AvanceAnterior, decimal AvanceMes, decimal MontoMes, decimal AcumPct, string Unidad = "GL", decimal Cantidad = 1m, decimal PrecioUnitario = 0m, decimal CantidadMes = 0m, decimal CantidadAcum = 0m, decimal SaldoCantidad = 0m, decimal SaldoMonto = 0m);

/// <summary>
/// Totales de un estado de pago mensual.
/// </summary>
/// <param name="TrabajoMes">Total valorizado en el mes.</param>
/// <param name="AcumAntes">Acumulado previo.</param>
/// <param name="Acum">Acumulado actualizado.</param>
/// <param name="PctAcum">Porcentaje acumulado.</param>
/// <param name="RecuperoMes">Recupero de anticipo.</param>
/// <param name="AnticipoTotal">Anticipo total.</param>
/// <param name="AnticipoSaldo">Saldo de anticipo.</param>
/// <param name="RetencionMes">Retención del mes.</param>
/// <param name="RetencionAcum">Retención acumulada.</param>
/// <param name="Neto">Neto a pagar.</param>
/// <param name="Iva">IVA.</param>
/// <param name="Total">Total con IVA.</param>
public sealed record EstadoPagoMesCalc(decimal TrabajoMes, decimal AcumAntes, decimal Acum, decimal PctAcum, decimal RecuperoMes, decimal AnticipoTotal, decimal AnticipoSaldo, decimal RetencionMes, decimal RetencionAcum, decimal Neto, decimal Iva, decimal Total);

/// <summary>
/// Detalle completo de un estado de pago.
/// </summary>
/// <param name="Filas">Partidas calculadas.</param>
/// <param name="Totales">Totales del estado.</param>
public sealed record EstadoPagoMesDetalle(IReadOnlyList<EstadoPagoPartidaCalc> Filas, EstadoPagoMesCalc Totales);
