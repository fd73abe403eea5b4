// STAND-IN for the KNX connector service of the device (we don't have the real one). It speaks the
// host's UDP protocol on 127.0.0.1:52162 as CyvaBex (UdpConnection, CyvaBex) implements it:
// one datagram per message, a type digit (1 Response, 2 Request, 3 Status) followed by JSON.
//
//   KnxConnector [parameter file]     (default: installation.txt beside the program)
//
// - Hello (status)      -> HelloAgain, State Running, to the address and the port the Hello names
// - GetCoDpt, IsCoActive, GetNumberParameter, GetIpParameter, GetTextParameter -> from the file
//   (GetCoDpt gives (main << 16) | sub, 0 for an unknown CO; unknown parameters give 0, 0.0.0.0, "")
// - WriteValue, SetRunLedCode, TriggerTrafficLed, SendValueReadRequest, SetDnsServer -> printed,
//   acked with Result true
// Standard input, one command a line:
//   <co> <value> [<type>]   OnValueReceived with the Type the CO's DPT needs (or the type named),
//                           Id "KnxConnector_<n>"
//   log basic|extended      OnLogModeChanged
//   goodbye                 GoodBye status (the connector going away)
//   exit                    Exit
//
// Parameter file: plain lines, '#' starts a comment line, fields split by blanks:
//   number <index> <int>               ETS number parameter
//   ip <index> <IPv4 address>          ETS IP parameter
//   text <index> <text to line end>    ETS text parameter
//   co <co> <main>.<sub> [active]      DPT of a communication object; "active" if it is linked
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

static class KnxConnector
{
    static readonly Dictionary<uint, int> Numbers = new Dictionary<uint, int>();
    static readonly Dictionary<uint, string> Ips = new Dictionary<uint, string>();
    static readonly Dictionary<uint, string> Texts = new Dictionary<uint, string>();
    static readonly Dictionary<uint, (int Main, int Sub)> Dpts = new Dictionary<uint, (int, int)>();
    static readonly HashSet<uint> ActiveCos = new HashSet<uint>();
    static UdpClient _udp;
    static IPEndPoint _host;
    static int _counter;

