/*
 * Base class that raises PropertyChanged. One overload re-raises another object's notification
 * with that object kept as sender, and the other takes the property name from the calling member.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace Braritro.Shared;
public abstract class Bindable : INotifyPropertyChanged
{
  [field: NonSerialized]
  public event PropertyChangedEventHandler? PropertyChanged;

  protected void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
  {
    PropertyChanged?.Invoke(sender, new(e.PropertyName));
  }

  protected void OnPropertyChanged([CallerMemberName] string? name = null)
  {
    PropertyChanged?.Invoke(this, new(name));
  }
}
