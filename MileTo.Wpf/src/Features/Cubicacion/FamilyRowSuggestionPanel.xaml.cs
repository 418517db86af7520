
namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>A single suggestion candidate.</summary>
public sealed record FamilyRowSuggestionItem(
    string Codigo,
    string Descripcion,
    string PrecioDisplay,
    PriceBankEntry Entry);
