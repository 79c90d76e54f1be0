/*
 * Wraps one named worker thread behind a status property that the controlling code and the worker
 * share. Setting the status stores it under a lock and logs the change. For Start it also creates
 * and starts the thread, and for RequestToTerminated it pauses the caller for 50 ms. Reading the
 * status takes the same lock.
 */
using System;
using System.Threading;

namespace DynoClientECU
{
    class ThreadControl
    {
        public enum THREAD_STATUS { Stopped, Start, Running, RequestToTerminated, Terminated };
        public delegate void threadDelegate();

        Thread threadHandle;
        threadDelegate threadFunction;
        /// <summary>
        /// Both volatile and locked; the lock makes the Running check and the store in the setter a
        /// single step.
        /// </summary>
        volatile THREAD_STATUS threadStatus;
        string threadName;
        object lockHandle;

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
            return (threadName);
        }

        public THREAD_STATUS ThreadStatus
        {
            get
            {
                lock (lockHandle)
                {
                    return (threadStatus);
                }
            }
            set
            {
                lock (lockHandle)
                {
                    // Running, which a thread sets as it begins, does not replace a stop asked for
                    // before it began, so that request is not lost.
                    if ((value != THREAD_STATUS.Running) || (threadStatus != THREAD_STATUS.RequestToTerminated))
                        threadStatus = value;
                }
                // The switch acts on the value set here, whatever another thread sets meanwhile.
                switch (value)
                {
                    case THREAD_STATUS.Stopped:
                        DynoClientECU.logger.TYPE_Thread(threadName + ", thread has stopped.");
                        break;
                    case THREAD_STATUS.Start:
                        try
                        {
                            // A thread that has ended is replaced; a live one is not started twice.
                            if ((threadHandle == null) || !threadHandle.IsAlive)
                                threadHandle = new Thread(new ThreadStart(threadFunction));
                            // If the thread is still alive, Start throws because that thread was
                            // already started, and the catch logs it as a failed start.
                            threadHandle.Start();
                            DynoClientECU.logger.TYPE_Thread(threadName + ", thread has started.");
                        }
                        catch (Exception ex)
                        {
                            // Commas in the exception text become dashes, so the message keeps the
                            // comma-separated shape of the other thread log lines.
                            DynoClientECU.logger.TYPE_Thread(threadName + ", thread failed to start., " + ex.ToString().Replace(',', '-'));
                        }
                        break;
                    case THREAD_STATUS.Running:
                        break;
                    case THREAD_STATUS.RequestToTerminated:
                        DynoClientECU.logger.TYPE_Thread(threadName + ", thread has been requested to terminate.");
                        // The 50 ms pause runs on the thread that sets the status, not on the
                        // worker.
                        Thread.Sleep(50);
                        break;
                    case THREAD_STATUS.Terminated:
                        DynoClientECU.logger.TYPE_Thread(threadName + ", thread has terminated.");
                        break;
                }
            }
        }
    }
}
