/*
 * One output line of a payment statement. If omitted, the unit is "GL", the quantity is one, and
 * the price, quantities and balances are zero.
 */
namespace MileTo;

public sealed record EstadoPagoExportFila(
    string Item,
    string Descripcion,
    decimal Monto,
    decimal AvanceAnterior,
    decimal AvanceMes,
    decimal MontoMes,
    decimal AcumPct,
    string Unidad = "GL",
    decimal Cantidad = 1m,
    decimal PrecioUnitario = 0m,
    decimal CantidadMes = 0m,
    decimal CantidadAcum = 0m,
    decimal SaldoCantidad = 0m,
    decimal SaldoMonto = 0m);
