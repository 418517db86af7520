using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.EstadosPago;

/// <summary>
/// Textos de la pantalla de estados de pago: nombres de mes, insignia de estado, porcentajes y montos.
/// </summary>
public static class EstadoPagoFormat
{
    /// <summary>Nombres de mes con mayúscula inicial (índice 0 = enero).</summary>
    public static readonly string[] MesesNombres = EstadoPagoExportText.MesesNombres;

    /// <summary>Nombres de mes en minúscula, para frases ("… de marzo de 2025").</summary>
    public static readonly string[] MesesLargos = MesesNombres.Select(m => m.ToLowerInvariant()).ToArray();

    /// <summary>Abreviaturas de tres letras ("Ene", "Feb", …).</summary>
    public static readonly string[] MesesCortos = MesesNombres.Select(m => m[..3]).ToArray();

    /// <summary>
    /// Etiqueta y tipo visual de la insignia de un estado ("borrador", "revision", "pago"); cualquier otro
    /// valor es "Pendiente" en tono apagado.
    /// </summary>
    public static (string Label, string Kind) EstadoBadge(string? estado) => estado switch
    {
        "borrador" => (EstadoPagoExportText.EstadoLabel("borrador"), "Warning"),
        "revision" => (EstadoPagoExportText.EstadoLabel("revision"), "Info"),
        "pago" => (EstadoPagoExportText.EstadoLabel("pago"), "Success"),
        _ => (EstadoPagoExportText.EstadoLabel(estado ?? ""), "Muted")
    };

    /// <summary>Porcentaje en unidades 0..100 con un decimal: "45,3 %".</summary>
    public static string Pct(decimal pct) => $"{pct:N1} %";

    /// <summary>Porcentaje de configuración (anticipo, retención, IVA) sin decimales superfluos: "10 %", "2,5 %".</summary>
    public static string PctConfig(decimal pct) => $"{pct:0.##} %";

    /// <summary>Monto en UF con dos decimales: "UF 1.234,56".</summary>
    public static string Uf(decimal valor) => $"UF {valor:N2}";

    /// <summary>Monto en pesos sin decimales: "$ 1.234.567".</summary>
    public static string Clp(decimal valor) => CurrencyFormat.Clp(Math.Round(valor, 0));
}
