/*
 * Turns a review category into the Spanish label shown to the user, as an extension method so
 * callers can write category.CategoryTextFor().
 */
namespace MileTo.Wpf.Features.Review;

/// <summary>
/// Because the class is internal, the mapping is usable only inside this assembly.
/// </summary>
internal static class FinalReviewIssueExtensions
{
    /// <summary>
    /// Each listed category maps to a fixed Spanish phrase, so MissingApu gives "Partida sin APU".
    /// Any value not listed, such as an integer cast to the enum, falls back to the generic
    /// "Revisión" instead of throwing.
    /// </summary>
    public static string CategoryTextFor(this FinalReviewCategory category) => category switch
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
        FinalReviewCategory.CommercialModelIncomplete => "Modelo comercial incompleto",
        FinalReviewCategory.PriceTraceability => "Trazabilidad de precio",
        FinalReviewCategory.MarkupInvalid => "Markup inválido",
        FinalReviewCategory.AntecedentePendienteMandante => "Pendiente del mandante",
        FinalReviewCategory.MedicionSinRegistroPlano => "Medición sin registro de plano",
        FinalReviewCategory.FechaCorteAntecedentesNoDefinida => "Fecha de corte no definida",
        FinalReviewCategory.FormulaSyntaxError => "Error en fórmula",
        FinalReviewCategory.PartidaSinValorizacionGlobal => "Sin valorización global",
        FinalReviewCategory.FamiliaSinFactorPresentacion => "Familia sin factor de presentación",
        _ => "Revisión"
    };
}
