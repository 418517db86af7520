/*
 * Labels a zone in an appliance list by appending its count when positive, and re-announces
 * Etiqueta whenever Conteo is set.
 */
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

public sealed class ZonaArtefactoUi : ViewModelBase
{
    public string Id { get; init; } = "";
    public string Nombre { get; init; } = "";

    private int conteo;
    public int Conteo
    {
        get => conteo;
        set
        {
            conteo = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Etiqueta));
        }
    }

    /// <summary>
    /// Zero or negative counts show the name alone; "Zona A" with 3 gives "Zona A  3", with two
    /// spaces.
    /// </summary>
    public string Etiqueta => Conteo > 0 ? $"{Nombre}  {Conteo}" : Nombre;
}
