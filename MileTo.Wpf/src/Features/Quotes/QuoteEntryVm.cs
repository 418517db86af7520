/*
 * Wraps a price bank entry for display and passes most of its fields straight through. For
 * material and labour prices, a missing currency is filled by converting the other one with a UF
 * rate. Every price is recomputed from Source on each read.
 */
using System;

namespace MileTo.Wpf.Features.Quotes;

public sealed class QuoteEntryVm
{
    public QuoteEntryVm(PriceBankEntry source, decimal valorUf = 0m)
    {
        Source = source;
        // A rate of zero or less falls back to PriceConversion.DefaultValorUfClp, so the
        // conversions below never get a non-positive rate from this constructor.
        ValorUf = valorUf > 0m ? valorUf : PriceConversion.DefaultValorUfClp;
    }

    public PriceBankEntry Source { get; }
    public decimal ValorUf { get; }

    public string Codigo => Source.Codigo;
    public string Descripcion => Source.Descripcion;
    public string Unidad => Source.Unidad;
    public string Categoria => Source.Categoria;

    /// <summary>
    /// A positive CLP figure from the source wins. Otherwise the source UF figure is converted at
    /// ValorUf.
    /// </summary>
    public decimal MatClp => Source.MatClpConFallback > 0 ? Source.MatClpConFallback : PriceConversion.UfToClp(Source.MatUf, ValorUf);
    public decimal MoClp => Source.MoClpConFallback > 0 ? Source.MoClpConFallback : PriceConversion.UfToClp(Source.MoUf, ValorUf);
    public decimal PrecioClp => MatClp + MoClp;

    /// <summary>
    /// This mirrors MatClp. A positive source UF wins, otherwise MatClp is converted back. So an
    /// entry priced only in CLP still shows a UF value.
    /// </summary>
    public decimal MatUf => Source.MatUf > 0 ? Source.MatUf : PriceConversion.ClpToUf(MatClp, ValorUf);
    public decimal MoUf => Source.MoUf > 0 ? Source.MoUf : PriceConversion.ClpToUf(MoClp, ValorUf);
    public decimal PrecioUf => MatUf + MoUf;

    public string Proveedor => Source.Proveedor;
    public string Marca => Source.Marca;
    public string Moneda => Source.MonedaPrecio;
    public DateTime FechaPrecio => Source.FechaPrecio;
    public string Origen => Source.OrigenPrecio;
}
