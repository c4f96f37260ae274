using System.Threading;
using System.Collections;
using System.Windows;

namespace Zalvazo.Internet {
    /// <summary>
    /// Derives from UIElement for its Dispatcher, which is bound to the thread that created the
    /// instance; results are delivered on that thread.
    /// </summary>
    internal class RequestWorker:UIElement {
        private Queue                       m_queue;                // Worker FIFO queue
        private bool                        m_threadRunning;        // true when the worker thread is running
        private Thread                      m_workerThread;         // The actual worker thread
        private SendUrlInfoDelegate         m_sendUrlInfo_Call;     // Called by thread delegate

        public RequestWorker() {
            m_queue             = new Queue();
            m_threadRunning     = false;
            m_sendUrlInfo_Call  = new SendUrlInfoDelegate(ThreadSafe_SendInfoOn);
        }

        /// <summary>
        /// Adds the given UrlInfoRequest struct to the worker request queue
        /// </summary>
        /// <param name="request">UrlInfoRequest to queue up</param>
        public void AddToWorkerQueue(UrlInfoRequest request) {
            bool threadRunning;
            // Enqueuing and testing and setting the flag share one lock with the worker's empty
            // check. A new request is therefore either picked up by the running worker or finds
            // the flag false and starts another thread, never both.
            lock (m_queue.SyncRoot) {
                m_queue.Enqueue(request);
                threadRunning = m_threadRunning;
                m_threadRunning = true;
            }
            if (!threadRunning) {
                // Start thread
                StartWorkerThread();
            } else {
                // We need nothing, the thread will process the request since it's
                // already in the queue.
            }
        }

        /// <summary>
        /// Clears the queue of pending requests
        /// </summary>
        public void ClearWorkerQueue() {
            // Only requests still waiting are dropped; one the worker has already taken still
            // reports back.
            lock (m_queue.SyncRoot) {
                m_queue.Clear();
            }
        }

        /// <summary>
        /// Starts worker thread
        /// </summary>
        private void StartWorkerThread() {
            ThreadStart ts = new ThreadStart(WorkerThread);
            m_workerThread = new Thread(ts);
            // Background, so a pending request does not keep the process alive at exit.
            m_workerThread.IsBackground = true;
            m_workerThread.Start();
        }

        /// <summary>
        /// Worker function for WorkerThread. Checks to see if the call is occurring
        /// on the same thread that the UI was created on, if it is then it simply
        /// passes on the information to the connected delegate. Otherwise this function
        /// invokes a delegate on the UI thread, which will then pass on the information to
        /// the connected delegate.
        /// </summary>
        /// <param name="infoRequest"></param>
        private void ThreadSafe_SendInfoOn(UrlInfoRequest infoRequest) {
            // Dispatcher.Invoke is synchronous, so the worker waits for each callback to run on
            // the UI thread before taking the next request.
            if (!this.Dispatcher.CheckAccess()) {
                this.Dispatcher.Invoke(m_sendUrlInfo_Call, new object[] { infoRequest });
            } else {
                infoRequest.ReportInfoTo(infoRequest.Info);
            }
        }

        /// <summary>
        /// Worker thread to do all url info requests
        /// </summary>
        private void WorkerThread() {
            m_threadRunning = true;
            while (true) {
                // Prepare the info request
                UrlInfoRequest req;
                lock (m_queue.SyncRoot) {
                    // Clearing the flag under the same lock as the empty check closes the gap with
                    // AddToWorkerQueue.
                    if (m_queue.Count == 0) {
                        // Stop here, where a new request sees it and starts another thread
                        m_threadRunning = false;
                        break;
                    }
                    req = (UrlInfoRequest)m_queue.Dequeue();
                }
                // The network fetch runs outside the lock, so producers are not held up while it
                // runs.
                Url url = new Url(req.Url);
                req.Info = url;

                // Call back with the info
                ThreadSafe_SendInfoOn(req);
            }
        }

        /// <summary>
        /// Basic delegate used by the worker thread function (ThreadSafe_SendInfoOn)
        /// to do a critical section call on the UI thread.
        /// </summary>
        /// <param name="infoRequest"></param>
        private delegate void SendUrlInfoDelegate(UrlInfoRequest infoRequest);
    }
}
