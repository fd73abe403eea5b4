using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml;
using CyvaBex.Messages;
using IIscAppLoaderInterfaces;
using CyvaBex.InformationProvider;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using DayOfWeek = IIscAppLoaderInterfaces.DayOfWeek;

namespace CyvaBex
{
    /// <summary>
    /// Connects an isc Application to the ISC-Connector. The application must be
    /// located in a dll file. The method CyvaBex.Load() will load the
    /// app; its Init() method is called once the connector answers the hello, and
    /// received values are forwarded to its OnValueReceived().
    /// </summary>
    class CyvaBex : IIscAppConnector, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const uint MinSupportedNumberParameterIndex = 0x1;
        private const uint MaxSupportedNumberParameterIndex = 200;
        private const uint MinSupportedIpParameterIndex = 0x1;
        private const uint MaxSupportedIpParameterIndex = 100;
        private const uint MinSupportedTextParameterIndex = 0x1;
        private const uint MaxSupportedTextParameterIndex = 500;
        private const uint MinSupportedCo = 0x1;
        private const uint MaxSupportedCo = 2048u;

        private static readonly TimeSpan PingDelay = TimeSpan.FromSeconds(30);

        private static void ThrowIfUnsupportedCo(uint co, string parameterName)
        {
            if (co < MinSupportedCo || co > MaxSupportedCo)
            {
                throw new ArgumentOutOfRangeException(parameterName, $"The given CO number {co} is outside of the supported range {MinSupportedCo}-{MaxSupportedCo}");
            }
        }


        #region Members

        protected readonly Dictionary<uint, DataPointType> _coDptMap = new Dictionary<uint, DataPointType>();
        private readonly IConnection _connection;
        private Timer _helloTimer;
        private Timer _pingTimer;
        private readonly MsgIdManager _msgIdManager;
        public AppState AppState { get { return this._appState; } }
        private IIscAppV2 _app;
        private AppState _appState;
        internal readonly object AppStateLocker = new object();

        #endregion

        #region Construction

        public CyvaBex(IPAddress connectorAppAddress, int connectorAppPort)
            : this(new UdpConnection(connectorAppAddress, connectorAppPort))
        {
        }

        public CyvaBex(IConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection", "connection must not be null");
            }

            this._appState = AppState.None;
            this._msgIdManager = new MsgIdManager();

