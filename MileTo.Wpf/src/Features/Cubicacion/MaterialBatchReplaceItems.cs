namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>A material used in the project, as listed in the source combo of the batch replace dialog.</summary>
public sealed record MaterialComboItem(MaterialRow Material, string Display);

/// <summary>A replacement candidate from the takeoff or the price bank, with its price text.</summary>
public sealed record TargetSuggestionItem(
    string Codigo,
    string Descripcion,
    string PrecioDisplay,
    MaterialRow Material);
