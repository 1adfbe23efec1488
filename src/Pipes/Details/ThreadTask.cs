/*
 * Base for work that runs once per Start on its own thread. A subclass supplies Routine, which
 * should poll IsCancellationRequired. Two manual-reset events carry the state: one is set when no
 * run is active, and the other is set when Stop asks the run to end.
 */
using System;
using System.Threading;

namespace Braritro.Shared.Pipes.Details
{
    public abstract class ThreadTask
    {
        /// <summary>
        /// This starts signalled, so a fresh task counts as completed and may be started.
        /// </summary>
        protected ManualResetEvent stopped = new ManualResetEvent(true);
        protected ManualResetEvent cancellationRequired = new ManualResetEvent(false);
        protected abstract void Routine();


        public void Start()
        {
            if (IsCompleted)
            {
                cancellationRequired.Reset();
                stopped.Reset();


                var thread = new Thread(() =>
                {
                    // Call processing delegate
                    Routine();

                    // Send completed signal
                    stopped.Set();
                });

                thread.Start();
            }
            else
                throw new InvalidOperationException("Task already runned.");
        }

        public void Stop()
        {
            cancellationRequired.Set();
            Wait();
        }


        public bool IsCancellationRequired
        {
            get { return cancellationRequired.WaitOne(0); }
        }

        public bool IsCompleted
        {
            get { return stopped.WaitOne(0); }
        }

        /// <summary>
        /// The parameter shadows the field of the same name, so the caller's handle is passed on
        /// rather than this task's.
        /// </summary>
        public bool Wait(WaitHandle cancellationRequired, int msTimeout = -1)
        {
            return stopped.Wait(cancellationRequired, msTimeout);
        }

        protected bool WaitComplete(IAsyncResult asyncOperation, int msTimeout = -1)
        {
            return asyncOperation.AsyncWaitHandle.Wait(cancellationRequired, msTimeout);
        }


        public bool Wait(int msTimeout = -1)
        {
            return stopped.WaitOne(msTimeout);
        }
    }
}
