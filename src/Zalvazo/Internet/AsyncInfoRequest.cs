/*
 * Lazily creates one shared RequestWorker under a lock; because RequestWorker is a UIElement, the
 * thread that first reads Instance owns the Dispatcher its callbacks are sent to.
 */
namespace Zalvazo.Internet {
    internal class AsyncInfoRequest {
        private static readonly object      PADLOCK     = new object();
        private static RequestWorker        m_instance  = null; // Singleton

        /// <summary>
        /// Provides global access to the RequestWorker singleton.
        /// </summary>
        public static RequestWorker Instance {
            get {
                lock (PADLOCK) {
                    if (m_instance == null) {
                        m_instance = new RequestWorker();
                    }
                    return m_instance;
                }
            }
        }
    }
}
