// Stand-in for the wallboxes and meters we don't have: a Modbus TCP slave on 127.0.0.1 that keeps
// one register store per unit id (hr holding registers, ir input registers, di discrete inputs,
// co coils) loaded from a data file, answers reads with what is stored and stores and prints writes.
// An address or unit id that the data file does not name is answered with exception code 2 / 11.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ModbusDevice
{
    public class ModbusDeviceServer : IDisposable
    {
        private static readonly string[] Tables = { "hr", "ir", "di", "co" };
        private readonly Dictionary<(byte Unit, string Table), Dictionary<ushort, ushort>> _store = new();
        private TcpListener _listener;

        /// <summary>
        /// Data file lines: "unit table address value [value ...]", the values for consecutive addresses,
        /// numbers decimal or 0x hex (negative values are stored as their 16-bit two's complement); '#' starts a comment.
        /// </summary>
        public ModbusDeviceServer(params string[] dataFiles)
        {
            foreach (var file in dataFiles)
            foreach (var raw in File.ReadLines(file))
            {
                var fields = raw.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0) continue;
                if (fields.Length < 4) throw new FormatException($"{file}: \"{raw}\" needs unit table address value.");
                var address = Number(fields[2]);
                foreach (var value in fields.Skip(3))
                    Set((byte)Number(fields[0]), fields[1], (ushort)address++, (ushort)Number(value));
            }
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public TextWriter Log { get; set; } = Console.Out;

        private static int Number(string text) => text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? int.Parse(text.Substring(2), NumberStyles.HexNumber)
            : int.Parse(text, CultureInfo.InvariantCulture);

        public void Set(byte unit, string table, ushort address, ushort value)
        {
            if (!Tables.Contains(table)) throw new ArgumentException($"Unknown table {table}, use hr, ir, di or co.");
            lock (_store)
            {
                if (!_store.TryGetValue((unit, table), out var registers)) _store[(unit, table)] = registers = new();
                registers[address] = value;
            }
        }

        public ushort? Get(byte unit, string table, ushort address)
        {
            lock (_store)
                return _store.TryGetValue((unit, table), out var r) && r.TryGetValue(address, out var v) ? v : null;
        }

        /// <summary>Serves on 127.0.0.1 (or another loopback address) at the port (0: a free one, see Port).</summary>
        public ModbusDeviceServer Start(int port, IPAddress address = null)
        {
            _listener = new TcpListener(address ?? IPAddress.Loopback, port);
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await _listener.AcceptTcpClientAsync(); }
                    catch (Exception) { return; }
                    _ = Serve(client);
                }
            });
            return this;
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        // The MBAP protocol identifier in header bytes 2 and 3 is not checked
                        // here, although Modbus TCP defines it as 0.
                        var header = new byte[7];
                        await stream.ReadExactlyAsync(header);
                        var pdu = new byte[(header[4] << 8 | header[5]) - 1];
                        await stream.ReadExactlyAsync(pdu);
                        var reply = Answer(header[6], pdu);
                        header[4] = (byte)((reply.Length + 1) >> 8);
                        header[5] = (byte)(reply.Length + 1);
                        await stream.WriteAsync(header.Concat(reply).ToArray());
                    }
                }
                catch (Exception e) when (e is IOException || e is EndOfStreamException || e is ObjectDisposedException)
                {
                }
            }
        }

        private static ushort Word(byte[] data, int index) => (ushort)(data[index] << 8 | data[index + 1]);

        private static byte[] Bytes(params ushort[] words) => words.SelectMany(w => new[] { (byte)(w >> 8), (byte)w }).ToArray();

        private byte[] Answer(byte unit, byte[] pdu)
        {
            var fc = pdu[0];
            lock (_store)
            {
                if (!Tables.Any(t => _store.ContainsKey((unit, t)))) return new byte[] { (byte)(fc | 0x80), 11 };
                var start = Word(pdu, 1);
                // Quantities are not range-checked here. The Modbus specification answers a
                // quantity of 0, or one above the function's limit (2000 bits for codes 1 and 2,
                // 125 registers for codes 3 and 4), with exception code 3, while this stub reads
                // whatever count is sent.
                var count = Word(pdu, 3);
                switch (fc)
                {
                    case 1 or 2:
                        var bits = Read(unit, fc == 1 ? "co" : "di", start, count);
                        if (bits == null) return new byte[] { (byte)(fc | 0x80), 2 };
                        var packed = new byte[(count + 7) / 8];
                        for (var i = 0; i < count; i++)
                            if (bits[i] != 0) packed[i / 8] |= (byte)(1 << i % 8);
                        return new[] { fc, (byte)packed.Length }.Concat(packed).ToArray();
                    case 3 or 4:
                        var registers = Read(unit, fc == 3 ? "hr" : "ir", start, count);
                        if (registers == null) return new byte[] { (byte)(fc | 0x80), 2 };
                        return new[] { fc, (byte)(count * 2) }.Concat(Bytes(registers)).ToArray();
                    case 5 or 6:
                        // Any coil value other than 0xFF00 is stored as 0 here, whereas the Modbus
                        // specification rejects every value except 0x0000 and 0xFF00 with
                        // exception code 3.
                        var value = fc == 5 ? (ushort)(count == 0xFF00 ? 1 : 0) : count;
                        return Write(unit, fc == 5 ? "co" : "hr", start, new[] { value }) ? pdu : new byte[] { (byte)(fc | 0x80), 2 };
                    case 15:
                        var coils = Enumerable.Range(0, count).Select(i => (ushort)(pdu[6 + i / 8] >> i % 8 & 1)).ToArray();
                        return Write(unit, "co", start, coils) ? pdu.Take(5).ToArray() : new byte[] { (byte)(fc | 0x80), 2 };
                    case 16:
                        var words = Enumerable.Range(0, count).Select(i => Word(pdu, 6 + 2 * i)).ToArray();
                        return Write(unit, "hr", start, words) ? pdu.Take(5).ToArray() : new byte[] { (byte)(fc | 0x80), 2 };
                    case 23:
                        var written = Enumerable.Range(0, Word(pdu, 7)).Select(i => Word(pdu, 10 + 2 * i)).ToArray();
                        var read = Write(unit, "hr", Word(pdu, 5), written) ? Read(unit, "hr", start, count) : null;
                        if (read == null) return new byte[] { (byte)(fc | 0x80), 2 };
                        return new[] { fc, (byte)(count * 2) }.Concat(Bytes(read)).ToArray();
                    default:
                        return new byte[] { (byte)(fc | 0x80), 1 };
                }
            }
        }

        private ushort[] Read(byte unit, string table, ushort start, ushort count)
        {
            var values = Enumerable.Range(start, count).Select(a => Get(unit, table, (ushort)a)).ToArray();
            return values.All(v => v.HasValue) ? values.Select(v => v.Value).ToArray() : null;
        }

        private bool Write(byte unit, string table, ushort start, ushort[] values)
        {
            if (Read(unit, table, start, (ushort)values.Length) == null) return false;
            for (var i = 0; i < values.Length; i++)
            {
                Set(unit, table, (ushort)(start + i), values[i]);
                Log.WriteLine($"write {unit} {table} {start + i} {values[i]}");
            }

            return true;
        }

        public void Dispose()
        {
            _listener?.Stop();
        }
    }
}
