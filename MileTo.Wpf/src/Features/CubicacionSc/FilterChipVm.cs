/*
 * View model for a filter chip whose label combines its name and a count; changing the count also
 * raises change notification for that label.
 */
using System.Runtime.CompilerServices;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

public sealed class FilterChipVm : ViewModelBase
{
    private bool isActive;
    private int count;

    public string Nombre { get; init; } = "";
    public int Count
    {
        get => count;
        set { if (SetProperty(ref count, value)) OnPropertyChanged(nameof(Display)); }
    }
    public bool IsActive
    {
        get => isActive;
        set => SetProperty(ref isActive, value);
    }
    public string Display => $"{Nombre} ({Count})";
}
