/*
 * Runs one delegate at a time on a dedicated thread and lets other threads wait for it, ask it to
 * stop, or learn that it finished. Two manual-reset events hold all the state. threadStopped is
 * signaled whenever nothing is running, and cancellationRequired is signaled by Stop. The running
 * delegate is expected to poll IsCancellationRequired, directly or through the two waiting
 * helpers. Start is allowed only when idle.
 */
using System;
using System.Threading;

namespace Braritro.Shared.Pipes.Details
{
    public class AsyncOperation : IAsyncOperation
    {
        /// <summary>
        /// Starts signaled, so a fresh instance counts as completed and can be started.
        /// </summary>
        private readonly ManualResetEvent threadStopped = new ManualResetEvent(true);
        private readonly ManualResetEvent cancellationRequired = new ManualResetEvent(false);

        protected bool IsCancellationRequired
        {
            get { return cancellationRequired.WaitOne(0); }
        }

        public AsyncOperation()
        {

        }


        /// <summary>
        /// Polls the async handle every msCheckingDelay milliseconds, where 0 means checking
        /// without blocking. It returns true when the operation completes, or false as soon as
        /// cancellation is seen.
        /// </summary>
        protected bool WaitAsyncComplete(IAsyncResult result, int msCheckingDelay = 0)
        {
            while (!result.AsyncWaitHandle.WaitOne(msCheckingDelay))
                if (IsCancellationRequired)
                    return false;

            return true;
        }


        /// <summary>
        /// Unlike WaitAsyncComplete, true here means cancellation was requested and false means the
        /// time ran out. For example, msTimeout 1000 and delay 200 give 5 checks, each followed by
        /// a 200 ms sleep.
        /// </summary>
        protected bool WaitOperationComplete(int msTimeout, int msCheckingDelay = 200)
        {


            int iterations = (msCheckingDelay > 0) ? msTimeout / msCheckingDelay : 0;

            // With a non-positive delay, or a timeout shorter than the delay (such as 100 and
            // 200), there is one full sleep and then a single check.
            if (iterations > 0)
            {
                for (; iterations > 0; iterations--)
                {

                    if (IsCancellationRequired)
                        return true;

                    Thread.Sleep(msCheckingDelay);
                }

                return false;
            }
            else
            {
                Thread.Sleep(msTimeout);
                return IsCancellationRequired;
            }

        }


        /// <summary>
        /// Raised on the worker thread after threadStopped is set, so a caller released by Wait may
        /// resume before the handlers run.
        /// </summary>
        public event EventHandler Completed;

        protected void OnCompleted()
        {
            if (Completed != null)
                Completed(this, EventArgs.Empty);
        }

        public bool IsCompleted
        {
            get { return threadStopped.WaitOne(0); }
        }

        public void Wait()
        {
            threadStopped.WaitOne();
        }

        /// <summary>
        /// Blocks until the delegate returns. If nothing is running, it returns at once, but
        /// cancellation stays signaled until the next Start.
        /// </summary>
        public void Stop()
        {
            cancellationRequired.Set();

            Wait();

        }

        public void Start(ThreadStart process)
        {
            // Throws InvalidOperationException while a previous run is still active. Both events
            // are reset before the thread starts, so a leftover Stop signal does not cancel the
            // new run.
            if (IsCompleted)
            {
                cancellationRequired.Reset();
                threadStopped.Reset();


                var thread = new Thread(() =>
                {
                    // Call processing delegate
                    process();

                    // Send completed signal
                    threadStopped.Set();

                    // Notify Event for completed process
                    OnCompleted();
                });

                thread.Start();
            }
            else
                throw new System.InvalidOperationException("AsyncOperation already runned");
        }

    }

}
