/*
 * Waits the given milliseconds unless the token is cancelled first. Every exception, including
 * cancellation, is swallowed, so callers always return normally.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Braritro.Shared.Extensions
{
    public static class TaskExtensions
    {
        public static async Task DelayAsync(this CancellationToken cancellationToken, int msTimeout)
        {
            try
            {
                await Task.Delay(msTimeout, cancellationToken).ConfigureAwait(false);
            }
            catch { }
        }
    }
}
