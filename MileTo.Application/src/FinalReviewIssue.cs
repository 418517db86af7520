/*
 * Describes one finding from the final review of a budget: its severity, category, the item it
 * concerns, a count, the problem and a recommendation. It also turns the severity and category
 * enums into the Spanish labels used for display.
 */
namespace MileTo;

public sealed record FinalReviewIssue(
    string Id,
    FinalReviewSeverity Severity,
    FinalReviewCategory Category,
    string ItemId,
    string Item,
    string Partida,
    string Codigo,
    string Descripcion,
    int Count,
    string Problem,
    string Recommendation)
{
    /// <summary>
    /// Info and any severity value not listed read "Info".
    /// </summary>
    public string SeverityText => Severity switch
    {
        FinalReviewSeverity.Blocker => "Bloqueante",
        FinalReviewSeverity.Critical => "Crítico",
        FinalReviewSeverity.Warning => "Advertencia",
        _ => "Info"
    };

    /// <summary>
    /// Each listed category maps to its own fixed label. Any category not listed, including values
    /// added to the enum later, reads "Revisión" instead of failing.
    /// </summary>
    public string CategoryText => Category switch
    {
        FinalReviewCategory.EmptyPartida => "Partida vacía",
        FinalReviewCategory.MaterialWithoutPrice => "Material sin precio",
        FinalReviewCategory.AreaNotAssigned => "Área no asignada",
        FinalReviewCategory.MissingApu => "Partida sin APU",
        FinalReviewCategory.ZeroQuantity => "Cantidad cero",
        FinalReviewCategory.MissingCurrencyUf => "UF / moneda no configurada",
        FinalReviewCategory.NegativeMargin => "Margen negativo",
        FinalReviewCategory.ZeroTotalSale => "Total venta cero",
        FinalReviewCategory.IvaInconsistent => "IVA inconsistente",
        FinalReviewCategory.ApuIncomplete => "APU incompleto",
        FinalReviewCategory.PriceTraceability => "Trazabilidad de precio",
        FinalReviewCategory.MarkupInvalid => "Markup inválido",
        FinalReviewCategory.AntecedentePendienteMandante => "Pendiente del mandante",
        FinalReviewCategory.MedicionSinRegistroPlano => "Medición sin registro de plano",
        FinalReviewCategory.FechaCorteAntecedentesNoDefinida => "Fecha de corte no definida",
        FinalReviewCategory.CommercialModelIncomplete => "Modelo comercial incompleto",
        FinalReviewCategory.EngineInconsistency => "Inconsistencia de cálculo",
        FinalReviewCategory.FormulaSyntaxError => "Error en fórmula",
        FinalReviewCategory.PartidaSinValorizacionGlobal => "Sin valorización global",
        FinalReviewCategory.FamiliaSinFactorPresentacion => "Familia sin factor de presentación",
        FinalReviewCategory.EquipoSinClasificar => "Equipo sin clasificar",
        _ => "Revisión"
    };
}
