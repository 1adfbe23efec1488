/*
 * Abstract one-shot request and response client built on ThreadTask. Send stores the request,
 * starts the worker, and waits, optionally with a timeout or a cancellation handle. The worker's
 * Routine passes the request to the subclass's SendRoutine, which fills a response list and
 * reports success. Send returns false immediately while an earlier send is still running.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Braritro.Shared.Pipes.Details
{
    public abstract class MessageClient : ThreadTask
    {
        public byte[]? Response { get; private set; }
        private byte[]? request;
        private bool responseReceived;

        protected abstract bool SendRoutine(byte[] request, List<byte> response);

        protected MessageClient()
        {
            responseReceived = false;
        }

        public bool Send(byte[] data, int msTimeout = -1)
        {
            if (!PrepareRequest(data))
                return false;

            Start();
            Wait(msTimeout);
            // PrepareRequest cleared the flag, so if Wait returns before the routine finishes,
            // this reports false.
            return responseReceived;
        }

        public bool Send(byte[] data, WaitHandle cancellationRequired, int msTimeout = -1)
        {
            if (!PrepareRequest(data))
                return false;

            Start();
            Wait(cancellationRequired, msTimeout);
            return responseReceived;
        }

        protected override void Routine()
        {
            var response = new List<byte>();
            if (request != null)
            {
                responseReceived = SendRoutine(request, response);
            }
            else
            {
                // A null request counts as delivered, with an empty response.
                responseReceived = true;
                Response = Array.Empty<byte>();
            }
            // Response becomes null whenever SendRoutine reports failure.
            Response = responseReceived ? response.ToArray() : null;
        }

        /// <summary>
        /// A worker that has not completed means an earlier request is in flight, so the new one is
        /// refused.
        /// </summary>
        bool PrepareRequest(byte[] request)
        {
            if (!IsCompleted)
                return false;

            responseReceived = false;
            this.request = request;
            return true;
        }
    }
}
