/*
 * Computes itemizado totals and footer texts into one immutable snapshot. Only budget rows count,
 * meaning rows that are neither titles nor excluded from cubicación. Totals are taken twice: over
 * all rows and over visible rows. Each UF sum is multiplied by ValorUfClp to give CLP, then
 * converted to the delivery currency. Text is formatted according to the context's currency. The
 * first overload builds a UF context from the rate alone and delegates to the second.
 */
using System.Linq;

namespace MileTo.Wpf.Features.Itemizado;

public sealed record ItemizadoTotalsSnapshot(
    decimal TotalBudgetUf,
    decimal TotalBudgetClp,
    decimal TotalBudgetDelivery,
    string TotalBudgetUfText,
    string TotalBudgetClpText,
    int TotalPartidasCount,
    int VisiblePartidasCount,
    decimal VisibleTotalUf,
    decimal VisibleTotalClp,
    decimal VisibleTotalDelivery,
    string FooterPartidasText,
    string FooterTotalUfText,
    string FooterTotalClpText,
    string UfRateCaption,
    bool HasActiveFilter);

public static class ItemizadoTotalsCoordinator {
    public static ItemizadoTotalsSnapshot Calculate(
        IEnumerable<ItemizadoRowVm> allRows,
        IEnumerable<ItemizadoRowVm> visibleRows,
        decimal valorUfClp,
        bool isFilterActive,
        string searchText) {

        // Builds a UF presentation context from the rate, passing 950m and 1050m as given.
        var ctx = ItemizadoCurrencyCoordinator.CreateContext("UF", valorUfClp, 950m, 1050m);

        return Calculate(allRows, visibleRows, ctx, isFilterActive, searchText);
    }

    public static ItemizadoTotalsSnapshot Calculate(
        IEnumerable<ItemizadoRowVm> allRows,
        IEnumerable<ItemizadoRowVm> visibleRows,
        CurrencyPresentationContext currencyContext,
        bool isFilterActive,
        string searchText) {
        
        // Lists are used as they are; other sequences are materialized once so they are not
        // enumerated several times.
        var allRowsList = allRows as IList<ItemizadoRowVm> ?? allRows.ToList();
        var visibleRowsList = visibleRows as IList<ItemizadoRowVm> ?? visibleRows.ToList();

        var budgetRows = allRowsList.Where(r => !r.EsTitulo && !r.ExcluidoCubicacion).ToList();
        int totalCount = budgetRows.Count;
        decimal totalUf = budgetRows.Sum(r => r.TotalUf);
        // CLP comes from the UF sum, not from per-row CLP values; 10 UF at 37,000 gives 370,000
        // CLP.
        decimal totalClp = totalUf * currencyContext.ValorUfClp;
        decimal totalDelivery = ItemizadoCurrencyCoordinator.ConvertClpToDelivery(totalClp, currencyContext);

        var visibleBudgetRows = visibleRowsList.Where(r => !r.EsTitulo && !r.ExcluidoCubicacion).ToList();
        int visibleCount = visibleBudgetRows.Count;
        decimal visibleTotalUf = visibleBudgetRows.Sum(r => r.TotalUf);
        decimal visibleTotalClp = visibleTotalUf * currencyContext.ValorUfClp;
        decimal visibleTotalDelivery = ItemizadoCurrencyCoordinator.ConvertClpToDelivery(visibleTotalClp, currencyContext);

        // Non-blank search text counts as an active filter even when isFilterActive is false.
        bool hasActiveFilter = isFilterActive || !string.IsNullOrWhiteSpace(searchText);
        // With a filter showing 12 of 40 rows this gives "Mostrando 12 de 40 partidas". When the
        // counts are equal, only the total is shown.
        string footerPartidasText = hasActiveFilter && visibleCount != totalCount 
            ? $"Mostrando {visibleCount:N0} de {totalCount:N0} partidas"
            : $"{totalCount:N0} partidas";

        string rateCaption = ItemizadoCurrencyCoordinator.BuildRateCaption(currencyContext);

        // The first text of the pair, in the delivery currency, fills the TotalBudgetUfText slot.
        var (totalBudgetDeliveryText, totalBudgetClpText) = FormatCurrencyPair(totalDelivery, totalClp, currencyContext);
        var (footerTotalDeliveryText, footerTotalClpText) = FormatCurrencyPair(visibleTotalDelivery, visibleTotalClp, currencyContext);

        return new ItemizadoTotalsSnapshot(
            totalUf,
            totalClp,
            totalDelivery,
            totalBudgetDeliveryText,
            totalBudgetClpText,
            totalCount,
            visibleCount,
            visibleTotalUf,
            visibleTotalClp,
            visibleTotalDelivery,
            footerPartidasText,
            footerTotalDeliveryText,
            footerTotalClpText,
            rateCaption,
            hasActiveFilter);
    }
    

    /// <summary>
    /// Returns the main text in the presentation currency plus a secondary CLP text. For CLP the
    /// main text is already CLP, so the secondary is empty.
    /// </summary>
    private static (string DeliveryText, string ClpText) FormatCurrencyPair(decimal deliveryAmount, decimal clpAmount, CurrencyPresentationContext ctx) {
        switch (ctx.Currency) {
            case "CLP":
                return ($"$ {clpAmount:N0}", string.Empty);

            case "USD":
                return ($"US$ {deliveryAmount:N0}", $"$ {clpAmount:N0}");

            case "EUR":
                return ($"€ {deliveryAmount:N0}", $"$ {clpAmount:N0}");

            default:
                // UF and any unrecognized currency code fall here, showing the amount with three
                // decimals in the current culture's format.
                return ($"{deliveryAmount:N3} UF", $"$ {clpAmount:N0}");
        }
    }
}
