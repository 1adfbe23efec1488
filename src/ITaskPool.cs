/*
 * Gives code a cancellation token, cancellation and activity flags, and an asynchronous delay.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Braritro.Shared;

public interface ITaskPool
{
  CancellationToken CancellationToken { get; }
  bool IsCancellationRequested { get; }
  bool Active { get; }

  Task DelayAsync(int ms);
}
