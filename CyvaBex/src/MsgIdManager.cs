namespace CyvaBex
{
    /// <summary>
    /// Creates unique IDs for request/response protocol
    /// </summary>
    class MsgIdManager
    {
        private readonly object _lockObj;
        private int _idCounter;

        public MsgIdManager()
        {
            _lockObj = new object();
            _idCounter = 0;
        }

        /// <summary>
        /// Return the next unique message id.
        /// Returned ids are thread safe! Each thread will get a different id.
        /// </summary>
        /// <returns></returns>
        public string NextId()
        {
            // Ids run "ConnectorHost_1", "ConnectorHost_2" and so on. The counter belongs to the
            // instance, so two managers issue the same ids.
            lock (_lockObj)
            {
                return string.Format("ConnectorHost_{0}", ++_idCounter);
            }
        }
    }
}
