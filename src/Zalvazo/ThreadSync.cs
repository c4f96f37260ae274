namespace Zalvazo
{
    using System;
    using System.Windows;
    using System.Windows.Interop;
    using System.Threading;

    /// <summary>
    /// Singleton pattern for signal thread events
    /// </summary>

    class ThreadSync
    {
        /// <summary>
        /// instanced once in class
        /// </summary>
        private static volatile ThreadSync instance;

        /// <summary>
        /// makes sure only one thread access this class at a time
        /// </summary>
        private static object syncRoot = new Object();

        /// <summary>
        /// Starts signaled, so the first WaitOne returns at once; after that each Set lets one
        /// waiter through and resets.
        /// </summary>
        public AutoResetEvent ThreadWait
        {
            get { return m_threadWait; }
        }

        /// <summary>
        /// Thread States 	Can Wait	Can Signal
        /// Started         No          Yes
        /// Waiting         Yes         Yes
        /// Closed          NO          No
        /// </summary>
        private AutoResetEvent m_threadWait = new AutoResetEvent(true);


        /// <summary>
        /// Private so Instance is the only way to get one.
        /// </summary>
        private ThreadSync() { }

        public static ThreadSync Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // Checked again because another thread may have created the instance while
                        // this one waited on the lock.
                        if (instance == null)
                        {
                            instance = new ThreadSync();
                        }
                    }
                }
                return instance;
            }
        }

    }
}