            this._connection = connection;
            this._connection.OnRequestReceived += this.OnRequestReceived;
            this._connection.OnStatusReceived += this.OnStatusReceived;
            // The timer is created without a due time, so nothing is sent until Load arms it. It
            // reports the current state, which is Uninitialized while the host waits for the
            // handshake.
            this._helloTimer = new Timer(state =>
            {
                try
                {
                    var msg = new StatusMessage()
                    {
                        MessageType = "Hello",
                        Port = this._connection.ReceivePort,
                        State = this._appState
                    };

                    this._connection.Send(msg);
                }
                catch (Exception e)
                {
                    Log.Fatal("SBO: " + e);
                    // Rethrowing inside a timer callback is unhandled on a thread-pool thread,
                    // which ends the process on .NET 4.0; the fatal log entry is the only trace
                    // left behind.
                    throw e;
                }
            });
        }

        #endregion

        #region private helpers

        private void SendMessageToConnectorHost(object message)
        {
            Response response;
            this.SendMessageToConnectorHost(message, out response);
        }

        private void SendMessageToConnectorHost(object message, out Response response)
        { 
            if (message is Request)
            {
                response = this._connection.SendAndReceive((Request) message);
            }
            else
            {
                response = null;
                this._connection.Send(message);
            }

            // Every outgoing message pushes the next ping back by PingDelay (30 s), so pings go
            // out only after 30 s without other traffic. Before the handshake finishes _pingTimer
            // is null and nothing is postponed.
            if (this._pingTimer != null)
            {
                this._pingTimer.Change((int) PingDelay.TotalMilliseconds, (int) PingDelay.TotalMilliseconds);
            }
        }

        private void OnStatusReceived(StatusMessage status)
        {
            // Only the first "HelloAgain" counts: once the hello timer is disposed and nulled,
            // later ones return early, so Init and Run never run twice.
            if (status.MessageType == "HelloAgain")
            {
                if (this._helloTimer == null)
                {
                    return;
                }

                this._helloTimer.Dispose();
                this._helloTimer = null;

                // Init is called only when the connector reports Running; for any other state the
                // hello timer is still stopped and the app stays Uninitialized.
                if (status.State == AppState.Running)
                {
                    try
                    {
                        this._app.Init(this);

                        // The state turns Running after Init but before Run, so values arriving
                        // while Run executes are already forwarded to the app.
                        lock (this.AppStateLocker)
                        {
                            this._appState = AppState.Running;
                            Monitor.PulseAll(this.AppStateLocker);
                        }

                        try
                        {
                            this._app.Run();

                            // Any earlier ping timer is disposed before a new one is created, so
                            // at most one ping timer is active at a time.
                            this._pingTimer?.Dispose();

                            // Pings start only after Run returns without throwing; if Init or Run
                            // throws, the state stays as it was set and no pings are sent.
                            this._pingTimer = new Timer(e =>
                            {
                                try
                                {
                                    var msg = new StatusMessage()
                                    {
                                        MessageType = "Ping",
                                        Port = this._connection.ReceivePort,
                                    };

                                    this._connection.Send(msg);
                                }
                                catch (Exception exc)
                                {
                                    Log.Fatal("Failed to send ping: " + exc);
                                    throw exc;
                                }
                            });

                            this._pingTimer.Change((int)PingDelay.TotalMilliseconds, (int)PingDelay.TotalMilliseconds);
                        }
                        catch (Exception appException)
                        {
                            HandleAppException(appException, $"Run in OnStatusReceived({status})");
                        }
                    }
                    catch (Exception appException)
                    {
                        HandleAppException(appException, $"Init in OnStatusReceived({status})");
                    }
                }
            }
            else if (status.MessageType == "GoodBye")
            {
                // Exit sends its own "GoodBye" while the connection is still open; Main then
                // disposes the host, which stops the connection.
                Exit();
            }
        }

        private static void HandleAppException(Exception exception, string context)
        {
            Log.ErrorFormat("AppException in {0}, Type: {1}, Message: {2}, ToString: {3}", context, exception.GetType().Name, exception.Message, exception);
        }

        public void Load(string filename)
        {
            Log.Debug($"Load DLL {filename}");

            //Load the corresponding Assembly (must be the same as the filename without an extension...)
            Assembly asm = Assembly.LoadFrom(filename);

            //Try to find the class in the assembly:
            string className = Path.GetFileNameWithoutExtension(filename) + ".IscApp";

            //And get and check the IscApp class:
            Log.Debug($"Load Assembly {className}");
            Type tp = asm.GetType(className);
            if (tp == null)
            {
                throw new FileLoadException($"Could not find Type ({className}) in dll.", filename);
            }

            object appObject = Activator.CreateInstance(tp);

            // The V2 interface is preferred; a V1 app is wrapped so the rest of the host only ever
            // calls IIscAppV2 members.
            var appV2 = appObject as IIscAppV2;
            if (appV2 != null)
            {
                this._app = appV2;
            }
            else
            {
                var appV1 = appObject as IIscApp;
                if (appV1 != null)
                {
                    this._app = new LegacyWrapper(appV1);
                }
                else
                {
                    throw new FileLoadException($"{className} does not implement app interface (neither IIscAppLoaderInterfaces.IIscAppV2 nor IIscAppLoaderInterfaces.IIscApp)", filename);
                }
            }

            // The state becomes Uninitialized only after an app object was found; any earlier
            // throw leaves it at None. PulseAll wakes threads waiting on AppStateLocker for a
            // state change.
            lock (this.AppStateLocker)
            {
                this._appState = AppState.Uninitialized;
                Monitor.PulseAll(this.AppStateLocker);
            }

            //The connector is reading on our receive port for responses. If we don't send anything
            //for some time the connector will unsubscribe us. So we must send something every
            //while: Let's send a hello...

            if (this._helloTimer == null)
            {
                Log.Fatal("No timer instance to send hello. Abort...");
                throw new ApplicationException("No hello timer available. Abort.");
            }

            // Starts the hello immediately (due time 0) and repeats it every 10 seconds until the
            // connector answers with "HelloAgain", which disposes this timer; the periodic traffic
            // also keeps the connector from dropping this receive port.
            this._helloTimer.Change(0, 1000 * 10);

            Log.Debug($"DLL load successfully");
        }

        private void OnRequestReceived(Request request)
        {
            // Requests with an unknown Method are ignored without a reply, just like "GetValue".
            if (request.Method == "GetValue")
            {
                // Ignored
            }
            else if (request.Method == "OnValueReceived")
            {
                try
                {
                    var parsedRequest = ParseOnValueReceivedRequest(request);

                    this.OnValueReceived(parsedRequest.Item1, parsedRequest.Item2, parsedRequest.Item3);

                    var response = new Response()
                    {
                        Id = request.Id,
                    };
                    // The acknowledgment carries the request id and is sent only when parsing and
                    // forwarding succeed; after an exception the connector gets no response.
                    this.SendMessageToConnectorHost(response);
                }
                catch (Exception e)
                {
                    Log.ErrorFormat("exception in OnValueReceived handler: {0}", e);
                }
            }
            else if (request.Method == "OnLogModeChanged")
            {
                try
                {
                    // Parsing and switching finish before the acknowledgment, so a mode outside
                    // Basic/Extended or a bad parameter is only logged and never answered.
                    var mode = ParseOnLogModeChangedRequest(request);
                    Log.Info($"Change logging mode to {mode:G}");
                    SwitchLogMode(mode);

                    var response = new Response()
                    {
                        Id = request.Id,
                    };
                    this.SendMessageToConnectorHost(response);
                }
                catch (Exception e)
                {
                    Log.Error($"exception in OnLogModeChanged handler: {e}");
                }
            }
            else if (request.Method == "Exit")
            {
                Exit();
            }
        }

        /// <summary>
        /// Returns (CO id, decoded value, counter). Parameter 0 is the CO id, parameter 1 is the
        /// value tagged by a type name, and the counter is the last "_"-separated part of the
        /// request id.
        /// </summary>
        protected Tuple<uint, object, uint> ParseOnValueReceivedRequest(Request request)
        {
            if (request.Method != "OnValueReceived")
            {
                throw new ArgumentException("Object \"request\" must be an OnValueReceived-Request");
            }

            // Extract arguments
            var coId = Convert.ToUInt32(request.ParameterList[0].Value);

            // try to get MDPT from cache; replace cache content if not found
            DataPointType coDpt;
            // The DPT of each CO is looked up from the connector once and then cached for as long
            // as the host lives; a failing lookup (e.g. result 0) throws and nothing is cached.
            bool cached;
            lock (this._coDptMap)
            {
                cached = this._coDptMap.TryGetValue(coId, out coDpt);
            }
            if (!cached)
            {
                coDpt = this.GetCoDpt(coId);
                lock (this._coDptMap)
                {
                    this._coDptMap[coId] = coDpt;
                }
            }

            object value;
            // A "Boolean" value must already be a boxed bool; any other runtime type throws
            // InvalidCastException here instead of being converted.
            if (request.ParameterList[1].Type == "Boolean")
            {
                value = (bool)request.ParameterList[1].Value;
            }
            else if (request.ParameterList[1].Type == "String")
            {
                value = request.ParameterList[1].Value;
            }
            else if (request.ParameterList[1].Type == "Byte")
            {
                try
                {
                    var byteValue = Convert.ToByte(request.ParameterList[1].Value);
                    // Special treatment for some values that are coded into one byte:
                    switch (coDpt.Main)
                    {
                        // 2-bit set (1 bit controlled, 1 bit value)
                        // 1001 0101: set to 1, no priority
                        case 2:
                            value = KnxValueDecoder.ParseControl(byteValue);
                            break;
                        // Dimming (1-bit control, 3-bit step code)
                        case 3:
                            value = KnxValueDecoder.ParseControlDimmingBlinds(byteValue);
                            break;
                        // Scene control (1-bit control, 1-bit learn, 6 bit scene number)
                        case 18:
                            value = KnxValueDecoder.ParseSceneControl(byteValue);
                            break;
                        // Scene info (1-bit reactivate, 1-bit info, 6-bit scene number)
                        case 26:
                            value = KnxValueDecoder.ParseSceneInfo(byteValue);
                            break;
                        case 5:
                        case 17:
                        case 20: // used for externals
                        case 21:
                        case 23:
                        case 25:
                        case 238: // used for externals
                            value = byteValue;
                            break;
                        case 6:
                            // Main type 6 is signed: raw byte 0xFF becomes -1 and 0x80 becomes
                            // -128.
                            value = (sbyte) byteValue;
                            break;
                        default:
                            value = byteValue;
                            break;
                    }
                }
                catch (OverflowException e)
                {
                    var msg = string.Format("unable to convert {0} to Byte, value out of Range ({1} -> {2} )",
                        request.ParameterList[1].Value, byte.MinValue, byte.MaxValue);
                    Log.Error(msg);
                    throw;
                }
            }
            else if (request.ParameterList[1].Type == "Float")
            {
                // special treatment for values that should be NaN ("Not a Number")
                if (request.ParameterList[1].Value is string && ((string)request.ParameterList[1].Value == "NaN"))
                {
                    value = Double.NaN;
                }
                else
                {
                    try
                    {
                        // A "Float" is handed to the app as a double, even though the error
                        // message names Single.
                        value = Convert.ToDouble(request.ParameterList[1].Value);
                    }
                    catch (OverflowException e)
                    {
                        var msg = string.Format("unable to convert {0} to Single, value out of Range ({1} -> {2} )",
                            request.ParameterList[1].Value, float.MinValue, float.MaxValue);
                        Log.Error(msg);
                        throw;
                    }
                }
            }
            else if (request.ParameterList[1].Type == "Word")
            {
                try
                {
                    value = Convert.ToUInt16(request.ParameterList[1].Value);
                }
                catch (OverflowException e)
                {
                    var msg = string.Format("unable to convert {0} to UInt16, value out of Range ({1} -> {2} )",
                        request.ParameterList[1].Value, UInt16.MinValue, UInt16.MaxValue);
                    Log.Error(msg);
                    throw;
                }
            }
            else if (request.ParameterList[1].Type == "DWord")
            {
                try
                {
                    value = Convert.ToUInt32(request.ParameterList[1].Value);
                    // Special treatment for RGB-values
                    // (convert to RGB)
                    if (coDpt.Main == 232)
                    {
                        value = KnxValueDecoder.ParseRgb((uint) value);
                    }
                }
                catch (OverflowException e)
                {
                    var msg = string.Format("unable to convert {0} to UInt32, value out of Range ({1} -> {2} )",
                        request.ParameterList[1].Value, UInt32.MinValue, UInt32.MaxValue);
                    Log.Error(msg);
                    throw;
                }
            }
            else if (request.ParameterList[1].Type == "Long")
            {
                try
                {
                    value = Convert.ToInt32(request.ParameterList[1].Value);

                    // convert to short as fake you get -32768...32768
                    if (coDpt.Main == 8)
                    {
                        value = (short) (int) value;
                    }
                }
                catch (OverflowException e)
                {
                    var msg = string.Format("unable to convert {0} to Int32, value out of Range ({1} -> {2} )",
                        request.ParameterList[1].Value, Int32.MinValue, Int32.MaxValue);
                    Log.Error(msg);
                    throw;
                }
            }
            else if (request.ParameterList[1].Type == "DateTime")
            {
                // DateTime.Parse uses the current culture, so the text format must match the
                // culture the host runs in.
                value = DateTime.Parse((string) request.ParameterList[1].Value);
            }
            else if (request.ParameterList[1].Type == "TimeOfDay")
            {
                value = ParseTimeOfDay((string) request.ParameterList[1].Value);
            }
            else
            {
                var msg = string.Format("unable to convert {0}, no conversion implemented",
                    request.ParameterList[1].Type);
                Log.Error(msg);
                throw new Exception(msg);
            }


            uint reqCounter;
            try
            {
                // For an id such as "abc_17" the counter is 17; an id without a numeric last part
                // ends up here and is reported as a failure.
                reqCounter = Convert.ToUInt32(request.Id.Split('_').Last());
            }
            catch (Exception e)
            {
                var errMsg = "Failed to determine req id: " + e.Message;
                Log.Error(errMsg);
                throw new Exception(errMsg);
            }

            return new Tuple<uint, object, uint>(coId, value, reqCounter);
        }

        private static IscLogMode ParseOnLogModeChangedRequest(Request request)
        {
            // Exactly one Byte parameter is accepted; its value is cast to IscLogMode unchecked,
            // so unknown numbers are rejected only by SwitchLogMode.
            if (request.ParameterList.Length != 1)
            {
                throw new ArgumentException("Invalid parameter list");
            }

            if (request.ParameterList[0].Type != "Byte")
            {
                throw new InvalidOperationException("Unexpected type: " + request.ParameterList[0].Type);
            }

            return (IscLogMode)Convert.ToByte(request.ParameterList[0].Value);
        }

        private static void SwitchLogMode(IscLogMode mode)
        {
            var logger = (Hierarchy) LogManager.GetRepository();

            Level rootLevel, appenderLevel;
            // Basic: root logs Info and above, buffering appenders flush on Error. Extended:
            // everything from Debug on is logged and flushed.
            switch (mode)
            {
                case IscLogMode.Basic:
                    rootLevel = Level.Info;
                    appenderLevel = Level.Error;
                    break;
                case IscLogMode.Extended:
                    rootLevel = Level.Debug;
                    appenderLevel = Level.Debug;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }

            logger.Root.Level = rootLevel;

            foreach (var appender in logger.GetAppenders())
            {
                var bufferingAppender = appender as BufferingAppenderSkeleton;
                if (bufferingAppender != null)
                {
                    ((LevelEvaluator)bufferingAppender.Evaluator).Threshold = appenderLevel;
                }
            }

            // Only loggers with their own explicit level are reset; loggers without one already
            // inherit the new root level.
            foreach (var currentLogger in logger.GetCurrentLoggers())
            {
                var hierarchyLogger = currentLogger as Logger;
                if (hierarchyLogger?.Level != null)
                {
                    hierarchyLogger.Level = rootLevel;
                }
            }

            // Raising the event lets log4net pick up the level changes made directly on the
            // objects.
            logger.RaiseConfigurationChanged(EventArgs.Empty);
        }

        private static DptTimeOfDay ParseTimeOfDay(string formatted)
        {
            // The expected form is "HH:MM:SS D", for example "13:05:09 2": exactly 10 characters,
            // colons at index 2 and 5, a space at 8, and a single weekday digit at 9.
            if (formatted.Length != 10
                || formatted[2] != ':'
                || formatted[5] != ':'
                || formatted[8] != ' ')
            {
                throw new ArgumentException("Does not look like a formatted TimeOfDay: " + formatted);
            }

            // The weekday digit must be a defined DayOfWeek value of the app interface; hours,
            // minutes and seconds are parsed but not range-checked here.
            var weekDay = int.Parse(formatted.Substring(9, 1));
            if (!Enum.IsDefined(typeof(DayOfWeek), weekDay))
            {
                throw new ArgumentException("That is not a KNX weekday: " + weekDay);
            }

            return new DptTimeOfDay(
                byte.Parse(formatted.Substring(0, 2)),
                byte.Parse(formatted.Substring(3, 2)),
                byte.Parse(formatted.Substring(6, 2)),
                (DayOfWeek) weekDay);
        }

        /// <summary>
        /// Exits the app, says goodbye to the connector and sets the state to Exit.
        /// </summary>
        private void Exit()
        {
            #region Exit Client

            // An exception from the app's Exit is only logged, so the GoodBye and the Exit state
            // are always sent and set afterwards.
            try
            {
                this._app.Exit();
            }
            catch (Exception appException)
            {
                HandleAppException(appException, "Exit");
            }

            var message = new StatusMessage()
            {
                MessageType = "GoodBye",
                Port = this._connection.ReceivePort,
                State = AppState.Exit
            };
            this.SendMessageToConnectorHost(message);

            lock (this.AppStateLocker)
            {
                this._appState = AppState.Exit;
                Monitor.PulseAll(this.AppStateLocker);
            }

            #endregion
        }

        private void OnValueReceived(uint coId, object value, uint reqCounter)
        {
            bool running;
            lock (this.AppStateLocker)
            {
                // The state is read under the lock, but the app is called outside it; a value can
                // reach the app shortly after another thread switched the state to Exit.
                running = (this._appState == AppState.Running);
            }

            if (!running)
            {
                Log.Warn($"App not running yet. Do not forward value to app. CO {coId}, value: {value}");
            }
            else
            {
                #region Call App Function

                try
                {
                    //And get the Value by calling a function within the app:
                    this._app.OnValueReceived(coId, value, reqCounter);
                }
                catch (Exception appException)
                {
                    HandleAppException(appException, $"OnValueReceived(#{coId}, val={value})");
                }

                #endregion
            }
        }

        /// <summary>
        /// Maps a DPT main number to the CLR type exchanged with the connector. Main type 4 and
        /// unlisted numbers throw NotSupportedException, which makes writes to such COs fail.
        /// </summary>
        private static Type GetTypeForDpt(DataPointType coDpt)
        {
            // FYI: https://www.knx.org/knx-en/knx/tools/application-stager/groupaddress-pool/

            switch (coDpt.Main)
            {
                case 1:
                    return typeof(bool);
                case 2:
                    return typeof(DptControl);
                case 3:
                    return typeof(DptControlDimmingBlinds);
                case 5:
                case 17: // scene number
                case 20: // is only used for externals, which actually are sbyte (-100..100%)!
                case 21: // status with mode and validity
                case 23: // errors of PWM step code
                case 25: // hvac operation modes
                case 238: // is only used for externals, which actually are sbyte (-100..100%)!
                    return typeof(byte);
                case 18:
                    return typeof(DptSceneControl);
                case 26:
                    return typeof(DptSceneInfo);
                case 4:
                    throw new NotSupportedException();
                case 6:
                    return typeof(sbyte);
                case 7: // 2-octet unsig counter
                case 22: // 16 ports with "network presence at port?"
                case 237: // used for externals (0..10000 -> 0..100%)
                case 217: // version
                case 234: // Identification: 4-bit device group, 4-bit default device type/variant
                    return typeof(UInt16);
                case 8:
                    return typeof(Int16);
                case 9:
                case 14:
                    return typeof(float);
                case 10:
                    return typeof(DptTimeOfDay);
                case 11:
                    return typeof(DateTime);
                case 12:
                case 15: // used for externals
                case 27: // 32 ports with "network presence at port?"
                case 30: // key activity and corresponding access data
                    return typeof(UInt32);
                case 232:
                    return typeof(DptColourRGB);
                case 13:
                    return typeof(Int32);
                case 16:
                    return typeof(string);
                default:
                    throw new NotSupportedException();
            }
        }
        #endregion

        public void SendValueReadRequest(uint coId)
        {
            ThrowIfUnsupportedCo(coId, nameof(coId));

            var request = new Request
            {
                Id = this._msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod().Name,
                ParameterList = new[] {
                    new Parameter() {
                        Type = Helper.SystemType2TypeName(coId.GetType()),
                        Value = coId
                    }
                }
            };
            this.SendMessageToConnectorHost(request);
        }

        public void WriteValue(uint coId, object value)
        {
            bool running;
            lock (this.AppStateLocker)
            {
                running = this._appState == AppState.Running;
            }

            // Writes are dropped silently (only a warning) until the handshake has set Running,
            // and again after Exit.
            if (!running)
            {
                Log.Warn($"KNX communication not available. Dropping write request on {coId}, value: {value}");
                return;
            }

            var request = GetRequestForWriteValue(coId, value);
            request.Method = MethodBase.GetCurrentMethod().Name;
            // This goes directly to the connection, so unlike SendMessageToConnectorHost it does
            // not postpone the ping timer.
            Response response = this._connection.SendAndReceive(request);

            // Error handling
            if (!((bool)response.Result) && response.Error != string.Empty)
            {
                NativeHostWriteValueResponse writeValueResponse;
                if (Enum.TryParse(response.Error, out writeValueResponse))
                {
                    Log.ErrorFormat("WriteValue rejected (Reason: {0}), CoId: {1}, Value: {2} ", writeValueResponse.ToString("G"), coId, value);
                    throw new ArgumentOutOfRangeException(nameof(value), value, writeValueResponse.ToString("G"));
                }
                else
                {
                    Log.ErrorFormat("Received unknown ErrorCode {0}", response.Error);
                }
            }
        }

        protected Request GetRequestForWriteValue(uint coId, Object value)
        {
            ThrowIfUnsupportedCo(coId, nameof(coId));

            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // try to get MDPT from cache; replace cache content if not found
            DataPointType coDpt;
            bool cached;
            lock (this._coDptMap)
            {
                cached = this._coDptMap.TryGetValue(coId, out coDpt);
            }
            if (!cached)
            {
                coDpt = this.GetCoDpt(coId);
                lock (this._coDptMap)
                {
                    this._coDptMap[coId] = coDpt;
                }
            }

            // Convert value to corresponding DPT
            var knxType = GetTypeForDpt(coDpt);

            // if there is a corresponding DPT and value is string
            if (knxType != typeof(string) && value is string)
            {
                var stringValue = (string)value;
                if (knxType == typeof(bool))
                {
                    value = XmlConvert.ToBoolean(stringValue.ToLower());
                }
                else if (knxType == typeof(int) || knxType == typeof(Int16))
                {
                    value = XmlConvert.ToInt32(stringValue);
                }
                else if (knxType == typeof(uint) || knxType == typeof(UInt16))
                {
                    value = XmlConvert.ToUInt32(stringValue);
                }
                else if (knxType == typeof(float) || knxType == typeof(double))
                {
                    value = XmlConvert.ToSingle(stringValue);
                }
            }

            string valueTypeString;

            // Composite values (colour, scene, control types) supply their own raw encoding and
            // keep their own type name; plain values are converted to the DPT's CLR type.
            if (value is IIscKnxValue)
            {
                valueTypeString = Helper.SystemType2TypeName(value.GetType());
                value = ((IIscKnxValue)value).GetKnxValue();
            }
            else
            {
                // special handling for sbytes that are used as bytes (such as externals)
                value = Convert.ChangeType(value, knxType, CultureInfo.InvariantCulture);
                // Main type 6 is sent as the raw byte of the sbyte: -1 goes out as 255 and -128 as
                // 128.
                if (coDpt.Main == 6)
                {
                    value = (byte)(sbyte)value;
                }

                valueTypeString = Helper.SystemType2TypeName(value.GetType());
            }

            var request = new Request
            {
                Id = this._msgIdManager.NextId(),
                ParameterList = new[] {
                    new Parameter() {
                        Type = Helper.SystemType2TypeName(coId.GetType()),
                        Value = coId
                    },
                    new Parameter() {
                        Type = valueTypeString,
                        Value = value
                    }
                }
            };
            return request;
        }

        public DataPointType GetCoDpt(UInt32 coId)
        {
            ThrowIfUnsupportedCo(coId, nameof(coId));

            var request = new Request
            {
                Id = this._msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod().Name,
                ParameterList = new[] {
                    new Parameter() {
                        Type = Helper.SystemType2TypeName(coId.GetType()),
                        Value = coId
                    }
                }
            };

            // send and receive
            var response = this._connection.SendAndReceive(request);

            // convert Response Result from second
            var dptCoded = Convert.ToInt32(response.Result);
            // The connector returns 0 for a CO that does not exist. Otherwise the main type is in
            // the upper and the sub type in the lower 16 bits, e.g. 0x00090001 gives 9.001.
            if (dptCoded == 0)
            {
                throw new ArgumentException("CO not available", nameof(coId));
            }
            var main = (UInt16)(dptCoded >> 0x10);
            var sub = (UInt16)(dptCoded & 0xffff);

            return new DataPointType(main, sub);
        }

        public bool IsCoActive(UInt32 coId)
        {
            ThrowIfUnsupportedCo(coId, nameof(coId));

            var request = new Request
            {
                Id = this._msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod().Name,
                ParameterList = new[] {
                    new Parameter() {
                        Type = Helper.SystemType2TypeName(coId.GetType()),
                        Value = coId
                    }
                }
            };

            // send and receive
            var response = this._connection.SendAndReceive(request);

            // convert Response Result from second
            var isActive = Convert.ToBoolean(response.Result);
            return isActive;
        }


        public IPAddress GetIpParameter(UInt32 num)
        {
            if (num < MinSupportedIpParameterIndex || num > MaxSupportedIpParameterIndex)
            {
                throw new ArgumentOutOfRangeException(nameof(num), $"The IP parameter index {num} is outside of the supported range {MinSupportedIpParameterIndex}-{MaxSupportedIpParameterIndex}");
            }

            var request = new Request
            {
                Id = this._msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod().Name,
                ParameterList = new[] {
                    new Parameter() {
                        Type = Helper.SystemType2TypeName(num.GetType()),
                        Value = num
                    }
                }
            };

            // send and receive
            var response = this._connection.SendAndReceive(request);

            // convert Response Result from second
            IPAddress result;
            // An unparsable result is only logged and null is returned, so callers must handle
            // null.
            if (!IPAddress.TryParse(response.Result as string, out result))
            {
                Log.Error($"Unable to parse {response.Result} to valid IPAddress.");
            }

            return result;
        }


        public int GetNumberParameter(UInt32 num)
        {
            if (num < MinSupportedNumberParameterIndex || num > MaxSupportedNumberParameterIndex)
            {
                throw new ArgumentOutOfRangeException(nameof(num), $"The number parameter index {num} is outside of the supported range {MinSupportedNumberParameterIndex}-{MaxSupportedNumberParameterIndex}");
            }

            var request = new Request
            {
                Id = this._msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod().Name,
                ParameterList = new[] {
                    new Parameter() {
                        Type = Helper.SystemType2TypeName(num.GetType()),
                        Value = num
                    }
                }
            };

            // send and receive
            var response = this._connection.SendAndReceive(request);

            // convert Response Result from second
            var result = Convert.ToInt32(response.Result);

            return result;
        }


        public string GetTextParameter(UInt32 num)
        {
            if (num < MinSupportedTextParameterIndex || num > MaxSupportedTextParameterIndex)
            {
                throw new ArgumentOutOfRangeException(nameof(num), $"The text parameter index {num} is outside of the supported range {MinSupportedTextParameterIndex}-{MaxSupportedTextParameterIndex}");
            }

            var request = new Request
            {
                Id = this._msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod().Name,
                ParameterList = new[] {
                    new Parameter() {
                        Type = Helper.SystemType2TypeName(num.GetType()),
                        Value = num
                    }
                }
            };

            // send and receive
            var response = this._connection.SendAndReceive(request);

            // convert Response Result from second
            var result = response.Result as string;

            return result;
        }

        public void SetRunLedCode(int count)
        {
            var request = new Request
            {
                Id = this._msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod().Name,
                ParameterList = new[] {
                    new Parameter() {
                        Type = Helper.SystemType2TypeName(count.GetType()),
                        Value = count
                    }
                }
            };

            // send and receive
            var response = this._connection.SendAndReceive(request);
        }

        public void TriggerTrafficLed()
        {
            var request = new Request
                          {
                              Id = this._msgIdManager.NextId(),
                              Method = MethodBase.GetCurrentMethod().Name,
                          };

            // send and receive
            var response = this._connection.SendAndReceive(request);
        }

        public void SetRS485Termination(bool terminationActive)
        {
            // Only on Linux is the termination written to the sysfs LED node ("1" on, "0" off); on
            // other platforms the call does nothing.
            if (IsRunningOnIseSmartConnect)
            {
                const string leds = @"/sys/class/leds/rs485termination/brightness";
                if (!File.Exists(leds))
                {
                    throw new ArgumentException($"Device {leds} not exist.");
                }

                if (terminationActive)
                {
                    File.WriteAllText(leds, "1");
                }
                else
                {
                    File.WriteAllText(leds, "0");
                }
            }
        }

        public void SetDnsServer(IPAddress ipAddress)
        {
            if (ipAddress == null)
            {
                throw new ArgumentNullException(nameof(ipAddress));
            }
            // Only IPv4 addresses are accepted; the address is sent in text form.
            if (ipAddress.AddressFamily  != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                throw new ArgumentException("The DNS server address can only be IPv4 (32-bit).", nameof(ipAddress));
            }


            var request = new Request
            {
                Id = this._msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod().Name,
                ParameterList = new[] {
                    new Parameter() {
                        Type = Helper.SystemType2TypeName(typeof(string)),
                        Value = ipAddress.ToString()
                    }
                }
            };

            // send and receive
            var response = this._connection.SendAndReceive(request);

            // convert Response Result from second
            bool result;
            try
            {
                result = Convert.ToBoolean(response.Result);
            }
            catch (Exception)
            {
                Log.Error($"Unable to parse {response.Result} to valid Bool.");
                throw;
            }

            // A false result from the connector is turned into an exception, so returning normally
            // means the server was set.
            if (result==false)
            {
                throw new InvalidOperationException("Setting the DNS server failed for a reason that is unknown in this context. If the problem persists, contact Fabrikam Controls for support.");
            }
        }

        public bool IsSdCardPresent
        {
            get { return SdCardInformationProvider.IsSdCardPresent; }
        }

        public string SdCardPath
        {
            get { return SdCardInformationProvider.GetSdCardPath(); }
        }
        
        public bool ResetUsbConfiguration()
        {
            if (this.IsRunningOnIseSmartConnect)
            {
                const string usbPath = @"/sys/bus/usb/devices/usb1/bConfigurationValue";

                if (!File.Exists(usbPath))
                {
                    Log.Error("Reset USB configuration is called on the programmable device without any USB hardware!");
                    return false;
                }

                // Writing 0 and then 1 to bConfigurationValue deconfigures and reconfigures the
                // USB bus; the one-second pause gives devices time to detach before they are
                // re-enumerated.
                File.WriteAllText(usbPath, "0");
                Thread.Sleep(1000);
                File.WriteAllText(usbPath, "1");
                return true;
            }

            Log.Info("USB reset configuration suppressed in debug mode! The return value indicates the setting in the debug configuration.");
            // Off Linux nothing is reset; the result mirrors whether a serial port is reported
            // present.
            return this.IsSerialPortPresent;
        }

        public string ConfigRootPath
        {
            get
            {
                return UserPartitionInfoProvider.GetConfigRootPath();
            }
        }

        public bool IsSerialPortPresent
        {
            get
            {
                return SerialInterfaceInfoProvider.IsSerialPortPresent;
            }
        }

        public string SerialPortName
        {
            get
            {
                return SerialInterfaceInfoProvider.GetSerialPortName();
            }
        }

        public bool IsRunningOnIseSmartConnect
        {
            get
            {
                return Helper.IsRunningOnLinux();
            }
        }

        /// <summary>
        /// Handlers are detached before the connection is disposed, so no incoming message reaches
        /// this instance while it is torn down.
        /// </summary>
        public void Dispose()
        {
            this._connection.OnStatusReceived -= this.OnStatusReceived;
            this._connection.OnRequestReceived -= this.OnRequestReceived;
            this._connection.Dispose();
            this._helloTimer?.Dispose();
            this._pingTimer?.Dispose();
        }
    }
}
