namespace MileTo.Wpf.Features.CommandPalette;

/// <summary>
/// Filtro de categoria de la paleta. Por defecto la paleta muestra todo; el
/// usuario puede acotar el set sugerido a una sola categoria.
/// </summary>
public enum CommandPaletteCategory
{
    /// <summary>
    /// All is zero, so a default-initialised filter shows every category.
    /// </summary>
    All = 0,
    Actions = 1,
    Navigation = 2,
    Partidas = 3,
    Cubicacion = 4,
    Apu = 5,
    TablerosSc = 6,
    Materiales = 7,
}
