/*
 * Tree node that owns a Children collection and sets each child's ParentItem as children arrive or
 * leave. A property change on a node is re-raised on its parent, and from there on up the
 * ParentItem chain with the original sender kept. A change to Children is raised as a Children
 * property change and is also forwarded upward through the owning collection's
 * ChildCollectionChanged.
 */
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Braritro.Shared.Collections;
internal interface ITreeCollectionItemInternal<TItem> where TItem : class
{
  void SetOwningCollection(TreeCollection<TItem>? owning_collection);
}

public class TreeCollectionItem<TItem> : Bindable, ITreeCollectionItemInternal<TItem> where TItem : class
{
  [XmlIgnore] public TItem? ParentItem { get; private set; }
  [XmlIgnore] public TreeCollection<TItem>? OwningCollection { get; private set; }
  /// <summary>
  /// An item that leaves its collection also leaves its parent item.
  /// </summary>
  void ITreeCollectionItemInternal<TItem>.SetOwningCollection(TreeCollection<TItem>? owning_collection) { OwningCollection = owning_collection; if (owning_collection is null) { ParentItem = null; } }

  public TreeCollection<TItem> Children { get; set; } = new();

  public TreeCollectionItem()
  {
    Children.CollectionChanged += CollectionChanged;
    Children.ChildCollectionChanged += ChildCollectionChanged;

    PropertyChanged += TreeCollectionItem_PropertyChanged;
  }

  private void ChildCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
  {
    // A node with no owning collection, such as a root, drops the forwarded event.
    if (OwningCollection is ITreeCollection<TItem> toc)
    {
      toc.ChildCollectionChanged(sender!, e);
    }
  }

  private void TreeCollectionItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
  {
    // Because the parent re-raises through its own PropertyChanged, its handler forwards again, so
    // every ancestor sees the change.
    if (ParentItem is TreeCollectionItem<TItem> tci)
    {
      tci.OnPropertyChanged(sender, e);
    }
  }
  private void CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
  {
    SetParentValueTo(e.OldItems, null);
    // If the node's type is not a TItem, the cast gives null and the children get no parent.
    SetParentValueTo(e.NewItems, this as TItem);
    ChildCollectionChanged(sender, e);
    OnPropertyChanged(nameof(Children));
  }

  private static void SetParentValueTo(IList? collection, TItem? parent)
  {
    if (collection is not null)
    {
      foreach (var item in collection)
      {
        if (item is TreeCollectionItem<TItem> tci)
        {
          tci.ParentItem = parent;
        }
      }
    }
  }
}
