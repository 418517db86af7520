using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Preferences;

/// <summary>
/// Item de la lista de categorías de atajos. Extiende <c>ViewModelBase</c>
/// porque <c>IsSelected</c> es two-way bound y porque <c>Count</c> puede
/// alimentarse de PropertyChanged cuando se agregan/quitan atajos.
/// </summary>
public sealed class ShortcutCategoryItemVm : ViewModelBase
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Icon { get; init; }

    private int count;
    public int Count
    {
        get => count;
        // DisplayText is built from Count, so it has to be re-raised whenever Count actually
        // changes. Icon and Title are init-only and never change after creation, so they need no
        // notification.
        set { if (SetProperty(ref count, value)) OnPropertyChanged(nameof(DisplayText)); }
    }

    private bool isSelected;
    /// <summary>
    /// Two-way bound, so SetProperty's equality check keeps a write back from the UI from raising
    /// PropertyChanged again.
    /// </summary>
    public bool IsSelected { get => isSelected; set => SetProperty(ref isSelected, value); }

    public string DisplayText => $"{Icon} {Title} ({Count})";
}
