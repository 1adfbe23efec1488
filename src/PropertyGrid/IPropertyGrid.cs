/*
 * Contracts for a property grid that registers change-notifying objects and can be forced
 * disabled, and for converting names.
 */
using System;
using System.ComponentModel;

namespace Braritro.Shared.PropertyGrid;
public interface IPropertyGrid
{
  public bool ForceDisabled { get; }

  public void AddInteractivityHandler(INotifyPropertyChanged npc);
}

public interface IPropertyGridLocalizationHelper
{
  public string Convert(string name);
}
