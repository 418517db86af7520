/*
 * Holds the tray and PVC meters for one floor zone as text; the numeric properties parse that
 * text, and setting a number formats it back. Every text set raises notifications for the text,
 * the matching number and EsActiva, then calls OnChanged so the owner can recompute its totals.
 */
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

/// <summary>
/// Item de zona piso en Quick Input — PVC + Bandeja independientes por zona.
/// </summary>
public sealed class ZonaPisoQuickItem : ViewModelBase
{
    public string ZonaId { get; init; } = "";
    public string Nombre { get; init; } = "";

    private string bandText = "";
    public string BandText
    {
        get => bandText;
        set
        {
            // The assignment and notifications happen even when the value is unchanged, so
            // OnChanged fires on every set.
            bandText = value;
            OnPropertyChanged(nameof(BandText));
            OnPropertyChanged(nameof(MetrosBandeja));
            OnPropertyChanged(nameof(EsActiva));
            OnChanged?.Invoke();
        }
    }

    private string pvcText = "";
    public string PvcText
    {
        get => pvcText;
        set
        {
            pvcText = value;
            OnPropertyChanged(nameof(PvcText));
            OnPropertyChanged(nameof(MetrosTuberia));
            OnPropertyChanged(nameof(EsActiva));
            OnChanged?.Invoke();
        }
    }

    public decimal MetrosBandeja
    {
        // Empty or unparsable text counts as 0, and parsing uses the current culture.
        get => decimal.TryParse(bandText, out var r) ? r : 0m;
        // Setting 0 clears the box, and 2.5 becomes "2.5".
        set => BandText = value == 0m ? "" : value.ToString("0.##");
    }

    public decimal MetrosTuberia
    {
        get => decimal.TryParse(pvcText, out var r) ? r : 0m;
        set => PvcText = value == 0m ? "" : value.ToString("0.##");
    }

    public bool EsActiva => MetrosBandeja > 0 || MetrosTuberia > 0;

    /// <summary>Callback para recomputar suma global del tab.</summary>
    public Action? OnChanged { get; set; }
}
