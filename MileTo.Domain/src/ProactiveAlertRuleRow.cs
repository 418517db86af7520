/*
 * Defines one proactive alert rule with a type, a threshold, a severity and a message; new rules
 * are active, of type CostoTotalUf, at severity Advertencia.
 */
namespace MileTo;

public sealed class ProactiveAlertRuleRow
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
    public string Nombre { get; set; } = "Alerta";
    public string Tipo { get; set; } = "CostoTotalUf";
    public decimal Umbral { get; set; }
    public bool Activa { get; set; } = true;
    public string Severidad { get; set; } = "Advertencia";
    public string Mensaje { get; set; } = "";
}
