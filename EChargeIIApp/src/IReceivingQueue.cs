/*
 * Queues a request id, object number and value for the handler passed to Start; Stop takes a
 * timeout and returns a bool.
 */
using System;

namespace EChargeIIApp
{
    public interface IReceivingQueue
    {
        bool Add(uint reqId, uint co, object value);
        void Start(IReceivingQueueHandler handler);
        bool Stop(TimeSpan timeout);

        int? ManagedThreadId { get; }
    }

    public interface IReceivingQueueHandler
    {
        void HandleRequest(ReqData reqData);
    }
}
