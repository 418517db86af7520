/*
 * Builds an ItemizadoPresenter for a session from six services read from AppServices at call time,
 * including BudgetCalculation but not MaterialSearch, unlike ItemizadoPageServices.
 */
using MileTo;

namespace MileTo;

public static class ItemizadoPresenterFactory
{
    public static ItemizadoPresenter CreatePresenter(AppServices services, BudgetProjectSession session) =>
        new(
            new ItemizadoPresenterServices(
                services.Itemizado,
                services.PartidaCompletion,
                services.ItemizadoSpreadsheet,
                services.ImportItemizado,
                services.PasteItemizado,
                services.BudgetCalculation),
            session);
}
