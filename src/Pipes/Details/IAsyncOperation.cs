/*
 * Handle to an operation that can be waited on, stopped, or observed through its Completed event.
 */
using System;

namespace Braritro.Shared.Pipes.Details;

public interface IAsyncOperation
{
  event EventHandler Completed;
  bool IsCompleted { get; }
  void Wait();
  void Stop();
}
