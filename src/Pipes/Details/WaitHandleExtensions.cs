/*
 * Waits on a handle alongside a cancellation handle. It returns true only if the first handle
 * wins, and WaitAny's lowest-index rule breaks ties in its favor. Cancellation or timeout gives
 * false.
 */
using System.Threading;

namespace Braritro.Shared.Pipes.Details
{
    public static class WaitHandleExtensions
    {
        public static bool Wait(this WaitHandle handle, WaitHandle cancellationRequired, int msTimeout = -1)
        {
            return WaitHandle.WaitAny(new WaitHandle[] { handle, cancellationRequired }, msTimeout) == 0;
        }
    }
}
