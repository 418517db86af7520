/*
 * Three row view models hold editable text for plans, brands and commercial conditions. The
 * toolkit's source generator turns each private field into a public property that raises change
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MileTo.Wpf.Features.Delivery;

public sealed partial class OfferPlanRowVm : ObservableObject
{
    [ObservableProperty] private string codigo = "";
    [ObservableProperty] private string revision = "";
    [ObservableProperty] private string descripcion = "";
    /// <summary>
    /// New plan rows start with Electricidad as their discipline, while every other field starts
    /// empty.
    /// </summary>
    [ObservableProperty] private string disciplina = "Electricidad";
}

public sealed partial class OfferBrandRowVm : ObservableObject
{
    [ObservableProperty] private string categoria = "";
    [ObservableProperty] private string marca = "";
    [ObservableProperty] private string especificacion = "";
}

public sealed partial class OfferCommercialConditionRowVm : ObservableObject
{
    [ObservableProperty] private string concepto = "";
    [ObservableProperty] private string detalle = "";
}
