/*
 * Processes received requests (request id, CO, value) on a dedicated worker thread. ReceivingQueue
 * accepts adds only between Start and Stop, stores them in a ReceivingQueueContainer and wakes the
 * worker. The worker takes one request at a time under the store lock and hands it to the handler
 * outside that lock. The container keeps at most one queued request per CO, with a newer value
 * replacing the queued one. It orders requests by id within three id ranges, treated as a cycle
 * Begin, Main, End, Begin, so ids after a wrap past the top of the uint range count as newer than
 * ids near the end.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace EChargeIIApp
{
    public class ReceivingQueue : IReceivingQueue
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ReceivingQueue).FullName);
        private readonly ReceivingQueueContainer _store = new ReceivingQueueContainer();
        private readonly string _threadName;
        private readonly bool _isBackgroundThread;
        /// <summary>
        /// Switches between SkipAdd and AddToStore. Before Start and after Stop, Add returns false
        /// and the request is dropped.
        /// </summary>
        private DoAdd _doAdd = SkipAdd;
        private IReceivingQueueHandler _handler;
        private Thread _workerThread;

        public ReceivingQueue(string threadName, bool isBackground = true)
        {
            _threadName = threadName;
            _isBackgroundThread = isBackground;
        }

        public bool Add(uint reqId, uint co, object value)
        {
            return _doAdd(reqId, co, value);
        }

        public void Start(IReceivingQueueHandler handler)
        {
            if (_workerThread != null)
            {
                throw new InvalidOperationException("Already started");
            }

            _handler = handler;
            // Both _doAdd and _workerThread must be set before the thread starts, because DoWork's
            // loop condition checks both and would exit at once otherwise.
            _doAdd = AddToStore;

            _workerThread = new Thread(DoWork)
            {
                Name = _threadName,
                IsBackground = _isBackgroundThread
            };

            _workerThread.Start();
        }

        public bool Stop(TimeSpan timeout)
        {
            if (_workerThread == null)
            {
                throw new InvalidOperationException("Not started yet");
            }
            // Clearing these ends the worker loop at its next check, which comes within about 250
            // ms when the worker is idle. A request taken after this point is not handled, because
            // the handler is null.
            _doAdd = SkipAdd;
            _handler = null;

            // Returns false if the worker did not end within the timeout. _workerThread is cleared
            // either way, so a thread still running finds it is no longer the worker and leaves
            // its loop.
            var terminated = _workerThread.Join(timeout);
            _workerThread = null;

            return terminated;
        }

        private static bool SkipAdd(uint reqId, uint co, object value)
        {
            return false;
        }

        private bool AddToStore(uint reqId, uint co, object value)
        {
            lock (_store)
            {
                switch (_store.Add(reqId, co, value))
                {
                    case ReceivingQueueContainer.AddResult.Failed:
                        Logger.Error($"Failed to add request {reqId} (CO{co}: {value})");
                        return false;

                    case ReceivingQueueContainer.AddResult.Added:
                        Logger.Debug($"Added request {reqId} (CO{co}: {value})");
                        // The goto sends a newly added request on to the pulse, so Added, Updated
                        // and Skipped all wake the worker.
                        goto case ReceivingQueueContainer.AddResult.Updated;

                    case ReceivingQueueContainer.AddResult.Updated:
                    case ReceivingQueueContainer.AddResult.Skipped:
                        // Monitor.Pulse requires holding the lock on _store, which the surrounding
                        // lock provides.
                        Monitor.Pulse(_store);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            return true;
        }

        private void DoWork()
        {
            Logger.Info("Receiver thread starting");
            // The loop runs only while adds are enabled and this thread is still the recorded
            // worker, so a thread outliving a timed-out Stop terminates on its own.
            while (_doAdd == AddToStore && _workerThread == Thread.CurrentThread)
            {
                ReqData data;
                lock (_store)
                {
                    data = _store.GetNext();
                    if (data == null)
                    {
                        // Waits at most 250 ms, so a Stop is noticed even when no Pulse arrives.
                        Monitor.Wait(_store, TimeSpan.FromMilliseconds(250));
                        continue;
                    }
                }

                try
                {
                    // The handler runs outside the store lock, so Add can keep queueing while a
                    // request is being processed.
                    _handler?.HandleRequest(data);
                }
                catch (NullReferenceException e)
                {
                    Logger.Error($"Processing request failed for co {data.CO} with value {data.Value}: {e.Message}");
                }
                catch (Exception e)
                {
                    Logger.Error($"Processing request failed for co {data.CO} with value {data.Value}", e);
                }
            }
            Logger.Info("Receiver thread terminated");
        }

        /// <summary>
        /// Null before Start and after Stop.
        /// </summary>
        public int? ManagedThreadId => _workerThread?.ManagedThreadId;

        private delegate bool DoAdd(uint reqId, uint co, object value);
    }

    public class ReceivingQueueContainer
    {
        /// <summary>
        /// Ids 0 to 49 form the Begin range, ids 50 to 0xFFFFFFCD the Main range, and all higher
        /// ids the End range.
        /// </summary>
        private const uint BeginRangeLastElement = 49;
        private const uint MainRangeLastElement = 0xFFFFFFCD;
        private readonly SortedList<uint, ReqData> _queueDataBeginRange = new SortedList<uint, ReqData>();
        private readonly SortedList<uint, ReqData> _queueDataEndRange = new SortedList<uint, ReqData>();

        private readonly SortedList<uint, ReqData> _queueDataMainRange = new SortedList<uint, ReqData>();

        // Hash map to lookup where the CO is queued
        private readonly Dictionary<uint, ReqIdLookup> _coReqIdLookup = new Dictionary<uint, ReqIdLookup>();
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ReceivingQueueContainer).FullName);
        /// <summary>
        /// _activeQueue is the queue GetNext drains, and _nextQueue is the one that takes over when
        /// it empties. None means no queue.
        /// </summary>
        private RequestQueueType _activeQueue;
        private RequestQueueType _nextQueue;

        public AddResult Add(uint reqId, uint co, object value)
        {
            // A request id already queued in any range is rejected, even if it belongs to a
            // different CO.
            if (_queueDataMainRange.ContainsKey(reqId) || _queueDataBeginRange.ContainsKey(reqId) ||
                _queueDataEndRange.ContainsKey(reqId))
            {
                return AddResult.Failed;
            }

            if (_coReqIdLookup.ContainsKey(co))
            {
                try
                {
                    var lookup = _coReqIdLookup[co];
                    // A request older than the one already queued for this CO is dropped, and the
                    // queued value stays.
                    if (lookup.IsOtherReqIdOlder(reqId))
                    {
                        Logger.Info($"CO{co} ({value}): New value (reqId {reqId}) is older than queued (reqId {lookup.ReqId}). Skip.");
                        return AddResult.Skipped;
                    }

                    var queue = GetContainingQueue(lookup);
                    // The lookup points at an id held by none of the queues, so it is dropped and
                    // the request is added as a new one.
                    if (queue == null)
                    {
                        _coReqIdLookup.Remove(co);
                        return Add(reqId, co, value);
                    }

                    // The newer value takes over the queued request's id and position, and the new
                    // id itself is not queued. Example: CO 7 is queued under id 60; Add(61, 7, v)
                    // rewrites entry 60 with v and returns Updated.
                    reqId = lookup.ReqId;
                    Logger.Info($"Replace {reqId} (CO{co}: {queue[reqId]?.Value}) with newer value {value}");
                    queue[reqId] = new ReqData(co, value);
                    Logger.Debug($"CO lookup: {_coReqIdLookup.Count}, Queues: {_queueDataBeginRange.Count}/{_queueDataMainRange.Count}/{_queueDataEndRange.Count}");
                    return AddResult.Updated;
                }
                catch (Exception)
                {
                    Logger.Error($"Failed to update CO {co} with value {value}");
                    return AddResult.Failed;
                }
            }
            else
            {
                // Add to queues
                var queueType = GetQueueTypeFromReqId(reqId);
                SortedList<uint, ReqData> queue;
                switch (queueType)
                {
                    case RequestQueueType.Begin:
                        queue = _queueDataBeginRange;
                        break;
                    case RequestQueueType.Main:
                        queue = _queueDataMainRange;
                        break;
                    case RequestQueueType.End:
                        queue = _queueDataEndRange;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                try
                {
                    // add
                    _coReqIdLookup.Add(co, new ReqIdLookup(reqId, queueType));

                    queue.Add(reqId, new ReqData(co, value));
                    Logger.Debug($"CO lookup: {_coReqIdLookup.Count}, Queues: {_queueDataBeginRange.Count}/{_queueDataMainRange.Count}/{_queueDataEndRange.Count}");

                    // The first queue to receive a request becomes active. When a different queue
                    // gets one and no next queue is set, it becomes next if it follows the active
                    // queue in the cycle. Otherwise it becomes active and the old active queue
                    // becomes next. Example: with Main active, a request with id 10 makes Begin
                    // active and Main next.
                    if (_activeQueue == RequestQueueType.None)
                    {
                        Logger.Debug($"Active queue is now {queueType}");
                        _activeQueue = queueType;
                    }
                    else if (_nextQueue == RequestQueueType.None && _activeQueue != queueType)
                    {
                        if (IsAfterActiveQueue(queueType))
                        {
                            Logger.Debug($"Next queue is now {queueType}");
                            _nextQueue = queueType;
                        }
                        else
                        {
                            Logger.Debug($"Active queue is now {queueType}, next queue is now {_activeQueue}");
                            _nextQueue = _activeQueue;
                            _activeQueue = queueType;
                        }
                    }

                    return AddResult.Added;
                }
                catch (Exception)
                {
                    Logger.Error($"Failed to add CO {co} with value {value}");
                    return AddResult.Failed;
                }
            }
        }

        /// <summary>
        /// Example: 49 maps to Begin, 50 to Main and 0xFFFFFFCE to End.
        /// </summary>
        private static RequestQueueType GetQueueTypeFromReqId(uint reqId)
        {
            if (reqId <= BeginRangeLastElement)
            {
                return RequestQueueType.Begin;
            }
            if (reqId <= MainRangeLastElement)
            {
                return RequestQueueType.Main;
            }
            return RequestQueueType.End;
        }

        /// <summary>
        /// Returns null when no queue is active or the active queue is empty. Otherwise it removes
        /// and returns the lowest id of the active queue.
        /// </summary>
        public ReqData GetNext()
        {
            SortedList<uint, ReqData> activeQueue;
            switch (_activeQueue)
            {
                case RequestQueueType.None:
                    return null;
                case RequestQueueType.Begin:
                    activeQueue = _queueDataBeginRange;
                    break;
                case RequestQueueType.Main:
                    activeQueue = _queueDataMainRange;
                    break;
                case RequestQueueType.End:
                    activeQueue = _queueDataEndRange;
                    break;
                default:
                    return null;
            }

            if (activeQueue.Count == 0)
            {
                return null;
            }

            var pair = activeQueue.First();

            activeQueue.Remove(pair.Key);
            // With the lookup gone, a later value for this CO is queued as a new request instead
            // of replacing this one.
            _coReqIdLookup.Remove(pair.Value.CO);

            // When the active queue empties, the next queue takes over. A third non-empty queue
            // that was never recorded as next then becomes the next queue.
            if (activeQueue.Count == 0)
            {
                var emptiedQueue = _activeQueue;
                _activeQueue = _nextQueue;
                _nextQueue = RequestQueueType.None;
                if (_activeQueue != RequestQueueType.None)
                {
                    if (emptiedQueue != RequestQueueType.Begin && _activeQueue != RequestQueueType.Begin && _queueDataBeginRange.Count > 0)
                    {
                        _nextQueue = RequestQueueType.Begin;
                    }
                    else if (emptiedQueue != RequestQueueType.Main && _activeQueue != RequestQueueType.Main && _queueDataMainRange.Count > 0)
                    {
                        _nextQueue = RequestQueueType.Main;
                    }
                    else if (emptiedQueue != RequestQueueType.End && _activeQueue != RequestQueueType.End && _queueDataEndRange.Count > 0)
                    {
                        _nextQueue = RequestQueueType.End;
                    }
                }
            }

            Logger.Debug($"CO lookup: {_coReqIdLookup.Count}, Queue: {activeQueue.Count}");
            return pair.Value;
        }

        /// <summary>
        /// Searches all three queues for the id, starting with the hinted one. Begin and None
        /// search Begin, Main, End; Main searches Main, Begin, End; End searches End, Main, Begin.
        /// </summary>
        private SortedList<uint, ReqData> GetContainingQueue(ReqIdLookup lookup)
        {
            var reqId = lookup.ReqId;
            switch (lookup.QueueHint)
            {
                case RequestQueueType.None:
                    if (_queueDataBeginRange.ContainsKey(reqId))
                    {
                        return _queueDataBeginRange;
                    }
                    if (_queueDataMainRange.ContainsKey(reqId))
                    {
                        return _queueDataMainRange;
                    }
                    if (_queueDataEndRange.ContainsKey(reqId))
                    {
                        return _queueDataEndRange;
                    }
                    return null;
                case RequestQueueType.Begin:
                    if (_queueDataBeginRange.ContainsKey(reqId))
                    {
                        return _queueDataBeginRange;
                    }
                    if (_queueDataMainRange.ContainsKey(reqId))
                    {
                        return _queueDataMainRange;
                    }
                    if (_queueDataEndRange.ContainsKey(reqId))
                    {
                        return _queueDataEndRange;
                    }
                    return null;
                case RequestQueueType.Main:
                    if (_queueDataMainRange.ContainsKey(reqId))
                    {
                        return _queueDataMainRange;
                    }
                    if (_queueDataBeginRange.ContainsKey(reqId))
                    {
                        return _queueDataBeginRange;
                    }
                    if (_queueDataEndRange.ContainsKey(reqId))
                    {
                        return _queueDataEndRange;
                    }
                    return null;
                case RequestQueueType.End:
                    if (_queueDataEndRange.ContainsKey(reqId))
                    {
                        return _queueDataEndRange;
                    }
                    if (_queueDataMainRange.ContainsKey(reqId))
                    {
                        return _queueDataMainRange;
                    }
                    if (_queueDataBeginRange.ContainsKey(reqId))
                    {
                        return _queueDataBeginRange;
                    }
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// A queue counts as following the active one unless it is the queue just before it in the
        /// cycle Begin, Main, End, Begin. None always counts as following, and when no queue is
        /// active nothing follows.
        /// </summary>
        private bool IsAfterActiveQueue(RequestQueueType queue)
        {
            if (queue == RequestQueueType.None)
            {
                return true;
            }
            switch (_activeQueue)
            {
                case RequestQueueType.None:
                    return false;
                case RequestQueueType.Begin:
                    return queue != RequestQueueType.End;
                case RequestQueueType.Main:
                    return queue != RequestQueueType.Begin;
                case RequestQueueType.End:
                    return queue != RequestQueueType.Main;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private enum RequestQueueType
        {
            None, Begin, Main, End
        }

        public enum AddResult
        {
            Failed,
            Added,
            Updated,
            Skipped
        }

        /// <summary>
        /// Records the id a CO is queued under and the range it was queued in, which
        /// GetContainingQueue searches first.
        /// </summary>
        private readonly struct ReqIdLookup
        {
            public ReqIdLookup(uint reqId, RequestQueueType queueHint)
            {
                ReqId = reqId;
                QueueHint = queueHint;
            }

            public uint ReqId { get; }

            public RequestQueueType QueueHint { get; }

            /// <summary>
            /// Within one range, a lower id is older. Across ranges, only the range just before the
            /// queued one in the cycle is older. Example: with Main id 60 queued, id 5 (Begin) is
            /// older and skipped, while id 0xFFFFFFD0 (End) is newer and replaces it.
            /// </summary>
            public bool IsOtherReqIdOlder(uint reqId)
            {
                var otherQueueType = GetQueueTypeFromReqId(reqId);
                if (otherQueueType == QueueHint)
                {
                    return reqId < ReqId;
                }

                switch (QueueHint)
                {
                    case RequestQueueType.None:
                        return false;
                    case RequestQueueType.Begin:
                        return otherQueueType == RequestQueueType.End;
                    case RequestQueueType.Main:
                        return otherQueueType == RequestQueueType.Begin;
                    case RequestQueueType.End:
                        return otherQueueType == RequestQueueType.Main;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
    }

    public class ReqData
    {
        public ReqData(uint co, object value)
        {
            CO = co;
            Value = value;
        }

        public uint CO { get; }

        public object Value { get; }

        /// <summary>
        /// Requires the exact ReqData type, so instances of a derived type never compare equal to a
        /// ReqData.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }
            if (obj.GetType() != typeof(ReqData))
            {
                return false;
            }
            return Equals((ReqData)obj);
        }

        /// <summary>
        /// Compares the CO and uses object.Equals for the value, so two null values count as equal.
        /// </summary>
        protected bool Equals(ReqData other)
        {
            return CO == other.CO && Equals(Value, other.Value);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((int)CO * 397) ^ (Value != null ? Value.GetHashCode() : 0);
            }
        }
    }
}
