using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace MileTo.Wpf.Features.Costo;

/// <summary>Fila de la tabla de costo (valor, programación, nota, modo simplificado sin columna moneda).</summary>
public sealed class CostoRowVm
{
    public string Concepto { get; init; } = "";

    public decimal ValorUf { get; init; }

    /// <summary>Valor en CLP/USD/EUR según la fila: programación en CLP, cargas/países en su moneda original, etc.</summary>
    public decimal ValorMoneda { get; init; }

    /// <summary>
    /// Three decimals here against two in UfFigura; both use the current culture, so 1234.5 shows
    /// as "1,234.500 UF" in en-US.
    /// </summary>
    public string ValorUfLabel => $"{ValorUf:N3} UF";

    /// <summary>Solo número (sin "UF") para columnas y celdas con etiqueta aparte.</summary>
    public string UfFigura => $"{ValorUf:N2}";

    /// <summary>Slot único de notación: totales/subtotales usan "UF" (principal) + cifra nativa solo en grand;
    /// filas o etapas sin CLP directo (cierre + sin sub-familias) muestran "UF"; el resto muestra CLP/USD/EUR.</summary>
    public string CurrencyFigure { get; init; } = "";

    /// <summary>Cuando es <c>false</c>, el slot de notación se oculta (las sub-familias asumen UF). False en modo simplificado.</summary>
    public bool ShowCurrencyColumn { get; init; } = true;

    public string ValorMonedaLabel { get; init; } = "";

    /// <summary>Etiqueta corta de participación dentro del informe PDF ("p. 4–5" ó "visual"); vacío cuando no aplica.</summary>
    public string ParticipacionLabel { get; init; } = "";

    /// <summary>True si la etiqueta visible coincide con la clave de inclusión del informe (p.ej. "Tablero Eléctrico").</summary>
    public bool IsEnInforme { get; init; } = true;

    /// <summary>Texto humano de origen (documento + página/hoja) para la columna "Origen".</summary>
    public string OrigenTexto { get; init; } = "";

    /// <summary>Sección de la fila: "cierre" para el bloque de cierre; cualquier otro valor cuenta como costo directo.</summary>
    public string Seccion { get; init; } = "directo";
    /// <summary>
    /// Only the exact, case-sensitive "cierre" counts as closing. Empty or misspelled sections
    /// count as direct, and EsDirecto is always the negation.
    /// </summary>
    public bool EsCierre => Seccion == "cierre";
    public bool EsDirecto => Seccion != "cierre";

    /// <summary>Fracción 0–1 del costo directo que representa la fila (algebraica).</summary>
    public double Share { get; init; }

    /// <summary>Fila es reconciliación completa o resumen (layout + acento tipográfico).</summary>
    public bool IsEmphasis => Kind is "total" or "subtotal" or "grand";

    /// <summary>Total grande azul.</summary>
    public bool IsGrand => Kind == "grand";

    /// <summary>Encabezado de grupo (Tableros, Consumibles, Programación, …).</summary>
    public bool IsSection => Kind == "section";

    /// <summary>Glosa atenuada cuando el monto es 0 UF.</summary>
    public bool IsQuiet => Kind == "regular" && ValorUf == 0m;

    /// <summary>
    /// IsQuiet applies only to "regular"; zero-valued totals and sections are never dimmed. Unknown
    /// kinds get no emphasis, grand or section styling.
    /// </summary>
    public string Kind { get; init; } = "regular";

    /// <summary>True si el motivo del registro aporta un origen inspeccionable en la UI.</summary>
    public bool TieneOrigen { get; init; }

    public string Explicacion { get; init; } = "";
}

public sealed class CostoGrupoVm : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public string Titulo { get; init; } = "";

    public string ClpLabel { get; init; } = "";

    public string UfLabel { get; init; } = "";

    /// <summary>Glosa ejecutiva del componente o la aclaración del cierre.</summary>
    public string Explicacion { get; init; } = "";

    private bool isExpanded;

    public bool IsExpanded
    {
        get => isExpanded;
        set
        {
            // SetProperty returns false when the value is unchanged, so Chevron is only
            // re-notified on a real toggle.
            if (SetProperty(ref isExpanded, value))
                OnPropertyChanged(nameof(Chevron));
        }
    }

    public string Chevron => IsExpanded ? "▾" : "▸";

    public System.Collections.ObjectModel.ObservableCollection<CostoRowVm> Lineas { get; } = [];
}

public partial class CostoSubFamiliasSection : UserControl
{
    public CostoSubFamiliasSection() => InitializeComponent();
}

/// <summary>
/// Resuelve un pincel congelado desde los recursos de la aplicación,
/// con un gris de reserva y opacidad opcional.
/// </summary>
public static class CostoUiBrushes
{
    public static Brush Parse(string resourceKey, double opacity = 1d)
    {
        // Without a running Application, or when the key resolves to a non-solid brush, the grey
        // fallback is used.
        var brush = System.Windows.Application.Current?.TryFindResource(resourceKey) as SolidColorBrush;
        Color color = brush?.Color ?? (Color)ColorConverter.ConvertFromString("#94A3B8");
        // Any opacity below 1 replaces the alpha outright, including the alpha of the resource
        // colour; values of 1 or more keep that alpha. The cast truncates, so 0.5 gives 127 rather
        // than 128, and negative values clamp to 0.
        if (opacity < 1d) color.A = (byte)Math.Clamp((int)(opacity * 255), 0, 255);
        var b = new SolidColorBrush(color);
        // Freezing makes the brush immutable and usable from any thread. Color is a struct, so the
        // resource brush itself is never altered.
        b.Freeze();
        return b;
    }
}
