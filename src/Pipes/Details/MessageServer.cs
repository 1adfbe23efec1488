/*
 * Abstract server base that runs the subclass's ListenRoutine on a ThreadTask worker.
 * ListenRoutine reports whether its listening endpoint was created by writing createResult, passed
 * by reference to the field, and then signaling hasCreateResult. WaitCreate blocks on that signal
 * and returns the result. Each request, together with handlerParam, goes to the handler given at
 * construction.
 */
using System.Collections.Generic;
using System.Threading;

namespace Braritro.Shared.Pipes.Details
{
    public abstract class MessageServer : ThreadTask
    {
        public delegate void RequestHandler(MessageServer source, object param, byte[] request, List<byte> response);

        private readonly RequestHandler requestHandler;
        private readonly object handlerParam;
        private readonly ManualResetEvent hasCreateResult;
        private bool createResult;

        /// <summary>
        /// Implementations must write createResult before setting the event, or WaitCreate can read
        /// the initial false.
        /// </summary>
        protected abstract void ListenRoutine(ManualResetEvent hasCreateResult, ref bool createResult, RequestHandler handler, object handlerParam);

        protected MessageServer(RequestHandler handler, object handlerParam)
        {
            hasCreateResult = new ManualResetEvent(false);
            createResult = false;
            requestHandler = handler;
            this.handlerParam = handlerParam;
        }

        public bool WaitCreate(int msTimeout = -1)
        {
            // A timeout returns false, the same as a failed creation.
            if (!hasCreateResult.WaitOne(msTimeout))
                return false;

            return createResult;
        }

        public bool WaitCreate(WaitHandle cancellationRequired, int msTimeout = -1)
        {
            // This also returns false when the cancellation handle fires first.
            if (!hasCreateResult.Wait(cancellationRequired, msTimeout))
                return false;

            return createResult;
        }

        protected override void Routine()
        {
            ListenRoutine(hasCreateResult, ref createResult, requestHandler, handlerParam);
        }

    }
}
