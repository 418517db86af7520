namespace MileTo;

/// <summary>
/// Estado de pago de un item/partida del presupuesto.
/// Mapea el `EstadoPagoInput` del prototipo: Id + Item + Descripcion + Monto.
/// Campos extra (Unidad, Cantidad, PrecioUnitario) permiten calcular Monto = Cantidad * PrecioUnitario
/// y trazabilidad de la partida en el PDF.
/// </summary>
public sealed record EstadoPagoPartidaInput(
    string Id,
    string Item,
    string Descripcion,
    decimal Monto,
    string Unidad = "GL", // GL, UN, M, M2, M3, JOR, etc.
    decimal Cantidad = 1m,
    decimal PrecioUnitario = 0m);
