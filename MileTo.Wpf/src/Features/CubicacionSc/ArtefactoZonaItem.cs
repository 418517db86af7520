/*
 * Represents an appliance placed in a zone for display. Name, category, detail and ZonaId are
 * plain settable values. Tag, Cantidad and AlturaBajada raise notifications for themselves and for
 * their derived display strings. Unlike the suggestion model, these setters assign and notify even
 * when the new value equals the old one.
 */
using System.Globalization;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

public sealed class ArtefactoZonaItem : ViewModelBase
{
    public string Nombre { get; set; } = "";
    public string Categoria { get; set; } = "Otro";
    public string Detalle { get; set; } = "";

    private string tag = "";
    public string Tag
    {
        get => tag;
        set
        {
            tag = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasTag));
        }
    }

    public bool HasTag => !string.IsNullOrWhiteSpace(tag);
    public string ZonaId { get; set; } = "";

    private decimal cantidad = 1m;
    public decimal Cantidad
    {
        get => cantidad;
        set
        {
            cantidad = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CantidadDisplay));
        }
    }

    /// <summary>
    /// Whole quantities print without decimals and others with at most two, both in invariant
    /// culture: 3.00 gives "3", and 2.347 gives "2.35".
    /// </summary>
    public string CantidadDisplay => Cantidad == decimal.Truncate(Cantidad)
        ? decimal.Truncate(Cantidad).ToString(CultureInfo.InvariantCulture)
        : Cantidad.ToString("0.##", CultureInfo.InvariantCulture);

    private decimal alturaBajada;
    public decimal AlturaBajada
    {
        get => alturaBajada;
        set
        {
            alturaBajada = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(AlturaBajadaDisplay));
        }
    }

    /// <summary>
    /// Formats with the current culture, unlike CantidadDisplay. Zero and negative heights both
    /// show "0m", and 2.75 shows "2.75m" where the culture uses a period.
    /// </summary>
    public string AlturaBajadaDisplay => AlturaBajada > 0 ? $"{AlturaBajada:0.##}m" : "0m";
}
