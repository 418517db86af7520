/*
 * Maps each final-review category to the workspace review target that handles it: the categories
 * fall into groups for takeoff, prices, APU, project settings and documents, and anything else
 * goes to the general review view.
 */
namespace MileTo;

public static class FinalReviewRouteResolver
{
    /// <summary>
    /// Any category without an explicit arm falls through to the discard and yields Review rather
    /// than throwing, so routing a new category elsewhere needs its own arm.
    /// </summary>
    public static WorkspaceReviewTarget Resolve(FinalReviewCategory category) => category switch
    {
        FinalReviewCategory.EmptyPartida or
        FinalReviewCategory.AreaNotAssigned or
        FinalReviewCategory.ZeroQuantity or
        FinalReviewCategory.FormulaSyntaxError or
        FinalReviewCategory.PartidaSinValorizacionGlobal => WorkspaceReviewTarget.Takeoff,

        FinalReviewCategory.MaterialWithoutPrice or
        FinalReviewCategory.PriceTraceability => WorkspaceReviewTarget.Prices,

        FinalReviewCategory.MissingApu or
        FinalReviewCategory.ApuIncomplete => WorkspaceReviewTarget.Apu,

        FinalReviewCategory.MissingCurrencyUf or
        FinalReviewCategory.NegativeMargin or
        FinalReviewCategory.ZeroTotalSale or
        FinalReviewCategory.IvaInconsistent or
        FinalReviewCategory.MarkupInvalid => WorkspaceReviewTarget.Project,

        FinalReviewCategory.AntecedentePendienteMandante or
        FinalReviewCategory.MedicionSinRegistroPlano or
        FinalReviewCategory.FechaCorteAntecedentesNoDefinida => WorkspaceReviewTarget.Documents,

        _ => WorkspaceReviewTarget.Review
    };
}
