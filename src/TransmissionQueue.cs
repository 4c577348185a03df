using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace ValteLin
{
    /// <summary>
    /// Transmission queue event arguments
    /// </summary>
    /// <typeparam name="T">Work type</typeparam>
    public class TransmissionQueueEventArgs<T> : EventArgs
    {
        private readonly T _work;

        public T Work
        {
            get
            {
                return _work;
            }
        }

        /// <summary>
        /// Creates the transmission queue event arguments
        /// </summary>
        /// <param name="work">Work to execute</param>
        public TransmissionQueueEventArgs(T work)
        {
            _work = work;
        }
    }

    /// <summary>
    /// Transmission queue
    /// </summary>
    /// <typeparam name="T">Work type</typeparam>
    public sealed class TransmissionQueue<T>
    {
        private readonly Thread _processThread;
        private readonly Queue<T> _workQueue;
        private readonly Queue<EventWaitHandle> _triggerQueue;
        private readonly EventWaitHandle _waitProcess = new EventWaitHandle(false, EventResetMode.AutoReset);
        private readonly AutoResetEvent _stop = new AutoResetEvent(false);

        /// <summary>
        /// Delegate that defines the work execution method
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="args">Transmission queue arguments</param>
        public delegate void DoWorkDlgt(object sender, TransmissionQueueEventArgs<T> args);

        /// <summary>
        /// Delegate that defines the work execution exception method
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="args">Transmission queue exception arguments</param>
        public delegate void WorkExceptionDlgt(object sender, TransmissionQueueExceptionEventArgs args);

        /// <summary>
        /// DoWork event. The event is fired when work is executed.
        /// </summary>
        public event DoWorkDlgt DoWork;

        /// <summary>
        /// WorkException event. The event is fired when the work execution raises an unhandled exception.
        /// </summary>
        public event WorkExceptionDlgt WorkException;

        /// <summary>
        /// Creates the transmission queue and starts the processing thread
        /// </summary>
        public TransmissionQueue(string queueId)
        {
            _workQueue = new Queue<T>();
            _triggerQueue = new Queue<EventWaitHandle>();

            // Background thread, so an unstopped queue does not keep the process alive.
            _processThread = new Thread(ProcessQueueWork)
            {
                IsBackground = true,
                Name = "ProcessingQueue-" + queueId + "(" + GetHashCode() + ")"
            };
            _processThread.Start();
        }

        /// <summary>
        /// Queue work for execution
        /// </summary>
        /// <param name="work">Work to be executed</param>
        public EventWaitHandle QueueForWork( T work)
        {
            var wait = new EventWaitHandle(false, EventResetMode.AutoReset);
            lock (_workQueue)
            {
                _workQueue.Enqueue(work);
                _triggerQueue.Enqueue(wait);
                // More than one pending item means the worker is falling behind; this is logged.
                if (_workQueue.Count > 1)
                    Trace.WriteLine("WARNING Queue current size: " + _workQueue.Count);
            }
            _waitProcess.Set();
            return wait;
        }

        /// <summary>
        /// Clears the queue
        /// </summary>
        public void Clear()
        {
            // Clears both queues under the lock that QueueForWork and the worker take. The Set
            // followed by Reset leaves the signal off. Waiters on the dropped items are never
            // signalled.
            lock (_workQueue)
            {
                _workQueue.Clear();
                _triggerQueue.Clear();
                _waitProcess.Set();
                _waitProcess.Reset();
            }
        }

        /// <summary>
        /// Stop processing of work queue
        /// </summary>
        public void Stop()
        {
            _stop.Set();
            _waitProcess.Set();
        }

        /// <summary>
        /// Thread method that processes work queue items
        /// </summary>
        private void ProcessQueueWork()
        {
            // The stop flag is checked only between batches, so Stop sets _waitProcess as well to
            // wake the worker from its wait.
            while (!_stop.WaitOne(0, true))
            {
                _waitProcess.WaitOne();

                bool hasEntries;
                // Drains every queued item after one signal, because several enqueues can merge
                // into a single auto-reset wakeup.
                do
                {
                    T work = default(T);
                    EventWaitHandle wait = null;
                    hasEntries = false;
                    lock (_workQueue)
                    {
                        if (_workQueue.Count > 0)
                        {
                            work = _workQueue.Dequeue();
                            wait = _triggerQueue.Dequeue();
                            hasEntries = true;
                        }
                    }

                    if (hasEntries)
                    {
                        try
                        {
                            OnDoWork(new TransmissionQueueEventArgs<T>(work));
                            // The waiter is signalled on success and on exception alike, so
                            // callers never block forever on one item.
                            wait.Set();
                        }
                        catch (Exception ex)
                        {
                            OnWorkException(new TransmissionQueueEventArgs<T>(work), new TransmissionQueueExceptionEventArgs(ex));
                            wait.Set();
                        }
                    }
                }
                while (hasEntries);
            }
        }

        /// <summary>
        /// Fires the DoWork event
        /// </summary>
        /// <param name="workEventArgs"><see cref="TransmissionQueueEventArgs{T}"/></param>
        private void OnDoWork(TransmissionQueueEventArgs<T> workEventArgs)
        {
            if (DoWork != null)
            {
                DoWork(this, workEventArgs );
            }
        }

        /// <summary>
        /// Fires the WorkException event
        /// </summary>
        /// <param name="workEventArgs"><see cref="TransmissionQueueEventArgs{T}"/></param>
        /// <param name="workExceptionArgs"><see cref="TransmissionQueueExceptionEventArgs"/></param>
        private void OnWorkException(TransmissionQueueEventArgs<T> workEventArgs, TransmissionQueueExceptionEventArgs workExceptionArgs)
        {
            // For KbusParms the exception is also stored in the work item, so the caller can see
            // it after the wait.
            if (workEventArgs.Work is KbusParms param)
            {
                param.Exception = workExceptionArgs.Exception;
            }

            if (WorkException != null)
            {
                WorkException(this, workExceptionArgs );
            }
        }
    }
}
