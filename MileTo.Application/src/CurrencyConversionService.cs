/*
 * Converts amounts among UF, Chilean pesos and US dollars using exchange rates passed in by the
 * caller, and turns the results into display strings. Each method that takes a currency name first
 * passes it through NormalizeCurrency, so a null or unrecognized name is treated as UF. The class
 * keeps no state beyond its constants. The formatting methods convert first and then pick a prefix
 * or suffix. USD is converted to and from UF by going through the CLP rate.
 */
using System;

namespace MileTo
{
    // Conversion UF / CLP, formato monetario y conversion de precios entre moneda comercial y base clp.

    /// <summary>
    /// Servicio de conversión de monedas.
    /// SUBDIVISION FUNCIONAL: MODELOS Y CONVERSIÓN DE DATOS
    /// Responsable de la conversión entre UF, CLP y USD, así como del formateo monetario.
    /// </summary>
    public sealed class CurrencyConversionService : ICurrencyConversionService
    {
        public const string CurrencyUf = "UF";
        public const string CurrencyClp = "CLP";
        public const string CurrencyUsd = "USD";

        /// <summary>
        /// Normaliza el nombre de la moneda a constantes estandarizadas.
        /// </summary>
        public string NormalizeCurrency(string currency)
        {
            // A null name falls back to UF before trimming. Upper-casing lets lower-case input
            // such as "dólar" match the accented "DÓLAR" arm.
            string normalized = (currency ?? CurrencyUf).Trim().ToUpperInvariant();
            return normalized switch
            {
                CurrencyClp or "PESO" or "PESOS" => CurrencyClp,
                CurrencyUsd or "US$" or "DOLAR" or "DÓLAR" => CurrencyUsd,
                _ => CurrencyUf
            };
        }

        /// <summary>
        /// Obtiene el formato numérico adecuado para mostrar la moneda.
        /// </summary>
        public string GetNumberFormat(string currency)
        {
            return NormalizeCurrency(currency) switch
            {
                CurrencyClp => "N0",
                CurrencyUsd => "N2",
                _ => "N3"
            };
        }

        public decimal ConvertUfToClp(decimal uf, decimal valorUfClp)
        {
            // A missing or non-positive rate returns the UF amount unchanged instead of zero.
            // Example: 2 UF at 37000 gives 74000.
            if (valorUfClp <= 0m)
                return uf;

            return uf * valorUfClp;
        }

        public decimal ConvertClpToUf(decimal clp, decimal valorUfClp)
        {
            // Unlike the other conversions, a non-positive rate falls back to a default UF value
            // instead of returning the input. The result is rounded to 6 decimals, half away from
            // zero. Example: 100000 CLP at 40000 gives 2.5 UF.
            decimal valor = valorUfClp > 0m ? valorUfClp : PriceConversion.DefaultValorUfClp;
            return Math.Round(clp / valor, 6, MidpointRounding.AwayFromZero);
        }

        public decimal ConvertUfToUsd(decimal uf, decimal valorUfClp, decimal tipoCambioUsdClp)
        {
            // Both rates must be positive, otherwise the UF amount is returned unconverted. The
            // result is not rounded. Example: 1 UF at 40000 CLP and 1000 CLP per dollar gives 40
            // USD.
            if (valorUfClp <= 0m || tipoCambioUsdClp <= 0m)
                return uf;

            return uf * valorUfClp / tipoCambioUsdClp;
        }

        public decimal ConvertUsdToUf(decimal usd, decimal valorUfClp, decimal tipoCambioUsdClp)
        {
            if (valorUfClp <= 0m || tipoCambioUsdClp <= 0m)
                return usd;

            // This mirrors ConvertUfToUsd but rounds to 6 decimals. Example: 40 USD at 1000 CLP
            // per dollar and 40000 CLP per UF gives 1 UF.
            return Math.Round(usd * tipoCambioUsdClp / valorUfClp, 6, MidpointRounding.AwayFromZero);
        }

