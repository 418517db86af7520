/*
 * Holds one family row for a family management list. The constructor fixes its type flags,
 * material count, suggested prefix and markup label. Nombre, ClaveCanonica, EnEdicion and
 * NombreEditado can still change afterwards. NombreEditado starts equal to the name and is a
 * separate rename buffer, so editing it leaves Nombre unchanged.
 */
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Costo;

public sealed class GestionFamiliaItemVm : ViewModelBase
{
    private string nombre;
    private bool enEdicion;
    private string nombreEditado;

    public GestionFamiliaItemVm(
        string nombre,
        string claveCanonica,
        bool esEstandar,
        bool esPersonalizada,
        bool vieneDeListaPrecios,
        int materialesCount,
        string prefijoSugerido,
        string factorMarkupEfectivoLabel)
    {
        this.nombre = nombre;
        nombreEditado = nombre;
        ClaveCanonica = claveCanonica;
        EsEstandar = esEstandar;
        EsPersonalizada = esPersonalizada;
        VieneDeListaPrecios = vieneDeListaPrecios;
        MaterialesCount = materialesCount;
        PrefijoSugerido = prefijoSugerido;
        FactorMarkupEfectivoLabel = factorMarkupEfectivoLabel;
    }

    public string Nombre
    {
        get => nombre;
        set => SetProperty(ref nombre, value);
    }

    public string ClaveCanonica { get; set; }

    public bool EsEstandar { get; }

    public bool EsPersonalizada { get; }

    public bool VieneDeListaPrecios { get; }

    /// <summary>
    /// The flags are checked in a fixed order, so a family that is both created and from the price
    /// list shows "Creada", and one with no flag set shows "Proyecto". Its inputs are get-only, so
    /// it never needs a change notice.
    /// </summary>
    public string TipoLabel
    {
        get
        {
            if (EsPersonalizada)
            {
                return "Creada";
            }

            if (VieneDeListaPrecios)
            {
                return "Lista de precios";
            }

            if (EsEstandar)
            {
                return "Estándar";
            }

            return "Proyecto";
        }
    }

    public int MaterialesCount { get; }

    public bool EnUso => MaterialesCount > 0;

    /// <summary>
    /// A count of zero reads as unused, which matches EnUso being false.
    /// </summary>
    public string MaterialesCountLabel => MaterialesCount switch
    {
        0 => "Sin uso",
        1 => "1 material",
        _ => $"{MaterialesCount} materiales"
    };

    public string PrefijoSugerido { get; }

    public string FactorMarkupEfectivoLabel { get; }

    public bool EnEdicion
    {
        get => enEdicion;
        set => SetProperty(ref enEdicion, value);
    }

    public string NombreEditado
    {
        get => nombreEditado;
        set => SetProperty(ref nombreEditado, value);
    }
}
