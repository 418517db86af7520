using System.Collections.ObjectModel;
using System.Globalization;
using MileTo.Wpf.Infrastructure;
using static MileTo.Wpf.Features.Costo.CostoNumberText;

namespace MileTo.Wpf.Features.Costo;

/// <summary>Chip de una familia dueña del factor, con su estado (heredada, solapada o sin configurar).</summary>
public sealed class PrecioFamiliaChipVm
{
    public PrecioFamiliaChipVm(string nombre, string clave)
    {
        Nombre = nombre;
        Clave = clave;
    }

    public string Nombre { get; }
    public string Clave { get; }
    public string FactorTexto { get; private set; } = "";
    public string AvisoTexto { get; private set; } = "";
    public bool TieneAviso { get; private set; }
    public string ToolTip { get; private set; } = "";

    /// <summary>
    /// A null info clears the chip state completely, so a reused chip shows nothing stale.
    /// </summary>
    public void SetEstado(FamiliaPresentacionInfo? info, bool usadaEnCubicacion)
    {
        if (info is null)
        {
            FactorTexto = "";
            AvisoTexto = "";
            TieneAviso = false;
            ToolTip = "";
            return;
        }

        var factorTxt = info.FactorEfectivo.ToString("0.00", CultureInfo.CurrentCulture) + "×";
        FactorTexto = factorTxt;

        switch (info.Origen)
        {
            case OrigenFactorPresentacion.Propio:
                AvisoTexto = "";
                TieneAviso = false;
                ToolTip = Nombre + ": factor propio, el motor aplica " + factorTxt + ".";
                break;
            case OrigenFactorPresentacion.Asignada:
                AvisoTexto = "= " + info.NombreObjetivo;
                TieneAviso = false;
                ToolTip = $"{Nombre}: usa el factor de {info.NombreObjetivo} ({factorTxt}).";
                break;
            case OrigenFactorPresentacion.Natural:
                AvisoTexto = "hereda " + info.NombreObjetivo;
                TieneAviso = false;
                ToolTip = $"{Nombre}: hereda por sinonimia el factor de {info.NombreObjetivo} ({factorTxt}).";
                break;
            default:
                // An unconfigured family is only flagged when the quote actually uses it;
                // otherwise the chip stays quiet while the tooltip still names the fallback
                // factor.
                AvisoTexto = usadaEnCubicacion ? "sin configurar" : "";
                TieneAviso = usadaEnCubicacion;
                ToolTip = Nombre + ": nadie configuró su factor, el motor aplica " + factorTxt + ".";
                break;
        }
    }
}

/// <summary>Fila del catálogo desplegable: elegir o soltar una familia para esta fila.</summary>
public sealed class PrecioFamiliaPickVm
{
    public PrecioFamiliaPickVm(string nombre, string clave, bool enEstaFila, bool bloqueada, string filaDuena)
    {
        Nombre = nombre;
        Clave = clave;
        EnEstaFila = enEstaFila;
        Bloqueada = bloqueada;
        // The note naming the owning row is only built for blocked families; free ones carry an
        // empty note.
        Nota = bloqueada ? "En " + filaDuena : "";
    }

    public string Nombre { get; }
    public string Clave { get; }
    public bool EnEstaFila { get; }
    public bool Bloqueada { get; }
    public string Nota { get; }
    public bool PuedeElegir => !Bloqueada;
    public string Marca => EnEstaFila ? "✓" : "";
}

/// <summary>
/// Fila del panel "Coeficiente de presentación": un factor global que multiplica a las
/// familias asignadas a la fila. Muestra a cuánto llega la partida con ese factor (costo y
/// venta en UF) y qué familias de la fila no tienen su factor configurado.
/// </summary>
public sealed class CoefFactorVm : ViewModelBase
{
    private readonly Action<string, decimal> onCommit;
    private readonly Action<string, decimal> onDiscountCommit;
    private string valueText;
    private string discountText;
    private bool catalogoAbierto;
    private string familiasResumen = "Sin familias asignadas";

    public CoefFactorVm(string familyKey, string name, string map, decimal value, Action<string, decimal> onCommit, Action<string, decimal> onDiscountCommit)
    {
        FamilyKey = familyKey;
        Name = name;
        Map = map;
        this.onCommit = onCommit;
        this.onDiscountCommit = onDiscountCommit;
        valueText = value.ToString("0.00", CultureInfo.CurrentCulture);
        discountText = "0";
    }

    /// <summary>Familias dueñas de este factor.</summary>
    public ObservableCollection<PrecioFamiliaChipVm> FamiliasPrecio { get; } = [];

    /// <summary>Catálogo completo de familias para el popup "+" / reasignar; se llena al pulsar.</summary>
    public ObservableCollection<PrecioFamiliaPickVm> Catalogo { get; } = [];

    public bool CatalogoAbierto
    {
        get => catalogoAbierto;
        set => SetProperty(ref catalogoAbierto, value);
    }

