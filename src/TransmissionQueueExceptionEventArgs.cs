/*
 * Event data carrying one exception, fixed at construction and exposed read-only.
 */
using System;

namespace ValteLin
{
    public class TransmissionQueueExceptionEventArgs : EventArgs
    {
        readonly Exception _exception;

        public Exception Exception => _exception;

        /// <summary>
        /// Stores e unchecked, so null is accepted.
        /// </summary>
        public TransmissionQueueExceptionEventArgs(Exception e)
        {
            _exception = e;
        }
    }
}
