using System;
using System.Threading;

namespace DynoClientSerial
{
    /// <summary>
    /// Drives one worker thread through a status value: setting Start creates and starts the
    /// thread, the worker sets Running, polls for RequestToTerminated and finally sets Terminated,
    /// and the setter logs each change. The status is read and written under a lock, and the
    /// setter's actions run after the lock is released, chosen by the value passed in rather than
    /// the stored one.
    /// </summary>
    class ThreadControl
    {
        public enum THREAD_STATUS
        {
            Stopped,
            Start,
            Running,
            RequestToTerminated,
            Terminated
        };
        public delegate void threadDelegate(); 
        private Thread threadHandle;
        private threadDelegate threadFunction;
        /// <summary>
        /// Guarded by lockHandle on every access.
        /// </summary>
        private volatile THREAD_STATUS threadStatus;
        private string threadName;
        private object lockHandle;

        public ThreadControl(string threadName, threadDelegate threadFunction)
        {
            this.threadName = threadName;
            threadStatus = THREAD_STATUS.Stopped;
            threadHandle = null;
            this.threadFunction = threadFunction;
            lockHandle = new object();
        }
        public override string ToString()
        {
            return threadName;
        }
        public THREAD_STATUS ThreadStatus
        {
            get
            {
                lock (lockHandle)
                    return threadStatus;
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

                // Actions to perform when a new state is established (the value set here, whatever
                // another thread sets meanwhile)
                switch (value)
                {
                    case THREAD_STATUS.Stopped:
                        DynoClientSerial.logger.TYPE_Thread(threadName + ",thread has stopped.");
                        break;
                    case THREAD_STATUS.Start:
                        try
                        {
                            // A thread that has ended is replaced; a live one is not started twice.
                            if ((threadHandle == null) || !threadHandle.IsAlive)
                                threadHandle = new Thread(new ThreadStart(this.threadFunction));
                            // If the thread is still alive, Start throws, and the catch below logs
                            // a failed start, so no second run begins.
                            threadHandle.Start();
                            DynoClientSerial.logger.TYPE_Thread(threadName + ",thread has started.");
                        }
                        catch (Exception e)
                        {
                            DynoClientSerial.logger.TYPE_Thread(threadName + ",thread failed to start.," + e.ToString().Replace(',', '-'));
                        }
                        break;
                    case THREAD_STATUS.Running:
                        break;
                    case THREAD_STATUS.RequestToTerminated:
                        DynoClientSerial.logger.TYPE_Thread(threadName + ",thread has been requested to terminate.");
                        // The 50 ms pause gives the worker a moment to see the request; it does
                        // not wait for the thread to end.
                        Thread.Sleep(50);
                        break;
                    case THREAD_STATUS.Terminated:
                        DynoClientSerial.logger.TYPE_Thread(threadName + ",thread has terminated.");
                        break;
                }
            }
        }
    }
}
