namespace MileTo;

/// <summary>Estado de trazabilidad del precio de un material o recurso.</summary>
public enum PriceTraceStatus
{
    OK,
    FaltaPrecio,
    PrecioVencido,
    RevisarProveedor,
    ManualSinRespaldo,
    ImportadoSinValidar
}
