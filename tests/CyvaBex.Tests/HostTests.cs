/*
 * Tests the CyvaBex host against FakeConnection and IscApp. FakeConnection records what the host
 * sends and requests, and answers requests through a replaceable Respond delegate. IscApp is the
 * app the host loads from this test assembly. The HostTests constructor makes GetCoDpt answer from
 * _dpts, so each test stores a CO's encoded DPT before calling Start, which builds a host, loads
 * this assembly and by default raises the HelloAgain status. Tests then push JSON requests or
 * status messages through the fake and assert on the app's recorded calls and values and on what
 * the host sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using CyvaBex;
using CyvaBex.Messages;
using IIscAppLoaderInterfaces;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json;
using DayOfWeek = IIscAppLoaderInterfaces.DayOfWeek;
using Host = CyvaBex.CyvaBex;

namespace CyvaBex.Tests
{
    /// <summary>
    /// The app the host loads in these tests: CyvaBex.Tests.dll holds CyvaBex.Tests.IscApp.
    /// </summary>
    public class IscApp : IIscAppV2
    {
        /// <summary>
        /// Every constructor call overwrites this static, so it holds the most recently created app
        /// in the process; tests read it after Start.
        /// </summary>
        public static IscApp Last;
        public readonly List<string> Calls = new List<string>();
        public readonly List<(uint Co, object Value, uint Counter)> Values = new List<(uint, object, uint)>();
        public IIscAppConnector Connector;

        public IscApp() { Last = this; }
        public void Init(IIscAppConnector iscAppConn) { Connector = iscAppConn; Calls.Add("Init"); }
        public void Run() { Calls.Add("Run"); }
        public void Exit() { Calls.Add("Exit"); }
        public object GetValue(uint coId, uint reqCounter) => null;
        /// <summary>
        /// Adds under a lock on Values so that concurrent calls cannot corrupt the list.
        /// </summary>
        public void OnValueReceived(uint coId, object value, uint reqCounter) { lock (Values) Values.Add((coId, value, reqCounter)); }
    }

    /// <summary>
    /// The connection as the host sees it; like the UDP socket, it cannot send once stopped.
    /// </summary>
    class FakeConnection : IConnection
    {
        public readonly List<object> Sent = new List<object>();
        public readonly List<Request> Requests = new List<Request>();
        /// <summary>
        /// By default every request is acknowledged with Result true; the HostTests constructor and
        /// some tests replace this.
        /// </summary>
        public Func<Request, Response> Respond = r => new Response { Id = r.Id, Result = true, Error = "" };
        public bool Stopped;
        public event RequestReceived OnRequestReceived;
        public event StatusReceived OnStatusReceived;
        public int ReceivePort => 4711;

        public void Send(object obj)
        {
            if (Stopped) throw new ObjectDisposedException("socket");
            lock (Sent) Sent.Add(obj);
        }

        public void SendMsg(string msg) { }

        public Response SendAndReceive(Request request)
        {
            if (Stopped) throw new ObjectDisposedException("socket");
            lock (Requests) Requests.Add(request);
            return Respond(request);
        }

        public void Stop() { Stopped = true; }
        public void Dispose() { }
        /// <summary>
        /// Raises OnRequestReceived synchronously with the deserialized request. With no handler
        /// attached the invocation throws NullReferenceException, so the host must be constructed
        /// first.
        /// </summary>
        public void Receive(string json) => OnRequestReceived(JsonConvert.DeserializeObject<Request>(json));
        public void Status(string type, AppState state) => OnStatusReceived(new StatusMessage { MessageType = type, State = state });
        /// <summary>
        /// Copies under the lock so that assertions enumerate a snapshot while the host may still
        /// be adding.
        /// </summary>
        public List<T> SentOf<T>() { lock (Sent) return Sent.OfType<T>().ToList(); }
    }

    public class HostTests
    {
        private readonly FakeConnection _connection = new FakeConnection();
        private readonly Dictionary<uint, int> _dpts = new Dictionary<uint, int>();

        public HostTests()
        {
            // Answers GetCoDpt with the DPT stored for the CO in the first parameter, boxed as a
            // long. A CO never stored answers 0, which the CO 71 rejection row relies on.
            _connection.Respond = r => r.Method == "GetCoDpt"
                ? new Response { Id = r.Id, Result = (long)_dpts.GetValueOrDefault(Convert.ToUInt32(r.ParameterList[0].Value)) }
                : new Response { Id = r.Id, Result = true, Error = "" };
        }

        /// <summary>
        /// Puts the main number in the high 16 bits and the sub number in the low 16: Dpt(14, 19) =
        /// 14 × 65536 + 19 = 917523.
        /// </summary>
        private static int Dpt(int main, int sub) => (main << 16) | sub;

        private Host Start(bool helloAgain = true)
        {
            var host = new Host(_connection);
            host.Load(typeof(IscApp).Assembly.Location);
            if (helloAgain)
            {
                _connection.Status("HelloAgain", AppState.Running);
            }
            return host;
        }

        /// <summary>
        /// The json argument is inserted verbatim, so strings must carry their own quotes, as
        /// "\"NaN\"" does. For example, ValueRequest(60, "Float", "16.0") gives ParameterList
        /// [{"Type":"DWord","Value":60},{"Type":"Float","Value":16.0}].
        /// </summary>
        private static string ValueRequest(uint co, string type, string json, string id = "KnxConnector_17") =>
            $"{{\"Id\":\"{id}\",\"Method\":\"OnValueReceived\",\"ParameterList\":[{{\"Type\":\"DWord\",\"Value\":{co}}},{{\"Type\":\"{type}\",\"Value\":{json}}}]}}";

        [Fact]
        public void HelloThenHelloAgainInitsAndRunsTheApp_ValuesAndWritesWaitForIt()
        {
            _dpts[60] = Dpt(14, 19);
            using var host = Start(helloAgain: false);
            // Polls for up to 5000 ms so the test does not depend on Hello being sent before Start
            // returns.
            System.Threading.SpinWait.SpinUntil(() => _connection.SentOf<StatusMessage>().Any(), 5000);
            var hello = _connection.SentOf<StatusMessage>().First();
            Assert.Equal(("Hello", 4711, AppState.Uninitialized), (hello.MessageType, hello.Port, hello.State));

            // Before HelloAgain, a received value must not reach the app, and a write must not go
            // out as a WriteValue request.
            _connection.Receive(ValueRequest(60, "Float", "16.0"));
            host.WriteValue(60, 16.0);
            Assert.Empty(IscApp.Last.Values);
            Assert.DoesNotContain(_connection.Requests, r => r.Method == "WriteValue");

            _connection.Status("HelloAgain", AppState.Running);
            Assert.Equal(new[] { "Init", "Run" }, IscApp.Last.Calls);
            Assert.Same(host, IscApp.Last.Connector);
            Assert.Equal(AppState.Running, host.AppState);
        }

        [Theory]
        [InlineData("/nonexistent/EChargeIIApp.dll", typeof(FileNotFoundException))]
        [InlineData("CyvaBex.dll", typeof(FileLoadException))]
        public void LoadRejectsAMissingOrWrongDll(string file, Type exception)
        {
            using var host = new Host(_connection);
            // Path.Combine returns the second path unchanged when it is rooted, so the first row
            // tries /nonexistent/EChargeIIApp.dll as given.
            var path = Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location), file);
            // Loading the host's own DLL must fail with a FileLoadException whose message names
            // CyvaBex.IscApp. In either row AppState stays None.
            var e = Assert.Throws(exception, () => host.Load(path));
            Assert.Equal(AppState.None, host.AppState);
            if (exception == typeof(FileLoadException)) Assert.Contains("CyvaBex.IscApp", e.Message);
        }

        /// <summary>
        /// Each row gives the encoded DPT, the JSON type and raw value, the request id, the object
        /// the app must get, and the counter taken from the id's trailing number ("a_b_3" gives 3).
        /// For example, Byte 133 is 0x85, which has the high bit set and 5 below it, so it becomes
        /// DptSceneControl(true, 5). Long 40000 under DPT 8.1 wraps to 40000 − 65536 = −25536.
        /// DWord 1223476 is 0x12AB34, the RGB bytes 0x12, 0xAB and 0x34.
        /// </summary>
        public static TheoryData<int, string, string, string, object, uint> ReceivedValues => new TheoryData<int, string, string, string, object, uint>
        {
            { Dpt(2, 1), "Byte", "3", "KnxConnector_17", new DptControl(true, true), 17 },
            { Dpt(3, 7), "Byte", "11", "KnxConnector_17", new DptControlDimmingBlinds(true, 3), 17 },
            { Dpt(5, 10), "Byte", "200", "KnxConnector_17", (byte)200, 17 },
            { Dpt(6, 10), "Byte", "255", "KnxConnector_17", (sbyte)-1, 17 },
            { Dpt(18, 1), "Byte", "133", "KnxConnector_17", new DptSceneControl(true, 5), 17 },
            { Dpt(26, 1), "Byte", "69", "KnxConnector_17", new DptSceneInfo(true, 5), 17 },
            { Dpt(9, 1), "Float", "\"NaN\"", "KnxConnector_17", double.NaN, 17 },
            { Dpt(14, 19), "Float", "16.5", "a_b_3", 16.5, 3 },
            { Dpt(8, 1), "Long", "40000", "KnxConnector_17", (short)-25536, 17 },
            { Dpt(13, 1), "Long", "40000", "KnxConnector_17", 40000, 17 },
            { Dpt(232, 600), "DWord", "1223476", "KnxConnector_17", new DptColourRGB(0x12, 0xAB, 0x34), 17 },
            { Dpt(12, 1), "DWord", "70000", "KnxConnector_17", 70000u, 17 },
            { Dpt(7, 1), "Word", "65535", "KnxConnector_4294967295", (ushort)65535, uint.MaxValue },
            { Dpt(10, 1), "TimeOfDay", "\"13:05:09 2\"", "KnxConnector_17", new DptTimeOfDay(13, 5, 9, DayOfWeek.Tuesday), 17 },
            { Dpt(1, 1), "Boolean", "true", "KnxConnector_17", true, 17 },
            { Dpt(16, 1), "String", "\"abc\"", "KnxConnector_17", "abc", 17 },
        };

        [Theory]
        [MemberData(nameof(ReceivedValues))]
        public void ReceivedValueIsParsedByTypeAndDptAndAcked(int dpt, string type, string json, string id, object expected, uint counter)
        {
            _dpts[70] = dpt;
            using var host = Start();
            // The value is sent twice. Both copies must reach the app and be acknowledged with the
            // request's Id, yet GetCoDpt may be asked only once, so the host must reuse the DPT it
            // learned for CO 70.
            _connection.Receive(ValueRequest(70, type, json, id));
            _connection.Receive(ValueRequest(70, type, json, id));

            Assert.Equal((70u, expected, counter), IscApp.Last.Values[0]);
            Assert.Equal(2, IscApp.Last.Values.Count);
            Assert.Single(_connection.Requests, r => r.Method == "GetCoDpt");
            Assert.Equal(2, _connection.SentOf<Response>().Count(r => r.Id == id));
        }

        /// <summary>
        /// The rows cover an unknown type name, 300 beyond a byte, an id with no trailing counter,
        /// CO 71 whose DPT answers 0, and a time with day 8.
        /// </summary>
        [Theory]
        [InlineData(70u, "Foo", "1", "KnxConnector_17")]
        [InlineData(70u, "Byte", "300", "KnxConnector_17")]
        [InlineData(70u, "Byte", "1", "KnxConnector")]
        [InlineData(71u, "Byte", "1", "KnxConnector_17")]
        [InlineData(70u, "TimeOfDay", "\"13:05:09 8\"", "KnxConnector_17")]
        public void UnparsableValueIsNeitherForwardedNorAcked(uint co, string type, string json, string id)
        {
            _dpts[70] = Dpt(5, 1);
            using var host = Start();
            _connection.Receive(ValueRequest(co, type, json, id));
            Assert.Empty(IscApp.Last.Values);
            Assert.Empty(_connection.SentOf<Response>());
        }

        /// <summary>
        /// Each row gives the CO's DPT, the value passed to WriteValue, and the JSON type and value
        /// the request must carry. Conversion follows the DPT, not the input's type: −1 under DPT
        /// 6.10 goes out as Byte 255, the string "True" as Boolean true, and DptSceneControl(true,
        /// 5) as 0x85.
        /// </summary>
        public static TheoryData<int, object, string, object> Writes => new TheoryData<int, object, string, object>
        {
            { Dpt(1, 1), true, "Boolean", true },
            { Dpt(1, 1), "True", "Boolean", true },
            { Dpt(5, 1), 200, "Byte", (byte)200 },
            { Dpt(6, 10), -1, "Byte", (byte)255 },
            { Dpt(7, 1), "65535", "Word", (ushort)65535 },
            { Dpt(8, 1), -5, "Long", (short)-5 },
            { Dpt(9, 1), 21.5, "Float", 21.5f },
            { Dpt(13, 10), 1234, "Long", 1234 },
            { Dpt(16, 1), "abc", "String", "abc" },
            { Dpt(232, 600), new DptColourRGB(0x12, 0xAB, 0x34), "DWord", 0x12AB34u },
            { Dpt(18, 1), new DptSceneControl(true, 5), "Byte", (byte)0x85 },
            { Dpt(10, 1), new DptTimeOfDay(13, 5, 9, DayOfWeek.Tuesday), "TimeOfDay", "13:05:09 2" },
        };

        [Theory]
        [MemberData(nameof(Writes))]
        public void WriteValueSendsTheValueAsTheCoDptNeeds(int dpt, object value, string type, object sent)
        {
            _dpts[61] = dpt;
            using var host = Start();
            host.WriteValue(61, value);

            var request = Assert.Single(_connection.Requests, r => r.Method == "WriteValue");
            // The CO number goes first as a DWord holding a uint, and the converted value goes
            // second.
            Assert.Equal(("DWord", (object)61u), (request.ParameterList[0].Type, request.ParameterList[0].Value));
            Assert.Equal((type, sent), (request.ParameterList[1].Type, request.ParameterList[1].Value));
        }

        [Theory]
        [InlineData(5, false, "InvalidCO", typeof(ArgumentOutOfRangeException))]
        [InlineData(5, false, "IncompatibleType", typeof(ArgumentOutOfRangeException))]
        [InlineData(5, false, "Bogus", null)]
        [InlineData(5, true, "", null)]
        [InlineData(4, true, "", typeof(NotSupportedException))]
        public void WriteValueIsRejectedByTheConnectorsError(int main, bool result, string error, Type exception)
        {
            _dpts[61] = Dpt(main, 1);
            using var host = Start();
            // Respond is replaced after Start so GetCoDpt still returns the stored DPT while
            // WriteValue gets the row's Result and Error. Result false with InvalidCO or
            // IncompatibleType must throw ArgumentOutOfRangeException, false with other text
            // throws nothing, and main number 4 throws NotSupportedException even when the
            // connector accepts.
            _connection.Respond = r => r.Method == "GetCoDpt"
                ? new Response { Id = r.Id, Result = (long)_dpts[61] }
                : new Response { Id = r.Id, Result = result, Error = error };

            var thrown = Record.Exception(() => host.WriteValue(61, 7));
            Assert.Equal(exception, thrown?.GetType());
        }

        [Theory]
        [InlineData("[{\"Type\":\"Byte\",\"Value\":1}]", true, "DEBUG")]
        [InlineData("[{\"Type\":\"Byte\",\"Value\":0}]", true, "INFO")]
        [InlineData("[{\"Type\":\"Long\",\"Value\":1}]", false, "WARN")]
        [InlineData("[{\"Type\":\"Byte\",\"Value\":5}]", false, "WARN")]
        [InlineData("[{\"Type\":\"Byte\",\"Value\":1},{\"Type\":\"Byte\",\"Value\":1}]", false, "WARN")]
        public void LogModeChangeIsCheckedThenSwitchesTheRootLevel(string parameters, bool acked, string level)
        {
            // This is the log4net root logger of the repository the host assembly logs to, so its
            // level is shared state.
            var root = ((Hierarchy)LogManager.GetRepository(typeof(Host).Assembly)).Root;
            using var host = Start();
            // The lock on typeof(LogManager) keeps other code that locks the same object from
            // changing the level between setting Warn and reading it back.
            lock (typeof(LogManager))
            {
                // Starting from Warn makes a rejected change visible. A single Byte 1 must give
                // DEBUG and Byte 0 INFO, while a Long, the value 5 or two parameters leave WARN
                // and get no acknowledgement.
                root.Level = Level.Warn;
                _connection.Receive($"{{\"Id\":\"KnxConnector_5\",\"Method\":\"OnLogModeChanged\",\"ParameterList\":{parameters}}}");
                Assert.Equal(level, root.Level.Name);
            }
            Assert.Equal(acked, _connection.SentOf<Response>().Any(r => r.Id == "KnxConnector_5"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ConnectorGoodByeOrExitRequestExitsTheAppAndSaysGoodBye(bool goodByeStatus)
        {
            using var host = Start();
            // Either path must call Exit after Init and Run, send a GoodBye status with state
            // Exit, and leave AppState at Exit.
            if (goodByeStatus)
                _connection.Status("GoodBye", AppState.Exit);
            else
                _connection.Receive("{\"Id\":\"KnxConnector_9\",\"Method\":\"Exit\"}");

            Assert.Equal(new[] { "Init", "Run", "Exit" }, IscApp.Last.Calls);
            Assert.Contains(_connection.SentOf<StatusMessage>(), s => s.MessageType == "GoodBye" && s.State == AppState.Exit);
            Assert.Equal(AppState.Exit, host.AppState);
        }

        [Theory]
        [InlineData(true, null)]
        [InlineData(false, typeof(InvalidOperationException))]
        public void SetDnsServerSendsTheAddressAsString(bool result, Type exception)
        {
            using var host = Start();
            _connection.Respond = r => new Response { Id = r.Id, Result = result };

            var thrown = Record.Exception(() => host.SetDnsServer(IPAddress.Loopback));
            Assert.Equal(exception, thrown?.GetType());
            var request = Assert.Single(_connection.Requests, r => r.Method == "SetDnsServer");
            Assert.Equal(("String", (object)"127.0.0.1"), (request.ParameterList[0].Type, request.ParameterList[0].Value));
        }
    }
}
