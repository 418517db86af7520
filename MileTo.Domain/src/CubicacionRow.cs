namespace MileTo;

public sealed class CubicacionRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ItemId { get; set; } = "";
    public bool TipoManual { get; set; }
    public string Tipo { get; set; } = "MAT";
    public string Codigo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "";
    public string Categoria { get; set; } = "";
    /// <summary>Factor aplicado en exportación (1 = G&amp;G e imprevistos ya dentro del precio unitario).</summary>
    public decimal GgUtFactor { get; set; } = 1m;
    public decimal Cantidad { get; set; }
    public decimal MatClp { get; set; }
    public decimal MoClp { get; set; }
    /// <summary>
    /// When MatClp is empty, a MatUf above 1000 is taken as a CLP amount stored in the UF field;
    /// smaller values count as 0.
    /// </summary>
    public decimal MatClpConFallback =>
        MatClp > 0 ? MatClp : (MatUf > 1000m ? MatUf : 0m);
    /// <summary>
    /// Same fallback for labor with a threshold of 15: MoUf 20 with MoClp 0 gives 20, MoUf 10 gives
    /// 0.
    /// </summary>
    public decimal MoClpConFallback =>
        MoClp > 0 ? MoClp : (MoUf > 15m ? MoUf : 0m);
    public decimal MatUf { get; set; }
    public decimal MoUf { get; set; }
    public decimal UfUnit => MatUf + MoUf;
    public decimal UfTotal => Cantidad * UfUnit;
    public decimal PrecioUnitClp => MatClp + MoClp;
    public decimal PrecioUnitClpConFallback => MatClpConFallback + MoClpConFallback;
    /// <summary>
    /// Uses the raw CLP prices, not the fallback ones.
    /// </summary>
    public decimal SubtotalClp => Cantidad * PrecioUnitClp;
    public decimal MoSubtotalClp => Cantidad * MoClp;

    /// <summary>
    /// Overwrites both UF prices from the CLP ones, so UF values entered by hand are lost.
    /// </summary>
    public void RecalcularUf(decimal valorUfClp)
    {
        MatUf = PriceConversion.ClpToUf(MatClp, valorUfClp);
        MoUf = PriceConversion.ClpToUf(MoClp, valorUfClp);
    }

    /// <summary>
    /// Precio unitario en UF con factor G&amp;G e imprevistos aplicado:
    ///   ((PU_CLP × factor) / ValorUF), redondeado a 3 decimales.
    /// Devuelve 0 si ValorUF es cero o negativo.
    /// </summary>
    public decimal CalcularUfUnit(decimal valorUfClp)
    {
        if (valorUfClp <= 0m) return 0m;
        // Example: PU 45000 CLP, factor 1.1, UF 36000 gives 49500 / 36000 = 1.375.
        return Math.Round(PrecioUnitClp * GgUtFactor / valorUfClp, 3, MidpointRounding.AwayFromZero);
    }
    public string[] QtyExpressions { get; set; } = [];
    public string TotalExpression { get; set; } = "";
    /// <summary>
    /// -1 means no override; the line then takes the value from its parent.
    /// </summary>
    public decimal MermaPctOverride { get; set; } = -1m;
    public decimal HerramientasPctOverride { get; set; } = -1m;
    public string RedondeoModo { get; set; } = "Ninguno";
    public decimal RedondeoMultiplo { get; set; }
    public string Area { get; set; } = "General";
    public string NotaInterna { get; set; } = "";
    public string Operacion { get; set; } = "";
    /// <summary>
    /// Set only for slave lines computed from a master item; null for ordinary lines.
    /// </summary>
    public CubicacionEsclavoVinculo? Esclavo { get; set; }
}

/// <summary>Metadatos del cálculo paramétrico de un partida/material esclavo (partida gemela).</summary>
public sealed class CubicacionEsclavoVinculo
{
    public string MaestroCodigo { get; set; } = "";
    public TipoCalculoParametrico TipoCalculo { get; set; }
    public decimal Rendimiento { get; set; } = 1m;
    public decimal Factor { get; set; } = 1m;
    public decimal Espaciamiento { get; set; } = 1m;
    public decimal Minimo { get; set; }

    /// <summary>
    /// Copies every field, so the clone can be edited without touching the original link.
    /// </summary>
    public CubicacionEsclavoVinculo Clone() => new()
    {
        MaestroCodigo = MaestroCodigo,
        TipoCalculo = TipoCalculo,
        Rendimiento = Rendimiento,
        Factor = Factor,
        Espaciamiento = Espaciamiento,
        Minimo = Minimo
    };
}

/// <summary>Línea de costo reutilizable por partida (Materiales / Mano de Obra / Equipos / Gastos generales).</summary>
public sealed class CubicacionRecursoRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ItemId { get; set; } = "";
    public string Tipo { get; set; } = "MAT"; // MAT|MO|EQ|GG
    public string Codigo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "";
    public string Area { get; set; } = "General";
    public int Orden { get; set; }
}

/// <summary>Cantidad de un recurso dentro de una zona.</summary>
public sealed class CubicacionZonaCantidadRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string RecursoId { get; set; } = "";
    public string ItemId { get; set; } = "";
    public string ZonaId { get; set; } = "";
    /// <summary>
    /// -1 by default, meaning no zone offset is set.
    /// </summary>
    public int ZonaOffset { get; set; } = -1;
    public string Expresion { get; set; } = "";
    public decimal Cantidad { get; set; }
}

/// <summary>Costo valorizado de un recurso por partida. La cantidad nunca se duplica en costos.</summary>
public sealed class CubicacionValorizacionRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string RecursoId { get; set; } = "";
    public string ItemId { get; set; } = "";
    public decimal MatClp { get; set; }
    public decimal MoClp { get; set; }
    public decimal MatUf { get; set; }
    public decimal MoUf { get; set; }
    public string FuentePrecio { get; set; } = "Lista de precios";
    /// <summary>
    /// DateTime.Today is local-time date only, unlike the AppClock timestamps elsewhere.
    /// </summary>
    public DateTime FechaPrecio { get; set; } = DateTime.Today;
    public decimal MermaPctOverride { get; set; } = -1m;
    public decimal HerramientasPctOverride { get; set; } = -1m;
    public string RedondeoModo { get; set; } = "Ninguno";
    public decimal RedondeoMultiplo { get; set; }
    public string TotalExpression { get; set; } = "";
    /// <summary>
    /// Frozen price snapshot; null when the price is not frozen.
    /// </summary>
    public PrecioCongeladoRow? PrecioSnapshot { get; set; }
}

/// <summary>
/// APU principal de una partida. Aunque persiste la relación 1:N (ItemId → ApuId) para soportar
/// alternativas en el futuro, mientras tanto sólo existe una fila activa por partida.
/// </summary>
public sealed class PartidaApuVinculoRow
{
    public string ItemId { get; set; } = "";
    public string ApuId { get; set; } = "";
    public string Modo { get; set; } = "Principal";
    public DateTime ActualizadoEn { get; set; } = AppClock.Now;
}
