/*
 * A plain code, description and unit triple returned by autocomplete searches.
 */
namespace MileTo.Wpf.Features.Solicitudes;

public sealed class AutocompleteItem
{
    public string Codigo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "";
}
