/*
 * Holds a tree of items, where each TreeCollectionItem has its own Children collection. The
 * collection keeps each item's OwningCollection in step as items are added, removed or cleared. It
 * relays change events from nested collections upward through ITreeCollection. It also addresses
 * items by dotted index paths such as "1.0.2". TreeIndexOf builds such a path with a depth-first
 * search, and TreeItemFrom walks a path back to the item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Xml.Serialization;

namespace Braritro.Shared.Collections;
internal interface ITreeCollection<TItem> where TItem : class
{
  void ChildCollectionChanged(object sender, NotifyCollectionChangedEventArgs e);
}

public class TreeCollection<TItem> : WhollyObservableCollection<TItem>, ITreeCollection<TItem> where TItem : class
{
  /// <summary>
  /// Separates the per-level indexes in a tree path.
  /// </summary>
  private static readonly char[] tree_item_separator = new char[] { '.' };

  public TreeCollection()
  {
    CollectionChanged += TreeCollection_CollectionChanged;
  }

  #region TreeCollectionItem: Set the item's owning collection

  private void TreeCollection_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
  {
    // Old items are released before new ones are assigned, so an instance that is both removed and
    // re-added, as in a Replace with itself, ends up owned.
    SetOwningCollection(e.OldItems, null);
    SetOwningCollection(e.NewItems, this);
  }

  /// <summary>
  /// Reset supplies no OldItems, so cleared items lose their owning collection here.
  /// </summary>
  protected override void ClearItems()
  {
    SetOwningCollection(this, null);
    base.ClearItems();
  }

  private static void SetOwningCollection(IList? collection, TreeCollection<TItem>? owning_collection)
  {
    if (collection is not null)
    {
      foreach (var item in collection)
      {
        if (item is ITreeCollectionItemInternal<TItem> tci)
        {
          tci.SetOwningCollection(owning_collection);
        }
      }
    }
  }
  #endregion

  public event NotifyCollectionChangedEventHandler? ChildCollectionChanged;

  private void OnChildCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
  {
    ChildCollectionChanged?.Invoke(sender, e);
  }

  /// <summary>
  /// Child items call this explicitly to bubble changes from deeper collections, which then surface
  /// through the public ChildCollectionChanged event.
  /// </summary>
  void ITreeCollection<TItem>.ChildCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
  {
    OnChildCollectionChanged(sender, e);
  }

  public string? TreeIndexOf(TItem item)
  {
    // A direct member returns only its own position, for example "2".
    if (Contains(item)) { return IndexOf(item).ToString(CultureInfo.InvariantCulture); }

    for (int i = 0; i < Count; i++)
    {
      if (Items[i] is TreeCollectionItem<TItem> tci)
      {
        var result = tci.Children.TreeIndexOf(item);
        // An item at index 1 inside the child of the item at index 3 yields "3.1". The first match
        // in index order wins.
        if (!string.IsNullOrEmpty(result)) { return $"{i.ToString(CultureInfo.InvariantCulture)}.{result}"; }
      }
    }

    return null;
  }

  public bool TreeContains(TItem item) { return !string.IsNullOrEmpty(TreeIndexOf(item)); }

  /// <summary>
  /// Returns null for a non-numeric segment, because the parse exception is caught. It also returns
  /// null for an out-of-range index, or when a path continues through an item that has no Children.
  /// </summary>
  public TItem? TreeItemFrom(string index)
  {
    try
    {
      var sp = index.Split(tree_item_separator);
      if (sp is not null)
      {
        var tc = this;
        for (int i = 0; i < sp.Length; i++)
        {
          int value = int.Parse(sp[i], CultureInfo.InvariantCulture);
          if (value >= 0 && value < tc.Count)
          {
            // For "0.2" the loop descends into this[0].Children and returns its element at index
            // 2.
            if (i == sp.Length - 1) { return tc[value]; }
            else if (tc[value] is TreeCollectionItem<TItem> tci) { tc = tci.Children; }
            else { break; }
          }
          else { break; }
        }
      }
    }
    catch { }
    return null;
  }
}
