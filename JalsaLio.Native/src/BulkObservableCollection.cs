/*
 * An ObservableCollection that can swap its whole contents at once. ReplaceAll refills the list
 * without the per-item notifications Clear and Add would raise, then tells bound lists once, with a
 * single Reset, so a list of hundreds of captures is redrawn once rather than once per row.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace JalsaLio.Native;

internal sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// Replaces every item with the given ones, in their order, and raises Count, the indexer and
    /// one Reset. Like the base collection's own changes, it throws while a CollectionChanged
    /// handler is changing the collection.
    /// </summary>
    public void ReplaceAll(IEnumerable<T> items)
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