    static int Main(string[] args)
    {
        var file = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "installation.txt");
        foreach (var raw in File.ReadAllLines(file))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            var f = line.Split((char[])null, 3, StringSplitOptions.RemoveEmptyEntries);
            var index = uint.Parse(f[1]);
            switch (f[0])
            {
                case "number": Numbers[index] = int.Parse(f[2]); break;
                case "ip": Ips[index] = IPAddress.Parse(f[2]).ToString(); break;
                case "text": Texts[index] = f.Length > 2 ? f[2] : ""; break;
                case "co":
                    var rest = f[2].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var dpt = rest[0].Split('.');
                    Dpts[index] = (int.Parse(dpt[0]), int.Parse(dpt[1]));
                    if (rest.Length > 1 && rest[1] == "active") ActiveCos.Add(index);
                    break;
                default: throw new FormatException("Unknown line in " + file + ": " + line);
            }
        }
        Console.WriteLine($"KnxConnector stand-in: {Numbers.Count} number, {Ips.Count} ip, {Texts.Count} text parameters, {Dpts.Count} COs from {file}");

        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 52162));
        Console.WriteLine("Listening on 127.0.0.1:52162");
        new Thread(Receive) { IsBackground = true }.Start();

        string input;
        while ((input = Console.ReadLine()) != null)
        {
            try { Command(input.Trim()); }
            catch (Exception e) { Console.WriteLine("! " + e.Message); }
        }
        // Without standard input the stand-in goes on serving until it is stopped.
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    static bool _exiting;

    static void Command(string input)
    {
        if (input.Length == 0) return;
        if (_host == null) { Console.WriteLine("! no host has said Hello yet"); return; }
        var f = input.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (f[0] == "exit")
        {
            SendRequest("Exit", new JArray());
            _exiting = true;
        }
        else if (f[0] == "goodbye")
        {
            Send(3, new JObject { ["MessageType"] = "GoodBye", ["Port"] = 52162, ["State"] = 3 });
        }
        else if (f[0] == "log")
        {
            var mode = f.Length > 1 && f[1] == "extended" ? 1 : f.Length > 1 && f[1] == "basic" ? 0 : -1;
            if (mode < 0) { Console.WriteLine("! log basic|extended"); return; }
            SendRequest("OnLogModeChanged", new JArray(Param("Byte", mode)));
        }
        else
        {
            var co = uint.Parse(f[0]);
            if (f.Length < 2) { Console.WriteLine("! <co> <value>"); return; }
            if (!Dpts.TryGetValue(co, out var dpt)) { Console.WriteLine($"! CO {co} has no DPT in the parameter file"); return; }
            // An optional third field sends the text under that type name instead of the DPT's.
            var parts = f[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var (type, value) = parts.Length > 1 ? (parts[1], (JToken)parts[0]) : ValueFor(dpt.Main, parts[0]);
            SendRequest("OnValueReceived", new JArray(Param("DWord", co), Param(type, value)));
        }
    }

    // The Type name and JSON value that the host's OnValueReceived parsing expects for a DPT main
    // number (the mirror of CyvaBex.GetTypeForDpt and Helper.SystemType2TypeName).
    static (string, JToken) ValueFor(int main, string text)
    {
        var inv = CultureInfo.InvariantCulture;
        switch (main)
        {
            case 1: return ("Boolean", text == "1" || text.ToLowerInvariant() == "true");
            case 6: return ("Byte", (byte)sbyte.Parse(text, inv));
            case 2: case 3: case 5: case 17: case 18: case 20: case 21: case 23: case 25: case 26: case 238:
                return ("Byte", byte.Parse(text, inv));
            case 7: case 22: case 217: case 234: case 237: return ("Word", ushort.Parse(text, inv));
            case 8: case 13: return ("Long", int.Parse(text, inv));
            case 9: case 14: return ("Float", text == "NaN" ? (JToken)"NaN" : double.Parse(text, inv));
            case 10: return ("TimeOfDay", text);
            case 11: return ("DateTime", text);
            case 12: case 15: case 27: case 30: case 232:
                return ("DWord", text.StartsWith("0x") ? uint.Parse(text.Substring(2), NumberStyles.HexNumber) : uint.Parse(text, inv));
            case 16: return ("String", text);
            default: throw new NotSupportedException($"DPT main {main} is not supported");
        }
    }

    static JObject Param(string type, JToken value) => new JObject { ["Type"] = type, ["Value"] = value };

    static void SendRequest(string method, JArray parameters)
    {
        var id = "KnxConnector_" + Interlocked.Increment(ref _counter);
        Send(2, new JObject { ["Id"] = id, ["Method"] = method, ["ParameterList"] = parameters });
        Console.WriteLine($"> {method} {parameters.ToString(Formatting.None)} ({id})");
    }

    static void Send(int type, JObject message, IPEndPoint to = null)
    {
        var bytes = Encoding.UTF8.GetBytes(type + message.ToString(Formatting.None));
        _udp.Send(bytes, bytes.Length, to ?? _host);
    }

    static void Receive()
    {
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            var text = Encoding.UTF8.GetString(_udp.Receive(ref from));
            try
            {
                if (text.Length < 2 || !char.IsDigit(text[0])) { Console.WriteLine("< " + text); continue; }
                var msg = JObject.Parse(text.Substring(1));
                switch (text[0])
                {
                    case '3': OnStatus(msg, from); break;
                    case '2': OnRequest(msg, from); break;
                    case '1': Console.WriteLine($"< ack {msg["Id"]}" + (string.IsNullOrEmpty((string)msg["Error"]) ? "" : " error " + msg["Error"])); break;
                }
            }
            catch (Exception e) { Console.WriteLine("! " + e.Message + ": " + text); }
        }
    }

    static void OnStatus(JObject msg, IPEndPoint from)
    {
        var kind = (string)msg["MessageType"];
        if (kind == "Hello")
        {
            var host = new IPEndPoint(from.Address, (int)msg["Port"]);
            if (!host.Equals(_host)) Console.WriteLine($"< Hello from {host}, state {msg["State"]}: HelloAgain");
            _host = host;
            Send(3, new JObject { ["MessageType"] = "HelloAgain", ["Port"] = 52162, ["State"] = 2 }, host);
        }
        else if (kind != "Ping")
        {
            Console.WriteLine($"< {kind} (state {msg["State"]})");
            // After `exit`, the host's GoodBye ends the stand-in too.
            if (kind == "GoodBye" && _exiting) Environment.Exit(0);
        }
    }

    static void OnRequest(JObject msg, IPEndPoint from)
    {
        var method = (string)msg["Method"];
        var p = msg["ParameterList"] as JArray ?? new JArray();
        // The first parameter is a CO or parameter index, except for SetRunLedCode (-1: no code).
        var index = p.Count > 0 && p[0]["Value"].Type == JTokenType.Integer ? (uint)(long)p[0]["Value"] : 0u;
        JToken result = true;
        string error = "";
        switch (method)
        {
            case "GetCoDpt":
                result = Dpts.TryGetValue(index, out var dpt) ? (dpt.Main << 16) | dpt.Sub : 0;
                break;
            case "IsCoActive": result = ActiveCos.Contains(index); break;
            case "GetNumberParameter": result = Numbers.TryGetValue(index, out var n) ? n : 0; break;
            case "GetIpParameter": result = Ips.TryGetValue(index, out var ip) ? ip : "0.0.0.0"; break;
            case "GetTextParameter": result = Texts.TryGetValue(index, out var t) ? t : ""; break;
            case "WriteValue":
                Console.WriteLine($"< WriteValue CO {index} = {p[1]["Value"]} ({p[1]["Type"]})");
                break;
            case "SendValueReadRequest": Console.WriteLine($"< SendValueReadRequest CO {index}"); break;
            case "SetRunLedCode": Console.WriteLine($"< SetRunLedCode {p[0]["Value"]}"); break;
            case "TriggerTrafficLed": Console.WriteLine("< TriggerTrafficLed"); break;
            case "SetDnsServer": Console.WriteLine($"< SetDnsServer {p[0]["Value"]}"); break;
            default:
                Console.WriteLine($"< unknown request {method}");
                result = false;
                error = "Unknown method";
                break;
        }
        var response = new JObject { ["Error"] = error, ["Id"] = msg["Id"], ["Result"] = result, ["ResultType"] = result.Type.ToString() };
        Send(1, response, from);
    }
}
