using System;
using System.Windows.Input;

namespace Braritro.Shared;

/// <summary>
/// Command for a view to bind: runs the action on Execute; CanExecute answers the given flag.
/// </summary>
public class Command : ICommand
{
  private readonly Action execute;
  private readonly bool canExecute;

  public Command(Action execute, bool canExecute)
  {
    this.execute = execute;
    this.canExecute = canExecute;
  }

  public event EventHandler? CanExecuteChanged { add { } remove { } }

  public bool CanExecute(object? parameter) => canExecute;

  public void Execute(object? parameter) => execute();
}
