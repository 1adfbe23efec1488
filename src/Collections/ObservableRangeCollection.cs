/*
 * Adds many items at once and raises a single Reset notification instead of one event per item.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Braritro.Shared.Collections;
public class ObservableRangeCollection<T> : ObservableCollection<T>
{
  public void AddRange(ICollection<T> collection, int? limit)
  {
    // An empty collection changes nothing and raises no event.
    if (collection.Count > 0)
    {
      foreach (var item in collection)
      {
        Items.Add(item);
      }
      // With limit 3 and five items present after adding, the two oldest are removed from the
      // front. A null, zero or negative limit keeps every item.
      if (limit != null && limit > 0) { while (Items.Count > limit) { Items.RemoveAt(0); } }
      OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
  }
}
