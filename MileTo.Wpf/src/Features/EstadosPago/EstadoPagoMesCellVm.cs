using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.EstadosPago;

/// <summary>Un mes de la fila anual de estados de pago.</summary>
public sealed class EstadoPagoMesCellVm : ViewModelBase
{
    private bool isSelected;
    /// <summary>
    /// Shown as the header tag until a total is set.
    /// </summary>
    private string montoLabel = "—";

    public EstadoPagoMesCellVm(int anio, int mes, string mesCorto, string mesNombre,
        string estado, string estadoLabel, bool isGenerated, bool isGenerable, int periodoIndex = 1)
    {
        Anio = anio;
        Mes = mes;
        PeriodoIndex = periodoIndex;
        MesCorto = mesCorto;
        MesNombre = mesNombre;
        Estado = estado;
        EstadoLabel = estadoLabel;
        IsGenerated = isGenerated;
        IsGenerable = isGenerable;
        montoLabel = "—";
    }

    /// <summary>Constructor de compatibilidad (año actual, periodo = mes).</summary>
    public EstadoPagoMesCellVm(int mes, string mesCorto, string mesNombre,
        string estado, string estadoLabel, bool isGenerated, bool isGenerable)
        : this(AppClock.Now.Year, mes, mesCorto, mesNombre, estado, estadoLabel,
            isGenerated, isGenerable, mes)
    {
    }

    /// <summary>Año del estado de pago (p. ej. 2025).</summary>
    public int Anio { get; }
    /// <summary>Número de mes 1..12.</summary>
    public int Mes { get; }
    /// <summary>Período en la grilla (1..12).</summary>
    public int PeriodoIndex { get; }
    public string MesCorto { get; }
    public string MesNombre { get; }
    public string Estado { get; }
    public string EstadoLabel { get; }
    public bool IsGenerated { get; }
    public bool IsGenerable { get; }

    /// <summary>Encabezado de la columna — ej. &ldquo;Oct '25&rdquo;.</summary>
    public string HeaderLabel => $"{MesCorto} '{Anio % 100:00}";

    /// <summary>Monto total del Estado del Mes — el &ldquo;tag&rdquo; del header (UF o CLP).</summary>
    public string MontoLabel
    {
        get => montoLabel;
        set => SetProperty(ref montoLabel, value);
    }

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
}
