using System;

namespace MileTo.Wpf.Features.Versions
{
    /// <summary>
    /// Formateo compartido de montos / deltas por moneda adaptable (CLP o UF).
    /// - <see cref="MuestraUf"/> true  → sufijo " UF".
    /// - <see cref="MuestraUf"/> false → prefijo "$ " + peso chileno sin decimales.
    /// </summary>
    public sealed class VersionsCurrencyFormat
    {
        public VersionsCurrencyFormat(bool muestraUf, decimal ufRate)
        {
            MuestraUf = muestraUf;
            // A zero or negative rate is replaced by 39000 so conversions never produce zero or
            // negative amounts.
            UfRate = ufRate > 0m ? ufRate : PriceConversion.DefaultValorUfClp;
        }

        public bool MuestraUf { get; }
        public decimal UfRate { get; }

        public string FromUf(decimal uf) => MuestraUf
            ? $"{uf:N3} UF"
            : $"$ {decimal.Round(uf * UfRate, 0, MidpointRounding.AwayFromZero):N0}";

        public string FromUfSigned(decimal uf)
        {
            // Zero shows as a dash in both currencies.
            if (uf == 0) return "—";
            return MuestraUf
                ? $"{uf:+0.000;-0.000;—} UF"
                : $"{(uf > 0 ? "+" : "-")}$ {decimal.Round(Math.Abs(uf) * UfRate, 0, MidpointRounding.AwayFromZero):N0}";
        }

        // CLP → UF o $, a efectos de visualizar los montos principales (MontoVentaText, totales por versión).
        public string FromClp(decimal clp) => MuestraUf
            ? $"{PriceConversion.ClpToUf(clp, UfRate):N3} UF"
            : $"$ {decimal.Round(clp, 0, MidpointRounding.AwayFromZero):N0}";

        public string FromClpSigned(decimal clp)
        {
            if (clp == 0) return "—";
            return MuestraUf
                ? $"{PriceConversion.ClpToUf(clp, UfRate):+0.000;-0.000;—} UF"
                : $"{(clp > 0 ? "+" : "-")}$ {decimal.Round(Math.Abs(clp), 0, MidpointRounding.AwayFromZero):N0}";
        }
    }
}
