using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace MileTo.Wpf.Features.CubicacionSc;

/// <summary>
/// ObservableCollection that swaps its whole content with a single Reset notification, so a
/// grid bound to a long filtered list refreshes once instead of once per row.
/// </summary>
public sealed class FastObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// Replaces every item with <paramref name="items"/> and raises one Reset change.
    /// </summary>
    public void ReplaceRange(IEnumerable<T> items)
    {
        CheckReentrancy();
        Items.Clear();
        foreach (var item in items)
        {
            Items.Add(item);
        }

        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
