using CommunityToolkit.Mvvm.ComponentModel;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Base de todos los ViewModels de la aplicación: notificación de cambios
/// (<c>OnPropertyChanged</c>, <c>SetProperty</c>) sobre <see cref="ObservableObject"/>.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
