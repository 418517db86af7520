/*
 * Describes a change order as a header plus its lines and a status history. The header carries the
 * base cost and sale, the general-expense and profit percentages, and stored deltas for cost,
 * general expenses, profit and sale. Each ChangeOrderHistoryRow records one status change from
 * EstadoAnterior to EstadoNuevo.
 */
namespace MileTo;

public sealed class ChangeOrderRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Numero { get; set; } = "OC-001";
    public string Titulo { get; set; } = "Orden de cambio";
    /// <summary>
    /// Starts as "Borrador", from which ChangeOrderStateMachine allows moves to "Solicitado", "En
    /// revisión" or "En Aprobación".
    /// </summary>
    public string Estado { get; set; } = "Borrador";
    /// <summary>
    /// Both dates are read from AppClock.Now when the object is built; nothing in this class
    /// updates FechaModificacion afterwards.
    /// </summary>
    public DateTime FechaCreacion { get; set; } = AppClock.Now;
    public DateTime FechaModificacion { get; set; } = AppClock.Now;
    public string CreadoPor { get; set; } = "";

    public decimal CostoBaseUf { get; set; }
    public decimal VentaBaseUf { get; set; }
    public decimal GastosGeneralesPct { get; set; }
    public decimal UtilidadPct { get; set; }
    public decimal DeltaCostoUf { get; set; }
    public decimal DeltaGastosGeneralesUf { get; set; }
    public decimal DeltaUtilidadUf { get; set; }
    public decimal DeltaVentaUf { get; set; }
    public string PresupuestoBaseEstado { get; set; } = "Aprobado";
    public DateTime PresupuestoBaseFecha { get; set; } = AppClock.Now;
    public string Nota { get; set; } = "";
    public List<ChangeOrderLineRow> Lineas { get; set; } = [];
    public List<ChangeOrderHistoryRow> Historial { get; set; } = [];
}

public sealed class ChangeOrderHistoryRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string EstadoAnterior { get; set; } = "";
    /// <summary>
    /// A new entry defaults to "Borrador" with an empty EstadoAnterior, matching the first status
    /// of a new order.
    /// </summary>
    public string EstadoNuevo { get; set; } = "Borrador";
    public DateTime Fecha { get; set; } = AppClock.Now;
    public string Usuario { get; set; } = "";
    public string Nota { get; set; } = "";
}
