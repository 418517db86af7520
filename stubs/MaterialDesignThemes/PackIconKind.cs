// Stand-in for MaterialDesignThemes' PackIcon (not served), drawing from Material.Icons' geometry:
// the icon kinds the project's XAML uses.
namespace MaterialDesignThemes.Wpf;

/// <summary>Icon kinds that <see cref="PackIcon"/> can draw.</summary>
public enum PackIconKind
{
    ArrowExpandHorizontal,
    ChevronDown,
    ChevronUp,
    Close,
    FitToPage,
    Magnify,
    RotateLeft,
    RotateRight,
}
