/*
 * Exercises the container that keeps one pending value per CO and hands the values out in
 * request-id order, including across the wrap of the 32-bit id. It also exercises the queue that
 * passes requests to a handler only between Start and Stop.
 */
using System;
using System.Collections.Concurrent;
using static EChargeIIApp.ReceivingQueueContainer;

namespace EChargeIIApp.Tests
{
    public class ReceivingQueueTests
    {
        [Fact]
        public void Container_KeepsTheNewestValuePerCo_AtItsFirstPlace()
        {
            var c = new ReceivingQueueContainer();
            // The first argument is the request id, the second the CO and the third its value.
            Assert.Equal(AddResult.Added, c.Add(10, 60, 6));
            Assert.Equal(AddResult.Added, c.Add(11, 54, true));
            // A newer id for CO 60 replaces its value, but CO 60 keeps its place in front of CO
            // 54.
            Assert.Equal(AddResult.Updated, c.Add(12, 60, 8));
            // Id 9 is older than CO 54's id 11, so this stale value is dropped.
            Assert.Equal(AddResult.Skipped, c.Add(9, 54, false));
            // The test expects id 11, already used for CO 54, to fail when it is added again for
            // another CO.
            Assert.Equal(AddResult.Failed, c.Add(11, 70, 1));

            Assert.Equal(new ReqData(60, 8), c.GetNext());
            Assert.Equal(new ReqData(54, true), c.GetNext());
            // An empty container returns null.
            Assert.Null(c.GetNext());
        }

        [Fact]
        public void Container_OrdersRequestIdsAcrossTheWrap()
        {
            var c = new ReceivingQueueContainer();
            c.Add(0xFFFFFFFE, 60, "end");
            c.Add(2, 61, "begin");
            c.Add(0xFFFFFFF0, 62, "end, earlier");
            // After the wrap a Begin id is newer than an End id, and not the other way round.
            Assert.Equal(AddResult.Updated, c.Add(3, 60, "newer"));
            Assert.Equal(AddResult.Skipped, c.Add(0xFFFFFFFF, 61, "older"));

            // 0xFFFFFFF0 is the oldest id here. CO 60 follows at the place of its first id
            // 0xFFFFFFFE, and CO 61 with id 2 comes last.
            Assert.Equal(new ReqData(62, "end, earlier"), c.GetNext());
            Assert.Equal(new ReqData(60, "newer"), c.GetNext());
            Assert.Equal(new ReqData(61, "begin"), c.GetNext());
            Assert.Null(c.GetNext());

            // With Main active and End next, a Begin request still follows once both are drained.
            c.Add(100, 63, "main");
            c.Add(0xFFFFFFF1, 64, "end");
            c.Add(4, 65, "begin");
            Assert.Equal(new ReqData(63, "main"), c.GetNext());
            Assert.Equal(new ReqData(64, "end"), c.GetNext());
            Assert.Equal(new ReqData(65, "begin"), c.GetNext());
        }

        private class Handler : IReceivingQueueHandler
        {
            /// <summary>
            /// HandleRequest may run on a thread other than the test's, so the test waits on this
            /// collection with a timeout.
            /// </summary>
            public BlockingCollection<ReqData> Received { get; } = new BlockingCollection<ReqData>();
            public void HandleRequest(ReqData reqData) => Received.Add(reqData);
        }

        [Fact]
        public void Queue_HandsRequestsToItsHandler_OnlyWhileStarted()
        {
            var queue = new ReceivingQueue("receiver");
            var handler = new Handler();
            // Before Start the queue accepts nothing and says so by returning false.
            Assert.False(queue.Add(1, 60, 6));

            queue.Start(handler);
            Assert.True(queue.Add(1, 60, 6));
            Assert.True(handler.Received.TryTake(out var data, TimeSpan.FromSeconds(5)));
            Assert.Equal(new ReqData(60, 6), data);

            // Stop is expected to succeed within five seconds, and afterwards Add refuses again.
            Assert.True(queue.Stop(TimeSpan.FromSeconds(5)));
            Assert.False(queue.Add(2, 60, 7));
        }
    }
}
