using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Prices;

/// <summary>
/// One editable row of the price bank. Edits go straight to <see cref="Source"/> and mark the row
/// as changed until the page saves it (<see cref="MarkSavedAs"/>). The labour shown as effective
/// follows the open project's rules (rendimiento, porcentaje or factor over the FA index).
/// </summary>
public sealed class PriceBankEntryVm : ViewModelBase
{
    private readonly Func<bool> canEdit;
    private readonly bool modoRendimiento;
    private readonly decimal tarifaDh;
    private readonly decimal indiceMoFa;
    private decimal valorUfClp;
    private bool hasChanges;

    public PriceBankEntryVm(PriceBankEntry source, decimal valorUfClp, Func<bool> canEdit, bool modoRendimiento, decimal tarifaDh, decimal indiceMoFa)
    {
        Source = source ?? throw new ArgumentNullException(nameof(source));
        this.valorUfClp = valorUfClp;
        this.canEdit = canEdit ?? (() => false);
        this.modoRendimiento = modoRendimiento;
        this.tarifaDh = tarifaDh;
        this.indiceMoFa = indiceMoFa;
        OriginalCodigo = source.Codigo;
    }

    public PriceBankEntry Source { get; }

    /// <summary>Code the row was loaded or last saved with; the store key of the row.</summary>
    public string? OriginalCodigo { get; private set; }

    public bool HasChanges
    {
        get => hasChanges;
        private set => SetProperty(ref hasChanges, value);
    }

    public bool IsReadOnly => !canEdit();

    public string Codigo { get => Source.Codigo; set => Edit(Source.Codigo, value ?? "", v => Source.Codigo = v); }
    public string Descripcion { get => Source.Descripcion; set => Edit(Source.Descripcion, value ?? "", v => Source.Descripcion = v); }
    public string Unidad { get => Source.Unidad; set => Edit(Source.Unidad, value ?? "", v => Source.Unidad = v); }
    public string Categoria { get => Source.Categoria; set => Edit(Source.Categoria, value ?? "", v => Source.Categoria = v); }
    public string Proveedor { get => Source.Proveedor; set => Edit(Source.Proveedor, value ?? "", v => Source.Proveedor = v); }
    public string Marca { get => Source.Marca; set => Edit(Source.Marca, value ?? "", v => Source.Marca = v); }
    public string MonedaPrecio { get => Source.MonedaPrecio; set => Edit(Source.MonedaPrecio, value ?? "", v => Source.MonedaPrecio = v); }
    public DateTime FechaPrecio { get => Source.FechaPrecio; set => Edit(Source.FechaPrecio, value, v => Source.FechaPrecio = v); }
    public string OrigenPrecio => Source.OrigenPrecio;

    /// <summary>Precio de material en CLP.</summary>
    public decimal PrecioClp { get => Source.MatClp; set => Edit(Source.MatClp, value, v => Source.MatClp = v); }
    public decimal MoClp { get => Source.MoClp; set => Edit(Source.MoClp, value, v => Source.MoClp = v); }
    public decimal MoFactorBase { get => Source.MoFactorBase; set => Edit(Source.MoFactorBase, value, v => Source.MoFactorBase = v); }
    public decimal RendimientoDh { get => Source.RendimientoDh; set => Edit(Source.RendimientoDh, value, v => Source.RendimientoDh = v); }
    public decimal DiaXPareja { get => Source.DiaXPareja; set => Edit(Source.DiaXPareja, value, v => Source.DiaXPareja = v); }
    public string MoFormulaTipo { get => Source.MoFormulaTipo; set => Edit(Source.MoFormulaTipo, value ?? "", v => Source.MoFormulaTipo = v); }
    public decimal MoPorcentajeMaterial { get => Source.MoPorcentajeMaterial; set => Edit(Source.MoPorcentajeMaterial, value, v => Source.MoPorcentajeMaterial = v); }

    /// <summary>
    /// MO efectivo (CLP) con las reglas de <see cref="MaterialMoResolver"/>: rendimiento
    /// (tarifa DH / rendimiento) cuando el proyecto lo usa, luego porcentaje del material, luego
    /// factor sobre la base; si no, el CU MO manual.
    /// </summary>
    public decimal MoEfectivoClp
    {
        get
        {
            if (modoRendimiento && tarifaDh > 0 && Source.RendimientoDh > 0)
                return Math.Round(tarifaDh / Source.RendimientoDh, 2, MidpointRounding.AwayFromZero);
            if (string.Equals(Source.MoFormulaTipo, MaterialMoResolver.MoFormulaPorcentaje, StringComparison.OrdinalIgnoreCase) && Source.MoPorcentajeMaterial > 0)
                return MaterialMoResolver.MoClpPorPorcentaje(Source.MatClp, Source.MoPorcentajeMaterial, indiceMoFa);
            if (string.Equals(Source.MoFormulaTipo, MaterialMoResolver.MoFormulaFactor, StringComparison.OrdinalIgnoreCase))
                return MaterialMoResolver.MoClpPorFactor(Source.MoFactorBase > 0 ? Source.MoFactorBase : Source.MoClp, indiceMoFa);
            return Source.MoClp;
        }
    }

    /// <summary>UF vigente del proyecto abierto (0 sin proyecto); las columnas UF se derivan de ella.</summary>
    public decimal ValorUfClp
    {
        get => valorUfClp;
        set
        {
            if (!SetProperty(ref valorUfClp, value))
                return;
            OnPropertyChanged(nameof(PrecioUf));
            OnPropertyChanged(nameof(MoUf));
        }
    }

    public decimal PrecioUf => PriceConversion.ClpToUf(PrecioClp, valorUfClp);
    public decimal MoUf => PriceConversion.ClpToUf(MoEfectivoClp, valorUfClp);

    /// <summary>The row was written to the store under <paramref name="codigo"/>.</summary>
    public void MarkSavedAs(string codigo)
    {
        OriginalCodigo = codigo;
        HasChanges = false;
    }

    private void Edit<T>(T current, T value, Action<T> assign, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(current, value) || !canEdit())
            return;

        assign(value);
        HasChanges = true;
        OnPropertyChanged(propertyName);
        OnPropertyChanged(nameof(MoEfectivoClp));
        OnPropertyChanged(nameof(PrecioUf));
        OnPropertyChanged(nameof(MoUf));
    }
}
