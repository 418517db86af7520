/*
 * Records one real cost in UF against an item; new rows are dated today and marked Manual.
 */
using System;

namespace MileTo;

public sealed class RealCostRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ItemId { get; set; } = "";
    public string Concepto { get; set; } = "Costo real";
    public DateTime Fecha { get; set; } = DateTime.Today;
    public string Origen { get; set; } = "Manual";
    public string Nota { get; set; } = "";
    public decimal CostoRealUf { get; set; }
}
