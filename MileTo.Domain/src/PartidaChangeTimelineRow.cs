/*
 * Records one change to a partida, with the old and new values as text and a UF cost delta; new
 * rows default to field Costo and origin Presupuesto.
 */
using System;

namespace MileTo;

public sealed class PartidaChangeTimelineRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ItemId { get; set; } = "";
    public DateTime Fecha { get; set; } = AppClock.Now;
    public string Usuario { get; set; } = "";
    public string Campo { get; set; } = "Costo";
    public string ValorAnterior { get; set; } = "";
    public string ValorNuevo { get; set; } = "";
    public decimal DeltaCostoUf { get; set; }
    public string Origen { get; set; } = "Presupuesto";
}
