using MileTo.Wpf.Infrastructure;
using System.Globalization;

namespace MileTo.Wpf.Features.Itemizado;

/// <summary>Moneda de entrega y tasas de conversión para la presentación del itemizado.</summary>
public sealed record CurrencyPresentationContext(
    string Currency,
    decimal ValorUfClp,
    decimal TipoCambioUsd,
    decimal TipoCambioEur)
{
    /// <summary>Encabezado efímero de la columna P.U. en la moneda del cliente.</summary>
    public string UnitPriceHeader => PriceConversion.GetCurrencyHeaderLabel("P.U.", Currency);

    /// <summary>Encabezado efímero de la columna Total en la moneda del cliente.</summary>
    public string TotalHeader => PriceConversion.GetCurrencyHeaderLabel("TOTAL", Currency);
}

/// <summary>
/// Coordina la configuración y el formateo de monedas de entrega del itemizado de presupuesto.
/// </summary>
public static class ItemizadoCurrencyCoordinator
{
    public const string DefaultCurrency = "UF";

    /// <summary>Normaliza la configuración de moneda y tasas en un contexto de cálculo de UI.</summary>
    public static CurrencyPresentationContext CreateContext(string? currency, decimal valorUfClp, decimal tipoCambioUsd, decimal tipoCambioEur)
    {
        // Any code other than UF, CLP, USD or EUR, after trimming and upper-casing, falls back to
        // UF. Example: " usd " becomes USD, while "GBP" becomes UF.
        var normalized = string.IsNullOrWhiteSpace(currency) ? DefaultCurrency : currency.Trim().ToUpperInvariant();
        if (normalized != DefaultCurrency && normalized != "CLP" && normalized != "USD" && normalized != "EUR")
        {
            normalized = DefaultCurrency;
        }

        // Rates of zero or below are replaced by fixed defaults, so later multiplication and
        // conversion never work with a non-positive rate.
        return new CurrencyPresentationContext(
            normalized,
            valorUfClp > 0 ? valorUfClp : PriceConversion.DefaultValorUfClp,
            tipoCambioUsd > 0 ? tipoCambioUsd : 950m,
            tipoCambioEur > 0 ? tipoCambioEur : 1050m);
    }

    /// <summary>Convierte un monto CLP al tipo de cambio de entrega seleccionado.</summary>
    public static decimal ConvertClpToDelivery(decimal amountClp, CurrencyPresentationContext ctx)
    {
        return PriceConversion.ConvertToDeliveryCurrency(
            amountClp,
            ctx.Currency,
            ctx.ValorUfClp,
            ctx.TipoCambioUsd,
            ctx.TipoCambioEur);
    }

    /// <summary>Convierte un monto en UF a CLP usando la paridad del día del presupuesto.</summary>
    public static decimal ConvertUfToClp(decimal amountUf, CurrencyPresentationContext ctx) => amountUf * ctx.ValorUfClp;

    /// <summary>
    /// Formatea un precio unitario en la moneda del cliente para UI.
    /// Siempre muestra decimales para preservar centavos incluso al presentar en CLP.
    /// </summary>
    public static string FormatUnitPrice(decimal unitPriceInCurrency, CurrencyPresentationContext ctx)
    {
        return PriceConversion.FormatDeliveryPrice(unitPriceInCurrency, ctx.Currency, isUnitPrice: true);
    }

    /// <summary>
    /// Formatea un total monetario en la moneda del cliente para UI, sin decimales.
    /// </summary>
    public static string FormatTotal(decimal totalInCurrency, CurrencyPresentationContext ctx)
    {
        return PriceConversion.FormatDeliveryPrice(totalInCurrency, ctx.Currency, isUnitPrice: false);
    }

    /// <summary>Construye el texto de caption bajo el selector de moneda.</summary>
    public static string BuildRateCaption(CurrencyPresentationContext ctx)
    {
        return ctx.Currency switch
        {
            "USD" => $"Paridad USD al día: ${ctx.TipoCambioUsd:N0}",
            "EUR" => $"Paridad EUR al día: ${ctx.TipoCambioEur:N0}",
            "CLP" => "Moneda base: Pesos Chilenos (CLP)",
            _ => $"Paridad UF al día: ${ctx.ValorUfClp:N0}"
        };
    }

    /// <summary>Formatea un precio unitario expresado en UF en la moneda de entrega.</summary>
    public static string FormatUnitPricePair(decimal unitPriceUf, CurrencyPresentationContext ctx)
    {
        return FormatPair(unitPriceUf, ctx, isUnitPrice: true, decimals: 3);
    }

    /// <summary>Formatea un total expresado en UF en la moneda de entrega.</summary>
    public static string FormatTotalPair(decimal totalUf, CurrencyPresentationContext ctx)
    {
        return FormatPair(totalUf, ctx, isUnitPrice: false, decimals: 3);
    }

    private static string FormatPair(decimal amountUf, CurrencyPresentationContext ctx, bool isUnitPrice, int decimals)
    {
        // UF is turned into CLP first and then into the delivery currency. Example: 2 UF at 39000
        // gives 78000 CLP.
        var amountClp = amountUf * ctx.ValorUfClp;
        if (ctx.Currency == "CLP")
        {
            // CLP and the foreign currencies are shown with no decimals; only UF uses the decimals
            // argument, which both callers set to 3.
            return $"$ {amountClp:N0}";
        }

        var amountDelivery = ConvertClpToDelivery(amountClp, ctx);
        return ctx.Currency switch
        {
            "USD" => $"US$ {amountDelivery:N0}",
            "EUR" => $"€ {amountDelivery:N0}",
            _ => amountDelivery.ToString("N" + decimals, CultureInfo.CurrentCulture) + " UF"
        };
    }
}