    /// <summary>
    /// Mientras está activo, los cambios de valor y descuento no notifican a la vista.
    /// </summary>
    public bool SuspendPush { get; set; }

    public string FamilyKey { get; }
    public string Name { get; }
    public string Map { get; }

    public string FamiliasResumen
    {
        get => familiasResumen;
        private set => SetProperty(ref familiasResumen, value);
    }

    /// <summary>Resume las familias de la fila y cuáles de ellas quedan sin configurar.</summary>
    public void RefrescarResumenFamilias()
    {
        if (FamiliasPrecio.Count == 0)
        {
            FamiliasResumen = "Sin familias asignadas";
            return;
        }

        var nombres = string.Join(", ", FamiliasPrecio.Select(c => c.Nombre));
        // This counts chips by TieneAviso, so families that are unconfigured but unused in the
        // quote are not listed here.
        var sinConfigurar = FamiliasPrecio.Where(c => c.TieneAviso).Select(c => c.Nombre).ToList();
        FamiliasResumen = sinConfigurar.Count > 0
            ? $"{nombres} · {sinConfigurar.Count} sin configurar ({string.Join(", ", sinConfigurar)})"
            : nombres;
    }

    private string effectiveLabel = "";
    private string costoUfLabel = "—";
    private string ventaUfLabel = "—";
    private double share;

    public string EffectiveLabel
    {
        get => effectiveLabel;
        private set => SetProperty(ref effectiveLabel, value);
    }

    public string CostoUfLabel
    {
        get => costoUfLabel;
        private set => SetProperty(ref costoUfLabel, value);
    }

    public string VentaUfLabel
    {
        get => ventaUfLabel;
        private set => SetProperty(ref ventaUfLabel, value);
    }

    public double Share
    {
        get => share;
        private set => SetProperty(ref share, value);
    }

    /// <summary>
    /// Pinta la fila con la partida ya viva bajo el factor efectivo: qué llega al costo y a
    /// la venta, y qué tanto pesa dentro de la cotización.
    /// </summary>
    public void SetPresentation(decimal costoUf, decimal ventaUf, double shareOfCost, string? costoLabel = null, string? ventaLabel = null)
    {
        CostoUfLabel = costoLabel ?? (costoUf > 0m ? costoUf.ToString("N3", CultureInfo.CurrentCulture) : "—");
        // The sale label also keys off costoUf, not ventaUf: with no cost, both show "—" even if a
        // sale value exists. An explicit label overrides either.
        VentaUfLabel = ventaLabel ?? (costoUf > 0m ? ventaUf.ToString("N3", CultureInfo.CurrentCulture) : "—");
        Share = shareOfCost;
    }

    /// <summary>
    /// Actualiza la etiqueta del factor efectivo a partir del factor y el descuento, sin
    /// disparar el commit.
    /// </summary>
    public void SetEffectiveSilent(decimal markup, decimal discountPct)
    {
        var effective = ExcelCostosBridge.PresentationFactor(markup, discountPct);
        EffectiveLabel = effective.ToString("0.00", CultureInfo.CurrentCulture) + "×";
    }

    /// <summary>
    /// De dónde sale el factor que usa la fórmula y si la fila queda sin configurar.
    /// </summary>
    private string origenTexto = "";
    private string origenToolTip = "";
    private bool tieneAviso;
    private string factorAplicadoTexto = "";

    public string OrigenTexto
    {
        get => origenTexto;
        private set => SetProperty(ref origenTexto, value);
    }

    public string OrigenToolTip
    {
        get => origenToolTip;
        private set => SetProperty(ref origenToolTip, value);
    }

    /// <summary>Aviso emparejado: nadie configuró este factor y el motor aplica fallback igual.</summary>
    public bool TieneAviso { get => tieneAviso; private set => SetProperty(ref tieneAviso, value); }

    public string FactorAplicadoTexto
    {
        get => factorAplicadoTexto;
        private set => SetProperty(ref factorAplicadoTexto, value);
    }

    public void SetEstado(OrigenFactorPresentacion origen, decimal factorAplicado, int familiasSinConfigurar, int familiasTotales = -1)
    {
        var textoAplicado = factorAplicado.ToString("0.00", CultureInfo.CurrentCulture) + "×";
        FactorAplicadoTexto = textoAplicado;

        // Fila sin familias: no hay nada que atribuir ni que advertir, solo el factor plano.
        if (familiasTotales == 0)
        {
            OrigenTexto = "";
            TieneAviso = false;
            OrigenToolTip = Map + ": sin familias asignadas en esta fila.";
            return;
        }

        // Fila con familias pero sin una sola configurada: fallback del motor, aviso emparejado.
        if (origen == OrigenFactorPresentacion.SinConfigurar)
        {
            OrigenTexto = "SIN CONFIGURAR";
            TieneAviso = true;
            OrigenToolTip = familiasSinConfigurar > 0
                ? $"Nadie configuró el factor de {Map}. Hoy el motor aplica {textoAplicado} y {familiasSinConfigurar} familia(s) de esta fila quedan sin definir."
                : $"Nadie configuró el factor de {Map}. Hoy el motor aplica {textoAplicado}.";
            return;
        }

        // Factor propio de una o varias familias que están alineadas: una sola fuente, sin ruido.
        OrigenTexto = "";
        TieneAviso = false;
        OrigenToolTip = $"Factor propio de {Map}. El motor aplica {textoAplicado}.";
    }

