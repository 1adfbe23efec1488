/*
 * ObservableCollection that subscribes to PropertyChanged on each item implementing
 * INotifyPropertyChanged as it arrives and unsubscribes as it leaves. Item notifications are
 * re-raised as ItemPropertyChanged, with the item as sender, so listeners watch one event instead
 * of every item.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Braritro.Shared.Collections;
public interface IWhollyObservableCollection
{
  event PropertyChangedEventHandler ItemPropertyChanged;
}

public class WhollyObservableCollection<TItem> : ObservableCollection<TItem>, IWhollyObservableCollection where TItem : class
{
  public WhollyObservableCollection()
  {
    // Subscribing to its own event makes every add, remove and replace adjust the item
    // subscriptions.
    CollectionChanged += CollectionChangedHandler;
  }

  public event PropertyChangedEventHandler? ItemPropertyChanged;

  private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
  {
    ItemPropertyChanged?.Invoke(sender, e);
  }

  private void CollectionChangedHandler(object? sender, NotifyCollectionChangedEventArgs e)
  {
    // Unsubscribes removed items so they stop raising events here; Reset supplies no OldItems, so
    // ClearItems unsubscribes cleared items itself.
    RemoveItemPropertyChangedHandler(e.OldItems);
    AddItemPropertyChangedHandler(e.NewItems);
  }

  protected override void ClearItems()
  {
    // This must run before base.ClearItems, because afterwards the items are no longer reachable.
    RemoveItemPropertyChangedHandler(this);
    base.ClearItems();
  }

  private void CollectionItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
  {
    OnItemPropertyChanged(sender, e);
  }

  private void AddItemPropertyChangedHandler(IList? collection)
  {
    if (collection is not null)
    {
      foreach (var e in collection)
      {
        if (e is INotifyPropertyChanged item)
        {
          // An instance added twice is subscribed twice, so one change raises ItemPropertyChanged
          // twice. Removing one copy drops one subscription.
          item.PropertyChanged += CollectionItemPropertyChanged;
        }
      }
    }
  }

  private void RemoveItemPropertyChangedHandler(IList? collection)
  {
    if (collection is not null)
    {
      foreach (var e in collection)
      {
        if (e is INotifyPropertyChanged item)
        {
          item.PropertyChanged -= CollectionItemPropertyChanged;
        }
      }
    }
  }
}
