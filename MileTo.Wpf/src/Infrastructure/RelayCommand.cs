using System.Windows.Input;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Thin adapter over CommunityToolkit.Mvvm.Input.RelayCommand/RelayCommand&lt;T&gt;
/// that keeps the existing CanExecuteChanged + RaiseCanExecuteChanged() API used
/// by the shell ViewModels. These are reusable command wrappers, so they are
/// deliberately kept as RelayCommand classes (the [RelayCommand] method
/// generator only fits single-method ViewModel commands).
/// Also subscribes to CommandManager.RequerySuggested for legacy callers.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly CommunityToolkit.Mvvm.Input.RelayCommand inner;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        inner = canExecute != null
            ? new CommunityToolkit.Mvvm.Input.RelayCommand(execute, canExecute)
            : new CommunityToolkit.Mvvm.Input.RelayCommand(execute);
    }

    public event EventHandler? CanExecuteChanged
    {
        add
        {
            inner.CanExecuteChanged += value;
            // Each handler is added to both sources, so a subscriber can be called twice for one
            // change.
            CommandManager.RequerySuggested += value;
        }
        remove
        {
            // Removal must mirror add on both sources, otherwise RequerySuggested keeps the
            // handler referenced.
            inner.CanExecuteChanged -= value;
            CommandManager.RequerySuggested -= value;
        }
    }

    public bool CanExecute(object? parameter) => inner.CanExecute(parameter);
    public void Execute(object? parameter) => inner.Execute(parameter);
    public void RaiseCanExecuteChanged() => inner.NotifyCanExecuteChanged();
}

/// <summary>
/// Generic variant with the same dual subscription. An argument that isn't a T is handled by the
/// toolkit's RelayCommand&lt;T&gt;.
/// </summary>
public sealed class RelayCommand<T> : ICommand
{
    private readonly CommunityToolkit.Mvvm.Input.RelayCommand<T> inner;

    public RelayCommand(Action<T> execute, Predicate<T>? canExecute = null)
    {
        inner = canExecute != null
            ? new CommunityToolkit.Mvvm.Input.RelayCommand<T>(execute, canExecute)
            : new CommunityToolkit.Mvvm.Input.RelayCommand<T>(execute);
    }

    public event EventHandler? CanExecuteChanged
    {
        add
        {
            inner.CanExecuteChanged += value;
            CommandManager.RequerySuggested += value;
        }
        remove
        {
            inner.CanExecuteChanged -= value;
            CommandManager.RequerySuggested -= value;
        }
    }

    public bool CanExecute(object? parameter) => inner.CanExecute(parameter);
    public void Execute(object? parameter) => inner.Execute(parameter);
    public void RaiseCanExecuteChanged() => inner.NotifyCanExecuteChanged();
}