    /// <summary>
    /// Descuento global de la fila, en porcentaje (0-50). Se tipea a secas ("30"); el
    /// símbolo "%" solo se pinta como adorno al lado del campo, nunca vive dentro del número.
    /// </summary>
    public string DiscountText
    {
        get => discountText;
        set
        {
            var text = value ?? "";

            // Campo en blanco = 0%: sin descuento.
            if (string.IsNullOrWhiteSpace(text))
            {
                SetProperty(ref discountText, "0");
                onDiscountCommit(FamilyKey, 0m);
                return;
            }

            if (!TryParseDiscount(text, out var number))
            {
                // Unparseable text is not stored: the notification makes the view reread the last
                // valid value, so the typed text is discarded without a commit.
                OnPropertyChanged();
                return;
            }

            // The committed number keeps its decimals, while the displayed text is rounded. For
            // example, 12.5 displays as "13" but commits 12.5.
            number = Math.Clamp(number, 0m, 50m);
            discountText = decimal.Round(number, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
            if (!SuspendPush)
            {
                OnPropertyChanged();
            }

            onDiscountCommit(FamilyKey, number);
        }
    }

    /// <summary>Actualización silenciosa del descuento, para que el recálculo no dispare el commit.</summary>
    public void SetDiscountSilent(decimal pct)
    {
        discountText = FormatDiscount(pct);
        if (!SuspendPush)
        {
            OnPropertyChanged(nameof(DiscountText));
        }
    }

    public string ValueText
    {
        get => valueText;
        set
        {
            var text = value ?? "";
            // Text that ends in a separator ("1," or "1.") is kept raw and not committed, so
            // typing a decimal is not snapped back to a rounded value mid-entry.
            if (!TryParseDecimal(text, out var number) || text.TrimEnd().EndsWith(',') || text.TrimEnd().EndsWith('.'))
            {
                valueText = text;
                if (!SuspendPush)
                {
                    OnPropertyChanged();
                }

                return;
            }

            // The factor is rounded to two decimals and held to 1.00–5.00. For example, 0.8
            // becomes 1.00 and 5.126 becomes 5.00.
            number = Math.Clamp(decimal.Round(number, 2, MidpointRounding.AwayFromZero), 1.00m, 5.00m);
            valueText = number.ToString("0.00", CultureInfo.CurrentCulture);
            if (!SuspendPush)
            {
                OnPropertyChanged();
            }

            onCommit(FamilyKey, number);
        }
    }

    /// <summary>Actualización silenciosa del valor, para que el recálculo no dispare el commit.</summary>
    public void SetValueSilent(decimal value)
    {
        valueText = value.ToString("0.00", CultureInfo.CurrentCulture);
        if (!SuspendPush)
        {
            OnPropertyChanged(nameof(ValueText));
        }
    }

    public void NudgeValue(int direction)
    {
        // An unparseable current text restarts the nudge from 1.00.
        if (!TryParseDecimal(valueText, out var number))
        {
            number = 1.00m;
        }

        number = Math.Clamp(decimal.Round(number + (direction * 0.01m), 2, MidpointRounding.AwayFromZero), 1.00m, 5.00m);
        // Routing through ValueText reuses its clamping and commit, so a nudge always commits
        // unless the formatted text fails to parse.
        ValueText = number.ToString("0.00", CultureInfo.CurrentCulture);
    }

    public void NudgeDiscount(int direction)
    {
        if (!TryParseDiscount(discountText, out var number))
        {
            number = 0m;
        }

        number = Math.Clamp(number + direction, 0m, 50m);
        // Routing through DiscountText commits the new value. At the 0 or 50 bounds, a nudge still
        // recommits the same clamped value.
        DiscountText = FormatDiscount(number);
    }

    private static string FormatDiscount(decimal pct)
        => decimal.Round(pct, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>El campo guarda números a secas; un "%" tecleado de más se tolera y se ignora.</summary>
    private static bool TryParseDiscount(string text, out decimal value)
    {
        value = 0m;
        var trimmed = (text ?? "").Trim().TrimEnd('%').Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        // Plain digits are parsed with NumberStyles.None, so a sign or separator cannot slip in on
        // this path.
        if (trimmed.All(char.IsDigit))
        {
            return decimal.TryParse(trimmed, System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        // Se acepta coma o punto como separador decimal: la coma se normaliza a punto.
        trimmed = trimmed.Replace(',', '.');
        return decimal.TryParse(
            trimmed,
            System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out value);
    }
}
