using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Recorrido hacia arriba del árbol que no falla con elementos de contenido (Run, Hyperlink…):
/// <see cref="VisualTreeHelper.GetParent"/> solo acepta Visual/Visual3D, así que para el resto se
/// sigue el árbol lógico.
/// </summary>
public static class VisualTreeHelperSafe
{
    public static DependencyObject? GetParentSafe(DependencyObject? element)
    {
        return element switch
        {
            null => null,
            Visual or Visual3D => VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element),
            FrameworkContentElement content => content.Parent,
            _ => LogicalTreeHelper.GetParent(element)
        };
    }

    /// <summary>El propio elemento o su ancestro más cercano de tipo <typeparamref name="T"/>.</summary>
    public static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        for (var current = element; current is not null; current = GetParentSafe(current))
        {
            if (current is T match)
                return match;
        }

        return null;
    }
}
