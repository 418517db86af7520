using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

/// <summary>
/// Wrapper observable para la cantidad de un material en una zona específica.
/// Permite editar valores vía TextBox dentro de la card colapsable (estilo Materials tab).
/// </summary>
public sealed class ZonaQtyWrapper : ViewModelBase
{
    public string ZonaId { get; init; } = "";
    public string ZonaNombre { get; init; } = "";

    /// <summary>
    /// Starts at "0", so a wrapper that is never set reports 0.
    /// </summary>
    private string text = "0";
    public string Text
    {
        get => text;
        set
        {
            if (SetProperty(ref text, value))
                OnPropertyChanged(nameof(Value));
        }
    }

    /// <summary>Valor numérico actual (parseado desde Text).</summary>
    public decimal Value => decimal.TryParse(Text, out var v) ? v : 0m;

    /// <summary>
    /// Raises both notifications without changing the field, for callers that change what Text
    /// shows in some other way.
    /// </summary>
    internal void NotifyValueChanged()
    {
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(Value));
    }
}
