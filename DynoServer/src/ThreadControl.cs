/*
 * Runs one delegate on its own thread and tracks that thread's lifecycle through the ThreadStatus
 * property. Setting Start creates and starts a new thread for the delegate. Setting any other
 * state only records it and, except for Running, logs the change through DynoServer.logger. The
 * status is read and written under one lock, so a controlling thread and the worker can both use
 * it.
 */
using System;
using System.Threading;

namespace DynoServer
{
    class ThreadControl
    {
        public delegate void threadDelegate();

        public enum THREAD_STATUS
        {
            Stopped = 0,
            Start = 1,
            Running = 2,
            RequestToTerminated = 3,
            Terminated = 4
        }

        Thread threadHandle;
        threadDelegate threadFunction;
        /// <summary>
        /// Volatile and also guarded by lockHandle in the property, so a read from either thread
        /// sees the latest value.
        /// </summary>
        private volatile THREAD_STATUS threadStatus;
        string threadName;
        object lockHandle;

        /// <summary>
        /// Only stores its inputs: no thread exists until ThreadStatus is set to Start.
        /// </summary>
        public ThreadControl(string threadName, threadDelegate threadFunction)
        {
            this.threadName = threadName;
            this.threadStatus = THREAD_STATUS.Stopped;
            this.threadHandle = null;
            this.threadFunction = threadFunction;
            this.lockHandle = new object();
        }

        public override string ToString()
        {
            return threadName;
        }

        public THREAD_STATUS ThreadStatus
        {
            set
            {
                lock (lockHandle)
                {
                    // Running, which a thread sets as it begins, does not replace a stop asked for
                    // before it began, so that request is not lost.
                    if ((value != THREAD_STATUS.Running) || (this.threadStatus != THREAD_STATUS.RequestToTerminated))
                        this.threadStatus = value;
                }

                // The switch acts on the value set here, whatever another thread sets meanwhile.
                switch (value)
                {
                    case THREAD_STATUS.Stopped:
                        DynoServer.logger.TYPE_Thread(threadName + ",thread has stopped.");
                        break;

                    case THREAD_STATUS.Start:
                        try
                        {
                            // Each Start builds a fresh Thread and replaces threadHandle, so the
                            // previous Thread object is no longer referenced here.
                            threadHandle = new Thread(new ThreadStart(this.threadFunction));
                            threadHandle.Start();
                            DynoServer.logger.TYPE_Thread(threadName + ",thread has started.");
                        }
                        catch
                        {
                            // A failed start is only logged; the status stays Start, as it was
                            // stored before the switch.
                            DynoServer.logger.TYPE_Thread(threadName + ",thread failed to start.");
                        }
                        break;

                    // Running logs nothing, to keep from spamming the log.
                    case THREAD_STATUS.Running:
                    break;
   
                    case THREAD_STATUS.RequestToTerminated:
                        DynoServer.logger.TYPE_Thread(threadName + ",thread has been requested to terminate.");
                        // The setter returns only after a 50 ms pause, so the caller is held up
                        // that long.
                        Thread.Sleep(50);
                        break;

                    case THREAD_STATUS.Terminated:
                        DynoServer.logger.TYPE_Thread(threadName + ",thread has terminated.");
                        break;

                }//switch

            }//set

            get
            {
                lock (lockHandle)
                {
                    return this.threadStatus;
                }
            }

        }//public THREAD_STATUS ThreadStatus
    }//class ThreadControl
}//namespace DynoServer
