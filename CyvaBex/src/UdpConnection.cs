/*
 * Talks to the connector app over UDP, where each datagram is UTF-8 text whose first character is
 * the numeric MsgType and whose remainder is JSON. A background thread accepts datagrams only from
 * the configured address, hands requests and status messages to their events on separate tasks,
 * and stores responses whose Id a caller is waiting for. SendAndReceive registers an Id, sends,
 * and waits on the _responseBuffer monitor until a matching response is filed or the wait times
 * out. _responseBuffer also guards _pendingResponseIds, while _receiveThread is the lock object
 * for the stop flag.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyvaBex.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using MethodBase = System.Reflection.MethodBase;


namespace CyvaBex
{
    /// <summary>
    /// Connection to IscApp via UDP
    /// </summary>
    sealed class UdpConnection : IConnection
    {
        /// <summary>
        /// Started by the constructor; the same object is also the lock guarding
        /// _stopReceiveThread.
        /// </summary>
        private readonly Thread _receiveThread;
        /// <summary>
        /// Holds responses that arrived for a pending Id, keyed by Id. It is accessed only while
        /// holding its own monitor, which also guards _pendingResponseIds.
        /// </summary>
        private readonly Dictionary<string, Response> _responseBuffer;
        /// <summary>
        /// Holds the Ids that SendAndReceive is currently waiting for. Responses with any other Id
        /// are dropped, including a reply that arrives after its caller timed out.
        /// </summary>
        private readonly HashSet<string> _pendingResponseIds;
        private readonly UdpClient _udpClient;
        private readonly IPEndPoint _connectorAppEndpoint;
        private int _receivePort = 0;
        private bool _stopReceiveThread;

        private static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public UdpConnection(IPAddress connectorAppAddress, int connectorAppPort)
        {
            _connectorAppEndpoint = new IPEndPoint(connectorAppAddress, connectorAppPort);

            // Port 0 lets the OS choose a free local port; it is read back from the socket's local
            // endpoint into ReceivePort.
            _udpClient = new UdpClient(0, AddressFamily.InterNetwork);

            ReceivePort = ((IPEndPoint)_udpClient.Client.LocalEndPoint).Port;
            _responseBuffer = new Dictionary<string, Response>();
            _pendingResponseIds = new HashSet<string>();

            _stopReceiveThread = false;
            // A background thread does not keep the process alive by itself. It starts receiving
            // before any handler can be attached, so handlers see only messages that arrive after
            // they subscribe.
            _receiveThread = new Thread(Receive) { IsBackground = true, Name = "ReceiveThread" };
            _receiveThread.Start();
        }

        /// <summary>
        /// Set once by the constructor; the private setter throws ArgumentOutOfRangeException for
        /// values outside its range.
        /// </summary>
        public int ReceivePort
        {
            get { return _receivePort; }
            private set
            {
                if (value > 65536 || value < 1)
                {
                    throw new ArgumentOutOfRangeException( "value", "Port number must be between 1 and 65536");
                }
                _receivePort = value;
            }
        }

        /// <summary>
        /// Sends a raw goodbye text, without the MsgType prefix that Send adds, then closes the
        /// socket and joins the receive thread.
        /// </summary>
        public void Dispose()
        {
            SendMsg("{ \"GoodBye\" }"); // Ignore failures here.
            Stop();
        }

        public event RequestReceived OnRequestReceived;

        public event StatusReceived OnStatusReceived;

        /// <summary>
        /// Runs until _stopReceiveThread is set. Stop sets it and then closes the socket, which
        /// makes the blocking Receive return or throw; the flag is then read after the datagram
        /// or at the bottom of the loop.
        /// </summary>
        private void Receive()
        {
            try
            {
                // Each Receive call fills this in with the sender of the datagram just read.
                var remoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);
                // ReSharper disable once RedundantAssignment
                bool stop = false;
                do
                {
                    try
                    {
                        // DON'T lock udp client object as this will block the sending operation!!!
                        var datagram = _udpClient.Receive(ref remoteIpEndPoint);

                        // locking on object reads the value from memory!
                        lock (_receiveThread)
                        {
                            // A datagram that arrives after Stop has set the flag is discarded,
                            // and break leaves the do-while loop at once.
                            if (_stopReceiveThread)
                            {
                                break;
                            }
                        }

                        // Only the address is compared, not the port, so datagrams from any port
                        // on the connector app's host are accepted.
                        if (!remoteIpEndPoint.Address.Equals(_connectorAppEndpoint.Address))
                        {
                            Log.WarnFormat("Ignored datagram from unexpected sender {0}", remoteIpEndPoint);
                            continue;
                        }

                        var msg = Encoding.UTF8.GetString(datagram);
                        Log.Debug(string.Format("Received: {0}", msg));
                        // The first character is the type digit; for example "2{...}" is a
                        // Request, since Request is value 2 of MsgType. An empty datagram or a
                        // non-digit first character throws, and the inner catch logs it before the
                        // loop continues.
                        var jsonMsgType = msg.Substring(0, 1);
                        var json = msg.Substring(1);
                        var msgType = (MsgType)Convert.ToInt32(jsonMsgType);
                        switch (msgType)
                        {
                            case MsgType.Request:
                                var request = JsonConvert.DeserializeObject<Request>(json);
                                if (!request.Valid())
                                {
                                    break;
                                }

                                // Handlers run on a task so this thread keeps receiving. A handler
                                // that calls SendAndReceive on this connection depends on that,
                                // because this thread is what files the response it waits for.
                                var t0 = new Task(( obj ) =>
                                {
                                    try
                                    {
                                        Log.Debug("Start Task for received Request");
                                        var req = obj as Request;
                                        if ( req == null )
                                        {
                                            Log.Debug("Ups, Request expected but something else received ");
                                            return;
                                        }

                                        if (OnRequestReceived != null)
                                        {
                                            OnRequestReceived.Invoke(request);
                                        }

                                        Log.Debug("End Task for received Request");
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Fatal("SBO: " + e);
                                        // Rethrowing only faults the task; no code here waits on
                                        // the task, so the log line above is where the error
                                        // appears.
                                        throw;
                                    }
                                }, request);
                                t0.Start();
                                break;
                            case MsgType.Response:
                                var response = JsonConvert.DeserializeObject<Response>(json);
                                if (!response.Valid())
                                {
                                    break;
                                }

                                // The response is filed only while a SendAndReceive still waits
                                // for its Id. PulseAll wakes every waiter, and each checks for its
                                // own Id and goes back to waiting if it is absent.
                                lock (_responseBuffer)
                                {
                                    if (!_pendingResponseIds.Contains(response.Id))
                                    {
                                        Log.WarnFormat("Ignored response with unknown Id {0}", response.Id);
                                        // This break leaves the switch and releases the lock; it
                                        // does not leave the receive loop.
                                        break;
                                    }
                                    _responseBuffer[response.Id] = response;
                                    Monitor.PulseAll(_responseBuffer);
                                }
                                break;
                            case MsgType.Status:
                                var status = JsonConvert.DeserializeObject<StatusMessage>(json);
                                if (!status.Valid())
                                {
                                    break;
                                }

                                // Status messages follow the same pattern as requests, so a slow
                                // status handler does not hold up receiving.
                                var t1 = new Task(( obj ) =>
                                {
                                    try
                                    {
                                        Log.Debug("Start Task for received StatusMessage");
                                        var statusMessage = obj as StatusMessage;
                                        if ( statusMessage == null )
                                        {
                                            Log.Debug("Ups, StatusMessage expected but something else received ");
                                            return;
                                        }

                                        if (OnStatusReceived != null)
                                        {
                                            OnStatusReceived.Invoke(status);
                                        }
                                        Log.Debug("End Task for received StatusMessage");
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Fatal("SBO: " + e);
                                        throw;
                                    }
                                }, status);
                                t1.Start();
                                break;
                            // Type 0 is accepted and ignored. Any number that is not a MsgType
                            // value falls to default and is logged on a task as unexpected.
                            case MsgType.None:
                                break;
                            default:
                                var t2 = new Task((obj) =>
                                {
                                    try
                                    {
                                        Log.Debug("Start Task for received Message, with isn't a Request, Response or StatusMessage ");
                                        var str = obj as string;
                                        if ( str == null )
                                        {
                                            Log.Error("Ups, object expected but something else received ");
                                        }
                                        else
                                        {
                                            Log.ErrorFormat("Unexpected message received: {0}", str);
                                        }
                                        Log.Debug("End Task for received Message");
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Fatal("SBO: " + e);
                                    }
                                }, json);
                                t2.Start();
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure on one datagram is logged here, including the exception
                        // Receive throws once Stop closes the socket; the flag is then read below.
                        Log.Error(e.Message);
                    }

                    // Set stop flag.
                    lock (_receiveThread)
                    {
                        // After the socket is closed, this read sees the flag that Stop set first,
                        // so the thread ends instead of calling Receive on a closed socket.
                        stop = _stopReceiveThread;
                    }
                    // loop will break if stop flag is set.
                } while (!stop);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Serializes the object to JSON and prefixes the numeric MsgType, so a Response serialized
        /// as "{...}" goes out as "1{...}". Objects of any other type get prefix 0, which this
        /// class's own receive loop ignores.
        /// </summary>
        public void Send(object obj)
        {
            if (Log.IsDebugEnabled)
            {
                Log.DebugFormat("Convert Object {0} to JSON", obj);
            }

            var type = MsgType.None;
            if (obj is Request)
            {
                type = MsgType.Request;
            }
            else if (obj is StatusMessage)
            {
                type = MsgType.Status;
            }
            else if (obj is Response)
            {
                type = MsgType.Response;
            }

            // DateTime values are written to whole seconds, with no fractional part or time zone.
            var json = JsonConvert.SerializeObject(obj, new IsoDateTimeConverter { DateTimeFormat = "yyyy-MM-ddTHH:mm:ss" });

            json = ((int)type).ToString() + json;

            var array = Encoding.UTF8.GetBytes(json);

            // Send
            if (Log.IsDebugEnabled)
            {
                Log.DebugFormat("Send: {0}", json);
            }

            _udpClient.Send(array, array.Length, _connectorAppEndpoint);
        }

        /// <summary>
        /// Sends the text exactly as given, with no MsgType prefix.
        /// </summary>
        public void SendMsg(string msg)
        {
            var array = Encoding.UTF8.GetBytes(msg);
            _udpClient.Send(array, array.Length, _connectorAppEndpoint);
        }

        public Response SendAndReceive(Request request)
        {
            Log.Debug(string.Format("SendAndReceive ThreadName {0}", Thread.CurrentThread.Name));
            lock (_responseBuffer)
            {
                // The Id is registered before sending, so a reply that arrives before this thread
                // reaches Wait is still filed and is found by ContainsKey without waiting.
                _pendingResponseIds.Add(request.Id);
            }

            Response response;
            try
            {
                Send(request);

                lock (_responseBuffer)
                {
                    var id = request.Id;
                    while (!_responseBuffer.ContainsKey(id))
                    {
                        Log.Debug(string.Format("Wait {0}", System.Threading.Thread.CurrentThread.Name));
                        // Wait releases the lock so the receive thread can file responses. Each
                        // call has its own 10000 ms limit, so a pulse for another Id starts a
                        // fresh period.
                        if (!Monitor.Wait(_responseBuffer, 10000))
                        {
                            var message = string.Format("No response received for Id {0} with in {1} ms", id, 10000);
                            Log.Error(message);
                            throw new TimeoutException(message);
                        }
                    }
                    response = _responseBuffer[id];
                }
            }
            finally
            {
                // Runs on success, timeout or send failure, so neither the Id nor a stored
                // response is left behind; a response arriving later is rejected as unknown.
                lock (_responseBuffer)
                {
                    _pendingResponseIds.Remove(request.Id);
                    _responseBuffer.Remove(request.Id);
                }
            }
            return response;
        }

        /// <summary>
        /// The flag is set before the socket is closed, so the receive loop that closing unblocks
        /// ends instead of spinning on the closed socket. Join then waits for the thread to end.
        /// </summary>
        public void Stop()
        {
            lock (_receiveThread)
            {
                _stopReceiveThread = true;
            }
            TryCloseUdpClient();
            // Join has no timeout and returns only after Receive has returned, so Stop must not be
            // called from ReceiveThread itself.
            _receiveThread.Join();
        }

        /// <summary>
        /// Close errors are logged and swallowed so that Stop still reaches Join.
        /// </summary>
        private void TryCloseUdpClient()
        {
            try
            {
                _udpClient.Close();
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Failed to close UDP connection: {0}", e.Message);
            }
        }
    }

    /// <summary>
    /// Delegate for full messages from ISCApp
    /// </summary>
    /// <param name="request">request</param>
    public delegate void RequestReceived(Request request);

    /// <summary>
    /// Delegate for full messages from ISCApp
    /// </summary>
    /// <param name="status"></param>
    public delegate void StatusReceived(StatusMessage status);

    /// <summary>
    /// Delegate for full messages from ISCApp
    /// </summary>
    /// <param name="msg"></param>
    public delegate void MsgReceived(string msg);
}