        public decimal ConvertClpToCurrency(decimal clp, string currency, decimal valorUfClp, decimal tipoCambioUsdClp)
        {
            return NormalizeCurrency(currency) switch
            {
                CurrencyClp => clp,
                CurrencyUsd => tipoCambioUsdClp > 0m ? Math.Round(clp / tipoCambioUsdClp, 2, MidpointRounding.AwayFromZero) : clp,
                CurrencyUf => PriceConversion.ClpToUf(clp, valorUfClp),
                _ => clp
            };
        }

        public decimal ConvertUfToCurrency(decimal uf, string currency, decimal valorUfClp, decimal tipoCambioUsdClp)
        {
            // UF input passes through untouched, because UF is the fallback for any name
            // NormalizeCurrency does not recognize.
            return NormalizeCurrency(currency) switch
            {
                CurrencyClp => ConvertUfToClp(uf, valorUfClp),
                CurrencyUsd => ConvertUfToUsd(uf, valorUfClp, tipoCambioUsdClp),
                _ => uf
            };
        }

        public decimal ConvertCurrencyToUf(decimal value, string currency, decimal valorUfClp, decimal tipoCambioUsdClp)
        {
            return NormalizeCurrency(currency) switch
            {
                CurrencyClp => ConvertClpToUf(value, valorUfClp),
                CurrencyUsd => ConvertUsdToUf(value, valorUfClp, tipoCambioUsdClp),
                _ => value
            };
        }

        public string FormatMoneyFromClp(decimal clp, string currency, decimal valorUfClp, decimal tipoCambioUsdClp)
        {
            string monedaNormal = NormalizeCurrency(currency);
            // The already-normalized name is passed on, and normalizing it again yields the same
            // value.
            decimal converted = ConvertClpToCurrency(clp, monedaNormal, valorUfClp, tipoCambioUsdClp);

            // Interpolated numbers use the current culture's separators. The USD amount is shown
            // with no decimals here.
            string formattedMoney = monedaNormal switch
            {
                CurrencyClp => $"$ {converted:N0}",
                CurrencyUsd => $"US$ {converted:N0}",
                CurrencyUf => $"{converted:N3} UF",
                _ => $"$ {converted:N0}"
            };

            return formattedMoney;
        }

        public (string Primary, string Secondary) FormatMoneyPairFromClp(decimal clp, string currency, decimal valorUfClp, decimal tipoCambioUsdClp)
        {
            string monedaNormal = NormalizeCurrency(currency);
            string primary = FormatMoneyFromClp(clp, monedaNormal, valorUfClp, tipoCambioUsdClp);

            // The secondary line repeats the amount in pesos only when the primary currency is not
            // already CLP.
            string secondary = monedaNormal == CurrencyClp
                ? ""
                : $"$ {Money.Round(clp):N0}";

            return (primary, secondary);
        }

        public string FormatMoneyFromUf(decimal uf, string currency, decimal valorUfClp, decimal tipoCambioUsdClp)
        {
            string monedaNormal = NormalizeCurrency(currency);
            decimal converted = ConvertUfToCurrency(uf, monedaNormal, valorUfClp, tipoCambioUsdClp);

            // Differs from FormatMoneyFromUfCompact only by the trailing " CLP" on peso amounts.
            return monedaNormal switch
            {
                CurrencyClp => $"$ {converted:N0} CLP",
                CurrencyUsd => $"US$ {converted:N0}",
                _ => $"{converted:N3} UF"
            };
        }

        public string FormatMoneyFromUfCompact(decimal uf, string currency, decimal valorUfClp, decimal tipoCambioUsdClp)
        {
            string monedaNormal = NormalizeCurrency(currency);
            decimal converted = ConvertUfToCurrency(uf, monedaNormal, valorUfClp, tipoCambioUsdClp);

            return monedaNormal switch
            {
                CurrencyClp => $"$ {converted:N0}",
                CurrencyUsd => $"US$ {converted:N0}",
                _ => $"{converted:N3} UF"
            };
        }
    }
}
