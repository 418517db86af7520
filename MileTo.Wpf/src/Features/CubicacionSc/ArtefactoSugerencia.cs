/*
 * Holds one suggested appliance as a bindable view model. It has a name, a category that defaults
 * to "Otro", a detail, a tag, an EsNuevo flag and an AlturaBajada value, and each setter raises
 * change notifications through ViewModelBase.SetProperty.
 */
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

public sealed class ArtefactoSugerencia : ViewModelBase
{
    private string nombre = "";
    public string Nombre
    {
        get => nombre;
        set => SetProperty(ref nombre, value);
    }

    private string categoria = "Otro";
    public string Categoria
    {
        get => categoria;
        set => SetProperty(ref categoria, value);
    }

    private string detalle = "";
    public string Detalle
    {
        get => detalle;
        set => SetProperty(ref detalle, value);
    }

    private string tag = "";
    public string Tag
    {
        get => tag;
        set
        {
            // HasTag is derived from tag, so it is re-announced only when SetProperty reports that
            // Tag actually changed; a whitespace-only tag counts as no tag.
            if (SetProperty(ref tag, value))
                OnPropertyChanged(nameof(HasTag));
        }
    }

    public bool HasTag => !string.IsNullOrWhiteSpace(tag);

    private bool esNuevo;
    public bool EsNuevo
    {
        get => esNuevo;
        set => SetProperty(ref esNuevo, value);
    }

    private decimal alturaBajada;
    public decimal AlturaBajada
    {
        get => alturaBajada;
        set => SetProperty(ref alturaBajada, value);
    }
}
