/*
 * Holds the display state for catalog drawer entries and for the category filter chips above them.
 * CatalogoDrawerItem stores raw fields plus derived display properties: the display name and
 * subtitle fall back to Code and Detail when empty, and tag badge text and visibility are computed
 * from Tag and Category. Setters of source fields raise notifications for the derived properties
 * that read them. CategoriaChipVm exposes a colored dot brush built from a hex string and shared
 * through a static cache.
 */
using System.Collections.Concurrent;
using System.Windows.Media;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

/// <summary>Elemento navegable de la estructura (categoría, sistema o grupo artefacto) para el drawer de catálogo.</summary>
public sealed class CatalogoDrawerItem : ViewModelBase
{
    private string code = "";
    private string name = "";
    private string detail = "";
    private string tag = "";
    private string badgeColor = "";
    private decimal numberValue;
    private int usedCount;
    private bool isSelected;
    private bool isEditingTag;
    private string editTagText = "";
    private decimal alturaBajada;
    private string displayName = "";
    private string subtitle = "";
    private string mermaText = "";

    public string Category { get; set; } = "";

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }

    public bool IsEditingTag
    {
        get => isEditingTag;
        set => SetProperty(ref isEditingTag, value);
    }

    public string EditTagText
    {
        get => editTagText;
        set => SetProperty(ref editTagText, value);
    }

    /// <summary>
    /// Only these three exact, case-sensitive category strings allow tag editing.
    /// </summary>
    public bool CanEditTag => Category is "Artefactos" or "Alim" or "Sistemas";

    public bool HasTag => !string.IsNullOrWhiteSpace(Tag);
    public bool ShowTagBadge => HasTag || CanEditTag;
    /// <summary>
    /// An empty or whitespace tag shows the "+ Tag" prompt rather than a blank badge.
    /// </summary>
    public string DisplayTag => string.IsNullOrWhiteSpace(Tag) ? "+ Tag" : Tag;

    // Vista de producto: nombre comercial + modelo técnico disociados para todas las categorías.
    public string DisplayName
    {
        // A whitespace-only displayName counts as unset, so setting "  " still shows Code.
        get => string.IsNullOrWhiteSpace(displayName) ? Code : displayName;
        set => SetProperty(ref displayName, value);
    }

    public string Subtitle
    {
        get => string.IsNullOrWhiteSpace(subtitle) ? Detail : subtitle;
        set => SetProperty(ref subtitle, value);
    }

    // Badge secundario (mermas) para materiales.
    public string MermaText
    {
        get => mermaText;
        // HasMerma is derived, so it is re-notified only when the stored text actually changes.
        set { if (SetProperty(ref mermaText, value)) OnPropertyChanged(nameof(HasMerma)); }
    }

    public bool HasMerma => !string.IsNullOrWhiteSpace(MermaText);

    public string Code { get => code; set => SetProperty(ref code, value); }
    public string Name { get => name; set => SetProperty(ref name, value); }
    public string Detail { get => detail; set => SetProperty(ref detail, value); }
    public string Tag
    {
        get => tag;
        set
        {
            // HasTag, ShowTagBadge and DisplayTag all read Tag, so each is re-notified after a
            // real change.
            if (SetProperty(ref tag, value))
            {
                OnPropertyChanged(nameof(HasTag));
                OnPropertyChanged(nameof(ShowTagBadge));
                OnPropertyChanged(nameof(DisplayTag));
            }
        }
    }
    public string BadgeColor { get => badgeColor; set => SetProperty(ref badgeColor, value); }
    public decimal NumberValue { get => numberValue; set => SetProperty(ref numberValue, value); }
    public int UsedCount { get => usedCount; set => SetProperty(ref usedCount, value); }
    public decimal AlturaBajada
    {
        get => alturaBajada;
        set
        {
            if (SetProperty(ref alturaBajada, value))
            {
                OnPropertyChanged(nameof(AlturaBajadaText));
                OnPropertyChanged(nameof(HasAlturaBajada));
            }
        }
    }
    /// <summary>
    /// The "0.##" format drops trailing zeros and keeps at most two decimals, using the current
    /// culture's separator: 2.50 gives "2.5 m", 3 gives "3 m", 1.234 gives "1.23 m".
    /// </summary>
    public string AlturaBajadaText => $"{AlturaBajada:0.##} m";
    /// <summary>
    /// Visibility depends only on Category, not on the height value, so a zero height still shows
    /// "0 m".
    /// </summary>
    public bool HasAlturaBajada => Category == "Artefactos";

    public object? RawItem { get; set; }
}

/// <summary>Chip de filtro por categoría en el drawer (con conteo y color).</summary>
public sealed class CategoriaChipVm : ViewModelBase
{
    private bool isActive;

    public string Nombre { get; init; } = "";
    public int Count { get; init; }
    /// <summary>
    /// Used as the dot color when no color is supplied.
    /// </summary>
    public string ColorHex { get; init; } = "#64748b";

    // Cache de brushes por color (para no recrear un SolidColorBrush por fila en cada render).
    private static readonly ConcurrentDictionary<string, SolidColorBrush> BrushCache = new();
    /// <summary>
    /// Keyed by the hex string, so every chip with the same color shares one brush; an invalid
    /// color string makes ColorConverter throw here when the brush is first requested.
    /// </summary>
    public SolidColorBrush DotBrush => BrushCache.GetOrAdd(
        ColorHex,
        static hex => new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(hex)!));

    public bool IsActive
    {
        get => isActive;
        set => SetProperty(ref isActive, value);
    }
}
